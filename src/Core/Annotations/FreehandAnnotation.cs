/*
 * Records a freehand stroke as an ordered list of image-space points and draws it as one connected
 * path. AddPoint appends in call order, and every render and hit test walks the list in that
 * order, so each pair of consecutive points forms one segment.
 */
using SkiaSharp;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Freehand (pencil) annotation: stores a list of points and draws them as a polyline.
/// </summary>
public class FreehandAnnotation : AnnotationBase
{
    public List<SKPoint> Points { get; set; } = new();

    public void AddPoint(SKPoint imagePoint)
    {
        Points.Add(imagePoint);
    }

    public override void Render(SKCanvas canvas, ImageTransform transform, float canvasWidth, float canvasHeight, int imgWidth, int imgHeight)
    {
        // A single point or an empty list draws nothing, because the path needs at least one
        // segment.
        if (Points.Count < 2) return;

        using var paint = CreateStrokePaint();
        using var path = new SKPath();

        var first = transform.ImageToCanvas(Points[0], canvasWidth, canvasHeight, imgWidth, imgHeight);
        path.MoveTo(first);

        for (int i = 1; i < Points.Count; i++)
        {
            var current = transform.ImageToCanvas(Points[i], canvasWidth, canvasHeight, imgWidth, imgHeight);
            path.LineTo(current);
        }

        canvas.DrawPath(path, paint);
    }

    public override void RenderImageSpace(SKCanvas canvas)
    {
        if (Points.Count < 2) return;

        using var paint = CreateImageSpaceStrokePaint();
        using var path = new SKPath();
        path.MoveTo(Points[0]);
        for (int i = 1; i < Points.Count; i++)
            path.LineTo(Points[i]);

        canvas.DrawPath(path, paint);
    }

    public override bool HitTest(SKPoint imagePoint, float tolerance)
    {
        // Tests each consecutive pair as its own segment. With fewer than two points the loop
        // never runs and the result is false.
        for (int i = 1; i < Points.Count; i++)
        {
            if (PointToLineDistance(imagePoint, Points[i - 1], Points[i]) <= tolerance)
                return true;
        }
        return false;
    }

    public override SKRect GetBounds()
    {
        // An empty list gives SKRect.Empty, and a single point gives a zero-size rect at that
        // point. Stroke width is not included.
        if (Points.Count == 0) return SKRect.Empty;

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;

        foreach (var p in Points)
        {
            minX = Math.Min(minX, p.X);
            minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X);
            maxY = Math.Max(maxY, p.Y);
        }

        return new SKRect(minX, minY, maxX, maxY);
    }
}
