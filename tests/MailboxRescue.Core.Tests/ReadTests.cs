/*
 * Tests open test mailboxes through MailStore and check listing rows, message detail, saved
 * attachments, search, disposal during a running search and rereading a released row. PST and MSG
 * stores go through the same calls. SyncProgress, at the end of the file, delivers progress
 * reports on the reporting thread, so a test can collect them or block inside one.
 */
using System.Security.Cryptography;
using MimeKit;

namespace MailboxRescue.Core.Tests;

/// <summary>Listing, reading, saving attachments and searching, for PST and MSG alike.</summary>
public class ReadTests
{
    [Fact]
    public async Task Rows_carry_subject_sender_recipients_date_and_attachment_mark()
    {
        using var pst = MailStore.Open(TestData.File("sample1.pst"));
        var row = Assert.Single(await pst.GetMessagesAsync(TestData.Folder(pst, "Top of Outlook data file/Sample1")));
        // To holds the recipient's display name, Number starts at 1, and the paperclip marks a row
        // with attachments.
        Assert.Equal(("Terry Mahaffey", 1, "📎"), (row.To, row.Number, row.AttachmentMark));
        Assert.Equal(new DateTime(2010, 3, 15, 17, 12, 5, DateTimeKind.Utc), row.DateUtc);

        using var msg = MailStore.Open(TestData.File("TxtSampleEmailWithAttachment.msg"));
        var m = Assert.Single(await msg.GetMessagesAsync(msg.Root));
        Assert.Equal(("TxtSampleEmailWithAttachment", "Wilson, Chris", "Wilson, Chris", "📎"), (m.Subject, m.From, m.To, m.AttachmentMark));
        Assert.Equal(new DateTime(2017, 10, 23, 9, 5, 23, DateTimeKind.Utc), m.DateUtc);
    }

    [Fact]
    public async Task Detail_gives_the_body_and_attachments_and_notes_converted_html()
    {
        using var pst = MailStore.Open(TestData.File("sample1.pst"));
        var row = (await pst.GetMessagesAsync(TestData.Folder(pst, "Top of Outlook data file/Sample1")))[0];
        var d = await pst.GetDetailAsync(row);
        Assert.StartsWith("With a sample attachment. It’s my daughter and our puppy. Aren’t they cute?", d.BodyText);
        // An empty BodyNote means the text was read as stored. A body converted from HTML starts
        // its note with "Formatted (HTML) message", as the MSG case below shows.
        Assert.Equal("", d.BodyNote);
        var att = Assert.Single(d.Attachments);
        // The attachment is a plain file, not an embedded message, with its size in bytes.
        Assert.Equal(("leah_thumper.jpg", 93_142L, false), (att.Name, att.Size, att.IsEmbeddedMessage));

        using var msg = MailStore.Open(TestData.File("EmailWithMsgAttachment.msg"));
        var html = await msg.GetDetailAsync((await msg.GetMessagesAsync(msg.Root))[0]);
        Assert.StartsWith("Formatted (HTML) message", html.BodyNote);
        Assert.Equal("Daniel Triendl <d.triendl@cp-solutions.at>", html.From);
    }

