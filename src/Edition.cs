namespace MailboxRescue.Core;

/// <summary>
/// Which edition is running on this PC.
///
/// The free edition limits how many messages a single export may write.
/// </summary>
public static class Edition
{
    /// <summary>Free edition: at most this many messages in a single export.</summary>
    public const int FreeExportLimit = 25;

    /// <summary>
    /// This is process-wide static state, so setting it changes the limit for every later export
    /// and every label.
    /// </summary>
    public static bool IsFull { get; set; }

    /// <summary>Messages export is allowed to write; null means no limit.</summary>
    public static int? ExportLimit => IsFull ? null : FreeExportLimit;

    /// <summary>
    /// When IsFull is false this reads "Free version: exports up to 25 messages".
    /// </summary>
    public static string Label =>
        IsFull ? "Full version" : $"Free version: exports up to {FreeExportLimit} messages";
}
