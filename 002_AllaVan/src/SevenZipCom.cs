/*
 * Declares the COM interfaces through which managed code feeds input streams to an archive engine,
 * receives extracted data, supplies passwords and reports progress. The engine's opened-archive
 * interface is declared here as well, used to open, list and extract. Each is IUnknown-based with
 * a fixed GUID, and PreserveSig makes every method return its HRESULT as an int instead of
 * throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace AllaVan {
    [ComImport, Guid("23170F69-40C1-278A-0000-000300030000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IArchiveInput : ISequentialIn {
        /// <summary>
        /// The processed and position arguments are raw pointers that an implementation writes
        /// through itself.
        /// </summary>
        [PreserveSig] int Read(IntPtr data, uint size, IntPtr processed);
        [PreserveSig] int Seek(long offset, uint origin, IntPtr position);
    }

    [ComImport, Guid("23170F69-40C1-278A-0000-000300010000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISequentialIn {
        [PreserveSig] int Read(IntPtr data, uint size, IntPtr processed);
    }

    [ComImport, Guid("23170F69-40C1-278A-0000-000300020000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IArchiveOutput {
        [PreserveSig] int Write(IntPtr data, uint size, IntPtr processed);
    }

    [ComImport, Guid("23170F69-40C1-278A-0000-000500100000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IArchivePassword {
        [PreserveSig] int GetPassword(out IntPtr password);
    }

    [ComImport, Guid("23170F69-40C1-278A-0000-000000050000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IArchiveProgress {
        [PreserveSig] int SetTotal(ulong size);
        [PreserveSig] int SetCompleted(IntPtr size);
    }

    [ComImport, Guid("23170F69-40C1-278A-0000-000600200000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IExtractCallback : IArchiveProgress {
        [PreserveSig] new int SetTotal(ulong size);
        [PreserveSig] new int SetCompleted(IntPtr size);
        [PreserveSig] int GetStream(uint index, [MarshalAs(UnmanagedType.Interface)] out IArchiveOutput stream, int mode);
        [PreserveSig] int PrepareOperation(int mode);
        [PreserveSig] int SetOperationResult(int result);
    }

    [ComImport, Guid("23170F69-40C1-278A-0000-000600100000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOpenCallback {
        [PreserveSig] int SetTotal(IntPtr files, IntPtr bytes);
        [PreserveSig] int SetCompleted(IntPtr files, IntPtr bytes);
    }

    [ComImport, Guid("23170F69-40C1-278A-0000-000600600000"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOpenedArchive {
        [PreserveSig] int Open(IArchiveInput stream, ref ulong checkStart, IOpenCallback callback);
        [PreserveSig] int Close();
        [PreserveSig] int GetNumberOfItems(out uint count);
        [PreserveSig] int GetProperty(uint index, uint id, out PropertyValue value);
        /// <summary>
        /// The indices argument points to count item indexes.
        /// </summary>
        [PreserveSig] int Extract(IntPtr indices, uint count, int test, IExtractCallback callback);
        [PreserveSig] int GetArchiveProperty(uint id, out PropertyValue value);
    }
}
