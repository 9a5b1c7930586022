namespace MailboxRescue.Core;

public sealed class ExportOptions
{
    public required string Destination { get; init; }
    public bool Mbox { get; init; }
    /// <summary>
    /// By default EML, CSV and verification are on, while MBOX and attachment extraction are off.
    /// </summary>
    public bool Eml { get; init; } = true;
    public bool Csv { get; init; } = true;
    public bool Attachments { get; init; }
    public bool Verify { get; init; } = true;

    /// <summary>
    /// Export one folder on its own rather than the whole mailbox.
    /// Null means everything.
    /// </summary>
    public FolderNode? Folder { get; init; }

    /// <summary>
    /// Free edition only: stop after this many messages. Null means no limit.
    /// </summary>
    public int? MessageLimit { get; init; }
}

/// <summary>
/// Done and Total are longs, matching the long message counts in ExportReport.
/// </summary>
public sealed record ExportProgress(long Done, long Total, string Folder);

/// <summary>
/// One problem carried out of an export, as a row rather than prose, so that
/// problems can be counted.
/// </summary>
public sealed class ExportProblem
{
    public int Number { get; init; }
    public string Folder { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Issue { get; init; } = "";
}

/// <summary>
/// What an export did for a single folder.
/// </summary>
public sealed class FolderReport
{
    public string Folder { get; init; } = "";
    public int Declared { get; set; }
    public int Read { get; set; }
    public int Exported { get; set; }
    public int AttachmentsFound { get; set; }
    public int AttachmentsWritten { get; set; }
    /// <summary>
    /// Complete reads this counter rather than any list, so it must be incremented for every
    /// problem the folder records.
    /// </summary>
    public int Problems { get; set; }

    /// <summary>Every declared message is here and none failed or went missing.</summary>
    public bool Complete =>
        Read == Declared
        && Problems == 0
        && (Exported == Read || Skipped);

    /// <summary>
    /// A skipped folder can still count as complete without exporting anything, as long as every
    /// declared message was read and there were no problems.
    /// </summary>
    public bool Skipped { get; set; }
}

/// <summary>
/// What an export actually did — the reference the verification is made
/// against.
/// </summary>
public sealed class ExportReport
{
    public string Tool { get; init; } = "";
    public string SourceFile { get; init; } = "";
    public long SourceBytes { get; init; }
    public string OutputFolder { get; set; } = "";
    public string Formats { get; init; } = "";
    public DateTime StartedUtc { get; init; }
    public DateTime FinishedUtc { get; set; }

    public long Declared { get; set; }      // what the mailbox says it holds
    public long Read { get; set; }          // messages actually walked
    public long Exported { get; set; }      // complete message files written
    public long AttachmentsFound { get; set; }
    public long AttachmentsWritten { get; set; }
    public long BytesWritten { get; set; }

    public bool Verified { get; init; }
    /// <summary>
    /// Complete reads this count, not Problems.Count, so the two must be kept in step when problems
    /// are added.
    /// </summary>
    public int ProblemCount { get; set; }

    // Free edition limit, and whether the export stopped because of it.
    public int? MessageLimit { get; init; }
    /// <summary>
    /// Reaching the limit alone makes Complete false, even when every message that was read was
    /// also written.
    /// </summary>
    public bool StoppedAtLimit { get; set; }

    public string? Fatal { get; set; }

    /// <summary>
    /// True when the export ran to completion: no fatal error, no cancel, no
    /// stop at the limit, no problems, and every message the mailbox declared
    /// was read and written.
    /// </summary>
    public bool Complete => Fatal is null && !Cancelled && !StoppedAtLimit
        && ProblemCount == 0 && Read == Declared && Exported == Read;

    /// <summary>The cancel arrived, so what is on disk is a part, not the whole.</summary>
    public bool Cancelled { get; set; }
    /// <summary>
    /// This only has meaning once FinishedUtc is set; until then it subtracts StartedUtc from the
    /// default DateTime.
    /// </summary>
    public double Seconds => (FinishedUtc - StartedUtc).TotalSeconds;

    public long UsedOriginalHeaders { get; set; }
    public long RebuiltHeaders { get; set; }
    public long InternalAddresses { get; set; }

    /// <summary>
    /// These lists are get-only, so callers add to them rather than replacing them.
    /// </summary>
    public List<FolderReport> Folders { get; } = new();
    public List<ExportProblem> Problems { get; } = new();
}
