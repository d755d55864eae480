using System.Buffers.Binary;

namespace Ember.Services;

public static partial class PhotoshopFileReader
{
    /// <summary>
    /// Reads the 26-byte '8BPS' file header (version 1 = PSD, 2 = PSB) and skips the Color Mode
    /// Data section, so ResourcesStart is the offset of the Image Resources length field.
    /// </summary>
    private static bool TryReadHeader(Stream stream, out PhotoshopHeader header)
    {
        header = default;
        stream.Position = 0;
        // Signature, version, 6 reserved bytes, channels, height, width, depth, mode, then the
        // Color Mode Data length.
        Span<byte> bytes = stackalloc byte[30];
        if (!TryFill(stream, bytes)) return false;
        if (bytes[0] != '8' || bytes[1] != 'B' || bytes[2] != 'P' || bytes[3] != 'S') return false;
        int version = BinaryPrimitives.ReadUInt16BigEndian(bytes[4..]);
        if (version is not (1 or 2)) return false;

        header = new PhotoshopHeader(
            Width: (int)BinaryPrimitives.ReadUInt32BigEndian(bytes[18..]),
            Height: (int)BinaryPrimitives.ReadUInt32BigEndian(bytes[14..]),
            Channels: BinaryPrimitives.ReadUInt16BigEndian(bytes[12..]),
            Depth: BinaryPrimitives.ReadUInt16BigEndian(bytes[22..]),
            ColorMode: BinaryPrimitives.ReadUInt16BigEndian(bytes[24..]),
            IsPsb: version == 2,
            ResourcesStart: 30 + (long)BinaryPrimitives.ReadUInt32BigEndian(bytes[26..]));
        return true;
    }
}
