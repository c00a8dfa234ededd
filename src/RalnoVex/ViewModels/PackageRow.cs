using CommunityToolkit.Mvvm.ComponentModel;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>A driver store package with its cleanup rating, for the store and cleanup pages.</summary>
public sealed partial class PackageRow : ObservableObject
{
    public DriverPackage P { get; }
    public CleanupCandidate? C { get; }
    [ObservableProperty] private bool _isSelected;

    /// <summary>An unrated package counts as in use.</summary>
    public CleanupRisk Risk => C?.Risk ?? CleanupRisk.Blocked;
    /// <summary>
    /// The text key comes from the enum name, so an unrated package reads as Blocked.
    /// </summary>
    public string RiskText => Loc.T("risk." + Risk);
    public string ReasonText => C is null ? "" : Loc.T(C.ReasonKey);
    public string UsageText => C is null ? "" : Loc.T(C.UsageKey);
    public string DateText => Loc.Instance.Date(P.Date);
    /// <summary>
    /// A size of zero or less shows "…" until SizeChanged is called.
    /// </summary>
    public string SizeText => P.SizeBytes > 0 ? Loc.Instance.Size(P.SizeBytes) : "…";

    public PackageRow(DriverPackage p, CleanupCandidate? c) { P = p; C = c; }

    /// <summary>The store resolved the package's size.</summary>
    public void SizeChanged() => OnPropertyChanged(nameof(SizeText));
}
