/*
 * Value converters and a markup extension that turn bound values into localized text, visibility
 * and theme brushes for XAML. TExtension and the text converters all read from Loc.Instance, so
 * wording and date or size formats come from that one object. StatusBrush resolves names of the
 * form "<key>Brush", which ThemeManager.Apply writes into the application resources, so its keys
 * must match that palette. Each converter is one-way except EnumEquals, which can write an enum
 * back from a checked RadioButton.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Controls;

/// <summary>XAML access to live translations: Text="{loc:T toast.installStarted}".</summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    public TExtension() { }
    /// <summary>
    /// Positional form used by the {loc:T some.key} syntax; the parameterless constructor lets XAML
    /// set Key as a named property instead.
    /// </summary>
    public TExtension(string key) { Key = key; }
    public string Key { get; set; } = "";
    /// <summary>
    /// Builds an indexer path, e.g. Key "toast.installStarted" becomes "[toast.installStarted]",
    /// and binds one-way to Loc.Instance, so the target follows whatever change notifications that
    /// object raises for its indexer.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding($"[{Key}]") { Source = Loc.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
}

/// <summary>Collapses when false (or inverted).</summary>
public sealed class BoolToVisibility : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Truthiness rules: false, int 0, the empty string and null hide; every other value,
        // including other numeric types such as long or double, counts as true.
        var b = value switch
        {
            bool v => v,
            int i => i != 0,
            string s => s.Length > 0,
            null => false,
            _ => true
        };
        // Invert is XORed in, so with Invert set a false value gives Visible and a true value
        // gives Collapsed.
        return b ^ Invert ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Localizes an enum (or any value) with a prefix: parameter "status." → T("status.verified").
public sealed class LocKey : IValueConverter
{
    /// <summary>
    /// The value's ToString() text is appended unchanged to the prefix, case included; with no
    /// string parameter the key is just the value's text.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => Loc.T((p as string) + value);
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Translated date, optionally with time.
public sealed class DateText : IValueConverter
{
    public bool WithTime { get; set; }
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Anything that is not a boxed DateTime, including null and DateTimeOffset, shows a dash.
        if (value is not DateTime d) return "—";
        return WithTime ? Loc.Instance.DateTimeText(d) : Loc.Instance.Date(d);
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Translated size text.
public sealed class SizeText : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is long b ? Loc.Instance.Size(b) : "";
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Maps domain enums/bools to theme brush keys (Good/Warn/Bad/Info/Text3).
public sealed class StatusBrush : IValueConverter
{
    public bool Soft { get; set; }
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        string key = value switch
        {
            DeviceHealth h => h switch
            {
                DeviceHealth.Good => "Good",
                DeviceHealth.UpdateAvailable => "Info",
                DeviceHealth.Attention => "Warn",
                DeviceHealth.Problem => "Bad",
                _ => "Text3"
            },
            UpdateConfidence u => u switch { UpdateConfidence.Verified or UpdateConfidence.Certified => "Good", UpdateConfidence.CompatibleLocal => "Info", _ => "Warn" },
            CleanupRisk r => r switch { CleanupRisk.Low => "Good", CleanupRisk.Medium => "Warn", _ => "Bad" },
            RestoreFit r => r switch
            {
                RestoreFit.Missing or RestoreFit.Newer => "Good",
                RestoreFit.Same or RestoreFit.NoDevice => "Info",
                RestoreFit.Older => "Warn",
                _ => "Bad"
            },
            bool b => b ? "Good" : "Bad",
            string s => s,
            _ => "Text3"
        };
        // Soft variants append "Soft", e.g. "Warn" becomes "WarnSoft"; a string key "Accent"
        // becomes "AccentSoft", which ThemeManager also defines.
        if (Soft && key != "Text3") key += "Soft";
        // The neutral key has no soft variant in the palette, so it maps to the card background
        // instead.
        if (Soft && key == "Text3") key = "CardAlt";
        // Keys that ThemeManager never set, such as a stray string, resolve to nothing and fall
        // back to gray.
        return Application.Current.TryFindResource(key + "Brush") as Brush ?? Brushes.Gray;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Compares an enum against its parameter string; usable as RadioButton IsChecked binding.
public sealed class EnumEquals : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value?.ToString() == p?.ToString();
    public object ConvertBack(object value, Type t, object p, CultureInfo c)
        => value is true && p is string s ? Enum.Parse(t, s) : Binding.DoNothing;
}
