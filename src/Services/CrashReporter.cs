/*
 * Capture creates the crash folder, writes a text log (time, source, app version, OS, runtime and
 * the exception text), and then, only for a terminating crash on Windows, asks dbghelp to write a
 * minidump of the current process next to it. The returned CrashReportResult holds null for any
 * file that was not written. WriteDump reports failure as a DumpWriteResult carrying either the
 * Win32 error or an exception HResult; Capture only looks at Succeeded.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Ember.Infrastructure;
using Microsoft.Win32.SafeHandles;

namespace Ember.Services
{
    public readonly record struct CrashReportResult(string DirectoryPath, string? LogPath, string? DumpPath)
    {
        public bool HasLog => !string.IsNullOrWhiteSpace(LogPath);
        public bool HasDump => !string.IsNullOrWhiteSpace(DumpPath);
    }

    internal readonly record struct DumpWriteResult(bool Succeeded, int? ErrorCode);

    /// <summary>
    /// Writes a crash log, and for a terminating crash on Windows a minidump, into the crash
    /// folder. Never throws: a file that cannot be written is left out of the result.
    /// </summary>
    public static class CrashReporter
    {
        /// <summary>
        /// Thread info and unloaded modules on top of the normal minidump: small, yet enough to
        /// read every thread's stack.
        /// </summary>
        private const int MiniDumpFlags = 0x00001000 | 0x00000020;

        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error read the failure code after a false
        /// return.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(nint process, int processId, SafeFileHandle file, int dumpType,
            nint exceptionParam, nint userStreamParam, nint callbackParam);

        public static string CrashDirectoryPath { get; } = Path.Combine(AppPaths.LogRoot, "crashes");

        public static CrashReportResult Capture(string source, object? exception, bool isTerminating)
        {
            string? logPath = null;
            string? dumpPath = null;
            try
            {
                Directory.CreateDirectory(CrashDirectoryPath);
                // The log and the dump share this base name, so the two files of one crash pair
                // up. The millisecond timestamp and process id keep reports from different crashes
                // or processes apart.
                var baseName = $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}";

                var candidateLog = Path.Combine(CrashDirectoryPath, baseName + ".log");
                File.WriteAllText(candidateLog,
                    $"Time: {DateTimeOffset.Now:O}\n" +
                    $"Source: {source}\n" +
                    $"Terminating: {isTerminating}\n" +
                    $"Version: {AppVersionInfo.ReleaseVersion}\n" +
                    $"OS: {RuntimeInformation.OSDescription} ({RuntimeInformation.ProcessArchitecture})\n" +
                    $"Runtime: {RuntimeInformation.FrameworkDescription}\n\n" +
                    (exception?.ToString() ?? "(no exception object)") + "\n");
                // This is set only after the write returns, so a failed log write leaves LogPath
                // null.
                logPath = candidateLog;

                if (isTerminating && OperatingSystem.IsWindows())
                {
                    var candidateDump = Path.Combine(CrashDirectoryPath, baseName + ".dmp");
                    // A failed dump leaves only the dump path null; the log path already recorded
                    // is kept.
                    if (WriteDump(candidateDump).Succeeded)
                        dumpPath = candidateDump;
                }
            }
            catch
            {
            }

            return new CrashReportResult(CrashDirectoryPath, logPath, dumpPath);
        }

        private static DumpWriteResult WriteDump(string dumpPath)
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                // FileMode.Create truncates any existing file with the same name.
                using var stream = new FileStream(dumpPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                if (MiniDumpWriteDump(process.Handle, process.Id, stream.SafeFileHandle, MiniDumpFlags, 0, 0, 0))
                    return new DumpWriteResult(true, null);

                var error = Marshal.GetLastWin32Error();
                // The stream is closed first because FileShare.None keeps the file locked while
                // the handle is open, which would block the delete.
                stream.Dispose();
                File.Delete(dumpPath);
                return new DumpWriteResult(false, error);
            }
            catch (Exception ex)
            {
                // An exception from opening the file or the process is turned into a failed
                // result, so it never reaches Capture.
                return new DumpWriteResult(false, ex.HResult);
            }
        }
    }
}
