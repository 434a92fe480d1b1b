namespace PelvoTra;

// Shortcuts must fire while focus is inside the editor, where keys go to the
// control rather than the form.
// A message filter intercepts the key before the control gets it.
internal sealed class ShortcutKeyFilter : IMessageFilter
{
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private readonly Func<Keys, bool> handleShortcut;

    public ShortcutKeyFilter(Func<Keys, bool> handleShortcut) => this.handleShortcut = handleShortcut;

    public bool PreFilterMessage(ref Message m)
    {
        if (m.Msg is not (WM_KEYDOWN or WM_SYSKEYDOWN)) return false;
        // The low word of WParam is the virtual key; the current modifier state is OR-ed in so
        // Ctrl+F and plain F are told apart.
        Keys key = (Keys)((int)m.WParam & 0xFFFF) | Control.ModifierKeys;
        // Returning true swallows the key so the control never sees it; false lets it through as
        // usual.
        return handleShortcut(key);
    }
}
