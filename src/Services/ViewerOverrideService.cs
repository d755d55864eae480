using System.Text.Json;
using Ember.Infrastructure;
using Ember.Models;

namespace Ember.Services;

/// <summary>
/// Remembers the viewer the user chose for a file, keyed by full path (case-insensitive), in one
/// JSON file that is read once and rewritten on each change.
/// </summary>
public static class ViewerOverrideService
{
    private static readonly object Sync = new();
    private static Dictionary<string, ViewerKind>? _overrides;

    public static bool TryGetOverride(string filePath, out ViewerKind kind)
    {
        lock (Sync)
            return Load().TryGetValue(filePath, out kind);
    }

    public static void SetOverride(string filePath, ViewerKind kind)
    {
        lock (Sync)
        {
            Load()[filePath] = kind;
            Save();
        }
    }

    public static void ClearOverride(string filePath)
    {
        lock (Sync)
        {
            if (Load().Remove(filePath))
                Save();
        }
    }

    private static Dictionary<string, ViewerKind> Load()
    {
        if (_overrides != null)
            return _overrides;

        _overrides = new Dictionary<string, ViewerKind>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(AppPaths.ViewerOverridesFile))
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, ViewerKind>>(File.ReadAllText(AppPaths.ViewerOverridesFile));
                foreach (var (path, kind) in stored ?? new())
                    _overrides[path] = kind;
            }
        }
        catch
        {
            // An unreadable file counts as no overrides.
        }

        return _overrides;
    }

    private static void Save()
    {
        try
        {
            AtomicFile.WriteAllText(AppPaths.ViewerOverridesFile, JsonSerializer.Serialize(_overrides));
        }
        catch
        {
        }
    }
}
