using System.IO;
using PelvoTra.Models;

namespace PelvoTra.Services;

// Watches files open in the editor and reacts when another program rewrites a file: a clean
// tab silently follows the file, while unsaved edits are put in front of the user. Watcher
// events arrive on background threads, so every tab access is marshalled onto the UI thread
// first, and anything UI-related is gated behind IsDisposed because the form can close while a
// change notification is still in flight.
internal sealed class FileChangeWatcher
{
    readonly Form form;
    readonly Action<DocumentTab> reloadTabContent;
    readonly Func<DocumentTab, bool> isTabOpen;
    readonly Func<DocumentTab, bool> isTabActive;
    readonly Action<DocumentTab> markTabChanged;
    readonly Action<DocumentTab> closeTab;

    /// <summary>
    /// The watcher never reaches into the tab strip itself. Opening state, reloads, change marks
    /// and closing all go through these callbacks, and it only reads and writes the tab's own
    /// fields.
    /// </summary>
    internal FileChangeWatcher(Form form,
                               Action<DocumentTab> reloadTabContent,
                               Func<DocumentTab, bool> isTabOpen,
                               Func<DocumentTab, bool> isTabActive,
                               Action<DocumentTab> markTabChanged,
                               Action<DocumentTab> closeTab)
    {
        this.form = form;
        this.reloadTabContent = reloadTabContent;
        this.isTabOpen = isTabOpen;
        this.isTabActive = isTabActive;
        this.markTabChanged = markTabChanged;
        this.closeTab = closeTab;
    }

