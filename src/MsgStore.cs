/*
 * Opens loose Outlook .msg files as a MailStore, either a chosen list of files shown as one flat
 * folder or a scanned directory tree. Each folder's Handle holds its list of file paths, and each
 * row's Handle holds one full path. ReadRows, BuildDetail and WriteAttachment each reopen the file
 * through MsgReader for that one call and close it again. Export goes through EnumerateItems,
 * whose MsgItem opens its file lazily and keeps it open until disposed. ToMime rebuilds a
 * MimeMessage from headers, bodies and attachments, recursing into embedded messages, and
 * ExpectedParts counts attachments under the same depth limit so the two can be compared.
 */
using MimeKit;
using MsgReader.Outlook;

namespace MailboxRescue.Core;

/// <summary>
/// A loose .msg file, or a folder of them. No envelope, no mailbox: this is Outlook saving one
/// item at a time, which people do when they only want a few things out of an archive.
/// Parsing is MsgReader.
/// </summary>
public sealed class MsgStore : MailStore
{
    /// <summary>Rows hold full paths here.</summary>
    private MsgStore() => Kind = "MSG";

    /// <summary>One or more message files, treated as a single flat folder.</summary>
    internal static MsgStore OpenFiles(IList<string> paths)
    {
        // Paths that don't exist are dropped without error, while duplicates are kept, so a file
        // listed twice becomes two rows.
        var files = paths.Select(Path.GetFullPath).Where(File.Exists).ToList();
        if (files.Count == 0) throw new MailStoreException("No .msg files to open.");
        // With one file FilePath is that file; with several it is the directory of the first, even
        // if the others sit elsewhere.
        var store = new MsgStore { FilePath = files.Count == 1 ? files[0] : Path.GetDirectoryName(files[0])!,
            FileBytes = files.Sum(f => new FileInfo(f).Length) };
        var title = files.Count == 1 ? Path.GetFileName(files[0]) : files.Count + " .msg files";
        // The whole list becomes the root's Handle, which Files casts back later; for example,
        // three paths give the title "3 .msg files".
        store.Root = new FolderNode { Name = title, Path = "", MessageCount = files.Count, Handle = files };
        store.FolderCount = 1;
        return store;
    }

    /// <summary>A folder tree: every folder holding .msg files becomes a folder here.</summary>
    internal static MsgStore OpenFolder(string dir)
    {
        dir = Path.GetFullPath(dir);
        long bytes = 0;
        // Scan returns null only for an empty non-root folder, so the root call always yields a
        // node.
        var root = Scan(dir, null, ref bytes)!;
        // Uses the total over descendants, so a top directory with no files of its own still opens
        // if a subfolder has some.
        if (root.TotalMessageCount == 0)
            throw new MailStoreException("This folder contains no .msg files.");
        return new MsgStore
        {
            FilePath = dir,
            FileBytes = bytes,
            Root = root,
            FolderCount = root.SelfAndDescendants().Count(),
        };
    }

    /// <summary>
    /// The cast holds only for nodes built by OpenFiles or Scan, whose Handle is a
    /// List&lt;string&gt;.
    /// </summary>
    private static List<string> Files(FolderNode f) => (List<string>)f.Handle;

