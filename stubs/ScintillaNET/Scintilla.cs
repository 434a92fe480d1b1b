// Stand-in for ScintillaNET's Scintilla control, whose real version needs Windows' native
// Scintilla. A multi-line TextBox shows the text and handles the caret, mouse and scrolling;
// this class keeps the document itself, its undo history, save point and line endings, and
// makes every edit (typing, Enter, Backspace, Delete, clipboard, undo) through its own code.

namespace ScintillaNET;

public partial class Scintilla : TextBox
{
    public const int InvalidPosition = -1;

    // The document. Positions are char indices into it. The TextBox shows it with every line
    // ending as a single "\n": Mono's TextBox does not break a line at a lone "\r" and gets
    // selections wrong across "\r\n", so the shown text is a view mapped line by line.
    private string text = "";
    // Where each line starts in the document and in the view; rebuilt lazily after a change.
    private readonly List<int> lineStarts = [0];
    private readonly List<int> viewLineStarts = [0];
    private int viewLength;
    private int longestLine;
    private bool linesStale;

    // Scintilla's selection has an anchor and a caret; the TextBox only has start and length.
    private int anchor, caret;
    private bool ready;
    // Above zero while this class changes the TextBox itself, so the change is not read back.
    private int viewUpdates;
    // Above zero inside BeginUndoAction..EndUndoAction and undo/redo: the view catches up at the
    // end, in one piece, instead of after every change.
    private int batchDepth;
    private bool viewStale;

    private sealed class Change(int position, string removed, string inserted)
    {
        public int Position { get; } = position;
        public string Removed { get; } = removed;
        public string Inserted { get; set; } = inserted;
    }

    private readonly List<List<Change>> undoSteps = [];
    private int undoIndex;      // how many steps are applied
    private int savePoint;      // undoIndex at the save point; -1 once it cannot be reached
    private bool reportedClean = true;
    private int undoGroupDepth;
    private bool groupOpen;     // the current undo group already has its step
    private bool typingCanMerge;

    private int version, notifiedVersion = -1, notifiedAnchor = -1, notifiedCaret = -1;
    private int zoom;
    private WrapMode wrapMode;
    private int charWidth = 8;

    public event EventHandler<ModificationEventArgs>? Insert;
    public event EventHandler<ModificationEventArgs>? Delete;
    public event EventHandler? SavePointLeft;
    public event EventHandler? SavePointReached;
    public event EventHandler? UpdateUI;
    public event EventHandler? ZoomChanged;

    public Scintilla()
    {
        Multiline = true;
        AutoSize = false;         // else Mono sizes the box to one line of its font
        AcceptsReturn = true;
        AcceptsTab = true;
        WordWrap = false;
        ScrollBars = ScrollBars.Both;
        MaxLength = int.MaxValue; // the TextBox default of 32767 would cut documents short
        HideSelection = false;    // find results stay visible while the find bar has focus
        ContextMenu = null;       // drops Mono's own edit menu, which would bypass the undo history
        Styles = new StyleCollection(ApplyDefaultStyle);
        Lines = new LineCollection(this);
        ready = true;
        ApplyDefaultStyle();
    }

    // ---- Text ----------------------------------------------------------------------------

    /// <summary>The document, its line endings as given. Setting it is an undoable edit.</summary>
    public new string Text
    {
        get => text;
        set
        {
            ReplaceAll(value ?? "");
            SetSelection(0, 0);
        }
    }

    public new int TextLength => text.Length;

    public new string SelectedText => text.Substring(SelectionStart, SelectionEnd - SelectionStart);

    public int GetCharAt(int position) => position >= 0 && position < text.Length ? text[position] : 0;

    /// <summary>The line ending that Enter inserts and pasted text gets.</summary>
    public Eol EolMode { get; set; } = Eol.Crlf;

    private static string EolString(Eol eol) => eol switch { Eol.Cr => "\r", Eol.Lf => "\n", _ => "\r\n" };

    /// <summary>Rewrites every line ending in the document to the given one, as one undo step.</summary>
    public void ConvertEols(Eol eol) => ReplaceAll(ConvertEndings(text, EolString(eol)));

