namespace ClinicAgent.Core.Annotations;

/// <summary>
/// Calibration data for converting pixel measurements to real-world units (mm).
/// Set from DICOM PixelSpacing or from a user-drawn calibration line.
/// </summary>
public class CalibrationData
{
    /// <summary>Millimeters per pixel (horizontal). 0 = uncalibrated.</summary>
    public float MmPerPixel { get; set; }

    /// <summary>True if calibrated (MmPerPixel > 0).</summary>
    public bool IsCalibrated => MmPerPixel > 0;

    /// <summary>
    /// Calibrate using a known real-world distance and its pixel measurement.
    /// </summary>
    public void CalibrateFromKnownLength(float pixelDistance, float realMm)
    {
        // Non-positive inputs are ignored and the previous calibration stays in place, which
        // avoids division by zero.
        if (pixelDistance > 0 && realMm > 0)
            MmPerPixel = realMm / pixelDistance;
    }

    /// <summary>
    /// Convert pixel distance to mm.
    /// </summary>
    public float PixelsToMm(float pixels) => pixels * MmPerPixel;

    /// <summary>Format a measurement distance for display.</summary>
    public string FormatMeasurement(float pixels)
    {
        // When uncalibrated, pixels are shown as whole numbers; millimetres get one decimal.
        if (IsCalibrated)
            return $"{PixelsToMm(pixels):F1} mm";
        return $"{pixels:F0} px";
    }

    /// <summary>Reset calibration.</summary>
    public void Reset() => MmPerPixel = 0;
}
