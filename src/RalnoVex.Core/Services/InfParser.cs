using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>
/// Reads what matching needs from an .inf: [Version], [Manufacturer] and the model sections that
/// apply to x64 on the given Windows build, with %strings% resolved.
/// </summary>
public static class InfParser
{
    public static InfInfo? TryParse(string path, int build)
    {
        // Any read or parse exception yields null.
        try { return Parse(path, File.ReadAllText(path), build); }
        catch { return null; }
    }

    internal static InfInfo? Parse(string path, string text, int build)
    {
        var sections = ReadSections(text);
        // A file without a [Version] section is not treated as an INF.
        if (!sections.TryGetValue("Version", out var version)) return null;
        var strings = Strings(sections);
        string Value(List<string> lines, string key)
        {
            // When a key repeats, the first line wins.
            var l = lines.FirstOrDefault(x => KeyOf(x).Equals(key, StringComparison.OrdinalIgnoreCase));
            return l == null ? "" : Resolve(ValueOf(l), strings);
        }

        var inf = new InfInfo
        {
            Path = path,
            Provider = Value(version, "Provider"),
            ClassGuid = Value(version, "ClassGuid"),
            Version = DriverVersion.Parse(Value(version, "DriverVer")),
        };
        // The x64-specific catalog takes precedence over the plain CatalogFile entry.
        inf.CatalogFile = Value(version, "CatalogFile.NTamd64") is { Length: > 0 } cat ? cat : Value(version, "CatalogFile");

        if (!sections.TryGetValue("Manufacturer", out var manufacturers)) return inf;
        foreach (var line in manufacturers)
        {
            // %Mfg% = Models[, TargetOSVersion...]
            var fields = SplitFields(ValueOf(line));
            if (fields.Count == 0 || fields[0].Length == 0) continue;
            // Only NTamd64 decorations count, so an undecorated manufacturer line yields no
            // models. SupportsX64 is set even if no decoration fits the build.
            var decorations = fields.Skip(1).Where(d => d.StartsWith("NTamd64", StringComparison.OrdinalIgnoreCase)).ToList();
            if (decorations.Count > 0) inf.SupportsX64 = true;
            // Highest OS version wins, then highest build. Example: for build 19041,
            // NTamd64.10.0...22000 is dropped and NTamd64.10.0 beats NTamd64.6.3. A build of 0 or
            // less accepts any.
            var best = decorations
                .Select(d => (Decoration: d, Build: DecorationBuild(d)))
                .Where(d => d.Build is not null && (build <= 0 || d.Build <= build))
                .OrderByDescending(d => DecorationOs(d.Decoration)).ThenByDescending(d => d.Build)
                .Select(d => d.Decoration)
                .FirstOrDefault();
            // Model sections are named models + "." + decoration, e.g. "Mfg.NTamd64.10.0".
            if (best == null || !sections.TryGetValue(fields[0] + "." + best, out var models)) continue;
            foreach (var m in models)
            {
                // %DeviceDesc% = InstallSection, HardwareId[, CompatibleId...]
                var ids = SplitFields(ValueOf(m));
                var desc = Resolve(KeyOf(m), strings);
                // The first field is the install section and is skipped. With TryAdd, the first
                // description seen for an id is kept.
                foreach (var id in ids.Skip(1).Where(i => i.Length > 0))
                    inf.Models.TryAdd(Resolve(id, strings), desc);
            }
        }
        return inf;
    }

