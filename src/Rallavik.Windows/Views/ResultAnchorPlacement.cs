/*
 * Places a box of the given pixel size just right of an optional result rectangle and centred on
 * it vertically, or at the fallback point when there is none. It then keeps the box inside the
 * work area with a scale-sized margin.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Linq;

namespace Rallavik.Windows.Views
{
    internal static class ResultAnchorPlacement
    {
        public static PixelPoint Place(PixelRect? end, PixelPoint fallback, PixelSize size, PixelRect work, double scale)
        {
            var gap = (int)Math.Round(4 * scale);
            var x = end is { } result ? result.Right + gap : fallback.X;
            var y = end is { } bounds ? bounds.Y + (bounds.Height - size.Height) / 2 : fallback.Y;
            // Math.Max keeps each upper bound at least as large as the lower one, so an oversized
            // box pins to the top-left margin instead of making Math.Clamp throw.
            return new PixelPoint(
                Math.Clamp(x, work.X + gap, Math.Max(work.X + gap, work.Right - size.Width - gap)),
                Math.Clamp(y, work.Y + gap, Math.Max(work.Y + gap, work.Bottom - size.Height - gap)));
        }
    }
}
