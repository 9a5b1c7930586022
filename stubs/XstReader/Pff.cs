// Stand-in for XstReader.Api: the calls into Debian's libpff (libpff.so.1) that do the reading.
using System.Runtime.InteropServices;
using System.Text;

namespace XstReader;

/// <summary>
/// The libpff entry points the stand-in needs. Every output pointer starts as NULL, as libpff
/// requires, and every returned error is freed once its text is read.
/// </summary>
internal static class Pff
{
    private const string Lib = "libpff.so.1";

    [DllImport(Lib)] private static extern int libpff_error_sprint(IntPtr error, byte[] text, nuint size);
    [DllImport(Lib)] private static extern int libpff_error_free(ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_file_initialize(ref IntPtr file, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_file_open(IntPtr file, byte[] path, int flags, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_file_close(IntPtr file, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_file_free(ref IntPtr file, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_file_get_root_folder(IntPtr file, ref IntPtr item, ref IntPtr error);
    [DllImport(Lib)] private static extern int libpff_item_free(ref IntPtr item, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_item_get_number_of_record_sets(IntPtr item, out int count, ref IntPtr error);
    [DllImport(Lib)] private static extern int libpff_item_get_entry_value_32bit(IntPtr item, int set, uint tag, out uint value, byte flags, ref IntPtr error);
    [DllImport(Lib)] private static extern int libpff_item_get_entry_value_utf8_string_size(IntPtr item, int set, uint tag, out nuint size, byte flags, ref IntPtr error);
    [DllImport(Lib)] private static extern int libpff_item_get_entry_value_utf8_string(IntPtr item, int set, uint tag, byte[] text, nuint size, byte flags, ref IntPtr error);
    [DllImport(Lib)] private static extern int libpff_folder_get_utf8_name_size(IntPtr folder, out nuint size, ref IntPtr error);
    [DllImport(Lib)] private static extern int libpff_folder_get_utf8_name(IntPtr folder, byte[] text, nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_folder_get_number_of_sub_folders(IntPtr folder, out int count, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_folder_get_sub_folder(IntPtr folder, int index, ref IntPtr item, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_folder_get_number_of_sub_messages(IntPtr folder, out int count, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_folder_get_sub_message(IntPtr folder, int index, ref IntPtr item, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_client_submit_time(IntPtr message, out ulong filetime, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_delivery_time(IntPtr message, out ulong filetime, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_number_of_attachments(IntPtr message, out int count, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_attachment(IntPtr message, int index, ref IntPtr item, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_recipients(IntPtr message, ref IntPtr item, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_html_body_size(IntPtr message, out nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_html_body(IntPtr message, byte[] body, nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_rtf_body_size(IntPtr message, out nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_rtf_body(IntPtr message, byte[] body, nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_plain_text_body_size(IntPtr message, out nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_message_get_plain_text_body(IntPtr message, byte[] body, nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_attachment_get_type(IntPtr attachment, out int type, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_attachment_get_data_size(IntPtr attachment, out ulong size, ref IntPtr error);
    [DllImport(Lib)] internal static extern nint libpff_attachment_data_read_buffer(IntPtr attachment, byte[] buffer, nuint size, ref IntPtr error);
    [DllImport(Lib)] internal static extern long libpff_attachment_data_seek_offset(IntPtr attachment, long offset, int whence, ref IntPtr error);
    [DllImport(Lib)] internal static extern int libpff_attachment_get_item(IntPtr attachment, ref IntPtr item, ref IntPtr error);

    internal delegate int Call(ref IntPtr error);

    /// <summary>Runs one call: -1 throws with libpff's message, 0 (not available) gives false.</summary>
    internal static bool Run(Call call)
    {
        IntPtr error = IntPtr.Zero;
        int rc = call(ref error);
        if (rc >= 0) return rc > 0;
        throw new XstException(ErrorText(ref error));
    }

    internal static string ErrorText(ref IntPtr error)
    {
        if (error == IntPtr.Zero) return "libpff failed without a message.";
        var text = new byte[4096];
        libpff_error_sprint(error, text, (nuint)text.Length);
        libpff_error_free(ref error);
        return Text(text).Trim();
    }

    /// <summary>A NUL-terminated buffer as text.</summary>
    internal static string Text(byte[] bytes)
    {
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
    }

    internal static void Free(ref IntPtr item)
    {
        IntPtr error = IntPtr.Zero;
        if (libpff_item_free(ref item, ref error) < 0) ErrorText(ref error);
    }

    internal static uint? Int32(IntPtr item, int set, uint tag)
    {
        uint value = 0;
        return Run((ref IntPtr e) => libpff_item_get_entry_value_32bit(item, set, tag, out value, 0, ref e)) ? value : null;
    }

    internal static string? String(IntPtr item, int set, uint tag)
    {
        nuint size = 0;
        if (!Run((ref IntPtr e) => libpff_item_get_entry_value_utf8_string_size(item, set, tag, out size, 0, ref e)) || size == 0)
            return null;
        var text = new byte[size];
        return Run((ref IntPtr e) => libpff_item_get_entry_value_utf8_string(item, set, tag, text, size, 0, ref e)) ? Text(text) : null;
    }

    internal static string FolderName(IntPtr folder)
    {
        nuint size = 0;
        if (!Run((ref IntPtr e) => libpff_folder_get_utf8_name_size(folder, out size, ref e)) || size == 0) return "";
        var text = new byte[size];
        return Run((ref IntPtr e) => libpff_folder_get_utf8_name(folder, text, size, ref e)) ? Text(text) : "";
    }

    internal delegate int SizeCall(IntPtr item, out nuint size, ref IntPtr error);
    internal delegate int BytesCall(IntPtr item, byte[] data, nuint size, ref IntPtr error);

    /// <summary>A body as bytes, without its end-of-string character; null when there is none.</summary>
    internal static byte[]? Bytes(IntPtr item, SizeCall sizeOf, BytesCall read)
    {
        nuint size = 0;
        if (!Run((ref IntPtr e) => sizeOf(item, out size, ref e)) || size == 0) return null;
        var data = new byte[size];
        if (!Run((ref IntPtr e) => read(item, data, size, ref e))) return null;
        int end = Array.IndexOf(data, (byte)0);
        return end < 0 ? data : data[..end];
    }
}

/// <summary>
/// One libpff item, opened from its parent on first use. Closing it frees the item and, first,
/// every item opened from it, so nothing is freed after what it came from; it reopens when next used.
/// </summary>
internal sealed class PffItem
{
    internal delegate int Open(IntPtr parent, ref IntPtr item, ref IntPtr error);

    private readonly PffItem? _parent;
    private readonly Open _open;
    private readonly List<PffItem> _children = new();
    private IntPtr _ptr;

    internal PffItem(PffItem? parent, Open open) { _parent = parent; _open = open; }

    /// <summary>The item's pointer, or zero when libpff says it is not there.</summary>
    internal IntPtr Ptr
    {
        get
        {
            if (_ptr != IntPtr.Zero) return _ptr;
            var parent = _parent?.Ptr ?? IntPtr.Zero;
            if (_parent != null && parent == IntPtr.Zero) return IntPtr.Zero;
            IntPtr item = IntPtr.Zero;
            if (Pff.Run((ref IntPtr e) => _open(parent, ref item, ref e)) && item != IntPtr.Zero)
            {
                _ptr = item;
                _parent?._children.Add(this);
            }
            return _ptr;
        }
    }

    internal void Close()
    {
        foreach (var c in _children.ToList()) c.Close();
        if (_ptr != IntPtr.Zero) Pff.Free(ref _ptr);
        _ptr = IntPtr.Zero;
        _parent?._children.Remove(this);
    }
}
