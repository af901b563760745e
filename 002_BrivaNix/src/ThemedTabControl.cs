/*
 * Paints over the native tab control chrome. Background erases are filled with the header color,
 * and after each native paint the header strip not covered by tabs is filled and an outer border
 * is drawn. Drawing goes straight to the window handle, and any drawing exception is swallowed so
 * painting never throws.
 */
#nullable enable

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrivaNix
{
    internal sealed class ThemedTabControl : TabControl
    {
        public Color HeaderBackColor { get; set; } = Color.Black;
        public Color OuterBorderColor { get; set; } = Color.White;
        public int OuterBorderThickness { get; set; } = 1;

        public ThemedTabControl()
        {
            SetStyle(
                    ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.AllPaintingInWmPaint,
                    true);
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_ERASEBKGND = 0x14;
            const int WM_PAINT = 0xF;

            // Returning 1 marks the erase as handled so the system skips its default erase; if
            // drawing throws, the message falls through to default handling.
            if (m.Msg == WM_ERASEBKGND)
            {
                try
                {
                    using Graphics g = Graphics.FromHwnd(Handle);
                    g.Clear(HeaderBackColor);
                    m.Result = (IntPtr)1;
                    return;
                }
                catch { }
            }

            // The custom drawing runs after the base paint so that it sits on top of the native
            // header.
            base.WndProc(ref m);

            if (m.Msg != WM_PAINT)
            {
                return;
            }

            try
            {
                using Graphics g = Graphics.FromHwnd(Handle);
                g.SmoothingMode = SmoothingMode.None;

                using (SolidBrush headerBrush = new SolidBrush(HeaderBackColor))
                {
                    if (TabCount > 0)
                    {
                        int headerBottom = 0;
                        int maxRight = 0;
                        // Walks the tabs, tracking the tallest tab bottom and the rightmost edge
                        // so far, and fills any gap before a tab's left edge; e.g. tabs spanning
                        // 0–60 and 64–120 get x 60–64 filled.
                        for (int i = 0; i < TabCount; i++)
                        {
                            Rectangle tabRect = GetTabRect(i);
                            if (tabRect.Bottom > headerBottom)
                            {
                                headerBottom = tabRect.Bottom;
                            }

                            if (headerBottom > 0 && tabRect.Left > maxRight)
                            {
                                g.FillRectangle(headerBrush, maxRight, 0, tabRect.Left - maxRight, headerBottom);
                            }

                            if (tabRect.Right > maxRight)
                            {
                                maxRight = tabRect.Right;
                            }
                        }

                        // Fills the strip from the right of the last tab to the control width.
                        if (headerBottom > 0 && maxRight < Width)
                        {
                            g.FillRectangle(headerBrush, maxRight, 0, Width - maxRight, headerBottom);
                        }
                    }
                    else
                    {
                        // With no tabs, the header height is taken as the item height plus 6
                        // pixels.
                        g.FillRectangle(headerBrush, new Rectangle(0, 0, Width, ItemSize.Height + 6));
                    }
                }

                // Thickness below 1 is raised to 1, and inset alignment keeps a thicker border
                // inside the control bounds.
                int penSize = Math.Max(1, OuterBorderThickness);
                using Pen outerBorderPen = new Pen(OuterBorderColor, penSize)
                {
                    Alignment = PenAlignment.Inset
                };
                g.DrawRectangle(outerBorderPen, new Rectangle(0, 0, Width - 1, Height - 1));
            }
            catch
            {
                // ignore rendering failures
            }
        }
    }
}
