/*
 * Starts MainForm over a temporary folder and checks what the user sees when it joins tabs, files
 * and the session together. Private members are reached through Call, Field and Set. The tests
 * cover untitled numbering, closing and reopening tabs, and saving in a file's own encoding and
 * line ending. They also cover restoring the session and unsaved edits on a second start,
 * following an external rewrite, full screen, and the status bar. Each test closes its form before
 * returning, and the folder shared by the instance is deleted in Dispose.
 */
using System.Text;
using PelvoTra.Services;

namespace PelvoTra.Tests;

// The jobs MainForm joins together: tabs, saving and the session.
public sealed class MainFormTests : IDisposable
{
    private readonly TempFolder folder = new();

    /// <summary>
    /// Runs after each test, once its form has been closed and disposed.
    /// </summary>
    public void Dispose() => folder.Dispose();

    [Fact]
    public void UntitledTabsTakeTheLowestFreeNumber()
    {
        using var form = folder.StartMainForm();
        form.Call("NewTab");
        form.Call("NewTab");
        var second = form.OpenTabs[1];
        Assert.Equal(new[] { "Untitled 1", "Untitled 2", "Untitled 3" }, form.OpenTabs.Select(t => t.DisplayName));

        // Closing "Untitled 2" frees number 2. The next new tab reuses it as the lowest free
        // number, although it is appended after "Untitled 3".
        form.Call("CloseTab", second, true);
        form.Call("NewTab");
        Assert.Equal(new[] { "Untitled 1", "Untitled 3", "Untitled 2" }, form.OpenTabs.Select(t => t.DisplayName));
        form.Close();
    }

    [Fact]
    public void DirtyTabClosesWithoutAPromptWhenToldNotToAsk()
    {
        using var form = folder.StartMainForm();
        form.Call("NewTab");
        var tab = form.OpenTabs[1];
        tab.Editor.Text = "unsaved";
        Assert.True(tab.IsDirty);

        // With false, CloseTab closes the dirty tab without asking and returns true. Its editor is
        // disposed with it.
        Assert.True((bool)form.Call("CloseTab", tab, false)!);
        Assert.DoesNotContain(tab, form.OpenTabs);
        Assert.True(tab.Editor.IsDisposed);
        form.Close();
    }

    [Fact]
    public void ClosingTheSelectedTabShowsTheNeighbourThatTakesItsPlace()
    {
        using var form = folder.StartMainForm(folder.WriteFile("a.txt", "a"), folder.WriteFile("b.txt", "b"), folder.WriteFile("c.txt", "c"));
        // b.txt is the selected tab at index 1. Once it closes, c.txt moves into index 1, and the
        // title, visible page and focus must all switch to it.
        form.Call("SelectTabByIndex", 1);
        form.Call("CloseTab", form.OpenTabs[1], true);

        var third = form.OpenTabs[1];
        Assert.Equal("c.txt - PelvoTra", form.Text);
        Assert.True(third.TabPage.Visible);
        Assert.Same(third.Editor, form.ActiveControl);
        form.Close();
    }

    [Fact]
    public void SaveWritesTheFileBackInItsOwnEncoding()
    {
        string path = Path.Combine(folder.Root, "be.txt");
        // FE FF is the UTF-16 big-endian byte order mark. The umlaut and ß make any other encoding
        // produce different bytes.
        File.WriteAllBytes(path, new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes("Grüße\r\n")).ToArray());
        using var form = folder.StartMainForm(path);
        var tab = form.OpenTabs.Single();
        Assert.Equal(FileEncoding.Utf16Be, tab.Encoding);

        tab.Editor.Text += "mehr";
        Assert.True(form.SaveTab(tab));