    /// <summary>
    /// Rows are numbered from 1 in file order, and a file that fails still takes its number, so
    /// numbers stay matched to the list.
    /// </summary>
    internal override List<MessageRow> ReadRows(FolderNode folder, CancellationToken ct)
    {
        var rows = new List<MessageRow>();
        int number = 0;
        foreach (var path in Files(folder))
        {
            // This sits outside the try, so the catch below never swallows a cancellation.
            ct.ThrowIfCancellationRequested();
            number++;
            try
            {
                using var m = new MsgReader.Outlook.Storage.Message(path, FileAccess.Read);
                // SentOn is preferred over ReceivedOn for the date, and IsRead is set true for
                // every row.
                rows.Add(new MessageRow
                {
                    Number = number,
                    Subject = m.Subject ?? "",
                    From = FirstNonEmpty(m.Sender?.DisplayName, m.Sender?.Email),
                    To = string.Join("; ", m.Recipients
                        .Where(r => r.Type == RecipientType.To)
                        .Select(r => FirstNonEmpty(r.DisplayName, r.Email))),
                    DateUtc = (m.SentOn ?? m.ReceivedOn)?.UtcDateTime,
                    HasAttachments = m.Attachments.Count > 0,
                    IsRead = true,
                    Folder = folder,
                    Handle = path,
                });
            }
            catch (Exception ex)
            {
                // The failure row keeps the path as its Handle and puts the exception text in
                // From, so it remains visible in the list.
                rows.Add(new MessageRow
                {
                    Number = number,
                    Subject = "(unreadable) " + Path.GetFileName(path),
                    From = ex.Message,
                    Folder = folder,
                    Handle = path,
                });
            }
        }
        return rows;
    }

    internal override MessageDetail BuildDetail(MessageRow row)
    {
        var path = (string)row.Handle;
        using var m = new MsgReader.Outlook.Storage.Message(path, FileAccess.Read);
        string body;
        string note = "";
        // Bodies are tried in the order plain text, then HTML, then RTF. A body of only whitespace
        // counts as absent, and a note is set only when a conversion was needed.
        if (!string.IsNullOrWhiteSpace(m.BodyText)) body = m.BodyText!;
        else if (!string.IsNullOrWhiteSpace(m.BodyHtml))
        {
            body = TextUtil.HtmlToText(m.BodyHtml!);
            note = "Formatted (HTML) message, shown as plain text. Exports keep the original formatting.";
        }
        else if (!string.IsNullOrWhiteSpace(m.BodyRtf))
        {
            body = TextUtil.RtfToText(m.BodyRtf!);
            note = "Rich-text message, shown as plain text.";
        }
        else body = "";

        var atts = new List<AttachmentInfo>();
        // The index i is stored with the path so WriteAttachment can find the same item by
        // position after reopening the file. Items that are neither data-bearing files nor
        // messages get no entry.
        for (int i = 0; i < m.Attachments.Count; i++)
        {
            switch (m.Attachments[i])
            {
                case MsgReader.Outlook.Storage.Attachment a when a.Data != null:
                    atts.Add(new AttachmentInfo
                    {
                        Name = FirstNonEmpty(a.FileName, "attachment"),
                        Size = a.Data.Length,
                        Handle = (path, i),
                    });
                    break;
                case MsgReader.Outlook.Storage.Message em:
                    // A message kept whole. The eml export wraps it as a message/rfc822 part.
                    atts.Add(new AttachmentInfo
                    {
                        Name = FirstNonEmpty(em.Subject, "attached message") + ".eml",
                        IsEmbeddedMessage = true,
                        Handle = (path, i),
                    });
                    break;
            }
        }

        // CRLF is first collapsed to LF so the second Replace doesn't double it, then every LF
        // becomes the platform newline. The date is shown in local time.
        return new MessageDetail
        {
            Subject = m.Subject ?? "",
            From = Address(m.Sender?.DisplayName, m.Sender?.Email),
            To = string.Join("; ", m.Recipients.Where(r => r.Type == RecipientType.To)
                .Select(r => Address(r.DisplayName, r.Email))),
            Cc = string.Join("; ", m.Recipients.Where(r => r.Type == RecipientType.Cc)
                .Select(r => Address(r.DisplayName, r.Email))),
            DateText = (m.SentOn ?? m.ReceivedOn)?.ToLocalTime().ToString("dddd d MMMM yyyy, HH:mm") ?? "",
            BodyText = body.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
            BodyNote = note,
            Attachments = atts,
        };
    }

