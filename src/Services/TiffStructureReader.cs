using System.Buffers.Binary;

namespace Ember.Services;

/// <summary>
/// Reads the TIFF/BigTIFF header and IFD0 to tell whether the tile path can serve a large TIFF as it
/// is: that needs tiles plus a SubIFD pyramid for the zoomed-out levels.
/// </summary>
public static class TiffStructureReader
{
    private const int TagTileWidth = 322;
    private const int TagSubIfds = 330;

    public readonly record struct TiffStructureInfo(bool IsTiled, int SubIfdCount)
    {
        /// <summary>Striped files, and tiled files without a pyramid, go through the tiled proxy.</summary>
        public bool NeedsTiledProxy => !IsTiled || SubIfdCount == 0;
    }

    public static bool IsTiffExtension(string? ext) =>
        string.Equals(ext, ".tif", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(ext, ".tiff", StringComparison.OrdinalIgnoreCase);

    public static bool TryRead(string path, out TiffStructureInfo info)
    {
        info = default;
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[16];
            stream.ReadExactly(header);
            bool little = header[0] == 'I' && header[1] == 'I';
            if (!little && !(header[0] == 'M' && header[1] == 'M')) return false;
            ulong Read(ReadOnlySpan<byte> b, int size) => size switch
            {
                2 => little ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b),
                4 => little ? BinaryPrimitives.ReadUInt32LittleEndian(b) : BinaryPrimitives.ReadUInt32BigEndian(b),
                _ => little ? BinaryPrimitives.ReadUInt64LittleEndian(b) : BinaryPrimitives.ReadUInt64BigEndian(b)
            };

            // Version 42 is classic TIFF (2-byte entry count, 12-byte entries, 4-byte values);
            // 43 is BigTIFF (8-byte count, 20-byte entries, 8-byte values).
            var version = Read(header.AsSpan(2), 2);
            if (version is not (42 or 43)) return false;
            bool big = version == 43;
            int countSize = big ? 8 : 2, entrySize = big ? 20 : 12, valueSize = big ? 8 : 4;
            stream.Position = (long)(big ? Read(header.AsSpan(8), 8) : Read(header.AsSpan(4), 4));
            var countBytes = new byte[countSize];
            stream.ReadExactly(countBytes);
            var entries = new byte[(int)Math.Min(Read(countBytes, countSize), 4096) * entrySize];
            stream.ReadExactly(entries);

            bool tiled = false;
            int subIfds = 0;
            for (int offset = 0; offset < entries.Length; offset += entrySize)
            {
                var tag = Read(entries.AsSpan(offset), 2);
                if (tag == TagTileWidth) tiled = true;
                // The SubIFDs count field is the number of reduced-resolution levels.
                else if (tag == TagSubIfds) subIfds = (int)Read(entries.AsSpan(offset + 4), valueSize);
            }
            info = new TiffStructureInfo(tiled, subIfds);
            return true;
        }
        catch { return false; }
    }
}
