/*
 * Runs a page that exports third-party drivers to a removable drive or folder and injects a driver
 * folder into an offline Windows image. On navigation it refreshes the list of removable drives,
 * picks a default target and builds the category choices from the current inventory. Create
 * validates the target, gathers the checked categories, asks for confirmation and then runs the
 * rescue service inside State.RunAsync, rescanning first when no live inventory is loaded. Inject
 * checks the image and driver folders before a confirmed offline injection. SnapshotRow formats a
 * snapshot for display in a list.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

public sealed partial class RescueViewModel : PageViewModel
{
    private readonly IInventoryService _inv;
    private readonly IRescueService _rescue;
    private readonly ISettingsService _settings;

    public override string Key => "rescue";
    public override string Glyph => "\uE88E";

    public AppState State { get; }
    public bool InjectionEnabled => _settings.Value.EnableOfflineImageInjection;
    public System.Collections.ObjectModel.ObservableCollection<Choice<DeviceCategory>> Categories { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<string> Drives { get; } = new();

    [ObservableProperty] private string _target = "";
    [ObservableProperty] private bool _copyPortable = true;
    [ObservableProperty] private string _resultText = "";

    [ObservableProperty] private string _imageRoot = "";
    [ObservableProperty] private string _driverFolder = "";

    /// <summary>
    /// The order of this array sets the order of the Categories list; Other is listed but never
    /// pre-checked.
    /// </summary>
    private static readonly DeviceCategory[] RescueCats =
    {
        DeviceCategory.Network, DeviceCategory.WiFi, DeviceCategory.Bluetooth,
        DeviceCategory.Display, DeviceCategory.Audio, DeviceCategory.Chipset,
        DeviceCategory.StorageController, DeviceCategory.Camera, DeviceCategory.Other,
    };

    public RescueViewModel(AppState state, IInventoryService inv, IRescueService rescue,
        ISettingsService settings)
    { State = state; _inv = inv; _rescue = rescue; _settings = settings; }

    public override void OnNavigatedTo()
    {
        OnPropertyChanged(nameof(InjectionEnabled));
        Drives.Clear();
        // Each entry begins with the drive root followed by two spaces, and PickDrive relies on
        // that prefix to recover the path.
        foreach (var d in System.IO.DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == System.IO.DriveType.Removable))
            Drives.Add($"{d.RootDirectory.FullName}  {d.VolumeLabel}  ({Loc.Instance.Size(d.AvailableFreeSpace)} {Loc.T("common.free")})");
        // Only an empty Target is filled, so a path the user already chose survives returning to
        // the page.
        if (Target.Length == 0)
        {
            var first = System.IO.DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.DriveType == System.IO.DriveType.Removable);
            if (first != null) Target = first.RootDirectory.FullName;
        }
        // Categories are built once here and rebuilt on a language change, which recreates every
        // choice with its default check state.
        if (Categories.Count == 0) BuildCats();
    }

    public override void OnLanguageChanged() { base.OnLanguageChanged(); BuildCats(); }

    private void BuildCats()
    {
        var inv = _inv.Current;
        Categories.Clear();
        foreach (var c in RescueCats)
        {
            // Counts distinct INF paths, ignoring case, among present third-party devices of this
            // category. For example, two adapters sharing one INF count as 1, and the count is 0
            // when no inventory is loaded.
            var n = inv == null
                ? 0
                : inv.Devices.Where(d => d.IsPresent && d.IsThirdParty && d.Category == c)
                     .Select(d => d.InfPath).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // A category starts checked only when it has at least one driver and is not System or
            // Other.
            Categories.Add(new Choice<DeviceCategory>(
                c, Loc.T("cat." + c),
                isChecked: c is not (DeviceCategory.System or DeviceCategory.Other) && n > 0,
                sub: Loc.F("bk.cat.sub", n)));
        }
    }

    [RelayCommand]
    private void PickDrive(string text)
    {
        // Keeps the text before the first space, so an entry like "E:\  USB  (...)" yields "E:\".
        Target = text.Split(' ', 2)[0];
    }

    [RelayCommand]
    private void Browse()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("rescue.target") };
        if (dlg.ShowDialog() == true) Target = dlg.FolderName;
    }

    [RelayCommand]
    private async Task Create()
    {
        // Invalid or missing targets are rejected before any category check or confirmation.
        if (!JobValidator.IsSafeAbsolutePath(Target) || !Directory.Exists(Target))
        {
            Dialog.Warn(Loc.T("nav.rescue"), Loc.T("bk.dest.invalid"));
            return;
        }

        var cats = Categories.Where(c => c.IsChecked).Select(c => c.Value).ToList();
        if (cats.Count == 0) { State.ShowToast(Loc.T("rescue.select.first")); return; }
        if (!Dialog.Confirm(Loc.T("nav.rescue"), Loc.F("rescue.confirm", Target) + "\n\n" + Loc.T("bk.note"), Loc.T("rescue.create")))
            return;

        (BackupRunResult r, bool portable, string output)? result = null;
        // result stays null unless the delegate reaches its assignment, which the check after the
        // await relies on.
        await State.RunAsync("rescue.running", async ct =>
        {
            var current = _inv.Current;
            // A loaded inventory is reused only when it did not come from the cache; otherwise a
            // fresh scan runs with the same cancellation token.
            var inv = current != null && !_inv.CurrentIsFromCache ? current : await _inv.ScanAsync(ct: ct);
            // Progress reports carry a localization key for the stage, which is translated before
            // being passed to State.Progress.
            result = await _rescue.CreateAsync(inv, cats, Target, CopyPortable,
                new Progress<(string stage, int step, int total)>(x =>
                    State.Progress(Loc.T(x.stage), x.step, x.total)), ct);
        });
        if (result == null) return;
        var (r, portable, outPath) = result.Value;
        // Cancellation ends silently, and a failure shows r.Message translated as a localization
        // key.
        if (r.Cancelled) return;
        if (!r.Success)
        {
            Dialog.Info(Loc.T("nav.rescue"), Loc.T(r.Message));
            return;
        }
        ResultText = Loc.F("rescue.done", r.Exported, outPath) +
                     (portable ? "\n" + Loc.T("rescue.portable.copied") : "");
        Dialog.Info(Loc.T("nav.rescue"), ResultText, success: true);
        // On success the output folder is opened after the dialog closes.
        AppState.OpenFolder(outPath);
    }

    [RelayCommand]
    private void BrowseImage()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("inject.image") };
        if (dlg.ShowDialog() == true) ImageRoot = dlg.FolderName;
    }
    [RelayCommand]
    private void BrowseDrivers()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("inject.drivers") };
        if (dlg.ShowDialog() == true) DriverFolder = dlg.FolderName;
    }

    [RelayCommand]
    private async Task Inject()
    {
        // An offline image is recognised by its Windows\System32\config folder; the checks then
        // run in order: image present, not the running system, drivers present, user confirmation.
        if (!Directory.Exists(Path.Combine(ImageRoot, "Windows", "System32", "config")))
        { Dialog.Warn(Loc.T("inject.title"), Loc.T("inject.noimage")); return; }
        // The live system is not an offline image - refuse it outright.
        if (JobValidator.IsRunningWindowsRoot(ImageRoot))
        { Dialog.Warn(Loc.T("inject.title"), Loc.T("inject.online")); return; }
        if (!Directory.Exists(DriverFolder))
        { Dialog.Warn(Loc.T("inject.title"), Loc.T("inject.nodrivers")); return; }
        if (!Dialog.Confirm(Loc.T("inject.title"),
                Loc.F("inject.confirm", DriverFolder, ImageRoot), Loc.T("inject.do"), danger: true))
            return;

        JobResult? job = null;
        await State.RunAsync("inject.running", async ct =>
            job = await _rescue.InjectOfflineAsync(ImageRoot, DriverFolder, ct));
        // Only the first job result is reported; when there is none, the dialog shows job.Error
        // and reports failure.
        if (job == null || job.Cancelled) return;
        var r = job.Results.FirstOrDefault();
        Dialog.Info(Loc.T("inject.title"),
            r?.Success == true ? Loc.T("inject.done") : Loc.T("inject.failed"),
            r?.Output ?? job.Error, r?.Success == true);
    }
}

/// <summary>
/// Wraps a SnapshotInfo with display text for a list row.
/// </summary>
public sealed class SnapshotRow
{
    public SnapshotInfo S { get; }
    public SnapshotRow(SnapshotInfo s) { S = s; }
    public string Title => Loc.Instance.DateTimeText(S.CreatedAt);
    /// <summary>
    /// The label is appended after a separator only when it is not empty.
    /// </summary>
    public string Sub => Loc.F("snap.sub", S.Devices, S.Packages) + (S.Label.Length > 0 ? " · " + S.Label : "");
}
