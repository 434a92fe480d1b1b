using System.Text;

namespace PelvoTra.Services;

// Reads and writes text files the way a Windows text editor does: the byte order mark, or
// failing that whether the bytes are valid UTF-8, decides the encoding.
internal static class TextFileCodec
{
    private static readonly byte[] Utf8Bom = [0xEF, 0xBB, 0xBF];
    private static readonly byte[] Utf16LeBom = [0xFF, 0xFE];
    private static readonly byte[] Utf16BeBom = [0xFE, 0xFF];

    private const int AnsiCodePage = 1252;

    internal static DecodedText ReadFile(string path, out DateTime writeTimeUtc)
    {
        // Taken before the bytes: a write landing in between then looks like a later change
        // and is reloaded, instead of being missed.
        writeTimeUtc = File.GetLastWriteTimeUtc(path);
        byte[] bytes = File.ReadAllBytes(path);

        FileEncoding encoding =
            StartsWith(bytes, Utf8Bom) ? FileEncoding.Utf8Bom :
            StartsWith(bytes, Utf16LeBom) ? FileEncoding.Utf16Le :
            StartsWith(bytes, Utf16BeBom) ? FileEncoding.Utf16Be :
            FileEncoding.Utf8;
        string text = Decode(encoding, bytes, Preamble(encoding).Length, out bool hadInvalidBytes);
        // Without a BOM, bytes that aren't valid UTF-8 are taken for the ANSI code page rather
        // than shown as replacement characters.
        if (hadInvalidBytes && encoding == FileEncoding.Utf8)
        {
            encoding = FileEncoding.Ansi;
            text = Decode(encoding, bytes, 0, out hadInvalidBytes);
        }

        // The text keeps the file's own line endings; the detected one is what new lines get.
        return new DecodedText(text, encoding, DetectLineEnding(text), hadInvalidBytes);
    }

    internal static void WriteFile(string path, string text, FileEncoding encoding)
    {
        var target = EncodingFor(encoding);
        // What ANSI can't store becomes '?', as the save prompt warns.
        target.EncoderFallback = new EncoderReplacementFallback("?");
        byte[] preamble = Preamble(encoding);
        byte[] body = target.GetBytes(text);
        var bytes = new byte[preamble.Length + body.Length];
        preamble.CopyTo(bytes, 0);
        body.CopyTo(bytes, preamble.Length);
        File.WriteAllBytes(path, bytes);
    }

    // Only ANSI can refuse: the Unicode encodings store every character.
    internal static bool CanEncode(string text, FileEncoding encoding)
    {
        if (encoding != FileEncoding.Ansi) return true;
        try
        {
            var strict = EncodingFor(encoding);
            strict.EncoderFallback = EncoderFallback.ExceptionFallback;
            strict.GetByteCount(text);
            return true;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    // The first line ending decides, so a large file is not scanned to its end; a text without
    // one gets Windows' CRLF.
    internal static LineEnding DetectLineEnding(string text)
    {
        int index = text.IndexOfAny(['\r', '\n']);
        if (index < 0) return LineEnding.CrLf;
        if (text[index] == '\n') return LineEnding.Lf;
        return index + 1 < text.Length && text[index + 1] == '\n' ? LineEnding.CrLf : LineEnding.Cr;
    }

    internal static string DisplayName(FileEncoding encoding) => encoding switch
    {
        FileEncoding.Utf8 => "UTF-8",
        FileEncoding.Utf8Bom => "UTF-8 with BOM",
        FileEncoding.Utf16Le => "UTF-16 LE",
        FileEncoding.Utf16Be => "UTF-16 BE",
        _ => "ANSI",
    };

    internal static string DisplayName(LineEnding lineEnding) => lineEnding switch
    {
        LineEnding.Lf => "LF",
        LineEnding.Cr => "CR",
        _ => "CRLF",
    };

    private static bool StartsWith(byte[] bytes, byte[] prefix) =>
        bytes.Length >= prefix.Length && bytes.Take(prefix.Length).SequenceEqual(prefix);

    private static byte[] Preamble(FileEncoding encoding) => encoding switch
    {
        FileEncoding.Utf8Bom => Utf8Bom,
        FileEncoding.Utf16Le => Utf16LeBom,
        FileEncoding.Utf16Be => Utf16BeBom,
        _ => [],
    };

    // A strict decode finds out whether any byte is invalid; only then is it decoded again
    // with U+FFFD in place of those bytes.
    private static string Decode(FileEncoding encoding, byte[] bytes, int offset, out bool hadInvalidBytes)
    {
        var strict = EncodingFor(encoding);
        strict.DecoderFallback = DecoderFallback.ExceptionFallback;
        try
        {
            hadInvalidBytes = false;
            return strict.GetString(bytes, offset, bytes.Length - offset);
        }
        catch (DecoderFallbackException)
        {
            var lenient = EncodingFor(encoding);
            lenient.DecoderFallback = new DecoderReplacementFallback("\uFFFD");
            hadInvalidBytes = true;
            return lenient.GetString(bytes, offset, bytes.Length - offset);
        }
    }

    // A writable copy, so each caller sets its own fallbacks. The BOM is handled by ReadFile and
    // WriteFile themselves, not left to the Encoding object.
    private static Encoding EncodingFor(FileEncoding encoding)
    {
        Encoding shared = encoding switch
        {
            FileEncoding.Utf16Le => Encoding.Unicode,
            FileEncoding.Utf16Be => Encoding.BigEndianUnicode,
            FileEncoding.Ansi => Encoding.GetEncoding(AnsiCodePage),
            _ => Encoding.UTF8,
        };
        return (Encoding)shared.Clone();
    }
}
