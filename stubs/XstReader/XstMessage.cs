// Stand-in for XstReader.Api: messages, bodies, attachments and recipients, read through libpff (libpff.so.1).
using System.Text;
using XstReader.ElementProperties;

namespace XstReader.ElementProperties
{
    /// <summary>The MAPI tags the core reads, valued by their property ids.</summary>
    public enum PropertyCanonicalName : uint
    {
        PidTagTransportMessageHeaders = 0x007D,
        PidTagSenderName = 0x0C1A,
        PidTagSenderSmtpAddress = 0x5D01,
        PidTagSenderEmailAddress = 0x0C1F,
        PidTagBody = 0x1000,
        PidTagAttachMimeTag = 0x370E,
        PidTagDisplayName = 0x3001,
        PidTagSmtpAddress = 0x39FE,
        PidTagEmailAddress = 0x3003,
    }

    /// <summary>One property's value, read as text.</summary>
    public sealed class XstProperty(object value)
    {
        public object Value { get; } = value;
    }

    /// <summary>The properties of one item, or of one recipient row (its record set).</summary>
    public sealed class XstProperties
    {
        private readonly PffItem _item;
        private readonly int _set;
        internal XstProperties(PffItem item, int set = 0) { _item = item; _set = set; }

        public XstProperty? this[PropertyCanonicalName tag] =>
            Pff.String(_item.Ptr, _set, (uint)tag) is { } text ? new XstProperty(text) : null;
    }
}

namespace XstReader
{
    public enum XstMessageBodyFormat { PlainText, Html, Rtf }

    public sealed class XstMessageBody(XstMessageBodyFormat format, string text)
    {
        public XstMessageBodyFormat Format { get; } = format;
        public string Text { get; } = text;
    }

    /// <summary>
    /// One message. Every value is read from libpff when asked for; ClearContents frees the item
    /// and what was opened from it, and the next read opens it again.
    /// </summary>
    public sealed class XstMessage
    {
        private const uint PidTagMessageClass = 0x001A, PidTagSubject = 0x0037, PidTagDisplayTo = 0x0E04,
            PidTagDisplayCc = 0x0E03, PidTagMessageFlags = 0x0E07, PidTagInternetMessageId = 0x1035,
            PidTagNativeBody = 0x1016, PidTagInternetCodepage = 0x3FDE;
        private const uint MsgFlagRead = 0x01, MsgFlagHasAttach = 0x10;
        private readonly PffItem _item;

        internal XstMessage(PffItem item) => _item = item;

        public XstProperties Properties => new(_item);

        /// <summary>A stored subject may start with U+0001 and one more character, which are not part of it.</summary>
        public string? Subject
        {
            get
            {
                var s = Text(PidTagSubject);
                return s is { Length: >= 2 } && s[0] == '\u0001' ? s[2..] : s;
            }
        }
        public string? From => Text((uint)PropertyCanonicalName.PidTagSenderName);
        public string? To => Text(PidTagDisplayTo);
        public string? Cc => Text(PidTagDisplayCc);
        public string? InternetMessageId => Text(PidTagInternetMessageId);

        /// <summary>UTC: the time the client sent it, else the time it was delivered.</summary>
        public DateTime? Date
        {
            get
            {
                ulong t = 0;
                var ptr = _item.Ptr;
                if (Pff.Run((ref IntPtr e) => Pff.libpff_message_get_client_submit_time(ptr, out t, ref e)) && t != 0
                    || Pff.Run((ref IntPtr e) => Pff.libpff_message_get_delivery_time(ptr, out t, ref e)) && t != 0)
                    return DateTime.FromFileTimeUtc((long)t);
                return null;
            }
        }

