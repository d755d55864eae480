using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Ember.Services;

/// <summary>
/// Archive browsing and extraction for CBZ/CBR/ZIP/RAR/7z.
/// Supports solid and encrypted archives via SharpCompress ArchiveFactory.
/// </summary>
public static class ArchiveService
{
    /// <summary>
    /// Only the first 1 MiB is searched, so a signature placed later in the file is not found and
    /// the check reports false.
    /// </summary>
    private const int MaxArchiveSignatureScanBytes = 1048576;

    public static bool IsArchiveFile(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ArchiveExtensions.Contains(ext);
    }

    private static ReaderOptions MakeOptions(string? password)
    {
        if (password == null)
            return new ReaderOptions();
        return new ReaderOptions { Password = password };
    }

    // RAR4 archive (main) header type.
    private const byte Rar4ArchiveHeaderType = 115;

    // RAR4 archive header flag for encrypted headers.
    private const ushort Rar4EncryptedHeadersFlag = 0x0080;

    // RAR5 archive encryption header type.
    private const ulong Rar5ArchiveEncryptionHeaderType = 0x04;

    // RAR4 and RAR5 archive-format markers.
    private static ReadOnlySpan<byte> Rar4Signature => [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00];
    private static ReadOnlySpan<byte> Rar5Signature => [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00];

