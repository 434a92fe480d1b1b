namespace PelvoTra.Services;

// The encodings a file is read and saved in, as a Windows text editor offers them.
internal enum FileEncoding
{
    Utf8,
    Utf8Bom,
    Utf16Le,
    Utf16Be,
    Ansi,
}

internal enum LineEnding
{
    CrLf,
    Lf,
    Cr,
}

internal sealed record DecodedText(string Text, FileEncoding Encoding, LineEnding LineEnding, bool HadInvalidBytes);
