/*
 * Renders a finished scan into one standalone HTML report and saves it to the given path. Write
 * appends fixed markup with inline styles to a single StringBuilder. It then adds sections in
 * order: case details, result counts and a per-volume table, followed by carved-file categories
 * and scan notes only when there are any. Text taken from the case, scan, license or branding
 * passes through E before insertion, and the two Row overloads produce the table rows. Nothing is
 * written to disk until the whole document is built.
 */
using System.Net;
using System.Text;
using AldeRex.Core;
using AldeRex.FileSystems;
using AldeRex.Licensing;
using AldeRex.Recovery;

namespace AldeRex.Reports;

/// <summary>
/// Writes a self-contained HTML deliverable for the client: what was scanned,
/// what volumes were found, how many files were recovered and where they went.
/// </summary>
public static class RecoveryReport
{
    /// <summary>
    /// c supplies the customer details and r the scan totals and file lists. saved holds the
    /// copy-out totals and may be null, and license supplies the edition name shown under Software.
    /// </summary>
    public static void Write(string path, CaseFolder c, ScanResult r, string source,
                             SaveReport? saved, LicenseStatus license)
    {
        var sb = new StringBuilder();
        sb.Append(@"<!DOCTYPE html><html><head><meta charset=""utf-8""><title>Recovery report</title><style>
 body{font-family:Segoe UI,Arial,sans-serif;color:#222;max-width:820px;margin:30px auto;padding:0 20px}
 h1{color:#1a3b5d;border-bottom:2px solid #1a3b5d;padding-bottom:8px}
 h2{color:#1a3b5d;margin-top:28px}
 table{border-collapse:collapse;width:100%;margin-top:10px}
 td,th{border:1px solid #bbb;padding:6px 10px;text-align:left}
 th{background:#eef3f8}
 .k{color:#555;width:220px}
 .note{background:#fffbe6;border-left:4px solid #e6b800;padding:10px;margin:16px 0}
 .deleted{color:#0a8a0a;font-weight:bold}
 .foot{color:#888;font-size:12px;margin-top:30px}
</style></head><body>");

        sb.Append($"<h1>{E(Branding.ReportTitle)}</h1><p>{E(Branding.Company)} · {E(Branding.CompanyAddress)} · {E(Branding.CompanyPhone)} · {E(Branding.SupportEmail)}</p>");
        sb.Append("<h2>Case</h2><table>");
        Row(sb, "Customer", c.Info.CustomerName);
        Row(sb, "Phone", c.Info.PhoneNumber);
        Row(sb, "Source", source);
        Row(sb, "Phone serial (IMEI)", c.Info.DeviceSerial);
        // Duration is shown as hours:minutes:seconds and bytes are divided by 10^9, so
        // 1,234,567,890 bytes read appears as "1.2 GB".
        Row(sb, "Scan mode",
            (r.Deep ? Branding.ReportScanDeep : Branding.ReportScanStandard) +
            $", {r.Duration:hh\\:mm\\:ss}, {r.BytesScanned / 1e9:F1} GB read");
        // The timestamp is taken when the report is written, not from the scan result.
        Row(sb, "Completed", DateTime.Now.ToString(Branding.DateTimeFormat));
        Row(sb, "Software", $"{Branding.ProductName} {Branding.Version} ({license.EditionName})");
        sb.Append("</table>");

        var all = r.AllFiles.ToList();
        // withFolders counts directories across all volumes as well as files. The recovery-chance
        // counts below use all instead.
        var withFolders = r.Volumes.SelectMany(v => v.FileSystem.AllEntries()).ToList();
        sb.Append("<h2>Result</h2><table>");
        // Passing extra and css selects the second Row overload, which emits the row even when the
        // count is zero.
        Row(sb, "Files and folders found",
            withFolders.Count.ToString(Branding.NumberFormat),
            $"{withFolders.Count(d => !d.Deleted).ToString(Branding.NumberFormat)} present", "");
        Row(sb, "Recoverable (deleted, intact)",
            all.Count(d => d.Deleted).ToString(Branding.NumberFormat),
            $"{all.Count(d => d.Deleted && d.Chance == RecoveryChance.Good).ToString(Branding.NumberFormat)} intact", "deleted");
        // This count covers every file whose chance is Maybe or Poor, whether deleted or not.
        Row(sb, "Partially overwritten",
            all.Count(d => d.Chance is RecoveryChance.Maybe or RecoveryChance.Poor).ToString(Branding.NumberFormat),
            "may be incomplete", "warn");
        if (r.Deep)
            Row(sb, "Recovered from unallocated space", r.Carved.Count.ToString(Branding.NumberFormat),
                "found by content", "");
        if (saved is not null)
            Row(sb, "Saved to disk", saved.Saved.ToString(Branding.NumberFormat),
                $"{saved.Bytes / 1e6:F0} MB", "deleted");
        sb.Append("</table>");

        sb.Append("<h2>Volumes examined</h2><table><tr><th>Volume</th><th>Files found</th><th>Recoverable</th></tr>");
        foreach (var v in r.Volumes)
        {
            // Directories are excluded here, unlike the first Result row, so these per-volume
            // figures count files only.
            var files = v.FileSystem.AllEntries().Where(d => !d.IsDirectory).ToList();
            sb.Append($"<tr><td>{E(v.Title)}</td><td>{files.Count.ToString(Branding.NumberFormat)}</td><td>{files.Count(d => d.Deleted).ToString(Branding.NumberFormat)}</td></tr>");
        }
        sb.Append("</table>");

        if (r.Carved.Count > 0)
        {
            sb.Append("<h2>Found by content (deep scan)</h2><table><tr><th>Type</th><th>Files</th></tr>");
            // Carved files are grouped by media category and the groups are listed in category
            // order.
            foreach (var g in r.Carved.GroupBy(f => f.Media.Category).OrderBy(g => g.Key))
                sb.Append($"<tr><td>{E(g.Key)}</td><td>{g.Count().ToString(Branding.NumberFormat)}</td></tr>");
            sb.Append("</table>");
        }

        if (r.Notes.Count > 0)
        {
            sb.Append("<h2>Notes</h2><div>");
            foreach (var n in r.Notes) sb.Append($"<div class=\"note\">{E(n)}</div>");
            sb.Append("</div>");
        }

        sb.Append("<div class=\"foot\">Please retain this report with the recovered files.</div>");
        sb.Append($"<div class=\"foot\">{E(Branding.Copyright)} · {E(Branding.CompanyPhone)} · {E(Branding.WebsiteDisplay)}</div></body></html>");
        // UTF8Encoding(false) writes the file without a byte-order mark, and WriteAllText replaces
        // any existing file at path.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so optional fields can be passed directly.
    /// </summary>
    internal static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    private static void Row(StringBuilder sb, string k, string? v)
    {
        // Null, empty or blank values drop the whole row, so missing case details such as a phone
        // number leave no empty lines.
        if (!string.IsNullOrWhiteSpace(v))
            sb.Append($"<tr><td class=\"k\">{E(k)}</td><td>{E(v)}</td></tr>");
    }
    private static void Row(StringBuilder sb, string k, string v, string extra, string css = "")
    {
        // extra appears in parentheses in smaller text after the value, and css names the class of
        // the value cell, for example "deleted", which renders bold green.
        sb.Append($"<tr><td class=\"k\">{E(k)}</td><td class=\"{css}\">{E(v)} <small>({E(extra)})</small></td></tr>");
    }
}
