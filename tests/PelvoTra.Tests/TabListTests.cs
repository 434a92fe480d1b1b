using PelvoTra.Controls;
using PelvoTra.Models;

namespace PelvoTra.Tests;

public sealed class TabListTests : IDisposable
{
    private readonly Form form = new();
    private readonly FlickerFreeTabControl tabControl = new() { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed };
    private readonly TabList tabs;

    public TabListTests()
    {
        form.Controls.Add(tabControl);
        form.Show();
        tabs = new TabList(tabControl);
    }

    public void Dispose() => form.Dispose();

    private DocumentTab Add(string name, string? path = null) => tabs.Add(path, name, Color.White, showCloseBox: false);

    [Fact]
    public void MovedTabKeepsItsPlaceInTheListAndStaysSelected()
    {
        foreach (var name in new[] { "A", "B", "C", "D" })
            Add(name);
        var a = tabs.At(0)!;
        tabs.Select(a);

        tabs.Move(0, 2);

        // The list follows the pages, which the session saves and Ctrl+1..9 select by.
        Assert.Equal(new[] { "B", "C", "A", "D" }, tabs.All.Select(t => t.DisplayName));
        Assert.Equal(2, tabs.IndexOf(a));
        // The dragged tab is still the one shown after the pages shifted around it.
        Assert.Same(a, tabs.Active);

        tabs.Move(3, 0);
        Assert.Equal(new[] { "D", "B", "C", "A" }, tabs.All.Select(t => t.DisplayName));
    }

    [Fact]
    public void FindByPathMatchesAnySpellingOfTheSameFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "PelvoTra.Tests");
        var notes = Add(string.Empty, Path.Combine(folder, "Notes.txt"));
        Add("Untitled 1");

        // Relative parts are resolved and case is ignored, as Windows file names are.
        Assert.Same(notes, tabs.FindByPath(Path.Combine(folder, "sub", "..", "NOTES.TXT")));
        Assert.Null(tabs.FindByPath(Path.Combine(folder, "Other.txt")));
    }
}
