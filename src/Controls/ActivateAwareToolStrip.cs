namespace PelvoTra.Controls;

/// <summary>
/// A ToolStrip whose buttons act on the click that activates the window. A plain ToolStrip
/// answers WM_MOUSEACTIVATE with MA_ACTIVATEANDEAT while its form is inactive, so that first
/// click only brings the window forward and the button has to be clicked again.
/// </summary>
internal sealed class ActivateAwareToolStrip : ToolStrip
{
    private const int WM_MOUSEACTIVATE = 0x0021;
    private const int MA_ACTIVATE = 1;
    private const int MA_ACTIVATEANDEAT = 2;

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);

        if (m.Msg == WM_MOUSEACTIVATE && m.Result == (IntPtr)MA_ACTIVATEANDEAT)
            m.Result = (IntPtr)MA_ACTIVATE;
    }
}
