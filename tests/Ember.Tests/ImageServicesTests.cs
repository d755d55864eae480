using System.IO.Compression;
using System.Text;
using Ember.Models;
using Ember.Services;
using Xunit;

namespace Ember.Tests;

public class ImageServicesTests
{
    /// <summary>
    /// A PNG signature, one tEXt chunk per pair and IEND; the reader skips CRCs, so they are zero.
    /// </summary>
    private static byte[] Png(params (string Key, string Value)[] texts)
    {
        var ms = new MemoryStream();
        ms.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            // PNG chunk lengths are 4-byte big-endian and count only the data.
            ms.Write([(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length]);
            ms.Write(Encoding.ASCII.GetBytes(type));
            ms.Write(data);
            ms.Write(new byte[4]);
        }
        foreach (var (key, value) in texts)
            Chunk("tEXt", Encoding.Latin1.GetBytes(key + "\0" + value));
        Chunk("IEND", []);
        return ms.ToArray();
    }

    /// <summary>
    /// A JPEG holding only an APP1 Exif segment: IFD0 points to a sub-IFD with DateTimeOriginal.
    /// </summary>
    private static byte[] JpegTakenAt(string exifDate)
    {
        var tiff = new MemoryStream();
        var w = new BinaryWriter(tiff);
        w.Write("II*\0"u8); w.Write(8);
        w.Write((short)1); w.Write(unchecked((short)0x8769)); w.Write((short)4); w.Write(1); w.Write(26); w.Write(0);
        // ASCII with count 20: a 19-character Exif date plus its NUL. Its offset 44 is 26 + 2 + 12
        // + 4, right after the sub-IFD, so only a 19-character date lands where the entry points.
        w.Write((short)1); w.Write(unchecked((short)0x9003)); w.Write((short)2); w.Write(20); w.Write(44); w.Write(0);
        w.Write(Encoding.ASCII.GetBytes(exifDate + "\0"));
        // The APP1 length counts its own 2 bytes, the 6-byte Exif header and the TIFF block, but
        // not the marker.
        var length = 2 + 6 + (int)tiff.Length;
        return [0xFF, 0xD8, 0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. tiff.ToArray(), 0xFF, 0xD9];
    }

    [Fact]
    public void AiRecipeIsReadFromA1111AndComfyUiPngText()
    {
        // The settings line is split on commas, yet the quoted model keeps its comma as "sd, xl".
        // The seed comes back as text.
        var a1111 = AiMetadataService.TryRead(Png(("parameters",
            "a red fox\nNegative prompt: blurry\nSteps: 20, Sampler: Euler a, CFG scale: 7.5, Seed: 42, Model: \"sd, xl\"")), "fox.png");
        Assert.NotNull(a1111);
        Assert.Equal(AiGenerationSource.Automatic1111, a1111.Source);
        Assert.Equal(("a red fox", "blurry", 20, 7.5, "42", "Euler a", "sd, xl"),
            (a1111.Prompt, a1111.NegativePrompt, a1111.Steps, a1111.CfgScale, a1111.Seed, a1111.Sampler, a1111.Model));

        // The sampler's positive and negative inputs name nodes 6 and 7, so the prompt texts are
        // reached through those links, not by node order.
        const string graph = """
            {"3":{"class_type":"KSampler","inputs":{"seed":7,"steps":30,"cfg":6,"sampler_name":"dpmpp_2m","positive":["6",0],"negative":["7",0]}},
             "4":{"class_type":"CheckpointLoaderSimple","inputs":{"ckpt_name":"model.safetensors"}},
             "6":{"class_type":"CLIPTextEncode","inputs":{"text":"a castle"}},
             "7":{"class_type":"CLIPTextEncode","inputs":{"text":"fog"}}}
            """;
        var comfy = AiMetadataService.TryRead(Png(("prompt", graph)), "castle.png");
        Assert.NotNull(comfy);
        Assert.Equal((AiGenerationSource.ComfyUI, "a castle", "fog", 30, "7", "model.safetensors"),
            (comfy.Source, comfy.Prompt, comfy.NegativePrompt, comfy.Steps, comfy.Seed, comfy.Model));
    }

    [Fact]
    public void AiRecipeIsAbsentFromAPlainPng()
    {
        var path = Path.Combine(TestSupport.NewTempDir(), "plain.png");
        File.WriteAllBytes(path, Png(("Software", "paint")));
        // A PNG whose only text chunk is unrelated gives null, here through the path overload.
        Assert.Null(AiMetadataService.TryRead(path));
    }

    [Fact]
    public void ArchiveListsAndExtractsImageEntriesOnly()
    {
        var path = Path.Combine(TestSupport.NewTempDir(), "book.cbz");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // A backslash entry name, a forward slash name and one non-image entry.
            foreach (var (name, text) in new[] { ("readme.txt", "x"), ("pages\\001.jpg", "one"), ("pages/002.png", "two") })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        var entries = ArchiveService.ListImageEntries(path);
        // Keys count image entries only, so readme.txt takes no index and arc_1 is the second
        // image.
        Assert.Equal(["arc_0", "arc_1"], entries.Select(e => e.Key));
        Assert.Equal("pages/001.jpg", entries[0].EntryPath);
        Assert.Equal("two", Encoding.ASCII.GetString(ArchiveService.ExtractEntry(path, ArchiveService.ParseEntryIndex("arc_1"))!));

        using var session = ArchiveService.OpenSession(path);
        // Only two images exist, so index 2 is out of range and gives null.
        Assert.Null(session.ExtractEntry(2));
        // "one" is 3 bytes, over the 2-byte limit, so nothing is returned.
        Assert.Null(session.ExtractEntry(0, maxBytes: 2));
        // The out folder does not exist yet, so the extraction must create it.
        var dest = Path.Combine(Path.GetDirectoryName(path)!, "out", "p.jpg");
        Assert.True(session.ExtractEntryToFile(0, dest));
        Assert.Equal("one", File.ReadAllText(dest));
    }

    [Fact]
    public void NavigationWrapsAndDateSortIsRefinedByExifDate()
    {
        var folder = TestSupport.NewTempDir();
        string Write(string name, byte[] bytes, int year)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, bytes);
            File.SetLastWriteTime(path, new DateTime(year, 1, 1));
            return path;
        }
        // File times order the files c (2019), a (2020), b (2021); the Exif dates reverse a and b,
        // and c has none.
        var a = Write("a.jpg", JpegTakenAt("2001:02:03 04:05:06"), 2020);
        var b = Write("b.jpg", JpegTakenAt("1999:01:01 00:00:00"), 2021);
        var c = Write("c.jpg", [0xFF, 0xD8, 0xFF, 0xD9], 2019);

        using var navigation = new ImageNavigationService(folder);
        Assert.Equal([c, a, b], navigation.Files);
        // An upper-case path still matches, so the lookup ignores case.
        Assert.True(navigation.NavigateTo(b.ToUpperInvariant()));
        // From the last file, Next wraps to the first and Previous wraps back.
        Assert.Equal(c, navigation.Next());
        Assert.Equal(b, navigation.Previous());

        navigation.RefineSortWithExif(CancellationToken.None);
        // b (1999) and a (2001) by Exif; c keeps its 2019 file time and goes last. The current
        // file b moves to the front, and the index follows it to 0.
        Assert.Equal([b, a, c], navigation.Files);
        Assert.Equal(0, navigation.CurrentIndex);
        Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), ImageMetadataService.GetImageInfo(a, includeRating: false).DateTaken);
    }
}
