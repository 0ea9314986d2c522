using System.Text;

namespace RalteLio.Protocols;

/// <summary>ASCII (text) transfers: which files are text, and line-ending conversion between the local and the network (CRLF) form.</summary>
public static class AsciiTransfer
{
    /// <summary>
    /// Entries include the leading dot. A file named only ".htaccess" has that whole name as its
    /// extension.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".text", ".log", ".csv", ".tsv", ".ini", ".cfg", ".conf", ".md", ".htm", ".html", ".css", ".js",
        ".json", ".xml", ".svg", ".php", ".asp", ".aspx", ".jsp", ".sql", ".sh", ".bat", ".cmd", ".ps1", ".py",
        ".pl", ".rb", ".c", ".h", ".cpp", ".cs", ".java", ".yml", ".yaml", ".htaccess",
    };

    /// <summary>Binary never, Ascii always, Auto by file extension.</summary>
    public static bool IsText(FileTransferMode mode, string path) => mode switch
    {
        FileTransferMode.Binary => false,
        FileTransferMode.Ascii => true,
        FileTransferMode.Auto => TextExtensions.Contains(Path.GetExtension(path)),
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>Copies input to output turning every CRLF, LF or CR into CRLF (upload) or the local line ending (download).</summary>
    public static async Task NormalizeAsync(Stream input, Stream output, bool upload, CancellationToken ct)
    {
        var newline = Encoding.ASCII.GetBytes(upload ? "\r\n" : Environment.NewLine);
        var buffer = new byte[64 * 1024];
        var converted = new MemoryStream();
        // Kept across reads so a CR at the end of one buffer and an LF at the start of the next
        // still make one line ending.
        var afterCr = false;
        int read;
        while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            converted.SetLength(0);
            foreach (var b in buffer.AsSpan(0, read))
            {
                // An LF right after a CR completes a CRLF whose line ending has already been
                // written.
                if (b == '\n' && afterCr) { afterCr = false; continue; }
                afterCr = b == '\r';
                // Upload example: "a\nb\r\nc\r" becomes "a\r\nb\r\nc\r\n".
                if (b is (byte)'\r' or (byte)'\n') { converted.Write(newline); } else { converted.WriteByte(b); }
            }
            await output.WriteAsync(converted.GetBuffer().AsMemory(0, (int)converted.Length), ct).ConfigureAwait(false);
        }
        await output.FlushAsync(ct).ConfigureAwait(false);
    }
}
