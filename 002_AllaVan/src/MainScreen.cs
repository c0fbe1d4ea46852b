/*
 * Runs a WPF window that can open an archive to list, search, extract, test, preview and edit its
 * entries, or switch to a mode that gathers files and folders and builds a new archive from them.
 * Main can expand a --pack argument through PackGather and hands any arguments to StartAction once
 * the window has loaded. The creating flag picks the mode: browse mode shows archivePath's entries
 * through a filtered view, and create mode shows the SourceRow list. Every long task goes through
 * Work, which stores its cancellation source in operation while the activity runs on a pool
 * thread; handlers treat a non-null operation as busy, and RefreshControls rebuilds button states
 * from operation, creating and archivePath. Work on the open archive goes through WithArchive,
 * which reopens the file, compares its length and write time with those recorded when it was
 * opened, and retries with a prompted password when PasswordNeeded is thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace AllaVan {
    internal sealed class MainScreen {
        [STAThread]
        static void Main(string[] args) {
            // With --pack and exactly one more argument, PackGather.Collect supplies the path
            // list, and a null list ends the program before any window is shown. "--pack" is put
            // back in front so StartAction sees the same form either way, for example ["--pack",
            // x] becoming ["--pack", p1, p2].
            if (args.Length == 2 && args[0] == "--pack") {
                List<string> packPaths = PackGather.Collect(args[1]);
                if (packPaths == null) return;
                packPaths.Insert(0, "--pack");
                args = packPaths.ToArray();
            }
            Application app = new Application();
            try {
                MainScreen screen = new MainScreen();
                if (args.Length > 0) {
                    // Arguments are acted on from Loaded, so any dialogs and status text they
                    // produce have a shown window as their owner.
                    screen.window.Loaded += async delegate { await screen.StartAction(args); };
                }
                app.Run(screen.window);
            } catch (Exception exception) {
                MessageBox.Show(exception.Message, L.T("다룸 압축"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gives the WinForms folder dialog the WPF window as its owner; the handle is read once,
        /// when the wrapper is created.
        /// </summary>
        private sealed class WindowOwner : WinForms.IWin32Window {
            public IntPtr Handle { get; private set; }
            internal WindowOwner(Window owner) { Handle = new System.Windows.Interop.WindowInteropHelper(owner).Handle; }
        }

        /// <summary>
        /// Display adapter bound by the archive list; Item keeps the entry so extraction and
        /// preview can use it. Size is blank for folders and unknown lengths, and 1234567 shows as
        /// "1,234,567 B" under a culture with comma grouping. Modified is converted to local time
        /// in the short "g" pattern.
        /// </summary>
        public sealed class ArchiveRow {
            internal readonly ArchiveEntry Item;
            internal ArchiveRow(ArchiveEntry item) { Item = item; }
            public string Name { get { return Item.Name; } }
            public string Kind { get { return Item.Directory ? L.T("폴더") : (Item.Encrypted ? L.T("암호 파일") : L.T("파일")); } }
            public string Size { get { return Item.Directory || !Item.Length.HasValue ? "" : Item.Length.Value.ToString("N0") + " B"; } }
            public string Modified { get { return !Item.Modified.HasValue ? "" : Item.Modified.Value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture); } }
        }

        public sealed class SourceRow { public string Name { get; set; } public string Path { get; set; } }

        /// <summary>
        /// Snapshot taken while the session is still open. Length and the UTC write time of the
        /// source file become archiveLength and archiveTimestamp, which WithArchive and
        /// ArchiveTools.Edit use to notice a file changed since listing.
        /// </summary>
        private sealed class ArchiveSummary {
            internal readonly List<ArchiveEntry> Items;
            internal readonly string Format;
            internal readonly long Length;
            internal readonly DateTime Modified;
            internal ArchiveSummary(ArchiveSession session) {
                Items = session.Entries; Format = session.Format;
                FileInfo info = new FileInfo(session.Source);
                Length = info.Length; Modified = info.LastWriteTimeUtc;
            }
        }

        private readonly Window window;
        private readonly ListView archiveList, sourceList;
        /// <summary>
        /// Paths queued for a new archive, in the order they were added; AddSources keeps out
        /// case-insensitive duplicates.
        /// </summary>
        private readonly ObservableCollection<SourceRow> sources = new ObservableCollection<SourceRow>();
        private readonly TextBox search;
        private readonly ComboBox format, level;
        private readonly CheckBox usePassword;
        private readonly PasswordBox newPassword;
        private readonly ProgressBar bar;
        /// <summary>
        /// Status line colours, normal and error.
        /// </summary>
        private readonly Brush muted = new SolidColorBrush(Color.FromRgb(83, 106, 98));
        private readonly Brush errorBrush = new SolidColorBrush(Color.FromRgb(159, 44, 44));
        /// <summary>
        /// Default view over the current ArchiveRow list; null in create mode, so the search
        /// handler skips refreshing it.
        /// </summary>
        private ICollectionView archiveView;
        /// <summary>
        /// archivePath is the full path of the archive shown, null in create mode; password is the
        /// secret last accepted for it; resultFolder is what ShowFolderButton opens.
        /// </summary>
        private string archivePath, password, resultFolder;
        /// <summary>
        /// Non-null only while a Work call runs; doubles as the busy flag and the source Cancel and
        /// Escape signal.
        /// </summary>
        private CancellationTokenSource operation;
        /// <summary>
        /// closeWhenIdle is set when the window is closed during work; Work closes the window once
        /// its task ends, and the retry loops stop.
        /// </summary>
        private bool creating, closeWhenIdle;
        /// <summary>
        /// Size recorded at the last successful open; EditArchive sets it to -1, so a failed reopen
        /// leaves a value no file length can match.
        /// </summary>
        private long archiveLength;
        private DateTime archiveTimestamp;

        /// <summary>
        /// Loads the window from the embedded "Main.xaml" resource, then finds named elements and
        /// wires handlers; every name used here and in the helpers must exist in that XAML.
        /// </summary>
        private MainScreen() {
            using (System.IO.Stream resource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"))
                window = L.LoadWindow(resource);
            archiveList = Element<ListView>("ArchiveList");
            sourceList = Element<ListView>("SourceList");
            search = Element<TextBox>("SearchBox");
            format = Element<ComboBox>("FormatSelect");
            level = Element<ComboBox>("LevelSelect");
            usePassword = Element<CheckBox>("UsePassword");
            newPassword = Element<PasswordBox>("NewPassword");
            bar = Element<ProgressBar>("WorkProgress");
            sourceList.ItemsSource = sources;
            Click("SettingsButton", Settings);
            Click("PreviewButton", async delegate { await PreviewImage(); });
            Click("InsertButton", async delegate { await EditArchive(true); });
            Click("DeleteButton", async delegate { await EditArchive(false); });
            // Double-click previews only when a single image entry is selected, the same test that
            // enables PreviewButton.
            archiveList.MouseDoubleClick += async delegate { if (CanPreview()) await PreviewImage(); };
            Click("OpenButton", async delegate { await ChooseArchive(); });
            // The empty-state button picks files in create mode and opens an archive otherwise;
            // NewArchive relabels it.
            Click("EmptyOpenButton", async delegate { if (creating) AddFiles(); else await ChooseArchive(); });
            Click("NewButton", NewArchive);
            Click("AddFilesButton", AddFiles);
            Click("AddFolderButton", AddFolder);
            Click("RemoveButton", RemoveSources);
            Click("ExtractHereButton", async delegate { await Extract(false); });
            Click("ExtractToButton", async delegate { await Extract(true); });
            Click("TestButton", async delegate { await TestArchive(); });
            Click("CreateButton", async delegate { await CreateArchive(); });
            Click("ShowFolderButton", ShowFolder);
            // Only signals the token; state is restored in Work's finally block once the task
            // actually stops.
            Click("CancelButton", delegate { if (operation != null) operation.Cancel(); });
            // The filter is refreshed before the count text is rebuilt, so the count reflects the
            // filtered rows.
            search.TextChanged += delegate { if (archiveView != null) archiveView.Refresh(); RefreshArchiveList(); };
            archiveList.SelectionChanged += delegate { RefreshArchiveList(); RefreshControls(); };
            sourceList.SelectionChanged += delegate { RefreshControls(); };
            format.SelectionChanged += delegate { RefreshControls(); };
            usePassword.Checked += delegate { RefreshControls(); newPassword.Focus(); };
            usePassword.Unchecked += delegate { newPassword.Clear(); RefreshControls(); };
            window.AllowDrop = true;
            // Drops are accepted only while idle and only when the data carries file paths;
            // otherwise the cursor shows no drop.
            window.PreviewDragOver += delegate(object sender, DragEventArgs e) { e.Effects = operation == null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            window.Drop += async delegate(object sender, DragEventArgs e) {
                string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (operation == null && paths != null && paths.Length > 0) {
                    // One existing archive file dropped while browsing opens it. Any other drop,
                    // such as several paths, folders, non-archives, or anything dropped in create
                    // mode, becomes sources, switching to create mode first when browsing.
                    if (!creating && paths.Length == 1 && File.Exists(paths[0]) && Formats.IsArchive(paths[0])) await OpenArchive(paths[0]);
                    else { if (!creating) NewArchive(); AddSources(paths); }
                    e.Handled = true;
                }
            };
            window.PreviewKeyDown += async delegate(object sender, KeyEventArgs e) {
                // Escape cancels running work; the other shortcuts are ignored while busy and need
                // Ctrl with no other modifier, so Ctrl+Shift+O does nothing.
                if (e.Key == Key.Escape && operation != null) { operation.Cancel(); e.Handled = true; return; }
                if (operation != null || Keyboard.Modifiers != ModifierKeys.Control) return;
                if (e.Key == Key.O) { e.Handled = true; await ChooseArchive(); }
                if (e.Key == Key.N) { e.Handled = true; NewArchive(); }
                // Ctrl+F focuses search only while an archive is browsed.
                if (e.Key == Key.F && !creating && archivePath != null) { e.Handled = true; search.Focus(); }
            };
            window.Closing += delegate(object sender, CancelEventArgs e) {
                // Closing during work is refused once and turned into a cancel request. Work's
                // finally block then calls Close again with operation cleared, so the second close
                // goes through.
                if (operation != null) { e.Cancel = true; closeWhenIdle = true; operation.Cancel(); }
            };
            RefreshControls();
        }

        private T Element<T>(string name) where T : class { return (T)window.FindName(name); }
        private void Click(string name, Action action) { Element<Button>(name).Click += delegate { action(); }; }
        /// <summary>
        /// Collapsed rather than Hidden, so hidden panels take no layout space.
        /// </summary>
        private void Visible(string name, bool visible) { Element<FrameworkElement>(name).Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
        private void Enabled(string name, bool enabled) { Element<Control>(name).IsEnabled = enabled; }
        private void Text(string name, string text) { Element<TextBlock>(name).Text = text; }
        /// <summary>
        /// The tooltip repeats the text so a message cut off in the status line can still be read
        /// in full.
        /// </summary>
        private void Status(string text, bool error = false) { TextBlock status = Element<TextBlock>("StatusText"); status.Text = text; status.ToolTip = text; status.Foreground = error ? errorBrush : muted; }

        private void ResetResult() { resultFolder = null; Visible("ShowFolderButton", false); }

        /// <summary>
        /// Recomputes every control state from operation, creating, archivePath, the selections and
        /// the format index. Format indexes 0 and 1 are treated as allowing volumes and passwords,
        /// and index 2 has no level choice.
        /// </summary>
        private void RefreshControls() {
            bool idle = operation == null;
            bool hasArchive = !creating && archivePath != null;
            // Insert and delete are offered only when the archive's extension is .zip or .7z,
            // compared without regard to case.
            bool writableArchive = hasArchive && (string.Equals(Path.GetExtension(archivePath), ".zip", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetExtension(archivePath), ".7z", StringComparison.OrdinalIgnoreCase));
            Enabled("SettingsButton", idle);
            Enabled("PreviewButton", idle && hasArchive && CanPreview());
            Enabled("InsertButton", idle && writableArchive);
            Enabled("DeleteButton", idle && writableArchive && archiveList.SelectedItems.Count > 0);
            ComboBox volume = Element<ComboBox>("VolumeSelect");
            volume.IsEnabled = idle && creating && format.SelectedIndex <= 1;
            // Formats above index 1 force the volume choice back to its first entry, which
            // CreateArchive maps to 0.
            if (format.SelectedIndex > 1) volume.SelectedIndex = 0;
            Enabled("OpenButton", idle); Enabled("EmptyOpenButton", idle); Enabled("NewButton", idle);
            Enabled("TestButton", idle && hasArchive); Enabled("ExtractHereButton", idle && hasArchive);
            Enabled("ExtractToButton", idle && hasArchive); Enabled("AddFilesButton", idle && creating);
            Enabled("AddFolderButton", idle && creating); Enabled("CreateButton", idle && creating && sources.Count > 0);
            Enabled("RemoveButton", idle && creating && sourceList.SelectedItems.Count > 0);
            search.IsEnabled = idle && hasArchive; format.IsEnabled = idle && creating;
            level.IsEnabled = idle && creating && format.SelectedIndex != 2;
            bool protectableFormat = format.SelectedIndex <= 1;
            usePassword.IsEnabled = idle && creating && protectableFormat;
            // Unchecking here raises Unchecked, which clears the password box and runs
            // RefreshControls again before this pass finishes.
            if (creating && !protectableFormat && usePassword.IsChecked == true) usePassword.IsChecked = false;
            newPassword.IsEnabled = idle;
            newPassword.Visibility = creating && protectableFormat && usePassword.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the page detail in browse mode. It shows the number of rows passing the filter,
        /// or the selected count out of that number, prefixed by the format name kept in
        /// archiveList.Tag.
        /// </summary>
        private void RefreshArchiveList() {
            if (creating || archivePath == null) return;
            int selected = archiveList.SelectedItems.Count, total = archiveList.Items.Count;
            string detail = selected == 0 ? string.Format(L.P("표시된 항목 {0:N0}개", "{0:N0} items shown"), total)
                : string.Format(L.P("{0:N0}개 중 {1:N0}개 선택", "{1:N0} of {0:N0} items selected"), total, selected);
            if (!string.IsNullOrEmpty(archiveList.Tag as string)) detail = archiveList.Tag + "  ·  " + detail;
            Text("PageDetail", detail);
        }

        /// <summary>
        /// Switches to browse mode for a freshly read listing. The filter keeps rows whose name
        /// contains the trimmed search text anywhere, ignoring case, and empty text keeps every row
        /// because IndexOf returns 0 for it.
        /// </summary>
        private void ShowBrowser(ArchiveSummary summary) {
            // Clearing search.Text raises TextChanged before the new view exists, so that refresh
            // still runs against the previous view.
            creating = false; sources.Clear(); usePassword.IsChecked = false; search.Text = ""; archiveList.Tag = summary.Format;
            archiveList.ItemsSource = summary.Items.Select(item => new ArchiveRow(item)).ToList();
            archiveView = CollectionViewSource.GetDefaultView(archiveList.ItemsSource);
            archiveView.Filter = delegate(object item) { return ((ArchiveRow)item).Name.IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0; };
            Visible("BrowsePanel", true); Visible("BrowseTools", true); Visible("CreateTools", false);
            Visible("CreateOptions", false); Visible("ArchiveList", true); Visible("SourceList", false); Visible("EmptyPanel", false);
            Text("PageTitle", Path.GetFileName(archivePath));
            RefreshArchiveList();
            RefreshControls(); Status(summary.Items.Count == 0 ? L.T("빈 압축 파일입니다.") : L.T("항목을 선택하면 선택한 항목만 풀 수 있습니다."));
        }

        /// <summary>
        /// Resets to create mode: drops the open archive, its password and view, and sets format
        /// index 0 and level index 1, which CreateArchive maps to compression 5.
        /// </summary>
        private void NewArchive() {
            if (operation != null) return;
            creating = true; archivePath = null; password = null; archiveView = null; archiveList.ItemsSource = null; sources.Clear();
            format.SelectedIndex = 0; level.SelectedIndex = 1; usePassword.IsChecked = false; ResetResult();
            Visible("BrowsePanel", false); Visible("BrowseTools", false); Visible("CreateTools", true); Visible("CreateOptions", true); Visible("ArchiveList", false);
            Text("PageTitle", L.T("새 압축")); Text("PageDetail", L.T("파일과 폴더를 하나의 압축 파일로 저장합니다."));
            Text("EmptyTitle", L.T("파일이나 폴더를 끌어 놓으세요")); Text("EmptyDetail", L.T("여러 항목을 한 번에 추가할 수 있습니다."));
            Element<Button>("EmptyOpenButton").Content = L.T("파일 선택");
            RefreshSources();
        }

        private async Task ChooseArchive() {
            if (operation != null) return;
            OpenFileDialog dialog = new OpenFileDialog { Title = L.T("압축 파일 열기"), Filter = Formats.OpenFilter, CheckFileExists = true };
            if (dialog.ShowDialog(window) == true) await OpenArchive(dialog.FileName);
        }

        /// <summary>
        /// The first attempt uses no secret. PasswordNeeded prompts and retries until the open
        /// succeeds, is cancelled or fails another way, or a close is pending. Fields change only
        /// after a successful read, so a failure keeps the previous screen and archive.
        /// </summary>
        private async Task OpenArchive(string path) {
            if (operation != null) return;
            string secret = null;
            while (!closeWhenIdle) {
                try {
                    ArchiveSummary summary = await Work(L.T("압축 파일의 목록을 읽는 중…"), delegate(CancellationToken token, Action<int> progress) {
                        using (ArchiveSession session = new ArchiveSession(path, secret, token)) return new ArchiveSummary(session);
                    });
                    // GetFullPath turns a relative command-line path into an absolute one before
                    // it is stored.
                    archivePath = Path.GetFullPath(path); password = secret; archiveLength = summary.Length; archiveTimestamp = summary.Modified; ResetResult();
                    ShowBrowser(summary);
                    break;
                } catch (PasswordNeeded) {
                    secret = AskPassword();
                    if (secret == null) { Status(L.T("열기를 취소했습니다.")); break; }
                } catch (OperationCanceledException) { Status(L.T("열기를 취소했습니다.")); break;
                } catch (Exception exception) { Status(exception.Message, true); break; }
            }
        }

        private void AddFiles() {
            OpenFileDialog dialog = new OpenFileDialog { Title = L.T("압축할 파일 추가"), Multiselect = true, CheckFileExists = true };
            if (dialog.ShowDialog(window) == true) AddSources(dialog.FileNames);
        }

        private void AddFolder() {
            using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog {
                Description = L.T("압축할 폴더 선택"), ShowNewFolderButton = false
            }) if (dialog.ShowDialog(new WindowOwner(window)) == WinForms.DialogResult.OK) AddSources(new[] { dialog.SelectedPath });
        }

        /// <summary>
        /// Paths that are neither files nor folders are skipped. Duplicates are matched on the
        /// whole path string ignoring case. The trailing backslash is trimmed before GetFileName,
        /// so "C:\Photos\" is listed as "Photos".
        /// </summary>
        private void AddSources(IEnumerable<string> paths) {
            foreach (string path in paths) {
                if (!File.Exists(path) && !Directory.Exists(path)) continue;
                if (!sources.Any(source => source.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                    sources.Add(new SourceRow { Name = Path.GetFileName(path.TrimEnd('\\')), Path = path });
            }
            RefreshSources();
        }

        private void RemoveSources() {
            // The selection is copied first because removing from sources changes SelectedItems
            // while it is being enumerated.
            foreach (SourceRow source in sourceList.SelectedItems.Cast<SourceRow>().ToList()) sources.Remove(source);
            RefreshSources();
        }
        private void RefreshSources() {
            Visible("EmptyPanel", sources.Count == 0); Visible("SourceList", sources.Count > 0);
            Status(sources.Count == 0 ? L.T("압축할 항목을 추가하세요.") : sources.Count.ToString("N0") + L.T("개 항목이 준비되었습니다."));
            RefreshControls();
        }

        /// <summary>
        /// The extension comes from Formats.SaveExtensions at the format index. The suggested name
        /// is the single source's name, or a fixed label when there are several.
        /// </summary>
        private async Task CreateArchive() {
            if (operation != null || sources.Count == 0) return;
            string extension = Formats.SaveExtensions[format.SelectedIndex];
            SaveFileDialog dialog = new SaveFileDialog {
                Title = L.T("압축 파일 저장"), Filter = L.T("압축 파일 (*") + extension + ")|*" + extension,
                AddExtension = false, OverwritePrompt = false,
                FileName = (sources.Count == 1 ? sources[0].Name : L.T("새 압축")) + extension
            };
            if (dialog.ShowDialog(window) != true) return;
            // The dialog adds no extension and does not ask before overwriting, so the extension
            // is added here when missing; if it were ".zip", "backup" would become "backup.zip".
            string target = dialog.FileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? dialog.FileName : dialog.FileName + extension;
            string secret = usePassword.IsChecked == true ? newPassword.Password : null;
            // A checked password option with an empty password stops before any work starts.
            if (secret == "") { Status(L.T("새 압축의 암호를 입력해 주세요."), true); newPassword.Focus(); return; }
            // Volume index maps to the number passed to Archives.Create: 0 gives 0, 2 gives 10, 5
            // gives 2048.
            int volume = new[] { 0, 1, 10, 100, 700, 2048 }[Element<ComboBox>("VolumeSelect").SelectedIndex];
            string[] paths = sources.Select(item => item.Path).ToArray();
            // Level index 0, 1 and 2 become compression 1, 5 and 9.
            int compression = new[] { 1, 5, 9 }[level.SelectedIndex];
            try {
                target = await Work(L.T("압축 파일을 만드는 중…"), delegate(CancellationToken token, Action<int> progress) {
                    // Archives.Create returns the path it actually wrote, which replaces target
                    // for the reopen and messages.
                    return Archives.Create(target, extension, paths, secret, compression, token, progress, volume);
                });
                // With a close pending, the new archive is not reopened.
                if (closeWhenIdle) return;
                // Set before reopening so the folder button still points at the output if the
                // reopen fails.
                SetResult(Path.GetDirectoryName(target), L.T("압축 파일을 저장했습니다. ") + Path.GetFileName(target));
                ArchiveSummary summary = await Work(L.T("새 압축 파일을 여는 중…"), delegate(CancellationToken token, Action<int> progress) {
                    using (ArchiveSession session = new ArchiveSession(target, secret, token)) return new ArchiveSummary(session);
                });
                archivePath = target; archiveLength = summary.Length; archiveTimestamp = summary.Modified; password = secret; ShowBrowser(summary);
                // Repeated because ShowBrowser overwrites the status line with its own message.
                SetResult(Path.GetDirectoryName(target), L.T("압축 파일을 저장했습니다. ") + Path.GetFileName(target));
            } catch (OperationCanceledException) { Status(L.T("작업을 취소했습니다.")); }
            catch (Exception exception) { Status(exception.Message, true); }
        }

        /// <summary>
        /// The target folder is the archive's own folder unless chooseParent asks for another one.
        /// direct is passed unchanged to session.Extract and is true only for --extract-here.
        /// </summary>
        private async Task Extract(bool chooseParent, bool direct = false) {
            if (archivePath == null || operation != null) return;
            string parent = Path.GetDirectoryName(archivePath);
            if (chooseParent) {
                using (WinForms.FolderBrowserDialog dialog = new WinForms.FolderBrowserDialog {
                    Description = L.T("압축을 풀 위치 선택"), SelectedPath = parent, ShowNewFolderButton = true
                }) {
                    if (dialog.ShowDialog(new WindowOwner(window)) != WinForms.DialogResult.OK) return;
                    parent = dialog.SelectedPath;
                }
            }
            // The selection is read on the UI thread before the work starts, since the worker
            // cannot touch the list.
            List<ArchiveEntry> selected = archiveList.SelectedItems.Cast<ArchiveRow>().Select(row => row.Item).ToList();
            await WithArchive(L.T("압축을 푸는 중…"), delegate(ArchiveSession session, CancellationToken token, Action<int> progress) {
                List<ArchiveEntry> entries = session.Entries;
                // With no selection, every entry is extracted. Otherwise each selected entry must
                // still sit at its index in the new listing with the same name, folder flag and
                // length, or extraction stops with an IOException.
                if (selected.Count > 0) {
                    Dictionary<uint, ArchiveEntry> indices = selected.ToDictionary(item => item.Index);
                    foreach (ArchiveEntry item in selected) {
                        if (item.Index >= entries.Count) throw new IOException(L.T("압축 파일이 변경되었습니다. 파일을 다시 열어 주세요."));
                        ArchiveEntry current = entries[(int)item.Index];
                        if (!current.Name.Equals(item.Name, StringComparison.Ordinal) || current.Directory != item.Directory || current.Length != item.Length) throw new IOException(L.T("압축 파일이 변경되었습니다. 파일을 다시 열어 주세요."));
                    }
                    // Folder names get backslash separators and one trailing backslash, so
                    // selecting "docs/" also takes "docs\a.txt" but not "docs2\b.txt".
                    string[] directories = selected.Where(item => item.Directory).Select(item => item.Name.Replace('/', '\\').TrimEnd('\\') + "\\").ToArray();
                    entries = entries.Where(item => indices.ContainsKey(item.Index) || directories.Any(dir =>
                        item.Name.Replace('/', '\\').StartsWith(dir, StringComparison.OrdinalIgnoreCase))).ToList();
                }
                // session.Extract returns the folder that the success callback passes to
                // SetResult.
                return session.Extract(parent, entries, token, progress, direct);
            }, path => SetResult(path, L.T("압축을 풀었습니다. ") + Path.GetFileName(path.TrimEnd('\\'))));
        }

        private async Task TestArchive() {
            // The action returns an empty string only because WithArchive expects a string result.
            await WithArchive(L.T("압축 데이터의 오류를 검사하는 중…"), delegate(ArchiveSession session, CancellationToken token, Action<int> progress) { session.Test(progress); return ""; }, delegate { Status(L.T("오류 검사를 완료했습니다. 압축 데이터에 오류가 없습니다.")); });
        }

        /// <summary>
        /// Path and password are copied at the start. Each attempt opens a new session and refuses
        /// to continue with an IOException if the file's length or UTC write time differs from what
        /// was recorded at open. PasswordNeeded prompts and retries with the new secret.
        /// </summary>
        private async Task WithArchive(string message, Func<ArchiveSession, CancellationToken, Action<int>, string> action, Action<string> onSuccess) {
            if (archivePath == null || operation != null) return;
            string selectedPath = archivePath, secret = password;
            while (!closeWhenIdle) {
                try {
                    string result = await Work(message, delegate(CancellationToken token, Action<int> progress) {
                        using (ArchiveSession session = new ArchiveSession(selectedPath, secret, token)) {
                            FileInfo info = new FileInfo(session.Source);
                            if (info.Length != archiveLength || info.LastWriteTimeUtc != archiveTimestamp)
                                throw new IOException(L.T("압축 파일이 변경되었습니다. 파일을 다시 열어 주세요."));
                            return action(session, token, progress);
                        }
                    });
                    // A secret is stored only after an attempt succeeds; onSuccess runs on the UI
                    // thread after the await.
                    password = secret; onSuccess(result); break;
                } catch (PasswordNeeded) { secret = AskPassword(); if (secret == null) { Status(L.T("작업을 취소했습니다.")); break; }
                } catch (OperationCanceledException) { Status(L.T("작업을 취소했습니다.")); break;
                } catch (Exception exception) { password = null; Status(exception.Message, true); break; }
            }
        }

        /// <summary>
        /// Builds a modal password prompt owned by the main window. It returns null when a close is
        /// pending or the prompt is cancelled. OK is enabled only when the box is not empty, so a
        /// non-null result always has text. Enter and Escape map to OK and Cancel through IsDefault
        /// and IsCancel.
        /// </summary>
        private string AskPassword() {
            if (closeWhenIdle) return null;
            Window dialog = new Window { Title = L.T("압축 파일 암호"), Width = 360, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, Owner = window, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false, FontFamily = window.FontFamily, FontSize = window.FontSize };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = L.T("압축 파일의 암호를 입력하세요.") });
            PasswordBox box = new PasswordBox { Margin = new Thickness(0, 10, 0, 12), Height = 31 };
            AutomationProperties.SetName(box, L.T("압축 파일 암호"));
            panel.Children.Add(box);
            StackPanel controls = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button ok = new Button { Content = L.T("확인"), IsDefault = true, MinWidth = 70, MinHeight = 31, IsEnabled = false };
            box.PasswordChanged += delegate { ok.IsEnabled = box.SecurePassword.Length > 0; };
            ok.Click += delegate { dialog.DialogResult = true; };
            controls.Children.Add(ok);
            controls.Children.Add(new Button { Content = L.T("취소"), IsCancel = true, MinWidth = 70, MinHeight = 31, Margin = new Thickness(8, 0, 0, 0) });
            panel.Children.Add(controls); dialog.Content = panel;
            dialog.Loaded += delegate { box.Focus(); };
            return dialog.ShowDialog() == true ? box.Password : null;
        }

        /// <summary>
        /// Marks the screen busy with a new cancellation source and runs activity on a pool thread,
        /// passing its token and a progress callback. Exceptions from the activity reach the caller
        /// through the await, after the finally block has restored the idle state.
        /// </summary>
        private async Task<T> Work<T>(string message, Func<CancellationToken, Action<int>, T> activity) {
            CancellationTokenSource operationForTask = new CancellationTokenSource();
            operation = operationForTask; Status(message);
            bar.IsIndeterminate = true; bar.Visibility = Visibility.Visible; Visible("CancelButton", true); RefreshControls();
            try {
                return await Task.Run(delegate {
                    return activity(operationForTask.Token, delegate(int percent) {
                        // Progress arrives on the worker thread and is posted to the dispatcher.
                        // Updates that land after this task has finished, or while a newer one
                        // runs, are dropped by the identity check.
                        window.Dispatcher.BeginInvoke(new Action(delegate {
                            if (operation != operationForTask) return;
                            // A negative percent switches the bar to indeterminate; 0 to 100 sets
                            // its value.
                            bar.IsIndeterminate = percent < 0; if (percent >= 0) bar.Value = percent;
                        }));
                    });
                });
            } finally {
                operation = null; operationForTask.Dispose();
                bar.Visibility = Visibility.Hidden; Visible("CancelButton", false); RefreshControls();
                // Completes a close that was refused while this task ran.
                if (closeWhenIdle) window.Close();
            }
        }

        /// <summary>
        /// Records the folder for ShowFolderButton and shows that button with the message.
        /// </summary>
        private void SetResult(string directory, string message) {
            resultFolder = directory; Visible("ShowFolderButton", true); Status(message);
        }

        private void ShowFolder() {
            if (resultFolder == null) return;
            try {
                if (!Directory.Exists(resultFolder)) throw new IOException(L.T("결과 폴더가 이동되었거나 삭제되었습니다."));
                // Starts explorer.exe from the Windows folder with the folder path in quotes,
                // without going through the shell. A missing folder is reported in the status line
                // instead.
                Process.Start(new ProcessStartInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + resultFolder + "\"") { UseShellExecute = false });
            } catch (Exception exception) { Status(exception.Message, true); }
        }

        /// <summary>
        /// Accepts "--pack" with paths, one bare path, or "--open", "--extract" or "--extract-here"
        /// followed by a path; any other arguments are ignored. The extract forms act only after
        /// the open succeeded. Their selection is empty after opening, so the whole archive is
        /// extracted into its own folder.
        /// </summary>
        private async Task StartAction(string[] args) {
            if (args.Length >= 2 && args[0] == "--pack") {
                NewArchive(); AddSources(args.Skip(1));
            } else if ((args.Length == 1 || (args.Length == 2 && (args[0] == "--open" || args[0] == "--extract" || args[0] == "--extract-here")))) {
                string path = args[args.Length - 1];
                await OpenArchive(path);
                if (args.Length == 2 && args[0] == "--extract" && archivePath != null) await Extract(false);
                if (args.Length == 2 && args[0] == "--extract-here" && archivePath != null) await Extract(false, true);
            }
        }

        /// <summary>
        /// True only for a single selected non-folder entry whose name ArchiveTools.ImageName
        /// accepts.
        /// </summary>
        private bool CanPreview() {
            ArchiveRow row = archiveList.SelectedItem as ArchiveRow;
            return archiveList.SelectedItems.Count == 1 && row != null && !row.Item.Directory && ArchiveTools.ImageName(row.Name);
        }

        private async Task PreviewImage() {
            if (!CanPreview() || operation != null) return;
            // The row is captured before the work starts. image is set on the worker and read only
            // in the success callback, after the await.
            ArchiveRow row = (ArchiveRow)archiveList.SelectedItem; BitmapSource image = null;
            await WithArchive(L.P("이미지를 읽는 중…", "Loading image…"), delegate(ArchiveSession session, CancellationToken token, Action<int> progress) {
                image = ArchiveTools.Preview(session, row.Item); return "";
            }, delegate {
                Status(row.Name);
                Window viewer = new Window { Title = System.IO.Path.GetFileName(row.Name), Width = 760, Height = 540, Owner = window, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(12) } };
                viewer.ShowDialog();
            });
        }

        /// <summary>
        /// Adding takes the files chosen in a dialog, and deleting takes the selected entries.
        /// After a confirmation that defaults to Cancel, ArchiveTools.Edit gets the recorded length
        /// and write time and returns the backup's path.
        /// </summary>
        private async Task EditArchive(bool add) {
            if (operation != null || archivePath == null) return;
            string[] files = new string[0]; ArchiveEntry[] removed = new ArchiveEntry[0];
            if (add) {
                OpenFileDialog dialog = new OpenFileDialog { Title = L.P("추가·교체할 파일 선택", "Select files to add or replace"), Multiselect = true };
                if (dialog.ShowDialog(window) != true) return; files = dialog.FileNames;
            } else removed = archiveList.SelectedItems.Cast<ArchiveRow>().Select(r => r.Item).ToArray();
            string question = add ? L.P("선택한 파일을 압축의 최상위에 추가합니다. 이름이 같으면 교체합니다.", "Add the selected files to the archive root and replace files with matching names?") : L.P("선택한 항목과 그 안의 내용을 압축에서 삭제할까요?", "Remove the selected entries and their contents from the archive?");
            if (MessageBox.Show(window, question + "\n\n" + L.P("원본은 같은 폴더에 .bak으로 보관합니다.", "The original will be kept as a .bak file in the same folder."), Path.GetFileName(archivePath), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            string path = archivePath;
            try {
                string backup = await Work(L.P("압축 파일을 편집하는 중…", "Updating archive…"), delegate(CancellationToken token, Action<int> progress) {
                    return ArchiveTools.Edit(path, files, removed, archiveLength, archiveTimestamp, token, progress);
                });
                // The edited archive is reopened to refresh the listing and the recorded length
                // and write time. A failed reopen leaves its error in the status line, and the
                // cleared length makes later work ask for the archive to be opened again.
                archiveLength = -1;
                await OpenArchive(path);
                if (archiveLength >= 0) SetResult(Path.GetDirectoryName(path), L.P("편집 완료. 원본 백업 ", "Archive updated. Original backup ") + Path.GetFileName(backup));
            } catch (PasswordNeeded) { Status(L.P("암호 압축 파일은 편집할 수 없습니다.", "Encrypted archives cannot be edited."), true);
            } catch (OperationCanceledException) { Status(L.P("편집을 취소했습니다.", "Editing cancelled."), false);
            } catch (Exception exception) { Status(exception.Message, true); }
        }

        /// <summary>
        /// Modal settings dialog. It holds a language choice saved for the next launch, plus
        /// buttons that register or remove Explorer integration and open the Windows default apps
        /// page.
        /// </summary>
        private void Settings() {
            Window dialog = new Window { Title = L.P("설정", "Settings"), Owner = window, Width = 460, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            ComboBox language = new ComboBox { ItemsSource = new[] { L.P("Windows 언어", "Windows language"), "한국어", "English" },
                SelectedIndex = L.Preference, Margin = new Thickness(0, 5, 0, 4), Height = 30 };
            panel.Children.Add(new TextBlock { Text = "언어 / Language" }); panel.Children.Add(language);
            Action<string, Action> addButton = delegate(string label, Action action) {
                Button button = new Button { Content = label, Margin = new Thickness(0, 5, 0, 0), Padding = new Thickness(8),
                    HorizontalContentAlignment = HorizontalAlignment.Left };
                // A failing button action shows its message over the dialog instead of ending the
                // program.
                button.Click += delegate { try { action(); } catch (Exception exception) { MessageBox.Show(dialog, exception.Message, dialog.Title); } };
                panel.Children.Add(button);
            };
            addButton(L.P("언어 저장 · 다음 실행부터 적용", "Save language for the next launch"), delegate {
                L.SavePreference(language.SelectedIndex); dialog.Close(); });
            panel.Children.Add(new TextBlock { Text = L.P("Windows 탐색기", "Windows Explorer"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 18, 0, 2) });
            // Applies the integration under the current user's registry hive for this executable's
            // location, reports the result in the status line and closes the dialog.
            Action<bool> integration = delegate(bool enable) {
                ExplorerIntegration.Apply(Microsoft.Win32.Registry.CurrentUser,
                    System.Reflection.Assembly.GetExecutingAssembly().Location, enable, true);
                Status(enable ? L.P("탐색기 메뉴와 연결 프로그램을 등록했습니다.", "Explorer commands and Open with registration enabled.")
                    : L.P("탐색기 등록을 해제했습니다.", "Explorer integration removed."));
                dialog.Close();
            };
            addButton(L.P("우클릭 메뉴와 연결 프로그램 등록", "Register context menus and Open with"), delegate { integration(true); });
            // The ms-settings URI needs UseShellExecute so Windows resolves it to the Settings
            // app.
            addButton(L.P("Windows 기본 앱 설정 열기", "Choose default apps in Windows"), delegate { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); });
            addButton(L.P("탐색기 등록 해제", "Remove Explorer integration"), delegate { integration(false); });
            dialog.Content = panel; dialog.ShowDialog();
        }
    }
}
