namespace RalnoVex.Core.Models;

public enum HistoryKind { Scan, DriverInstall, DriverRemove, Restore, Backup, Boot, Imported, Defrag, Info }

public sealed record HistoryEntry(
    long Id,
    DateTime Time,
    Services.HistoryKind Kind,
    bool Success,
    string Device,
    string OldVersion,
    string NewVersion,
    string Message,
    string Detail,
    bool RebootRequired);
