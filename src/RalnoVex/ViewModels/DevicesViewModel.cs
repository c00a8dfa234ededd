/*
 * Builds the device list page: each inventoried device becomes a DeviceRow paired with the best
 * update candidate from the last update check. DevicesViewModel rebuilds all rows in Reload, which
 * runs when the inventory changes or the language changes. It also runs on navigation if rows are
 * empty, settings changed, or the update check differs from the one the rows came from. A
 * filtered, optionally grouped collection view over Rows decides what is shown and feeds the
 * visible count in the summary. Commands act on the selected row: copying its IDs, toggling its
 * exclusion in settings, rolling back its driver and then rescanning.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>
/// Display snapshot of one device: texts set in the constructor are localized once, so a language
/// change needs new rows, while expression-bodied texts are computed on each read.
/// </summary>
public sealed class DeviceRow
{
    public DeviceInfo D { get; }
    public DeviceHealth Health { get; }
    public string CategoryText { get; }
    public string StatusText { get; }
    public string Explanation { get; }
    public string FixText { get; }
    public string DateText => Loc.Instance.Date(D.DriverDate);
    public string HardwareIdsText => string.Join(Environment.NewLine, D.HardwareIds);
    public string CompatibleIdsText => string.Join(Environment.NewLine, D.CompatibleIds);
    /// <summary>
    /// An empty signer shows the localized unknown text when a driver exists, and a dash when the
    /// device has no driver.
    /// </summary>
    public string SignerText => D.Signer.Length > 0 ? D.Signer : D.HasDriver ? Loc.T("common.unknown") : "—";
    public string ProblemText => D.ProblemCode != 0 ? $"{D.ProblemCode} — {Explanation}" : Loc.T("dev.noproblem");
    public UpdateCandidate? Update { get; }
    /// <summary>
    /// Confidence and source become localization keys, e.g. an UpdateCatalog candidate reads its
    /// source from "src.catalog".
    /// </summary>
    public string UpdateText => Update is null
        ? Loc.T("dev.noupdate.known")
        : $"{Update.AvailableVersion} ({Loc.T("conf." + Update.Confidence)}, {Loc.T("src." + SourceKey(Update.Source))})";

    public DeviceRow(DeviceInfo d, DeviceHealth h, UpdateCandidate? update)
    {
        D = d;
        Health = h;
        Update = update;
        CategoryText = Loc.T("cat." + d.Category);
        // Only codes listed in ProblemCodes.Explained get their own "prob.<code>" key; all others
        // share "prob.other", and code 0 gives empty text.
        Explanation = d.ProblemCode != 0
            ? Loc.T(ProblemCodes.Explained.Contains(d.ProblemCode) ? "prob." + d.ProblemCode : "prob.other")
            : "";
        FixText = d.ProblemCode == 0 ? "" : Loc.T(ProblemCodes.FixKey(d.ProblemCode));
        // Precedence: a disconnected device wins over a missing driver, which wins over the health
        // value; Attention is further split by whether the device is disabled.
        StatusText = !d.IsPresent ? Loc.T("dev.status.disconnected")
            : d.IsMissingDriver ? Loc.T("dev.status.missing")
            : h switch
            {
                DeviceHealth.Good => Loc.F("dev.status.good", FriendlyKind(d)),
                DeviceHealth.UpdateAvailable => Loc.T("dev.status.update"),
                DeviceHealth.Attention => d.IsDisabled ? Loc.T("dev.status.disabled") : Loc.T("dev.status.attention"),
                DeviceHealth.Problem => Loc.T("dev.status.problem"),
                _ => Loc.T("dev.status.unknown"),
            };
    }

    /// <summary>
    /// Any kind not listed maps to "repo".
    /// </summary>
    public static string SourceKey(UpdateSourceKind k) => k switch
    {
        UpdateSourceKind.WindowsUpdate => "wu",
        UpdateSourceKind.UpdateCatalog => "catalog",
        UpdateSourceKind.DriverStore => "store",
        _ => "repo"
    };

    private static string FriendlyKind(DeviceInfo d) => Loc.T("kind." + d.Category);
}

public sealed partial class DevicesViewModel : PageViewModel
{
    private readonly IInventoryService _inv;
    private readonly IUpdateEngine _updates;
    private readonly IUpdateInstaller _installer;
    private readonly ISettingsService _settings;
    private readonly IElevationActions _actions;

    public override string Key => "devices";
    public override string Glyph => "\uE964";
    public AppState State { get; }

    public ObservableCollection<DeviceRow> Rows { get; } = [];
    public ICollectionView View { get; }

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _filter = "all";
    [ObservableProperty] private DeviceRow? _selected;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _grouped = true;
    /// <summary>
    /// Set by settings changes and cleared by Reload, so a setting such as showing disconnected
    /// devices takes effect at the next navigation.
    /// </summary>
    private bool _stale = true;
    private UpdateScanResult? _rowsFrom;   // the update check the rows were built from

    public DevicesViewModel(AppState state, IInventoryService inv, IUpdateEngine updates, IUpdateInstaller installer,
        ISettingsService settings, IElevationActions actions)
    {
        State = state; _inv = inv; _updates = updates; _installer = installer; _settings = settings; _actions = actions;
        // The default view wraps Rows, so filtering and grouping apply without copying the
        // collection.
        View = CollectionViewSource.GetDefaultView(Rows);
        View.Filter = o => Matches((DeviceRow)o);
        ApplyGrouping();
        // Reload rebuilds the bound collection, so it is queued on the UI dispatcher rather than
        // run where the event is raised.
        _inv.Changed += (_, _) => Application.Current.Dispatcher.BeginInvoke(Reload);
        _settings.Changed += (_, _) => _stale = true;   // show disconnected devices: next time the page is shown
    }


    public override void OnNavigatedTo()
    {
        // Skips the rebuild when rows exist, nothing is stale and the last update check is still
        // the one the rows were built from.
        if (Rows.Count == 0 || _stale || _rowsFrom != _updates.Last) Reload();
    }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        Reload();                      // row texts are made when the rows are built
    }

    public void Reload()
    {
        _stale = false;
        _rowsFrom = _updates.Last;
        var inv = _inv.Current;
        // Rows are recreated, so the selection is remembered by instance ID and restored
        // afterwards.
        var selId = Selected?.D.InstanceId;
        Rows.Clear();
        // Without an inventory the list stays empty and the summary shows a hint instead of
        // counts.
        if (inv is null) { Summary = Loc.T("dash.noscan.hint"); return; }
        var candidates = _updates.Last?.Candidates ?? [];
        // Devices with a strong candidate whose device is connected, matched case-insensitively;
        // HealthOf uses this set to judge health.
        var byDevice = candidates.Where(c => c.IsStrong && !c.DeviceDisconnected)
            .Select(c => c.DeviceInstanceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sorted by category, then by name ignoring case, so grouped sections and their items
        // appear in a stable order.
        foreach (var d in inv.Devices.OrderBy(d => d.Category).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Unlike the set above, all candidates count here: lowest Confidence value first, ties
            // broken by the highest parsed version, so 10.10 beats 10.2 where a string comparison
            // would not.
            var best = candidates.Where(c => c.DeviceInstanceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(u => u.Confidence).ThenByDescending(u => DriverVersion.ParseVersion(u.AvailableVersion)).FirstOrDefault();
            Rows.Add(new DeviceRow(d, _inv.HealthOf(d, byDevice), best));
        }
        View.Refresh();
        // Becomes null if the previously selected device is no longer in the inventory.
        Selected = Rows.FirstOrDefault(r => r.D.InstanceId == selId);
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Only the visible count follows filter and search; the other counts cover all rows,
        // including hidden ones.
        var visible = View.Cast<object>().Count();
        var connected = Rows.Count(r => r.D.IsPresent);
        Summary = Loc.F("dev.summary", visible, connected, Rows.Count(r => r.D.HasProblem),
            Rows.Count(r => r.Health == DeviceHealth.UpdateAvailable));
    }

    private bool Matches(DeviceRow r)
    {
        var d = r.D;
        // "all" and any unknown filter show connected devices, plus disconnected ones only when
        // the setting allows; "updates" also includes disconnected devices.
        var byFilter = Filter switch
        {
            "problems" => d.IsPresent && (r.Health is DeviceHealth.Problem or DeviceHealth.Attention || d.IsMissingDriver),
            "updates" => r.Update is not null,
            "thirdparty" => d.IsPresent && d.IsThirdParty,
            "disconnected" => !d.IsPresent,
            _ => d.IsPresent || _settings.Value.ShowDisconnected
        };
        if (!byFilter) return false;
        // A blank search leaves only the filter deciding.
        if (string.IsNullOrWhiteSpace(Search)) return true;
        var q = Search.Trim();
        // Null fields count as no match.
        bool Has(string? s) => s?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false;
        return Has(d.Name) || Has(d.Manufacturer) || Has(d.DriverProvider) || Has(d.InfPath) || Has(d.DriverVersion)
            || Has(d.ClassName) || Has(r.CategoryText) || Has(d.InstanceId)
            || d.HardwareIds.Any(Has) || d.CompatibleIds.Any(Has);
    }

    private void ApplyGrouping()
    {
        View.GroupDescriptions.Clear();
        // Groups use the localized category text, so headers follow the current language.
        if (Grouped) View.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DeviceRow.CategoryText)));
    }

    /// <summary>
    /// The visible count changes with the view, so the summary is recomputed after each refresh.
    /// </summary>
    partial void OnSearchChanged(string value) { View.Refresh(); UpdateSummary(); }

    partial void OnFilterChanged(string value) { View.Refresh(); UpdateSummary(); }

    /// <summary>
    /// SelectedExcluded is computed from Selected, so bindings are told to reread it.
    /// </summary>
    partial void OnSelectedChanged(DeviceRow? value) => OnPropertyChanged(nameof(SelectedExcluded));

    partial void OnGroupedChanged(bool value) => ApplyGrouping();

    [RelayCommand]
    private void SetFilter(string f) => Filter = f;

    [RelayCommand]
    private void CopyIds()
    {
        if (Selected is null) return;
        var d = Selected.D;
        var txt = $"{d.Name}\r\nInstance ID: {d.InstanceId}\r\nHardware IDs:\r\n  {string.Join("\r\n  ", d.HardwareIds)}\r\n" +
                  $"Compatible IDs:\r\n  {string.Join("\r\n  ", d.CompatibleIds)}\r\nINF: {d.InfPath} [{d.InfSection}]\r\n" +
                  $"Driver: {d.DriverProvider} {d.DriverVersion} {d.DriverDate:yyyy-MM-dd}";
        // Clipboard failures are swallowed, and then no toast is shown.
        try { Clipboard.SetText(txt); State.ShowToast(Loc.T("dev.copied")); } catch { }
    }

    [RelayCommand]
    private void ToggleExclude()
    {
        if (Selected is null) return;
        var id = Selected.D.InstanceId;
        _settings.Update(s =>
        {
            // Remove returns false when the ID is absent, then it is added, so one call flips the
            // state.
            if (!s.ExcludedDevices.Remove(id)) s.ExcludedDevices.Add(id);
        });
        // The toast reads SelectedExcluded after the settings update, so it reports the new state.
        OnPropertyChanged(nameof(SelectedExcluded));
        State.ShowToast(SelectedExcluded ? Loc.T("dev.excluded") : Loc.T("dev.included"));
    }

    public bool SelectedExcluded => Selected is not null && _settings.Value.ExcludedDevices.Contains(Selected.D.InstanceId);

    [RelayCommand]
    private async Task Rollback()
    {
        // Captured so a selection change during the dialog or rollback does not switch the target
        // device.
        var row = Selected;
        if (row is null) return;
        if (!Dialog.Confirm(Loc.T("rb.title"), Loc.F("rb.confirm", row.D.Name, row.D.DriverVersion), Loc.T("rb.do"))) return;
        OpResult? r = null;
        // r is set only inside the callback; if it stays null the method returns without a dialog
        // or rescan.
        await State.RunAsync("rb.running", async ct => r = await _installer.RollbackAsync(row.D, ct));
        if (r is null) return;
        // A cancelled elevation only shows a toast and skips the rescan.
        if (r.Message == "elev.cancelled") { State.ShowToast(Loc.T("elev.cancelled")); return; }
        if (r.Success) Dialog.Info(Loc.T("rb.title"), Loc.T("rb.done") + (r.RebootRequired ? "\n\n" + Loc.T("common.reboot") : ""));
        else Dialog.Info(Loc.T("rb.title"), Loc.T(r.Message.StartsWith("no-more") ? "rb.unavailable" : "rb.failed"),
            $"{r.Code}: {r.Message}", success: false);
        // Runs after both success and failure so the list reflects the driver actually installed.
        await _actions.RescanAsync();
    }

    [RelayCommand]
    private void OpenDeviceManager()
    {
        // Shell execute is needed to open an .msc file through its registered handler; launch
        // failures are ignored.
        try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "devmgmt.msc")) { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private void ShowUpdate() => State.Navigate?.Invoke("updates");
}
