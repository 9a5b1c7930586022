/*
 * Writes a mailbox, or one folder and everything below it, to per-message EML files, per-folder
 * MBOX files, a CSV index and loose attachment files, and builds an ExportReport of what happened.
 * RunAsync hands the work to the store's RunExclusiveAsync. Run walks the folders in order,
 * mirrors each folder chain under a fresh timestamped output folder through RelativeDir, and
 * passes each message to ExportOne. Failures in a message or a folder become counted rows through
 * Problem rather than stopping the run. The report file is written in the finally block whatever
 * the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;

namespace MailboxRescue.Core;

public static class Exporter
{
    /// <summary>A mailbox can contain millions of problems; the report cannot list them all.</summary>
    private const int MaxProblemsListed = 2000;

    /// <summary>
    /// The task completes with the report even for a cancelled or failed run, because Run catches
    /// both and records them on the report.
    /// </summary>
    public static Task<ExportReport> RunAsync(MailStore store, ExportOptions options,
                                              IProgress<ExportProgress> progress, CancellationToken ct = default) =>
        store.RunExclusiveAsync(() => Run(store, options, progress, ct));

    private static ExportReport Run(MailStore store, ExportOptions o, IProgress<ExportProgress> progress, CancellationToken ct)
    {
        // With no folder chosen the root is used, and folders becomes a flat list in the order
        // SelfAndDescendants yields.
        var top = o.Folder ?? store.Root;
        var folders = top.SelfAndDescendants().ToList();
        // Only the chosen formats are listed, so Eml plus Csv alone gives "EML, CSV index".
        var formats = string.Join(", ", new[] { o.Eml ? "EML" : null, o.Mbox ? "MBOX" : null,
            o.Csv ? "CSV index" : null, o.Attachments ? "attachment files" : null }.Where(x => x != null));
        // Verified stays false when neither EML nor MBOX is written, because the check needs
        // serialised message bytes. Declared is summed as long so large mailboxes cannot overflow
        // int.
        var r = new ExportReport
        {
            Tool = AppInfo.NameAndVersion,
            SourceFile = store.FilePath,
            SourceBytes = store.FileBytes,
            StartedUtc = DateTime.UtcNow,
            Formats = formats,
            Verified = o.Verify && (o.Eml || o.Mbox),
            MessageLimit = o.MessageLimit,
            Declared = folders.Sum(f => (long)f.MessageCount),
        };

        var dir = CreateOutputFolder(o.Destination, store.FileName);
        r.OutputFolder = dir;
        var stats = new MimeStats();
        // MBOX output uses a cloned options object set to LF line endings, so
        // FormatOptions.Default, which the EML files use, stays unchanged.
        var mboxOptions = FormatOptions.Default.Clone();
        mboxOptions.NewLineFormat = NewLineFormat.Unix;
        // names maps a parent's relative path to the folder names already taken under it, and
        // cache maps each folder to its chosen path, so each folder is resolved once.
        var names = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var cache = new Dictionary<FolderNode, string>();

        StreamWriter? csv = null;
        // done counts messages handled or given up on. total stays at the declared sum, so
        // progress reads as done of total.
        long done = 0, total = r.Declared;
        var throttle = Stopwatch.StartNew();
        try
        {
            if (o.Csv)
            {
                // The index gets a UTF-8 byte-order mark, and its header row fixes the order of
                // the eleven cells ExportOne writes.
                csv = new StreamWriter(Path.Combine(dir, "index.csv"), false, new UTF8Encoding(true));
                csv.WriteLine("Folder,Number,Date (UTC),From,To,Cc,Subject,Attachments,Attachment names,Message-ID,EML file");
            }

            foreach (var folder in folders)
            {
                ct.ThrowIfCancellationRequested();
                // Resolved before the skip test below, so every folder claims its directory name
                // in walk order, even one that is then skipped.
                var rel = RelativeDir(folder, top, cache, names);

                // The root has an empty Path and is labelled "(top level)" in reports.
                var fr = new FolderReport { Folder = folder.Path.Length == 0 ? "(top level)" : folder.Path, Declared = folder.MessageCount };
                r.Folders.Add(fr);

                // A folder-level error is recorded, but the folder is still read in case messages
                // are reachable.
                if (folder.Error != null)
                    Problem(r, fr, folder, 0, "", folder.Error);

                // A folder that declares no messages is skipped only when it yields none, so a
                // damaged zero count cannot hide readable messages.
                if (folder.MessageCount == 0 && !MailStore.SafeGet(() => store.EnumerateItems(folder).Any()))
                    continue;

                // These paths mirror the folder chain, for example EML/Inbox/Work. Null switches
                // that output off for the folder.
                var emlSubDir = o.Eml ? Path.Combine(dir, "EML", rel) : null;
                var attDir = o.Attachments ? Path.Combine(dir, "Attachments", rel) : null;
                FileStream? mbox = null;
                // Sets are per folder, because file names only need to be unique within one
                // directory.
                var usedEml = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var usedAtt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                IEnumerator<IMailItem> enumerator;
                try
                {
                    if (emlSubDir != null) Directory.CreateDirectory(emlSubDir);
                    if (o.Mbox)
                    {
                        // Each folder becomes one file, so Inbox and its child Work give
                        // MBOX/Inbox.mbox and MBOX/Inbox/Work.mbox. The root becomes "Top
                        // level.mbox".
                        var mboxPath = Path.Combine(dir, "MBOX", rel.Length == 0 ? "Top level.mbox" : rel + ".mbox");
                        Directory.CreateDirectory(Path.GetDirectoryName(mboxPath)!);
                        // Uses a 64 KiB buffer. FileShare.Read lets others read the file while it
                        // is being written.
                        mbox = new FileStream(mboxPath, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
                    }
                    enumerator = store.EnumerateItems(folder).GetEnumerator();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    mbox?.Dispose();
                    // The filter lets cancellation pass to the outer handler. Any other setup
                    // failure costs only this folder.
                    Problem(r, fr, folder, 0, "", $"This folder could not be exported ({ex.Message}).");
                    // The folder's declared count is added to done, so progress still reaches the
                    // total.
                    done += folder.MessageCount;
                    continue;
                }

                try
                {
                    using (enumerator)
                    {
                        int n = 0;
                        while (true)
                        {
                            ct.ThrowIfCancellationRequested();

                            IMailItem item;
                            // MoveNext and Current are guarded apart from the export. A read
                            // failure then ends only this folder, and message n + 1 is named as
                            // the one that failed.
                            try { if (!enumerator.MoveNext()) break; item = enumerator.Current; }
                            catch (Exception ex)
                            {
                                Problem(r, fr, folder, n + 1, "", $"The rest of this folder could not be read ({ex.Message}).");
                                break;
                            }

                            // n is the 1-based number used in file names and the CSV. It counts
                            // every message read, including ones later skipped or failed.
                            n++;
                            fr.Read++;
                            r.Read++;

                            // After Exported reaches the limit, later messages are still read and
                            // counted but not written. Read therefore keeps matching Declared, and
                            // StoppedAtLimit alone marks the run incomplete. Failed messages do
                            // not count toward the limit. With a limit of 25, reading continues
                            // but nothing more is written.
                            if (o.MessageLimit is { } max && r.Exported >= max)
                            {
                                r.StoppedAtLimit = true;
                                fr.Skipped = true;
                                done++;
                                // Skipped items bypass the using block below, so they are disposed
                                // here.
                                item.Dispose();
                                continue;
                            }

                            using (item)
                            {
                                ExportOne(item, n, folder, fr, r, o, stats, mboxOptions, emlSubDir, attDir, mbox,
                                          csv, usedEml, usedAtt, rel);
                            }

                            done++;
                            // Throttled progress updates - never one per message.
                            if (throttle.ElapsedMilliseconds > 150)
                            {
                                // Sends at most one update per 150 ms. The final report in the
                                // finally block carries the exact end count.
                                progress?.Report(new ExportProgress(done, total, fr.Folder));
                                throttle.Restart();
                            }
                        }

                        // A message that could not be read at all never reaches the loop; the
                        // declared count is the only way to surface it.
                        if (fr.Read != fr.Declared)
                        {
                            // If a read error broke the loop early, this adds a second problem for
                            // the same folder. With 100 declared and 97 read, 3 is added to done.
                            Problem(r, fr, folder, 0, "", $"The folder says it holds {fr.Declared:N0} messages, but {fr.Read:N0} could be read.");
                            // Messages that were never read are given up on, so progress still
                            // reaches the declared total.
                            done += Math.Max(0, fr.Declared - fr.Read);
                        }
                    }
                }
                finally
                {
                    // The MBOX file is closed for each folder, even when cancellation or an error
                    // escapes the loop.
                    mbox?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any ThrowIfCancellationRequested ends up here, and whatever was
            // already written stays on disk.
            r.Cancelled = true;
        }
        catch (Exception ex)
        {
            // Stops the whole run. Message-level errors do not arrive here, because ExportOne
            // catches its own.
            r.Fatal = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            // Closing the CSV flushes the index rows written so far, even after a failure.
            csv?.Dispose();
            // Header counts gathered by every BuildMime call are copied in, even for a partial
            // run.
            r.UsedOriginalHeaders = stats.UsedOriginalHeaders;
            r.RebuiltHeaders = stats.RebuiltHeaders;
            r.InternalAddresses = stats.InternalAddresses;
            r.FinishedUtc = DateTime.UtcNow;
            // The report is written even for a cancelled or failed run.
            try { ReportWriter.Write(r, dir); }
            catch { /* the export outcome matters more than its report */ }
            // This closing update has an empty folder name. After a cancel, done can be below
            // total.
            progress?.Report(new ExportProgress(done, total, ""));
        }
        return r;
    }

    private static void ExportOne(IMailItem m, int number, FolderNode folder, FolderReport fr, ExportReport report,
                                  ExportOptions o, MimeStats stats, FormatOptions mboxOptions, string? emlDir, string? attDir,
                                  FileStream? mbox, StreamWriter? csv, HashSet<string> usedEml, HashSet<string> usedAtt,
                                  string rel)
    {
        // The subject is read through SafeGet so it can still label a problem row, with null
        // becoming empty.
        var subject = MailStore.SafeGet(() => m.Subject) ?? "";

        try
        {
            // Added to the found totals before any writing, so a message that later fails still
            // counts its attachments as found.
            int expected = m.ExpectedParts;
            fr.AttachmentsFound += expected;
            report.AttachmentsFound += expected;
            string? emlFile = null;

            MimeMessage? message = null;
            // The MIME message is built whenever EML, MBOX or CSV is on. An export of attachment
            // files alone skips it.
            if (o.Eml || o.Mbox || o.Csv)
                message = m.BuildMime(stats);

            int written = 0;
            if (o.Eml && message != null)
            {
                // The message is serialised to memory first, so the check runs before any file
                // exists. A failed check throws, and no EML file is created.
                using var ms = new MemoryStream();
                message.WriteTo(FormatOptions.Default, ms);
                if (o.Verify) Verify(ms, expected);

                // The number is padded to six digits so files sort in read order, for example
                // "000042 Invoice.eml".
                emlFile = TextUtil.Unique($"{number:D6} {TextUtil.SafeName(subject, 60, "(no subject)")}.eml", usedEml);
                using (var fs = File.Create(Path.Combine(emlDir!, emlFile)))
                {
                    ms.Position = 0;
                    ms.CopyTo(fs);
                }
                report.BytesWritten += ms.Length;
            }

            if (mbox is not null && message != null)
            {
                using var ms = new MemoryStream();
                // This is a second serialisation with LF endings. It is checked only when EML is
                // off, since the EML bytes were already checked.
                message.WriteTo(mboxOptions, ms);
                if (o.Verify && !o.Eml) Verify(ms, expected);
                WriteMboxEntry(mbox, ms, message);
                report.BytesWritten += ms.Length;
            }

            if (attDir != null)
            {
                foreach (var att in m.Attachments())
                {
                    // Created inside the loop, so messages without attachments leave no empty
                    // directory.
                    Directory.CreateDirectory(attDir);
                    // Attached messages are saved as .eml with a 60-character name budget. Other
                    // attachments keep up to 80 characters.
                    var niceName = att.IsMessage
                        ? TextUtil.SafeName(att.Name, 60, "attached message") + ".eml"
                        : TextUtil.SafeName(att.Name, 80, "attachment.bin");
                    var name = TextUtil.Unique($"{number:D6} {niceName}", usedAtt);
                    using var fs = File.Create(Path.Combine(attDir, name));
                    att.Write(fs);
                    report.BytesWritten += fs.Length;
                    written++;
                }
                // An attachment the exporter could extract from the source but cannot save is
                // a CHECK ITEM, not a silent count mismatch.
                if (written != expected)
                    throw new InvalidDataException($"{written} of {expected} attachments could be saved as files.");
            }
            else
            {
                // With attachment files off, every expected attachment counts as written, so the
                // written total equals the found total.
                written = expected;
            }
            // Reached only when nothing above threw, so a failed message adds to found but not to
            // written.
            fr.AttachmentsWritten += written;
            report.AttachmentsWritten += written;

            if (csv != null && message != null)
            {
                // Parts contribute their file name and attached messages their subject plus
                // ".eml". Blanks are dropped and the rest are joined with "; ".
                var names = string.Join("; ", message.Attachments
                    .Select(p => p is MimePart mp ? mp.FileName : p is MessagePart msg ? msg.Message?.Subject + ".eml" : "")
                    .Where(s => !string.IsNullOrEmpty(s)));
                // Cells follow the header order. Numbers use the invariant culture, and the EML
                // path is relative to the export folder, such as EML/Inbox/000001 Hello.eml.
                string[] cells = [TextUtil.Csv(folder.Path), number.ToString(CultureInfo.InvariantCulture),
                    TextUtil.Csv(m.DateUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? ""),
                    TextUtil.Csv(message.From?.ToString()), TextUtil.Csv(message.To?.ToString()), TextUtil.Csv(message.Cc?.ToString()),
                    TextUtil.Csv(subject), expected.ToString(CultureInfo.InvariantCulture), TextUtil.Csv(names),
                    TextUtil.Csv(message.MessageId ?? ""), TextUtil.Csv(emlFile == null ? "" : Path.Combine("EML", rel, emlFile))];
                csv.WriteLine(string.Join(",", cells));
            }

            // Counted only after every chosen output succeeded. Any throw above becomes a problem
            // instead.
            fr.Exported++;
            report.Exported++;
        }
        catch (Exception ex)
        {
            // The message becomes one CHECK ITEM, and the folder loop moves on to the next
            // message.
            Problem(report, fr, folder, number, subject, ex.Message);
        }
    }

    /// <summary>
    /// Re-reads the exact bytes that were just written, exactly as the mail client will.
    /// </summary>
    private static void Verify(MemoryStream ms, int expectedParts)
    {
        // Rewound so Load reads from the first byte, not from where the write stopped.
        ms.Position = 0;
        var reload = MimeMessage.Load(ms);
        // The count after reparsing must equal ExpectedParts. With 3 expected and 2 parsed, this
        // throws and the message becomes a problem.
        int atts = reload.Attachments.Count();
        if (atts != expectedParts)
            throw new InvalidDataException($"Check failed: {atts} of {expectedParts} attachments readable in the exported message.");

        // These headers may appear only once; a client receiving e.g. two From: lines is a failure.
        foreach (var id in new[] { HeaderId.From, HeaderId.To, HeaderId.Date, HeaderId.MessageId })
        {
            // Each of From, To, Date and Message-ID may appear at most once.
            if (reload.Headers.Count(h => h.Id == id) > 1)
                throw new InvalidDataException($"Check failed: duplicate {id} header.");
        }
    }

    /// <summary>
    /// Serialises the message as a proper mbox entry: a valid From_ line, then the message with
    /// every body line that starts with "From " (after any number of ">") escaped with one more ">".
    /// </summary>
    private static void WriteMboxEntry(Stream mbox, MemoryStream message, MimeMessage mime)
    {
        // An empty sender, or one holding a space, would break the From_ line's fields, so
        // MAILER-DAEMON is used instead.
        var sender = mime.From.Mailboxes.FirstOrDefault()?.Address;
        if (string.IsNullOrEmpty(sender) || sender.Contains(' ')) sender = "MAILER-DAEMON";
        // A message with no Date falls back to the Unix epoch.
        var d = mime.Date != default ? mime.Date : DateTimeOffset.UnixEpoch;
        var ts = d.UtcDateTime;
        // Uses an asctime-style timestamp with the day padded by a space to width two, the layout
        // mbox readers expect.
        var fromLine = $"From {sender} {ts.ToString("ddd MMM ", CultureInfo.InvariantCulture)}{ts.Day,2} {ts.ToString("HH:mm:ss yyyy", CultureInfo.InvariantCulture)}\n";
        mbox.Write(Encoding.ASCII.GetBytes(fromLine));

        // One pass over the serialised bytes: escape only "From " occurrences that begin a
        // line, but write the segments between them in place (no full-buffer copies).
        var buffer = message.GetBuffer();
        // GetBuffer can be longer than the data, so only Length bytes are scanned.
        int len = (int)message.Length;
        int lineStart = 0;
        // Running to i == len handles a last line that has no newline.
        for (int i = 0; i <= len; i++)
        {
            if (i == len || buffer[i] == (byte)'\n')
            {
                int l = i - lineStart;
                // A line that begins with "From " after any '>' run gets one more '>'. So "From x"
                // becomes ">From x" and ">From x" becomes ">>From x", and readers that strip one
                // '>' restore the original.
                if (IsFromLine(buffer, lineStart, l))
                    mbox.WriteByte((byte)'>');
                mbox.Write(buffer, lineStart, l);
                // A newline is written only for a real line end, so nothing extra lands past the
                // data.
                if (i < len) mbox.WriteByte((byte)'\n');
                lineStart = i + 1;
            }
        }
        // Every message is terminated with a newline (required by the format) plus a blank
        // separator line: clients that strip the trailing "\n\n" off a body need the first one.
        if (len == 0 || buffer[len - 1] != (byte)'\n') mbox.WriteByte((byte)'\n');
        // This blank line separates the entry from the next From_ line.
        mbox.WriteByte((byte)'\n');
    }

    /// <summary>"From " lines escaped at an earlier pass: zero or more ">" then "From ".</summary>
    private static bool IsFromLine(byte[] d, int start, int len)
    {
        int p = start, end = start + len;
        while (p < end && d[p] == '>') p++;
        // At least five bytes must follow the '>' run. A bare "From" without the space does not
        // match.
        return end - p >= 5 && d[p] == 'F' && d[p + 1] == 'r' && d[p + 2] == 'o' && d[p + 3] == 'm' && d[p + 4] == ' ';
    }

    /// <summary>Folder chain below the export root, sanitised and collision-safe per parent.</summary>
    private static string RelativeDir(FolderNode folder, FolderNode top, Dictionary<FolderNode, string> cache,
                                      Dictionary<string, HashSet<string>> usedNames)
    {
        // The export root maps to the empty path. Every folder below it therefore has a non-null
        // Parent for the recursion.
        if (folder == top) return "";
        if (cache.TryGetValue(folder, out var hit)) return hit;

        // The parent chain is resolved first, through the cache, so names are claimed from the top
        // down.
        var parent = RelativeDir(folder.Parent!, top, cache, usedNames);
        if (!usedNames.TryGetValue(parent, out var used)) usedNames[parent] = used = new(StringComparer.OrdinalIgnoreCase);

        // Uniqueness is tracked per parent path with case ignored. Equal names under different
        // parents are left alone, while sibling clashes go through Unique.
        var name = TextUtil.Unique(TextUtil.SafeName(folder.Name, 60, "folder"), used);
        var rel = parent.Length == 0 ? name : Path.Combine(parent, name);
        cache[folder] = rel;
        return rel;
    }

    /// <summary>Every export gets its own timestamped folder; an existing one is never reused.</summary>
    private static string CreateOutputFolder(string destination, string sourceFileName)
    {
        Directory.CreateDirectory(destination);
        // The name uses local time to the minute, so two exports of the same file within one
        // minute collide and get "(2)", "(3)" and so on.
        var baseName = $"{TextUtil.SafeName(Path.GetFileNameWithoutExtension(sourceFileName), 50, "mailbox")} export {DateTime.Now:yyyy-MM-dd HHmm}";
        var dir = Path.Combine(destination, baseName);
        int n = 2;
        while (Directory.Exists(dir))
            dir = Path.Combine(destination, $"{baseName} ({n++})");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Records one CHECK ITEM in the folder's and the run's counts. The report's own list is
    /// capped so memory stays bounded.
    /// </summary>
    private static void Problem(ExportReport report, FolderReport folder, FolderNode node, int number, string subject, string issue)
    {
        // Counts always grow, but listed rows stop at MaxProblemsListed, so ProblemCount can
        // exceed Problems.Count.
        folder.Problems++;
        report.ProblemCount++;
        if (report.Problems.Count < MaxProblemsListed)
            report.Problems.Add(new ExportProblem { Folder = node.Path.Length == 0 ? "(top level)" : node.Path, Number = number, Subject = subject, Issue = issue });
    }
}
