namespace RalnoVex.Core.Services;

public enum HistoryKind { Scan, Update, Install, Backup, Verify, Restore, Delete, Rollback, RestorePoint, Snapshot, Schedule, Failure, Reboot, Inject }
