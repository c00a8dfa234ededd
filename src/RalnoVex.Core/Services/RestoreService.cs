/*
 * Runs a restore in stages that share one RestoreSession. Open finds the folder and reads the
 * manifest. VerifyAsync stores the checksum report. CheckCompatibility builds one rated
 * RestoreItem per exported package, and RestoreAsync sends the chosen INFs as a single elevated
 * job and records each result in history. CheckCompatibility depends on the stored report, and
 * Close must follow Open so that an extracted zip is deleted.
 */
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>
/// Set by CheckCompatibility in the order its checks run: HashMismatch, Incompatible, NoDevice,
/// Missing, then Newer, Same or Older.
/// </summary>
public enum RestoreFit { Newer, Missing, Same, Older, NoDevice, Incompatible, HashMismatch }

/// <summary>
/// Opens a backup (folder, its Manifest.json or a .zip), verifies it, rates each package against the
/// devices present now and restores the chosen ones in one elevated job.
/// </summary>
public sealed class RestoreService : IRestoreService
{
    private readonly AppPaths _paths;
    private readonly IBackupService _backup;
    private readonly ElevationClient _elev;
    private readonly IHistoryStore _history;

    public RestoreService(AppPaths paths, IBackupService backup, ElevationClient elev, IHistoryStore history)
    {
        _paths = paths; _backup = backup; _elev = elev; _history = history;
    }

    public RestoreSession Open(string path)
    {
        var s = new RestoreSession { SourcePath = path };
        // A folder is used in place and a Manifest.json path uses its parent folder. A .zip goes
        // into a new staging folder marked Extracted, so that Close deletes it.
        if (Directory.Exists(path)) s.Folder = path;
        else if (File.Exists(path) && Path.GetFileName(path).Equals("Manifest.json", StringComparison.OrdinalIgnoreCase))
            s.Folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        else if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            s.Folder = Path.Combine(_paths.Staging, "restore-" + Guid.NewGuid().ToString("N"));
            s.Extracted = true;
            // If extraction fails, the partial folder is removed before the exception is rethrown.
            try { SafeZip.Extract(path, s.Folder); }
            catch { Close(s); throw; }
        }
        else throw new FileNotFoundException("restore.notfound", path);

