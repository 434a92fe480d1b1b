using PelvoTra.Services;

namespace PelvoTra.Models;

// What SessionStore writes on every change and reads back on the next start.
internal sealed class SessionState
{
    public List<SessionTab> Tabs { get; set; } = new();
    public int ActiveTabIndex { get; set; }
    public bool DarkMode { get; set; }
    public bool WordWrap { get; set; }
    public int WindowWidth { get; set; }
    public int WindowHeight { get; set; }
    /// <summary>
    /// -1 in both coordinates means no saved position.
    /// </summary>
    public int WindowX { get; set; } = -1;
    public int WindowY { get; set; } = -1;
    public FormWindowState WindowState { get; set; }
}

internal sealed class SessionTab
{
    public string? FilePath { get; set; }
    public string? UntitledName { get; set; }
    public string? BackupId { get; set; }
    public DateTime? KnownWriteTimeUtc { get; set; }
    public bool HadInvalidBytes { get; set; }
    public FileEncoding Encoding { get; set; }
    public LineEnding LineEnding { get; set; }
    public int CaretPosition { get; set; }
    public int FirstVisibleLine { get; set; }
    public int Zoom { get; set; }
}
