using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;
using Ember.Windows;

using WpfApp = System.Windows.Application;
namespace Ember;

public partial class App : WpfApp
{
    #region Win32 — SetForegroundWindow
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    private const int SW_RESTORE = 9;
    #endregion

    internal static nint PreviousForegroundWindow { get; private set; }
    internal static bool ForceWindowedMode { get; private set; }

    // ── Single-instance via Named Mutex + Named Pipe ──────────────────────
    private const string MutexName = "Ember_SingleInstance_A7F3B";
    private const string PipeName = "Ember_Pipe_A7F3B";
    private Mutex? _instanceMutex;
    private CancellationTokenSource? _pipeCts;
    private System.Windows.Threading.DispatcherTimer? _batchWindowTimer;
    private System.Windows.Threading.DispatcherTimer? _startupMaintenanceTimer;
    private bool _mutexOwned; // true once THIS process owns the mutex
    private int _fatalShutdownStarted;

    public App()
    {
        // Velopack's install, update and uninstall hooks must run before WPF starts.
        Velopack.VelopackApp.Build().Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        AppPaths.MigrateLegacyUserData();
        AppPaths.EnsureStorageDirectories();

        // Tiny worker invocations must never enter WPF/image startup paths.
        if (WindowsPropertyRatingService.TryHandleWorkerCommand(e.Args, out var workerExitCode))
        {
            // Environment.Exit ends the process without raising Exit or OnExit. The return is
            // never reached.
            Environment.Exit(workerExitCode);
            return;
        }

        // Capture the foreground window BEFORE Ember activates itself.
        // This is what Alt+Tab would normally bring into focus on close.
        PreviousForegroundWindow = GetForegroundWindow();
        ImageLoadService.InitializeMagickResourceLimits();
        Exit += (_, _) => LargeImageProxyCacheService.CancelActiveBuild(TimeSpan.FromSeconds(3));
        base.OnStartup(e);
        // Exceptions thrown before this point, including those from the storage setup above, are
        // not seen by these handlers.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        ScheduleDeferredStartupMaintenance();

        // Extract --windowed flag (force windowed mode at startup, independent of settings)
        var args = e.Args;
        if (args.Any(a => a.Equals("--windowed", StringComparison.OrdinalIgnoreCase)))
        {
            ForceWindowedMode = true;
            // The flag is removed so the parser and the forwarding code never see it.
            args = args.Where(a => !a.Equals("--windowed", StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        var cliArgs = CommandLineParser.Parse(args);

        // Determine the path to open: a folder takes priority over a file
        string? fileToOpen = null;
        var isFolder = false; // true when the path is a folder
        if (!string.IsNullOrWhiteSpace(cliArgs.FolderPath))
        {
            fileToOpen = cliArgs.FolderPath;
            isFolder = true;
        }
        else if (!string.IsNullOrWhiteSpace(cliArgs.FilePath))
        {
            fileToOpen = cliArgs.FilePath;
        }

        // Folder paths are not checked for existence here; file paths must exist.
        var hasValidPath = !string.IsNullOrWhiteSpace(fileToOpen) && (isFolder || File.Exists(fileToOpen));

        // If this is a real "open with" launch (folder or file), enforce single-instance.
        if (hasValidPath)
        {
            // The path is normalised before it is opened or forwarded, so relative arguments
            // resolve against this process's working directory.
            fileToOpen = Path.GetFullPath(fileToOpen!);

            // The mutex is only taken for launches with a path. Launches that open the home page
            // never take it and never forward.
            _instanceMutex = new Mutex(initiallyOwned: true, MutexName, out var isFirstInstance);

            if (isFirstInstance)
            {
                _mutexOwned = true;
                // We own the mutex — this is the single instance.
            }
            else
            {
                // Mutex already owned — forward the file(s) to the running instance and exit.
                var unforwardedFiles = SendFilesToExistingInstance(args);
                _instanceMutex.Dispose();
                _instanceMutex = null;

                // This holds the paths that could not be delivered, and any folder. It is empty
                // when every existing file was sent, or when no argument named an existing path.
                if (unforwardedFiles.Length == 0)
                {
                    // All files were successfully sent to the existing instance.
                    Shutdown();
                    return;
                }

                // Pipe was unavailable for the remaining files, or a folder was named — fall
                // through so this instance takes ownership and loads them itself.
                args = unforwardedFiles;
                cliArgs = CommandLineParser.Parse(args);
                // This process never owns the mutex, so it starts no pipe server and no batch
                // timer, and later launches cannot forward into it.
                fileToOpen = cliArgs.FolderPath ?? args[0];
            }
        }

        var homeWindow = new HomeWindow();
        // MainWindow is set before the pipe server starts, because incoming files are routed
        // through MainWindow.
        MainWindow = homeWindow;

        if (!hasValidPath)
        {
            homeWindow.Show();
            ScheduleUpdateChecks();
            PromptForInitialSetup(homeWindow);
            return;
        }

        // Primary instance: start the named pipe server so later launches can forward files
        if (_mutexOwned)
        {
            _pipeCts = new CancellationTokenSource();
            StartPipeServer(_pipeCts.Token);
        }

        // Open a specific folder or file if provided
        if (!string.IsNullOrWhiteSpace(cliArgs.FolderPath))
        {
            homeWindow.OpenFolder(fileToOpen!);

            // Batch window: after 1 second the lock is released so unrelated future
            // launches don't forward into this instance. Files already forwarded are
            // picked up by the pipe server regardless of when they arrived.
            if (_mutexOwned)
            {
                // DispatcherTimer ticks on the UI thread, which is the thread that acquired the
                // mutex in OnStartup. A Mutex can only be released by its owning thread, so
                // releasing it from a thread-pool callback would throw.
                _batchWindowTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _batchWindowTimer.Tick += (_, _) => { _batchWindowTimer.Stop(); ReleaseSingleInstanceLock(); };
                _batchWindowTimer.Start();
            }

            ScheduleUpdateChecks();
        }
        else
        {
            var isArchive = ArchiveService.IsArchiveFile(fileToOpen!);
            homeWindow.OpenFile(fileToOpen!, isArchive, cliArgs);

            // If multiple files were selected at the same time, each spawns a
            // separate process. The first to acquire the mutex becomes the primary
            // instance; all others were forwarded here via the named pipe. Collect
            // them all and sort so viewing starts at the alphabetically first file.
            if (!isArchive && cliArgs.AdditionalFiles.Length > 0)
            {
                // fileToOpen stays first. Additional files that no longer exist are skipped, so
                // the count exceeds 1 only when at least one remains.
                var allFiles = new List<string> { fileToOpen! };
                allFiles.AddRange(
                    cliArgs.AdditionalFiles
                        .Where(File.Exists)
                        .Select(Path.GetFullPath));

                if (allFiles.Count > 1)
                {
                    // Deferred so the window is fully loaded before we inject the list.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                    {
                        // If no viewer exists yet when this runs, the extra files are dropped.
                        if (homeWindow.GetCurrentViewer() is { } viewer)
                            viewer.HandleMultiFileArgs(allFiles.ToArray());
                    });
                }
            }

            if (_mutexOwned)
            {
                _batchWindowTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _batchWindowTimer.Tick += (_, _) => { _batchWindowTimer.Stop(); ReleaseSingleInstanceLock(); };
                _batchWindowTimer.Start();
            }

            ScheduleUpdateChecks();
        }
    }

    private void ScheduleDeferredStartupMaintenance()
    {
        // Upgrade/repair metadata for existing ProgIDs only after the initial
        // viewer window has had time to render. This avoids hitting the
        // fragile first-open path while still fixing already-registered
        // file types on users' machines.
        if (!FileAssociationService.IsManagementEnabled)
            return;

        // This is checked here to avoid the timer, and checked again on the worker because
        // settings may change during the 8 seconds.
        if (!FileAssociationService.IsExistingProgIdMetadataRefreshRequired())
            return;

        // OnExit stops this timer, so an exit within 8 seconds skips the refresh.
        _startupMaintenanceTimer?.Stop();
        _startupMaintenanceTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(8)
        };
        _startupMaintenanceTimer.Tick += (_, _) =>
        {
            _startupMaintenanceTimer?.Stop();
            _startupMaintenanceTimer = null;
            _ = Task.Run(RefreshExistingFileAssociationMetadataIfNeeded);
        };
        _startupMaintenanceTimer.Start();
    }

