/*
 * Sets or removes the scheduled task through one elevated job per change, records each attempt
 * that is not cancelled in the history store, and checks whether the task exists by querying
 * schtasks.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Periodic driver-store backup via an elevated scheduled task.</summary>
public sealed class SchedulerService(ElevationClient elev, IHistoryStore history) : ISchedulerService
{
    public async Task<bool> TaskExistsAsync()
    {
        // A non-zero exit code, or any exception while running schtasks, counts as the task not
        // existing.
        try { var r = await SystemTool.RunAsync("schtasks.exe", ["/Query", "/TN", ElevatedExecutor.TaskName]); return r.ExitCode == 0; }
        catch { return false; }
    }

    public async Task<OperationResult> ApplyAsync(AppSettings s)
    {
        // When scheduling is on, the frequency, time and day are joined with '|' into one target
        // string.
        var op = s.Schedule != ScheduleFrequency.Off
            ? new ElevatedOp { Kind = "schedule-set", Target = $"{s.Schedule}|{s.ScheduleTime}|{s.ScheduleDay}", Label = "schedule" }
            : new ElevatedOp { Kind = "schedule-remove", Label = "schedule" };

        var job = await elev.RunAsync([op]);
        // A cancelled elevation returns before anything is written to history.
        if (job.Cancelled)
            return OperationResult.Fail("elev.cancelled");

        var r = job.Results.FirstOrDefault();
        // Success needs both an empty job error and a successful first result; a missing result
        // counts as failure.
        bool ok = job.Error.Length == 0 && (r?.Success ?? false);
        history.Add(HistoryKind.Schedule, ok, ok ? "sched.saved" : "sched.failed", detail: $"{op.Target} {r?.Output} {job.Error}");
        return ok ? OperationResult.Ok("sched.saved") : OperationResult.Fail("sched.failed", r?.Code ?? 0, r?.Output ?? job.Error);
    }
}
