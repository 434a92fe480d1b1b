using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelvoTra.Controls;

/// <summary>
/// TabControl with a flicker-free, custom-painted header strip.
///
/// Windows normally paints the tab band twice: first as a background
/// erase (WM_ERASEBKGND) and then as the real repaint (WM_PAINT), which
/// clears the band to the system face color for a frame before the tabs
/// are drawn over it.
///
/// So the band is composited here instead, exactly once:
///   WM_ERASEBKGND -> swallowed;
///   WM_PAINT      -> handled here: the band is drawn into an off-screen
///                    buffer (background plus every header through
///                    <see cref="RenderTab"/>) and copied to the screen,
///                    and the rest outside the pages is filled with the
///                    strip color.
///
/// The scroll arrows are a native child window ("msctls_updown32"), so
/// they are subclassed once they appear and painted from here as well.
/// </summary>
internal sealed class FlickerFreeTabControl : TabControl
{
    private const int WM_ERASEBKGND = 0x0014;
    private const int WM_PAINT = 0x000F;
    private const int WM_SETREDRAW = 0x000B;
    private const int WM_PARENTNOTIFY = 0x0210;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_LBUTTONUP = 0x0202;
    private const int MK_LBUTTON = 0x0001;
    private const int TCS_FOCUSNEVER = 0x8000;

    // user32 and uxtheme exist only on Windows; elsewhere (Mono) the base TabControl paints and
    // raises OnDrawItem for each header instead.
    private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

    private BufferedGraphics? cachedBuffer;
    private Size cachedBufferSize;
    private ScrollButtonPainter? scrollButtons;

    internal event Action<Graphics, int, Rectangle>? RenderTab;

    [DllImport("user32.dll")]
    private static extern IntPtr BeginPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

