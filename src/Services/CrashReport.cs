namespace PelvoTra.Services;

// Catches exceptions that escape the message loop or other threads and tells the
// user once, instead of leaving them guessing whether the app is still running.
internal static class CrashReport
{
    private static bool alreadyReported;

    // Called once from Main, before anything else can throw. AppDomain covers the
    // non-UI threads that the ThreadException handler would never see.
    internal static void Install()
    {
        // Routes UI-thread exceptions to ThreadException instead of letting them end the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Report(e.Exception);
        // ExceptionObject is typed object and need not be an Exception; anything else is ignored
        // by Report.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);
    }

    private static void Report(Exception? exception)
    {
        // One event can fire several times as an exception cascades; show it once.
        if (alreadyReported || exception is null) return;
        // Set before the dialog opens, so an exception raised while it is showing is not reported
        // again.
        alreadyReported = true;
        try
        {
            // Open tabs are remembered on every change, so restarting is safe.
            MessageBox.Show(
                exception.GetType().Name + ": " + exception.Message
                    + "\n\nThe app will keep running, but something just went wrong."
                    + " Your open tabs are remembered, so restarting is safe.\n\n" + exception.StackTrace,
                "PelvoTra", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch
        {
            // Reporting a crash must never itself crash the app.
        }
    }
}
