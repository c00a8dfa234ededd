/*
 * Keeps a process-wide singleton with one string table per language, loaded from embedded JSON
 * resources, and one active table chosen by SetLanguage. A lookup tries the active table, then
 * English, then Dutch, and finally returns the key itself. SetLanguage also switches the current
 * and default thread cultures, so Format, Date and Size output follows the chosen language.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace RalnoVex.Core.Services;

public sealed class Loc : INotifyPropertyChanged
{
    public static readonly string[] Languages = { "nl", "en", "de" };
    public static Loc Instance { get; } = new();

    private readonly Dictionary<string, Dictionary<string, string>> _tables = new();
    private Dictionary<string, string> _active = new();
    public string Language { get; private set; } = "nl";
    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("nl-NL");

    public event PropertyChangedEventHandler? PropertyChanged;

    private Loc()
    {
        foreach (string l in Languages) _tables[l] = LoadTable(l);
        SetLanguage("nl");
    }

    public static Dictionary<string, string> LoadTable(string lang)
    {
        using Stream? s = typeof(Loc).Assembly.GetManifestResourceStream("RalnoVex.Lang." + lang + ".json");
        // A missing resource yields an empty table, so lookups for that language fall through to
        // the fallback tables.
        if (s == null) return new();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
    }

    public void SetLanguage(string lang)
    {
        // An unknown language code falls back to "nl", which is always in _tables because the
        // constructor loads every entry of Languages.
        if (!_tables.ContainsKey(lang)) lang = "nl";
        Language = lang;
        _active = _tables[lang];
        string c = lang switch { "en" => "en-GB", "de" => "de-DE", _ => "nl-NL" };
        Culture = CultureInfo.GetCultureInfo(c);
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentCulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.CurrentCulture = Culture;
        // "Item[]" tells data bindings that every indexer value may have changed, so bound texts
        // refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
    }

    public string this[string key] => Get(key);

    public string Get(string key)
    {
        if (_active.TryGetValue(key, out string? v)) return v;
        if (_tables["en"].TryGetValue(key, out v)) return v;
        if (_tables["nl"].TryGetValue(key, out v)) return v;
        return key;
    }

    public string Format(string key, params object[] args) => string.Format(Culture, Get(key), args);

    public static string T(string key) => Instance.Get(key);
    public static string F(string key, params object[] args) => Instance.Format(key, args);

    public string Date(DateTime? d) => d == null ? "—" : d.Value.ToString("d", Culture);
    public string DateTimeText(DateTime? d) => d == null ? "—" : d.Value.ToString("g", Culture);
    /// <summary>
    /// The value is divided by 1024 until it drops below 1024 or reaches TB. For example, 1536
    /// gives "1.5 KB" and 500 gives "500 B". Plain bytes use no decimals.
    /// </summary>
    public string Size(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        return v.ToString(i == 0 ? "0" : "0.#", Culture) + " " + u[i];
    }
}
