using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MailboxRescue.Core;

/// <summary>
/// One mail archive opened for reading. The format readers (MsgReader, XstReader) are not
/// thread-safe, so every operation that touches the file runs one at a time on a background
/// thread behind the gate below.
/// </summary>
public abstract class MailStore : IDisposable
{
    protected MailStore() { }

    public string FilePath { get; protected init; } = "";
    /// <summary>
    /// Trailing separators are removed first; otherwise a folder path given as "dir/" would have an
    /// empty name.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    public long FileBytes { get; protected init; }
    public FolderNode Root { get; protected set; } = null!;
    public int FolderCount { get; protected set; }
    public long DeclaredMessageCount => Root.TotalMessageCount;

    /// <summary>Short name for the window title and tree root, e.g. "PST" or "Loose .msg files".</summary>
    public string Kind { get; protected init; } = "";

    // Legacy code pages used by older mail are registered once for the whole process.
    static MailStore() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static bool IsSupportedFile(string path) =>
        path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".ost", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".msg", StringComparison.OrdinalIgnoreCase);

    /// <summary>Opens a .pst/.ost file, or a plain folder of .msg files.</summary>
    public static MailStore Open(string path)
    {
        if (Directory.Exists(path))
            return MsgStore.OpenFolder(path);
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found.", path);
        // Anything that is not .msg is handed to the PST reader, including extensions that
        // IsSupportedFile does not accept.
        return path.EndsWith(".msg", StringComparison.OrdinalIgnoreCase)
            ? MsgStore.OpenFiles([path])
            : PstStore.OpenFile(path);
    }

    public static MailStore OpenMsgFiles(IEnumerable<string> paths) => MsgStore.OpenFiles(paths.ToList());

    public static Task<MailStore> OpenAsync(string path, CancellationToken ct = default) =>
        Task.Run(() => Open(path), ct);

    /// <summary>
    /// Everything that touches the file goes through here, one at a time, on a worker thread.
    /// </summary>
    public async Task<T> RunExclusiveAsync<T>(Func<T> work, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The token cancels only the wait for the gate and the start of the work; work already
        // running has to watch its own token.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        // The gate is released only after the work finishes, so one slow operation blocks all the
        // others. Work that waited while the store was disposed finds it disposed here.
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return await Task.Run(work, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public Task<List<MessageRow>> GetMessagesAsync(FolderNode folder, CancellationToken ct = default) =>
        RunExclusiveAsync(() => ReadRows(folder, ct), ct);

    public Task<MessageDetail> GetDetailAsync(MessageRow row, CancellationToken ct = default) =>
        RunExclusiveAsync(() => BuildDetail(row), ct);

    public Task SaveAttachmentAsync(AttachmentInfo att, string destination, CancellationToken ct = default) =>
        RunExclusiveAsync(() => { using var fs = File.Create(destination); WriteAttachment(att, fs); return true; }, ct);

    public Task ReleaseAsync(MessageRow row) =>
        RunExclusiveAsync(() => { Release(row); return true; });

    /// <summary>
    /// Case-insensitive multi-word search over subject, sender and recipients. Every word must
    /// match (AND) but not necessarily the same field.
    /// </summary>
    public Task<List<MessageRow>> SearchAsync(string query, IProgress<int>? foldersDone,
                                              CancellationToken ct = default) =>
        RunExclusiveAsync(() =>
        {
            var hits = new List<MessageRow>();
            var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0) return hits;

            int done = 0;
            foreach (var folder in Root.SelfAndDescendants())
            {
                ct.ThrowIfCancellationRequested();
                foreach (var r in ReadRows(folder, ct))
                {
                    // Fields are joined with newlines, so a single word cannot match across the
                    // boundary of two fields.
                    var hay = r.Subject + "\n" + r.From + "\n" + r.To;
                    if (words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase)))
                        hits.Add(r);
                }
                foldersDone?.Report(++done);
            }
            return hits;
        }, ct);

    internal virtual void Release(MessageRow row) { }

    /// <summary>
    /// Any exception becomes the default value, so a damaged property reads as null rather than
    /// ending the caller.
    /// </summary>
    internal static T? SafeGet<T>(Func<T> f) { try { return f(); } catch { return default; } }

    internal static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    // ---- per-file operations the subclasses implement (always called under the gate) ---- //

    internal abstract List<MessageRow> ReadRows(FolderNode folder, CancellationToken ct);
    internal abstract MessageDetail BuildDetail(MessageRow row);
    internal abstract void WriteAttachment(AttachmentInfo att, Stream destination);
    internal abstract IEnumerable<IMailItem> EnumerateItems(FolderNode folder);
    protected abstract void DisposeReader();

    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        // Waits for the operation that holds the gate, so the reader is never torn down under it.
        _gate.Wait();
        _disposed = true;
        // A failure in the reader is ignored so the gate is still released; it is not disposed,
        // because operations still waiting for it must get through to find the store disposed.
        try { DisposeReader(); } catch { }
        _gate.Release();
    }
}

public sealed class MailStoreException(string message, Exception? inner = null) : Exception(message, inner);
