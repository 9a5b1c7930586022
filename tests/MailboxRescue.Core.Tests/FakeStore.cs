/*
 * A MailStore that serves the given MimeMessages as the items of a single root folder, so export
 * tests control the exact content. Only EnumerateItems works. Listing, detail and attachment calls
 * throw NotSupportedException, so this store suits only the exporter path.
 */
using MimeKit;

namespace MailboxRescue.Core.Tests;

/// <summary>A store of ready-made messages in one folder, for export rules no test mailbox shows.</summary>
internal sealed class FakeStore : MailStore
{
    private readonly MimeMessage[] _messages;

    public FakeStore(params MimeMessage[] messages)
    {
        _messages = messages;
        FilePath = "/fake/fake.pst";
        Root = new FolderNode { Name = "fake.pst", Path = "", MessageCount = messages.Length };
    }

    internal override IEnumerable<IMailItem> EnumerateItems(FolderNode folder) => _messages.Select(m => new Item(m));
    internal override List<MessageRow> ReadRows(FolderNode folder, CancellationToken ct) => throw new NotSupportedException();
    internal override MessageDetail BuildDetail(MessageRow row) => throw new NotSupportedException();
    internal override void WriteAttachment(AttachmentInfo att, Stream destination) => throw new NotSupportedException();
    protected override void DisposeReader() { }

    private sealed class Item(MimeMessage m) : IMailItem
    {
        public string Subject => m.Subject;
        public DateTime? DateUtc => m.Date.UtcDateTime;
        public int ExpectedParts => 0;
        /// <summary>
        /// The message is returned unchanged and no attachments are listed, so the exporter writes
        /// exactly what the test built.
        /// </summary>
        public MimeMessage BuildMime(MimeStats stats) => m;
        public IEnumerable<ExportAttachment> Attachments() => [];
        public void Dispose() { }
    }
}
