using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Ember.Services;

/// <summary>
/// Windows Shell access: thumbnail/preview bitmaps through the Shell image factory, and reading or
/// deleting portable-device (phone) files that only exist as absolute PIDLs.
/// </summary>
public static class ShellItemService
{
    /// <summary>
    /// SIIGBF_RESIZETOFIT is 0, the default, so it adds no bit; only the other two flags change
    /// GetImage's behaviour.
    /// </summary>
    private const int SIIGBF_RESIZETOFIT = 0x00, SIIGBF_THUMBNAILONLY = 0x08, SIIGBF_INCACHEONLY = 0x10;
    private const uint FOF_NOCONFIRMATION = 0x10, FOF_SILENT = 0x04, FOF_NOERRORUI = 0x400;

    /// <summary>
    /// These GUIDs must match the ComImport attributes and the Shell's own IIDs, or the casts and
    /// binds below fail.
    /// </summary>
    private static readonly Guid IID_IShellItem = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");
    private static readonly Guid IID_IShellItemImageFactory = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");
    private static readonly Guid IID_IStream = new("0000000c-0000-0000-C000-000000000046");
    private static readonly Guid BHID_Stream = new("1cebb3ab-7c10-499a-a417-92ca16c4cb83");
    private static readonly Guid CLSID_FileOperation = new("3ad05575-8857-4850-9277-11b85bdb8e09");

    /// <summary>
    /// Shell thumbnail (or, unless <paramref name="thumbnailOnly"/>, whatever the Shell offers) at
    /// about <paramref name="sizePx"/> on its longer edge; null on failure. With
    /// <paramref name="skipExpensiveJpegExtraction"/>, JPEGs are only taken from the thumbnail cache
    /// so the Shell never decodes the whole file.
    /// </summary>
    public static BitmapSource? TryGetPreviewBitmap(string path, int sizePx, bool thumbnailOnly, bool skipExpensiveJpegExtraction)
    {
        // Declared outside the try so the finally can free the GDI bitmap even when the WPF
        // conversion throws.
        var hBitmap = IntPtr.Zero;
        try
        {
            // A static readonly field cannot be passed by ref, so each GUID is copied to a local
            // first.
            var iid = IID_IShellItemImageFactory;
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var item) != 0) return null;
            var flags = SIIGBF_RESIZETOFIT | (thumbnailOnly ? SIIGBF_THUMBNAILONLY : 0);
            // Only the extension is checked, in lower case, so ".JPG" also gets the cache-only
            // flag.
            if (skipExpensiveJpegExtraction && Path.GetExtension(path).ToLowerInvariant() is ".jpg" or ".jpeg" or ".jfif")
                flags |= SIIGBF_INCACHEONLY;
            var factory = (IShellItemImageFactory)item;
            try
            {
                // A square bound of sizePx with RESIZETOFIT limits the longer edge. A nonzero
                // HRESULT, including a cache miss under SIIGBF_INCACHEONLY, yields null.
                if (factory.GetImage(new NativeSize { Width = sizePx, Height = sizePx }, flags, out hBitmap) != 0) return null;
            }
            finally { Marshal.ReleaseComObject(item); }

