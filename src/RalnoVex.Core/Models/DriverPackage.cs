namespace RalnoVex.Core.Models;

/// <summary>A third-party package in the driver store (oemNN.inf).</summary>
public sealed class DriverPackage
{
    public string PublishedName { get; set; } = "";
    public string OriginalName { get; set; } = "";
    public string Provider { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string ClassGuid { get; set; } = "";
    public string Version { get; set; } = "";
    public DateTime? Date { get; set; }
    public string Signer { get; set; } = "";
    public List<string> Attributes { get; set; } = new();
    public List<PackageDevice> Devices { get; set; } = new();
    /// <summary>Folder of the package in the FileRepository; resolved on demand.</summary>
    public string StorePath { get; set; } = "";
    public long SizeBytes { get; set; }

    /// <summary>Some device, connected or not, is recorded against this package.</summary>
    public bool InUse => Devices.Count > 0;
    /// <summary>pnputil reports a device that is not attached as Disconnected.</summary>
    public bool InUseByPresentDevice => Devices.Any(d => !d.Status.Equals("Disconnected", StringComparison.OrdinalIgnoreCase));
}

/// <summary>A device pnputil lists under a package.</summary>
public sealed class PackageDevice
{
    public string InstanceId { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "";
}