    /// <summary>
    /// Minimum build of a decoration NTamd64[.Major[.Minor[.ProductType[.SuiteMask[.Build]]]]]:
    /// 0 when it names none, null when it is not for a Windows NT 10 desktop or newer.
    /// </summary>
    internal static int? DecorationBuild(string decoration)
    {
        var p = decoration.Split('.');
        if (!p[0].Equals("NTamd64", StringComparison.OrdinalIgnoreCase)) return null;
        // An empty major is allowed. A non-numeric major, or one above 10, excludes the
        // decoration.
        if (p.Length > 1 && p[1].Length > 0 && (!int.TryParse(p[1], out var major) || major > 10)) return null;
        if (p.Length > 3 && p[3].Length > 0 && p[3] != "0x1" && p[3] != "1") return null;   // server or DC only
        // Example: "NTamd64.10.0...19041" gives 19041. A non-numeric build gives null.
        if (p.Length > 5 && p[5].Length > 0) return int.TryParse(p[5], out var b) ? b : null;
        return 0;
    }

    /// <summary>OS version (major.minor) a decoration names, 0.0 when it names none.</summary>
    private static Version DecorationOs(string decoration)
    {
        var p = decoration.Split('.');
        // Missing or non-numeric parts become 0.
        return new Version(p.Length > 1 && int.TryParse(p[1], out var major) ? major : 0, p.Length > 2 && int.TryParse(p[2], out var minor) ? minor : 0);
    }

    private static Dictionary<string, List<string>> ReadSections(string text)
    {
        var sections = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        List<string>? current = null;
        var pending = "";
        // Removing CR makes CRLF and LF files split the same way.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = StripComment(raw).Trim();
            // The trailing backslash is dropped and the text is joined to the next line.
            if (line.EndsWith('\\')) { pending += line[..^1]; continue; }   // line continuation
            line = (pending + line).Trim();
            pending = "";
            if (line.Length == 0) continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var name = line[1..^1].Trim();
                // A repeated section header appends to the earlier list. Lines before the first
                // header are dropped.
                if (!sections.TryGetValue(name, out current)) sections[name] = current = new List<string>();
                continue;
            }
            current?.Add(line);
        }
        return sections;
    }

    private static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            // A semicolon inside quotes does not start a comment.
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == ';' && !quoted) return line[..i];
        }
        return line;
    }

    /// <summary>[Strings], with a localized [Strings.xxxx] filling any gaps.</summary>
    private static Dictionary<string, string> Strings(Dictionary<string, List<string>> sections)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Shortest name first, so [Strings] fills the map before any [Strings.xxxx]. Those can
        // then only add missing keys.
        foreach (var (name, lines) in sections.OrderBy(s => s.Key.Length))
        {
            if (!name.Equals("Strings", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("Strings.", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var l in lines) map.TryAdd(KeyOf(l), Unquote(ValueOf(l)));
        }
        return map;
    }

    /// <summary>
    /// A line without '=' becomes a key with an empty value.
    /// </summary>
    private static string KeyOf(string line) { int i = line.IndexOf('='); return Unquote((i < 0 ? line : line[..i]).Trim()); }
    private static string ValueOf(string line) { int i = line.IndexOf('='); return i < 0 ? "" : line[(i + 1)..].Trim(); }

    private static List<string> SplitFields(string value) => value.Split(',').Select(f => Unquote(f.Trim())).ToList();

    /// <summary>
    /// A doubled quote inside a quoted value becomes a single quote.
    /// </summary>
    private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1].Replace("\"\"", "\"") : s;

    private static string Resolve(string s, Dictionary<string, string> strings)
    {
        if (!s.Contains('%')) return s;
        var sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < s.Length)
        {
            int a = s.IndexOf('%', i);
            int b = a < 0 ? -1 : s.IndexOf('%', a + 1);
            if (a < 0 || b < 0) { sb.Append(s[i..]); break; }
            sb.Append(s[i..a]);
            var key = s[(a + 1)..b];
            // "%%" gives "%", an unknown %key% stays verbatim, and there is no second pass.
            // Example: "%A% %%" with A=x gives "x %".
            sb.Append(key.Length == 0 ? "%" : strings.TryGetValue(key, out var v) ? v : s[a..(b + 1)]);
            i = b + 1;
        }
        return sb.ToString();
    }
}
