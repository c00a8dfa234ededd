/*
 * Finds driver store packages that can be removed and lets the user delete the ones they pick.
 * Analyze uses the current inventory only if it exists and was not loaded from cache; otherwise it
 * scans. It then resolves package sizes on a worker thread and calls Fill. Fill rebuilds the rows
 * from CleanupAnalyzer output, filtered by risk, and wires each row's selection to the
 * selected-size total. Delete goes through the static DeleteWithConfirmAsync, which confirms,
 * deletes, rescans and reports, and then analysis runs again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

public sealed partial class CleanupViewModel : PageViewModel
{
    private readonly IInventoryService _inv;
    private readonly IDriverStoreService _store;
    private readonly IDriverStoreManager _manager;
    public override string Key => "cleanup";
    public override string Glyph => "\uE74D";
    public AppState State { get; }
    public ObservableCollection<PackageRow> Rows { get; } = new();
    [ObservableProperty] private bool _includeMedium;
    [ObservableProperty] private bool _analyzed;
    [ObservableProperty] private string _candidateCount = "—", _reclaimable = "—", _selectedSize = "—", _summary = "";
    /// <summary>
    /// Holds the full analyzer output, including High and Blocked candidates that never get rows,
    /// so the summary can count every risk level.
    /// </summary>
    private List<CleanupCandidate> _all = new();

    public CleanupViewModel(AppState state, IInventoryService inv, IDriverStoreService store, IDriverStoreManager manager)
    {
        State = state; _inv = inv; _store = store; _manager = manager;
    }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Only rebuilds after an analysis, so that the size and summary strings are formatted
        // again in the new language.
        if (Analyzed) Fill();
    }

    partial void OnIncludeMediumChanged(bool value)
    {
        // Rows are recreated, so toggling this resets every selection back to the Low-only
        // default.
        if (Analyzed) Fill();
    }

    [RelayCommand]
    private async Task Analyze()
    {
        await State.RunAsync("clean.analyzing", async ct =>
        {
            var inv = _inv.Current is { } c && !_inv.CurrentIsFromCache ? c : await _inv.ScanAsync(null, ct);
            State.BusyText = Loc.T("clean.sizing");
            // Sizes are resolved before Fill runs below, so the totals are computed after
            // resolution.
            await Task.Run(() => _store.ResolveSizes(inv.Packages, ct), ct);
        });
        // Becomes true whenever any inventory exists, which gates the later Fill calls from
        // language and checkbox changes.
        Analyzed = _inv.Current is not null;
        Fill();
    }

    private void Fill()
    {
        Rows.Clear();
        // With no inventory the rows stay empty and the counters keep their earlier values.
        if (_inv.Current is not { } inv) return;
        _all = CleanupAnalyzer.Analyze(inv.Packages);
        // For Low, Medium and High candidates, only Low is shown; with IncludeMedium, Low and
        // Medium are shown. High and Blocked are never shown.
        var shown = _all.Where(c => c.Risk == CleanupRisk.Low || (IncludeMedium && c.Risk == CleanupRisk.Medium)).ToList();
        foreach (var c in shown)
        {
            // Low rows start selected and Medium rows start unselected, so medium-risk deletion
            // needs an explicit choice.
            var row = new PackageRow(c.Package, c) { IsSelected = c.Risk == CleanupRisk.Low };
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PackageRow.IsSelected)) UpdateTotals(); };
            Rows.Add(row);
        }
        CandidateCount = shown.Count.ToString();
        // Sums every shown row, while SelectedSize sums only the selected ones.
        Reclaimable = Loc.Instance.Size(shown.Sum(c => c.Package.SizeBytes));
        Summary = Loc.F("clean.summary", _all.Count,
            _all.Count(c => c.Risk == CleanupRisk.Low),
            _all.Count(c => c.Risk == CleanupRisk.Medium),
            _all.Count(c => c.Risk is CleanupRisk.Blocked or CleanupRisk.High));
        UpdateTotals();
    }

    private void UpdateTotals()
        => SelectedSize = Loc.Instance.Size(Rows.Where(r => r.IsSelected).Sum(r => r.P.SizeBytes));

    [RelayCommand]
    private async Task Delete()
    {
        var sel = Rows.Where(r => r.IsSelected).ToList();
        if (sel.Count == 0) { State.ShowToast(Loc.T("store.select.first")); return; }
        await DeleteWithConfirmAsync(sel, _manager, State, _inv);
        // Rebuilds the rows afterwards; it reuses the inventory rescanned during deletion unless
        // that inventory is flagged as cached.
        await Analyze();
    }

    /// <summary>
    /// Static and working only from its arguments; it shows a confirmation, deletes, rescans, and
    /// then shows per-package results.
    /// </summary>
    public static async Task DeleteWithConfirmAsync(IReadOnlyList<PackageRow> sel, IDriverStoreManager manager,
        AppState state, IInventoryService inv)
    {
        // Counts every non-Low row, including High; for 3 Low and 1 Medium this gives 1, which
        // adds the medium warning.
        int medium = sel.Count(r => r.Risk != CleanupRisk.Low);
        string detail = string.Join("\n", sel.Select(r =>
            $"{r.P.PublishedName}  {r.P.OriginalName}  {r.P.Version}  [{r.RiskText}]  {r.ReasonText}"));
        if (!Dialog.Confirm(Loc.T("store.delete.title"),
                Loc.F("store.delete.confirm", sel.Count, Loc.Instance.Size(sel.Sum(r => r.P.SizeBytes)))
                + (medium > 0 ? "\n\n" + Loc.F("store.delete.medium", medium) : "") + "\n\n"
                + Loc.T("store.delete.safety"), Loc.T("store.delete.do"), true, detail))
            return;
        // Stays null if the job never reaches the assignment, and in that case no result dialog is
        // shown.
        List<(DriverPackage Pkg, OpResult Res)>? results = null;
        await state.RunAsync("store.deleting", async ct =>
        {
            results = await manager.DeleteAsync(sel.Select(r => r.P).ToList(),
                new Progress<(int Done, int Total, string Item)>(x => state.Progress(x.Item, x.Done, x.Total)), ct);
            await inv.ScanAsync(null, ct);
        });
        if (results is null) return;
        // With 5 results and 4 successes, the message gets 4 and 1, and the last argument is true
        // only when all succeeded.
        int ok = results.Count(r => r.Res.Success);
        Dialog.Info(Loc.T("store.delete.title"),
            Loc.F("store.delete.result", ok, results.Count - ok),
            string.Join("\n", results.Select(r => $"{(r.Res.Success ? "✓" : "✗")} {r.Pkg.PublishedName} {r.Pkg.OriginalName} {Loc.T(r.Res.Message)}")),
            ok == results.Count);
    }
}
