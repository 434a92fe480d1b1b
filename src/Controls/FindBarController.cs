using PelvoTra.Models;
using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// Runs each tab's find / replace bar: opening and closing it, searching as you
/// type, stepping through the matches and replacing them.
/// </summary>
internal sealed class FindBarController
{
    // Recounting scans the whole document, so edits are counted once they pause; an Undo of a
    // Replace All would otherwise rescan once per replaced match.
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 250 };
    private DocumentTab? refreshTab;

    // Replacing edits the text; those edits must not restart the count half-way through.
    private bool replacing;

    internal FindBarController()
    {
        refreshTimer.Tick += (_, _) =>
        {
            refreshTimer.Stop();
            if (refreshTab?.FindBar?.Visible == true)
                Refresh(refreshTab, moveToMatch: false);
            refreshTab = null;
        };
    }

    internal void Show(DocumentTab tab, bool dark, bool withReplace)
    {
        var bar = tab.FindBar ?? CreateBar(tab);
        bar.ApplyTheme(dark);

        var before = bar.Query;
        bar.Open(withReplace, SelectionSeed(tab.Editor));
        // A new seed has already been searched through QueryChanged; an unchanged query is
        // searched here, since Hide cleared its highlights.
        if (bar.Query == before)
            Refresh(tab, moveToMatch: true);
    }

    internal void Hide(DocumentTab tab)
    {
        if (tab.FindBar is not { Visible: true } bar)
            return;

        bar.Visible = false;
        EditorSearch.ClearHighlights(tab.Editor);
        tab.Editor.Focus();
    }

    /// <summary>
    /// Moves to the next or previous match, wrapping. False when there is nothing to look for,
    /// so the caller can hand the key on.
    /// </summary>
    internal bool Step(DocumentTab tab, bool forward)
    {
        if (tab.FindBar is not { } bar || bar.Query.IsEmpty)
            return false;

        EditorSearch.FindNext(tab.Editor, bar.Query, forward);
        // A hidden bar keeps its query for F3 but shows no highlights or count.
        if (bar.Visible)
            Refresh(tab, moveToMatch: false);
        return true;
    }

    internal void TextChanged(DocumentTab tab)
    {
        if (replacing || tab.FindBar?.Visible != true)
            return;

        refreshTab = tab;
        refreshTimer.Stop();
        refreshTimer.Start();
    }

    internal static void ApplyTheme(DocumentTab tab, bool dark) => tab.FindBar?.ApplyTheme(dark);

    private FindReplaceBar CreateBar(DocumentTab tab)
    {
        var bar = new FindReplaceBar();
        bar.QueryChanged += (_, _) => Refresh(tab, moveToMatch: true);
        bar.NextRequested += (_, _) => Step(tab, forward: true);
        bar.PrevRequested += (_, _) => Step(tab, forward: false);
        bar.ReplaceRequested += (_, _) => Replace(tab, all: false);
        bar.ReplaceAllRequested += (_, _) => Replace(tab, all: true);
        bar.CloseRequested += (_, _) => Hide(tab);

        // Docking runs from the last control added to the first, so the bar, added after the
        // editor that fills the container, takes the top edge first and the editor gets the rest.
        tab.Container.Controls.Add(bar);
        tab.FindBar = bar;
        return bar;
    }

    // Only a selection within one line makes a useful search text.
    private static string SelectionSeed(ScintillaNET.Scintilla editor)
    {
        string selected = editor.SelectedText;
        return selected.IndexOfAny(new[] { '\r', '\n' }) >= 0 ? string.Empty : selected;
    }

    private void Replace(DocumentTab tab, bool all)
    {
        var bar = tab.FindBar!;
        var query = bar.Query;
        if (query.IsEmpty)
            return;

        int replaced = 0;
        replacing = true;
        try
        {
            if (all)
                replaced = EditorSearch.ReplaceAll(tab.Editor, query, bar.ReplacementText);
            else
                EditorSearch.ReplaceCurrent(tab.Editor, query, bar.ReplacementText);
        }
        finally
        {
            replacing = false;
        }

        Refresh(tab, moveToMatch: false);
        // With nothing replaced the status keeps saying why: no results or an invalid pattern.
        if (replaced > 0)
            bar.SetStatus($"Replaced {replaced}");
    }

    /// <summary>
    /// Highlights every match and puts the count on the bar. With <paramref name="moveToMatch"/>
    /// the selection moves to the nearest match from where it starts, so the match follows the
    /// text as it is typed.
    /// </summary>
    private static void Refresh(DocumentTab tab, bool moveToMatch)
    {
        var bar = tab.FindBar!;
        var editor = tab.Editor;
        var query = bar.Query;

        var count = EditorSearch.HighlightAll(editor, query);
        if (count.InvalidPattern)
        {
            bar.SetStatus("Invalid regex", error: true);
            return;
        }
        if (query.IsEmpty)
        {
            bar.SetStatus(string.Empty);
            return;
        }
        if (count.Count == 0)
        {
            bar.SetStatus("No results");
            return;
        }

        int current = EditorSearch.CurrentMatchNumber(editor, query);
        if (current == 0 && moveToMatch)
        {
            int start = editor.SelectionStart;
            editor.SetSelection(start, start);
            EditorSearch.FindNext(editor, query, forward: true);
            current = EditorSearch.CurrentMatchNumber(editor, query);
        }

        // 0 means the selection is not a match, e.g. after an edit in the editor.
        if (current > 0)
            bar.SetStatus($"{current} of {count.Count}");
        else
            bar.SetStatus(count.Count == 1 ? "1 result" : $"{count.Count} results");
    }
}
