using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>
/// Rates each driver package in the store for removal.
///
/// Rules:
/// * A package used by a device that is present right now is Blocked.
/// * A package recorded against a device that is not connected is Guarded when a newer
///   package for the same driver is in the store, otherwise Dangerous.
/// * An unused package with a newer one in the store is Safe, or Guarded for a critical class.
/// * An unused package with nothing newer is Guarded, or Dangerous for a critical class.
/// Snapshot-protected packages are excluded by the caller before this runs.
/// </summary>
public static class CleanupAnalyzer
{
    // Device classes that raise the risk of removing a package by one level.
    public static readonly HashSet<string> CriticalClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "SCSIAdapter", "HDC", "DiskDrive", "Volume", "Net", "Keyboard",
        "Display", "Processor", "Firmware", "SecurityDevices", "Extension",
    };

    /// <summary>
    /// Every package gets exactly one candidate, so an empty list gives an empty result.
    /// </summary>
    public static List<CleanupCandidate> Analyze(IReadOnlyList<DriverPackage> packages)
    {
        var list = new List<CleanupCandidate>();
        // Group by original INF name and provider, so that a same-named package from another
        // vendor is not taken as a replacement.
        var byName = packages.GroupBy(p => (p.OriginalName.ToLowerInvariant(), p.Provider.ToLowerInvariant())).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var p in packages)
        {
            var cand = new CleanupCandidate { Package = p };
            var mine = new DriverVersion(p.Date, DriverVersion.ParseVersion(p.Version));
            // Only strictly greater versions count, so an identical duplicate does not make either
            // copy look replaceable.
            var newer = byName[(p.OriginalName.ToLowerInvariant(), p.Provider.ToLowerInvariant())]
                .Where(x => !ReferenceEquals(x, p))
                .Where(x => new DriverVersion(x.Date, DriverVersion.ParseVersion(x.Version)).CompareTo(mine) > 0)
                .OrderByDescending(x => new DriverVersion(x.Date, DriverVersion.ParseVersion(x.Version)))
                .FirstOrDefault();
            cand.NewerVersion = newer?.Version ?? "";

            // Critical shifts risk only for unused packages; the in-use branches ignore it.
            bool critical = CriticalClasses.Contains(p.ClassName);
            // Use by a present device overrides every other rule.
            if (p.InUseByPresentDevice)
            {
                cand.Risk = CleanupRisk.Blocked;
                cand.ReasonKey = "clean.reason.inuse";
                cand.UsageKey = "clean.usage.active";
            }
            else if (p.InUse)
            {
                // Device recorded against this package but not currently connected. With a newer
                // version in the store the device stays covered (Guarded); with nothing newer,
                // removal takes the device with it (Dangerous).
                cand.UsageKey = "clean.usage.disconnected";
                // Medium with a newer package in the store, High with none, regardless of class.
                cand.Risk = newer != null ? CleanupRisk.Medium : CleanupRisk.High;
                cand.ReasonKey = newer != null ? "clean.reason.disconnected.newer" : "clean.reason.disconnected.only";
            }
            else if (newer != null)
            {
                cand.UsageKey = "clean.usage.none";
                cand.Risk = critical ? CleanupRisk.Medium : CleanupRisk.Low;
                cand.ReasonKey = critical ? "clean.reason.older.critical" : "clean.reason.older";
            }
            else
            {
                cand.UsageKey = "clean.usage.none";
                cand.Risk = critical ? CleanupRisk.High : CleanupRisk.Medium;
                cand.ReasonKey = "clean.reason.unused.only";
            }
            list.Add(cand);
        }
        // Sorted by CleanupRisk's declared order, then by original name.
        return list.OrderBy(c => c.Risk).ThenBy(c => c.Package.OriginalName).ToList();
    }
}
