namespace RalnoVex.Core.Models;

/// <summary>A newer driver for one device, with where it came from and why it fits.</summary>
public sealed class UpdateCandidate
{
    public string Key { get; set; } = "";
    public string DeviceInstanceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string InstalledVersion { get; set; } = "";
    public DateTime? InstalledDate { get; set; }
    public string AvailableVersion { get; set; } = "";
    public DateTime? AvailableDate { get; set; }
    public string Provider { get; set; } = "";
    public string Title { get; set; } = "";
    public UpdateSourceKind Source { get; set; }
    public UpdateConfidence Confidence { get; set; }
    public string MatchedId { get; set; } = "";
    public bool MatchedByHardwareId { get; set; }
    public bool ForMissingDriver { get; set; }
    public bool DeviceDisconnected { get; set; }
    public string WindowsUpdateId { get; set; } = "";
    public string CatalogUpdateId { get; set; } = "";
    public long DownloadBytes { get; set; }
    /// <summary>INF to install, for every source but Windows Update.</summary>
    public string InfPath { get; set; } = "";
    public string SignatureInfo { get; set; } = "";
    /// <summary>Translation keys of the checks this candidate passed.</summary>
    public List<string> Checks { get; set; } = new();

    public bool IsStrong => Confidence <= UpdateConfidence.Certified;
}

/// <summary>A driver update the Windows Update Agent offers.</summary>
public sealed class WuDriverUpdate
{
    public string UpdateId { get; set; } = "";
    public string Title { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime? VerDate { get; set; }
    public long MaxDownloadSize { get; set; }
}

/// <summary>One row of the Microsoft Update Catalog's search page.</summary>
public sealed class CatalogEntry
{
    public string UpdateId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Products { get; set; } = "";
    public string Classification { get; set; } = "";
    public DateTime? LastUpdated { get; set; }
    public string Version { get; set; } = "";
    public long SizeBytes { get; set; }
}
