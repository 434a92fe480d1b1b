using PelvoTra.Models;

namespace PelvoTra.Services;

// Full-screen mode: the borderless window covers the whole monitor, with the tab strip replaced
// by just the current tab's editor. Entering moves the active tab's Container out of its
// TabPage and docks it into the form, with the chrome controls hidden; exiting moves it
// straight back. The container and editors are never recreated, so the buffer, selection,
// scroll, zoom and language all carry across untouched.
//
// State lives here rather than being derived from window chrome, because the chrome has
// already been stripped when Exit runs.
internal sealed class FullScreenController
{
    readonly Form form;
    /// <summary>
    /// These controls are hidden on entry and shown again on exit.
    /// </summary>
    readonly Control[] chrome;

    FormBorderStyle preFullScreenBorderStyle;
    FormWindowState preFullScreenWindowState;
    Rectangle preFullScreenBounds;

    internal bool IsFullScreen { get; private set; }
    // The tab whose editor is currently docked into this mode. Captured at entry and held
    // until exit, so the exit targets the tab that was lifted out.
    internal DocumentTab? ActiveTab { get; private set; }
    // The window bounds and state saved on entering full-screen mode.
    internal Rectangle PreFullScreenBounds => preFullScreenBounds;
    internal FormWindowState PreFullScreenWindowState => preFullScreenWindowState;

    internal FullScreenController(Form form, params Control[] chrome)
    {
        this.form = form;
        this.chrome = chrome;
    }

    /// <summary>
    /// Without an active tab there is nothing to lift out, so entering is skipped. Exiting uses
    /// ActiveTab and ignores the argument.
    /// </summary>
    internal void Toggle(DocumentTab? activeTab)
    {
        if (IsFullScreen)
            Exit();
        else if (activeTab is not null)
            Enter(activeTab);
    }

    // Save the current window bounds and state before moving anything, so exiting can put the
    // window back exactly - including when it was maximized (its normal-state bounds are then
    // the RestoreBounds).
    private void Enter(DocumentTab tab)
    {
        preFullScreenBorderStyle = form.FormBorderStyle;
        preFullScreenWindowState = form.WindowState;
        preFullScreenBounds = form.WindowState == FormWindowState.Normal
            ? new Rectangle(form.Location, form.Size)
            : form.RestoreBounds;
        ActiveTab = tab;

        // Adopt the monitor the window currently occupies rather than picking a new one.
        Rectangle screen = Screen.FromControl(form).Bounds;

        // Out of its TabPage first, then into the form.
        tab.TabPage.Controls.Remove(tab.Container);
        // The container is already out of the tab strip at this point, so hiding the strip does
        // not hide it.
        foreach (Control c in chrome)
            c.Visible = false;
        form.Controls.Add(tab.Container);
        // Fill makes the editor take the whole client area once the chrome is hidden.
        tab.Container.Dock = DockStyle.Fill;
        // Keeps the docked container in front of the remaining form controls.
        tab.Container.BringToFront();

        // Normal first so the border can be taken away; then cover exactly the screen.
        form.WindowState = FormWindowState.Normal;
        form.FormBorderStyle = FormBorderStyle.None;
        // Screen Bounds is used rather than WorkingArea, so the taskbar is covered too.
        form.Bounds = screen;

        IsFullScreen = true;
        tab.Editor.Focus();
    }

    private void Exit()
    {
        // Exit is only reached while IsFullScreen is true, and Enter sets that only after
        // ActiveTab is assigned.
        DocumentTab tab = ActiveTab!;

        // This is the reverse of Enter's order. A control has one parent at a time, so it leaves
        // the form before rejoining its TabPage.
        form.Controls.Remove(tab.Container);           // out of the form
        tab.TabPage.Controls.Add(tab.Container);       // back into its TabPage
        tab.Container.Dock = DockStyle.Fill;

        // Normal state before the bounds, so the saved normal-state rect is applied as such;
        // maximize again afterwards if that's how the window was.
        form.FormBorderStyle = preFullScreenBorderStyle;
        form.WindowState = FormWindowState.Normal;
        // For example, a window maximized at entry gets its RestoreBounds here and is then
        // maximized again, so un-maximizing later returns it to that rectangle.
        form.Bounds = preFullScreenBounds;
        if (preFullScreenWindowState == FormWindowState.Maximized)
            form.WindowState = FormWindowState.Maximized;

        foreach (Control c in chrome)
            c.Visible = true;

        IsFullScreen = false;
        // Clearing the reference keeps the next Enter from targeting a stale tab.
        ActiveTab = null;
        tab.Editor.Focus();
    }
}
