/*
 * A borderless modal window built entirely in code, used in place of a system message box. The
 * constructor stacks a header glyph and title, the message, optional checkboxes, an optional
 * read-only details expander, and one or two buttons. Colors are attached with resource
 * references, so a ThemeManager.Apply while the dialog is open recolors it. Confirm,
 * ConfirmWithOptions, Info and Warn only choose text, glyph and tone; all of them go through Show,
 * which picks an owner, blocks in ShowDialog and returns the result together with the final
 * checkbox states.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using RalnoVex.Core.Services;
using RalnoVex.Themes;

namespace RalnoVex.Controls;

/// <summary>A themed replacement for MessageBox.</summary>
public sealed class Dialog : Window
{
    /// <summary>
    /// One entry per option in the order given, read after the window closes; an empty array when
    /// no options were passed.
    /// </summary>
    public bool[] OptionValues => _boxes.Select(b => b.IsChecked == true).ToArray();
    readonly List<CheckBox> _boxes = new();

    /// <summary>
    /// Private, so dialogs are only created through Show.
    /// </summary>
    Dialog(string title, string message, string? details, string primary, string? secondary,
           bool danger, string icon, string tone, IEnumerable<DialogOption>? options)
    {
        Title = title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Width stays fixed while height grows to fit the message, options and details.
        SizeToContent = SizeToContent.Height;
        Width = 520;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "CardBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        // A zero caption height removes the system title bar; moving the window is left to the
        // border's mouse handler.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(12)
        });
        // Setting DialogResult closes the modal window; for Info and Warn, which have no cancel
        // button, this is the only way Escape closes it.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
        UseLayoutRounding = true;

        var border = new Border
        {
            BorderThickness = new Thickness(1), Padding = new Thickness(26, 22, 26, 20)
        };
        border.SetResourceReference(Border.BorderBrushProperty, "BorderStrongBrush");
        var panel = new StackPanel();
        border.Child = panel;
        border.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws if the button is no longer down by the time it runs, so that failure
            // is ignored.
            if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
        };

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var glyph = new TextBlock
        {
            Text = icon, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 22, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
        };
        // The tone names a palette entry, e.g. "Bad" resolves to "BadBrush" and "Accent" to
        // "AccentBrush".
        glyph.SetResourceReference(TextBlock.ForegroundProperty, tone + "Brush");
        header.Children.Add(glyph);
        header.Children.Add(new TextBlock
        {
            Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(header);

        panel.Children.Add(new TextBlock
        {
            Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 21
        });

        // A non-null but empty sequence still adds an empty, margined panel.
        if (options is not null)
        {
            var optionsPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
            foreach (var opt in options)
            {
                var box = new CheckBox
                {
                    Content = new TextBlock { Text = opt.Text, TextWrapping = TextWrapping.Wrap },
                    IsChecked = opt.Value,
                    Margin = new Thickness(0, 5, 0, 5),
                    ToolTip = opt.Tooltip
                };
                _boxes.Add(box);
                optionsPanel.Children.Add(box);
            }
            panel.Children.Add(optionsPanel);
        }

        // Null, empty or whitespace-only details add no expander.
        if (!string.IsNullOrWhiteSpace(details))
        {
            var detailsBox = new TextBox
            {
                Text = details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                MaxHeight = 220, FontSize = 12, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            var expander = new Expander
            {
                Header = Loc.T("common.details"), Content = detailsBox,
                Margin = new Thickness(0, 14, 0, 0)
            };
            panel.Children.Add(expander);
        }

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0)
        };
        // Without a secondary label the dialog has a single button, as in Info and Warn.
        if (secondary is not null)
        {
            var cancelButton = new Button
            {
                Content = secondary, IsCancel = true, Margin = new Thickness(0, 0, 10, 0),
                MinWidth = 100
            };
            cancelButton.Click += (_, _) => DialogResult = false;
            buttons.Children.Add(cancelButton);
        }
        // Enter triggers the primary button unless it is a danger dialog that also has a cancel
        // button; e.g. Confirm with danger true makes it non-default.
        var primaryButton = new Button
        {
            Content = primary, IsDefault = secondary is null || !danger, MinWidth = 110
        };
        // Picks the "Danger" or "Primary" button style from resources.
        primaryButton.SetResourceReference(StyleProperty, danger ? "Danger" : "Primary");
        primaryButton.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(primaryButton);
        panel.Children.Add(buttons);

        Content = border;
        // On a destructive dialog focus goes to the cancel button — pressing a reflexive Enter must
        // not land on the red button.
        Loaded += (_, _) => ((secondary is not null && danger) ? buttons.Children[0] : primaryButton).Focus();
    }

    /// <summary>
    /// Prefers whichever window is active, then the main window; null when there is no running
    /// Application.
    /// </summary>
    static Window? OwnerWindow => Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                                  ?? Application.Current?.MainWindow;

    /// <summary>
    /// Defaults the second button to the localized cancel text and discards the options array,
    /// which is always empty here.
    /// </summary>
    public static bool Confirm(string title, string message, string primary, bool danger = false,
                               string? details = null, string? secondary = null)
    {
        var (result, _) = Show(title, message, details, primary, secondary ?? Loc.T("common.cancel"),
                               danger, danger ? "\uE7BA" : "\uE897", danger ? "Bad" : "Accent", null);
        return result;
    }

    /// <summary>
    /// Always shows a cancel button; the returned array has one flag per option, even when the user
    /// cancels.
    /// </summary>
    public static (bool Confirmed, bool[] Options) ConfirmWithOptions(string title, string message, string primary, IEnumerable<DialogOption> options,
                               bool danger = false, string? details = null)
    {
        return Show(title, message, details, primary, Loc.T("common.cancel"),
                    danger, danger ? "\uE7BA" : "\uE897", danger ? "Bad" : "Accent", options);
    }

    /// <summary>
    /// A single OK button; success chooses both the glyph and a good or bad tone.
    /// </summary>
    public static void Info(string title, string message, string? details = null, bool success = true)
        => Show(title, message, details, Loc.T("common.ok"), null, false,
                success ? "\uE930" : "\uE783", success ? "Good" : "Bad", null);

    public static void Warn(string title, string message, string? details = null)
        => Show(title, message, details, Loc.T("common.ok"), null, false, "\uE7BA", "Warn", null);

    static (bool Confirmed, bool[] Options) Show(string title, string message, string? details, string primary, string? secondary, bool danger,
                    string icon, string tone, IEnumerable<DialogOption>? options)
    {
        var dialog = new Dialog(title, message, details, primary, secondary, danger, icon, tone, options);
        var owner = OwnerWindow;
        // WPF refuses an owner that has never been shown, hence the IsLoaded check; without an
        // owner the CenterOwner placement cannot apply, so the dialog centers on screen.
        if (owner is not null && owner != dialog && owner.IsLoaded)
            dialog.Owner = owner;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // ShowDialog blocks until close and returns null or false on cancel, both mapped to false.
        return (dialog.ShowDialog() == true, dialog.OptionValues);
    }
}

/// <summary>
/// Text, initial checked state and optional tooltip for one checkbox in ConfirmWithOptions.
/// </summary>
public sealed record DialogOption(string Text, bool Value, string? Tooltip = null);
