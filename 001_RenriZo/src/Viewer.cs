/*
 * Builds the main photo viewer window from an embedded XAML resource and wires its buttons, list,
 * mouse, keyboard and drag-drop to the state held in this class. Opening a path loads an Album off
 * the UI thread and binds its photos to the list. Each selection change then decodes the chosen
 * photo in the background, and revision counters discard late results from superseded opens or
 * selections. Zoom, rotation, comparison, slideshow and fullscreen act on the decoded bitmap and
 * the list selection, and Refresh re-derives button states and counters after each change. Export
 * saves the chosen photos on a separate thread while the window is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfCursors = System.Windows.Input.Cursors;
using WinDialog = System.Windows.Forms.FolderBrowserDialog;
using WinResult = System.Windows.Forms.DialogResult;

namespace RenriZo;

public class Viewer
{
    public Window Window { get; private set; }
    Album album;
    Photo pinned;
    BitmapSource pixels;
    /// <summary>
    /// revision and openRevision are tickets: each selection or open bumps its counter, and an
    /// async continuation whose captured value no longer matches drops its result; closing bumps
    /// both.
    /// </summary>
    int angle, revision, openRevision;
    /// <summary>
    /// Zoom 0 is a sentinel for fit-to-window; any other value is a scale where 1 shows one image
    /// pixel per screen pixel.
    /// </summary>
    double zoom = 0;
    bool fullscreen, exporting, closing, loadingPhoto;
    WindowState priorState;
    /// <summary>
    /// drag is the pointer position where a pan began, and sx/sy are the scroll offsets at that
    /// moment.
    /// </summary>
    Point? drag; double sx, sy;
    /// <summary>
    /// Admits one decode at a time, so rapid selection changes queue up instead of decoding in
    /// parallel.
    /// </summary>
    private readonly SemaphoreSlim decodeGate = new SemaphoreSlim(1);
    string titleSubject;
    readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

    public Viewer()
    {
        // The window is built from a XAML manifest resource named "Main.xaml", so every control is
        // looked up by name through FindName.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Main.xaml"))
            Window = (Window)XamlReader.Load(stream);
        Loc.Apply(Window);
        SetTitle(null);
        var picker = El<ComboBox>("InterfaceLanguage");
        // The combo items carry their language code in Tag, so SelectedValue can be set and
        // compared directly with Loc.Code.
        picker.SelectedValuePath = "Tag";
        picker.SelectedValue = Loc.Code;
        picker.SelectionChanged += (s, e) =>
        {
            var item = e.AddedItems.Count == 0 ? null : e.AddedItems[0] as ComboBoxItem;
            var next = item == null ? null : item.Tag as string;
            if (next == null || next == Loc.Code) return;
            try { Loc.Save(next); }
            catch (Exception ex) { picker.SelectedValue = Loc.Code; Status(ex.Message); return; }
            // Loc.Apply re-translates the window, and the lines below set again each text that
            // depends on viewer state, recomputed from that state.
            Loc.Apply(Window); SetTitle(titleSubject);
            Btn("Compare").Content = Loc.T(pinned == null ? "두 장 비교" : "비교 종료");
            Btn("Play").Content = Loc.T(timer.IsEnabled ? "일시정지" : "슬라이드쇼");
            Btn("Full").Content = Loc.T(fullscreen ? "전체화면 종료" : "전체화면");
            Label("EmptyTitle").Text = Loc.T(album != null && album.Photos.Count == 0 ? "지원하는 사진이 없습니다" : "사진을 열어보세요");
            if (pinned != null) Label("RefLabel").Text = Loc.T("기준 · ") + pinned.Name;
            if (pixels != null) SetZoom(zoom); else
            {
                Label("ImageError").Text = Current == null ? "" :
                    Loc.T(loadingPhoto ? "불러오는 중…" : "이 사진을 표시할 수 없습니다.");
                Status(album != null && album.Photos.Count == 0 ? Loc.T("다른 폴더 또는 ZIP 파일을 열어 주세요.") : "");
            }
            Refresh();
        };

        Click("OpenFile", ChooseFile);
        Click("OpenFolder", ChooseFolder);
        Click("Export", Export);
        Click("Prev", () => Step(-1));
        Click("Next", () => Step(1));
        Click("Play", TogglePlay);
        Click("Full", ToggleFull);
        Click("Compare", ToggleCompare);
        Click("Fit", () => SetZoom(0));
        Click("Actual", () => SetZoom(1));
        Click("Plus", () => ChangeZoom(1.4));
        Click("Minus", () => ChangeZoom(1 / 1.4));
        Click("Turn", Turn);
        List.SelectionChanged += (s, e) => ShowSelected();
        // A tick that arrives while the current photo is still decoding is skipped, so the
        // slideshow never outruns the decoder.
        timer.Tick += (s, e) => { if (!loadingPhoto) Step(1); };

        var scroll = El<ScrollViewer>("Scroll");
        scroll.PreviewMouseWheel += (s, e) =>
        {
            if (pixels == null) return;
            ChangeZoom(e.Delta > 0 ? 1.25 : 0.8);
            e.Handled = true;
        };
        scroll.MouseLeftButtonDown += (s, e) =>
        {
            // Panning only applies when zoomed; in fit mode the scrollbars are disabled and there
            // is nothing to scroll.
            if (zoom == 0) return;
            drag = e.GetPosition(scroll); sx = scroll.HorizontalOffset; sy = scroll.VerticalOffset;
            scroll.CaptureMouse(); scroll.Cursor = WpfCursors.ScrollAll;
        };
        scroll.MouseMove += (s, e) =>
        {
            if (drag == null) return;
            var current = e.GetPosition(scroll);
            // The new offset is the start offset plus how far the pointer moved back, so the image
            // follows the pointer: a start offset of 300 with a 40 px drag to the right gives 260.
            scroll.ScrollToHorizontalOffset(sx + drag.Value.X - current.X);
            scroll.ScrollToVerticalOffset(sy + drag.Value.Y - current.Y);
        };
        scroll.MouseLeftButtonUp += (s, e) => scroll.ReleaseMouseCapture();
        // Ending the drag on lost capture rather than on button-up also clears it when capture is
        // taken away some other way.
        scroll.LostMouseCapture += (s, e) => { drag = null; scroll.ClearValue(FrameworkElement.CursorProperty); };

        Window.PreviewKeyDown += KeyPressed;
        Window.DragOver += (s, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        Window.Drop += (s, e) =>
        {
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Only the first dropped path is opened, and drops are ignored during export.
            if (paths != null && paths.Length > 0 && !exporting) Open(paths[0]);
        };
        Window.Closing += (s, e) =>
        {
            // Closing is refused while an export runs; otherwise the flag and counter bumps make
            // any pending open or decode discard its result.
            if (exporting) { e.Cancel = true; return; }
            closing = true; timer.Stop(); revision++; openRevision++;
            if (album != null) album.Dispose();
        };
        Refresh();
    }

    T El<T>(string name) where T : class { return (T)Window.FindName(name); }
    Button Btn(string name) { return El<Button>(name); }
    TextBlock Label(string name) { return El<TextBlock>(name); }
    ListBox List { get { return El<ListBox>("Photos"); } }
    Image Preview { get { return El<Image>("Preview"); } }
    Photo Current { get { return List.SelectedItem as Photo; } }

    void Click(string name, Action action) { Btn(name).Click += (s, e) => action(); }
    void Status(string message) { Label("Status").Text = message; }
    // Prioritize the photo name visible from Windows Taskbar/Alt+Tab.
    void SetTitle(string subject)
    {
        titleSubject = subject;
        // With no subject the title is just the app name; otherwise the photo or album name comes
        // first.
        Window.Title = string.IsNullOrEmpty(subject) ? Loc.AppName : subject + " — " + Loc.AppName;
    }

    void ChooseFile()
    {
        // Each entry of Album.Extensions gets a "*" prefix and "*.zip" is appended, giving one
        // filter for photos and archives plus an all-files filter.
        var dialog = new OpenFileDialog {
            Filter = Loc.T("사진 및 ZIP") + "|" + string.Join(";", Album.Extensions.Select(ext => "*" + ext)) + ";*.zip|" +
                     Loc.T("모든 파일") + "|*.*" };
        if (dialog.ShowDialog(Window) == true) Open(dialog.FileName);
    }

    void ChooseFolder()
    {
        using (var dialog = new WinDialog { Description = Loc.T("사진 폴더 선택"),
            ShowNewFolderButton = false })
            if (dialog.ShowDialog() == WinResult.OK) Open(dialog.SelectedPath);
    }

    public async void Open(string path)
    {
        var ticket = ++openRevision;
        // Opening something new stops any running slideshow before the album is replaced.
        StopPlay();
        Status(Loc.T("사진 목록을 읽는 중…"));
        try
        {
            var opened = await Task.Run(() => Album.Open(path));
            // If the window closed or a newer Open started while this one loaded, the loaded album
            // is disposed unused.
            if (closing || ticket != openRevision) { opened.Dispose(); return; }
            ResetCompare();
            var previous = album;
            album = opened;
            List.ItemsSource = opened.Photos;
            // The old album is disposed only after the list points at the new photos, so the list
            // never shows items from a disposed album.
            if (previous != null) previous.Dispose();
            Label("AlbumTitle").Text = opened.Title;
            Label("AlbumTitle").ToolTip = opened.Source;
            if (opened.Photos.Count > 0)
            {
                // Setting SelectedIndex raises SelectionChanged, which starts ShowSelected for the
                // start photo.
                List.SelectedIndex = opened.StartIndex;
                List.ScrollIntoView(Current);
            }
            else
            {
                Label("EmptyTitle").Text = Loc.T("지원하는 사진이 없습니다");
                Status(Loc.T("다른 폴더 또는 ZIP 파일을 열어 주세요."));
                SetTitle(opened.Title);
            }
            Refresh();
        }
        catch (Exception ex)
        {
            // Errors from a superseded open are dropped silently so they don't overwrite the newer
            // status.
            if (!closing && ticket == openRevision) Status(Loc.T("열기 실패 · ") + ex.Message);
        }
    }

    async void ShowSelected()
    {
        var ticket = ++revision;
        var item = Current;
        // All per-photo view state resets before decoding: the previous bitmap, rotation and zoom
        // never carry over to a new selection.
        pixels = null;
        Preview.Source = null;
        angle = 0;
        zoom = 0;
        Label("FileTitle").Text = item == null ? "" : item.Name;
        Label("ImageError").Text = item == null ? "" : Loc.T("불러오는 중…");
        Refresh();
        loadingPhoto = item != null;
        if (item == null) return;
        SetTitle(item.Name);
        try
        {
            await decodeGate.WaitAsync();
            BitmapSource decoded;
            try
            {
                // The ticket is checked again after the gate is acquired, because the selection
                // may have moved on while this call waited.
                if (ticket != revision || closing) return;
                decoded = await Task.Run(() => item.Decode(0));
            }
            finally { decodeGate.Release(); }
            if (ticket != revision || closing) return;
            pixels = decoded;
            Preview.Source = decoded;
            Label("ImageError").Text = "";
            SetZoom(0);
        }
        catch (Exception ex)
        {
            if (ticket == revision && !closing)
            {
                Label("ImageError").Text = Loc.T("이 사진을 표시할 수 없습니다.");
                Status(ex.Message);
            }
        }
        // Only the latest selection clears loadingPhoto; an older call finishing late must not end
        // the loading state of a newer one.
        if (ticket == revision) loadingPhoto = false;
        Refresh();
    }

    void Refresh()
    {
        var count = album == null ? 0 : album.Photos.Count;
        var shown = pixels != null;
        El<Grid>("Canvases").Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
        El<StackPanel>("Empty").Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var name in new[] { "Turn", "Actual", "Plus", "Minus", "Fit" }) Btn(name).IsEnabled = shown;
        foreach (var name in new[] { "Next", "Prev", "Play" }) Btn(name).IsEnabled = count > 1;
        // && binds tighter than ||, so the button is enabled for a shown photo in an album of two
        // or more, or whenever a comparison is active so it can be ended.
        Btn("Compare").IsEnabled = shown && count > 1 || pinned != null;
        Btn("Export").IsEnabled = Current != null;
        Label("Position").Text = count == 0 ? "" : (List.SelectedIndex + 1) + " / " + count;
        // Thousands separators come from "N0"; Korean and Japanese get a counter suffix, other
        // languages show the bare number.
        Label("CountLabel").Text = count > 0 ? count.ToString("N0") + (Loc.Code == "ko" ? "장" : Loc.Code == "ja" ? "枚" : "") : "";
    }

    void SetZoom(double value)
    {
        if (pixels == null) return;
        // Non-zero values are clamped to 0.05–16, so 20 becomes 16 and 0.01 becomes 0.05, while 0
        // stays as the fit sentinel.
        zoom = value == 0 ? 0 : Math.Min(16, Math.Max(0.05, value));
        var scroll = El<ScrollViewer>("Scroll");
        var shown = (BitmapSource)Preview.Source;
        var dpi = VisualTreeHelper.GetDpi(Window);
        // Pixel size times zoom is divided by the DPI scale to get device-independent units: 4000
        // px at zoom 0.5 with DpiScaleX 1.25 gives 1600. NaN lets layout size the image to the
        // viewport.
        Preview.Width = zoom == 0 ? double.NaN : shown.PixelWidth * zoom / dpi.DpiScaleX;
        Preview.Height = zoom == 0 ? double.NaN : shown.PixelHeight * zoom / dpi.DpiScaleY;
        scroll.HorizontalScrollBarVisibility = scroll.VerticalScrollBarVisibility =
            zoom == 0 ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        if (zoom == 0) { scroll.ScrollToTop(); scroll.ScrollToLeftEnd(); }
        // The status notes that only the first frame is shown for GIF and TIFF kinds.
        var frame = Current.Kind == "GIF" || Current.Kind == "TIF" || Current.Kind == "TIFF" ? Loc.T(" · 첫 프레임") : "";
        Status(shown.PixelWidth + " × " + shown.PixelHeight + " px   ·   " + Current.Kind + frame + "   ·   " +
               (zoom == 0 ? Loc.T("화면 맞춤") : string.Format("{0:0}%", zoom * 100)));
    }

    void ChangeZoom(double factor)
    {
        if (pixels == null) return;
        var shown = (BitmapSource)Preview.Source;
        var scroll = El<ScrollViewer>("Scroll");
        var dpi = VisualTreeHelper.GetDpi(Window);
        // Fit is the smaller of the width and height ratios in pixels: a 1000×800 viewport at
        // scale 1 and a 4000×2000 image give min(0.25, 0.4) = 0.25, so Plus from fit yields 0.35.
        var fit = Math.Min(scroll.ActualWidth * dpi.DpiScaleX / shown.PixelWidth, scroll.ActualHeight * dpi.DpiScaleY / shown.PixelHeight);
        SetZoom((zoom == 0 ? fit : zoom) * factor);
    }

    void Turn()
    {
        if (pixels == null) return;
        // The angle cycles 0, 90, 180, 270 and is always applied to the unrotated pixels; SetZoom
        // reads the rotated source, so width and height swap for 90 and 270.
        angle = (angle + 90) % 360;
        Preview.Source = Photo.Rotate(pixels, angle);
        SetZoom(zoom);
    }

    void Step(int delta)
    {
        if (album == null || album.Photos.Count < 2) return;
        var count = album.Photos.Count;
        // Adding count before the modulo keeps the index non-negative: with five photos, index 0
        // and delta -1 give 4.
        var index = (List.SelectedIndex + delta + count) % count;
        // The pinned reference photo is skipped by stepping once more, so the right pane never
        // shows the same photo as the left.
        if (pinned != null && album.Photos[index] == pinned) index = (index + delta + count) % count;
        List.SelectedIndex = index;
        List.ScrollIntoView(Current);
    }

    void ToggleCompare()
    {
        if (pinned != null) { ResetCompare(); return; }
        if (Current == null || pixels == null || album.Photos.Count < 2) return;
        pinned = Current;
        El<Image>("RefImage").Source = Preview.Source;
        Label("RefLabel").Text = Loc.T("기준 · ") + pinned.Name;
        El<ColumnDefinition>("RefCol").Width = new GridLength(1, GridUnitType.Star);
        El<Grid>("Reference").Visibility = Visibility.Visible;
        Btn("Compare").Content = Loc.T("비교 종료");
        // After pinning, the view advances to the next photo so the two panes start out different.
        Step(1);
    }

    void ResetCompare()
    {
        pinned = null;
        El<Image>("RefImage").Source = null;
        El<ColumnDefinition>("RefCol").Width = new GridLength(0);
        El<Grid>("Reference").Visibility = Visibility.Collapsed;
        Btn("Compare").Content = Loc.T("두 장 비교");
    }

    void TogglePlay()
    {
        if (timer.IsEnabled) { StopPlay(); return; }
        if (album == null || album.Photos.Count < 2) return;
        // Starting a slideshow ends any comparison, so the timer's steps need no pinned photo to
        // skip.
        ResetCompare();
        Btn("Play").Content = Loc.T("일시정지");
        timer.Start();
    }

    void StopPlay()
    {
        timer.Stop();
        Btn("Play").Content = Loc.T("슬라이드쇼");
    }

    void ToggleFull()
    {
        fullscreen = !fullscreen;
        if (fullscreen)
        {
            priorState = Window.WindowState;
            Window.WindowState = WindowState.Normal;
            Window.WindowStyle = WindowStyle.None;
            Window.WindowState = WindowState.Maximized;
        }
        else
        {
            Window.WindowState = WindowState.Normal;
            Window.WindowStyle = WindowStyle.SingleBorderWindow;
            Window.WindowState = priorState;
        }
        El<ColumnDefinition>("SideColumn").Width = new GridLength(fullscreen ? 0 : 224);
        var root = (Grid)Window.Content;
        root.RowDefinitions[0].Height = new GridLength(fullscreen ? 0 : 62);
        Btn("Full").Content = fullscreen ? Loc.T("전체화면 종료") : Loc.T("전체화면");
    }

    void KeyPressed(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.O)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) ChooseFolder(); else ChooseFile();
        }
        else
        {
            // Other shortcuts act only with no modifier held; unlisted keys return before Handled
            // is set and reach the focused control.
            if (Keyboard.Modifiers != ModifierKeys.None) return;
            switch (e.Key)
            {
                case Key.Left: Step(-1); break;
                case Key.Right: Step(1); break;
                case Key.Space: TogglePlay(); break;
                case Key.Escape:
                    if (fullscreen) ToggleFull();
                    else if (timer.IsEnabled) StopPlay();
                    else if (pinned != null) ResetCompare();
                    break;
                case Key.C: ToggleCompare(); break;
                case Key.D0: SetZoom(0); break;
                case Key.D1: SetZoom(1); break;
                case Key.F11: ToggleFull(); break;
                case Key.R: Turn(); break;
                default: return;
            }
        }
        e.Handled = true;
    }

    async void Export()
    {
        if (Current == null || exporting) return;
        StopPlay();
        // The dialog starts from the full album, the current photo and its current rotation.
        var options = new ExportDialog(Window, album.Photos, Current, angle);
        if (!options.Accept()) return;
        exporting = true;
        Window.IsEnabled = false;
        try
        {
            var problems = new List<string>();
            var done = 0;
            var completion = new TaskCompletionSource<bool>();
            // The saves run on a dedicated STA background thread; the UI thread awaits completion,
            // so it stays responsive while the window is disabled.
            var worker = new Thread(() =>
            {
                try
                {
                    foreach (var photo in options.Selected)
                    {
                        try
                        {
                            Exporter.Save(photo, options.Folder, options.Format, options.MaxEdge, options.Angle);
                            done++;
                        }
                        catch (Exception ex) { problems.Add(photo.Name + " · " + ex.Message); }
                        // Progress counts failures as well as successes, so it reaches the
                        // selected total even when some saves fail.
                        var progress = Loc.T("내보내는 중 · ") + (done + problems.Count) + " / " + options.Selected.Count;
                        // Each progress text is built on the worker and posted to the UI thread,
                        // since the status label belongs to that thread.
                        Window.Dispatcher.BeginInvoke(new Action(() => Status(progress)));
                    }
                    completion.SetResult(true);
                }
                catch (Exception ex) { completion.SetException(ex); }
            });
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            await completion.Task;
            Status(string.Format(Loc.T("저장 {0}장 · 실패 {1}장 · {2}"), done, problems.Count, options.Folder));
            if (problems.Count > 0)
                MessageBox.Show(Window, string.Join(Environment.NewLine, problems.Take(12)), Loc.T("내보내기 결과"));
        }
        catch (Exception ex)
        {
            Status(Loc.T("내보내기 실패 · ") + ex.Message);
        }
        finally
        {
            // Whatever the outcome, export mode ends and the window is re-enabled and brought back
            // to the front.
            exporting = false;
            Window.IsEnabled = true;
            Window.Activate();
        }
    }
}
