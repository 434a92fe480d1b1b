/*
 * Builds a find-and-replace strip that is docked at the top and hidden until it is opened. It
 * turns typing, option toggles, button clicks and Enter keys into plain events, and leaves the
 * actual searching to whoever subscribes. The search state is read back through Query and
 * ReplacementText. The replace row always exists; Open shows or hides it only by changing the
 * bar's height to one or two rows. ApplyTheme recolours every part and rebuilds the icon images,
 * and the constructor calls it once after all controls exist.
 */
using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// Docked find / replace strip. Lives above the editor, no modal dialog.
/// </summary>
internal sealed class FindReplaceBar : UserControl
{
    private const int RowHeight = 36;
    private const int ButtonSize = 28;
    private const int IconSize = 16;
    private const int BoxWidth = 260;

    /// <summary>
    /// Glyph characters that IconFactory.CreateGlyph renders into the icons of the previous, next
    /// and close buttons.
    /// </summary>
    private const char GlyphChevronUp = '\uE70E';
    private const char GlyphChevronDown = '\uE70D';
    private const char GlyphCancel = '\uE711';

    // Border panels give each edit box a single clean outline - in dark mode a
    // TextBox raises its own 3D frame otherwise.
    private readonly TextBox txtFind;
    private readonly Panel txtFindBorder;
    private readonly TextBox txtReplace;
    private readonly Panel txtReplaceBorder;
    private readonly CheckBox chkMatchCase;
    private readonly CheckBox chkWholeWord;
    private readonly CheckBox chkRegex;
    private readonly Label lblStatus;
    private readonly Button btnPrev;
    private readonly Button btnNext;
    private readonly Button btnClose;
    private readonly Button btnReplace;
    private readonly Button btnReplaceAll;
    private readonly ToolTip toolTip = new();
    /// <summary>
    /// Mirrors the last Open call so that ReplaceVisible reports which mode the bar is in.
    /// </summary>
    private bool replaceVisible;

    public event EventHandler? QueryChanged;
    public event EventHandler? NextRequested;
    public event EventHandler? PrevRequested;
    public event EventHandler? ReplaceRequested;
    public event EventHandler? ReplaceAllRequested;
    public event EventHandler? CloseRequested;

