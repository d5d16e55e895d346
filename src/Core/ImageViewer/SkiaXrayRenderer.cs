using ClinicAgent.Core.Annotations;
using SkiaSharp;

namespace ClinicAgent.Core.ImageViewer;

public static class SkiaXrayRenderer
{
    private static readonly SKColor BackgroundColor = new(30, 30, 30);

    public static void Render(
        SKCanvas canvas,
        XrayImageDocument document,
        ImageTransform transform,
        ImageAdjustments adjustments,
        AnnotationLayer annotations,
        AnnotationBase? activeAnnotation,
        float canvasWidth,
        float canvasHeight)
    {
        // Cleared even with no document, so a stale frame is never left on screen.
        canvas.Clear(BackgroundColor);

        if (document == null) return;

        int imgW = document.PixelWidth;
        int imgH = document.PixelHeight;

        var matrix = transform.ToSKMatrix(canvasWidth, canvasHeight, imgW, imgH);

        canvas.Save();
        // Concatenated, so the control's own offset in the window is kept, as it is for the
        // annotations drawn below.
        canvas.Concat(ref matrix);

        // Draw the X-ray image with adjustments (colour filter)
        using var paint = new SKPaint
        {
            FilterQuality = SKFilterQuality.High,
            IsAntialias = true
        };

        // A new filter is built each frame, assigned to the paint, and disposed with the frame.
        using var colorFilter = adjustments.BuildColorFilter();
        if (colorFilter != null)
            paint.ColorFilter = colorFilter;

        canvas.DrawBitmap(document.OriginalBitmap, 0, 0, paint);

        // Restored before annotations, which map their image coordinates through the transform
        // themselves.
        canvas.Restore();

        // Draw annotations on top (at their stored image coordinates)
        annotations.RenderAll(canvas, transform, canvasWidth, canvasHeight, imgW, imgH);

        // Draw active annotation being drawn
        activeAnnotation?.Render(canvas, transform, canvasWidth, canvasHeight, imgW, imgH);
    }
}
