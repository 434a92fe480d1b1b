namespace PelvoTra.Services;

// Files dropped onto an editor are opened, not pasted: the editor covers most of the window,
// so the window's own drop target would rarely see them.
internal static class EditorFileDrop
{
    internal static void Attach(ScintillaNET.Scintilla editor, Action<string[]> onFiles)
    {
        editor.AllowDrop = true;
        editor.DragEnter += (_, e) =>
            e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        editor.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths)
                onFiles(paths);
        };
    }
}
