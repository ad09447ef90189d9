/*
 * Positions a floating window so its bottom strip sits at a given screen point, kept inside the
 * work area.
 */
using System;
using Avalonia;

namespace Rallavik.Windows.Views;

internal static class FloaterPlacement
{
    // Bare-strip size.
    public const double StripWidth = 340;
    public const double StripHeight = 44;

    public static PixelPoint AtStrip(PixelPoint stripOrigin, PixelSize window, PixelRect workArea, double scale)
    {
        var inset = (int)Math.Round(8 * scale);
        // Strip offset from the window top; for example, height 200 at scale 1.5 gives 200 - 66 =
        // 134.
        var stripTop = Math.Max(0, window.Height - (int)Math.Round(StripHeight * scale));
        // Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws when
        // the window exceeds the work area.
        var x = Math.Clamp(stripOrigin.X, workArea.X + inset, Math.Max(workArea.X + inset, workArea.Right - window.Width - inset));
        var y = Math.Clamp(stripOrigin.Y - stripTop, workArea.Y + inset, Math.Max(workArea.Y + inset, workArea.Bottom - window.Height - inset));
        return new PixelPoint(x, y);
    }
}
