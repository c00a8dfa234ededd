/*
 * Drives the driver-update page, built from the update engine's last check result. Load filters
 * that result's candidates by the ignore list and the alternatives switch into Rows, and turns
 * per-source statuses into SourceLines. Check reuses a live inventory or scans a new one before
 * the engine checks. Install confirms the selection with backup and restore-point choices,
 * downloads and revalidates catalog candidates, then installs. After a successful install it
 * rescans, reports each item and runs Check again.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Controls;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>Updates: scan, view candidates with provenance, select, install (with optional restore point + backup), results.</summary>
public sealed partial class UpdatesViewModel : PageViewModel
{
    private readonly IInventoryService _inv;
    private readonly IUpdateEngine _engine;
    private readonly IUpdateInstaller _installer;
    private readonly IBackupService _backup;
    private readonly ISettingsService _settings;
    private readonly AppPaths _paths;
    private readonly IElevationActions _actions;

    public ObservableCollection<UpdateRow> Rows { get; } = new();
    public ObservableCollection<string> SourceLines { get; } = new();

    /// <summary>
    /// The highlighted row; Ignore falls back to it when nothing is checked, and ExcludeDevice acts
    /// only on it.
    /// </summary>
    [ObservableProperty] private UpdateRow? _selected;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _showIgnored;
    [ObservableProperty] private bool _showAlternatives = true;
    /// <summary>
    /// True once the engine holds a result; Load sets it on every rebuild.
    /// </summary>
    [ObservableProperty] private bool _checked;

    public override string Key => "updates";
    public override string Glyph => "\xE895";

    public UpdatesViewModel(AppState state, IInventoryService inv, IUpdateEngine engine,
        IUpdateInstaller installer, IBackupService backup, ISettingsService settings, AppPaths paths,
        IElevationActions actions)
    { State = state; _inv = inv; _engine = engine; _installer = installer; _backup = backup; _settings = settings; _paths = paths; _actions = actions; }

    public AppState State { get; }

    public override void OnNavigatedTo() { Load(); }
    /// <summary>Rebuild status texts (from/to/source/confidence names) in the new language.</summary>
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Load recreates every row and status line, so all localized text is rebuilt in the new
        // language.
        Load();
    }

    /// <summary>
    /// Toggling a filter only re-filters the engine's last result; no new check runs.
    /// </summary>
    partial void OnShowIgnoredChanged(bool value) => Load();
    partial void OnShowAlternativesChanged(bool value) => Load();

    private void Load()
    {
        // Clearing first lets Load run repeatedly without duplicating rows or status lines.
        Rows.Clear(); SourceLines.Clear();
        var last = _engine.Last;
        Checked = last is not null;
        if (last is null) { Summary = Loc.T("upd.notchecked"); return; }
        // Ignore keys match case-insensitively, so keys differing only in letter case count as the
        // same entry.
        var ignored = _settings.Value.IgnoredUpdates.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in last.Candidates)
        {
            var ign = ignored.Contains(c.Key);
            // The ignore filter and the alternatives filter apply independently, so a row must
            // pass both to be shown.
            if (ign && !ShowIgnored) continue;
            if (c.Confidence == UpdateConfidence.Alternative && !ShowAlternatives) continue;
            Rows.Add(new UpdateRow(c, ign));
        }
        foreach (var (src, stat) in last.SourceStatus)
        {
            // Only "ok", "off" and "unavailable" have their own status keys. Any other value shows
            // the error text with the raw value appended, so a status of "timeout" becomes "… —
            // (error text) (timeout)".
            SourceLines.Add(
                $"{Loc.T("src." + src)} — {Loc.T("srcstatus." + (stat is "ok" or "off" or "unavailable" ? stat : "error"))}" +
                (stat is "ok" or "off" or "unavailable" ? "" : $" ({stat})"));
        }
        // The catalog statistics line appears only when at least one catalog search ran.
        if (last.CatalogSearches > 0)
            SourceLines.Add(Loc.F("upd.catalog.stats", last.CatalogSearches, last.CatalogPackages));
        // Counts verified candidates that are not ignored, whatever the on-screen filters. The
        // second summary count covers all candidates, ignored ones included, that are not strong
        // or whose device is disconnected.
        int actionable = last.Verified.Count(c => !ignored.Contains(c.Key));
        // Rows can also be empty because filters hide everything; the "all good" text is shown
        // then too.
        Summary = Rows.Count == 0
            ? Loc.T("upd.allgood")
            : Loc.F("upd.summary", actionable,
                last.Candidates.Count(c => !c.IsStrong || c.DeviceDisconnected), Loc.Instance.DateTimeText(last.CheckedAt));
        // Resets the highlight to the first row, or to null when the list is empty.
        Selected = Rows.FirstOrDefault();
    }

    [RelayCommand]
    private async Task Check()
    {
        await State.RunAsync("upd.checking", async ct =>
        {
            // A cached inventory triggers a fresh scan, so the check runs against the devices
            // currently present.
            var inv = _inv.Current is { } cur && !_inv.CurrentIsFromCache ? cur : await _inv.ScanAsync(ct: ct);
            // The engine reports localization keys, which are translated here into busy text.
            await _engine.CheckAsync(inv, new Progress<string>(k => State.BusyText = Loc.T(k)), ct);
        });
        Load();
    }

    [RelayCommand]
    private void SelectAll() { foreach (var r in Rows) r.IsSelected = !r.Ignored; }
    [RelayCommand]
    private void SelectNone() { foreach (var r in Rows) r.IsSelected = false; }

    [RelayCommand]
    private void Ignore()
    {
        var sel = Rows.Where(r => r.IsSelected).ToList();
        if (sel.Count == 0 && Selected is not null) sel.Add(Selected);
        _settings.Update(s =>
        {
            foreach (var r in sel)
            {
                // Toggles membership, so on an already-ignored row (visible with ShowIgnored) the
                // same command removes the ignore; keys are never added twice.
                if (r.Ignored) s.IgnoredUpdates.Remove(r.C.Key);
                else if (!s.IgnoredUpdates.Contains(r.C.Key)) s.IgnoredUpdates.Add(r.C.Key);
            }
        });
        Load();
    }

    [RelayCommand]
    private void ExcludeDevice()
    {
        if (Selected is null) return;
        _settings.Update(s => { if (!s.ExcludedDevices.Contains(Selected.C.DeviceInstanceId)) s.ExcludedDevices.Add(Selected.C.DeviceInstanceId); });
        State.ShowToast(Loc.T("dev.excluded"));
        // Prunes the engine's cached result in place for every excluded device, not just this one,
        // so the rows disappear without a new check.
        if (_engine.Last is { } last) last.Candidates.RemoveAll(c => _settings.Value.ExcludedDevices.Contains(c.DeviceInstanceId));
        Load();
    }

    [RelayCommand]
    private async Task Install()
    {
        // Ignored rows are skipped even if they are still checked.
        var sel = Rows.Where(r => r.IsSelected && !r.Ignored).Select(r => r.C).ToList();
        if (sel.Count == 0) { State.ShowToast(Loc.T("upd.select.first")); return; }

        var inv = _inv.Current;
        var sb = new System.Text.StringBuilder();
        // An empty installed version is shown as a dash in the confirmation details.
        foreach (var c in sel)
            sb.AppendLine($"• {c.DeviceName}: {(c.InstalledVersion.Length > 0 ? c.InstalledVersion : "—")} → {c.AvailableVersion}  [{Loc.T("src." + DeviceRow.SourceKey(c.Source))}, {Loc.T("conf." + c.Confidence)}]");
        bool hasAlt = sel.Any(c => c.Confidence == UpdateConfidence.Alternative);
        // Catalog candidates whose downloaded INF is gone need a fresh check before the confirmation.
        if (sel.Where(c => c.Source == UpdateSourceKind.UpdateCatalog && c.InfPath.Length > 0 && !File.Exists(c.InfPath)).ToList() is { Count: > 0 })
        {
            State.ShowToast(Loc.T("upd.catalog.recheck"));
            // The recheck replaces the install; the user has to start Install again afterwards.
            await Check();
            return;
        }

        // Backup targets are the packages whose published name equals the INF of a device that has
        // a selected candidate; with no inventory the list is empty.
        var thirdPartyPkgs = inv is null ? new List<DriverPackage>() : inv.Packages.Where(p =>
            inv.Devices.Any(d => sel.Any(c => c.DeviceInstanceId.Equals(d.InstanceId, StringComparison.OrdinalIgnoreCase))
                                 && d.InfPath.Equals(p.PublishedName, StringComparison.OrdinalIgnoreCase))).ToList();

        var opts = new List<DialogOption>
        {
            new(Loc.F("upd.opt.backup", thirdPartyPkgs.Count), _settings.Value.OfferBackupBeforeUpdate && thirdPartyPkgs.Count > 0, Loc.T("upd.opt.backup.tip")),
            new(Loc.T("upd.opt.rp"), _settings.Value.OfferRestorePoint, Loc.T("upd.opt.rp.tip")),
        };
        // The indexes in chosen follow the order of opts: [0] is backup and [1] is restore point.
        var (ok, chosen) = Dialog.ConfirmWithOptions(Loc.T("upd.confirm.title"),
            Loc.F("upd.confirm", sel.Count) + (hasAlt ? "\n\n" + Loc.T("upd.confirm.alt") : ""),
            Loc.T("upd.install"), opts, details: sb.ToString());
        if (!ok) return;

        InstallOutcome? outcome = null;
        BackupRunResult? backup = null;
        await State.RunAsync("upd.installing", async ct =>
        {
            if (chosen[0] && thirdPartyPkgs.Count > 0 && inv is not null)
            {
                State.BusyText = Loc.T("upd.backing.up");
                var root = _settings.Value.BackupFolder.Length > 0 ? _settings.Value.BackupFolder : _paths.DefaultBackupRoot;
                backup = await _backup.CreateAsync(inv, BackupMode.Selective, thirdPartyPkgs, root, false,
                    new Progress<(string, int, int)>(x => State.Progress(Loc.T(x.Item1), x.Item2, x.Item3)), ct);
                // A cancelled backup, or declining to continue after a failed one, leaves outcome
                // null, so the method ends silently below.
                if (backup.Cancelled) return;
                if (!backup.Success && !Dialog.Confirm(Loc.T("upd.confirm.title"), Loc.T("upd.backup.failed.continue"), Loc.T("upd.install"), danger: true)) return;
            }

            // Catalog candidates not downloaded yet are fetched and revalidated against the inventory.
            var usable = new List<UpdateCandidate>();
            var rejected = new List<string>();
            foreach (var c in sel)
            {
                // Non-catalog candidates and catalog candidates already downloaded pass through
                // unchanged.
                if (c.Source != UpdateSourceKind.UpdateCatalog || c.InfPath.Length > 0) { usable.Add(c); continue; }
                State.BusyText = Loc.F("upd.downloading", c.Title, Loc.Instance.Size(c.DownloadBytes));
                State.BusyProgress = -1;
                // Without an inventory a catalog candidate cannot be revalidated and is counted as
                // rejected.
                var revalidated = inv is null ? null : await _engine.PrepareCatalogAsync(c, inv, ct);
                if (revalidated is null) rejected.Add($"{c.DeviceName}: {c.Title}");
                else usable.Add(revalidated);
            }
            if (rejected.Count > 0)
                Dialog.Warn(Loc.T("upd.confirm.title"), Loc.T("upd.catalog.rejected"), string.Join("\n", rejected));
            // If every candidate was rejected, nothing is installed and outcome stays null.
            if (usable.Count == 0) return;
            sel = usable;

            // chosen[1] carries the restore-point choice into the installer.
            outcome = await _installer.InstallAsync(sel, chosen[1],
                new Progress<(int, int, string)>(x => State.Progress(Loc.F("upd.installing.item", x.Item3), x.Item1, x.Item2)), ct);
            // The rescan runs only after an installation that was neither cancelled nor failed as
            // a whole.
            if (outcome is { Cancelled: false, Error.Length: 0 })
                await _actions.RescanAsync(ct);
        });
        if (outcome is null) return;
        if (outcome.Cancelled) { State.ShowToast(Loc.T("elev.cancelled")); return; }
        if (outcome.Error.Length > 0) { Dialog.Info(Loc.T("upd.result.title"), Loc.T("upd.result.error"), outcome.Error, false); return; }

        var report = new System.Text.StringBuilder();
        // "✓" marks a changed driver, "•" a success without change and "✗" a failure. A message is
        // translated only when it starts with "upd.". Otherwise the generic failure text is shown,
        // followed by the raw message.
        foreach (var it in outcome.Items)
            report.AppendLine($"{(it.Success ? (it.Changed ? "✓" : "•") : "✗")} {it.Candidate.DeviceName}: {Loc.T(it.Message.StartsWith("upd.") ? it.Message : "upd.result.failed")}" +
                           (it.Changed ? $" ({it.NewVersion})" : "") + (it.Success ? "" : $" — {it.Message}"));
        if (outcome.RestorePoint is not null)
            report.AppendLine(outcome.RestorePoint.Success ? $"✓ {Loc.T("rp.created")}" : $"✗ {Loc.T("rp.failed")} {outcome.RestorePoint.Message}");
        if (backup is { Success: true }) report.AppendLine($"✓ {Loc.F("upd.backup.saved", backup.Path)}");
        bool reboot = outcome.Items.Any(i => i.Reboot);
        bool allOk = outcome.Items.All(i => i.Success);
        // The summary counts, in order, changed successes, unchanged successes and failures; allOk
        // sets the dialog's success state.
        Dialog.Info(Loc.T("upd.result.title"),
            Loc.F("upd.result.summary", outcome.Items.Count(i => i.Success && i.Changed), outcome.Items.Count(i => i.Success && !i.Changed), outcome.Items.Count(i => !i.Success)) +
            (reboot ? "\n\n" + Loc.T("common.reboot") : ""), report.ToString(), allOk);
        // Running Check again rebuilds the list against the newly installed versions.
        await Check();
    }
}