    public FindReplaceBar()
    {
        Dock = DockStyle.Top;
        Height = RowHeight;
        // The bar stays hidden until Open is called.
        Visible = false;

        (txtFind, txtFindBorder) = CreateTextBox(0, "Find");
        (txtReplace, txtReplaceBorder) = CreateTextBox(RowHeight, "Replace");

        // Layout cursor: the find border spans 8..268, so the toggles start at 274. Each
        // CreateToggle call then moves x past the button plus a 2 px gap, giving 274, 304 and 334,
        // and x ends at 364.
        var x = txtFindBorder.Right + 6;
        chkMatchCase = CreateToggle(ref x, "Aa", "Match case");
        chkWholeWord = CreateToggle(ref x, "ab", "Match whole word");
        chkRegex = CreateToggle(ref x, ".*", "Use regular expression");
        // Underlining the "ab" text marks this toggle as whole-word matching.
        chkWholeWord.Font = new Font(chkWholeWord.Font, FontStyle.Underline);

        lblStatus = new Label
        {
            Left = x + 8, Width = 110, Height = 23, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        // (36 - 23) / 2 = 6, which centres the label in the first row. With the label at 372..482,
        // the icon buttons land at 486, 518 and 560.
        lblStatus.Top = (RowHeight - lblStatus.Height) / 2;

        btnPrev = CreateIconButton(lblStatus.Right + 4, "Previous match (Shift+F3)");
        btnNext = CreateIconButton(btnPrev.Right + 4, "Next match (F3)");
        btnClose = CreateIconButton(btnNext.Right + 14, "Close (Esc)");

        // Replace row, shown only in replace mode
        btnReplace = CreateTextButton(txtReplaceBorder.Right + 6, "Replace", "Replace this match (Enter)");
        btnReplaceAll = CreateTextButton(btnReplace.Right + 6, "Replace All", "Replace every match");

        // Only the find text and the three toggles raise QueryChanged. Edits to the replacement
        // text do not.
        txtFind.TextChanged += (_, _) => QueryChanged?.Invoke(this, EventArgs.Empty);
        foreach (var chk in new[] { chkMatchCase, chkWholeWord, chkRegex })
            chk.CheckedChanged += (_, _) => QueryChanged?.Invoke(this, EventArgs.Empty);
        txtFind.KeyDown += TxtFind_KeyDown;
        txtReplace.KeyDown += TxtReplace_KeyDown;
        btnPrev.Click += (_, _) => PrevRequested?.Invoke(this, EventArgs.Empty);
        btnNext.Click += (_, _) => NextRequested?.Invoke(this, EventArgs.Empty);
        btnClose.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        btnReplace.Click += (_, _) => ReplaceRequested?.Invoke(this, EventArgs.Empty);
        btnReplaceAll.Click += (_, _) => ReplaceAllRequested?.Invoke(this, EventArgs.Empty);

        Controls.AddRange(new Control[]
        {
            txtFindBorder, chkMatchCase, chkWholeWord, chkRegex, lblStatus,
            btnPrev, btnNext, btnClose,
            txtReplaceBorder, btnReplace, btnReplaceAll,
        });

        // Runs last because it touches every control and button created above.
        ApplyTheme(false);
    }

    /// <summary>
    /// Builds a new SearchQuery from the current box and toggle states each time it is read.
    /// </summary>
    public SearchQuery Query => new(txtFind.Text, chkMatchCase.Checked, chkWholeWord.Checked, chkRegex.Checked);

    public string ReplacementText => txtReplace.Text;

    /// <summary>
    /// Show the bar. When <paramref name="seed"/> is non-empty it replaces the
    /// find text. In replace mode with find text present the caret lands in the
    /// replace box, ready to type; otherwise it lands in the find box.
    /// </summary>
    public void Open(bool withReplace, string seed)
    {
        replaceVisible = withReplace;
        // The replace row is never hidden on its own. It is shown or clipped only by the bar's
        // height.
        Height = withReplace ? RowHeight * 2 : RowHeight;
        Visible = true;

        // An empty or null seed keeps whatever find text was already there.
        if (!string.IsNullOrEmpty(seed))
            txtFind.Text = seed;

        if (withReplace && txtFind.Text.Length > 0)
        {
            txtReplace.Focus();
            txtReplace.SelectAll();
        }
        else
        {
            txtFind.Focus();
            txtFind.SelectAll();
        }
    }

    public bool ReplaceVisible => replaceVisible;

    public void SetStatus(string text, bool error = false)
    {
        lblStatus.Text = text;
        // A non-error status takes the bar's current ForeColor. ApplyTheme also resets the label
        // to that colour.
        lblStatus.ForeColor = error ? Color.IndianRed : ForeColor;
    }

    private (TextBox Box, Panel Border) CreateTextBox(int top, string placeholder)
    {
        var box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            PlaceholderText = placeholder,
        };

        var border = new Panel
        {
            Left = 8,
            Width = BoxWidth,
            Padding = new Padding(4, 3, 4, 3),
        };
        // The borderless, fill-docked box sits inside the panel's padding, so the panel's outline
        // frames it.
        border.Controls.Add(box);

        // Centre the border vertically in the row: the text box is one line
        // high so the good height is "line height plus the frame padding".
        void Resize()
        {
            // The height is the box height plus 6 px of vertical padding. For example, a 20 px box
            // gives a 26 px border at top + (36 - 26) / 2 = top + 5.
            border.Height = box.Height + border.Padding.Vertical;
            border.Top = top + (RowHeight - border.Height) / 2;
        }
        // The box height follows its font, so the border is recentred whenever the box resizes.
        box.SizeChanged += (_, _) => Resize();
        Resize();

        return (box, border);
    }

    private CheckBox CreateToggle(ref int x, string text, string tip)
    {
        var chk = new CheckBox
        {
            Appearance = Appearance.Button,
            FlatStyle = FlatStyle.Flat,
            Text = text,
            TextAlign = ContentAlignment.MiddleCenter,
            Left = x, Width = ButtonSize, Height = ButtonSize, Top = 4,
            TabStop = false,
        };
        chk.FlatAppearance.BorderSize = 0;
        toolTip.SetToolTip(chk, tip);
        // Advances the caller's x so the next toggle is placed 2 px after this one.
        x = chk.Right + 2;
        return chk;
    }

    private Button CreateIconButton(int left, string tip)
    {
        var button = new Button
        {
            Left = left,
            Width = ButtonSize,
            Height = ButtonSize,
            Top = 4,
            FlatStyle = FlatStyle.Flat,
            Text = string.Empty,
        };
        button.FlatAppearance.BorderSize = 0;
        toolTip.SetToolTip(button, tip);
        return button;
    }

