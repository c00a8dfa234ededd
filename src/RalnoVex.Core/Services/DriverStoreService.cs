/*
 * Lists the third-party driver packages in the Driver Store by running pnputil and turning its
 * output into DriverPackage objects. EnumerateAsync asks pnputil to write XML to a per-process
 * file in the cache folder and parses it with ParseXml. If no file appears, it reruns pnputil in
 * text mode and uses ParseText instead. Both parsers read the date and version through
 * DriverVersion.Parse. Enumeration leaves the store path and size empty; ResolveSizes fills them
 * in later, in a separate call.
 */
using System.Xml;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

/// <summary>
/// Driver Store enumeration through pnputil, with a text fallback and sizes resolved on demand.
/// </summary>
public sealed class DriverStoreService : IDriverStoreService
{
    private readonly AppPaths _paths;
    private readonly Log _log;

    public DriverStoreService(AppPaths paths, Log log)
    {
        _paths = paths;
        _log = log;
    }

    public async Task<List<DriverPackage>> EnumerateAsync(CancellationToken ct = default)
    {
        // The process id in the name keeps two running instances apart. The finally block removes
        // the file on every return path.
        var tmp = Path.Combine(_paths.Cache, $"enum-drivers-{Environment.ProcessId}.xml");
        try
        {
            var run = await SystemTool.RunAsync("pnputil.exe",
                new[] { "/enum-drivers", "/devices", "/format", "xml", "/output-file", tmp }, ct, TimeSpan.FromMinutes(3));
            // A missing output file is the only sign that this pnputil cannot write XML. The exit
            // code is logged here but never tested.
            if (!File.Exists(tmp))
            {
                _log.Warn("store", "pnputil produced no XML", new { run.ExitCode, run.Output, run.Error });
                // Old pnputil without XML output. Fall back to text parsing.
                var text = await SystemTool.RunAsync("pnputil.exe", new[] { "/enum-drivers" }, ct, TimeSpan.FromMinutes(3));
                return ParseText(text.Output);
            }
            var xml = await File.ReadAllTextAsync(tmp, ct);
            return ParseXml(xml);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }

    internal static List<DriverPackage> ParseXml(string xml)
    {
        // The resolver is cleared and DTDs are prohibited, so no external entity can be fetched.
        // Any DTD in the input makes Load throw.
        var doc = new XmlDocument { XmlResolver = null };
        using (var r = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            doc.Load(r);

        var list = new List<DriverPackage>();
        foreach (XmlElement e in doc.SelectNodes("/PnpUtil/Driver")!)
        {
            // Gives the trimmed text of a named child element, or an empty string when the child
            // is absent, so fields never become null.
            string T(string name) => e[name]?.InnerText.Trim() ?? "";
            var vd = DriverVersion.Parse(T("DriverVersion"));
            var p = new DriverPackage
            {
                PublishedName = e.GetAttribute("DriverName"),
                OriginalName = T("OriginalName"),
                Provider = T("ProviderName"),
                ClassName = T("ClassName"),
                ClassGuid = T("ClassGuid"),
                Version = vd.Version?.ToString() ?? "",
                Date = vd.Date,
                Signer = T("SignerName"),
            };
            if (e["CatalogAttributes"] is { } ca)
                foreach (var child in ca.ChildNodes.OfType<XmlElement>())
                    p.Attributes.Add(child.InnerText.Trim());
            if (e["Devices"] is { } devs)
                foreach (var d in devs.ChildNodes.OfType<XmlElement>())
                    p.Devices.Add(new PackageDevice
                    {
                        InstanceId = d.GetAttribute("InstanceId"),
                        Description = d["DeviceDescription"]?.InnerText.Trim() ?? "",
                        Status = d["Status"]?.InnerText.Trim() ?? "",
                    });
            // Entries without a DriverName attribute are dropped, because ResolveSizes looks up
            // the store path by published name.
            if (p.PublishedName.Length > 0) list.Add(p);
        }
        return list;
    }

    /// <summary>
    /// Text parser for the pnputil variant without XML output. Each block lists its values after a ':'.
    /// </summary>
    internal static List<DriverPackage> ParseText(string output)
    {
        var list = new List<DriverPackage>();
        // Blocks are split on blank lines once carriage returns are removed. Inside a block, only
        // lines containing a colon count, and each is cut to the trimmed text after its first
        // colon. The position of a value therefore decides which field it fills.
        foreach (var block in output.Replace("\r", "").Split("\n\n"))
        {
            var lines = block.Split('\n').Where(l => l.Contains(':'))
                .Select(l => l[(l.IndexOf(':') + 1)..].Trim()).ToList();
            if (lines.Count < 6 || !lines[0].StartsWith("oem", StringComparison.OrdinalIgnoreCase)) continue;
            var vd = DriverVersion.Parse(lines.Count > 5 ? lines[5] : "");
            list.Add(new DriverPackage
            {
                PublishedName = lines[0],
                OriginalName = lines[1],
                Provider = lines[2],
                ClassName = lines[3],
                ClassGuid = lines.Count > 4 ? lines[4] : "",
                Version = vd.Version?.ToString() ?? "",
                Date = vd.Date,
                Signer = lines.Count > 6 ? lines[6] : "",
            });
        }
        return list;
    }

    /// <summary>
    /// Fills in the store path and the size on disk of each package; pnputil gives neither.
    /// </summary>
    public void ResolveSizes(IEnumerable<DriverPackage> packages, CancellationToken ct = default)
    {
        foreach (var p in packages)
        {
            ct.ThrowIfCancellationRequested();
            // The path is looked up only when empty, and the size is computed only when zero, so
            // repeated calls skip finished work. A store folder that does not exist leaves the
            // size at zero.
            if (p.StorePath.Length == 0) p.StorePath = Native.DeviceReader.DriverStoreLocation(p.PublishedName);
            if (p.SizeBytes == 0 && p.StorePath.Length > 0 && Directory.Exists(p.StorePath))
                p.SizeBytes = PathSafety.DirectorySize(p.StorePath);
        }
    }
}
