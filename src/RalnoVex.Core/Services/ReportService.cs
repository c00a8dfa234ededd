/*
 * Writes a scanned Inventory to disk in three formats: indented JSON of the whole object, a
 * semicolon-separated CSV of present devices, and a styled HTML report. The CSV writer and the
 * HTML device table both keep only present devices and sort them by category, then name, so their
 * rows come in the same order. Q quotes CSV fields and H HTML-encodes text. The HTML writer takes
 * a translation function t that turns keys such as "dash.health" into display text.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalnoVex.Core.Models;

namespace RalnoVex.Core.Services;

public static class ReportService
{
    /// <summary>
    /// Shared serializer options: indented output, with enums written as their names instead of
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static void WriteJson(Inventory inv, string file) =>
        File.WriteAllText(file, JsonSerializer.Serialize(inv, Json), Encoding.UTF8);

    public static void WriteCsv(Inventory inv, string file)
    {
        var sb = new StringBuilder();
        // The header order must match the cell array below, and the separator is a semicolon, not
        // a comma.
        sb.AppendLine("Name;Category;Manufacturer;Class;Status;ProblemCode;Provider;Version;Date;INF;Signer;HardwareId;InstanceId");
        foreach (var d in inv.Devices.Where(d => d.IsPresent).OrderBy(d => d.Category).ThenBy(d => d.Name))
        {
            // Every text cell goes through Q, so a name with a semicolon or quote stays in one
            // field. ProblemCode uses the invariant culture and is left unquoted, a missing driver
            // date becomes an empty quoted field, and only the first hardware ID is kept.
            string[] c =
            {
                Q(d.Name), Q(d.Category.ToString()), Q(d.Manufacturer), Q(d.ClassName), Q(d.HasProblem ? "Problem" : "OK"),
                d.ProblemCode.ToString(System.Globalization.CultureInfo.InvariantCulture), Q(d.DriverProvider), Q(d.DriverVersion),
                Q(d.DriverDate?.ToString("yyyy-MM-dd")), Q(d.InfPath), Q(d.Signer), Q(d.HardwareIds.FirstOrDefault()), Q(d.InstanceId),
            };
            sb.AppendLine(string.Join(';', c));
        }
        // A UTF-8 byte order mark is requested explicitly here.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quote, so a"b becomes "a""b". Null
    /// gives an empty quoted field.
    /// </summary>
    internal static string Q(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

    public static void WriteHtml(Inventory inv, HealthScore health, string file, Func<string, string> t)
    {
        var si = inv.System;
        var sb = new StringBuilder();
        // All styling sits inline in one style element, so the report needs no other files.
        sb.Append($"<!doctype html><html lang=\"{H(Loc.Instance.Language)}\"><head><meta charset=\"utf-8\"><title>RalnoVex — {H(si.ComputerName)}</title><style>");
        sb.Append("body{font-family:'Segoe UI',system-ui,sans-serif;background:#f4ecdc;color:#3b2a1e;margin:0;padding:32px}");
        sb.Append("h1{font-size:28px;margin:0;color:#6b4226}h2{font-size:18px;margin:28px 0 10px;color:#6b4226;border-bottom:2px solid #d9c3a0;padding-bottom:4px}");
        sb.Append(".sub{color:#8a6a4f;margin:4px 0 24px}.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:12px}");
        sb.Append(".card{background:#fbf6ec;border:1px solid #e3d2b4;border-radius:10px;padding:14px}.k{font-size:12px;color:#8a6a4f;text-transform:uppercase;letter-spacing:.06em}.v{font-size:22px;font-weight:600}");
        sb.Append("table{width:100%;border-collapse:collapse;background:#fbf6ec;border-radius:10px;overflow:hidden;font-size:13px}th{background:#6b4226;color:#fbf6ec;text-align:left;padding:8px}");
        sb.Append("td{padding:7px 8px;border-top:1px solid #eadcc4;vertical-align:top}.ok{color:#3e7d4f;font-weight:600}.bad{color:#b23a2b;font-weight:600}.warn{color:#b07a12;font-weight:600}");
        sb.Append("@media print{body{background:#fff}.card,table{background:#fff}}</style></head><body>");

        sb.Append($"<h1>RalnoVex</h1><div class=\"sub\">{H(t("report.title"))} · {H(si.ComputerName)} · {H(Loc.Instance.DateTimeText(inv.ScannedAt))}</div>");
        sb.Append("<div class=\"grid\">");
        // Percent is nullable, and the card shows a dash when it has no value. The problems card
        // adds missing devices to devices with problems.
        Card(sb, t("dash.health"), health.Percent is { } p ? $"{p}%" : "—");
        Card(sb, t("dash.devices"), health.PresentDevices.ToString());
        Card(sb, t("dash.problems"), (health.Problems + health.Missing).ToString());
        Card(sb, t("dash.packages"), inv.Packages.Count.ToString());
        sb.Append("</div>");

        sb.Append($"<h2>{H(t("nav.system"))}</h2><table>");
        Row(sb, "Windows", $"{si.WindowsName} {si.DisplayVersion} ({si.BuildString}) {si.Architecture}");
        Row(sb, t("sys.cpu"), si.Processor);
        Row(sb, t("sys.board"), $"{si.BoardManufacturer} {si.BoardProduct}");
        Row(sb, "BIOS/UEFI", $"{si.BiosVendor} {si.BiosVersion} {si.BiosDate} {si.FirmwareType}");
        // SecureBoot and TestSigning have three states: null shows as unknown, otherwise on or
        // off.
        Row(sb, "Secure Boot", si.SecureBoot == null ? t("common.unknown") : (si.SecureBoot == true ? t("common.on") : t("common.off")));
        Row(sb, t("sys.testsign"), si.TestSigning == null ? t("common.unknown") : (si.TestSigning == true ? t("common.on") : t("common.off")));
        sb.Append("</table>");

        // Unlike the CSV and the device table below, this table is not limited to present devices.
        // It is left out entirely when no device has a problem.
        var problems = inv.Devices.Where(d => d.HasProblem).ToList();
        if (problems.Count > 0)
        {
            sb.Append($"<h2>{H(t("dash.problems"))}</h2><table><tr><th>{H(t("col.device"))}</th><th>{H(t("col.code"))}</th><th>{H(t("col.explanation"))}</th></tr>");
            // The explanation key is "prob." plus the code only for codes listed in
            // ProblemCodes.Explained; any other code uses "prob.other".
            foreach (var d in problems)
                sb.Append($"<tr><td>{H(d.Name)}</td><td class=\"bad\">{d.ProblemCode}</td><td>{H(t(ProblemCodes.Explained.Contains(d.ProblemCode) ? "prob." + d.ProblemCode : "prob.other"))}</td></tr>");
            sb.Append("</table>");
        }

        sb.Append($"<h2>{H(t("nav.devices"))}</h2><table><tr><th>{H(t("col.device"))}</th><th>{H(t("col.category"))}</th><th>{H(t("col.provider"))}</th><th>{H(t("col.version"))}</th><th>{H(t("col.date"))}</th><th>{H(t("col.status"))}</th></tr>");
        foreach (var d in inv.Devices.Where(d => d.IsPresent).OrderBy(d => d.Category).ThenBy(d => d.Name))
        {
            // A problem outranks the disabled state, so a disabled device with a problem shows as
            // Problem. The cls value picks the matching colour class from the stylesheet.
            string st = d.HasProblem ? t("health.Problem") : (d.IsDisabled ? t("health.Attention") : t("health.Good"));
            string cls = d.HasProblem ? "bad" : (d.IsDisabled ? "warn" : "ok");
            sb.Append($"<tr><td>{H(d.Name)}</td><td>{H(t("cat." + d.Category))}</td><td>{H(d.DriverProvider)}</td><td>{H(d.DriverVersion)}</td><td>{H(Loc.Instance.Date(d.DriverDate))}</td><td class=\"{cls}\">{H(st)}</td></tr>");
        }
        sb.Append($"</table><p class=\"sub\" style=\"margin-top:24px\">{H(t("report.footer"))}</p></body></html>");
        File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Every interpolated text passes through H, and null becomes an empty string before encoding.
    /// </summary>
    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static void Card(StringBuilder sb, string k, string v) =>
        sb.Append($"<div class=\"card\"><div class=\"k\">{H(k)}</div><div class=\"v\">{H(v)}</div></div>");

    private static void Row(StringBuilder sb, string k, string v) =>
        sb.Append($"<tr><td style=\"width:30%\">{H(k)}</td><td>{H(v)}</td></tr>");
}