    /// <summary>
    /// The name is used alone when the email is empty or already appears in the name, ignoring
    /// case. Otherwise the result is "name &lt;email&gt;". With no name, the result is the email or
    /// an empty string.
    /// </summary>
    private static string Address(string? name, string? email) =>
        !string.IsNullOrWhiteSpace(name)
            ? (string.IsNullOrWhiteSpace(email) || name.Contains(email, StringComparison.OrdinalIgnoreCase)
                ? name! : name + " <" + email + ">")
            : (email ?? "");

    internal override void WriteAttachment(AttachmentInfo att, Stream destination)
    {
        // Handle must be the (path, index) tuple from BuildDetail, and the index is only valid
        // while the file keeps the same attachments.
        var (path, i) = ((string, int))att.Handle;
        using var m = new MsgReader.Outlook.Storage.Message(path, FileAccess.Read);
        switch (m.Attachments[i])
        {
            case MsgReader.Outlook.Storage.Attachment a when a.Data != null:
                destination.Write(a.Data);
                break;
            case MsgReader.Outlook.Storage.Message em:
                // An attachment that is itself a message, saved as message/rfc822.
                ToMime(em, new MimeStats(), 1).WriteTo(destination);
                break;
            default:
                // Reached for an attachment with no data that is not a message.
                throw new InvalidDataException("This attachment has no content to save.");
        }
    }

    internal override IEnumerable<IMailItem> EnumerateItems(FolderNode folder)
    {
        // Items are created lazily, and each opens its file only on first use, so callers must
        // dispose each one.
        foreach (var path in Files(folder)) yield return new MsgItem(path);
    }

    protected override void DisposeReader()
    {
        // Nothing held open: each message is read and closed while its rows are built.
    }

    internal static MimeMessage ToMime(MsgReader.Outlook.Storage.Message m, MimeStats stats, int depth = 0)
    {
        // The transport headers and an envelope delegate go to MimeBuilder. The delegate fills
        // sender, subject, date, id and recipients from the parsed properties.
        var message = MimeBuilder.StartMessage(m.TransportMessageHeaders, stats, () =>
        {
            var envelope = new MimeBuilder.Envelope
            {
                FromName = m.Sender?.DisplayName,
                FromAddress = m.Sender?.Email,
                Subject = m.Subject,
                DateUtc = (m.SentOn ?? m.ReceivedOn)?.UtcDateTime,
                MessageId = m.Id,
            };
            foreach (var r in m.Recipients)
            {
                // Cc and Bcc go to their own lists, and every other recipient type lands in To.
                var list = r.Type switch
                {
                    RecipientType.Cc => envelope.Cc,
                    RecipientType.Bcc => envelope.Bcc,
                    _ => envelope.To,
                };
                list.Add((r.DisplayName, r.Email));
            }
            return envelope;
        });

        var body = new BodyBuilder();
        // Text and HTML are both kept when present. RTF is converted only when neither exists,
        // filling the text body.
        if (!string.IsNullOrEmpty(m.BodyText)) body.TextBody = m.BodyText;
        if (!string.IsNullOrEmpty(m.BodyHtml)) body.HtmlBody = m.BodyHtml;
        else if (body.TextBody == null && !string.IsNullOrEmpty(m.BodyRtf))
            body.TextBody = TextUtil.RtfToText(m.BodyRtf!);

        foreach (var a in m.Attachments)
        {
            switch (a)
            {
                // A file attachment: its data, with the name and the content id if it had one.
                case MsgReader.Outlook.Storage.Attachment f when f.Data != null:
                    MimeBuilder.AddFile(body, FirstNonEmpty(f.FileName, "attachment.bin"),
                        new MemoryStream(f.Data), f.MimeType, f.ContentId);
                    break;
                // A message kept whole: re-assembled, headers and parts and their inline images.
                case MsgReader.Outlook.Storage.Message em when depth < 8:
                    MimeBuilder.AddMessage(body, ToMime(em, stats, depth + 1));
                    break;
            }
        }

        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>Leaf parts a .msg should turn into, so a part lost on the way can be seen.</summary>
    internal static int ExpectedParts(MsgReader.Outlook.Storage.Message m, int depth = 0) =>
        m.Attachments.Count(a => a is MsgReader.Outlook.Storage.Attachment { Data: not null }
                              || a is MsgReader.Outlook.Storage.Message && depth < 8);

    private static FolderNode? Scan(string dir, FolderNode? parent, ref long bytes)
    {
        List<string> files;
        try
        {
            // Names are sorted ignoring case for a stable order, and a directory that can't be
            // listed counts as empty instead of stopping the scan.
            files = Directory.EnumerateFiles(dir, "*.msg").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            files = new List<string>();
        }
        // Trimming the trailing separator keeps a path like "dir/" from giving an empty name.
        var name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar));
        // The root's path is "", the first level is just its name, and deeper levels are joined
        // with "/", so root/A/B becomes "A/B".
        var path = parent == null ? "" : parent.Path.Length == 0 ? name : parent.Path + "/" + name;
        var node = new FolderNode { Name = name, Path = path, MessageCount = files.Count, Parent = parent, Handle = files };
        // bytes is passed by ref, so every level adds to one running total.
        foreach (var f in files) bytes += new FileInfo(f).Length;