    private static string ConvertEndings(string value, string ending) =>
        System.Text.RegularExpressions.Regex.Replace(value, "\r\n|\r|\n", ending);

    /// <summary>Replaces the whole document by changing only the span that differs.</summary>
    private void ReplaceAll(string value)
    {
        var (prefix, suffix) = CommonEnds(text, value);
        ReplaceRange(prefix, text.Length - suffix, value.Substring(prefix, value.Length - suffix - prefix));
    }

    /// <summary>
    /// Every change of the document goes through here: it records the undo step, updates the
    /// view, moves the selection along and raises Delete, Insert and the save point events.
    /// </summary>
    private void ReplaceRange(int start, int end, string insert, bool typing = false, bool undoing = false)
    {
        string removed = text.Substring(start, end - start);
        if (removed.Length == 0 && insert.Length == 0) return;
        int delta = insert.Length - removed.Length;

        if (batchDepth > 0 || viewStale)
        {
            text = string.Concat(text.Substring(0, start), insert, text.Substring(end));
            linesStale = true;
            viewStale = true;
        }
        else
        {
            // The view is patched from the start of the line before the change (a "\r" there may
            // pair with a "\n" inserted now) to the end of the last changed line.
            EnsureLines();
            int first = lineStarts[LineFromPosition(Math.Max(0, start - 1))];
            int last = LineEnd(LineFromPosition(end));
            int viewFirst = ToView(first), viewLast = ToView(last);
            string oldView = ToViewText(text.Substring(first, last - first));
            text = string.Concat(text.Substring(0, start), insert, text.Substring(end));
            linesStale = true;
            string newView = ToViewText(text.Substring(first, last + delta - first));
            if (newView != oldView) ReplaceView(viewFirst, viewLast - viewFirst, newView);
        }

        if (!undoing) Record(start, removed, insert, typing);
        anchor = Shift(anchor);
        caret = Shift(caret);
        ShowSelection();
        version++;

        if (removed.Length > 0) Delete?.Invoke(this, new ModificationEventArgs());
        if (insert.Length > 0) Insert?.Invoke(this, new ModificationEventArgs());
        if (!undoing) RaiseSavePointEvents();
        NotifyUpdateUI();

        // A position after the change moves with the text; one inside the removed text goes to
        // its start; one at the start stays put.
        int Shift(int position) =>
            position <= start ? position : position >= end ? position + delta : start;
    }

    private void ReplaceView(int start, int length, string value)
    {
        EnsureLines();
        // Mono's TextBox hangs on a line wider than about 32767 pixels, so word wrap is switched on
        // before such a line is shown (and off again, when the user asked for None, once it is gone).
        ApplyWrap(onlyOn: true);
        viewUpdates++;
        try
        {
            if (start == 0 && length == base.TextLength)
            {
                base.Text = value;
            }
            else
            {
                SelectView(start, length);
                base.SelectedText = value;
            }
        }
        finally { viewUpdates--; }
        ApplyWrap(onlyOn: false);
    }

    /// <summary>Brings the view in line with the document after a batch of changes.</summary>
    private void SyncView()
    {
        viewStale = false;
        EnsureLines();
        string expected = ToViewText(text), shown = base.Text;
        if (expected == shown) return;
        var (prefix, suffix) = CommonEnds(expected, shown);
        ReplaceView(prefix, shown.Length - suffix - prefix, expected.Substring(prefix, expected.Length - suffix - prefix));
    }

    // How many chars the two texts share at their start, and then at their end.
    private static (int Prefix, int Suffix) CommonEnds(string a, string b)
    {
        int prefix = 0, limit = Math.Min(a.Length, b.Length);
        while (prefix < limit && a[prefix] == b[prefix]) prefix++;
        int suffix = 0;
        while (suffix < limit - prefix && a[a.Length - 1 - suffix] == b[b.Length - 1 - suffix]) suffix++;
        return (prefix, suffix);
    }

    private static string ToViewText(string value) => value.Replace("\r\n", "\n").Replace('\r', '\n');

    // Text the TextBox changed by itself (a key or menu this class does not handle) is read
    // back into the document.
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (!ready || viewUpdates > 0 || batchDepth > 0 || viewStale) return;

