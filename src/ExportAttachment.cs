/*
 * Holds one attachment to export: its name, whether it is a message, and a callback that writes
 * its content to a stream.
 */
using System;
using System.IO;

namespace MailboxRescue.Core;

/// <summary>
/// The content is produced only when Write is called with a destination stream.
/// </summary>
internal sealed record ExportAttachment(string Name, bool IsMessage, Action<Stream> Write);
