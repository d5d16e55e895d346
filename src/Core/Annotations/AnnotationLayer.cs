using SkiaSharp;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Manages annotations for a viewer pane. Renders them in canvas space
/// and can burn them into the image bitmap for DICOM SC export.
/// </summary>
public class AnnotationLayer
{
    private readonly List<AnnotationBase> _annotations = new();

    public IReadOnlyList<AnnotationBase> Annotations => _annotations;
    public int Count => _annotations.Count;

    public void Add(AnnotationBase annotation)
    {
        _annotations.Add(annotation);
    }

    public void Remove(Guid id)
    {
        _annotations.RemoveAll(a => a.Id == id);
    }

    public void RemoveSelected()
    {
        _annotations.RemoveAll(a => a.IsSelected);
    }

    public void ClearSelection()
    {
        foreach (var a in _annotations)
            a.IsSelected = false;
    }

    public void Clear()
    {
        _annotations.Clear();
    }

    /// <summary>
    /// Hit test at an image-space point. Returns the topmost (last added) hit annotation,
    /// or null if none found.
    /// </summary>
    public AnnotationBase? HitTest(SKPoint imagePoint, float tolerance = 8f)
    {
        // Walks from the end because later annotations draw on top, so the visually topmost one
        // wins.
        for (int i = _annotations.Count - 1; i >= 0; i--)
        {
            if (_annotations[i].HitTest(imagePoint, tolerance))
                return _annotations[i];
        }
        return null;
    }

    /// <summary>Render all annotations in canvas space.</summary>
    public void RenderAll(SKCanvas canvas, ImageTransform transform, float canvasWidth, float canvasHeight, int imgWidth, int imgHeight)
    {
        foreach (var annotation in _annotations)
            annotation.Render(canvas, transform, canvasWidth, canvasHeight, imgWidth, imgHeight);
    }

    /// <summary>
    /// Burn all annotations into a copy of the bitmap (for Screen Capture export).
    /// The bitmap should already have windowing applied.
    /// </summary>
    public SKBitmap BurnInto(SKBitmap original, ImageAdjustments adjustments)
    {
        // A new bitmap is returned and the caller owns and must dispose it; the original is left
        // unchanged.
        var result = new SKBitmap(original.Width, original.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(result);

        // Draw the windowed image
        using var paint = new SKPaint();
        using var filter = adjustments.BuildColorFilter();
        // With no colour filter the image is copied without windowing changes.
        if (filter != null) paint.ColorFilter = filter;
        canvas.DrawBitmap(original, 0, 0, paint);

        // Draw annotations in image pixel space
        foreach (var annotation in _annotations)
            annotation.RenderImageSpace(canvas);

        // Flushes pending drawing so the bitmap holds the final pixels before it is returned.
        canvas.Flush();
        return result;
    }
}
