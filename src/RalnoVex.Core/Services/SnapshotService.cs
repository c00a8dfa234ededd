/*
 * Saves inventories as labelled JSON snapshot files in the snapshots folder, lists and loads them
 * back, deletes them, and diffs two inventories. Save names each file after the inventory's scan
 * time and logs a history entry. List and Load tolerate unreadable files by skipping them or
 * returning null. Compare is static and takes any two inventories. It matches present devices by
 * instance ID and packages by published name, original name and version together.
 */
using System.Text.Json;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

public sealed record SnapshotInfo(string Path, DateTime CreatedAt, string Label, int Devices, int Packages);

public sealed class CompareResult
{
    public List<DeviceInfo> AddedDevices { get; } = new();
    public List<DeviceInfo> RemovedDevices { get; } = new();
    public List<(DeviceInfo Before, DeviceInfo After)> DriverChanged { get; } = new();
    public List<(DeviceInfo Before, DeviceInfo After)> StatusChanged { get; } = new();
    public List<DriverPackage> AddedPackages { get; } = new();
    public List<DriverPackage> RemovedPackages { get; } = new();

    /// <summary>
    /// True only when all six lists are empty, meaning Compare found no difference of any kind.
    /// </summary>
    public bool Empty => AddedDevices.Count + RemovedDevices.Count + DriverChanged.Count
                         + StatusChanged.Count + AddedPackages.Count + RemovedPackages.Count == 0;
}

public sealed class SnapshotService : ISnapshotService
{
    private readonly AppPaths _paths;
    private readonly IHistoryStore _history;
    public SnapshotService(AppPaths paths, IHistoryStore history) { _paths = paths; _history = history; }

    public SnapshotInfo Save(Inventory inv, string label)
    {
        // The name has one-second resolution, so saving another inventory scanned in the same
        // second overwrites the earlier file.
        var file = Path.Combine(_paths.Snapshots, $"snapshot-{inv.ScannedAt:yyyyMMdd-HHmmss}.json");
        File.WriteAllText(file, JsonSerializer.Serialize(new SnapshotFile { Label = label, Inventory = inv }));
        _history.Add(HistoryKind.Snapshot, true, "snap.saved", "", "", "", label);
        // The device count covers present devices only, the same figure List reports for this
        // file.
        return new SnapshotInfo(file, inv.ScannedAt, label,
            inv.Devices.Count(d => d.IsPresent), inv.Packages.Count);
    }

    public List<SnapshotInfo> List()
    {
        var list = new List<SnapshotInfo>();
        foreach (var f in Directory.GetFiles(_paths.Snapshots, "snapshot-*.json"))
        {
            // A file that cannot be read or parsed is left out of the list instead of failing the
            // whole listing.
            try
            {
                var sf = JsonSerializer.Deserialize<SnapshotFile>(File.ReadAllText(f));
                if (sf == null) continue;
                list.Add(new SnapshotInfo(f, sf.Inventory.ScannedAt, sf.Label,
                    sf.Inventory.Devices.Count(d => d.IsPresent), sf.Inventory.Packages.Count));
            }
            catch { }
        }
        // Sorted newest first by the scan time stored inside each file, not by the file's
        // timestamps.
        return list.OrderByDescending(s => s.CreatedAt).ToList();
    }

    public Inventory? Load(string path)
    {
        // Any read or parse failure returns null, so callers must handle a missing inventory.
        try { return JsonSerializer.Deserialize<SnapshotFile>(File.ReadAllText(path))?.Inventory; }
        catch { return null; }
    }

    /// <summary>
    /// Paths outside the snapshots folder and files that do not exist are ignored without error.
    /// </summary>
    public void Delete(string path)
    {
        // Only ever delete files inside the snapshots folder.
        if (!PathSafety.IsInside(_paths.Snapshots, path) || !File.Exists(path)) return;
        File.Delete(path);
    }

    public static CompareResult Compare(Inventory before, Inventory after)
    {
        var r = new CompareResult();
        // Disconnected devices are dropped from both sides before comparing, and duplicate
        // instance IDs keep the first device seen.
        var b = before.Devices.Where(d => d.IsPresent).GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
                              .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var a = after.Devices.Where(d => d.IsPresent).GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase)
                             .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var (id, dev) in a)
            if (!b.ContainsKey(id)) r.AddedDevices.Add(dev);
        foreach (var (id, dev) in b)
            if (!a.ContainsKey(id)) r.RemovedDevices.Add(dev);
        foreach (var (id, dev) in b)
        {
            if (!a.TryGetValue(id, out var other)) continue;
            // A device can land in both DriverChanged and StatusChanged when its driver and
            // problem code change together.
            if (!string.Equals(dev.DriverVersion, other.DriverVersion, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(dev.InfPath, other.InfPath, StringComparison.OrdinalIgnoreCase))
                r.DriverChanged.Add((dev, other));
            if (dev.ProblemCode != other.ProblemCode)
                r.StatusChanged.Add((dev, other));
        }
        // Because version is part of the key, an update under one published name, say oem12.inf at
        // 1.0 then 2.0, shows as one removed and one added package.
        var bp = before.Packages.Select(p => p.PublishedName + "|" + p.OriginalName + "|" + p.Version)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var ap = after.Packages.Select(p => p.PublishedName + "|" + p.OriginalName + "|" + p.Version)
                               .ToHashSet(StringComparer.OrdinalIgnoreCase);
        r.AddedPackages.AddRange(after.Packages.Where(p => !bp.Contains(p.PublishedName + "|" + p.OriginalName + "|" + p.Version)));
        r.RemovedPackages.AddRange(before.Packages.Where(p => !ap.Contains(p.PublishedName + "|" + p.OriginalName + "|" + p.Version)));
        return r;
    }

    /// <summary>
    /// The defaults keep Label and Inventory non-null when a file omits those properties.
    /// </summary>
    private sealed class SnapshotFile { public string Label { get; set; } = ""; public Inventory Inventory { get; set; } = new(); }
}
