/*
 * Reads Photoshop PSD and PSB files without a full decode: small JPEG thumbnails, composite layout
 * and ICC data, and 8-bit composite channels streamed or downsampled to RGB. Each public entry
 * point opens the file and calls TryReadHeader, whose ResourcesStart feeds ScanImageResources;
 * that method walks resource blocks and hands each one to a visitor lambda, which returns true to
 * stop. TryReadCompositeInfo skips the resource and layer sections to find the composite
 * compression code and data offset. Its PhotoshopCompositeInfo is the input to both composite
 * readers, which take row positions from TryReadRleRowTable and decode compressed rows with
 * TryUnpackBits. Every method reports failure through a false or null result rather than an
 * exception, except cancellation.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ember.Services;

/// <summary>
/// Native PSD/PSB inspection used by the Windows image decoder: header dimensions, the embedded
/// JPEG thumbnail (resource 1036, legacy 1033), the ICC profile (1039), and row-by-row streaming
/// of raw or RLE-compressed composites.
/// </summary>
public static partial class PhotoshopFileReader
{
    private const int ThumbnailResourceId = 1036;
    private const int ThumbnailResourceIdOld = 1033;
    private const int IccProfileResourceId = 1039;
    /// <summary>
    /// ScanImageResources stops after this many bytes of the resource section (16 MiB), however
    /// large the declared section length is.
    /// </summary>
    private const int MaxResourceBlockScanBytes = 16 * 1024 * 1024;
    /// <summary>
    /// A 1 MiB buffer for the streaming reads and the RGB output file.
    /// </summary>
    private const int StreamBufferSize = 1024 * 1024;

    public static bool IsPhotoshopExtension(string extension) =>
        extension.Equals(".psd", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".psb", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both outputs stay 0 whenever this returns false, including when opening or reading the file
    /// throws.
    /// </summary>
    public static bool TryReadDimensions(string filePath, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            using FileStream stream = File.OpenRead(filePath);
            if (!TryReadHeader(stream, out PhotoshopHeader header)) return false;
            width = header.Width;
            height = header.Height;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads the JPEG thumbnail stored in image resource 1036 or its legacy form 1033.
    /// </summary>
    public static BitmapSource? TryReadEmbeddedThumbnail(string filePath)
    {
        try
        {
            using FileStream stream = File.OpenRead(filePath);
            if (!TryReadHeader(stream, out PhotoshopHeader header)) return null;

            BitmapSource? thumbnail = null;
            // Returning false lets the scan go on, so if a 1033 block fails to decode, a later
            // 1036 block is still tried. The scan stops at the first thumbnail that decodes.
            ScanImageResources(stream, header.ResourcesStart, (id, dataStart, dataLength) =>
            {
                if (id != ThumbnailResourceIdOld && id != ThumbnailResourceId) return false;
                stream.Position = dataStart;
                thumbnail = TryReadThumbnailResource(stream, dataLength, swapRedBlue: id == ThumbnailResourceIdOld);
                return thumbnail is not null;
            });
            return thumbnail;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads layout + composite metadata: dimensions, channels, depth, color mode, composite
    /// compression and data offset, and the embedded ICC profile.
    /// </summary>
    public static bool TryReadCompositeInfo(string filePath, out PhotoshopCompositeInfo info)
    {
        info = null!;
        try
        {
            using FileStream stream = File.OpenRead(filePath);
            if (!TryReadHeader(stream, out PhotoshopHeader header)) return false;

            byte[]? iccProfile = null;
            ScanImageResources(stream, header.ResourcesStart, (id, dataStart, dataLength) =>
            {
                // Only a 1039 block of 1 byte to 64 MiB is taken; one outside that range is passed
                // over and the scan continues. Once a valid block is found the scan stops even if
                // reading it fails, and the profile then stays null.
                if (id != IccProfileResourceId || dataLength <= 0 || dataLength > 64L * 1024 * 1024) return false;
                stream.Position = dataStart;
                byte[] bytes = new byte[dataLength];
                if (TryFill(stream, bytes)) iccProfile = bytes;
                return true;
            });

            // The scan leaves the stream at an arbitrary position, so this seeks back to the
            // section's 4-byte big-endian length and skips the whole resource section.
            stream.Position = header.ResourcesStart;
            Span<byte> lengthBytes = stackalloc byte[8];
            if (!TryFill(stream, lengthBytes[..4])) return false;
            long resourcesLength = BinaryPrimitives.ReadUInt32BigEndian(lengthBytes);
            stream.Position += resourcesLength;

            // The layer and mask section length is 8 bytes in PSB and 4 in PSD. The 8-byte span
            // holds either, and the 32-bit read uses only its first 4 bytes.
            int layerLengthBytesCount = header.IsPsb ? 8 : 4;
            if (!TryFill(stream, lengthBytes[..layerLengthBytesCount])) return false;
            long layerLength = header.IsPsb
                ? (long)BinaryPrimitives.ReadUInt64BigEndian(lengthBytes)
                : BinaryPrimitives.ReadUInt32BigEndian(lengthBytes);
            stream.Position += layerLength;

            // The 2-byte composite compression code follows directly, so CompositeDataOffset
            // points just past it: at raw plane data when the code is 0, or at the RLE row-length
            // table when it is 1.
            Span<byte> compressionBytes = stackalloc byte[2];
            if (!TryFill(stream, compressionBytes)) return false;

            info = new PhotoshopCompositeInfo
            {
                Width = header.Width,
                Height = header.Height,
                Channels = header.Channels,
                BitsPerChannel = header.Depth,
                ColorMode = header.ColorMode,
                Compression = BinaryPrimitives.ReadUInt16BigEndian(compressionBytes),
                CompositeDataOffset = stream.Position,
                IccProfile = iccProfile
            };
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Streams the 8-bit composite planar-to-interleaved into an RGB file, one row at a time,
    /// without decoding the PSD into one dense bitmap.
    /// </summary>
    public static bool TryStreamCompositeToRgbPlane(
        string filePath,
        PhotoshopCompositeInfo info,
        string destinationPath,
        IProgress<double>? progress = null,
        CancellationToken token = default) =>
        TryStreamCompositeToRgbPlane(
            filePath,
            info,
            destinationPath,
            out _,
            previewMaxEdgePx: 0,
            progress,
            token);

    /// <summary>
    /// Streams the composite to the RGB file and, in the same single sequential pass,
    /// box-averages native-resolution rows into a small row-major RGB preview whose longest edge
    /// does not exceed <paramref name="previewMaxEdgePx"/>.
    /// </summary>
    public static bool TryStreamCompositeToRgbPlane(
        string filePath,
        PhotoshopCompositeInfo info,
        string destinationPath,
        out BitmapSource? preview,
        int previewMaxEdgePx,
        IProgress<double>? progress = null,
        CancellationToken token = default)
    {
        preview = null;
        if (!info.CanStreamComposite) return false;

        int width = info.Width;
        int height = info.Height;
        bool wantPreview = previewMaxEdgePx > 0;
        // The scale is the ceiling of the longest edge divided by the limit, and is at least 1.
        // For example, 10000x6000 with a limit of 1024 gives 10000/1024 = 9.77, so a scale of 10
        // and a 1000x600 preview. Floor division drops any partial block at the right and bottom
        // edges.
        int scale = wantPreview
            ? Math.Max(1, (int)Math.Ceiling(Math.Max(width, height) / (double)previewMaxEdgePx))
            : 0;
        int previewWidth = wantPreview ? Math.Max(1, width / scale) : 0;
        int previewHeight = wantPreview ? Math.Max(1, height / scale) : 0;
        // Holds running R, G and B totals for each preview column in the preview row being built.
        // It is cleared after each block of scale rows.
        long[]? sums = wantPreview ? new long[previewWidth * 3L] : null;
        byte[]? previewBytes = wantPreview ? new byte[(long)previewWidth * previewHeight * 3] : null;
        int rowsInBlock = 0;    // native rows accumulated into the current preview row
        int previewRow = 0;

        try
        {
            // The row table is built only for RLE composites, so it is null for raw data.
            long[]? rowOffsets = null;
            int[]? rowLengths = null;
            if (info.Compression == 1 &&
                !TryReadRleRowTable(filePath, info, out rowOffsets, out rowLengths)) return false;

            // One stream per channel lets each channel's rows be read at that stream's own
            // position and through its own buffer. The finally block disposes the streams already
            // opened, even if opening a later one throws.
            FileStream[] streams = new FileStream[3];
            try
            {
                for (int c = 0; c < 3; c++)
                {
                    streams[c] = new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        StreamBufferSize,
                        FileOptions.SequentialScan);
                }

                using FileStream destination = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    StreamBufferSize);
                byte[][] planes = new byte[3][];
                for (int c = 0; c < 3; c++) planes[c] = new byte[width];
                // PackBits can grow a row of width bytes to about width + width/128 bytes, so this
                // size covers any valid row. Longer encoded lengths are rejected before they are
                // read.
                byte[] packed = new byte[Math.Max(width * 2 + 2, width + 16)];
                // A length of 0 marks a row too wide for a single array; a width of 0 also ends up
                // here, and both return false.
                byte[] nativeRow = new byte[(long)width * 3 <= int.MaxValue ? width * 3 : 0];
                if (nativeRow.Length == 0) return false;
                long channelBytes = (long)width * height;
                // Gives about 100 progress reports. Heights under 200 use a step of 1, so every
                // row reports.
                int progressStep = Math.Max(1, height / 100);

                for (int y = 0; y < height; y++)
                {
                    token.ThrowIfCancellationRequested();
                    for (int c = 0; c < 3; c++)
                    {
                        FileStream input = streams[c];
                        if (info.Compression == 0)
                        {
                            // Raw channel planes follow one another, each width*height bytes long.
                            // For example, with width 4000 and height 3000, row 10 of channel 2
                            // starts 24,000,000 + 40,000 bytes after the data offset.
                            input.Position = info.CompositeDataOffset + c * channelBytes + (long)y * width;
                            if (!TryFill(input, planes[c])) return false;
                            continue;
                        }

                        // Channel-major index matching the table layout: all rows of channel 0
                        // come first, then channel 1, then channel 2.
                        int rowIndex = c * height + y;
                        int encodedLength = rowLengths![rowIndex];
                        // A zero, negative or oversized length is rejected before any read. This
                        // also catches the empty entries left when the file has fewer than three
                        // channels.
                        if (encodedLength <= 0 || encodedLength > packed.Length) return false;
                        input.Position = rowOffsets![rowIndex];
                        if (!TryFill(input, packed.AsSpan(0, encodedLength))) return false;
                        if (!TryUnpackBits(packed.AsSpan(0, encodedLength), planes[c])) return false;
                    }

                    // Interleaves the three planar rows into RGB triplets.
                    for (int x = 0; x < width; x++)
                    {
                        int pixel = x * 3;
                        nativeRow[pixel] = planes[0][x];
                        nativeRow[pixel + 1] = planes[1][x];
                        nativeRow[pixel + 2] = planes[2][x];
                    }
                    // The destination is headerless row-major RGB24 data: width*3 bytes per row,
                    // with height rows in order.
                    destination.Write(nativeRow);

                    // Box-average the current row into the preview. Columns past the last whole
                    // block stay unsummed.
                    if (sums is not null && previewRow < previewHeight)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            int column = x / scale;
                            if (column >= previewWidth) break;
                            int o = column * 3;
                            sums[o] += planes[0][x];
                            sums[o + 1] += planes[1][x];
                            sums[o + 2] += planes[2][x];
                        }
                        // After scale rows have been summed, each total is divided by the block
                        // area. For example, with scale 10 each total covers 100 samples and is
                        // divided by 100.
                        if (++rowsInBlock == scale)
                        {
                            long area = (long)scale * scale;
                            long outBase = (long)previewRow * previewWidth * 3;
                            for (int i = 0; i < sums.Length; i++)
                            {
                                previewBytes![outBase + i] = (byte)Math.Clamp(sums[i] / area, 0, 255);
                                sums[i] = 0;
                            }
                            rowsInBlock = 0;
                            previewRow++;
                        }
                    }

                    if (progress is not null && y % progressStep == 0)
                        progress.Report((double)y / height);
                }

                progress?.Report(1.0);
                // The preview uses only completed rows. A very wide, short image, such as 10000x5
                // at a limit of 1024 (scale 10), never completes a block, so the call returns true
                // with a null preview.
                if (previewBytes is not null && previewRow > 0)
                {
                    BitmapSource built = BitmapSource.Create(
                        previewWidth,
                        previewRow,
                        96,
                        96,
                        PixelFormats.Rgb24,
                        palette: null,
                        previewBytes,
                        previewWidth * 3);
                    built.Freeze();
                    preview = built;
                }
                return true;
            }
            finally
            {
                foreach (FileStream? stream in streams) stream?.Dispose();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Downsampled composite read directly from a raw or RLE-compressed Photoshop composite. One
    /// source row per output row is read and decoded independently, then box-averaged
    /// horizontally into an RGB image whose longest edge does not exceed the requested size.
    /// </summary>
    public static BitmapSource? TryReadDownsampledComposite(
        string filePath,
        PhotoshopCompositeInfo info,
        int maxEdgePx,
        CancellationToken token = default)
    {
        if (!info.CanStreamComposite || maxEdgePx <= 0) return null;
        int width = info.Width;
        int height = info.Height;
        // Uses the same scale rule as the streaming preview. Vertically, only the first row of
        // each block is read; horizontally, each block of columns is averaged.
        int scale = Math.Max(1, (int)Math.Ceiling(Math.Max(width, height) / (double)maxEdgePx));
        int outputWidth = Math.Max(1, width / scale);
        int outputHeight = Math.Max(1, height / scale);
        try
        {
            long[]? rowOffsets = null;
            int[]? rowLengths = null;
            if (info.Compression == 1 &&
                !TryReadRleRowTable(filePath, info, out rowOffsets, out rowLengths)) return null;

            FileStream[] streams = new FileStream[3];
            try
            {
                for (int c = 0; c < 3; c++)
                {
                    streams[c] = new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 65536);
                }

                // This one row buffer is reused for every channel, since each channel is reduced
                // into the output before the next is read.
                byte[] row = new byte[width];
                byte[] packed = new byte[Math.Max(width * 2 + 2, width + 16)];
                byte[] output = new byte[(long)outputWidth * outputHeight * 3];
                long[] sums = new long[outputWidth];
                long channelBytes = (long)width * height;

                for (int oy = 0; oy < outputHeight; oy++)
                {
                    token.ThrowIfCancellationRequested();
                    int y = oy * scale;
                    if (y >= height) break;
                    for (int c = 0; c < 3; c++)
                    {
                        FileStream input = streams[c];
                        if (info.Compression == 0)
                        {
                            input.Position = info.CompositeDataOffset + c * channelBytes + (long)y * width;
                            if (!TryFill(input, row)) return null;
                        }
                        else
                        {
                            int rowIndex = c * height + y;
                            int encodedLength = rowLengths![rowIndex];
                            if (encodedLength <= 0 || encodedLength > packed.Length) return null;
                            input.Position = rowOffsets![rowIndex];
                            if (!TryFill(input, packed.AsSpan(0, encodedLength))) return null;
                            if (!TryUnpackBits(packed.AsSpan(0, encodedLength), row)) return null;
                        }

                        // Sums are per output column for the current channel only, so they are
                        // cleared for every channel of every output row.
                        Array.Clear(sums);
                        for (int x = 0; x < width; x++)
                        {
                            int ox = x / scale;
                            if (ox >= outputWidth) break;
                            sums[ox] += row[x];
                        }
                        // Adding c places this channel's byte at its position within each RGB
                        // triplet, and the triplets advance by ox*3.
                        long outputBase = (long)oy * outputWidth * 3 + c;
                        for (int ox = 0; ox < outputWidth; ox++)
                        {
                            // The block is narrower than scale only when the width is less than
                            // scale. For example, width 5 with scale 10 gives one output column
                            // averaged over 5 pixels.
                            int blockWidth = Math.Min(scale, width - ox * scale);
                            output[outputBase + ox * 3L] = (byte)Math.Clamp(sums[ox] / Math.Max(1, blockWidth), 0, 255);
                        }
                    }
                }

                BitmapSource result = BitmapSource.Create(
                    outputWidth,
                    outputHeight,
                    96,
                    96,
                    PixelFormats.Rgb24,
                    palette: null,
                    output,
                    outputWidth * 3);
                result.Freeze();
                return result;
            }
            finally
            {
                foreach (FileStream? stream in streams) stream?.Dispose();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Returns each composite row's absolute file offset and encoded length for channels 0 to 2,
    /// indexed as channel*height + row.
    /// </summary>
    private static bool TryReadRleRowTable(
        string filePath,
        PhotoshopCompositeInfo info,
        out long[] offsets,
        out int[] lengths)
    {
        offsets = null!;
        lengths = null!;
        // Whether entries are 2 bytes (PSD) or 4 bytes (PSB) is decided by the file extension, not
        // by the parsed header.
        bool psb = Path.GetExtension(filePath).Equals(".psb", StringComparison.OrdinalIgnoreCase);
        int lengthSize = psb ? 4 : 2;
        long rowCount = (long)info.Channels * info.Height;
        long tableBytes = rowCount * lengthSize;
        // Defensive ceiling against hostile dimensions before allocation.
        if (rowCount > 64_000_000) return false;

        using FileStream stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            StreamBufferSize,
            FileOptions.SequentialScan);
        // The whole table must fit between the composite offset and the end of the file before the
        // buffer is allocated.
        if (info.CompositeDataOffset < 0 || tableBytes > stream.Length - info.CompositeDataOffset) return false;
        stream.Position = info.CompositeDataOffset;
        byte[] table = new byte[tableBytes];
        if (!TryFill(stream, table)) return false;

        // Photoshop stores channel 0 completely, then channel 1, then channel 2. Keep only the
        // RGB channel prefix (alpha/user channels are ignored) with deterministic row indices.
        int retained = 3 * info.Height;
        // The retained entries number 3*height. With fewer than three channels, the trailing
        // entries stay zero, and callers treat them as invalid rows.
        offsets = new long[retained];
        lengths = new int[retained];
        // Row data begins right after the table, and each offset is the previous offset plus the
        // previous row's length. For example, in a 4-channel PSD of height 1000 the table is 8000
        // bytes, and channel 1 row 0 starts after it plus the 1000 channel-0 lengths. Every
        // channel's rows are summed, even though only the first three channels are kept.
        long dataOffset = info.CompositeDataOffset + tableBytes;
        for (long index = 0; index < rowCount; index++)
        {
            int encodedLength = psb
                ? (int)BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan((int)(index * 4)))
                : BinaryPrimitives.ReadUInt16BigEndian(table.AsSpan((int)(index * 2)));
            if (index < retained)
            {
                offsets[index] = dataOffset;
                lengths[index] = encodedLength;
            }
            dataOffset += encodedLength;
        }
        return true;
    }

    /// <summary>
    /// Decodes PackBits until the destination is exactly full. It returns false if the source runs
    /// out or a run would overflow, and ignores source bytes left over at the end.
    /// </summary>
    private static bool TryUnpackBits(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        int s = 0, d = 0;
        while (d < destination.Length)
        {
            if (s >= source.Length) return false;
            sbyte control = unchecked((sbyte)source[s++]);
            if (control >= 0)
            {
                // A control byte of 0 to 127 copies the next control+1 bytes literally, so 0
                // copies one byte and 127 copies 128.
                int count = control + 1;
                if (s + count > source.Length || d + count > destination.Length) return false;
                source.Slice(s, count).CopyTo(destination.Slice(d));
                s += count;
                d += count;
            }
            else if (control != -128)
            {
                // A control byte of -1 to -127 repeats the next byte 1 - control times. For
                // example, 0xFD (-3) writes 4 copies; -128 is skipped as a no-op.
                int count = 1 - control;
                if (s >= source.Length || d + count > destination.Length) return false;
                destination.Slice(d, count).Fill(source[s++]);
                d += count;
            }
        }
        return d == destination.Length;
    }

    private static void ScanImageResources(
        Stream stream,
        long resourcesStart,
        Func<int, long, long, bool> visitor)
    {
        // ResourcesStart is the position of the section's 4-byte length field. The scan end is
        // capped at MaxResourceBlockScanBytes past that field.
        stream.Position = resourcesStart;
        Span<byte> lengthBytes = stackalloc byte[4];
        if (!TryFill(stream, lengthBytes)) return;
        long resourceBytes = BinaryPrimitives.ReadUInt32BigEndian(lengthBytes);
        long end = stream.Position + Math.Min(resourceBytes, MaxResourceBlockScanBytes);

        Span<byte> preamble = stackalloc byte[6];
        // 12 bytes is the smallest possible block: 4 signature bytes, 2 id bytes, a 2-byte empty
        // name and a 4-byte data length.
        while (stream.Position + 12 <= end)
        {
            if (!TryFill(stream, preamble)) return;
            // Every resource block starts with '8BIM'; anything else ends the scan instead of
            // walking trailing garbage.
            if (preamble[0] != '8' || preamble[1] != 'B' || preamble[2] != 'I' || preamble[3] != 'M') return;
            int id = BinaryPrimitives.ReadUInt16BigEndian(preamble[4..]);
            int nameLength = stream.ReadByte();
            if (nameLength < 0) return;
            // Length-prefixed Pascal name, padded to an even total size.
            long nameSkip = nameLength + ((nameLength + 1) % 2 != 0 ? 1 : 0);
            stream.Position += nameSkip;
            if (!TryFill(stream, lengthBytes)) return;
            long dataLength = BinaryPrimitives.ReadUInt32BigEndian(lengthBytes);
            long dataStart = stream.Position;
            // The visitor may move the stream, so the next block's position is recomputed from
            // dataStart. A true result ends the scan.
            if (visitor(id, dataStart, dataLength)) return;
            // Data is padded to an even length. For example, 5 data bytes put the next block 6
            // bytes after dataStart.
            stream.Position = dataStart + dataLength + (dataLength % 2);
        }
    }

    /// <summary>
    /// Payload: big-endian uint format (1 = kJpegRGB, 0 = kRawRGB). Only the JPEG form is
    /// decoded; everything else is rejected. The legacy resource 1033 holds its JPEG in BGR order,
    /// so <paramref name="swapRedBlue"/> swaps it back.
    /// </summary>
    private static BitmapSource? TryReadThumbnailResource(Stream stream, long dataLength, bool swapRedBlue = false)
    {
        // The first big-endian uint32 is the format. The uint32 at offset 20 is the compressed
        // JPEG size, which is clamped to the bytes left in the block.
        const int headerSize = 28; // format through planes inclusive
        if (dataLength <= headerSize) return null;

        Span<byte> header = stackalloc byte[headerSize];
        if (!TryFill(stream, header)) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(header) != 1) return null; // no kJpegRGB

        int jpegBytes = (int)Math.Min(
            BinaryPrimitives.ReadUInt32BigEndian(header[20..]),
            dataLength - headerSize);
        if (jpegBytes <= 0) return null;

        byte[] payload = new byte[jpegBytes];
        if (!TryFill(stream, payload)) return null;

        try
        {
            using MemoryStream memory = new MemoryStream(payload, writable: false);
            // OnLoad decodes all pixels immediately, so disposing the memory stream afterwards
            // does not affect the frame.
            BitmapFrame frame = BitmapFrame.Create(
                memory,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            frame.Freeze();
            if (!swapRedBlue) return frame;

            // The RGB bytes are read back as BGR, which swaps red and blue.
            FormatConvertedBitmap rgb = new FormatConvertedBitmap(frame, PixelFormats.Rgb24, null, 0);
            int stride = rgb.PixelWidth * 3;
            byte[] pixels = new byte[stride * rgb.PixelHeight];
            rgb.CopyPixels(pixels, stride, 0);
            BitmapSource swapped = BitmapSource.Create(
                rgb.PixelWidth, rgb.PixelHeight, 96, 96, PixelFormats.Bgr24, null, pixels, stride);
            swapped.Freeze();
            return swapped;
        }
        catch { return null; }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than requested, so this loops until the span is full. It
    /// returns false if the stream ends first.
    /// </summary>
    private static bool TryFill(Stream stream, Span<byte> buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = stream.Read(buffer[offset..]);
            if (read <= 0) return false;
            offset += read;
        }
        return true;
    }

    /// <summary>
    /// ResourcesStart and IsPsb drive the resource scan and the layer-length size in
    /// TryReadCompositeInfo. The other fields are copied into PhotoshopCompositeInfo or returned as
    /// dimensions.
    /// </summary>
    private readonly record struct PhotoshopHeader(
        int Width,
        int Height,
        int Channels,
        int Depth,
        int ColorMode,
        bool IsPsb,
        long ResourcesStart);
}
