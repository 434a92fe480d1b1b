using PelvoTra.Services;

namespace PelvoTra;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's startup hook: handles install/update/uninstall callbacks.
        Velopack.VelopackApp.Build().Run();

        // A second launch hands its files to the app that is already running instead
        // of starting another copy.
        using SingleInstance instance = SingleInstance.Acquire();
        // Only a secondary copy that managed to hand off its files exits; if the send fails it
        // falls through and opens its own window.
        if (!instance.IsPrimary && instance.TrySendFilesToPrimary(args))
            return;

        CrashReport.Install();
        ApplicationConfiguration.Initialize();
        MainForm form = new(args);
        // Listening starts only once the form exists, so files passed by a later launch have
        // somewhere to open.
        instance.StartListening(form.OpenFilesFromAnotherInstance);
        Application.Run(form);
    }
}
