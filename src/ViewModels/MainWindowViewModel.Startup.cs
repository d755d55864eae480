/*
 * After startup opens a single file, builds its navigation list later from two background sources:
 * a folder scan on a thread-pool task and an Explorer-based list on its own STA thread. Folder
 * results are applied on the UI thread only while the same file is shown, the sort order and
 * direction are unchanged and no archive, MTP or clipboard mode is active. They are dropped when
 * navigation already holds more than one file.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Ember.Models;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel
{
    public (int Width, int Height) GetNativePixelSize()
    {
        return (_nativePixelWidth, _nativePixelHeight);
    }

    /// <summary>
    /// Runs once for each target. The stored target is cleared before any work, so a second call
    /// for the same file returns at once. The sort settings are captured so that stale results can
    /// be rejected later.
    /// </summary>
    private void StartDeferredStartupNavigationBootstrap(string targetFile)
    {
        if (!string.Equals(_startupNavigationTargetFile, targetFile, StringComparison.OrdinalIgnoreCase))
            return;

        _startupNavigationTargetFile = null;

        // Without a directory part there is nothing to scan.
        var folder = Path.GetDirectoryName(targetFile);
        if (string.IsNullOrWhiteSpace(folder))
            return;

        var capturedSortOrder = _sortOrder;
        var capturedSortDirection = _sortDirection;

        // 1. Load real folder ordering in the background, unless the file
        // lives in a temporary cache location.
        if (!IsTemporaryCacheLocation(targetFile))
        {
            Task.Run(() => LoadFolderFileListBackground(
                targetFile, folder, capturedSortOrder, capturedSortDirection));
        }

        // 2. Explorer-driven navigation list. Runs on a dedicated STA thread
        // independent of the folder scan.
        var explorerThread = new Thread(() => LoadExplorerFileListBackground(
            targetFile, capturedSortOrder, capturedSortDirection))
        {
            IsBackground = true
        };
        // The Explorer list is built on an STA background thread, which does not keep the process
        // alive on exit.
        explorerThread.SetApartmentState(ApartmentState.STA);
        explorerThread.Start();
    }

    private void LoadFolderFileListBackground(string targetFile, string folder,
        ImageSortOrder capturedSortOrder, SortDirection capturedSortDirection)
    {
        try
        {
            var files = ImageNavigationService.GetSortedFilesInFolder(folder, capturedSortOrder, capturedSortDirection);
            // A folder with one file or none adds nothing to the list already shown.
            if (files.Count <= 1)
                return;

            // Invoke blocks this worker until the UI thread has applied or rejected the result.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // With allowExplorerOverride false, the scan gives way when navigation already has
                // more than one file, for example when the Explorer list arrived first.
                if (!CanApplyDeferredStartupNavigation(targetFile, capturedSortOrder, capturedSortDirection,
                        allowExplorerOverride: false))
                    return;

                _navigation.SetFolderFiles(folder, files, targetFile);
                // The whole list has changed, so the filmstrip is rebuilt by force.
                ApplyDeferredStartupNavigationResult(forceFilmstripRebuild: true);

                // Date order: kick off date refinement.
                if (_sortOrder == ImageSortOrder.Date)
                    StartExifRefinement();
            });
        }
        catch
        {
            // Non-fatal; keep explorer list if folder scan fails.
        }
    }

    /// <summary>
    /// Every condition must hold: none of the archive, MTP or clipboard modes, the same current
    /// file compared case-insensitively, an unchanged sort order and direction, and, unless
    /// override is allowed, at most one file in navigation.
    /// </summary>
    private bool CanApplyDeferredStartupNavigation(string targetFile, ImageSortOrder capturedSortOrder,
        SortDirection capturedSortDirection, bool allowExplorerOverride)
    {
        if (_isArchiveMode || _isMtpMode || _isClipboardMode)
            return false;
        if (!string.Equals(_currentFilePath, targetFile, StringComparison.OrdinalIgnoreCase))
            return false;
        if (_sortOrder != capturedSortOrder || _sortDirection != capturedSortDirection)
            return false;
        if (!allowExplorerOverride && _navigation.TotalCount > 1)
            return false;

        return true;
    }

    /// <summary>
    /// Copies the navigation index and count into the bound properties, refreshes the chrome and
    /// re-queries the commands. It preloads neighbouring images only for a valid image outside MTP
    /// and large-image mode.
    /// </summary>
    private void ApplyDeferredStartupNavigationResult(bool forceFilmstripRebuild)
    {
        CurrentIndex = _navigation.CurrentIndex;
        TotalCount = _navigation.TotalCount;
        RefreshNavigationChromeState(forceFilmstripRebuild);
        CommandManager.InvalidateRequerySuggested();
        if (_hasValidImage && !_isMtpMode && !IsLargeImageMode)
            PreloadAdjacentImages();
    }
}
