/*
 * Draws a distance measurement between two image-space points and labels it with the length. The
 * length comes from the image coordinates, so it does not change with zoom or pan. MeasurementText
 * formats it through the attached CalibrationData when there is one. Render adds end ticks and a
 * backed label on the canvas, while RenderImageSpace draws only the line and the text.
 */
using SkiaSharp;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Distance measurement line between two points.
/// Displays the distance in mm (if calibrated) or pixels.
/// </summary>
public class LineAnnotation : AnnotationBase
{
    public SKPoint Start { get; set; }
    public SKPoint End { get; set; }

    /// <summary>Calibration data for converting to real-world units.</summary>
    public CalibrationData? Calibration { get; set; }

    public float PixelLength => Distance(Start, End);

    /// <summary>
    /// Without Calibration the length is shown in whole pixels. With it, FormatMeasurement chooses
    /// mm or px depending on whether it is calibrated. Example: Start (0,0) and End (30,40) give 50
    /// px, or 10.0 mm at 0.2 mm per pixel.
    /// </summary>
    public string MeasurementText
    {
        get
        {
            if (Calibration != null)
                return Calibration.FormatMeasurement(PixelLength);
            return $"{PixelLength:F0} px";
        }
    }

    public override void Render(SKCanvas canvas, ImageTransform transform, float canvasWidth, float canvasHeight, int imgWidth, int imgHeight)
    {
        var s = transform.ImageToCanvas(Start, canvasWidth, canvasHeight, imgWidth, imgHeight);
        var e = transform.ImageToCanvas(End, canvasWidth, canvasHeight, imgWidth, imgHeight);

        using var paint = CreateStrokePaint();
        canvas.DrawLine(s, e, paint);

        // Draw endpoint marks (small perpendicular ticks)
        float tickLen = 6f;
        float dx = e.X - s.X, dy = e.Y - s.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        if (len > 0)
        {
            // Rotates the unit direction by 90 degrees and scales it to 6, so each tick is 12
            // canvas pixels long and centred on its endpoint. A zero-length line skips the ticks
            // so that nothing is divided by zero.
            float perpX = -dy / len * tickLen, perpY = dx / len * tickLen;
            canvas.DrawLine(s.X + perpX, s.Y + perpY, s.X - perpX, s.Y - perpY, paint);
            canvas.DrawLine(e.X + perpX, e.Y + perpY, e.X - perpX, e.Y - perpY, paint);
        }

        // Draw measurement text at midpoint
        using var textPaint = CreateTextPaint();
        var mid = new SKPoint((s.X + e.X) / 2, (s.Y + e.Y) / 2);
        string text = MeasurementText;
        var bounds = new SKRect();
        textPaint.MeasureText(text, ref bounds);
        using var bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 180) };
        canvas.DrawRect(mid.X - 2, mid.Y - bounds.Height - 2, bounds.Width + 4, bounds.Height + 4, bgPaint);
        canvas.DrawText(text, mid.X, mid.Y, textPaint);
    }

    public override void RenderImageSpace(SKCanvas canvas)
    {
        using var paint = CreateImageSpaceStrokePaint();
        canvas.DrawLine(Start, End, paint);

        using var textPaint = CreateImageSpaceTextPaint();
        var mid = new SKPoint((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        canvas.DrawText(MeasurementText, mid.X, mid.Y, textPaint);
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
