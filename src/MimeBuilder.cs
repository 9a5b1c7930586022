using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using XstReader;
using ElementProperties = XstReader.ElementProperties;

namespace MailboxRescue.Core;

/// <summary>
/// Rebuilds MIME from an opened message. When the original transport headers survived the copy, the
/// original header block is carried over first-hand (Message-ID, Received chain, references, …).
/// Otherwise the envelope is rebuilt from the MAPI properties.
/// </summary>
public static partial class MimeBuilder
{
    public const string OriginalAddressHeader = "X-Mailbox-Rescue-Original-Address";
    public const string DuplicateHeaderPrefix = "X-Mailbox-Rescue-Duplicate-";

    // Fields from the MAPI envelope, or which the rebuilt message's own MIME structure re-asserts.
    // Everything else in the original header block (Received, In-Reply-To, References,
    // X-Mailer, …) is carried over verbatim.
    static readonly HashSet<HeaderId> EnvelopeHeaders = new()
    {
        HeaderId.From, HeaderId.Sender,
        HeaderId.ReplyTo, HeaderId.To, HeaderId.Cc, HeaderId.Bcc,
        HeaderId.Subject, HeaderId.Date, HeaderId.MessageId,
        HeaderId.MimeVersion,
    };
    // Single-use single-value headers; two copies in one message are invalid (RFC 5322 s3.6),
    // so the second copy is preserved under DuplicateHeaderPrefix instead.
    static readonly HashSet<HeaderId> SingleUseHeaders = new()
    {
        HeaderId.From, HeaderId.Sender,
        HeaderId.ReplyTo, HeaderId.To, HeaderId.Cc, HeaderId.Bcc,
        HeaderId.Subject, HeaderId.Date, HeaderId.MessageId,
        HeaderId.InReplyTo, HeaderId.References,
    };

    public static MimeMessage Build(XstMessage m, MimeStats stats, int depth = 0)
    {
        var props = m.Properties;
        var transport = props[ElementProperties.PropertyCanonicalName.PidTagTransportMessageHeaders]?.Value as string;
        var mime = StartMessage(transport, stats, () =>
        {
            var env = new Envelope
            {
                FromName = props[ElementProperties.PropertyCanonicalName.PidTagSenderName]?.Value as string ?? m.From,
                FromAddress = (props[ElementProperties.PropertyCanonicalName.PidTagSenderSmtpAddress]?.Value as string)
                    ?? props[ElementProperties.PropertyCanonicalName.PidTagSenderEmailAddress]?.Value as string,
            };
            env.Subject = m.Subject;
            env.DateUtc = m.Date;
            env.MessageId = m.InternetMessageId;
            foreach (var r in MailStore.SafeGet(() => m.Recipients.To.ToList()) ?? new()) env.To.Add(RecipientParts(r));
            foreach (var r in MailStore.SafeGet(() => m.Recipients.Cc.ToList()) ?? new()) env.Cc.Add(RecipientParts(r));
            foreach (var r in MailStore.SafeGet(() => m.Recipients.Bcc.ToList()) ?? new()) env.Bcc.Add(RecipientParts(r));
            return env;
        });

        var bb = new BodyBuilder();
        var body = MailStore.SafeGet(() => m.Body);
        var plain = props[ElementProperties.PropertyCanonicalName.PidTagBody]?.Value as string;
        // HTML is taken first; an RTF body becomes plain text only when there is neither an HTML
        // body nor a PidTagBody text.
        if (body?.Format == XstMessageBodyFormat.Html) bb.HtmlBody = body.Text;
        if (!string.IsNullOrEmpty(plain)) bb.TextBody = plain;
        else if (body?.Format == XstMessageBodyFormat.PlainText) bb.TextBody = body.Text;
        else if (body?.Format == XstMessageBodyFormat.Rtf && bb.HtmlBody is null) bb.TextBody = TextUtil.RtfToText(body.Text);

        var atts = MailStore.SafeGet(() => m.Attachments.ToList()) ?? new();
        foreach (var a in atts)
        {
            if (a.IsFile)
            {
                // The stream is handed to AddFile and becomes owned by the attachment part, so it
                // is not disposed here.
                var ms = new MemoryStream();
                a.SaveToStream(ms);
                ms.Position = 0;
                AddFile(bb, MailStore.FirstNonEmpty(a.LongFileName, a.FileName, "attachment.bin"), ms,
                    a.Properties[ElementProperties.PropertyCanonicalName.PidTagAttachMimeTag]?.Value as string,
                    a.HasContentId ? a.ContentId : null);
            }
            else if (a.IsEmail && a.AttachedEmailMessage is not null && depth < 8)
            {
                AddMessage(bb, Build(a.AttachedEmailMessage, stats, depth + 1));
            }
        }
        mime.Body = bb.ToMessageBody();
        return mime;
    }

