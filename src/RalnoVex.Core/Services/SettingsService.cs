/*
 * Holds every user setting in one AppSettings object, loaded once from a JSON file at construction
 * and then shared. Callers change it through Update, which edits that same object in place, writes
 * the whole object back as indented JSON with enums stored by name, and then raises Changed so
 * listeners can reapply it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalnoVex.Core.Services;

/// <summary>Everything the settings page shows and the services read.</summary>
public sealed class AppSettings
{
    // General
    public string Language { get; set; } = "nl";
    public ThemeChoice Theme { get; set; } = ThemeChoice.System;
    public string Accent { get; set; } = "cognac";
    public bool Animations { get; set; } = true;
    public double UiScale { get; set; } = 1.0;
    public bool ScanOnStart { get; set; }
    public bool Notifications { get; set; } = true;
    public bool RememberWindow { get; set; } = true;
    public double WindowLeft { get; set; }
    public double WindowTop { get; set; }
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    // Updates
    public bool UseWindowsUpdate { get; set; } = true;
    public bool UseUpdateCatalog { get; set; } = true;
    public int CatalogMaxMb { get; set; } = 500;
    public bool UseDriverStore { get; set; } = true;
    public bool CheckOnStart { get; set; }
    public bool OfferRestorePoint { get; set; } = true;
    public bool OfferBackupBeforeUpdate { get; set; } = true;
    public List<string> RepositoryFolders { get; set; } = new();
    public List<string> ExcludedDevices { get; set; } = new();
    public List<string> IgnoredUpdates { get; set; } = new();

    // Backup
    public string BackupFolder { get; set; } = "";
    public bool Compress { get; set; }
    /// <summary>
    /// The scheduled backup multiplies MaxBackupGb into bytes for retention, so 20 means 20 GiB,
    /// and keeps at most KeepBackups sets.
    /// </summary>
    public int KeepBackups { get; set; } = 5;
    public int MaxBackupGb { get; set; } = 20;
    public ScheduleFrequency Schedule { get; set; } = ScheduleFrequency.Off;
    public string ScheduleTime { get; set; } = "03:00";
    public DayOfWeek ScheduleDay { get; set; } = DayOfWeek.Sunday;

    // Advanced
    public string LogLevel { get; set; } = "Info";
    public bool ShowDisconnected { get; set; }
    public bool EnableOfflineImageInjection { get; set; }
}

/// <summary>Settings kept as JSON at <see cref="AppPaths.Settings"/>.</summary>
public sealed class SettingsService : ISettingsService
{
    private readonly AppPaths _paths;
    private readonly Log _log;
    private readonly object _lock = new();

    /// <summary>
    /// JsonStringEnumConverter writes enums as names, so Theme is stored as "System" rather than a
    /// number, and reading accepts those names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Converters = { new JsonStringEnumConverter() }
    };

    public AppSettings Value { get; }
    public event EventHandler? Changed;

    public SettingsService(AppPaths paths, Log log)
    {
        _paths = paths; _log = log;
        Value = Load();
    }

    private AppSettings Load()
    {
        try
        {
            // A missing file, unparsable JSON or a file holding only null all yield defaults.
            // Properties absent from the file keep their initializer values because the
            // deserializer only sets what it finds.
            if (File.Exists(_paths.Settings))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_paths.Settings), Json) ?? new();
        }
        catch (Exception ex) { _log.Warn("settings", "settings unreadable, using defaults", ex.Message); }
        return new AppSettings();
    }

    public void Save()
    {
        // The lock keeps two saves from writing the file at the same time. A failed write is
        // logged, not thrown, so the in-memory values stay changed.
        lock (_lock)
        {
            try { File.WriteAllText(_paths.Settings, JsonSerializer.Serialize(Value, Json)); }
            catch (Exception ex) { _log.Error("settings", "save failed", ex.Message); }
        }
    }

    public void Update(Action<AppSettings> change)
    {
        change(Value);
        Save();
        // Raised after Save returns, whether or not the write succeeded, since Save swallows its
        // errors.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
