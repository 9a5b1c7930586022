/*
 * Plain data types for a mailbox's folder tree, its message list rows, an opened message's details
 * and its attachments, each with display strings computed from the stored values. FolderNode links
 * to its parent and children, so its totals and its enumeration recurse down the tree. The
 * internal Handle properties hold an object supplied by whoever builds these types.
 */
namespace MailboxRescue.Core;

public sealed class FolderNode
{
    public required string Name { get; init; }
    public required string Path { get; init; }
    public int MessageCount { get; init; }
    /// <summary>
    /// Recursive: a folder holding 5 messages, whose two children total 3 and 0, gives 8.
    /// </summary>
    public int TotalMessageCount => MessageCount + Children.Sum(c => c.TotalMessageCount);
    public FolderNode? Parent { get; init; }
    public List<FolderNode> Children { get; } = new();
    public bool IsRoot => Parent is null;
    /// <summary>
    /// A zero count shows as empty text rather than "0".
    /// </summary>
    public string CountText => MessageCount > 0 ? MessageCount.ToString("N0") : "";
    public string? Error { get; internal set; }
    internal object Handle { get; init; } = null!;

    public IEnumerable<FolderNode> SelfAndDescendants()
    {
        yield return this;
        // Depth-first pre-order: each folder comes before its children, and each child's subtree
        // is finished before the next child's.
        foreach (var c in Children) foreach (var d in c.SelfAndDescendants()) yield return d;
    }

    public override string ToString() => Path.Length > 0 ? Path : Name;
}

public sealed class MessageRow
{
    public int Number { get; init; }
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public DateTime? DateUtc { get; init; }
    public bool HasAttachments { get; init; }
    public bool IsRead { get; init; }
    public required FolderNode Folder { get; init; }
    internal object Handle { get; init; } = null!;

    /// <summary>
    /// Stored as UTC but shown in local time; a null date gives empty text.
    /// </summary>
    public string DateText => DateUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
    public string SubjectText => string.IsNullOrWhiteSpace(Subject) ? "(no subject)" : Subject;
    public string AttachmentMark => HasAttachments ? "📎" : "";
}

public sealed class MessageDetail
{
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string Cc { get; init; } = "";
    public string DateText { get; init; } = "";
    public string BodyText { get; init; } = "";
    public string BodyNote { get; init; } = "";
    public List<AttachmentInfo> Attachments { get; init; } = new();
}

public sealed class AttachmentInfo
{
    public string Name { get; init; } = "";
    public long Size { get; init; }
    public bool IsEmbeddedMessage { get; init; }
    internal object Handle { get; init; } = null!;

    /// <summary>
    /// Below 1024 bytes shows bytes, below 1 MiB shows whole KB, and above that MB with one
    /// decimal. For example, 2048 gives "2 KB", and zero or a negative size gives "".
    /// </summary>
    public string SizeText => Size <= 0 ? "" : Size < 1_024 ? $"{Size} B" : Size < 1_048_576 ? $"{Size / 1024.0:N0} KB" : $"{Size / 1048576.0:N1} MB";
}
