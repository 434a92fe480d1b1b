namespace PelvoTra.Tests;

public class SyntaxLanguagesTests
{
    // The extension decides, in any case; an unknown extension or none is plain text.
    [Fact]
    public void OpenedFileTakesTheLanguageOfItsExtension()
    {
        using var folder = new TempFolder();
        using var form = folder.StartMainForm(folder.WriteFile("a.JSON", "{}"), folder.WriteFile("f.xyz", ""), folder.WriteFile("Makefile", ""));
        Assert.Equal(new[] { "JSON", "Plain Text", "Plain Text" }, form.OpenTabs.Select(t => t.Language.Name));
        form.Close();
    }
}
