using System.Text.Json;
using System.Text.RegularExpressions;
using RalnoVex.Core.Models;
using RalnoVex.Core.Services;

namespace RalnoVex.Core.Infra;

/// <summary>
/// The Microsoft Update Catalog over HTTPS: search, download a package and expand it into the cache.
/// </summary>
public sealed class UpdateCatalogClient
{
    private const string Site = "https://www.catalog.update.microsoft.com/";
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(14);
    private static readonly Regex FileUrl = new(@"\.url\s*=\s*'(?<u>https?://[^']+)'", RegexOptions.CultureInvariant);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private readonly AppPaths _paths;
    private readonly Log _log;

    public UpdateCatalogClient(AppPaths paths, Log log) { _paths = paths; _log = log; }

    private string Root => Path.Combine(_paths.Cache, "catalog");

    public async Task<List<CatalogEntry>> SearchAsync(string term, CancellationToken ct)
    {
        var html = await Http.GetStringAsync(Site + "Search.aspx?q=" + Uri.EscapeDataString(term), ct);
        return CatalogParser.ParseSearchPage(html);
    }

    /// <summary>Downloads and expands a package. Returns its folder, or null and why: too-large, no-file, expand, no-inf.</summary>
    public async Task<(string? Dir, string Fail)> PrepareAsync(CatalogEntry entry, long maxBytes, CancellationToken ct)
    {
        if (!Guid.TryParse(entry.UpdateId, out var id)) return (null, "bad-id");
        var dir = Path.Combine(Root, id.ToString("D"));
        if (Directory.Exists(dir) && HasInf(dir)) return (dir, "");
        if (entry.SizeBytes > maxBytes) return (null, "too-large");

        var ids = JsonSerializer.Serialize(new[] { new { size = 0, languages = "", uidInfo = id.ToString("D"), updateID = id.ToString("D") } });
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["updateIDs"] = ids });
        using var dialog = await Http.PostAsync(Site + "DownloadDialog.aspx", form, ct);
        var url = FileUrl.Match(await dialog.Content.ReadAsStringAsync(ct)).Groups["u"].Value;
        if (url.Length == 0) return (null, "no-file");

        Directory.CreateDirectory(Root);
        var cab = Path.Combine(Root, id.ToString("D") + Path.GetExtension(new Uri(url).AbsolutePath));
        try
        {
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                if (resp.Content.Headers.ContentLength > maxBytes) return (null, "too-large");
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using var dst = File.Create(cab);
                var buf = new byte[81920];
                long total = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    total += n;
                    if (total > maxBytes) return (null, "too-large");
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                }
            }
            Directory.CreateDirectory(dir);
            var r = await SystemTool.RunAsync("expand.exe", [cab, "-F:*", dir], ct, TimeSpan.FromMinutes(10));
            if (r.ExitCode != 0) { _log.Warn("catalog", "expand failed", new { entry.UpdateId, r.ExitCode, r.Output }); return (null, "expand"); }
            return HasInf(dir) ? (dir, "") : (null, "no-inf");
        }
        finally
        {
            try { File.Delete(cab); } catch { }
            if (!HasInf(dir)) try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>Removes packages not used for two weeks.</summary>
    public void Prune()
    {
        if (!Directory.Exists(Root)) return;
        foreach (var d in Directory.GetDirectories(Root))
            if (DateTime.Now - Directory.GetLastWriteTime(d) > KeepFor)
                try { Directory.Delete(d, true); } catch { }
    }

    private static bool HasInf(string dir)
        => Directory.Exists(dir) && PathSafety.EnumerateFilesNoLinks(dir).Any(f => f.EndsWith(".inf", StringComparison.OrdinalIgnoreCase));
}
