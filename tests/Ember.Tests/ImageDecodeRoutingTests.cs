using System.Buffers.Binary;
using System.Reflection;
using Ember.Models;
using Ember.Services;
using ImageMagick;
using Xunit;

namespace Ember.Tests;

public class ImageDecodeRoutingTests
{
    private static string TempPath(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void CapabilityRoutesFormatFamilies()
    {
        var tiff = ImageLoadService.GetCapabilityInfo(".TIF");
        Assert.Equal((ImageFormatFamily.VipsStatic, true, true), (tiff.FormatFamily, tiff.SupportsCheapPreview, tiff.SupportsTiledRegion));
        var psd = ImageLoadService.GetCapabilityInfo(".psd");
        Assert.Equal((ImageFormatFamily.MagickStatic, false, false), (psd.FormatFamily, psd.SupportsCheapPreview, psd.SupportsTiledRegion));
        Assert.Equal(ImageFormatFamily.Raw, ImageLoadService.GetCapabilityInfo(".nef").FormatFamily);
        Assert.Equal(ImageFormatFamily.Unknown, ImageLoadService.GetCapabilityInfo(".txt").FormatFamily);
        Assert.True(ImageLoadService.IsRawFormat(@"C:\photos\IMG_1.CR3"));
        Assert.False(ImageLoadService.IsRawFormat("scan.tiff"));
    }

    /// <summary>IFD0 of a big-endian BigTIFF holding TileWidth and a 3-level SubIFDs entry.</summary>
    private static byte[] BuildTiledPyramidBigTiff()
    {
        // 16-byte BigTIFF header, 8-byte entry count, two 20-byte entries and an 8-byte next-IFD
        // offset, 72 bytes in all. Only the tags and the SubIFDs count are filled in; types and
        // values stay zero.
        var b = new byte[16 + 8 + 2 * 20 + 8];
        "MM"u8.CopyTo(b);
        // BigTIFF version 43, followed by offsets 8 bytes wide.
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), 43);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(4), 8);
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(8), 16);
        // IFD0 starts at 16 and holds 2 entries: the first at 24, the second at 24 + 20 = 44.
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(16), 2);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(24), 322);
        BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(44), 330);
        // The count follows the 2-byte tag and 2-byte type, so it sits at 44 + 4 = 48.
        BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(48), 3);
        return b;
    }

    [Fact]
    public void HugeTiffNeedsProxyOnlyWhenNotTiledWithPyramid()
    {
        var striped = TempPath(".tif");
        var pyramid = TempPath(".tiff");
        try
        {
            using (var image = new MagickImage(MagickColors.Gray, 64, 64)) image.Write(striped);
            File.WriteAllBytes(pyramid, BuildTiledPyramidBigTiff());
            // Both files get the same 20000 x 20000 probe, so only their structure decides: strips
            // need a proxy, tiles with SubIFDs do not.
            var huge = new ImageProbeInfo { NativeWidth = 20000, NativeHeight = 20000, Capability = ImageLoadService.GetCapabilityInfo(".tif") };

            Assert.True(TiffStructureReader.TryRead(striped, out var stripedInfo));
            Assert.Equal((false, 0), (stripedInfo.IsTiled, stripedInfo.SubIfdCount));
            Assert.True(LargeImageProxyCacheService.NeedsProxy(striped, huge));
            Assert.False(LargeImageProxyCacheService.NeedsProxy(pyramid, huge));
            // A file that does not exist gives false rather than an exception.
            Assert.False(TiffStructureReader.TryRead(Path.ChangeExtension(striped, ".missing"), out _));
        }
        finally
        {
            File.Delete(striped);
            File.Delete(pyramid);
        }
    }

    [Fact]
    public void CancelledProxyBuildStopsItsPyramidSave()
    {
        var path = TempPath(".tif");
        using (var black = NetVips.Image.Black(20000, 20000, bands: 3))
            black.Tiffsave(path, compression: NetVips.Enums.ForeignTiffCompression.Deflate, tile: true);
        // The first progress report of the pyramid save cancels the build: the save stops, with
        // neither a proxy nor a failure reported.
        var outcomes = new List<string>();
        // Handlers match on the path because the proxy events are static and can report other
        // files.
        Action<string, double> cancelOnProgress = (source, _) => { if (source == path) LargeImageProxyCacheService.CancelActiveBuild(TimeSpan.Zero); };
        Action<string, string> ready = (source, _) => { if (source == path) outcomes.Add("ready"); };
        Action<string, string> failed = (source, _) => { if (source == path) outcomes.Add("failed"); };
        LargeImageProxyCacheService.ProxyBuildProgress += cancelOnProgress;
        LargeImageProxyCacheService.ProxyReady += ready;
        LargeImageProxyCacheService.ProxyBuildFailed += failed;
        try
        {
            Assert.True(LargeImageProxyCacheService.TryStartBuild(path));
            SpinWait.SpinUntil(() => !LargeImageProxyCacheService.IsBuildRunning, TimeSpan.FromMinutes(1));
            Assert.Empty(outcomes);
            Assert.Null(LargeImageProxyCacheService.TryGetFreshProxy(path));
        }
        finally
        {
            // The events are static, so the handlers must come off here or they would fire in
            // later tests.
            LargeImageProxyCacheService.ProxyBuildProgress -= cancelOnProgress;
            LargeImageProxyCacheService.ProxyReady -= ready;
            LargeImageProxyCacheService.ProxyBuildFailed -= failed;
            File.Delete(path);
        }
    }

    [Fact]
    public void RawCropSizeIsReadWhenStoredAsShorts()
    {
        // IFD0 points to an Exif sub-IFD whose DefaultCropSize (0xC620) is SHORT 4000, 3000.
        var path = Path.Combine(TestSupport.NewTempDir(), "crop.dng");
        // 8-byte header, then IFD0 at 8: a 2-byte count, one 12-byte Exif pointer entry and a
        // 4-byte next offset, so the sub-IFD starts at 8 + 2 + 12 + 4 = 26.
        var w = new BinaryWriter(File.Create(path));
        w.Write("II*\0"u8); w.Write(8);
        w.Write((short)1); w.Write(unchecked((short)0x8769)); w.Write((short)4); w.Write(1); w.Write(26); w.Write(0);
        // SHORT with count 2 fits both values inside the 4-byte value field, with no offset.
        w.Write((short)1); w.Write(unchecked((short)0xC620)); w.Write((short)3); w.Write(2); w.Write((short)4000); w.Write((short)3000); w.Write(0);
        w.Dispose();

        // Found by name through reflection, so renaming the private method fails here at run time,
        // not at build. The out values come back in args.
        var read = typeof(ImageLoadService).GetMethod("TryReadIntendedRawFrameSize", BindingFlags.NonPublic | BindingFlags.Static)!;
        object?[] args = [path, 0, 0];
        Assert.True((bool)read.Invoke(null, args)!);
        Assert.Equal((4000, 3000), ((int)args[1]!, (int)args[2]!));
    }

    [Theory]
    [InlineData(2, 6, 7)]
    [InlineData(6, 2, 5)]
    [InlineData(6, 6, 3)]
    public void OrientationComposesCurrentThenChange(int current, int change, int expected)
    {
        var type = typeof(ImageRotationService);
        var changeType = type.GetNestedType("OrientationChange", BindingFlags.NonPublic)!;
        var compose = type.GetMethod("ComposeOrientation", BindingFlags.NonPublic | BindingFlags.Static)!;
        // The change is cast into the private enum by its number, so renumbering that enum changes
        // what these cases mean. (2, 6) gives 7 but (6, 2) gives 5, so the order of the arguments
        // matters.
        Assert.Equal((ushort)expected, compose.Invoke(null, [(ushort)current, Enum.ToObject(changeType, change)]));
    }

    [Fact]
    public void ProxyPlaneGetsItsIccProfileConvertedToSrgb()
    {
        var apply = typeof(LargeImageProxyCacheService).GetMethod("ApplyIccToSrgb", BindingFlags.NonPublic | BindingFlags.Static)!;
        // One sRGB pixel; the test only asserts that an Adobe RGB profile changes its values, not
        // what they become.
        using var plane = NetVips.Image.NewFromMemory(new byte[] { 100, 150, 200 }, 1, 1, 3, NetVips.Enums.BandFormat.Uchar)
            .Copy(interpretation: NetVips.Enums.Interpretation.Srgb);
        using var converted = (NetVips.Image)apply.Invoke(null, [plane, ColorProfiles.AdobeRGB1998.ToByteArray()])!;
        Assert.NotEqual(new byte[] { 100, 150, 200 }, converted.Cast(NetVips.Enums.BandFormat.Uchar).WriteToMemory<byte>());
    }

    [Fact]
    public void RotatesEveryFrameOfAnAnimationOnDisk()
    {
        var path = TempPath(".gif");
        try
        {
            using (var frames = new MagickImageCollection())
            {
                frames.Add(new MagickImage(MagickColors.Red, 40, 20) { AnimationDelay = 10 });
                frames.Add(new MagickImage(MagickColors.Blue, 40, 20) { AnimationDelay = 10 });
                frames.Write(path);
            }

            // Null means success; a failure comes back as a message, as the RAW flip below shows.
            // -270 turns 40 x 20 into 20 x 40.
            Assert.Null(ImageRotationService.RotateFile(path, -270));
            using var rotated = new MagickImageCollection(path);
            Assert.Equal(2, rotated.Count);
            // The second frame is checked, so every frame must be rotated, not only the first.
            Assert.Equal((20u, 40u), (rotated[1].Width, rotated[1].Height));
            Assert.Equal("Cannot flip RAW files", ImageRotationService.FlipHorizontal("a.dng"));
        }
        finally { File.Delete(path); }
    }
}
