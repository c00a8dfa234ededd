/*
 * Turns a list of update candidates into one batch of elevated operations, runs it, and maps the
 * results back to the candidates by position, recording each outcome in the history store. A
 * requested restore point is queued first, so candidate results start one slot later. Windows
 * Update candidates are installed by update ID and the others from their INF path. RollbackAsync
 * runs a single rollback operation for one device and records it the same way.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Result of installing one candidate.</summary>
public sealed record InstallItemResult(UpdateCandidate Candidate, bool Success, bool Changed, string NewVersion, string Message, bool Reboot);
/// <summary>Result of a whole install run (can be cancelled mid-way).</summary>
public sealed record InstallOutcome(List<InstallItemResult> Items, bool Cancelled, string? Error, OpResult? RestorePoint);

/// <summary>Installs update candidates in one elevated job, optionally after a restore point, and rolls drivers back.</summary>
public sealed class UpdateInstaller : IUpdateInstaller
{
    private const int NotBetter = 259;   // ERROR_NO_MORE_ITEMS: the package is no better than the installed driver

    private readonly ElevationClient _elev;
    private readonly IHistoryStore _history;

    public UpdateInstaller(ElevationClient elev, IHistoryStore history) { _elev = elev; _history = history; }

    public async Task<InstallOutcome> InstallAsync(IReadOnlyList<UpdateCandidate> items, bool restorePoint,
        IProgress<(int, int, string)>? progress = null, CancellationToken ct = default)
    {
        var ops = new List<ElevatedOp>();
        // The restore point goes first so it is taken before any driver changes, which the offset
        // below relies on.
        if (restorePoint)
            ops.Add(new ElevatedOp { Kind = OpKind.RestorePoint, Target = "RalnoVex driver update", Label = "restore point" });
        foreach (var c in items)
            ops.Add(c.Source == UpdateSourceKind.WindowsUpdate
                ? new ElevatedOp { Kind = OpKind.WindowsUpdate, Target = c.WindowsUpdateId, Ids = [c.WindowsUpdateId], Label = c.DeviceName }
                : new ElevatedOp { Kind = OpKind.InstallInf, Target = c.InfPath, Label = c.DeviceName });

        var job = await _elev.RunAsync(ops, progress, ct);
        // Cancellation returns an empty list and records no history.
        if (job.Cancelled) return new InstallOutcome(new(), true, "", null);
        if (job.Error.Length > 0)
        {
            _history.Add(HistoryKind.Failure, false, "upd.result.error", detail: job.Error);
            return new InstallOutcome(new(), false, job.Error, null);
        }

        OpResult? rp = null;
        if (restorePoint)
        {
            // The restore point result is found by kind rather than position. A missing result is
            // replaced by a placeholder with the message "no result".
            rp = job.Results.FirstOrDefault(r => r.Kind == OpKind.RestorePoint) ?? new OpResult { Message = "no result" };
            _history.Add(HistoryKind.RestorePoint, rp.Success, rp.Success ? "rp.created" : "rp.failed", detail: rp.Message);
        }
        var results = new List<InstallItemResult>();
        // Results are read by index. With a restore point and two candidates, the job results are
        // [restore point, first, second], so candidate index 1 reads result index 2.
        int offset = restorePoint ? 1 : 0;
        for (int i = 0; i < items.Count; i++)
        {
            var c = items[i];
            var r = job.Results.ElementAtOrDefault(i + offset) ?? new OpResult { Message = "no result" };
            bool changed = r.Success;
            // On success or code 259 the message is a translation key. Otherwise it is the raw
            // message, or the output when the message is empty.
            var message = r.Success ? "upd.result.installed" : r.Code == NotBetter ? "upd.result.notbetter"
                : r.Message.Length > 0 ? r.Message : r.Output;
            // Code 259 counts as success but not as a change, so NewVersion stays empty and
            // history shows no new version.
            var item = new InstallItemResult(c, r.Success || r.Code == NotBetter, changed, changed ? c.AvailableVersion : "", message, r.RebootRequired);
            results.Add(item);
            _history.Add(HistoryKind.Update, item.Success, message, c.DeviceName, c.InstalledVersion, item.NewVersion,
                $"{c.Source} {c.WindowsUpdateId}{c.InfPath} {r.Code} {r.Message} {r.Output}".Trim(), r.RebootRequired);
        }
        return new InstallOutcome(results, false, "", rp);
    }

    public async Task<OpResult> RollbackAsync(DeviceInfo device, CancellationToken ct = default)
    {
        var job = await _elev.RunAsync([new ElevatedOp { Kind = OpKind.Rollback, Target = device.InstanceId, Label = device.Name }], null, ct);
        if (job.Cancelled) return new OpResult { Success = false, Message = "elev.cancelled" };
        // When there is no result, the job error becomes the message.
        var r = job.Results.FirstOrDefault() ?? new OpResult { Success = false, Message = job.Error };
        // Records the device's current driver version as the old version and an empty string as
        // the new version.
        _history.Add(HistoryKind.Rollback, r.Success, r.Success ? "rb.done" : "rb.failed", device.Name, device.DriverVersion, "",
            $"{device.InstanceId} {r.Code} {r.Message}", r.RebootRequired);
        return r;
    }
}
