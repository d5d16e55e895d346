namespace ClinicAgent.App;

/// <summary>The X-ray viewer's tools, in the order of its tool buttons.</summary>
public enum AnnotationTool
{
    Select,
    Line,
    Angle,
    Arrow,
    Text,
    Freehand,
    Calibrate
}