    [Fact]
    public async Task Saved_attachments_are_the_file_bytes_or_an_eml_of_the_embedded_message()
    {
        var dir = TestData.TempDir();
        using var pst = MailStore.Open(TestData.File("sample1.pst"));
        var jpg = Path.Combine(dir, "a.jpg");
        await pst.SaveAttachmentAsync(await FirstAttachment(pst, "Top of Outlook data file/Sample1"), jpg);
        // The hash of the bytes that pffexport writes for this attachment.
        Assert.Equal("6cbde5154184f68a2ccefbe1a2d5520efd473576dc60e13665f5706080548f8e",
            Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(jpg))));

        // One PST and one MSG whose first attachment is an embedded message. The path "" selects
        // the MSG store's root folder.
        foreach (var (file, folder, subject) in new[]
                 {
                     ("submessage.pst", "Top of Outlook data file/submessage", "This is an embedded message"),
                     ("EmailWithMsgAttachment.msg", "", "Msg Attachment Test"),
                 })
        {
            using var store = MailStore.Open(TestData.File(file));
            var att = await FirstAttachment(store, folder);
            Assert.True(att.IsEmbeddedMessage);
            var eml = Path.Combine(dir, subject + ".eml");
            await store.SaveAttachmentAsync(att, eml);
            // Saving an embedded message writes an EML, and the Subject read back matches.
            Assert.Equal(subject, (await MimeMessage.LoadAsync(eml)).Subject);
        }
    }

    /// <summary>
    /// Takes the folder's first row and then the first attachment of its detail; it throws if
    /// either is missing.
    /// </summary>
    private static async Task<AttachmentInfo> FirstAttachment(MailStore store, string folder)
    {
        var row = (await store.GetMessagesAsync(TestData.Folder(store, folder)))[0];
        return (await store.GetDetailAsync(row)).Attachments[0];
    }

    [Fact]
    public async Task Search_needs_every_word_in_any_field_ignoring_case_and_counts_folders()
    {
        using var store = MailStore.Open(TestData.File("sample1.pst"));
        var folders = new List<int>();
        // Every word of the query must occur in some field of a message, ignoring case; here only
        // one message has both.
        var hits = await store.SearchAsync("MAHAFFEY sample", new SyncProgress<int>(folders.Add));
        Assert.Equal("Here is a sample message", Assert.Single(hits).Subject);
        // One progress report per folder scanned, counting from 1 up to FolderCount in order.
        Assert.Equal(Enumerable.Range(1, store.FolderCount), folders);

        Assert.Empty(await store.SearchAsync("sample nowhere", null));
        // A blank query returns nothing rather than every message.
        Assert.Empty(await store.SearchAsync("  ", null));
    }

    [Fact]
    public async Task Dispose_waits_for_a_running_search_and_later_calls_find_the_store_disposed()
    {
        var store = MailStore.Open(TestData.File("sample1.pst"));
        var inSearch = new ManualResetEventSlim();
        var go = new ManualResetEventSlim();
        // Holds the search on the worker thread after its last folder, still under the gate.
        var search = store.SearchAsync("sample", new SyncProgress<int>(n =>
        {
            // The callback runs on the search's worker thread. After the last folder it signals
            // and then blocks, holding the search inside the store's gate.
            if (n == store.FolderCount) { inSearch.Set(); go.Wait(); }
        }));
        inSearch.Wait();
        var dispose = Task.Run(store.Dispose);
        // After 200 ms, Dispose must still be blocked, waiting for the search.
        await Task.Delay(200);
        Assert.False(dispose.IsCompleted);

        go.Set();
        Assert.Single(await search);
        // Once released, the search returns its single hit and Dispose finishes within ten
        // seconds. Later calls then throw ObjectDisposedException.
        await dispose.WaitAsync(TimeSpan.FromSeconds(10));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => store.GetMessagesAsync(store.Root));
    }

    [Fact]
    public async Task A_released_pst_row_is_read_again()
    {
        using var store = MailStore.Open(TestData.File("submessage.pst"));
        var row = (await store.GetMessagesAsync(TestData.Folder(store, "Top of Outlook data file/submessage")))[0];
        var before = await store.GetDetailAsync(row);
        // ReleaseAsync drops what was read for the row; the next GetDetailAsync reads it again and
        // must give the same body.
        await store.ReleaseAsync(row);
        var after = await store.GetDetailAsync(row);
        Assert.Equal(before.BodyText, after.BodyText);
        Assert.Equal("This is an embedded message.eml", Assert.Single(after.Attachments).Name);
    }
}

/// <summary>Reports on the caller's thread, so the values are there when the call returns.</summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the action directly, unlike Progress&lt;T&gt;, which posts each report to a captured
    /// context.
    /// </summary>
    public void Report(T value) => report(value);
}
