using SkiaSharp;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Base class for all annotation types (line, angle, arrow, text, freehand).
/// Annotations are drawn in image-pixel space and transformed for display.
/// </summary>
public abstract class AnnotationBase
{
    public Guid Id { get; } = Guid.NewGuid();
    public SKColor Color { get; set; } = SKColors.Yellow;
    public float StrokeWidth { get; set; } = 2f;
    public bool IsSelected { get; set; }

    /// <summary>Render in canvas space (after zoom/pan transform applied).</summary>
    public abstract void Render(SKCanvas canvas, ImageTransform transform, float canvasWidth, float canvasHeight, int imgWidth, int imgHeight);

    /// <summary>Render in image pixel space (for embedding into DICOM/burn-in).</summary>
    public abstract void RenderImageSpace(SKCanvas canvas);

    /// <summary>Hit test: returns true if imagePoint is within tolerance pixels of this annotation.</summary>
    public abstract bool HitTest(SKPoint imagePoint, float tolerance);

    /// <summary>Bounding box in image pixel coordinates.</summary>
    public abstract SKRect GetBounds();

    /// <summary>
    /// A scaleFactor above 1 thins the stroke, keeping its width constant when drawing under a
    /// scaled canvas.
    /// </summary>
    protected SKPaint CreateStrokePaint(float scaleFactor = 1f)
    {
        return new SKPaint
        {
            Color = IsSelected ? SKColors.Cyan : Color,
            StrokeWidth = StrokeWidth / scaleFactor,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round
        };
    }

    /// <summary>
    /// Selection colour overrides the annotation colour only in the on-screen paints; the
    /// image-space paints below always use Color.
    /// </summary>
    protected SKPaint CreateTextPaint(float scaleFactor = 1f)
    {
        return new SKPaint
        {
            Color = IsSelected ? SKColors.Cyan : Color,
            TextSize = 14f / scaleFactor,
            IsAntialias = true,
            Typeface = SKTypeface.Default
        };
    }

    /// <summary>
    /// Used for burn-in, where sizes are in image pixels, so marks scale with the image rather than
    /// the screen.
    /// </summary>
    protected SKPaint CreateImageSpaceStrokePaint()
    {
        return new SKPaint
        {
            Color = Color,
            StrokeWidth = StrokeWidth,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round
        };
    }

    protected SKPaint CreateImageSpaceTextPaint()
    {
        return new SKPaint
        {
            Color = Color,
            TextSize = 14f,
            IsAntialias = true,
            Typeface = SKTypeface.Default
        };
    }

    public static float Distance(SKPoint a, SKPoint b)
    {
        float dx = b.X - a.X;
        float dy = b.Y - a.Y;
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    protected static float PointToLineDistance(SKPoint point, SKPoint lineStart, SKPoint lineEnd)
    {
        float dx = lineEnd.X - lineStart.X;
        float dy = lineEnd.Y - lineStart.Y;
        float lengthSq = dx * dx + dy * dy;
        // A zero-length segment would divide by zero, so it falls back to distance from the single
        // point.
        if (lengthSq == 0) return Distance(point, lineStart);

        // t is the projection along the segment clamped to 0..1, so points beyond either end
        // measure to the nearest endpoint. Example: segment (0,0)-(10,0), point (15,3) gives t=1
        // and distance 5.
        float t = Math.Clamp(((point.X - lineStart.X) * dx + (point.Y - lineStart.Y) * dy) / lengthSq, 0, 1);
        var projection = new SKPoint(lineStart.X + t * dx, lineStart.Y + t * dy);
        return Distance(point, projection);
    }
}
