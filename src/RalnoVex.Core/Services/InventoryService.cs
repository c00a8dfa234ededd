/*
 * Builds a snapshot of the machine's system information, devices and driver-store packages,
 * publishes it as Current and saves it as indented JSON so it can be reloaded later. ScanAsync
 * reads system information first, then runs device and store enumeration side by side. A failure
 * in either is recorded as a warning instead of ending the scan; only cancellation propagates.
 * LoadCached restores the saved snapshot and marks it as cached, and both methods raise Changed
 * after replacing Current. HealthOf grades one device, and ComputeHealth turns counts over present
 * devices into a percentage score.
 */
using System.Text.Json;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

public sealed class InventoryService : IInventoryService
{
    private readonly IHardwareDetectionService _hw;
    private readonly IDriverStoreService _store;
    private readonly ISystemInfoService _sys;
    private readonly AppPaths _paths;
    private readonly Log _log;
    private readonly ISettingsService _settings;

    public Inventory? Current { get; private set; }
    public bool CurrentIsFromCache { get; private set; }
    public event EventHandler? Changed;

    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public InventoryService(IHardwareDetectionService hw, IDriverStoreService store, ISystemInfoService sys,
        AppPaths paths, Log log, ISettingsService settings)
    { _hw = hw; _store = store; _sys = sys; _paths = paths; _log = log; _settings = settings; }

    public async Task<Inventory> ScanAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        Inventory inv = new() { ScannedAt = DateTime.Now };
        progress?.Report("scan.step.system");
        inv.System = await Task.Run(_sys.Read, ct);

        progress?.Report("scan.step.devices");
        // Both enumerations are started before either is awaited, so device and store enumeration
        // overlap.
        Task<List<DeviceInfo>> devTask = Task.Run(() => _hw.Enumerate(includeDisconnected: true, ct: ct), ct);
        progress?.Report("scan.step.store");
        Task<List<DriverPackage>> storeTask = _store.EnumerateAsync(ct: ct);

        // Cancellation is rethrown so it is not turned into a warning. Any other failure leaves
        // Devices as the Inventory initialised it and still lets the store result be collected.
        try { inv.Devices = await devTask; } catch (OperationCanceledException) { throw; } catch (Exception ex) { inv.Warnings.Add($"devices: {ex.Message}"); _log.Error("scan", "device enumeration failed", ex.ToString()); }
        try { inv.Packages = await storeTask; } catch (OperationCanceledException) { throw; } catch (Exception ex) { inv.Warnings.Add($"store: {ex.Message}"); _log.Error("scan", "driver store enumeration failed", ex.ToString()); }

        // attach signer to third-party devices
        Dictionary<string, DriverPackage> pkgByName = inv.Packages
            .GroupBy(p => p.PublishedName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The lookup keeps the first package for each published name, ignoring case, so duplicate
        // names cannot make ToDictionary throw. A device gets a signer only when it is third-party
        // and its InfPath equals one of those names.
        foreach (DeviceInfo d in inv.Devices)
            if (d.IsThirdParty && pkgByName.TryGetValue(d.InfPath, out DriverPackage? p)) d.Signer = p.Signer;

        progress?.Report("scan.step.done");
        _log.Info("scan", "inventory complete", new { devices = inv.Devices.Count, packages = inv.Packages.Count, inv.Warnings });

        Current = inv; CurrentIsFromCache = false;
        // Current is already set, so a failed or cancelled save is swallowed and the in-memory
        // result still stands.
        try { await File.WriteAllTextAsync(_paths.LastInventory, JsonSerializer.Serialize(inv, Json), ct); } catch { }
        Changed?.Invoke(this, EventArgs.Empty);
        return inv;
    }

    public Inventory? LoadCached()
    {
        try
        {
            if (!File.Exists(_paths.LastInventory)) return null;
            Inventory? inv = JsonSerializer.Deserialize<Inventory>(File.ReadAllText(_paths.LastInventory));
            if (inv == null) return null;
            Current = inv; CurrentIsFromCache = true;
            Changed?.Invoke(this, EventArgs.Empty);
            return inv;
        }
        catch (Exception ex) { _log.Warn("scan", "cached inventory unreadable", ex.Message); return null; }
    }

    /// <summary>
    /// Checks run in a fixed order. An absent device counts as Good, a non-Good problem-code
    /// severity wins next, then a verified update, and a device with no driver and an empty
    /// ClassGuid is Unknown.
    /// </summary>
    public DeviceHealth HealthOf(DeviceInfo d, IReadOnlySet<string> devicesWithVerifiedUpdate)
    {
        if (!d.IsPresent) return DeviceHealth.Good;
        DeviceHealth byCode = ProblemCodes.Severity(d.ProblemCode, d.IsPresent);
        if (byCode != DeviceHealth.Good) return byCode;
        if (devicesWithVerifiedUpdate.Contains(d.InstanceId)) return DeviceHealth.UpdateAvailable;
        if (!d.HasDriver && d.ClassGuid.Length == 0) return DeviceHealth.Unknown;
        return DeviceHealth.Good;
    }

    public HealthScore ComputeHealth(Inventory inv, int verifiedUpdates)
    {
        List<DeviceInfo> present = inv.Devices.Where(d => d.IsPresent).ToList();
        int missing = present.Count(d => d.IsMissingDriver);
        int problems = present.Count(d => d.HasProblem && !d.IsMissingDriver && ProblemCodes.Severity(d.ProblemCode, true) == DeviceHealth.Problem);
        int attention = present.Count(d => ProblemCodes.Severity(d.ProblemCode, true) == DeviceHealth.Attention);
        // Each missing, problem, attention and update count is subtracted from the present
        // devices, clamped at zero and floored. For example, 10 present, 1 missing, 1 problem, 2
        // attention and 1 update give 100*5/10 = 50. With no present devices the score is null.
        int? score = present.Count == 0 ? null : (int)Math.Floor(100.0 * Math.Max(0, present.Count - missing - problems - attention - verifiedUpdates) / present.Count);
        return new HealthScore(present.Count, problems, missing, attention, verifiedUpdates, score);
    }
}
