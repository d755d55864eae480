// Working stand-in for the unserved Sdcb.LibRaw package: opens a camera RAW file and develops it
// or pulls out its embedded thumbnail, handing the decode to Magick.NET.
using System.IO;
using ImageMagick;
using Sdcb.LibRaw.Natives;

namespace Sdcb.LibRaw;

public sealed class RawContext : IDisposable
{
    private readonly string _path;
    private readonly MagickFormat _format;
    private byte[]? _rawData;
    private byte[]? _thumbnail;
    private MagickImage? _developed;

    private RawContext(string path, MagickFormat format, int width, int height, float[] multipliers)
    {
        _path = path;
        _format = format;
        Width = width;
        Height = height;
        CameraMultipler = multipliers;
    }

    // Throws when Magick cannot read the file as a camera RAW file.
    public static RawContext OpenFile(string path)
    {
        using var header = MagickRawDecoder.Ping(path);
        return new RawContext(path, header.Format, (int)header.Width, (int)header.Height,
            MagickRawDecoder.CameraMultipliers(header));
    }

    // Size of the developed frame as stored, before any orientation is applied.
    public int Width { get; }

    public int Height { get; }

    public IReadOnlyList<float> CameraMultipler { get; }

    public void Unpack() => _rawData = File.ReadAllBytes(_path);

    public void UnpackThumbnail() =>
        _thumbnail = MagickRawDecoder.ReadThumbnail(_path) ?? throw new InvalidDataException($"No embedded thumbnail: {_path}");

    public void DcrawProcess(Action<OutputParams> configure)
    {
        var options = new OutputParams();
        configure(options);
        var data = _rawData ?? throw new InvalidOperationException("Unpack must be called before DcrawProcess.");
        _developed?.Dispose();
        _developed = MagickRawDecoder.Develop(data, _format, options.UseCameraWb, options.HalfSize);
    }

    public ProcessedImage MakeDcrawMemoryImage()
    {
        var image = _developed ?? throw new InvalidOperationException("DcrawProcess must be called before MakeDcrawMemoryImage.");
        var rgb = image.GetPixelsUnsafe().ToByteArray(PixelMapping.RGB)!;
        return new ProcessedImage((int)image.Width, (int)image.Height, rgb);
    }

    // The thumbnail keeps its encoded bytes (usually JPEG); Width and Height come from its header.
    public ProcessedImage MakeDcrawMemoryThumbnail()
    {
        var bytes = _thumbnail ?? throw new InvalidOperationException("UnpackThumbnail must be called before MakeDcrawMemoryThumbnail.");
        var info = new MagickImageInfo(bytes);
        return new ProcessedImage((int)info.Width, (int)info.Height, bytes);
    }

    public void Dispose() => _developed?.Dispose();
}
