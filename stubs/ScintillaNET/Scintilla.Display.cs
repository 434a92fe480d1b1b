// Stand-in for ScintillaNET's Scintilla control: styles, zoom, wrapping, scrolling and the
// renderer's settings. The default style and zoom set the TextBox's own font and colours;
// the other settings are kept for a renderer this stand-in does not have.

namespace ScintillaNET;

public partial class Scintilla
{
    private readonly Dictionary<string, string> properties = [];
    private readonly Dictionary<int, string> keywordSets = [];

    public StyleCollection Styles { get; }
    public MarginCollection Margins { get; } = new();
    public IndicatorCollection Indicators { get; } = new();

    /// <summary>Resets the default style to plain black on white.</summary>
    public void StyleResetDefault() => Styles[Style.Default].CopyFrom(new Style(null));

    /// <summary>Copies the default style to every other style.</summary>
    public void StyleClearAll()
    {
        for (int index = 0; index < 256; index++)
        {
            if (index != Style.Default) Styles[index].CopyFrom(Styles[Style.Default]);
        }
    }

    // The default style, enlarged by the zoom, is what the TextBox shows.
    private void ApplyDefaultStyle()
    {
        if (!ready) return;
        Style style = Styles[Style.Default];
        Font font = StyleFont(style);
        base.BackColor = style.BackColor;
        base.ForeColor = style.ForeColor;
        charWidth = Math.Max(1, TextRenderer.MeasureText(new string('W', 10), font, Size.Empty, TextFormatFlags.NoPadding).Width / 10);
        ApplyWrap(onlyOn: true);
        base.Font = font;
        ApplyWrap(onlyOn: false);
    }

    private Font StyleFont(Style style) => new(style.Font, Math.Max(1, style.Size + zoom), style.FontStyle);

    // Mono's TextBox fits its height to one line of its font when the font changes and when its
    // handle is created, even when multi-line; those height changes are ignored.
    private bool fittingHeight;

    protected override void OnFontChanged(EventArgs e)
    {
        fittingHeight = true;
        try { base.OnFontChanged(e); }
        finally { fittingHeight = false; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        fittingHeight = true;
        try { base.OnHandleCreated(e); }
        finally { fittingHeight = false; }
        if (pendingFirstVisibleLine is int line)
        {
            pendingFirstVisibleLine = null;
            FirstVisibleLine = line;
        }
    }

    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        if (fittingHeight && specified == BoundsSpecified.Height) return;
        base.SetBoundsCore(x, y, width, height, specified);
    }

