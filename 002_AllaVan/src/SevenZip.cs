/*
 * Wraps the 7-Zip engine DLL in the application's engine folder to open an archive file, list its
 * items, and extract or test chosen items. The constructor creates a handler through the engine's
 * CreateObject export for each candidate format, using one shared Input stream, and keeps the
 * first handler whose Open succeeds. Entries reads per-item properties into ArchiveEntry records.
 * Read passes the chosen items' indexes to the engine, which calls back into ExtractCallback for
 * one Output stream per item and reports each item's result. Engine failures arrive as HRESULTs
 * and become IOException; errors raised inside callbacks are stored and rethrown after the native
 * call returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AllaVan
{
    /// <summary>
    /// Thrown when encrypted content is met and no password was given, so callers can catch it
    /// apart from other IOExceptions.
    /// </summary>
    internal sealed class PasswordNeeded : IOException
    {
        internal PasswordNeeded() : base(L.T("압축 파일 암호를 입력해 주세요.")) { }
    }

    internal sealed class SevenZip : IDisposable
    {
        /// <summary>
        /// These are the standard E_FAIL and E_ABORT HRESULTs. Every callback returns Abort once
        /// cancellation is requested, which makes the engine stop.
        /// </summary>
        internal const int Fail = -2147467259, Abort = -2147467260;
        private static readonly string EngineFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine");
        internal static readonly string ConsolePath = Path.Combine(EngineFolder, "7z.exe");
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("ole32.dll")] private static extern int PropVariantClear(ref PropertyValue value);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int CreateArchive(ref Guid clsid, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IOpenedArchive instance);
        /// <summary>
        /// Lazy loads the DLL and resolves CreateObject once, on the first open. With this
        /// constructor, Lazy caches an exception from LoadFactory, so a missing engine fails the
        /// same way on every later open.
        /// </summary>
        private static readonly Lazy<CreateArchive> Factory = new Lazy<CreateArchive>(LoadFactory);
        private static CreateArchive LoadFactory()
        {
            // 0x900 combines LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR and LOAD_LIBRARY_SEARCH_SYSTEM32, so
            // the DLL's dependencies are looked up only beside it and in System32.
            IntPtr module = LoadLibraryEx(Path.Combine(EngineFolder, "7z.dll"), IntPtr.Zero, 0x900);
            if (module == IntPtr.Zero) throw new IOException(L.T("engine 폴더에서 7-Zip 구성요소를 찾을 수 없습니다."));
            IntPtr routine = GetProcAddress(module, "CreateObject");
            if (routine == IntPtr.Zero) throw new IOException(L.T("7-Zip 구성요소가 올바르지 않습니다."));
            return (CreateArchive)Marshal.GetDelegateForFunctionPointer(routine, typeof(CreateArchive));
        }
        internal string Format { get; private set; }
        private readonly Input input;
        private IOpenedArchive archive;
        private readonly string password;
        private readonly CancellationToken cancellation;
        private readonly string fallbackName;
        /// <summary>
        /// These are property IDs passed to GetProperty and GetArchiveProperty. They must match the
        /// engine's numbering, or Entries reads the wrong fields.
        /// </summary>
        private const uint PathId = 3, DirectoryId = 6, SizeId = 7, AttributesId = 9, ModifiedId = 12, EncryptedId = 15;
        private const uint SplitBeforeId = 16, SplitAfterId = 17, AntiId = 21, PosixId = 53, SymLinkId = 54, AlternateId = 63;
        private const uint ErrorFlagsId = 0x47, ReparseId = 89, HardLinkId = 90;

        internal SevenZip(string path, string password, CancellationToken cancellation)
        {
            this.password = password; this.cancellation = cancellation; fallbackName = Path.GetFileNameWithoutExtension(path);
            input = new Input(path, cancellation);
            try
            {
                foreach (FormatInfo candidate in Formats.ForFile(path))
                {
                    // The previous attempt may have moved the shared file position, so each
                    // candidate starts reading from offset zero.
                    cancellation.ThrowIfCancellationRequested(); input.Rewind();
                    // The format id is inserted as two hex digits; for example, Id 0x0C yields
                    // 23170F69-40C1-278A-1000-0001100C0000.
                    Guid clsid = new Guid("23170F69-40C1-278A-1000-000110" + candidate.Id.ToString("X2") + "0000");
                    Guid iid = typeof(IOpenedArchive).GUID;
                    Check(Factory.Value(ref clsid, ref iid, out archive), L.T("압축 처리기를 시작할 수 없습니다."));
                    ulong maxCheck = 0; var callback = new OpenCallback(password, cancellation);
                    int result = archive.Open(input, ref maxCheck, callback);
                    cancellation.ThrowIfCancellationRequested();
                    // This is checked before the result, because a refused password request makes
                    // Open fail too. Without this check, the cause would be reported as an
                    // unreadable file.
                    if (callback.NeedsPassword) throw new PasswordNeeded();
                    // The first format that opens wins. If its error flags hit the 0x7BF mask, the
                    // file counts as damaged even though it opened, and no other candidate is
                    // tried.
                    if (result == 0) { Format = candidate.Name; if ((ArchiveFlags() & 0x7BF) != 0) throw new IOException(L.T("손상되었거나 지원하지 않는 압축 파일입니다. 분할 파일인지 확인해 주세요.")); return; }
                    // The failed handler is released before the next candidate, because the
                    // archive field is overwritten on the next pass.
                    CloseArchive();
                }
                throw new IOException(L.T("압축 파일을 열 수 없습니다. 파일이 손상되었거나 지원 형식이 아닙니다."));
            }
            catch { Dispose(); throw; }
        }
        private long ArchiveFlags()
        {
            PropertyValue value; Check(archive.GetArchiveProperty(ErrorFlagsId, out value), L.T("압축 정보를 읽을 수 없습니다."));
            try { return value.Integer ?? 0; } finally { PropVariantClear(ref value); }
        }
        internal List<ArchiveEntry> Entries()
        {
            uint count; Check(archive.GetNumberOfItems(out count), L.T("파일 개수를 읽을 수 없습니다."));
            // Capping the count also bounds the list capacity allocated on the next line.
            if (count > 1000000) throw new IOException(L.T("한 압축 파일에 최대 100만 개의 항목을 열 수 있습니다."));
            var result = new List<ArchiveEntry>((int)count);
            for (uint i = 0; i < count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                string name = Get<string>(i, PathId, value => value.Text); long attributes = Get<long>(i, AttributesId, value => value.Integer ?? 0);
                long permissions = Get<long>(i, PosixId, value => value.Integer ?? 0);
                // Used when no POSIX mode is stored but bit 0x8000 is set: the upper 16 bits are
                // taken as the mode. For example, attributes 0x41ED8000 give 0x41ED, whose type
                // bits 0x4000 mark a directory.
                if (permissions == 0 && (attributes & 0x8000) != 0) permissions = attributes >> 16;
                long type = permissions & 0xF000;
                // Special covers Windows reparse points, any POSIX type other than a regular file
                // or directory, symbolic or hard link targets, reparse data, alternate streams and
                // anti-items.
                bool special = (attributes & 0x400) != 0 || (type != 0 && type != 0x8000 && type != 0x4000)
                    || Get<bool>(i, SymLinkId, value => !string.IsNullOrEmpty(value.Text)) || Get<bool>(i, HardLinkId, value => !string.IsNullOrEmpty(value.Text))
                    || Get<bool>(i, ReparseId, value => (VarEnum)value.Type != VarEnum.VT_EMPTY) || Get<bool>(i, AlternateId, value => value.Flag)
                    || Get<bool>(i, AntiId, value => value.Flag);
                // An item that continues from or into another volume aborts the whole listing, not
                // just that item.
                if (Get<bool>(i, SplitBeforeId, value => value.Flag) || Get<bool>(i, SplitAfterId, value => value.Flag))
                    throw new IOException(L.T("이 형식의 분할 압축은 지원 범위에 포함되지 않습니다."));
                result.Add(new ArchiveEntry {
                    Index = i, Name = string.IsNullOrEmpty(name) ? (count == 1 ? fallbackName : "") : name,
                    Directory = Get<bool>(i, DirectoryId, value => value.Flag), Length = Get<long?>(i, SizeId, value => value.Integer),
                    Modified = Get<DateTime?>(i, ModifiedId, value => value.Timestamp),
                    Encrypted = Get<bool>(i, EncryptedId, value => value.Flag), Special = special
                });
            }
            return result;
        }
        /// <summary>
        /// The PROPVARIANT is cleared right after the selector runs, so the selector must turn the
        /// value into a managed result and must not keep the raw value.
        /// </summary>
        private T Get<T>(uint index, uint id, Func<PropertyValue, T> read)
        {
            PropertyValue value; Check(archive.GetProperty(index, id, out value), L.T("파일 정보를 읽을 수 없습니다."));
            try { return read(value); } finally { PropVariantClear(ref value); }
        }
        internal void Read(IList<ArchiveEntry> entries, bool test, Func<ArchiveEntry, Stream> open, Action<int> progress)
        {
            // An empty selection returns before the engine is called.
            if (entries.Count == 0) return;
            // Without a password, any encrypted selected item fails here before extraction starts.
            if (string.IsNullOrEmpty(password))
                foreach (var entry in entries) if (entry.Encrypted) throw new PasswordNeeded();
            var indexes = new int[entries.Count]; var lookup = new Dictionary<uint, ArchiveEntry>();
            // Lookup.Add throws ArgumentException if two entries share an index.
            for (int i = 0; i < indexes.Length; i++) { indexes[i] = (int)entries[i].Index; lookup.Add(entries[i].Index, entries[i]); }
            // The indexes are sorted into ascending order, and the array is pinned so the engine
            // can read it through a raw pointer while Extract runs.
            Array.Sort(indexes);
            var pin = GCHandle.Alloc(indexes, GCHandleType.Pinned);
            try
            {
                using (var callback = new ExtractCallback(lookup, open, password, progress, cancellation))
                {
                    int result = archive.Extract(pin.AddrOfPinnedObject(), (uint)indexes.Length, test ? 1 : 0, callback);
                    cancellation.ThrowIfCancellationRequested();
                    // Errors stored by the callback take priority over the HRESULT, so the caller
                    // sees the real cause rather than a generic failure.
                    if (callback.Error != null) throw callback.Error;
                    Check(result, L.T("압축 데이터를 처리할 수 없습니다."));
                    // In test mode no streams are opened, so the written-file count is checked
                    // only when extracting. Directories are excluded because they never get a
                    // stream.
                    if (!test && callback.FilesWritten != CountFiles(entries)) throw new IOException(L.T("압축 파일의 모든 항목을 읽을 수 없습니다."));
                }
            }
            finally { pin.Free(); }
        }
        private static int CountFiles(IList<ArchiveEntry> entries)
        {
            int result = 0; foreach (var entry in entries) if (!entry.Directory) result++; return result;
        }
        /// <summary>
        /// FinalReleaseComObject runs even if Close throws, and the field is nulled so later calls
        /// do nothing.
        /// </summary>
        private void CloseArchive()
        {
            if (archive == null) return;
            try { archive.Close(); }
            finally { Marshal.FinalReleaseComObject(archive); archive = null; }
        }
        /// <summary>
        /// The input file is closed after the handler, even if closing the handler throws.
        /// </summary>
        public void Dispose()
        {
            try { CloseArchive(); } finally { input.Dispose(); }
        }
        /// <summary>
        /// ClassInterfaceType.None makes the engine see only the listed COM interfaces, not a
        /// generated class interface.
        /// </summary>
        [ClassInterface(ClassInterfaceType.None)]
        [ComVisible(true)]
        private sealed class Input : IArchiveInput, ISequentialIn, IDisposable
        {
            private readonly FileStream file;
            private readonly CancellationToken cancellation;
            private readonly byte[] buffer = new byte[65536];
            internal Input(string path, CancellationToken cancellation)
            { file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); this.cancellation = cancellation; }
            internal void Rewind() { file.Position = 0; }
            /// <summary>
            /// Each call copies at most 64 KiB through the managed buffer and reports the real
            /// count. A count of zero with S_OK signals end of file.
            /// </summary>
            public int Read(IntPtr data, uint size, IntPtr processed)
            {
                if (cancellation.IsCancellationRequested) return Abort;
                try
                {
                    int read = file.Read(buffer, 0, (int)Math.Min(size, (uint)buffer.Length));
                    if (read > 0) Marshal.Copy(buffer, 0, data, read);
                    if (processed != IntPtr.Zero) Marshal.WriteInt32(processed, read);
                    return 0;
                }
                catch (Exception ex) { return Marshal.GetHRForException(ex); }
            }
            /// <summary>
            /// The origin value is cast straight to SeekOrigin, so 0, 1 and 2 map to Begin, Current
            /// and End.
            /// </summary>
            public int Seek(long offset, uint origin, IntPtr position)
            {
                if (cancellation.IsCancellationRequested) return Abort;
                try
                {
                    long value = file.Seek(offset, (SeekOrigin)(int)origin);
                    if (position != IntPtr.Zero) Marshal.WriteInt64(position, value);
                    return 0;
                }
                catch (Exception ex) { return Marshal.GetHRForException(ex); }
            }
            public void Dispose() { file.Dispose(); }
        }
        [ClassInterface(ClassInterfaceType.None)]
        [ComVisible(true)]
        private sealed class Output : IArchiveOutput, IDisposable
        {
            private readonly Stream file;
            private readonly long? expected;
            private readonly CancellationToken cancellation;
            private long written;
            internal Exception Error;
            private readonly byte[] buffer = new byte[65536];
            internal Output(Stream file, long? expected, CancellationToken cancellation) { this.file = file; this.expected = expected; this.cancellation = cancellation; }
            /// <summary>
            /// Writes are limited to the 64 KiB buffer per call; the smaller count reported through
            /// processed tells the engine how much was taken.
            /// </summary>
            public int Write(IntPtr data, uint size, IntPtr processed)
            {
                if (cancellation.IsCancellationRequested) return Abort;
                int count;
                try
                {
                    count = (int)Math.Min(size, (uint)buffer.Length);
                    // This rejects data beyond the recorded size; for example, expected 100 with
                    // 90 written lets at most 10 more bytes through, so a 16-byte write fails.
                    // With no recorded size, any length is accepted.
                    if (expected.HasValue && count > expected.Value - written) throw new IOException(L.T("압축 항목의 실제 크기가 기록된 크기를 초과합니다."));
                    if (count > 0) { Marshal.Copy(data, buffer, 0, count); file.Write(buffer, 0, count); written += count; }
                    if (processed != IntPtr.Zero) Marshal.WriteInt32(processed, count);
                    return 0;
                }
                catch (Exception ex) { Error = ex; return Marshal.GetHRForException(ex); }
            }
            /// <summary>
            /// Called after a successful item: it rethrows a stored write error, then requires the
            /// exact recorded length.
            /// </summary>
            internal void Verify()
            {
                if (Error != null) throw Error;
                if (expected.HasValue && expected.Value != written) throw new IOException(L.T("압축 항목의 크기가 일치하지 않습니다."));
            }
            public void Dispose() { file.Dispose(); }
        }
        private static void Check(int result, string message) { if (result != 0) throw new IOException(message); }
        [ClassInterface(ClassInterfaceType.None)]
        [ComVisible(true)]
        private sealed class OpenCallback : IOpenCallback, IArchivePassword
        {
            private readonly string password; private readonly CancellationToken cancellation; internal bool NeedsPassword;
            internal OpenCallback(string password, CancellationToken cancellation) { this.password = password; this.cancellation = cancellation; }
            public int SetTotal(IntPtr files, IntPtr bytes) { return cancellation.IsCancellationRequested ? Abort : 0; }
            public int SetCompleted(IntPtr files, IntPtr bytes) { return SetTotal(files, bytes); }
            /// <summary>
            /// A missing password is recorded in NeedsPassword and refused with Abort, so the
            /// constructor can throw PasswordNeeded instead of trying other formats.
            /// </summary>
            public int GetPassword(out IntPtr value)
            { NeedsPassword = string.IsNullOrEmpty(password); value = NeedsPassword ? IntPtr.Zero : Marshal.StringToBSTR(password); return NeedsPassword ? Abort : 0; }
        }
        [ClassInterface(ClassInterfaceType.None)]
        [ComVisible(true)]
        private sealed class ExtractCallback : IExtractCallback, IArchiveProgress, IArchivePassword, IDisposable
        {
            private readonly Dictionary<uint, ArchiveEntry> entries; private readonly Func<ArchiveEntry, Stream> open; private readonly string password; private readonly Action<int> progress;
            private readonly CancellationToken cancellation;
            private ulong total; private Output output; private ArchiveEntry current; internal Exception Error; internal int FilesWritten; private int last = -1;
            internal ExtractCallback(Dictionary<uint, ArchiveEntry> entries, Func<ArchiveEntry, Stream> open, string password, Action<int> progress, CancellationToken cancellation)
            { this.entries = entries; this.open = open; this.password = password; this.progress = progress; this.cancellation = cancellation; }
            public int SetTotal(ulong size) { total = size; return cancellation.IsCancellationRequested ? Abort : 0; }
            public int SetCompleted(IntPtr size)
            {
                if (cancellation.IsCancellationRequested) return Abort;
                if (size == IntPtr.Zero || total == 0) return 0;
                // Progress is a percentage clamped to 0–99, so 100 is never reported from here;
                // for example, 150 of 200 bytes gives 75. A value is sent only when it changes.
                int value = (int)Math.Max(0, Math.Min(99, Marshal.ReadInt64(size) * 100.0 / total));
                if (value != last && progress != null) { last = value; progress(value); }
                return 0;
            }
            public int GetStream(uint index, out IArchiveOutput stream, int mode)
            {
                stream = null;
                if (cancellation.IsCancellationRequested) return Abort;
                try
                {
                    // Closes the previous item's stream first, in case its result was never
                    // reported.
                    Dispose();
                    // Unknown indexes, any nonzero mode (as in test runs) and directories get a
                    // null stream with S_OK, so the engine skips writing them.
                    if (!entries.TryGetValue(index, out current) || mode != 0 || current.Directory) return 0;
                    output = new Output(open(current), current.Length, cancellation); stream = output; return 0;
                }
                catch (Exception ex) { Error = ex; return Fail; }
            }
            public int PrepareOperation(int mode)
            {
                return cancellation.IsCancellationRequested ? Abort : 0;
            }
            /// <summary>
            /// On result 0 the item is verified and counted. Result 9, or any failure on an
            /// encrypted item, gives the wrong-password message. Other failures give a data error
            /// naming the item when it is known.
            /// </summary>
            public int SetOperationResult(int result)
            {
                try
                {
                    switch (result)
                    {
                        case 0: if (output != null) { output.Verify(); FilesWritten++; } Dispose(); return 0;
                        case 9: break;
                        default: if (current == null || !current.Encrypted) throw new IOException(L.T("압축 데이터 오류가 발견되었습니다.") + (current == null ? "" : " " + current.Name)); break;
                    }
                    throw new IOException(L.T("암호가 맞지 않거나 암호화된 데이터가 손상되었습니다.")); }
                catch (Exception ex) { Error = ex; return Fail; }
            }
            public int GetPassword(out IntPtr value)
            {
                // A missing password is stored as PasswordNeeded in Error, so Read rethrows it
                // instead of the generic abort.
                value = string.IsNullOrEmpty(password) ? IntPtr.Zero : Marshal.StringToBSTR(password);
                if (value != IntPtr.Zero) return 0;
                Error = new PasswordNeeded(); return Abort;
            }
            /// <summary>
            /// Takes over any write error from the closed stream before disposing it, so Read still
            /// sees the error after the stream is gone.
            /// </summary>
            public void Dispose()
            {
                if (output == null) return; Output value = output; output = null;
                if (value.Error != null) Error = value.Error; value.Dispose();
            }
        }
    }
}
