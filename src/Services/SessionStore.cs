using System.IO;
using System.Text.Json;
using PelvoTra.Models;

namespace PelvoTra.Services;

// Persists the open-tab session in the standard per-user AppData area, and reloads it on the
// next launch. A custom path may be passed instead.
internal sealed class SessionStore
{
    private readonly string filePath;

    internal SessionStore(string overrideFilePath = null)
    {
        if (overrideFilePath is not null)
        {
            this.filePath = overrideFilePath;
            return;
        }

        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelvoTra");
        // The directory is not created here. Save creates it on the first write.
        this.filePath = Path.Combine(directory, "session.json");
    }

    // A restore that can't run because the session file was unparseable would otherwise
    // silently vanish: keep an inert copy beside the session file so the user can recover
    // the tab list by hand. Overwritten on each such start - recovery aid, not history.
    internal string UnreadableCopyPath => filePath + ".unreadable";

    // Returns an empty session when none has been saved yet or the file is missing or
    // unreadable, so the first launch and any corrupted configuration fall back gracefully
    // to a single fresh tab.
    internal SessionState Load()
    {
        try
        {
            // A missing file means a first launch, not corruption, so no unreadable copy is made.
            if (!File.Exists(filePath))
                return new SessionState();

            string json = File.ReadAllText(filePath);
            // A file holding just the JSON literal null deserializes to null and also falls back
            // to an empty session.
            return JsonSerializer.Deserialize<SessionState>(json) ?? new SessionState();
        }
        catch
        {
            // This is also reached when the read itself failed. The copy may then fail too and is
            // skipped.
            KeepUnreadableCopy();
            return new SessionState();
        }
    }

    // Best-effort, like the rest of this class: the fallback still happens to the caller.
    private void KeepUnreadableCopy()
    {
        try { File.Copy(filePath, UnreadableCopyPath, overwrite: true); }
        catch { /* nothing more we can do safely */ }
    }

    // Write-then-rename keeps the previous session file intact if the process is killed
    // mid-write, which matters because a partial write could otherwise corrupt the list.
    internal void Save(SessionState state)
    {
        try
        {
            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            string json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            // The temp file sits beside the target, so the move stays on one volume.
            string tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, json);
            // Until this line the previous session file is untouched. The move replaces it in one
            // step.
            File.Move(tempPath, filePath, overwrite: true);
        }
        catch
        {
            // Session persistence is a convenience only; never let a failed save break exit.
            TryDeleteLeftoverTempFile();
        }
    }

    // A write that succeeded but whose move failed (locked file, name too long, access
    // denied) leaves the full session JSON in the temp name; don't let it accumulate.
    private void TryDeleteLeftoverTempFile()
    {
        try
        {
            string tempPath = filePath + ".tmp";
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
        catch
        {
            // Best effort: nothing more we can do safely.
        }
    }
}
