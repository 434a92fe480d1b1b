using PelvoTra.Models;
using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// The open documents, kept on the pages of the tab control: each page carries its tab, so the
/// order of the tabs is always the order of the pages.
/// </summary>
internal sealed class TabList
{
    // Trailing spaces widen a header by about the width of a close box.
    private const string CloseBoxRoom = "     ";

    private readonly FlickerFreeTabControl tabControl;

    internal TabList(FlickerFreeTabControl tabControl) => this.tabControl = tabControl;

    internal DocumentTab? Active => (tabControl.SelectedTab as DocumentPage)?.Tab;

    internal IReadOnlyList<DocumentTab> All => tabControl.TabPages.Cast<DocumentPage>().Select(p => p.Tab).ToList();

    internal int Count => tabControl.TabCount;

    internal DocumentTab? At(int index) =>
        index >= 0 && index < tabControl.TabCount ? ((DocumentPage)tabControl.TabPages[index]).Tab : null;

    internal bool Contains(DocumentTab tab) => tabControl.TabPages.Contains(tab.TabPage);

    internal int IndexOf(DocumentTab tab) => tabControl.TabPages.IndexOf(tab.TabPage);

    /// <summary>
    /// The tab bound to <paramref name="path"/>, however the path is spelled: both sides are
    /// made full paths and compared ignoring case, as Windows file names are.
    /// </summary>
    internal DocumentTab? FindByPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        return All.FirstOrDefault(t => t.FilePath != null
            && string.Equals(Path.GetFullPath(t.FilePath), fullPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <param name="showCloseBox">true widens the header for a close box; false leaves that to
    /// the tab control's own padding.</param>
    internal DocumentTab Add(string? filePath, string? untitledName, Color backColor, bool showCloseBox)
    {
        var page = new DocumentPage { BackColor = backColor, ShowCloseBox = showCloseBox };
        var container = new Panel { Dock = DockStyle.Fill, BackColor = backColor };
        var editor = new ScintillaNET.Scintilla { Dock = DockStyle.Fill };
        container.Controls.Add(editor);
        page.Controls.Add(container);

        var tab = new DocumentTab(editor, page, container, filePath, untitledName ?? string.Empty);
        page.Tab = tab;
        UpdateHeader(tab);
        tabControl.TabPages.Add(page);
        return tab;
    }

    internal void Select(DocumentTab tab) => tabControl.SelectedTab = tab.TabPage;

    internal void Remove(DocumentTab tab)
    {
        int index = IndexOf(tab);
        bool wasActive = ReferenceEquals(tab, Active);

        FileChangeWatcher.StopWatching(tab);
        tab.ReloadDebounceTimer?.Dispose();
        tab.ReloadDebounceTimer = null;

        // The neighbour that takes the closed tab's place is shown next, or the new last tab,
        // rather than wherever the tab control would jump. It is selected before the removal:
        // Mono neither shows another page nor raises SelectedIndexChanged when the selected one goes.
        if (wasActive && Count > 1)
            tabControl.SelectedIndex = index + 1 < Count ? index + 1 : index - 1;

        tabControl.TabPages.Remove(tab.TabPage);
        // Disposing the page disposes what it holds: the container and the editor in it.
        tab.TabPage.Dispose();
    }

    internal void Move(int from, int to)
    {
        var active = Active;
        tabControl.MovePage(from, to);
        // Shifting the pages can move the selection off the tab the user had.
        if (active != null)
            Select(active);
    }

    internal static void UpdateHeader(DocumentTab tab)
    {
        var page = tab.TabPage;
        page.Text = tab.DisplayName + (page is DocumentPage { ShowCloseBox: true } ? CloseBoxRoom : string.Empty);
        page.ToolTipText = tab.FilePath ?? tab.DisplayName;
    }

    private sealed class DocumentPage : TabPage
    {
        internal DocumentTab Tab { get; set; } = null!;
        internal bool ShowCloseBox { get; set; }
    }
}
