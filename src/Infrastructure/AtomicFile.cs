/*
 * Replaces a file's contents by writing them to a uniquely named temp file beside the target and
 * then moving it over the target, so the target is never written in place.
 */
namespace Ember.Infrastructure;

public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tempPath, contents);
            File.Move(tempPath, path, overwrite: true);
            // Clearing the path marks success, so the finally block leaves the moved file alone.
            tempPath = string.Empty;
        }
        finally
        {
            // Only after a failure does a temp file remain to delete. Errors while deleting are
            // swallowed so the original exception still propagates.
            if (!string.IsNullOrEmpty(tempPath))
            {
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch
                {
                    // Temp file cleanup is best-effort.
                }
            }
        }
    }
}
