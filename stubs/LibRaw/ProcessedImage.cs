// Working stand-in for the unserved Sdcb.LibRaw package: a decoded image (packed 8-bit RGB,
// stride width * 3) or an encoded thumbnail, held in unmanaged memory until Dispose.
using System.Runtime.InteropServices;

namespace Sdcb.LibRaw;

public sealed unsafe class ProcessedImage : IDisposable
{
    internal ProcessedImage(int width, int height, ReadOnlySpan<byte> data)
    {
        Width = width;
        Height = height;
        DataSize = data.Length;
        DataPointer = (IntPtr)NativeMemory.Alloc((nuint)Math.Max(data.Length, 1));
        data.CopyTo(AsSpan<byte>());
    }

    public int Width { get; }

    public int Height { get; }

    public int DataSize { get; }

    public IntPtr DataPointer { get; private set; }

    public Span<T> AsSpan<T>() where T : unmanaged => new((void*)DataPointer, DataSize / sizeof(T));

    // Turns RGB into BGR (and back) in place.
    public void SwapRGB()
    {
        var pixels = AsSpan<byte>();
        for (int i = 0; i + 2 < pixels.Length; i += 3)
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
    }

    public void Dispose()
    {
        NativeMemory.Free((void*)DataPointer);
        DataPointer = IntPtr.Zero;
    }
}
