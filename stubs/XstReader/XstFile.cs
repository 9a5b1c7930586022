// Stand-in for XstReader.Api: the file and its folders, read through libpff (libpff.so.1).
using System.Text;

namespace XstReader;

/// <summary>Thrown when libpff cannot read the file or an item in it; the message is libpff's.</summary>
public class XstException(string message) : Exception(message);

/// <summary>An open .pst or .ost file. Dispose frees every item read from it, then the file.</summary>
public sealed class XstFile : IDisposable
{
    private IntPtr _file;
    private readonly PffItem _root;

    public XstFile(string path)
    {
        IntPtr file = IntPtr.Zero;
        Pff.Run((ref IntPtr e) => Pff.libpff_file_initialize(ref file, ref e));
        var name = Encoding.UTF8.GetBytes(path + "\0");
        IntPtr error = IntPtr.Zero;
        if (Pff.libpff_file_open(file, name, 1, ref error) != 1)
        {
            var text = Pff.ErrorText(ref error);
            Pff.libpff_file_free(ref file, ref error);
            throw new XstException(text);
        }
        _file = file;
        _root = new PffItem(null, (IntPtr _, ref IntPtr item, ref IntPtr e) => Pff.libpff_file_get_root_folder(_file, ref item, ref e));
        RootFolder = new XstFolder(_root);
    }

    public XstFolder RootFolder { get; }

    public void Dispose()
    {
        if (_file == IntPtr.Zero) return;
        _root.Close();
        IntPtr error = IntPtr.Zero;
        Pff.libpff_file_close(_file, ref error);
        Pff.libpff_file_free(ref _file, ref error);
        _file = IntPtr.Zero;
    }
}

/// <summary>A folder: its name, declared count, subfolders and messages.</summary>
public sealed class XstFolder
{
    private const uint PidTagContentCount = 0x3602;
    private readonly PffItem _item;
    private List<XstFolder>? _folders;

    internal XstFolder(PffItem item) => _item = item;

    public string DisplayName => Pff.FolderName(_item.Ptr);
    public int ContentCount => (int)(Pff.Int32(_item.Ptr, 0, PidTagContentCount) ?? 0);

    /// <summary>Read once; a subfolder that cannot be opened is left out and noted in ErrorInFolders.</summary>
    public IEnumerable<XstFolder> Folders => _folders ??= ReadFolders();
    public bool HasErrorInFolders => ErrorInFolders != null;
    public string? ErrorInFolders { get; private set; }

    /// <summary>Each message is opened only when the enumeration reaches it.</summary>
    public IEnumerable<XstMessage> Messages
    {
        get
        {
            int count = 0;
            Pff.Run((ref IntPtr e) => Pff.libpff_folder_get_number_of_sub_messages(_item.Ptr, out count, ref e));
            for (int i = 0; i < count; i++)
            {
                int index = i;
                var message = new PffItem(_item, (IntPtr f, ref IntPtr m, ref IntPtr e) => Pff.libpff_folder_get_sub_message(f, index, ref m, ref e));
                // A message libpff cannot open is passed over; the folder's declared count shows the gap.
                bool opened;
                try { opened = message.Ptr != IntPtr.Zero; }
                catch (XstException) { opened = false; }
                if (opened) yield return new XstMessage(message);
            }
        }
    }

    private List<XstFolder> ReadFolders()
    {
        var list = new List<XstFolder>();
        int count = 0;
        Pff.Run((ref IntPtr e) => Pff.libpff_folder_get_number_of_sub_folders(_item.Ptr, out count, ref e));
        for (int i = 0; i < count; i++)
        {
            int index = i;
            var folder = new PffItem(_item, (IntPtr f, ref IntPtr s, ref IntPtr e) => Pff.libpff_folder_get_sub_folder(f, index, ref s, ref e));
            try
            {
                if (folder.Ptr != IntPtr.Zero) list.Add(new XstFolder(folder));
            }
            catch (XstException ex)
            {
                ErrorInFolders = ErrorInFolders == null ? ex.Message : ErrorInFolders + "; " + ex.Message;
            }
        }
        return list;
    }
}
