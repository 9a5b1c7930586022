/*
 * Tests run the exporter end to end and then check the report object, its one-line summary and the
 * files on disk. The inputs are real test mailboxes, folders of copied MSG files and the in-memory
 * FakeStore. Each test opens a store, calls Exporter.RunAsync with options from All, and inspects
 * what comes back. Output always goes to a fresh temp folder, so no test sees another's files. The
 * free-edition test expects Edition.ExportLimit to be 25.
 */
using System.Text.RegularExpressions;
using MimeKit;

namespace MailboxRescue.Core.Tests;

/// <summary>Exports: the files, the counts, the free edition's limit, cancel, problems and naming.</summary>
public class ExportTests
{
    /// <summary>
    /// Turns on MBOX and attachment output and caps the message count at the edition limit. Tests
    /// that pass no folder export the whole store.
    /// </summary>
    private static ExportOptions All(string dest, FolderNode? folder = null) =>
        new() { Destination = dest, Mbox = true, Attachments = true, Folder = folder, MessageLimit = Edition.ExportLimit };

    [Fact]
    public async Task Pst_export_writes_every_format_where_the_report_says_and_checks_it()
    {
        using var store = MailStore.Open(TestData.File("sample1.pst"));
        var progress = new List<ExportProgress>();
        // SyncProgress runs each report on the calling thread, so the list holds every update by
        // the time the await returns.
        var r = await Exporter.RunAsync(store, All(TestData.TempDir()), new SyncProgress<ExportProgress>(progress.Add));

        Assert.True(r.Complete && r.Verified);
        // The sample holds one message with one attachment, and that attachment must also be
        // written to disk.
        Assert.Equal((1L, 1L, 1L), (r.Exported, r.AttachmentsFound, r.AttachmentsWritten));
        Assert.StartsWith("Complete:", ReportWriter.Summary(r));
        // The final progress update is (1, 1, ""), the state after the only message.
        Assert.Equal(new ExportProgress(1, 1, ""), progress[^1]);
        foreach (var report in new[] { "report.json", "report.csv", "report.html" })
            Assert.True(File.Exists(Path.Combine(r.OutputFolder, report)), report);

        // index.csv is a header line plus one row per message, so one message gives two lines.
        var index = File.ReadAllLines(Path.Combine(r.OutputFolder, "index.csv"));
        Assert.Equal(2, index.Length);
        // The last comma-separated field of the data row is the EML path, relative to the output
        // folder.
        var eml = File.ReadAllText(Path.Combine(r.OutputFolder, index[1][(index[1].LastIndexOf(',') + 1)..]));
        // Attachment files mirror the mailbox folder path and are prefixed with the message's
        // six-digit number. 93,142 bytes is the same size that ReadTests reads for this
        // attachment.
        Assert.Equal(93_142, new FileInfo(Path.Combine(r.OutputFolder, "Attachments", "Top of Outlook data file", "Sample1", "000001 leah_thumper.jpg")).Length);
        // The MBOX file opens with a "From " separator line built from the sender address and the
        // message date.
        Assert.StartsWith("From terrymah@microsoft.com Mon Mar 15 17:12:05 2010\n",
            File.ReadAllText(Path.Combine(r.OutputFolder, "MBOX", "Top of Outlook data file", "Sample1.mbox")));

        // The original header block is carried, without its TNEF content headers.
        Assert.Equal(1, r.UsedOriginalHeaders);
        Assert.Contains("Message-ID: <B2FDDB8BE384C94794441DB4A7F3D8B804AE624B@", eml);
        Assert.Contains("Received: from TK5EX14MBXC114", eml);
        Assert.DoesNotContain("ms-tnef", eml);
        // Reloading the EML with MimeKit must give exactly one attachment, under its name from the
        // mailbox.
        Assert.Equal("leah_thumper.jpg", Assert.Single(MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(eml))).Attachments).ContentDisposition.FileName);
    }

    [Fact]
    public async Task One_folder_exports_only_its_messages_under_the_output_root()
    {
        using var store = MailStore.Open(TestData.File("test_unicode.pst"));
        // null! passes no progress reporter; the exporter is expected to run without one.
        var r = await Exporter.RunAsync(store, All(TestData.TempDir(), TestData.Folder(store, "Top of Personal Folders/Folder")), null!);
        Assert.True(r.Complete);
        // Declared is the folder's stored message count and Exported is the number actually
        // written.
        Assert.Equal((1L, 1L), (r.Declared, r.Exported));
        var file = Assert.Single(Directory.GetFiles(Path.Combine(r.OutputFolder, "EML"), "*", SearchOption.AllDirectories));
        // When only one folder is exported, its messages sit directly under EML, with no
        // subfolders for the folder's path.
        Assert.Equal(Path.Combine(r.OutputFolder, "EML", "000001 Post.eml"), file);
        var eml = File.ReadAllText(file);
        // No transport headers here: the envelope is rebuilt and the Exchange sender repaired.
        Assert.Equal((0L, 1L), (r.UsedOriginalHeaders, r.RebuiltHeaders));
        Assert.Contains("From: Terry Mahaffey <terrymah@exchange.invalid>", eml);

        // A folder whose stored count read as zero still exports what it holds, and is not complete.
        var folder = TestData.Folder(store, "Top of Personal Folders/Folder");
        // Copies the folder node with MessageCount forced to 0 but the same Handle, so the store
        // still reads the same messages.
        var zero = new FolderNode { Name = folder.Name, Path = folder.Path, MessageCount = 0, Parent = folder.Parent, Handle = folder.Handle };
        var z = await Exporter.RunAsync(store, All(TestData.TempDir(), zero), null!);
        // Declared follows the node's count (0), while Exported follows what was read (1). That
        // mismatch alone makes the result not Complete.
        Assert.Equal((0L, 1L, false), (z.Declared, z.Exported, z.Complete));
    }

    [Fact]
    public async Task Free_edition_exports_the_first_25_and_says_so()
    {
        var dir = TestData.TempDir();
        // Makes 26 identical copies named m00 to m25 by the D2 format, one more than the free
        // limit.
        for (int i = 0; i < 26; i++) File.Copy(TestData.File("TxtSampleEmail.msg"), Path.Combine(dir, $"m{i:D2}.msg"));
        using var store = MailStore.Open(dir);
        var r = await Exporter.RunAsync(store, All(TestData.TempDir()), null!);
        // All 26 are read, but only 25 are exported. StoppedAtLimit is set, and it keeps Complete
        // false.
        Assert.Equal((25L, 26L, true, false), (r.Exported, r.Read, r.StoppedAtLimit, r.Complete));
        Assert.Equal("Free version: exported the first 25 of 26 messages.", ReportWriter.Summary(r));
        // Same subject, one EML file each.
        Assert.Equal(25, Directory.GetFiles(Path.Combine(r.OutputFolder, "EML")).Length);
    }

    [Fact]
    public async Task Cancelled_export_says_so_and_still_writes_its_report()
    {
        using var store = MailStore.Open(TestData.File("sample1.pst"));
        // The token is cancelled before the call, so nothing is exported. The summary reports 0 of
        // 1, and report.json is still written.
        var r = await Exporter.RunAsync(store, All(TestData.TempDir()), null!, new CancellationToken(true));
        Assert.True(r.Cancelled);
        Assert.Equal("Export cancelled after 0 of 1 messages.", ReportWriter.Summary(r));
        Assert.True(File.Exists(Path.Combine(r.OutputFolder, "report.json")));
    }

    [Fact]
    public async Task Damaged_msg_is_listed_unreadable_and_reported_as_one_problem()
    {
        var dir = TestData.TempDir();
        File.Copy(TestData.File("TxtSampleEmail.msg"), Path.Combine(dir, "good.msg"));
        // Five arbitrary bytes that do not form a valid MSG file.
        File.WriteAllBytes(Path.Combine(dir, "junk.msg"), [1, 2, 3, 4, 5]);
        using var store = MailStore.Open(dir);
        // Listing does not fail on the damaged file; it shows a row whose subject marks it as
        // unreadable.
        Assert.Contains(await store.GetMessagesAsync(store.Root), row => row.Subject == "(unreadable) junk.msg");

        var r = await Exporter.RunAsync(store, All(TestData.TempDir()), null!);
        Assert.Equal((1, 1L), (r.ProblemCount, r.Exported));
        // The problem carries the number 2, the damaged file's place after good.msg in the folder.
        Assert.Equal(2, Assert.Single(r.Problems).Number);
        // A folder with any problem is not complete, even though its good message was exported.
        Assert.False(Assert.Single(r.Folders).Complete);
        Assert.EndsWith("1 problem listed in the report.", ReportWriter.Summary(r));
    }

    [Fact]
    public async Task Message_without_sender_exports_with_its_attachments()
    {
        using var store = MailStore.Open(TestData.File("EmailWithInnerMailAndAttachments.msg"));
        var r = await Exporter.RunAsync(store, All(TestData.TempDir()), null!);
        Assert.True(r.Complete);
        // Three files: the inner mail saved as an EML and two PDFs.
        Assert.Equal(3, r.AttachmentsWritten);
        // Order() sorts the names so the check does not depend on the order in which the directory
        // is listed.
        Assert.Equal(["000001 Inner mail.eml", "000001 OUTER 1.pdf", "000001 OUTER 2.pdf"],
            Directory.GetFiles(Path.Combine(r.OutputFolder, "Attachments")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task Sibling_folders_differing_in_case_get_two_output_folders()
    {
        var dir = TestData.TempDir();
        foreach (var name in new[] { "Box", "box" })
            File.Copy(TestData.File("TxtSampleEmail.msg"), Path.Combine(Directory.CreateDirectory(Path.Combine(dir, name)).FullName, "m.msg"));
        using var store = MailStore.Open(dir);
        var r = await Exporter.RunAsync(store, All(TestData.TempDir()), null!);
        var folders = Directory.GetDirectories(Path.Combine(r.OutputFolder, "EML")).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(2, folders.Count);
        // The second output folder is the first one's name plus " (2)". The comparison ignores
        // case because the two source names differ only in case.
        Assert.Equal(folders[0] + " (2)", folders[1], StringComparer.OrdinalIgnoreCase);
        Assert.Equal(2, r.Exported);
    }

    [Fact]
    public async Task Mbox_escapes_from_lines_and_csv_quotes_the_subject()
    {
        // The first line needs escaping, the second is already escaped once, and "Fromage" has no
        // space after "From", so it must stay as it is.
        var body = "From here\n>From there\nFromage\n";
        using var store = new FakeStore(Message("A, \"quoted\" subject", body), Message("Second", body));
        var r = await Exporter.RunAsync(store, All(TestData.TempDir()), null!);
        Assert.True(r.Complete);

        var mbox = File.ReadAllText(Path.Combine(r.OutputFolder, "MBOX", "Top level.mbox"));
        // Exactly one separator per message, with the sender address and the message date in the
        // fixed-width form where the day is padded with a space.
        Assert.Equal(2, Regex.Matches(mbox, @"^From a@example\.com Tue Jan  2 03:04:05 2024$", RegexOptions.Multiline).Count);
        // No other line may start with "From ", which shows the body lines were escaped.
        Assert.Empty(Regex.Matches(mbox, "^From (?!a@example)", RegexOptions.Multiline));
        // Escaping adds one '>' to a line that starts with any run of '>' followed by "From ". So
        // "From here" becomes ">From here", ">From there" becomes ">>From there", and "Fromage" is
        // unchanged. CRLF is normalised first so the check holds for either line ending.
        Assert.Contains("\n>From here\n>>From there\nFromage\n", mbox.Replace("\r\n", "\n"));

        var row = File.ReadAllLines(Path.Combine(r.OutputFolder, "index.csv"))[1];
        // A field with a comma or quotes is wrapped in quotes, and each inner quote is doubled.
        Assert.Contains(",\"A, \"\"quoted\"\" subject\",", row);
    }

    /// <summary>
    /// A fixed sender, recipient, date and plain body make the mbox separators predictable.
    /// </summary>
    private static MimeMessage Message(string subject, string body)
    {
        var m = new MimeMessage { Subject = subject, Date = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero) };
        m.From.Add(new MailboxAddress("A", "a@example.com"));
        m.To.Add(new MailboxAddress("B", "b@example.com"));
        m.Body = new TextPart("plain") { Text = body };
        return m;
    }
}
