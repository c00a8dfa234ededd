/*
 * Shows recorded history entries for the history page, reloading up to 1000 recent entries from
 * the store when the page is shown, the language changes or the kind filter changes. The filter is
 * a string, and a value that does not parse as HistoryKind, such as the empty entry, means every
 * kind.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>The History timeline: recorded changes, filterable by kind.</summary>
public sealed partial class HistoryViewModel : PageViewModel
{
    private readonly IHistoryStore _history;

    public override string Key => "history";
    public override string Glyph => "\uE81C";

    public ObservableCollection<HistoryRow> Rows { get; } = new();

    [ObservableProperty] private HistoryRow? _selected;
    [ObservableProperty] private string _kindFilter = "";

    /// <summary>
    /// The empty first entry stands for all kinds.
    /// </summary>
    public string[] Kinds { get; } = { "", "Update", "Backup", "Restore", "Delete", "Rollback", "RestorePoint", "Failure", "Scan" };

    public HistoryViewModel(IHistoryStore history) { _history = history; }

    public override void OnNavigatedTo() => Load();

    public override void OnLanguageChanged() { base.OnLanguageChanged(); Load(); }

    [RelayCommand]
    private void Load()
    {
        Rows.Clear();
        // Enum.TryParse fails on "", so k becomes null and no kind filter is passed to the store.
        HistoryKind? k = Enum.TryParse<HistoryKind>(KindFilter, out var hk) ? hk : null;
        foreach (var e in _history.Recent(1000, k))
            Rows.Add(new HistoryRow(e));
    }

    [RelayCommand]
    private void SetKind(string k) => KindFilter = k;

    partial void OnKindFilterChanged(string value) => Load();
}

public sealed class HistoryRow
{
    public HistoryEntry E { get; }
    public string TimeText => Loc.Instance.DateTimeText(E.Time);
    public string KindText => Loc.T("hk." + E.Kind);
    /// <summary>
    /// The stored message is used as a localization key.
    /// </summary>
    public string MessageText => Loc.T(E.Message);
    /// <summary>
    /// Empty when both versions are empty; otherwise a missing side shows a dash, e.g. old "" and
    /// new "2.1" give "— → 2.1".
    /// </summary>
    public string VersionText => E.OldVersion.Length + E.NewVersion.Length == 0 ? ""
        : (E.OldVersion.Length > 0 ? E.OldVersion : "—") + " → " + (E.NewVersion.Length > 0 ? E.NewVersion : "—");
    public HistoryRow(HistoryEntry e) => E = e;
}
