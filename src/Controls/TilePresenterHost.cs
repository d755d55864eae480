/*
 * Draws a preview bitmap plus overlaid detail tile bitmaps directly in OnRender, all under one
 * zoom-and-pan transform centered on the control. Callers push state through SetPresentation
 * (image placement), SetViewportTransform (zoom and translation) and ApplyTiles (committed or
 * in-progress tiles). Each of these stores fields and invalidates the visual, so the next render
 * reads the latest values. Clear restores every field to its default. A tile is skipped when its
 * bitmap would be shrunk by more than half on screen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ember.Controls;

/// <summary>
/// Direct-drawing presenter for a preview image with overlaid detail tiles.
/// </summary>
public class TilePresenterHost : Control
{
    static TilePresenterHost()
    {
        // With focus and hit testing turned off, input goes to whatever lies underneath this
        // overlay.
        FocusableProperty.OverrideMetadata(typeof(TilePresenterHost), new FrameworkPropertyMetadata(false));
        IsHitTestVisibleProperty.OverrideMetadata(typeof(TilePresenterHost), new FrameworkPropertyMetadata(false));
    }

    private BitmapSource? _previewBitmap;
    /// <summary>
    /// Committed tile set; it stays drawn while a newer, incomplete set arrives in _pendingTiles.
    /// </summary>
    private IReadOnlyList<Models.LargeImageTileRenderInfo> _tiles = Array.Empty<Models.LargeImageTileRenderInfo>();
    private IReadOnlyList<Models.LargeImageTileRenderInfo> _pendingTiles = Array.Empty<Models.LargeImageTileRenderInfo>();
    private double _imageLeftDip;
    private double _imageTopDip;
    private double _presentedWidthDip;
    private double _presentedHeightDip;
    private double _zoom = 1.0;
    private double _translateX;
    private double _translateY;
    private bool _tilesVisible = true;

    /// <summary>
    /// Static, so one delegate serves every instance; when it is null, the trace strings are never
    /// built.
    /// </summary>
    public static Action<string>? DebugTrace { get; set; }

    public TilePresenterHost()
    {
        Background = Brushes.Transparent;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    public void SetPresentation(
        double leftDip,
        double topDip,
        double widthDip,
        double heightDip,
        BitmapSource? previewBitmap)
    {
        // A zero or negative size resets everything through Clear, including zoom and tiles, not
        // just the image placement.
        if (widthDip <= 0 || heightDip <= 0)
        {
            Clear();
            return;
        }

        if (DebugTrace is not null)
        {
            // The 0.0001 tolerance keeps repeated calls with effectively unchanged geometry out of
            // the trace.
            bool changed =
                Math.Abs(_imageLeftDip - leftDip) > 0.0001 ||
                Math.Abs(_imageTopDip - topDip) > 0.0001 ||
                Math.Abs(_presentedWidthDip - widthDip) > 0.0001 ||
                Math.Abs(_presentedHeightDip - heightDip) > 0.0001;
            if (changed)
            {
                DebugTrace(
                    $"presentation ({_imageLeftDip:F4},{_imageTopDip:F4},{_presentedWidthDip:F4},{_presentedHeightDip:F4}) -> " +
                    $"({leftDip:F4},{topDip:F4},{widthDip:F4},{heightDip:F4}) host={RenderSize.Width:F2}x{RenderSize.Height:F2}");
            }
        }

        _imageLeftDip = leftDip;
        _imageTopDip = topDip;
        _presentedWidthDip = widthDip;
        _presentedHeightDip = heightDip;
        _previewBitmap = previewBitmap;
        InvalidateVisual();
    }

    public void SetViewportTransform(double zoom, double translateX, double translateY)
    {
        // A non-positive zoom would collapse or mirror the drawing, so it falls back to 1.0.
        if (zoom <= 0)
            zoom = 1.0;

        DebugTrace?.Invoke($"transform zoom={zoom:F5} tx={translateX:F3} ty={translateY:F3}");
        _zoom = zoom;
        _translateX = translateX;
        _translateY = translateY;
        InvalidateVisual();
    }

    public void ApplyTiles(IReadOnlyList<Models.LargeImageTileRenderInfo>? tiles, bool complete = true)
    {
        // A complete set replaces the committed tiles and drops any pending ones. A partial set
        // only replaces the pending list, so the committed tiles keep showing beneath it. Null
        // becomes an empty list.
        if (complete)
        {
            _tiles = tiles ?? Array.Empty<Models.LargeImageTileRenderInfo>();
            _pendingTiles = Array.Empty<Models.LargeImageTileRenderInfo>();
        }
        else
        {
            _pendingTiles = tiles ?? Array.Empty<Models.LargeImageTileRenderInfo>();
        }

        if (DebugTrace is not null)
        {
            string first = tiles is { Count: > 0 }
                ? $" first=({tiles[0].LeftDip:F4},{tiles[0].TopDip:F4},{tiles[0].WidthDip:F4},{tiles[0].HeightDip:F4}) {tiles[0].Bitmap?.PixelWidth}x{tiles[0].Bitmap?.PixelHeight}px"
                : string.Empty;
            DebugTrace(
                $"tiles count={tiles?.Count ?? 0} complete={complete}{first}");
        }

        InvalidateVisual();
    }

    public void SetInteractionQuality(bool lowQuality)
    {
        RenderOptions.SetBitmapScalingMode(this, lowQuality
            ? BitmapScalingMode.LowQuality
            : BitmapScalingMode.HighQuality);
    }

    public void SetTilesVisible(bool visible)
    {
        // Skips the repaint when visibility is unchanged.
        if (_tilesVisible == visible)
            return;

        _tilesVisible = visible;
        InvalidateVisual();
    }

    public void Clear()
    {
        _previewBitmap = null;
        _imageLeftDip = 0;
        _imageTopDip = 0;
        _presentedWidthDip = 0;
        _presentedHeightDip = 0;
        _tiles = Array.Empty<Models.LargeImageTileRenderInfo>();
        _pendingTiles = Array.Empty<Models.LargeImageTileRenderInfo>();
        _tilesVisible = true;
        _zoom = 1.0;
        _translateX = 0;
        _translateY = 0;
        // Also undoes any low-quality scaling left by SetInteractionQuality.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        if (Background is not null)
            drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));

        // Without a preview bitmap, tiles are not drawn either.
        if (_previewBitmap is null || _presentedWidthDip <= 0 || _presentedHeightDip <= 0)
            return;

        var imageRect = new Rect(_imageLeftDip, _imageTopDip, _presentedWidthDip, _presentedHeightDip);
        double centerX = RenderSize.Width * 0.5;
        double centerY = RenderSize.Height * 0.5;

        // Scales about the control center, then pans. For a 200x100 control with zoom 2 and
        // translateX 10, the point (150,50) goes to (50,0), then (100,0), then (210,50).
        var matrix = Matrix.Identity;
        matrix.Translate(-centerX, -centerY);
        matrix.Scale(_zoom, _zoom);
        matrix.Translate(centerX + _translateX, centerY + _translateY);
        drawingContext.PushTransform(new MatrixTransform(matrix));

        drawingContext.DrawImage(_previewBitmap, imageRect);
        if (_tilesVisible)
        {
            DrawTiles(drawingContext, imageRect, _tiles);
            // Pending tiles are drawn after committed ones, so they paint over them.
            DrawTiles(drawingContext, imageRect, _pendingTiles);
        }

        drawingContext.Pop();
    }

    private void DrawTiles(
        DrawingContext drawingContext,
        Rect imageRect,
        IReadOnlyList<Models.LargeImageTileRenderInfo> tiles)
    {
        for (int i = 0; i < tiles.Count; i++)
        {
            Models.LargeImageTileRenderInfo tile = tiles[i];
            if (tile.Bitmap is null)
                continue;

            // The positive-width check guards the division. A tile with zero width skips the scale
            // test and is still drawn.
            if (tile.WidthDip > 0)
            {
                // Bitmap pixels per image DIP. For example, 512 px over a WidthDip of 256 gives 2.
                // At zoom 0.8 that yields 0.4, which is below 0.5, so the tile is skipped. At zoom
                // 1.0 it yields 0.5, and the tile is drawn.
                double tileBitmapScaleX = tile.Bitmap.PixelWidth / tile.WidthDip;
                if (tileBitmapScaleX > 0 && _zoom / tileBitmapScaleX < MinTileDrawScale)
                    continue;
            }

            // Tile offsets are relative to the image rectangle's top-left in untransformed DIPs;
            // the pushed matrix applies zoom and pan.
            var tileRect = new Rect(
                imageRect.Left + tile.LeftDip,
                imageRect.Top + tile.TopDip,
                tile.WidthDip,
                tile.HeightDip);

            drawingContext.DrawImage(tile.Bitmap, tileRect);
        }
    }

    /// <summary>
    /// Minimum on-screen size, in DIPs, for one tile bitmap pixel before the tile is left out.
    /// </summary>
    private const double MinTileDrawScale = 0.5;
}
