using RalnoVex.Core.Services;

namespace RalnoVex.Core.Models;

/// <summary>One exported package in a backup manifest.</summary>
public sealed class BackupEntry
{
    public string PublishedName { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public string Provider { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string ClassGuid { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime? Date { get; set; }
    public string Signer { get; set; } = "";
    /// <summary>Folder of the package, relative to the backup root.</summary>
    public string Folder { get; set; } = "";
    /// <summary>The .inf, relative to <see cref="Folder"/>.</summary>
    public string Inf { get; set; } = "";
    public bool Exported { get; set; }
    public string ExportMessage { get; set; } = "";
    public List<string> DeviceNames { get; set; } = new();
    public List<string> DeviceHardwareIds { get; set; } = new();
    public long SizeBytes { get; set; }
}

/// <summary>A backup's files checked against its Checksums.json.</summary>
public sealed class VerifyReport
{
    public bool ManifestOk { get; set; }
    public int FilesChecked { get; set; }
    public List<string> Missing { get; set; } = new();
    public List<string> Mismatched { get; set; } = new();
    /// <summary>Files present but not listed; reported, not fatal.</summary>
    public List<string> Unlisted { get; set; } = new();
    public string Error { get; set; } = "";
    public bool Ok => ManifestOk && Error.Length == 0 && Missing.Count == 0 && Mismatched.Count == 0;
}

/// <summary>A store package rated for removal.</summary>
public sealed class CleanupCandidate
{
    public DriverPackage Package { get; set; } = new();
    public CleanupRisk Risk { get; set; }
    public string ReasonKey { get; set; } = "";
    public string UsageKey { get; set; } = "";
    public string NewerVersion { get; set; } = "";
}