    internal static bool RequiresPasswordToListEntries(string archivePath)
    {
        var extension = Path.GetExtension(archivePath);
        // Only .rar and .cbr are inspected; every other extension reports false.
        if (!string.Equals(extension, ".rar", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".cbr", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Any open, read or parse failure yields false instead of throwing.
        try
        {
            return HasEncryptedRarHeaders(archivePath);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasEncryptedRarHeaders(string archivePath)
    {
        using var stream = File.OpenRead(archivePath);
        int bytesToScan = (int)Math.Min(stream.Length, MaxArchiveSignatureScanBytes);
        if (bytesToScan < Rar4Signature.Length)
        {
            return false;
        }

        var buffer = new byte[bytesToScan];
        // A single Read may return fewer bytes than requested, so the search runs only over the
        // bytes actually read.
        int bytesRead = stream.Read(buffer, 0, buffer.Length);
        var data = buffer.AsSpan(0, bytesRead);
        // RAR5 is tried first; the RAR4 search runs only when no RAR5 signature is present.
        int rar5Offset = FindSignatureOffset(data, Rar5Signature);
        if (rar5Offset >= 0)
        {
            return HasEncryptedRar5Headers(data[(rar5Offset + Rar5Signature.Length)..]);
        }

        int rar4Offset = FindSignatureOffset(data, Rar4Signature);
        return rar4Offset >= 0 && HasEncryptedRar4Headers(data[(rar4Offset + Rar4Signature.Length)..]);
    }

    private static int FindSignatureOffset(ReadOnlySpan<byte> buffer, ReadOnlySpan<byte> signature)
    {
        for (int offset = 0; offset <= buffer.Length - signature.Length; offset++)
        {
            if (buffer.Slice(offset, signature.Length).SequenceEqual(signature))
            {
                return offset;
            }
        }

        return -1;
    }

    private static bool HasEncryptedRar4Headers(ReadOnlySpan<byte> headerData)
    {
        // After the signature, the RAR4 main header holds CRC at bytes 0-1, type at 2, flags at
        // 3-4 and size at 5-6, so 7 bytes are required.
        if (headerData.Length < 7 || headerData[2] != Rar4ArchiveHeaderType)
        {
            return false;
        }

        ushort flags = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(headerData.Slice(3, 2));
        return (flags & Rar4EncryptedHeadersFlag) != 0;
    }

    private static bool HasEncryptedRar5Headers(ReadOnlySpan<byte> headerData)
    {
        // Needs at least 4 CRC bytes plus one byte each for the size and type vints.
        if (headerData.Length < 6)
        {
            return false;
        }

        // Skips the 4-byte header CRC, then reads and discards the header-size vint, so the next
        // vint is the header type.
        int offset = 4;
        if (!TryReadRar5Vint(headerData, ref offset, out _))
        {
            return false;
        }

        return TryReadRar5Vint(headerData, ref offset, out var headerType) &&
               headerType == Rar5ArchiveEncryptionHeaderType;
    }

    private static bool TryReadRar5Vint(ReadOnlySpan<byte> data, ref int offset, out ulong value)
    {
        value = 0;
        // RAR5 vint: 7 data bits per byte, low group first, high bit set means another byte
        // follows. Example: 0x85 0x01 gives 5 | (1 << 7) = 133. The shift < 70 cap allows at most
        // 10 bytes.
        for (int shift = 0; offset < data.Length && shift < 70; shift += 7)
        {
            byte current = data[offset++];
            value |= ((ulong)(current & 0x7F)) << shift;
            if ((current & 0x80) == 0)
            {
                return true;
            }
        }

        value = 0;
        return false;
    }

    // ── Open a session ────────────────────────────────────────────────────────

    /// <summary>
    /// Opens a persistent ArchiveSession. Caller MUST dispose it when done.
    /// Keeping one archive open lets entries be extracted one by one
    /// while the archive is alive.
    /// </summary>
    public static ArchiveSession OpenSession(string archivePath, string? password = null)
    {
        var archive = ArchiveFactory.OpenArchive(archivePath, MakeOptions(password));
        var imageEntries = new List<IArchiveEntry>();
        var infoEntries = new List<ArchiveEntryInfo>();
        bool hasEncrypted = false;
        int idx = 0;

        try
        {
            foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
            {
                // Counts every non-directory entry, including those skipped below for a null key
                // or an unsupported extension.
                hasEncrypted |= entry.IsEncrypted;
                var key = entry.Key;
                if (key is null) continue;

                // Normalise backslash path separators that some Windows ZIP/RAR tools emit.
                key = key.Replace('\\', '/');

                var fileName = Path.GetFileName(key);
                if (string.IsNullOrEmpty(fileName)) continue;
                // Only entries with supported image extensions are kept.
                if (!ImageNavigationService.IsSupportedFile(fileName)) continue;

                // idx advances only for kept entries, so "arc_N" is also the index into
                // imageEntries and the two lists stay parallel.
                infoEntries.Add(new ArchiveEntryInfo($"arc_{idx}", fileName, key,
                    entry.Size, entry.CompressedSize, entry.LastModifiedTime));
                imageEntries.Add(entry);
                idx++;
            }
        }
        catch
        {
            // Once opened, the archive is disposed if enumeration throws, since no session will
            // own it.
            archive.Dispose();
            throw;
        }

        return new ArchiveSession(archivePath, password, archive, infoEntries, imageEntries, hasEncrypted);
    }

    // ── Static convenience wrappers ───────────────────────────────────────────

    public static List<ArchiveEntryInfo> ListImageEntries(string archivePath, string? password = null)
    {
        using var session = OpenSession(archivePath, password);
        // Copies the entries before the session is disposed.
        return session.Entries.ToList();
    }

    /// <summary>
    /// Quick check: returns true if the archive requires a password to read data.
    /// </summary>
    public static bool IsEncrypted(string archivePath)
    {
        try
        {
            using var session = OpenSession(archivePath, null);
            return session.HasEncryptedEntries;
        }
        catch (CryptographicException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Extract a single entry without opening a persistent session (for one-off reads).</summary>
    public static byte[]? ExtractEntry(string archivePath, int entryIndex, string? password = null)
    {
        using var session = OpenSession(archivePath, password);
        return session.ExtractEntry(entryIndex);
    }

    /// <summary>Reads an entry stream, enforcing maxBytes if provided.</summary>
    private static byte[]? ReadEntryBytes(Stream stream, long declaredSize, long maxBytes)
    {
        // The declared size is only a capacity hint, and the archive may lie about it, so the
        // hint is used up to 64 MiB; zero or negative falls back to a growable stream.
        int capacity = declaredSize > 0
            ? (int)Math.Min(declaredSize, 64L * 1024 * 1024) : 0;
        using var ms = capacity > 0 ? new MemoryStream(capacity) : new MemoryStream();

        var buffer = new byte[81920];
        long totalRead = 0;
        int bytesRead;
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            totalRead += bytesRead;
            // Declared sizes cannot be trusted, so the limit is enforced on bytes actually read.
            // It returns null once the total passes maxBytes, and a maxBytes of 0 or less means no
            // limit.
            if (maxBytes > 0 && totalRead > maxBytes) return null;
            ms.Write(buffer, 0, bytesRead);
        }
        return ms.ToArray();
    }

    /// <summary>Extract a single entry directly to a file without buffering in memory.</summary>
    public static void ExtractEntryToFile(string archivePath, int entryIndex, string destPath, string? password = null)
    {
        using var session = OpenSession(archivePath, password);
        session.ExtractEntryToFile(entryIndex, destPath);
    }

    /// <summary>
    /// Parses the numeric entry index from an ArchiveEntryInfo.Key produced by ListImageEntries.
    /// The key format is "arc_N" where N is the zero-based index within the image-only list.
    /// </summary>
    public static int ParseEntryIndex(string archiveKey) =>
        int.Parse(archiveKey.AsSpan(4), NumberStyles.Integer);

    private static readonly HashSet<string> ArchiveExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".lzh", ".lha", ".cbr", ".cbz", ".cb7"
    };

    /// <summary>
    /// Represents a single image entry inside a managed archive.
    /// </summary>
    public record ArchiveEntryInfo(
        string Key,
        string DisplayName,
        string EntryPath,
        long Size,
        long CompressedSize,
        DateTime? LastModified);

    /// <summary>Writes an entry stream to a file, enforcing a size limit.</summary>
    private static bool WriteEntryStreamToFile(Stream stream, long declaredSize, string destPath, long maxBytes)
    {
        var dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        // Data goes to a uniquely named temp file created with CreateNew. Only a complete write is
        // moved over destPath, so an oversized entry leaves any existing destination untouched.
        string tempPath = destPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;
            using (var destStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    totalRead += bytesRead;
                    // Leaving here closes the temp stream before the finally block deletes the
                    // partial file.
                    if (maxBytes > 0 && totalRead > maxBytes) return false;
                    destStream.Write(buffer, 0, bytesRead);
                }
                destStream.Flush();
            }
            File.Move(tempPath, destPath, overwrite: true);
            return true;
        }
        finally
        {
            // After a successful Move the temp path no longer exists, so this only cleans up after
            // failure or overrun.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }

    /// <summary>
    /// Keeps one archive open so callers can extract many entries
    /// without re-opening the archive.
    /// </summary>
    public sealed class ArchiveSession : IDisposable
    {
        private readonly IArchive _archive;
        private readonly List<IArchiveEntry> _imageEntries;
        private bool _disposed;
        private readonly object _sync = new();

        internal ArchiveSession(string archivePath, string? password, IArchive archive,
            List<ArchiveEntryInfo> entries, List<IArchiveEntry> imageEntries, bool hasEncryptedEntries)
        {
            ArchivePath = archivePath;
            Password = password;
            _archive = archive;
            Entries = entries;
            _imageEntries = imageEntries;
            HasEncryptedEntries = hasEncryptedEntries;
        }

        public string ArchivePath { get; }

        public string? Password { get; }
        public IReadOnlyList<ArchiveEntryInfo> Entries { get; }
        public bool HasEncryptedEntries { get; }

        /// <summary>Extract one entry to memory (bounded). Safe for concurrent callers — serialized.</summary>
        public byte[]? ExtractEntry(int entryIndex, long maxBytes = long.MaxValue)
        {
            // Extraction and Dispose share this lock, so the archive is never disposed while an
            // entry is being read.
            lock (_sync)
            {
                // A disposed session or an out-of-range index gives null instead of throwing.
                if (_disposed || entryIndex < 0 || entryIndex >= _imageEntries.Count)
                    return null;

                var entry = _imageEntries[entryIndex];
                // Early rejection by declared size; a size of 0 or less skips this check and the
                // streaming limit still applies.
                if (maxBytes > 0 && entry.Size > 0 && entry.Size > maxBytes)
                    return null;

                using var eStream = entry.OpenEntryStream();
                return ReadEntryBytes(eStream, entry.Size, maxBytes);
            }
        }

        /// <summary>Stream one entry straight to disk (bounded). Safe for concurrent callers — serialized.</summary>
        public bool ExtractEntryToFile(int entryIndex, string destPath, long maxBytes = long.MaxValue)
        {
            lock (_sync)
            {
                if (_disposed || entryIndex < 0 || entryIndex >= _imageEntries.Count)
                    return false;

                var entry = _imageEntries[entryIndex];
                if (maxBytes > 0 && entry.Size > 0 && entry.Size > maxBytes)
                    return false;

                using var eStream = entry.OpenEntryStream();
                return WriteEntryStreamToFile(eStream, entry.Size, destPath, maxBytes);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                _archive.Dispose();
            }
        }
    }
}
