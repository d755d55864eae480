namespace Ember.Services
{
    public readonly record struct CrashReportResult(string DirectoryPath, string? LogPath, string? DumpPath)
    {
        /// <summary>
        /// A null, empty or whitespace path counts as absent.
        /// </summary>
        public bool HasLog => !string.IsNullOrWhiteSpace(LogPath);
        public bool HasDump => !string.IsNullOrWhiteSpace(DumpPath);
    }

    internal readonly record struct DumpWriteResult(bool Succeeded, int? ErrorCode);
}
