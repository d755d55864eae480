using System.Text;
using Ember.Models;
using Ember.Services;
using ImageMagick;
using Xunit;

namespace Ember.Tests;

public class PanoramaDetectionTests
{
    private static string Webp(int width, int height, string? projection)
    {
        var path = Path.Combine(TestSupport.NewTempDir(), "pano.webp");
        using var image = new MagickImage(MagickColors.SkyBlue, (uint)width, (uint)height);
        if (projection != null)
            image.SetProfile(new XmpProfile(Encoding.UTF8.GetBytes(
                $"<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                $"<rdf:Description xmlns:GPano=\"http://ns.google.com/photos/1.0/panorama/\" GPano:ProjectionType=\"{projection}\"" +
                $" GPano:FullPanoWidthPixels=\"1200\" GPano:CroppedAreaTopPixels=\"50\" GPano:PoseHeadingDegrees=\"90.5\"/></rdf:RDF></x:xmpmeta>")));
        image.Write(path);
        return path;
    }

    [Fact]
    public void GpanoTagOpensThePanoramaViewerWithItsCropAndPose()
    {
        var path = Webp(600, 200, "equirectangular");

        Assert.Equal(ViewerKind.Panorama, PanoramaDetectionService.ResolveViewerKind(
            new ViewerLaunchRequest(path, false, null, null, false, ImageSortOrder.Date, SortDirection.Ascending, null)));
        Assert.True(PanoramaDetectionService.TryGetMetadata(path, out var metadata));
        // The width and height come from the pixels, 600 x 200, not from the XMP.
        Assert.Equal((600, 200, false, 1200, 50, 90.5), (metadata!.ImageWidth, metadata.ImageHeight, metadata.IsHeuristic,
            metadata.FullWidth, metadata.CroppedY, metadata.PoseHeadingDegrees));
    }

    [Fact]
    public void OtherProjectionsStayFlatAndOnlyLargeTwoToOneImagesAreGuessed()
    {
        var cylinder = Webp(600, 200, "cylindrical");
        Assert.Equal(ViewerKind.Flat, PanoramaDetectionService.ResolveViewerKind(
            new ViewerLaunchRequest(cylinder, false, null, null, false, ImageSortOrder.Date, SortDirection.Ascending, null)));
        // A cylindrical tag is refused even though the image carries GPano crop values.
        Assert.False(PanoramaDetectionService.TryGetMetadata(cylinder, out _));

        Assert.True(PanoramaDetectionService.TryGetMetadata(Webp(2000, 1000, null), out var guessed));
        Assert.True(guessed!.IsHeuristic);
        // Both guesses are 2:1; only 2000 x 1000 passes, so size also decides.
        Assert.False(PanoramaDetectionService.TryGetMetadata(Webp(1600, 800, null), out _));
    }
}
