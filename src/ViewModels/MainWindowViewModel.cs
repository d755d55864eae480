/*
 * Backs the viewer window's AI-generation metadata panel and its bottom chrome and filmstrip, and
 * declares the state fields the rest of the view model shares. Metadata is read off the UI thread
 * through Task.Run, then kept only if no reset or file change happened during the await;
 * CurrentAiInfo then raises HasAiMetadata and re-queries the copy commands. Chrome and filmstrip
 * properties are computed from shared fields such as _totalCount, _isClipboardMode, _isMtpMode and
 * _chromeMode. UpdateFilmstripEligibilityProperties and UpdateContextSegment compare each computed
 * value with a cached _last* copy and raise PropertyChanged only when it differs. Navigation
 * changes flow through RefreshNavigationChromeState, which refreshes the bottom chrome, status
 * text, context segment and then the filmstrip window.
 */
using Ember.Infrastructure;
using Ember.Models;
using Ember.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static Ember.ViewModels.MainWindowViewModel;

namespace Ember.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        // ----------------------------------------------
        //  AI Generation Metadata panel state
        // ----------------------------------------------
        private AiGenerationInfo _currentAiInfo;
        /// <summary>
        /// Reset to false both by ResetAiMetadataState and whenever a new metadata result is
        /// applied, so each image starts with the prompt collapsed.
        /// </summary>
        private bool _isAiPromptExpanded;
        /// <summary>
        /// Source key of the most recent metadata load started. It is compared case-insensitively
        /// to skip reloading the same file, and cleared on reset so that file can be read again.
        /// </summary>
        private string _aiMetadataKey;
        /// <summary>
        /// Token source of the in-flight metadata read, or null when none is running.
        /// ResetAiMetadataState cancels it, and the load's finally block clears the field only if
        /// it still holds this same instance.
        /// </summary>
        private CancellationTokenSource _aiMetadataCts;
        /// <summary>
        /// Bumped by every reset. A load captures it before awaiting and drops its result if the
        /// value has moved on, for example id 5 captured, a reset makes it 6, so the result is
        /// discarded.
        /// </summary>
        private int _aiMetadataRequestId;

        // Commands for the AI metadata panel.
        public ICommand CopyPromptCommand { get; private set; }            // clipboard-optimized prompt
        public ICommand CopyGenerationDataCommand { get; private set; }    // raw chunk text
        public ICommand ToggleAiPromptCommand { get; private set; }        // show-more / show-less

        /// <summary>
        /// Both copy commands read _currentAiInfo in their can-execute checks. They depend on the
        /// CurrentAiInfo setter calling CommandManager.InvalidateRequerySuggested to re-evaluate
        /// after the info changes.
        /// </summary>
        private void InitializeAiMetadataCommands()
        {
            // Enabled whenever PromptForClipboard is non-null. CopyPrompt additionally ignores a
            // whitespace-only prompt, so the button can be enabled yet do nothing.
            CopyPromptCommand = new RelayCommand(
                () => CopyPrompt(),
                () => _currentAiInfo?.PromptForClipboard != null);

            CopyGenerationDataCommand = new RelayCommand(
                () => CopyGenerationData(),
                () => _currentAiInfo?.HasRawText == true);

            // No can-execute predicate, so the toggle is always available even when no metadata is
            // shown.
            ToggleAiPromptCommand = new RelayCommand(
                () => { IsAiPromptExpanded = !IsAiPromptExpanded; },
                null);
        }

        /// <summary>
        /// Only the load path and ResetAiMetadataState assign this; a null value hides the panel
        /// through HasAiMetadata.
        /// </summary>
        public AiGenerationInfo CurrentAiInfo
        {
            get => _currentAiInfo;
            private set
            {
                // SetProperty reports false for an unchanged value, so repeated assignments raise
                // no notifications and force no command re-query.
                if (!SetProperty(ref _currentAiInfo, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(HasAiMetadata));
                // WPF does not re-query can-execute on its own when this field changes, so without
                // this the copy buttons would keep their previous enabled state.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Computed from the field rather than stored, so the CurrentAiInfo setter must raise its
        /// change notification by hand.
        /// </summary>
        public bool HasAiMetadata => _currentAiInfo != null;

        public bool IsAiPromptExpanded
        {
            get => _isAiPromptExpanded;
            set
            {
                // AiPromptToggleText is derived from this flag, so it is notified only when the
                // flag actually flips.
                if (SetProperty(ref _isAiPromptExpanded, value))
                    OnPropertyChanged(nameof(AiPromptToggleText));
            }
        }

        public string AiPromptToggleText => _isAiPromptExpanded ? "Show less" : "Show more";

        /// <summary>
        /// Called when the current image changes. The order matters: the request id is bumped
        /// first, so any load still awaiting sees a mismatch even if it ignores cancellation. The
        /// field is nulled before cancel and dispose, so that load's finally block finds no
        /// matching instance to clear.
        /// </summary>
        private void ResetAiMetadataState()
        {
            _aiMetadataRequestId++;
            var oldCts = _aiMetadataCts;
            _aiMetadataCts = null;
            if (oldCts != null)
            {
                oldCts.Cancel();
                oldCts.Dispose();
            }

            // Clearing the key lets EnsureAiMetadataLoaded start a fresh read even if the same
            // file is shown again.
            _aiMetadataKey = null;
            IsAiPromptExpanded = false;
            CurrentAiInfo = null;
        }

        /// <summary>
        /// Declared async void, so every failure must be caught here; the catch blocks below
        /// swallow cancellation and any read error. The previous CurrentAiInfo stays untouched on
        /// every early return.
        /// </summary>
        private async void EnsureAiMetadataLoaded()
        {
            // No request is available for the current selection, so nothing is started.
            if (!TryCreateCurrentDetailedMetadataRequest(out var request))
            {
                return;
            }

            // The load goes ahead if either the display name or the source path passes the format
            // check, so a source key without a recognizable extension can still qualify through
            // its display name.
            if (!AiMetadataService.IsCandidateFormat(request.DisplayName)
                && !AiMetadataService.IsCandidateFormat(request.SourcePath))
            {
                return;
            }

            // Set before the await, so a second call for the same file while the first is still
            // reading is skipped as well.
            if (string.Equals(_aiMetadataKey, request.SourceKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Stored in the field so a later ResetAiMetadataState can cancel this particular read.
            var cts = new CancellationTokenSource();
            _aiMetadataCts = cts;
            var token = cts.Token;
            // Snapshot compared after the await to detect a reset that happened while reading.
            var requestId = _aiMetadataRequestId;
            _aiMetadataKey = request.SourceKey;

            try
            {
                // The token is passed to Task.Run as well as checked inside. A cancellation before
                // the task starts ends it as canceled, and the await then throws
                // OperationCanceledException.
                var info = await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();

                    // In-memory sources supply bytes, and the display name is passed alongside
                    // them, presumably because the bytes carry no file name to judge the format
                    // by.
                    if (request.SourceBytes != null)
                    {
                        return AiMetadataService.TryRead(request.SourceBytes, request.DisplayName);
                    }

                    // Falls back to the source key when no separate path is set, so a plain file
                    // key is read directly from disk.
                    return AiMetadataService.TryRead(string.IsNullOrWhiteSpace(request.SourcePath)
                        ? request.SourceKey
                        : request.SourcePath);
                }, token);

                // The result is discarded in three cases: the token was canceled, a reset happened
                // since the start, or the viewer now shows a different file than the one
                // requested.
                if (token.IsCancellationRequested
                    || requestId != _aiMetadataRequestId
                    || !string.Equals(_currentFilePath, request.SourceKey, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The prompt is collapsed before the new info is shown. If TryRead returned null,
                // the assignment clears the panel.
                IsAiPromptExpanded = false;
                CurrentAiInfo = info;
            }
            catch (OperationCanceledException)
            {
                // Selection changed before detection completed.
            }
            catch (Exception)
            {
                // Metadata reading is a non-critical enrichment.
            }
            finally
            {
                // A newer load or a reset may have replaced the field; clearing it unconditionally
                // would lose that newer token source.
                if (ReferenceEquals(_aiMetadataCts, cts))
                {
                    _aiMetadataCts = null;
                }

                // Disposed on every path, including early returns and swallowed exceptions.
                cts.Dispose();
            }
        }

        /// <summary>
        /// The toast reflects the TryCopyText result, so a clipboard failure is reported instead of
        /// being silently ignored.
        /// </summary>
        private void CopyPrompt()
        {
            var prompt = _currentAiInfo?.PromptForClipboard;
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return;
            }

            if (ViewerFileShellService.TryCopyText(prompt))
            {
                ToastRequested?.Invoke("Prompt copied");
            }
            else
            {
                ToastRequested?.Invoke("Failed to copy prompt");
            }
        }

        /// <summary>
        /// Copies the unparsed RawText rather than the clipboard-optimized prompt. Empty or
        /// whitespace text is skipped without a toast.
        /// </summary>
        private void CopyGenerationData()
        {
            var rawText = _currentAiInfo?.RawText;
            if (string.IsNullOrWhiteSpace(rawText))
            {
                return;
            }

            if (ViewerFileShellService.TryCopyText(rawText))
            {
                ToastRequested?.Invoke("Generation data copied");
            }
            else
            {
                ToastRequested?.Invoke("Failed to copy generation data");
            }
        }


        // ----------------------------------------------
        //  Filmstrip / chrome state
        // ----------------------------------------------

        private const int FilmstripThumbnailSize = 96;
        private CancellationTokenSource _filmstripLoadCts;
        /// <summary>
        /// The user's chosen mode, which may differ from EffectiveChromeMode when the filmstrip is
        /// not eligible for the current source.
        /// </summary>
        private ChromeMode _chromeMode;
        /// <summary>
        /// Spacer widths around the presented filmstrip window; ResetFilmstripPresentation sets
        /// both to 0.
        /// </summary>
        private double _filmstripLeadingSpacerWidth;
        private double _filmstripTrailingSpacerWidth;
        private bool _isFilmstripPointerOver;
        /// <summary>
        /// The _last* fields hold the values most recently announced through PropertyChanged.
        /// UpdateFilmstripEligibilityProperties and UpdateContextSegment compare against them so
        /// computed properties notify only on a real change.
        /// </summary>
        private bool _lastIsFilmstripEligible;
        private bool _lastCanShowFilmstrip;
        private ChromeMode _lastEffectiveChromeMode;
        private bool _lastShowChromeControls;
        private bool _lastShowPageContextSegment;
        private bool _lastShowFolderContextSegment;
        /// <summary>
        /// Set only through SetReadingContextSegmentVisible, and shown as "Tall image" when no page
        /// or folder segment takes precedence.
        /// </summary>
        private bool _showReadingContextSegment;
        private bool _lastShowReadingContextSegment;
        private bool _lastHasContextSegment;

        // ----------------------------------------------
        //  Viewer state
        // ----------------------------------------------

        private readonly ImageNavigationService _navigation;
        private readonly UserPreferences _preferences;
        private DispatcherTimer _slideshowTimer;
        private DispatcherTimer _reloadDebounceTimer;
        /// <summary>
        /// Set when the user moves to another item, for example through NavigateToFilmstripIndex.
        /// </summary>
        private bool _hasNavigated;
        private bool _initialLoadStarted;
        private CancellationTokenSource _loadCts;

        // Full-resolution managed decode state
        private CancellationTokenSource _fullResCts;          // cancellable background render
        private CancellationTokenSource _preloadCts;          // adjacent preload
        private CancellationTokenSource _folderLoadFeedbackCts;
        private CancellationTokenSource _archiveLoadCts;      // cancellable archive entry load
        private bool _hasFullRes;
        /// <summary>
        /// Compared case-insensitively with a metadata request's source key to check that the
        /// result still belongs to the shown file.
        /// </summary>
        private string _currentFilePath;
        private bool _hasValidImage;
        /// <summary>
        /// In clipboard mode the filmstrip is ineligible, jumps are ignored, the status shows
        /// "Clipboard" and the navigation snapshot carries no current file.
        /// </summary>
        private bool _isClipboardMode;
        private bool _isSvg;
        /// <summary>
        /// MTP sources are excluded from the filmstrip and get no bottom-chrome thumbnail hint.
        /// </summary>
        private bool _isMtpMode;                // current image is an MTP virtual file
        private byte[] _mtpCurrentBytes;        // in-memory bytes for current MTP image
        private Dictionary<string, string> _mtpDisplayNames;  // stableKey → display filename
        private Dictionary<string, byte[]> _mtpPidls;

        // Archive reading mode (ZIP/7z/RAR opened directly)
        private bool _isArchiveMode;
        private ArchiveService.ArchiveSession _archiveSession;
        private ArchiveService.ArchiveSession _archivePreloadSession;
        /// <summary>
        /// Prefixed to source keys in GetBottomChromeStableIdentity so identical entry keys from
        /// different archives stay distinct.
        /// </summary>
        private string _currentArchivePath;
        private string _archivePassword;        // session-only password
        private byte[] _archiveCurrentBytes;    // in-memory bytes for current entry
        private Dictionary<string, string> _archiveDisplayNames;  // sourceKey → filename
        private Dictionary<string, string> _archiveFullPaths;     // sourceKey → full entry path (with folders)
        private Dictionary<string, ArchiveService.ArchiveEntryInfo> _archiveMetadata;
        private bool _archiveHasFolders; // true if archive contains entries in subdirectories
        private List<string> _archiveOriginalOrder; // saved original order for random toggle
        private string _folderResumeSessionPath;
        private bool _allowFolderResumePrompt;

        // Multi-page state
        private bool _isMultiPage;
        /// <summary>
        /// Zero-based; the status and context texts show it plus one.
        /// </summary>
        private int _currentPage;
        private string _archiveCurrentTempPath;

        // Folder/archive open responsiveness
        private int _pendingFolderLoadVersion;
        private int _archiveLoadVersion;
        private string _startupNavigationTargetFile;

        private ImageSource _imageSource;
        private ImageInfo _currentImageInfo;
        private ColorPipelineDebugInfo _currentColorPipelineDebugInfo;
        private bool _isExifPanelVisible;
        private bool _isSlideshowRunning;
        private SortDirection _sortDirection;
        private CancellationTokenSource _exifSortCts;
        private ViewMode _viewMode;
        private int _currentIndex;
        /// <summary>
        /// The filmstrip needs more than one item, so a single-image source never shows it.
        /// </summary>
        private int _totalCount;
        private bool _canResetZoom;
        private int _nativePixelWidth;
        private int _nativePixelHeight;
        private RasterResolutionMode _currentResolutionMode = RasterResolutionMode.Preview;
        private int _currentRasterLongestEdgePx;
        private int _pendingRequestedLevelPx;
        private int _monitorTargetPx;
        private bool _isShowingProxyPlaceholder;
        private bool _isProxyBuildSpinnerVisible;
        private DispatcherTimer _resolutionSettleTimer;
        private ImageProbeInfo _currentProbeInfo;
        private bool _isLargeImageMode;
        private CancellationTokenSource _detailedMetadataCts;
        private string _detailedMetadataKey;
        private int _detailedMetadataRequestId;
        private bool _isDetailedMetadataLoading;

        // Rating read/write state
        private CancellationTokenSource _ratingReadCts;
        private int _ratingReadRequestId;
        private int _ratingMutationVersion;

        // Panorama availability
        private CancellationTokenSource _panoramaAvailabilityCts;
        private PanoramaAvailabilityRequest _panoramaAvailabilityRequest;
        private int _panoramaAvailabilityRequestId;
        private bool _canOpenAsPanorama;
        private bool _showPanoramaPrompt;
        private bool _showBottomChromePanoramaChip;
        private int _preloadGeneration;  // cancel stale preloads on navigation

        private const int DefaultPreviewTargetPx = 3840;
        private const int PreviewTargetChangeThresholdPx = 128;
        private const double PreviewTargetChangeThresholdRatio = 0.1;
        private const double ResolutionOverscanRatio = 1.15;
        private const double ResolutionRequestThresholdRatio = 0.18;
        private const int ResolutionRequestThresholdPx = 160;
        private const int ResolutionSettleDelayMs = 160;
        private const int SpinnerDelayMs = 650;
        private const long EarlyTiledStaticRasterPixelThreshold = 90000000L;
        private const long EarlyTiledStaticRasterFileSizeThresholdBytes = 201326592L;
        private const long ExpensiveDecodeLevelPixelBudget = 80000000L;
        private const int SampledPreviewMaxEdgePx = 2048;
        private const long LargeArchiveEntryTempFileThresholdBytes = 268435456L;

        private double _oneToOneZoom;

        // Animation state
        private bool _isAnimated;
        private BitmapSource[] _animationFrames;
        private int[] _frameDelays;
        private int _currentFrameIndex;
        private DispatcherTimer _animationTimer;
        private bool _isPlayingAnimation;

        private bool _isStatusDetailsVisible;
        private int _archiveDistinctFolderCount;

        private const int InstantPreviewSettleMs = 280;
        private const int PreloadSettleMs = 700;
        private const int IntermediatePreviewTargetPx = 1536;
        private const int IntermediatePreviewMinFinalTargetPx = 1900;
        private const int CoarseInstantPreviewEdgePx = 700;
        private int _instantPreviewEdgePx;

        private const long ArchivePreloadExtractMaxBytes = 67108864L;
        private const long ArchivePreloadRiskyExtractMaxBytes = 25165824L;
        private const long ArchiveThumbnailExtractMaxBytes = 536870912L;
        private const long ArchiveThumbnailRiskyExtractMaxBytes = 402653184L;

        private string _lastDeletedFile;
        private bool _isSettingRating;

        // RAW render state
        private const int FullRawUpgradeSettleMs = 400;
        private RawRenderInfo _currentRawRender;
        private RawDecodeMode? _pendingRawRenderTarget;
        private string _pendingRawRenderTargetPath;
        private bool _pendingRawRenderIsAuto;
        private string _autoUpgradedRawPath;

        /// <summary>
        /// Holds only the presented window of items, not the whole file list;
        /// GetPresentedFilmstripItem maps global indexes into it using _filmstripPresentedStart.
        /// </summary>
        public ObservableCollection<FilmstripItemViewModel> FilmstripItems => _filmstripItems;
        public double FilmstripLeadingSpacerWidth
        {
            get => _filmstripLeadingSpacerWidth;
            private set => SetProperty(ref _filmstripLeadingSpacerWidth, value);
        }
        public double FilmstripTrailingSpacerWidth
        {
            get => _filmstripTrailingSpacerWidth;
            private set => SetProperty(ref _filmstripTrailingSpacerWidth, value);
        }
        /// <summary>
        /// Changed through SetFilmstripPointerOver, and forced back to false whenever the filmstrip
        /// can no longer be shown.
        /// </summary>
        public bool IsFilmstripPointerOver
        {
            get => _isFilmstripPointerOver;
            private set => SetProperty(ref _isFilmstripPointerOver, value);
        }

        /// <summary>
        /// A real change is persisted to preferences and re-evaluates every dependent property.
        /// Thumbnail loading is cancelled when the new mode does not use the filmstrip.
        /// </summary>
        public ChromeMode ChromeMode
        {
            get => _chromeMode;
            set
            {
                // Captured before the change so a transition from hidden to showable can be
                // detected below.
                var previousCanShow = CanShowFilmstrip;
                if (!SetProperty(ref _chromeMode, value))
                {
                    return;
                }

                // Written only on an actual change, because SetProperty returned early otherwise.
                _preferences.ChromeMode = value;
                OnPropertyChanged(nameof(EffectiveChromeMode));
                OnPropertyChanged(nameof(ChromeModeLabel));
                UpdateFilmstripEligibilityProperties();
                // On a transition from hidden to showable the remembered visible range is cleared,
                // so a range left over from before the strip was hidden is not reused.
                if (!previousCanShow && CanShowFilmstrip)
                {
                    _filmstripVisibleStart = -1;
                    _filmstripVisibleEnd = -1;
                }
                if (!ViewerChromeModePolicy.UsesFilmstripMode(_chromeMode))
                {
                    CancelFilmstripThumbnailLoading();
                }
            }
        }

        /// <summary>
        /// Resolves the user's choice against eligibility, so the displayed mode and label can
        /// differ from _chromeMode.
        /// </summary>
        public ChromeMode EffectiveChromeMode
            => ViewerChromeModePolicy.ResolveEffectiveMode(_chromeMode, IsFilmstripEligible);

        public string ChromeModeLabel
            => ViewerChromeModePolicy.GetLabel(EffectiveChromeMode);

        /// <summary>
        /// For example, a two-image folder sorted by name is eligible, while the same folder in
        /// random order, a clipboard image or an MTP device is not.
        /// </summary>
        public bool IsFilmstripEligible
            => _totalCount > 1
               && !_isClipboardMode
               && !_isMtpMode
               && _sortOrder != ImageSortOrder.Random;

        /// <summary>
        /// Both conditions are required: the source must be eligible and the effective mode must
        /// use the filmstrip.
        /// </summary>
        public bool CanShowFilmstrip
            => IsFilmstripEligible
               && ViewerChromeModePolicy.UsesFilmstripMode(EffectiveChromeMode);

        public bool ShowChromeControls
            => EffectiveChromeMode != ChromeMode.StripOnly;

        /// <summary>
        /// Parts are gathered in a fixed order: location or "Clipboard", dimensions, rating stars,
        /// position, then page. Blank parts are left out before joining.
        /// </summary>
        public string ChromeStatusText
        {
            get
            {
                var parts = new List<string>();

                if (_isClipboardMode)
                {
                    parts.Add("Clipboard");
                }
                else if (!string.IsNullOrWhiteSpace(_currentStatusName))
                {
                    parts.AddRange(BuildChromeLocationParts(
                        _currentStatusName,
                        _isArchiveMode));
                }

                // The property pattern also rejects a null info, so the dimensions text appears
                // only when both pixel sizes are positive.
                if (_currentImageInfo is { PixelWidth: > 0, PixelHeight: > 0 })
                {
                    parts.Add(_currentImageInfo.DimensionsText);
                }

                if (_currentImageInfo?.HasRating == true)
                {
                    parts.Add(_currentImageInfo.RatingStars);
                }

                // Uses the bottom chrome's position text when that surface exists. Otherwise it
                // falls back to "DisplayIndex / total", or to nothing when the list is empty.
                var position = BottomChrome != null
                    ? BottomChrome.PositionText
                    : _totalCount > 0
                        ? $"{DisplayIndex} / {_totalCount}"
                        : string.Empty;
                if (!string.IsNullOrWhiteSpace(position))
                {
                    parts.Add(position);
                }

                // Pages are listed only outside archive mode, for example page index 2 of 5 reads
                // "Page 3 / 5".
                if (_isMultiPage && !_isArchiveMode)
                {
                    parts.Add($"Page {_currentPage + 1} / {_totalPages}");
                }

                return ViewerBottomChromeTextFormatter.JoinParts(parts);
            }
        }

        /// <summary>
        /// Below 9.95 one decimal is kept, so 9.94 gives "9.9%". From 9.95 up the whole-number
        /// format is used, so 9.96 shows "10%" rather than a one-decimal "10%" from the other
        /// branch, and 12.6 shows "13%".
        /// </summary>
        public string ZoomPercentText
            => NativeZoomPercent < 9.95
                ? $"{NativeZoomPercent:0.#}%"
                : $"{NativeZoomPercent:0}%";

        /// <summary>
        /// Any value other than ShrinkToFit or Fit is labeled "Fill Window".
        /// </summary>
        public string ViewModeLabel
            => _viewMode switch
            {
                ViewMode.ShrinkToFit => "Shrink to Fit",
                ViewMode.Fit => "Fit to Window",
                _ => "Fill Window",
            };

        public bool ShowPageContextSegment => _isMultiPage;

        public bool ShowFolderContextSegment => ShowFolderNavigation;

        public bool ShowReadingContextSegment => _showReadingContextSegment;

        public bool HasContextSegment
            => ShowPageContextSegment || ShowFolderContextSegment || ShowReadingContextSegment;

        /// <summary>
        /// Empty whenever the folder segment is hidden, so the view never shows a stale folder
        /// name.
        /// </summary>
        public string FolderContextText
            => ShowFolderContextSegment
                ? GetCurrentArchiveFolderName()
                : string.Empty;

        /// <summary>
        /// Assigned only by UpdateContextSegment, which applies the page, folder, reading
        /// precedence.
        /// </summary>
        public string ContextSegmentText
        {
            get => _contextSegmentText;
            private set => SetProperty(ref _contextSegmentText, value);
        }

        /// <summary>
        /// The mode is copied straight into the field, bypassing the ChromeMode setter, so startup
        /// neither writes back to preferences nor raises its side effects. The _last* caches are
        /// seeded with the current values so the first update raises only real changes.
        /// </summary>
        private void InitializeChromeAndFilmstripState()
        {
            _chromeMode = _preferences.ChromeMode;
            _lastIsFilmstripEligible = IsFilmstripEligible;
            _lastCanShowFilmstrip = CanShowFilmstrip;
            _lastEffectiveChromeMode = EffectiveChromeMode;
            _lastShowChromeControls = ShowChromeControls;
            _lastShowPageContextSegment = ShowPageContextSegment;
            _lastShowFolderContextSegment = ShowFolderContextSegment;
            _lastShowReadingContextSegment = ShowReadingContextSegment;
            _lastHasContextSegment = HasContextSegment;
            _lastFolderContextText = FolderContextText;
            UpdateContextSegment();
            OnPropertyChanged(nameof(ChromeModeLabel));
        }

        private void InitializeChromeAndFilmstripCommands()
        {
            // Cycles ShrinkToFit to Fit to Fill and back to ShrinkToFit; any other value also
            // moves to ShrinkToFit.
            ToggleViewModeCommand = new RelayCommand(() =>
            {
                var nextMode = _viewMode switch
                {
                    ViewMode.ShrinkToFit => ViewMode.Fit,
                    ViewMode.Fit => ViewMode.Fill,
                    _ => ViewMode.ShrinkToFit,
                };
                SetViewMode(nextMode, true);
            }, null);

            // The command parameter is a mode name. The can-execute check repeats the execute
            // guard, so menu items for unparsable or unselectable modes are disabled rather than
            // silently ignored.
            SetChromeModeCommand = new RelayCommand<string>(
                modeName =>
                {
                    if (!TryParseChromeMode(modeName, out var mode) || !CanSelectChromeMode(mode))
                    {
                        return;
                    }

                    ApplyChromeMode(mode);
                },
                modeName => TryParseChromeMode(modeName, out var mode) && CanSelectChromeMode(mode));

            // The next mode comes from the effective mode, not the stored one, so cycling starts
            // from what the user actually sees.
            CycleChromeModeCommand = new RelayCommand(() =>
            {
                ApplyChromeMode(GetNextChromeMode());
            }, null);

            // Only negative indexes and clipboard mode are filtered here; NavigateToFilmstripIndex
            // checks the upper bound and skips the current item.
            JumpToFilmstripItemCommand = new RelayCommand<int>(index =>
            {
                if (!_isClipboardMode && index >= 0)
                {
                    NavigateToFilmstripIndex(index);
                }
            }, null);
        }

        /// <summary>
        /// The navigation surface receives three callbacks and pulls snapshots, item ranges and
        /// thumbnail hints on demand. PreviousCommand, NextCommand and ToggleExifPanelCommand must
        /// already be assigned, because their current values are passed in.
        /// </summary>
        private void InitializeBottomChromeSurface()
        {
            var navigationSurface = new ViewerNavigationSurface(
                BuildBottomChromeNavigationSnapshot,
                GetBottomChromeNavigationItems,
                BuildBottomChromeThumbnailHint);

            BottomChrome = new ViewerBottomChromeSurface(
                navigationSurface,
                PreviousCommand,
                NextCommand,
                ToggleExifPanelCommand);
            BottomChrome.IsInfoPanelVisible = IsExifPanelVisible;
            BottomChrome.UpdateChromeModeState(
                _chromeMode,
                EffectiveChromeMode,
                IsFilmstripEligible,
                CanShowFilmstrip,
                ShowChromeControls);
            BottomChrome.StatusText = ChromeStatusText;
        }

        private ViewerNavigationSnapshot BuildBottomChromeNavigationSnapshot()
        {
            // In clipboard mode the snapshot carries no current file, so its identity and display
            // name are null too.
            var currentFile = _isClipboardMode ? null : _navigation.CurrentFile;
            var currentDisplayName = currentFile == null
                ? null
                : GetFilmstripDisplayName(currentFile);
            return new ViewerNavigationSnapshot(
                _navigation.CurrentIndex,
                _navigation.TotalCount,
                _navigation.FileListVersion,
                _navigation.PreserveOrder,
                currentFile,
                currentFile == null ? null : GetBottomChromeStableIdentity(currentFile),
                currentDisplayName);
        }

        /// <summary>
        /// Builds descriptors for a window of the list. For example, with startIndex 10, count 3
        /// and current index 11, it yields items 10, 11 and 12 with only 11 marked selected. An
        /// empty range returns a shared empty array.
        /// </summary>
        private IReadOnlyList<ViewerNavigationItemDescriptor> GetBottomChromeNavigationItems(
            int startIndex,
            int count)
        {
            var sourceKeys = _navigation.GetFileRange(startIndex, count);
            if (sourceKeys.Count == 0)
            {
                return Array.Empty<ViewerNavigationItemDescriptor>();
            }

            var selectedIndex = _navigation.CurrentIndex;
            var items = new List<ViewerNavigationItemDescriptor>(sourceKeys.Count);

            for (var offset = 0; offset < sourceKeys.Count; offset++)
            {
                var index = startIndex + offset;
                var sourceKey = sourceKeys[offset];
                var displayName = GetFilmstripDisplayName(sourceKey);
                items.Add(new ViewerNavigationItemDescriptor(
                    index,
                    sourceKey,
                    GetBottomChromeStableIdentity(sourceKey),
                    displayName,
                    Path.GetExtension(displayName),
                    index == selectedIndex));
            }

            return items;
        }

        /// <summary>
        /// Archive entries are described by entry index with no file path, and keys that do not
        /// parse to a non-negative index get no hint. MTP items get no hint at all. Plain files
        /// pass their path with the final flag set to true.
        /// </summary>
        private ViewerNavigationThumbnailHint? BuildBottomChromeThumbnailHint(
            ViewerNavigationItemDescriptor item)
        {
            if (_isArchiveMode)
            {
                var entryIndex = ArchiveService.ParseEntryIndex(item.SourceKey);
                return entryIndex < 0
                    ? null
                    : new ViewerNavigationThumbnailHint(
                        item.StableIdentity,
                        item.DisplayName,
                        item.Extension,
                        null,
                        entryIndex,
                        false);
            }

            if (_isMtpMode)
            {
                return null;
            }

            return new ViewerNavigationThumbnailHint(
                item.StableIdentity,
                item.DisplayName,
                item.Extension,
                item.SourceKey,
                null,
                true);
        }

        /// <summary>
        /// For example, key K inside book.zip becomes "book.zip::K", so the same key from two
        /// archives does not share one identity. Outside archive mode the key is returned
        /// unchanged.
        /// </summary>
        private string GetBottomChromeStableIdentity(string sourceKey)
        {
            return _isArchiveMode && !string.IsNullOrWhiteSpace(_currentArchivePath)
                ? _currentArchivePath + "::" + sourceKey
                : sourceKey;
        }

        /// <summary>
        /// Out-of-range indexes and the already-current index are ignored, so clicking the selected
        /// thumbnail does not reload the image.
        /// </summary>
        private void NavigateToFilmstripIndex(int index)
        {
            if (index < 0 || index >= _navigation.TotalCount || index == _navigation.CurrentIndex)
            {
                return;
            }

            _hasNavigated = true;
            _navigation.NavigateToIndex(index);
            LoadCurrentImage();
        }

        /// <summary>
        /// The property is raised for bindings and the same text is pushed to the bottom chrome
        /// surface, which holds its own copy.
        /// </summary>
        private void UpdateChromeStatus()
        {
            OnPropertyChanged(nameof(ChromeStatusText));
            BottomChrome?.UpdateStatusText(ChromeStatusText);
        }

        private bool CanSelectChromeMode(ChromeMode mode)
            => ViewerChromeModePolicy.CanSelectMode(mode, IsFilmstripEligible);

        /// <summary>
        /// Case-sensitive. Like any Enum.TryParse, it also accepts numeric strings, which
        /// CanSelectChromeMode still has to allow.
        /// </summary>
        private static bool TryParseChromeMode(string modeName, out ChromeMode mode)
            => Enum.TryParse(modeName, ignoreCase: false, out mode);

        private ChromeMode GetNextChromeMode()
            => ViewerChromeModePolicy.GetNextMode(EffectiveChromeMode, IsFilmstripEligible);

        /// <summary>
        /// The settings path applies the mode without a toast.
        /// </summary>
        public void SetChromeModeFromSettings(ChromeMode mode)
        {
            ApplyChromeMode(mode, showToast: false);
        }

        /// <summary>
        /// The toast is shown only for user-triggered changes, and is suppressed when the resulting
        /// effective mode is ManualReveal.
        /// </summary>
        private void ApplyChromeMode(ChromeMode mode, bool showToast = true)
        {
            ChromeMode = mode;
            if (showToast && EffectiveChromeMode != ChromeMode.ManualReveal)
            {
                ToastRequested?.Invoke(GetChromeModeToastText());
            }
        }

        private string GetChromeModeToastText()
            => ViewerChromeModePolicy.GetToastText(EffectiveChromeMode);

        /// <summary>
        /// An unchanged value returns early, so repeated calls from the view do not recompute the
        /// context segment.
        /// </summary>
        internal void SetReadingContextSegmentVisible(bool isVisible)
        {
            if (_showReadingContextSegment == isVisible)
            {
                return;
            }

            _showReadingContextSegment = isVisible;
            UpdateContextSegment();
        }

        /// <summary>
        /// The page segment wins over the folder segment, which wins over the reading segment. For
        /// example, a multi-page file at page index 0 of 4 shows "Page 1 / 4" even inside a folder
        /// context.
        /// </summary>
        private void UpdateContextSegment()
        {
            ContextSegmentText = ShowPageContextSegment
                ? $"Page {_currentPage + 1} / {_totalPages}"
                : ShowFolderContextSegment
                    ? GetCurrentArchiveFolderName()
                    : ShowReadingContextSegment
                        ? "Tall image"
                        : string.Empty;

            // Each flag below is notified only when it differs from its cached value, and the
            // cache is updated first.
            var showPage = ShowPageContextSegment;
            if (_lastShowPageContextSegment != showPage)
            {
                _lastShowPageContextSegment = showPage;
                OnPropertyChanged(nameof(ShowPageContextSegment));
            }

            var showFolder = ShowFolderContextSegment;
            if (_lastShowFolderContextSegment != showFolder)
            {
                _lastShowFolderContextSegment = showFolder;
                OnPropertyChanged(nameof(ShowFolderContextSegment));
            }

            var showReading = ShowReadingContextSegment;
            if (_lastShowReadingContextSegment != showReading)
            {
                _lastShowReadingContextSegment = showReading;
                OnPropertyChanged(nameof(ShowReadingContextSegment));
            }

            var hasContextSegment = HasContextSegment;
            if (_lastHasContextSegment != hasContextSegment)
            {
                _lastHasContextSegment = hasContextSegment;
                OnPropertyChanged(nameof(HasContextSegment));
            }

            var folderContextText = FolderContextText;
            if (!string.Equals(_lastFolderContextText, folderContextText, StringComparison.Ordinal))
            {
                _lastFolderContextText = folderContextText;
                OnPropertyChanged(nameof(FolderContextText));
            }
        }

        /// <summary>
        /// After the diff-based notifications it clears the pointer-over state, cancels thumbnail
        /// loading when the strip cannot show, and pushes the full state to the bottom chrome.
        /// Commands are then re-queried because SetChromeModeCommand's can-execute depends on
        /// eligibility.
        /// </summary>
        private void UpdateFilmstripEligibilityProperties()
        {
            var isFilmstripEligible = IsFilmstripEligible;
            if (_lastIsFilmstripEligible != isFilmstripEligible)
            {
                _lastIsFilmstripEligible = isFilmstripEligible;
                OnPropertyChanged(nameof(IsFilmstripEligible));
            }

            var canShowFilmstrip = CanShowFilmstrip;
            if (_lastCanShowFilmstrip != canShowFilmstrip)
            {
                _lastCanShowFilmstrip = canShowFilmstrip;
                OnPropertyChanged(nameof(CanShowFilmstrip));
            }

            // Without this the view could keep a hover state for a strip that is no longer shown.
            if (!canShowFilmstrip && IsFilmstripPointerOver)
            {
                IsFilmstripPointerOver = false;
            }

            var effectiveChromeMode = EffectiveChromeMode;
            if (_lastEffectiveChromeMode != effectiveChromeMode)
            {
                _lastEffectiveChromeMode = effectiveChromeMode;
                OnPropertyChanged(nameof(EffectiveChromeMode));
                OnPropertyChanged(nameof(ChromeModeLabel));
            }

            var showChromeControls = ShowChromeControls;
            if (_lastShowChromeControls != showChromeControls)
            {
                _lastShowChromeControls = showChromeControls;
                OnPropertyChanged(nameof(ShowChromeControls));
            }

            // Stops background thumbnail work as soon as the strip becomes hidden or ineligible.
            if (!canShowFilmstrip)
            {
                CancelFilmstripThumbnailLoading();
            }

            BottomChrome?.UpdateChromeModeState(
                _chromeMode,
                effectiveChromeMode,
                isFilmstripEligible,
                canShowFilmstrip,
                showChromeControls);

            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Returns the last segment of the current entry's directory, for example "comics/vol1"
        /// gives "vol1". It returns empty outside archive mode, with no current entry, or for an
        /// entry at the archive root.
        /// </summary>
        private string GetCurrentArchiveFolderName()
        {
            if (!_isArchiveMode)
            {
                return string.Empty;
            }

            var currentEntry = _navigation.CurrentFile;
            if (string.IsNullOrWhiteSpace(currentEntry))
            {
                return string.Empty;
            }

            var entryDir = GetArchiveEntryDir(currentEntry);
            if (string.IsNullOrWhiteSpace(entryDir))
            {
                return string.Empty;
            }

            // A single-segment directory is already its own last segment.
            if (!entryDir.Contains('/'))
            {
                return entryDir;
            }

            var lastSegmentStart = entryDir.LastIndexOf('/') + 1;
            return entryDir[lastSegmentStart..];
        }

        /// <summary>
        /// Archive and MTP keys are mapped through their display-name lookups; plain paths use the
        /// file name.
        /// </summary>
        private string GetFilmstripDisplayName(string sourceKey)
        {
            if (_isArchiveMode)
            {
                return GetArchiveDisplayName(sourceKey);
            }

            if (_isMtpMode)
            {
                return GetMtpDisplayName(sourceKey);
            }

            return Path.GetFileName(sourceKey);
        }

        private string GetFilmstripExtension(string sourceKey)
        {
            return Path.GetExtension(GetFilmstripDisplayName(sourceKey));
        }

        /// <summary>
        /// Order matters: the navigation surface refreshes first, so the status text reads its
        /// updated position before the filmstrip is rebuilt.
        /// </summary>
        private void RefreshNavigationChromeState(bool forceFilmstripRebuild = false)
        {
            BottomChrome?.Navigation.Refresh();
            UpdateChromeStatus();
            UpdateContextSegment();
            RefreshFilmstripCollection(forceFilmstripRebuild);
        }

        /// <summary>
        /// Ineligible sources clear the collection entirely. Otherwise a list version change or a
        /// forced rebuild invalidates the presented window, the visible range is seeded around the
        /// current item if needed, and thumbnail loading starts when the window was rebuilt.
        /// </summary>
        private void RefreshFilmstripCollection(bool forceRebuild = false)
        {
            UpdateFilmstripEligibilityProperties();

            if (!IsFilmstripEligible)
            {
                ResetFilmstripPresentation(clearCollection: true);
                return;
            }

            // The presented range and selection are reset to -1 so the window is rebuilt against
            // the new list. Only a forced rebuild also drops the visible range.
            var sourceVersionChanged = forceRebuild || _filmstripSourceVersion != _navigation.FileListVersion;
            if (sourceVersionChanged)
            {
                _filmstripSourceVersion = _navigation.FileListVersion;
                _filmstripPresentedStart = -1;
                _filmstripPresentedEnd = -1;
                _filmstripCurrentSelectionIndex = -1;

                if (forceRebuild)
                {
                    _filmstripVisibleStart = -1;
                    _filmstripVisibleEnd = -1;
                }
            }

            var totalCount = _navigation.TotalCount;
            // When the current item lies outside the presented window, the visible range is seeded
            // around it so the selected thumbnail becomes part of the next presentation.
            if (totalCount > 0
                && _navigation.CurrentIndex != _filmstripCurrentSelectionIndex
                && GetPresentedFilmstripItem(_navigation.CurrentIndex) == null)
            {
                var seedRange = ViewerFilmstripLayoutHelper.GetSeedVisibleRange(totalCount, _navigation.CurrentIndex);
                _filmstripVisibleStart = seedRange.Start;
                _filmstripVisibleEnd = seedRange.End;
            }

            // When the window did not change, only the current-item highlight is updated and
            // thumbnail loading is not restarted.
            if (!EnsureFilmstripPresentationWindow(forceRebuild || sourceVersionChanged))
            {
                UpdateFilmstripCurrentItem();
                return;
            }

            StartFilmstripThumbnailLoading();
        }

        internal void SetFilmstripPointerOver(bool value)
        {
            IsFilmstripPointerOver = value;
        }

        /// <summary>
        /// The source version is set to -1, so it differs from any non-negative FileListVersion and
        /// the next refresh treats the list as changed.
        /// </summary>
        private void ResetFilmstripPresentation(bool clearCollection)
        {
            CancelFilmstripThumbnailLoading(true);
            if (clearCollection && _filmstripItems.Count > 0)
            {
                _filmstripItems.Clear();
            }

            _filmstripVisibleStart = -1;
            _filmstripVisibleEnd = -1;
            _filmstripPresentedStart = -1;
            _filmstripPresentedEnd = -1;
            _filmstripCurrentSelectionIndex = -1;
            _filmstripSourceVersion = -1;
            SetFilmstripSpacerWidths(0, 0);
        }

        /// <summary>
        /// Maps a global list index into the presented collection. For example, with presented
        /// range 40 to 60, index 45 returns item 5. It returns null outside the range, when nothing
        /// is presented, or when the collection is shorter than the range.
        /// </summary>
        private FilmstripItemViewModel GetPresentedFilmstripItem(int index)
        {
            if (_filmstripPresentedStart < 0
                || index < _filmstripPresentedStart
                || index > _filmstripPresentedEnd)
            {
                return null;
            }

            var localIndex = index - _filmstripPresentedStart;
            return localIndex >= 0 && localIndex < _filmstripItems.Count
                ? _filmstripItems[localIndex]
                : null;
        }
    }
}
