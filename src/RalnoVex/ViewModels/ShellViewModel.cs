/*
 * Holds the main window's page list and the page shown now, and lets other code switch pages by
 * key through the Navigate delegate stored on AppState. The constructor assigns every field, then
 * subscribes handlers. A settings change re-announces UiScale. A change of Loc.Language calls
 * OnLanguageChanged on each page. StartAsync is meant to run once after construction: it prepares
 * the dashboard, then runs the scan and the update check in that order, each only if its setting
 * is on.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>The main window: sidebar of pages, the current page, and the start-up settings.</summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    private readonly DashboardViewModel _dashboard;
    private readonly UpdatesViewModel _updates;

    public AppState State { get; }
    public IReadOnlyList<PageViewModel> Pages { get; }
    /// <summary>
    /// Backing field for the generated Current property. The constructor writes the field directly,
    /// so no PropertyChanged is raised during construction.
    /// </summary>
    [ObservableProperty] private PageViewModel _current;

    /// <summary>
    /// Read from settings on every access; bindings see a new value only when the Changed handler
    /// raises PropertyChanged for it.
    /// </summary>
    public double UiScale => _settings.Value.UiScale;

    public ShellViewModel(AppState state, ISettingsService settings, DashboardViewModel dashboard, DevicesViewModel devices,
        UpdatesViewModel updates, BackupViewModel backup, RestoreViewModel restore, StoreViewModel store,
        CleanupViewModel cleanup, RescueViewModel rescue, ToolsViewModel tools, HistoryViewModel history, SettingsViewModel settingsPage)
    {
        State = state; _settings = settings; _dashboard = dashboard; _updates = updates;
        // Navigate takes the first page with a matching Key, so if two pages shared a key, the one
        // earlier in this list would win.
        Pages = [dashboard, devices, updates, backup, restore, store, cleanup, rescue, tools, history, settingsPage];
        _current = dashboard;
        // Gives code that holds AppState a way to switch pages without a reference to the shell.
        state.Navigate = Navigate;
        // Read once here; the settings Changed handler below only refreshes UiScale.
        HealthRing.AnimationsEnabled = settings.Value.Animations;
        settings.Changed += (_, _) => OnPropertyChanged(nameof(UiScale));
        Loc.Instance.PropertyChanged += (_, e) =>
        {
            // Other Loc property changes are ignored, so pages rebuild their texts only on a
            // language switch.
            if (e.PropertyName != nameof(Loc.Language)) return;
            foreach (var p in Pages) p.OnLanguageChanged();
        };
    }

    [RelayCommand]
    private void Navigate(string key)
    {
        var page = Pages.FirstOrDefault(p => p.Key == key);
        // An unknown key leaves the current page as it is, with no error.
        if (page is null) return;
        Current = page;
        // Runs after Current is set, and also when the key names the page already shown.
        page.OnNavigatedTo();
    }

    /// <summary>Scan and update check on start, when the settings ask for them.</summary>
    public async Task StartAsync()
    {
        // The dashboard is already current from the constructor, so its OnNavigatedTo is called
        // here directly; the scan is awaited before the update check starts.
        _dashboard.OnNavigatedTo();
        if (_settings.Value.ScanOnStart) await _dashboard.ScanCommand.ExecuteAsync(null);
        if (_settings.Value.CheckOnStart) await _updates.CheckCommand.ExecuteAsync(null);
    }
}
