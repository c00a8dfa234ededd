/*
 * Small enumerations for backup scope, cleanup risk, log level and theme choice.
 */
namespace RalnoVex.Core.Services;

public enum BackupMode { Full, Selective, Critical }

public enum CleanupRisk { Low, Medium, High, Blocked }

public enum LogLevel { Debug, Info, Warning, Error }

public enum ThemeChoice { Light, Dark, System }