        IEnumerable<string> subdirs;
        try
        {
            subdirs = Directory.EnumerateDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            subdirs = Array.Empty<string>();
        }
        foreach (var sub in subdirs)
        {
            var child = Scan(sub, node, ref bytes);
            if (child != null) node.Children.Add(child);
        }
        // Subtrees with no messages anywhere are pruned, but the root is always returned.
        return parent == null || node.TotalMessageCount != 0 ? node : null;
    }

    /// <summary>A message from a loose .msg, opened on first use.</summary>
    private sealed class MsgItem : IMailItem
    {
        private readonly string path;
        private MsgReader.Outlook.Storage.Message? _m;
        public MsgItem(string path) { this.path = path; }

        /// <summary>
        /// Opened on first access and held until Dispose.
        /// </summary>
        private MsgReader.Outlook.Storage.Message M => _m ??= new MsgReader.Outlook.Storage.Message(path, FileAccess.Read);

        /// <summary>
        /// Falls back to the file name without extension when SafeGet yields null.
        /// </summary>
        public string Subject => SafeGet(() => M.Subject) ?? Path.GetFileNameWithoutExtension(path);
        public DateTime? DateUtc => SafeGet(() => (M.SentOn ?? M.ReceivedOn)?.UtcDateTime);
        /// <summary>
        /// Uses depth 0, the same starting depth BuildMime passes to ToMime, so both sides count
        /// attachments the same way.
        /// </summary>
        public int ExpectedParts => MsgStore.ExpectedParts(M);

        public MimeMessage BuildMime(MimeStats stats) => ToMime(M, stats);

        public IEnumerable<ExportAttachment> Attachments()
        {
            foreach (var a in M.Attachments)
                switch (a)
                {
                    case MsgReader.Outlook.Storage.Attachment f when f.Data != null:
                        // The bytes are copied into a local so the write delegate doesn't need f
                        // again.
                        var data = f.Data;
                        yield return new ExportAttachment(FirstNonEmpty(f.FileName, "attachment.bin"), false,
                            s => s.Write(data));
                        break;
                    case MsgReader.Outlook.Storage.Message em:
                        // Embedded messages are written as rebuilt MIME starting at depth 1, as
                        // WriteAttachment does.
                        yield return new ExportAttachment(FirstNonEmpty(em.Subject, "attached message"), true,
                            s => ToMime(em, new MimeStats(), 1).WriteTo(s));
                        break;
                }
        }

        /// <summary>
        /// Does nothing if the message was never opened.
        /// </summary>
        public void Dispose() => _m?.Dispose();
    }
}
