/*
 * Draws a text label whose baseline starts at Position, over a translucent black box. Render maps
 * Position to canvas space but draws the text at FontSize canvas pixels. RenderImageSpace, HitTest
 * and GetBounds all work in image coordinates. The box is padded by 4 units on every side in both
 * render paths and in HitTest.
 */
using SkiaSharp;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Text label annotation placed at a position.
/// </summary>
public class TextAnnotation : AnnotationBase
{
    public string Text { get; set; } = "";
    public SKPoint Position { get; set; }
    public float FontSize { get; set; } = 14f;

    public override void Render(SKCanvas canvas, ImageTransform transform, float canvasWidth, float canvasHeight, int imgWidth, int imgHeight)
    {
        var pos = transform.ImageToCanvas(Position, canvasWidth, canvasHeight, imgWidth, imgHeight);

        using var paint = CreateTextPaint();
        // Replaces the 14-pixel size set by CreateTextPaint. The colour still comes from that
        // paint, so a selected label turns cyan.
        paint.TextSize = FontSize;
        // Background for readability
        var bounds = new SKRect();
        paint.MeasureText(Text, ref bounds);
        using var bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 180) };
        canvas.DrawRect(pos.X - 4, pos.Y - bounds.Height - 4, bounds.Width + 8, bounds.Height + 8, bgPaint);
        if (IsSelected)
        {
            // A faint cyan fill over the background marks selection. It is drawn before the text
            // so the text stays on top.
            using var selectPaint = new SKPaint { Color = new SKColor(0, 255, 255, 40), Style = SKPaintStyle.Fill };
            canvas.DrawRect(pos.X - 4, pos.Y - bounds.Height - 4, bounds.Width + 8, bounds.Height + 8, selectPaint);
        }
        canvas.DrawText(Text, pos.X, pos.Y, paint);
    }

    public override void RenderImageSpace(SKCanvas canvas)
    {
        using var paint = CreateImageSpaceTextPaint();
        paint.TextSize = FontSize;
        var bounds = new SKRect();
        paint.MeasureText(Text, ref bounds);
        using var bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 180) };
        canvas.DrawRect(Position.X - 4, Position.Y - bounds.Height - 4, bounds.Width + 8, bounds.Height + 8, bgPaint);
        canvas.DrawText(Text, Position.X, Position.Y, paint);
    }

    /// <summary>
    /// Hits only inside the padded text box measured at FontSize, which runs from 4 above the top
    /// of the text to 4 below the baseline.
    /// </summary>
    public override bool HitTest(SKPoint imagePoint, float tolerance)
    {
        using var paint = new SKPaint { TextSize = FontSize };
        var bounds = new SKRect();
        paint.MeasureText(Text, ref bounds);
        var textBounds = new SKRect(
            Position.X - 4, Position.Y - bounds.Height - 4,
            Position.X + bounds.Width + 4, Position.Y + 4);
        return textBounds.Contains(imagePoint.X, imagePoint.Y);
    }

    public override SKRect GetBounds()
    {
        using var paint = new SKPaint { TextSize = FontSize };
        var bounds = new SKRect();
        paint.MeasureText(Text, ref bounds);
        // Unlike HitTest, leaves out the padding.
        return new SKRect(Position.X, Position.Y - bounds.Height, Position.X + bounds.Width, Position.Y);
    }
}
