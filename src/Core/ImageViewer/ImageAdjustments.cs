using SkiaSharp;

namespace ClinicAgent.Core.ImageViewer;

/// <summary>
/// Brightness, contrast, gamma, and invert adjustments for X-ray images.
/// </summary>
public class ImageAdjustments
{
    /// <summary>
    /// Each value is added to the normalised 0..1 level, so 1.0 pushes every input to white.
    /// </summary>
    public float Brightness { get; set; } = 0f;    // -1.0 to 1.0
    /// <summary>
    /// The slope is (1 + Contrast): -1 flattens everything to mid grey and 1 doubles the distance
    /// from mid grey.
    /// </summary>
    public float Contrast { get; set; } = 0f;      // -1.0 to 1.0
    /// <summary>
    /// The exponent is 1/Gamma, so values below 1 darken mid tones; 0 would divide by zero.
    /// </summary>
    public float Gamma { get; set; } = 1.0f;       // 0.1 to 3.0
    public bool Invert { get; set; } = false;

    public bool IsDefault => Brightness == 0f && Contrast == 0f
                          && Gamma == 1.0f && Invert == false;

    /// Reset all adjustments to defaults
    public void Reset()
    {
        Brightness = 0f;
        Contrast = 0f;
        Gamma = 1.0f;
        Invert = false;
    }

    /// Convert brightness/contrast/gamma/invert to a SkiaSharp color filter lookup table
    public SKColorFilter? BuildColorFilter()
    {
        // Null lets the renderer skip the filter for unadjusted images.
        if (IsDefault) return null;

        var gammaTable = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            float v = i / 255f;
            // gamma correction
            if (System.Math.Abs(Gamma - 1.0f) > 0.01f)
                v = System.MathF.Pow(v, 1f / Gamma);
            // apply contrast around midpoint
            v = 0.5f + (v - 0.5f) * (1f + Contrast);
            // apply brightness
            v += Brightness;
            // invert if needed
            if (Invert) v = 1f - v;
            // Example: input 64 with Contrast 0.5 gives 0.5+(0.251-0.5)*1.5 = 0.126, about 32.
            // Values are clamped and then truncated.
            gammaTable[i] = (byte)System.Math.Clamp(v * 255f, 0f, 255f);
        }

        // The alpha table is null so alpha stays unchanged; R, G and B share one curve.
        return SKColorFilter.CreateTable(null, gammaTable, gammaTable, gammaTable);
    }
}
