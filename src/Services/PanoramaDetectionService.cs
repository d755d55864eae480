/*
 * Decides whether an image should open in a panorama viewer and which panorama controls the UI
 * shows. Each public check validates the path and extension, gets pixel dimensions from
 * ImageProbeService, and then weighs three signals: a stored viewer override, embedded GPano XMP
 * metadata, and width/height ratio tests. GPano detection reads at most the first 1 MiB of the
 * file as text and pulls GPano properties out with regexes. Results are cached per path, and an
 * entry is reused only while the file length and last-write time are unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Ember.Models;

namespace Ember.Services;

/// <summary>
/// The default value has all three flags false, which every early exit in GetUiAvailability returns
/// to mean no panorama UI.
/// </summary>
public readonly record struct PanoramaUiAvailability(
    bool CanOpenAsPanorama,
    bool ShowPanoramaPrompt,
    bool ShowBottomChromePanoramaChip);

public static class PanoramaDetectionService
{
    /// <summary>
    /// The ratio window brackets 2:1. For example, 4000x2000 gives 2.0 and passes, while 4000x1900
    /// gives about 2.105 and fails.
    /// </summary>
    private const double MinHeuristicAspect = 1.95;
    private const double MaxHeuristicAspect = 2.05;
    /// <summary>
    /// The heuristic needs at least 2000x1000 pixels, stricter than the manual-offer minimum of
    /// 1200x600 below.
    /// </summary>
    private const int MinHeuristicWidth = 2000;
    private const int MinHeuristicHeight = 1000;

    /// <summary>
    /// Thresholds used by <see cref="GetUiAvailability"/> and <see cref="SupportsManualOverride"/>
    /// to decide whether a manual panorama switch is offered for an image without GPano metadata.
    /// </summary>
    private const double MinManualOfferAspect = 1.95;
    private const double MaxManualOfferAspect = 2.05;
    private const int MinManualOfferWidth = 1200;
    private const int MinManualOfferHeight = 600;

    /// <summary>
    /// GPano XMP stored after the first 1 MiB of the file is not seen, so such a file counts as
    /// untagged.
    /// </summary>
    private const int XmpReadLimitBytes = 1024 * 1024;
    private const int GpanoCacheCapacity = 512;

    /// <summary>
    /// Resolves the viewer to be presented. A <see cref="ViewerLaunchRequest.ForcedViewerKind"/> wins;
    /// otherwise archives open flat, then the persisted mapping applies, then detected panorama metadata.
    /// </summary>
    public static ViewerKind ResolveViewerKind(ViewerLaunchRequest request)
    {
        if (request.ForcedViewerKind.HasValue)
            return request.ForcedViewerKind.Value;

        if (request.IsArchive)
            return ViewerKind.Flat;

        // The override is consulted before metadata, so a stored Flat choice beats an embedded
        // GPano tag.
        if (ViewerOverrideService.TryGetOverride(request.FilePath, out var viewerKind))
            return viewerKind;

        // This probes the file again, and a probe failure yields Flat.
        return TryGetGpanoMetadata(request.FilePath, out _) ? ViewerKind.Panorama : ViewerKind.Flat;
    }

    public static PanoramaUiAvailability GetUiAvailability(
        string filePath,
        ImageProbeInfo? knownProbe = null)
    {
        if (string.IsNullOrWhiteSpace(filePath)
            || !File.Exists(filePath)
            || !SupportsFile(filePath))
        {
            return default;
        }

        ImageProbeInfo probe;
        try
        {
            // A caller-supplied probe is reused only when both dimensions are positive; otherwise
            // the file is probed here.
            probe = knownProbe is { NativeWidth: > 0, NativeHeight: > 0 }
                ? knownProbe
                : ImageProbeService.Probe(filePath);
        }
        catch
        {
            return default;
        }

        if (probe.NativeWidth <= 0 || probe.NativeHeight <= 0)
            return default;

        var hasOverride = ViewerOverrideService.TryGetOverride(filePath, out var overrideKind);
        var hasGpanoTag = TryReadGpanoMetadata(filePath, probe, out _);

        // Without a GPano tag or a roughly 2:1 image of at least 1200x600, all flags stay false,
        // even when an override to Panorama is stored.
        var manualOfferEligible = hasGpanoTag || IsManualOfferCandidate(probe.NativeWidth, probe.NativeHeight);
        if (!manualOfferEligible)
            return default;

        // The prompt needs a GPano tag and no stored override, of either kind.
        var showPrompt = !hasOverride && hasGpanoTag;
        // For example, an untagged 1600x800 image with no override can be opened as a panorama but
        // shows no chip, because it is below the 2000x1000 heuristic minimum.
        var showChip = hasGpanoTag
                       || IsLikelyEquirectangular(probe.NativeWidth, probe.NativeHeight)
                       || (hasOverride && overrideKind == ViewerKind.Panorama);

        return new PanoramaUiAvailability(manualOfferEligible, showPrompt, showChip);
    }

    /// <summary>
    /// Applies the same eligibility test as CanOpenAsPanorama, but always probes the file afresh.
    /// </summary>
    public static bool SupportsManualOverride(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)
            || !File.Exists(filePath)
            || !SupportsFile(filePath))
        {
            return false;
        }

        ImageProbeInfo probe;
        try
        {
            probe = ImageProbeService.Probe(filePath);
        }
        catch
        {
            return false;
        }

        if (probe.NativeWidth <= 0 || probe.NativeHeight <= 0)
            return false;

        if (TryReadGpanoMetadata(filePath, probe, out _))
            return true;

        return IsManualOfferCandidate(probe.NativeWidth, probe.NativeHeight);
    }

    /// <summary>
    /// Prompt appears only for embedded GPano equirectangular metadata, and never when the file
    /// already has a stored viewer override.
    /// </summary>
    public static bool ShouldShowFlatViewerPrompt(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)
            || !File.Exists(filePath)
            || !SupportsFile(filePath))
        {
            return false;
        }

        if (ViewerOverrideService.TryGetOverride(filePath, out _))
            return false;

        // Only the GPano tag counts here; a 2:1 ratio alone never triggers the prompt.
        return TryGetGpanoMetadata(filePath, out _);
    }

    /// <summary>
    /// The sources are tried in order: GPano tag, then aspect heuristic, then a stored Panorama
    /// override. File.Exists returns false for a null or empty path, so no separate null check is
    /// needed.
    /// </summary>
    public static bool TryGetMetadata(string filePath, out PanoramaMetadata? metadata)
    {
        metadata = null;

        if (!File.Exists(filePath) || !SupportsFile(filePath))
            return false;

        ImageProbeInfo probe;
        try
        {
            probe = ImageProbeService.Probe(filePath);
        }
        catch
        {
            return false;
        }

        if (probe.NativeWidth <= 0 || probe.NativeHeight <= 0)
            return false;

        if (TryReadGpanoMetadata(filePath, probe, out metadata))
            return true;

        // Heuristic metadata carries only the probed dimensions and leaves all GPano fields null.
        if (IsLikelyEquirectangular(probe.NativeWidth, probe.NativeHeight))
        {
            metadata = new PanoramaMetadata
            {
                ImageWidth = probe.NativeWidth,
                ImageHeight = probe.NativeHeight,
                IsHeuristic = true
            };
            return true;
        }

        // Because GPano and the heuristic are checked first, a stored Flat override does not stop
        // this method from returning metadata.
        if (ViewerOverrideService.TryGetOverride(filePath, out var viewerKind)
            && viewerKind == ViewerKind.Panorama)
        {
            metadata = new PanoramaMetadata
            {
                ImageWidth = probe.NativeWidth,
                ImageHeight = probe.NativeHeight,
                IsHeuristic = false,
                IsManualOverride = true
            };
            return true;
        }

        return false;
    }

    private static readonly string[] SupportedExtensions =
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".webp",
        ".tif",
        ".tiff"
    };

    /// <summary>
    /// A path with no extension gives an empty string, which matches no entry. Case is ignored, so
    /// "IMG.JPG" is accepted.
    /// </summary>
    private static bool SupportsFile(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        return Array.Exists(SupportedExtensions, candidate => string.Equals(candidate, ext, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsLikelyEquirectangular(int width, int height)
    {
        if (width < MinHeuristicWidth || height < MinHeuristicHeight)
            return false;

        // For example, 2048/1024 = 2.0 passes, and 2100/1000 = 2.1 fails the upper bound.
        var aspect = (double)width / height;
        return aspect is >= MinHeuristicAspect and <= MaxHeuristicAspect;
    }

    private static bool IsManualOfferCandidate(int width, int height)
    {
        if (width < MinManualOfferWidth || height < MinManualOfferHeight)
            return false;

        var aspect = (double)width / height;
        return aspect is >= MinManualOfferAspect and <= MaxManualOfferAspect;
    }

    /// <summary>
    /// Used by callers that have no probe yet; it gets one and then goes through the cached reader.
    /// </summary>
    private static bool TryGetGpanoMetadata(string filePath, out PanoramaMetadata? metadata)
    {
        metadata = null;

        ImageProbeInfo probe;
        try
        {
            probe = ImageProbeService.Probe(filePath);
        }
        catch
        {
            return false;
        }

        if (probe.NativeWidth <= 0 || probe.NativeHeight <= 0)
            return false;

        return TryReadGpanoMetadata(filePath, probe, out metadata);
    }

    private static bool TryReadGpanoMetadata(string filePath, ImageProbeInfo probe, out PanoramaMetadata? metadata)
    {
        metadata = null;

        long length;
        DateTime lastWriteUtc;
        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists) return false;
            length = info.Length;
            lastWriteUtc = info.LastWriteTimeUtc;
        }
        catch { return false; }

        // A hit counts only if length and last-write time both match, so rewriting the file forces
        // a re-read. A cached null Metadata means the file was read and found untagged.
        if (GpanoCache.TryGetValue(filePath, out var hit)
            && hit.Length == length
            && hit.LastWriteUtc == lastWriteUtc)
        {
            if (hit.Metadata is null) return false;
            metadata = hit.Metadata;
            return true;
        }

        // The result is tri-state: null means the file could not be read, false means untagged or
        // not equirectangular, and true means metadata was built.
        var found = ReadGpanoMetadataUncached(filePath, probe, out metadata);
        // A file that could not be read is not cached as untagged, so the next check reads it again.
        if (found is null)
            return false;

        // At capacity the whole cache is emptied, not just one entry.
        if (GpanoCache.Count >= GpanoCacheCapacity) GpanoCache.Clear();
        GpanoCache[filePath] = new GpanoCacheEntry(length, lastWriteUtc, found == true ? metadata : null);

        return found == true;
    }

    private static bool? ReadGpanoMetadataUncached(string filePath, ImageProbeInfo probe, out PanoramaMetadata? metadata)
    {
        metadata = null;

        string xmpText;
        try
        {
            using var stream = File.OpenRead(filePath);
            // The buffer size is capped at 1 MiB, so the cast to int cannot overflow. Only the
            // bytes actually returned by the single Read are decoded.
            var buffer = new byte[(int)Math.Min(stream.Length, XmpReadLimitBytes)];
            var read = stream.Read(buffer, 0, buffer.Length);
            // Latin-1 maps every byte to one character, so binary image data decodes without error
            // and ASCII XMP markup stays intact.
            xmpText = Encoding.Latin1.GetString(buffer, 0, read);
        }
        catch
        {
            return null;
        }

        // A cheap substring test that skips the regex work for files with no GPano prefix
        // anywhere.
        if (!xmpText.Contains("GPano:", StringComparison.OrdinalIgnoreCase))
            return false;

        var projectionType = GetXmpValue(xmpText, "ProjectionType");
        // A missing projection type, or any value other than equirectangular, makes the file count
        // as untagged, and that result is cached.
        if (!string.Equals(projectionType, "equirectangular", StringComparison.OrdinalIgnoreCase))
            return false;

        // ImageWidth and ImageHeight come from the probe, not the XMP. Each optional GPano field
        // is null when it is absent or fails to parse.
        metadata = new PanoramaMetadata
        {
            ImageWidth = probe.NativeWidth,
            ImageHeight = probe.NativeHeight,
            IsHeuristic = false,
            ProjectionType = projectionType ?? "equirectangular",
            FullWidth = TryParseInt(GetXmpValue(xmpText, "FullPanoWidthPixels")),
            FullHeight = TryParseInt(GetXmpValue(xmpText, "FullPanoHeightPixels")),
            CroppedWidth = TryParseInt(GetXmpValue(xmpText, "CroppedAreaImageWidthPixels")),
            CroppedHeight = TryParseInt(GetXmpValue(xmpText, "CroppedAreaImageHeightPixels")),
            CroppedX = TryParseInt(GetXmpValue(xmpText, "CroppedAreaLeftPixels")),
            CroppedY = TryParseInt(GetXmpValue(xmpText, "CroppedAreaTopPixels")),
            PoseHeadingDegrees = TryParseDouble(GetXmpValue(xmpText, "PoseHeadingDegrees")),
            PosePitchDegrees = TryParseDouble(GetXmpValue(xmpText, "PosePitchDegrees")),
            PoseRollDegrees = TryParseDouble(GetXmpValue(xmpText, "PoseRollDegrees"))
        };

        return true;
    }

    /// <summary>
    /// Tries the attribute form first, e.g. GPano:ProjectionType="equirectangular", which must be
    /// non-empty and cannot contain quotes. It then tries the element form
    /// &lt;GPano:Name&gt;value&lt;/GPano:Name&gt;, where Singleline lets the value span lines and
    /// the lazy match stops at the first closing tag.
    /// </summary>
    private static string? GetXmpValue(string xmp, string propertyName)
    {
        var attributePattern = "GPano:" + Regex.Escape(propertyName) + "\\s*=\\s*\"(?<value>[^\"]+)\"";
        var attributeMatch = Regex.Match(xmp, attributePattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (attributeMatch.Success)
            return attributeMatch.Groups["value"].Value.Trim();

        var elementPattern = $"<GPano:{Regex.Escape(propertyName)}>(?<value>.*?)</GPano:{Regex.Escape(propertyName)}>";
        var elementMatch = Regex.Match(xmp, elementPattern, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return elementMatch.Success ? elementMatch.Groups["value"].Value.Trim() : null;
    }

    /// <summary>
    /// Parsing uses the invariant culture: "4000" gives 4000, while "4,000" or an empty value gives
    /// null.
    /// </summary>
    private static int? TryParseInt(string? value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Accepts signs, decimals and exponents in invariant form, e.g. "-12.5" gives -12.5.
    /// </summary>
    private static double? TryParseDouble(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Keys ignore case, so two paths that differ only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GpanoCacheEntry> GpanoCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Length and LastWriteUtc are the freshness stamp checked on every lookup.
    /// </summary>
    private sealed record GpanoCacheEntry(long Length, DateTime LastWriteUtc, PanoramaMetadata? Metadata);
}
