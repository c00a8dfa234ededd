/*
 * Drives a six-step restore wizard: pick a backup source, open and verify it, check compatibility
 * against the machine inventory, review rows, confirm a selection and run the restore, then show
 * per-item results. Next moves the wizard forward and Back moves it back. The current
 * RestoreSession is shared across steps and is closed before it is replaced or discarded.
 * RestoreRow wraps each session item with a selection flag and display text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;
using Microsoft.Win32;
using Loc = RalnoVex.Core.Services.Loc;

namespace RalnoVex.ViewModels;

public sealed partial class RestoreViewModel : PageViewModel
{
    private readonly IRestoreService _restore;
    private readonly IBackupService _backup;
    private readonly IInventoryService _inv;
    private readonly ISettingsService _settings;
    private readonly AppPaths _paths;
    public AppState State { get; }

    /// <summary>
    /// Wizard position: 1 source, 2 verification, 3 compatibility review, 4 selection, 5 running, 6
    /// results.
    /// </summary>
    [ObservableProperty] private int _step = 1;
    [ObservableProperty] private string _source = "";
    [ObservableProperty] private RestoreSession? _session;
    [ObservableProperty] private string _verifyText = "";
    [ObservableProperty] private bool _verifyOk;
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private bool _createRestorePoint = true;
    [ObservableProperty] private BackupListItem? _selectedAvailable;

    public ObservableCollection<BackupListItem> Available { get; } = new();
    public ObservableCollection<string> Warnings { get; } = new();
    public ObservableCollection<RestoreRow> Items { get; } = new();
    public ObservableCollection<string> Results { get; } = new();
    public string[] StepKeys { get; } = { "rs.s1", "rs.s2", "rs.s3", "rs.s4", "rs.s5", "rs.s6" };
    public override string Key => "restore";
    public override string Glyph => "\uE777";

    public RestoreViewModel(AppState state, IRestoreService restore, IBackupService backup, IInventoryService inv,
        ISettingsService settings, AppPaths paths)
    {
        State = state; _restore = restore; _backup = backup; _inv = inv; _settings = settings; _paths = paths;
        // Assigned through the backing field, so no change notification fires here; this value
        // later becomes the default of the restore-point checkbox in the confirm dialog.
        _createRestorePoint = settings.Value.OfferRestorePoint;
    }

    /// <summary>
    /// The list is refreshed only on step 1, so returning to the page mid-wizard keeps the open
    /// session and its rows.
    /// </summary>
    public override void OnNavigatedTo() { if (Step == 1) LoadAvailable(); }

    public void Preselect(string path)
    {
        // Reset runs first because it clears Source and reloads the list; the given path is then
        // applied and the wizard is left on step 1.
        Reset();
        Source = path;
    }

    private void LoadAvailable()
    {
        Available.Clear();
        // An empty BackupFolder setting falls back to the default backup root.
        string folder = _settings.Value.BackupFolder.Length > 0 ? _settings.Value.BackupFolder : _paths.DefaultBackupRoot;
        foreach (var info in _backup.ListBackups(folder)) Available.Add(new BackupListItem(info));
    }

    /// <summary>
    /// A null selection leaves Source unchanged.
    /// </summary>
    partial void OnSelectedAvailableChanged(BackupListItem? value) { if (value is not null) Source = value.Info.Path; }

    [RelayCommand]
    private void BrowseFolder()
    {
        var d = new OpenFolderDialog { Title = Loc.T("rs.choose") };
        if (d.ShowDialog() == true) Source = d.FolderName;
    }

    [RelayCommand]
    private void BrowseZip()
    {
        var d = new OpenFileDialog { Filter = "RalnoVex Backup (*.zip;Manifest.json)|*.zip;Manifest.json" };
        if (d.ShowDialog() == true) Source = d.FileName;
    }

    [RelayCommand]
    private async Task Next()
    {
        switch (Step)
        {
            case 1:
                if (Source.Length == 0) { State.ShowToast(Loc.T("rs.choose.first")); break; }
                await State.RunAsync("rs.opening", async ct =>
                {
                    // Going back from step 2 and pressing Next again would reopen the source, so
                    // the old session is closed first.
                    if (Session is not null) _restore.Close(Session);
                    try
                    {
                        Session = await Task.Run(() => _restore.Open(Source), ct);
                    }
                    catch (Exception ex)
                    {
                        // Messages that start with "restore." are used as localization keys
                        // directly; any other message shows the generic open-failed text, with the
                        // raw message as detail. Step stays at 1.
                        Dialog.Info(Loc.T("nav.restore"), Loc.T(ex.Message.StartsWith("restore.") ? ex.Message : "restore.openfailed"), ex.Message);
                        Session = null; return;
                    }
                    Step = 2;
                    State.BusyText = Loc.T("bk.verifying");
                    await _restore.VerifyAsync(Session, ct);
                    var v = Session.Verify;
                    VerifyOk = v.Ok;
                    // On success this shows the number of files checked; otherwise it shows the
                    // missing count, the mismatched count and the error.
                    VerifyText = v.Ok ? Loc.F("bk.verify.ok", v.FilesChecked) : Loc.F("bk.verify.bad", v.Missing.Count, v.Mismatched.Count, v.Error);
                });
                break;
            case 2:
                if (Session is null) break;
                // When verification failed, the user must confirm before continuing; declining
                // stays on step 2.
                if (!VerifyOk && !Dialog.Confirm(Loc.T(""), Loc.T("rs.verify.continue"), Loc.T("common.continue"), true)) break;
                await State.RunAsync("rs.checking", async ct =>
                {
                    var inv = _inv.Current;
                    // A missing or cache-loaded inventory is replaced by a fresh scan, so
                    // compatibility is judged against the current machine.
                    if (inv is null || _inv.CurrentIsFromCache) inv = await _inv.ScanAsync(null, ct);
                    await Task.Run(() => _restore.CheckCompatibility(Session, inv), ct);
                });
                // Session warnings hold localization keys, and they are translated for display
                // here.
                Warnings.Clear(); foreach (var w in Session.Warnings) Warnings.Add(Loc.T(w));
                Items.Clear(); foreach (var i in Session.Items) Items.Add(new RestoreRow(i));
                Step = 3;
                break;
            case 3:
                // hash mismatches are excluded per item via Enabled=false; only the hard arch warning blocks.
                if (Session?.Warnings.Contains("restore.warn.arch") == true)
                { Dialog.Warn(Loc.T(""), Loc.T("restore.warn.arch")); break; }
                Step = 4;
                break;
            case 4:
                // Only rows that are both ticked and enabled are restored, so a ticked
                // hash-mismatch row is ignored.
                var chosen = Items.Where(i => i.IsSelected && i.Enabled).ToList();
                if (chosen.Count == 0) { State.ShowToast(Loc.T("rs.select.first")); break; }
                // For example, 5 chosen rows with 2 of Fit Older produce the rs.confirm text for 5
                // plus the older notice for 2.
                int older = chosen.Count(i => i.I.Fit is RestoreFit.Older);
                string msg = Loc.F("rs.confirm", chosen.Count)
                    + (older > 0 ? "\n\n" + Loc.F("rs.confirm.older", older) : "")
                    + (Session!.Warnings.Contains("restore.warn.otherpc") ? "\n\n" + Loc.T("restore.warn.otherpc") : "");
                // opts[0] holds the final state of the restore-point checkbox, seeded from
                // CreateRestorePoint.
                var (ok, opts) = Dialog.ConfirmWithOptions(Loc.T(""), msg, Loc.T("rs.do"),
                    new[] { new DialogOption(Loc.T("upd.opt.rp"), CreateRestorePoint, Loc.T("upd.opt.rp.tip")) });
                if (!ok) break;
                Step = 5;
                RestoreOutcome? outcome = null;
                await State.RunAsync("rs.running", async ct =>
                {
                    outcome = await _restore.RestoreAsync(Session, chosen.Select(c => c.I), opts[0],
                        new Progress<(int Done, int Total, string Label)>(x => State.Progress(Loc.F("rs.installing", x.Label), x.Done, x.Total)), ct);
                });
                Results.Clear();
                // A null or cancelled outcome returns to step 4 with the selection kept, so the
                // user can retry.
                if (outcome is null || outcome.Cancelled) { Step = 4; State.ShowToast(Loc.T("elev.cancelled")); break; }
                // A top-level error key goes straight to step 6 without any per-item lines.
                if (outcome.Error.Length > 0) { ResultText = Loc.T(outcome.Error); Step = 6; break; }
                foreach (var (item, result) in outcome.Results)
                    Results.Add($"{(result.Success ? "✓" : "✗")} {item.Entry.OriginalName}  —  {(result.Success
                        ? (item.Fit == RestoreFit.NoDevice ? Loc.T("rs.added.store") : Loc.T("rs.installed"))
                        : Loc.T("rs.failed") + " (" + result.Message + ")")}");
                // Skipped rows use the same predicate as the skipped count below, so the list and
                // the summary agree.
                foreach (var r in Items.Where(i => !i.IsSelected || !i.Enabled))
                    Results.Add("–  " + r.I.Entry.OriginalName + "  —  " + Loc.T("rs.skipped"));
                ResultText = Loc.F("rs.result", outcome.Succeeded, Items.Count(i => !i.IsSelected || !i.Enabled), outcome.Failed) + (outcome.Reboot ? "\n" + Loc.T("common.reboot") : "");
                Step = 6;
                // Fire-and-forget rescan with no cancellation token and no await, so the inventory
                // reflects the restored items the next time it is used.
                _ = Task.Run(() => _inv.ScanAsync(null, default));   // refresh
                break;
        }
    }

    [RelayCommand]
    private void Back() { if (Step is > 1 and < 5) Step--; }

    [RelayCommand]
    private void Reset()
    {
        // The session is closed before the reference is dropped.
        if (Session is not null) _restore.Close(Session);
        Session = null; Step = 1; Source = "";
        Items.Clear(); Warnings.Clear(); Results.Clear();
        VerifyText = ""; ResultText = "";
        LoadAvailable();
    }

    [RelayCommand]
    private void SelectRecommended() { foreach (var i in Items) i.IsSelected = i.Enabled && i.I.SelectedByDefault; }

    [RelayCommand]
    private void SelectAllCompatible() { foreach (var i in Items) i.IsSelected = i.Enabled; }
}

public sealed partial class RestoreRow : ObservableObject
{
    public RestoreItem I { get; }
    [ObservableProperty] private bool _isSelected;
    /// <summary>
    /// Only hash-mismatched items are disabled; every other fit stays selectable.
    /// </summary>
    public bool Enabled => I.Fit != RestoreFit.HashMismatch;
    public string FitText => Loc.T("fit." + I.Fit);
    public string ReasonText => Loc.T(I.Reason);
    /// <summary>
    /// Shows at most the first three matched devices, or a dash when there are none.
    /// </summary>
    public string Devices => I.MatchedDevices.Count == 0 ? "—" : string.Join(", ", I.MatchedDevices.Take(3));
    /// <summary>
    /// The initial tick comes from SelectedByDefault and is set through the field, so no
    /// notification is raised.
    /// </summary>
    public RestoreRow(RestoreItem i) { I = i; _isSelected = i.SelectedByDefault; }
}
