using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix
{
    // Custom TabControl that paints a theme-colored strip and chrome over the native tabs
    internal sealed class TabControlEx : TabControl
    {
        // Theme-controlled strip colors.
        // StripBackColor is used behind/between tabs to hide any white seam.
        public Color StripBackColor { get; set; } = Color.Black;
        public Color OuterBorderColor { get; set; } = Color.White;
        public Color SeparatorColor { get; set; } = Color.FromArgb(90, 90, 90);

        /// <summary>
        /// Draws a theme overlay on top of the native tab painting instead of owner-drawing the
        /// tabs.
        /// </summary>
        public TabControlEx()
        {
            BackColor = Color.Black;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }

        protected override void WndProc(ref Message m)
        {
            // Native painting must finish first or it would cover the overlay.
            base.WndProc(ref m);

            // Paint only after the native tab control has painted its own tabs.
            // The overlay only hides the strip seam and draws theme-colored chrome,
            // while the native tab control still owns interaction and selected-state painting.
            if (m.Msg == 0x000F) // WM_PAINT
            {
                try
                {
                    // Drawing goes through a fresh window Graphics after the native paint, not
                    // through a PaintEventArgs.
                    using (Graphics g = Graphics.FromHwnd(Handle))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                        PaintTabStripGaps(g);
                        PaintThinChrome(g);
                    }
                }
                catch
                {
                    // Never let an overlay paint failure break the main window.
                }
            }
        }

        private void PaintTabStripGaps(Graphics g)
        {
            if (Width <= 0 || Height <= 0)
                return;

            int headerBottom = GetHeaderBottom();
            if (headerBottom <= 0)
                return;

            using (SolidBrush brush = new SolidBrush(StripBackColor))
            {
                int tabRight = 0;
                // Keeps the rightmost tab edge seen so far so overlapping or out-of-order tab
                // rects never produce a negative fill width.
                for (int i = 0; i < TabCount; i++)
                {
                    Rectangle tabRect = GetTabRect(i);

                    // Fill any empty space to the left/between/right of native tabs.
                    if (tabRect.Left > tabRight)
                        g.FillRectangle(brush, tabRight, 0, tabRect.Left - tabRight, headerBottom);

                    if (tabRect.Right > tabRight)
                        tabRight = tabRect.Right;
                }

                // Covers the rest of the header strip to the right of the last tab.
                if (tabRight < Width)
                    g.FillRectangle(brush, tabRight, 0, Width - tabRight, headerBottom);
            }
        }

        private void PaintThinChrome(Graphics g)
        {
            // Thin edge strips, a one-pixel outer border and a header separator line.
            using (SolidBrush stripBrush = new SolidBrush(StripBackColor))
            {
                g.FillRectangle(stripBrush, 0, 0, Width, 2);              // Top strip
                g.FillRectangle(stripBrush, 0, Height - 2, Width, 2);     // Bottom strip
                g.FillRectangle(stripBrush, 0, 0, 2, Height);             // Left strip
                g.FillRectangle(stripBrush, Width - 2, 0, 2, Height);     // Right strip
            }

            using (Pen borderPen = new Pen(OuterBorderColor, 1))
            {
                g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            }

            int headerBottom = GetHeaderBottom();
            // Skipped when the header reaches the bottom, so the separator never lands outside the
            // control.
            if (headerBottom > 0 && headerBottom < Height)
            {
                using (SolidBrush stripBrush = new SolidBrush(StripBackColor))
                    g.FillRectangle(stripBrush, 0, headerBottom - 1, Width, 3);

                using (Pen separatorPen = new Pen(SeparatorColor, 1))
                    g.DrawLine(separatorPen, 0, headerBottom, Width - 1, headerBottom);
            }
        }

        private int GetHeaderBottom()
        {
            int headerBottom = 0;
            if (TabCount > 0)
            {
                for (int i = 0; i < TabCount; i++)
                {
                    Rectangle r = GetTabRect(i);
                    if (r.Bottom > headerBottom)
                        headerBottom = r.Bottom;
                }
            }
            // With no tabs, or none reporting a height, the header is estimated as ItemSize.Height
            // plus 6.
            if (headerBottom <= 0)
                headerBottom = ItemSize.Height + 6;
            return headerBottom;
        }
    }
}
