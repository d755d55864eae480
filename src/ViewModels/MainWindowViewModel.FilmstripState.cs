/*
 * Keeps a window of navigation items as filmstrip view models, with spacer widths standing in for
 * the items before and after that window, and loads their thumbnails in the background. The view
 * reports its visible range to UpdateFilmstripVisibleRange, which normalizes it, lets
 * EnsureFilmstripPresentationWindow decide whether the presented window must be rebuilt, and then
 * starts thumbnail loading. Loading first clears thumbnails outside a working-set range, then
 * plans the presented items that lack one. It cancels the previous run and loads the plan in order
 * on one background task, which waits on _filmstripLoadGate first. Item properties are set through
 * the dispatcher. The presented, visible and current-selection indices and _filmstripLoadCts are
 * shared by all these steps.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Ember.Infrastructure;
using Ember.Services;

namespace Ember.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Returns true only when the presented items were rebuilt. It returns false both for an empty
    /// list, which resets the presentation, and for the case where only the spacer widths change.
    /// </summary>
    private bool EnsureFilmstripPresentationWindow(bool forceRebuild)
    {
        var totalCount = _navigation.TotalCount;
        if (totalCount <= 0)
        {
            ResetFilmstripPresentation(true);
            return false;
        }

        var currentIndex = _navigation.CurrentIndex;
        // The helper compares the current index and the visible range with the presented range to
        // pick the new start and end, and to say whether a rebuild is needed; forceRebuild is
        // passed through to it.
        var window = ViewerFilmstripLayoutHelper.ResolvePresentationWindow(totalCount, currentIndex, _filmstripVisibleStart, _filmstripVisibleEnd, _filmstripPresentedStart, _filmstripPresentedEnd, forceRebuild);

        if (!window.RequiresRebuild)
        {
            // Even without a rebuild, the spacer counts from the helper are applied, so the
            // spacers stay consistent with the total count.
            SetFilmstripSpacerWidths(window.LeadingSpacerCount, window.TrailingSpacerCount);
            return false;
        }

        RebuildPresentedFilmstripWindow(window.StartIndex, window.EndIndex, currentIndex, totalCount);
        return true;
    }

    /// <summary>
    /// Cancels any running load and clears the loading flags first, so an earlier run stops before
    /// the items it holds are replaced. An earlier run skips assigning Thumbnail once its token is
    /// canceled.
    /// </summary>
    private void RebuildPresentedFilmstripWindow(int startIndex, int endIndex, int currentIndex, int totalCount)
    {
        CancelFilmstripThumbnailLoading(clearLoadingFlags: true);

        // Maps each presented item by index so that items still valid can be reused below; with
        // duplicate indices, the last item wins.
        var existingItems = new Dictionary<int, FilmstripItemViewModel>(_filmstripItems.Count);
        foreach (var item in _filmstripItems)
            existingItems[item.Index] = item;

        // Asks for endIndex - startIndex + 1 items, for example 20 items for the range 10..29;
        // fewer may come back.
        var items = BottomChrome.Navigation.GetItems(startIndex, endIndex - startIndex + 1);
        var rebuiltItems = new List<FilmstripItemViewModel>(items.Count);
        foreach (var item in items)
        {
            // Both the index and the stable identity must match before an item is reused and keeps
            // its loaded thumbnail. A different file that now sits at the same index gets a new
            // view model.
            if (existingItems.TryGetValue(item.Index, out var existingItem)
                && string.Equals(existingItem.StableIdentity, item.StableIdentity, StringComparison.OrdinalIgnoreCase))
            {
                existingItem.IsCurrent = item.IsCurrent;
                rebuiltItems.Add(existingItem);
                continue;
            }

            rebuiltItems.Add(new FilmstripItemViewModel(item.SourceKey, item.StableIdentity, item.DisplayName, item.Index,
                BottomChrome.Navigation.TryGetThumbnailHint(item))
            {
                IsCurrent = item.IsCurrent
            });
        }

        // Refills the existing collection in place rather than replacing the instance.
        _filmstripItems.Clear();
        foreach (var item in rebuiltItems)
            _filmstripItems.Add(item);

        _filmstripPresentedStart = startIndex;
        // The end is derived from how many items actually came back; an empty result stores start
        // - 1, which marks an empty range.
        _filmstripPresentedEnd = rebuiltItems.Count > 0 ? startIndex + rebuiltItems.Count - 1 : startIndex - 1;
        _filmstripCurrentSelectionIndex = currentIndex;
        // The leading count is the number of items before the window and the trailing count is the
        // number after it. With a total of 100 and a window of 10..29 this gives 10 and 70; with
        // an empty window the trailing count is the whole total.
        SetFilmstripSpacerWidths(_filmstripPresentedStart, _filmstripPresentedEnd >= _filmstripPresentedStart ? totalCount - _filmstripPresentedEnd - 1 : totalCount);
    }

    private void SetFilmstripSpacerWidths(int leadingItemCount, int trailingItemCount)
    {
        // Each item outside the window reserves 43 units, and negative counts are clamped to zero.
        // For example, 10 items give a width of 430.
        FilmstripLeadingSpacerWidth = Math.Max(0, leadingItemCount) * 43d;
        FilmstripTrailingSpacerWidth = Math.Max(0, trailingItemCount) * 43d;
    }

    /// <summary>
    /// Moves the IsCurrent flag only when the navigation index has changed. Either the old item or
    /// the new one may lie outside the presented window; the lookup then gives null and that side
    /// is skipped, but the stored index is still updated.
    /// </summary>
    private void UpdateFilmstripCurrentItem()
    {
        var currentIndex = _navigation.CurrentIndex;
        if (_filmstripCurrentSelectionIndex == currentIndex)
            return;

        var previousCurrent = GetPresentedFilmstripItem(_filmstripCurrentSelectionIndex);
        if (previousCurrent != null && previousCurrent.IsCurrent)
            previousCurrent.IsCurrent = false;

        _filmstripCurrentSelectionIndex = currentIndex;

        var newCurrent = GetPresentedFilmstripItem(currentIndex);
        if (newCurrent != null && !newCurrent.IsCurrent)
            newCurrent.IsCurrent = true;
    }

    /// <summary>
    /// Entry point for the view while it scrolls. Nothing happens when the list is empty, the
    /// filmstrip is hidden, the normalized range is invalid or the range has not changed, so
    /// repeated reports of the same range cause no rebuild and no reload.
    /// </summary>
    public void UpdateFilmstripVisibleRange(int visibleStart, int visibleEnd)
    {
        var totalCount = _navigation.TotalCount;
        if (totalCount <= 0 || !CanShowFilmstrip)
            return;

        var normalized = ViewerFilmstripLayoutHelper.ResolveVisibleRange(totalCount, _navigation.CurrentIndex, visibleStart, visibleEnd);

        if (!normalized.IsValid)
            return;

        if (_filmstripVisibleStart == normalized.Start && _filmstripVisibleEnd == normalized.End)
            return;

        _filmstripVisibleStart = normalized.Start;
        _filmstripVisibleEnd = normalized.End;
        // The result is ignored: loading starts whether or not the window was rebuilt.
        EnsureFilmstripPresentationWindow(false);
        StartFilmstripThumbnailLoading();
    }

    private void StartFilmstripThumbnailLoading()
    {
        var totalCount = _navigation.TotalCount;
        if (!CanShowFilmstrip || _filmstripItems.Count == 0 || totalCount <= 0)
            return;

        var currentIndex = _navigation.CurrentIndex;
        var visibleRange = ViewerFilmstripLayoutHelper.ResolveVisibleRange(totalCount, currentIndex, _filmstripVisibleStart, _filmstripVisibleEnd);

        if (!visibleRange.IsValid)
            return;

        // Trims before planning, so items outside the working set lose their thumbnails and stay
        // out of the plan unless the plan covers them again.
        TrimFilmstripWorkingSet(totalCount, currentIndex, visibleRange);

        var itemsToLoad = BuildFilmstripLoadPlan(totalCount, currentIndex, visibleRange);
        // With an empty plan, any run already going is left alone.
        if (itemsToLoad.Count == 0)
            return;

        // Cancels the previous run without clearing the loading flags; that run's own finally
        // block clears the flag of the item it was loading.
        CancelFilmstripThumbnailLoading(clearLoadingFlags: false);

        var cts = new CancellationTokenSource();
        // The source is stored so that the next start or a rebuild can cancel and dispose it.
        _filmstripLoadCts = cts;
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            var gateAcquired = false;

            try
            {
                // The gate must be held before any item loads, so a new run waits for the previous
                // one to let go. A cancel during the wait throws OperationCanceledException, which
                // is swallowed below.
                await _filmstripLoadGate.WaitAsync(token).ConfigureAwait(false);
                gateAcquired = true;

                foreach (var item in itemsToLoad)
                {
                    if (token.IsCancellationRequested)
                        break;

                    await LoadFilmstripThumbnailAsync(item, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Releases only after a successful wait, because a canceled wait never took the
                // gate.
                if (gateAcquired)
                    _filmstripLoadGate.Release();
            }
        }, token);
    }

    /// <summary>
    /// Drops the cached thumbnail for the path. For the first filmstrip item with that source key,
    /// it also drops the thumbnail for the hint's file-system path when that path differs, and
    /// clears Thumbnail so the next plan includes the item again.
    /// </summary>
    internal void RefreshThumbnailForTransformedFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            return;

        // Invalidate thumbnail disk cache and filmstrip thumbnail so both get
        // regenerated.
        _thumbnailCacheService.RemoveThumbnail(filePath);

        foreach (var item in _filmstripItems)
        {
            if (!string.Equals(item.SourceKey, filePath, StringComparison.OrdinalIgnoreCase))
                continue;

            var archivePath = item.ThumbnailHint?.FileSystemPath;
            if (!string.IsNullOrEmpty(archivePath)
                && !string.Equals(archivePath, filePath, StringComparison.OrdinalIgnoreCase))
                _thumbnailCacheService.RemoveThumbnail(archivePath);

            item.Thumbnail = null;
            break;
        }

        // Runs even if no item matched; the plan may then be empty and nothing new starts.
        StartFilmstripThumbnailLoading();
    }

    /// <summary>
    /// Keeps the helper's index order and skips indices that are not presented or whose items
    /// already have a thumbnail.
    /// </summary>
    private List<FilmstripItemViewModel> BuildFilmstripLoadPlan(int totalCount, int currentIndex, ViewerFilmstripIndexRange visibleRange)
    {
        var plan = new List<FilmstripItemViewModel>();
        var indices = ViewerFilmstripLayoutHelper.BuildLoadPlan(totalCount, currentIndex, visibleRange.Start, visibleRange.End);

        foreach (var index in indices)
        {
            var item = GetPresentedFilmstripItem(index);
            if (item != null && !item.HasThumbnail)
                plan.Add(item);
        }

        return plan;
    }

    /// <summary>
    /// Picks one source from the hint. An archive entry index decodes the entry's current bytes, or
    /// else extracts the entry under its cache identity. A shared-cache hint uses its file-system
    /// path, and outside archive mode the source key is used. Any other case leaves the thumbnail
    /// null.
    /// </summary>
    private async Task LoadFilmstripThumbnailAsync(FilmstripItemViewModel item, CancellationToken token)
    {
        if (item.HasThumbnail)
            return;

        // Checks HasThumbnail again on the UI thread, because it may have been set since the first
        // check.
        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (!item.HasThumbnail)
                item.IsLoading = true;
        });

        BitmapSource? thumbnail = null;
        try
        {
            // Try archive-specific thumbnail loading first, before the
            // shared-cache check.
            var hint = item.ThumbnailHint;
            if (hint.HasValue && hint.Value.ArchiveEntryIndex.HasValue)
            {
                var entryIndex = hint.Value.ArchiveEntryIndex.Value;
                // Takes the session field once, so the extraction closure below uses this session
                // even if the field changes later.
                var archiveSession = _archiveSession;
                var extension = hint.Value.Extension;

                // When bytes for this source key are available, they are decoded directly,
                // skipping extraction and the generated cache.
                var currentEntryBytes = GetCurrentArchiveEntryBytes(item.SourceKey);
                var extractLimit = GetArchiveThumbnailExtractLimit(extension);
                var archCacheId = GetArchiveThumbnailCacheIdentity(item.SourceKey);

                if (currentEntryBytes != null)
                {
                    thumbnail = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        return ImageLoadService.LoadThumbnail(currentEntryBytes, extension, FilmstripThumbnailSize);
                    }, token).ConfigureAwait(false);
                }
                else
                {
                    // The factory returns null when there is no session or the extraction fails.
                    // The extraction is capped by a limit based on the extension, and the temp
                    // file is deleted in the finally block on every path.
                    thumbnail = await _thumbnailCacheService.GetGeneratedThumbnailAsync(
                        archCacheId,
                        () =>
                        {
                            token.ThrowIfCancellationRequested();
                            if (archiveSession == null)
                                return null;

                            var tempPath = CreateArchiveThumbnailTempPath(extension);
                            try
                            {
                                if (!archiveSession.ExtractEntryToFile(entryIndex, tempPath, extractLimit))
                                    return null;

                                token.ThrowIfCancellationRequested();
                                return ImageLoadService.LoadThumbnail(tempPath, FilmstripThumbnailSize);
                            }
                            finally
                            {
                                TryDeleteArchiveThumbnailTempPath(tempPath);
                            }
                        }).ConfigureAwait(false);
                }
            }
            else if (hint.HasValue && hint.Value.UsesSharedCache && hint.Value.FileSystemPath != null)
            {
                thumbnail = await _thumbnailCacheService
                    .GetThumbnailAsync(
                        hint.Value.FileSystemPath,
                        fileSize: 0,
                        lastModified: default)
                    .ConfigureAwait(false);
            }
            else if (!_isArchiveMode)
            {
                thumbnail = await _thumbnailCacheService
                    .GetThumbnailAsync(
                        item.SourceKey,
                        fileSize: 0,
                        lastModified: default)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // A canceled load sets no thumbnail; the finally block below still clears IsLoading.
            return;
        }
        catch
        {
            // Any other failure is treated as having no thumbnail.
            thumbnail = null;
        }
        finally
        {
            // Clears IsLoading on every exit path, including cancellation.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                item.IsLoading = false;
            });
        }

        // The token is checked again inside the dispatcher call, because a cancel can arrive while
        // that call waits.
        if (token.IsCancellationRequested || thumbnail == null)
            return;

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            if (!token.IsCancellationRequested)
                item.Thumbnail = thumbnail;
        });
    }

    /// <summary>
    /// Releases the thumbnails of presented items outside the keep range, which limits how many
    /// decoded thumbnails are held, and resets their loading flags.
    /// </summary>
    private void TrimFilmstripWorkingSet(int totalCount, int currentIndex, ViewerFilmstripIndexRange visibleRange)
    {
        if (_filmstripItems.Count == 0)
            return;

        var keepRange = ViewerFilmstripLayoutHelper.GetWorkingSetRange(totalCount, currentIndex, visibleRange.Start, visibleRange.End);

        if (!keepRange.IsValid)
            return;

        foreach (var item in _filmstripItems)
        {
            if (item.Index < keepRange.Start || item.Index > keepRange.End)
            {
                item.Thumbnail = null;
                item.IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Cancels, disposes and clears the source in that order. It does nothing when no source is
    /// stored; by default it also resets every item's loading flag.
    /// </summary>
    private void CancelFilmstripThumbnailLoading(bool clearLoadingFlags = true)
    {
        _filmstripLoadCts?.Cancel();
        _filmstripLoadCts?.Dispose();
        _filmstripLoadCts = null;

        if (!clearLoadingFlags)
            return;

        foreach (var item in _filmstripItems)
            item.IsLoading = false;
    }

    /// <summary>
    /// Builds a unique file name from a GUID in "N" form plus the extension with a leading dot, so
    /// "jpg" becomes ".jpg". An empty extension or a bare "." becomes ".bin".
    /// </summary>
    private static string CreateArchiveThumbnailTempPath(string extension)
    {
        var dir = Path.Combine(AppPaths.CacheRoot, "archivethumbtmp");
        Directory.CreateDirectory(dir);
        var ext = extension.StartsWith('.') ? extension : "." + extension;
        if (string.IsNullOrWhiteSpace(ext) || ext == ".")
            ext = ".bin";
        return Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);
    }

    /// <summary>
    /// Deletion is best-effort, and any failure is ignored.
    /// </summary>
    private static void TryDeleteArchiveThumbnailTempPath(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }
}
