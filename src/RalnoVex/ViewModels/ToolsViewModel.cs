/*
 * Backs a tools page whose visible tab is picked by Tab: present devices with a nonzero problem
 * code, saved inventory snapshots compared in pairs, and a table of system facts. Load rebuilds
 * every collection from the snapshot service and the inventory service's current scan. It runs on
 * navigation, on language change and after any command that changes scans or snapshots. Rescans
 * and snapshot saving run through State.RunAsync, and Export writes the current inventory to a
 * file the user picks.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;
using RalnoVex.Controls;

namespace RalnoVex.ViewModels;

/// <summary>
/// Tools: diagnostics and device repair, snapshot comparison (time-travel)
/// and system facts.
/// </summary>
public sealed partial class ToolsViewModel : PageViewModel
{
    private readonly IInventoryService _inv;
    private readonly ISnapshotService _snap;
    private readonly IUpdateEngine _updates;
    private readonly IElevationActions _actions;

    public override string Key => "tools";
    public override string Glyph => "\uE90F"; // Repair (no emoji)

    public AppState State { get; }
    /// <summary>
    /// Key of the visible tab; starts at "diag" and is changed by SetTab.
    /// </summary>
    [ObservableProperty] private string _tab = "diag";
    public ObservableCollection<DeviceRow> ProblemRows { get; } = [];
    public ObservableCollection<SnapshotRow> Snapshots { get; } = [];
    public ObservableCollection<string> CompareLines { get; } = [];
    public ObservableCollection<KeyValuePair<string, string>> SystemRows { get; } = [];

    [ObservableProperty] private string _diagSummary = "";
    [ObservableProperty] private string _snapLabel = "";
    /// <summary>
    /// In Compare a null SnapA leaves no first point, so the pick prompt is shown instead of a
    /// result.
    /// </summary>
    [ObservableProperty] private SnapshotRow? _snapA;  // null = current
    /// <summary>
    /// In Compare a null SnapB makes the inventory service's current scan the second point.
    /// </summary>
    [ObservableProperty] private SnapshotRow? _snapB;  // null = compare with current

    public ToolsViewModel(AppState state, IInventoryService inv, ISnapshotService snap,
                          IUpdateEngine updates, IElevationActions actions)
    { State = state; _inv = inv; _snap = snap; _updates = updates; _actions = actions; }

    public override void OnNavigatedTo() => Load();
    /// Rebuild at runtime: labels already built keep the old language.
    public override void OnLanguageChanged() { base.OnLanguageChanged(); Load(); }

    [RelayCommand]
    private void SetTab(string? t)
        => Tab = t!;

    /// <summary>
    /// Maps a tri-state flag to a label: null gives unknown, true gives on, false gives off.
    /// </summary>
    private static string YN(bool? b) => b == null ? Loc.T("common.unknown")
        : b.Value ? Loc.T("common.on") : Loc.T("common.off");

    private void Load()
    {
        // Clearing first keeps repeated loads from duplicating rows; snapshots are refilled before
        // the scan check, so they stay listed even with no scan.
        ProblemRows.Clear();
        SystemRows.Clear();
        Snapshots.Clear();
        foreach (var snap in _snap.List())
            Snapshots.Add(new SnapshotRow(snap));

        var inv = _inv.Current;
        if (inv == null)
        {
            // With no current scan the problem and system tables stay empty and only the hint is
            // shown.
            DiagSummary = Loc.T("dash.noscan.hint");
            return;
        }
        // Diagnostics: only devices in an ERROR STATE (code != 0). "Repair" is for
        // devices Windows flags over their driver or rights, not for "no driver
        // bundled" (e.g. a Killer network card that looks fine: it needs the maker's
        // own driver package, outside this tool's scope → left at code 52/28).
        foreach (var d in inv.Devices.Where(d => d.IsPresent && d.ProblemCode != 0)
                                     .OrderByDescending(d => ProblemCodes.Severity(d.ProblemCode, true)))
            ProblemRows.Add(new DeviceRow(d, ProblemCodes.Severity(d.ProblemCode, true), null));
        // The rows above are sorted by descending severity so the worst devices come first; the
        // summary counts them.
        DiagSummary = ProblemRows.Count == 0 ? Loc.T("diag.none")
                                             : Loc.F("diag.summary", ProblemRows.Count);

        var s = inv.System;
        // Local helper: the key is translated for the label, the value is shown as given.
        void Add(string k, string v) => SystemRows.Add(new(Loc.T(k), v));
        Add("sys.computer", s.ComputerName);
        Add("sys.windows", s.WindowsName + " " + s.DisplayVersion);
        Add("sys.build", s.BuildString);
        Add("sys.arch", s.Architecture);
        Add("sys.edition", s.Edition);
        Add("sys.cpu", s.Processor);
        // Trim drops the stray space when one part is empty, so an empty manufacturer and model X
        // give "X".
        Add("sys.system", (s.SystemManufacturer + " " + s.SystemModel).Trim());
        Add("sys.board", (s.BoardManufacturer + " " + s.BoardProduct).Trim());
        Add("sys.bios", $"{s.BiosVendor} {s.BiosVersion} ({s.BiosDate})");
        // An empty firmware type shows as unknown instead of a blank cell.
        Add("sys.firmware", s.FirmwareType.Length > 0 ? s.FirmwareType : Loc.T("common.unknown"));
        Add("sys.secureboot", YN(s.SecureBoot));
        Add("sys.ci", YN(s.CodeIntegrity));
        Add("sys.testsign", YN(s.TestSigning));
        Add("sys.hvci", YN(s.Hvci));
        // Support label by build number: 22631 gives win11, 19045 gives win10, 18363 gives old.
        Add("sys.support", s.Build >= 22000 ? Loc.T("sys.support.win11")
            : s.Build >= 19041 ? Loc.T("sys.support.win10") : Loc.T("sys.support.old"));
    }

    /// Has Windows rescan its devices, then scans again and says whether anything changed.
    [RelayCommand]
    private async Task WindowsSearch()
    {
        // Set inside the lambda; if the lambda never assigns it, it stays null and the method
        // returns at the check below.
        JobResult? res = null;
        await State.RunAsync("diag.searching", async ct =>
        {
            res = await _actions.WindowsRescanDevicesAsync(ct);
            // Runs only after the Windows rescan has finished, so the new scan can see its effect.
            await _actions.RescanAsync(ct);
        });
        // On cancel or no result nothing is reloaded and no dialog appears.
        if (res == null || res.Cancelled) return;
        // follow the new facts ⇒ refresh the tables (problem codes/drivers changed)
        Load();
        // The count comes from ProblemRows as rebuilt by Load just before; the first result's
        // output is passed as detail, and the last argument is true only when all steps succeeded.
        Dialog.Info(Loc.T("diag.search"),
            res.AllSucceeded ? Loc.F("diag.search.done", ProblemRows.Count) : Loc.T("diag.search.failed"),
            res.Results.FirstOrDefault()?.Output, res.AllSucceeded);
    }

    [RelayCommand]
    private void OpenDeviceManager()
    {
        try
        {
            // Device Manager is opened through the shell from the system folder; if starting it
            // throws, the exception is caught and the command does nothing.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "devmgmt.msc"))
            { UseShellExecute = true });
        }
        catch { }
    }

    /// Driver out of date? Go to the Updates page (its sources) instead of searching here.
    [RelayCommand]
    private void FindUpdate() => State.Navigate?.Invoke("updates");

    [RelayCommand]
    private async Task SaveSnapshot()
    {
        // Save only from a real scan (not the cache): a snapshot of an old cached scan is
        // a "hidden baseline" that never matches the machine as it is now.
        await State.RunAsync("scan.running", async ct =>
        {
            // Reuses the current scan only when one exists and did not come from the cache;
            // otherwise a fresh scan is awaited.
            var cur = _inv.Current is { } c && !_inv.CurrentIsFromCache
                ? c : await _inv.ScanAsync(ct: ct);
            // The label is trimmed and may be empty.
            _snap.Save(cur, SnapLabel.Trim());
        });
        // The label box is cleared and the list reloaded once RunAsync has returned.
        SnapLabel = "";
        Load();
        State.ShowToast(Loc.T("snap.saved"));
    }

    [RelayCommand]
    private void DeleteSnapshot(SnapshotRow? row)
    {
        if (row == null) return;
        // Nothing is deleted unless the user confirms; the row's path names the snapshot to
        // remove.
        if (!Dialog.Confirm(Loc.T("snap.delete"), Loc.T("snap.delete.confirm"),
                Loc.T("common.delete"), danger: true))
            return;
        _snap.Delete(row.S.Path);
        Load();
    }

    [RelayCommand]
    private void Compare()
    {
        CompareLines.Clear();
        // Snapshots are read again from their paths each time, not taken from the rows.
        var a = SnapA == null ? null : _snap.Load(SnapA.S.Path);
        var b = SnapB == null ? _inv.Current : _snap.Load(SnapB.S.Path);
        if (a == null || b == null) { State.ShowToast(Loc.T("snap.pick")); return; }
        // Order the two points in time: old→new; already in order → kept.
        if (a.ScannedAt > b.ScannedAt) (a, b) = (b, a);

        // After the swap above a is the earlier scan, so added and removed entries read from old
        // to new.
        var cmp = SnapshotService.Compare(a, b);
        CompareLines.Add(Loc.F("cmp.header",
            Loc.Instance.DateTimeText(a.ScannedAt), Loc.Instance.DateTimeText(b.ScannedAt)));
        // An empty comparison gives only the header and one "none" line.
        if (cmp.Empty) { CompareLines.Add(Loc.T("cmp.none")); return; }
        foreach (var d in cmp.AddedDevices) CompareLines.Add("＋ " + Loc.T("cmp.added") + ": " + d.Name);
        foreach (var d in cmp.RemovedDevices) CompareLines.Add("－ " + Loc.T("cmp.removed") + ": " + d.Name);
        // Each pair holds the old and new entry; the line names the device and provider from the
        // new one.
        foreach (var (o, n) in cmp.DriverChanged)
            CompareLines.Add($"↻ {n.Name}: {o.DriverVersion} → {n.DriverVersion} ({n.DriverProvider})");
        foreach (var (o, n) in cmp.StatusChanged)
            CompareLines.Add($"⚑ {n.Name}: {Loc.T("col.code")} {o.ProblemCode} → {n.ProblemCode}");
        foreach (var p in cmp.AddedPackages) CompareLines.Add($"＋ {Loc.T("cmp.pkg.added")}: {p.OriginalName} {p.Version} ({p.PublishedName})");
        foreach (var p in cmp.RemovedPackages) CompareLines.Add($"－ {Loc.T("cmp.pkg.removed")}: {p.OriginalName} {p.Version} ({p.PublishedName})");
    }

    [RelayCommand]
    private void Export(string? format)
    {
        var inv = _inv.Current;
        if (inv == null) { State.ShowToast(Loc.T("dash.noscan.hint")); return; }
        // Any format other than csv or html, null included, is saved as JSON, matching the default
        // case below.
        var ext = format switch { "csv" => "csv", "html" => "html", _ => "json" };
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = $"{ext.ToUpperInvariant()}|*.{ext}",
            FileName = $"RalnoVex-{inv.System.ComputerName}-{inv.ScannedAt:yyyyMMdd-HHmm}.{ext}"
        };
        // Cancelling the dialog writes nothing and shows no toast.
        if (dlg.ShowDialog() != true) return;
        switch (format)
        {
            case "csv":
                ReportService.WriteCsv(inv, dlg.FileName);
                break;
            case "html":
                // Health is computed with the count of verified items from the last update run, or
                // 0 when there is none; Loc.T is passed for translating report text.
                ReportService.WriteHtml(inv,
                    _inv.ComputeHealth(inv, _updates.Last?.Verified.Count() ?? 0),
                    dlg.FileName, Loc.T);
                break;
            default:
                ReportService.WriteJson(inv, dlg.FileName);
                break;
        }
        State.ShowToast(Loc.T("report.saved"));
        // Only the HTML report is opened in its default program after saving; a failure to open is
        // caught and ignored.
        if (format == "html")
        {
            try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
            catch { }
        }
    }
}