    /// <summary>
    /// Counts the same attachments Build would add, apart from the depth limit on nested messages.
    /// </summary>
    public static int ExpectedParts(XstMessage m) =>
        MailStore.SafeGet(() => m.Attachments.Count(a => a.IsFile || (a.IsEmail && a.AttachedEmailMessage is not null)));

    static (string? name, string? address) RecipientParts(XstRecipient r)
    {
        var p = r.Properties;
        return (p[ElementProperties.PropertyCanonicalName.PidTagDisplayName]?.Value as string,
            (p[ElementProperties.PropertyCanonicalName.PidTagSmtpAddress]?.Value as string)
            ?? p[ElementProperties.PropertyCanonicalName.PidTagEmailAddress]?.Value as string);
    }

    /// <summary>
    /// Starts a rebuilt message. When the original transport header block survived and carries a From:
    /// with an internet address, the block is taken over without its content headers; a repeated
    /// single-use header is kept under DuplicateHeaderPrefix. Otherwise the envelope is rebuilt from
    /// the MAPI properties: internal addresses are rewritten to internet form with the original under
    /// X-Mailbox-Rescue-Original-Address, and the carried non-envelope headers are added.
    /// </summary>
    internal static MimeMessage StartMessage(string? transportText, MimeStats stats, Func<Envelope> envelope)
    {
        var mime = new MimeMessage();
        // Cleared so only the carried block or the rebuilt envelope supplies headers, and nothing
        // the constructor adds ends up duplicated beside them.
        mime.Headers.Clear();

        HeaderList? carried = null;
        if (!string.IsNullOrWhiteSpace(transportText))
        {
            try
            {
                // HeaderList.Load stops at the first blank line, so the trimmed block gets exactly
                // one terminating empty line; a block without trailing CRLFs still parses to its
                // end.
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(transportText.TrimEnd() + "\r\n\r\n"));
                carried = HeaderList.Load(ms);
            }
            catch
            {
                carried = null; // a messy block is no carrier
            }
        }

        // The carried block is used only when its From: holds at least one internet address.
        var hasFrom = false;
        if (carried is not null)
        {
            var fromField = carried[HeaderId.From];
            if (fromField is not null)
            {
                // A From: holding only internal addresses such as "/O=.../CN=jdoe" has no '@', so
                // the block is dropped and the envelope is rebuilt from the MAPI properties.
                try { hasFrom = InternetAddressList.Parse(fromField).Mailboxes.Any(mb => mb.Address.Contains('@')); } catch { hasFrom = false; }
            }
        }
        if (hasFrom)
        {
            // Single-use headers are copied only once; late duplicates keep their content under the
            // DuplicateHeaderPrefix.
            var seenSingle = new HashSet<HeaderId>();
            foreach (var h in carried!)
            {
                // Content headers and MIME-Version would contradict the body built later from
                // BodyBuilder, so they are never carried.
                if (IsContentHeader(h)) continue;
                // HashSet.Add returns false on the second sighting, so the first copy keeps the
                // real name and any later copy is renamed, e.g. a second Subject becomes
                // X-Mailbox-Rescue-Duplicate-Subject.
                if (SingleUseHeaders.Contains(h.Id) && !seenSingle.Add(h.Id))
                    mime.Headers.Add(DuplicateHeaderPrefix + h.Field, h.Value);
                else
                    mime.Headers.Add(h);
            }
            stats.UsedOriginalHeaders++;
            return mime;
        }

