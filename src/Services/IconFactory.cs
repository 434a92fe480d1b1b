using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace PelvoTra.Services;

// Renders a single Segoe icon glyph into a bitmap so it can be dropped into a menu item. The
// glyph is drawn at the requested size in the requested colour, which lets the caller produce
// stateful variants (e.g. a dimmed "off" state or a coloured "on" state) without any asset files.
internal static class IconFactory
{
    private static readonly string[] IconFontCandidates =
    {
        "Segoe Fluent Icons",   // Windows 11
        "Segoe MDL2 Assets",    // Windows 10
        "Segoe UI Symbol"
    };

    // Resolved once; falls back to a generic family rather than throwing if none of the
    // candidates is installed.
    private static readonly Lazy<FontFamily> IconFontFamily = new(() =>
    {
        foreach (string name in IconFontCandidates)
        {
            // new FontFamily throws ArgumentException when the family isn't installed.
            try { return new FontFamily(name); }
            catch (ArgumentException) { /* not installed, try the next */ }
        }
        return FontFamily.GenericSansSerif;
    });

    /// <summary>
    /// The caller owns the returned Bitmap and disposes it. Size is both the width and the height
    /// in pixels.
    /// </summary>
    public static Bitmap CreateGlyph(char glyph, Color color, int size)
    {
        var bitmap = new Bitmap(size, size);
        using Graphics g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The glyph's em size is 78% of the box, leaving a margin inside the square. For example,
        // a 16 px icon uses a 12.48 px font.
        using var font = new Font(IconFontFamily.Value, size * 0.78f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        // The string is centred both ways in the full square.
        g.DrawString(glyph.ToString(), font, brush, new RectangleF(0, 0, size, size), format);
        return bitmap;
    }
}
