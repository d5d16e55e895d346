/*
 * Headless tests for the X-ray viewer window and for image decoding. The first test opens a window
 * on a 400×300 red PNG and reads pixels from a captured frame to check where the image lands. It
 * then drags with the line and calibrate tools to check the listed millimetre lengths, clicks 1:1,
 * and opens a non-image and then an image through the Open menu. The second test writes DICOM
 * dumps, converts them with DCMTK tools, and checks the decoded size and grey levels of each
 * result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ClinicAgent.App;
using ClinicAgent.App.Controls;
using ClinicAgent.Core.ImageViewer;
using SkiaSharp;
using Xunit;
using static ClinicAgent.Tests.TestSupport;

namespace ClinicAgent.Tests;

public class ViewerTests
{
    /// <summary>
    /// Reads one pixel, truncating the point to whole pixels, at Address + y*RowBytes + x*4, so it
    /// assumes 4 bytes per pixel. Rgba8888 takes bytes 0..2 as red, green and blue; any other
    /// format is read as BGRA, reversed. Alpha is skipped; the three-argument SKColor is opaque, so
    /// it compares equal to opaque colours such as SKColors.Red.
    /// </summary>
    private static SKColor PixelAt(WriteableBitmap frame, Point point)
    {
        using var buffer = frame.Lock();
        var bytes = new byte[4];
        System.Runtime.InteropServices.Marshal.Copy(
            buffer.Address + (int)point.Y * buffer.RowBytes + (int)point.X * 4, bytes, 0, 4);
        return buffer.Format == Avalonia.Platform.PixelFormat.Rgba8888
            ? new SKColor(bytes[0], bytes[1], bytes[2])
            : new SKColor(bytes[2], bytes[1], bytes[0]);
    }

    [AvaloniaFact]
    public async Task Viewer_draws_the_image_in_place_measures_zooms_to_1_to_1_and_survives_a_failed_open()
    {
        var path = WritePng(Directory.CreateTempSubdirectory().FullName, "red.png", 400, 300, SKColors.Red);
        var notes = Path.Combine(Path.GetDirectoryName(path)!, "notes.txt");
        File.WriteAllText(notes, "no image");
        var window = new XrayViewerWindow(path, mmPerPixel: 0.1f);
        window.Show();
        // Runs pending layout and render jobs so the canvas has real Bounds before they are read.
        Dispatcher.UIThread.RunJobs();
        var canvas = window.FindControl<SkiaXrayCanvas>("XrayCanvas")!;
        float width = (float)canvas.Bounds.Width, height = (float)canvas.Bounds.Height;

        // The image's corners, in window coordinates: just inside is red; beside the image, in the
        // margin the fit leaves, is the background.
        Point InWindow(float x, float y)
        {
            // Maps an image pixel to canvas coordinates for this canvas size and the 400×300
            // image, then into window coordinates, which are what PixelAt indexes the frame by.
            var p = canvas.Transform.ImageToCanvas(new SKPoint(x, y), width, height, 400, 300);
            return canvas.TranslatePoint(new Point(p.X, p.Y), window)!.Value;
        }
        var topLeft = InWindow(0, 0);
        var bottomRight = InWindow(400, 300);
        // A left edge more than 3 px into the window means the fit left side margins, so the probe
        // goes 3 px left of the image; otherwise the margins are above and below, so it goes 3 px
        // above.
        var margin = topLeft.X > 3 ? new Point(-3, 3) : new Point(3, -3);
        var frame = window.CaptureRenderedFrame()!;
        // The 3 px inset keeps the probes off the image's edge pixels.
        Assert.Equal(SKColors.Red, PixelAt(frame, topLeft + new Point(3, 3)));
        Assert.Equal(SKColors.Red, PixelAt(frame, bottomRight - new Point(3, 3)));
        Assert.Equal(new SKColor(30, 30, 30), PixelAt(frame, topLeft + margin));

        // A 200-screen-pixel drag from the canvas centre with the given tool.
        var start = canvas.TranslatePoint(new Point(width / 2, height / 2), window)!.Value;
        // Selects the tool by clicking its button, then drags 200 px to the right with the left
        // button.
        void DrawLine(string tool)
        {
            Click(window.FindControl<Button>(tool)!);
            window.MouseDown(start, MouseButton.Left);
            window.MouseMove(start + new Point(200, 0));
            window.MouseUp(start + new Point(200, 0), MouseButton.Left);
        }
        // Assert.Single demands exactly one entry, so the calibration drag must not add a second
        // entry to the list.
        string Listed() => Assert.Single(window.FindControl<ListBox>("AnnotationList")!.ItemsSource!.Cast<string>());

        DrawLine("BtnToolLine");
        // fitScale is screen pixels per image pixel. For a 600×450 canvas it is 1.5, so 200 screen
        // px is 133.3 image px, and at 0.1 mm per pixel the entry reads 13.3 mm.
        var fitScale = Math.Min(width / 400f, height / 300f);
        Assert.Equal($"Line: {200f / fitScale * 0.1f:F1} mm", Listed());

        // Calibrating by the same line as 10 mm relists it at 10 mm.
        DrawLine("BtnToolCalibrate");
        // The calibration dialog opens as a window owned by the viewer and may appear after this
        // call returns, so the test polls for it.
        await WaitUntil(() => window.OwnedWindows.Count == 1, "calibration dialog");
        var dialog = window.OwnedWindows[0];
        // The dialog has a single text box and a single button, so typing 10 there and clicking
        // the button confirms the length.
        dialog.GetLogicalDescendants().OfType<TextBox>().Single().Text = "10";
        Click(dialog.GetLogicalDescendants().OfType<Button>().Single());
        // Polls the calibration label, since the new scale is applied after the dialog closes.
        await WaitUntil(() => window.FindControl<TextBlock>("CalibrationInfo")!.Text!.StartsWith("Scale"), "calibration");
        Assert.Equal("Line: 10.0 mm", Listed());

        // At 1:1 a hundred image pixels take a hundred screen pixels.
        Click(window.FindControl<Button>("BtnActual")!);
        // After 1:1, image pixels 0 and 100 on one row sit 100 window pixels apart, to within
        // 0.01.
        Assert.Equal(100, InWindow(100, 0).X - InWindow(0, 0).X, 0.01);

        // A file that is no image: the title tells, and the image stays drawn.
        await PickOneFile.Install(notes);
        // The menu item is found by its header text, with the underscore before the access key.
        var open = window.GetLogicalDescendants().OfType<MenuItem>().Single(m => (string?)m.Header == "_Open...");
        open.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await WaitUntil(() => window.Title!.Contains("Error"), "failed open");
        // The image's centre, pixel (200,150), is still red after the failed open.
        Assert.Equal(SKColors.Red, PixelAt(window.CaptureRenderedFrame()!, InWindow(200, 150)));

        // The same pick, now an image, opens fitted, and the zoom label leaves 1:1's value.
        File.Copy(path, notes, overwrite: true);
        open.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await WaitUntil(() => window.Title!.EndsWith("notes.txt"), "second open");
        Assert.Equal("100%", window.FindControl<TextBlock>("ZoomLabel")!.Text);
    }

    [Fact]
    public void Dicom_files_decode_to_their_size_and_grey_levels()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // 16-bit MONOCHROME2, 12 bits stored: a ramp from 0 to 4095 across 64 columns.
        var ramp = Enumerable.Range(0, 48).SelectMany(_ => Enumerable.Range(0, 64)
            .SelectMany(x => BitConverter.GetBytes((ushort)(x * 4095 / 63)))).ToArray();
        // 48 rows of 64 unsigned 16-bit samples; column x holds x*4095/63, so column 0 is 0 and
        // column 63 is 4095.
        File.WriteAllBytes(Path.Combine(folder, "ramp.raw"), ramp);
        // 48 rows, 64 columns, 16 bits allocated, 12 stored, high bit 11, unsigned, read from the
        // raw file.
        File.WriteAllText(Path.Combine(folder, "ramp.dump"), $$"""
            (0008,0016) UI =SecondaryCaptureImageStorage
            (0008,0018) UI [1.2.826.0.1.3680043.9.1]
            (0010,0020) LO [1001]
            (0028,0002) US 1
            (0028,0004) CS [MONOCHROME2]
            (0028,0010) US 48
            (0028,0011) US 64
            (0028,0100) US 16
            (0028,0101) US 12
            (0028,0102) US 11
            (0028,0103) US 0
            (7fe0,0010) OW ={{Path.Combine(folder, "ramp.raw")}}
            """);
        // Each file is made with one of the explicit little-endian, explicit big-endian and
        // implicit little-endian encodings, and must decode to the same image.
        foreach (var (option, name) in new[] { ("+te", "ramp-le.dcm"), ("+tb", "ramp-be.dcm"), ("+ti", "ramp-implicit.dcm") })
        {
            Dcmtk("dump2dcm", "-q", option, Path.Combine(folder, "ramp.dump"), Path.Combine(folder, name));
            using var document = XrayImageDocument.LoadFromFile(Path.Combine(folder, name));
            Assert.Equal((64, 48), (document.PixelWidth, document.PixelHeight));
            // Stored 0 and 4095, the ends of the 12-bit range, must become black and white.
            Assert.Equal(SKColors.Black, document.OriginalBitmap.GetPixel(0, 10));
            Assert.Equal(SKColors.White, document.OriginalBitmap.GetPixel(63, 10));
        }

        // 8-bit: a PNG made a DICOM file by img2dcm (JPEG), then decompressed by dcmdjpeg.
        var jpeg = Path.Combine(folder, "grey.jpg");
        // A 32×16 Gray8 bitmap of level 128, encoded as JPEG at quality 100.
        using (var bitmap = new SKBitmap(new SKImageInfo(32, 16, SKColorType.Gray8)))
        {
            bitmap.Erase(new SKColor(128, 128, 128));
            File.WriteAllBytes(jpeg, bitmap.Encode(SKEncodedImageFormat.Jpeg, 100).ToArray());
        }
        Dcmtk("img2dcm", "-q", jpeg, Path.Combine(folder, "grey-jpeg.dcm"));
        Dcmtk("dcmdjpeg", "-q", Path.Combine(folder, "grey-jpeg.dcm"), Path.Combine(folder, "grey.dcm"));
        // The JPEG one is decompressed, not read as raw pixels.
        foreach (var name in new[] { "grey.dcm", "grey-jpeg.dcm" })
        {
            using var grey = XrayImageDocument.LoadFromFile(Path.Combine(folder, name));
            Assert.Equal((32, 16), (grey.PixelWidth, grey.PixelHeight));
            // The 126 to 130 range leaves room for JPEG rounding.
            Assert.InRange(grey.OriginalBitmap.GetPixel(5, 5).Red, 126, 130);
        }

        // Signed, 12 bits stored with the sign extended into the upper bits, and a window given in
        // rescaled units (stored + 1000): stored -24, 488 and 1000 are the window's low end, middle
        // and high end.
        var ct = Enumerable.Range(0, 8).SelectMany(_ => new short[] { -24, 488, 1000 }.SelectMany(BitConverter.GetBytes)).ToArray();
        // Eight rows, each holding the signed 16-bit values -24, 488 and 1000.
        File.WriteAllBytes(Path.Combine(folder, "ct.raw"), ct);
        // Rescale intercept 1000 and slope 1 turn -24, 488 and 1000 into 976, 1488 and 2000, which
        // are the low end, centre and high end of the window centred at 1488 with width 1024.
        File.WriteAllText(Path.Combine(folder, "ct.dump"), $$"""
            (0008,0016) UI =CTImageStorage
            (0008,0018) UI [1.2.826.0.1.3680043.9.2]
            (0028,0002) US 1
            (0028,0004) CS [MONOCHROME2]
            (0028,0010) US 8
            (0028,0011) US 3
            (0028,0100) US 16
            (0028,0101) US 12
            (0028,0102) US 11
            (0028,0103) US 1
            (0028,1050) DS [1488]
            (0028,1051) DS [1024]
            (0028,1052) DS [1000]
            (0028,1053) DS [1]
            (7fe0,0010) OW ={{Path.Combine(folder, "ct.raw")}}
            """);
        Dcmtk("dump2dcm", "-q", "+te", Path.Combine(folder, "ct.dump"), Path.Combine(folder, "ct.dcm"));
        using var slice = XrayImageDocument.LoadFromFile(Path.Combine(folder, "ct.dcm"));
        // Columns 0, 1 and 2 of row 4 must read 0, 127 and 255 in the red channel.
        Assert.Equal([0, 127, 255], Enumerable.Range(0, 3).Select(x => (int)slice.OriginalBitmap.GetPixel(x, 4).Red));
    }
}
