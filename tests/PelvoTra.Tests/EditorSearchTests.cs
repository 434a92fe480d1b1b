/*
 * Runs the EditorSearch helpers against the Scintilla editor of the first tab of a freshly started
 * MainForm in its own temporary folder. The tests cover how match case and whole word cut the
 * count, how a backward search wraps, and how empty regex matches move forward. Dispose closes the
 * form and then deletes the folder.
 */
using PelvoTra.Services;

namespace PelvoTra.Tests;

// EditorSearch's rules, run through the editor as the program creates it for a tab.
public sealed class EditorSearchTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly MainForm form;
    private readonly ScintillaNET.Scintilla editor;

    public EditorSearchTests()
    {
        form = folder.StartMainForm();
        editor = form.OpenTabs[0].Editor;
    }

    public void Dispose()
    {
        form.Close();
        form.Dispose();
        folder.Dispose();
    }

    /// <summary>
    /// Start and end as one tuple, so a single assert checks the whole selection.
    /// </summary>
    private (int, int) Selection => (editor.SelectionStart, editor.SelectionEnd);

    /// <summary>
    /// "Cat cat category" has three case-insensitive hits. Match case drops "Cat" and leaves 2, and
    /// whole word drops "category" and leaves 2.
    /// </summary>
    [Theory]
    [InlineData(false, false, 3)]
    [InlineData(true, false, 2)]
    [InlineData(false, true, 2)]
    public void MatchCaseAndWholeWordNarrowTheCount(bool matchCase, bool wholeWord, int expected)
    {
        editor.Text = "Cat cat category";
        Assert.Equal(new MatchCount(expected, false), EditorSearch.HighlightAll(editor, new SearchQuery("cat", matchCase, wholeWord, false)));
    }

    [Fact]
    public void BackwardSearchFindsTheMatchBeforeTheCaretThenWrapsToTheLast()
    {
        editor.Text = "cat dog cat dog";
        // The caret sits at 8, between the first dog (4–7) and the second (12–15). Stepping back
        // finds 4–7 first. From there nothing lies before it, so the next step wraps to the last
        // match.
        editor.SetSelection(8, 8);
        var query = new SearchQuery("dog", false, false, false);

        Assert.True(EditorSearch.FindNext(editor, query, forward: false));
        Assert.Equal((4, 7), Selection);
        Assert.True(EditorSearch.FindNext(editor, query, forward: false));
        Assert.Equal((12, 15), Selection);
    }

    [Fact]
    public void EmptyRegexMatchMovesOnInsteadOfStayingPut()
    {
        editor.Text = "ab";
        editor.SetSelection(0, 0);
        // "x*" matches the empty string at every position. The empty match at the caret is
        // skipped, so steps land on 1 and then 2. HighlightAll counts positions 0, 1 and 2 of
        // "ab", which is 3.
        var query = new SearchQuery("x*", false, false, true);

        Assert.True(EditorSearch.FindNext(editor, query, forward: true));
        Assert.Equal((1, 1), Selection);
        Assert.True(EditorSearch.FindNext(editor, query, forward: true));
        Assert.Equal((2, 2), Selection);
        Assert.Equal(new MatchCount(3, false), EditorSearch.HighlightAll(editor, query));
    }
}
