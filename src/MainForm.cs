/*
 * Runs the main window of a tabbed text editor, keeping each open document as a DocumentTab inside
 * a TabList that wraps the tab control. The toolbar, menus, status-bar drop-downs, tab-strip
 * events, drag-and-drop, hand-overs from other instances and an application-wide key filter all
 * call the same few operations: open, save, close, reload and select. Edits and dirty-state
 * changes mark a tab's backup stale and restart a two-second timer. When the timer fires,
 * SaveSession writes backups for dirty tabs and records the tabs, view settings and window bounds.
 * On Shown the stored session is loaded and its tabs are rebuilt from files or backups, then
 * startup and handed-over files are opened. The sessionSaveSuspended flag lets batch operations
 * defer those saves to a single one at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelvoTra.Controls;
using PelvoTra.Models;
using PelvoTra.Services;

namespace PelvoTra
{
    /// <summary>
    /// Holds all window-level state; per-document state lives on DocumentTab, and the helper
    /// controllers receive delegates back into this form rather than holding a reference to the tab
    /// list.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// 200 MiB, that is 209,715,200 bytes; OpenFileTab refuses anything longer, so a
        /// 314,572,800-byte file reports "too large (300 MB)".
        /// </summary>
        private const long MaxFileSizeBytes = 200L * 1024 * 1024;

        private readonly FindBarController findBar = new FindBarController();
        private readonly JsonTreeController jsonTree = new JsonTreeController();
        private readonly UpdateService updateService = new UpdateService();
        /// <summary>
        /// Debounce for backups and session saves: ScheduleBackup restarts it on every change, and
        /// its tick stops it before calling SaveSession, so it fires once, two seconds after the
        /// last change.
        /// </summary>
        private readonly System.Windows.Forms.Timer backupTimer = new() { Interval = 2000 };

        /// <summary>
        /// Built in the constructor rather than inline, because it needs tabControl, which only
        /// exists after InitializeComponent.
        /// </summary>
        private readonly TabList tabs;
        private readonly SessionStore sessionStore;
        private readonly BackupStore backupStore;
        /// <summary>
        /// Kept until Shown, where these paths are opened after the saved session has been
        /// restored.
        /// </summary>
        private readonly string[] startupFiles;

        private readonly TabStripController tabStrip;
        private readonly FullScreenController fullScreen;
        private readonly FileChangeWatcher fileWatcher;
        private readonly ShortcutKeyFilter shortcutKeyFilter;

        /// <summary>
        /// Read through a lambda by TabStripController, so the tab strip always paints with the
        /// current value.
        /// </summary>
        private bool darkMode;
        /// <summary>
        /// CreateTab reads this, so tabs opened later get the same wrap mode as the ones already
        /// open.
        /// </summary>
        private bool wordWrap;
        /// <summary>
        /// While true, SaveSession returns at once without writing anything; batch operations set
        /// it, clear it in a finally block, and then call SaveSession once.
        /// </summary>
        private bool sessionSaveSuspended;
        /// <summary>
        /// Shared by the Open and Save As dialogs, so a second shortcut or click cannot stack
        /// another modal file dialog on top of one already open.
        /// </summary>
        private bool fileDialogShowing;

        /// <summary>Tab the tab context menu was opened on.</summary>
        private DocumentTab? contextMenuTargetTab;

        /// <summary>Ctrl+Shift+A overlay (null when closed).</summary>
        private TabSwitcher? tabSwitcher;

        /// <summary>Tick when the switcher last closed, so the button click that closed it doesn't reopen it.</summary>
        private long tabSwitcherClosedAt;

        /// <summary>Files handed over by other instances while this one is still loading; opened once the restore is done (null afterwards).</summary>
        private List<string>? filesHandedOverEarly = new();
        /// <summary>
        /// Guards filesHandedOverEarly, which is written from the hand-over thread and swapped to
        /// null on the UI thread in MainForm_Shown.
        /// </summary>
        private readonly object handOverLock = new();

        /// <summary>
        /// Most recently closed path is last; RememberClosedTab removes duplicates (ignoring case)
        /// and drops the oldest entry past MaxRecentlyClosed, and ReopenClosedTab pops from the
        /// end.
        /// </summary>
        private readonly List<string> recentlyClosedPaths = new();
        private const int MaxRecentlyClosed = 25;

        public MainForm()
            : this(Array.Empty<string>()) { }

        /// <param name="startupFiles">Files (and folders — they're skipped) to open in addition to the restored session.</param>
        public MainForm(string[] startupFiles)
            : this(startupFiles, new SessionStore(), new BackupStore()) { }

        /// <param name="sessionStore">Where the session is kept; passed in so it can be replaced.</param>
        internal MainForm(string[] startupFiles, SessionStore sessionStore, BackupStore backupStore)
        {
            // Stored before InitializeComponent, because nothing below may read them until the
            // controls exist.
            this.startupFiles = startupFiles;
            this.sessionStore = sessionStore;
            this.backupStore = backupStore;

            // Has to come first: TabList, FullScreenController, TabStripController and every Wire*
            // call below take controls that it creates.
            InitializeComponent();

            // The embedded icon is optional; if the resource is missing the form keeps its default
            // icon, and the stream is disposed once the Icon has been built.
            if (typeof(MainForm).Assembly.GetManifestResourceStream("PelvoTra.Resources.app.ico") is { } iconStream)
            {
                using (iconStream)
                    Icon = new Icon(iconStream);
            }

            tabs = new TabList(tabControl);
            AllowDrop = true;
            DragEnter += MainForm_DragEnter;
            DragDrop += MainForm_DragDrop;

            // Application-wide, so the shortcuts work whichever control has focus.
            shortcutKeyFilter = new ShortcutKeyFilter(HandleAppShortcut);
            // Removed again in MainForm_FormClosing once the close is no longer cancelled.
            Application.AddMessageFilter(shortcutKeyFilter);

            // These are the pieces of window chrome the full-screen controller hides and restores
            // around the active editor.
            fullScreen = new FullScreenController(this, new Control[] { menuStrip, toolStrip, tabControl, statusStrip });
            // The callbacks let the watcher reload a tab, check that a tab is still open or
            // active, refresh its header, and close a tab without the save prompt.
            fileWatcher = new FileChangeWatcher(
                this,
                ReloadFromDisk,
                candidate => tabs.Contains(candidate),
                candidate => ReferenceEquals(tabs.Active, candidate),
                OnTabStateChanged,
                tabToClose => CloseTab(tabToClose, false));

            // The index lambdas return false for an index with no tab, so painting a stale index
            // draws a plain tab and does not throw.
            tabStrip = new TabStripController(tabControl, () => darkMode, index => tabs.At(index)?.HasPendingChange ?? false, index => tabs.At(index)?.IsDirty ?? false);

            // Stopping first turns the repeating timer into a one-shot until ScheduleBackup starts
            // it again.
            backupTimer.Tick += (_, _) => { backupTimer.Stop(); SaveSession(); };

            SetVersionLabel();
            WireToolbar();
            WireTabStrip();
            WireTabContextMenu();
            WireStatusBar();
            WireMenu();

            // The session restore runs in Shown, not here; until it finishes, files handed over by
            // other instances are only queued.
            Shown += MainForm_Shown;
            FormClosing += MainForm_FormClosing;

            // Returning to the window can be the first moment you notice an external change.
            Activated += (_, _) => fileWatcher.PromptForPendingChange(tabs.Active);
        }

        internal IReadOnlyList<DocumentTab> OpenTabs => tabs.All;

        private void SetVersionLabel()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
                lblVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
        }

        // ---- Toolbar ---------------------------------------------------------

        private void WireToolbar()
        {
            btnNew.Click += (_, _) => NewTab();
            btnOpen.Click += (_, _) => ShowOpenDialog();
            btnSave.Click += (_, _) => SaveTab(tabs.Active);
            btnSaveAll.Click += (_, _) => SaveAll();
            // Wrap state lives on the toolbar button: Alt+Z and the View menu only flip
            // btnWordWrap.Checked, and this handler does the actual work.
            btnWordWrap.CheckedChanged += (_, _) => SetWordWrap(btnWordWrap.Checked);
            btnDarkMode.CheckedChanged += BtnDarkMode_CheckedChanged;
            btnTabSearch.Click += BtnTabSearch_Click;
            btnJsonTree.Click += (_, _) => ToggleJsonTree();
            // Keeps the JSON Tree button's Checked state in step whenever the tree opens or
            // closes.
            jsonTree.VisibilityChanged += UpdateStatusBar;
        }

        private void WireTabStrip()
        {
            // Indexes come from the tab strip's hit test; tabs.At returns null for an index that
            // no longer has a tab, so those requests are ignored.
            tabStrip.CloseRequested += index =>
            {
                if (tabs.At(index) is { } tab)
                    CloseTab(tab);
            };
            tabStrip.ContextMenuRequested += (index, location) =>
            {
                if (tabs.At(index) is not { } tab) return;

                // Selects the right-clicked tab first, so the tab the user sees matches the one
                // the menu acts on.
                tabControl.SelectedIndex = index;

                // Captured now, so the menu items act on this tab even if the active tab changes
                // before one is clicked.
                contextMenuTargetTab = tab;
                tabContextMenu.Show(tabControl, location);
            };
            tabStrip.DragFinished += (source, target) =>
            {
                // A source or target of -1 means the drag did not land on a tab, and dropping a
                // tab onto itself does nothing.
                if (target >= 0 && source >= 0 && target != source)
                    tabs.Move(source, target);

                // Before focus moves: SelectedIndexChanged's save is deliberately skipped during a drag.
                SaveSession();
                tabs.Active?.Editor.Focus();
            };

            tabControl.SelectedIndexChanged += (_, _) =>
            {
                // The tab control is repainted in full because the owner-drawn selected and
                // unselected tabs both change look.
                tabControl.Invalidate();
                UpdateTitle();
                UpdateStatusBar();
                // Title and status bar still update during a tab drag; only the session save, the
                // focus change and the reload prompt wait for DragFinished.
                if (tabStrip.IsDraggingTab) return;
                SaveSession();
                tabs.Active?.Editor.Focus();
                fileWatcher.PromptForPendingChange(tabs.Active);
            };
        }

        // ---- Tab right-click menu ---------------------------------------------

        private void WireTabContextMenu()
        {
            menuClose.Click += (_, _) =>
            {
                if (contextMenuTargetTab is { } tab) CloseTab(tab);
            };
            menuCloseOthers.Click += (_, _) =>
            {
                if (contextMenuTargetTab is not { } target) return;

                // Compares by reference, so only the exact tab the menu was opened on survives;
                // CloseTabs stops at the first cancelled save prompt.
                CloseTabs(tabs.All.Where(t => !ReferenceEquals(t, target)));
            };
            // The CloseTabs call on this line receives tabs.All itself; CloseTabs copies it into a
            // list before closing anything, so removing tabs does not disturb the loop.
            menuCloseAll.Click += (_, _) => CloseTabs(tabs.All);
            menuSave.Click += (_, _) => SaveTab(contextMenuTargetTab);
            menuSaveAs.Click += (_, _) => SaveTabAs(contextMenuTargetTab);
            menuReload.Click += (_, _) =>
            {
                if (contextMenuTargetTab is { } tab && ConfirmDiscard(tab, "Reload"))
                    ReloadFromDiskOrSayWhyNot(tab);
            };
            menuShowInExplorer.Click += (_, _) =>
            {
                if (contextMenuTargetTab is { } tab)
                    ShowInExplorer(tab);
            };
            menuCopyFilePath.Click += (_, _) =>
            {
                if (contextMenuTargetTab?.FilePath is { } path)
                    Clipboard.SetText(path);
            };
            tabContextMenu.Opening += (_, _) =>
            {
                var hasFile = contextMenuTargetTab?.FilePath != null;
                // The null-forgiving read only runs when hasFile is true, because &&
                // short-circuits; Reload is also disabled once the file has gone from disk.
                menuReload.Enabled = hasFile && File.Exists(contextMenuTargetTab!.FilePath);
                menuShowInExplorer.Enabled = hasFile;
                menuCopyFilePath.Enabled = hasFile;
            };
        }

        // ---- Status bar --------------------------------------------------------

        private void WireStatusBar()
        {
            // Each builder is called again in WireMenu with the View submenus, so the status bar
            // and the menu offer the same choices.
            AddLanguageItems(ddLanguage);
            AddEncodingItems(ddEncoding);
            AddLineEndingItems(ddLineEnding);

            lblZoom.Click += (_, _) =>
            {
                if (tabs.Active is { } tab)
                    tab.Editor.Zoom = 0;
            };
        }

        /// <summary>
        /// Each item's Tag holds its SyntaxLanguage, and CheckCurrent ticks whichever Tag equals
        /// the active tab's language each time the drop-down opens.
        /// </summary>
        private void AddLanguageItems(ToolStripDropDownItem owner)
        {
            foreach (var language in SyntaxLanguages.All)
            {
                var item = new ToolStripMenuItem(language.Name) { Tag = language };
                item.Click += (_, _) => SetLanguage(tabs.Active, language);
                owner.DropDownItems.Add(item);
            }
            owner.DropDownOpening += (_, _) => CheckCurrent(owner, tabs.Active?.Language);
        }

        private void AddEncodingItems(ToolStripDropDownItem owner)
        {
            // A disabled header with no Tag; CheckCurrent skips items without a Tag, so it is
            // never ticked.
            owner.DropDownItems.Add(new ToolStripMenuItem("Save with encoding:") { Enabled = false });
            foreach (var encoding in Enum.GetValues<FileEncoding>())
            {
                var item = new ToolStripMenuItem(TextFileCodec.DisplayName(encoding)) { Tag = encoding };
                item.Click += (_, _) => ChangeEncoding(tabs.Active, encoding);
                owner.DropDownItems.Add(item);
            }
            owner.DropDownOpening += (_, _) => CheckCurrent(owner, tabs.Active?.Encoding);
        }

        private void AddLineEndingItems(ToolStripDropDownItem owner)
        {
            foreach (var lineEnding in Enum.GetValues<LineEnding>())
            {
                // The discard arm covers the only remaining value, LineEnding.Cr.
                var item = new ToolStripMenuItem(lineEnding switch
                {
                    LineEnding.CrLf => "CRLF (Windows)",
                    LineEnding.Lf => "LF (Unix, macOS)",
                    _ => "CR (classic Mac)",
                }) { Tag = lineEnding };
                item.Click += (_, _) => ChangeLineEnding(tabs.Active, lineEnding);
                owner.DropDownItems.Add(item);
            }
            // Reads the line ending from the editor's EolMode rather than from the tab, because
            // ChangeLineEnding updates only the editor.
            owner.DropDownOpening += (_, _) => CheckCurrent(owner, tabs.Active is { } tab ? ToLineEnding(tab.Editor.EolMode) : null);
        }

        /// <summary>
        /// Uses object.Equals, so boxed enum values compare by value and languages compare with
        /// their own Equals; when current is null, as with no active tab, every item is unticked.
        /// </summary>
        private static void CheckCurrent(ToolStripDropDownItem dropDown, object? current)
        {
            foreach (ToolStripItem item in dropDown.DropDownItems)
            {
                if (item is ToolStripMenuItem menuItem && menuItem.Tag != null)
                    menuItem.Checked = Equals(menuItem.Tag, current);
            }
        }

        // ---- Keyboard ----------------------------------------------------------

        // Every shortcut is handled here, through the message filter; the menu items only display their keys.
        private bool HandleAppShortcut(Keys keyData)
        {
            // While the switcher overlay is open, every other key is left to the overlay itself.
            if (tabSwitcher != null)
            {
                // While the switcher is up, only its own shortcut is handled here: pressing it again closes the switcher.
                if (keyData != (Keys.Control | Keys.Shift | Keys.A))
                    return false;

                // Closing the switcher runs its FormClosed handler, which clears tabSwitcher and
                // stamps tabSwitcherClosedAt.
                tabSwitcher.Close();
                return true;
            }

            // Keys typed in another window (a dialog, for one) aren't the main window's.
            if (!ReferenceEquals(Form.ActiveForm, this))
                return false;

            // May be null when no tab is open; each case below checks for that or uses
            // null-conditional calls.
            var tab = tabs.Active;

            switch (keyData)
            {
                case Keys.F11:
                    fullScreen.Toggle(tab);
                    return true;

                // Escape closes the find bar first, then leaves full screen; if neither applies it
                // breaks out and returns false, so the key still reaches the focused control.
                case Keys.Escape:
                    if (tab?.FindBar?.Visible == true)
                    {
                        findBar.Hide(tab);
                        return true;
                    }
                    if (fullScreen.IsFullScreen)
                    {
                        fullScreen.Toggle(tab);
                        return true;
                    }
                    break;

                case Keys.Control | Keys.N: NewTab(); return true;
                case Keys.Control | Keys.O: ShowOpenDialog(); return true;
                case Keys.Control | Keys.S: SaveTab(tab); return true;
                case Keys.Control | Keys.Shift | Keys.S: SaveTabAs(tab); return true;
                case Keys.Control | Keys.W: if (tab != null) CloseTab(tab); return true;
                case Keys.Control | Keys.Shift | Keys.T: ReopenClosedTab(); return true;
                case Keys.Control | Keys.F: if (tab != null) findBar.Show(tab, darkMode, false); return true;
                case Keys.Control | Keys.H: if (tab != null) findBar.Show(tab, darkMode, true); return true;
                // Returns what Step returns, so when Step reports false for F3 the key is passed
                // on instead of being swallowed.
                case Keys.F3: return tab != null && findBar.Step(tab, forward: true);
                case Keys.Shift | Keys.F3: return tab != null && findBar.Step(tab, forward: false);
                case Keys.Control | Keys.G: GoToLine(tab); return true;
                // Flipping the button raises CheckedChanged, which calls SetWordWrap and saves the
                // session.
                case Keys.Alt | Keys.Z: btnWordWrap.Checked = !btnWordWrap.Checked; return true;
                // Both the main-keyboard and numeric-keypad plus and minus keys zoom, and both
                // zero keys reset to 0.
                case Keys.Control | Keys.Oemplus:
                case Keys.Control | Keys.Add: tab?.Editor.ZoomIn(); return true;
                case Keys.Control | Keys.OemMinus:
                case Keys.Control | Keys.Subtract: tab?.Editor.ZoomOut(); return true;
                case Keys.Control | Keys.D0:
                case Keys.Control | Keys.NumPad0: if (tab != null) tab.Editor.Zoom = 0; return true;

                case Keys.Control | Keys.Shift | Keys.A:
                    ShowTabSwitcher();
                    return true;

                case Keys.Control | Keys.Shift | Keys.J:
                    ToggleJsonTree();
                    return true;

                // Ctrl+Tab / Ctrl+PageDown and their reverses step through the tabs.
                case Keys.Control | Keys.Tab:
                case Keys.Control | Keys.PageDown:
                    // Both step helpers do nothing while full screen is on.
                    StepTab(1);
                    return true;
                case Keys.Control | Keys.Shift | Keys.Tab:
                case Keys.Control | Keys.PageUp:
                    StepTab(-1);
                    return true;
            }

            // Ctrl+1..9 select the tab at that position.
            var modifiers = keyData & Keys.Modifiers;
            var key = keyData & Keys.KeyCode;
            // The modifiers must be exactly Ctrl; Ctrl+3 gives Keys.D3 - Keys.D1 = 2, which
            // selects the third tab.
            if (modifiers == Keys.Control && key >= Keys.D1 && key <= Keys.D9)
            {
                SelectTabByIndex(key - Keys.D1);
                return true;
            }

            // Returning false leaves the message for the normal key handling of the focused
            // control.
            return false;
        }

        /// <summary>
        /// Wraps around both ways: with 4 tabs and the first selected, direction -1 gives (0 - 1 +
        /// 4) % 4 = 3, the last tab.
        /// </summary>
        private void StepTab(int direction)
        {
            // Not while full screen: only the one editor is shown.
            int count = tabControl.TabPages.Count;
            if (count == 0 || fullScreen.IsFullScreen) return;
            tabControl.SelectedIndex = (tabControl.SelectedIndex + direction + count) % count;
        }

        /// <summary>
        /// Positions past the last tab are ignored; for example, Ctrl+9 with three tabs open does
        /// nothing.
        /// </summary>
        private void SelectTabByIndex(int index)
        {
            if (index >= 0 && index < tabControl.TabPages.Count && !fullScreen.IsFullScreen)
                tabControl.SelectedIndex = index;
        }

        private void ToggleJsonTree()
        {
            if (tabs.Active == null) return;
            jsonTree.Toggle(tabs.Active, darkMode);
            // The status bar updates through JsonTreeController.VisibilityChanged.
        }

        /// <summary>
        /// The dialog is handed the current line as 1-based and the line count, and returns a
        /// 1-based LineNumber.
        /// </summary>
        private void GoToLine(DocumentTab? tab)
        {
            if (tab == null) return;

            var editor = tab.Editor;
            using var dialog = new GoToLineDialog(editor.CurrentLine + 1, editor.Lines.Count, darkMode);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            // Clamps into the existing lines: with 50 lines an entry of 80 becomes index 79, then
            // 49, the last line.
            int line = Math.Clamp(dialog.LineNumber - 1, 0, editor.Lines.Count - 1);
            editor.Lines[line].Goto();
            // Scrolls so the target sits about a third of the way down: with 30 lines on screen,
            // line index 100 gives a first visible line of 90; near the top Math.Max keeps it at
            // 0.
            editor.FirstVisibleLine = Math.Max(0, line - editor.LinesOnScreen / 3);
            editor.Focus();
        }

        /// <summary>
        /// Uses the tick stamp from the switcher's FormClosed handler: a click within 300 ms of
        /// that close is treated as the click that closed it.
        /// </summary>
        private void BtnTabSearch_Click(object? sender, EventArgs? e)
        {
            // A click that just closed the switcher must not reopen it.
            if (Environment.TickCount64 - tabSwitcherClosedAt < 300) return;
            ShowTabSwitcher();
        }

        /// <summary>Mono's Windows Forms lacks Control.DeviceDpi; the DPI the window draws at is the same value for this app, which is not per-monitor aware.</summary>
        private new int DeviceDpi
        {
            // Creates and disposes a Graphics object on each read, so callers that need the value
            // more than once read it more than once.
            get { using var graphics = CreateGraphics(); return (int)graphics.DpiX; }
        }

        /// <summary>
        /// Only one switcher at a time, and none with no tabs or in full screen.
        /// </summary>
        private void ShowTabSwitcher()
        {
            if (tabSwitcher != null || tabs.Count == 0 || fullScreen.IsFullScreen) return;

            // The list is in tab order, so the index the switcher reports maps straight back
            // through tabs.At; untitled tabs are listed by their Untitled name.
            var items = tabs.All.Select(t => t.FilePath ?? t.UntitledName).ToList();
            var switcher = new TabSwitcher(items, tabControl.SelectedIndex, darkMode, DeviceDpi);

            // Drop down just under the tab row, centred on the window.
            var mainBounds = RectangleToScreen(ClientRectangle);
            // Offsets are given in 96-DPI pixels and scaled: at 144 DPI the 8-pixel gap becomes
            // 144 * 8 / 96 = 12 pixels.
            int top = tabControl.PointToScreen(new Point(0, tabControl.DisplayRectangle.Top)).Y + DeviceDpi * 8 / 96;
            // Keeps a scaled 32-pixel margin, so the overlay never gets wider than the window.
            switcher.Width = Math.Min(switcher.Width, mainBounds.Width - DeviceDpi * 32 / 96);
            // Centres horizontally; a 400-pixel switcher in a 1000-pixel window at Left 100 gets X
            // = 100 + 300 = 400.
            switcher.Location = new Point(mainBounds.Left + (mainBounds.Width - switcher.Width) / 2, top);

            switcher.TabChosen += index =>
            {
                // Checks the index again, since a tab may have closed while the overlay was open.
                if (tabs.At(index) is not { } tab) return;
                tabs.Select(tab);
                tab.Editor.Focus();
            };
            switcher.FormClosed += (_, _) =>
            {
                tabSwitcher = null;
                tabSwitcherClosedAt = Environment.TickCount64;
            };

            tabSwitcher = switcher;
            switcher.Show(this);
        }

        // ---- Colours -------------------------------------------------------

        private Color PageBackColor => darkMode ? ThemeColors.DarkDocument : Color.White;

        /// <summary>
        /// Styling runs in this order: Configure, then wrap mode, then language, then Apply with
        /// the theme. Later events only refresh the status bar when the editor belongs to the
        /// active tab.
        /// </summary>
        private DocumentTab CreateTab(string? filePath, string? untitledName)
        {
            // showCloseBox is false here; close requests reach this form through
            // TabStripController.CloseRequested.
            var tab = tabs.Add(filePath, untitledName, PageBackColor, showCloseBox: false);
            var editor = tab.Editor;
            EditorStyler.Configure(editor);
            editor.WrapMode = wordWrap ? ScintillaNET.WrapMode.Word : ScintillaNET.WrapMode.None;
            tab.Language = SyntaxLanguages.ForFile(filePath);
            EditorStyler.Apply(editor, tab.Language, darkMode);

            // Files dropped on the editor are opened through BeginInvoke, so OpenFiles runs after
            // the editor's drop handling has returned.
            EditorFileDrop.Attach(editor, paths => BeginInvoke(new Action(() => OpenFiles(paths))));

            // Save-point events mean the editor's dirty state flipped; they refresh the header and
            // title and may schedule a backup.
            editor.SavePointLeft += (_, _) => OnTabStateChanged(tab);
            editor.SavePointReached += (_, _) => OnTabStateChanged(tab);
            // Inserts and deletes always mark the backup stale, even when the undo history lands
            // back on the save point.
            editor.Insert += (_, _) => OnTextEdited(tab);
            editor.Delete += (_, _) => OnTextEdited(tab);
            editor.UpdateUI += (_, _) =>
            {
                // UpdateUI fires on caret and selection moves, so brace highlighting follows the
                // caret.
                HighlightBraces(editor);
                if (ReferenceEquals(tab, tabs.Active)) UpdateStatusBar();
            };
            editor.ZoomChanged += (_, _) =>
            {
                EditorStyler.UpdateLineNumberWidth(editor);
                if (ReferenceEquals(tab, tabs.Active)) UpdateStatusBar();
            };

            // Every tab is watched from creation; SaveTabAs calls StartWatching again after the
            // path changes.
            fileWatcher.StartWatching(tab);
            return tab;
        }

        // ---- Tabs ----------------------------------------------------------

        private void NewTab()
        {
            // No new tabs while full screen.
            if (fullScreen.IsFullScreen) return;

            // Text is set after CreateTab so the undo buffer and save point start empty, leaving
            // the new tab clean.
            var tab = CreateTab(null, NextUntitledName());
            SetDocumentText(tab, string.Empty);
            tab.Editor.EolMode = ScintillaNET.Eol.Crlf; // default for new files on Windows
            ShowTab(tab);
            SaveSession();
        }

        /// <summary>
        /// Picks the lowest free number among untitled tabs, ignoring case: with "Untitled 1" and
        /// "Untitled 3" open it returns "Untitled 2". Tabs that have a file path never block a
        /// name.
        /// </summary>
        private string NextUntitledName()
        {
            var used = tabs.All.Where(t => t.FilePath == null).Select(t => t.UntitledName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; ; i++)
            {
                var candidate = $"Untitled {i}";
                if (!used.Contains(candidate)) return candidate;
            }
        }

        /// <summary>
        /// UpdateEmptyState comes first so the tab control is visible again before selecting and
        /// focusing the tab.
        /// </summary>
        private void ShowTab(DocumentTab tab)
        {
            UpdateEmptyState();
            tabs.Select(tab);
            UpdateTitle();
            UpdateStatusBar();
            tab.Editor.Focus();
        }

        /// <summary>
        /// With no tabs the hint replaces the tab control; the title and status bar are refreshed
        /// only then, because a newly selected tab refreshes them itself.
        /// </summary>
        private void UpdateEmptyState()
        {
            bool empty = tabs.Count == 0;
            emptyHint.Visible = empty;
            tabControl.Visible = !empty;
            if (empty)
            {
                UpdateTitle();
                UpdateStatusBar();
            }
        }

        /// <summary>
        /// Loads text as a clean document: the undo buffer is emptied so the load can't be undone,
        /// and the save point makes the text count as saved. Callers that restore backup text set
        /// ForcedDirty afterwards to mark the tab dirty again.
        /// </summary>
        private static void SetDocumentText(DocumentTab tab, string text)
        {
            var editor = tab.Editor;
            editor.Text = text;
            editor.EmptyUndoBuffer();
            editor.SetSavePoint();
            tab.ForcedDirty = false;
            EditorStyler.UpdateLineNumberWidth(editor);
        }

        // ---- Open / Save -----------------------------------------------------

        private void ShowOpenDialog()
        {
            // Refused in full screen and while another file dialog is up.
            if (fileDialogShowing || fullScreen.IsFullScreen)
                return;

            fileDialogShowing = true;
            try
            {
                using var dialog = new OpenFileDialog
                {
                    Filter = "All files (*.*)|*.*|Text files (*.txt)|*.txt",
                    Multiselect = true,
                    Title = "Open",
                };
                // Starts in the active file's folder when that folder still exists, otherwise
                // wherever the dialog chooses.
                if (tabs.Active?.FilePath is { } currentPath)
                {
                    var directory = Path.GetDirectoryName(currentPath);
                    if (directory != null && Directory.Exists(directory))
                        dialog.InitialDirectory = directory;
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    OpenFiles(dialog.FileNames);
            }
            finally
            {
                fileDialogShowing = false;
            }
        }

        /// <summary>
        /// Only file drops are accepted; anything else shows the no-drop cursor.
        /// </summary>
        private void MainForm_DragEnter(object? sender, DragEventArgs e)
            => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;

        private void MainForm_DragDrop(object? sender, DragEventArgs e)
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths)
                OpenFiles(paths);
        }

        /// <summary>Opens every file in <paramref name="paths"/>, each in its own tab (already-open files are just selected). Returns true when at least one file opened.</summary>
        internal bool OpenFiles(IEnumerable<string> paths)
        {
            // Leave full screen so the opened files can be seen.
            if (fullScreen.IsFullScreen) fullScreen.Toggle(null);

            // A lone pristine untitled tab is noted before opening, so it can be replaced
            // afterwards.
            var firstTab = tabs.Count == 1 && IsPristineUntitled(tabs.All[0]) ? tabs.All[0] : null;
            DocumentTab? lastOpened = null;
            var failures = new List<string>();
            // One save for the whole batch instead of one per file.
            sessionSaveSuspended = true;
            // Layout is suspended while the tabs are added; the finally block resumes it even if
            // opening throws.
            tabControl.SuspendLayout();
            try
            {
                foreach (var raw in paths)
                {
                    string path;
                    // Paths that Path.GetFullPath rejects are skipped without being listed among
                    // the failures.
                    try { path = Path.GetFullPath(raw); }
                    catch { continue; }

                    if (Directory.Exists(path)) continue; // dragging a folder quietly does nothing

                    // Tabs are matched on the full path, so a file already open is only selected;
                    // it is neither reloaded nor reported.
                    if (tabs.FindByPath(path) is { } existing)
                    {
                        lastOpened = existing; // already open: select it
                        continue;
                    }

                    // The last successful file becomes the tab shown, so a multi-file open ends on
                    // its final file.
                    var opened = OpenFileTab(path, out var error);
                    if (opened != null) lastOpened = opened;
                    else failures.Add(Path.GetFileName(path) + ": " + error);
                }
            }
            finally
            {
                tabControl.ResumeLayout();
                sessionSaveSuspended = false;
            }

            // If nothing opened, the pristine tab stays and the selection is left as it was.
            if (lastOpened != null)
            {
                // Opening a file from a pristine untitled replaces it rather than leaving an empty tab behind it.
                if (firstTab != null && !ReferenceEquals(firstTab, lastOpened))
                    CloseTab(firstTab, promptToSave: false);

                ShowTab(lastOpened);
                SaveSession();
            }

            if (failures.Count > 0)
            {
                // All failures are reported together in one message box after the batch, one
                // "name: reason" line each.
                MessageBox.Show(this, "Couldn't open:\n\n" + string.Join("\n", failures), "Open", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // MainForm_Shown relies on this result to decide whether to show the restored active
            // tab instead.
            return lastOpened != null;
        }

        /// <summary>
        /// Clean, empty and untitled: the only kind of tab that OpenFiles replaces.
        /// </summary>
        private static bool IsPristineUntitled(DocumentTab tab)
            => tab.FilePath == null && !tab.IsDirty && tab.Editor.TextLength == 0;

        /// <summary>
        /// A path whose folder exists but whose file does not opens an empty CRLF tab bound to that
        /// path, so the file is created on first save; a missing folder gives "file not found". Any
        /// exception from FileInfo or the read becomes the error text, and no tab is created until
        /// the read has succeeded.
        /// </summary>
        private DocumentTab? OpenFileTab(string path, out string? error)
        {
            DecodedText decoded;
            DateTime writeTimeUtc;
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    if (info.Directory != null && info.Directory.Exists)
                    {
                        var newTab = CreateTab(path, string.Empty);
                        SetDocumentText(newTab, string.Empty);
                        newTab.Editor.EolMode = ScintillaNET.Eol.Crlf;
                        // Records whatever write time the watcher reports for a path with no file,
                        // so the overwrite check in WriteTab compares against the same value.
                        newTab.KnownWriteTimeUtc = FileChangeWatcher.GetLastWriteTimeUtc(path);

                        error = null;
                        return newTab;
                    }

                    error = "file not found";
                    return null;
                }
                if (info.Length > MaxFileSizeBytes)
                {
                    // Whole megabytes by integer division, rounded down.
                    error = $"too large ({info.Length / (1024 * 1024)} MB)";
                    return null;
                }
                decoded = TextFileCodec.ReadFile(path, out writeTimeUtc);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }

            var tab = CreateTab(path, string.Empty);
            ApplyDecodedText(tab, decoded, writeTimeUtc);
            error = null;
            return tab;
        }

        /// <summary>
        /// Encoding, the invalid-bytes flag, the EOL mode and the disk write time all come from the
        /// same read, so later saves and change checks match what was loaded.
        /// </summary>
        private static void ApplyDecodedText(DocumentTab tab, DecodedText decoded, DateTime writeTimeUtc)
        {
            SetDocumentText(tab, decoded.Text);
            tab.Encoding = decoded.Encoding;
            tab.HadInvalidBytes = decoded.HadInvalidBytes;
            tab.Editor.EolMode = ToEol(decoded.LineEnding);
            tab.KnownWriteTimeUtc = writeTimeUtc;
        }

        /// <summary>Discard the buffer and reload from disk (caller confirms first if the buffer is dirty).</summary>
        private void ReloadFromDisk(DocumentTab tab) => TryReloadFromDisk(tab, out _);

        /// <summary>
        /// Returns quietly when there is nothing to report: TryReloadFromDisk fails with a null
        /// error when the tab has no path or is no longer open.
        /// </summary>
        internal void ReloadFromDiskOrSayWhyNot(DocumentTab tab)
        {
            if (!TryReloadFromDisk(tab, out var error) && error != null)
                MessageBox.Show(this, $"Couldn't reload \"{tab.DisplayName}\":\n\n{error}", "Reload", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Keeps the caret and scroll position across the reload; the caret is clamped to the new
        /// length, so a caret at 500 in a file now 300 characters long ends at 300.
        /// </summary>
        private bool TryReloadFromDisk(DocumentTab tab, out string? error)
        {
            error = null;
            if (tab.FilePath == null || !tabs.Contains(tab)) return false;

            DecodedText decoded;
            DateTime writeTimeUtc;
            try
            {
                decoded = TextFileCodec.ReadFile(tab.FilePath, out writeTimeUtc);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }

            var editor = tab.Editor;
            int caret = editor.CurrentPosition;
            int firstVisibleLine = editor.FirstVisibleLine;

            ApplyDecodedText(tab, decoded, writeTimeUtc);
            // The buffer now matches the disk, so its backup is no longer needed.
            DeleteBackup(tab);

            editor.GotoPosition(Math.Min(caret, editor.TextLength));
            editor.FirstVisibleLine = firstVisibleLine;
            // Refreshes the header, title and status bar; the tab is clean now, so no backup is
            // scheduled.
            OnTabStateChanged(tab);

            return true;
        }

        /// <summary>Save to the tab's existing file, or fall through to Save As for an Untitled tab.</summary>
        internal bool SaveTab(DocumentTab? tab)
        {
            if (tab == null) return false;
            // Existing files go through the overwrite check; untitled tabs fall through to the
            // Save As dialog.
            if (tab.FilePath != null) return WriteTab(tab, tab.FilePath, askIfChangedOnDisk: true);
            return SaveTabAs(tab);
        }

        private bool SaveTabAs(DocumentTab? tab)
        {
            // Returns false without asking if a file dialog is already showing, which also stops
            // SaveAll at that tab.
            if (tab == null || fileDialogShowing) return false;

            fileDialogShowing = true;
            string path;
            try
            {
                using var dialog = new SaveFileDialog
                {
                    Filter = "All files (*.*)|*.*|Text files (*.txt)|*.txt",
                    Title = "Save As",
                    FileName = tab.FilePath != null ? Path.GetFileName(tab.FilePath) : tab.UntitledName + ".txt",
                    OverwritePrompt = true,
                };
                if (tab.FilePath is { } currentPath)
                {
                    var directory = Path.GetDirectoryName(currentPath);
                    if (directory != null && Directory.Exists(directory))
                        dialog.InitialDirectory = directory;
                }
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                // Normalised so that FindByPath compares it the same way as paths that OpenFiles
                // stores.
                path = Path.GetFullPath(dialog.FileName);
            }
            finally
            {
                fileDialogShowing = false;
            }

            // Two tabs are never allowed to share one path; saving a tab over its own file is
            // allowed.
            if (tabs.FindByPath(path) is { } existing && !ReferenceEquals(existing, tab))
            {
                MessageBox.Show(this, $"\"{Path.GetFileName(path)}\" is open in another tab. Close that tab first.", "Save As", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            var previousPath = tab.FilePath;
            // The path is set before writing so WriteTab and the state refresh see the new name; a
            // failed write puts the previous path back.
            tab.FilePath = path;
            if (!WriteTab(tab, path, askIfChangedOnDisk: false))
            {
                tab.FilePath = previousPath;
                return false;
            }

            // The header text and the watched path both follow the new file name.
            TabList.UpdateHeader(tab);
            fileWatcher.StartWatching(tab);

            // The highlighting follows the new file type.
            var newLanguage = SyntaxLanguages.ForFile(path);
            // Compared by reference, so the styling is reapplied only when the file type maps to a
            // different language object.
            if (!ReferenceEquals(newLanguage, tab.Language))
                SetLanguage(tab, newLanguage);

            tabControl.Invalidate();
            UpdateTitle();
            UpdateStatusBar();
            SaveSession();
            return true;
        }

        /// <summary>
        /// Runs up to three confirmations in order — changed on disk, undecodable bytes,
        /// unencodable characters — before writing. Declining any of them returns false with
        /// nothing written and the tab left as it was.
        /// </summary>
        private bool WriteTab(DocumentTab tab, string path, bool askIfChangedOnDisk)
        {
            if (askIfChangedOnDisk && File.Exists(path)) // SaveFileDialog already asked about overwriting for an Untitled tab
            {
                var currentOnDisk = FileChangeWatcher.GetLastWriteTimeUtc(path);
                // A write time that differs from the one recorded at load or last save means
                // another program wrote the file since then.
                if (currentOnDisk != tab.KnownWriteTimeUtc)
                {
                    tab.ReloadPromptShowing = true; // keeps a reload prompt from showing for the same change
                    try
                    {
                        // Selects the tab so the user can see which document the question is
                        // about.
                        tabs.Select(tab);
                        var confirm = MessageBox.Show(this,
                            $"\"{Path.GetFileName(path)}\" has been changed by another program since it was opened here.\n\n" +
                            "Overwrite it with your version?",
                            "Save", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                        if (confirm != DialogResult.Yes) return false;
                    }
                    finally
                    {
                        tab.ReloadPromptShowing = false;
                    }
                }
            }

            if (tab.HadInvalidBytes)
            {
                // The invalid bytes were decoded as U+FFFD, so saving can't reproduce them.
                // Default button is Cancel: losing the bytes is irreversible.
                if (MessageBox.Show(this,
                        $"\"{Path.GetFileName(path)}\" had bytes that aren't valid {TextFileCodec.DisplayName(tab.Encoding)}. " +
                        "They're shown as �, and saving writes � in their place - the original bytes can't be kept.\n\nSave anyway?",
                        "Save", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
                    return false;
            }

            // The text and encoding are read once, so the encodability check and the write both
            // use the same text and encoding.
            var text = tab.Editor.Text;
            var encoding = tab.Encoding;
            if (!TextFileCodec.CanEncode(text, encoding))
            {
                var choice = MessageBox.Show(this,
                    $"\"{Path.GetFileName(path)}\" contains characters that {TextFileCodec.DisplayName(tab.Encoding)} can't store; " +
                    "they would be saved as '?'.\n\nSave it as UTF-8 instead?\n\n" +
                    "Yes: save as UTF-8\nNo: save anyway and lose those characters",
                    "Save", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (choice == DialogResult.Cancel) return false;
                // No keeps the tab's encoding and lets the encoder substitute '?'; Yes switches
                // this save, and the tab, to UTF-8.
                if (choice == DialogResult.Yes) encoding = FileEncoding.Utf8;
            }

            try
            {
                TextFileCodec.WriteFile(path, text, encoding);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Couldn't save \"{Path.GetFileName(path)}\":\n\n{ex.Message}", "Save", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The new write time becomes the baseline for the next overwrite check and for the
            // watcher, so this save does not look like an outside change.
            tab.KnownWriteTimeUtc = FileChangeWatcher.GetLastWriteTimeUtc(path);
            tab.Encoding = encoding; // UTF-8 if the user chose it above
            tab.Editor.SetSavePoint();
            tab.ForcedDirty = false;
            tab.HasPendingChange = false;
            tab.HadInvalidBytes = false; // the text on screen is now what the file holds
            // Once the file holds the text, the crash backup is deleted and the tab refreshes as
            // clean.
            DeleteBackup(tab);
            OnTabStateChanged(tab);

            return true;
        }

        /// <summary>
        /// The dirty tabs are listed before saving starts; the loop stops at the first cancel or
        /// failure, leaving later tabs unsaved.
        /// </summary>
        private void SaveAll()
        {
            var dirtyTabs = tabs.All.Where(t => t.IsDirty).ToList();
            foreach (var tab in dirtyTabs)
            {
                if (tab.FilePath == null) tabs.Select(tab); // make sure the Save As dialog belongs to the right window/tab
                if (!SaveTab(tab)) return; // stopped: cancelled, or a save failed
            }
        }

        /// <param name="promptToSave">false closes the tab without asking to save it</param>
        private bool CloseTab(DocumentTab tab, bool promptToSave = true)
        {
            // No closes without saving; Yes followed by a failed or cancelled save keeps the tab
            // open and returns false.
            if (promptToSave && tab.IsDirty)
            {
                tabs.Select(tab);
                var result = MessageBox.Show(this, $"Save changes to \"{tab.DisplayName}\"?", "PelvoTra", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (result == DialogResult.Cancel) return false;
                if (result == DialogResult.Yes && !SaveTab(tab)) return false;
            }

            // If the tab being closed is the one shown full screen, full screen is left first.
            if (fullScreen.IsFullScreen && fullScreen.ActiveTab == tab)
                fullScreen.Toggle(null);

            // The tab is recorded while it still has its path, and its backup is deleted before it
            // is removed, so SaveSession does not list it.
            RememberClosedTab(tab);
            DeleteBackup(tab);
            tabs.Remove(tab);
            UpdateEmptyState();
            SaveSession();

            return true;
        }

        /// <summary>Close many tabs in one go (Close Others and Close All), saving the session once at the end.</summary>
        private void CloseTabs(IEnumerable<DocumentTab> tabsToClose)
        {
            // Copied first, because CloseTab removes items from the collection being walked.
            var list = tabsToClose.ToList();
            // Each CloseTab call would save the session; the flag turns those into the single save
            // after the loop.
            sessionSaveSuspended = true;
            try
            {
                foreach (var tab in list)
                    if (!CloseTab(tab)) break; // the user cancelled a save prompt: leave the remaining tabs open
            }
            finally
            {
                sessionSaveSuspended = false;
            }
            SaveSession();
        }

        /// <summary>
        /// Clean tabs pass without a prompt; the default button is Cancel, so Enter keeps the
        /// edits.
        /// </summary>
        private bool ConfirmDiscard(DocumentTab tab, string action)
        {
            if (!tab.IsDirty) return true;

            var result = MessageBox.Show(this,
                $"\"{tab.DisplayName}\" has unsaved changes. {action} and discard them?",
                action, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            return result == DialogResult.OK;
        }

        /// <summary>
        /// Untitled tabs are not recorded. Re-closing a path moves it to the end: closing a, b,
        /// then a again gives [b, a].
        /// </summary>
        private void RememberClosedTab(DocumentTab tab)
        {
            if (tab.FilePath == null) return;

            recentlyClosedPaths.RemoveAll(p => string.Equals(p, tab.FilePath, StringComparison.OrdinalIgnoreCase));
            recentlyClosedPaths.Add(tab.FilePath);
            if (recentlyClosedPaths.Count > MaxRecentlyClosed)
                recentlyClosedPaths.RemoveAt(0);
        }

        /// <summary>
        /// Pops from the newest end until it finds a path that still exists and is not already
        /// open; skipped entries are dropped from the list for good.
        /// </summary>
        private void ReopenClosedTab()
        {
            while (recentlyClosedPaths.Count > 0)
            {
                var path = recentlyClosedPaths[^1];
                recentlyClosedPaths.RemoveAt(recentlyClosedPaths.Count - 1);
                if (File.Exists(path) && tabs.FindByPath(path) == null)
                {
                    OpenFiles(new[] { path });
                    return;
                }
            }
        }

        /// <summary>
        /// Starts explorer.exe with "/select," and the quoted path; a failure to start it is
        /// silently ignored.
        /// </summary>
        private static void ShowInExplorer(DocumentTab tab)
        {
            if (tab.FilePath == null || !File.Exists(tab.FilePath)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + tab.FilePath + "\"") { UseShellExecute = true });
            }
            catch { }
        }

        // ---- Dirty state, backups, title ------------------------------------

        private void OnTabStateChanged(DocumentTab tab)
        {
            // Only this tab's header rectangle is repainted, to show its dirty or pending-change
            // mark.
            int index = tabs.IndexOf(tab);
            if (index >= 0)
                tabControl.Invalidate(tabControl.GetTabRect(index));

            if (ReferenceEquals(tab, tabs.Active))
            {
                UpdateTitle();
                UpdateStatusBar();
            }

            // Only dirty tabs schedule a backup; a tab that just became clean gets its backup
            // removed at the next flush.
            if (tab.IsDirty)
            {
                tab.BackupStale = true;
                ScheduleBackup();
            }
        }

        /// <summary>
        /// Every edit marks the backup stale, restarts the debounce, and tells the find bar and
        /// JSON tree that the text changed.
        /// </summary>
        private void OnTextEdited(DocumentTab tab)
        {
            tab.BackupStale = true;
            ScheduleBackup();
            EditorStyler.UpdateLineNumberWidth(tab.Editor);
            findBar.TextChanged(tab);
            jsonTree.TextChanged(tab);
        }

        /// <summary>
        /// Stop then Start restarts the countdown: edits at 0 s and 1.5 s lead to a single save at
        /// 3.5 s.
        /// </summary>
        private void ScheduleBackup()
        {
            backupTimer.Stop();
            backupTimer.Start();
        }

        private void UpdateTitle()
        {
            // A bullet after the name marks unsaved changes, for example "notes.txt • - PelvoTra".
            if (tabs.Active is { } tab)
                Text = $"{tab.DisplayName}{(tab.IsDirty ? " •" : string.Empty)} - PelvoTra";
            else
                Text = "PelvoTra";
        }

        /// <summary>
        /// Also decides whether the JSON Tree button shows: it does for JSON tabs, or whenever a
        /// tree is already open, so it can still be closed after the language changes.
        /// </summary>
        private void UpdateStatusBar()
        {
            // Without an active tab the per-document items are hidden rather than showing the last tab's values.
            var tab = tabs.Active;
            bool hasActiveTab = tab != null;
            ddLanguage.Visible = hasActiveTab;
            ddEncoding.Visible = hasActiveTab;
            ddLineEnding.Visible = hasActiveTab;
            lblZoom.Visible = hasActiveTab;
            btnJsonTree.Visible = ReferenceEquals(tab?.Language, SyntaxLanguages.Json) || JsonTreeController.IsOpen(tab);
            btnJsonTree.Checked = JsonTreeController.IsOpen(tab);

            if (tab == null)
            {
                lblPosition.Text = string.Empty;
                return;
            }

            var editor = tab.Editor;
            int position = editor.CurrentPosition;
            int line = editor.LineFromPosition(position);
            var positionText = $"Ln {line + 1}, Col {editor.GetColumn(position) + 1}";
            // The absolute value makes a selection made backwards count the same as one made
            // forwards.
            int selectedChars = Math.Abs(editor.SelectionEnd - editor.SelectionStart);
            if (selectedChars > 0) positionText += $"  ({selectedChars} selected)";
            lblPosition.Text = positionText;

            ddLanguage.Text = tab.Language.Name;
            ddEncoding.Text = TextFileCodec.DisplayName(tab.Encoding);
            ddLineEnding.Text = TextFileCodec.DisplayName(ToLineEnding(editor.EolMode));
            // Each zoom step is 10%: Zoom 0 shows 100%, +2 shows (10 + 2) * 100 / 10 = 120%, and
            // -3 shows 70%.
            lblZoom.Text = $"{(10 + editor.Zoom) * 100 / 10}%";
        }

        /// <summary>Brace matching: when the caret sits next to a brace, highlight it and its partner.</summary>
        private static void HighlightBraces(ScintillaNET.Scintilla editor)
        {
            // Only the three ASCII bracket pairs count as braces.
            static bool IsBrace(int c) => c is '(' or ')' or '[' or ']' or '{' or '}';

            int caret = editor.CurrentPosition;
            int bracePos = -1;
            // The character before the caret is checked first, so in "(a)|" the ")" just before
            // the caret is used.
            if (caret > 0 && IsBrace(editor.GetCharAt(caret - 1)))
                bracePos = caret - 1;
            else if (caret < editor.TextLength && IsBrace(editor.GetCharAt(caret)))
                bracePos = caret;

            int matchPos = bracePos >= 0 ? editor.BraceMatch(bracePos) : -1;
            // BraceMatch returns -1 for an unmatched brace, and with no brace next to the caret
            // matchPos is set to -1 directly; both cases clear the highlight.
            if (matchPos == -1)
                editor.BraceHighlight(ScintillaNET.Scintilla.InvalidPosition, ScintillaNET.Scintilla.InvalidPosition);
            else
                editor.BraceHighlight(bracePos, matchPos);
        }

        // ---- Status-bar choices ---------------------------------------------

        private void SetLanguage(DocumentTab? tab, SyntaxLanguage language)
        {
            // Changing the language only restyles the tab; it does not mark the document dirty or
            // save the session.
            if (tab == null) return;
            tab.Language = language;
            EditorStyler.Apply(tab.Editor, language, darkMode);
            UpdateStatusBar();
        }

        private void ChangeEncoding(DocumentTab? tab, FileEncoding encoding)
        {
            // Choosing the current encoding does nothing.
            if (tab == null || tab.Encoding == encoding) return;

            // Refuses before anything changes, so the tab never holds an encoding its text cannot
            // be written in.
            if (!TextFileCodec.CanEncode(tab.Editor.Text, encoding))
            {
                MessageBox.Show(this, $"This file contains characters that {TextFileCodec.DisplayName(encoding)} can't store.", "Encoding", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            tab.Encoding = encoding;
            tab.ForcedDirty = true; // the file on disk no longer matches its encoding: mark it dirty so the user saves
            OnTabStateChanged(tab);
        }

        private void ChangeLineEnding(DocumentTab? tab, LineEnding lineEnding)
        {
            if (tab == null) return;

            // ConvertEols rewrites the existing line breaks; setting EolMode then governs the ones
            // typed afterwards.
            var eol = ToEol(lineEnding);
            tab.Editor.ConvertEols(eol);
            tab.Editor.EolMode = eol;
            UpdateStatusBar();
        }

        /// <summary>
        /// Any value other than Lf or Cr maps to CRLF.
        /// </summary>
        private static ScintillaNET.Eol ToEol(LineEnding lineEnding) => lineEnding switch
        {
            LineEnding.Lf => ScintillaNET.Eol.Lf,
            LineEnding.Cr => ScintillaNET.Eol.Cr,
            _ => ScintillaNET.Eol.Crlf,
        };

        /// <summary>
        /// The reverse mapping: any EOL mode other than Lf or Cr reads as CrLf.
        /// </summary>
        private static LineEnding ToLineEnding(ScintillaNET.Eol eol) => eol switch
        {
            ScintillaNET.Eol.Lf => LineEnding.Lf,
            ScintillaNET.Eol.Cr => LineEnding.Cr,
            _ => LineEnding.CrLf,
        };

        // ---- View menu -------------------------------------------------------

        private void SetWordWrap(bool wrap)
        {
            // Applied to every open tab now; CreateTab reads the field for tabs opened later.
            wordWrap = wrap;
            foreach (var tab in tabs.All)
                tab.Editor.WrapMode = wrap ? ScintillaNET.WrapMode.Word : ScintillaNET.WrapMode.None;
            SaveSession();
        }

        private void BtnDarkMode_CheckedChanged(object? sender, EventArgs? e)
        {
            // Applying the theme and saving are split, because MainForm_Shown applies a restored
            // theme without going through this handler.
            ApplyDarkMode(btnDarkMode.Checked);
            SaveSession();
        }

        /// <summary>
        /// Repaints all window chrome and every open tab for the chosen theme; the caller saves the
        /// session.
        /// </summary>
        private void ApplyDarkMode(bool dark)
        {
            darkMode = dark;

            BackColor = dark ? ThemeColors.DarkChrome : SystemColors.Control;

            var textColor = dark ? Color.White : Color.FromArgb(30, 30, 30);
            toolStrip.BackColor = dark ? ThemeColors.DarkSurface : Color.FromArgb(250, 250, 250);
            toolStrip.ForeColor = textColor;
            // New renderers are created on every switch, since each takes the theme in its
            // constructor.
            toolStrip.Renderer = new ThemedToolStripRenderer(dark);
            lblVersion.ForeColor = dark ? Color.FromArgb(120, 120, 120) : Color.FromArgb(160, 160, 160);
            statusStrip.BackColor = toolStrip.BackColor;
            statusStrip.ForeColor = dark ? Color.FromArgb(200, 200, 200) : Color.FromArgb(60, 60, 60);
            statusStrip.Renderer = new ThemedToolStripRenderer(dark, border: true);

            menuStrip.BackColor = toolStrip.BackColor;
            menuStrip.ForeColor = textColor;
            var menuRenderer = new ThemedToolStripRenderer(dark);
            menuStrip.Renderer = menuRenderer;
            tabContextMenu.Renderer = menuRenderer; // a ToolStripDropDownMenu uses its own ToolStrip.Renderer property, not the menu's
            ThemeMenuItems(tabContextMenu.Items, menuRenderer, textColor);
            ThemeMenuItems(menuStrip.Items, menuRenderer, textColor);
            ThemeMenuItems(statusStrip.Items, menuRenderer, textColor);

            // Tab row: the strip behind the tabs carries the theme colour too.
            tabControl.StripBackColor = dark ? ThemeColors.DarkChrome : Color.FromArgb(240, 240, 240);
            tabControl.ScrollArrowColor = dark ? Color.FromArgb(160, 160, 165) : Color.FromArgb(90, 90, 90); // only shows when tabs overflow and scroll

            var iconColor = dark ? Color.White : Color.FromArgb(50, 50, 50);
            SetIcon(btnNew, '\uE8A5', iconColor, 16);   // page with plus
            SetIcon(btnOpen, '\uE8E5', iconColor, 16);  // open folder
            SetIcon(btnSave, '\uE74E', iconColor, 16);  // save floppy
            SetIcon(btnSaveAll, '\uEA35', iconColor, 16); // two floppies
            SetIcon(btnWordWrap, '\uE751', iconColor, 16); // text lines
            SetIcon(btnTabSearch, '\uE70D', iconColor, 14); // magnifying glass
            SetIcon(btnJsonTree, '\uE8FD', iconColor, 16); // nested boxes, like a tree

            var darkGlyphColor = dark ? Color.FromArgb(255, 202, 40) : Color.FromArgb(90, 110, 200);
            SetIcon(btnDarkMode, dark ? '\uE706' : '\uE708', darkGlyphColor, 16);
            btnDarkMode.Text = dark ? "Light Mode" : "Dark Mode";
            btnDarkMode.ToolTipText = dark ? "Switch to light mode" : "Switch to dark mode";

            // Each existing tab's page, container, editor styling, find bar and JSON tree follow
            // the theme; new tabs pick it up in CreateTab.
            foreach (var tab in tabs.All)
            {
                tab.TabPage.BackColor = PageBackColor;
                tab.Container.BackColor = PageBackColor;
                EditorStyler.Apply(tab.Editor, tab.Language, dark);
                FindBarController.ApplyTheme(tab, dark);
                JsonTreeController.ApplyTheme(tab, dark);
            }
            emptyHint.BackColor = dark ? ThemeColors.DarkDocument : Color.White;
            emptyHint.ForeColor = dark ? Color.FromArgb(139, 148, 158) : Color.FromArgb(101, 109, 118);
            tabControl.Invalidate();

            // The title bar is themed through the window handle.
            DwmDarkTitleBar.Apply(Handle, dark);
        }

        /// <summary>
        /// Walks nested menus: each drop-down gets the renderer and its children get the text
        /// colour, then its submenus are handled the same way. Items without a drop-down are left
        /// alone at each level.
        /// </summary>
        private static void ThemeMenuItems(ToolStripItemCollection items, ToolStripRenderer renderer, Color text)
        {
            foreach (var item in items)
            {
                if (item is ToolStripDropDownItem dd)
                {
                    dd.DropDown.Renderer = renderer;
                    foreach (ToolStripItem child in dd.DropDownItems)
                        child.ForeColor = text;
                    ThemeMenuItems(dd.DropDownItems, renderer, text);
                }
            }
        }

        private static void SetIcon(ToolStripItem item, char glyph, Color color, int size)
        {
            // The previous glyph image is disposed, because a new one is made on every theme
            // switch.
            item.Image?.Dispose();
            item.Image = IconFactory.CreateGlyph(glyph, color, size);
        }

        // ---- Session & backups ---------------------------------------------

        /// <summary>
        /// Writes a fresh backup for every dirty tab. Anything whose backup can't be written (disk full, permissions) is returned,
        /// so the caller can stop a close that would otherwise silently drop it.
        /// </summary>
        private List<DocumentTab> FlushBackups()
        {
            // Tabs that are clean lose their backup; dirty tabs are written only when they have no
            // backup yet or have been edited since the last write. A failed write leaves
            // BackupStale set, so the next flush tries again.
            var notBackedUp = new List<DocumentTab>();
            foreach (var tab in tabs.All)
            {
                if (!tab.IsDirty)
                    DeleteBackup(tab);
                else if (tab.BackupId == null || tab.BackupStale)
                {
                    // The id is kept once assigned, so the session entry and the backup file keep
                    // the same name across flushes.
                    tab.BackupId ??= BackupStore.NewId();
                    if (backupStore.Write(tab.BackupId, tab.Editor.Text))
                        tab.BackupStale = false;
                    else
                        notBackedUp.Add(tab);
                }
            }
            return notBackedUp;
        }

        private void DeleteBackup(DocumentTab tab)
        {
            // Untitled or clean tabs without a backup need nothing deleted.
            if (tab.BackupId == null) return;
            backupStore.Delete(tab.BackupId);
            tab.BackupId = null;
            tab.BackupStale = false;
        }

        /// <summary>
        /// Returns the dirty tabs whose backup could not be written; while saves are suspended it
        /// returns an empty list and stores nothing.
        /// </summary>
        private List<DocumentTab> SaveSession()
        {
            // Batched operations save once when they finish.
            if (sessionSaveSuspended) return new List<DocumentTab>();

            var notBackedUp = FlushBackups();
            // Bounds are the size to restore to: the pre-full-screen bounds when full screen, the
            // live bounds when Normal, and RestoreBounds when maximised or minimised.
            var bounds = fullScreen.IsFullScreen ? fullScreen.PreFullScreenBounds
                : WindowState == FormWindowState.Normal ? new Rectangle(Location, Size) : RestoreBounds;
            // A minimised window is always stored as Normal, so the next start never opens
            // minimised.
            var windowState = fullScreen.IsFullScreen
                ? (fullScreen.PreFullScreenWindowState == FormWindowState.Minimized ? FormWindowState.Normal : fullScreen.PreFullScreenWindowState)
                : (WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState);
            // Backup ids are kept only for dirty tabs, untitled names only for untitled tabs, and
            // write times only for tabs with a file.
            var state = new SessionState
            {
                Tabs = tabs.All.Select(tab => new SessionTab
                {
                    FilePath = tab.FilePath,
                    UntitledName = tab.FilePath == null ? tab.UntitledName : null,
                    BackupId = tab.IsDirty ? tab.BackupId : null,
                    KnownWriteTimeUtc = tab.FilePath == null ? null : tab.KnownWriteTimeUtc,
                    HadInvalidBytes = tab.HadInvalidBytes,
                    Encoding = tab.Encoding,
                    LineEnding = ToLineEnding(tab.Editor.EolMode),
                    CaretPosition = tab.Editor.CurrentPosition,
                    FirstVisibleLine = tab.Editor.FirstVisibleLine,
                    Zoom = tab.Editor.Zoom,
                }).ToList(),
                ActiveTabIndex = tabControl.SelectedIndex,
                DarkMode = darkMode,
                WordWrap = wordWrap,
                WindowWidth = bounds.Width,
                WindowHeight = bounds.Height,
                WindowX = bounds.X,
                WindowY = bounds.Y,
                WindowState = windowState,
            };
            sessionStore.Save(state);
            // Any backup that no tab in this session references is deleted, so the store matches
            // the session just written.
            backupStore.DeleteAllExcept(state.Tabs.Where(t => t.BackupId != null).Select(t => t.BackupId!));

            return notBackedUp;
        }

        /// <summary>Accept a window position only if a usable part of it is on one of the screens there are now.</summary>
        private static bool IsReachableOnSomeScreen(Rectangle bounds)
        {
            // Needs an overlap of at least 120 by 40 pixels with some screen's working area; a
            // window saved at X = -1900 on a screen that is no longer attached has no overlap and
            // is rejected.
            foreach (var screen in Screen.AllScreens)
            {
                var overlap = Rectangle.Intersect(screen.WorkingArea, bounds);
                if (overlap.Width >= 120 && overlap.Height >= 40)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Restores the window and tabs, then opens startup and handed-over files; the order of
        /// these steps below matters.
        /// </summary>
        private void MainForm_Shown(object? sender, EventArgs e)
        {
            var state = sessionStore.Load();

            darkMode = state.DarkMode;
            wordWrap = state.WordWrap;

            // The handler is detached while the button is set, so restoring the flag runs neither
            // ApplyDarkMode nor SaveSession; ApplyDarkMode is called directly below.
            btnDarkMode.CheckedChanged -= BtnDarkMode_CheckedChanged;
            btnDarkMode.Checked = darkMode;
            btnDarkMode.CheckedChanged += BtnDarkMode_CheckedChanged;
            // Word wrap's handler saves the session too, and would drop it the same way; the
            // restore below lifts this.
            sessionSaveSuspended = true;
            btnWordWrap.Checked = wordWrap;
            ApplyDarkMode(darkMode);

            // Size is applied only when both dimensions are positive; otherwise the designer's
            // 1000 by 700 client size stays.
            if (state.WindowWidth > 0 && state.WindowHeight > 0)
                Size = new Size(state.WindowWidth, state.WindowHeight);

            // -1 in both coordinates means no position was saved, and the window keeps where it
            // was placed at startup.
            bool hasSavedPosition = state.WindowX != -1 || state.WindowY != -1;
            // Checked with the size just restored, so the overlap test uses the window as it will
            // actually appear.
            var savedBounds = new Rectangle(state.WindowX, state.WindowY, Width, Height);
            if (hasSavedPosition && IsReachableOnSomeScreen(savedBounds))
            {
                Location = savedBounds.Location;
            }

            // A saved Minimized state is ignored, leaving the window as it opened.
            if (state.WindowState != FormWindowState.Minimized)
                WindowState = state.WindowState;

            sessionSaveSuspended = true;
            tabControl.SuspendLayout();
            try
            {
                RestoreTabs(state);
            }
            finally
            {
                tabControl.ResumeLayout();
                sessionSaveSuspended = false;
            }

            // tabs.At returns null for an index that no longer has a tab, for example when tabs
            // were skipped during restore, so the last restored tab is used instead.
            var restoredActive = tabs.At(state.ActiveTabIndex) ?? tabs.All.LastOrDefault();

            List<string> handedOver;
            // Swapping the list to null under the lock is the hand-off point: paths queued before
            // it are opened below, and OpenFilesFromAnotherInstance opens later ones directly.
            lock (handOverLock)
            {
                handedOver = filesHandedOverEarly ?? new List<string>();
                filesHandedOverEarly = null;
            }

            var startup = startupFiles.Concat(handedOver).ToList();
            // If no startup file opened, the restored active tab is shown, or a fresh untitled tab
            // when nothing was restored.
            bool opened = startup.Count > 0 && OpenFiles(startup);
            if (!opened && restoredActive != null)
                ShowTab(restoredActive);
            else if (!opened)
                NewTab();

            UpdateEmptyState();
            SaveSession();

            // Focus is set after Shown handling has finished, so the editor ends up with the
            // keyboard.
            BeginInvoke(new Action(() =>
            {
                tabs.Active?.Editor.Focus();
            }));

            // Check for updates a little later, so it doesn't compete with the restore above.
            var updateCheckTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            // One tick only: the timer stops and disposes itself before starting the background
            // update check.
            updateCheckTimer.Tick += (_, _) =>
            {
                updateCheckTimer.Stop();
                updateCheckTimer.Dispose();
                updateService.CheckInBackgroundAsync();
            };
            updateCheckTimer.Start();
        }

        /// <summary>
        /// Rebuilds each saved tab in one of three ways: from its backup text, from its file, or as
        /// an empty untitled tab. A backup that cannot be read falls through to the file or
        /// untitled branch.
        /// </summary>
        private void RestoreTabs(SessionState state)
        {
            foreach (var saved in state.Tabs)
            {
                var backupContent = saved.BackupId != null ? backupStore.Read(saved.BackupId) : null;

                DocumentTab tab;
                if (backupContent != null)
                {
                    tab = CreateTab(saved.FilePath, saved.UntitledName ?? NextUntitledName());
                    SetDocumentText(tab, backupContent);
                    // Set after SetDocumentText cleared it, so the restored backup text shows as
                    // unsaved.
                    tab.ForcedDirty = true;
                    tab.BackupId = saved.BackupId;
                    tab.Encoding = saved.Encoding;
                    tab.HadInvalidBytes = saved.HadInvalidBytes;
                    tab.Editor.EolMode = ToEol(saved.LineEnding);
                    if (tab.FilePath != null)
                    {
                        var currentWriteTime = FileChangeWatcher.GetLastWriteTimeUtc(tab.FilePath);
                        // With no saved write time the current one is used, so no change is
                        // flagged.
                        tab.KnownWriteTimeUtc = saved.KnownWriteTimeUtc ?? currentWriteTime;
                        // The file changed on disk while the backup was pending; the tab strip
                        // marks it and the watcher can offer a reload.
                        if (currentWriteTime != tab.KnownWriteTimeUtc)
                            tab.HasPendingChange = true;
                    }
                }
                else if (saved.FilePath != null)
                {
                    // Saved entries whose file is gone or already open are dropped, and so is any
                    // file OpenFileTab cannot open.
                    if (tabs.FindByPath(saved.FilePath) != null || !File.Exists(saved.FilePath))
                        continue;

                    var opened = OpenFileTab(saved.FilePath, out _);
                    if (opened == null) continue;
                    tab = opened;
                }
                else
                {
                    tab = CreateTab(null, saved.UntitledName ?? NextUntitledName());
                    SetDocumentText(tab, string.Empty);
                    tab.Editor.EolMode = ToEol(saved.LineEnding);
                }

                var editor = tab.Editor;
                editor.Zoom = saved.Zoom;
                // Clamped to the current text: a saved caret at 900 in a file now 400 characters
                // long lands at 400.
                editor.GotoPosition(Math.Clamp(saved.CaretPosition, 0, editor.TextLength));
                editor.FirstVisibleLine = Math.Max(0, saved.FirstVisibleLine);
            }

            // Runs after every saved tab exists, so the referenced-id set below is complete.
            RecoverOrphanedBackups();
        }

        /// <summary>Backups whose owning tab is missing from a usable session still get restored as Untitled tabs.</summary>
        private void RecoverOrphanedBackups()
        {
            // Ids are compared without regard to case.
            var referenced = tabs.All.Where(t => t.BackupId != null).Select(t => t.BackupId!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var id in backupStore.ListIds())
            {
                if (referenced.Contains(id)) continue;

                var content = backupStore.Read(id);
                if (content == null) continue;

                // Orphaned backups come back as dirty untitled tabs; their line ending is detected
                // from the content.
                var tab = CreateTab(null, NextUntitledName());
                SetDocumentText(tab, content);
                tab.ForcedDirty = true;
                tab.BackupId = id;
                tab.Editor.EolMode = ToEol(TextFileCodec.DetectLineEnding(content));
            }
        }

        /// <summary>Called from another thread: queues the files if the form isn't ready yet (opened after startup), otherwise opens them now.</summary>
        internal void OpenFilesFromAnotherInstance(IReadOnlyList<string> paths)
        {
            // Only the queue check runs under the lock; the BeginInvoke below is called after the
            // lock is released.
            lock (handOverLock)
            {
                if (filesHandedOverEarly != null)
                {
                    filesHandedOverEarly.AddRange(paths);
                    return;
                }
            }

            try
            {
                // BeginInvoke moves the work onto the UI thread; it throws
                // InvalidOperationException if the form's handle no longer exists.
                BeginInvoke(new Action(() =>
                {
                    OpenFiles(paths);
                    // The window is restored and brought forward so the user sees the files that
                    // were handed over.
                    if (WindowState == FormWindowState.Minimized)
                        WindowState = FormWindowState.Normal;
                    Activate();
                }));
            }
            catch (InvalidOperationException)
            {
                // The form is gone: nothing left to open into.
            }
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Stopped first so no queued tick saves again after this final save.
            backupTimer.Stop();
            var unsavableOnClose = SaveSession();

            // The prompt appears only when the user is closing the window; other close reasons
            // close without asking.
            if (unsavableOnClose.Count > 0 && e.CloseReason == CloseReason.UserClosing)
            {
                var names = string.Join("\n", unsavableOnClose.Select(t => t.DisplayName));
                if (MessageBox.Show(this,
                        "Unsaved changes in these tabs couldn't be backed up:\n\n" + names + "\n\nClose anyway and lose them?",
                        "PelvoTra", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.No)
                {
                    // A cancelled close returns before the key filter is removed, so shortcuts
                    // keep working.
                    e.Cancel = true;
                    return;
                }
            }

            Application.RemoveMessageFilter(shortcutKeyFilter);
            updateService.ApplyOnExit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        // ---- Layout ----------------------------------------------------------

        private System.ComponentModel.IContainer? components;
        /// <summary>
        /// These controls are created and configured in InitializeComponent.
        /// </summary>
        private MenuStrip menuStrip;
        private ToolStripMenuItem fileMenu;
        private ToolStripMenuItem editMenu;
        private ToolStripMenuItem viewMenu;
        private ToolStripMenuItem helpMenu;
        private ActivateAwareToolStrip toolStrip;
        private ToolStripButton btnNew;
        private ToolStripButton btnOpen;
        private ToolStripButton btnSave;
        private ToolStripButton btnSaveAll;
        private ToolStripSeparator toolStripSeparator;
        private ToolStripButton btnWordWrap;
        private ToolStripButton btnDarkMode;
        private ToolStripButton btnJsonTree;
        private ToolStripLabel lblVersion;
        private ToolStripButton btnTabSearch;
        private FlickerFreeTabControl tabControl;
        private Label emptyHint;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel lblPosition;
        private ToolStripStatusLabel lblSpring;
        private ToolStripDropDownButton ddLanguage;
        private ToolStripDropDownButton ddEncoding;
        private ToolStripDropDownButton ddLineEnding;
        private ToolStripStatusLabel lblZoom;
        private ContextMenuStrip tabContextMenu;
        private ToolStripMenuItem menuClose;
        private ToolStripMenuItem menuCloseOthers;
        private ToolStripMenuItem menuCloseAll;
        private ToolStripSeparator tabMenuSeparator;
        private ToolStripMenuItem menuSave;
        private ToolStripMenuItem menuSaveAs;
        private ToolStripMenuItem menuReload;
        private ToolStripSeparator tabMenuSeparator2;
        private ToolStripMenuItem menuShowInExplorer;
        private ToolStripMenuItem menuCopyFilePath;

        /// <summary>
        /// Builds every control and its static settings. tabContextMenu is owned by components, so
        /// Dispose releases it. Controls added later are docked first, so the menu bar sits above
        /// the toolbar, the status bar takes the bottom, and the tab control and empty hint fill
        /// what is left.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            menuStrip = new MenuStrip();
            fileMenu = new ToolStripMenuItem();
            editMenu = new ToolStripMenuItem();
            viewMenu = new ToolStripMenuItem();
            helpMenu = new ToolStripMenuItem();
            toolStrip = new ActivateAwareToolStrip();
            btnNew = new ToolStripButton();
            btnOpen = new ToolStripButton();
            btnSave = new ToolStripButton();
            btnSaveAll = new ToolStripButton();
            toolStripSeparator = new ToolStripSeparator();
            btnWordWrap = new ToolStripButton();
            btnDarkMode = new ToolStripButton();
            btnJsonTree = new ToolStripButton();
            lblVersion = new ToolStripLabel();
            btnTabSearch = new ToolStripButton();
            tabControl = new FlickerFreeTabControl();
            emptyHint = new Label();
            statusStrip = new StatusStrip();
            lblPosition = new ToolStripStatusLabel();
            lblSpring = new ToolStripStatusLabel();
            ddLanguage = new ToolStripDropDownButton();
            ddEncoding = new ToolStripDropDownButton();
            ddLineEnding = new ToolStripDropDownButton();
            lblZoom = new ToolStripStatusLabel();
            tabContextMenu = new ContextMenuStrip(components);
            menuClose = new ToolStripMenuItem();
            menuCloseOthers = new ToolStripMenuItem();
            menuCloseAll = new ToolStripMenuItem();
            tabMenuSeparator = new ToolStripSeparator();
            menuSave = new ToolStripMenuItem();
            menuSaveAs = new ToolStripMenuItem();
            menuReload = new ToolStripMenuItem();
            tabMenuSeparator2 = new ToolStripSeparator();
            menuShowInExplorer = new ToolStripMenuItem();
            menuCopyFilePath = new ToolStripMenuItem();

            // Menu bar
            menuStrip.Dock = DockStyle.Top;
            menuStrip.Font = new Font("Segoe UI", 9f);
            menuStrip.Padding = new Padding(4, 2, 0, 2);
            menuStrip.Items.AddRange(new ToolStripItem[] { fileMenu, editMenu, viewMenu, helpMenu });
            fileMenu.Text = "&File";
            editMenu.Text = "&Edit";
            viewMenu.Text = "&View";
            helpMenu.Text = "&Help";

            // Toolbar
            toolStrip.Dock = DockStyle.Top;
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip.ImageScalingSize = new Size(16, 16);
            toolStrip.Padding = new Padding(8, 5, 8, 5);
            toolStrip.Font = new Font("Segoe UI", 9.5f);
            toolStrip.Items.AddRange(new ToolStripItem[] { btnNew, btnOpen, btnSave, btnSaveAll, toolStripSeparator, btnWordWrap, btnDarkMode, btnJsonTree, btnTabSearch, lblVersion });
            SetUpToolButton(btnNew, "New", "New file (Ctrl+N)");
            SetUpToolButton(btnOpen, "Open", "Open files (Ctrl+O)");
            SetUpToolButton(btnSave, "Save", "Save (Ctrl+S)");
            SetUpToolButton(btnSaveAll, "Save All", "Save every tab with unsaved changes");
            btnWordWrap.CheckOnClick = true;
            SetUpToolButton(btnWordWrap, "Word Wrap", "Wrap long lines (Alt+Z)");
            btnDarkMode.CheckOnClick = true;
            SetUpToolButton(btnDarkMode, "Dark Mode", string.Empty);
            btnJsonTree.Visible = false;
            SetUpToolButton(btnJsonTree, "JSON Tree", "Show the JSON as a tree (Ctrl+Shift+J)");
            lblVersion.Alignment = ToolStripItemAlignment.Right;
            lblVersion.Margin = new Padding(6, 2, 4, 2);
            lblVersion.AutoToolTip = false;
            btnTabSearch.Alignment = ToolStripItemAlignment.Right;
            btnTabSearch.DisplayStyle = ToolStripItemDisplayStyle.Image;
            btnTabSearch.ImageScaling = ToolStripItemImageScaling.None;
            btnTabSearch.Margin = new Padding(2, 2, 0, 2);
            btnTabSearch.AutoToolTip = false;
            btnTabSearch.ToolTipText = "Search open tabs (Ctrl+Shift+A)";

            // Tabs
            tabControl.Dock = DockStyle.Fill;
            tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabControl.Padding = new Point(16, 6);
            tabControl.ItemSize = new Size(0, 32);
            tabControl.SizeMode = TabSizeMode.Normal;
            tabControl.Font = new Font("Segoe UI", 9f);
            tabControl.ShowToolTips = true;
            tabControl.TabStop = false;

            emptyHint.Dock = DockStyle.Fill;
            emptyHint.TextAlign = ContentAlignment.MiddleCenter;
            emptyHint.Font = new Font("Segoe UI", 11f);
            emptyHint.Text = "No file open\r\n\r\nPress Ctrl+N for a new file or Ctrl+O to open one, or drop files here.";
            emptyHint.Visible = false;

            // Status bar
            statusStrip.Dock = DockStyle.Bottom;
            statusStrip.SizingGrip = false;
            statusStrip.Font = new Font("Segoe UI", 9f);
            statusStrip.Padding = new Padding(8, 2, 8, 2);
            statusStrip.Items.AddRange(new ToolStripItem[] { lblPosition, lblSpring, ddLanguage, ddEncoding, ddLineEnding, lblZoom });
            lblPosition.Margin = new Padding(0, 3, 12, 2);
            lblSpring.Spring = true;
            foreach (var dropDown in new[] { ddLanguage, ddEncoding, ddLineEnding })
            {
                dropDown.ShowDropDownArrow = false;
                dropDown.AutoToolTip = false;
                dropDown.Margin = new Padding(6, 2, 6, 0);
            }
            ddLanguage.ToolTipText = "Syntax highlighting";
            ddEncoding.ToolTipText = "Encoding the file is saved with";
            ddLineEnding.ToolTipText = "Line endings (choosing one converts the whole file)";
            lblZoom.Margin = new Padding(6, 3, 0, 2);
            lblZoom.ToolTipText = "Zoom (Ctrl+Mouse wheel; Ctrl+0 resets)";

            // Tab context menu
            tabContextMenu.Items.AddRange(new ToolStripItem[] { menuClose, menuCloseOthers, menuCloseAll, tabMenuSeparator, menuSave, menuSaveAs, menuReload, tabMenuSeparator2, menuShowInExplorer, menuCopyFilePath });
            menuClose.Text = "Close";
            menuClose.ShortcutKeyDisplayString = "Ctrl+W";
            menuCloseOthers.Text = "Close Others";
            menuCloseAll.Text = "Close All";
            menuSave.Text = "Save";
            menuSave.ShortcutKeyDisplayString = "Ctrl+S";
            menuSaveAs.Text = "Save As…";
            menuSaveAs.ShortcutKeyDisplayString = "Ctrl+Shift+S";
            menuReload.Text = "Reload from Disk";
            menuShowInExplorer.Text = "Show in Explorer";
            menuCopyFilePath.Text = "Copy File Path";

            // Form
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1000, 700);
            Controls.Add(emptyHint);
            Controls.Add(tabControl);
            Controls.Add(statusStrip);
            Controls.Add(toolStrip);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            Text = "PelvoTra";
        }

        /// <summary>
        /// Buttons show only their image; the text remains as the button's name, and an empty
        /// tooltip leaves ToolTipText to be set elsewhere, as ApplyDarkMode does for the theme
        /// button.
        /// </summary>
        private static void SetUpToolButton(ToolStripButton button, string text, string toolTip)
        {
            button.DisplayStyle = ToolStripItemDisplayStyle.Image;
            button.Text = text;
            button.Margin = new Padding(2);
            button.AutoToolTip = false;
            if (toolTip.Length > 0)
                button.ToolTipText = toolTip;
        }

        // ---- Menu bar ----------------------------------------------------------

        private void WireMenu()
        {
            // File
            AddMenuItem(fileMenu, "&New", "Ctrl+N", NewTab);
            // Each item is kept in a local so the DropDownOpening handler below can enable or
            // disable it.
            AddMenuItem(fileMenu, "&Open…", "Ctrl+O", ShowOpenDialog);
            var reopenItem = AddMenuItem(fileMenu, "Reopen Closed Tab", "Ctrl+Shift+T", ReopenClosedTab);
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            var saveItem = AddMenuItem(fileMenu, "&Save", "Ctrl+S", () => SaveTab(tabs.Active));
            var saveAsItem = AddMenuItem(fileMenu, "Save &As…", "Ctrl+Shift+S", () => SaveTabAs(tabs.Active));
            var saveAllItem = AddMenuItem(fileMenu, "Save A&ll", "", SaveAll);
            var reloadItem = AddMenuItem(fileMenu, "&Reload from Disk", "", () =>
            {
                if (tabs.Active is { } tab && ConfirmDiscard(tab, "Reload"))
                    ReloadFromDiskOrSayWhyNot(tab);
            });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            var explorerItem = AddMenuItem(fileMenu, "Show in &Explorer", "", () =>
            {
                if (tabs.Active != null)
                    ShowInExplorer(tabs.Active);
            });
            var copyPathItem = AddMenuItem(fileMenu, "Copy File &Path", "", () =>
            {
                if (tabs.Active?.FilePath is { } path)
                    Clipboard.SetText(path);
            });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            var closeItem = AddMenuItem(fileMenu, "&Close", "Ctrl+W", () =>
            {
                if (tabs.Active != null)
                    CloseTab(tabs.Active);
            });
            var closeAllItem = AddMenuItem(fileMenu, "Close All", "", () => CloseTabs(tabs.All));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(fileMenu, "E&xit", "Alt+F4", Close);
            // Enablement is recomputed each time the menu opens, not tracked as the tabs change.
            fileMenu.DropDownOpening += (_, _) =>
            {
                var tab = tabs.Active;
                bool hasTab = tab != null;
                bool hasFile = tab?.FilePath != null;
                reopenItem.Enabled = recentlyClosedPaths.Count > 0;
                saveItem.Enabled = hasTab;
                saveAsItem.Enabled = hasTab;
                saveAllItem.Enabled = tabs.All.Any(t => t.IsDirty);
                // The null-forgiving read only runs when hasFile is true, because &&
                // short-circuits.
                reloadItem.Enabled = hasFile && File.Exists(tab!.FilePath);
                explorerItem.Enabled = hasFile;
                copyPathItem.Enabled = hasFile;
                closeItem.Enabled = hasTab;
                closeAllItem.Enabled = hasTab;
            };

            // Edit
            var undoItem = AddMenuItem(editMenu, "&Undo", "Ctrl+Z", () => tabs.Active?.Editor.Undo());
            // These forward to the active editor; with no tab the null-conditional calls do
            // nothing.
            var redoItem = AddMenuItem(editMenu, "&Redo", "Ctrl+Y", () => tabs.Active?.Editor.Redo());
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            var cutItem = AddMenuItem(editMenu, "Cu&t", "Ctrl+X", () => tabs.Active?.Editor.Cut());
            var copyItem = AddMenuItem(editMenu, "&Copy", "Ctrl+C", () => tabs.Active?.Editor.Copy());
            var pasteItem = AddMenuItem(editMenu, "&Paste", "Ctrl+V", () => tabs.Active?.Editor.Paste());
            var deleteItem = AddMenuItem(editMenu, "&Delete", "Del", () => tabs.Active?.Editor.Clear());
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            var selectAllItem = AddMenuItem(editMenu, "Select &All", "Ctrl+A", () => tabs.Active?.Editor.SelectAll());
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            var findItem = AddMenuItem(editMenu, "&Find…", "Ctrl+F", () =>
            {
                if (tabs.Active != null) findBar.Show(tabs.Active, darkMode, false);
            });
            var replaceItem = AddMenuItem(editMenu, "R&eplace…", "Ctrl+H", () =>
            {
                if (tabs.Active != null) findBar.Show(tabs.Active, darkMode, true);
            });
            var findNextItem = AddMenuItem(editMenu, "Find &Next", "F3", () =>
            {
                if (tabs.Active != null) findBar.Step(tabs.Active, forward: true);
            });
            var findPreviousItem = AddMenuItem(editMenu, "Find Pre&vious", "Shift+F3", () =>
            {
                if (tabs.Active != null) findBar.Step(tabs.Active, forward: false);
            });
            var goToLineItem = AddMenuItem(editMenu, "&Go to Line…", "Ctrl+G", () => GoToLine(tabs.Active));
            // Cut and Delete need a selection and a writable editor; Copy needs only a selection.
            editMenu.DropDownOpening += (_, _) =>
            {
                var editor = tabs.Active?.Editor;
                bool hasTab = editor != null;
                bool hasSelection = editor != null && editor.SelectionStart != editor.SelectionEnd;
                undoItem.Enabled = editor?.CanUndo ?? false;
                redoItem.Enabled = editor?.CanRedo ?? false;
                cutItem.Enabled = hasSelection && !editor!.ReadOnly;
                copyItem.Enabled = hasSelection;
                pasteItem.Enabled = editor?.CanPaste ?? false;
                deleteItem.Enabled = hasSelection && !editor!.ReadOnly;
                foreach (var item in new[] { selectAllItem, findItem, replaceItem, findNextItem, findPreviousItem, goToLineItem })
                    item.Enabled = hasTab;
            };

            // View
            var wordWrapItem = AddMenuItem(viewMenu, "&Word Wrap", "Alt+Z", () => btnWordWrap.Checked = !btnWordWrap.Checked);
            // Flipping the toolbar button runs its CheckedChanged handler, so the menu and the
            // button never disagree.
            var darkModeItem = AddMenuItem(viewMenu, "&Dark Mode", "", () => btnDarkMode.Checked = !btnDarkMode.Checked);
            viewMenu.DropDownItems.Add(new ToolStripSeparator());
            var zoomInItem = AddMenuItem(viewMenu, "Zoom &In", "Ctrl++", () => tabs.Active?.Editor.ZoomIn());
            var zoomOutItem = AddMenuItem(viewMenu, "Zoom &Out", "Ctrl+-", () => tabs.Active?.Editor.ZoomOut());
            var resetZoomItem = AddMenuItem(viewMenu, "&Reset Zoom", "Ctrl+0", () =>
            {
                if (tabs.Active != null) tabs.Active.Editor.Zoom = 0;
            });
            viewMenu.DropDownItems.Add(new ToolStripSeparator());
            var languageMenu = new ToolStripMenuItem("&Language");
            var encodingMenu = new ToolStripMenuItem("&Encoding");
            var lineEndingMenu = new ToolStripMenuItem("Line E&ndings");
            // The same builders as the status bar; each call adds its own DropDownOpening tick
            // update for this submenu.
            AddLanguageItems(languageMenu);
            AddEncodingItems(encodingMenu);
            AddLineEndingItems(lineEndingMenu);
            viewMenu.DropDownItems.AddRange(new ToolStripItem[] { languageMenu, encodingMenu, lineEndingMenu });
            viewMenu.DropDownItems.Add(new ToolStripSeparator());
            var jsonTreeItem = AddMenuItem(viewMenu, "&JSON Tree", "Ctrl+Shift+J", ToggleJsonTree);
            var switchTabItem = AddMenuItem(viewMenu, "Search Open &Tabs…", "Ctrl+Shift+A", ShowTabSwitcher);
            var fullScreenItem = AddMenuItem(viewMenu, "&Full Screen", "F11", () => fullScreen.Toggle(tabs.Active));
            // Check marks are copied from the toolbar buttons and the JSON tree each time the menu
            // opens.
            viewMenu.DropDownOpening += (_, _) =>
            {
                bool hasTab = tabs.Active != null;
                wordWrapItem.Checked = btnWordWrap.Checked;
                darkModeItem.Checked = btnDarkMode.Checked;
                jsonTreeItem.Checked = JsonTreeController.IsOpen(tabs.Active);
                foreach (var item in new[] { zoomInItem, zoomOutItem, resetZoomItem, languageMenu, encodingMenu, lineEndingMenu, jsonTreeItem, switchTabItem, fullScreenItem })
                    item.Enabled = hasTab;
            };

            // Help
            AddMenuItem(helpMenu, "&Keyboard Shortcuts", "", ShowShortcutHelp);
            helpMenu.DropDownItems.Add(new ToolStripSeparator());
            // Reuses the version text that SetVersionLabel put on the toolbar label.
            AddMenuItem(helpMenu, "&About PelvoTra", "", () =>
                MessageBox.Show(this, "PelvoTra " + lblVersion.Text + "\r\n\r\nA tabbed text editor.", "About PelvoTra", MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        /// <summary>
        /// Returns the item so callers can change its Enabled and Checked state later.
        /// </summary>
        private static ToolStripMenuItem AddMenuItem(ToolStripMenuItem menu, string text, string shortcut, Action onClick)
        {
            var item = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = shortcut };
            item.Click += (_, _) => onClick();
            menu.DropDownItems.Add(item);
            return item;
        }

        private void ShowShortcutHelp()
        {
            // Each line is a key, a tab character, then its description.
            MessageBox.Show(this,
                "Ctrl+N\tNew file\r\n" +
                "Ctrl+O\tOpen\r\n" +
                "Ctrl+S\tSave\r\n" +
                "Ctrl+Shift+S\tSave as\r\n" +
                "Ctrl+W\tClose tab\r\n" +
                "Ctrl+Shift+T\tReopen closed tab\r\n" +
                "Ctrl+F / Ctrl+H\tFind / Replace\r\n" +
                "F3 / Shift+F3\tFind next / previous\r\n" +
                "Ctrl+G\tGo to line\r\n" +
                "Alt+Z\tWord wrap\r\n" +
                "Ctrl++ / Ctrl+-\tZoom in / out\r\n" +
                "Ctrl+0\tReset zoom\r\n" +
                "Ctrl+Shift+J\tJSON tree\r\n" +
                "Ctrl+Shift+A\tSearch open tabs\r\n" +
                "Ctrl+Tab\tNext tab\r\n" +
                "Ctrl+Shift+Tab\tPrevious tab\r\n" +
                "Ctrl+1-9\tGo to tab\r\n" +
                "F11\tFull screen\r\n" +
                "Ctrl+D\tDuplicate line\r\n" +
                "Alt+drag\tColumn select",
                "Keyboard Shortcuts", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
    }
}
