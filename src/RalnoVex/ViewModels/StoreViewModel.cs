/*
 * Lists the driver-store packages from the current inventory scan, filters them by free text, and
 * offers commands to rescan, add INF packages, export selected packages and delete unused ones.
 * Load rebuilds the rows from the inventory and pairs each package with its cleanup finding. It
 * then starts a background size lookup that refreshes the rows and the summary when it finishes.
 * Navigation always reloads, while inventory change events and language changes reload only when
 * rows are already present. Add and delete both rebuild the rows after they finish.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;
using Microsoft.Win32;
using System.Linq;

namespace RalnoVex.ViewModels;

public sealed partial class StoreViewModel : PageViewModel
{
    private readonly IInventoryService _inv;
    private readonly IDriverStoreService _store;
    private readonly IDriverStoreManager _manager;
    private readonly IBackupService _backup;

    public override string Key => "store";
    public override string Glyph => "\uE7B8";

    public AppState State { get; }

    public ObservableCollection<PackageRow> Rows { get; } = new();
    public ICollectionView View { get; }

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private PackageRow? _selected;
    [ObservableProperty] private string _summary = "";

    public StoreViewModel(AppState state, IInventoryService inv, IDriverStoreService store,
        IDriverStoreManager manager, IBackupService backup)
    {
        State = state;
        _inv = inv;
        _store = store;
        _manager = manager;
        _backup = backup;
        View = CollectionViewSource.GetDefaultView(Rows);
        // The view calls this predicate for each row, and OnSearchChanged re-applies it by calling
        // View.Refresh.
        View.Filter = o => Filter((PackageRow)o);
        // The event is marshalled to the dispatcher so that the bound collection is changed on the
        // UI thread. While Rows is empty, because the page was never loaded or the last load found
        // nothing, the event causes no reload.
        _inv.Changed += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(() => { if (Rows.Count > 0) Load(); });
    }

    partial void OnSearchChanged(string value) => View.Refresh();

    public override void OnNavigatedTo() => Load();

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        if (Rows.Count > 0) Load();
    }

    private bool Filter(PackageRow r)
    {
        // A blank query shows every row. Otherwise the trimmed query is matched without regard to
        // case, so " intel " matches a provider named "Intel Corporation".
        if (string.IsNullOrWhiteSpace(Search)) return true;
        var q = Search.Trim();
        return r.P.OriginalName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.P.PublishedName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.P.Provider.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.P.ClassName.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.P.Version.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.P.Devices.Any(d => d.Description.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    private void Load()
    {
        Rows.Clear();
        var inv = _inv.Current;
        // With no scan there are no rows, and the summary shows a hint in their place.
        if (inv is null) { Summary = Loc.T("dash.noscan.hint"); return; }
        // ToDictionary throws if Analyze returns the same package twice. GetValueOrDefault below
        // yields null for packages that have no cleanup finding.
        var cleanup = CleanupAnalyzer.Analyze(inv.Packages)
            .ToDictionary(c => c.Package);
        foreach (var p in inv.Packages.OrderBy(p => p.ClassName).ThenBy(p => p.OriginalName).ThenByDescending(p => p.Date))
            Rows.Add(new PackageRow(p, cleanup.GetValueOrDefault(p)));
        UpdateSummary();
        // The lookup is fire-and-forget, and its exceptions are swallowed inside
        // ResolveSizesAsync.
        _ = ResolveSizesAsync(inv);
    }

    /// <summary>
    /// Holds the inventory whose sizes are being resolved, so repeated loads of the same scan do
    /// not start duplicate lookups.
    /// </summary>
    private Inventory? _sizing;

    private async Task ResolveSizesAsync(Inventory inv)
    {
        // A different inventory starts a new run. An older run's finally block then leaves the
        // newer marker in place, because it compares the marker with its own inventory.
        if (_sizing == inv) return;
        _sizing = inv;
        try
        {
            // The await resumes on the caller's context, so the rows are touched on the UI thread.
            // By then they may have been rebuilt, and only the current rows are refreshed.
            await Task.Run(() => _store.ResolveSizes(inv.Packages));
            foreach (var r in Rows) r.SizeChanged();
            UpdateSummary();
        }
        catch { } finally { if (_sizing == inv) _sizing = null; }
    }

    private void UpdateSummary()
    {
        // The total stays at 0 until the sizes are resolved, and the summary shows "…" until then.
        var total = Rows.Sum(r => r.P.SizeBytes);
        Summary = Loc.F("store.summary", Rows.Count, Rows.Count(r => r.P.InUseByPresentDevice),
            total > 0 ? Loc.Instance.Size(total) : "…");
    }

    [RelayCommand]
    private async Task Refresh()
    {
        await State.RunAsync("scan.running", ct => _inv.ScanAsync(null, ct));
        Load();
    }

    [RelayCommand]
    private async Task AddPackage()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Driver INF (*.inf)|*.inf",
            Multiselect = true,
            Title = Loc.T("store.add.title")
        };
        if (dlg.ShowDialog() != true) return;
        // The build number comes from the scanned system if there is one, otherwise from the
        // running OS.
        var build = _inv.Current?.System.Build ?? Environment.OSVersion.Version.Build;
        var infos = dlg.FileNames.Select(f => (path: f, info: InfParser.TryParse(f, build))).ToList();
        var preview = new System.Text.StringBuilder();
        foreach (var (path, info) in infos)
        {
            var sig = info is null ? null : SignatureService.VerifyCatalogForInf(info);
            preview.AppendLine($"{System.IO.Path.GetFileName(path)}: {info?.Provider} {info?.Version.Version} · x64 {(info?.SupportsX64 == true ? "✓" : "✗")} · {Loc.T("upd.signature")} {(sig?.Valid == true ? "✓ " + sig.Signer : "✗")}");
        }
        // A single unparsable, non-x64 or unsigned INF blocks the whole batch. Signatures are
        // verified again here, apart from the preview.
        var rejected = infos.Where(i => i.info == null || !i.info.SupportsX64 ||
            !SignatureService.VerifyCatalogForInf(i.info).Valid).ToList();
        if (rejected.Count > 0)
        {
            Dialog.Warn(Loc.T("store.add.title"), Loc.T("store.add.rejected"), preview.ToString());
            return;
        }
        // opts[0] carries the install checkbox, which is passed to AddPackagesAsync.
        var (yes, opts) = Dialog.ConfirmWithOptions(Loc.T("store.add.title"),
            Loc.F("store.add.confirm", infos.Count), Loc.T("store.add.do"),
            new[] { new DialogOption(Loc.T("store.add.install"), true, Loc.T("store.add.install.tip")) },
            details: preview.ToString());
        if (!yes) return;
        JobResult? job = null;
        await State.RunAsync("store.adding", async ct =>
        {
            job = await _manager.AddPackagesAsync(infos.Select(i => i.path), opts[0], ct);
        });
        // job stays null when the callback never assigned it, and that case is reported as a
        // cancellation.
        if (job == null || job.Cancelled)
        {
            State.ShowToast(Loc.T("elev.cancelled"));
            return;
        }
        Dialog.Info(Loc.T("store.add.title"),
            job.AllSucceeded ? Loc.T("store.add.ok") : Loc.T("store.add.partial"),
            string.Join("\n", job.Results.Select(r => $"{(r.Success ? "✓" : "✗")} {r.Label} {r.Code} {r.Message} {r.Output}")),
            job.AllSucceeded);
        // A full rescan is run so that the added packages show up in the list.
        await Refresh();
    }

    [RelayCommand]
    private async Task Export()
    {
        // Checked rows take precedence, and the single selected row is used only when none are
        // checked.
        var sel = Rows.Where(r => r.IsSelected).Select(r => r.P).ToList();
        if (sel.Count == 0 && Selected is not null) sel.Add(Selected.P);
        if (sel.Count == 0 || _inv.Current is null)
        {
            State.ShowToast(Loc.T("store.select.first"));
            return;
        }
        // The inventory is captured before the dialog, so the backup uses the inventory that
        // passed the null check.
        var inv = _inv.Current;
        var dlg = new OpenFolderDialog { Title = Loc.T("bk.choose.dest") };
        if (dlg.ShowDialog() != true) return;
        BackupRunResult? r = null;
        await State.RunAsync("bk.running", async ct =>
        {
            r = await _backup.CreateAsync(inv, BackupMode.Selective, sel, dlg.FolderName, false, new Progress<(string, int, int)>(x =>
                State.Progress(Loc.T(x.Item1), x.Item2, x.Item3)), ct);
        });
        // A cancelled backup returns without showing a dialog.
        if (r == null || r.Cancelled) return;
        Dialog.Info(Loc.T("store.export"),
            r.Success ? Loc.F("bk.result", r.Exported, r.Failed, r.Path) : Loc.T(r.Message), null, r.Success);
    }

    [RelayCommand]
    private async Task Delete()
    {
        var targets = Rows.Where(r => r.IsSelected).ToList();
        if (targets.Count == 0 && Selected is not null) targets.Add(Selected);
        if (targets.Count == 0) { State.ShowToast(Loc.T("store.select.first")); return; }
        // Any package in use by a present device blocks the entire deletion.
        var inUse = targets.Where(b => b.P.InUseByPresentDevice).ToList();
        if (inUse.Count > 0)
        {
            Dialog.Warn(Loc.T("store.delete.title"),
                Loc.T("store.delete.blocked"),
                string.Join("\n", inUse.Select(b => $"{b.P.PublishedName} {b.P.OriginalName} — {b.UsageText}")));
            return;
        }
        // Confirmation and removal are handed to the shared cleanup routine, and the rows are
        // rebuilt afterwards.
        await CleanupViewModel.DeleteWithConfirmAsync(targets, _manager, State, _inv);
        Load();
    }
}
