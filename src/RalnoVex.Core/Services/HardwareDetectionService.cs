/*
 * Lists the system's devices through DeviceReader and turns each one into a DeviceInfo. Entries
 * without an instance ID are skipped, and a missing enumerator or name is filled from that ID.
 * Status is read live for present devices and from the stored DevNode status otherwise. A
 * process-wide cached registry lookup resolves each service name to a driver image path, and
 * Categorize then sorts the device. Cancellation is checked before each device is built.
 */
using RalnoVex.Core.Models;
using RalnoVex.Core.Native;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace RalnoVex.Core.Services;

public sealed class HardwareDetectionService : IHardwareDetectionService
{
    /// <summary>
    /// Shared by every instance and guarded by a lock. Empty results are cached too, so a failed
    /// service lookup is not retried during the process lifetime.
    /// </summary>
    private static readonly Dictionary<string, string> _imageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Matches wifi, wi-fi, wireless, wlan or 802.11 anywhere in the text, ignoring case; only the
    /// net class uses it.
    /// </summary>
    private static readonly Regex WifiRx = new(@"wi-?fi|wireless|wlan|802\.11", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public List<DeviceInfo> Enumerate(bool includeDisconnected, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var list = new List<DeviceInfo>();
        using var reader = new DeviceReader(presentOnly: !includeDisconnected);
        while (reader.Next(out var data))
        {
            ct.ThrowIfCancellationRequested();
            var d = new DeviceInfo
            {
                InstanceId = reader.InstanceId(ref data),
                Name = First(reader.String(ref data, DevKeys.FriendlyName), reader.String(ref data, DevKeys.DeviceDesc)),
                Manufacturer = reader.String(ref data, DevKeys.Manufacturer),
                ClassName = reader.String(ref data, DevKeys.Class),
                ClassGuid = reader.String(ref data, DevKeys.ClassGuid),
                Enumerator = reader.String(ref data, DevKeys.EnumeratorName),
                HardwareIds = reader.StringList(ref data, DevKeys.HardwareIds),
                CompatibleIds = reader.StringList(ref data, DevKeys.CompatibleIds),
                DriverProvider = reader.String(ref data, DevKeys.DriverProvider),
                DriverDescription = reader.String(ref data, DevKeys.DriverDesc),
                InfPath = reader.String(ref data, DevKeys.DriverInfPath),
                InfSection = reader.String(ref data, DevKeys.DriverInfSection),
                MatchingDeviceId = reader.String(ref data, DevKeys.MatchingDeviceId),
                DriverVersion = reader.String(ref data, DevKeys.DriverVersion),
                DriverDate = reader.FileTime(ref data, DevKeys.DriverDate),
                Service = reader.String(ref data, DevKeys.Service),
                LocationInfo = reader.String(ref data, DevKeys.LocationInfo),
                IsPresent = reader.Bool(ref data, DevKeys.IsPresent) ?? true
            };
            if (d.InstanceId.Length == 0) continue;
            // For an instance ID such as PCI\VEN_x\y, the fallback enumerator is PCI, the text
            // before the first backslash.
            if (d.Enumerator.Length == 0) d.Enumerator = d.InstanceId.Split('\\')[0];
            if (d.Name.Length == 0) d.Name = d.InstanceId;

            uint status, problem = 0;
            if (d.IsPresent)
            {
                (status, problem) = reader.Status(ref data);
            }
            else
            {
                // Not attached: read the stored DevNode status property instead, with no problem code.
                status = reader.UInt(ref data, DevKeys.DevNodeStatus) ?? 0;
                problem = 0;
            }
            d.StatusFlags = status;
            d.ProblemCode = problem;
            d.DriverFile = ServiceImage(d.Service);
            // Only devices that are not third party and have a driver get this signer; others keep
            // whatever Signer DeviceInfo starts with.
            if (!d.IsThirdParty && d.HasDriver) d.Signer = "Microsoft Windows";
            // Runs after the name and enumerator fallbacks, so those filled values feed the PCI
            // and NVM checks.
            d.Category = Categorize(d);
            list.Add(d);
            // Reports once per 50 devices added, at counts 50, 100 and so on, so a run with fewer
            // than 50 devices reports nothing.
            if (list.Count % 50 == 0) progress?.Report(d.Name);
        }
        return list;
    }

    /// <summary>
    /// Returns the first argument that is not null, empty or whitespace, untrimmed, or an empty
    /// string when none qualifies.
    /// </summary>
    private static string First(params string[] v) => v.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";

    /// <summary>Resolves a service name to its expanded ImagePath, cached per process.</summary>
    private static string ServiceImage(string service)
    {
        if (string.IsNullOrEmpty(service)) return "";
        lock (_imageCache)
        {
            if (_imageCache.TryGetValue(service, out var cached)) return cached;
            var img = "";
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{service}");
                // The raw value is read unexpanded so the SystemRoot forms below can be normalized
                // first; a missing key or value yields empty.
                img = k?.GetValue("ImagePath", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "";
                // Example: \SystemRoot\System32\drivers\x.sys becomes
                // %SystemRoot%\System32\drivers\x.sys, and a bare System32\ path gets the same
                // prefix before expansion.
                img = img.Replace(@"\SystemRoot\", @"%SystemRoot%\", StringComparison.OrdinalIgnoreCase);
                if (img.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                    img = @"%SystemRoot%\" + img;
                img = Environment.ExpandEnvironmentVariables(img).Trim('"');
                // Quotes are trimmed first, so a quoted \??\ path also loses its four-character
                // prefix.
                if (img.StartsWith(@"\??\")) img = img[4..];
            }
            catch { /* ignore */ }
            _imageCache[service] = img;
            return img;
        }
    }

    /// <summary>Classify from class name, device name and enumerator.</summary>
    public static DeviceCategory Categorize(DeviceInfo d)
    {
        string cls = d.ClassName.ToLowerInvariant();
        string name = d.Name;
        // Unlisted classes fall to the default arm: PCI-enumerated devices become Pci, the rest
        // Other. Within the system class, the same PCI test picks Chipset over System.
        return cls switch
        {
            "processor" => DeviceCategory.Processor,
            "display" => DeviceCategory.Display,
            "media" or "audioendpoint" or "audioprocessingobject" => DeviceCategory.Audio,
            "net" => (WifiRx.IsMatch(name) || WifiRx.IsMatch(d.DriverDescription)) ? DeviceCategory.WiFi : DeviceCategory.Network,
            "bluetooth" => DeviceCategory.Bluetooth,
            "usbdevice" or "usb" => DeviceCategory.Usb,
            "hdc" or "scsiadapter" => name.Contains("NVM", StringComparison.OrdinalIgnoreCase) ? DeviceCategory.Nvme : DeviceCategory.StorageController,
            "diskdrive" or "cdrom" or "storagevolume" or "volume" => DeviceCategory.Disk,
            "monitor" => DeviceCategory.Monitor,
            "printer" or "printqueue" => DeviceCategory.Printer,
            "image" or "camera" => DeviceCategory.Camera,
            "mouse" or "hidclass" or "keyboard" => DeviceCategory.Input,
            "softwaredevice" or "softwarecomponent" => DeviceCategory.Software,
            "system" => d.Enumerator.Equals("PCI", StringComparison.OrdinalIgnoreCase) ? DeviceCategory.Chipset : DeviceCategory.System,
            _ => d.Enumerator.Equals("PCI", StringComparison.OrdinalIgnoreCase) ? DeviceCategory.Pci : DeviceCategory.Other
        };
    }
}
