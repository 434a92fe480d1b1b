using PelvoTra.Services;

namespace PelvoTra.Tests;

// FileEncoding and LineEnding are internal, so the public theories take them as object.
public class TextFileCodecTests
{
    // A byte order mark decides; without one, valid UTF-8 is UTF-8 and anything else ANSI.
    [Theory]
    [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x61, 0xC3, 0xA9 }, FileEncoding.Utf8Bom)]
    [InlineData(new byte[] { 0xFF, 0xFE, 0x61, 0x00, 0xE9, 0x00 }, FileEncoding.Utf16Le)]
    [InlineData(new byte[] { 0xFE, 0xFF, 0x00, 0x61, 0x00, 0xE9 }, FileEncoding.Utf16Be)]
    [InlineData(new byte[] { 0x61, 0xC3, 0xA9 }, FileEncoding.Utf8)]
    [InlineData(new byte[] { 0x61, 0xE9 }, FileEncoding.Ansi)]
    public void ReadFileChoosesTheEncodingFromTheBytes(byte[] bytes, object expected)
    {
        using var folder = new TempFolder();
        string path = Path.Combine(folder.Root, "file.txt");
        File.WriteAllBytes(path, bytes);

        var decoded = TextFileCodec.ReadFile(path, out var writeTimeUtc);

        Assert.Equal(expected, decoded.Encoding);
        Assert.Equal("aé", decoded.Text);
        Assert.False(decoded.HadInvalidBytes);
        Assert.Equal(File.GetLastWriteTimeUtc(path), writeTimeUtc);
    }

    // With a UTF-8 BOM the file stays UTF-8: a bad byte becomes U+FFFD instead of making it ANSI.
    [Fact]
    public void InvalidBytesBecomeReplacementCharacters()
    {
        using var folder = new TempFolder();
        string path = Path.Combine(folder.Root, "file.txt");
        File.WriteAllBytes(path, [0xEF, 0xBB, 0xBF, 0x61, 0xFF, 0x62]);

        var decoded = TextFileCodec.ReadFile(path, out _);

        Assert.Equal(FileEncoding.Utf8Bom, decoded.Encoding);
        Assert.Equal("a\uFFFDb", decoded.Text);
        Assert.True(decoded.HadInvalidBytes);
    }

    // Each encoding reads back as itself, and the text keeps its mixed line endings.
    [Theory]
    [InlineData(FileEncoding.Utf8)]
    [InlineData(FileEncoding.Utf8Bom)]
    [InlineData(FileEncoding.Utf16Le)]
    [InlineData(FileEncoding.Utf16Be)]
    [InlineData(FileEncoding.Ansi)]
    public void WrittenFileReadsBackUnchanged(object encoding)
    {
        using var folder = new TempFolder();
        string path = Path.Combine(folder.Root, "file.txt");
        const string text = "café €\r\nsecond\nthird";

        TextFileCodec.WriteFile(path, text, (FileEncoding)encoding);
        var decoded = TextFileCodec.ReadFile(path, out _);

        Assert.Equal(encoding, decoded.Encoding);
        Assert.Equal(text, decoded.Text);
    }

    [Fact]
    public void OnlyAnsiRefusesCharactersItCannotStore()
    {
        Assert.True(TextFileCodec.CanEncode("café €", FileEncoding.Ansi));
        Assert.False(TextFileCodec.CanEncode("日本", FileEncoding.Ansi));
        Assert.True(TextFileCodec.CanEncode("日本", FileEncoding.Utf8));
    }

    // The first line ending decides; a text without one gets CRLF.
    [Theory]
    [InlineData("a\r\nb\nc", LineEnding.CrLf)]
    [InlineData("a\nb\r\nc", LineEnding.Lf)]
    [InlineData("a\rb\r\n", LineEnding.Cr)]
    [InlineData("a\r", LineEnding.Cr)]
    [InlineData("one line", LineEnding.CrLf)]
    public void DetectLineEndingTakesTheFirst(string text, object expected)
    {
        Assert.Equal(expected, TextFileCodec.DetectLineEnding(text));
    }
}