    private Button CreateTextButton(int left, string text, string tip)
    {
        var button = new Button
        {
            Left = left,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = ButtonSize,
            Top = RowHeight + 4,
            FlatStyle = FlatStyle.Flat,
            Text = text,
            Padding = new Padding(6, 0, 6, 0),
        };
        toolTip.SetToolTip(button, tip);
        return button;
    }

    private void TxtFind_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        // Suppressing the key press stops the single-line box from handling Enter itself, for
        // example with a beep.
        e.SuppressKeyPress = true;
        if (e.Shift)
            PrevRequested?.Invoke(this, EventArgs.Empty);
        else
            NextRequested?.Invoke(this, EventArgs.Empty);
    }

    private void TxtReplace_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        e.SuppressKeyPress = true;
        // Ctrl+Alt+Enter replaces every match. Plain Enter, or Enter with any other combination of
        // modifiers, replaces the current match.
        if (e.Control && e.Alt)
            ReplaceAllRequested?.Invoke(this, EventArgs.Empty);
        else
            ReplaceRequested?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyTheme(bool dark)
    {
        BackColor = dark ? ThemeColors.DarkSurface : Color.FromArgb(243, 243, 243);
        ForeColor = dark ? Color.Gainsboro : SystemColors.ControlText;

        foreach (var (box, border) in new[] { (txtFind, txtFindBorder), (txtReplace, txtReplaceBorder) })
        {
            box.BackColor = dark ? ThemeColors.DarkChrome : SystemColors.Window;
            box.ForeColor = dark ? Color.White : SystemColors.WindowText;
            border.BackColor = box.BackColor;
            // Removing the handler before adding it keeps exactly one subscription, however often
            // ApplyTheme is called.
            border.Paint -= PaintBorder;
            border.Paint += PaintBorder;
            // PaintBorder reads its outline colour from Tag. Invalidate then repaints the outline
            // with the new colour.
            border.Tag = dark ? Color.FromArgb(90, 90, 90) : Color.FromArgb(171, 171, 171);
            border.Invalidate();
        }

        lblStatus.ForeColor = ForeColor;

        var icon = dark ? Color.White : Color.FromArgb(50, 50, 50);
        SetButtonIcon(btnPrev, GlyphChevronUp, icon);
        SetButtonIcon(btnNext, GlyphChevronDown, icon);
        SetButtonIcon(btnClose, GlyphCancel, icon);

        var hover = dark ? Color.FromArgb(70, 70, 74) : Color.FromArgb(222, 222, 222);
        var pressed = dark ? Color.FromArgb(90, 90, 94) : Color.FromArgb(200, 200, 200);
        var activeToggle = dark ? Color.FromArgb(45, 70, 110) : Color.FromArgb(204, 224, 250);
        // The CheckBox toggles are listed too, so CheckedBackColor gives them a highlighted
        // background while they are active.
        foreach (var button in new ButtonBase[] { btnPrev, btnNext, btnClose, btnReplace, btnReplaceAll, chkMatchCase, chkWholeWord, chkRegex })
        {
            button.ForeColor = ForeColor;
            button.BackColor = BackColor;
            button.FlatAppearance.MouseOverBackColor = hover;
            button.FlatAppearance.MouseDownBackColor = pressed;
            button.FlatAppearance.CheckedBackColor = activeToggle;
        }
        btnReplace.FlatAppearance.BorderColor = dark ? Color.FromArgb(90, 90, 90) : Color.FromArgb(190, 190, 190);
        btnReplaceAll.FlatAppearance.BorderColor = btnReplace.FlatAppearance.BorderColor;
    }

    private static void PaintBorder(object? sender, PaintEventArgs e)
    {
        if (sender is Panel panel && panel.Tag is Color color)
        {
            using var pen = new Pen(color);
            // The width and height are reduced by one because DrawRectangle covers width + 1 by
            // height + 1 pixels. Without this, the right and bottom edges would fall outside the
            // panel.
            e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1);
        }
    }

    private static void SetButtonIcon(Button button, char glyph, Color color)
    {
        // Each theme change creates a new bitmap, so the previous one is disposed before it is
        // replaced.
        button.Image?.Dispose();
        button.Image = IconFactory.CreateGlyph(glyph, color, IconSize);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            toolTip.Dispose();
            // Only these three buttons carry generated images. The images are disposed here before
            // base.Dispose tears down the controls.
            foreach (var button in new[] { btnPrev, btnNext, btnClose })
                button.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
