/*
 * Writes the application's color palette into Application.Current.Resources. Apply picks the light
 * or dark neutral table, stores each entry twice, as "<key>Color" and as a frozen "<key>Brush",
 * then adds the accent colors and a few derived resources. Controls that refer to these names by
 * dynamic reference, such as StatusBrush and Dialog, pick up a new theme when Apply runs again.
 * Apply needs a running Application and overwrites every entry it owns on each call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RalnoVex.Core.Services;
using Microsoft.Win32;

namespace RalnoVex.Themes;

public static class ThemeManager
{
    /// <summary>
    /// Same names as the accent table keys.
    /// </summary>
    public static readonly string[] Accents = { "cognac", "caramel", "chestnut", "wizard" };

    /// <summary>
    /// Set only by Apply; false until Apply has run.
    /// </summary>
    public static bool IsDark { get; private set; }

    public static bool SystemPrefersDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A value of 0 means dark; a missing key, a missing value, a non-int value or any
            // registry error counts as light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Neutral palette shared by both themes; every key here must also exist in Dark, because Apply
    /// reads "Shadow", "Sidebar" and "BgDeep" from whichever table it picked.
    /// </summary>
    static readonly Dictionary<string, string> Light = new()
    {
        ["Bg"] = "#F4ECDC",          ["BgDeep"] = "#EFE4CF",
        ["Sidebar"] = "#EADCC3",
        ["Card"] = "#FBF6EC",        ["CardAlt"] = "#F5ECDC",      ["CardHover"] = "#F3E8D4",
        ["Border"] = "#E0CDAD",      ["BorderStrong"] = "#CDB38C",
        ["Text"] = "#3B2A1E",        ["Text2"] = "#86684E",        ["Text3"] = "#A88D72",
        ["Good"] = "#3E7D4F",        ["GoodSoft"] = "#DCEBD9",
        ["Warn"] = "#A86F0C",        ["WarnSoft"] = "#F6E3BE",
        ["Bad"] = "#B23A2B",         ["BadSoft"] = "#F4D6CF",
        ["Info"] = "#2F5FAF",        ["InfoSoft"] = "#DCE6F6",
        ["Track"] = "#E7D8BF",
        ["Shadow"] = "#5A3B1E",
        ["Input"] = "#FFFDF8",
        ["Selection"] = "#EBD5B5",
    };

    static readonly Dictionary<string, string> Dark = new()
    {
        ["Bg"] = "#1C1511",          ["BgDeep"] = "#171210",
        ["Sidebar"] = "#231A14",
        ["Card"] = "#2A2019",        ["CardAlt"] = "#31261E",      ["CardHover"] = "#362A21",
        ["Border"] = "#46362A",      ["BorderStrong"] = "#5E4936",
        ["Text"] = "#F3E7D3",        ["Text2"] = "#BCA182",        ["Text3"] = "#8E7760",
        ["Good"] = "#72C38E",        ["GoodSoft"] = "#23362A",
        ["Warn"] = "#E6AC45",        ["WarnSoft"] = "#3D2F17",
        ["Bad"] = "#EC7262",         ["BadSoft"] = "#43221D",
        ["Info"] = "#86AEF2",        ["InfoSoft"] = "#1E2A40",
        ["Track"] = "#3A2D23",
        ["Shadow"] = "#000000",
        ["Input"] = "#241B15",
        ["Selection"] = "#4A3626",
    };

    // Accent → (light, light-hover, dark, dark-hover)
    static readonly Dictionary<string, (string, string, string, string)> AccentTable = new()
    {
        ["cognac"]   = ("#A0612F", "#8A5126", "#D49A5E", "#E3AF78"),
        ["caramel"]  = ("#C07A2C", "#A86A24", "#E3A55A", "#EDB977"),
        ["chestnut"] = ("#7E3F24", "#6A341D", "#C77C58", "#D69373"),
        ["wizard"]   = ("#2F5FAF", "#264F94", "#7FA8F0", "#9BBDF5"),
    };

    public static void Apply(ThemeChoice choice, string accent)
    {
        // System reads the registry once per call; a later change to the system setting has no
        // effect until Apply runs again.
        IsDark = choice == ThemeChoice.Dark || (choice == ThemeChoice.System && SystemPrefersDark());
        var neutrals = IsDark ? Dark : Light;
        var resources = Application.Current.Resources;

        foreach (var (key, hex) in neutrals)
            Set(resources, key, hex);

        // An unknown accent name falls back to cognac rather than failing.
        if (!AccentTable.TryGetValue(accent, out var a)) a = AccentTable["cognac"];
        Set(resources, "Accent", IsDark ? a.Item3 : a.Item1);
        Set(resources, "AccentHover", IsDark ? a.Item4 : a.Item2);
        // Text drawn on an accent fill; only the dark and light cases differ.
        Set(resources, "AccentText", IsDark ? "#1C1511" : "#FFF8EE");

        var accentColor = (Color)ColorConverter.ConvertFromString(IsDark ? a.Item3 : a.Item1);
        // Same accent color with alpha 0x40 (64 of 255, about 25%) in dark mode and 0x26 (38 of
        // 255, about 15%) in light mode.
        resources["AccentSoftBrush"] = Freeze(new SolidColorBrush(Color.FromArgb(IsDark ? (byte)0x40 : (byte)0x26,
            accentColor.R, accentColor.G, accentColor.B)));
        // Stored as plain Color values, not brushes, for consumers that need a Color.
        resources["AccentGlowColor"] = accentColor;
        resources["ShadowEffectColor"] = (Color)ColorConverter.ConvertFromString(neutrals["Shadow"]);

        // A 90-degree angle runs the gradient from the sidebar color at the top to the deeper
        // background at the bottom.
        resources["SidebarGradient"] = Freeze(new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(neutrals["Sidebar"]),
            (Color)ColorConverter.ConvertFromString(neutrals["BgDeep"]),
            90));
    }

    static void Set(ResourceDictionary res, string key, string hex)
    {
        // E.g. key "Good" yields resources "GoodColor" and "GoodBrush" from the same parsed color.
        var c = (Color)ColorConverter.ConvertFromString(hex);
        res[key + "Color"] = c;
        res[key + "Brush"] = Freeze(new SolidColorBrush(c));
    }

    static T Freeze<T>(T f) where T : Freezable
    {
        // Frozen brushes are read-only, so later Apply calls replace them rather than change them
        // in place.
        f.Freeze();
        return f;
    }
}
