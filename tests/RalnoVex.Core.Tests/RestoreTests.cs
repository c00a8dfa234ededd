/*
 * Tests the restore service. It opens a backup from a folder, a manifest file or a zip, verifies
 * it, and rates every package against the current inventory. It must also refuse to install a
 * package whose checksum fails. Backup writes seven manifest entries: six have INF files whose
 * hardware IDs pair one-to-one with devices A to F in Current, and one export failed with no
 * files. Rated runs Open, VerifyAsync and CheckCompatibility in that order, after corrupting one
 * file.
 */
using System.IO.Compression;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Tests;

public class RestoreTests
{
    private static readonly DateTime Old = new(2020, 1, 1), New = new(2024, 1, 1);

    /// <summary>
    /// Every entry reuses the published name oem1.inf; the folder and INF name come from the given
    /// name.
    /// </summary>
    private static BackupEntry Entry(string name, string version, DateTime date) => new()
    {
        PublishedName = "oem1.inf", OriginalName = name + ".inf", Version = version, Date = date,
        Folder = "Drivers/" + name, Inf = name + ".inf", Exported = true,
    };

    /// <summary>Five packages: one per fit the rating gives.</summary>
    private static async Task<string> Backup(string folder) => await TestEnv.WriteBackup(folder, new BackupManifest
    {
        ComputerName = "OLDPC", Architecture = "x64", Build = 22631, CreatedAt = DateTime.Now,
        Packages =
        [
            Entry("newer", "2.0.0.0", New), Entry("same", "1.0.0.0", Old), Entry("older", "1.0.0.0", Old),
            Entry("missing", "1.0.0.0", Old), Entry("nodevice", "1.0.0.0", Old), Entry("bad", "1.0.0.0", Old),
            new BackupEntry { OriginalName = "failed.inf", Exported = false },
        ],
    }, new()
    {
        ["Drivers/newer/newer.inf"] = TestEnv.Inf("Contoso", "01/01/2024,2.0.0.0", "PCI\\VEN_1111&DEV_0001"),
        ["Drivers/same/same.inf"] = TestEnv.Inf("Contoso", "01/01/2020,1.0.0.0", "PCI\\VEN_1111&DEV_0002"),
        ["Drivers/older/older.inf"] = TestEnv.Inf("Contoso", "01/01/2020,1.0.0.0", "PCI\\VEN_1111&DEV_0003"),
        ["Drivers/missing/missing.inf"] = TestEnv.Inf("Contoso", "01/01/2020,1.0.0.0", "PCI\\VEN_1111&DEV_0004"),
        ["Drivers/nodevice/nodevice.inf"] = TestEnv.Inf("Contoso", "01/01/2020,1.0.0.0", "PCI\\VEN_1111&DEV_0005"),
        ["Drivers/bad/bad.inf"] = TestEnv.Inf("Contoso", "01/01/2020,1.0.0.0", "PCI\\VEN_1111&DEV_0006"),
    });

    /// <summary>
    /// Same architecture and build as the backup but another computer name. A has 1.0 against the
    /// backed-up 2.0, B matches, and C has 3.0, newer than the backup. D has no driver and a failed
    /// install, E is not present, and F pairs with the corrupted package.
    /// </summary>
    private static Inventory Current() => new()
    {
        System = new SystemInfo { ComputerName = "NEWPC", Architecture = "x64", Build = 22631 },
        Devices =
        [
            TestEnv.Device("A", "PCI\\VEN_1111&DEV_0001", "oem5.inf", "1.0.0.0", Old),
            TestEnv.Device("B", "PCI\\VEN_1111&DEV_0002", "oem6.inf", "1.0.0.0", Old),
            TestEnv.Device("C", "PCI\\VEN_1111&DEV_0003", "oem7.inf", "3.0.0.0", New),
            TestEnv.Device("D", "PCI\\VEN_1111&DEV_0004", "", "", null, ProblemCodes.FailedInstall),
            TestEnv.Device("E", "PCI\\VEN_1111&DEV_0005", "oem8.inf", "1.0.0.0", Old, present: false),
            TestEnv.Device("F", "PCI\\VEN_1111&DEV_0006", "oem9.inf", "0.5.0.0", Old),
        ],
    };

    /// <summary>The backup with one package tampered with, opened, verified and rated against <see cref="Current"/>.</summary>
    private static async Task<(IRestoreService, RestoreSession, string)> Rated(TestEnv env)
    {
        var folder = await Backup(env.Dir("b"));
        // The file is changed after its checksum was written, so verification flags it.
        File.AppendAllText(Path.Combine(folder, "Drivers/bad/bad.inf"), "; tampered");
        var restore = env.Get<IRestoreService>();
        var s = restore.Open(folder);
        await restore.VerifyAsync(s);
        restore.CheckCompatibility(s, Current());
        return (restore, s, folder);
    }

