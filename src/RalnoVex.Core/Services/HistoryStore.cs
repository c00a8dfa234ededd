/*
 * Stores the history as JSON lines that are only ever appended. Add reads every existing entry to
 * pick the next id and then writes one serialized line. Recent and LastSuccessful read the whole
 * file and sort it in memory. One in-process lock serializes all three calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

public enum HistoryKind { Scan, Update, Install, Backup, Verify, Restore, Delete, Rollback, RestorePoint, Snapshot, Schedule, Failure, Reboot, Inject }

/// <summary>
/// The change history, one JSON line per entry at <see cref="AppPaths.History"/>. Appends open the file
/// shared, so the elevated helper and a scheduled run add to the same history.
/// </summary>
public sealed class HistoryStore : IHistoryStore
{
    private readonly AppPaths _paths;
    private readonly Log _log;
    private readonly object _lock = new();

    /// <summary>
    /// Enums are written by name, so a Kind is stored as readable text rather than a number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    public HistoryStore(AppPaths paths, Log log) { _paths = paths; _log = log; }

    public void Add(HistoryKind kind, bool success, string message, string device = "", string oldVersion = "",
        string newVersion = "", string detail = "", bool reboot = false)
    {
        lock (_lock)
        {
            // Any failure is logged and swallowed, so recording history never breaks the operation
            // that is being recorded.
            try
            {
                // Next id is the largest readable id plus one: entries 1 to 7 give 8, and a
                // missing or empty file gives 1.
                long id = ReadAll().Select(e => e.Id).DefaultIfEmpty(0).Max() + 1;
                var e = new HistoryEntry(id, DateTime.Now, kind, success, device, oldVersion, newVersion, message, detail, reboot);
                using var fs = new FileStream(_paths.History, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var w = new StreamWriter(fs);
                w.WriteLine(JsonSerializer.Serialize(e, Json));
            }
            catch (Exception ex) { _log.Error("history", "add failed", ex.Message); }
        }
    }

    public List<HistoryEntry> Recent(int limit = 500, HistoryKind? kind = null)
    {
        // Sorted by time and then by id, both descending, so entries with an equal timestamp still
        // come highest id first.
        lock (_lock)
            return ReadAll().Where(e => kind == null || e.Kind == kind)
                .OrderByDescending(e => e.Time).ThenByDescending(e => e.Id).Take(limit).ToList();
    }

    public DateTime? LastSuccessful(HistoryKind kind)
        => Recent(int.MaxValue, kind).FirstOrDefault(e => e.Success)?.Time;

    private List<HistoryEntry> ReadAll()
    {
        var list = new List<HistoryEntry>();
        if (!File.Exists(_paths.History)) return list;
        using var fs = new FileStream(_paths.History, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var r = new StreamReader(fs);
        // Blank lines are skipped, and a line that fails to parse is dropped rather than ending
        // the read.
        while (r.ReadLine() is { } line)
        {
            if (line.Length == 0) continue;
            try { if (JsonSerializer.Deserialize<HistoryEntry>(line, Json) is { } e) list.Add(e); }
            catch { /* a torn line is skipped */ }
        }
        return list;
    }
}
