/*
 * Builds a rescue kit on a target drive by running a selective backup of the chosen device
 * categories into a "RalnoVex Rescue" folder. When asked, and only if that backup succeeded, it
 * also copies the program's own folder beside the backup. It can also inject a driver folder into
 * an offline Windows image through one elevated DISM operation and record the outcome in history.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Rescue kit on a removable drive, and driver injection into an offline Windows image.</summary>
public sealed class RescueService : IRescueService
{
    private readonly IBackupService _backup;
    private readonly ElevationClient _elev;
    private readonly IHistoryStore _history;
    private readonly Log _log;

    public RescueService(IBackupService backup, ElevationClient elev, IHistoryStore history, Log log)
    {
        _backup = backup; _elev = elev; _history = history; _log = log;
    }

    public async Task<(BackupRunResult result, bool copiedPortable, string target)> CreateAsync(Inventory inv,
        IEnumerable<DeviceCategory> categories, string target, bool copyPortable,
        IProgress<(string, int, int)>? progress = null, CancellationToken ct = default)
    {
        var root = Path.Combine(target, "RalnoVex Rescue");
        var packages = _backup.SelectPackages(inv, BackupMode.Selective, null, categories);
        var result = await _backup.CreateAsync(inv, BackupMode.Selective, packages, root, false, progress, ct);
        bool portable = false;
        if (copyPortable && result.Success)
        {
            // The program itself, so the kit can be opened on a machine without it.
            progress?.Report(("rescue.step.portable", 0, 1));
            // A failed copy only logs a warning and leaves copiedPortable false, while
            // cancellation still propagates to the caller.
            try
            {
                var app = AppContext.BaseDirectory;
                foreach (var f in PathSafety.EnumerateFilesNoLinks(app))
                {
                    ct.ThrowIfCancellationRequested();
                    // Keeps the program's layout under the kit: with target E:\, a file at
                    // BaseDirectory\runtimes\x.dll lands at E:\RalnoVex
                    // Rescue\RalnoVex\runtimes\x.dll.
                    var dest = Path.Combine(root, "RalnoVex", Path.GetRelativePath(app, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Copy(f, dest, overwrite: true);
                }
                portable = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _log.Warn("rescue", "portable copy failed", ex.Message); }
        }
        return (result, portable, root);
    }

    public async Task<JobResult> InjectOfflineAsync(string imageRoot, string driverFolder, CancellationToken ct = default)
    {
        var job = await _elev.RunAsync([new ElevatedOp { Kind = OpKind.DismAddDriver, Target = imageRoot, Destination = driverFolder, Label = "dism" }], null, ct);
        if (!job.Cancelled)
        {
            var r = job.Results.FirstOrDefault();
            bool ok = r?.Success == true;
            // History is written only for jobs that were not cancelled. A job with no results
            // counts as failed, and with driver folder D:\drv, code 0 and no error the detail
            // trims to "D:\drv 0".
            _history.Add(HistoryKind.Inject, ok, ok ? "inject.done" : "inject.failed", imageRoot, "", "",
                $"{driverFolder} {r?.Code} {job.Error}".Trim());
        }
        return job;
    }
}
