/*
 * Writes and reads per-user Windows file-association registry data for Ember, all under
 * HKEY_CURRENT_USER. The extension table drives every pass: each extension gets a ProgID with a
 * display name, a per-format icon from the exe, and an open command. It also gets an entry in the
 * shared Applications key and a Capabilities entry for the Windows Default Apps page. The upsert
 * helpers compare before they write and report whether anything changed. A SHA-256 fingerprint
 * kept in a state file decides when existing ProgIDs need their metadata rewritten. Read-side
 * helpers resolve the current default handler through UserChoice, then per-user Classes, then
 * HKEY_CLASSES_ROOT.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Ember.Infrastructure;
using Microsoft.Win32;

namespace Ember.Services;

/// <summary>
/// Manages Windows file association registration for Ember in HKEY_CURRENT_USER.
/// </summary>
public static class FileAssociationService
{
    /// <summary>
    /// Part of the fingerprint input, so raising this number changes the hash and forces one
    /// metadata refresh on the next check.
    /// </summary>
    private const int MetadataFingerprintVersion = 4;
    private const string ProgIdPrefix = "Ember";
    private const string FriendlyAppName = "Ember Image Viewer";
    private const string ApplicationDescription = "Lightweight, fast image viewer for Windows.";
    /// <summary>
    /// Icon resource layout in the executable: 0 is the application icon, 1 is the generic document
    /// icon, and per-format icons start at 2.
    /// </summary>
    private const int FirstPerFormatIconIndex = 2;
    private const int DefaultIconIndex = 1;
    /// <summary>
    /// Capabilities data lives under the root key on the next line, so deleting that root in
    /// UnregisterApplicationCapabilities removes Capabilities and FileAssociations with it.
    /// </summary>
    private const string CapabilitiesKeyPath = @"Software\Ember\Capabilities";
    private const string CapabilitiesRootKeyPath = @"Software\Ember";
    /// <summary>
    /// The value written here is named RegisteredApplicationName and points at CapabilitiesKeyPath;
    /// the Default Apps settings page finds the app through this value.
    /// </summary>
    private const string RegisteredApplicationsKeyPath = @"Software\RegisteredApplications";
    private const string RegisteredApplicationName = "Ember";

    // -------------------------------------------------------------------------
    // Win32 interop
    // -------------------------------------------------------------------------

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// Called twice per lookup: first with a null buffer to get the required length in characters,
    /// then with a buffer of that size.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int AssocQueryStringW(int flags, int str, string pszAssoc, string? pszExtra,
        [Out] StringBuilder? pszOut, ref uint pcchOut);

    /// <summary>
    /// SHCNE_ASSOCCHANGED tells the shell to reload its cached associations; the other two
    /// constants pick no flags and the friendly application name string.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const int ASSOCF_NONE = 0x00000000;
    private const int ASSOCSTR_FRIENDLYAPPNAME = 4;

    /// <summary>
    /// Computed once when the type initializes. Every public mutating entry point checks it and
    /// returns early without touching the registry when it is false.
    /// </summary>
    public static bool IsManagementEnabled { get; } = ComputeManagementEnabled();

    private static bool ComputeManagementEnabled() => true;

    // -------------------------------------------------------------------------
    // Extension metadata
    // -------------------------------------------------------------------------

    public readonly record struct ExtensionAssociation(string Extension, string Label, bool ShowInSettings = true);

    /// <summary>Grouped extensions used by the settings panel and registration.</summary>
    public readonly record struct ExtensionGroup(string GroupName, ExtensionAssociation[] Extensions);

    /// <summary>All supported extensions, organized by group.</summary>
    public static readonly ExtensionGroup[] ExtensionGroups =
    [
        new("Common Photo / Web",
        [
            new(".jpg", "JPEG"),
            new(".jpeg", "JPEG"),
            new(".jfif", "JFIF"),
            new(".png", "PNG"),
            new(".gif", "GIF"),
            new(".webp", "WebP"),
            new(".bmp", "Bitmap"),
            new(".dib", "DIB"),
            new(".mng", "MNG"),
        ]),
        new("Advanced Photo Codecs",
        [
            new(".avif", "AVIF"),
            new(".heic", "HEIC"),
            new(".heif", "HEIF"),
            new(".hif", "Canon HIF"),
            new(".jxl", "JPEG XL"),
            new(".jp2", "JPEG 2000"),
            new(".j2k", "JPEG 2000"),
            new(".jpc", "JPEG 2000 Codestream"),
            new(".jxr", "JPEG XR"),
            new(".hdp", "HD Photo"),
            new(".wdp", "HD Photo"),
        ]),
        new("Print / HDR / Technical Raster",
        [
            new(".tif", "TIFF"),
            new(".tiff", "TIFF"),
            new(".exr", "OpenEXR"),
            new(".hdr", "Radiance HDR"),
            new(".dpx", "DPX"),
            new(".cin", "Cineon"),
            new(".dds", "DirectDraw Surface"),
            new(".tga", "Targa"),
            new(".dcm", "DICOM"),
            new(".pcd", "Photo CD"),
            new(".pfm", "PFM"),
            new(".qoi", "QOI"),
            new(".pcx", "PCX"),
            new(".pbm", "PBM"),
            new(".pgm", "PGM"),
            new(".ppm", "PPM"),
            new(".pnm", "PNM"),
            new(".pam", "PAM"),
            new(".ras", "Sun Raster"),
            new(".rla", "RLA"),
            new(".rle", "RLE"),
            new(".sgi", "SGI"),
            new(".wbmp", "WBMP"),
        ]),
        new("Camera RAW",
        [
            new(".cr2", "Canon CR2"),
            new(".cr3", "Canon CR3"),
            new(".crw", "Canon CRW"),
            new(".nef", "Nikon NEF"),
            new(".nrw", "Nikon NRW"),
            new(".arw", "Sony ARW"),
            new(".dng", "Adobe DNG"),
            new(".raf", "Fuji RAF"),
            new(".orf", "Olympus ORF"),
            new(".rw2", "Panasonic RW2"),
            new(".pef", "Pentax PEF"),
            new(".x3f", "Sigma X3F"),
            new(".rwl", "Leica RWL"),
            new(".3fr", "Hasselblad 3FR"),
            new(".fff", "Hasselblad FFF"),
            new(".iiq", "Phase One IIQ"),
            new(".mos", "Leaf MOS"),
            new(".mef", "Mamiya MEF"),
            new(".mfw", "Mamiya MFW"),
            new(".ptx", "Pentax PTX"),
            new(".gpr", "GoPro GPR"),
            new(".srw", "Samsung SRW"),
            new(".sr2", "Sony SR2"),
            new(".srf", "Sony SRF"),
            new(".kdc", "Kodak KDC"),
            new(".dcr", "Kodak DCR"),
            new(".k25", "Kodak K25"),
            new(".raw", "RAW"),
            new(".mrw", "Minolta MRW"),
            new(".erf", "Epson ERF"),
        ]),
        new("Authoring / Layered / Vector / UI Assets",
        [
            new(".svg", "SVG"),
            new(".svgz", "SVGZ"),
            new(".eps", "EPS"),
            new(".ps", "PostScript"),
            new(".psd", "Photoshop PSD"),
            new(".psb", "Photoshop PSB"),
            new(".xcf", "GIMP XCF"),
            new(".ora", "OpenRaster"),
            new(".kra", "Krita"),
            new(".emf", "EMF"),
            new(".wmf", "WMF"),
            new(".ico", "Icon"),
            new(".cur", "Cursor"),
            new(".wpg", "WordPerfect Graphics"),
            new(".xbm", "XBM"),
            new(".xpm", "XPM"),
            new(".mac", "MacPaint"),
        ]),
        new("Documents",
        [
            new(".pdf", "PDF"),
            new(".dcx", "DCX"),
        ]),
        new("Archives / Comics",
        [
            new(".zip", "ZIP Archive", ShowInSettings: false),
            new(".rar", "RAR Archive", ShowInSettings: false),
            new(".7z", "7-Zip Archive", ShowInSettings: false),
            new(".tar", "TAR Archive", ShowInSettings: false),
            new(".gz", "GZip Archive", ShowInSettings: false),
            new(".bz2", "BZip2 Archive", ShowInSettings: false),
            new(".xz", "XZ Archive", ShowInSettings: false),
            new(".lzh", "LZH Archive", ShowInSettings: false),
            new(".lha", "LHA Archive", ShowInSettings: false),
            new(".cbz", "CBZ (ZIP)", ShowInSettings: false),
            new(".cbr", "CBR (RAR)", ShowInSettings: false),
            new(".cb7", "CB7 (7-Zip)", ShowInSettings: false),
        ]),
    ];

    /// <summary>
    /// Internal wrapper around GetIconIndex. Unknown extensions get DefaultIconIndex, which is 1.
    /// </summary>
    internal static int GetIconIndexForExtension(string extension) => GetIconIndex(extension);

    // Extensions with a dedicated icon, in icon resource order.
    private static readonly string[] DedicatedIconExtensions = [
        ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".webp", ".bmp", ".dib",
        ".avif", ".heic", ".heif", ".hif", ".jxl", ".jp2", ".j2k", ".jxr", ".hdp", ".wdp",
        ".tif", ".tiff", ".exr", ".hdr", ".dpx", ".cin", ".dds", ".tga", ".qoi",
        ".pcx", ".pbm", ".pgm", ".ppm", ".pnm", ".pam",
        ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".dng", ".raf", ".orf", ".rw2",
        ".pef", ".x3f", ".rwl", ".3fr", ".fff", ".iiq", ".mos", ".mef", ".mfw",
        ".ptx", ".gpr", ".srw", ".sr2", ".srf", ".kdc", ".dcr", ".k25", ".raw",
        ".mrw", ".erf",
        ".svg", ".svgz", ".psd", ".psb", ".xcf", ".ora", ".kra", ".emf", ".wmf",
        ".ico", ".cur", ".pdf",
        ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".lzh", ".lha",
        ".cbz", ".cbr", ".cb7",
        ".mng", ".jpc", ".dcm", ".pcd", ".pfm", ".ras", ".rla", ".rle", ".sgi",
        ".wbmp", ".crw", ".wpg", ".xbm", ".xpm", ".mac", ".dcx", ".eps", ".ps",
    ];

    /// <summary>
    /// Built once from DedicatedIconExtensions when the type initializes. Lookups ignore case, so
    /// ".PNG" and ".png" get the same index.
    /// </summary>
    private static readonly Dictionary<string, int> IconIndexMap = BuildIconIndexMap();

    /// <summary>
    /// Gives each dedicated extension its list position plus 2. For example, ".jpg" gets 2, ".png"
    /// gets 5, and ".mng", which is entry 87, gets 88. Adding an entry anywhere but the end shifts
    /// every later index, so the icon resources in the exe have to follow the same order.
    /// </summary>
    private static Dictionary<string, int> BuildIconIndexMap()
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int index = FirstPerFormatIconIndex; // index 0 = app icon, index 1 = default doc icon
        foreach (var ext in DedicatedIconExtensions)
            map[ext] = index++;
        return map;
    }

    /// <summary>
    /// Uses the running process's path. If the runtime cannot report it, this falls back to the
    /// bare file name "Ember.exe".
    /// </summary>
    private static string GetExePath() => Environment.ProcessPath ?? "Ember.exe";
    /// <summary>
    /// Builds the ProgID by direct concatenation, so ".jpg" becomes "Ember.jpg".
    /// GetCurrentDefaultApp and IsRegistered rely on this exact form.
    /// </summary>
    private static string GetProgId(string extension) => $"Ember{extension}";

    private static int GetIconIndex(string extension) =>
        IconIndexMap.GetValueOrDefault(extension, DefaultIconIndex);

    /// <summary>
    /// A missing value or a non-string value reads as an empty string. Because of that, an empty
    /// desired value is never written when the value is absent. Callers that need an empty value to
    /// exist check the value names themselves. Returns true only when a write happened.
    /// </summary>
    private static bool SetStringValueIfChanged(RegistryKey key, string? valueName, string desiredValue)
    {
        string currentValue = key.GetValue(valueName) as string ?? string.Empty;
        if (string.Equals(currentValue, desiredValue, StringComparison.Ordinal))
            return false;

        key.SetValue(valueName, desiredValue);
        return true;
    }

    /// <summary>
    /// Pulls the exe path out of a DefaultIcon or command string. A leading quoted section wins:
    /// "\"C:\\Apps\\Ember.exe\",5" yields C:\Apps\Ember.exe. Otherwise the path is the text before
    /// the first comma or space: "C:\\Ember.exe,3" yields C:\Ember.exe.
    /// </summary>
    private static bool TryExtractExecutablePath(string? value, out string executablePath)
    {
        executablePath = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        string trimmed = value.Trim();
        if (trimmed.StartsWith('"'))
        {
            int closingQuote = trimmed.IndexOf('"', 1);
            // An empty pair of quotes has its closing quote at 1, so it is rejected here and
            // handled by the unquoted path below.
            if (closingQuote > 1)
            {
                executablePath = trimmed.Substring(1, closingQuote - 1);
                return true;
            }
        }

        int splitIndex = trimmed.IndexOfAny([',', ' ']);
        // A bare token with no comma or space, or one starting with a separator, returns false so
        // the caller tries its next source.
        if (splitIndex > 0)
        {
            executablePath = trimmed.Substring(0, splitIndex);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks DefaultIcon first, then shell\open\command, then the running exe. This lets a refresh
    /// keep the exe path already registered instead of replacing it with the current process path.
    /// </summary>
    private static string GetRegisteredExePathOrDefault(string progIdPath)
    {
        using var defaultIconKey = Registry.CurrentUser.OpenSubKey($@"{progIdPath}\DefaultIcon");
        if (TryExtractExecutablePath(defaultIconKey?.GetValue(null) as string, out string iconExePath))
            return iconExePath;

        using var openCommandKey = Registry.CurrentUser.OpenSubKey($@"{progIdPath}\shell\open\command");
        if (TryExtractExecutablePath(openCommandKey?.GetValue(null) as string, out string commandExePath))
            return commandExePath;

        return GetExePath();
    }

    /// <summary>
    /// Writes the ProgID's display name, icon, open verb and command, then updates the shared
    /// Applications entry. With onlyIfProgIdExists, an absent ProgID is left alone and false is
    /// returned, so a refresh never creates associations. All writes use |=, which does not
    /// short-circuit, so every value is checked even after one has changed.
    /// </summary>
    private static bool UpsertProgIdMetadata(string extension, bool onlyIfProgIdExists)
    {
        string progId = GetProgId(extension);
        string progIdPath = $@"Software\Classes\{progId}";

        if (onlyIfProgIdExists)
        {
            // This key is opened only to test that it exists and is disposed at once. The writes
            // below reopen the keys with CreateSubKey.
            using var existing = Registry.CurrentUser.OpenSubKey(progIdPath, writable: true);
            if (existing is null)
                return false;
        }

        // A refresh keeps the path already stored under the ProgID. A fresh registration points at
        // the running process.
        string exePath = onlyIfProgIdExists ? GetRegisteredExePathOrDefault(progIdPath) : GetExePath();
        int iconIndex = GetIconIndex(extension);
        string extensionLabel = GetExtensionLabel(extension);
        bool changed = false;

        // The display name is the fixed app name plus the label, so ".jpg" gives "Ember Image
        // Viewer JPEG".
        using (var key = Registry.CurrentUser.CreateSubKey(progIdPath))
            if (key is not null)
                changed |= SetStringValueIfChanged(key, null, $"Ember Image Viewer {extensionLabel}");

        // Per-extension icon (index 0 = app icon, index 1 = default, 2+ = dedicated)
        using (var iconKey = Registry.CurrentUser.CreateSubKey($@"{progIdPath}\DefaultIcon"))
            if (iconKey is not null)
                changed |= SetStringValueIfChanged(iconKey, null, $"\"{exePath}\",{iconIndex}");

        using (var openKey = Registry.CurrentUser.CreateSubKey($@"{progIdPath}\shell\open"))
        {
            if (openKey is not null)
            {
                changed |= SetStringValueIfChanged(openKey, "FriendlyAppName", FriendlyAppName);
                // MultiSelectModel "Player" lets one invocation receive a multi-file selection,
                // instead of Explorer starting the app once per file.
                changed |= SetStringValueIfChanged(openKey, "MultiSelectModel", "Player");
                changed |= SetStringValueIfChanged(openKey, "NoWorkingDirectory", string.Empty);
            }
        }

        // The command quotes both the exe and %1, so paths containing spaces reach the app as a
        // single argument.
        using (var commandKey = Registry.CurrentUser.CreateSubKey($@"{progIdPath}\shell\open\command"))
            if (commandKey is not null)
                changed |= SetStringValueIfChanged(commandKey, null, $"\"{exePath}\" \"%1\"");

        changed |= UpsertApplicationRegistration(extension, exePath);

        return changed;
    }

    /// <summary>
    /// Maintains the Applications\&lt;exe name&gt; entry shared by all extensions. Each call adds
    /// the given extension to SupportedTypes, so running it once per extension builds up the full
    /// list. It also writes the app icon at DefaultIconIndex, the open verb and the command line.
    /// </summary>
    private static bool UpsertApplicationRegistration(string extension, string exePath)
    {
        string exeName = Path.GetFileName(exePath);
        // Guards against a path that ends in a separator or is empty, which would otherwise
        // produce a key named Applications\ with no name.
        if (string.IsNullOrWhiteSpace(exeName))
            exeName = "Ember.exe";

        string applicationPath = $@"Software\Classes\Applications\{exeName}";
        bool changed = false;

        using (var key = Registry.CurrentUser.CreateSubKey(applicationPath))
            if (key is not null)
                changed |= SetStringValueIfChanged(key, "FriendlyAppName", FriendlyAppName);

        using (var iconKey = Registry.CurrentUser.CreateSubKey($@"{applicationPath}\DefaultIcon"))
            if (iconKey is not null)
                changed |= SetStringValueIfChanged(iconKey, null, $"\"{exePath}\",{DefaultIconIndex}");

        using (var openKey = Registry.CurrentUser.CreateSubKey($@"{applicationPath}\shell\open"))
        {
            if (openKey is not null)
            {
                changed |= SetStringValueIfChanged(openKey, "MultiSelectModel", "Player");
                changed |= SetStringValueIfChanged(openKey, "NoWorkingDirectory", string.Empty);
            }
        }

        using (var commandKey = Registry.CurrentUser.CreateSubKey($@"{applicationPath}\shell\open\command"))
            if (commandKey is not null)
                changed |= SetStringValueIfChanged(commandKey, null, $"\"{exePath}\" \"%1\"");

        using (var supportedTypesKey = Registry.CurrentUser.CreateSubKey($@"{applicationPath}\SupportedTypes"))
        {
            if (supportedTypesKey is not null)
            {
                // SupportedTypes entries are value names with empty data. SetStringValueIfChanged
                // cannot create an empty value, so the presence of the value name is checked
                // separately below.
                string desiredExtensionValue = string.Empty;
                string currentExtensionValue = supportedTypesKey.GetValue(extension) as string ?? string.Empty;
                // The name match ignores case to follow registry semantics, so an existing ".JPG"
                // entry counts as present for ".jpg".
                bool hasCurrentExtension = Array.FindIndex(
                    supportedTypesKey.GetValueNames(),
                    name => string.Equals(name, extension, StringComparison.OrdinalIgnoreCase)) >= 0;

                if (!hasCurrentExtension || !string.Equals(currentExtensionValue, desiredExtensionValue, StringComparison.Ordinal))
                {
                    supportedTypesKey.SetValue(extension, desiredExtensionValue);
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Adds the ProgID as an empty-string value under the extension's OpenWithProgids. This puts
    /// Ember in the Open With list without changing the extension's default handler.
    /// </summary>
    private static bool UpsertOpenWithProgId(string extension)
    {
        using var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}\OpenWithProgids");
        if (key is null)
            return false;

        string progId = GetProgId(extension);
        string desiredValue = string.Empty;
        bool changed = false;

        string currentValue = key.GetValue(progId) as string ?? string.Empty;
        // A missing value also reads as empty, so a match here does not prove the value exists.
        // The else branch confirms it by name.
        if (!string.Equals(currentValue, desiredValue, StringComparison.Ordinal))
        {
            key.SetValue(progId, desiredValue);
            changed = true;
        }
        else
        {
            string[] valueNames = key.GetValueNames();
            bool hasProgId = false;
            foreach (string valueName in valueNames)
            {
                if (string.Equals(valueName, progId, StringComparison.OrdinalIgnoreCase))
                {
                    hasProgId = true;
                    break;
                }
            }

            if (!hasProgId)
            {
                key.SetValue(progId, desiredValue);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Resolves the effective ProgID in priority order: the Explorer UserChoice, then the per-user
    /// Classes default, then HKEY_CLASSES_ROOT. Each read has its own try, so a failing source
    /// moves on to the next. Blank values count as absent, and null means none was found.
    /// </summary>
    private static string? GetCurrentAssociationProgId(string extension)
    {
        try
        {
            using (var userChoice = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoice"))
            {
                string? progId = userChoice?.GetValue("ProgId") as string;
                if (!string.IsNullOrWhiteSpace(progId))
                    return progId;
            }
        }
        catch { }

        try
        {
            using (var userClass = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}"))
            {
                string? progId = userClass?.GetValue(null) as string;
                if (!string.IsNullOrWhiteSpace(progId))
                    return progId;
            }
        }
        catch { }

        try
        {
            using (var classesRoot = Registry.ClassesRoot.OpenSubKey(extension))
            {
                string? progId = classesRoot?.GetValue(null) as string;
                if (!string.IsNullOrWhiteSpace(progId))
                    return progId;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Reads the ProgId value on UserChoiceLatest first. Failing that, it reads the ProgId value on
    /// its ProgId subkey, then that subkey's default value. The last read is returned as is, so it
    /// can be null or blank; ShouldClearUserChoiceLatest treats both as absent.
    /// </summary>
    private static string? GetUserChoiceLatestProgId(string extension)
    {
        string basePath = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoiceLatest";

        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(basePath))
            {
                string? progId = key?.GetValue("ProgId") as string;
                if (!string.IsNullOrWhiteSpace(progId))
                    return progId;
            }
        }
        catch { }

        try
        {
            using (var legacyKey = Registry.CurrentUser.OpenSubKey($@"{basePath}\ProgId"))
            {
                string? progId = legacyKey?.GetValue("ProgId") as string;
                if (!string.IsNullOrWhiteSpace(progId))
                    return progId;

                return legacyKey?.GetValue(null) as string;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// True only when all three values are present, the effective association already equals
    /// Ember's ProgID, and UserChoiceLatest names something else, with all comparisons ignoring
    /// case. For example, expected "Ember.jpg", current "Ember.jpg" and latest "Other.jpg" gives
    /// true, while a latest of "ember.JPG" gives false.
    /// </summary>
    internal static bool ShouldClearUserChoiceLatest(
        string expectedProgId,
        string? currentAssociationProgId,
        string? userChoiceLatestProgId)
    {
        if (string.IsNullOrWhiteSpace(expectedProgId)
            || string.IsNullOrWhiteSpace(currentAssociationProgId)
            || string.IsNullOrWhiteSpace(userChoiceLatestProgId))
        {
            return false;
        }

        return string.Equals(currentAssociationProgId, expectedProgId, StringComparison.OrdinalIgnoreCase)
               && !string.Equals(userChoiceLatestProgId, expectedProgId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the whole UserChoiceLatest subtree when the check above says it disagrees with
    /// Ember's association. Returns true only when the delete did not throw.
    /// </summary>
    private static bool ClearStaleUserChoiceLatest(string extension)
    {
        string expectedProgId = GetProgId(extension);
        string? currentAssociationProgId = GetCurrentAssociationProgId(extension);
        string? userChoiceLatestProgId = GetUserChoiceLatestProgId(extension);

        if (!ShouldClearUserChoiceLatest(expectedProgId, currentAssociationProgId, userChoiceLatestProgId))
            return false;

        string keyPath = $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoiceLatest";
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
            return true;
        }
        catch
        {
            // Association-internal key. Ignore when inaccessible/immutable on this system.
            return false;
        }
    }

    /// <summary>
    /// A lazy iterator that rebuilds each group with only its ShowInSettings extensions. A group
    /// left with none is skipped, so the archive group, which is all hidden, never appears.
    /// </summary>
    public static IEnumerable<ExtensionGroup> GetSettingsExtensionGroups()
    {
        foreach (var group in ExtensionGroups)
        {
            var visibleExtensions = new List<ExtensionAssociation>();
            foreach (var ext in group.Extensions)
            {
                if (ext.ShowInSettings)
                    visibleExtensions.Add(ext);
            }
            // Empty groups are dropped so the settings panel shows no header without entries.
            if (visibleExtensions.Count > 0)
                yield return new ExtensionGroup(group.GroupName, visibleExtensions.ToArray());
        }
    }

    /// <summary>
    /// Runs over every extension, hidden ones included. Only ProgIDs that already exist are
    /// rewritten, keeping the exe path each was registered with. Stale UserChoiceLatest keys are
    /// also cleared. IsExistingProgIdMetadataRefreshRequired and
    /// MarkExistingProgIdMetadataRefreshComplete decide when to call it.
    /// </summary>
    public static bool RefreshExistingProgIdMetadata()
    {
        if (!IsManagementEnabled) return false;

        bool changed = false;
        foreach (var group in ExtensionGroups)
        {
            foreach (var ext in group.Extensions)
            {
                changed |= UpsertProgIdMetadata(ext.Extension, onlyIfProgIdExists: true);
                changed |= ClearStaleUserChoiceLatest(ext.Extension);
            }
        }

        return changed;
    }

    /// <summary>
    /// Ensures metadata exists for extensions that are supported by Ember but hidden from the
    /// settings UI, so the file dialog's Open With list can show our name/icon even when the
    /// user hasn't set a default app.
    /// </summary>
    public static bool EnsureHiddenExtensionMetadata()
    {
        // Only extensions with ShowInSettings false are handled here. With the current table, that
        // means the twelve archive and comic entries.
        if (!IsManagementEnabled) return false;

        bool changed = false;
        foreach (var group in ExtensionGroups)
        {
            foreach (var ext in group.Extensions)
            {
                if (ext.ShowInSettings) continue;

                // Always overwrite so version-driven refreshes (icon/command/FriendlyAppName changes
                // in a new release) actually reach existing installs.
                changed |= UpsertProgIdMetadata(ext.Extension, onlyIfProgIdExists: false);

                // Don't change default associations; only make Ember available in Open With.
                changed |= UpsertOpenWithProgId(ext.Extension);
            }
        }

        return changed;
    }

    /// <summary>
    /// Publishes the Capabilities block: the app name, the description, and the app icon at index
    /// 0. It then fills FileAssociations, which maps each visible extension to its ProgID. Last, it
    /// adds the RegisteredApplications pointer that the settings page uses to find the block.
    /// Hidden extensions are left out of FileAssociations.
    /// </summary>
    public static bool RegisterApplicationCapabilities()
    {
        if (!IsManagementEnabled) return false;

        bool changed = false;
        string exePath = GetExePath();

        using (var key = Registry.CurrentUser.CreateSubKey(CapabilitiesKeyPath))
        {
            if (key is not null)
            {
                changed |= SetStringValueIfChanged(key, "ApplicationName", FriendlyAppName);
                changed |= SetStringValueIfChanged(key, "ApplicationDescription", ApplicationDescription);
                changed |= SetStringValueIfChanged(key, "ApplicationIcon", $"\"{exePath}\",0");
            }
        }

        const string fileAssociationsPath = @"Software\Ember\Capabilities\FileAssociations";
        using (var key = Registry.CurrentUser.CreateSubKey(fileAssociationsPath))
        {
            if (key is not null)
            {
                foreach (var group in ExtensionGroups)
                {
                    foreach (var ext in group.Extensions)
                    {
                        if (ext.ShowInSettings)
                            changed |= SetStringValueIfChanged(key, ext.Extension, GetProgId(ext.Extension));
                    }
                }
            }
        }

        using (var key = Registry.CurrentUser.CreateSubKey(RegisteredApplicationsKeyPath))
        {
            if (key is not null)
                changed |= SetStringValueIfChanged(key, RegisteredApplicationName, CapabilitiesKeyPath);
        }

        return changed;
    }

    /// <summary>
    /// Registers capabilities first so the app-specific page can resolve RegisteredApplicationName;
    /// the change flag from that call is discarded. If the app-specific URI fails to launch, the
    /// generic Default Apps page is opened instead.
    /// </summary>
    public static bool OpenWindowsDefaultAppsSettings()
    {
        RegisterApplicationCapabilities();

        if (TryStartShell($"ms-settings:defaultapps?registeredAppUser={RegisteredApplicationName}"))
            return true;

        return TryStartShell("ms-settings:defaultapps");
    }

    /// <summary>
    /// UseShellExecute is required for ms-settings URIs to be handed to the shell instead of
    /// started as an executable. Any launch failure returns false.
    /// </summary>
    private static bool TryStartShell(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Two independent tries, so a failure to remove the RegisteredApplications value still lets
    /// the Software\Ember tree be deleted. Per-extension ProgIDs and Classes entries are left alone
    /// here; Unregister handles those.
    /// </summary>
    public static void UnregisterApplicationCapabilities()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegisteredApplicationsKeyPath, writable: true);
            key?.DeleteValue(RegisteredApplicationName, throwOnMissingValue: false);
        }
        catch
        {
        }

        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(CapabilitiesRootKeyPath, throwOnMissingSubKey: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing state file, a fingerprint mismatch, or any I/O error returns true. This errs
    /// toward refreshing, and a refresh only rewrites values that differ. Trim discards trailing
    /// whitespace such as a newline in the stored text.
    /// </summary>
    internal static bool IsExistingProgIdMetadataRefreshRequired(string? stateFilePathOverride = null)
    {
        try
        {
            string stateFilePath = stateFilePathOverride ?? AppPaths.FileAssociationMetadataStateFile;
            if (!File.Exists(stateFilePath))
                return true;

            string persistedFingerprint = File.ReadAllText(stateFilePath).Trim();
            string currentFingerprint = BuildExistingProgIdMetadataFingerprint();
            return !string.Equals(persistedFingerprint, currentFingerprint, StringComparison.Ordinal);
        }
        catch
        {
            return true;
        }
    }

    internal static void MarkExistingProgIdMetadataRefreshComplete(string? stateFilePathOverride = null)
    {
        try
        {
            string stateFilePath = stateFilePathOverride ?? AppPaths.FileAssociationMetadataStateFile;
            // Creates the parent folder first, because WriteAllText does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(stateFilePath)!);
            File.WriteAllText(stateFilePath, BuildExistingProgIdMetadataFingerprint());
        }
        catch
        {
            // Best effort marker file — next startup will retry.
        }
    }

    /// <summary>
    /// Hashes everything that affects written metadata: the format version, release version, exe
    /// path, names, description, and each extension's group, icon index and visibility flag. A
    /// change to any of them, such as moving the exe, yields a different 64-character uppercase hex
    /// string and triggers a refresh.
    /// </summary>
    internal static string BuildExistingProgIdMetadataFingerprint()
    {
        StringBuilder inputBuilder = new();
        inputBuilder.Append(MetadataFingerprintVersion).Append('|');
        inputBuilder.Append(AppVersionInfo.ReleaseVersion).Append('|');
        inputBuilder.Append(GetExePath()).Append('|');
        inputBuilder.Append(ProgIdPrefix).Append(':').Append(FriendlyAppName).Append(':').Append(ApplicationDescription);

        foreach (var group in ExtensionGroups)
        {
            inputBuilder.Append('|').Append(group.GroupName);
            foreach (var ext in group.Extensions)
                inputBuilder.Append('|').Append(ext.Extension).Append(':').Append(GetIconIndex(ext.Extension)).Append(':').Append(ext.ShowInSettings ? '1' : '0');
        }

        byte[] bytes = Encoding.UTF8.GetBytes(inputBuilder.ToString());
        byte[] hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Requires Ember's ProgID key to exist, and then either the extension's per-user default
    /// naming it or a matching OpenWithProgids entry. Hidden extensions set up by
    /// EnsureHiddenExtensionMetadata therefore count as registered through OpenWithProgids alone.
    /// </summary>
    public static bool IsRegistered(string extension)
    {
        string progId = GetProgId(extension);
        using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{progId}");
        if (key == null) return false;

        // Check if this specific extension points to our ProgID
        using var extKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}");
        try
        {
            if (extKey != null && string.Equals(extKey.GetValue(null) as string, progId, StringComparison.OrdinalIgnoreCase))
                return true;

            // Also check OpenWithProgids as a fallback acceptance
            using var openWithKey = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}\OpenWithProgids");
            if (openWithKey != null)
            {
                foreach (var name in openWithKey.GetValueNames())
                {
                    if (string.Equals(name, progId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        finally
        {
            if (extKey != null) extKey.Dispose();
        }

        return false;
    }

    /// <summary>
    /// Returns a display name for the current handler, checking UserChoice, per-user Classes and
    /// HKEY_CLASSES_ROOT in that order. A ProgID starting with "Ember" maps to the app name.
    /// Otherwise the shell's friendly name is tried where queried, then a shortened ProgID. It
    /// returns "—" when no source has a value.
    /// </summary>
    public static string GetCurrentDefaultApp(string extension)
    {
        // Check user choice first
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoice");
            string? progId = key?.GetValue("ProgId") as string;
            if (!string.IsNullOrEmpty(progId))
            {
                if (progId!.StartsWith("Ember", StringComparison.OrdinalIgnoreCase))
                    return FriendlyAppName;

                // Resolve friendly name via AssocQueryString
                string? friendlyName = GetFriendlyAppName(extension);
                if (!string.IsNullOrEmpty(friendlyName)) return friendlyName!;

                return CleanProgId(progId!);
            }
        }
        catch { }

        // Check default class
        try
        {
            // This branch skips the friendly-name query and goes straight from the ProgID to
            // CleanProgId.
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}");
            string? progId = key?.GetValue(null) as string;
            if (!string.IsNullOrEmpty(progId))
            {
                if (progId!.StartsWith("Ember", StringComparison.OrdinalIgnoreCase))
                    return FriendlyAppName;
                return CleanProgId(progId!);
            }
        }
        catch { }

        // Check classes root
        try
        {
            // This source also matches Ember ProgIDs by their prefix only through the
            // friendly-name query, because it has no "Ember" shortcut.
            using var key = Registry.ClassesRoot.OpenSubKey(extension);
            string? progId = key?.GetValue(null) as string;
            if (!string.IsNullOrEmpty(progId))
            {
                string? friendlyName = GetFriendlyAppName(extension);
                if (!string.IsNullOrEmpty(friendlyName)) return friendlyName!;
                return CleanProgId(progId!);
            }
        }
        catch { }

        return "—";
    }

    /// <summary>
    /// Returns null when the size query reports zero characters, when the second call fails, or
    /// when either call throws. hr 0 is S_OK, and cb counts characters including the terminating
    /// null.
    /// </summary>
    private static string? GetFriendlyAppName(string extension)
    {
        try
        {
            uint cb = 0;
            AssocQueryStringW(ASSOCF_NONE, ASSOCSTR_FRIENDLYAPPNAME, extension, null, null, ref cb);
            if (cb == 0) return null;

            var sb = new StringBuilder((int)cb);
            int hr = AssocQueryStringW(ASSOCF_NONE, ASSOCSTR_FRIENDLYAPPNAME, extension, null, sb, ref cb);
            if (hr == 0) return sb.ToString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Turns a raw ProgID into a short label. An "AppX" ProgID longer than 20 characters becomes
    /// "Windows App". Otherwise the text before the first dot is kept, so "Foo.Bar.1" becomes
    /// "Foo". A ProgID with no dot, or one starting with a dot, is returned unchanged.
    /// </summary>
    private static string CleanProgId(string progId)
    {
        if (progId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase) && progId.Length > 20)
            return "Windows App";
        int dot = progId.IndexOf('.');
        if (dot > 0)
            return progId.Substring(0, dot);
        return progId;
    }

    /// <summary>
    /// Full registration: writes the metadata, makes the ProgID the extension's per-user default,
    /// adds it to OpenWithProgids, republishes capabilities, and clears any stale UserChoiceLatest.
    /// The shell is not notified here; NotifyAssociationsChanged is a separate call.
    /// </summary>
    public static void Register(string extension)
    {
        if (!IsManagementEnabled) return;

        string progId = GetProgId(extension);

        UpsertProgIdMetadata(extension, onlyIfProgIdExists: false);

        using (var extKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}"))
            extKey.SetValue(null, progId);

        using (var openWithKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{extension}\OpenWithProgids"))
            openWithKey.SetValue(progId, "");

        RegisterApplicationCapabilities();
        ClearStaleUserChoiceLatest(extension);
    }

    /// <summary>
    /// Every step is wrapped on its own so a failure does not stop the rest. The extension's
    /// default is blanked only when it still names Ember's ProgID, which avoids clearing another
    /// app's association. The Applications SupportedTypes entry and UserChoice are not touched.
    /// </summary>
    public static void Unregister(string extension)
    {
        if (!IsManagementEnabled) return;

        string progId = GetProgId(extension);

        // Remove the ProgID
        try { Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{progId}", false); } catch { }

        // Remove from OpenWithProgids
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}\OpenWithProgids", true);
            key?.DeleteValue(progId, false);
        }
        catch { }

        // Clear our association
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{extension}", true);
            if (key != null && string.Equals(key.GetValue(null) as string, progId, StringComparison.OrdinalIgnoreCase))
                key.SetValue(null, "");
        }
        catch { }
    }

    /// <summary>
    /// Broadcasts an association change with no flags and no items, so Explorer reloads icons and
    /// handlers after a batch of registry writes.
    /// </summary>
    public static void NotifyAssociationsChanged()
    {
        SHChangeNotify(SHCNE_ASSOCCHANGED, 0, nint.Zero, nint.Zero);
    }

    /// <summary>
    /// The first table match wins, ignoring case, so ".jpeg" gives "JPEG". An extension not in the
    /// table falls back to its upper-cased text without the dot, so ".foo" gives "FOO".
    /// </summary>
    private static string GetExtensionLabel(string extension)
    {
        foreach (var group in ExtensionGroups)
        {
            foreach (var ext in group.Extensions)
            {
                if (string.Equals(ext.Extension, extension, StringComparison.OrdinalIgnoreCase))
                    return ext.Label;
            }
        }
        return extension.TrimStart('.').ToUpperInvariant();
    }
}
