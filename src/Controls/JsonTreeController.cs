using System;
using System.Drawing;
using System.Windows.Forms;
using PelvoTra.Models;
using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// Everything around the JSON Viewer panel: opening and closing it,
/// re-parsing as you type, and theming.
/// </summary>
internal sealed class JsonTreeController
{
    private const int SciSetSel = 2160;

    internal event Action? VisibilityChanged;

    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 500 };
    private DocumentTab? refreshTab;

    internal JsonTreeController()
    {
        // Typing fires far too often to re-parse on every keystroke.
        // The tree catches up half a second after the last change.
        refreshTimer.Tick += (_, _) =>
        {
            refreshTimer.Stop();

            // The tab may have closed its panel while the timer ran, so visibility is checked
            // again before parsing.
            if (refreshTab?.JsonTree?.Visible == true)
                Refresh(refreshTab);

            // Clearing the field drops the reference to the tab once it has been refreshed.
            refreshTab = null;
        };
    }

    internal static bool IsOpen(DocumentTab? tab) => tab?.JsonTree?.Visible == true;

    internal void Toggle(DocumentTab tab, bool darkMode)
    {
        if (IsOpen(tab))
            Hide(tab);
        else
            Show(tab, darkMode);
    }

    internal void Show(DocumentTab tab, bool darkMode)
    {
        if (tab.JsonTree is null)
        {
            var panel = new JsonTreePanel();
            panel.NodeSelected += (_, node) => SelectInEditor(tab.Editor, node);
            panel.EditorRequested += (_, _) => tab.Editor.Focus();
            panel.CloseRequested += (_, _) => Hide(tab);

            // Splitter before the panel: with DockStyle.Right the control
            // added last docks outermost, so the splitter ends up between
            // the panel and the editor.
            var splitter = new Splitter
            {
                Dock = DockStyle.Right,
                Width = 4,
                MinSize = 120,
                MinExtra = 200
            };

            tab.Container.Controls.Add(splitter);
            tab.Container.Controls.Add(panel);

            tab.JsonTree = panel;
            tab.JsonTreeSplitter = splitter;
        }

        ApplyTheme(tab, darkMode);

        // The splitter and panel are only ever created together in the block above, so the
        // splitter is non-null here.
        tab.JsonTreeSplitter!.Visible = true;
        tab.JsonTree.Visible = true;

        Refresh(tab);
        tab.JsonTree.FocusTree();
        VisibilityChanged?.Invoke();
    }

    internal void Hide(DocumentTab tab)
    {
        if (!IsOpen(tab))
            return;

        tab.JsonTree!.Visible = false;
        tab.JsonTreeSplitter!.Visible = false;

        VisibilityChanged?.Invoke();
        tab.Editor.Focus();
    }

    /// <summary>
    /// Called on every change to the document. Does nothing while the
    /// panel is closed — parsing on every keystroke just to keep a hidden
    /// tree current would be waste.
    /// </summary>
    internal void TextChanged(DocumentTab tab)
    {
        if (!IsOpen(tab))
            return;

        refreshTab = tab;
        // Restarting the timer on each change pushes the parse to 500 ms after the last keystroke.
        refreshTimer.Stop();
        refreshTimer.Start();
    }

    internal static void ApplyTheme(DocumentTab tab, bool darkMode)
    {
        tab.JsonTree?.ApplyTheme(darkMode);

        if (tab.JsonTreeSplitter is not null)
            tab.JsonTreeSplitter.BackColor = darkMode
                ? ThemeColors.DarkChrome
                : Color.FromArgb(225, 225, 225);
    }

    private static void Refresh(DocumentTab tab)
    {
        var root = JsonTree.Parse(tab.Editor.Text, out var error);
        tab.JsonTree!.Show(root, error);
    }

    /// <summary>
    /// Selects a node's text in the editor, with the caret at its start.
    /// </summary>
    internal static void SelectInEditor(ScintillaNET.Scintilla editor, JsonNode node)
    {
        // SCI_SETSEL takes the anchor, then the caret. Passing End first puts the caret at the
        // node's start and scrolls it into view.
        editor.DirectMessage(SciSetSel, new IntPtr(node.End), new IntPtr(node.Start));
    }
}
