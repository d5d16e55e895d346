/*
 * Draws an X-ray image document through Skia inside an Avalonia control. Render captures the
 * control's current size in a custom draw operation. When that operation runs, it borrows the
 * native SkCanvas and passes the owner's document, transform, adjustments, annotations and active
 * annotation to SkiaXrayRenderer. Setting these properties does not repaint on its own; Redraw
 * schedules a new pass.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;

using ClinicAgent.Core.Annotations;
using ClinicAgent.Core.ImageViewer;

namespace ClinicAgent.App.Controls;

public class SkiaXrayCanvas : Control
{
    public XrayImageDocument? Document { get; set; }
    public ImageTransform Transform { get; } = new();
    public ImageAdjustments Adjustments { get; } = new();
    public AnnotationLayer Annotations { get; } = new();
    public AnnotationBase? ActiveAnnotation { get; set; }

    public SkiaXrayCanvas()
    {
        // Keeps any drawing that overflows the control's rectangle from showing outside it.
        ClipToBounds = true;
    }

    public override void Render(DrawingContext context)
    {
        var rect = new Rect(0, 0, Bounds.Width, Bounds.Height);
        context.Custom(new XrayDrawOperation(rect, this));
    }

    public void Redraw() => InvalidateVisual();

    private class XrayDrawOperation : ICustomDrawOperation
    {
        private readonly Rect _bounds;
        private readonly SkiaXrayCanvas _owner;

        public XrayDrawOperation(Rect bounds, SkiaXrayCanvas owner)
        {
            _bounds = bounds;
            _owner = owner;
        }

        public Rect Bounds => _bounds;

        public void Dispose() { }

        public bool HitTest(Point p) => _bounds.Contains(p);

        public void Render(ImmediateDrawingContext context)
        {
            var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            // If the drawing context offers no Skia lease, the frame is skipped and nothing is
            // drawn.
            if (leaseFeature == null) return;

            using var lease = leaseFeature.Lease();
            // Width and height come from the bounds captured when Render built this operation, not
            // from the control's current size.
            SkiaXrayRenderer.Render(lease.SkCanvas, _owner.Document!, _owner.Transform, _owner.Adjustments,
                _owner.Annotations, _owner.ActiveAnnotation, (float)_bounds.Width, (float)_bounds.Height);
        }

        /// <summary>
        /// Never reports equality with another operation, so no two draw operations are treated as
        /// interchangeable.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;
    }
}
