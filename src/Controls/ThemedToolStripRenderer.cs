using System.Drawing.Drawing2D;
using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// Flat light or dark look for the menu bar, toolbar, status bar and their drop-downs, in place
/// of the professional renderer's gradients and system colours, which stay light in dark mode.
/// </summary>
internal sealed class ThemedToolStripRenderer : ToolStripProfessionalRenderer
{
    private readonly bool border;
    private readonly Color surface;
    private readonly Color hover;
    private readonly Color pressed;
    private readonly Color checkedBack;
    private readonly Color line;
    private readonly Color text;
    private readonly Color disabledText;

    /// <param name="border">A line along the top edge, which sets the status bar off from the page above it.</param>
    internal ThemedToolStripRenderer(bool dark, bool border = false)
    {
        this.border = border;
        surface = dark ? ThemeColors.DarkSurface : Color.FromArgb(250, 250, 250);
        hover = dark ? Color.FromArgb(62, 62, 64) : Color.FromArgb(229, 241, 251);
        pressed = dark ? Color.FromArgb(80, 80, 84) : Color.FromArgb(204, 228, 247);
        checkedBack = dark ? Color.FromArgb(9, 71, 113) : Color.FromArgb(204, 228, 247);
        line = dark ? Color.FromArgb(63, 63, 70) : Color.FromArgb(215, 215, 215);
        text = dark ? Color.White : Color.FromArgb(30, 30, 30);
        disabledText = dark ? Color.FromArgb(110, 110, 110) : Color.FromArgb(160, 160, 160);
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) =>
        Fill(e.Graphics, surface, e.AffectedBounds);

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(line);
        if (e.ToolStrip is ToolStripDropDown)
            e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        else if (border)
            e.Graphics.DrawLine(pen, 0, 0, e.ToolStrip.Width, 0);
    }

    // The image column of a drop-down keeps the menu's colour instead of a gradient.
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) =>
        Fill(e.Graphics, surface, e.AffectedBounds);

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var item = e.Item;
        if (!item.Enabled || !(item.Selected || item.Pressed))
            return;

        // A drop-down item's highlight stops short of the menu's border.
        var bounds = item.IsOnDropDown ? new Rectangle(2, 0, item.Width - 4, item.Height) : new Rectangle(Point.Empty, item.Size);
        Fill(e.Graphics, item.Pressed && !item.IsOnDropDown ? pressed : hover, bounds);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) => RenderButton(e.Graphics, e.Item);

    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e) => RenderButton(e.Graphics, e.Item);

    private void RenderButton(Graphics g, ToolStripItem item)
    {
        if (!item.Enabled)
            return;

        Color? back = item.Pressed ? pressed
            : item.Selected ? hover
            : item is ToolStripButton { Checked: true } ? checkedBack
            : null;
        if (back is { } color)
            Fill(g, color, new Rectangle(Point.Empty, item.Size));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Menu items take the theme's text colour; the other items keep their strip's ForeColor.
        if (e.Item is ToolStripMenuItem)
            e.TextColor = e.Item.Enabled ? text : disabledText;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = e.Item?.Enabled == false ? disabledText : text;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // The base draws a black tick on a pale box, which is lost on the dark menu.
        var box = Rectangle.Inflate(e.ImageRectangle, 2, 2);
        Fill(e.Graphics, checkedBack, box);

        var smoothing = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(text, 1.6f);
        int x = box.Left + box.Width / 4, y = box.Top + box.Height / 2, unit = box.Width / 6;
        e.Graphics.DrawLines(pen, new[] { new Point(x, y), new Point(x + unit, y + unit), new Point(x + 3 * unit, y - unit * 3 / 2) });
        e.Graphics.SmoothingMode = smoothing;
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(line);
        var size = e.Item.Size;
        if (e.Vertical)
            e.Graphics.DrawLine(pen, size.Width / 2, 4, size.Width / 2, size.Height - 4);
        else
            e.Graphics.DrawLine(pen, 4, size.Height / 2, size.Width - 4, size.Height / 2);
    }

    private static void Fill(Graphics g, Color color, Rectangle bounds)
    {
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, bounds);
    }
}
