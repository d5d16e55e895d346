/*
 * Loads an X-ray from a file or a byte array and keeps the decoded SKBitmap together with the
 * original bytes, the source path and a MIME type. Both loaders send the data to the DICOM decoder
 * when the extension or the declared MIME type says DICOM, or when the bytes carry the DICM
 * marker. Anything else is decoded by SkiaSharp. DICOM decoding reads the size and format tags,
 * takes the first frame and picks one of three converters. Each converter fills an RGBA byte
 * buffer and copies it into an Rgba8888 bitmap. The instance owns the bitmap and releases it in
 * Dispose.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Render;
using SkiaSharp;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ClinicAgent.Core.ImageViewer;

/// <summary>
/// Holds the currently open X-ray image. Supports JPG/PNG/BMP and DICOM.
/// </summary>
public class XrayImageDocument : IDisposable
{
    /// <summary>
    /// The same array that was read from disk or passed to LoadFromBytes; the constructor stores
    /// the reference it is given.
    /// </summary>
    public byte[] RawBytes { get; }
    public SKBitmap OriginalBitmap { get; }   // decoded, never modified
    public string? SourcePath { get; }
    public string MimeType { get; }
    /// <summary>
    /// Width and height come from the decoded bitmap, so for DICOM they are the Columns and Rows
    /// tag values.
    /// </summary>
    public int PixelWidth => OriginalBitmap.Width;
    public int PixelHeight => OriginalBitmap.Height;

    /// <summary>
    /// Private, so instances come only from the two static loaders.
    /// </summary>
    private XrayImageDocument(byte[] rawBytes, SKBitmap bitmap, string mimeType, string? sourcePath)
    {
        RawBytes = rawBytes;
        OriginalBitmap = bitmap;
        MimeType = mimeType;
        SourcePath = sourcePath;
    }

    /// Load from file path (JPG, PNG, BMP, DICOM)
    public static XrayImageDocument LoadFromFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();

        // Content wins over the name: a file with any extension is decoded as DICOM if the marker
        // is present, and a ".dcm" file always goes to the DICOM decoder.
        if (ext == ".dcm" || IsDicomBytes(bytes))
        {
            var bitmap = DecodeDicomPixelData(bytes);
            return new XrayImageDocument(bytes, bitmap, "application/dicom", path);
        }

        // Decode returns null for data it cannot read, and that null is turned into an exception
        // here.
        var skBitmap = SKBitmap.Decode(bytes)
            ?? throw new InvalidOperationException($"Failed to decode image: {path}");

        // The MIME type depends only on the lowercased extension, so a decodable file with an
        // unlisted extension is still labelled application/octet-stream.
        var mime = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            _ => "application/octet-stream"
        };

        return new XrayImageDocument(bytes, skBitmap, mime, path);
    }

    /// Load from raw bytes with known MIME type
    public static XrayImageDocument LoadFromBytes(byte[] data, string mimeType)
    {
        // In this branch the document always reports application/dicom; otherwise the caller's
        // mimeType is kept unchanged.
        if (mimeType == "application/dicom" || IsDicomBytes(data))
        {
            var bitmap = DecodeDicomPixelData(data);
            return new XrayImageDocument(data, bitmap, "application/dicom", null);
        }

        var skBitmap = SKBitmap.Decode(data)
            ?? throw new InvalidOperationException("Failed to decode image from bytes");

        return new XrayImageDocument(data, skBitmap, mimeType, null);
    }

    #region DICOM Decoding

    private static SKBitmap DecodeDicomPixelData(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var dicomFile = DicomFile.Open(stream);
        // Compressed pixel data is decompressed first, so the decoders below read raw pixels.
        if (dicomFile.Dataset.InternalTransferSyntax.IsEncapsulated)
            dicomFile = dicomFile.Clone(DicomTransferSyntax.ExplicitVRLittleEndian);
        var dataset = dicomFile.Dataset;

        int width = dataset.GetSingleValue<int>(DicomTag.Columns);
        int height = dataset.GetSingleValue<int>(DicomTag.Rows);
        // The product is computed in long so that it cannot overflow int. For example, 30000 by
        // 30000 by 4 bytes is 3.6 billion, which is over Array.MaxLength and is rejected.
        if (width <= 0 || height <= 0 || (long)width * height * 4 > Array.MaxLength)
            throw new InvalidOperationException($"Invalid DICOM image dimensions: {width}x{height}");
        // Missing tags fall back to 16 bits allocated, bits stored equal to bits allocated, one
        // sample per pixel, unsigned values and MONOCHROME2.
        int bitsAllocated = dataset.GetSingleValueOrDefault<int>(DicomTag.BitsAllocated, 16);
        int bitsStored = dataset.GetSingleValueOrDefault<int>(DicomTag.BitsStored, bitsAllocated);
        int samplesPerPixel = dataset.GetSingleValueOrDefault<int>(DicomTag.SamplesPerPixel, 1);
        int pixelRepresentation = dataset.GetSingleValueOrDefault<int>(DicomTag.PixelRepresentation, 0);
        string photometric = dataset.GetSingleValueOrDefault<string>(DicomTag.PhotometricInterpretation, "MONOCHROME2");

        var pixelData = DicomPixelData.Create(dataset);
        // Only frame 0 is decoded, so a multi-frame file shows its first frame.
        var rawPixels = pixelData.GetFrame(0).Data;

        var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque);
        // The converters copy one contiguous buffer of width times 4 bytes per row, so rows must
        // be tightly packed and the pixel memory must exist.
        if (bitmap.GetPixels() == IntPtr.Zero || bitmap.RowBytes != width * 4)
        {
            bitmap.Dispose();
            throw new InvalidOperationException($"Failed to allocate bitmap for DICOM image: {width}x{height}");
        }

        // Three or more samples selects RGB whatever the photometric value is. Otherwise the bits
        // allocated choose between the 8-bit and 16-bit grayscale paths.
        if (samplesPerPixel >= 3)
        {
            // Assumes interleaved samples; with 16-bit samples the high (little-endian second) byte
            // of each is kept.
            DecodeRgbPixels(bitmap, rawPixels, width, height, bitsAllocated / 8);
        }
        else if (bitsAllocated <= 8)
        {
            Decode8BitGrayscale(bitmap, rawPixels, width, height,
                invert: photometric == "MONOCHROME1");
        }
        else
        {
            Decode16BitGrayscale(bitmap, rawPixels, width, height,
                bitsStored, pixelRepresentation == 1,
                photometric == "MONOCHROME1", dataset);
        }

        return bitmap;
    }

    private static void Decode8BitGrayscale(
        SKBitmap bitmap, byte[] pixels, int width, int height, bool invert)
    {
        var rgbaPixels = new byte[width * height * 4];
        int maxPixels = width * height;
        // The loop stops at whichever ends first, the pixel count or the data, and any pixels it
        // does not reach stay as zero bytes.
        for (int i = 0; i < maxPixels && i < pixels.Length; i++)
        {
            // MONOCHROME1 stores low values as bright, so each value becomes 255 minus the value.
            byte gray = invert ? (byte)(255 - pixels[i]) : pixels[i];
            int idx = i * 4;
            rgbaPixels[idx + 0] = gray;
            rgbaPixels[idx + 1] = gray;
            rgbaPixels[idx + 2] = gray;
            rgbaPixels[idx + 3] = 255;
        }
        Marshal.Copy(rgbaPixels, 0, bitmap.GetPixels(), rgbaPixels.Length);
        bitmap.NotifyPixelsChanged();
    }

    private static void Decode16BitGrayscale(
        SKBitmap bitmap, byte[] pixels, int width, int height,
        int bitsStored, bool signed, bool invert, DicomDataset dataset)
    {
        int totalPixels = width * height;
        // With 12 bits stored the mask is 4095. Under signed representation any value above 2047
        // has 4096 subtracted, so 4095 becomes -1.
        int bitsStoredMask = (1 << bitsStored) - 1;

        double center, wndWidth;
        if (dataset.TryGetSingleValue(DicomTag.WindowCenter, out double wc) &&
            dataset.TryGetSingleValue(DicomTag.WindowWidth, out double ww) && ww > 0)
        {
            // The stored window is in rescaled units (slope * stored value + intercept), so it is
            // taken back to stored values, which the loop below windows.
            double slope = dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0);
            double intercept = dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
            // For example, a window center of 40 and width of 400 with slope 1 and intercept -1024
            // give a center of 1064 and a width of 400 in stored values.
            center = (wc - intercept) / slope;
            wndWidth = ww / slope;
        }
        else
        {
            // With no usable window tags, the window spans the data's own minimum to maximum. For
            // example, values from 100 to 900 give center 500 and width 800.
            int minVal = int.MaxValue, maxVal = int.MinValue;
            for (int i = 0; i < totalPixels && i * 2 + 1 < pixels.Length; i++)
            {
                // Reads are little-endian; bits above bitsStored (sign extension or overlays) are
                // masked off before the sign is applied.
                int val = BitConverter.ToUInt16(pixels, i * 2) & bitsStoredMask;
                if (signed && val > bitsStoredMask / 2) val -= (bitsStoredMask + 1);
                if (val < minVal) minVal = val;
                if (val > maxVal) maxVal = val;
            }
            center = (minVal + maxVal) / 2.0;
            // The width is at least 1, so a perfectly flat image still has a nonzero window.
            wndWidth = Math.Max(maxVal - minVal, 1);
        }

        double lowWindow = center - wndWidth / 2.0;
        // The window span (high minus low), used as the divisor below.
        double windowSpan = center + wndWidth / 2.0 - lowWindow;
        // Guards the division below if the computed span is zero or negative.
        if (windowSpan <= 0) windowSpan = 1;

        var rgbaPixels = new byte[totalPixels * 4];
        for (int i = 0; i < totalPixels && i * 2 + 1 < pixels.Length; i++)
        {
            int val = BitConverter.ToUInt16(pixels, i * 2) & bitsStoredMask;
            if (signed && val > bitsStoredMask / 2) val -= (bitsStoredMask + 1);

            // With low 100 and span 800, a value of 500 gives 0.5, and 127.5 truncates to gray
            // 127. Values outside the window are clamped to black or white.
            double normalized = (val - lowWindow) / windowSpan;
            if (invert) normalized = 1.0 - normalized;
            byte gray = (byte)Math.Clamp(normalized * 255.0, 0, 255);

            int idx = i * 4;
            rgbaPixels[idx + 0] = gray;
            rgbaPixels[idx + 1] = gray;
            rgbaPixels[idx + 2] = gray;
            rgbaPixels[idx + 3] = 255;
        }

        Marshal.Copy(rgbaPixels, 0, bitmap.GetPixels(), rgbaPixels.Length);
        bitmap.NotifyPixelsChanged();
    }

    private static void DecodeRgbPixels(
        SKBitmap bitmap, byte[] pixels, int width, int height, int bytesPerSample)
    {
        int totalPixels = width * height;
        var rgbaPixels = new byte[totalPixels * 4];

        for (int i = 0; i < totalPixels; i++)
        {
            // The last byte of each sample is its most significant.
            int srcIdx = i * 3 * bytesPerSample + bytesPerSample - 1;
            // Stops as soon as the blue sample's byte would fall past the end of the data.
            if (srcIdx + 2 * bytesPerSample >= pixels.Length) break;

            int dstIdx = i * 4;
            // Bytes are copied in source order into an Rgba8888 bitmap, so R, G and B stay in
            // place.
            rgbaPixels[dstIdx + 0] = pixels[srcIdx + 0 * bytesPerSample]; // R
            rgbaPixels[dstIdx + 1] = pixels[srcIdx + 1 * bytesPerSample]; // G
            rgbaPixels[dstIdx + 2] = pixels[srcIdx + 2 * bytesPerSample]; // B
            rgbaPixels[dstIdx + 3] = 255;
        }

        Marshal.Copy(rgbaPixels, 0, bitmap.GetPixels(), rgbaPixels.Length);
        bitmap.NotifyPixelsChanged();
    }

    private static bool IsDicomBytes(byte[] data)
    {
        // Shorter data cannot hold the 128-byte preamble plus the four marker bytes.
        if (data.Length < 132) return false;
        // DICM magic at offset 128
        return data[128] == 0x44 && data[129] == 0x49 && data[130] == 0x43 && data[131] == 0x4D;
    }

    #endregion

    public void Dispose()
    {
        // PixelWidth, PixelHeight and the renderer all read this bitmap.
        OriginalBitmap.Dispose();
        GC.SuppressFinalize(this);
    }
}