    [Fact]
    public async Task Open_verify_and_rate_each_package_against_the_devices_present()
    {
        using var env = new TestEnv();
        var (restore, s, folder) = await Rated(env);

        Assert.False(s.Verify!.Ok);
        // Only the other-computer warning appears, because architecture and build match.
        Assert.Equal(["restore.warn.otherpc"], s.Warnings);
        // The failed export is absent from Items, since the expected dictionary has exactly six
        // keys.
        var fits = s.Items.ToDictionary(i => i.Entry.OriginalName, i => i.Fit);
        Assert.Equal(new Dictionary<string, RestoreFit>
        {
            ["newer.inf"] = RestoreFit.Newer, ["same.inf"] = RestoreFit.Same, ["older.inf"] = RestoreFit.Older,
            ["missing.inf"] = RestoreFit.Missing, ["nodevice.inf"] = RestoreFit.NoDevice, ["bad.inf"] = RestoreFit.HashMismatch,
        }, fits);
        // Only Newer and Missing are selected by default; Same, Older, NoDevice and HashMismatch
        // start unselected.
        Assert.Equal(["newer.inf", "missing.inf"], s.Items.Where(i => i.SelectedByDefault).Select(i => i.Entry.OriginalName));
        var newer = s.Items.Single(i => i.Fit == RestoreFit.Newer);
        Assert.Equal(["A"], newer.MatchedDevices);
        // The installed version is taken from matched device A.
        Assert.Equal("1.0.0.0", newer.InstalledVersion);
        // The INF path combines the opened folder with the entry's folder and file name, using the
        // platform separator.
        Assert.Equal(Path.Combine(folder, "Drivers", "newer", "newer.inf"), newer.InfFullPath);
        Assert.False(newer.Signed);
        restore.Close(s);
        Assert.True(Directory.Exists(folder));   // a folder opened in place is not removed
    }

    [Fact]
    public async Task Open_takes_a_manifest_file_and_a_zip_and_close_removes_the_extraction()
    {
        using var env = new TestEnv();
        var folder = await Backup(env.Dir("b"));
        var zip = Path.Combine(env.Root, "b.zip");
        ZipFile.CreateFromDirectory(folder, zip);
        var restore = env.Get<IRestoreService>();

        // Passing the Manifest.json path opens its containing folder in place.
        var byManifest = restore.Open(Path.Combine(folder, "Manifest.json"));
        Assert.Equal(folder, byManifest.Folder);
        Assert.False(byManifest.Extracted);

        var byZip = restore.Open(zip);
        Assert.True(byZip.Extracted);
        // A zip is extracted under Staging, and Extracted marks the folder as the service's own to
        // delete.
        Assert.StartsWith(env.Paths.Staging, byZip.Folder);
        await restore.VerifyAsync(byZip);
        Assert.True(byZip.Verify!.Ok);
        var current = Current();
        // Changing only the architecture adds the "restore.warn.arch" warning.
        current.System.Architecture = "arm64";
        restore.CheckCompatibility(byZip, current);
        Assert.Contains("restore.warn.arch", byZip.Warnings);
        restore.Close(byZip);
        Assert.False(Directory.Exists(byZip.Folder));
    }

    [Fact]
    public void Open_refuses_a_folder_without_a_manifest_and_a_missing_path()
    {
        using var env = new TestEnv();
        var restore = env.Get<IRestoreService>();
        // Exception messages are string keys: InvalidDataException for a folder without a
        // manifest, and FileNotFoundException for a path that does not exist.
        Assert.Equal("restore.nomanifest", Assert.Throws<InvalidDataException>(() => restore.Open(env.Dir("empty"))).Message);
        Assert.Equal("restore.notfound", Assert.Throws<FileNotFoundException>(() => restore.Open(Path.Combine(env.Root, "nope"))).Message);
    }

    [Fact]
    public async Task Restore_never_hands_a_package_that_failed_its_checksum_to_windows()
    {
        using var env = new TestEnv();
        var (restore, s, _) = await Rated(env);

        // Only the mismatched package is passed in.
        var outcome = await restore.RestoreAsync(s, s.Items.Where(i => i.Fit == RestoreFit.HashMismatch), false);

        var (item, result) = Assert.Single(outcome.Results);
        Assert.Equal(RestoreFit.HashMismatch, item.Fit);
        Assert.False(result.Success);
        // The refusal shows up as a failed result for that item, while the overall Error stays
        // empty.
        Assert.Equal("", outcome.Error);
    }
}
