/*
 * Opens an Outlook data file through XstReader and adapts it to the MailStore contract. OpenFile
 * builds the store and walks the whole folder tree once into FolderNode objects, each carrying its
 * XstFolder as Handle. If that first pass fails, OpenFile disposes the store. Later calls cast
 * those handles back: ReadRows turns a folder's messages into MessageRow entries holding each
 * XstMessage, and BuildDetail and WriteAttachment work from those rows and from AttachmentInfo
 * handles. EnumerateItems feeds export with PstItem wrappers whose MIME comes from MimeBuilder,
 * and Release or PstItem.Dispose drop the message contents read so far.
 */
using MimeKit;
using XstReader;
using XstReader.ElementProperties;

namespace MailboxRescue.Core;

/// <summary>
/// A .pst or .ost file, read through XstReader.Api: folder tree, message rows, message details
/// and attachments.
/// </summary>
public sealed class PstStore : MailStore
{
    private readonly XstFile _xst;

    /// <summary>
    /// The path is made absolute first, so FileBytes, Kind and the XstFile all use the same path.
    /// Only an ".ost" extension, in any letter case, gives Kind "OST"; every other extension is
    /// treated as PST.
    /// </summary>
    private PstStore(string path)
    {
        FilePath = Path.GetFullPath(path);
        FileBytes = new FileInfo(FilePath).Length;
        Kind = Path.GetExtension(FilePath).Equals(".ost", StringComparison.OrdinalIgnoreCase)
            ? "OST"
            : "PST";
        _xst = new XstFile(FilePath);
    }

