using System.IO;
using System.IO.Pipes;
using System.Text;

namespace PelvoTra.Services;

// Makes the app behave like a single-window program: launching it again hands its file
// paths (or just an activate request) to the instance that's already running, and exits.
// The first instance owns a named mutex; later instances find it held and become clients.
// Hand-off is a per-user named pipe carrying newline-separated paths.
internal sealed class SingleInstance : IDisposable
{
    // Mutex name (Local\... = this logon session only).
    private const string MutexName = @"Local\PelvoTra.SingleInstance";
    private const int ConnectTimeoutMs = 3000;
    private const int RetryDelayMs = 1000;

    // The primary is about to bring its window to the front, which Windows only allows a
    // process that has been granted the foreground right; without it the primary's window
    // would only flash its taskbar button. This instance grants that right to any process.
    private const uint ASFW_ANY = unchecked((uint)-1);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint dwProcessId);

    /// <summary>
    /// This handle stays open until Dispose. A named mutex exists only while some handle to it is
    /// open, so closing it early would let the next launch become a second primary.
    /// </summary>
    private readonly Mutex? mutex; // null when the OS refused the mutex entirely (isPrimary then true)

    // Per-user pipe name, so separate users on a shared machine don't collide.
    private static string PipeName => $"PelvoTra.{Environment.UserName}";

    internal bool IsPrimary { get; }

    private SingleInstance(Mutex? mutex, bool isPrimary)
    {
        this.mutex = mutex;
        IsPrimary = isPrimary;
    }

    // Acquire before entering the Application.Run loop. If the mutex can't be created or
    // opened (locked-down environments) the app carries on as a normal standalone instance.
    internal static SingleInstance Acquire()
    {
        try
        {
            // createdNew reports whether this call created the mutex (true) or found one
            // already existing (false), which is exactly "are we the primary instance".
            var mutex = new Mutex(initiallyOwned: false, name: MutexName, out bool createdNew);
            return new SingleInstance(mutex, createdNew);
        }
        catch
        {
            // A failed mutex still counts as primary so the app starts, which means several such
            // instances can run side by side.
            return new SingleInstance(null, true);
        }
    }

    // Returns false when no existing instance could be reached, in which case the caller
    // should fall back to running as a normal standalone instance.
    internal bool TrySendFilesToPrimary(IEnumerable<string> paths)
    {
        try
        {
            // Best effort, see ASFW_ANY above. If it doesn't take, nothing is lost - the
            // activation request still reaches the primary, and where user32 is absent the call
            // throws and is skipped.
            try { AllowSetForegroundWindow(ASFW_ANY); } catch { }

            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Connect throws after 3 s when no primary is listening, and this method then returns
            // false.
            client.Connect(ConnectTimeoutMs);
            // The writer emits no BOM, so the first path arrives without a leading U+FEFF.
            // AutoFlush sends each line as it is written.
            using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
            // An empty-but-successful message (no lines at all) means "no files from me -
            // just bring your existing window forward", which is what a plain re-launch with
            // no arguments asks for.
            foreach (string path in paths)
                writer.WriteLine(ToFullPath(path));
            // The primary reads until this end closes, which happens when the client is disposed
            // on leaving this block.
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Only the primary instance calls this: create its pipe and start serving connections
    // on a background thread. Each received set of lines is delivered via onFilesReceived;
    // the caller is responsible for marshalling UI work onto its own thread.
    internal void StartListening(Action<IReadOnlyList<string>> onFilesReceived)
    {
        // A background thread keeps this endless loop from holding the process open after the last
        // form closes.
        var thread = new Thread(() => ListenLoop(onFilesReceived))
        {
            IsBackground = true,
            Name = "SingleInstanceListener"
        };
        thread.Start();
    }

    private static void ListenLoop(Action<IReadOnlyList<string>> onFilesReceived)
    {
        while (true)
        {
            try
            {
                // One in-flight connection at a time: a single sequential server keeps
                // ordering deterministic and the threading model trivial.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1);
                // This blocks only the listener thread. A fresh server instance is created for
                // every connection.
                server.WaitForConnection();
                using var reader = new StreamReader(server, new UTF8Encoding(false));

                var paths = new List<string>();
                // Lines are read until the client closes its end. Empty lines are dropped, so a
                // client that sent nothing delivers an empty list.
                while (reader.ReadLine() is { } line)
                {
                    if (line.Length > 0) paths.Add(line);
                }
                // This runs on the listener thread. If the callback throws, the catch below pauses
                // one second and the loop goes on.
                onFilesReceived(paths);
            }
            catch
            {
                // E.g. the pipe was disconnected abruptly by a client that was killed
                // mid-write - nothing to clean up here, just accept the next one.
                Thread.Sleep(RetryDelayMs);
            }
        }
    }

    private static string ToFullPath(string path)
    {
        // Relative paths are resolved against the sender's working directory, which the primary
        // does not share. A path that can't be resolved is sent as typed.
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }

    public void Dispose()
    {
        mutex?.Dispose();
    }
}