    private static void RefreshExistingFileAssociationMetadataIfNeeded()
    {
        var changed = false;
        try
        {
            if (!FileAssociationService.IsManagementEnabled)
                return;

            if (!FileAssociationService.IsExistingProgIdMetadataRefreshRequired())
                return;

            // The |= operator does not short-circuit, so all three steps always run. Listeners are
            // then notified once if any of them changed something.
            changed |= FileAssociationService.RefreshExistingProgIdMetadata();
            changed |= FileAssociationService.EnsureHiddenExtensionMetadata();
            changed |= FileAssociationService.RegisterApplicationCapabilities();

            if (changed)
                FileAssociationService.NotifyAssociationsChanged();

            // This is reached only when nothing above threw. After a failure the refresh is still
            // marked as required and is attempted again on the next start.
            FileAssociationService.MarkExistingProgIdMetadataRefreshComplete();
        }
        catch { }
    }

    private void ReleaseSingleInstanceLock()
    {
        // Cancelling first stops new connections. Connections already accepted are still read,
        // because their handlers do not use this token.
        _pipeCts?.Cancel();
        _pipeCts?.Dispose();
        _pipeCts = null;

        // This runs from both the batch timer and OnExit; the null checks make the second call a
        // no-op.
        if (_instanceMutex != null && _mutexOwned)
        {
            try { _instanceMutex.ReleaseMutex(); } catch { }
            _mutexOwned = false;
        }

        _instanceMutex?.Dispose();
        _instanceMutex = null;
    }