    /// <summary>The width in pixels of the text in the given style's font.</summary>
    public int TextWidth(int style, string text)
    {
        using Font font = StyleFont(Styles[style]);
        return TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPadding).Width;
    }

    /// <summary>Points added to every style's size; -10 to +20.</summary>
    public int Zoom
    {
        get => zoom;
        set
        {
            value = Math.Clamp(value, -10, 20);
            if (value == zoom) return;
            zoom = value;
            ApplyDefaultStyle();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ZoomIn() => Zoom++;
    public void ZoomOut() => Zoom--;

    // Ctrl+wheel zooms instead of scrolling. The wheel message's own key flags are read, as
    // Mono does not always know ModifierKeys while the wheel turns.
    private bool ZoomByWheel(Message m)
    {
        const int WM_MOUSEWHEEL = 0x020A, MK_CONTROL = 0x0008;
        long wParam = m.WParam.ToInt64();
        if (m.Msg != WM_MOUSEWHEEL || (wParam & MK_CONTROL) == 0) return false;
        Zoom += Math.Sign((short)(wParam >> 16));
        return true;
    }

    public WrapMode WrapMode
    {
        get => wrapMode;
        set
        {
            wrapMode = value;
            ApplyWrap(onlyOn: false);
        }
    }

    // Word wrap is also forced on while a line is too wide for Mono's TextBox (see ReplaceView).
    private void ApplyWrap(bool onlyOn)
    {
        EnsureLines();
        bool wrap = wrapMode == WrapMode.Word || (long)longestLine * charWidth > 30000;
        if (wrap == base.WordWrap || (onlyOn && !wrap)) return;
        base.WordWrap = wrap;
        ScrollBars = wrap ? ScrollBars.Vertical : ScrollBars.Both;
    }

    // Set before the editor is first shown: kept, and scrolled to once its handle is created.
    private int? pendingFirstVisibleLine;

    /// <summary>The document line at the top of the view.</summary>
    public int FirstVisibleLine
    {
        get
        {
            if (!IsHandleCreated) return pendingFirstVisibleLine ?? 0;
            if (Lines.Count == 1) return 0;
            // How far the view is scrolled, from where the first character is drawn (Mono gives the
            // scroll offset with the opposite sign to Windows, hence the Abs).
            int offset = Math.Abs(GetPositionFromCharIndex(0).Y - 1);
            int viewLine = (offset + Font.Height / 2) / Math.Max(1, Font.Height);
            int first = GetFirstCharIndexFromLine(viewLine);
            return first < 0 ? LineCount - 1 : LineFromPosition(FromView(first));
        }
        set
        {
            if (!IsHandleCreated) { pendingFirstVisibleLine = value; return; }
            if (batchDepth > 0 || viewStale) return;
            // The TextBox scrolls only as far as needed to show its caret: showing the end first
            // and then the line's start leaves that line at the top. The selection is then put back.
            int line = Math.Clamp(value, 0, LineCount - 1);
            viewUpdates++;
            try
            {
                SelectView(viewLength, 0);
                ScrollToCaret();
                SelectView(viewLineStarts[line], 0);
                ScrollToCaret();
            }
            finally { viewUpdates--; }
            ShowSelection();
        }
    }

    public int LinesOnScreen => Math.Max(1, ClientSize.Height / Math.Max(1, Font.Height));

    public new BorderStyle BorderStyle
    {
        set => base.BorderStyle = (System.Windows.Forms.BorderStyle)value;
    }

    /// <summary>With true, right-click shows an Undo/Redo/Cut/Copy/Paste/Delete/Select All menu.</summary>
    public void UsePopup(bool enablePopup)
    {
        if (!enablePopup)
        {
            ContextMenuStrip = null;
            return;
        }

        ContextMenuStrip menu = new();
        ToolStripMenuItem Add(string name, Action action)
        {
            ToolStripMenuItem item = new(name, null, (_, _) => action());
            menu.Items.Add(item);
            return item;
        }
        var undo = Add("Undo", Undo);
        var redo = Add("Redo", Redo);
        menu.Items.Add(new ToolStripSeparator());
        var cut = Add("Cut", Cut);
        var copy = Add("Copy", Copy);
        var paste = Add("Paste", Paste);
        var delete = Add("Delete", Clear);
        menu.Items.Add(new ToolStripSeparator());
        Add("Select All", SelectAll);
        menu.Opening += (_, _) =>
        {
            bool selection = SelectionStart != SelectionEnd;
            undo.Enabled = CanUndo;
            redo.Enabled = CanRedo;
            cut.Enabled = delete.Enabled = selection && !ReadOnly;
            copy.Enabled = selection;
            paste.Enabled = CanPaste;
        };
        ContextMenuStrip = menu;
    }

    // ---- Braces ----------------------------------------------------------------------------

    /// <summary>The position of the brace matching the one at the position, or -1.</summary>
    public int BraceMatch(int position)
    {
        const string braces = "()[]{}<>";
        int kind = position >= 0 && position < text.Length ? braces.IndexOf(text[position]) : -1;
        if (kind < 0) return InvalidPosition;
        char brace = braces[kind], partner = braces[kind ^ 1];
        int step = kind % 2 == 0 ? 1 : -1, depth = 0;
        for (int index = position; index >= 0 && index < text.Length; index += step)
        {
            if (text[index] == brace) depth++;
            else if (text[index] == partner && --depth == 0) return index;
        }
        return InvalidPosition;
    }

    public void BraceHighlight(int position1, int position2) => HighlightedBraces = (position1, position2);

    private (int, int) HighlightedBraces { get; set; } = (InvalidPosition, InvalidPosition);

    // ---- Indicators --------------------------------------------------------------------------

    public int IndicatorCurrent { get; set; }

    public void IndicatorFillRange(int position, int length)
    {
        if (length > 0) Indicators[IndicatorCurrent].Ranges.Add((position, position + length));
    }

    public void IndicatorClearRange(int position, int length)
    {
        int end = position + length;
        List<(int Start, int End)> ranges = Indicators[IndicatorCurrent].Ranges;
        List<(int Start, int End)> kept = [];
        foreach ((int start, int stop) in ranges)
        {
            if (start < position) kept.Add((start, Math.Min(stop, position)));
            if (stop > end) kept.Add((Math.Max(start, end), stop));
        }
        ranges.Clear();
        ranges.AddRange(kept.Where(static range => range.End > range.Start));
    }

    // ---- Lexer ---------------------------------------------------------------------------------

    public string LexerName { get; set; } = "null";
    public void SetProperty(string name, string value) => properties[name] = value;
    public void SetKeywords(int set, string keywords) => keywordSets[set] = keywords;

    // ---- Kept settings ---------------------------------------------------------------------------

    public Technology Technology { get; set; }
    public int TabWidth { get; set; } = 8;
    public int IndentWidth { get; set; }
    public bool UseTabs { get; set; } = true;
    public bool TabIndents { get; set; }
    public bool BackspaceUnindents { get; set; }
    public bool ScrollWidthTracking { get; set; }
    public int ScrollWidth { get; set; }
    public bool EndAtLastLine { get; set; }
    public bool MultipleSelection { get; set; }
    public bool AdditionalSelectionTyping { get; set; }
    public bool MouseSelectionRectangularSwitch { get; set; }
    /// <summary>Pasted line endings are converted to EolMode.</summary>
    public bool PasteConvertEndings { get; set; } = true;
    public WrapVisualFlags WrapVisualFlags { get; set; }
    public WrapIndentMode WrapIndentMode { get; set; }
    public int CaretWidth { get; set; }
    public Layer CaretLineLayer { get; set; }
    public Color CaretForeColor { get; set; }
    public Color CaretLineBackColor { get; set; }
    public Color SelectionBackColor { get; set; }
    public Color SelectionInactiveBackColor { get; set; }
    public Color WhitespaceTextColor { get; set; }
}
