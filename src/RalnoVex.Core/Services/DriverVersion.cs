using System.Globalization;

namespace RalnoVex.Core.Services;

/// <summary>
/// Driver date and version. Compared by date first, then field by field on the version.
/// </summary>
public readonly record struct DriverVersion(DateTime? Date, Version? Version) : IComparable<DriverVersion>
{
    public static DriverVersion Empty { get; } = new(null, null);

    /// <summary>
    /// Converts driver version text like "6/21/2006 1.1.13.749" into a date and a version.
    /// </summary>
    public static DriverVersion Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Empty;
        // Dates come in invariant month/day/year form like "7/1/2015". Commas exist too
        // like "6/21/2006, 6.0.6000.16386".
        var tokens = text.Replace(',', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        DateTime? date = null;
        Version? ver = null;
        foreach (var t in tokens)
        {
            // Only the first date and the first dotted token count; tokens matching neither are
            // ignored.
            if (date is null && t.Contains('/') &&
                DateTime.TryParseExact(t, new[] { "MM/dd/yyyy", "M/d/yyyy", "MM/d/yyyy", "M/dd/yyyy" },
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                date = d;
            else if (ver is null && t.Contains('.'))
                ver = ParseVersion(t);
        }
        return new DriverVersion(date, ver);
    }

    /// <summary>
    /// "18.0.1.0005" -> 18.0.1.5. Missing segments become 0 and non-numeric text ends parsing,
    /// which gives "1.0.19041.3570 (WinBuild...)" the correct 1.0.19041.3570.
    /// </summary>
    public static Version? ParseVersion(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = new List<int>();
        foreach (var seg in s.Trim().Split('.'))
        {
            var digits = new string(seg.TakeWhile(char.IsDigit).ToArray());
            // A segment too large for int fails TryParse and ends parsing just as text does.
            if (digits.Length == 0 || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n)) break;
            parts.Add(n);
            // Segments past the fourth are ignored: "1.2.3.4.5" gives 1.2.3.4.
            if (parts.Count == 4) break;
        }
        if (parts.Count == 0) return null;
        while (parts.Count < 4) parts.Add(0);
        return new Version(parts[0], parts[1], parts[2], parts[3]);
    }

    public int CompareTo(DriverVersion other)
    {
        // Dates decide only when both exist and differ; if either side lacks a version the result
        // is 0, so such pairs sort as equal.
        if (Date is { } da && other.Date is { } db && da != db) return da.CompareTo(db);
        if (Version is { } va && other.Version is { } vb) return va.CompareTo(vb);
        return 0;
    }

    /// <summary>
    /// A higher version still loses when its date is earlier than the installed one; a missing date
    /// on either side does not block it.
    /// </summary>
    public bool IsClearlyNewerThan(DriverVersion installed)
        => Version is not null && installed.Version is not null
           && Version > installed.Version
           && !(Date is { } da && installed.Date is { } db && da < db);

    public override string ToString() => Version?.ToString() ?? "";
}