    internal static PstStore OpenFile(string path)
    {
        // The store is declared outside the try so each catch can dispose a partly built store. If
        // the constructor itself throws, store is still null and the ?. skips Dispose.
        PstStore? store = null;
        try
        {
            store = new PstStore(path);
            store.Root = store.BuildTree(store._xst.RootFolder, null);
            store.FolderCount = store.Root.SelfAndDescendants().Count();
            return store;
        }
        catch (IOException e) when (e is not FileNotFoundException)
        {
            // A missing file is excluded by the filter, so it reaches the last catch and is
            // rethrown unchanged. Every other IOException is wrapped with advice about a locked
            // file.
            store?.Dispose();
            throw new MailStoreException(
                "The file is in use or can't be read. Close Outlook (or any program using the " +
                "file), or copy the file somewhere else, and try again.", e);
        }
        catch (XstException e)
        {
            // XstReader reports an unrecognised or damaged file as XstException, and its message
            // is appended to the user-facing text.
            store?.Dispose();
            throw new MailStoreException(
                "This doesn't look like an Outlook data file (.pst or .ost), or it is damaged: " +
                e.Message, e);
        }
        catch
        {
            store?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds the tree depth-first, one call per folder. The root's Path is "", a top-level
    /// folder's Path is its own name, and deeper folders join names with "/". For example, root →
    /// "Inbox" → "Work" gives "Inbox/Work". Names are trimmed, and blank names become "(unnamed
    /// folder)".
    /// </summary>
    private FolderNode BuildTree(XstFolder folder, FolderNode? parent)
    {
        string displayName = string.IsNullOrWhiteSpace(folder.DisplayName)
            ? "(unnamed folder)"
            : folder.DisplayName.Trim();
        string path = parent == null ? "" : parent.Path.Length == 0
            ? displayName
            : parent.Path + "/" + displayName;

        int declared;
        // Reading the count may throw, and it may be negative. Both cases become 0, so
        // MessageCount stays usable as a list capacity in ReadRows.
        try { declared = Math.Max(0, folder.ContentCount); }
        catch { declared = 0; }

        // Folder name: the root's name is the file name, nothing below it is.
        var node = new FolderNode
        {
            Name = parent == null ? FileName : displayName,
            Path = path,
            MessageCount = declared,
            Parent = parent,
            Handle = folder,
        };

        IEnumerable<XstFolder> children;
        // ToList forces the enumeration inside the try, so a read failure is caught here rather
        // than escaping from the foreach below.
        try { children = folder.Folders.ToList(); }
        catch (Exception e)
        {
            // The folder record exists but its children can't be read. Keep what can be read.
            children = [];
            node.Error = "Subfolders could not be read: " + e.Message;
        }
        // The library's own folder error is recorded only when enumeration did not already set
        // one, so the first error found is the one kept.
        if (folder.HasErrorInFolders && node.Error == null)
            node.Error = "Subfolders could not be read: " + folder.ErrorInFolders;

        foreach (var child in children)
            node.Children.Add(BuildTree(child, node));

        return node;
    }

    private static XstFolder Folder(FolderNode f) => (XstFolder)f.Handle;

    internal override List<MessageRow> ReadRows(FolderNode folder, CancellationToken ct)
    {
        // The declared count is only a capacity hint, capped at 200,000 so a huge or bogus count
        // cannot preallocate a huge list. The list still grows past the cap if more messages
        // arrive.
        var result = new List<MessageRow>(Math.Min(folder.MessageCount, 200_000));

        int number = 0;

        // Enumerate the enumerator directly, so that cancel is checked before every message.
        using var enumerator = Folder(folder).Messages.GetEnumerator();
        while (enumerator.MoveNext())
        {
            XstMessage message = enumerator.Current;
            // The check runs after MoveNext and before the row is built. On cancel,
            // OperationCanceledException discards the partial list.
            ct.ThrowIfCancellationRequested();
            // Number is the 1-based position in enumeration order: the first message gets 1.
            number++;

            // Subject and From are read directly, while To, HasAttachments and IsRead go through
            // SafeGet. The ?? "" fallbacks turn a null into an empty string.
            result.Add(new MessageRow
            {
                Number = number,
                Subject = message.Subject ?? "",
                From = message.From ?? "",
                To = SafeGet(() => message.To) ?? "",
                DateUtc = message.Date,
                HasAttachments = SafeGet(() => message.HasAttachments),
                IsRead = SafeGet(() => message.IsRead),
                Folder = folder,
                Handle = message,
            });
        }

        return result;
    }

    internal override MessageDetail BuildDetail(MessageRow row)
    {
        var message = (XstMessage)row.Handle;

        string body;
        string bodyNote = "";

        // A missing PidTagBody property, or one whose value is not a string, yields null here. Any
        // non-blank plain text then wins over the stored body.
        string? plainText = message.Properties[PropertyCanonicalName.PidTagBody]?.Value as string;
        var storedBody = SafeGet(() => message.Body);
        if (!string.IsNullOrWhiteSpace(plainText))
        {
            body = plainText;
        }
        else if (storedBody?.Format == XstMessageBodyFormat.Html)
        {
            body = TextUtil.HtmlToText(storedBody.Text);
            bodyNote = "Formatted (HTML) message, shown as plain text. " +
                       "Exports keep the original formatting.";
        }
        else if (storedBody?.Format == XstMessageBodyFormat.Rtf)
        {
            body = TextUtil.RtfToText(storedBody.Text);
            bodyNote = "Rich-text message, shown as plain text. Exports keep the original formatting.";
        }
        else
        {
            body = storedBody?.Text ?? "";
        }

        // Trim removes the leading space when no earlier note was set.
        if (message.IsEncryptedOrSigned)
            bodyNote = (bodyNote + " This message is signed or encrypted.").Trim();

        var attachments = new List<AttachmentInfo>();
        // The attachment list is read through SafeGet, and a null result becomes an empty list, so
        // the message still shows with no attachments.
        foreach (var a in SafeGet(() => message.Attachments.ToList()) ?? new List<XstAttachment>())
        {
            if (!a.IsFile && !a.IsEmail)
                continue; // neither a file nor a message: not listed

            // An embedded message is named from its subject: for example, "Invoice" becomes
            // "Invoice.eml". An empty or unreadable subject gives "attached message.eml". A file
            // takes its long name, then its short name, then "attachment".
            string name = a.IsEmail
                ? (SafeGet(() => a.AttachedEmailMessage?.Subject) is { Length: > 0 } s
                    ? s + ".eml"
                    : "attached message.eml")
                : FirstNonEmpty(a.LongFileName, a.FileName, "attachment");
            attachments.Add(new AttachmentInfo { Name = name, Size = a.Size, IsEmbeddedMessage = a.IsEmail, Handle = a });
        }

        return new MessageDetail
        {
            Subject = message.Subject ?? "",
            From = message.From ?? "",
            To = SafeGet(() => message.To) ?? "",
            Cc = SafeGet(() => message.Cc) ?? "",
            DateText = message.Date is { } d ? d.ToLocalTime().ToString("dddd d MMMM yyyy, HH:mm") : "",
            BodyText = body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            BodyNote = bodyNote,
            Attachments = attachments,
        };
    }

    internal override void WriteAttachment(AttachmentInfo att, Stream destination)
    {
        var a = (XstAttachment)att.Handle;

        // An embedded .msg is available as a rebuilt message and goes out as MIME.
        if (att is { IsEmbeddedMessage: true } && a.AttachedEmailMessage != null)
        {
            MimeBuilder.Build(a.AttachedEmailMessage, new MimeStats()).WriteTo(destination);
            return;
        }
        a.SaveToStream(destination);
    }

    // A freshly read XstMessage is a per-item handle: dropping the contents after the row has
    // been handed to the caller keeps memory bounded on a file with hundreds of thousands of
    // messages.
    internal override void Release(MessageRow row) => ((XstMessage)row.Handle).ClearContents();

    /// <summary>
    /// The iterator is lazy: nothing is read until the caller iterates. Each message's contents are
    /// cleared only when its PstItem is disposed.
    /// </summary>
    internal override IEnumerable<IMailItem> EnumerateItems(FolderNode folder)
    {
        foreach (XstMessage message in Folder(folder).Messages)
            yield return new PstItem(message);
    }

    /// <summary>
    /// Every Handle in the nodes, rows and attachments built above comes from this XstFile.
    /// </summary>
    protected override void DisposeReader() => _xst.Dispose();

    /// <summary>
    /// One message for export. Dispose drops the contents that were read for it.
    /// </summary>
    private sealed class PstItem : IMailItem
    {
        private readonly XstMessage _m;
        public PstItem(XstMessage m) => _m = m;
        public string Subject => SafeGet(() => _m.Subject) ?? "";
        public DateTime? DateUtc => SafeGet(() => _m.Date);
        public int ExpectedParts => MimeBuilder.ExpectedParts(_m);

        public MimeMessage BuildMime(MimeStats stats) => MimeBuilder.Build(_m, stats);

        public IEnumerable<ExportAttachment> Attachments()
        {
            // This list differs from BuildDetail in two ways. Embedded messages without an
            // AttachedEmailMessage are skipped here, and their names get no ".eml". The lambdas
            // capture the attachment, so its bytes are read only when the caller invokes the
            // writer.
            foreach (var a in SafeGet(() => _m.Attachments.ToList()) ?? new List<XstAttachment>())
            {
                if (a.IsFile)
                    yield return new ExportAttachment(FirstNonEmpty(a.LongFileName, a.FileName, "attachment.bin"),
                        false, s => a.SaveToStream(s));
                else if (a.IsEmail && a.AttachedEmailMessage != null)
                    yield return new ExportAttachment(
                        FirstNonEmpty(SafeGet(() => a.AttachedEmailMessage.Subject), "attached message"),
                        true, s => MimeBuilder.Build(a.AttachedEmailMessage, new MimeStats()).WriteTo(s));
            }
        }

        public void Dispose()
        {
            // Errors are swallowed so that cleanup never fails an export.
            try { _m.ClearContents(); }
            catch { }
        }
    }
}
