/*
 * Wraps an update candidate for display. Its localized texts are rebuilt from the candidate each
 * time they are read, so they follow the current language, and it adds a selection flag. Selection
 * starts on only for strong, connected candidates that are not ignored.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

public sealed partial class UpdateRow : ObservableObject
{
    public UpdateCandidate C { get; }
    public bool Ignored { get; }
    [ObservableProperty] private bool _isSelected;
    public string SourceText => Loc.T("src." + DeviceRow.SourceKey(C.Source));
    public string ConfidenceText => Loc.T("conf." + C.Confidence);
    /// <summary>
    /// An empty installed version means nothing is installed, so a placeholder is shown instead of
    /// a version and date.
    /// </summary>
    public string InstalledText => C.InstalledVersion.Length == 0 ? Loc.T("upd.none.installed")
        : C.InstalledVersion + Environment.NewLine + Loc.Instance.Date(C.InstalledDate);
    public string AvailableText => (C.AvailableVersion.Length > 0 ? C.AvailableVersion : Loc.T("upd.version.unknown")) + Environment.NewLine + Loc.Instance.Date(C.AvailableDate);
    public string ChecksText => string.Join("\n", C.Checks.Select(k => "✓ " + Loc.T(k)));
    /// <summary>
    /// Catalog updates show the catalog id and only the INF file name, other sources show the full
    /// INF path, and the download size appears only when it is positive.
    /// </summary>
    public string Details =>
        $"{C.Title}\n{Loc.T("upd.matched")}: {C.MatchedId}\n{Loc.T("col.provider")}: {C.Provider}\n{Loc.T("upd.signature")}: {C.SignatureInfo}" +
        (C.Source == UpdateSourceKind.UpdateCatalog ? "\nMicrosoft Update Catalog: " + C.CatalogUpdateId + (C.InfPath.Length > 0 ? "\nINF: " + Path.GetFileName(C.InfPath) : "")
         : C.InfPath.Length > 0 ? "\nINF: " + C.InfPath : "") +
        (C.DownloadBytes > 0 ? "\n" + Loc.T("upd.download") + ": " + Loc.Instance.Size(C.DownloadBytes) : "") + "\n\n" + ChecksText;
    /// <summary>
    /// For example, a strong candidate whose device is disconnected starts unselected, and so does
    /// any ignored candidate.
    /// </summary>
    public UpdateRow(UpdateCandidate c, bool ignored) { C = c; Ignored = ignored; IsSelected = c.IsStrong && !c.DeviceDisconnected && !ignored; }
}
