/*
 * Draws an arrow from Start to End, with an optional text label at Start, in canvas space or in
 * image space. Both render paths share DrawArrowHead, which adds two 15-unit wings at End. In
 * Render those units are canvas pixels after mapping through the transform; in RenderImageSpace
 * they are image pixels. Hit testing and bounds cover only the shaft.
 */
using SkiaSharp;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Arrow annotation: a line with an arrowhead at the end point.
/// </summary>
public class ArrowAnnotation : AnnotationBase
{
    private const float ArrowHeadAngle = MathF.PI / 6; // 30 degrees
    private const float ArrowHeadLength = 15f;

    public SKPoint Start { get; set; }
    public SKPoint End { get; set; }
    public string? Label { get; set; }

    public override void Render(SKCanvas canvas, ImageTransform transform, float canvasWidth, float canvasHeight, int imgWidth, int imgHeight)
    {
        var s = transform.ImageToCanvas(Start, canvasWidth, canvasHeight, imgWidth, imgHeight);
        var e = transform.ImageToCanvas(End, canvasWidth, canvasHeight, imgWidth, imgHeight);

        using var paint = CreateStrokePaint();
        canvas.DrawLine(s, e, paint);
        DrawArrowHead(canvas, s, e, paint, ArrowHeadLength);

        // Draw label near start if present
        if (!string.IsNullOrEmpty(Label))
        {
            using var textPaint = CreateTextPaint();
            var bounds = new SKRect();
            textPaint.MeasureText(Label, ref bounds);
            using var bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 180) };
            // Backs the label with a translucent black box that rises from the baseline by the
            // text height, padded by 2 pixels. The image-space path leaves this box out.
            canvas.DrawRect(s.X - 2, s.Y - bounds.Height - 2, bounds.Width + 4, bounds.Height + 4, bgPaint);
            canvas.DrawText(Label, s.X, s.Y, textPaint);
        }
    }

    public override void RenderImageSpace(SKCanvas canvas)
    {
        using var paint = CreateImageSpaceStrokePaint();
        canvas.DrawLine(Start, End, paint);
        DrawArrowHead(canvas, Start, End, paint, ArrowHeadLength);

        if (!string.IsNullOrEmpty(Label))
        {
            using var textPaint = CreateImageSpaceTextPaint();
            canvas.DrawText(Label, Start.X, Start.Y, textPaint);
        }
    }

    /// <summary>
    /// Turns the shaft into a unit vector, rotates it by plus and minus 30 degrees, and steps back
    /// from the head by size along each result. Example: tail (0,0), head (10,0) and size 15 give
    /// wings at about (-3.0, -7.5) and (-3.0, 7.5). A zero-length shaft returns before the
    /// division.
    /// </summary>
    private static void DrawArrowHead(SKCanvas canvas, SKPoint tail, SKPoint head, SKPaint paint, float size)
    {
        float dx = head.X - tail.X;
        float dy = head.Y - tail.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        if (length == 0) return;

        dx /= length;
        dy /= length;

        float cos30 = MathF.Cos(ArrowHeadAngle);
        float sin30 = MathF.Sin(ArrowHeadAngle);

        // Left wing
        var left = new SKPoint(
            head.X - size * (dx * cos30 - dy * sin30),
            head.Y - size * (dy * cos30 + dx * sin30));
        // Right wing
        var right = new SKPoint(
            head.X - size * (dx * cos30 + dy * sin30),
            head.Y - size * (dy * cos30 - dx * sin30));

        canvas.DrawLine(head, left, paint);
        canvas.DrawLine(head, right, paint);
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance)
    {
        return PointToLineDistance(imagePoint, Start, End) <= tolerance;
    }

    public override SKRect GetBounds()
    {
        return new SKRect(
            Math.Min(Start.X, End.X),
            Math.Min(Start.Y, End.Y),
            Math.Max(Start.X, End.X),
            Math.Max(Start.Y, End.Y));
    }
}
