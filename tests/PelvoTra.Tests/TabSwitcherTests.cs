/*
 * Opens three files in a main form built on a temporary folder, then opens the tab switcher
 * through its private handler. It types a filter, sends Enter through OnKeyDown, and checks that
 * the one remaining item's tab is selected and that the switcher is disposed.
 */
using System.Reflection;
using PelvoTra.Controls;

namespace PelvoTra.Tests;

public sealed class TabSwitcherTests
{
    [Fact]
    public void ChoosingANarrowedItemSelectsThatTab()
    {
        using var folder = new TempFolder();
        using var form = folder.StartMainForm();
        Assert.True(form.OpenFiles(new[] { "alpha.txt", "beta.txt", "gamma.txt" }.Select(name => folder.WriteFile(name, name)).ToArray()));

        // As Ctrl+Shift+A and the toolbar's search button open it.
        typeof(MainForm).GetMethod("ShowTabSwitcher", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, null);
        var switcher = Application.OpenForms.OfType<TabSwitcher>().Single();
        switcher.Controls.OfType<TextBox>().Single().Text = "BETA";
        // The uppercase filter must leave exactly one of the lowercase names, so the narrowing has
        // to ignore case.
        Assert.Single(switcher.Controls.OfType<ListBox>().Single().Items);
        // The Enter key, as the form's key preview passes it on.
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(switcher, new object[] { new KeyEventArgs(Keys.Enter) });

        var beta = form.OpenTabs.Single(t => Path.GetFileName(t.FilePath) == "beta.txt");
        // The tab's parent TabControl is cast and asked for its SelectedTab.
        Assert.Same(beta.TabPage, ((TabControl)beta.TabPage.Parent!).SelectedTab);
        Assert.True(switcher.IsDisposed);
        form.Close();
    }
}
