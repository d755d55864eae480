// Working stand-in for the unserved Sdcb.LibRaw package: the Magick.NET calls behind RawContext.
// Magick.NET reads camera RAW files through its own LibRaw-based coder, so the decode is handed to it.
using System.Globalization;
using ImageMagick;
using ImageMagick.Formats;

namespace Sdcb.LibRaw.Natives;

internal static class MagickRawDecoder
{
    // Reads the header only; anything Magick does not route to its RAW coder is refused.
    public static MagickImage Ping(string path)
    {
        var image = new MagickImage();
        try
        {
            image.Ping(path);
            if (MagickFormatInfo.Create(image.Format)?.ModuleFormat != MagickFormat.Dng)
                throw new NotSupportedException($"Not a camera RAW file: {path}");
            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    // The coder reports the camera multipliers as "R B G G2"; they are returned in LibRaw's
    // R G B G2 order. A file without them gives an empty list.
    public static float[] CameraMultipliers(IMagickImage image)
    {
        var levels = image.GetAttribute("dng:wb.rb.levels")?
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => float.Parse(v, CultureInfo.InvariantCulture))
            .ToArray();
        return levels is { Length: 4 } ? [levels[0], levels[2], levels[1], levels[3]] : [];
    }

    public static byte[]? ReadThumbnail(string path)
    {
        using var image = new MagickImage();
        image.Settings.SetDefines(new DngReadDefines { ReadThumbnail = true });
        image.Ping(path);
        return image.GetProfile("dng:thumbnail")?.ToByteArray();
    }

    // Demosaics the file bytes to sRGB. Half size bins each 2x2 block into one pixel, as LibRaw's
    // half-size mode gives one pixel per Bayer quad.
    public static MagickImage Develop(byte[] data, MagickFormat format, bool useCameraWb, bool halfSize)
    {
        var settings = new MagickReadSettings
        {
            Format = format,
            Defines = new DngReadDefines { UseCameraWhiteBalance = useCameraWb },
        };
        var image = new MagickImage(data, settings);
        // Magick leaves the camera's flip as an orientation tag; LibRaw's memory image is already upright.
        image.AutoOrient();
        if (halfSize)
            image.Scale(new MagickGeometry((image.Width + 1) / 2, (image.Height + 1) / 2) { IgnoreAspectRatio = true });
        return image;
    }
}
