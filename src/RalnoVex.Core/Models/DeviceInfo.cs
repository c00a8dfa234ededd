using RalnoVex.Core.Services;

namespace RalnoVex.Core.Models;

/// <summary>A device as SetupAPI reports it, with its driver.</summary>
public sealed class DeviceInfo
{
    public string InstanceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string ClassGuid { get; set; } = "";
    public string Enumerator { get; set; } = "";
    public List<string> HardwareIds { get; set; } = new();
    public List<string> CompatibleIds { get; set; } = new();
    public string DriverProvider { get; set; } = "";
    public string DriverDescription { get; set; } = "";
    public string InfPath { get; set; } = "";
    public string InfSection { get; set; } = "";
    public string MatchingDeviceId { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public DateTime? DriverDate { get; set; }
    public string DriverFile { get; set; } = "";
    public string Service { get; set; } = "";
    public string LocationInfo { get; set; } = "";
    public string Signer { get; set; } = "";
    public bool IsPresent { get; set; } = true;
    public uint StatusFlags { get; set; }
    public uint ProblemCode { get; set; }
    public DeviceCategory Category { get; set; } = DeviceCategory.Other;

    public bool HasDriver => InfPath.Length > 0;
    /// <summary>Third-party packages are published in the store as oemNN.inf.</summary>
    public bool IsThirdParty => JobValidator.IsOemInf(InfPath);
    public bool IsDisabled => IsPresent && ProblemCode == ProblemCodes.Disabled;
    /// <summary>Windows found no driver, or its install failed.</summary>
    public bool IsMissingDriver => IsPresent && ProblemCode is ProblemCodes.NotConfigured or ProblemCodes.FailedInstall;
    /// <summary>A problem code other than a phantom or a user's own disable.</summary>
    public bool HasProblem => IsPresent && ProblemCode != 0 && ProblemCode != ProblemCodes.Phantom && !IsDisabled;
}
