using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;

namespace ClinicAgent.App;

/// <summary>
/// Sensor Calibration dialog.
/// The doctor loads ANY X-ray image taken with this sensor, and the app
/// automatically divides the sensor's known active area dimensions (from
/// the model profile) by the image's pixel dimensions to arrive at a
/// mm/pixel calibration factor. No lead block or special exposure required.
/// </summary>
public partial class BlockCalibrationWindow : Window
{
    private readonly float _activeWidthMm;
    private readonly float _activeHeightMm;
    private float _computedMmPerPixel;

    /// <summary>
    /// The parameterless constructor leaves both active-area sizes at zero, so every computed
    /// factor would be zero.
    /// </summary>
    public BlockCalibrationWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Create a calibration dialog that knows the sensor's active area dimensions.
    /// The computed mm/pixel = activeWidthMm / imagePixelWidth.
    /// </summary>
    public BlockCalibrationWindow(float activeWidthMm, float activeHeightMm)
    {
        InitializeComponent();
        _activeWidthMm = activeWidthMm;
        _activeHeightMm = activeHeightMm;
    }

    private async void OnLoadImage(object sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select Any X-ray Image Taken with This Sensor",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("X-ray Images")
                {
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.tif", "*.tiff" }
                }
            }
        });

        // An empty list means the picker was dismissed, and the earlier state is kept.
        if (files.Count == 0) return;
        var path = files[0].Path.LocalPath;

        StatusText.Text = "Reading image…";
        ResultText.IsVisible = false;
        // Apply is disabled before anything is read, so a failed or cancelled load can never
        // return a factor left over from an earlier image.
        ApplyBtn.IsEnabled = false;

        try
        {
            // The earlier preview is disposed once replaced, so its image memory is freed.
            var earlier = PreviewImage.Source as Bitmap;
            PreviewImage.Source = new Bitmap(path);
            earlier?.Dispose();
            PreviewImage.IsVisible = true;
            PlaceholderText.IsVisible = false;

            // The image is decoded a second time through SkiaSharp only to read its pixel size. A
            // null result means the format could not be decoded, and Apply then stays disabled.
            using var skBitmap = SKBitmap.Decode(path);
            if (skBitmap == null)
            {
                StatusText.Text = "Could not read image file.";
                return;
            }

            int imgW = skBitmap.Width;
            int imgH = skBitmap.Height;

            // σ = Area / Pixels  (independently for X and Y axes)
            float mmPerPixelX = _activeWidthMm / imgW;
            // Each axis is divided on its own, so an image rotated or cropped against the sensor's
            // stated width and height still yields a figure for each axis. For example, 30 mm over
            // 1500 px gives 0.02.
            float mmPerPixelY = _activeHeightMm / imgH;
            // Use average (normally identical on both axes)
            _computedMmPerPixel = (mmPerPixelX + mmPerPixelY) / 2f;

            StatusText.Text = $"Image: {imgW} × {imgH} px  |  Active area: {_activeWidthMm} × {_activeHeightMm} mm";
            ResultText.Text = $"mm/pixel = {_computedMmPerPixel:F4}  ({1f / _computedMmPerPixel:F1} px/mm)";
            ResultText.IsVisible = true;
            ApplyBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // The dialog's result is the averaged mm/pixel value as a float. Cancel returns null
        // instead.
        Close(_computedMmPerPixel);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        Close(null);
    }
}