    [DllImport("user32.dll")]
    private static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr hWnd, string subAppName, string? subIdList);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(
        IntPtr parent, IntPtr childAfter, string? className, string? windowTitle);

    [DllImport("user32.dll")]
    private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr hWnd, out RECT rc);

    protected override void WndProc(ref Message m)
    {
        // Returning nonzero tells Windows the background is already erased, so the band is never
        // cleared to the face color before the real paint.
        if (IsWindows && m.Msg == WM_ERASEBKGND)
        {
            m.Result = (IntPtr)1;
            return;
        }

        if (IsWindows && m.Msg == WM_PAINT)
        {
            var ps = default(PAINTSTRUCT);
            // BeginPaint validates the update region; without the matching EndPaint in the finally
            // block, Windows would keep sending WM_PAINT.
            var hdc = BeginPaint(m.HWnd, ref ps);
            try
            {
                if (hdc != IntPtr.Zero)
                    using (var g = Graphics.FromHdc(hdc))
                        PaintHeaderStrip(g);
            }
            finally
            {
                EndPaint(m.HWnd, ref ps);
            }

            m.Result = IntPtr.Zero;
            return;
        }

        // Every other message goes to the native control first, so the arrow child already exists
        // by the time WM_PARENTNOTIFY is looked at below.
        base.WndProc(ref m);

        // The arrow control is created lazily, once the tabs overflow;
        // its creation is announced to this control with WM_PARENTNOTIFY.
        if (IsWindows && m.Msg == WM_PARENTNOTIFY && scrollButtons is null)
        {
            var button = FindWindowEx(Handle, IntPtr.Zero, "msctls_updown32", null);
            if (button != IntPtr.Zero)
            {
                scrollButtons = new ScrollButtonPainter(this);
                // From here the arrow window's messages pass through ScrollButtonPainter until
                // WM_DESTROY releases it.
                scrollButtons.AssignHandle(button);
            }
        }
    }

    /// <summary>
    /// The native TabControl does not scroll its headers with the wheel,
    /// so each wheel notch is turned into a click on one of the scroll
    /// arrows: up scrolls left, down scrolls right.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);

        if (scrollButtons is null || e.Delta == 0)
            return;

        // One notch is 120 units. Smaller high-resolution deltas such as 40 still count as one
        // step, so slow wheels scroll too.
        int steps = e.Delta / 120;
        if (steps == 0)
            steps = Math.Sign(e.Delta);

        // A positive delta (wheel up) clicks the left arrow. A delta of -240 gives two clicks on
        // the right arrow.
        bool left = steps > 0;
        for (int i = 0; i < Math.Abs(steps); i++)
            ClickScrollButton(left);
    }

    /// <summary>
    /// Sends a mouse-down/mouse-up pair to the middle of the left or
    /// right half of the native arrow control, which scrolls the headers
    /// by one step.
    /// </summary>
    private void ClickScrollButton(bool leftArrow)
    {
        if (scrollButtons is null)
            return;

        var hwnd = scrollButtons.Handle;
        if (!GetClientRect(hwnd, out RECT rc))
            return;

        int width = rc.Right - rc.Left;
        int height = rc.Bottom - rc.Top;
        if (width <= 0 || height <= 0)
            return;

        int half = width / 2;
        // Aims at the center of each half. For width 40: left x = 10, right x = 20 + 10 = 30.
        int x = leftArrow ? half / 2 : half + (width - half) / 2;
        // lParam packs y into the high word and x into the low word, the layout WM_LBUTTONDOWN
        // expects.
        IntPtr pos = (IntPtr)((height / 2 << 16) | (x & 0xFFFF));

        // Both halves of the click are needed; the up-down control only completes a step after
        // seeing the down and the up.
        SendMessage(hwnd, WM_LBUTTONDOWN, (IntPtr)MK_LBUTTON, pos);
        SendMessage(hwnd, WM_LBUTTONUP, IntPtr.Zero, pos);
    }

    private Color scrollArrowColor = Color.FromArgb(90, 90, 90);

    /// <summary>
    /// Color of the scroll arrow glyphs; setting it repaints the arrows.
    /// </summary>
    internal Color ScrollArrowColor
    {
        get => scrollArrowColor;
        set
        {
            scrollArrowColor = value;
            if (scrollButtons is not null)
                InvalidateRect(scrollButtons.Handle, IntPtr.Zero, true);
        }
    }

    /// <summary>
    /// Background of the whole band around the tab pages:
    /// left of the headers, the header row, and right of them.
    /// </summary>
    internal Color StripBackColor { get; set; } = SystemColors.Control;

    private void PaintHeaderStrip(Graphics g)
    {
        // The top of the display rectangle is the boundary between the
        // header band and the pages.
        var display = DisplayRectangle;
        var client = ClientRectangle;
        if (client.Width <= 0 || client.Height <= 0)
            return;

        // The clamp keeps the band within the client area even when the display rectangle's top
        // falls outside it.
        int boundary = Math.Clamp(display.Top, 0, client.Height);

        if (boundary > 0)
        {
            var band = new Rectangle(0, 0, client.Width, boundary);

            var buffer = GetBuffer(g, band);
            buffer.Graphics.Clear(StripBackColor);

            // Every header is drawn by the owner; the dragged one last,
            // so it lies on top of the others.
            var headers = LayOutHeaders();
            // The held header is skipped here so it is drawn only once, on top.
            for (int i = 0; i < TabCount; i++)
                if (i != dragIndex)
                    RenderTab?.Invoke(buffer.Graphics, i, headers[i]);
            if (dragIndex >= 0 && dragIndex < TabCount)
                RenderTab?.Invoke(buffer.Graphics, dragIndex, headers[dragIndex]);

            buffer.Render(g);
        }

        // Below the band: fill whatever lies outside the page area.
        using var below = new Region(client);
        // What is left is the client area minus the pages and minus the band just drawn, so no
        // pixel is painted twice.
        below.Exclude(display);
        below.Exclude(new Rectangle(0, 0, client.Width, boundary));
        using var belowBrush = new SolidBrush(StripBackColor);
        g.FillRegion(belowBrush, below);
    }

    /// <summary>
    /// Raised only under Mono: on Windows WM_PAINT is handled above and the native control never
    /// asks for its items. Mono paints its own background and header frames, then raises this for
    /// each header in the paint area, the selected one last.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // The selected header's call is the last of its pass, so the whole band is composited
        // there over whatever the base drew, the held header on top mid-drag. A pass that leaves
        // the selected header out only draws the headers it was asked for.
        if (e.Index == SelectedIndex)
            PaintHeaderStrip(e.Graphics);
        else if (e.Index >= 0 && e.Index < TabCount)
            RenderTab?.Invoke(e.Graphics, e.Index, LayOutHeaders()[e.Index]);
    }

    private BufferedGraphics GetBuffer(Graphics g, Rectangle band)
    {
        // The buffer is reused until the band size changes, so a repaint that keeps the same size
        // allocates nothing.
        if (cachedBuffer is null || cachedBufferSize != band.Size)
        {
            cachedBuffer?.Dispose();
            // The manager allocates from its own pool only up to MaximumBuffer. Raising it to the
            // band size plus one keeps the band in that pooled memory.
            BufferedGraphicsManager.Current.MaximumBuffer =
                new Size(band.Width + 1, band.Height + 1);
            cachedBuffer = BufferedGraphicsManager.Current.Allocate(g, band);
            cachedBufferSize = band.Size;
        }

        return cachedBuffer;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            cachedBuffer?.Dispose();
            cachedBuffer = null;
            // The subclass lets go of the handle here; the native arrow window belongs to the tab
            // control.
            scrollButtons?.ReleaseHandle();
            scrollButtons = null;
        }

        base.Dispose(disposing);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;

            // TCS_FOCUSNEVER keeps the tab control from taking the
            // keyboard focus when a header is clicked.
            cp.Style |= TCS_FOCUSNEVER;
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // Turn off the visual-style theme, so the themed tab art does not
        // compete with the strip painted here.
        if (IsWindows)
            SetWindowTheme(Handle, "", "");
    }

    // Drag to reorder: while a header is dragged, the pages stay where
    // they are and only the drawing changes. The held header follows the
    // cursor and the others shift to open a gap for it; the caller moves
    // the page once, on drop.

    private int dragIndex = -1;

    internal bool IsDraggingHeader => dragIndex >= 0;

    /// <summary>
    /// Starts dragging the header at <paramref name="index"/>;
    /// <paramref name="grabX"/> is the cursor position in strip coordinates.
    /// </summary>
    internal void BeginHeaderDrag(int index, int grabX)
    {
        if (index < 0 || index >= TabCount)
            return;

        dragIndex = index;
        // Keeping the grab offset stops the header from jumping so its left edge lands under the
        // cursor.
        dragGrabOffset = grabX - GetTabRect(index).Left;
        dragCursorX = grabX;
        Invalidate();
    }

    internal void UpdateHeaderDrag(int cursorX)
    {
        // Moves that leave the x position unchanged cause no repaint.
        if (dragIndex < 0 || cursorX == dragCursorX)
            return;

        dragCursorX = cursorX;
        Invalidate();
    }

    /// <summary>
    /// Ends the drag and returns the index the held tab has taken.
    /// </summary>
    internal int EndHeaderDrag()
    {
        if (dragIndex < 0)
            return -1;

        // The same layout that is drawn also decides the drop slot, so the page always lands where
        // the user saw the gap.
        _ = LayOutHeaders(out int target);
        dragIndex = -1;
        Invalidate();

        return target;
    }

    /// <summary>
    /// Lays the headers out across the strip without touching the
    /// TabControl's own ones: the tab mid-drag is carried at the cursor,
    /// and the rest make room for it where its center falls.
    /// Strip coordinates, ordered by TabControl's own index.
    /// </summary>
    private Rectangle[] LayOutHeaders() => LayOutHeaders(out _);

    private Rectangle[] LayOutHeaders(out int targetIndex)
    {
        int count = TabCount;
        var result = new Rectangle[count];

        for (int i = 0; i < count; i++)
            result[i] = GetTabRect(i);

        targetIndex = -1;

        if (dragIndex < 0 || dragIndex >= count)
            return result;

        var held = result[dragIndex];
        // Strip bounds come from the first and last headers. The held header is clamped inside
        // them and cannot be dragged past either end.
        int stripLeft = result[0].Left;
        int stripRight = result[count - 1].Right;
        int x = Math.Clamp(dragCursorX - dragGrabOffset, stripLeft, Math.Max(stripLeft, stripRight - held.Width));
        int heldCenter = x + held.Width / 2;

        int at = stripLeft;
        int slot = 0;
        bool placed = false;

        for (int i = 0; i < count; i++)
        {
            if (i == dragIndex)
                continue;

            int width = result[i].Width;
            // The gap opens before the first header whose midpoint, measured as if the held tab
            // came first, lies right of the held center. For example, with held width 80 at 0 and
            // the next width 100, the gap goes first if the center is below 40 + 50.
            if (!placed && heldCenter < at + held.Width / 2 + width / 2)
            {
                placed = true;
                at += held.Width;
            }

            result[i] = new Rectangle(at, result[i].Y, width, result[i].Height);
            at += width;
            if (!placed)
                slot++;
        }

        result[dragIndex] = new Rectangle(x, held.Y, held.Width, held.Height);
        targetIndex = slot;
        return result;
    }

    private int dragGrabOffset;
    private int dragCursorX;

    /// <summary>
    /// Moves a page from one position to another by shifting the pages
    /// between them by one, instead of removing the moved one and
    /// re-inserting it.
    /// </summary>
    internal void MovePage(int from, int to)
    {
        if (from == to)
            return;

        // Freeze painting while the pages shift around: a TabControl repaints
        // every time TabPages are manipulated. Freezing turns the
        // intermediate states into one final repaint.
        if (IsWindows)
            SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        SuspendLayout();

        try
        {
            int step = Math.Sign(to - from);
            // Each pass swaps neighbors i and i+step. Moving 0 to 2 shifts pages 1 and 2 left by
            // one, leaving the moved page at 2.
            for (int i = from; i != to; i += step)
            {
                var page = TabPages[i + step];
                page.SuspendLayout();
                TabPages.Remove(page);
                TabPages.Insert(i, page);
                page.ResumeLayout(false);
            }
        }
        finally
        {
            ResumeLayout();
            // Redraw is turned back on in the finally block, so an exception cannot leave the
            // control frozen and blank.
            if (IsWindows)
                SendMessage(Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
        }

        Invalidate();
    }

    // The scroll arrows: a native "msctls_updown32" child, subclassed
    // once it appears. Its erase is swallowed and its paint replaced:
    // the strip color as background and two triangles in
    // ScrollArrowColor. When the child is destroyed, the subclass lets
    // go of it.

    private sealed class ScrollButtonPainter : NativeWindow
    {
        private const int WM_ERASEBKGND = 0x0014;
        private const int WM_PAINT = 0x000F;
        private const int WM_DESTROY = 0x0002;

        private readonly FlickerFreeTabControl owner;

        internal ScrollButtonPainter(FlickerFreeTabControl owner) =>
            this.owner = owner;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_ERASEBKGND)
            {
                m.Result = (IntPtr)1;
                return;
            }

            if (m.Msg == WM_PAINT)
            {
                var ps = default(PAINTSTRUCT);
                var hdc = BeginPaint(m.HWnd, ref ps);
                try
                {
                    if (hdc != IntPtr.Zero)
                        using (var g = Graphics.FromHdc(hdc))
                            Paint(g);
                }
                finally
                {
                    EndPaint(m.HWnd, ref ps);
                }

                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);

            if (m.Msg == WM_DESTROY)
            {
                // The handle is released after the native WM_DESTROY handling. The owner's
                // reference is cleared too, so the next arrow window that appears is subclassed
                // again.
                ReleaseHandle();
                if (ReferenceEquals(owner.scrollButtons, this))
                    owner.scrollButtons = null;
            }
        }

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT rc);

        [DllImport("user32.dll")]
        private static extern IntPtr BeginPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

        [DllImport("user32.dll")]
        private static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

        private void Paint(Graphics g)
        {
            if (!GetClientRect(Handle, out RECT rc))
                return;

            int width = rc.Right - rc.Left;
            int height = rc.Bottom - rc.Top;
            if (width <= 0 || height <= 0)
                return;

            using var background = new SolidBrush(owner.StripBackColor);
            g.FillRectangle(background, 0, 0, width, height);

            g.SmoothingMode = SmoothingMode.AntiAlias;

            using var arrow = new SolidBrush(owner.ScrollArrowColor);

            // Left arrow: pointing left.
            int half = width / 2;
            DrawTriangle(g, arrow, new Rectangle(0, 0, half, height), pointLeft: true);

            // Right arrow: pointing right.
            DrawTriangle(g, arrow, new Rectangle(half, 0, width - half, height), pointLeft: false);
        }

        private static void DrawTriangle(Graphics g, Brush brush, Rectangle bounds, bool pointLeft)
        {
            int cx = bounds.Left + bounds.Width / 2;
            int cy = bounds.Top + bounds.Height / 2;

            // Each triangle is 6 by 8 pixels around the center of its half, whatever the control's
            // size.
            PointF[] points = pointLeft
                ? [new(cx + 3, cy - 4), new(cx + 3, cy + 4), new(cx - 3, cy)]
                : [new(cx - 3, cy - 4), new(cx - 3, cy + 4), new(cx + 3, cy)];

            g.FillPolygon(brush, points);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PAINTSTRUCT
        {
            public IntPtr hdc;
            public int fErase;
            public RECT rcPaint;
            public int fRestore;
            public int fIncUpdate;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] rgbReserved;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PAINTSTRUCT
    {
        public IntPtr hdc;
        public int fErase;
        public RECT rcPaint;
        public int fRestore;
        public int fIncUpdate;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] rgbReserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }
}
