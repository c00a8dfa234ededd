/*
 * Collects facts about Windows, the processor, firmware and code integrity into one SystemInfo. It
 * fills in the machine name and OS architecture first, then registry values, then the result of a
 * native code-integrity query. Each of the two later stages has its own catch, so a failure there
 * is logged, its remaining fields keep their defaults, and Read still returns a partly filled
 * object.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RalnoVex.Core.Models;
using RalnoVex.Core.Native;

namespace RalnoVex.Core.Services;

/// <summary>Windows, firmware and code-integrity facts from the registry and ntdll.</summary>
public sealed class SystemInfoService : ISystemInfoService
{
    private readonly Log _log;
    public SystemInfoService(Log log) => _log = log;

    public SystemInfo Read()
    {
        var s = new SystemInfo
        {
            ComputerName = Environment.MachineName,
            Architecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        };
        try
        {
            const string nt = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // A missing or non-numeric build number gives 0, which also keeps the Windows 11
            // rename below from applying.
            s.Build = int.TryParse(Reg(nt, "CurrentBuildNumber"), out var b) ? b : 0;
            s.Ubr = Registry.GetValue(nt, "UBR", 0) is int ubr ? ubr : 0;
            s.DisplayVersion = Reg(nt, "DisplayVersion");
            s.Edition = Reg(nt, "EditionID");
            // ProductName still says "Windows 10" on Windows 11.
            s.WindowsName = Reg(nt, "ProductName");
            // With build 22631 and ProductName "Windows 10 Pro" the name becomes "Windows 11 Pro";
            // below 22000 it is left as read.
            if (s.Build >= 22000) s.WindowsName = s.WindowsName.Replace("Windows 10", "Windows 11");

            s.Processor = Reg(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString").Trim();
            const string bios = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";
            s.SystemManufacturer = Reg(bios, "SystemManufacturer");
            s.SystemModel = Reg(bios, "SystemProductName");
            s.BoardManufacturer = Reg(bios, "BaseBoardManufacturer");
            s.BoardProduct = Reg(bios, "BaseBoardProduct");
            s.BiosVendor = Reg(bios, "BIOSVendor");
            s.BiosVersion = Reg(bios, "BIOSVersion");
            s.BiosDate = Reg(bios, "BIOSReleaseDate");

            const string control = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control";
            // Only 1 and 2 are mapped; a missing value or any other number gives an empty string.
            s.FirmwareType = Registry.GetValue(control, "PEFirmwareType", null) switch { 1 => "BIOS", 2 => "UEFI", _ => "" };
            // Null means the state could not be read, which is distinct from false for a readable
            // zero.
            s.SecureBoot = Registry.GetValue(control + @"\SecureBoot\State", "UEFISecureBootEnabled", null) is int sb ? sb != 0 : null;
        }
        catch (Exception ex) { _log.Warn("system", "registry facts unavailable", ex.Message); }

        try
        {
            var ci = new NativeMethods.SYSTEM_CODEINTEGRITY_INFORMATION { Length = 8 };
            // A status of 0 means success; otherwise the three code-integrity flags keep their
            // defaults.
            if (NativeMethods.NtQuerySystemInformation(103, ref ci, 8, out _) == 0)
            {
                s.CodeIntegrity = (ci.CodeIntegrityOptions & 0x01) != 0;   // CODEINTEGRITY_OPTION_ENABLED
                s.TestSigning = (ci.CodeIntegrityOptions & 0x02) != 0;     // CODEINTEGRITY_OPTION_TESTSIGN
                s.Hvci = (ci.CodeIntegrityOptions & 0x400) != 0;           // CODEINTEGRITY_OPTION_HVCI_KMCI_ENABLED
            }
        }
        catch (Exception ex) { _log.Warn("system", "code integrity unavailable", ex.Message); }
        return s;
    }

    /// <summary>
    /// Returns "" when the key or value is missing or when the value is not a string.
    /// </summary>
    private static string Reg(string key, string name) => Registry.GetValue(key, name, "") as string ?? "";
}
