/*
 * Writes an ExportReport as JSON, CSV and HTML files in a given folder, and builds its one-line
 * summary. Write serialises the whole report to report.json, then writes one CSV row per folder.
 * It then renders the HTML through Html, which reuses Summary for its status badge and passes text
 * values through Enc. Files with the same names in the folder are overwritten.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace MailboxRescue.Core;

/// <summary>
/// Report files next to the export: JSON, CSV and HTML. The report lists paths and subjects so
/// that the export can be checked by hand.
/// </summary>
public static class ReportWriter
{
    public static void Write(ExportReport r, string folder)
    {
        // The JSON and HTML files are written as UTF-8 without a byte order mark, while the CSV
        // below is written with one.
        File.WriteAllText(Path.Combine(folder, "report.json"),
            JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));

        var csv = new StringBuilder();
        csv.AppendLine("Folder,Messages the folder declares,Read,Exported,Attachments found,Attachments written,Problems,Complete");
        foreach (var f in r.Folders)
            csv.AppendLine(string.Join(",", TextUtil.Csv(f.Folder), f.Declared, f.Read, f.Exported,
                f.AttachmentsFound, f.AttachmentsWritten, f.Problems, f.Complete ? "yes" : "no"));
        File.WriteAllText(Path.Combine(folder, "report.csv"), csv.ToString(), new UTF8Encoding(true));

        File.WriteAllText(Path.Combine(folder, "report.html"), Html(r), new UTF8Encoding(false));
    }

    /// <summary>
    /// Order matters: the first matching case wins. A report with Fatal set reads as stopped even
    /// if it is also flagged Cancelled or Complete. The last line pluralises, for example "1
    /// problem" versus "3 problems".
    /// </summary>
    public static string Summary(ExportReport r)
    {
        if (r.Fatal != null)
            return "The export stopped: " + r.Fatal;
        if (r.Cancelled)
            return $"Export cancelled after {r.Exported:N0} of {r.Declared:N0} messages.";
        if (r.StoppedAtLimit)
            return $"Free version: exported the first {r.Exported:N0} of {r.Declared:N0} messages.";
        if (r.Complete)
            return $"Complete: all {r.Exported:N0} messages and {r.AttachmentsWritten:N0} " +
                   $"attachments exported{(r.Verified ? " and checked" : "")}.";
        return $"Exported {r.Exported:N0} of {r.Declared:N0} messages. " +
               $"{r.ProblemCount:N0} problem{(r.ProblemCount == 1 ? "" : "s")} listed in the report.";
    }

    private static string Html(ExportReport r)
    {
        // The priority is complete, then limited, then incomplete, so a cancelled or fatal report
        // gets the "incomplete" style. Each value matches a CSS class defined below.
        string state = r.Complete ? "complete" : r.StoppedAtLimit ? "limited" : "incomplete";
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n");
        sb.Append("<title>Export report</title>\n");
        sb.Append("<style>\nbody{font:15px/1.5 \"Segoe UI\",system-ui,sans-serif;color:#14213D;background:#F7F5EF;margin:0;padding:32px}\n");
        sb.Append("main{max-width:1100px;margin:0 auto;background:#fff;border:1px solid #DCD7C9;border-radius:12px;padding:28px 32px}\n");
        sb.Append("h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:28px 0 8px}\n");
        sb.Append(".muted{color:#6B7690}.badge{display:inline-block;padding:4px 12px;border-radius:999px;font-weight:600;margin:12px 0}\n");
        sb.Append(".complete{background:#E3F4EC;color:#0C7550}.incomplete{background:#FDECEC;color:#A12D2D}.limited{background:#FFF6E3;color:#8A5A00}\n");
        sb.Append("table{border-collapse:collapse;width:100%;font-size:14px}th,td{text-align:left;padding:6px 8px;border-bottom:1px solid #ECE8DC;vertical-align:top}\n");
        sb.Append("th{background:#FBFAF6;font-weight:600}td.n{text-align:right;font-variant-numeric:tabular-nums}.no{color:#A12D2D;font-weight:600}\n");
        sb.Append("dl{display:grid;grid-template-columns:max-content 1fr;gap:4px 16px;margin:0}dt{color:#6B7690}\n");
        sb.Append("</style></head><body><main>");

        // The finish time is shown in local time, in a fixed sortable format.
        sb.Append($"<h1>Export report</h1><div class=\"muted\">{Enc(r.Tool)} · finished {Enc(r.FinishedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))}</div>");
        sb.Append($"<div class=\"badge {state}\">{Enc(Summary(r))}</div>");

        sb.Append("<dl>");
        sb.Append($"<dt>Source file</dt><dd>{Enc(r.SourceFile)} ({Enc(TextUtil.Bytes(r.SourceBytes))})</dd>");
        sb.Append($"<dt>Exported to</dt><dd>{Enc(r.OutputFolder)}</dd>");
        sb.Append($"<dt>Formats</dt><dd>{Enc(r.Formats)}{(r.Verified ? " · every message parsed back and checked" : "")}</dd>");
        sb.Append($"<dt>Messages</dt><dd>{r.Declared:N0} declared by the file · {r.Read:N0} read · {r.Exported:N0} exported</dd>");
        sb.Append($"<dt>Attachments</dt><dd>{r.AttachmentsFound:N0} found · {r.AttachmentsWritten:N0} written</dd>");
        sb.Append($"<dt>Size written</dt><dd>{Enc(TextUtil.Bytes(r.BytesWritten))} in {r.Seconds:N0} s</dd>");
        sb.Append($"<dt>Headers</dt><dd>{r.UsedOriginalHeaders:N0} messages kept their original internet headers; {r.RebuiltHeaders:N0} were rebuilt from the stored fields</dd>");
        // This row appears only when at least one internal address was counted, and the Version
        // row below only when a message limit is set.
        if (r.InternalAddresses > 0)
            sb.Append($"<dt>Internal addresses</dt><dd>{r.InternalAddresses:N0} sender/recipient entries were internal Exchange addresses with no email address. They appear as <code>name@exchange.invalid</code>, with the original address kept in the <code>X-Mailbox-Rescue-Original-Address</code> header.</dd>");
        if (r.MessageLimit is { } limit)
            sb.Append($"<dt>Version</dt><dd>Free version (exports up to {limit:N0} messages)</dd>");
        sb.Append("</dl>");

        sb.Append("<h2>Folders</h2><table><thead><tr><th>Folder</th><th>Declared</th><th>Read</th><th>Exported</th><th>Attachments found</th><th>Attachments written</th><th>Problems</th><th>Complete</th></tr></thead><tbody>");
        // Folders that declare no messages and have no problems are left out of the table.
        foreach (var f in r.Folders.Where(f => f.Declared > 0 || f.Problems > 0))
        {
            sb.Append($"<tr><td>{Enc(f.Folder)}</td><td class=n>{f.Declared:N0}</td><td class=n>{f.Read:N0}</td><td class=n>{f.Exported:N0}</td>" +
                      $"<td class=n>{f.AttachmentsFound:N0}</td><td class=n>{f.AttachmentsWritten:N0}</td><td class=n>{f.Problems:N0}</td>" +
                      $"<td>{(f.Complete ? "yes" : "<span class=no>no</span>")}</td></tr>");
        }
        sb.Append("</tbody></table>");
        // The condition here is the exact complement of the filter above, so listed plus hidden
        // equals all folders. For example, with 12 folders of which 3 are empty and problem-free,
        // the table shows 9 rows and the note says "3 empty folders not listed".
        int hidden = r.Folders.Count(f => f.Declared == 0 && f.Problems == 0);
        if (hidden > 0)
            sb.Append($"<p class=muted>{hidden:N0} empty folder{(hidden == 1 ? "" : "s")} not listed.</p>");

        if (r.Problems.Count > 0)
        {
            sb.Append($"<h2>Problems ({r.ProblemCount:N0})</h2><table><thead><tr><th>Folder</th><th>#</th><th>Subject</th><th>What happened</th></tr></thead><tbody>");
            // A Number of 0 or less leaves the # cell blank, for problems not tied to one message.
            foreach (var p in r.Problems)
                sb.Append($"<tr><td>{Enc(p.Folder)}</td><td class=n>{(p.Number > 0 ? p.Number.ToString("N0") : "")}</td><td>{Enc(p.Subject)}</td><td>{Enc(p.Issue)}</td></tr>");
            sb.Append("</tbody></table>");
            // ProblemCount can exceed the stored list, and then this note says only part of the
            // problems is listed.
            if (r.ProblemCount > r.Problems.Count)
                sb.Append($"<p class=muted>Only the first {r.Problems.Count:N0} problems are listed.</p>");
        }
        sb.Append("<p class=muted style=\"margin-top:28px\">\"Declared\" is the number of messages each folder records about itself inside the file. A folder is complete when every declared message was read and exported without a problem.</p>");
        sb.Append("</main></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Any value is formatted with the invariant culture, and null becomes "", before HTML
    /// encoding. Numbers formatted with N0 elsewhere still follow the current culture.
    /// </summary>
    internal static string Enc(object? s)
        => WebUtility.HtmlEncode(Convert.ToString(s, System.Globalization.CultureInfo.InvariantCulture) ?? "");
}
