using System.Text;

namespace PelvoTra.Services;

// Crash recovery: every open tab is written to <appdata>\PelvoTra\backup\ on each
// change, so an unexpected close or a crash never loses work.
internal sealed class BackupStore
{
    private readonly string directory;

    internal BackupStore(string? overrideDirectory = null) =>
        directory = overrideDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelvoTra", "backup");

    // A GUID never changes, so renaming or saving a file elsewhere cannot orphan its backup.
    internal static string NewId() => Guid.NewGuid().ToString("N");

    private string PathFor(string id) => Path.Combine(directory, id + ".txt");

    internal bool Write(string id, string text)
    {
        string path = PathFor(id);
        // Writing to a temp file and then moving it over the backup means a crash mid-write leaves
        // the previous backup whole.
        string temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(directory);
            // UTF-8 without a byte order mark; Read decodes as UTF-8, so both ends agree.
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch
        {
            // A failed write leaves no stray .tmp behind; the caller learns of it only through the
            // false result.
            TryDelete(temp);
            return false;
        }
    }

    internal string? Read(string id)
    {
        try
        {
            string path = PathFor(id);
            // A missing or unreadable backup reads as null rather than throwing.
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
        catch
        {
            return null;
        }
    }

    internal void Delete(string id) => TryDelete(PathFor(id));

    // Oldest first, newest last: the order tabs are restored in.
    internal List<string> ListIds()
    {
        try
        {
            // No folder yet means nothing has been backed up, so the result is empty rather than
            // an error.
            if (!Directory.Exists(directory)) return [];
            return new DirectoryInfo(directory).EnumerateFiles("*.txt")
                .OrderBy(file => file.LastWriteTimeUtc)
                .Select(file => Path.GetFileNameWithoutExtension(file.Name))
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    // Drops backups for tabs that no longer exist (closed, or left over from a prior
    // run), so the recovery set always matches the live tab set.
    internal void DeleteAllExcept(IEnumerable<string> keepIds)
    {
        try
        {
            if (!Directory.Exists(directory)) return;
            // Case-insensitive, matching how Windows compares file names.
            HashSet<string> keep = new(keepIds, StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.EnumerateFiles(directory))
            {
                string name = Path.GetFileName(file);
                // Files without the .txt extension, such as leftover .tmp files, keep their full
                // name as the id, never match a kept id, and so are removed too.
                string id = name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
                    ? name[..^4]
                    : name;
                if (!keep.Contains(id)) TryDelete(file);
            }
        }
        catch
        {
            // Stale backups are harmless, so this is best effort.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // Losing a backup is preferred over crashing.
        }
    }
}
