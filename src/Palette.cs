/*
 * Fixed opaque colors for the setup window, plus a linear blend between two of them.
 */
using System.Drawing;

// The companion app's dark palette, restated for the setup window.
internal static class Palette
{
    internal static readonly Color Bg0 = Color.FromArgb(27, 27, 30);
    internal static readonly Color Bg1 = Color.FromArgb(35, 35, 39);
    internal static readonly Color Bg2 = Color.FromArgb(42, 42, 47);
    internal static readonly Color Border = Color.FromArgb(56, 56, 62);
    internal static readonly Color BorderStrong = Color.FromArgb(74, 74, 82);
    internal static readonly Color Text = Color.FromArgb(217, 217, 221);
    internal static readonly Color TextDim = Color.FromArgb(155, 155, 163);
    internal static readonly Color TextFaint = Color.FromArgb(110, 110, 118);
    internal static readonly Color Accent = Color.FromArgb(224, 103, 61);
    internal static readonly Color Error = Color.FromArgb(224, 93, 93);

    internal static Color Lerp(Color a, Color b, double t)
    {
        // t is clamped to 0..1 and each channel truncated; alpha is not blended, so the result is
        // always opaque. Bg0 to Accent at 0.5 gives R 125, G 65, B 45.
        if (t < 0) t = 0;
        if (t > 1) t = 1;
        return Color.FromArgb(
            (int)(a.R + (b.R - a.R) * t),
            (int)(a.G + (b.G - a.G) * t),
            (int)(a.B + (b.B - a.B) * t));
    }
}
