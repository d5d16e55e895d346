namespace ClinicAgent.Models;

/// <summary>
/// One imaging source: a watched folder and, optionally, DICOM C-STORE and worklist servers.
/// </summary>
public class RvgProfile
{
    public string Name { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public string WatchFolder { get; set; } = "";
    public List<string> FilePatterns { get; set; } = ["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.dcm"];

    public bool DicomEnabled { get; set; }
    public int DicomPort { get; set; } = 104;
    public string DicomAeTitle { get; set; } = "CLINICAGENT";
    public bool DicomWorklistEnabled { get; set; }
    public int DicomWorklistPort { get; set; } = 105;
    public string DicomWorklistAeTitle { get; set; } = "CLINICAGENT_MWL";

    /// <summary>The sensor's active area, which sensor calibration divides by the image size.</summary>
    public float SensorWidthMm { get; set; }
    public float SensorHeightMm { get; set; }
    /// <summary>The sensor's calibration; 0 when not calibrated.</summary>
    public float MmPerPixel { get; set; }
}