        Assert.False(tab.IsDirty);
        // The saved file must start with the same mark and keep big-endian UTF-16.
        Assert.Equal(new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes("Grüße\r\nmehr")), File.ReadAllBytes(path));
        form.Close();
    }

    [Fact]
    public void NextStartBringsBackTheSessionAndUnsavedEditsFromTheirBackup()
    {
        string first = folder.WriteFile("first.txt", "one\ntwo\n");
        string second = folder.WriteFile("second.txt", "2");
        using (var form = folder.StartMainForm(first, second))
        {
            var tab = form.OpenTabs[0];
            // The edit is not saved. The caret, zoom, word wrap, dark mode and the second tab's
            // selection are all set before Close, which stores the session.
            tab.Editor.Text = "one\ntwo\nthree\n";
            tab.Editor.GotoPosition(5);
            tab.Editor.Zoom = 3;
            form.Field<ToolStripButton>("btnWordWrap").Checked = true;
            form.Field<ToolStripButton>("btnDarkMode").Checked = true;
            form.Call("SelectTabByIndex", 1);
            form.Close();
        }

        using var restored = folder.StartMainForm();
        Assert.Equal(new[] { first, second }, restored.OpenTabs.Select(t => t.FilePath));
        var edited = restored.OpenTabs[0];
        Assert.Equal("one\ntwo\nthree\n", edited.Editor.Text);
        Assert.True(edited.IsDirty);
        // The file on disk still holds the old text, so the restored edit and its dirty flag came
        // from the backup.
        Assert.Equal("one\ntwo\n", File.ReadAllText(first));
        Assert.Equal(5, edited.Editor.CurrentPosition);
        Assert.Equal(3, edited.Editor.Zoom);
        // first.txt uses only "\n", so the restored tab keeps LF line endings.
        Assert.Equal(ScintillaNET.Eol.Lf, edited.Editor.EolMode);
        Assert.Equal(ScintillaNET.WrapMode.Word, edited.Editor.WrapMode);
        Assert.True(restored.Field<ToolStripButton>("btnDarkMode").Checked);
        // Index 1 is the second tab, the one selected at close.
        Assert.Equal(1, ((TabControl)edited.TabPage.Parent!).SelectedIndex);
        restored.Close();
    }

    [Fact]
    public void ReopenClosedTabBringsBackTheLastClosedFirst()
    {
        string a = folder.WriteFile("a.txt", "a"), b = folder.WriteFile("b.txt", "b");
        using var form = folder.StartMainForm(a, b);
        // Index 0 is closed twice, first a.txt and then b.txt. Reopening returns b first, then a,
        // each appended at the end.
        form.Call("CloseTab", form.OpenTabs[0], true);
        form.Call("CloseTab", form.OpenTabs[0], true);

        form.Call("ReopenClosedTab");
        Assert.Equal(new[] { b }, form.OpenTabs.Select(t => t.FilePath));
        form.Call("ReopenClosedTab");
        Assert.Equal(new[] { b, a }, form.OpenTabs.Select(t => t.FilePath));
        form.Close();
    }

    [Fact]
    public void SaveAllWritesEveryDirtyTabWithAFile()
    {
        string a = folder.WriteFile("a.txt", "a"), b = folder.WriteFile("b.txt", "b");
        using var form = folder.StartMainForm(a, b);
        foreach (var tab in form.OpenTabs)
            tab.Editor.Text += "!";

        // Both tabs are dirty and have paths, so both files are written and both tabs turn clean.
        form.Call("SaveAll");
        Assert.Equal(new[] { "a!", "b!" }, new[] { a, b }.Select(File.ReadAllText));
        Assert.DoesNotContain(form.OpenTabs, t => t.IsDirty);
        form.Close();
    }

    [Fact]
    public void CloseOthersLeavesOnlyTheChosenTab()
    {
        using var form = folder.StartMainForm(folder.WriteFile("a.txt", "a"), folder.WriteFile("b.txt", "b"), folder.WriteFile("c.txt", "c"));
        var chosen = form.OpenTabs[1];
        // Setting the field directly stands for the right-click on a tab, which Close Others acts
        // on.
        form.Set("contextMenuTargetTab", chosen);

        form.Field<ToolStripMenuItem>("menuCloseOthers").PerformClick();
        Assert.Same(chosen, form.OpenTabs.Single());
        form.Close();
    }

    [Fact]
    public void ChosenLineEndingAndEncodingAreWhatSaveWrites()
    {
        // The file is written with LF. The drop-down items carry their enum value in Tag, and
        // choosing them changes what the next save writes: CRLF and a UTF-16 LE file beginning
        // with FF FE.
        string path = folder.WriteFile("a.txt", "one\ntwo");
        using var form = folder.StartMainForm(path);
        void Choose(string dropDown, object value) =>
            form.Field<ToolStripDropDownButton>(dropDown).DropDownItems.Cast<ToolStripItem>().Single(i => Equals(i.Tag, value)).PerformClick();

        Choose("ddLineEnding", LineEnding.CrLf);
        Choose("ddEncoding", FileEncoding.Utf16Le);
        Assert.True(form.SaveTab(form.OpenTabs.Single()));
        Assert.Equal(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("one\r\ntwo")), File.ReadAllBytes(path));
        form.Close();
    }

    [Fact]
    public void CleanTabFollowsItsFileWhenAnotherProgramRewritesIt()
    {
        string path = folder.WriteFile("a.txt", "old");
        using var form = folder.StartMainForm(path);
        var tab = form.OpenTabs.Single();

        File.WriteAllText(path, "new text");
        // The reload arrives asynchronously, so the test waits until the text changes. The tab
        // stays clean because its text matches the disk again.
        Ui.PumpUntil(() => tab.Editor.Text == "new text");
        Assert.Equal("new text", tab.Editor.Text);
        Assert.False(tab.IsDirty);
        form.Close();
    }

    [Fact]
    public void FullScreenHidesTheChromeAndTheSecondToggleBringsItBackAsItWas()
    {
        using var form = folder.StartMainForm();
        var tab = form.OpenTabs.Single();
        var chrome = new[] { "menuStrip", "toolStrip", "tabControl", "statusStrip" }.Select(form.Field<Control>).ToList();
        var toggle = form.Field<ToolStripMenuItem>("viewMenu").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "&Full Screen");
        // Border style and bounds are recorded so the second toggle can be checked to restore both
        // exactly.
        var before = (form.FormBorderStyle, form.Bounds);

        toggle.PerformClick();
        Assert.All(chrome, c => Assert.False(c.Visible));
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
        // The tab control is hidden, so the tab's container moves onto the form itself, and it
        // returns to its TabPage on leaving full screen.
        Assert.Same(form, tab.Container.Parent);

        toggle.PerformClick();
        Assert.All(chrome, c => Assert.True(c.Visible));
        Assert.Equal(before, (form.FormBorderStyle, form.Bounds));
        Assert.Same(tab.TabPage, tab.Container.Parent);
        form.Close();
    }

    [Fact]
    public void StatusBarFollowsTheCaretAndNamesTheTabsValues()
    {
        string path = Path.Combine(folder.Root, "a.json");
        File.WriteAllBytes(path, new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("{\r\n\"ab\": 1}")).ToArray());
        using var form = folder.StartMainForm(path);
        var editor = form.OpenTabs.Single().Editor;
        var position = form.Field<ToolStripStatusLabel>("lblPosition");

        editor.GotoPosition(5);
        Assert.Equal("Ln 2, Col 3", position.Text);
        editor.SetSelection(3, 5);
        Assert.Equal("Ln 2, Col 3  (2 selected)", position.Text);
        Assert.Equal(new[] { "JSON", "UTF-16 LE", "CRLF" },
            new[] { "ddLanguage", "ddEncoding", "ddLineEnding" }.Select(n => form.Field<ToolStripDropDownButton>(n).Text));
        form.Close();
    }
}
