// Example caller: opens a mailbox, prints its folder tree, searches, and exports it the way a
// program using the library would, under the free edition's limit.
using MailboxRescue.Core;

if (args.Length < 2)
{
    Console.WriteLine("Usage: MailboxRescue.Example <.pst, .ost or .msg file, or a folder of .msg files> <destination folder> [search words...]");
    return 1;
}

MailStore store;
try { store = await MailStore.OpenAsync(args[0]); }
catch (Exception e) when (e is FileNotFoundException or MailStoreException)
{
    Console.WriteLine($"Cannot open {args[0]}: {e.Message}");
    return 1;
}

using (store)
{
    Console.WriteLine($"{AppInfo.NameAndVersion} - {Edition.Label}");
    Console.WriteLine($"{store.Kind}: {store.FileName}");
    foreach (var folder in store.Root.SelfAndDescendants())
    {
        int depth = 0;
        for (var p = folder.Parent; p != null; p = p.Parent) depth++;
        Console.WriteLine($"{new string(' ', depth * 2)}{folder.Name}  {folder.CountText}");
    }

    if (args.Length > 2)
    {
        var query = string.Join(' ', args[2..]);
        var hits = await store.SearchAsync(query, null);
        Console.WriteLine(hits.Count == 0 ? $"Nothing matched \"{query}\"." : $"{hits.Count} matched \"{query}\":");
        foreach (var hit in hits)
            Console.WriteLine($"  {hit.DateText}  {hit.From}  {hit.SubjectText}");
    }

    var options = new ExportOptions { Destination = args[1], Mbox = true, Attachments = true, MessageLimit = Edition.ExportLimit };
    var report = await Exporter.RunAsync(store, options, new ConsoleProgress());
    Console.WriteLine();
    Console.WriteLine(ReportWriter.Summary(report));
    Console.WriteLine($"Output: {report.OutputFolder}");
}
return 0;

/// <summary>Writes progress on one line as it comes, so the last count is shown before the summary.</summary>
sealed class ConsoleProgress : IProgress<ExportProgress>
{
    public void Report(ExportProgress p) => Console.Write($"\rRead {p.Done:N0} of {p.Total:N0} messages   ");
}
