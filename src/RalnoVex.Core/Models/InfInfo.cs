using RalnoVex.Core.Services;

namespace RalnoVex.Core.Models;

/// <summary>What an .inf declares: its version data and the device IDs of its x64 models.</summary>
public sealed class InfInfo
{
    public string Path { get; set; } = "";
    public string Provider { get; set; } = "";
    public string ClassGuid { get; set; } = "";
    public DriverVersion Version { get; set; }
    public string CatalogFile { get; set; } = "";
    public bool SupportsX64 { get; set; }
    /// <summary>Hardware or compatible ID → model description, for the sections that apply.</summary>
    public Dictionary<string, string> Models { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>oemNN.inf when the INF was read from the driver store.</summary>
    public string PublishedName { get; set; } = "";
}

/// <summary>Result of checking an INF against its signed catalog.</summary>
public sealed record SignatureCheck(bool Valid, string Signer, string Source);
