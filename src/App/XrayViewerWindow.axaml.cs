/*
 * Shows one X-ray image in a window where the user can adjust, measure and annotate it, then
 * upload it through _apiClient or export it to a file. Pointer handlers convert canvas positions
 * to image coordinates through the canvas transform. Each new shape is held in _activeAnnotation,
 * which the canvas draws while the pointer moves. The shape is committed to the canvas annotation
 * collection on release, or on the third click for angles. One calibration object is filled from a
 * constructor argument or from the calibrate tool, and is handed to every line annotation for its
 * measurement text. After each change to the annotation collection the side list is rebuilt, so
 * list indices match collection indices. The loaded document holds the bitmap and is disposed when
 * it is replaced and when the window closes.
 */
#nullable disable
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ClinicAgent.Core.Annotations;
using ClinicAgent.Core.ApiClient;
using ClinicAgent.Core.ImageViewer;
using ClinicAgent.Models;
using SkiaSharp;
namespace ClinicAgent.App {
    /// <summary>
    /// Standalone window for viewing and annotating JPG/PNG X-ray images.
    /// Uses SkiaSharp-based rendering with full annotation support.
    /// </summary>
    public partial class XrayViewerWindow : Window
    {
        /// <summary>
        /// May be null; both upload handlers then return without doing anything.
        /// </summary>
        private readonly LansaZaApiClient _apiClient;
        private readonly AppConfig _config;
        /// <summary>
        /// Null until a load succeeds; most handlers return early while it is null.
        /// </summary>
        private XrayImageDocument _document;
        /// <summary>
        /// Given to each line drawn with the line or calibrate tool. It is set by ApplyCalibration
        /// and by the calibrate dialog.
        /// </summary>
        private CalibrationData _calibration = new
        CalibrationData();
        /// <summary>
        /// Decides what a left press and release do on the canvas; the window starts with Select.
        /// </summary>
        private AnnotationTool _currentTool = AnnotationTool.Select;
        /// <summary>
        /// Shape under construction. It is mirrored in XrayCanvas.ActiveAnnotation so it is drawn
        /// before it joins the collection, and it is null when nothing is being drawn.
        /// </summary>
        private AnnotationBase _activeAnnotation;
        /// <summary>
        /// Holds canvas coordinates while panning but image coordinates while drawing a line or
        /// arrow; the release handler clears it.
        /// </summary>
        private SKPoint? _dragStart;
        private bool _isPanning;
        /// <summary>
        /// Canvas offsets when the pan began. Each move sets the offset from these plus the total
        /// pointer travel, so no drift builds up across move events.
        /// </summary>
        private SKPoint _panStartOffset;
        /// <summary>
        /// Clicks of the angle tool in the order vertex, first arm end, second arm end. It holds 0
        /// to 2 points between clicks and is emptied on the third click or on a tool change.
        /// </summary>
        private List<SKPoint> _anglePoints = new
        List<SKPoint>();
        /// <summary>
        /// Empty until OnLoaded fills it. Its order must match the index switch in
        /// UpdateToolHighlight.
        /// </summary>
        private Button[] _toolButtons = Array.Empty<Button>();
        public XrayViewerWindow()
        {
            // The other constructors chain here, so the named controls exist before
            // ApplyCalibration and the loaders write to them.
            InitializeComponent();
        }
        /// <summary>Open a file path directly.</summary>
        public XrayViewerWindow(string filePath, AppConfig config = null,
        LansaZaApiClient apiClient = null, float mmPerPixel = 0)
        : this()
        {
            _config = config;
            _apiClient = apiClient;
            // Only a positive value is applied. The default of 0 leaves the calibration as
            // constructed and the status text unchanged.
            if (mmPerPixel > 0)
                ApplyCalibration(mmPerPixel);
            // Calibration is applied before loading, so it is already in place when the first line
            // is drawn.
            LoadImage(filePath);
        }
        /// <summary>Open from byte array.</summary>
        public XrayViewerWindow(byte[] imageData, string mimeType, AppConfig config =
        null,
        LansaZaApiClient apiClient = null, float mmPerPixel = 0)
        : this()
        {
            _config = config;
            _apiClient = apiClient;
            if (mmPerPixel > 0)
                ApplyCalibration(mmPerPixel);
            LoadImageFromBytes(imageData, mimeType);
        }
        private void ApplyCalibration(float mmPerPixel)
        {
            // Lines drawn later get this same calibration object through _calibration.
            _calibration.MmPerPixel = mmPerPixel;
            // Four decimals, e.g. 0.1 is shown as "Calibrated: 0.1000 mm/px (sensor default)".
            StatusCalibration.Text = $"Calibrated: {mmPerPixel:F4} mm/px (sensor default)";
            StatusCalibration.Foreground = new SolidColorBrush(
            Color.Parse("#10B981"));
            CalibrationInfo.Text = $"Sensor default: {mmPerPixel:F4} mm/px\nUse Calibrate tool to override.";
        }
        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // Until this runs, UpdateToolHighlight returns at once, so a tool chosen before load
            // changes only _currentTool.
            _toolButtons = new[]
            {
            BtnToolSelect, BtnToolLine, BtnToolAngle,
            BtnToolArrow, BtnToolText, BtnToolFreehand, BtnToolCalibrate
        };
            // Highlights whatever tool is current when the window loads.
            UpdateToolHighlight();
        }
        #region Image Loading
        private void LoadImage(string filePath)
        {
            try
            {
                var document =
                XrayImageDocument.LoadFromFile(filePath);
                // The previous document is disposed only once the new one has loaded, so its bitmap
                // is freed and a failed open leaves the current image showing.
                _document?.Dispose();
                _document = document;
                // The canvas gets the document first; the fit then uses the canvas's current
                // Bounds and the image's pixel size.
                XrayCanvas.Document = _document;
                XrayCanvas.Transform.FitToCanvas(
                (float)XrayCanvas.Bounds.Width,
                (float)XrayCanvas.Bounds.Height,
                _document.PixelWidth,
                _document.PixelHeight);
                // The fit changes Scale, so the zoom label must be refreshed.
                UpdateZoomLabel();
                Title = $"ZALVOZO Doctor - X-Ray Viewer — {Path.GetFileName(filePath)}";
                UpdateImageInfo();
                XrayCanvas.Redraw();
            }
            catch (Exception ex)
            {
                // Only the title reports the failure. _document and the canvas keep the previous
                // image.
                Title = $"ZALVOZO Doctor - X-Ray Viewer — Error: {ex.Message}";
            }
        }
        private void LoadImageFromBytes(byte[] data, string mimeType)
        {
            try
            {
                var document =
                XrayImageDocument.LoadFromBytes(data,
                mimeType);
                _document?.Dispose();
                _document = document;
                // Unlike LoadImage, this leaves the view transform, zoom label and title as they
                // are.
                XrayCanvas.Document = _document;
                UpdateImageInfo();
                XrayCanvas.Redraw();
            }
            catch (Exception ex)
            {
                Title = $"ZALVOZO Doctor - X-Ray Viewer — Error: {ex.Message}";
            }
        }
        private void UpdateImageInfo()
        {
            if (_document == null) return;
            // A document loaded from bytes with no SourcePath shows "bytes" as its source.
            ImageInfoText.Text = $"Size: {_document.PixelWidth} x {_document.PixelHeight}\n" +
            $"Type: {_document.MimeType}\n" +
            $"Source: {Path.GetFileName(_document.SourcePath ?? "bytes")}";
            StatusImageInfo.Text = $"{_document.PixelWidth}x{_document.PixelHeight}";
        }
        #endregion
        #region Adjustments
        private void OnFitToScreen(object sender, RoutedEventArgs e)
        {
            if (_document == null) return;
            // Recomputes the fit for the current canvas size, e.g. after the window was resized.
            XrayCanvas.Transform.FitToCanvas(
            (float)XrayCanvas.Bounds.Width,
            (float)XrayCanvas.Bounds.Height,
            _document.PixelWidth,
            _document.PixelHeight);
            UpdateZoomLabel();
            XrayCanvas.Redraw();
        }
        private void OnActualSize(object sender, RoutedEventArgs e)
        {
            if (_document == null) return;
            // Scale multiplies the fit scale, so 1:1 is its inverse: the length one image pixel
            // takes in the fit view, whatever the rotation.
            XrayCanvas.Transform.Scale = 1.0f;
            // Scale was set to 1 on the line above, so this matrix holds the fit scale alone.
            // Example: if the fit maps (1,0) to a length of 0.25, Scale becomes 4 and one image
            // pixel spans one canvas pixel.
            var fit = XrayCanvas.Transform.ToSKMatrix((float)XrayCanvas.Bounds.Width,
            (float)XrayCanvas.Bounds.Height, _document.PixelWidth, _document.PixelHeight);
            XrayCanvas.Transform.Scale = 1.0f / fit.MapVector(1, 0).Length;
            // Offsets are cleared so the 1:1 view starts unpanned.
            XrayCanvas.Transform.OffsetX = 0;
            XrayCanvas.Transform.OffsetY = 0;
            UpdateZoomLabel();
            XrayCanvas.Redraw();
        }
        private void OnBrightnessChanged(object sender,
        RangeBaseValueChangedEventArgs e)
        {
            // Slider value over 100 times 0.15, e.g. 100 gives 0.15 and -50 gives -0.075.
            XrayCanvas.Adjustments.Brightness = (float)e.NewValue / 100.0f * 0.15f;
            XrayCanvas.Redraw();
        }
        private void OnContrastChanged(object sender,
        RangeBaseValueChangedEventArgs e)
        {
            // Same scaling with 0.25, e.g. 100 gives 0.25.
            XrayCanvas.Adjustments.Contrast = (float)e.NewValue / 100.0f * 0.25f;
            XrayCanvas.Redraw();
        }
        private void OnGammaChanged(object sender,
        RangeBaseValueChangedEventArgs e)
        {
            // Slider value over 100, held between 0.3 and 3.0. For example, 100 gives 1.0 and 20
            // is raised to 0.3.
            XrayCanvas.Adjustments.Gamma =
            Math.Clamp((float)e.NewValue / 100.0f, 0.3f, 3.0f);
            XrayCanvas.Redraw();
        }
        private void OnToggleInvert(object sender, RoutedEventArgs e)
        {
            // The button colour shows the new state and uses the same two colours as the tool
            // buttons.
            XrayCanvas.Adjustments.Invert = !XrayCanvas.Adjustments.Invert;
            BtnInvert.Background = XrayCanvas.Adjustments.Invert
            ? new SolidColorBrush(
            Color.Parse("#6366F1"))
            : new SolidColorBrush(
            Color.Parse("#3D3D5C"));
            XrayCanvas.Redraw();
        }
        private void OnResetAdjustments(object sender,
        RoutedEventArgs e)
        {
            XrayCanvas.Adjustments.Reset();
            // Sliders go back to the positions that the handlers above map to brightness 0,
            // contrast 0 and gamma 1.0.
            SliderBrightness.Value = 0;
            SliderContrast.Value = 0;
            SliderGamma.Value = 100;
            BtnInvert.Background = new SolidColorBrush(
            Color.Parse("#3D3D5C"));
            XrayCanvas.Redraw();
        }
        private void OnRotateCW(object sender, RoutedEventArgs e)
        {
            // Changes only the view transform. Annotations keep their image coordinates, and
            // ToImagePoint follows the new orientation.
            XrayCanvas.Transform.RotateCW();
            XrayCanvas.Redraw();
        }
        private void OnRotateCCW(object sender, RoutedEventArgs e)
        {
            XrayCanvas.Transform.RotateCCW();
            XrayCanvas.Redraw();
        }
        private void OnFlipH(object sender, RoutedEventArgs e)
        {
            XrayCanvas.Transform.ToggleFlipH();
            XrayCanvas.Redraw();
        }
        private void OnFlipV(object sender, RoutedEventArgs e)
        {
            XrayCanvas.Transform.ToggleFlipV();
            XrayCanvas.Redraw();
        }
        #endregion
        #region Annotation Tools
        private void SetTool(AnnotationTool tool)
        {
            _currentTool = tool;
            // Switching tools drops any shape in progress and any angle clicks; nothing is added
            // to the collection.
            _activeAnnotation = null;
            _anglePoints.Clear();
            StatusTool.Text = $"Tool: {tool}";
            UpdateToolHighlight();
        }
        /// <summary>
        /// Highlights the active tool button.
        /// </summary>
        private void UpdateToolHighlight()
        {
            if (_toolButtons.Length == 0)
                return;
            var active = new SolidColorBrush(
            Color.Parse("#6366F1"));
            var inactive = new SolidColorBrush(
            Color.Parse("#3D3D5C"));
            foreach (var btn in _toolButtons)
                btn.Background = inactive;
            // Maps the tool to its place in _toolButtons. A tool not listed gives -1 and leaves
            // every button inactive.
            var index = _currentTool switch
            {
                AnnotationTool.Select => 0,
                AnnotationTool.Line => 1,
                AnnotationTool.Angle => 2,
                AnnotationTool.Arrow => 3,
                AnnotationTool.Text => 4,
                AnnotationTool.Freehand => 5,
                AnnotationTool.Calibrate => 6,
                _ => -1
            };
            // Also guards against an array shorter than the mapping.
            if (index >= 0 && index < _toolButtons.Length)
                _toolButtons[index].Background = active;
        }
        private void OnToolSelect(object sender, RoutedEventArgs e)
        => SetTool(AnnotationTool.Select);
        private void OnToolLine(object sender, RoutedEventArgs e)
        => SetTool(AnnotationTool.Line);
        private void OnToolAngle(object sender, RoutedEventArgs e)
        => SetTool(AnnotationTool.Angle);
        private void OnToolArrow(object sender, RoutedEventArgs e)
        => SetTool(AnnotationTool.Arrow);
        private void OnToolText(object sender, RoutedEventArgs e)
        => SetTool(AnnotationTool.Text);
        private void OnToolFreehand(object sender, RoutedEventArgs e)
        => SetTool(AnnotationTool.Freehand);
        private void OnToolCalibrate(object sender, RoutedEventArgs e)
        => SetTool(AnnotationTool.Calibrate);
        private void OnClearAnnotations(object sender, RoutedEventArgs e)
        {
            XrayCanvas.Annotations.Clear();
            UpdateAnnotationList();
            XrayCanvas.Redraw();
        }
        private void OnDeleteSelected(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt afterwards so its indices still line up with the collection.
            XrayCanvas.Annotations.RemoveSelected();
            UpdateAnnotationList();
            XrayCanvas.Redraw();
        }
        private void OnAnnotationSelected(object sender,
        SelectionChangedEventArgs e)
        {
            // Keeps a single selection. The list index can be used on the collection directly
            // because UpdateAnnotationList builds items in collection order.
            XrayCanvas.Annotations.ClearSelection();
            if (AnnotationList.SelectedIndex >= 0 && AnnotationList.SelectedIndex < XrayCanvas.Annotations.Count)
                XrayCanvas.Annotations.Annotations[AnnotationList.SelectedIndex].IsSelected = true;
            XrayCanvas.Redraw();
        }
        private void UpdateAnnotationList()
        {
            // Builds one label per annotation in collection order. The position i is used only for
            // shapes without their own text.
            var items = XrayCanvas.Annotations.Annotations
            .Select((a, i) =>
            {
                if (a is LineAnnotation line)
                    return $"Line: {line.MeasurementText}";
                if (a is AngleAnnotation angle)
                    return $"Angle: {angle.AngleDegrees:F1}°";
                if (a is ArrowAnnotation arrow)
                    return $"Arrow{(arrow.Label != null ? ": " + arrow.Label : "")}";
                if (a is TextAnnotation text)
                    return $"Text: {text.Text}";
                if (a is FreehandAnnotation)
                    return $"Drawing ({i + 1})";
                return $"Annotation ({i + 1})";
            })
            .ToList();
            AnnotationList.ItemsSource = items;
            AnnotationCount.Text = items.Count == 0 ? "No annotations" : $"{items.Count} annotation(s)";
        }
        #endregion
        #region Canvas Interactions
        private SKPoint ToImagePoint(Point canvasPoint)
        {
            // With no document every position maps to (0,0).
            if (_document == null) return SKPoint.Empty;
            // Uses the current canvas and image sizes on every call, so results follow resizing,
            // zoom, pan, rotation and flips.
            return XrayCanvas.Transform.CanvasToImage(
            new SKPoint((float)canvasPoint.X, (float)canvasPoint.Y),
            (float)XrayCanvas.Bounds.Width,
            (float)XrayCanvas.Bounds.Height,
            _document.PixelWidth,
            _document.PixelHeight);
        }
        private void OnCanvasPointerPressed(object sender,
        PointerPressedEventArgs e)
        {
            if (_document == null) return;
            var pos = e.GetPosition(XrayCanvas);
            var props = e.GetCurrentPoint(XrayCanvas).Properties;
            var imgPoint = ToImagePoint(pos);
            // A middle press, or a left press with Shift, pans instead of using the current tool.
            if (props.IsMiddleButtonPressed || (props.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
            {
                _isPanning = true;
                // Stored in canvas pixels, because pointer travel is added straight onto the
                // canvas offsets.
                _dragStart = new SKPoint((float)pos.X, (float)pos.Y);
                _panStartOffset = new SKPoint(XrayCanvas.Transform.OffsetX,
                XrayCanvas.Transform.OffsetY);
                e.Handled = true;
                return;
            }
            // Right presses and other buttons are ignored.
            if (!props.IsLeftButtonPressed) return;
            switch (_currentTool)
            {
                case AnnotationTool.Select:
                    XrayCanvas.Annotations.ClearSelection();
                    // Tolerance is 10 divided by Scale, so it shrinks as the user zooms in: Scale
                    // 2 gives 5 image units and Scale 0.5 gives 20.
                    var hit = XrayCanvas.Annotations.HitTest(imgPoint, 10f / XrayCanvas.Transform.Scale);
                    if (hit != null) hit.IsSelected = true;
                    XrayCanvas.Redraw();
                    break;
                case AnnotationTool.Line:
                // Calibrate draws the same kind of line in another colour; the release handler
                // decides whether it is kept or used for calibration.
                case AnnotationTool.Calibrate:
                    _dragStart = imgPoint;
                    // Start and End are equal, so the line has zero length until the pointer
                    // moves.
                    _activeAnnotation = new LineAnnotation
                    {
                        Start = imgPoint,
                        End = imgPoint,
                        Calibration = _calibration,
                        Color = _currentTool == AnnotationTool.Calibrate ? SKColors.LimeGreen :
                        SKColors.Yellow
                    };
                    XrayCanvas.ActiveAnnotation = _activeAnnotation;
                    break;
                case AnnotationTool.Arrow:
                    _dragStart = imgPoint;
                    _activeAnnotation = new ArrowAnnotation
                    {
                        Start = imgPoint,
                        End = imgPoint
                    };
                    XrayCanvas.ActiveAnnotation = _activeAnnotation;
                    break;
                case AnnotationTool.Angle:
                    // Each click adds a point, and the count decides the step.
                    _anglePoints.Add(imgPoint);
                    if (_anglePoints.Count == 1)
                    {
                        // First click shows an orange preview line from the vertex that follows
                        // the pointer. It has no calibration, so it is only a guide.
                        _activeAnnotation = new LineAnnotation
                        {
                            Start = imgPoint,
                            End = imgPoint,
                            Color = SKColors.Orange
                        };
                        XrayCanvas.ActiveAnnotation = _activeAnnotation;
                    }
                    else if (_anglePoints.Count == 2)
                    {
                        // Second click replaces the preview with an angle whose second arm the
                        // move handler drags.
                        _activeAnnotation = new AngleAnnotation
                        {
                            Vertex = _anglePoints[0],
                            Arm1End = _anglePoints[1],
                            Arm2End = imgPoint
                        };
                        XrayCanvas.ActiveAnnotation = _activeAnnotation;
                    }
                    else if (_anglePoints.Count >= 3)
                    {
                        // Third click commits an angle built from the three stored clicks, so its
                        // second arm ends where the user clicked.
                        var angleAnnotation = new AngleAnnotation
                        {
                            Vertex = _anglePoints[0],
                            Arm1End = _anglePoints[1],
                            Arm2End = _anglePoints[2]
                        };
                        XrayCanvas.Annotations.Add(angleAnnotation);
                        _activeAnnotation = null;
                        XrayCanvas.ActiveAnnotation = null;
                        // Emptied so the next click starts a new angle.
                        _anglePoints.Clear();
                        UpdateAnnotationList();
                    }
                    XrayCanvas.Redraw();
                    break;
                case AnnotationTool.Text:
                    // No active annotation is created here, so the release handler returns early
                    // for this tool.
                    OnTextToolClick(imgPoint);
                    break;
                case AnnotationTool.Freehand:
                    // Starts with the press point; each later pointer move appends one more.
                    var freehand = new FreehandAnnotation();
                    freehand.AddPoint(imgPoint);
                    _activeAnnotation = freehand;
                    XrayCanvas.ActiveAnnotation = _activeAnnotation;
                    break;
            }
        }
        private void OnCanvasPointerMoved(object sender,
        PointerEventArgs e)
        {
            if (_document == null) return;
            var pos = e.GetPosition(XrayCanvas);
            var imgPoint = ToImagePoint(pos);
            // Shows the image position whenever a document is loaded, even when nothing is being
            // drawn.
            StatusPosition.Text = $"X: {imgPoint.X:F0}  Y: {imgPoint.Y:F0}";
            if (_isPanning && _dragStart.HasValue)
            {
                var current = new SKPoint((float)pos.X, (float)pos.Y);
                // Start offset plus total travel. Example: start offset (10,0) with a drag from
                // (100,100) to (130,90) gives (40,-10).
                XrayCanvas.Transform.OffsetX = _panStartOffset.X + (current.X - _dragStart.Value.X);
                XrayCanvas.Transform.OffsetY = _panStartOffset.Y + (current.Y - _dragStart.Value.Y);
                UpdateZoomLabel();
                XrayCanvas.Redraw();
                return;
            }
            // Matches on the shape's type. The line case also covers the calibrate line and the
            // angle tool's first-step preview.
            switch (_activeAnnotation)
            {
                case LineAnnotation line:
                    line.End = imgPoint;
                    XrayCanvas.Redraw();
                    break;
                case ArrowAnnotation arrow:
                    arrow.End = imgPoint;
                    XrayCanvas.Redraw();
                    break;
                // The angle's arm only follows the pointer after two clicks.
                case AngleAnnotation angle when _anglePoints.Count == 2:
                    angle.Arm2End = imgPoint;
                    XrayCanvas.Redraw();
                    break;
                case FreehandAnnotation freehand:
                    // One point is added per move event, so the point density follows the event
                    // rate.
                    freehand.AddPoint(imgPoint);
                    XrayCanvas.Redraw();
                    break;
            }
        }
        private void OnCanvasPointerReleased(object sender,
        PointerReleasedEventArgs e)
        {
            // A pan ends before the document check, so the pan flag is always cleared.
            if (_isPanning)
            {
                _isPanning = false;
                _dragStart = null;
                return;
            }
            // Select and Text never set an active annotation, so their releases stop here.
            if (_document == null || _activeAnnotation == null)
                return;
            // Angle has no case here, so its preview stays active between clicks and only the
            // press handler commits it.
            switch (_currentTool)
            {
                case AnnotationTool.Line:
                    if (_activeAnnotation is LineAnnotation line)
                    {
                        // Drags of 3 image units or less are dropped. Example: (100,100) to
                        // (102,102) is about 2.83 long, so the click adds nothing.
                        if (AnnotationBase.Distance(line.Start,
                        line.End) > 3)
                        {
                            line.Calibration = _calibration;
                            XrayCanvas.Annotations.Add(line);
                            UpdateAnnotationList();
                        }
                    }
                    _activeAnnotation = null;
                    XrayCanvas.ActiveAnnotation = null;
                    XrayCanvas.Redraw();
                    break;
                case AnnotationTool.Calibrate:
                    if (_activeAnnotation is LineAnnotation calLine)
                    {
                        if (AnnotationBase.Distance(calLine.Start,
                        calLine.End) >
                        3)
                        {
                            // The calibration line is never added to the collection. Its dialog
                            // runs asynchronously, so the lines below clear the preview at once,
                            // while the dialog keeps the line object for its length.
                            OnCalibrationLineDrawn(calLine);
                        }
                    }
                    _activeAnnotation = null;
                    XrayCanvas.ActiveAnnotation = null;
                    XrayCanvas.Redraw();
                    break;
                case AnnotationTool.Arrow:
                    if (_activeAnnotation is ArrowAnnotation arrow)
                    {
                        if (AnnotationBase.Distance(arrow.Start,
                        arrow.End) > 3)
                        {
                            XrayCanvas.Annotations.Add(arrow);
                            UpdateAnnotationList();
                        }
                    }
                    _activeAnnotation = null;
                    XrayCanvas.ActiveAnnotation = null;
                    XrayCanvas.Redraw();
                    break;
                case AnnotationTool.Freehand:
                    // A freehand stroke needs at least three points to be kept.
                    if (_activeAnnotation is FreehandAnnotation fh &&
                    fh.Points.Count > 2)
                    {
                        XrayCanvas.Annotations.Add(fh);
                        UpdateAnnotationList();
                    }
                    _activeAnnotation = null;
                    XrayCanvas.ActiveAnnotation = null;
                    XrayCanvas.Redraw();
                    break;
            }
            // Cleared after every release that reaches here, whatever the tool.
            _dragStart = null;
        }
        private void OnCanvasWheelChanged(object sender,
        PointerWheelEventArgs e)
        {
            // A purely horizontal scroll has no vertical delta and leaves the zoom as it is.
            if (_document == null || e.Delta.Y == 0) return;
            var pos = e.GetPosition(XrayCanvas);
            // Each notch scales by 1.15 or its inverse, so two notches up multiply the zoom by
            // 1.3225.
            var zoomFactor = e.Delta.Y > 0 ? 1.15f : 1.0f / 1.15f;
            // The cursor position is passed as the point to zoom about.
            XrayCanvas.Transform.ZoomAt(zoomFactor,
            new SKPoint((float)pos.X, (float)pos.Y),
            (float)XrayCanvas.Bounds.Width,
            (float)XrayCanvas.Bounds.Height,
            _document.PixelWidth,
            _document.PixelHeight);
            UpdateZoomLabel();
            XrayCanvas.Redraw();
            e.Handled = true;
        }
        private void UpdateZoomLabel()
        {
            // Scale is relative to the fit view, so 100% means fitted, not 1:1. The cast
            // truncates, e.g. 1.1559 shows "115%".
            var pct = (int)(XrayCanvas.Transform.Scale * 100f);
            ZoomLabel.Text = $"{pct}%";
            StatusZoom.Text = $"Zoom: {pct}%";
        }
        /// <summary>
        /// Async void because the press handler starts it without waiting. The dialog is modal to
        /// this window.
        /// </summary>
        private async void OnTextToolClick(SKPoint imgPoint)
        {
            var dialog = new Window
            {
                Title = "Add Text",
                Width = 300,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.White
            };
            var textBox = new TextBox
            {
                Margin = new Thickness(16),
                Watermark = "Enter text..."
            };
            var okButton = new Button
            {
                Content = "OK",
                Background = new SolidColorBrush(
            Color.Parse("#3B82F6")),
                Foreground = Brushes.White,
                Margin = new Thickness(16, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 6)
            };
            var panel = new StackPanel
            {
                Spacing = 8,
                Children = { textBox, okButton }
            };
            dialog.Content = panel;
            // Stays null if the dialog is closed without OK, and then nothing is added.
            string result = null;
            okButton.Click += (_, _) =>
            {
                result = textBox.Text;
                dialog.Close();
            };
            await dialog.ShowDialog(this);
            // Empty or whitespace-only text is discarded.
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Placed at the point clicked before the dialog opened, whatever the view did
                // meanwhile.
                var textAnnotation = new TextAnnotation
                {
                    Position = imgPoint,
                    Text = result
                };
                XrayCanvas.Annotations.Add(textAnnotation);
                UpdateAnnotationList();
                XrayCanvas.Redraw();
            }
        }
        private async void OnCalibrationLineDrawn(LineAnnotation line)
        {
            var dialog = new Window
            {
                Title = "Calibrate Measurement",
                Width = 350,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Brushes.White
            };
            var prompt = new TextBlock
            {
                Text =
                $"Line drawn: {line.PixelLength:F0} pixels\nEnter the real-world length in mm:",
                Margin = new Thickness(16)
            };
            var numBox = new TextBox
            {
                Margin = new Thickness(16, 0),
                Watermark = "e.g. 10.0"
            };
            var confirmBtn = new Button
            {
                Content = "Calibrate",
                Background = new SolidColorBrush(
            Color.Parse("#10B981")),
                Foreground = Brushes.White,
                Margin = new Thickness(16, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(16, 6)
            };
            var panel = new StackPanel
            {
                Children = { prompt, numBox, confirmBtn }
            };
            dialog.Content = panel;
            float? mmValue = null;
            confirmBtn.Click += (_, _) =>
            {
                // Input that fails float.TryParse under the current culture, or is zero or
                // negative, leaves mmValue null. The dialog still closes and the calibration is
                // unchanged.
                if (float.TryParse(numBox.Text, out var v) && v > 0)
                    mmValue = v;
                dialog.Close();
            };
            await dialog.ShowDialog(this);
            if (mmValue.HasValue)
            {
                // The calibration object works out the new MmPerPixel from the line's pixel length
                // and the entered length.
                _calibration.CalibrateFromKnownLength(line.PixelLength, mmValue.Value);
                StatusCalibration.Text = $"Calibrated: {_calibration.MmPerPixel:F4} mm/px";
                StatusCalibration.Foreground = new SolidColorBrush(
                Color.Parse("#10B981"));
                CalibrationInfo.Text = $"Scale: {_calibration.MmPerPixel:F4} mm per pixel";
                // Rebuilt so the labels of existing lines read their measurement text again under
                // the new scale.
                UpdateAnnotationList();
                XrayCanvas.Redraw();
            }
        }
        #endregion
        #region Save Operations
        private async void OnSaveOriginal(object sender, RoutedEventArgs e)
        {
            // Does nothing unless both a document and an API client are present.
            if (_document == null || _apiClient == null)
                return;
            try
            {
                BtnSaveOriginal.IsEnabled = false;
                BtnSaveOriginal.Content = "Uploading...";
                // A document without SourcePath is uploaded as "xray.jpg".
                var fileName = Path.GetFileName(_document.SourcePath ?? "xray.jpg");
                // Sends the loaded bytes as they are, without adjustments or annotations.
                var result = await _apiClient.UploadXrayAsync(_document.RawBytes, fileName,
                _document.MimeType);
                // A null result is reported as "Failed".
                BtnSaveOriginal.Content = result != null ? "Saved!" : "Failed";
            }
            catch (Exception ex)
            {
                BtnSaveOriginal.Content = $"Error: {ex.Message}";
            }
            finally
            {
                // Runs after success, failure or exception, so the message shows for 2 seconds
                // before the button is re-enabled and relabelled.
                await Task.Delay(2000);
                BtnSaveOriginal.IsEnabled = true;
                BtnSaveOriginal.Content = "Save Original";
            }
        }
        private async void OnSaveAnnotated(object sender,
        RoutedEventArgs e)
        {
            if (_document == null || _apiClient == null)
                return;
            if (XrayCanvas.Annotations.Count == 0)
            {
                // This path shows its message without disabling the button.
                BtnSaveAnnotated.Content = "No annotations to save";
                await Task.Delay(2000);
                BtnSaveAnnotated.Content = "Save with Annotations";
                return;
            }
            try
            {
                BtnSaveAnnotated.IsEnabled = false;
                BtnSaveAnnotated.Content = "Rendering...";
                // Annotations and the current adjustments are rendered onto a new bitmap, which
                // the using declaration disposes.
                using var annotatedBitmap = XrayCanvas.Annotations.BurnInto(_document.OriginalBitmap,
                XrayCanvas.Adjustments);
                using var image = SKImage.FromBitmap(annotatedBitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 95);
                var bytes = data.ToArray();
                BtnSaveAnnotated.Content = "Uploading...";
                // Example: "chest.jpg" is uploaded as "chest_annotated.png", and a document
                // without a path as "xray_annotated.png".
                var fileName = Path.GetFileNameWithoutExtension(_document.SourcePath ??
                "xray") + "_annotated.png";
                var result = await _apiClient.UploadXrayAsync(bytes, fileName, "image/png");
                BtnSaveAnnotated.Content = result != null ? "Saved!" : "Failed";
            }
            catch (Exception ex)
            {
                BtnSaveAnnotated.Content = $"Error: {ex.Message}";
            }
            finally
            {
                await Task.Delay(2000);
                BtnSaveAnnotated.IsEnabled = true;
                BtnSaveAnnotated.Content = "Save with Annotations";
            }
        }
        private async void OnExportToFile(object sender, RoutedEventArgs e)
        {
            if (_document == null) return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var storage = topLevel.StorageProvider;
            // Example: "chest.jpg" with annotations suggests "chest_annotated.png", and without
            // them "chest.png".
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export X-Ray",
                SuggestedFileName = Path.GetFileNameWithoutExtension(_document.SourcePath ??
                "xray") +
                (XrayCanvas.Annotations.Count > 0 ? "_annotated" : "") + ".png",
                FileTypeChoices = new[]
                {
                new FilePickerFileType("PNG Image")
                {
                    Patterns = new[] { "*.png" }
                },
                new FilePickerFileType("JPEG Image")
                {
                    Patterns = new[] { "*.jpg" }
                }
            }
            });
            if (file == null) return;
            try
            {
                SKBitmap exportBitmap;
                bool disposeBitmap;
                // The first two branches render through BurnInto. The third exports the document's
                // own bitmap, so it is not disposed here and the document still owns it.
                if (XrayCanvas.Annotations.Count > 0)
                {
                    exportBitmap = XrayCanvas.Annotations.BurnInto(_document.OriginalBitmap,
                    XrayCanvas.Adjustments);
                    disposeBitmap = true;
                }
                else if (!XrayCanvas.Adjustments.IsDefault)
                {
                    exportBitmap = XrayCanvas.Annotations.BurnInto(_document.OriginalBitmap,
                    XrayCanvas.Adjustments);
                    disposeBitmap = true;
                }
                else
                {
                    exportBitmap = _document.OriginalBitmap;
                    disposeBitmap = false;
                }
                // A rendered bitmap is disposed when this block ends, whether or not the write
                // succeeds.
                using var rendered = disposeBitmap ? exportBitmap : null;
                using var image = SKImage.FromBitmap(exportBitmap);
                // Only a path ending in ".jpg", in any case, is encoded as JPEG; every other path
                // is written as PNG.
                var fmt = file.Path.LocalPath.EndsWith(".jpg",
                StringComparison.OrdinalIgnoreCase)
                ? SKEncodedImageFormat.Jpeg
                : SKEncodedImageFormat.Png;
                using var data = image.Encode(fmt, 95);
                // The stream is disposed asynchronously when the block ends, after the encoded
                // data has been written.
                await using var stream = await file.OpenWriteAsync();
                data.SaveTo(stream);
            }
            catch (Exception ex)
            {
                // The export error stays in the title for 3 seconds, then the old title comes
                // back.
                var origTitle = Title;
                Title = $"Export error: {ex.Message}";
                await Task.Delay(3000);
                Title = origTitle;
            }
        }
        private async void OnOpenFile(object sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var storage = topLevel.StorageProvider;
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open X-Ray Image",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                new FilePickerFileType("X-Ray Images")
                {
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.dcm", "*.tif",
                    "*.tiff" }
                }
            }
            });
            // A cancelled picker gives an empty list and nothing changes.
            if (files.Count > 0)
            {
                // Annotations are cleared before the load, so they are gone even if the new file
                // fails to open.
                XrayCanvas.Annotations.Clear();
                UpdateAnnotationList();
                LoadImage(files[0].Path.LocalPath);
            }
        }
        private void OnCloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void OnAbout(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            // Not awaited, so this handler returns while the about window is still open.
            aboutWindow.ShowDialog(this);
        }
        #endregion
        #region Cleanup
        protected override void OnClosed(EventArgs e)
        {
            // Frees the document's resources when the window closes.
            _document?.Dispose();
            base.OnClosed(e);
        }
        #endregion
    }
}
