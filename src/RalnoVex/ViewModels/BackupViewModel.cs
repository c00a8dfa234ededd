/*
 * Backs the backup page. It turns the current inventory into two checkable lists, device
 * categories and driver packages, and keeps PlanText showing how many packages the current mode
 * and checks would save. Start rescans when the inventory is missing or cached, then checks the
 * destination and asks for confirmation. It runs the backup under State.RunAsync, applies
 * retention and reports the result. LoadExisting fills Existing from the destination, or from the
 * settings root when the destination is empty, so verify, open and restore can act on a listed
 * backup.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;
using Microsoft.Win32;

namespace RalnoVex.ViewModels;

/// <summary>Pick what to save, where, and run the backup.</summary>
public sealed partial class BackupViewModel : PageViewModel
{
    private readonly IInventoryService _inv;
    private readonly IBackupService _backup;
    private readonly ISettingsService _settings;
    private readonly AppPaths _paths;

    public override string Key => "backup";
    public override string Glyph => "\uE8F1";

    public AppState State { get; }

    [ObservableProperty] private BackupMode _mode;
    [ObservableProperty] private string _destination = "";
    [ObservableProperty] private bool _zip;
    [ObservableProperty] private string _planText = "";
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private bool _selectByPackage;
    [ObservableProperty] private BackupListItem? _selectedBackup;

    public ObservableCollection<Choice<DeviceCategory>> Categories { get; } = new();
    public ObservableCollection<Choice<DriverPackage>> Packages { get; } = new();
    public ObservableCollection<BackupListItem> Existing { get; } = new();

    public BackupViewModel(AppState state, IInventoryService inv, IBackupService backup,
                           ISettingsService settings, AppPaths paths)
    {
        State = state;
        _inv = inv;
        _backup = backup;
        _settings = settings;
        _paths = paths;
        // Writing the backing field seeds the default from settings without raising a change
        // notification during construction.
        _zip = settings.Value.Compress;
    }

    public override void OnNavigatedTo()
    {
        // The default is applied only while Destination is empty, so a folder chosen earlier
        // survives navigating away and back.
        if (Destination.Length == 0) Destination = Root;
        BuildChoices();
        LoadExisting();
    }

    /// <summary>
    /// A non-empty BackupFolder setting wins; an empty one falls back to the application's default
    /// backup root.
    /// </summary>
    private string Root => _settings.Value.BackupFolder.Length > 0
        ? _settings.Value.BackupFolder : _paths.DefaultBackupRoot;

    // ---- choices -----------------------------------------------------

    public override void OnLanguageChanged() { base.OnLanguageChanged(); BuildChoices(); LoadExisting(); }

    /// <summary>
    /// The plan depends on Mode, so changing it recounts the selection.
    /// </summary>
    partial void OnModeChanged(BackupMode value) => UpdatePlan();

    /// <summary>
    /// Switching between package and category selection changes which list Selection reads, so the
    /// count is redone.
    /// </summary>
    partial void OnSelectByPackageChanged(bool value) => UpdatePlan();

    /// <summary>
    /// Both lists are cleared first; with no inventory they stay empty and PlanText shows a scan
    /// hint instead of a count.
    /// </summary>
    private void BuildChoices()
    {
        var inv = _inv.Current;
        Categories.Clear();
        Packages.Clear();
        if (inv == null)
        {
            PlanText = Loc.T("dash.noscan.hint");
            return;
        }

        // Only present third-party devices are grouped, one choice per category, ordered by
        // category key.
        foreach (var g in inv.Devices
                             .Where(d => d.IsPresent && d.IsThirdParty)
                             .GroupBy(d => d.Category)
                             .OrderBy(g => g.Key))
        {
            // The subtitle counts distinct InfPath values, so three devices sharing two INF files
            // show 2.
            var c = new Choice<DeviceCategory>(g.Key, Loc.T("cat." + g.Key),
                BackupService.CriticalCategories.Contains(g.Key),
                Loc.F("bk.cat.sub", g.Select(d => d.InfPath).Distinct().Count()));
            // Any property change on a choice, such as checking it, recomputes the plan.
            c.PropertyChanged += (_, _) => UpdatePlan();
            Categories.Add(c);
        }

        foreach (var p in inv.Packages.OrderBy(p => p.ClassName).ThenBy(p => p.OriginalName))
        {
            // The subtitle names at most two distinct device descriptions, or a no-device text
            // when the package has none.
            var c = new Choice<DriverPackage>(p, p.OriginalName + "  ·  " + p.Provider, p.InUseByPresentDevice,
                $"{p.PublishedName} · {p.ClassName} · {p.Version} · " +
                (p.Devices.Count > 0 ? string.Join(", ", p.Devices.Select(d => d.Description).Distinct().Take(2))
                                     : Loc.T("bk.pkg.nodevice")));
            c.PropertyChanged += (_, _) => UpdatePlan();
            Packages.Add(c);
        }
        // One recount after rebuilding keeps PlanText in step with the new lists.
        UpdatePlan();
    }

    /// <summary>The packages that will be saved, for the current settings.</summary>
    private IReadOnlyList<DriverPackage> Selection()
    {
        var inv = _inv.Current;
        if (inv == null) return Array.Empty<DriverPackage>();
        // Full and Critical leave the choice to the service with no filters; any other mode is
        // selective, using either the checked packages as they stand or the service filtered by
        // the checked categories.
        return Mode switch
        {
            BackupMode.Full => _backup.SelectPackages(inv, BackupMode.Full, null, null),
            BackupMode.Critical => _backup.SelectPackages(inv, BackupMode.Critical, null, null),
            _ => SelectByPackage
                    ? Packages.Where(p => p.IsChecked).Select(p => p.Value).ToList()
                    : _backup.SelectPackages(inv, BackupMode.Selective, null,
                                             Categories.Where(c => c.IsChecked).Select(c => c.Value)),
        };
    }

    private void UpdatePlan()
    {
        // Without an inventory it returns at once, so the scan hint set by BuildChoices stays
        // visible.
        if (_inv.Current == null) return;
        var sel = Selection();
        PlanText = Loc.F("bk.plan", sel.Count);
    }

    // ---- destination ------------------------------------------------

    [RelayCommand]
    private void Browse()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Loc.T("bk.choose.dest"),
            InitialDirectory = Directory.Exists(Destination) ? Destination : "",
        };
        if (dlg.ShowDialog() == true)
        {
            Destination = dlg.FolderName;
            LoadExisting();
        }
    }

    [RelayCommand]
    private void UseDrive(string root)
    {
        // Backups go into a fixed subfolder of the drive root, e.g. "E:\" gives "E:\RalnoVex
        // Backups".
        Destination = Path.Combine(root, "RalnoVex Backups");
        LoadExisting();
    }

    /// <summary>
    /// Re-enumerated on every read; only ready removable or network drives are listed, as root
    /// paths.
    /// </summary>
    public IEnumerable<string> RemovableDrives =>
        DriveInfo.GetDrives()
                 .Where(d => d.IsReady && (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Network))
                 .Select(d => d.RootDirectory.FullName);

    public void LoadExisting()
    {
        Existing.Clear();
        // Any listing error is swallowed, leaving Existing empty or partly filled.
        try
        {
            foreach (var b in _backup.ListBackups(Destination.Length > 0 ? Destination : Root))
                Existing.Add(new BackupListItem(b));
        }
        catch { }
        // Raised here so the bound drive list refreshes whenever backups are reloaded.
        OnPropertyChanged(nameof(RemovableDrives));
    }

    // ---- the backup --------------------------------------------------

    [RelayCommand]
    private async Task Start()
    {
        var inv = _inv.Current;
        // A cached inventory is rescanned, so the backup works from the current system; the choice
        // lists are then rebuilt from the new scan.
        if (inv == null || _inv.CurrentIsFromCache)
        {
            await State.RunAsync("scan.running", async ct => { inv = await _inv.ScanAsync(null, ct); });
            BuildChoices();
        }
        // Stops if the scan left no inventory.
        if (inv == null) return;

        var sel = Selection();
        if (sel.Count == 0) { State.ShowToast(Loc.T("backup.nothing")); return; }
        // The destination is validated before the confirmation dialog, so an invalid path never
        // reaches CreateAsync.
        if (!JobValidator.IsSafeAbsolutePath(Destination))
        { Dialog.Warn(Loc.T("nav.backup"), Loc.T("bk.dest.invalid")); return; }
        if (!Dialog.Confirm(Loc.T("bk.confirm.title"),
                            Loc.F("bk.confirm", sel.Count, Destination) + "\n\n" + Loc.T("bk.note"),
                            Loc.T("bk.start")))
            return;

        // If the run never assigns a result, r stays null and the method returns without a
        // message.
        BackupRunResult? r = null;
        await State.RunAsync("bk.running", async ct =>
        {
            // Progress reports carry a text key plus done and total counts; the key is translated
            // as each report arrives.
            var progress = new Progress<(string Key, int Done, int Total)>(x => State.Progress(Loc.T(x.Key), x.Done, x.Total));
            r = await _backup.CreateAsync(inv, Mode, sel, Destination, Zip, progress, ct);
        });
        if (r == null) return;
        if (r.Cancelled) { State.ShowToast(Loc.T(r.Message)); return; }

        if (r.Success)
        {
            // Clean up per the retention settings.
            var pruned = _backup.ApplyRetention(Destination, _settings.Value.KeepBackups,
                                                _settings.Value.MaxBackupGb * 1024L * 1024 * 1024);
            ResultText = Loc.F("bk.result", r.Exported, r.Failed, r.Path);
            // Each package that failed to export becomes one line with its message; with no
            // manifest there is no detail.
            var failures = r.Manifest == null ? null
                : string.Join("\n", r.Manifest.Packages.Where(p => !p.Exported).Select(p =>
                    "✗ " + p.OriginalName + ": " + p.ExportMessage));
            Dialog.Info(Loc.T("bk.done.title"),
                        Loc.T(r.Message) + "\n\n" + ResultText + (pruned.Count > 0 ? "\n\n" + Loc.F("bk.retention", pruned.Count) : ""),
                        failures, success: true);
        }
        else
        {
            Dialog.Info(Loc.T("bk.failed.title"), Loc.T(r.Message), r.Path);
        }
        // Reloaded after success or failure so a new backup appears in the list.
        LoadExisting();
    }

    [RelayCommand]
    private async Task Verify(BackupListItem? item)
    {
        // An explicit item takes precedence over the selected one.
        item ??= SelectedBackup;
        if (item == null) return;
        VerifyReport? rep = null;
        await State.RunAsync("bk.verifying", async ct =>
        {
            if (item.Info.IsZip)
            {
                // A zip is extracted to a uniquely named staging folder and verified there; the
                // finally block deletes the folder even on failure or cancellation, ignoring
                // deletion errors.
                var tmp = Path.Combine(_paths.Staging, "verify-" + Guid.NewGuid().ToString("N"));
                try
                {
                    await Task.Run(() => SafeZip.Extract(item.Info.Path, tmp), ct);
                    rep = await _backup.VerifyAsync(tmp, ct);
                }
                finally { try { Directory.Delete(tmp, true); } catch { } }
            }
            else rep = await _backup.VerifyAsync(item.Info.Path, ct);
        });
        if (rep == null) return;
        // Detail lines are tagged missing, changed or extra; when there are none, null is passed
        // instead of an empty string.
        var detail = string.Join("\n", rep.Missing.Select(m => "missing: " + m)
                                         .Concat(rep.Mismatched.Select(m => "changed: " + m))
                                         .Concat(rep.Unlisted.Select(m => "extra: " + m)));
        Dialog.Info(Loc.T("bk.verify.title"),
                    rep.Ok ? Loc.F("bk.verify.ok", rep.FilesChecked)
                           : Loc.F("bk.verify.bad", rep.Missing.Count, rep.Mismatched.Count, rep.Error),
                    detail.Length > 0 ? detail : null, success: rep.Ok);
    }

    [RelayCommand]
    private void Open(BackupListItem? item)
    {
        var b = item ?? SelectedBackup;
        if (b != null) AppState.OpenFolder(b.Info.Path);
    }

    [RelayCommand]
    private void Restore(BackupListItem? item)
    {
        var b = item ?? SelectedBackup;
        if (b == null) return;
        // The restore page is given the backup path before navigation, so it opens with that
        // backup chosen.
        App.Services<RestoreViewModel>().Preselect(b.Info.Path);
        // When no navigation handler is set, nothing happens.
        State.Navigate?.Invoke("restore");
    }

    [RelayCommand]
    private void ExportInventory()
    {
        var inv = _inv.Current;
        if (inv == null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "JSON|*.json",
            FileName = $"DriverInventory-{inv.System.ComputerName}-{inv.ScannedAt:yyyyMMdd}.json",
        };
        // Cancelling the dialog writes nothing and shows no toast.
        if (dlg.ShowDialog() != true) return;
        ReportService.WriteJson(inv, dlg.FileName);
        State.ShowToast(Loc.T("report.saved"));
    }
}
