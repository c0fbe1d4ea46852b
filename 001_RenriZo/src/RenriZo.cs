/*
 * Loads photos from a folder, a single image or a ZIP archive, decodes them with EXIF orientation
 * applied, and writes converted copies, with all user-facing text localized. Album.Open builds a
 * naturally sorted list of Photo objects. Each Photo pulls its bytes back through Album.Read, then
 * decodes them in Decode or Thumbnail. ExportDialog collects a selection, format, size and angle,
 * which Exporter.Save uses to re-decode, rotate, encode and rename each photo. Loc loads its
 * translation table once in its static constructor, and every other class calls Loc.T for
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenriZo
{
    /// <summary>
    /// Owns the open ZIP archive, if any, and shares it among its photos; Dispose closes it, after
    /// which ZIP photos can no longer be read but plain files still can.
    /// </summary>
    public sealed class Album : IDisposable {
        /// <summary>
        /// Matched case-insensitively against the extension only, so "A.JPG" qualifies; file
        /// contents are not checked here.
        /// </summary>
        public static readonly string[] Extensions = {
            ".jpg", ".jpeg", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff"
        };
        /// <summary>
        /// 200 MiB, i.e. 209,715,200 bytes, applied to both loose files and uncompressed ZIP
        /// entries.
        /// </summary>
        private const long FileLimit = 200L * 1024 * 1024;
        /// <summary>
        /// Null for folder albums and after Dispose; Read and Dispose only touch it under
        /// archiveLock.
        /// </summary>
        private ZipArchive archive;
        private readonly object archiveLock = new object();
        public readonly List<Photo> Photos = new List<Photo>();
        public string Title { get; private set; }
        public string Source { get; private set; }
        public int StartIndex { get; private set; }

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string left, string right);

        /// <summary>
        /// Path.GetExtension also works on ZIP entry names, which use forward slashes.
        /// </summary>
        private static bool Supported(string name) {
            return Extensions.Contains(Path.GetExtension(name),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts a folder, a supported image (which opens its whole folder) or a .zip path; if
        /// anything throws, the partly built album is disposed so an opened archive is not leaked.
        /// </summary>
        public static Album Open(string input) {
            var result = new Album();
            try {
                string path = Path.GetFullPath(input);
                result.Source = path;
                // A single image must exist as a file; a missing path of either kind fails here
                // before any enumeration.
                bool directory = Directory.Exists(path);
                if (!directory && !File.Exists(path))
                    throw new FileNotFoundException(Loc.T("파일을 찾을 수 없습니다."), path);

                if (!directory && string.Equals(
                    Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase)) {
                    result.Title = Path.GetFileName(path);
                    result.archive = ZipFile.OpenRead(path);
                    // Directory entries in a ZIP have an empty Name, which the length check skips;
                    // the key is the full entry path, so nested entries stay distinct.
                    foreach (var entry in result.archive.Entries)
                        if (entry.Name.Length > 0 && Supported(entry.Name))
                            result.Photos.Add(new Photo(result, entry.FullName, entry));
                } else {
                    // Reached for folders and for non-ZIP files; a file is only accepted if its
                    // own extension is supported.
                    if (!directory && !Supported(path))
                        throw new InvalidDataException(Loc.T("지원하는 이미지나 ZIP 파일을 선택하세요."));
                    // Only the top level of the folder is listed; subfolders are not enumerated.
                    string folder = directory ? path : Path.GetDirectoryName(path);
                    result.Title = new DirectoryInfo(folder).Name;
                    foreach (string file in Directory.EnumerateFiles(folder))
                        if (Supported(file))
                            result.Photos.Add(new Photo(result, file, null));
                }

                // Natural ordering through the shell, so "img2" sorts before "img10"; ZIP photos
                // sort by full entry path, grouping them by internal folder.
                result.Photos.Sort((a, b) => StrCmpLogicalW(a.SortName, b.SortName));
                // FindIndex gives -1 when the path is a folder or a ZIP (ZIP keys are entry
                // paths), and Math.Max turns that into 0, the first photo.
                result.StartIndex = Math.Max(0, result.Photos.FindIndex(p =>
                    string.Equals(p.Key, path, StringComparison.OrdinalIgnoreCase)));
                return result;
            } catch {
                result.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a stream the caller must dispose: the file itself for loose photos, or a
        /// seekable in-memory copy for ZIP entries, which Decode needs because it rewinds.
        /// </summary>
        internal Stream Read(Photo photo) {
            if (photo.Entry == null) {
                // Sharing ReadWrite and Delete lets other programs keep editing or deleting the
                // file while it is open.
                var file = new FileStream(photo.Key, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (file.Length <= FileLimit) return file;
                file.Dispose();
                throw new InvalidDataException(Loc.T("200MB를 초과하는 이미지입니다."));
            }
            // 한 ZipArchiveEntry를 공유하는 스트림은 동시에 사용할 수 없다. 다른 사진을
            // 지연 디코딩하는 경합과 오래된 스트림 닫기 경합을 모두 이 잠금으로 막는다.
            lock (archiveLock) {
                if (archive == null) throw new ObjectDisposedException("ZIP");
                // Entry.Length is the declared uncompressed size; it is checked first to fail
                // fast, and the copy loop below counts real bytes as well.
                if (photo.Entry.Length > FileLimit)
                    throw new InvalidDataException(Loc.T("200MB를 초과하는 압축 항목입니다."));
                var buffer = new MemoryStream();
                try {
                    using (var input = photo.Entry.Open()) {
                        var chunk = new byte[81920];
                        int count;
                        while ((count = input.Read(chunk, 0, chunk.Length)) != 0) {
                            // Checked before each write, so the buffer never grows past the limit
                            // even if the entry inflates to more than it declared.
                            if (buffer.Length + count > FileLimit)
                                throw new InvalidDataException(Loc.T("압축 항목이 너무 큽니다."));
                            buffer.Write(chunk, 0, count);
                        }
                    }
                    // Rewound so the decoder starts at the first byte; the entry stream is already
                    // closed, leaving the buffer independent of the archive.
                    buffer.Position = 0;
                    return buffer;
                } catch {
                    buffer.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Taking the same lock waits for any in-progress ZIP read to finish before the archive is
        /// closed; calling it twice is harmless.
        /// </summary>
        public void Dispose() {
            lock (archiveLock) {
                if (archive != null) {
                    archive.Dispose();
                    archive = null;
                }
            }
        }
    }

    /// <summary>
    /// One image in an album, identified by Key: a full file path for folder photos or the entry
    /// path for ZIP photos.
    /// </summary>
    public sealed class Photo {
        private readonly Album album;
        /// <summary>
        /// Holds the thumbnail weakly so the garbage collector may drop it; the getter rebuilds it
        /// on demand.
        /// </summary>
        private WeakReference thumb;
        /// <summary>
        /// Static, so thumbnail decoding is serialized across every photo, not just per instance.
        /// </summary>
        private static readonly object thumbLock = new object();

        public string Key { get; private set; }
        internal ZipArchiveEntry Entry { get; private set; }

        public string Name { get { return Path.GetFileName(Key); } }
        /// <summary>
        /// Loose files sort by file name alone, while ZIP entries sort by full path inside the
        /// archive.
        /// </summary>
        public string SortName { get { return Entry == null ? Name : Key; } }
        public string Kind { get { return Path.GetExtension(Name).TrimStart('.').ToUpperInvariant(); } }
        public string Hint { get { return Key; } }

        public BitmapSource Thumbnail {
            get {
                // dispatcher가 같은 Photo를 동시에 처리할 수 있으므로 약참조도 잠근다.
                lock (thumbLock) {
                    // A missing reference and a collected target both fall through to a fresh
                    // decode.
                    var cached = thumb == null ? null : thumb.Target as BitmapSource;
                    if (cached != null) return cached;
                    try {
                        // 썸네일은 목록에서만 짧게 참조해 대량 사진의 메모리를 제한한다.
                        var sample = Decode(112);
                        thumb = new WeakReference(sample);
                        return sample;
                    } catch {
                        // Any decode failure yields null and nothing is cached, so the next access
                        // tries again.
                        return null;
                    }
                }
            }
        }

        internal Photo(Album album, string key, ZipArchiveEntry entry) {
            this.album = album;
            Key = key;
            Entry = entry;
        }

        /// <summary>
        /// Decodes with the long edge capped at maxEdge (0 or less keeps full size) and corrects
        /// EXIF orientation. Read errors, the pixel limit and the metadata conversion throw; the
        /// finished bitmap is frozen for use on any thread.
        /// </summary>
        public BitmapSource Decode(int maxEdge) {
            using (Stream stream = album.Read(this)) {
                // DelayCreation lets this first pass read dimensions and metadata without decoding
                // pixels.
                var decoder = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                var frame = decoder.Frames[0];
                int sourceWidth = frame.PixelWidth, sourceHeight = frame.PixelHeight;
                // Caps total pixels: 8000×8000 equals exactly 64,000,000 and passes, while
                // 8001×8000 is rejected.
                if (sourceWidth < 1 || sourceHeight < 1 || (long)sourceWidth * sourceHeight > 64000000L)
                    throw new InvalidDataException(Loc.T("지원 범위는 이미지 한 장당 6,400만 화소입니다."));
                int orientation = 1;
                try {
                    var metadata = frame.Metadata as BitmapMetadata;
                    if (metadata != null) {
                        // Tag 274 is EXIF orientation; the first query path is the JPEG APP1
                        // location and the second the TIFF IFD one.
                        object value = metadata.GetQuery("/app1/ifd/{ushort=274}")
                            ?? metadata.GetQuery("/ifd/{ushort=274}");
                        if (value != null) orientation = Convert.ToInt32(value);
                    }
                } catch (NotSupportedException) {
                } catch (ArgumentException) {
                }

                // The probe decoder has consumed the stream, so it is rewound for the real decode;
                // this is why Read must return seekable streams.
                stream.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad copies all pixels during EndInit, so the bitmap stays valid after the
                // using block disposes the stream.
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (maxEdge > 0 && Math.Max(sourceWidth, sourceHeight) > maxEdge) {
                    // Setting only one dimension keeps the aspect ratio: 4000×3000 with maxEdge
                    // 112 decodes at 112×84. Scaling happens before orientation, which can swap
                    // width and height but not the long-edge length.
                    if (sourceWidth >= sourceHeight) image.DecodePixelWidth = maxEdge;
                    else image.DecodePixelHeight = maxEdge;
                }
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();

                // EXIF 1=정순, 2=좌우, 3=180도, 4=상하, 5~8=90도 회전 조합
                var transform = System.Windows.Media.Matrix.Identity;
                // Mirroring is applied first and the rotation appended after it; orientation 5,
                // for example, flips horizontally and then turns 270 degrees.
                switch (orientation) {
                    case 2: case 4: case 5: case 7: transform.Scale(-1, 1); break;
                }
                switch (orientation) {
                    case 3: case 4: transform.Rotate(180); break;
                    case 5: case 8: transform.Rotate(270); break;
                    case 6: case 7: transform.Rotate(90); break;
                }
                // Orientation 1 and unknown values leave the matrix at identity, so no extra
                // wrapper is created.
                if (transform.IsIdentity) return image;
                var transformed = new TransformedBitmap(image, new MatrixTransform(transform));
                transformed.Freeze();
                return transformed;
            }
        }

        /// <summary>
        /// Rotates clockwise by the given degrees; multiples of 360, including 0, return the same
        /// instance.
        /// </summary>
        public static BitmapSource Rotate(BitmapSource image, int angle) {
            if (angle % 360 == 0) return image;
            var transformed = new TransformedBitmap(image, new RotateTransform(angle));
            transformed.Freeze();
            return transformed;
        }
    }

    public static class Exporter {
        /// <summary>
        /// Returns the final path written. The encoded image goes first to a uniquely named
        /// temporary file in the target folder and is then moved to the first free name, so a
        /// partial file never appears under the final name.
        /// </summary>
        public static string Save(Photo photo, string folder, string format, int maxEdge, int angle) {
            var source = Photo.Rotate(photo.Decode(maxEdge), angle);
            BitmapEncoder encoder;
            switch (format) {
                case "jpg":
                    // JPEG has no alpha channel, so the image is drawn over a white rectangle and
                    // rendered to a new bitmap, turning transparent pixels white.
                    var visual = new DrawingVisual();
                    using (var context = visual.RenderOpen()) {
                        var rect = new System.Windows.Rect(0, 0,
                            source.PixelWidth, source.PixelHeight);
                        context.DrawRectangle(System.Windows.Media.Brushes.White, null, rect);
                        context.DrawImage(source, rect);
                    }
                    // At 96 DPI one device-independent unit is one pixel, so the rectangle above
                    // covers the render target exactly.
                    var white = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight,
                        96, 96, PixelFormats.Pbgra32);
                    white.Render(visual);
                    white.Freeze();
                    source = white;
                    encoder = new JpegBitmapEncoder { QualityLevel = 92 };
                    break;
                case "png": encoder = new PngBitmapEncoder(); break;
                case "bmp": encoder = new BmpBitmapEncoder(); break;
                default: throw new ArgumentException(Loc.T("지원하지 않는 출력 형식입니다."));
            }

            string stem = Path.GetFileNameWithoutExtension(photo.Name);
            // Invalid characters become underscores and trailing spaces and dots are removed,
            // because Windows discards them from file names.
            foreach (char bad in Path.GetInvalidFileNameChars()) stem = stem.Replace(bad, '_');
            stem = stem.TrimEnd(' ', '.');
            if (stem.Length > 120) stem = stem.Substring(0, 120);
            if (string.IsNullOrWhiteSpace(stem)) stem = "image";
            // Windows device names cannot be used as file names even with an extension: "aux"
            // becomes "_aux" and "CON.backup" becomes "_CON.backup".
            if (Regex.IsMatch(stem, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)",
                RegexOptions.IgnoreCase)) stem = "_" + stem;

            // 같은 폴더의 기존 파일과 겹치지 않는 최종 이름을 찾는다. 임시 파일은
            // 완료/실패 시 항상 정리한다.
            string tempPath = Path.Combine(folder,
                ".renrizo-" + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                // CreateNew fails rather than overwrite, and the GUID makes a collision with an
                // existing file unlikely.
                using (var output = new FileStream(tempPath, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None)) {
                    encoder.Frames.Add(BitmapFrame.Create(source));
                    encoder.Save(output);
                }
                // Tries "photo.png", then "photo (1).png", "photo (2).png" and so on until a move
                // succeeds.
                for (int number = 0; ; number++) {
                    string path = Path.Combine(folder,
                        stem + (number == 0 ? "" : " (" + number + ")") + "." + format);
                    try {
                        File.Move(tempPath, path);
                        return path;
                    } catch (IOException) {
                        // File.Move fails with IOException when the target already exists; if
                        // nothing exists at that path, the error had another cause and is
                        // rethrown.
                        if (!File.Exists(path) && !Directory.Exists(path)) throw;
                    }
                }
            } finally {
                // After a successful move the temporary file is gone, so this only deletes a
                // leftover from a failed encode or move.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Builds the export window in code. The result properties are filled only after Confirm
    /// validates the input and a folder is chosen, so they stay null or zero unless Accept returns
    /// true.
    /// </summary>
    public sealed class ExportDialog
    {
        private readonly Window dialog;
        /// <summary>
        /// Lists photos by SortName, and extended selection lets Ctrl and Shift pick many at once.
        /// </summary>
        private readonly ListBox files = new ListBox
        {
            SelectionMode = SelectionMode.Extended,
            DisplayMemberPath = "SortName",
            MinHeight = 100
        };
        private readonly ComboBox format = new ComboBox();
        private readonly ComboBox rotation = new ComboBox();
        private readonly TextBox edge = new TextBox { Text = "0" };
        private readonly TextBlock error = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.IndianRed,
            TextWrapping = TextWrapping.Wrap
        };

        public List<Photo> Selected { get; private set; }
        public string Folder { get; private set; }
        public string Format { get; private set; }
        public int Angle { get; private set; }
        public int MaxEdge { get; private set; }

        /// <summary>
        /// The angle preselects the rotation choice as angle / 90, matching the item order 0, 90,
        /// 180 and 270 degrees.
        /// </summary>
        public ExportDialog(Window owner, List<Photo> photos, Photo current, int angle)
        {
            dialog = new Window
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = Loc.T("변환·내보내기 — 다룸 이미지"),
                Width = 495,
                Height = 570,
                MinWidth = 410,
                MinHeight = 510,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(246, 247, 244))
            };
            // Header docked top and controls docked bottom; the file list is added last so the
            // DockPanel gives it the remaining space.
            var root = new DockPanel { Margin = new Thickness(20) };
            dialog.Content = root;
            var header = new StackPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            header.Children.Add(new TextBlock
            {
                Text = Loc.T("사진 내보내기"), FontSize = 22, FontWeight = FontWeights.SemiBold
            });
            header.Children.Add(new TextBlock
            {
                Text = Loc.T("원본을 보존하고 새 파일로 저장합니다."),
                Margin = new Thickness(0, 4, 0, 12)
            });

            var fileHeader = new DockPanel();
            header.Children.Add(fileHeader);
            var all = new Button { Content = Loc.T("전체 선택"), Padding = new Thickness(8, 3, 8, 3) };
            DockPanel.SetDock(all, Dock.Right);
            all.Click += (s, e) => files.SelectAll();
            fileHeader.Children.Add(all);
            fileHeader.Children.Add(new TextBlock
            {
                Text = Loc.T("내보낼 사진 · Ctrl 또는 Shift로 여러 장 선택"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var controls = new StackPanel();
            DockPanel.SetDock(controls, Dock.Bottom);
            root.Children.Add(controls);
            // Display names are upper case; Confirm lower-cases them into the "png", "jpg" and
            // "bmp" values Exporter.Save accepts.
            format.ItemsSource = new[] { "PNG", "JPG", "BMP" };
            format.SelectedIndex = 0;
            rotation.ItemsSource = new[]
            {
                Loc.T("회전 없음"), Loc.T("오른쪽 90°"), "180°", Loc.T("왼쪽 90°")
            };
            rotation.SelectedIndex = angle / 90;
            Row(controls, Loc.T("출력 형식"), format);
            Row(controls, Loc.T("긴 변 최대 픽셀 (0은 원본 크기)"), edge);
            Row(controls, Loc.T("선택한 사진 전체에 적용할 회전"), rotation);
            controls.Children.Add(error);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            var cancel = new Button { Content = Loc.T("취소"), IsCancel = true,
                Padding = new Thickness(12, 6, 12, 6) };
            var ok = new Button { Content = Loc.T("저장 폴더 선택…"), IsDefault = true,
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(6, 0, 0, 0) };
            ok.Click += (s, e) => Confirm();
            buttons.Children.Add(cancel);
            buttons.Children.Add(ok);
            controls.Children.Add(buttons);

            files.Margin = new Thickness(0, 8, 0, 4);
            files.ItemsSource = photos;
            files.SelectedItem = current;
            root.Children.Add(files);
            // Deferred to Loaded because scrolling needs the list to be laid out, so the
            // preselected photo is visible.
            dialog.Loaded += (s, e) => files.ScrollIntoView(current);
        }

        /// <summary>
        /// Lays out a label in a star-sized column and the input in a fixed 135-unit column.
        /// </summary>
        private static void Row(Panel parent, string text, System.Windows.Controls.Control input) {
            var grid = new Grid { Margin = new Thickness(0, 7, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(135)
            });
            grid.Children.Add(new TextBlock
            {
                Text = text, VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetColumn(input, 1);
            input.Padding = new Thickness(5, 3, 5, 3);
            grid.Children.Add(input);
            parent.Children.Add(grid);
        }

        /// <summary>
        /// Any failed check shows a message and returns with the dialog still open; cancelling the
        /// folder browser also leaves it open.
        /// </summary>
        private void Confirm() {
            if (files.SelectedItems.Count == 0) {
                error.Text = Loc.T("사진을 한 장 이상 선택하세요."); return;
            }
            int maxEdge;
            // 0 passes through to Decode, where maxEdge > 0 fails and the original size is kept.
            if (!int.TryParse(edge.Text, out maxEdge) || maxEdge < 0 || maxEdge > 65535) {
                error.Text = Loc.T("긴 변을 0~65535 사이의 정수로 입력하세요."); return;
            }
            using (var browser = new System.Windows.Forms.FolderBrowserDialog {
                Description = Loc.T("변환한 사진을 저장할 폴더") }) {
                if (browser.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                Folder = browser.SelectedPath;
            }
            Selected = files.SelectedItems.Cast<Photo>().ToList();
            Format = ((string)format.SelectedItem).ToLowerInvariant();
            MaxEdge = maxEdge;
            // Right 90° maps to 90 and left 90° to 270, both clockwise angles for Photo.Rotate.
            Angle = rotation.SelectedIndex * 90;
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            dialog.DialogResult = true;
        }

        public bool Accept() {
            return dialog.ShowDialog() == true;
        }
    }

    /// <summary>
    /// languages.tsv의 번역 표로 화면, 대화 상자, 오류 메시지의 언어를 정한다.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// The order matches the columns of the translation table; the first column is both the
        /// lookup key and the Korean text.
        /// </summary>
        private static readonly string[] codes = { "ko", "en", "ja", "es" };
        private static readonly Dictionary<string,string[]> labels =
            new Dictionary<string,string[]>();
        private static readonly string localData =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private static readonly string overrideDir =
            Environment.GetEnvironmentVariable("RENRIZO_SETTINGS_DIR");
        /// <summary>
        /// The settings-directory environment variable replaces the local application data folder
        /// when set.
        /// </summary>
        private static readonly string settings = Path.Combine(
            overrideDir ?? Path.Combine(localData, "RenriZo"),
            "language.txt");

        public static string Code { get; private set; }

        /// <summary>
        /// Copies a language file from an older folder only when no override is set and no current
        /// file exists; failures are ignored so startup continues.
        /// </summary>
        private static void MigrateLegacySettings() {
            if (overrideDir != null || File.Exists(settings)) return;
            try {
                string legacy = Path.Combine(Path.Combine(
                    localData, "Symevio"), "language.txt");
                if (!File.Exists(legacy)) return;
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                File.Copy(legacy, settings, false);
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// Runs once before first use; a malformed or duplicate table row throws here, which makes
        /// every later use of Loc fail.
        /// </summary>
        static Loc()
        {
            MigrateLegacySettings();
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("languages.tsv"))) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    var values = line.Split('\t');
                    // Every row must have exactly four tab-separated columns.
                    if (values.Length != codes.Length)
                        throw new InvalidDataException("Invalid language table");
                    labels.Add(values[0], values);
                }
            }

            // UI culture first, falling back to English if unsupported; a valid saved code then
            // overrides both.
            Code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            if (Array.IndexOf(codes, Code) < 0) Code = "en";
            try {
                string saved = File.ReadAllText(settings).Trim();
                if (Array.IndexOf(codes, saved) >= 0) Code = saved;
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// Unknown keys return the key itself, so untranslated text appears in Korean.
        /// </summary>
        public static string T(string key) {
            string[] values;
            return labels.TryGetValue(key, out values)
                ? values[Array.IndexOf(codes, Code)] : key;
        }

        /// <summary>
        /// Unsupported codes are ignored silently, and Code changes only after the file write
        /// succeeds.
        /// </summary>
        public static void Save(string code) {
            if (Array.IndexOf(codes, code) < 0) return;
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            string temp = settings + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // 설정 파일이 이전 또는 완성된 언어 값 중 하나만 보도록 기존 설정 파일에서는
                // Replace를, 새 설정 파일에서는 Move를 사용한다.
                File.WriteAllText(temp, code);
                if (File.Exists(settings)) File.Replace(temp, settings, null);
                else File.Move(temp, settings);
                Code = code;
            } finally {
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        public static string AppName { get { return T("다룸 이미지"); } }

        /// <summary>
        /// Sets the window language for culture-aware formatting and refreshes the resource
        /// strings; it must be called again after Save for a language change to show.
        /// </summary>
        public static void Apply(Window window) {
            window.Language = XmlLanguage.GetLanguage(Code);
            window.Resources["Text_Open_file"] = T("파일 열기");
            window.Resources["Text_Open_image_or_ZIP_Ctrl_O_"] =
                T("이미지 또는 ZIP 열기 (Ctrl+O)");
            window.Resources["Text_Open_folder"] = T("폴더 열기");
            window.Resources["Text_Export"] = T("변환·내보내기");
            window.Resources["Text_Save_a_copy_with_format_size_and_rotation_options"] =
                T("형식, 크기, 회전을 선택해 사본으로 저장");
            window.Resources["Text_Photos"] = T("사진 목록");
            window.Resources["Text_Compare"] = T("두 장 비교");
            window.Resources["Text_Pin_this_photo_and_compare_with_the_next_C_"] =
                T("현재 사진을 고정하고 다음 사진과 비교 (C)");
            window.Resources["Text_Slideshow"] = T("슬라이드쇼");
            window.Resources["Text_Every_3_seconds_Space_"] = T("3초 간격 (Space)");
            window.Resources["Text_Full_screen"] = T("전체화면");
            window.Resources["Text_Open_a_photo"] = T("사진을 열어보세요");
            window.Resources["Text_Drop_an_image_folder_or_ZIP_file_here_"] =
                T("이미지, 폴더 또는 ZIP 파일을 여기에 끌어 놓으세요.");
            window.Resources["Text__Previous"] = T("‹ 이전");
            window.Resources["Text_Next_"] = T("다음 ›");
            window.Resources["Text_Fit"] = T("맞춤");
            window.Resources["Text_Zoom_out"] = T("축소");
            window.Resources["Text_Actual_pixels"] = T("원본 픽셀 크기");
            window.Resources["Text_Zoom_in"] = T("확대");
            window.Resources["Text_Rotate_right_90_R_"] = T("오른쪽으로 90도 회전 (R)");
            window.Resources["InterfaceLanguageLabel"] = T("언어");
            window.Resources["Text_App_name"] = AppName;
        }
    }
}
