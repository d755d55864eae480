using System.Windows.Media.Imaging;
using Ember.Infrastructure;

namespace Ember.ViewModels;

/// <summary>
/// One filmstrip cell.
/// </summary>
public sealed class FilmstripItemViewModel(
    string sourceKey,
    string stableIdentity,
    string displayName,
    int index,
    ViewerNavigationThumbnailHint? thumbnailHint) : ViewModelBase
{
    private bool _isCurrent;
    private BitmapSource? _thumbnail;
    private bool _isLoading;

    public string SourceKey { get; } = sourceKey;
    public string StableIdentity { get; } = stableIdentity;
    public string DisplayName { get; } = displayName;
    public int Index { get; } = index;
    public ViewerNavigationThumbnailHint? ThumbnailHint { get; } = thumbnailHint;

    public bool IsCurrent
    {
        get => _isCurrent;
        set => SetProperty(ref _isCurrent, value);
    }

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // HasThumbnail has no backing field, so its change is raised here by hand. It fires
            // only when SetProperty reports that the bitmap actually changed, which covers both
            // null to image and image to null.
            if (SetProperty(ref _thumbnail, value))
                OnPropertyChanged(nameof(HasThumbnail));
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool HasThumbnail => Thumbnail != null;
}