        // Rebuild envelope from MAPI.
        var env = envelope();
        var originals = new List<string>();
        mime.From.Add(Mailbox(env.FromName, env.FromAddress, stats, originals));
        foreach (var (name, address) in env.To) mime.To.Add(Mailbox(name, address, stats, originals));
        foreach (var (name, address) in env.Cc) mime.Cc.Add(Mailbox(name, address, stats, originals));
        foreach (var (name, address) in env.Bcc) mime.Bcc.Add(Mailbox(name, address, stats, originals));
        mime.Subject = env.Subject ?? "";
        // The stored time is treated as UTC whatever its Kind, so the Date header carries a +0000
        // offset.
        if (env.DateUtc is { } d) mime.Date = new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Utc));
        // The stored id may already hold angle brackets; MimeKit adds its own, so they are
        // stripped first to avoid doubling.
        var mid = env.MessageId?.Trim().Trim('<', '>');
        if (!string.IsNullOrEmpty(mid)) mime.MessageId = mid;
        if (carried is not null)
            foreach (var h in carried)
                if (!IsContentHeader(h) && !EnvelopeHeaders.Contains(h.Id)) mime.Headers.Add(h);
        // One header per distinct internal address, even when it appears as both sender and
        // recipient.
        foreach (var o in originals.Distinct()) mime.Headers.Add(OriginalAddressHeader, o);
        stats.RebuiltHeaders++;
        return mime;
    }

    // Takes ownership of `content`.
    internal static void AddFile(BodyBuilder bb, string name, Stream content, string? mimeType, string? contentId)
    {
        ContentType ct;
        // A declared type is trusted first, else one is guessed from the file name; an unparsable
        // type falls back to application/octet-stream.
        try { ct = ContentType.Parse(string.IsNullOrWhiteSpace(mimeType) ? MimeTypes.GetMimeType(name) : mimeType!); }
        catch { ct = ContentType.Parse("application/octet-stream"); }
        var part = bb.Attachments.Add(name, content, ct);
        // Content-Id is stored bare; MimeKit wraps it in angle brackets when writing.
        if (!string.IsNullOrEmpty(contentId)) part.ContentId = contentId.Trim('<', '>');
    }

    internal static void AddMessage(BodyBuilder bb, MimeMessage inner)
    {
        var name = TextUtil.SafeName(inner.Subject, 80, "attached message") + ".eml";
        var part = new MessagePart { Message = inner };
        part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = name };
        bb.Attachments.Add(part);
    }

    static bool IsContentHeader(Header h) => h.Field.StartsWith("Content-", StringComparison.OrdinalIgnoreCase) || h.Id == HeaderId.MimeVersion;

    internal static MailboxAddress Mailbox(string? name, string? address, MimeStats stats, List<string> originals)
    {
        name = name?.Trim() ?? "";
        address = address?.Trim();
        // Legacy internal addresses start with '/', and may even contain '@', so they are repaired
        // too.
        if (!string.IsNullOrEmpty(address) && address.Contains('@') && !address.StartsWith('/'))
        {
            try { return new MailboxAddress(name, address); } catch { /* fall through to repair */ }
        }
        // Reached for empty, internal or unparsable addresses; each one counts, even if a later
        // one repeats it.
        stats.InternalAddresses++;
        string? source = null;
        if (!string.IsNullOrEmpty(address))
        {
            originals.Add(address);
            var cn = LastCn().Match(address);
            // From "/O=ORG/OU=GRP/CN=RECIPIENTS/CN=JDOE" only the final CN "JDOE" is used as the
            // local part.
            source = cn.Success ? cn.Groups[1].Value : address;
        }
        else if (name.Length > 0) source = name;
        var local = LocalPart(source);
        // The .invalid top-level domain is reserved, so the rebuilt address can never be delivered
        // anywhere.
        try { return new MailboxAddress(name.Length > 0 ? name : local, local + "@exchange.invalid"); }
        catch { return new MailboxAddress(name.Length > 0 ? name : "unknown", "unknown@exchange.invalid"); }
    }

    static string LocalPart(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return "unknown";
        // Every run of disallowed characters becomes one dot, e.g. "John Smith (HR)" gives
        // "john.smith.hr." then "john.smith.hr" after trimming.
        var cleaned = NotLocalPart().Replace(source.ToLowerInvariant(), ".");
        while (cleaned.Contains("..")) cleaned = cleaned.Replace("..", ".");
        cleaned = cleaned.Trim('.');
        // Capped at 60 characters, trimmed again so the cut never leaves a trailing dot.
        if (cleaned.Length > 60) cleaned = cleaned[..60].Trim('.');
        return cleaned.Length > 0 ? cleaned : "unknown";
    }

    [GeneratedRegex(@"/CN=([^/]+)$", RegexOptions.IgnoreCase)] private static partial Regex LastCn();
    [GeneratedRegex(@"[^a-z0-9._-]+")] private static partial Regex NotLocalPart();

    internal sealed class Envelope
    {
        public string? FromName, FromAddress, Subject, MessageId;
        public DateTime? DateUtc;
        public List<(string? name, string? address)> To = new(), Cc = new(), Bcc = new();
    }
}
