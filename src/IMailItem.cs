using MimeKit;

namespace MailboxRescue.Core;

/// <summary>
/// One message as the exporter sees it, whatever file it came from; disposing it lets the store
/// drop what was read for it.
/// </summary>
internal interface IMailItem : IDisposable
{
    string Subject { get; }
    DateTime? DateUtc { get; }
    /// <summary>The attachments the built MIME should carry, checked against what was written.</summary>
    int ExpectedParts { get; }
    MimeMessage BuildMime(MimeStats stats);
    IEnumerable<ExportAttachment> Attachments();
}
