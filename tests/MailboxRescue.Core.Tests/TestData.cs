/*
 * Finds the shared test mailboxes by walking up from the test binary's folder, makes unique temp
 * folders, and picks a folder node by its path.
 */
namespace MailboxRescue.Core.Tests;

/// <summary>The shared test mailboxes, found by walking up from the test's folder, and temp folders.</summary>
internal static class TestData
{
    /// <summary>
    /// Resolved once, when TestData is first used; if the folder is missing, that first use fails.
    /// </summary>
    public static readonly string Dir = Find();

    public static string File(string name) => Path.Combine(Dir, name);

    private static string Find()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var candidate = Path.Combine(d.FullName, "shared", "testdata");
            if (Directory.Exists(candidate)) return candidate;
        }
        throw new DirectoryNotFoundException("shared/testdata was not found above " + AppContext.BaseDirectory);
    }

    public static string TempDir()
    {
        // The GUID's "N" form is 32 hex digits with no hyphens, so each call makes a new folder.
        // These folders are never deleted.
        var dir = Path.Combine(Path.GetTempPath(), "mbr-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Single throws unless exactly one folder in the store has this path.
    /// </summary>
    public static FolderNode Folder(MailStore store, string path) =>
        store.Root.SelfAndDescendants().Single(f => f.Path == path);
}
