using SkiaSharp;

namespace ClinicAgent.Core.ImageViewer;

/// <summary>
/// Holds pan, zoom, and rotation state. Converts between screen and image coordinates.
/// </summary>
public class ImageTransform
{
    /// <summary>
    /// A multiplier on top of the fit-to-canvas scale, so 1 means the whole image fits.
    /// </summary>
    public float Scale { get; set; } = 1f;
    public float OffsetX { get; set; } = 0f;
    public float OffsetY { get; set; } = 0f;
    /// <summary>
    /// Only 0, 90, 180 and 270 are expected; the fit sizing swaps dimensions only for 90 and 270.
    /// </summary>
    public int RotationDegrees { get; set; } = 0;
    public bool FlipHorizontal { get; set; } = false;
    public bool FlipVertical { get; set; } = false;

    /// <summary>Get the combined SKMatrix for rendering (image → screen).</summary>
    public SKMatrix ToSKMatrix(float canvasWidth, float canvasHeight,
                                int imgWidth, int imgHeight)
    {
        var matrix = SKMatrix.Identity;

        // Center the image first
        float cx = canvasWidth / 2f;
        float cy = canvasHeight / 2f;

        // Determine if image is rotated 90 or 270 (swapped dimensions)
        bool isRotated = RotationDegrees == 90 || RotationDegrees == 270;
        // Example: a 1000x500 image at 90 degrees needs 500 wide by 1000 tall of canvas space.
        float effectiveW = isRotated ? imgHeight : imgWidth;
        float effectiveH = isRotated ? imgWidth : imgHeight;

        // Compute scale to fit within canvas
        float fitScale = System.Math.Min(canvasWidth / effectiveW, canvasHeight / effectiveH);
        float totalScale = fitScale * Scale;

        // Build matrix: translate to origin, scale, rotate, translate to center, pan
        matrix = SKMatrix.CreateTranslation(-imgWidth / 2f, -imgHeight / 2f);
        matrix = matrix.PostConcat(SKMatrix.CreateScale(totalScale, totalScale));

        if (RotationDegrees != 0)
            matrix = matrix.PostConcat(SKMatrix.CreateRotationDegrees(RotationDegrees));

        if (FlipHorizontal || FlipVertical)
        {
            float sx = FlipHorizontal ? -1f : 1f;
            float sy = FlipVertical ? -1f : 1f;
            matrix = matrix.PostConcat(SKMatrix.CreateScale(sx, sy));
        }

        matrix = matrix.PostConcat(SKMatrix.CreateTranslation(cx + OffsetX, cy + OffsetY));
        return matrix;
    }

    /// Fit image to canvas (reset zoom/pan)
    public void FitToCanvas(float canvasWidth, float canvasHeight, int imgWidth, int imgHeight)
    {
        // The parameters are unused; resetting Scale and the offsets is enough because the matrix
        // recomputes the fit.
        Scale = 1f;
        OffsetX = 0f;
        OffsetY = 0f;
    }

    /// Convert canvas point → image pixel coordinate
    public SKPoint CanvasToImage(SKPoint canvasPoint, float canvasWidth, float canvasHeight,
                                  int imgWidth, int imgHeight)
    {
        var matrix = ToSKMatrix(canvasWidth, canvasHeight, imgWidth, imgHeight);
        if (matrix.TryInvert(out var inverted))
            return inverted.MapPoint(canvasPoint);
        // A non-invertible matrix, for example a zero-sized canvas, returns the point unchanged.
        return canvasPoint;
    }

    /// Convert image pixel coordinate → canvas
    public SKPoint ImageToCanvas(SKPoint imagePoint, float canvasWidth, float canvasHeight,
                                  int imgWidth, int imgHeight)
    {
        var matrix = ToSKMatrix(canvasWidth, canvasHeight, imgWidth, imgHeight);
        return matrix.MapPoint(imagePoint);
    }

    /// Rotate 90° clockwise
    public void RotateCW() { RotationDegrees = (RotationDegrees + 90) % 360; }

    /// Rotate 90° counter-clockwise
    public void RotateCCW() { RotationDegrees = (RotationDegrees + 270) % 360; }

    /// Toggle horizontal flip
    public void ToggleFlipH() { FlipHorizontal = !FlipHorizontal; }

    /// Toggle vertical flip
    public void ToggleFlipV() { FlipVertical = !FlipVertical; }

    /// Zoom centered at a canvas point (e.g., mouse cursor position)
    public void ZoomAt(float factor, SKPoint canvasPoint,
                       float canvasWidth, float canvasHeight,
                       int imgWidth, int imgHeight)
    {
        // Taken before the scale changes, so it is the pixel that sits under the cursor now.
        var imgPoint = CanvasToImage(canvasPoint, canvasWidth, canvasHeight, imgWidth, imgHeight);
        Scale *= factor;
        // The clamp keeps zoom within 0.1x to 20x of the fit scale.
        Scale = System.Math.Clamp(Scale, 0.1f, 20f);

        // After zoom, compute new canvas position of the same image point and adjust offset
        var newCanvasPoint = ImageToCanvas(imgPoint, canvasWidth, canvasHeight, imgWidth, imgHeight);
        // The offset moves by however far that pixel drifted, so it stays under the cursor.
        OffsetX += canvasPoint.X - newCanvasPoint.X;
        OffsetY += canvasPoint.Y - newCanvasPoint.Y;
    }
}
