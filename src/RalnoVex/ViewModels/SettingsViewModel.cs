/*
 * Backs the settings page. Each editable property reads the current settings object and writes
 * through the settings service, then raises its own change notification, and a few setters also
 * push the new value into a live subsystem (language, theme, animations, log level). On
 * navigation, Sync copies the three stored lists into observable collections and re-raises every
 * settings-backed property so bindings reread stored values, while the scheduled-task status is
 * refreshed in the background. Commands pick folders, remove list entries, clear cache and
 * staging, apply the schedule through the scheduler service, and zip logs, settings and the last
 * inventory into a diagnostics archive.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Services;
using RalnoVex.Core.Models;
using Microsoft.Win32;

namespace RalnoVex.ViewModels;

/// <summary>Settings + schedule + diagnostics.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly ISettingsService _settings;
    private readonly ISchedulerService _scheduler;
    private readonly AppPaths _paths;
    private readonly Log _log;

    public override string Key => "settings";
    public override string Glyph => "\uE713";

    public AppState State { get; }
    /// <summary>
    /// Re-read from the service on every access; nothing here keeps its own reference to the
    /// settings object.
    /// </summary>
    public AppSettings S => _settings.Value;
    public string[] LanguageOptions => Loc.Languages;
    public string[] AccentOptions => RalnoVex.Themes.ThemeManager.Accents;
    public string DataFolder => _paths.DataRoot;

    /// <summary>
    /// Key of the visible tab, changed only by SetSection; starts at "general".
    /// </summary>
    [ObservableProperty] private string _section = "general";
    public ObservableCollection<string> Repositories { get; } = new();
    public ObservableCollection<string> Excluded { get; } = new();
    public ObservableCollection<string> Ignored { get; } = new();
    [ObservableProperty] private string _scheduleStatus = "";
    public string[] LogLevels { get; } = { "Debug", "Info", "Warning", "Error" };
    public DayOfWeek[] Days { get; } = Enum.GetValues<DayOfWeek>();

    public SettingsViewModel(AppState state, ISettingsService settings, ISchedulerService scheduler, AppPaths paths, Log log)
    { State = state; _settings = settings; _scheduler = scheduler; _paths = paths; _log = log; }

    public override void OnNavigatedTo()
    {
        Sync();
        _ = RefreshScheduleAsync();
    }

    /// <summary>
    /// Lists are rebuilt by clear-and-refill. The name list must contain every settings-backed
    /// property, or that control keeps showing a stale value after settings change elsewhere.
    /// </summary>
    private void Sync()
    {
        Repositories.Clear(); foreach (var r in S.RepositoryFolders) Repositories.Add(r);
        Excluded.Clear(); foreach (var r in S.ExcludedDevices) Excluded.Add(r);
        Ignored.Clear(); foreach (var r in S.IgnoredUpdates) Ignored.Add(r);
        foreach (var p in new[] { nameof(Language), nameof(Theme), nameof(Accent), nameof(Animations), nameof(UiScale), nameof(ScanOnStart), nameof(Notifications), nameof(RememberWindow), nameof(UseWindowsUpdate), nameof(UseUpdateCatalog), nameof(CatalogMaxMb), nameof(UseDriverStore), nameof(CheckOnStart), nameof(OfferRestorePoint), nameof(OfferBackupBeforeUpdate), nameof(BackupFolder), nameof(Compress), nameof(KeepBackups), nameof(MaxBackupGb), nameof(Schedule), nameof(ScheduleTime), nameof(ScheduleDay), nameof(LogLevel), nameof(ShowDisconnected), nameof(EnableInjection) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Reports only whether the task exists, not whether its trigger matches the current schedule
    /// settings.
    /// </summary>
    private async Task RefreshScheduleAsync()
    {
        bool exists = await _scheduler.TaskExistsAsync();
        ScheduleStatus = exists ? Loc.T("sched.active") : Loc.T("sched.inactive");
    }

    /// <summary>
    /// Applies the mutation through the service, then notifies. When prop is omitted, the compiler
    /// supplies the calling property's name, e.g. "UiScale".
    /// </summary>
    private void Set(Action<AppSettings> a, [System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
    { _settings.Update(a); OnPropertyChanged(prop); }

    [RelayCommand]
    private void SetSection(string s) => Section = s;

    // ====== Fields (by tab) ======

    public string Language { get => Loc.Instance.Language; set { Set(s => s.Language = value, nameof(Language)); Loc.Instance.SetLanguage(value); } }
    public ThemeChoice Theme { get => S.Theme; set { Set(s => s.Theme = value, nameof(Theme)); RalnoVex.Themes.ThemeManager.Apply(value, S.Accent); } }
    public string Accent { get => S.Accent; set { Set(s => s.Accent = value, nameof(Accent)); RalnoVex.Themes.ThemeManager.Apply(S.Theme, value); } }
    public bool Animations { get => S.Animations; set { Set(s => s.Animations = value, nameof(Animations)); RalnoVex.Controls.HealthRing.AnimationsEnabled = value; } }
    /// <summary>
    /// Rounded, then clamped: 1.234 becomes 1.23, 2.0 becomes 1.6 and 0.5 becomes 0.8. The
    /// notification makes the binding reread the clamped value.
    /// </summary>
    public double UiScale { get => S.UiScale; set => Set(s => s.UiScale = Math.Clamp(Math.Round(value, 2), 0.8, 1.6)); }
    public bool ScanOnStart { get => S.ScanOnStart; set => Set(s => s.ScanOnStart = value); }
    public bool Notifications { get => S.Notifications; set => Set(s => s.Notifications = value); }
    public bool RememberWindow { get => S.RememberWindow; set => Set(s => s.RememberWindow = value); }
    public bool UseWindowsUpdate { get => S.UseWindowsUpdate; set => Set(s => s.UseWindowsUpdate = value); }
    public bool UseDriverStore { get => S.UseDriverStore; set => Set(s => s.UseDriverStore = value); }
    public bool UseUpdateCatalog { get => S.UseUpdateCatalog; set => Set(s => s.UseUpdateCatalog = value); }
    /// <summary>
    /// 5 becomes 10 and 5000 becomes 4000.
    /// </summary>
    public int CatalogMaxMb { get => S.CatalogMaxMb; set => Set(s => s.CatalogMaxMb = Math.Clamp(value, 10, 4000)); }
    public bool CheckOnStart { get => S.CheckOnStart; set => Set(s => s.CheckOnStart = value); }
    public bool OfferRestorePoint { get => S.OfferRestorePoint; set => Set(s => s.OfferRestorePoint = value); }
    public bool OfferBackupBeforeUpdate { get => S.OfferBackupBeforeUpdate; set => Set(s => s.OfferBackupBeforeUpdate = value); }

    /// <summary>
    /// An empty stored folder shows the default backup root. Any value set is stored as given, so
    /// choosing the default path stores it explicitly.
    /// </summary>
    public string BackupFolder { get => S.BackupFolder.Length > 0 ? S.BackupFolder : _paths.DefaultBackupRoot; set => Set(s => s.BackupFolder = value); }
    public bool Compress { get => S.Compress; set => Set(s => s.Compress = value); }
    /// <summary>
    /// Both values are clamped to a floor of 1, so retention can never be zero.
    /// </summary>
    public int KeepBackups { get => S.KeepBackups; set => Set(s => s.KeepBackups = Math.Clamp(value, 1, 100)); }
    public int MaxBackupGb { get => S.MaxBackupGb; set => Set(s => s.MaxBackupGb = Math.Clamp(value, 1, 4000)); }

    public ScheduleFrequency Schedule { get => S.Schedule; set => Set(s => s.Schedule = value); }
    /// <summary>
    /// Only text that TimeSpan parses to under one day is kept, normalised to hh:mm. "7:5" becomes
    /// "07:05" and "07:05:30" loses its seconds. "9" parses as nine days and is rejected, and
    /// rejected input stores nothing and raises no notification.
    /// </summary>
    public string ScheduleTime { get => S.ScheduleTime; set { if (TimeSpan.TryParse(value, out var t) && t < TimeSpan.FromDays(1)) Set(s => s.ScheduleTime = t.ToString("hh\\:mm")); } }
    public DayOfWeek ScheduleDay { get => S.ScheduleDay; set => Set(s => s.ScheduleDay = value); }

    /// <summary>
    /// The string is stored even when it names no LogLevel member. Only a parsable name changes the
    /// logger's minimum level at once.
    /// </summary>
    public string LogLevel { get => S.LogLevel; set { Set(s => s.LogLevel = value); if (Enum.TryParse<LogLevel>(value, out var l)) _log.MinLevel = l; } }
    public bool ShowDisconnected { get => S.ShowDisconnected; set => Set(s => s.ShowDisconnected = value); }
    /// <summary>
    /// The property name differs from the stored field, and Sync notifies it under this name.
    /// </summary>
    public bool EnableInjection { get => S.EnableOfflineImageInjection; set => Set(s => s.EnableOfflineImageInjection = value); }

    [RelayCommand]
    private async Task ApplySchedule()
    {
        // r is assigned inside the delegate. If it is still null afterwards, the method returns
        // without a toast or status refresh.
        OperationResult? r = null;
        await State.RunAsync("sched.saving", async _ => { r = await _scheduler.ApplyAsync(S); });
        if (r == null) return;
        // Elevation cancellation is detected by its message key, and this check comes before
        // Success so it gets its own toast.
        if (r.Message == "elev.cancelled")
            State.ShowToast(Loc.T("elev.cancelled"));
        else if (r.Success)
            State.ShowToast(Loc.T(S.Schedule == ScheduleFrequency.Off ? "sched.removed" : "sched.saved"));
        else
            Dialog.Info(Loc.T("set.schedule"), Loc.T("sched.failed"), r.Detail, false);
        // Rereads the task's real existence after any outcome.
        await RefreshScheduleAsync();
    }

    [RelayCommand]
    private void BrowseBackup()
    {
        var dlg = new OpenFolderDialog { Title = Loc.T("bk.choose.dest") };
        if (dlg.ShowDialog() == true) BackupFolder = dlg.FolderName;
    }

    [RelayCommand]
    private void AddRepository()
    {
        var dlg = new OpenFolderDialog { Title = Loc.T("set.repo.add") };
        if (dlg.ShowDialog() != true) return;
        // The duplicate check ignores case, so "C:\Drivers" and "c:\drivers" count as one folder.
        _settings.Update(s => { if (!s.RepositoryFolders.Contains(dlg.FolderName, StringComparer.OrdinalIgnoreCase)) s.RepositoryFolders.Add(dlg.FolderName); });
        Sync();
    }

    /// <summary>
    /// Each removal updates the stored list, then Sync rebuilds the bound collection from it.
    /// </summary>
    [RelayCommand] private void RemoveRepository(string r) { _settings.Update(s => s.RepositoryFolders.Remove(r)); Sync(); }
    [RelayCommand] private void RemoveExcluded(string r) { _settings.Update(s => s.ExcludedDevices.Remove(r)); Sync(); }
    [RelayCommand] private void RemoveIgnored(string r) { _settings.Update(s => s.IgnoredUpdates.Remove(r)); Sync(); }
    [RelayCommand] private void OpenData() => AppState.OpenFolder(_paths.DataRoot);
    [RelayCommand] private void OpenLogs() => AppState.OpenFolder(_paths.Logs);

    [RelayCommand]
    private void ClearCache()
    {
        // Failures are swallowed per entry, so a locked file or folder is skipped and the rest are
        // still removed.
        foreach (var f in Directory.GetFiles(_paths.Cache)) { try { File.Delete(f); } catch { } }
        foreach (var d in Directory.GetDirectories(_paths.Cache)) { try { Directory.Delete(d, true); } catch { } }   // Update Catalog packages
        // Only subfolders of staging are deleted. Loose files at its root stay.
        foreach (var d in Directory.GetDirectories(_paths.Staging)) { try { Directory.Delete(d, true); } catch { } }
        State.ShowToast(Loc.T("set.cache.cleared"));
    }

    [RelayCommand]
    private void ExportDiagnostics()
    {
        // The suggested name carries the local time to the minute.
        var dlg = new SaveFileDialog { Filter = "ZIP|*.zip", FileName = $"RalnoVex-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.zip" };
        if (dlg.ShowDialog() != true) return;
        // ZipFile.Open in Create mode refuses an existing file, so a confirmed overwrite has to
        // delete it first.
        if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
        using var za = System.IO.Compression.ZipFile.Open(dlg.FileName, System.IO.Compression.ZipArchiveMode.Create);
        // Only top-level *.log files are included, stored under a Logs/ folder in the archive.
        foreach (var f in Directory.GetFiles(_paths.Logs, "*.log"))
            AddShared(za, f, "Logs/" + Path.GetFileName(f));
        if (File.Exists(_paths.Settings)) AddShared(za, _paths.Settings, "settings.json");
        if (File.Exists(_paths.LastInventory)) AddShared(za, _paths.LastInventory, "last-inventory.json");
        // The writer and Using both dispose the entry stream, so it is closed before the archive
        // is finalised.
        za.CreateEntry("version.txt").Open().Using(s => { using (var w = new StreamWriter(s)) w.Write($"RalnoVex {Program.Version}\n{Environment.OSVersion}"); });
        State.ShowToast(Loc.T("report.saved"));
    }

    // Logs are open in shared mode (Log): read them with FileShare.ReadWrite,
    // so the diagnostics export does not fail on its own current log.
    private static void AddShared(System.IO.Compression.ZipArchive za, string file, string name)
    {
        using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // In Create mode a ZipArchive allows only one open entry at a time, so this stream must be
        // disposed before the next entry is created.
        using var dst = za.CreateEntry(name).Open();
        src.CopyTo(dst);
    }
}

internal static class StreamExt
{
    /// <summary>
    /// Disposes the stream after the action runs, even when the action throws, so an expression
    /// such as CreateEntry(...).Open() needs no local variable.
    /// </summary>
    public static void Using(this System.IO.Stream s, Action<System.IO.Stream> a) { using (s) a(s); }
}
