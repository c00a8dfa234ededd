/*
 * Gives each test its own temporary root folder with data and backups subfolders, builds the core
 * services over those paths, and deletes the whole tree on Dispose. Static helpers build fixtures
 * without any services: a backup folder with its checksums and manifest, device and package models
 * with test defaults, and a minimal INF text for one hardware ID.
 */
using Microsoft.Extensions.DependencyInjection;
using RalnoVex.Core;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Tests;

/// <summary>A private data folder and the core services as AddRalnoVexCore joins them.</summary>
public sealed class TestEnv : IDisposable
{
    /// <summary>
    /// A fresh GUID in "N" form per instance keeps tests that run in parallel from sharing a
    /// folder.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ralnovex-tests", Guid.NewGuid().ToString("N"));
    public AppPaths Paths { get; }
    public ServiceProvider Services { get; }

    public TestEnv()
    {
        Paths = new AppPaths(Path.Combine(Root, "data"), Path.Combine(Root, "backups"));
        // ValidateOnBuild makes building throw if any registered service cannot be constructed, so
        // a wiring error fails at setup rather than at the first Get.
        Services = new ServiceCollection().AddRalnoVexCore(Paths).BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    /// <summary>
    /// Throws when T is not registered, so a missing registration fails the test instead of
    /// yielding null.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists, so repeated calls with one name
    /// return the same ready folder.
    /// </summary>
    public string Dir(string name) { var d = Path.Combine(Root, name); Directory.CreateDirectory(d); return d; }

    public void Dispose()
    {
        // The provider is disposed first so services release anything under Root before the tree
        // is deleted.
        Services.Dispose();
        // Errors while deleting are swallowed so that a leftover locked file cannot fail a test
        // from Dispose.
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>A backup folder as BackupService writes it: files, Checksums.json and Manifest.json.</summary>
    public static async Task<string> WriteBackup(string folder, BackupManifest manifest, Dictionary<string, string> files)
    {
        foreach (var (rel, text) in files)
        {
            var f = Path.Combine(folder, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            await File.WriteAllTextAsync(f, text);
        }
        // With this converter, enums in the manifest are written as names rather than numbers.
        var json = new System.Text.Json.JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
        // The hash tree is computed before Checksums.json and Manifest.json are written, so it
        // covers only the content files already in the folder.
        await File.WriteAllTextAsync(Path.Combine(folder, "Checksums.json"),
            System.Text.Json.JsonSerializer.Serialize(await BackupService.HashTreeAsync(folder, default)));
        await File.WriteAllTextAsync(Path.Combine(folder, "Manifest.json"), System.Text.Json.JsonSerializer.Serialize(manifest, json));
        return folder;
    }

    public static DeviceInfo Device(string id, string hwid, string inf = "", string version = "", DateTime? date = null,
        uint problem = 0, bool present = true, string classGuid = "{4d36e972-e325-11ce-bfc1-08002be10318}")
        => new()
        {
            InstanceId = id, Name = "Device " + id, HardwareIds = [hwid], InfPath = inf, DriverVersion = version,
            DriverDate = date, ProblemCode = problem, IsPresent = present, ClassGuid = classGuid, ClassName = "Net",
            Category = DeviceCategory.Network,
        };

    /// <summary>
    /// Each deviceStatus string becomes one bound device with the instance ID DEV\0, DEV\1 and so
    /// on, in argument order.
    /// </summary>
    public static DriverPackage Package(string published, string original, string version, DateTime date,
        string provider = "Contoso", string cls = "Net", params string[] deviceStatus)
        => new()
        {
            PublishedName = published, OriginalName = original, Version = version, Date = date, Provider = provider,
            ClassName = cls, Devices = deviceStatus.Select((s, i) => new PackageDevice { InstanceId = $"DEV\\{i}", Status = s }).ToList(),
        };

    /// <summary>
    /// The class GUID goes through an interpolation hole because a bare brace would open one; the
    /// decoration also names the model section, for example Models.NTamd64.
    /// </summary>
    public static string Inf(string provider, string driverVer, string hwid, string decoration = "NTamd64")
        => $"""
           [Version]
           Signature="$WINDOWS NT$"
           Class=Net
           ClassGuid={"{4d36e972-e325-11ce-bfc1-08002be10318}"}
           Provider=%Mfg%
           DriverVer={driverVer}
           CatalogFile=test.cat

           [Manufacturer]
           %Mfg% = Models, {decoration}

           [Models.{decoration}]
           %Dev% = Install, {hwid}

           [Strings]
           Mfg = "{provider}"
           Dev = "{provider} Adapter"
           """;
}
