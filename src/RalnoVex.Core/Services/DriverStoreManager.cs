/*
 * Deletes and adds driver store packages, running each call's operations as one batched elevated
 * job. DeleteAsync checks the caller's list against a fresh enumeration and fails the packages
 * that vanished or changed straight away. It sends the rest as delete operations, then pairs each
 * with its outcome and logs it to history. AddPackagesAsync turns INF paths into add or install
 * operations and returns the job result as it is.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Removes driver packages from the store, with per-item results.</summary>
public sealed class DriverStoreManager : IDriverStoreManager
{
    private readonly IDriverStoreService _store;
    private readonly ElevationClient _elev;
    private readonly IHistoryStore _history;

    public DriverStoreManager(IDriverStoreService store, ElevationClient elev, IHistoryStore history)
    {
        _store = store; _elev = elev; _history = history;
    }

    public async Task<List<(DriverPackage Pkg, OpResult Result)>> DeleteAsync(
        IReadOnlyList<DriverPackage> packages, IProgress<(int done, int total, string current)>? progress = null,
        CancellationToken ct = default)
    {
        // Re-enumerate just before deleting so we never act on a stale list, and drop anything
        // that became in use in the meantime.
        var live = await _store.EnumerateAsync(ct);
        // Keyed by published name, ignoring case, because that is the name each delete operation
        // targets.
        var liveByName = live.ToDictionary(p => p.PublishedName, StringComparer.OrdinalIgnoreCase);

        var results = new List<(DriverPackage, OpResult)>();
        var ops = new List<ElevatedOp>();
        foreach (var p in packages)
        {
            if (!liveByName.TryGetValue(p.PublishedName, out var cur))
            {
                results.Add((p, new OpResult { Success = false, Message = "clean.gone" }));
                continue;
            }
            // A matching published name with a different original INF name means the slot now
            // holds another package, so it is refused like one that became in use.
            if (cur.InUseByPresentDevice || !cur.OriginalName.Equals(p.OriginalName, StringComparison.OrdinalIgnoreCase))
            {
                results.Add((p, new OpResult { Success = false, Message = "clean.became.inuse" }));
                continue;
            }
            ops.Add(new ElevatedOp { Kind = "delete", Target = p.PublishedName, Label = p.OriginalName });
        }

        // When every package was skipped, no elevated job starts and only the skip results are
        // returned.
        if (ops.Count > 0)
        {
            var job = await _elev.RunAsync(ops, progress, ct);
            foreach (var op in ops)
            {
                var pkg = packages.First(x => x.PublishedName.Equals(op.Target, StringComparison.OrdinalIgnoreCase));
                // Results are matched to operations by exact target string, and an operation with
                // no result fails with the job's error message. On cancellation every batched
                // package is reported cancelled and nothing goes to history.
                var res = job.Cancelled
                    ? new OpResult { Success = false, Message = "elev.cancelled" }
                    : job.Results.FirstOrDefault(r => r.Target == op.Target) ?? new OpResult { Success = false, Message = job.Error };
                // Results list skipped packages first, then the batched ones in operation order.
                results.Add((pkg, res));
                if (!job.Cancelled)
                    _history.Add(HistoryKind.Delete, res.Success, res.Success ? "clean.deleted" : "clean.delete.failed",
                        pkg.OriginalName, pkg.Version, "", pkg.PublishedName + " " + res.Message);
            }
        }
        return results;
    }

    public Task<JobResult> AddPackagesAsync(IEnumerable<string> infPaths, bool install, CancellationToken ct = default) =>
        _elev.RunAsync(infPaths.Select(i => new ElevatedOp
            { Kind = install ? "install-inf" : "add-to-store", Target = i, Label = Path.GetFileName(i) }), null, ct);
}
