namespace RalnoVex.Core.Models;

/// <summary>One scan of the machine: system facts, devices and driver store packages.</summary>
public sealed class Inventory
{
    public DateTime ScannedAt { get; set; }
    public SystemInfo System { get; set; } = new();
    public List<DeviceInfo> Devices { get; set; } = new();
    public List<DriverPackage> Packages { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>Windows, firmware and security facts of the machine.</summary>
public sealed class SystemInfo
{
    public string ComputerName { get; set; } = "";
    public string WindowsName { get; set; } = "";
    public string DisplayVersion { get; set; } = "";
    public string Edition { get; set; } = "";
    public int Build { get; set; }
    public int Ubr { get; set; }
    public string BuildString => Ubr > 0 ? $"{Build}.{Ubr}" : Build.ToString();
    public string Architecture { get; set; } = "";
    public string Processor { get; set; } = "";
    public string SystemManufacturer { get; set; } = "";
    public string SystemModel { get; set; } = "";
    public string BoardManufacturer { get; set; } = "";
    public string BoardProduct { get; set; } = "";
    public string BiosVendor { get; set; } = "";
    public string BiosVersion { get; set; } = "";
    public string BiosDate { get; set; } = "";
    public string FirmwareType { get; set; } = "";
    public bool? SecureBoot { get; set; }
    public bool? CodeIntegrity { get; set; }
    public bool? TestSigning { get; set; }
    public bool? Hvci { get; set; }
}
