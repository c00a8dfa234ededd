/*
 * Runs a system console tool with captured output and a time limit, and reports whether the
 * current process is elevated.
 */
using System.Diagnostics;

namespace RalnoVex.Core.Services;

public sealed record ToolResult(int ExitCode, string Output, string Error);

/// <summary>Runs a console tool of the system (pnputil, schtasks, dism, expand) and captures its output.</summary>
public static class SystemTool
{
    public static async Task<ToolResult> RunAsync(string file, IEnumerable<string> args, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // ArgumentList passes each argument separately, so spaces in a path need no manual
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(file + " did not start");
        // Both streams are drained from the start so a child filling a pipe cannot block.
        // CancellationToken.None lets them finish once the process exits or is killed.
        var output = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = p.StandardError.ReadToEndAsync(CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout ?? TimeSpan.FromMinutes(10));
        try { await p.WaitForExitAsync(limit.Token); }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            // Caller cancellation surfaces as OperationCanceledException; only the time limit, ten
            // minutes by default, becomes TimeoutException.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{file} did not finish in time");
        }
        return new ToolResult(p.ExitCode, await output, await error);
    }
}

public static class Elevation
{
    /// <summary>True when this process runs with an administrator token.</summary>
    public static bool IsElevated => Environment.IsPrivilegedProcess;
}
