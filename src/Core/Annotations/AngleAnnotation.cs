/*
 * Measures and draws the angle between two segments that share a vertex, with all three points
 * stored in image-pixel coordinates. AngleDegrees works out the angle from the stored points, and
 * both render paths use it for their label. Render maps each point to canvas space and adds an arc
 * and a backed label. RenderImageSpace draws onto an image-sized canvas with only the arms and the
 * label. HitTest and GetBounds look only at the two arm segments.
 */
using SkiaSharp;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Angle measurement: two arm endpoints from a common vertex. Shows angle in degrees.
/// </summary>
public class AngleAnnotation : AnnotationBase
{
    public SKPoint Vertex { get; set; }
    public SKPoint Arm1End { get; set; }
    public SKPoint Arm2End { get; set; }

    /// <summary>
    /// The result always lies between 0 and 180 degrees. Each Atan2 gives a direction between -π
    /// and π, so their absolute difference spans 0 to 360 degrees, and anything over 180 is folded
    /// back. Example: arms at 170 and -170 degrees differ by 340, which folds to 20.
    /// </summary>
    public float AngleDegrees
    {
        get
        {
            float angle1 = MathF.Atan2(Arm1End.Y - Vertex.Y, Arm1End.X - Vertex.X);
            float angle2 = MathF.Atan2(Arm2End.Y - Vertex.Y, Arm2End.X - Vertex.X);
            float degrees = MathF.Abs(angle1 - angle2) * 180f / MathF.PI;
            if (degrees > 180f) degrees = 360f - degrees;
            return degrees;
        }
    }

    public override void Render(SKCanvas canvas, ImageTransform transform, float canvasWidth, float canvasHeight, int imgWidth, int imgHeight)
    {
        var vertex = transform.ImageToCanvas(Vertex, canvasWidth, canvasHeight, imgWidth, imgHeight);
        var arm1 = transform.ImageToCanvas(Arm1End, canvasWidth, canvasHeight, imgWidth, imgHeight);
        var arm2 = transform.ImageToCanvas(Arm2End, canvasWidth, canvasHeight, imgWidth, imgHeight);

        using var paint = CreateStrokePaint();
        // Draw arms from vertex
        canvas.DrawLine(vertex, arm1, paint);
        canvas.DrawLine(vertex, arm2, paint);

        // Draw arc at vertex
        float arcRadius = 25f;
        float startAngle = MathF.Atan2(arm1.Y - vertex.Y, arm1.X - vertex.X) * 180f / MathF.PI;
        float endAngle = MathF.Atan2(arm2.Y - vertex.Y, arm2.X - vertex.X) * 180f / MathF.PI;
        // Keeps the sweep between -180 and 180 so the arc takes the shorter way round, matching
        // AngleDegrees. A start of 170 and an end of -170 give -340, which is corrected to +20.
        float sweepAngle = endAngle - startAngle;
        if (sweepAngle > 180) sweepAngle -= 360;
        if (sweepAngle < -180) sweepAngle += 360;

        var arcRect = new SKRect(vertex.X - arcRadius, vertex.Y - arcRadius,
                                  vertex.X + arcRadius, vertex.Y + arcRadius);
        using var arcPath = new SKPath();
        arcPath.AddArc(arcRect, startAngle, sweepAngle);
        canvas.DrawPath(arcPath, paint);

        // Draw angle text near the arc
        using var textPaint = CreateTextPaint();
        // Puts the label on the arc's bisector, 12 canvas pixels past the 25-pixel arc radius, so
        // it sits just outside the arc at any zoom.
        float textAngle = (startAngle + sweepAngle / 2) * MathF.PI / 180f;
        float textRadius = arcRadius + 12;
        var textPos = new SKPoint(
            vertex.X + MathF.Cos(textAngle) * textRadius,
            vertex.Y + MathF.Sin(textAngle) * textRadius);
        string text = $"{AngleDegrees:F1}°";

        var bounds = new SKRect();
        textPaint.MeasureText(text, ref bounds);
        using var bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 180) };
        canvas.DrawRect(textPos.X - 2, textPos.Y - bounds.Height - 2,
                        bounds.Width + 4, bounds.Height + 4, bgPaint);
        canvas.DrawText(text, textPos.X, textPos.Y, textPaint);
    }

    public override void RenderImageSpace(SKCanvas canvas)
    {
        using var paint = CreateImageSpaceStrokePaint();
        canvas.DrawLine(Vertex, Arm1End, paint);
        canvas.DrawLine(Vertex, Arm2End, paint);

        using var textPaint = CreateImageSpaceTextPaint();
        // Aims at the midpoint of the two arm ends, which is on the angle's bisector only when
        // both arms are the same length. The label goes 40 image pixels from the vertex.
        float midAngle = MathF.Atan2(
            (Arm1End.Y + Arm2End.Y) / 2 - Vertex.Y,
            (Arm1End.X + Arm2End.X) / 2 - Vertex.X);
        float radius = 40f;
        var textPos = new SKPoint(
            Vertex.X + MathF.Cos(midAngle) * radius,
            Vertex.Y + MathF.Sin(midAngle) * radius);
        canvas.DrawText($"{AngleDegrees:F1}°", textPos.X, textPos.Y, textPaint);
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance)
    {
        return PointToLineDistance(imagePoint, Vertex, Arm1End) <= tolerance ||
               PointToLineDistance(imagePoint, Vertex, Arm2End) <= tolerance;
    }

    public override SKRect GetBounds()
    {
        float minX = Math.Min(Vertex.X, Math.Min(Arm1End.X, Arm2End.X));
        float minY = Math.Min(Vertex.Y, Math.Min(Arm1End.Y, Arm2End.Y));
        float maxX = Math.Max(Vertex.X, Math.Max(Arm1End.X, Arm2End.X));
        float maxY = Math.Max(Vertex.Y, Math.Max(Arm1End.Y, Arm2End.Y));
        return new SKRect(minX, minY, maxX, maxY);
    }
}
