/*
 * Checks that the Photoshop reader parses the header and composite-image layout of both PSD and
 * PSB files. BuildPhotoshopFile writes a minimal big-endian file byte by byte, and the test reads
 * it back through both entry points before corrupting the signature.
 */
using System.Buffers.Binary;
using Ember.Services;
using Xunit;

namespace Ember.Tests;

public class PhotoshopFileReaderTests
{
    /// <summary>A 3×2 RGB composite with colour-mode data to skip and an ICC resource after another resource.</summary>
    private static byte[] BuildPhotoshopFile(bool psb)
    {
        var s = new MemoryStream();
        void U16(int v) { var b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)v); s.Write(b); }
        void U32(long v) { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, (uint)v); s.Write(b); }
        // Signature, then version 1 for PSD or 2 for PSB, then six reserved bytes.
        s.Write("8BPS"u8); U16(psb ? 2 : 1); s.Write(new byte[6]);
        // Channels 3, height 2, width 3, depth 8, colour mode 3.
        U16(3); U32(2); U32(3); U16(8); U16(3);
        U32(4); s.Write(new byte[4]);
        var icc = new byte[] { 1, 2, 3 };
        // Each resource is 12 bytes of signature, id, empty name and size before its data: 12 + 2
        // for the first resource, and 12 + 4 for the ICC resource, whose 3 data bytes are padded
        // to 4.
        U32(12 + 2 + 12 + 4);
        s.Write("8BIM"u8); U16(1005); U16(0); U32(2); s.Write(new byte[2]);
        // The odd-length ICC data gets one zero pad byte to keep the resource length even.
        s.Write("8BIM"u8); U16(1039); U16(0); U32(icc.Length); s.Write(icc); s.WriteByte(0);
        // The layer and mask length field is 8 bytes in PSB and 4 in PSD, so PSB gets an extra
        // zero word.
        if (psb) U32(0);
        U32(0);
        U16(0);
        // Raw image data for 3 channels × 3 × 2 pixels is 18 bytes, which is why the expected
        // composite offset is the file length minus 18.
        s.Write(new byte[3 * 3 * 2]);
        return s.ToArray();
    }

    [Theory]
    [InlineData(false, ".psd")]
    [InlineData(true, ".psb")]
    public void ReadsHeaderAndCompositeInfo(bool psb, string extension)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        var bytes = BuildPhotoshopFile(psb);
        File.WriteAllBytes(path, bytes);
        try
        {
            Assert.True(PhotoshopFileReader.TryReadDimensions(path, out var width, out var height));
            Assert.Equal((3, 2), (width, height));

            Assert.True(PhotoshopFileReader.TryReadCompositeInfo(path, out var info));
            Assert.Equal((3, 2, 3, 8, 3, 0), (info.Width, info.Height, info.Channels, info.BitsPerChannel, info.ColorMode, info.Compression));
            Assert.Equal(bytes.Length - 18, info.CompositeDataOffset);
            Assert.Equal(new byte[] { 1, 2, 3 }, info.IccProfile);
            Assert.True(info.CanStreamComposite);

            // Changing "8BPS" to "8BPX" must make the header read fail.
            bytes[3] = (byte)'X';
            File.WriteAllBytes(path, bytes);
            Assert.False(PhotoshopFileReader.TryReadDimensions(path, out _, out _));
        }
        finally { File.Delete(path); }
    }
}