            // Freezing lets the bitmap be used on other threads; the HBITMAP itself is deleted in
            // the finally.
            var bitmap = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            bitmap.Freeze();
            return bitmap;
        }
        catch { return null; }
        finally
        {
            // Without DeleteObject every preview would leak one GDI handle.
            if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
        }
    }

    /// <summary>Reads a whole portable-device file through its Shell stream; null on failure.</summary>
    public static byte[]? ReadFileBytesFromPidl(byte[] pidl)
    {
        try
        {
            var iid = IID_IShellItem;
            if (SHCreateItemFromIDList(pidl, ref iid, out var item) != 0) return null;
            try
            {
                var bhid = BHID_Stream;
                var streamIid = IID_IStream;
                // BHID_Stream with IID_IStream asks the item for a read stream over its bytes.
                if (((IShellItem)item).BindToHandler(IntPtr.Zero, ref bhid, ref streamIid, out var streamObject) != 0) return null;
                var stream = (IStream)streamObject;
                try
                {
                    using var buffer = new MemoryStream();
                    var chunk = new byte[1024 * 1024];
                    // ComTypes IStream.Read reports the byte count through an unmanaged int
                    // pointer, so one is allocated for the whole loop.
                    var readPtr = Marshal.AllocHGlobal(sizeof(int));
                    try
                    {
                        while (true)
                        {
                            // A failing read throws a COMException, which the outer catch turns
                            // into null.
                            stream.Read(chunk, chunk.Length, readPtr);
                            var read = Marshal.ReadInt32(readPtr);
                            // A read of 0 bytes marks the end of the stream.
                            if (read <= 0) break;
                            buffer.Write(chunk, 0, read);
                        }
                    }
                    finally { Marshal.FreeHGlobal(readPtr); }
                    // The whole file ends up in memory, copied once more by ToArray.
                    return buffer.ToArray();
                }
                finally { Marshal.ReleaseComObject(stream); }
            }
            finally { Marshal.ReleaseComObject(item); }
        }
        catch { return null; }
    }

    /// <summary>Deletes a portable-device file permanently (phones have no recycle bin).</summary>
    public static bool DeleteFileByPidl(byte[] pidl)
    {
        try
        {
            var iid = IID_IShellItem;
            if (SHCreateItemFromIDList(pidl, ref iid, out var item) != 0) return false;
            // The Shell file operation object is created by CLSID through COM activation.
            var operation = (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_FileOperation)!)!;
            try
            {
                // No confirmation, progress or error dialogs, so the delete never waits on the
                // user.
                operation.SetOperationFlags(FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI);
                // DeleteItem only queues the item; nothing happens until PerformOperations.
                operation.DeleteItem((IShellItem)item, IntPtr.Zero);
                operation.PerformOperations();
                // A true GetAnyOperationsAborted means the queued delete did not finish, reported
                // as false.
                return !operation.GetAnyOperationsAborted();
            }
            finally
            {
                // Both COM objects are released even when the operation throws.
                Marshal.ReleaseComObject(operation);
                Marshal.ReleaseComObject(item);
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Sequential layout matches the native SIZE of two 32-bit ints, passed by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize { public int Width; public int Height; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing; 0 is success.
        /// </summary>
        [PreserveSig] int GetImage(NativeSize size, int flags, out IntPtr phbm);
    }

    /// <summary>Only the first vtable slot is declared; nothing past it is called.</summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        [PreserveSig] int BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    }

    /// <summary>Slots up to GetAnyOperationsAborted, in vtable order; unused ones take raw pointers.</summary>
    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        /// <summary>
        /// COM calls by vtable slot, so these members must stay in this order and none may be
        /// removed, or DeleteItem and later calls hit the wrong method.
        /// </summary>
        uint Advise(IntPtr pfops);
        void Unadvise(uint dwCookie);
        void SetOperationFlags(uint dwOperationFlags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
        void SetProgressDialog(IntPtr popd);
        void SetProperties(IntPtr pproparray);
        void SetOwnerWindow(IntPtr hwndOwner);
        void ApplyPropertiesToItem(IntPtr psiItem);
        void ApplyPropertiesToItems(IntPtr punkItems);
        void RenameItem(IntPtr psiItem, IntPtr pszNewName, IntPtr pfopsItem);
        void RenameItems(IntPtr pUnkItems, IntPtr pszNewName);
        void MoveItem(IntPtr psiItem, IntPtr psiDestinationFolder, IntPtr pszNewName, IntPtr pfopsItem);
        void MoveItems(IntPtr punkItems, IntPtr psiDestinationFolder);
        void CopyItem(IntPtr psiItem, IntPtr psiDestinationFolder, IntPtr pszCopyName, IntPtr pfopsItem);
        void CopyItems(IntPtr punkItems, IntPtr psiDestinationFolder);
        void DeleteItem(IShellItem psiItem, IntPtr pfopsItem);
        void DeleteItems(IntPtr punkItems);
        void NewItem(IntPtr psiDestinationFolder, uint dwFileAttributes, IntPtr pszName, IntPtr pszTemplateName, IntPtr pfopsItem);
        void PerformOperations();
        [return: MarshalAs(UnmanagedType.Bool)] bool GetAnyOperationsAborted();
    }

    /// <summary>
    /// Unicode marshals the path as UTF-16, which this API takes.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

    /// <summary>The PIDL bytes are passed pinned, as the absolute ITEMIDLIST they hold.</summary>
    [DllImport("shell32.dll")]
    private static extern int SHCreateItemFromIDList(byte[] pidl, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
}