    private static void ScheduleUpdateChecks()
    {
        // Keep update checks opportunistic and delayed so first paint always wins.
        AppUpdateService.Instance.ScheduleAutomaticCheck();
    }

    private static void PromptForInitialSetup(HomeWindow homeWindow)
    {
        if (!InstallExperienceState.ShouldPromptForInitialSetup())
            return;

        // Background priority lets the home window render before the modal box appears.
        _ = homeWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The prompt is marked as shown before the box opens, so it counts as shown however
            // the box ends.
            InstallExperienceState.MarkInitialSetupPromptShown();

            var result = System.Windows.MessageBox.Show(
                "Would you like to choose which file types Ember opens by default now?",
                "Set Up Ember",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
                homeWindow.OpenSettingsWindow(SettingsSection.FileAssociations);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _batchWindowTimer?.Stop();
        _startupMaintenanceTimer?.Stop();
        DispatcherUnhandledException -= OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= OnAppDomainUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        CursorVisibilityHelper.RestoreOverrideCursor();
        CursorVisibilityHelper.TryForceArrowCursor();
        AppUpdateService.Instance.TryScheduleSilentApplyOnExit();
        ReleaseSingleInstanceLock();
        base.OnExit(e);
    }

    #region Single-instance helpers
    private static string[] SendFilesToExistingInstance(string[] args)
    {
        return ForwardFilesToExistingInstance(args, TrySendFileToExistingInstance);
    }

    /// <summary>
    /// Sends each valid file path to the running instance via <paramref name="sendFile"/>.
    /// Returns the list of file paths that could NOT be delivered (e.g. pipe unavailable).
    /// The caller uses the return value to decide whether to shut down or take ownership.
    /// </summary>
    internal static string[] ForwardFilesToExistingInstance(string[] args, Func<string, bool> sendFile)
    {
        var unforwarded = new List<string>();

        foreach (var arg in args)
        {
            // The running instance takes only files, so a folder is counted as undelivered and
            // this instance opens it. Missing paths are skipped.
            if (Directory.Exists(arg))
            {
                unforwarded.Add(Path.GetFullPath(arg));
                continue;
            }

            if (!File.Exists(arg))
                continue;

            var fullPath = Path.GetFullPath(arg);

            if (!sendFile(fullPath))
            {
                unforwarded.Add(fullPath);
            }
        }

        return unforwarded.ToArray();
    }

    private static bool TrySendFileToExistingInstance(string fullPath)
    {
        // Up to 3 attempts, each with a 2000 ms connect timeout and 100 ms pauses between them.
        // That is about 3 × 2000 + 2 × 100 = 6200 ms per file in the worst case, spent on the UI
        // thread during startup.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // CurrentUserOnly on both ends keeps a launch by another user from reaching this
                // instance.
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
                client.Connect(timeout: 2000);
                using var writer = new StreamWriter(client);
                // Each connection carries exactly one newline-terminated path; the server reads a
                // single line.
                writer.WriteLine(fullPath);
                writer.Flush();
                // True means the path was written and flushed, not that the receiver accepted it.
                // The receiver may still drop unsupported types.
                return true;
            }
            catch { }

            if (attempt < 2)
                Thread.Sleep(100);
        }

