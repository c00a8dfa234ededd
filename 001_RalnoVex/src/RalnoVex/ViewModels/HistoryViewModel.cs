using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

public sealed class HistoryRow
{
    public HistoryEntry E { get; }
    public string TimeText => Loc.Instance.DateTimeText(E.Time);
    public string KindText => Loc.T("hk." + E.Kind);
    public string MessageText => Loc.T(E.Message);
    public string VersionText => E.OldVersion.Length + E.NewVersion.Length == 0 ? ""
        : (E.OldVersion.Length > 0 ? E.OldVersion : "—") + " → " + (E.NewVersion.Length > 0 ? E.NewVersion : "—");
    public HistoryRow(HistoryEntry e) => E = e;
}
