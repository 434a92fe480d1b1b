/*
 * Drives the find and replace bar through the FindBarController that MainForm keeps in its private
 * findBar field, reached by reflection. Results are read from the bar's own child controls: both
 * text rows, the toggles found by caption, and its single status label. The tests check match
 * counts, stepping with wrap-around, regex group replacement undone in one step, and the message
 * for a pattern that is not a valid regex.
 */
using System.Reflection;
using PelvoTra.Controls;

namespace PelvoTra.Tests;

public sealed class FindBarTests : IDisposable
{
    private readonly TempFolder folder = new();
    private readonly MainForm form;
    // The one controller MainForm's shortcuts and Edit menu drive.
    private readonly FindBarController controller;

    public FindBarTests()
    {
        form = folder.StartMainForm();
        // If the field is renamed or has another type, this line throws, and every test in the
        // class fails in its constructor.
        controller = (FindBarController)typeof(MainForm).GetField("findBar", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
    }

    public void Dispose()
    {
        form.Close();
        form.Dispose();
        folder.Dispose();
    }

    // The bar's boxes and toggles, reached as the user reaches them.
    private static TextBox Box(FindReplaceBar bar, int row) =>
        bar.Controls.OfType<Panel>().ElementAt(row).Controls.OfType<TextBox>().Single();
    /// <summary>
    /// Single throws unless exactly one CheckBox carries the caption, so a duplicate caption fails
    /// the test here rather than toggling the wrong option.
    /// </summary>
    private static CheckBox Toggle(FindReplaceBar bar, string text) => bar.Controls.OfType<CheckBox>().Single(c => c.Text == text);
    private static string Status(FindReplaceBar bar) => bar.Controls.OfType<Label>().Single().Text;

    [Fact]
    public void FindsCountsStepsAndReplacesAllWithGroupsInOneUndoStep()
    {
        var tab = form.OpenTabs[0];
        tab.Editor.Text = "a1 b22 a3";
        controller.Show(tab, dark: false, withReplace: true);
        var bar = tab.FindBar!;
        // Nothing to find yet, so F3 goes on to the focused control.
        Assert.False(controller.Step(tab, forward: true));

        // With regex off, "a(\d)" is searched as literal text and does not occur. Turning ".*" on
        // reruns the search, which now finds a1 and a3 with the first one current. Two steps
        // forward reach 2 of 2 and then wrap back to 1.
        Box(bar, 0).Text = @"a(\d)";
        Assert.Equal("No results", Status(bar));
        Toggle(bar, ".*").Checked = true;
        Assert.Equal("1 of 2", Status(bar));
        Assert.True(controller.Step(tab, forward: true));
        Assert.Equal("2 of 2", Status(bar));
        controller.Step(tab, forward: true);
        Assert.Equal("1 of 2", Status(bar));

        // $1 is the captured digit, so a1 becomes <1> and a3 becomes <3>, while b22 does not
        // match.
        Box(bar, 1).Text = "<$1>";
        bar.Controls.OfType<Button>().Single(b => b.Text == "Replace All").PerformClick();
        Assert.Equal("<1> b22 <3>", tab.Editor.Text);
        Assert.Equal("Replaced 2", Status(bar));

        // One Undo restores the original text, so both replacements went into a single undo step.
        tab.Editor.Undo();
        Assert.Equal("a1 b22 a3", tab.Editor.Text);
    }

    [Fact]
    public void UnfinishedRegexSaysSoRatherThanNoResults()
    {
        var tab = form.OpenTabs[0];
        tab.Editor.Text = "(a) b";
        controller.Show(tab, dark: false, withReplace: false);
        var bar = tab.FindBar!;

        Toggle(bar, ".*").Checked = true;
        // The regex toggle is on before typing, so "(a" is parsed as a pattern with an open group
        // and is not treated as a search with no hits.
        Box(bar, 0).Text = "(a";
        Assert.Equal("Invalid regex", Status(bar));
    }
}