    // Replaces any previous watcher of the tab. All of this is best-effort and must never
    // throw into the UI.
    internal void StartWatching(DocumentTab tab)
    {
        // Stopping first means a tab that now points at another path never keeps listening to its
        // old file.
        StopWatching(tab);
        if (tab.FilePath is null)
            return;

        string? directory = Path.GetDirectoryName(tab.FilePath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            return;

        try
        {
            // The filter is the bare file name, so only this one file in the directory raises
            // events.
            var watcher = new FileSystemWatcher(directory, Path.GetFileName(tab.FilePath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            // LastWrite also fires on attribute/security flushes; the handler re-checks the
            // actual write time against what we last synced before doing anything.
            watcher.Changed += (_, _) => OnFileChangedOnDisk(tab);
            // Created and Renamed cover a file that reappears under this name or is renamed onto
            // or away from it. Deleted lets Decide find the file gone.
            watcher.Created += (_, _) => OnFileChangedOnDisk(tab);
            watcher.Renamed += (_, _) => OnFileChangedOnDisk(tab);
            watcher.Deleted += (_, _) => OnFileChangedOnDisk(tab);
            // This is enabled only after every handler is attached, so no event can be raised with
            // a handler still missing.
            watcher.EnableRaisingEvents = true;
            tab.Watcher = watcher;
        }
        catch
        {
            // Best effort: without a watcher the file simply isn't live-watched.
        }
    }

    internal static void StopWatching(DocumentTab tab)
    {
        tab.Watcher?.Dispose();
        tab.Watcher = null;
    }

    // Runs on a watcher thread: marshal to the UI thread, coalesce the burst of events a single
    // save produces, then make the decision there.
    private void OnFileChangedOnDisk(DocumentTab tab)
    {
        // This check only exits early. The handle can still go away before BeginInvoke runs, which
        // is why the catch below exists.
        if (form.IsDisposed)
            return;
        try
        {
            form.BeginInvoke(() =>
            {
                // Events that arrive while the modal prompt is open are dropped here, because that
                // prompt's answer already covers them.
                if (!isTabOpen(tab) || tab.ReloadPromptShowing)
                    return;
                // Each tab has one timer, created on the first event and reused for every later
                // burst.
                if (tab.ReloadDebounceTimer is null)
                {
                    var timer = new System.Windows.Forms.Timer { Interval = 400 };
                    timer.Tick += (_, _) =>
                    {
                        // The timer fires once. It is stopped before Decide because a modal prompt
                        // keeps pumping messages and would otherwise tick into Decide again.
                        timer.Stop();
                        Decide(tab);
                    };
                    tab.ReloadDebounceTimer = timer;
                }
                // Stop and Start restart the 400 ms window, so Decide runs 400 ms after the last
                // event. For example, events at 0, 50 and 120 ms give one Decide at about 520 ms.
                tab.ReloadDebounceTimer.Stop();
                tab.ReloadDebounceTimer.Start();
            });
        }
        catch (InvalidOperationException)
        {
            // Handle not available yet/anymore - nothing sensible to do.
        }
    }

    // UI thread. A clean buffer always silently follows the file from disk. Unsaved edits are
    // put in front of the user only when the app is visibly in use; otherwise the change is
    // recorded as pending and the question is asked the next time the app is active.
    private void Decide(DocumentTab tab)
    {
        if (!isTabOpen(tab) || tab.FilePath is null)
            return;

        // A missing file skips the write-time comparison. Even when the buffer is clean, it always
        // goes on to the pending or prompt path.
        bool exists = File.Exists(tab.FilePath);
        if (exists && GetLastWriteTimeUtc(tab.FilePath) == tab.KnownWriteTimeUtc)
            return; // some other housekeeping flush, content unchanged as far as we know

        if (exists && !tab.IsDirty)
        {
            // Reloading also resynchronises the write-time baseline, so a change we already
            // incorporated isn't re-announced.
            reloadTabContent(tab);
            return;
        }

        // Bursts that repeat before the user returns mark the tab only once.
        if (!isTabActive(tab) || !form.ContainsFocus)
        {
            if (!tab.HasPendingChange)
            {
                tab.HasPendingChange = true;
                markTabChanged(tab);
            }
            return;
        }

        Prompt(tab);
    }

    // Surfaces a change that was recorded while the app wasn't in use.
    internal void PromptForPendingChange(DocumentTab tab)
    {
        if (tab is null || !tab.HasPendingChange || tab.ReloadPromptShowing || !isTabOpen(tab))
            return;
        // The flag is cleared before acting, so a second call for the same change does nothing.
        tab.HasPendingChange = false;
        markTabChanged(tab);

        // The file and the dirty state are checked again here, since either may have changed since
        // the change was recorded.
        if (tab.FilePath is not null && File.Exists(tab.FilePath) && !tab.IsDirty)
            reloadTabContent(tab);
        else
            Prompt(tab);
    }

    // UI thread: the actual question, with Yes/No answers. The dialog is modal, so the prompt
    // decision can be reset afterwards.
    private void Prompt(DocumentTab tab)
    {
        if (tab.FilePath is null)
            return;
        // This is set before the modal dialog opens so OnFileChangedOnDisk ignores events that
        // arrive while it is up.
        tab.ReloadPromptShowing = true;
        try
        {
            string name = Path.GetFileName(tab.FilePath);
            if (!File.Exists(tab.FilePath))
            {
                DialogResult keep = MessageBox.Show(form,
                    $"\"{name}\" has been deleted or moved.\n\nKeep it open in the editor?",
                    "File Deleted", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // isTabOpen is checked again because the tab may have been closed while the dialog
                // was open.
                if (keep == DialogResult.No && isTabOpen(tab))
                {
                    closeTab(tab);
                }
                else
                {
                    tab.ForcedDirty = true;    // never saved since the file went away
                    tab.BackupStale = true;
                    markTabChanged(tab);
                }
                return;
            }

            // Button2 (No) is the default, so pressing Enter keeps the user's edits.
            DialogResult reload = MessageBox.Show(form,
                $"\"{name}\" has been changed by another program, and you have unsaved changes to it here.\n\nReload it from disk and discard your changes?",
                "File Changed", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // Answering No adopts the current write time as the baseline, so this same write is
            // not asked about again, but a later one is.
            if (reload == DialogResult.Yes && isTabOpen(tab))
                reloadTabContent(tab);
            else
                tab.KnownWriteTimeUtc = GetLastWriteTimeUtc(tab.FilePath);
        }
        finally
        {
            tab.ReloadPromptShowing = false;
            // A change recorded while the modal prompt was up is covered by this decision too.
            if (tab.HasPendingChange)
            {
                tab.HasPendingChange = false;
                markTabChanged(tab);
            }
        }
    }

    /// <summary>
    /// This never throws. Any failure to read the time yields DateTime.MinValue.
    /// </summary>
    internal static DateTime GetLastWriteTimeUtc(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }
}
