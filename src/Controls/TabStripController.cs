using System.Drawing.Drawing2D;
using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// Draws the tab headers in the current theme and turns the mouse on them into requests:
/// close (the close button or a middle click), the context menu (a right click) and a
/// reorder (a header dragged with the left button). The main window acts on them.
/// </summary>
internal sealed class TabStripController
{
    private static readonly Color Accent = Color.FromArgb(0, 122, 204);
    private static readonly Color PendingChangeColor = Color.FromArgb(230, 150, 0);

    private readonly FlickerFreeTabControl tabControl;
    private readonly Func<bool> isDark;
    private readonly Func<int, bool> hasPendingChange;
    private readonly Func<int, bool> isDirty;

    // The left press on a header: where it went down and whether on the close button.
    private int pressedIndex = -1;
    private Point pressedAt;
    private bool pressedOnClose;
    private bool dragging;

    internal event Action<int>? CloseRequested;
    internal event Action<int, Point>? ContextMenuRequested;
    internal event Action<int, int>? DragFinished;

    internal TabStripController(FlickerFreeTabControl tabControl, Func<bool> isDark, Func<int, bool> hasPendingChange, Func<int, bool> isDirty)
    {
        this.tabControl = tabControl;
        this.isDark = isDark;
        this.hasPendingChange = hasPendingChange;
        this.isDirty = isDirty;

        tabControl.RenderTab += DrawHeader;
        tabControl.MouseDown += OnMouseDown;
        tabControl.MouseMove += OnMouseMove;
        tabControl.MouseUp += OnMouseUp;
    }

    /// <summary>
    /// True from the moment a held header starts moving until DragFinished has been handled, so
    /// the selection changes of the move can be told from the user's own.
    /// </summary>
    internal bool IsDraggingTab => dragging;

    private void DrawHeader(Graphics g, int index, Rectangle bounds)
    {
        bool dark = isDark();
        bool selected = index == tabControl.SelectedIndex;

        // The selected header takes the page's colour, so it reads as part of the document.
        var back = selected
            ? (dark ? ThemeColors.DarkDocument : Color.White)
            : (dark ? Color.FromArgb(45, 45, 48) : Color.FromArgb(228, 228, 228));
        var text = selected
            ? (dark ? Color.White : Color.FromArgb(30, 30, 30))
            : (dark ? Color.FromArgb(160, 160, 165) : Color.FromArgb(95, 95, 95));

        using (var brush = new SolidBrush(back))
            g.FillRectangle(brush, bounds);
        if (selected)
        {
            using var accent = new SolidBrush(Accent);
            g.FillRectangle(accent, bounds.Left, bounds.Top, bounds.Width, 2);
        }
        else
        {
            using var separator = new Pen(dark ? Color.FromArgb(62, 62, 66) : Color.FromArgb(208, 208, 208));
            g.DrawLine(separator, bounds.Right - 1, bounds.Top + 6, bounds.Right - 1, bounds.Bottom - 6);
        }

        // The tab control sizes each header as its title plus Padding.X on both sides: the title
        // goes in the middle, the dirty dot in the left padding and the close button in the right.
        int padding = tabControl.Padding.X;
        int middle = bounds.Top + bounds.Height / 2;
        var titleBounds = Rectangle.FromLTRB(bounds.Left + padding, bounds.Top, bounds.Right - padding, bounds.Bottom);
        const TextFormatFlags flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        var title = tabControl.TabPages[index].Text;
        TextRenderer.DrawText(g, title, tabControl.Font, titleBounds, text, flags);

        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        if (isDirty(index))
        {
            using var dot = new SolidBrush(text);
            g.FillEllipse(dot, bounds.Left + padding / 2 - 3, middle - 3, 6, 6);
        }

        // Changed on disk: the title is underlined in amber until the change is dealt with.
        if (hasPendingChange(index))
        {
            int width = Math.Min(titleBounds.Width, TextRenderer.MeasureText(g, title.TrimEnd(), tabControl.Font, titleBounds.Size, flags).Width);
            using var underline = new Pen(PendingChangeColor, 2);
            int y = middle + tabControl.Font.Height / 2 + 2;
            g.DrawLine(underline, titleBounds.Left, y, titleBounds.Left + width, y);
        }

        var close = CloseBounds(bounds);
        close.Inflate(-4, -4);
        using (var cross = new Pen(text, 1.5f))
        {
            g.DrawLine(cross, close.Left, close.Top, close.Right, close.Bottom);
            g.DrawLine(cross, close.Left, close.Bottom, close.Right, close.Top);
        }

        g.SmoothingMode = smoothing;
    }

    /// <summary>
    /// The close button: a square in the header's right padding, centred on its height.
    /// </summary>
    private Rectangle CloseBounds(Rectangle header)
    {
        int size = Math.Min(tabControl.Padding.X, header.Height) - 2;
        return new Rectangle(header.Right - tabControl.Padding.X, header.Top + (header.Height - size) / 2, size, size);
    }

    private int HeaderAt(Point location)
    {
        for (int i = 0; i < tabControl.TabCount; i++)
            if (tabControl.GetTabRect(i).Contains(location))
                return i;
        return -1;
    }

    private void OnMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;

        pressedIndex = HeaderAt(e.Location);
        pressedAt = e.Location;
        pressedOnClose = pressedIndex >= 0 && CloseBounds(tabControl.GetTabRect(pressedIndex)).Contains(e.Location);
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        if (pressedIndex < 0 || pressedOnClose || (e.Button & MouseButtons.Left) == 0)
            return;

        if (!dragging)
        {
            // A click that wobbles by a pixel or two stays a click.
            var still = new Rectangle(pressedAt, SystemInformation.DragSize);
            still.Offset(-still.Width / 2, -still.Height / 2);
            if (still.Contains(e.Location))
                return;

            dragging = true;
            // Captured so the release is seen even off the strip.
            tabControl.Capture = true;
            tabControl.BeginHeaderDrag(pressedIndex, pressedAt.X);
        }

        tabControl.UpdateHeaderDrag(e.X);
    }

    private void OnMouseUp(object? sender, MouseEventArgs e)
    {
        int index = HeaderAt(e.Location);
        switch (e.Button)
        {
            case MouseButtons.Left:
                if (dragging)
                {
                    tabControl.Capture = false;
                    int target = tabControl.EndHeaderDrag();
                    // Still dragging while the handler moves the page, see IsDraggingTab.
                    DragFinished?.Invoke(pressedIndex, target);
                    dragging = false;
                }
                else if (pressedOnClose && index == pressedIndex && CloseBounds(tabControl.GetTabRect(index)).Contains(e.Location))
                {
                    CloseRequested?.Invoke(index);
                }
                pressedIndex = -1;
                break;

            case MouseButtons.Middle when index >= 0:
                CloseRequested?.Invoke(index);
                break;

            case MouseButtons.Right when index >= 0:
                ContextMenuRequested?.Invoke(index, e.Location);
                break;
        }
    }
}
