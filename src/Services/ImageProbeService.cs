/*
 * Thin static facade that forwards both file-path and in-memory-bytes probing straight to
 * ImageLoadService.Probe.
 */
namespace Ember.Services;

public static class ImageProbeService
{
    public static Models.ImageProbeInfo Probe(string filePath) => ImageLoadService.Probe(filePath);

    public static Models.ImageProbeInfo Probe(byte[] fileBytes, string extension) =>
        ImageLoadService.Probe(fileBytes, extension);
}
