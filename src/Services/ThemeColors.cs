namespace PelvoTra.Services;

// The dark theme's shared colours; the light theme uses the system and literal colours.
internal static class ThemeColors
{
    /// <summary>Behind the text: the editor, the tab pages and the JSON tree.</summary>
    internal static readonly Color DarkDocument = Color.FromArgb(13, 17, 23);
    /// <summary>Toolbar, status bar, find bar and dialogs.</summary>
    internal static readonly Color DarkSurface = Color.FromArgb(37, 37, 38);
    /// <summary>Window frame, tab strip, splitters and edit boxes.</summary>
    internal static readonly Color DarkChrome = Color.FromArgb(30, 30, 30);
}