        EnsureLines();
        string expected = ToViewText(text), shown = base.Text;
        if (expected == shown) return;
        var (prefix, suffix) = CommonEnds(expected, shown);
        int start = FromView(prefix), end = FromView(expected.Length - suffix);
        string inserted = shown.Substring(prefix, shown.Length - suffix - prefix).Replace("\n", EolString(EolMode));

        viewStale = true; // the view already shows the edit
        ReplaceRange(start, end, inserted);
        SyncView();
        MoveCaretAfterTyping(start + inserted.Length);
    }

    // ---- Lines and positions ---------------------------------------------------------------

    public new LineCollection Lines { get; }

    internal int LineCount
    {
        get
        {
            EnsureLines();
            return lineStarts.Count;
        }
    }

    internal int LineStart(int line)
    {
        EnsureLines();
        return lineStarts[Math.Clamp(line, 0, lineStarts.Count - 1)];
    }

    // The end of a line, after its line ending.
    private int LineEnd(int line) => line + 1 < lineStarts.Count ? lineStarts[line + 1] : text.Length;

    // The length of a line without its line ending; the view's lines end in one "\n".
    private int LineContentLength(int line) =>
        (line + 1 < viewLineStarts.Count ? viewLineStarts[line + 1] - 1 : viewLength) - viewLineStarts[line];

    private static readonly char[] LineEndChars = ['\r', '\n'];

    private void EnsureLines()
    {
        if (!linesStale) return;
        linesStale = false;
        lineStarts.Clear();
        viewLineStarts.Clear();
        lineStarts.Add(0);
        viewLineStarts.Add(0);
        longestLine = 0;
        int pairs = 0, index = 0;
        while ((index = text.IndexOfAny(LineEndChars, index)) >= 0)
        {
            longestLine = Math.Max(longestLine, index - lineStarts[^1]);
            if (text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
            {
                index++;
                pairs++;
            }
            index++;
            lineStarts.Add(index);
            viewLineStarts.Add(index - pairs);
        }
        longestLine = Math.Max(longestLine, text.Length - lineStarts[^1]);
        viewLength = text.Length - pairs;
    }

    public int LineFromPosition(int position)
    {
        EnsureLines();
        int index = lineStarts.BinarySearch(Math.Clamp(position, 0, text.Length));
        return index >= 0 ? index : ~index - 1;
    }

    private int ToView(int position)
    {
        int line = LineFromPosition(position);
        return viewLineStarts[line] + Math.Min(position - lineStarts[line], LineContentLength(line));
    }

    private int FromView(int position)
    {
        EnsureLines();
        int index = viewLineStarts.BinarySearch(Math.Clamp(position, 0, viewLength));
        int line = index >= 0 ? index : ~index - 1;
        return lineStarts[line] + position - viewLineStarts[line];
    }

    /// <summary>The column of a position in its line, a tab counting to the next TabWidth stop.</summary>
    public int GetColumn(int position)
    {
        int line = LineFromPosition(position);
        int start = lineStarts[line];
        int end = Math.Min(Math.Clamp(position, 0, text.Length), start + LineContentLength(line));
        int column = 0, tab = Math.Max(1, TabWidth);
        for (int index = start; index < end; index++)
            column = text[index] == '\t' ? (column / tab + 1) * tab : column + 1;
        return column;
    }

    public int CurrentLine => LineFromPosition(CurrentPosition);

    // ---- Selection -----------------------------------------------------------------------

    public new int SelectionStart
    {
        get
        {
            SyncSelectionFromView();
            return Math.Min(anchor, caret);
        }
    }

    public int SelectionEnd
    {
        get
        {
            SyncSelectionFromView();
            return Math.Max(anchor, caret);
        }
    }

    /// <summary>The caret, the end of the selection that moves.</summary>
    public int CurrentPosition
    {
        get
        {
            SyncSelectionFromView();
            return caret;
        }
    }

    public void SetSelection(int anchor, int caret)
    {
        typingCanMerge = false;
        SelectCore(anchor, caret);
    }

    private void SelectCore(int anchor, int caret)
    {
        SyncSelectionFromView();
        this.anchor = Math.Clamp(anchor, 0, text.Length);
        this.caret = Math.Clamp(caret, 0, text.Length);
        ShowSelection();
        NotifyUpdateUI();
    }

    public void GotoPosition(int position)
    {
        SetSelection(position, position);
        ScrollCaret();
    }

    // Puts the caret after typed text without ending the typing's undo step.
    private void MoveCaretAfterTyping(int position)
    {
        SelectCore(position, position);
        ScrollCaret();
    }

    public new void SelectAll() => SetSelection(0, text.Length);

    /// <summary>Scrolls the range into view (here: the caret, which FindNext puts on it).</summary>
    public void ScrollRange(int start, int end) => ScrollCaret();

    private void ScrollCaret()
    {
        if (batchDepth == 0 && !viewStale) ScrollToCaret();
    }

    private void ShowSelection()
    {
        if (!ready || batchDepth > 0 || viewStale) return;
        int start = ToView(Math.Min(anchor, caret)), end = ToView(Math.Max(anchor, caret));
        viewUpdates++;
        try { SelectView(start, end - start); }
        finally { viewUpdates--; }
    }

    // Mono's TextBox.Select gets some ranges across lines wrong, and its SelectionLength counts
    // line breaks more than once; setting SelectionStart and then SelectionLength is reliable, and
    // SelectedText gives the true length. The raw pair is kept only to notice a change cheaply.
    private (int Start, int RawLength) seenViewSelection;

    private void SelectView(int start, int length)
    {
        base.SelectionLength = 0;
        base.SelectionStart = start;
        base.SelectionLength = length;
        seenViewSelection = (base.SelectionStart, base.SelectionLength);
    }

    // The user moved the caret or selection in the TextBox: the end that moved becomes the caret.
    private void SyncSelectionFromView()
    {
        if (!ready || viewUpdates > 0 || batchDepth > 0 || viewStale) return;
        if ((base.SelectionStart, base.SelectionLength) == seenViewSelection) return;
        seenViewSelection = (base.SelectionStart, base.SelectionLength);
        int viewStart = base.SelectionStart;
        int viewEnd = viewStart + (base.SelectionLength == 0 ? 0 : base.SelectedText.Length);
        if (viewStart == ToView(Math.Min(anchor, caret)) && viewEnd == ToView(Math.Max(anchor, caret))) return;

        int start = FromView(viewStart), end = FromView(viewEnd);
        typingCanMerge = false;
        if (start == end) (anchor, caret) = (start, start);
        else if (start == anchor) caret = end;
        else if (end == anchor) caret = start;
        else if (start == Math.Min(anchor, caret)) (anchor, caret) = (start, end);
        else if (end == Math.Max(anchor, caret)) (anchor, caret) = (end, start);
        else (anchor, caret) = (start, end);
    }

    private void NotifyUpdateUI()
    {
        if (batchDepth > 0 || (version == notifiedVersion && anchor == notifiedAnchor && caret == notifiedCaret)) return;
        (notifiedVersion, notifiedAnchor, notifiedCaret) = (version, anchor, caret);
        UpdateUI?.Invoke(this, EventArgs.Empty);
    }

    protected override void WndProc(ref Message m)
    {
        if (ZoomByWheel(m)) return;
        base.WndProc(ref m);
        // Keys and mouse messages can move the TextBox's caret or selection.
        if (m.Msg is >= 0x0100 and <= 0x0109 or >= 0x0200 and <= 0x020E)
        {
            SyncSelectionFromView();
            NotifyUpdateUI();
        }
    }

    // ---- Editing -------------------------------------------------------------------------

    /// <summary>Deletes the selection.</summary>
    public new void Clear()
    {
        if (!ReadOnly) TypeText("");
    }

    public new void Copy()
    {
        string selected = SelectedText;
        if (selected.Length > 0) Clipboard.SetText(selected);
    }

    public new void Cut()
    {
        if (ReadOnly || SelectionStart == SelectionEnd) return;
        Copy();
        Clear();
    }

    public new void Paste()
    {
        if (!CanPaste) return;
        string pasted = Clipboard.GetText();
        TypeText(PasteConvertEndings ? ConvertEndings(pasted, EolString(EolMode)) : pasted);
    }

    public bool CanPaste => !ReadOnly && Clipboard.ContainsText();

    // Replaces the selection as typing does, leaving the caret after the new text.
    private void TypeText(string value, bool typing = false)
    {
        if (ReadOnly) return;
        int start = SelectionStart;
        ReplaceRange(start, SelectionEnd, value, typing);
        MoveCaretAfterTyping(start + value.Length);
    }

    // Backspace and Delete take a "\r\n" or a surrogate pair as one character.
    private void DeleteBack()
    {
        if (ReadOnly) return;
        if (SelectionStart != SelectionEnd || caret == 0)
        {
            Clear();
            return;
        }
        int start = caret - 1;
        if (start > 0 && (text[start] == '\n' && text[start - 1] == '\r' || char.IsSurrogatePair(text[start - 1], text[start])))
            start--;
        ReplaceRange(start, caret, "");
        GotoPosition(start);
    }

    private void DeleteForward()
    {
        if (ReadOnly) return;
        if (SelectionStart != SelectionEnd || caret == text.Length)
        {
            Clear();
            return;
        }
        int end = caret + 1;
        if (end < text.Length && (text[caret] == '\r' && text[end] == '\n' || char.IsSurrogatePair(text[caret], text[end])))
            end++;
        ReplaceRange(caret, end, "");
    }

    /// <summary>Ctrl+D: the current line is repeated below itself.</summary>
    private void DuplicateLine()
    {
        if (ReadOnly) return;
        int line = CurrentLine;
        int start = lineStarts[line];
        int contentEnd = start + LineContentLength(line);
        string ending = contentEnd < LineEnd(line) ? text.Substring(contentEnd, LineEnd(line) - contentEnd) : EolString(EolMode);
        ReplaceRange(contentEnd, contentEnd, ending + text.Substring(start, contentEnd - start));
    }

    // The editing keys go to OnKeyDown, not to the TextBox's own shortcuts.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) =>
        EditKey(keyData) is null && base.ProcessCmdKey(ref msg, keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || EditKey(e.KeyData) is not { } action) return;
        action();
        e.Handled = true;
        e.SuppressKeyPress = true;
    }

    private Action? EditKey(Keys keys) => keys switch
    {
        Keys.Control | Keys.Z => Undo,
        Keys.Control | Keys.Y or Keys.Control | Keys.Shift | Keys.Z => Redo,
        Keys.Control | Keys.X or Keys.Shift | Keys.Delete => Cut,
        Keys.Control | Keys.C or Keys.Control | Keys.Insert => Copy,
        Keys.Control | Keys.V or Keys.Shift | Keys.Insert => Paste,
        Keys.Control | Keys.A => SelectAll,
        Keys.Control | Keys.D => DuplicateLine,
        Keys.Enter or Keys.Shift | Keys.Enter => () => TypeText(EolString(EolMode)),
        Keys.Tab => () => TypeText(UseTabs ? "\t" : new string(' ', IndentSize - GetColumn(SelectionStart) % IndentSize)),
        Keys.Back or Keys.Shift | Keys.Back => DeleteBack,
        Keys.Delete => DeleteForward,
        _ => null,
    };

    private int IndentSize => Math.Max(1, IndentWidth > 0 ? IndentWidth : TabWidth);

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled) return;
        // All typed text goes through the document; control characters are not inserted.
        e.Handled = true;
        if (e.KeyChar >= ' ' && e.KeyChar != '\x7f') TypeText(e.KeyChar.ToString(), typing: true);
    }

    // ---- Undo history and save point ------------------------------------------------------

    private void Record(int position, string removed, string inserted, bool typing)
    {
        if (undoIndex < undoSteps.Count)
        {
            undoSteps.RemoveRange(undoIndex, undoSteps.Count - undoIndex);
            if (savePoint > undoIndex) savePoint = -1;
        }

        Change change = new(position, removed, inserted);
        if (undoGroupDepth > 0 && groupOpen)
        {
            undoSteps[^1].Add(change);
        }
        else if (typing && typingCanMerge && removed.Length == 0 && savePoint != undoIndex
            && undoSteps.Count > 0 && undoSteps[^1] is [var previous]
            && previous.Position + previous.Inserted.Length == position)
        {
            // Consecutive typed characters undo together.
            previous.Inserted += inserted;
        }
        else
        {
            undoSteps.Add([change]);
            undoIndex++;
            groupOpen = undoGroupDepth > 0;
        }
        typingCanMerge = typing;
    }

    public new bool CanUndo => !ReadOnly && undoIndex > 0;
    public bool CanRedo => !ReadOnly && undoIndex < undoSteps.Count;

    public new void Undo()
    {
        if (!CanUndo) return;
        List<Change> step = undoSteps[--undoIndex];
        int position = 0;
        batchDepth++;
        try
        {
            for (int index = step.Count - 1; index >= 0; index--)
            {
                Change change = step[index];
                ReplaceRange(change.Position, change.Position + change.Inserted.Length, change.Removed, undoing: true);
                position = change.Position + change.Removed.Length;
            }
        }
        finally { EndBatch(); }
        FinishUndoRedo(position);
    }

    public void Redo()
    {
        if (!CanRedo) return;
        List<Change> step = undoSteps[undoIndex++];
        int position = 0;
        batchDepth++;
        try
        {
            foreach (Change change in step)
            {
                ReplaceRange(change.Position, change.Position + change.Removed.Length, change.Inserted, undoing: true);
                position = change.Position + change.Inserted.Length;
            }
        }
        finally { EndBatch(); }
        FinishUndoRedo(position);
    }

    private void FinishUndoRedo(int position)
    {
        typingCanMerge = false;
        GotoPosition(position);
        RaiseSavePointEvents();
    }

    public void BeginUndoAction()
    {
        if (undoGroupDepth++ == 0) groupOpen = false;
        batchDepth++;
    }

    public void EndUndoAction()
    {
        if (undoGroupDepth == 0) return;
        if (--undoGroupDepth == 0) groupOpen = false;
        EndBatch();
    }

    private void EndBatch()
    {
        if (--batchDepth > 0) return;
        if (viewStale) SyncView();
        ShowSelection();
        NotifyUpdateUI();
    }

    public void EmptyUndoBuffer()
    {
        bool clean = !Modified;
        undoSteps.Clear();
        undoIndex = 0;
        savePoint = clean ? 0 : -1;
        groupOpen = false;
        typingCanMerge = false;
    }

    public void SetSavePoint()
    {
        savePoint = undoIndex;
        typingCanMerge = false;
        RaiseSavePointEvents();
    }

    /// <summary>True while the document is away from its save point.</summary>
    public new bool Modified => undoIndex != savePoint;

    private void RaiseSavePointEvents()
    {
        bool clean = !Modified;
        if (clean == reportedClean) return;
        reportedClean = clean;
        (clean ? SavePointReached : SavePointLeft)?.Invoke(this, EventArgs.Empty);
    }

    // ---- Messages ------------------------------------------------------------------------

    private const int SciSetSel = 2160;

    /// <summary>
    /// Only SCI_SETSEL (2160) is supported: the anchor and caret come as UTF-8 byte offsets of
    /// the text, as the native control counts them.
    /// </summary>
    public IntPtr DirectMessage(int msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg != SciSetSel) throw new NotSupportedException($"Scintilla message {msg} is not supported by this stand-in.");
        GotoPosition(CharFromUtf8(lParam.ToInt64()));
        SetSelection(CharFromUtf8(wParam.ToInt64()), CharFromUtf8(lParam.ToInt64()));
        return IntPtr.Zero;
    }

    private int CharFromUtf8(long offset)
    {
        long bytes = 0;
        for (int index = 0; index < text.Length; index++)
        {
            if (bytes >= offset) return index;
            char c = text[index];
            if (c < 0x80) bytes += 1;
            else if (c < 0x800) bytes += 2;
            else if (index + 1 < text.Length && char.IsSurrogatePair(c, text[index + 1])) { bytes += 4; index++; }
            else bytes += 3;
        }
        return text.Length;
    }
}
