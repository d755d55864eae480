using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Ember.Infrastructure;

/// <summary>
/// Deletes through the shell (SHFileOperation), so a recycled file can be restored, and restores
/// the last recycled copy of a file by reading the recycle bin's own records.
/// </summary>
public static class FileOperationApiWrapper
{
    private const uint FoDelete = 0x0003;
    private const ushort FofSilent = 0x0004;
    private const ushort FofNoConfirmation = 0x0010;
    private const ushort FofAllowUndo = 0x0040;
    private const ushort FofNoErrorUi = 0x0400;
    // Asks first when the file cannot be recycled (too large, no recycle bin on the drive), so a
    // recycle never turns into a silent permanent delete that undo cannot bring back.
    private const ushort FofWantNukeWarning = 0x4000;
    private const int ErrorCancelled = 1223;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileOpStruct
    {
        public nint Hwnd;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public bool AnyOperationsAborted;
        public nint NameMappings;
        public string? ProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShFileOpStruct fileOp);

    public static bool MoveToRecycleBin(string filePath) => MoveToRecycleBinEx(filePath) == 0;

    /// <summary>
    /// 0 on success, -1 if the call threw, 1223 (ERROR_CANCELLED) if the user declined, else the
    /// SHFileOperation result code.
    /// </summary>
    public static int MoveToRecycleBinEx(string filePath)
        => Delete(filePath, FofAllowUndo | FofNoConfirmation | FofWantNukeWarning | FofNoErrorUi | FofSilent);

    public static bool PermanentDelete(string filePath)
        => Delete(filePath, FofNoConfirmation | FofNoErrorUi | FofSilent) == 0;

    private static int Delete(string filePath, ushort flags)
    {
        try
        {
            var fileOp = new ShFileOpStruct
            {
                Func = FoDelete,
                // The source list ends with two nulls; the marshaller adds the second.
                From = Path.GetFullPath(filePath) + '\0',
                Flags = flags
            };
            var result = SHFileOperation(ref fileOp);
            // A declined prompt can still return 0; only the aborted flag tells it apart.
            return result == 0 && fileOp.AnyOperationsAborted ? ErrorCancelled : result;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Each recycled item on a drive is a pair in $Recycle.Bin\&lt;user SID&gt;: $Ixxx holds the
    /// original path and deletion time, $Rxxx the content. The newest record for this path wins.
    /// </summary>
    public static bool RestoreFromRecycleBin(string filePath)
    {
        try
        {
            var fullPath = Path.GetFullPath(filePath);
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            var root = Path.GetPathRoot(fullPath);
            if (sid == null || string.IsNullOrEmpty(root))
                return false;

            string? newestInfo = null;
            long newestTime = long.MinValue;
            foreach (var infoFile in Directory.EnumerateFiles(Path.Combine(root, "$Recycle.Bin", sid), "$I*"))
            {
                if (TryReadRecord(infoFile, out var originalPath, out var deletedAt)
                    && string.Equals(originalPath, fullPath, StringComparison.OrdinalIgnoreCase)
                    && deletedAt > newestTime)
                {
                    newestInfo = infoFile;
                    newestTime = deletedAt;
                }
            }

            if (newestInfo == null)
                return false;

            var dataFile = Path.Combine(Path.GetDirectoryName(newestInfo)!, "$R" + Path.GetFileName(newestInfo)[2..]);
            File.Move(dataFile, fullPath);
            File.Delete(newestInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Version 2 record: 8-byte version, 8-byte size, 8-byte FILETIME, 4-byte path length in
    /// characters (with the null), then the UTF-16 path.
    /// </summary>
    private static bool TryReadRecord(string infoFile, out string originalPath, out long deletedAt)
    {
        originalPath = string.Empty;
        deletedAt = 0;
        var bytes = File.ReadAllBytes(infoFile);
        if (bytes.Length < 28 || BitConverter.ToInt64(bytes, 0) != 2)
            return false;

        deletedAt = BitConverter.ToInt64(bytes, 16);
        var length = Math.Min(BitConverter.ToInt32(bytes, 24) * 2, bytes.Length - 28);
        originalPath = Encoding.Unicode.GetString(bytes, 28, Math.Max(length, 0)).TrimEnd('\0');
        return true;
    }
}
