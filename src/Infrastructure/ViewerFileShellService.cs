/*
 * Static wrappers for shell actions on the viewed file. They cover revealing it in Explorer,
 * showing the Open With dialog, launching a URI, clipboard copies, and recycle-bin or delete
 * operations passed through to FileOperationApiWrapper. The methods that call Process, the
 * clipboard or the Open With dialog catch every exception and return false. The recycle-bin and
 * delete methods return whatever the wrapper returns.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Ember.Infrastructure;

public static class ViewerFileShellService
{
    private const uint OpenAsExec = 0x00000004;
    /// <summary>
    /// HRESULT that TryOpenWith accepts alongside zero, so a cancelled dialog is not reported as a
    /// failure.
    /// </summary>
    private const int HResultCancelled = unchecked((int)0x800704C7);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHOpenWithDialog(nint hwndParent, ref OpenAsInfo openAsInfo);

    /// <summary>
    /// Sequential Unicode layout keeps the fields in declaration order and marshals the strings as
    /// wide-character pointers for the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenAsInfo
    {
        public string File;
        public string? Class;
        public uint Flags;
    }

    public static bool TryOpenFileLocation(string filePath)
    {
        try
        {
            // The /select switch opens the containing folder with the file highlighted. The path
            // is quoted so spaces survive. True means only that the process started.
            Process.Start("explorer.exe", $"/select,\"{filePath}\"");
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryOpenWith(string filePath)
    {
        try
        {
            // Class is left null and File carries the path; the flags constant is the only option
            // set.
            var openAsInfo = new OpenAsInfo
            {
                File = filePath,
                Class = null,
                Flags = OpenAsExec
            };

            // The owner handle ties the dialog to an application window when one exists.
            var hresult = SHOpenWithDialog(GetDialogOwnerHandle(), ref openAsInfo);
            return hresult == 0 || hresult == HResultCancelled;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryOpenUri(string uri)
    {
        try
        {
            // UseShellExecute lets the shell resolve the URI to its registered handler instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = uri,
                UseShellExecute = true
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryCopyPath(string filePath)
    {
        return TryCopyText(filePath);
    }

    public static bool TryCopyText(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryCopyToClipboard(string filePath, BitmapSource? preview)
    {
        try
        {
            // copy: true asks the clipboard to keep the data after this application exits.
            System.Windows.Clipboard.SetDataObject(CreateClipboardData(filePath, preview), copy: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a payload with up to two formats: a file-drop list holding the path, skipped for
    /// blank paths, and the preview image when one is given. With neither, the DataObject is empty.
    /// </summary>
    public static DataObject CreateClipboardData(string filePath, BitmapSource? preview)
    {
        var data = new DataObject();

        if (!string.IsNullOrWhiteSpace(filePath))
        {
            var files = new System.Collections.Specialized.StringCollection { filePath };
            data.SetFileDropList(files);
        }

        if (preview is not null)
        {
            data.SetImage(preview);
        }

        return data;
    }

    public static bool TryMoveToRecycleBin(string filePath)
    {
        return FileOperationApiWrapper.MoveToRecycleBin(filePath);
    }

    public static int TryMoveToRecycleBinEx(string filePath)
    {
        return FileOperationApiWrapper.MoveToRecycleBinEx(filePath);
    }

    public static bool TryPermanentDelete(string filePath)
    {
        return FileOperationApiWrapper.PermanentDelete(filePath);
    }

    public static bool TryRestoreFromRecycleBin(string filePath)
    {
        return FileOperationApiWrapper.RestoreFromRecycleBin(filePath);
    }

    /// <summary>
    /// Chooses the owner as the first active window, then the first visible one, then MainWindow.
    /// With no application or window it returns zero, and the dialog gets no owner.
    /// </summary>
    private static nint GetDialogOwnerHandle()
    {
        var window = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(static window => window.IsActive)
            ?? System.Windows.Application.Current?.Windows
                .OfType<Window>()
                .FirstOrDefault(static window => window.IsVisible)
            ?? System.Windows.Application.Current?.MainWindow;
        return window is null ? nint.Zero : new WindowInteropHelper(window).Handle;
    }
}
