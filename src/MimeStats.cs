namespace MailboxRescue.Core;

/// <summary>Header statistics gathered while messages are converted to MIME.</summary>
public sealed class MimeStats
{
    /// <summary>
    /// Plain fields, updated while one message at a time is converted, and copied into the report
    /// at the end of a run.
    /// </summary>
    public long UsedOriginalHeaders; public long RebuiltHeaders; public long InternalAddresses;
}
