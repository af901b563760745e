/*
 * Shortens text with a trailing "..." so it fits a pixel width, measured by TextRenderer with the
 * given font. SetTextFit picks the width, either the explicit width or the control's client width
 * minus padding, and assigns the result. FitText does the measuring.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix.Localization
{
    internal static class UiTextFit
    {
        public static void SetTextFit(Control? ctrl, string? text, int? maxWidth = null, int padding = 6)
        {
            if (ctrl == null) return;

            var width = maxWidth ?? ctrl.ClientSize.Width;
            // Without a usable width the text is set unshortened.
            if (width <= 0)
            {
                ctrl.Text = text ?? string.Empty;
                return;
            }

            // Padding reduces the width, and the result is clamped at zero, which makes FitText
            // return an empty string.
            ctrl.Text = FitText(text ?? string.Empty, ctrl.Font, Math.Max(0, width - padding));
        }

        public static string FitText(string? text, Font? font, int maxWidth)
        {
            if (string.IsNullOrEmpty(text) || font == null) return string.Empty;
            if (maxWidth <= 0) return string.Empty;

            // fast path
            if (TextRenderer.MeasureText(text, font).Width <= maxWidth) return text;

            const string ell = "...";
            // When even the ellipsis alone does not fit, it is returned anyway.
            if (TextRenderer.MeasureText(ell, font).Width >= maxWidth) return ell;

            // binary search longest prefix
            int lo = 0;
            int hi = text.Length;

            while (lo < hi)
            {
                // Binary search for the longest prefix that still fits with "..." appended. The
                // prefix of length lo always fits, with lo 0 meaning "..." alone. Rounding mid up
                // keeps the loop moving when hi is lo + 1.
                int mid = (lo + hi + 1) / 2;
                var s = text.Substring(0, mid) + ell;
                if (TextRenderer.MeasureText(s, font).Width <= maxWidth)
                    lo = mid;
                else
                    hi = mid - 1;
            }

            return text.Substring(0, lo) + ell;
        }
    }
}
