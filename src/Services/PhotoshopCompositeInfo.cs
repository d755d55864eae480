using System.Buffers;
using System.Runtime.CompilerServices;

namespace Ember.Services;

/// <summary>
/// Minimal metadata parsed from a Photoshop (.psd / .psb) image describing its embedded composite.
/// </summary>
public sealed class PhotoshopCompositeInfo
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Channels { get; init; }
    public required int BitsPerChannel { get; init; }
    public required int ColorMode { get; init; }
    /// <summary>
    /// Only values 0 and 1 allow streaming, as CanStreamComposite requires.
    /// </summary>
    public required int Compression { get; init; }

    /// <summary>
    /// Absolute file offset where the raw/RLE composite pixel data starts.
    /// </summary>
    public required long CompositeDataOffset { get; init; }

    /// <summary>ICC color profile from the image resources block. Null if not embedded.</summary>
    public byte[]? IccProfile { get; init; }

    /// <summary>
    /// True when the composite can be streamed without decompressing the entire image data.
    /// Only uncompressed (Raw, Compression=0) and RLE (Compression=1) RGB/8-bit composites.
    /// </summary>
    public bool CanStreamComposite =>
        BitsPerChannel == 8 && ColorMode == 3 && Channels == 3 &&
        Compression is 0 or 1;
}
