/*
 * Unit tests for MimeBuilder.StartMessage, which either carries a stored header block or rebuilds
 * the headers from an envelope, and for ReportWriter's summary order and HTML encoding. Envelope
 * supplies the fallback fields, and one MimeStats counts the path each call took.
 */
using MimeKit;

namespace MailboxRescue.Core.Tests;

/// <summary>The header rules a rebuilt message follows, and how the report states an outcome.</summary>
public class RuleTests
{
    /// <summary>
    /// The From address is not an internet address, so a rebuild has to substitute one.
    /// </summary>
    private static MimeBuilder.Envelope Envelope() => new()
    {
        FromName = "John Doe", FromAddress = "/O=ORG/OU=GRP/CN=RECIPIENTS/CN=JDOE", Subject = "Rebuilt",
        To = { ("Jane", "jane@example.com") },
    };

    [Fact]
    public void Header_block_is_carried_only_with_an_internet_from()
    {
        var stats = new MimeStats();
        var carried = MimeBuilder.StartMessage(
            "From: a@example.com\r\nSubject: one\r\nSubject: two\r\nX-Kept: yes\r\nContent-Type: application/ms-tnef\r\n",
            stats, Envelope);
        // Only the first Subject stays as Subject; the second is kept under DuplicateHeaderPrefix
        // plus its name. Other headers, such as X-Kept, pass through.
        Assert.Equal(("one", "two", "yes"), (carried.Subject, carried.Headers[MimeBuilder.DuplicateHeaderPrefix + "Subject"], carried.Headers["X-Kept"]));
        Assert.Null(carried.Headers[HeaderId.ContentType]);
        Assert.Equal(1, stats.UsedOriginalHeaders);

        var rebuilt = MimeBuilder.StartMessage("From: /O=ORG/OU=GRP/CN=RECIPIENTS/CN=JDOE\r\nX-Kept: yes\r\n", stats, Envelope);
        // The rebuilt address is the lower-cased last CN value plus "@exchange.invalid", with the
        // envelope's display name. The original address is kept under OriginalAddressHeader.
        Assert.Equal("\"John Doe\" <jdoe@exchange.invalid>", rebuilt.From.ToString());
        Assert.Equal("/O=ORG/OU=GRP/CN=RECIPIENTS/CN=JDOE", rebuilt.Headers[MimeBuilder.OriginalAddressHeader]);
        Assert.Equal(("Rebuilt", "yes", "jane@example.com"), (rebuilt.Subject, rebuilt.Headers["X-Kept"], rebuilt.To.Mailboxes.Single().Address));
        // The stats are cumulative over both calls: one block carried, one rebuilt and one
        // internal address replaced.
        Assert.Equal((1L, 1L), (stats.RebuiltHeaders, stats.InternalAddresses));
    }

    [Fact]
    public void Summary_puts_fatal_before_cancel_before_limit_before_complete()
    {
        // Every outcome flag is set; each step below clears the one with the highest precedence.
        var r = new ExportReport { Declared = 3, Read = 3, Exported = 3, Fatal = "IOException: disk full", Cancelled = true, StoppedAtLimit = true };
        Assert.Equal("The export stopped: IOException: disk full", ReportWriter.Summary(r));
        r.Fatal = null;
        Assert.StartsWith("Export cancelled", ReportWriter.Summary(r));
        r.Cancelled = false;
        Assert.StartsWith("Free version:", ReportWriter.Summary(r));
        r.StoppedAtLimit = false;
        Assert.Equal("Complete: all 3 messages and 0 attachments exported.", ReportWriter.Summary(r));
    }

    [Fact]
    public void Html_report_encodes_markup_from_the_mailbox()
    {
        var r = new ExportReport { Declared = 1, Read = 1, ProblemCount = 1 };
        r.Folders.Add(new FolderReport { Folder = "<i>Inbox</i>", Declared = 1, Read = 1, Problems = 1 });
        // Markup in the folder name and the subject must be HTML-encoded, never written as tags.
        r.Problems.Add(new ExportProblem { Folder = "<i>Inbox</i>", Number = 1, Subject = "<script>alert(1)</script>", Issue = "bad" });
        var dir = TestData.TempDir();
        ReportWriter.Write(r, dir);
        var html = File.ReadAllText(Path.Combine(dir, "report.html"));
        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", html);
        Assert.DoesNotContain("<script>", html);
        Assert.DoesNotContain("<i>", html);
    }
}
