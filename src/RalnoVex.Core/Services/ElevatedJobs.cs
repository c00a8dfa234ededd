/*
 * Describes the work an unelevated process hands to an elevated one, and carries it out. An
 * ElevatedJob holds ElevatedOp entries and a result-file path. ElevatedExecutor.RunAsync first
 * passes the whole job through JobValidator.Validate and refuses all of it if any op is bad. It
 * then runs the ops in order, turning each into an OpResult through pnputil, dism, schtasks or
 * Win32 setup and restore APIs. A failing op is recorded and the later ops still run, while a
 * cancel seen between ops throws out of RunAsync.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using RalnoVex.Core.Native;

namespace RalnoVex.Core.Services;

/// <summary>
/// One unit of elevated work. The unelevated process serializes this and the elevated
/// one deserializes and validates it.
/// </summary>
public sealed class ElevatedOp
{
    /// <summary>"restore-point" | "export" | "install-inf" | "add-to-store" | "delete" | "wu-install" | "rollback" | "scan-devices" | "dism-add" | "schedule-set" | "schedule-remove"</summary>
    public string Kind { get; set; } = "";
    /// <summary>Device instance id, driver name, INF path, or whatever the kind needs.</summary>
    public string Target { get; set; } = "";
    /// <summary>
    /// A second path that some kinds need: the export folder for export, and the driver source
    /// folder for dism-add.
    /// </summary>
    public string Destination { get; set; } = "";
    /// <summary>
    /// Update identifiers for wu-install. Validation requires 1 to 100 strings in GUID form.
    /// </summary>
    public List<string> Ids { get; set; } = new();
    public string Label { get; set; } = "";
}

public sealed class ElevatedJob
{
    /// <summary>
    /// Validate requires this to be a new .result.json file directly inside an existing Jobs
    /// folder.
    /// </summary>
    public string ResultFile { get; set; } = "";
    public List<ElevatedOp> Ops { get; set; } = new();
}

public sealed class OpResult
{
    public string Kind { get; set; } = "";
    public string Target { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Success { get; set; }
    public bool RebootRequired { get; set; }
    /// <summary>
    /// Holds the process exit code for tool-based ops, the Win32 error for API-based ones, or the
    /// exception HResult when an op threw. It is 0 when an API call succeeds.
    /// </summary>
    public int Code { get; set; }
    public string Message { get; set; } = "";
    public string Output { get; set; } = "";
}

public sealed class JobResult
{
    public List<OpResult> Results { get; set; } = new();
    public bool Cancelled { get; set; }
    public bool AnyReboot => Results.Any(r => r.RebootRequired);
    /// <summary>
    /// The elevated process itself ran.
    /// </summary>
    public bool Started { get; set; } = true;
    /// <summary>
    /// Set to "validation: " plus the reason when Validate refuses the job; Results then stays
    /// empty.
    /// </summary>
    public string Error { get; set; } = "";
    /// <summary>True only when every planned op ran and none failed. Results alone is not enough:
    /// a cancel or an executor fault can leave fewer Results entries than ops the caller planned.</summary>
    public bool AllSucceeded => Started && !Cancelled && Error.Length == 0 && Results.All(r => r.Success);
}

/// <summary>
/// Validation the elevated side applies as if the request was forged.
/// </summary>
public static class JobValidator
{
    /// <summary>
    /// Matches published names such as oem7.inf or OEM12345.inf, ignoring case, with at most five
    /// digits.
    /// </summary>
    static readonly Regex OemInf = new(@"^oem\d{1,5}\.inf$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Canonical 8-4-4-4-12 hex form, without braces.
    /// </summary>
    static readonly Regex Guidish = new(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$");
    /// <summary>
    /// A frequency, a 24-hour HH:mm time and an English day name joined by "|", for example
    /// Weekly|03:30|Sunday. Hours run from 00 to 23 and minutes from 00 to 59.
    /// </summary>
    static readonly Regex Schedule = new(@"^(Daily|Weekly|Monthly)\|([01]\d|2[0-3]):[0-5]\d\|(Sunday|Monday|Tuesday|Wednesday|Thursday|Friday|Saturday)$");

    public static bool IsOemInf(string s) => OemInf.IsMatch(s);

    /// <summary>
    /// True when imageRoot is the root of the running Windows volume.
    /// </summary>
    public static bool IsRunningWindowsRoot(string imageRoot)
    {
        // Takes the drive root of the Windows folder, with C:\ used only when GetPathRoot returns
        // null. Trailing backslashes are stripped on both sides, so D:\ and D: compare equal.
        var systemRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
        return string.Equals(Path.GetFullPath(imageRoot).TrimEnd('\\'),
            systemRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSafeAbsolutePath(string p)
    {
        // Rejects empty input, input over 1024 characters and input with control characters before
        // any Path call sees it.
        if (string.IsNullOrWhiteSpace(p) || p.Length > 1024 || p.Any(char.IsControl)) return false;
        // Any ".." substring is refused, even inside a file name. Relative or drive-relative paths
        // such as C:foo fail IsPathFullyQualified.
        if (!Path.IsPathFullyQualified(p) || p.Contains("..")) return false;
        try
        {
            // A path is accepted only when normalising it changes nothing except trailing
            // backslashes. Forward slashes, doubled separators and "." segments therefore fail,
            // and an exception from GetFullPath also means rejection.
            return string.Equals(Path.GetFullPath(p).TrimEnd('\\'), p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Returns null when the job is acceptable, or a reason.</summary>
    public static string? Validate(ElevatedJob job)
    {
        // The result file must sit directly under an existing Jobs folder, never inside a reparse point,
        // never overwriting a file that already exists.
        if (!IsSafeAbsolutePath(job.ResultFile) || !job.ResultFile.EndsWith(".result.json", StringComparison.OrdinalIgnoreCase))
            return "result file";
        // dir is the direct parent, so the last folder name must be Jobs. A reparse point there,
        // or a result file that already exists, refuses the job.
        var dir = Path.GetDirectoryName(job.ResultFile) ?? "";
        if (!Path.GetFileName(dir).Equals("Jobs", StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(dir) || PathSafety.IsReparsePoint(dir)
            || File.Exists(job.ResultFile))
            return "result location";
        if (job.Ops.Count == 0 || job.Ops.Count > 2000) return "op count";
        foreach (var op in job.Ops)
        {
            // Each kind has its own shape rule, and unknown kinds are refused. One failing op
            // rejects the whole job before anything runs.
            bool ok = op.Kind switch
            {
                "restore-point" => op.Target.Length is > 0 and <= 200 && !op.Target.Any(char.IsControl),
                "export" => IsOemInf(op.Target) && IsSafeAbsolutePath(op.Destination),
                "install-inf" or "add-to-store" =>
                    IsSafeAbsolutePath(op.Target) && op.Target.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(op.Target) && !PathSafety.IsReparsePoint(op.Target),
                "delete" => IsOemInf(op.Target),
                "wu-install" => op.Ids.Count is > 0 and <= 100 && op.Ids.All(i => Guidish.IsMatch(i)),
                "rollback" => op.Target.Length is > 3 and <= 400 && !op.Target.Any(char.IsControl)
                              && op.Target.Contains('\\'),      // instance ids always contain a backslash
                "scan-devices" => true,
                // Offline image servicing: the target must look like a Windows image (config hive present)
                // and must not be the running Windows root.
                "dism-add" => IsSafeAbsolutePath(op.Target) && IsSafeAbsolutePath(op.Destination)
                              && Directory.Exists(Path.Combine(op.Target, "Windows", "System32", "config"))
                              && !IsRunningWindowsRoot(op.Target)
                              && Directory.Exists(op.Destination),
                "schedule-set" => Schedule.IsMatch(op.Target),
                "schedule-remove" => true,
                _ => false,
            };
            if (!ok) return "invalid op " + op.Kind + " " + op.Target;
        }
        return null;
    }
}

public sealed class ElevatedExecutor
{
    public const string TaskName = @"WELDEBEX\RalnoVex Backup";

    private readonly Log _log;
    public ElevatedExecutor(Log log) => _log = log;

    public async Task<JobResult> RunAsync(ElevatedJob job, Action<int, int, string>? progress = null, CancellationToken ct = default)
    {
        var result = new JobResult();
        // Validation runs inside the executor as well, so a job is checked on the side that
        // performs it.
        var reason = JobValidator.Validate(job);
        if (reason is not null)
        {
            result.Error = "validation: " + reason;
            return result;
        }

        for (int i = 0; i < job.Ops.Count; i++)
        {
            // Cancellation is checked only between ops. A cancel here throws rather than returning
            // a JobResult with fewer entries.
            ct.ThrowIfCancellationRequested();
            var op = job.Ops[i];
            // Progress gets the zero-based index, the total, and the label, or the target when the
            // label is empty. The call after the loop reports total of total with no text.
            progress?.Invoke(i, job.Ops.Count, op.Label.Length > 0 ? op.Label : op.Target);
            OpResult r;
            try { r = await ExecuteAsync(op, ct); }
            catch (Exception ex) { r = new OpResult { Success = false, Message = ex.Message, Code = ex.HResult }; }
            // Kind, target and label are copied onto every result here, so ExecuteAsync and its
            // helpers never set them.
            r.Kind = op.Kind; r.Target = op.Target; r.Label = op.Label;
            _log.Info("elevated", op.Kind, new { op.Target, r.Success, r.Code, r.Message });
            result.Results.Add(r);
        }
        progress?.Invoke(job.Ops.Count, job.Ops.Count, "");
        return result;
    }

    private async Task<OpResult> ExecuteAsync(ElevatedOp op, CancellationToken ct)
    {
        switch (op.Kind)
        {
            case "restore-point":
                return CreateRestorePoint(op.Target);

            case "export":
                // The export folder is created first, so pnputil always writes into an existing
                // directory.
                Directory.CreateDirectory(op.Destination);
                {
                    var r = await SystemTool.RunAsync("pnputil.exe",
                        new[] { "/export-driver", op.Target, op.Destination },
                        ct);
                    return new OpResult { Success = r.ExitCode == 0, Code = r.ExitCode, Output = Trim(r.Output + r.Error) };
                }

            case "install-inf":
                {
                    // The last Win32 error is read immediately after the call, before another API
                    // call can replace it. The reboot flag comes straight from the API.
                    bool ok = NativeMethods.DiInstallDriverW(IntPtr.Zero, op.Target, 0, out bool reboot);
                    int code = ok ? 0 : Marshal.GetLastWin32Error();
                    return new OpResult { Success = ok, RebootRequired = reboot, Code = code,
                        Message = ok ? "" : Win32Message(code) };
                }

            case "add-to-store":
                {
                    // Add to the driver store without installing onto any device.
                    var r = await SystemTool.RunAsync("pnputil.exe",
                        new[] { "/add-driver", op.Target },
                        ct);
                    return new OpResult {
                        Success = r.ExitCode is 0 or NativeMethods.ERROR_NO_MORE_ITEMS or 3010, // exact exit codes, not message words
                        Code = r.ExitCode, Output = Trim(r.Output + r.Error), RebootRequired = r.ExitCode == 3010,
                    };
                }

            case "delete":
                {
                    bool ok = NativeMethods.SetupUninstallOEMInfW(op.Target, 0, IntPtr.Zero);
                    int code = ok ? 0 : Marshal.GetLastWin32Error();
                    return new OpResult { Success = ok, Code = code, Message = ok ? "" : Win32Message(code) };
                }

            case "wu-install":
                return WindowsUpdateAgent.Install(op.Ids);

            case "rollback":
                return Rollback(op.Target);

            case "scan-devices":
                {
                    var r = await SystemTool.RunAsync("pnputil.exe", new[] { "/scan-devices" }, ct);
                    return new OpResult { Success = r.ExitCode == 0, Code = r.ExitCode, Output = Trim(r.Output + r.Error) };
                }

            case "dism-add":
                // Adds drivers to an offline image; long-running, with a two hour limit.
                // Only DISM's exit codes 0 and 3010 count as success; every other code is a failure, with the captured output.
                {
                    // /English keeps DISM output in English on any system language. /Recurse also
                    // picks up INF files in subfolders of the source.
                    var r = await SystemTool.RunAsync("dism.exe",
                        new[] { "/Image:" + op.Target, "/Add-Driver", "/Driver:" + op.Destination, "/Recurse", "/English" }, ct,
                        TimeSpan.FromHours(2));
                    return new OpResult {
                        Success = r.ExitCode is 0 or 3010, Code = r.ExitCode, RebootRequired = false,
                        Output = Trim(r.Output + r.Error),
                    };
                }

            case "schedule-set":
                return await SetScheduleAsync(op.Target, ct);

            case "schedule-remove":
                {
                    var r = await SystemTool.RunAsync("schtasks.exe",
                        new[] { "/Delete", "/TN", TaskName, "/F" }, ct);
                    return new OpResult { Success = true, Code = r.ExitCode, Output = Trim(r.Output + r.Error) };
                }

            default:
                return new OpResult { Success = false, Message = "unknown op" };
        }
    }

    private static OpResult CreateRestorePoint(string description)
    {
        try
        {
            // A restore point is a begin/end pair. The begin call returns the sequence number that
            // the end call must pass back to close the change. The description is cut to 255
            // characters.
            var info = new NativeMethods.RESTOREPOINTINFOW
            {
                dwEventType = NativeMethods.BEGIN_SYSTEM_CHANGE,
                dwRestorePtType = NativeMethods.DEVICE_DRIVER_INSTALL,
                llSequenceNumber = 0,
                szDescription = description.Length > 255 ? description[..255] : description,
            };
            if (!NativeMethods.SRSetRestorePointW(ref info, out var status))
                return new OpResult { Success = false, Code = (int)status.nStatus, Message = Win32Message((int)status.nStatus) };
            var end = new NativeMethods.RESTOREPOINTINFOW
            {
                dwEventType = NativeMethods.END_SYSTEM_CHANGE,
                dwRestorePtType = NativeMethods.DEVICE_DRIVER_INSTALL,
                llSequenceNumber = status.llSequenceNumber,
                szDescription = "",
            };
            // The end call's result is ignored. Once the begin call has succeeded, the op counts
            // as done and reports the sequence number.
            NativeMethods.SRSetRestorePointW(ref end, out _);
            return new OpResult { Success = true, Code = 0, Message = "seq " + status.llSequenceNumber };
        }
        catch (DllNotFoundException)
        {
            // System Restore is missing on some systems. Not blocking.
            return new OpResult { Success = false, Message = "System Restore not available" };
        }
    }

    private static OpResult Rollback(string instanceId)
    {
        // Creates an empty device info set with no class filter, then opens the device into it by
        // instance id. Once created, the set is destroyed in finally whether the rollback ran or
        // not.
        var set = NativeMethods.SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set == NativeMethods.INVALID_HANDLE_VALUE)
            return new OpResult { Success = false, Code = Marshal.GetLastWin32Error() };
        try
        {
            var data = new NativeMethods.SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<NativeMethods.SP_DEVINFO_DATA>() };
            if (!NativeMethods.SetupDiOpenDeviceInfoW(set, instanceId, IntPtr.Zero, 0, ref data))
            {
                int e = Marshal.GetLastWin32Error();
                return new OpResult { Success = false, Code = e, Message = Win32Message(e) };
            }
            bool ok = NativeMethods.DiRollbackDriver(set, ref data, IntPtr.Zero,
                1, out bool reboot);
            int code = ok ? 0 : Marshal.GetLastWin32Error();
            return new OpResult { Success = ok, RebootRequired = reboot, Code = code, Message = ok ? "" : Win32Message(code) };
        }
        finally { NativeMethods.SetupDiDestroyDeviceInfoList(set); }
    }

    private async Task<OpResult> SetScheduleAsync(string spec, CancellationToken ct)
    {
        // spec is "Daily|HH:mm|DayOfWeek", already validated
        var p = spec.Split('|');
        // The task runs this same executable. A missing process path throws, and RunAsync records
        // that as a failed op.
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
        // Enum.Parse cannot fail here, because Validate already limited the third field to English
        // day names.
        var xml = ScheduleXml.Build(p[0], p[1], Enum.Parse<DayOfWeek>(p[2]),
            exe, Environment.UserDomainName + "\\" + Environment.UserName);
        // Each call uses a unique temp name. The XML is written as UTF-16 with a byte order mark
        // and deleted once schtasks returns.
        var tmp = Path.Combine(Path.GetTempPath(), $"ralnovex-task-{Guid.NewGuid():N}.xml");
        await File.WriteAllTextAsync(tmp, xml, System.Text.Encoding.Unicode, ct);
        try
        {
            var r = await SystemTool.RunAsync("schtasks.exe",
                new[] { "/Create", "/TN", TaskName, "/XML", tmp, "/F" }, ct);
            return new OpResult { Success = r.ExitCode == 0, Code = r.ExitCode, Output = Trim(r.Output + r.Error) };
        }
        finally { try { File.Delete(tmp); } catch { } }
    }

    public static string Win32Message(int code)
    {
        // Win32Exception supplies the system text for the code. The cast to uint lets negative
        // codes match their hex cases, such as 0xE0000203.
        var m = new System.ComponentModel.Win32Exception(code).Message;
        // Known codes get a short word in front of the system message; everything else is the system message alone.
        var known = unchecked((uint)code) switch
        {
            NativeMethods.ERROR_NO_MORE_ITEMS => "no-more",
            1223 => "cancelled",
            0xE0000203 => "no-driver",
            0xE000020B => "no-device",
            0xE000022F => "no-catalog",
            0xE000023D => "in-use",
            0xE0000242 => "unsigned",
            0xE0000247 => "not-signed",
            _ => "",
        };
        // For example, code 1223 gives "cancelled: " followed by the system message.
        return known.Length > 0 ? known + ": " + m : m;
    }

    /// <summary>
    /// Output over 8000 characters is cut to its first 8000. Shorter output is trimmed of
    /// surrounding whitespace.
    /// </summary>
    private static string Trim(string s) => s.Length > 8000 ? s[..8000] : s.Trim();
}
