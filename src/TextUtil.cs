using System.Net;
using System.Text.RegularExpressions;

namespace MailboxRescue.Core;

/// <summary>
/// Text helpers shared by the stores, the exporter and the report: file names that are valid on
/// Windows and Linux alike, CSV cells, sizes for people, and plain text from HTML or RTF bodies.
/// </summary>
internal static partial class TextUtil
{
    /// <summary>
    /// A file or folder name valid on Windows and Linux: characters either refuses become "_",
    /// white space is folded, trailing dots and spaces go, and the rest is cut to maxLength.
    /// </summary>
    public static string SafeName(string? text, int maxLength, string fallback)
    {
        var name = NotInName().Replace(WhiteSpace().Replace(text ?? "", " "), "_").Trim().TrimEnd('.', ' ');
        if (name.Length > maxLength) name = name[..maxLength].TrimEnd('.', ' ');
        return name.Length > 0 ? name : fallback;
    }

    /// <summary>The name, or "name (2).ext", "name (3).ext"… the first that used does not hold; it is added to used.</summary>
    public static string Unique(string name, HashSet<string> used)
    {
        if (used.Add(name)) return name;
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (int n = 2; ; n++)
        {
            var candidate = $"{stem} ({n}){ext}";
            if (used.Add(candidate)) return candidate;
        }
    }

    /// <summary>One CSV cell, quoted only when it holds a comma, a quote or a line break.</summary>
    public static string Csv(string? value)
    {
        if (value is null) return "";
        return value.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    /// <summary>A size for people, as AttachmentInfo.SizeText writes it, going on to GB.</summary>
    public static string Bytes(long n) =>
        n < 1_024 ? $"{Math.Max(n, 0)} B"
        : n < 1_048_576 ? $"{n / 1024.0:N0} KB"
        : n < 1_073_741_824 ? $"{n / 1048576.0:N1} MB"
        : $"{n / 1073741824.0:N1} GB";

    /// <summary>
    /// The text a reader would see: scripts, styles and comments dropped, a line break for br, p,
    /// div, li and tr, tags removed, entities decoded and runs of blank lines folded.
    /// </summary>
    public static string HtmlToText(string html)
    {
        var s = Hidden().Replace(html, "");
        s = WhiteSpace().Replace(s, " ");
        s = LineTag().Replace(s, "\n");
        s = WebUtility.HtmlDecode(AnyTag().Replace(s, ""));
        var lines = s.Split('\n').Select(l => l.Trim(' ', '\t', '\u00A0'));
        return BlankLines().Replace(string.Join("\n", lines), "\n\n").Trim();
    }

    /// <summary>RtfPipe turns the RTF, Outlook's HTML-in-RTF included, into HTML, which is then read as text.</summary>
    public static string RtfToText(string rtf) => HtmlToText(RtfPipe.Rtf.ToHtml(rtf));

    [GeneratedRegex(@"[\x00-\x1F<>:""/\\|?*]")] private static partial Regex NotInName();
    [GeneratedRegex(@"\s+")] private static partial Regex WhiteSpace();
    [GeneratedRegex(@"<!--.*?-->|<(script|style)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex Hidden();
    [GeneratedRegex(@"<br\b[^>]*>|</?(p|div|li|tr)\b[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex LineTag();
    [GeneratedRegex(@"<[^>]*>")] private static partial Regex AnyTag();
    [GeneratedRegex(@"\n{3,}")] private static partial Regex BlankLines();
}
