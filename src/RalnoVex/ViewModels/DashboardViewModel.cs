/*
 * Builds the dashboard's summary texts from the current device inventory, the last update check
 * and the backup history, and runs a combined scan that fills a live log. Refresh recomputes every
 * displayed value and is called on construction when no cached inventory loads, on navigation, on
 * language change, on each inventory Changed event, and twice during a scan. Scan inventories
 * devices and logs what it found, then checks for updates only when some update source is enabled
 * in settings.
 */
using System.Collections.ObjectModel; using System.Windows; using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using RalnoVex.Core.Models; using RalnoVex.Core.Services;
namespace RalnoVex.ViewModels;

public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly IInventoryService _inv; private readonly IUpdateEngine _updates; private readonly IHistoryStore _history; private readonly ISettingsService _settings;
    public override string Key => "dashboard"; public override string Glyph => "\uE80F";
    public AppState State { get; }

    [ObservableProperty] private double _healthPercent;
    [ObservableProperty] private string _healthText = "—";
    [ObservableProperty] private string _healthLabel = "";
    [ObservableProperty] private string _healthBasis = "";
    [ObservableProperty] private string _healthTone = "Text3";
    [ObservableProperty] private string _installedDrivers = "—";
    [ObservableProperty] private string _installedSub = "";
    [ObservableProperty] private string _updatesAvailable = "—";
    [ObservableProperty] private string _updatesSub = "";
    [ObservableProperty] private string _problemDevices = "—";
    [ObservableProperty] private string _problemSub = "";
    [ObservableProperty] private string _lastBackup = "—";
    [ObservableProperty] private string _lastBackupSub = "";
    [ObservableProperty] private string _scanInfo = "";
    [ObservableProperty] private string _greeting = "";
    [ObservableProperty] private bool _hasScan;
    [ObservableProperty] private bool _scanning;
    public ObservableCollection<string> ScanLog { get; } = new();

    public DashboardViewModel(AppState state, IInventoryService inv, IUpdateEngine updates, IHistoryStore history, ISettingsService settings)
    {
        State = state; _inv = inv; _updates = updates; _history = history; _settings = settings;
        // Refresh is queued on the application dispatcher, so the bound properties are set on the
        // UI thread whichever thread raises Changed.
        _inv.Changed += (_, _) => Application.Current.Dispatcher.BeginInvoke(Refresh);
        // Refresh is called here only when LoadCached returns null, which shows the no-scan texts;
        // with a cache, this constructor makes no direct Refresh call.
        if (_inv.LoadCached() == null) Refresh();
    }

    public override void OnNavigatedTo() => Refresh();
    public override void OnLanguageChanged() { base.OnLanguageChanged(); Refresh(); }

    public void Refresh()
    {
        var inv = _inv.Current;
        HasScan = inv != null;
        // Backup
        var last = _history.LastSuccessful(HistoryKind.Backup);
        LastBackup = last == null ? Loc.T("dash.never") : Loc.Instance.Date(last);
        LastBackupSub = last == null ? Loc.T("dash.backup.advice") : Loc.F("dash.ago", Ago(last.Value));
        // Without an inventory, every health field is reset to placeholders, and the update
        // results are never read.
        if (inv == null)
        {
            HealthPercent = 0; HealthText = "—"; HealthLabel = Loc.T("dash.noscan"); HealthBasis = Loc.T("dash.noscan.hint");
            HealthTone = "Text3"; ScanInfo = Loc.T("dash.noscan.hint"); Greeting = Loc.T("dash.greet.new");
            return;
        }
        var scan = _updates.Last;
        // Zero when no update check has run yet; this count feeds both the health computation and
        // the updates tile.
        var verifiedCount = scan?.Verified.Count() ?? 0;
        var h = _inv.ComputeHealth(inv, verifiedCount);
        HealthPercent = h.Percent ?? 0; HealthText = h.Percent is { } p ? $"{p}%" : "—";
        (HealthLabel, HealthTone) = h.Percent switch
        {
            null => (Loc.T("health.unknown"), "Text3"),
            >= 95 => (Loc.T("health.excellent"), "Good"),
            >= 85 => (Loc.T("health.good"), "Good"),
            >= 70 => (Loc.T("health.fair"), "Warn"),
            _ => (Loc.T("health.poor"), "Bad")
        };
        // Problem and missing-driver devices are summed into one figure; the variant used when no
        // check has run leaves out the verified count.
        HealthBasis = scan == null ? Loc.F("dash.basis.noupd", h.Healthy, h.PresentDevices, h.Problems + h.Missing, h.Attention)
            : Loc.F("dash.basis", h.Healthy, h.PresentDevices, h.Problems + h.Missing, h.Attention, verifiedCount);
        // Only devices that are both present and have a driver are counted, not every inventoried
        // device.
        var present = inv.Devices.Count(d => d.IsPresent && d.HasDriver);
        InstalledDrivers = present.ToString(Loc.Instance.Culture);
        InstalledSub = Loc.F("dash.installed.sub", inv.Packages.Count);
        UpdatesAvailable = scan == null ? "—" : verifiedCount.ToString();
        UpdatesSub = scan == null ? Loc.T("dash.updates.notchecked")
            : Loc.F("dash.updates.sub", scan.Candidates.Count(c => !c.IsStrong || c.DeviceDisconnected), Loc.Instance.DateTimeText(scan.CheckedAt));
        var probs = inv.Devices.Count(d => d.HasProblem);
        var miss = inv.Devices.Count(d => d.IsMissingDriver);
        ProblemDevices = probs.ToString();
        ProblemSub = probs == 0 ? Loc.T("dash.problems.none") : Loc.F("dash.problems.sub", miss);
        ScanInfo = (_inv.CurrentIsFromCache ? Loc.F("dash.cached", Loc.Instance.DateTimeText(inv.ScannedAt)) : Loc.F("dash.scanned", Loc.Instance.DateTimeText(inv.ScannedAt)))
                   + (inv.Warnings.Count > 0 ? "  ·  " + Loc.F("dash.warnings", inv.Warnings.Count) : "");
        // When Percent is null, the >= 95 test is false, so the greeting falls through to the
        // problems or ok text.
        Greeting = h.Percent >= 95 && probs == 0 ? Loc.T("dash.greet.good") : probs > 0 ? Loc.T("dash.greet.problems") : Loc.T("dash.greet.ok");
    }

    static string Ago(DateTime t)
    {
        var d = DateTime.Now - t;
        // The int casts truncate, so 30 hours gives one day, 90 minutes gives one hour, and
        // anything under an hour gives the now text.
        return d.TotalDays >= 1 ? Loc.F("time.days", (int)d.TotalDays) : d.TotalHours >= 1 ? Loc.F("time.hours", (int)d.TotalHours) : Loc.T("time.now");
    }

    [RelayCommand]
    private async Task Scan()
    {
        // Scanning is reset in the finally block, so it clears even when the scan throws or is
        // cancelled.
        ScanLog.Clear(); Scanning = true;
        try
        {
            await State.RunAsync("scan.running", async ct =>
            {
                // Progress reports are localization keys; each one is translated and both appended
                // to the log and shown as the busy text.
                var prog = new Progress<string>(k => { ScanLog.Add(Loc.T(k)); State.BusyText = Loc.T(k); });
                var inv = await _inv.ScanAsync(prog, ct);
                var present = inv.Devices.Where(d => d.IsPresent).ToList();
                ScanLog.Add(Loc.F("scan.found.devices", present.Count, inv.Devices.Count - present.Count));
                ScanLog.Add(Loc.F("scan.found.packages", inv.Packages.Count));
                // Lists at most six categories, the ones with the most present devices first.
                foreach (var g in present.GroupBy(d => d.Category).OrderByDescending(g => g.Count()).Take(6))
                    ScanLog.Add($"   {Loc.T("cat." + g.Key)}: {g.Count()}");
                foreach (var p in present.Where(d => d.HasProblem)) ScanLog.Add(Loc.F("scan.problem", p.Name, p.ProblemCode));
                foreach (var w in inv.Warnings) ScanLog.Add("⚠ " + w);
                _history.Add(HistoryKind.Scan, true, "scan.done", detail: $"{present.Count} devices, {inv.Packages.Count} packages");
                // This first Refresh shows the inventory figures before the update check starts.
                Refresh();

                // The update check is skipped unless a built-in source is switched on or at least
                // one repository folder is configured.
                if (_settings.Value.UseWindowsUpdate || _settings.Value.UseUpdateCatalog || _settings.Value.UseDriverStore || _settings.Value.RepositoryFolders.Count > 0)
                {
                    var scan = await _updates.CheckAsync(inv, prog, ct);
                    // Any status other than ok, off or unavailable is shown with the error label
                    // and the raw status in parentheses, so a status of timeout logs as error
                    // (timeout).
                    foreach (var (src, st) in scan.SourceStatus) ScanLog.Add($"   {Loc.T("src." + src)}: {Loc.T("srcstatus." + (st == "ok" || st == "off" || st == "unavailable" ? st : "error"))}" + (st is "ok" or "off" or "unavailable" ? "" : " (" + st + ")"));
                    ScanLog.Add(Loc.F("scan.found.updates", scan.Verified.Count(), scan.Candidates.Count - scan.Verified.Count()));
                }
                ScanLog.Add(Loc.T("scan.step.done"));
                Refresh();
            });
        }
        finally { Scanning = false; }
    }

    /// <summary>
    /// Does nothing when Navigate has not been assigned.
    /// </summary>
    [RelayCommand]
    private void Go(string key) => State.Navigate?.Invoke(key);
}
