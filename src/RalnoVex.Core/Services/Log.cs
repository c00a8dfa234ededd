using System.Text.Json;

namespace RalnoVex.Core.Services;

/// <summary>
/// Daily log file. Each line is appended with the file opened shared, so the elevated helper,
/// a scheduled run and the diagnostics export can use the same file at once.
/// </summary>
public sealed class Log
{
    private readonly string _dir;
    private readonly bool _enabled;
    private readonly object _lock = new();

    public LogLevel MinLevel { get; set; } = LogLevel.Info;

    public Log(string dir, bool enabled)
    {
        _dir = dir;
        _enabled = enabled;
    }

    public void Info(string area, string message, object? data = null) => Write(LogLevel.Info, area, message, data);
    public void Warn(string area, string message, object? data = null) => Write(LogLevel.Warning, area, message, data);
    public void Error(string area, string message, object? data = null) => Write(LogLevel.Error, area, message, data);

    /// <summary>
    /// Filtering happens before any formatting, so a disabled or below-level call costs nothing
    /// more.
    /// </summary>
    private void Write(LogLevel level, string area, string message, object? data)
    {
        if (!_enabled || level < MinLevel) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{Environment.ProcessId}] {area}: {message}";
        if (data != null)
        {
            // A string is appended as it is and anything else as JSON. If serialization throws,
            // ToString is used.
            try { line += " " + (data as string ?? JsonSerializer.Serialize(data)); }
            catch { line += " " + data; }
        }
        // The lock only orders writers in this process. Other processes rely on the shared open
        // below.
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                // The date is taken at write time, so entries after midnight go to the next day's
                // file.
                using var fs = new FileStream(Path.Combine(_dir, $"ralnovex-{DateTime.Now:yyyyMMdd}.log"),
                    FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                using var w = new StreamWriter(fs);
                // Carriage returns are dropped and continuation lines indented, so only the first
                // line of an entry starts at column 0.
                w.WriteLine(line.Replace("\r", "").Replace("\n", "\n    "));
            }
            catch { /* logging never breaks a job */ }
        }
    }
}