        public bool HasAttachments => ((Pff.Int32(_item.Ptr, 0, PidTagMessageFlags) ?? 0) & MsgFlagHasAttach) != 0;
        public bool IsRead => ((Pff.Int32(_item.Ptr, 0, PidTagMessageFlags) ?? 0) & MsgFlagRead) != 0;
        public bool IsEncryptedOrSigned => Text(PidTagMessageClass)?.StartsWith("IPM.Note.SMIME", StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>The native-body property picks the body; without it HTML comes first, then RTF, then plain.</summary>
        public XstMessageBody? Body
        {
            get
            {
                var order = (Pff.Int32(_item.Ptr, 0, PidTagNativeBody) ?? 0) switch
                {
                    1 => new[] { XstMessageBodyFormat.PlainText },
                    2 => [XstMessageBodyFormat.Rtf],
                    3 => [XstMessageBodyFormat.Html],
                    _ => [XstMessageBodyFormat.Html, XstMessageBodyFormat.Rtf, XstMessageBodyFormat.PlainText],
                };
                foreach (var format in order)
                    if (ReadBody(format) is { } text) return new XstMessageBody(format, text);
                return null;
            }
        }

        private string? ReadBody(XstMessageBodyFormat format)
        {
            var ptr = _item.Ptr;
            switch (format)
            {
                case XstMessageBodyFormat.Html:
                    var html = Pff.Bytes(ptr, Pff.libpff_message_get_html_body_size, Pff.libpff_message_get_html_body);
                    return html == null ? null : HtmlEncoding().GetString(html);
                case XstMessageBodyFormat.Rtf:
                    var rtf = Pff.Bytes(ptr, Pff.libpff_message_get_rtf_body_size, Pff.libpff_message_get_rtf_body);
                    return rtf == null ? null : Encoding.Latin1.GetString(rtf);
                default:
                    var plain = Pff.Bytes(ptr, Pff.libpff_message_get_plain_text_body_size, Pff.libpff_message_get_plain_text_body);
                    return plain == null ? null : Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>The message's internet code page, else UTF-8.</summary>
        private Encoding HtmlEncoding()
        {
            try { return Pff.Int32(_item.Ptr, 0, PidTagInternetCodepage) is { } cp and > 0 ? Encoding.GetEncoding((int)cp) : Encoding.UTF8; }
            catch (Exception e) when (e is ArgumentException or NotSupportedException) { return Encoding.UTF8; }
        }

        public IEnumerable<XstAttachment> Attachments
        {
            get
            {
                int count = 0;
                var ptr = _item.Ptr;
                Pff.Run((ref IntPtr e) => Pff.libpff_message_get_number_of_attachments(ptr, out count, ref e));
                return Enumerable.Range(0, count).Select(i => new XstAttachment(new PffItem(_item,
                    (IntPtr m, ref IntPtr a, ref IntPtr e) => Pff.libpff_message_get_attachment(m, i, ref a, ref e)))).ToList();
            }
        }

        public XstRecipients Recipients => new(new PffItem(_item,
            (IntPtr m, ref IntPtr r, ref IntPtr e) => Pff.libpff_message_get_recipients(m, ref r, ref e)));

        public void ClearContents() => _item.Close();

        private string? Text(uint tag) => Pff.String(_item.Ptr, 0, tag);
    }

    /// <summary>The recipient table, split by PidTagRecipientType (1 To, 2 Cc, 3 Bcc in its low bits; high bits are flags).</summary>
    public sealed class XstRecipients
    {
        private const uint PidTagRecipientType = 0x0C15;
        private readonly PffItem _table;
        internal XstRecipients(PffItem table) => _table = table;

        public IEnumerable<XstRecipient> To => OfType(1);
        public IEnumerable<XstRecipient> Cc => OfType(2);
        public IEnumerable<XstRecipient> Bcc => OfType(3);

        private IEnumerable<XstRecipient> OfType(uint type)
        {
            var ptr = _table.Ptr;
            if (ptr == IntPtr.Zero) return [];
            int rows = 0;
            Pff.Run((ref IntPtr e) => Pff.libpff_item_get_number_of_record_sets(ptr, out rows, ref e));
            return Enumerable.Range(0, rows)
                .Where(i => (Pff.Int32(ptr, i, PidTagRecipientType) & 0x0F) == type)
                .Select(i => new XstRecipient(new XstProperties(_table, i))).ToList();
        }
    }

    public sealed class XstRecipient
    {
        internal XstRecipient(XstProperties properties) => Properties = properties;
        public XstProperties Properties { get; }
    }

    /// <summary>A file or an embedded message attached to a message.</summary>
    public sealed class XstAttachment
    {
        private const uint PidTagAttachSize = 0x0E20, PidTagAttachFilename = 0x3704,
            PidTagAttachLongFilename = 0x3707, PidTagAttachContentId = 0x3712;
        private const int TypeData = 'd', TypeItem = 'i';
        private readonly PffItem _item;

        internal XstAttachment(PffItem item) => _item = item;

        public XstProperties Properties => new(_item);
        public bool IsFile => Type == TypeData;
        public bool IsEmail => Type == TypeItem;
        public string? LongFileName => Pff.String(_item.Ptr, 0, PidTagAttachLongFilename);
        public string? FileName => Pff.String(_item.Ptr, 0, PidTagAttachFilename);
        public string? ContentId => Pff.String(_item.Ptr, 0, PidTagAttachContentId);
        public bool HasContentId => !string.IsNullOrEmpty(ContentId);

        /// <summary>The size of a file's data; for anything else the stored attachment size.</summary>
        public long Size
        {
            get
            {
                ulong size = 0;
                var ptr = _item.Ptr;
                if (IsFile && Pff.Run((ref IntPtr e) => Pff.libpff_attachment_get_data_size(ptr, out size, ref e)))
                    return (long)size;
                return Pff.Int32(ptr, 0, PidTagAttachSize) ?? 0;
            }
        }

        /// <summary>
        /// The embedded message, or null when libpff has none. libpff hands it out once for each
        /// opened attachment, so the one item is kept.
        /// </summary>
        public XstMessage? AttachedEmailMessage
        {
            get
            {
                if (!IsEmail) return null;
                _embedded ??= new PffItem(_item, (IntPtr a, ref IntPtr m, ref IntPtr e) => Pff.libpff_attachment_get_item(a, ref m, ref e));
                return _embedded.Ptr == IntPtr.Zero ? null : new XstMessage(_embedded);
            }
        }
        private PffItem? _embedded;

        /// <summary>Copies the attachment's bytes, read in chunks from its start.</summary>
        public void SaveToStream(Stream stream)
        {
            var ptr = _item.Ptr;
            Pff.Run((ref IntPtr e) => Pff.libpff_attachment_data_seek_offset(ptr, 0, 0, ref e) < 0 ? -1 : 1);
            var buffer = new byte[1 << 16];
            while (true)
            {
                nint read = 0;
                Pff.Run((ref IntPtr e) => (read = Pff.libpff_attachment_data_read_buffer(ptr, buffer, (nuint)buffer.Length, ref e)) < 0 ? -1 : 1);
                if (read == 0) break;
                stream.Write(buffer, 0, (int)read);
            }
        }

        private int Type
        {
            get
            {
                int type = 0;
                var ptr = _item.Ptr;
                Pff.Run((ref IntPtr e) => Pff.libpff_attachment_get_type(ptr, out type, ref e));
                return type;
            }
        }
    }
}
