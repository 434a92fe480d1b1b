using PelvoTra.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelvoTra.Tests;

// A folder of the test's own for files, the session and the backups; deleted afterwards.
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "PelvoTra.Tests", Guid.NewGuid().ToString("N"))).FullName;

    public string SessionFile => Path.Combine(Root, "session.json");
    public string BackupFolder => Path.Combine(Root, "backup");

    public string WriteFile(string name, string text)
    {
        string path = Path.Combine(Root, name);
        File.WriteAllText(path, text);
        return path;
    }

    // Built as Program builds it, but with this folder's session and backups; shown, with its
    // Shown handling (the session restore) run.
    public MainForm StartMainForm(params string[] files)
    {
        var form = new MainForm(files, new SessionStore(SessionFile), new BackupStore(BackupFolder));
        form.Show();
        Ui.Pump();
        return form;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}

internal static class Ui
{
    // MainForm's private handlers, called as its shortcuts, menus and buttons call them.
    public static object? Call(this MainForm form, string method, params object?[] args) =>
        typeof(MainForm).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(form, args);

    public static T Field<T>(this MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .GetValue(form)!;

    public static void Set(this MainForm form, string name, object? value) =>
        typeof(MainForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(form, value);

    // Lets queued messages (Shown, BeginInvoke, timers due) run.
    public static void Pump(int milliseconds = 100)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(5);
        } while (DateTime.UtcNow < until);
    }

    // Pumps until done() holds, for at most the given time (watchers and timers run meanwhile).
    public static void PumpUntil(Func<bool> done, int milliseconds = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done() && DateTime.UtcNow < until)
            Pump(20);
    }
}
