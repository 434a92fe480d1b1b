using PelvoTra.Services;

namespace PelvoTra.Tests;

public class SyntaxLanguagesTests
{
    // The extension decides, in any case; no path or an unknown extension is plain text.
    [Theory]
    [InlineData("a.JSON", "JSON")]
    [InlineData("b.md", "Markdown")]
    [InlineData("c.cs", "C#")]
    [InlineData("d.xml", "XML/HTML")]
    [InlineData("e.ps1", "PowerShell")]
    [InlineData("f.xyz", "Plain Text")]
    [InlineData("Makefile", "Plain Text")]
    [InlineData(null, "Plain Text")]
    public void ForFileChoosesByExtension(string? path, string expected)
    {
        Assert.Equal(expected, SyntaxLanguages.ForFile(path).Name);
    }
}
