/*
 * Turns numeric device problem codes into a health level and a suggested-fix key. Severity returns
 * Good for no code, an absent device or the phantom code, Attention for six passing states, and
 * Problem for everything else. FixKey groups codes into install, reinstall, restart, enable, BIOS,
 * signing, resources and registry keys, and falls back to a general key. Explained is a separate
 * sorted list of codes that neither method reads.
 */
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Models;

/// <summary>What a device problem code means (after the CM_PROB codes).</summary>
public static class ProblemCodes
{
    /// <summary>
    /// These are raw problem numbers matched exactly, so a code with no constant here, such as 99,
    /// falls to the default branch of each switch.
    /// </summary>
    public const uint NotConfigured = 1;
    public const uint DevLoaderFailed = 2;
    public const uint OutOfMemory = 3;
    public const uint FailedStart = 10;
    public const uint Liar = 11;
    public const uint NormalConflict = 12;
    public const uint NeedRestart = 14;
    public const uint WillBeRemoved = 21;
    public const uint Disabled = 22;
    public const uint FailedInstall = 28;
    public const uint HardwareDisabled = 29;
    public const uint DriverNotLoaded = 31;
    public const uint Reinstall = 18;
    public const uint PartialLogConf = 16;
    public const uint Registry = 19;
    public const uint FailedFilter = 13;
    public const uint WrongType = 4;
    public const uint DevLoaderNotReady = 24;
    public const uint DisabledService = 32;
    public const uint TranslationFailed = 33;
    public const uint NoSoftConfig = 34;
    public const uint BiosTable = 35;
    public const uint IrqTranslationFailed = 36;
    public const uint FailedDriverEntry = 37;
    public const uint DriverFailedPriorUnload = 38;
    public const uint DriverFailedLoad = 39;
    public const uint DriverServiceKeyInvalid = 40;
    public const uint LegacyServiceNoDevices = 41;
    public const uint DuplicateDevice = 42;
    public const uint FailedPostStart = 43;
    public const uint Halted = 44;
    public const uint Phantom = 45;
    public const uint SystemShutdown = 46;
    public const uint HeldForEject = 47;
    public const uint DriverBlocked = 48;
    public const uint RegistryTooLarge = 49;
    public const uint SetPropertiesFailed = 50;
    public const uint WaitingOnDependency = 51;
    public const uint UnsignedDriver = 52;
    public const uint UsedByDebugger = 53;
    public const uint DeviceReset = 54;
    public const uint ConsoleLocked = 55;
    public const uint NeedClassConfig = 56;
    public const uint GuestAssignmentFailed = 57;

    /// <summary>Severity by code: Attention is no disaster, Problem needs action.</summary>
    public static DeviceHealth Severity(uint code, bool present)
    {
        // An absent device is Good whatever its code, so a disconnected device is never flagged;
        // for example code 28 with present false gives Good.
        if (code == 0 || !present) return DeviceHealth.Good;
        if (code == Phantom) return DeviceHealth.Good; // code 45 is a phantom, not an error
        // Only shutdown, held for eject, pending removal, disabled, needs restart and waiting on a
        // dependency map to Attention; every other nonzero code maps to Problem, including unnamed
        // ones.
        return code switch
        {
            SystemShutdown or HeldForEject or WillBeRemoved or Disabled or NeedRestart or WaitingOnDependency => DeviceHealth.Attention,
            _ => DeviceHealth.Problem,
        };
    }

    /// <summary>The suggested action for a code.</summary>
    public static string FixKey(uint code) => code switch
    {
        NotConfigured or Reinstall or FailedInstall => "fix.install",
        FailedStart or DriverNotLoaded or FailedDriverEntry or DriverFailedLoad or FailedPostStart => "fix.reinstall",
        NeedRestart or WillBeRemoved or DriverFailedPriorUnload or SystemShutdown or HeldForEject => "fix.restart",
        Disabled => "fix.enable",
        HardwareDisabled => "fix.bios",
        DriverBlocked or UnsignedDriver => "fix.signed",
        NormalConflict or TranslationFailed or NoSoftConfig or BiosTable or IrqTranslationFailed or DuplicateDevice => "fix.resources",
        Registry or DriverServiceKeyInvalid or RegistryTooLarge or SetPropertiesFailed => "fix.registry",
        _ => "fix.general",
    };

    /// <summary>
    /// Sorted ascending, and a subset of the constants: 2, 4, 11, 13 and 16 are defined above but
    /// left out here.
    /// </summary>
    public static readonly uint[] Explained =
    [
        NotConfigured, OutOfMemory, FailedStart, NormalConflict, NeedRestart, Reinstall, Registry, WillBeRemoved,
        Disabled, DevLoaderNotReady, FailedInstall, HardwareDisabled, DriverNotLoaded, DisabledService,
        TranslationFailed, NoSoftConfig, BiosTable, IrqTranslationFailed, FailedDriverEntry, DriverFailedPriorUnload,
        DriverFailedLoad, DriverServiceKeyInvalid, LegacyServiceNoDevices, DuplicateDevice, FailedPostStart, Halted,
        Phantom, SystemShutdown, HeldForEject, DriverBlocked, RegistryTooLarge, SetPropertiesFailed,
        WaitingOnDependency, UnsignedDriver, UsedByDebugger, DeviceReset, ConsoleLocked, NeedClassConfig,
        GuestAssignmentFailed,
    ];
}
