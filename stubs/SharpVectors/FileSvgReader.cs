// Working stand-in for the unserved SharpVectors package: reads an SVG or SVGZ file into a WPF
// DrawingGroup. The rendering is handed to Magick.NET, and the result is one ImageDrawing sized to
// the SVG's own width and height in device-independent pixels.
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageMagick;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters;

public sealed class FileSvgReader : IDisposable
{
    // Twice the 96 DPI of one SVG pixel, so the picture stays sharp at 200 % zoom.
    private const double RenderDpi = 192;

    // The settings shape a vector tree (runtime references, text outlines, external resources);
    // a raster render takes Magick's own handling for all three, so they are not kept.
    public FileSvgReader(WpfDrawingSettings settings)
    {
    }

    public DrawingGroup? Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // SVGZ is gzip-compressed SVG, which Magick does not unpack by itself.
        if (bytes is [0x1F, 0x8B, ..])
        {
            using var gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var unpacked = new MemoryStream();
            gzip.CopyTo(unpacked);
            bytes = unpacked.ToArray();
        }

        var settings = new MagickReadSettings
        {
            Format = MagickFormat.Svg,
            Density = new Density(RenderDpi, RenderDpi),
            BackgroundColor = MagickColors.Transparent,
        };
        using var image = new MagickImage(bytes, settings);
        int width = (int)image.Width, height = (int)image.Height;
        var pixels = image.GetPixelsUnsafe().ToByteArray(PixelMapping.BGRA)!;
        var bitmap = BitmapSource.Create(width, height, RenderDpi, RenderDpi, PixelFormats.Bgra32, null, pixels, width * 4);
        bitmap.Freeze();

        var group = new DrawingGroup();
        group.Children.Add(new ImageDrawing(bitmap, new Rect(0, 0, width * 96 / RenderDpi, height * 96 / RenderDpi)));
        group.Freeze();
        return group;
    }

    public void Dispose()
    {
    }
}
