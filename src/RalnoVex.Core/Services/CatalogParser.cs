using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>Search terms for the Microsoft Update Catalog, its product names, and its search page.</summary>
public static class CatalogParser
{
    /// <summary>
    /// Row ids are a GUID plus "_R&lt;n&gt;". The GUID, lowercased, becomes UpdateId.
    /// </summary>
    private static readonly Regex Row = new(@"<tr\b[^>]*\bid=""(?<id>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})_R\d+""[^>]*>(?<body>.*?)</tr>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only one digit is read for the column number, so columns run from 0 to 9.
    /// </summary>
    private static readonly Regex Cell = new(@"<td\b[^>]*\bid=""[^""]*_C(?<n>\d)_R\d+""[^>]*>(?<text>.*?)</td>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OriginalSize = new(@"_originalSize""[^>]*>\s*(?<n>\d+)\s*<", RegexOptions.IgnoreCase);
    private static readonly Regex Tag = new("<[^>]+>");
    /// <summary>
    /// The server group matches only the four years the Server dictionary holds, so the Server
    /// lookup in AppliesTo cannot miss.
    /// </summary>
    private static readonly Regex Product = new(@"Windows\s+(?:(?<os>10|11)\b(?:[^,]*,\s*version\s+(?<ver>\d{2}H\d|\d{4}))?|Server\s+(?<server>2016|2019|2022|2025))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Windows 10/11 feature updates and their first builds.
    private static readonly Dictionary<string, int> Win10 = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1507"] = 10240, ["1511"] = 10586, ["1607"] = 14393, ["1703"] = 15063, ["1709"] = 16299, ["1803"] = 17134,
        ["1809"] = 17763, ["1903"] = 18362, ["1909"] = 18363, ["2004"] = 19041, ["20H2"] = 19042, ["21H1"] = 19043,
        ["21H2"] = 19044, ["22H2"] = 19045,
    };
    private static readonly Dictionary<string, int> Win11 = new(StringComparer.OrdinalIgnoreCase)
    {
        ["21H2"] = 22000, ["22H2"] = 22621, ["23H2"] = 22631, ["24H2"] = 26100, ["25H2"] = 26200,
    };
    private static readonly Dictionary<string, int> Server = new() { ["2016"] = 14393, ["2019"] = 17763, ["2022"] = 20348, ["2025"] = 26100 };

    /// <summary>The device's own first hardware ID, then its vendor/device part as a broader fallback.</summary>
    public static IEnumerable<string> SearchTerms(DeviceInfo d)
    {
        // Nothing is yielded when no device-specific ID exists.
        var first = d.HardwareIds.FirstOrDefault(UpdateEngine.IsDeviceSpecificId);
        if (first == null) yield break;
        yield return first;
        var parts = first.Split('&');
        int dev = Array.FindIndex(parts, p => p.StartsWith("DEV_", StringComparison.OrdinalIgnoreCase) || p.StartsWith("PID_", StringComparison.OrdinalIgnoreCase));
        // Example: "PCI\VEN_1234&DEV_5678&SUBSYS_0001" also yields "PCI\VEN_1234&DEV_5678". This
        // is skipped when DEV_/PID_ is the last part, since it would repeat the first term.
        if (dev >= 0 && dev < parts.Length - 1) yield return string.Join('&', parts.Take(dev + 1));
    }

    /// <summary>Whether one of the catalog's product names covers this Windows build.</summary>
    public static bool AppliesTo(string products, int build)
    {
        foreach (Match m in Product.Matches(products))
        {
            int min;
            // A version missing from the tables maps to int.MaxValue and never matches. No version
            // means the first release, 22000 or 10240. Example: "Windows 10, version 1903" with
            // build 19045 gives 19045 >= 18362, so true.
            if (m.Groups["server"].Success) min = Server[m.Groups["server"].Value];
            else if (m.Groups["os"].Value == "11") min = m.Groups["ver"].Success ? Win11.GetValueOrDefault(m.Groups["ver"].Value, int.MaxValue) : 22000;
            else min = m.Groups["ver"].Success ? Win10.GetValueOrDefault(m.Groups["ver"].Value, int.MaxValue) : 10240;
            // Any one matching product name is enough.
            if (build >= min) return true;
        }
        return false;
    }

    /// <summary>Rows of the catalog's Search.aspx results table.</summary>
    public static List<CatalogEntry> ParseSearchPage(string html)
    {
        var list = new List<CatalogEntry>();
        foreach (Match row in Row.Matches(html))
        {
            var cells = Cell.Matches(row.Groups["body"].Value)
                .ToDictionary(c => int.Parse(c.Groups["n"].Value), c => c.Groups["text"].Value);
            // Cell markup is stripped and entities are decoded. A missing cell reads as "".
            string Text(int n) => cells.TryGetValue(n, out var v) ? WebUtility.HtmlDecode(Tag.Replace(v, " ")).Trim() : "";
            // An unparsable date leaves LastUpdated null, and a missing size cell leaves SizeBytes
            // unset.
            var e = new CatalogEntry
            {
                UpdateId = row.Groups["id"].Value.ToLowerInvariant(),
                Title = Regex.Replace(Text(1), @"\s+", " "),
                Products = Text(2),
                Classification = Text(3),
                LastUpdated = DateTime.TryParseExact(Text(4), "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null,
                Version = Text(5),
            };
            // The size comes from the original-size element in column 6.
            if (cells.TryGetValue(6, out var size) && OriginalSize.Match(size) is { Success: true } sm) e.SizeBytes = long.Parse(sm.Groups["n"].Value);
            // Rows without a title are dropped.
            if (e.Title.Length > 0) list.Add(e);
        }
        return list;
    }
}
