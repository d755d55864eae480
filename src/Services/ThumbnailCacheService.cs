using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using Ember.Infrastructure;

namespace Ember.Services;

/// <summary>
/// Filmstrip thumbnails, kept in memory and as PNG files under the cache root. Every bitmap
/// handed out is frozen, so callers may use it from any thread.
/// </summary>
public class ThumbnailCacheService
{
    private const int ThumbnailSize = 96;
    private static readonly string DiskRoot = Path.Combine(AppPaths.CacheRoot, "thumbnails");
    private readonly ConcurrentDictionary<string, BitmapSource> _memory = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A size of 0 or a default time means "read them from the file". A changed file gets a new
    /// identity, so a stale thumbnail is never returned.
    /// </summary>
    public Task<BitmapSource?> GetThumbnailAsync(string filePath, long fileSize, DateTime lastModified)
    {
        if (fileSize == 0 || lastModified == default)
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
                return Task.FromResult<BitmapSource?>(null);
            fileSize = info.Length;
            lastModified = info.LastWriteTimeUtc;
        }

        var identity = $"{filePath}|{fileSize}|{lastModified.Ticks}";
        return GetGeneratedThumbnailAsync(identity, () => ImageLoadService.LoadThumbnail(filePath, ThumbnailSize));
    }

    /// <summary>
    /// The factory runs off the calling thread only on a cache miss; its
    /// OperationCanceledException reaches the caller.
    /// </summary>
    public async Task<BitmapSource?> GetGeneratedThumbnailAsync(string cacheIdentity, Func<BitmapSource?> factory)
    {
        if (_memory.TryGetValue(cacheIdentity, out var cached))
            return cached;

        var thumbnail = await Task.Run(() => ReadFromDisk(cacheIdentity) ?? WriteToDisk(cacheIdentity, factory())).ConfigureAwait(false);
        if (thumbnail != null)
            _memory[cacheIdentity] = thumbnail;
        return thumbnail;
    }

    /// <summary>
    /// Drops every memory entry of the path and its disk files.
    /// </summary>
    public void RemoveThumbnail(string path)
    {
        foreach (var key in _memory.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase)
                     || k.StartsWith(path + "|", StringComparison.OrdinalIgnoreCase)))
        {
            _memory.TryRemove(key, out _);
            try { File.Delete(GetDiskPath(key)); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static string GetDiskPath(string identity)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToLowerInvariant()));
        return Path.Combine(DiskRoot, Convert.ToHexString(hash, 0, 16).ToLowerInvariant() + ".png");
    }

    private static BitmapSource? ReadFromDisk(string identity)
    {
        var path = GetDiskPath(identity);
        if (!File.Exists(path))
            return null;
        try
        {
            using var stream = File.OpenRead(path);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException)
        {
            return null;
        }
    }

    private static BitmapSource? WriteToDisk(string identity, BitmapSource? thumbnail)
    {
        if (thumbnail == null)
            return null;
        if (!thumbnail.IsFrozen)
            thumbnail.Freeze();
        try
        {
            Directory.CreateDirectory(DiskRoot);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(thumbnail));
            using var stream = File.Create(GetDiskPath(identity));
            encoder.Save(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return thumbnail;
    }
}
