/*
 * Adapts data for binding in the views: Choice<T> pairs a value with display text and a checkable
 * flag, and BackupListItem derives a localized title, summary and verification text from a
 * BackupInfo.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalnoVex.Core.Services;
using System.Linq;

namespace RalnoVex.ViewModels;

/// <summary>A checkable option.</summary>
public sealed partial class Choice<T> : ObservableObject
{
    public T    Value { get; }
    public string Text  { get; }
    public string Sub   { get; }

    /// <summary>
    /// The toolkit generates an IsChecked property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty] private bool _isChecked;

    /// <summary>
    /// Assigning the field directly sets the initial state without raising a change notification.
    /// </summary>
    public Choice(T value, string text, bool isChecked, string sub = "")
    { Value = value; Text = text; _isChecked = isChecked; Sub = sub; }
}

/// <summary>An item of the backup list · date · size · verified etc.</summary>
public sealed class BackupListItem
{
    public BackupInfo Info { get; }

    public string Title  => Loc.Instance.DateTimeText(Info.Manifest.CreatedAt);
    /// <summary>
    /// Only exported packages are counted, and the mode text is looked up under "bk.mode." plus the
    /// manifest's mode.
    /// </summary>
    public string Sub    => Loc.F("bk.item.sub",
        Info.Manifest.Packages.Count(p => p.Exported),
        Loc.T("bk.mode." + Info.Manifest.Mode),
        Loc.Instance.Size(Info.SizeBytes),
        Info.Manifest.ComputerName,
        Info.IsZip ? "ZIP" : Loc.T("bk.folder"));
    public bool   Verified     => Info.Manifest.Verified;
    public string VerifiedText => Loc.T(Verified ? "bk.verified" : "bk.unverified");

    public BackupListItem(BackupInfo i) => Info = i;
}
