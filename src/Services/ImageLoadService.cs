/*
 * Routes image decoding: it probes files or in-memory bytes for native size and a capability
 * profile, then chooses among TIFF level loads, native full-resolution loads, streaming libvips
 * loads and downsampled previews, based on the requested target edge and page. Around those paths
 * it keeps process-wide state: libvips cache ceilings, a Ghostscript installation found on demand
 * and handed to Magick.NET, Magick's temp directory and memory cap, one active original-to-proxy
 * path swap, and per-file RAW decode overrides. Each LoadRasterLevel call first clears the pending
 * colour and RAW diagnostics. Decoders record new ones, and CreateRasterLoadResult takes them into
 * the result, so diagnostics always describe the latest load. Ghostscript discovery runs under a
 * lock and is cached only after it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;
using MetadataExtractor.Formats;
using MetadataExtractor.Formats.Exif;
using ImageMagick;
using NetVips;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using ColorSpace = ImageMagick.ColorSpace;
using Ember.Infrastructure;
using Ember.Models;

namespace Ember.Services;

/// <summary>
/// Central image-decode entry points for Ember.
/// </summary>
public static partial class ImageLoadService
{
    // ---------------------------------------------------------------------
    // Tunables
    // ---------------------------------------------------------------------

    const double NativeLoadThresholdRatio = 0.92;

    /// <summary>Files at or above this pixel count are flagged <see cref="Ember.Models.ImageProbeInfo.IsVeryLargeByPixels"/>.</summary>
    const long VeryLargePixelThreshold = 120_000_000L;

    /// <summary>Files at or above this byte count are flagged <see cref="Ember.Models.ImageProbeInfo.IsVeryLargeByFileSize"/>.</summary>
    const long VeryLargeFileSizeThresholdBytes = 256L * 1024 * 1024;

    /// <summary>libvips operation cache memory ceiling.</summary>
    const ulong VipsCacheMaxMemBytes = 128UL * 1024 * 1024;

    /// <summary>libvips operation cache entry ceiling.</summary>
    const int VipsCacheMaxOperations = 128;

    /// <summary>libvips operation cache open-file ceiling.</summary>
    const int VipsCacheMaxOpenFiles = 32;

    const ushort NikonNefCompressionHighEfficiency = 13;
    const ushort NikonNefCompressionHighEfficiencyStar = 14;
    const int NikonMakerNoteCompressionInfoTag = 81;
    const int NikonMakerNoteCompressionOffset = 10;
    const int NikonDecodeComparisonSize = 96;
    const double NikonDecodeCorrelationThreshold = 0.2;
    const double NikonDecodeMinEdgeEnergy = 6d;

    const uint DcxMagic = 987654321u;
    const int DcxOffsetTableEntries = 1024;
    const int DcxHeaderBytes = 4100;

    /// <summary>
    /// Carried by the GhostscriptDependencyException that EnsureGhostscriptAvailable throws, so the
    /// caller can offer the user a download page.
    /// </summary>
    const string GhostscriptDownloadUrl = "https://ghostscript.com/releases/gsdnld.html";

    /// <summary>
    /// EXIF tag numbers for DNG fields; HasDngProfileToneCurve looks the first one up in IFD0.
    /// </summary>
    const int TagDngProfileToneCurve = 50940;
    const int TagDngDefaultCropSize = 50720;

    const int ShellInstantPreviewRequestPx = 2560;
    const int MinInstantPreviewEdgePx = 128;
    const int GoodInstantPreviewEdgePx = 1024;
    const int MinUsableRawDecodePx = 32;
    const int MinEmbeddedPreviewLongEdgePx = 1024;
    const double MinUnknownCameraPreviewCoverage = 0.5;

    const double PQ_m1 = 0.1593017578125;
    const double PQ_m2 = 78.84375;
    const double PQ_c1 = 0.8359375;
    const double PQ_c2 = 18.8515625;
    const double PQ_c3 = 18.6875;

    /// <summary>
    /// Set after the first ConfigureVipsRuntime call even if libvips failed to load, so a failed
    /// configuration is not retried on later calls.
    /// </summary>
    static bool _vipsRuntimeConfigured;
    /// <summary>
    /// Bin and font directories that last configured Magick.NET successfully; read and written only
    /// under GhostscriptSync, and reset to null whenever lookup or configuration fails.
    /// </summary>
    static string? _ghostscriptDirectory;
    static string? _ghostscriptFontDirectory;
    static int _byteDecodeStaleCleanupDone;

    // ---------------------------------------------------------------------
    // libvips cache
    // ---------------------------------------------------------------------

    /// <summary>
    /// Apply NetVips cache ceilings once at startup — libvips globals, not per-decode
    /// settings.
    /// </summary>
    public static void ConfigureVipsRuntime()
    {
        // Checked before the try and set after it whatever the outcome, so this is a one-shot
        // call.
        if (_vipsRuntimeConfigured)
            return;

        try
        {
            NetVips.Cache.MaxMem = VipsCacheMaxMemBytes;
            NetVips.Cache.Max = VipsCacheMaxOperations;
            NetVips.Cache.MaxFiles = VipsCacheMaxOpenFiles;
        }
        catch
        {
            // libvips not loadable: the decoders themselves report the error when used.
        }

        _vipsRuntimeConfigured = true;
    }

    /// <summary>
    /// Drop libvips' reusable cache (which holds open source-file handles) and re-arm
    /// the limits.
    /// </summary>
    public static void ReleaseCachedFileHandles()
    {
        // Zeroing all three ceilings makes libvips drop its cached operations and the source-file
        // handles they keep open, so those files can be moved or deleted.
        try
        {
            NetVips.Cache.Max = 0;
            NetVips.Cache.MaxFiles = 0;
            NetVips.Cache.MaxMem = 0;
        }
        catch
        {
            // libvips not loadable: nothing to release.
        }
        finally
        {
            // The finally restores the startup ceilings even if zeroing threw partway, so caching
            // resumes for later decodes.
            try
            {
                NetVips.Cache.MaxMem = VipsCacheMaxMemBytes;
                NetVips.Cache.Max = VipsCacheMaxOperations;
                NetVips.Cache.MaxFiles = VipsCacheMaxOpenFiles;
            }
            catch
            {
                // libvips not loadable.
            }
        }
    }

    static bool RequiresGhostscript(string extension) => GhostscriptFormats.Contains(extension);

    static void EnsureGhostscriptAvailable(string extension)
    {
        // Formats outside GhostscriptFormats return at once, so callers can run this check before
        // any decode.
        if (!RequiresGhostscript(extension))
            return;

        if (EnsureGhostscriptConfigured())
            return;

        // Builds the display name from the extension: ".eps" becomes "EPS", which goes into the
        // exception message alongside the download URL.
        var format = extension.TrimStart('.').ToUpperInvariant();
        throw new GhostscriptDependencyException(
            $"Opening {format} files requires Ghostscript. Install it and try again.",
            GhostscriptDownloadUrl);
    }

    static bool EnsureGhostscriptConfigured()
    {
        // The lock serialises discovery and the static cache, so concurrent decodes don't both
        // scan the registry and disk or interleave Magick.NET configuration.
        lock (GhostscriptSync)
        {
            // Fast path: the cached directory is reused while it still exists, and it is reapplied
            // to Magick.NET on every call. If it has been removed, a fresh search runs.
            if (!string.IsNullOrWhiteSpace(_ghostscriptDirectory) && Directory.Exists(_ghostscriptDirectory))
                return ApplyGhostscriptConfiguration(_ghostscriptDirectory, _ghostscriptFontDirectory);

            // Clearing the cache on failure makes the next call search again, so a Ghostscript
            // installed while the app runs is found on the next open.
            if (!TryFindGhostscriptInstallation(out var installation))
            {
                _ghostscriptDirectory = null;
                _ghostscriptFontDirectory = null;
                return false;
            }

            // A candidate that Magick.NET rejects counts as no installation; the search does not
            // go on to later candidates.
            if (!ApplyGhostscriptConfiguration(installation.BinDirectory, installation.FontDirectory))
            {
                _ghostscriptDirectory = null;
                _ghostscriptFontDirectory = null;
                return false;
            }

            // Cached only after Magick.NET accepted the directories.
            _ghostscriptDirectory = installation.BinDirectory;
            _ghostscriptFontDirectory = installation.FontDirectory;
            return true;
        }
    }

    static bool ApplyGhostscriptConfiguration(string binDirectory, string? fontDirectory)
    {
        // Any exception from Magick.NET becomes false, which EnsureGhostscriptConfigured turns
        // into a cleared cache.
        try
        {
            MagickNET.SetGhostscriptDirectory(binDirectory);
            // A null, blank or missing font directory is skipped, and only the bin directory is
            // configured.
            if (!string.IsNullOrWhiteSpace(fontDirectory) && Directory.Exists(fontDirectory))
                MagickNET.SetGhostscriptFontDirectory(fontDirectory);
            return true;
        }
        catch
        {
            return false;
        }
    }

    static bool TryFindGhostscriptInstallation(out GhostscriptInstallation installation)
    {
        // Candidates are checked lazily in enumeration order. The first whose directory holds
        // gsdll64.dll or gsdll32.dll wins, and the remaining sources are never enumerated.
        foreach (var candidate in EnumerateGhostscriptInstallations())
        {
            if (TryCreateGhostscriptInstallation(candidate.BinDirectory, candidate.FontDirectory, out installation))
                return true;
        }

        installation = default;
        return false;
    }

    static IEnumerable<GhostscriptInstallation> EnumerateGhostscriptInstallations()
    {
        // Order of preference is registry entries, then Program Files gs folders, then every PATH
        // entry. Because the iterators are lazy, a later source is read only when the earlier ones
        // yield nothing valid.
        foreach (var installation in EnumerateGhostscriptRegistryInstallations())
            yield return installation;

        foreach (var installation in EnumerateGhostscriptCommonInstallations())
            yield return installation;

        foreach (var installation in EnumerateGhostscriptPathInstallations())
            yield return installation;
    }

    static IEnumerable<GhostscriptInstallation> EnumerateGhostscriptRegistryInstallations()
    {
        // Native and WOW6432Node views, under both the plain and the vendor-prefixed key names,
        // are tried in this order.
        string[] rootKeys =
        [
            @"SOFTWARE\GPL Ghostscript",
            @"SOFTWARE\WOW6432Node\GPL Ghostscript",
            @"SOFTWARE\Artifex\GPL Ghostscript",
            @"SOFTWARE\WOW6432Node\Artifex\GPL Ghostscript"
        ];

        foreach (var rootKey in rootKeys)
        {
            // Read from HKEY_LOCAL_MACHINE; a key that is absent opens as null and is skipped.
            using var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKey);
            if (root is null)
                continue;

            // Version subkeys are tried newest first. ParseGhostscriptVersion turns "10.02.1" into
            // 10.2.1 and unparseable names into 0.0, which sort last. Ties are ordered by name,
            // descending, ignoring case.
            var versionNames = root.GetSubKeyNames()
                .OrderByDescending(ParseGhostscriptVersion)
                .ThenByDescending(static name => name, StringComparer.OrdinalIgnoreCase);

            foreach (var versionName in versionNames)
            {
                using var subKey = root.OpenSubKey(versionName);
                if (subKey is null)
                    continue;

                // The DLL's folder beats the install path when resolving the bin directory. GS_DLL
                // is read before GS_DLL64, and InstallPath before Path.
                var dllPath = subKey.GetValue("GS_DLL") as string ?? subKey.GetValue("GS_DLL64") as string;
                var installPath = subKey.GetValue("InstallPath") as string ?? subKey.GetValue("Path") as string;
                var binDirectory = ResolveGhostscriptBinDirectory(dllPath, installPath);
                // Entries that give no bin directory are skipped; they never reach the DLL check.
                if (string.IsNullOrWhiteSpace(binDirectory))
                    continue;

                var fontDirectory = ResolveGhostscriptFontDirectory(installPath, binDirectory);
                yield return new GhostscriptInstallation(binDirectory, fontDirectory);
            }
        }
    }

    static IEnumerable<GhostscriptInstallation> EnumerateGhostscriptCommonInstallations()
    {
        // Both Program Files roots are scanned; an empty folder path is filtered out below.
        var programFiles = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        foreach (var programFilesRoot in programFiles.Where(static path => !string.IsNullOrWhiteSpace(path)))
        {
            var gsRoot = Path.Combine(programFilesRoot, "gs");
            if (!Directory.Exists(gsRoot))
                continue;

            IEnumerable<string> versionDirectories;
            try
            {
                // Version folders such as gs\10.02.1 are ordered newest first by parsing the
                // folder name as a version.
                versionDirectories = Directory.EnumerateDirectories(gsRoot)
                    .OrderByDescending(static path => ParseGhostscriptVersion(Path.GetFileName(path)));
            }
            catch
            {
                continue;
            }

            foreach (var versionDirectory in versionDirectories)
            {
                // Each version folder offers its bin subfolder without checking it;
                // TryCreateGhostscriptInstallation later rejects folders that lack the DLL.
                var binDirectory = Path.Combine(versionDirectory, "bin");
                var fontDirectory = ResolveGhostscriptFontDirectory(versionDirectory, binDirectory);
                yield return new GhostscriptInstallation(binDirectory, fontDirectory);
            }
        }
    }

    static IEnumerable<GhostscriptInstallation> EnumerateGhostscriptPathInstallations()
    {
        // A missing or blank PATH yields no candidates.
        var pathValue = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathValue))
            yield break;

        foreach (var entry in pathValue.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // Whitespace and surrounding quotes are stripped, so a quoted "C:\gs\bin" entry
            // becomes C:\gs\bin; entries that are blank after trimming are skipped.
            var trimmed = entry.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(trimmed))
                continue;

            // No install path is known here, so the font folder is looked for only under the
            // entry's parent.
            yield return new GhostscriptInstallation(
                trimmed,
                ResolveGhostscriptFontDirectory(null, trimmed));
        }
    }

    /// <summary>
    /// Null or unparseable text maps to 0.0 instead of throwing, so such entries sort after any
    /// real version.
    /// </summary>
    static Version ParseGhostscriptVersion(string? versionText)
        => Version.TryParse(versionText, out var version)
            ? version
            : new Version(0, 0);

    static string? ResolveGhostscriptBinDirectory(string? dllPath, string? installPath)
    {
        // The DLL's folder is used first. With only an install path, its bin subfolder is
        // preferred when present, otherwise the install path itself; an install path that does not
        // exist gives null.
        if (!string.IsNullOrWhiteSpace(dllPath))
        {
            var dllDirectory = Path.GetDirectoryName(dllPath);
            if (!string.IsNullOrWhiteSpace(dllDirectory))
                return dllDirectory;
        }

        if (string.IsNullOrWhiteSpace(installPath))
            return null;

        if (Directory.Exists(installPath))
        {
            var binDirectory = Path.Combine(installPath, "bin");
            return Directory.Exists(binDirectory) ? binDirectory : installPath;
        }

        return null;
    }

    static string? ResolveGhostscriptFontDirectory(string? installPath, string binDirectory)
    {
        // The install path is tried first, then the bin folder's parent, with duplicates removed
        // ignoring case. In each, Resource\Font beats fonts. Example: bin C:\gs\gs10\bin has
        // parent C:\gs\gs10, so C:\gs\gs10\Resource\Font is checked first.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(installPath))
            candidates.Add(installPath);

        var parentDirectory = Directory.GetParent(binDirectory)?.FullName;
        if (!string.IsNullOrWhiteSpace(parentDirectory))
            candidates.Add(parentDirectory);

        foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var resourceFonts = Path.Combine(candidate, "Resource", "Font");
            if (Directory.Exists(resourceFonts))
                return resourceFonts;

            var altFonts = Path.Combine(candidate, "fonts");
            if (Directory.Exists(altFonts))
                return altFonts;
        }

        return null;
    }

    static bool TryCreateGhostscriptInstallation(string binDirectory, string? fontDirectory, out GhostscriptInstallation installation)
    {
        // Blank or missing bin directories fail before any file probe.
        if (string.IsNullOrWhiteSpace(binDirectory) || !Directory.Exists(binDirectory))
        {
            installation = default;
            return false;
        }

        // Only the presence of either DLL file is checked; nothing is loaded here.
        if (!File.Exists(Path.Combine(binDirectory, "gsdll64.dll"))
            && !File.Exists(Path.Combine(binDirectory, "gsdll32.dll")))
        {
            installation = default;
            return false;
        }

        installation = new GhostscriptInstallation(binDirectory, fontDirectory);
        return true;
    }

    /// <summary>
    /// Initializes Magick's temp directory (clearing leftover files) and its memory ceiling:
    /// a quarter of the available memory, clamped between 1 GiB and 6 GiB.
    /// </summary>
    public static void InitializeMagickResourceLimits()
    {
        // Proxy-cache maintenance runs outside the try, so its exceptions propagate instead of
        // being swallowed by the Magick fallback below.
        LargeImageProxyCacheService.RunStartupMaintenance();
        try
        {
            Directory.CreateDirectory(MagickTempRoot);

            // Files left in the temp root from earlier runs are deleted before Magick.NET is
            // pointed at it. Only top-level files are removed; subfolders stay.
            foreach (var path in Directory.EnumerateFiles(MagickTempRoot))
            {
                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // Another process may still hold the file; startup cleanup is best-effort.
                }
            }

            MagickNET.SetTempDirectory(MagickTempRoot);
            // Example: 16 GiB available gives 4 GiB, used as is; 2 GiB gives 512 MiB, raised to 1
            // GiB; 32 GiB gives 8 GiB, capped at 6 GiB.
            ResourceLimits.Memory = (ulong)Math.Clamp(
                GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 4,
                1L * 1024 * 1024 * 1024,
                6L * 1024 * 1024 * 1024);
        }
        catch
        {
            // Magick.NET can be unavailable in some test/runtime situations.
        }
    }

    // ---------------------------------------------------------------------
    // Active proxy bookkeeping
    // ---------------------------------------------------------------------

    /// <summary>See <see cref="SetActiveProxySource"/>.</summary>
    static volatile ProxySourceMapping? _activeProxyMapping;

    /// <summary>See <see cref="HasActiveProxyFor"/>.</summary>
    internal static string? ActiveProxyPath => _activeProxyMapping?.ProxyPath;

    /// <summary>
    /// Decided by LargeImageProxyCacheService.IsProxyPath alone, independent of
    /// _activeProxyMapping.
    /// </summary>
    static bool IsActiveProxyPath(string filePath)
        => LargeImageProxyCacheService.IsProxyPath(filePath);

    /// <summary>
    /// Register (or clear, with nulls) the path-to-proxy swap used during large-image
    /// decode. While a mapping is active, paths resolved through <see cref="MapSourcePath"/>
    /// for the original path read the proxy instead.
    /// </summary>
    public static void SetActiveProxySource(string? originalPath, string? proxyPath)
    {
        // Only one mapping exists at a time. A null for either path clears it, and a new pair
        // replaces any earlier one.
        var mapping = originalPath is not null && proxyPath is not null
            ? new ProxySourceMapping(originalPath, proxyPath)
            : null;
        // The pair is published as a single reference, so a reader that copies it once sees
        // matching original and proxy paths.
        System.Threading.Volatile.Write(ref _activeProxyMapping, mapping);
    }

    /// <summary>True when a proxy is registered for <paramref name="filePath"/>.</summary>
    public static bool HasActiveProxyFor(string filePath)
    {
        // Copied into a local so the null check and the comparison use the same mapping even if
        // another thread swaps it meanwhile.
        var mapping = _activeProxyMapping;
        return mapping is not null && string.Equals(mapping.OriginalPath, filePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reject an embedded preview when its aspect differs by more than 15% from the native
    /// dimensions, in both the direct and the 90°-rotated orientation.
    /// </summary>
    static bool IsPlausiblePreviewForNative(BitmapSource preview, int nativeWidth, int nativeHeight)
    {
        // Without positive sizes there is no basis for rejection, so the preview is accepted.
        if (nativeWidth <= 0 || nativeHeight <= 0 || preview.PixelWidth <= 0 || preview.PixelHeight <= 0)
            return true;

        // Example: native 6000x4000 (1.5) against a 1067x1600 preview (about 0.667) deviates 2.25
        // directly, but the rotated check compares 1/1.5 with 0.667, gives about 1.0003 and
        // passes. A 4000x4000 preview deviates 1.5 both ways and is rejected.
        var nativeAspect = (double)nativeWidth / nativeHeight;
        var previewAspect = (double)preview.PixelWidth / preview.PixelHeight;
        var directDeviation = Math.Max(nativeAspect / previewAspect, previewAspect / nativeAspect);
        var rotatedDeviation = Math.Max(1.0 / nativeAspect / previewAspect,
            previewAspect / (1.0 / nativeAspect));

        return Math.Min(directDeviation, rotatedDeviation) <= 1.15;
    }

    /// <summary>If a proxy is active for this exact path, return the proxy path instead.</summary>
    internal static string MapSourcePath(string filePath)
    {
        var mapping = _activeProxyMapping;
        // Only an exact match, ignoring case, is swapped. Any other spelling of the same file,
        // such as one with relative segments, passes through unchanged.
        return mapping is not null && string.Equals(mapping.OriginalPath, filePath, StringComparison.OrdinalIgnoreCase)
            ? mapping.ProxyPath
            : filePath;
    }

    // ---------------------------------------------------------------------
    // Embedded placeholders
    // ---------------------------------------------------------------------

    /// <summary>
    /// Embedded Photoshop thumbnail, usable as a first-paint placeholder. Returns null for
    /// non-Photoshop paths or when no thumbnail is present.
    /// </summary>
    public static BitmapSource? TryLoadEmbeddedPlaceholder(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        // Non-Photoshop extensions return null without touching the file.
        if (!PhotoshopFileReader.IsPhotoshopExtension(extension))
            return null;

        return PhotoshopFileReader.TryReadEmbeddedThumbnail(filePath);
    }

    // ---------------------------------------------------------------------
    // ICC / colour-space normalisation (ImageMagick-bound)
    // ---------------------------------------------------------------------

    /// <summary>
    /// Apply <see cref="MagickIccToSrgb"/>, then convert any colourspace other than undefined,
    /// gray, RGB, sRGB or transparent to sRGB.
    /// </summary>
    internal static void NormalizeMagickColorForProxy(MagickImage image, string sourcePath)
    {
        // The ICC transform runs first, so the colourspace test sees its result. Gray and plain
        // RGB are left as they are instead of being forced to sRGB.
        MagickIccToSrgb(image, sourcePath);
        if (image.ColorSpace is not ColorSpace.Undefined and not ColorSpace.Gray and not ColorSpace.RGB and not ColorSpace.sRGB and not ColorSpace.Transparent)
            image.ColorSpace = ColorSpace.sRGB;
    }

    // ---------------------------------------------------------------------
    // Capability lookup
    // ---------------------------------------------------------------------

    /// <summary>
    /// Capability profile for the requested extension. Used to pick a routing mode and a
    /// pyramid strategy without needing to open the file first.
    /// </summary>
    public static ImageCapabilityInfo GetCapabilityInfo(string extension)
    {
        // Lower-casing lets ".JPG" and ".jpg" share one profile. The extension must keep its
        // leading dot, as the ".pdf" case shows.
        var normalized = extension.ToLowerInvariant();

        // Cheap preview is claimed for SVG, RAW, libvips, HEIF and PDF. Every other extension gets
        // false.
        return new ImageCapabilityInfo
        {
            FormatFamily = GetFormatFamily(normalized),
            SupportsCheapPreview = normalized switch
            {
                _ when SvgFormats.Contains(normalized) => true,
                _ when RawFormats.Contains(normalized) => true,
                _ when VipsFormats.Contains(normalized) => true,
                _ when HeifFormats.Contains(normalized) => true,
                ".pdf" => true,
                _ => false
            },
            SupportsTiledRegion = TiledVipsFormats.Contains(normalized)
        };
    }

    // ---------------------------------------------------------------------
    // File / byte probes
    // ---------------------------------------------------------------------

    /// <summary>
    /// Decode just the metadata fields <c>Ember</c> needs for routing — size, very-large flags,
    /// capability profile — without producing image bytes.
    /// </summary>
    public static ImageProbeInfo Probe(string filePath)
    {
        // With an active proxy, the proxy is probed, and the file size and large-file flag then
        // describe the proxy rather than the original.
        filePath = MapSourcePath(filePath);

        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        var capability = GetCapabilityInfo(extension);
        // A missing file reports size 0 and is not flagged as large by size, instead of throwing.
        var fileInfo = new FileInfo(filePath);
        // Sizes that come back non-positive make pixelCount 0, so IsVeryLargeByPixels stays false.
        TryProbeNativeSize(filePath, extension, out var nativeWidth, out var nativeHeight);

        // Multiplied as long to avoid int overflow. Example: 20000x20000 is 400,000,000 pixels, at
        // or above the 120,000,000 threshold, so it is flagged.
        var pixelCount = nativeWidth > 0 && nativeHeight > 0
            ? (long)nativeWidth * nativeHeight
            : 0L;

        return new ImageProbeInfo
        {
            NativeWidth = nativeWidth,
            NativeHeight = nativeHeight,
            FileSizeBytes = fileInfo.Exists ? fileInfo.Length : 0,
            Capability = capability,
            IsVeryLargeByPixels = pixelCount >= VeryLargePixelThreshold,
            IsVeryLargeByFileSize = fileInfo.Exists && fileInfo.Length >= VeryLargeFileSizeThresholdBytes
        };
    }

    /// <summary>Byte-buffer counterpart of <see cref="Probe(string)"/> for in-memory entries.</summary>
    public static ImageProbeInfo Probe(byte[] fileBytes, string extension)
    {
        // No proxy mapping applies to byte buffers. FileSizeBytes is the buffer length: a 300 MiB
        // buffer (314,572,800 bytes) meets the 268,435,456-byte threshold.
        var normalizedExtension = extension.ToLowerInvariant();
        var capability = GetCapabilityInfo(normalizedExtension);

        TryProbeNativeSize(fileBytes, normalizedExtension, out var nativeWidth, out var nativeHeight);

        var pixelCount = nativeWidth > 0 && nativeHeight > 0
            ? (long)nativeWidth * nativeHeight
            : 0L;

        return new ImageProbeInfo
        {
            NativeWidth = nativeWidth,
            NativeHeight = nativeHeight,
            FileSizeBytes = fileBytes.Length,
            Capability = capability,
            IsVeryLargeByPixels = pixelCount >= VeryLargePixelThreshold,
            IsVeryLargeByFileSize = fileBytes.Length >= VeryLargeFileSizeThresholdBytes
        };
    }

    // ---------------------------------------------------------------------
    // Unified entry point (preferred)
    // ---------------------------------------------------------------------

    /// <summary>Generic raster-level loader; dispatches off the incoming request.</summary>
    public static RasterLoadResult LoadRasterLevel(string filePath, RasterLoadRequest request, IProgress<double>? progress = null)
    {
        // Clears diagnostics left by any earlier load, so the result carries only what this decode
        // records.
        ResetPendingLoadDiagnostics();

        // Mapping happens before the extension is read, so the proxy's own extension picks the
        // route.
        filePath = MapSourcePath(filePath);
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // TIFF goes to its own level loader before the native-or-preview decision is made.
        if (extension is ".tif" or ".tiff")
            return LoadTiffRasterLevel(filePath, request, progress);

        // Decided once here and reused by both the paged and the page-less branches.
        var loadNative = ShouldLoadNative(request.TargetLongestEdgePx, request.NativeLongestEdgePx);
        // Streaming needs the request flag and a tiled libvips format other than TIFF; TIFF has
        // already returned above.
        var useStreaming = ShouldUseStreamingFilePath(extension, request);

        // For pages above 0, the page index is passed to every decode, and native results report
        // the bitmap's own size. Sensor-size correction applies only on the page-less path.
        if (request.Page > 0)
        {
            if (loadNative)
            {
                var nativeBitmap = useStreaming
                    ? LoadFullResVipsStreaming(filePath, request.Page)
                    : LoadFullRes(filePath, request.Page);

                return CreateRasterLoadResult(
                    nativeBitmap,
                    nativeBitmap.PixelWidth,
                    nativeBitmap.PixelHeight,
                    RasterResolutionMode.Native);
            }

            // Zoom refinements are labelled Level and other previews Preview.
            // CreateRasterLoadResult may still upgrade either label to Native when the bitmap is
            // near full size.
            var preview = useStreaming
                ? LoadStreamingPreviewWithFallback(filePath, extension, request.TargetLongestEdgePx, progress, request.Page)
                : LoadPreview(filePath, request.TargetLongestEdgePx, request.Page, progress);

            return CreateRasterLoadResult(
                preview.Bitmap,
                preview.NativeWidth,
                preview.NativeHeight,
                request.Reason == RasterLoadReason.ZoomRefine ? RasterResolutionMode.Level : RasterResolutionMode.Preview);
        }

        if (loadNative)
        {
            var nativeBitmap = useStreaming
                ? LoadFullResVipsStreaming(filePath)
                : LoadFullRes(filePath);

            // Reads the RAW diagnostic that the decode recorded, so it must run before
            // CreateRasterLoadResult takes and clears that value.
            var (nativeWidth, nativeHeight) = NativeSizeForFullRes(filePath, nativeBitmap);
            return CreateRasterLoadResult(
                nativeBitmap,
                nativeWidth,
                nativeHeight,
                RasterResolutionMode.Native);
        }

        var previewResult = useStreaming
            ? LoadStreamingPreviewWithFallback(filePath, extension, request.TargetLongestEdgePx, progress)
            : LoadPreview(filePath, request.TargetLongestEdgePx, progress);

        return CreateRasterLoadResult(
            previewResult.Bitmap,
            previewResult.NativeWidth,
            previewResult.NativeHeight,
            request.Reason == RasterLoadReason.ZoomRefine ? RasterResolutionMode.Level : RasterResolutionMode.Preview);
    }

    /// <summary>Byte-buffer counterpart of the path-based <see cref="LoadRasterLevel"/>.</summary>
    public static RasterLoadResult LoadRasterLevel(byte[] fileBytes, string extension, RasterLoadRequest request, IProgress<double>? progress = null)
    {
        ResetPendingLoadDiagnostics();

        // Byte loads have no TIFF special case, no streaming and no sensor-size correction; native
        // results report the bitmap's pixel size.
        var loadNative = ShouldLoadNative(request.TargetLongestEdgePx, request.NativeLongestEdgePx);

        if (request.Page > 0)
        {
            if (loadNative)
            {
                var nativeBitmap = LoadFullRes(fileBytes, extension, request.Page);
                return CreateRasterLoadResult(
                    nativeBitmap,
                    nativeBitmap.PixelWidth,
                    nativeBitmap.PixelHeight,
                    RasterResolutionMode.Native);
            }

            var preview = LoadPreview(fileBytes, extension, request.TargetLongestEdgePx, request.Page, progress);
            return CreateRasterLoadResult(
                preview.Bitmap,
                preview.NativeWidth,
                preview.NativeHeight,
                request.Reason == RasterLoadReason.ZoomRefine ? RasterResolutionMode.Level : RasterResolutionMode.Preview);
        }

        if (loadNative)
        {
            var nativeBitmap = LoadFullRes(fileBytes, extension);
            return CreateRasterLoadResult(
                nativeBitmap,
                nativeBitmap.PixelWidth,
                nativeBitmap.PixelHeight,
                RasterResolutionMode.Native);
        }

        var previewResult = LoadPreview(fileBytes, extension, request.TargetLongestEdgePx, progress);
        return CreateRasterLoadResult(
            previewResult.Bitmap,
            previewResult.NativeWidth,
            previewResult.NativeHeight,
            request.Reason == RasterLoadReason.ZoomRefine ? RasterResolutionMode.Level : RasterResolutionMode.Preview);
    }

    /// <summary>
    /// Build the standard <see cref="RasterLoadResult"/> for a decoded bitmap. When the bitmap's
    /// long edge reaches 95% of the native long edge, the resolution mode is forced to Native;
    /// otherwise <paramref name="defaultMode"/> wins.
    /// </summary>
    static RasterLoadResult CreateRasterLoadResult(
        BitmapSource bitmap,
        int nativeWidth,
        int nativeHeight,
        RasterResolutionMode defaultMode)
    {
        // Non-positive native sizes fall back to the bitmap's size, which then always counts as
        // Native.
        var reportedNativeWidth = nativeWidth > 0 ? nativeWidth : bitmap.PixelWidth;
        var reportedNativeHeight = nativeHeight > 0 ? nativeHeight : bitmap.PixelHeight;
        var bitmapLongestEdge = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
        var nativeLongestEdge = Math.Max(reportedNativeWidth, reportedNativeHeight);
        // Example: native 6000x4000 and a 5800x3867 bitmap give 5800 >= 5700, so Native; a preview
        // with a 2560-pixel edge keeps defaultMode.
        var resolutionMode = bitmapLongestEdge >= nativeLongestEdge * 0.95
            ? RasterResolutionMode.Native
            : defaultMode;

        // Both pending diagnostics are taken here and cleared, so a later Take call returns null
        // until another decode records new ones.
        return new RasterLoadResult(
            bitmap,
            reportedNativeWidth,
            reportedNativeHeight,
            bitmapLongestEdge,
            resolutionMode)
        {
            ColorPipelineDebugInfo = TakePendingColorPipelineDebugInfoCore(),
            RawRenderInfo = TakePendingRawRenderInfoCore()
        };
    }

    /// <summary>True when the request prefers a streaming file path and the format is a tiled, non-TIFF libvips format.</summary>
    static bool ShouldUseStreamingFilePath(string extension, RasterLoadRequest request)
        => request.PreferStreamingFilePath
           && TiledVipsFormats.Contains(extension)
           && extension is not (".tif" or ".tiff");

    /// <summary>
    /// Take and reset the pending colour-pipeline diagnostic captured by the most recent load.
    /// Decode paths record it through <see cref="CaptureColorPipelineDebugInfo"/>, so the value
    /// is only meaningful immediately after the decode returns.
    /// </summary>
    public static ColorPipelineDebugInfo? TakePendingColorPipelineDebugInfo()
        => TakePendingColorPipelineDebugInfoCore();

    /// <summary>
    /// Take and reset the pending RAW render diagnostic captured by the most recent load.
    /// </summary>
    public static RawRenderInfo? TakePendingRawRenderInfo()
        => TakePendingRawRenderInfoCore();

    static RawRenderInfo? TakePendingRawRenderInfoCore()
    {
        // Read and clear, so each recorded value is handed out once.
        var info = PendingRawRenderInfo.Value;
        PendingRawRenderInfo.Value = null;
        return info;
    }

    /// <summary>
    /// Record a camera-preview RAW render's diagnostics, with the container's sensor size
    /// probed through Magick.
    /// </summary>
    static RawRenderInfo CaptureCameraPreviewRenderInfo(
        string filePath, int previewWidth, int previewHeight, bool fullRawAvailable)
    {
        // Container size comes from Magick. Non-positive results rule out the computational-RAW
        // test and are stored as 0 below.
        TryProbeNativeSizeMagick(filePath, out var containerWidth, out var containerHeight);

        // Counts as computational only when the preview's long edge is under 90% of the
        // container's, a full RAW is available, and the DNG has a profile tone curve. Example: a
        // 4032 edge in an 8064 container is 50%, so it qualifies if the other two hold.
        var isComputationalRaw = containerWidth > 0 && containerHeight > 0
            && Math.Max(previewWidth, previewHeight) < Math.Max(containerWidth, containerHeight) * 0.9
            && fullRawAvailable
            && HasDngProfileToneCurve(filePath);

        var info = new RawRenderInfo
        {
            Rendering = RawRendering.CameraPreview,
            PreviewWidth = previewWidth,
            PreviewHeight = previewHeight,
            SensorWidth = Math.Max(containerWidth, 0),
            SensorHeight = Math.Max(containerHeight, 0),
            FullRawAvailable = fullRawAvailable,
            IsComputationalRaw = isComputationalRaw
        };
        // Stored as the pending RAW diagnostic for the enclosing load's result, and also returned
        // so the caller can work out the size to report.
        PendingRawRenderInfo.Value = info;
        return info;
    }

    /// <summary>A camera-preview render's reported size: the sensor dimensions when
    /// <see cref="ReportsAtSensorSize"/> holds, else its own preview dimensions.</summary>
    static (int Width, int Height) ReportedCameraPreviewSize(string filePath, RawRenderInfo info)
    {
        // Paths under the temporary decode root, or renders that don't prefer a full-RAW upgrade,
        // report the preview's own size.
        if (!ReportsAtSensorSize(filePath, info))
            return (info.PreviewWidth, info.PreviewHeight);
        return (info.SensorWidth, info.SensorHeight);
    }

    /// <summary>True when the render prefers a full-RAW upgrade and the path is not a
    /// temporary decode target.</summary>
    static bool ReportsAtSensorSize(string filePath, RawRenderInfo info)
        => info.PrefersFullRawUpgrade && !IsTemporaryDecodePath(filePath);

    /// <summary>
    /// The native dimensions to report for a decoded full-RAW result: the sensor size recorded
    /// during decode, oriented like the bitmap; otherwise the bitmap's own size.
    /// </summary>
    static (int Width, int Height) NativeSizeForFullRes(string filePath, BitmapSource bitmap)
    {
        // Applies only when the pending diagnostic is a FullRaw render for a non-temporary path.
        // It reads the value without clearing it.
        if (PendingRawRenderInfo.Value is { Rendering: RawRendering.FullRaw } info
            && ReportsAtSensorSize(filePath, info))
        {
            // Orientation is matched by comparing portrait-ness: a 4000x6000 bitmap with a
            // 6000x4000 sensor reports 4000x6000. Square sizes count as landscape.
            var bitmapIsPortrait = bitmap.PixelHeight > bitmap.PixelWidth;
            var sensorIsPortrait = info.SensorHeight > info.SensorWidth;
            return bitmapIsPortrait != sensorIsPortrait
                ? (info.SensorHeight, info.SensorWidth)
                : (info.SensorWidth, info.SensorHeight);
        }

        return (bitmap.PixelWidth, bitmap.PixelHeight);
    }

    // ---------------------------------------------------------------------
    // Per-file decoder override overlay
    // ---------------------------------------------------------------------

    /// <summary>
    /// True for paths under <see cref="ByteDecodeTempRoot"/> (compared case-insensitively),
    /// which never represent the real source image.
    /// </summary>
    static bool IsTemporaryDecodePath(string filePath)
        => filePath.StartsWith(ByteDecodeTempRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when a DNG's IFD0 carries the DNG ProfileToneCurve tag.
    /// </summary>
    static bool HasDngProfileToneCurve(string filePath)
    {
        // Non-DNG files return false without reading metadata; the extension test ignores case.
        if (!string.Equals(Path.GetExtension(filePath), ".dng", StringComparison.OrdinalIgnoreCase))
            return false;

        // Any metadata read failure counts as no tone curve, so the caller's test simply evaluates
        // to false.
        try
        {
            // Only the first IFD0 directory found is checked.
            var exif = ReadMetadataDirectoriesForExif(filePath).OfType<ExifIfd0Directory>().FirstOrDefault();
            return exif is not null && exif.ContainsTag(TagDngProfileToneCurve);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Record a full-RAW decode's diagnostics: rendering mode, sensor size, whether a
    /// camera preview is also available for that file. A per-file toggle or pin to FullDecode
    /// keeps the preview reachable; only the configured FullDecode mode never reads it.</summary>
    static void CaptureFullRawRenderInfo(string filePath, int sensorWidth, int sensorHeight)
    {
        // Negative sensor sizes are stored as 0. The result becomes the pending diagnostic for the
        // current load.
        PendingRawRenderInfo.Value = new RawRenderInfo
        {
            Rendering = RawRendering.FullRaw,
            SensorWidth = Math.Max(sensorWidth, 0),
            SensorHeight = Math.Max(sensorHeight, 0),
            FullRawAvailable = true,
            CameraPreviewAvailable = RawDecodeMode != RawDecodeMode.FullDecode
        };
    }

    /// <summary>
    /// Override the RAW decode mode for one file; <see langword="null"/> removes the override
    /// so the configured default applies.
    /// </summary>
    public static void SetRawDecodeOverride(string filePath, RawDecodeMode? mode)
    {
        // Setting a mode replaces any earlier override for the same key. Null removes it and does
        // nothing when none exists.
        if (mode is { } resolved)
            RawDecodeOverrides[filePath] = resolved;
        else
            RawDecodeOverrides.TryRemove(filePath, out _);
    }

    /// <summary>Clear every per-file override; the config default applies again.</summary>
    public static void ClearRawDecodeOverrides() => RawDecodeOverrides.Clear();

    /// <summary>
    /// Falls back to the configured RawDecodeMode when the path has no override.
    /// </summary>
    static RawDecodeMode GetEffectiveRawDecodeMode(string filePath)
        => RawDecodeOverrides.TryGetValue(filePath, out var mode) ? mode : RawDecodeMode;

    /// <summary>
    /// Both diagnostic slots are cleared together at the start of each LoadRasterLevel call.
    /// </summary>
    static void ResetPendingLoadDiagnostics()
    {
        PendingColorPipelineDebugInfo.Value = null;
        PendingRawRenderInfo.Value = null;
    }

    static void CaptureColorPipelineDebugInfo(ColorPipelineDebugInfo info)
    {
        PendingColorPipelineDebugInfo.Value = info;
    }

    static ColorPipelineDebugInfo? TakePendingColorPipelineDebugInfoCore()
    {
        var info = PendingColorPipelineDebugInfo.Value;
        PendingColorPipelineDebugInfo.Value = null;
        return info;
    }

    /// <summary>
    /// Colour reporting for paths where WIC decodes. Counts the embedded colour contexts and
    /// otherwise reports an sRGB assumption.
    /// </summary>
    static ColorPipelineDebugInfo CreateWicColorPipelineDebugInfo(string? filePath = null, byte[]? fileBytes = null)
    {
        // A byte buffer takes precedence when both arguments are passed; otherwise filePath must
        // be non-null, as the null-forgiving operator assumes.
        var colorContextCount = fileBytes is not null
            ? TryGetWicColorContextCount(fileBytes)
            : TryGetWicColorContextCount(filePath!);
        // Any count above zero marks an embedded profile, and the output is then reported as
        // WPF-managed rather than sRGB.
        var hasEmbeddedProfile = colorContextCount > 0;

        return new ColorPipelineDebugInfo
        {
            Decoder = "WIC",
            PathSummary = "WIC decode -> BitmapImage -> WPF Image (embedded ICC handled by WPF when present)",
            OutputColorSpace = hasEmbeddedProfile ? "WPF-managed from embedded profile" : "sRGB-assumed",
            OutputIsSrgb = !hasEmbeddedProfile,
            HasEmbeddedColorProfile = hasEmbeddedProfile,
            UsesWpfEmbeddedColorManagement = true,
            UsesManualSrgbConversion = false,
            EmbeddedColorProfileSummary = hasEmbeddedProfile ? $"WIC ColorContexts: {colorContextCount}" : null,
            Notes = "Probe-only BitmapDecoder reads may still use IgnoreColorProfile for size/orientation work."
        };
    }

    /// <summary>Common diagnostic shape for paths using NetVips under the hood.</summary>
    static ColorPipelineDebugInfo CreateVipsColorPipelineDebugInfo(bool hasEmbeddedProfile, bool manualSrgbConversion, string? notes = null)
    {
        // OutputIsSrgb follows manualSrgbConversion alone, so an embedded profile without
        // conversion is reported as unmanaged decoder output.
        return new ColorPipelineDebugInfo
        {
            Decoder = "NetVips",
            PathSummary = manualSrgbConversion
                ? "NetVips decode -> embedded ICC transformed to sRGB -> WPF bitmap"
                : "NetVips decode -> WPF bitmap",
            OutputColorSpace = manualSrgbConversion ? "sRGB" : "Unmanaged/decoder output",
            OutputIsSrgb = manualSrgbConversion,
            HasEmbeddedColorProfile = hasEmbeddedProfile,
            UsesWpfEmbeddedColorManagement = false,
            UsesManualSrgbConversion = manualSrgbConversion,
            EmbeddedColorProfileSummary = hasEmbeddedProfile ? "libvips icc-profile-data present" : null,
            Notes = notes
        };
    }
}
