/*
 * Tests the contract between the app and its panorama page: a file and its panorama metadata
 * become a JSON "load" command, messages sent back by the page are parsed into typed envelopes,
 * and a file is mapped to the image path the page actually loads. SerializeLoad builds the
 * command, serializes it, and parses the text again, so each test checks the JSON the page would
 * receive by its property names.
 */
using System.Text.Json;
using Ember.Infrastructure;
using Ember.Models;
using ImageMagick;
using Xunit;

namespace Ember.Tests;

public class PanoramaHostContractTests
{
    private static JsonElement SerializeLoad(string fileName, PanoramaMetadata metadata, long version)
    {
        // The "pics" folder is joined here, but the URL asserted below carries only the file name,
        // so the folder part never reaches it.
        IPanoramaHostCommand command = PanoramaHostContract.CreateLoadCommand(Path.Combine("pics", fileName), metadata, version);
        return JsonDocument.Parse(PanoramaHostContract.SerializeCommand(command)).RootElement;
    }

    [Fact]
    public void LoadCommandJsonCarriesGpanoCropAndEscapedImageUrl()
    {
        var json = SerializeLoad("a b#1.jpg", new PanoramaMetadata
        {
            ImageWidth = 6000, ImageHeight = 2000,
            FullWidth = 8000, FullHeight = 4000,
            CroppedWidth = 6000, CroppedHeight = 2000, CroppedX = 1000, CroppedY = 900
        }, 7);

        Assert.Equal("load", json.GetProperty("type").GetString());
        // The space and the '#' in "a b#1.jpg" are percent-escaped to %20 and %23, and the version
        // 7 passed in rides along as the v query value.
        Assert.Equal("https://ember-image.local/a%20b%231.jpg?v=7", json.GetProperty("imageUrl").GetString());
        Assert.Equal("a b#1.jpg", json.GetProperty("caption").GetString());
        Assert.Equal(7, json.GetProperty("version").GetInt64());
        var pano = json.GetProperty("panoData");
        Assert.Equal(4000, pano.GetProperty("fullHeight").GetInt32());
        Assert.Equal(1000, pano.GetProperty("croppedX").GetInt32());
        Assert.Equal(900, pano.GetProperty("croppedY").GetInt32());
    }

    [Fact]
    public void LoadCommandWithoutGpanoValuesCentresImageInFullPanorama()
    {
        // Without full-size or crop values, the full width is the image width (4000) and the full
        // height is half of that (2000). The 1800-high image is centred vertically at croppedY =
        // (2000 − 1800) / 2 = 100, with croppedX 0.
        var pano = SerializeLoad("p.jpg", new PanoramaMetadata { ImageWidth = 4000, ImageHeight = 1800, IsManualOverride = true }, 1)
            .GetProperty("panoData");

        Assert.Equal(4000, pano.GetProperty("fullWidth").GetInt32());
        Assert.Equal(2000, pano.GetProperty("fullHeight").GetInt32());
        Assert.Equal(1800, pano.GetProperty("croppedHeight").GetInt32());
        Assert.Equal(0, pano.GetProperty("croppedX").GetInt32());
        Assert.Equal(100, pano.GetProperty("croppedY").GetInt32());
    }

    [Fact]
    public void ParseMessageReadsPageEnvelopesAndRejectsNonObjects()
    {
        var shortcut = PanoramaHostContract.ParseMessage("""{"type":"shortcut","action":"copyPath","version":3}""");
        Assert.Equal(PanoramaHostContract.MessageTypes.Shortcut, shortcut?.Type);
        Assert.Equal(PanoramaHostContract.ShortcutActions.CopyPath, shortcut?.Action);
        Assert.Equal(3, shortcut?.Version);

        // A JSON null version must come back as a null Version rather than 0.
        var state = PanoramaHostContract.ParseMessage(
            """{"type":"state","version":null,"headingDeg":90.5,"zoomLevel":1.25,"autoRotate":true,"canResetView":false}""");
        Assert.Equal(90.5, state?.HeadingDeg);
        Assert.Equal(1.25, state?.ZoomLevel);
        Assert.True(state?.AutoRotate);
        Assert.False(state?.CanResetView);
        Assert.Null(state?.Version);

        // A JSON string is valid JSON but not an object, so it gives null just as unparseable text
        // does; neither case throws.
        Assert.Null(PanoramaHostContract.ParseMessage("\"host-ready\""));
        Assert.Null(PanoramaHostContract.ParseMessage("not json"));
    }

    [Fact]
    public void TiffPanoramaReachesThePageAsAJpegCopyAndOtherFilesAsThemselves()
    {
        var tiff = Path.Combine(TestSupport.NewTempDir(), "pano.tif");
        // Magick.NET writes a real 400×200 TIFF so the conversion below has genuine pixels to
        // read.
        using (var image = new MagickImage(MagickColors.SkyBlue, 400, 200)) image.Write(tiff);

        var page = PanoramaHostContract.GetPageImagePath(tiff);

        Assert.StartsWith(AppPaths.CacheRoot, page);
        // The copy is a JPEG that keeps the source width of 400.
        Assert.Equal((MagickFormat.Jpeg, 400u), (new MagickImageInfo(page).Format, new MagickImageInfo(page).Width));
        // Asking a second time gives the same cached path.
        Assert.Equal(page, PanoramaHostContract.GetPageImagePath(tiff));
        // A path that is not a TIFF comes back unchanged.
        Assert.Equal("pano.jpg", PanoramaHostContract.GetPageImagePath("pano.jpg"));
    }
}