        var m = BackupService.ReadManifest(Path.Combine(s.Folder, "Manifest.json"));
        // A source without a readable manifest is rejected, and any extracted copy is removed
        // first.
        if (m == null) { Close(s); throw new InvalidDataException("restore.nomanifest"); }
        s.Manifest = m;
        return s;
    }

    public async Task VerifyAsync(RestoreSession s, CancellationToken ct = default)
        => s.Verify = await _backup.VerifyAsync(s.Folder, ct);

    public void CheckCompatibility(RestoreSession s, Inventory current)
    {
        var m = s.Manifest;
        // Both lists are cleared, so a second call after a new scan rebuilds the items instead of
        // adding duplicates.
        s.Warnings.Clear();
        s.Items.Clear();
        // An empty manifest architecture skips this check; both mismatches only add warnings and
        // block no item.
        if (m.Architecture.Length > 0 && !m.Architecture.Equals(current.System.Architecture, StringComparison.OrdinalIgnoreCase))
            s.Warnings.Add("restore.warn.arch");
        if (!m.ComputerName.Equals(current.System.ComputerName, StringComparison.OrdinalIgnoreCase))
            s.Warnings.Add("restore.warn.otherpc");

        // Missing and mismatched files from the verify report; without a prior VerifyAsync this
        // list is empty and no item becomes HashMismatch.
        var bad = (s.Verify?.Missing ?? []).Concat(s.Verify?.Mismatched ?? []).ToList();
        var present = current.Devices.Where(d => d.IsPresent).ToList();
        // Each exported package gets one item, and each item stops at the first check that decides
        // it.
        foreach (var e in m.Packages.Where(p => p.Exported))
        {
            var item = new RestoreItem { Entry = e };
            s.Items.Add(item);
            // A bad file "pkg1/x.sys" marks folder "pkg1", and the slash keeps "pkg10" from
            // matching. InfFullPath stays empty here, which RestoreAsync relies on.
            if (bad.Any(f => f.StartsWith(e.Folder + "/", StringComparison.OrdinalIgnoreCase)))
            { item.Fit = RestoreFit.HashMismatch; item.Reason = "restore.reason.hash"; continue; }
            InfInfo? inf = null;
            try
            {
                // An InvalidDataException from either call leaves inf null, which rates the
                // package Incompatible with reason noinf.
                item.InfFullPath = PathSafety.SafeCombine(s.Folder, e.Folder + "/" + e.Inf);
                inf = InfParser.TryParse(item.InfFullPath, current.System.Build);
            }
            catch (InvalidDataException) { }
            if (inf == null || !inf.SupportsX64)
            { item.Fit = RestoreFit.Incompatible; item.Reason = inf == null ? "restore.reason.noinf" : "restore.reason.arch"; continue; }
            // The signature result is stored for display but does not change the fit.
            item.Signed = SignatureService.VerifyCatalogForInf(inf).Valid;

            // A present device matches when any of its hardware or compatible IDs is a key in the
            // INF's model table.
            var matched = present.Where(d => d.HardwareIds.Concat(d.CompatibleIds).Any(inf.Models.ContainsKey)).ToList();
            item.MatchedDevices = matched.Select(d => d.InstanceId).ToList();
            var installed = matched.FirstOrDefault(d => d.HasDriver);
            item.InstalledVersion = installed?.DriverVersion ?? "";
            if (matched.Count == 0) { item.Fit = RestoreFit.NoDevice; item.Reason = "restore.reason.nodevice"; continue; }
            // If any matched device lacks a driver, the package is Missing even when another
            // matched device has one.
            if (matched.Any(d => d.IsMissingDriver || !d.HasDriver) || installed == null)
            { item.Fit = RestoreFit.Missing; item.Reason = "restore.reason.missing"; continue; }

            // Compares the backup's date and version with the installed ones: a positive result
            // means the backup is newer.
            int cmp = new DriverVersion(e.Date, DriverVersion.ParseVersion(e.Version))
                .CompareTo(new DriverVersion(installed.DriverDate, DriverVersion.ParseVersion(installed.DriverVersion)));
            (item.Fit, item.Reason) = cmp > 0 ? (RestoreFit.Newer, "restore.reason.newer")
                : cmp == 0 ? (RestoreFit.Same, "restore.reason.same")
                : (RestoreFit.Older, "restore.reason.older");
        }
    }

    public async Task<RestoreOutcome> RestoreAsync(RestoreSession s, IEnumerable<RestoreItem> items, bool createRestorePoint,
        IProgress<(int, int, string)>? progress = null, CancellationToken ct = default)
    {
        // A package that failed its checksum was given no INF path: there is nothing to hand to Windows.
        var all = items.ToList();
        var chosen = all.Where(i => i.InfFullPath.Length > 0).ToList();
        var ops = new List<ElevatedOp>();
        if (createRestorePoint)
            ops.Add(new ElevatedOp { Kind = OpKind.RestorePoint, Target = "RalnoVex driver restore", Label = "restore point" });
        // A package with no device here only goes into the store, ready for when the device returns.
        ops.AddRange(chosen.Select(i => new ElevatedOp
        {
            Kind = i.Fit == RestoreFit.NoDevice ? OpKind.AddToStore : OpKind.InstallInf,
            Target = i.InfFullPath, Label = i.Entry.OriginalName,
        }));
        // Items without an INF path come back as failures carrying their localized reason, ahead
        // of the job results.
        var results = all.Except(chosen).Select(i => (i, new OpResult { Success = false, Message = Loc.T(i.Reason) })).ToList();
        // With nothing to install no job runs, not even the restore point.
        if (chosen.Count == 0) return new RestoreOutcome(results, false, "");
        var job = await _elev.RunAsync(ops, progress, ct);
        // A cancelled job returns no per-item results at all, not even for the skipped items.
        if (job.Cancelled) return new RestoreOutcome(new(), true, "");
        if (job.Error.Length > 0)
        {
            _history.Add(HistoryKind.Restore, false, "restore.failed", detail: job.Error);
            return new RestoreOutcome(new(), false, job.Error);
        }
        // Results line up with ops: with a restore point, result 0 belongs to it and item i's
        // result is at i+1, so three items use results 1 to 3.
        int offset = createRestorePoint ? 1 : 0;
        if (createRestorePoint && job.Results.FirstOrDefault() is { } rp)
            _history.Add(HistoryKind.RestorePoint, rp.Success, rp.Success ? "rp.created" : "rp.failed", detail: rp.Message);
        for (int i = 0; i < chosen.Count; i++)
        {
            // A result the job did not return is replaced by one with the message "no result".
            var r = job.Results.ElementAtOrDefault(i + offset) ?? new OpResult { Message = "no result" };
            results.Add((chosen[i], r));
            // Old version is the one installed now and new version is the backup's, with the
            // source path, code and output kept as detail.
            _history.Add(HistoryKind.Restore, r.Success, r.Success ? "rs.installed" : "rs.failed", chosen[i].Entry.OriginalName,
                chosen[i].InstalledVersion, chosen[i].Entry.Version, $"{s.SourcePath} {r.Code} {r.Message} {r.Output}".Trim(), r.RebootRequired);
        }
        return new RestoreOutcome(results, false, "");
    }

    /// <summary>Removes what <see cref="Open"/> extracted; a backup folder opened in place is left alone.</summary>
    public void Close(RestoreSession s)
    {
        // Only extracted copies are deleted, and errors during deletion are ignored.
        if (s.Extracted)
            try { Directory.Delete(s.Folder, true); } catch { }
    }
}
