using System.IO;
using PelvoTra.Controls;
using PelvoTra.Services;

namespace PelvoTra.Models;

// One open document: its editor, the tab page that shows it and what the main window knows
// about its file.
internal sealed class DocumentTab
{
    internal DocumentTab(ScintillaNET.Scintilla editor, TabPage tabPage, Panel container, string? filePath, string untitledName)
    {
        Editor = editor;
        TabPage = tabPage;
        Container = container;
        FilePath = filePath;
        UntitledName = untitledName;
    }

    public ScintillaNET.Scintilla Editor { get; }
    public TabPage TabPage { get; }
    /// <summary>
    /// Fills the TabPage and holds the editor, the find bar and the JSON tree.
    /// </summary>
    public Panel Container { get; }
    public string? FilePath { get; set; }
    public string UntitledName { get; }
    public string DisplayName => FilePath != null ? Path.GetFileName(FilePath) : UntitledName;

    /// <summary>
    /// The editor is away from its save point, or the tab was marked dirty without an edit.
    /// </summary>
    public bool IsDirty => Editor.Modified || ForcedDirty;
    public bool ForcedDirty { get; set; }

    public string? BackupId { get; set; }
    public bool BackupStale { get; set; }

    public bool HasPendingChange { get; set; }
    public bool ReloadPromptShowing { get; set; }
    public System.Windows.Forms.Timer? ReloadDebounceTimer { get; set; }
    public DateTime KnownWriteTimeUtc { get; set; }
    public FileSystemWatcher? Watcher { get; set; }

    public FileEncoding Encoding { get; set; } = FileEncoding.Utf8;
    public bool HadInvalidBytes { get; set; }
    public SyntaxLanguage Language { get; set; } = SyntaxLanguages.PlainText;

    public FindReplaceBar? FindBar { get; set; }
    public JsonTreePanel? JsonTree { get; set; }
    public Splitter? JsonTreeSplitter { get; set; }
}
