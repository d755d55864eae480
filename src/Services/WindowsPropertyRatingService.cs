using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ember.Services;

public readonly record struct RatingWriteResult(bool Success, string? Error);

/// <summary>
/// Reads and writes the star rating Explorer shows (System.Rating) through the Windows property
/// store. Writes can run in a copy of this executable started as a worker, so a property handler
/// that hangs or crashes takes the worker down instead of the viewer.
/// </summary>
public static class WindowsPropertyRatingService
{
    private const string WorkerCommand = "--rating-worker";
    private const int GpsDefault = 0;
    private const int GpsReadWrite = 2;
    private const ushort VtUi4 = 19;
    private static readonly TimeSpan WorkerTimeout = TimeSpan.FromSeconds(30);
    private static readonly Guid PropertyStoreId = new("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99");
    private static PropertyKey RatingKey = new() { FormatId = new Guid("64440492-4C8B-11D1-8B70-080036B11A03"), PropertyId = 9 };
    /// <summary>
    /// The stored value for 1–5 stars, as Explorer writes it.
    /// </summary>
    private static readonly uint[] StoredRatings = [0, 1, 25, 50, 75, 99];

    /// <summary>
    /// Formats whose Windows property handler stores System.Rating.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".tif", ".tiff", ".jxr", ".wdp"
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }

    /// <summary>
    /// PROPVARIANT: the type tag and three reserved words, then a 16-byte union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariant
    {
        public ushort VarType;
        public ushort Reserved1, Reserved2, Reserved3;
        public long Value;
        public nint Extra;
    }

    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyStore
    {
        [PreserveSig] int GetCount(out uint count);
        [PreserveSig] int GetAt(uint index, out PropertyKey key);
        [PreserveSig] int GetValue(ref PropertyKey key, out PropVariant value);
        [PreserveSig] int SetValue(ref PropertyKey key, ref PropVariant value);
        [PreserveSig] int Commit();
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetPropertyStoreFromParsingName(string path, nint bindContext, int flags, in Guid riid, out IPropertyStore store);

    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(ref PropVariant value);

    public static bool IsSupportedFormat(string path) => SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// 0–5 stars (0 = unrated), or null when the property cannot be read.
    /// </summary>
    public static int? TryGetRating(string path)
    {
        if (!IsSupportedFormat(path))
            return null;

        try
        {
            if (SHGetPropertyStoreFromParsingName(path, nint.Zero, GpsDefault, PropertyStoreId, out var store) != 0)
                return null;
            try
            {
                if (store.GetValue(ref RatingKey, out var value) != 0)
                    return null;
                var stored = value.VarType == VtUi4 ? (uint)value.Value : 0u;
                PropVariantClear(ref value);
                // Explorer's bands: 1–12 is one star, 13–37 two, … 88–99 five.
                return stored == 0 ? 0 : (int)Math.Min(5, (stored + 12) / 25 + 1);
            }
            finally
            {
                Marshal.ReleaseComObject(store);
            }
        }
        catch
        {
            return null;
        }
    }

    public static async Task<RatingWriteResult> TrySetRatingAsync(string path, int rating, bool useWorkerProcess)
    {
        rating = Math.Clamp(rating, 0, 5);
        if (!useWorkerProcess)
        {
            var result = await Task.Run(() => WriteRating(path, rating));
            return result == 0 ? new(true, null) : new(false, $"Failed to save rating (0x{result:X8})");
        }

        try
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add(WorkerCommand);
            startInfo.ArgumentList.Add(path);
            startInfo.ArgumentList.Add(rating.ToString(System.Globalization.CultureInfo.InvariantCulture));

            using var worker = Process.Start(startInfo)!;
            using var timeout = new CancellationTokenSource(WorkerTimeout);
            try
            {
                await worker.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                worker.Kill();
                return new(false, "Saving the rating timed out");
            }

            return worker.ExitCode == 0 ? new(true, null) : new(false, $"Failed to save rating (0x{worker.ExitCode:X8})");
        }
        catch (Exception ex)
        {
            return new(false, $"Failed to save rating ({ex.Message})");
        }
    }

    /// <summary>
    /// Handles "--rating-worker &lt;path&gt; &lt;stars&gt;"; the exit code is 0 or the failing
    /// HRESULT.
    /// </summary>
    public static bool TryHandleWorkerCommand(string[] args, out int exitCode)
    {
        exitCode = 0;
        if (args.Length == 0 || !string.Equals(args[0], WorkerCommand, StringComparison.Ordinal))
            return false;

        exitCode = args.Length == 3 && int.TryParse(args[2], System.Globalization.CultureInfo.InvariantCulture, out var rating)
            ? WriteRating(args[1], Math.Clamp(rating, 0, 5))
            : 1;
        return true;
    }

    /// <summary>
    /// 0 stars writes an empty value, which removes the property.
    /// </summary>
    private static int WriteRating(string path, int rating)
    {
        try
        {
            var hr = SHGetPropertyStoreFromParsingName(path, nint.Zero, GpsReadWrite, PropertyStoreId, out var store);
            if (hr != 0)
                return hr;
            try
            {
                var value = rating == 0
                    ? new PropVariant()
                    : new PropVariant { VarType = VtUi4, Value = StoredRatings[rating] };
                hr = store.SetValue(ref RatingKey, ref value);
                return hr != 0 ? hr : store.Commit();
            }
            finally
            {
                Marshal.ReleaseComObject(store);
            }
        }
        catch (Exception ex)
        {
            return ex.HResult != 0 ? ex.HResult : -1;
        }
    }
}