        return false;
    }

    private void StartPipeServer(CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;
                try
                {
                    // MaxAllowedServerInstances lets a new instance listen while earlier
                    // connections are still being read on their own tasks.
                    server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte,
                        // Asynchronous lets the token end WaitForConnectionAsync; without it the
                        // wait blocks and goes on after cancellation.
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(ct);
                    // This is not awaited, so the loop goes straight back to listening.
                    _ = HandlePipeConnectionAsync(server);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled wait leaves the instance open and connectable; a later launch
                    // could send its file into it and lose it, so it is closed here.
                    server?.Dispose();
                    break;
                }
                catch
                {
                    // Failures other than cancellation close the instance too, then wait 500 ms
                    // before listening again.
                    server?.Dispose();
                    try { await Task.Delay(500, ct); } catch (OperationCanceledException) { break; }
                }
            }
        }, ct);
    }

    private async Task HandlePipeConnectionAsync(NamedPipeServerStream server)
    {
        try
        {
            using (server)
            using (var reader = new StreamReader(server))
            {
                var line = await reader.ReadLineAsync();
                if (!string.IsNullOrWhiteSpace(line))
                {
                    var incoming = line.Trim();
                    // The receiving side checks existence and type again. Rejected paths are
                    // dropped silently, while the sender has already counted them as delivered.
                    if (File.Exists(incoming) &&
                        (ImageNavigationService.IsSupportedFile(incoming) || ArchiveService.IsArchiveFile(incoming)))
                    {
                        _ = Dispatcher.BeginInvoke(() =>
                        {
                            if (MainWindow is HomeWindow hw)
                                hw.HandleIncomingFile(incoming);
                        });
                    }
                }
            }
        }
        catch { }
    }
    #endregion

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true;
        // Interlocked is used because the AppDomain handler may race on another thread. MessageBox
        // pumps messages, so later dispatcher exceptions arrive here again and must not open a
        // second box.
        if (Interlocked.Exchange(ref _fatalShutdownStarted, 1) != 0)
            return;

        CursorVisibilityHelper.RestoreOverrideCursor();
        CursorVisibilityHelper.TryForceArrowCursor();

        var report = CrashReporter.Capture("dispatcher", e.Exception, isTerminating: true);
        System.Windows.MessageBox.Show(
            BuildFatalErrorMessage(e.Exception, report),
            "Ember Image Viewer - Fatal Error",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        Shutdown(-1);
    }

    private void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // Once the dispatcher handler has started shutdown, this handler records nothing.
        if (Interlocked.Exchange(ref _fatalShutdownStarted, 1) != 0)
            return;

        // No message box is shown here, since the process may be terminating.
        CursorVisibilityHelper.TryForceArrowCursor();

        try
        {
            CrashReporter.Capture("appdomain", e.ExceptionObject, e.IsTerminating);
        }
        catch
        {
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            CrashReporter.Capture("task-unobserved", e.Exception, isTerminating: false);
            // SetObserved is skipped if Capture throws.
            e.SetObserved();
        }
        catch
        {
        }
    }

    private static string BuildFatalErrorMessage(Exception exception, CrashReportResult report)
    {
        // Only one level of inner exception is used.
        var summary = exception.InnerException?.Message ?? exception.Message;
        // Either a log or a dump alone is enough to report a saved location.
        if (report.HasLog || report.HasDump)
        {
            return $"{summary}\n\n" +
                   $"Crash files were saved to:\n{report.DirectoryPath}\n\n" +
                   "Please send the newest .log and .dmp files for diagnosis.";
        }

        return $"{summary}\n\n" +
               "Ember could not save a crash report.\n" +
               $"Expected folder:\n{CrashReporter.CrashDirectoryPath}";
    }
}
