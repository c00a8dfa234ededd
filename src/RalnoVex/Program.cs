/*
 * Starts the program in one of three modes depending on its arguments, building the dependency
 * container only for the two non-elevated modes. The scheduled mode and the window mode both set
 * Services first, then read the saved settings and log level. The scheduled mode resolves its
 * services from that static provider. The window mode also clears stale job files, applies
 * language and theme, and runs the main window.
 */
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using RalnoVex.Core;
using RalnoVex.Core.Services;
using RalnoVex.Themes;
using RalnoVex.ViewModels;

namespace RalnoVex;

/// <summary>
/// Three starts: "--elevated &lt;payload&gt;" runs one elevated job and exits with its code, the
/// scheduled-backup argument backs up the driver store without a window, and otherwise the window opens.
/// </summary>
public static class Program
{
    public static IServiceProvider Services { get; private set; } = null!;

    public static string Version { get; } =
        typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0";

    [STAThread]
    public static int Main(string[] args)
    {
        var paths = new AppPaths();
        // Exactly two arguments are required. The helper returns before any container or settings
        // are created, and its log is always enabled.
        if (args.Length == 2 && args[0] == "--elevated")
            return ElevationClient.RunHelperAsync(args[1], new Log(paths.Logs, true)).GetAwaiter().GetResult();

        BackupService.AppVersion = Version;
        var sc = new ServiceCollection().AddRalnoVexCore(paths);
        sc.AddSingleton<AppState>();
        sc.AddSingleton<IElevationActions, ElevationActions>();
        sc.AddSingleton<DashboardViewModel>();
        sc.AddSingleton<DevicesViewModel>();
        sc.AddSingleton<UpdatesViewModel>();
        sc.AddSingleton<BackupViewModel>();
        sc.AddSingleton<RestoreViewModel>();
        sc.AddSingleton<StoreViewModel>();
        sc.AddSingleton<CleanupViewModel>();
        sc.AddSingleton<RescueViewModel>();
        sc.AddSingleton<ToolsViewModel>();
        sc.AddSingleton<HistoryViewModel>();
        sc.AddSingleton<SettingsViewModel>();
        sc.AddSingleton<ShellViewModel>();
        sc.AddSingleton<MainWindow>();
        Services = sc.BuildServiceProvider();

        var settings = Services.GetRequiredService<ISettingsService>().Value;
        var log = Services.GetRequiredService<Log>();
        // This Enum.TryParse overload is case-sensitive, so an unknown or differently cased value
        // leaves MinLevel at Info.
        if (Enum.TryParse<LogLevel>(settings.LogLevel, out var level)) log.MinLevel = level;
        if (args.Contains(ScheduleXml.Argument))
            return ScheduledBackupAsync(paths, settings, log).GetAwaiter().GetResult();

        // Results and progress files an earlier run could not remove.
        foreach (var f in Directory.GetFiles(paths.Jobs))
            if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromHours(1)) try { File.Delete(f); } catch { }

        var app = new App();
        app.InitializeComponent();
        Loc.Instance.SetLanguage(settings.Language);
        ThemeManager.Apply(settings.Theme, settings.Accent);
        log.Info("app", "start", new { Version, args });
        // The window is resolved only here, after the App resources, language and theme are in
        // place.
        return app.Run(Services.GetRequiredService<MainWindow>());
    }

    /// <summary>The task <see cref="ScheduleXml"/> registers: scan, back up the whole driver store, apply retention.</summary>
    private static async Task<int> ScheduledBackupAsync(AppPaths paths, AppSettings s, Log log)
    {
        var backup = Services.GetRequiredService<IBackupService>();
        try
        {
            var inv = await Services.GetRequiredService<IInventoryService>().ScanAsync();
            // An empty BackupFolder falls back to the default backup root.
            var root = s.BackupFolder.Length > 0 ? s.BackupFolder : paths.DefaultBackupRoot;
            var r = await backup.CreateAsync(inv, BackupMode.Full, backup.SelectPackages(inv, BackupMode.Full), root, s.Compress,
                elevatedAlready: true);
            // Retention runs only after a successful backup. The long multiply avoids int
            // overflow, since 20 GB is 21,474,836,480 bytes.
            if (r.Success) backup.ApplyRetention(root, s.KeepBackups, s.MaxBackupGb * 1024L * 1024 * 1024);
            log.Info("schedule", "scheduled backup", new { r.Success, r.Message, r.Path });
            return r.Success ? 0 : 1;
        }
        catch (Exception ex)
        {
            log.Error("schedule", "scheduled backup failed", ex.ToString());
            // Only this failure path adds a history entry here; the exit code is 0 on success and
            // 1 otherwise.
            Services.GetRequiredService<IHistoryStore>().Add(HistoryKind.Schedule, false, "backup.failed", detail: ex.Message);
            return 1;
        }
    }
}
