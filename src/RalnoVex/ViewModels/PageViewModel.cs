using CommunityToolkit.Mvvm.ComponentModel;
using RalnoVex.Core.Services;

namespace RalnoVex.ViewModels;

/// <summary>One page of the sidebar.</summary>
public abstract class PageViewModel : ObservableObject
{
    public abstract string Key { get; }
    public abstract string Glyph { get; }
    /// <summary>
    /// Derived from Key, so raising Title on a language change re-reads the translation.
    /// </summary>
    public string Title => Loc.T("nav." + Key);

    /// <summary>The shell switched to this page.</summary>
    public virtual void OnNavigatedTo() { }

    /// <summary>The language changed: rebuild texts made in code.</summary>
    public virtual void OnLanguageChanged() => OnPropertyChanged(nameof(Title));
}
