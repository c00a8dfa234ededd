using System.Diagnostics;
using System.Text.Json;
using System.IO;
using System.ComponentModel;

namespace RalnoVex.Core.Services;

/// <summary>
/// Runs a set of elevated operations. If the caller is already elevated, the operations execute in-process;
/// otherwise the helper process is launched with ONE UAC prompt and the job is handed over as base64 JSON
/// on the command line.
/// </summary>
public sealed class ElevationClient
{
    private readonly AppPaths _paths;
    private readonly Log _log;

    public ElevationClient(AppPaths paths, Log log)
    {
        _paths = paths;
        _log = log;
    }

    /// <summary>Run the given operations. Returns the combined result.</summary>
    public async Task<JobResult> RunAsync(IEnumerable<ElevatedOp> ops,
        IProgress<(int done, int total, string label)>? progress = null, CancellationToken ct = default)
    {
        // A fresh GUID name guarantees the result file does not exist yet, which validation
        // requires.
        var job = new ElevatedJob { Ops = [.. ops], ResultFile = Path.Combine(_paths.Jobs, $"{Guid.NewGuid():N}.result.json") };

        if (Elevation.IsElevated)
        {
            var exec = new ElevatedExecutor(_log);
            // Task.Run keeps the synchronous native calls off the caller's thread.
            return await Task.Run(() => exec.RunAsync(job, (d, t, l) => progress?.Report((d, t, l)), ct), ct);
        }

        return await RunViaHelperAsync(job, progress, ct);
    }

    /// <summary>The elevated helper process body: read the job from argv, validate, execute, write the result.</summary>
    public static async Task<int> RunHelperAsync(string payload, Log log)
    {
        ElevatedJob? job;
        // Bad base64 or bad JSON gives exit code 2 with no result file.
        try { job = JsonSerializer.Deserialize<ElevatedJob>(Convert.FromBase64String(payload)); }
        catch { return 2; }
        if (job == null) return 2;

        var msg = JobValidator.Validate(job);
        // An invalid result path leaves nowhere safe to write, so only the exit code reports it.
        if (msg is "result file" or "result location") return 2; // no channel to report through
        if (!string.IsNullOrEmpty(msg))
        {
            await File.WriteAllTextAsync(job.ResultFile, JsonSerializer.Serialize(new JobResult { Error = msg }));
            return 1;
        }
        var progressFile = job.ResultFile + ".progress";
        var exec = new ElevatedExecutor(log);
        JobResult result;
        try
        {
            // No cancellation token is passed, so the helper always runs every op.
            result = await exec.RunAsync(job, (d, t, l) =>
            {
                // The file is rewritten whole as "done\ttotal\tlabel". Tabs in the label are
                // replaced so that the reader splits it into exactly three parts.
                try { File.WriteAllText(progressFile, $"{d}\t{t}\t{l.Replace('\t', ' ')}"); }
                catch { /* progress is best-effort */ }
            });
        }
        catch (Exception ex) { result = new JobResult { Error = ex.Message }; }
        await File.WriteAllTextAsync(job.ResultFile, JsonSerializer.Serialize(result));
        // Returns 0 even when individual ops failed. Only a job-level error gives 1.
        return result.Error.Length == 0 ? 0 : 1;
    }

    private async Task<JobResult> RunViaHelperAsync(ElevatedJob job,
        IProgress<(int, int, string)>? progress, CancellationToken ct)
    {
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(job));
        var psi = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("no process path"))
        {
            // UseShellExecute + runas is what raises the UAC prompt; everything else stays hidden.
            UseShellExecute = true,
            Verb = "runas",
            Arguments = $"--elevated {payload}",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        Process? proc;
        try { proc = Process.Start(psi); }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // user cancelled the UAC prompt
        { return new JobResult { Started = false, Cancelled = true }; }
        if (proc == null) return new JobResult { Started = false, Error = "helper did not start" };

        var progressFile = job.ResultFile + ".progress";
        using (proc)
        {
            // Polls every 300 ms. Cancelling stops the polling only: the helper keeps running and
            // its exit is still awaited.
            while (!proc.HasExited)
            {
                ReportProgress(progressFile, progress);
                try { await Task.Delay(300, ct); }
                catch (OperationCanceledException) { break; }
            }
            await proc.WaitForExitAsync();
        }
        // One more read picks up the last progress written before the helper exited.
        ReportProgress(progressFile, progress);
        try
        {
            if (!File.Exists(job.ResultFile))
                return new JobResult { Error = "helper wrote no result" };
            return JsonSerializer.Deserialize<JobResult>(await File.ReadAllTextAsync(job.ResultFile))
                   ?? new JobResult { Error = "empty result" };
        }
        finally
        {
            try { File.Delete(job.ResultFile); File.Delete(progressFile); } catch { /* swept at next start */ }
        }
    }

    private static void ReportProgress(string file, IProgress<(int, int, string)>? progress)
    {
        if (progress == null || !File.Exists(file)) return;
        try
        {
            // Sharing ReadWrite and Delete avoids blocking the helper's rewrites. A half-written
            // file fails to parse and is skipped.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            var parts = sr.ReadToEnd().Split('\t');
            if (parts.Length >= 3 && int.TryParse(parts[0], out var d) && int.TryParse(parts[1], out var t))
                progress.Report((d, t, parts[2]));
        }
        catch { /* best-effort progress */ }
    }
}
