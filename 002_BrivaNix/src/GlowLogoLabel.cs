/*
 * Paints a header logo, either as a scaled image or as stylized uppercase text. OnPaint clears the
 * background and shrinks the client area by 2 pixels. If Image is set, it hands off to
 * DrawImageLogo. Otherwise it normalizes the text, picks the largest font that fits with
 * CreateFittedFont, and takes colors from LogoPalette.FromKey. It then draws the same string in
 * stacked layers (optional glow, outline, highlight, then a gradient or solid fill), each shifted
 * a few pixels, so later layers cover earlier ones except at their edges.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace BrivaNix
{
    internal sealed class GlowLogoLabel : Label
    {
        public string FontPreset { get; set; } = "Bahnschrift";
        public string Palette { get; set; } = "PinkNeon";
        /// <summary>
        /// Multiplies the base font size in CreateFittedFont, after going through
        /// AppSettings.HeaderLogoOptions.NormalizeSizePercent; the result is still clamped to 8–28
        /// points.
        /// </summary>
        public int SizePercent { get; set; } = 100;
        public bool GlowEnabled { get; set; } = true;
        public bool GradientEnabled { get; set; } = true;

        public GlowLogoLabel()
        {
            // With UserPaint and AllPaintingInWmPaint, OnPaint does every bit of drawing.
            // ResizeRedraw repaints on resize, so the font is fitted again to the new size.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.ResizeRedraw,
                true);

            AutoEllipsis = false;
            ImageAlign = ContentAlignment.MiddleLeft;
            TextAlign = ContentAlignment.MiddleLeft;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush back = new SolidBrush(BackColor))
                g.FillRectangle(back, ClientRectangle);

            Rectangle rect = ClientRectangle;
            // Leaves a 2-pixel margin on every side. For example, an 8x30 client area becomes 4x26
            // and fails the check below, so only the background is drawn.
            rect.Inflate(-2, -2);
            if (rect.Width <= 4 || rect.Height <= 4)
                return;

            // A set Image takes precedence, and Text is then not drawn at all.
            Image image = Image;
            if (image != null)
            {
                DrawImageLogo(g, image, rect);
                return;
            }

            // Only two strings can reach the drawing code; see NormalizeBrandText.
            string text = NormalizeBrandText(Text);
            // GenericTypographic drops the usual extra padding, so MeasureString in
            // CreateFittedFont and DrawString here agree on width; NoWrap keeps the logo on one
            // line.
            using (StringFormat format = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.None,
                FormatFlags = StringFormatFlags.NoWrap
            })
            using (Font font = CreateFittedFont(g, text, rect, format))
            {
                LogoPalette palette = LogoPalette.FromKey(Palette, ForeColor);

                if (GlowEnabled)
                {
                    using (SolidBrush glow = new SolidBrush(palette.Glow))
                    {
                        // Runs from the farthest offset (4 px) to the nearest (1 px), drawing one
                        // copy shifted right and one shifted down. The overlapping copies build up
                        // most coverage close to the glyphs.
                        for (int i = 4; i >= 1; i--)
                        {
                            Rectangle offR = rect;
                            offR.Offset(i, 0);
                            g.DrawString(text, font, glow, offR, format);

                            Rectangle offV = rect;
                            offV.Offset(0, i);
                            g.DrawString(text, font, glow, offV, format);
                        }
                    }
                }

                using (SolidBrush outline = new SolidBrush(palette.Outline))
                {
                    // Four one-pixel shifts of the text; after the fill is drawn on top, only a
                    // thin ring around each glyph is left showing.
                    Point[] offsets = new Point[]
                    {
                        new Point(-1, 0),
                        new Point(1, 0),
                        new Point(0, -1),
                        new Point(0, 1)
                    };

                    foreach (Point p in offsets)
                    {
                        Rectangle offR = rect;
                        offR.Offset(p.X, p.Y);
                        g.DrawString(text, font, outline, offR, format);
                    }
                }

                // Drawn before the fill and one pixel higher, so the fill covers all of the
                // highlight but a thin top edge.
                using (SolidBrush highlight = new SolidBrush(palette.Highlight))
                {
                    Rectangle top = rect;
                    top.Offset(0, -1);
                    g.DrawString(text, font, highlight, top, format);
                }

                // The gradient spans the whole rect, not the glyph box, so the colors the text
                // picks up depend on where it sits vertically.
                if (GradientEnabled)
                {
                    using (LinearGradientBrush brush = new LinearGradientBrush(
                        rect,
                        palette.Top,
                        palette.Bottom,
                        LinearGradientMode.Vertical))
                    {
                        g.DrawString(text, font, brush, rect, format);
                    }
                }
                else
                {
                    using (SolidBrush solid = new SolidBrush(palette.Top))
                        g.DrawString(text, font, solid, rect, format);
                }
            }
        }

        /// <summary>
        /// Trims and uppercases the input, then keeps it only if it equals "USC". For example, "
        /// usc " gives "USC", while "hello", null or blank give "ULTIMATE SHIFT".
        /// </summary>
        private static string NormalizeBrandText(string value)
        {
            string t = string.IsNullOrWhiteSpace(value) ? "ULTIMATE SHIFT" : value.Trim().ToUpperInvariant();
            return t == "USC" ? "USC" : "ULTIMATE SHIFT";
        }

        /// <summary>
        /// Scales the image to fit the bounds without ever enlarging it, then draws it left-aligned
        /// and vertically centered. For example, a 200x50 image in 100x40 bounds gets scale
        /// min(0.5, 0.8) = 0.5, so it is 100x25 at Top + (40-25)/2 = Top + 7.
        /// </summary>
        private static void DrawImageLogo(Graphics g, Image image, Rectangle bounds)
        {
            if (image.Width <= 0 || image.Height <= 0)
                return;

            float scale = Math.Min(
                (float)bounds.Width / image.Width,
                (float)bounds.Height / image.Height);

            // If the fit needs a scale below 0.10, the image is still drawn at 0.10 and may be
            // larger than the bounds. The Math.Max(0, ...) in the y calculation then pins it to
            // the top.
            scale = Math.Max(0.10f, Math.Min(1.0f, scale));

            int w = Math.Max(1, (int)Math.Round(image.Width * scale));
            int h = Math.Max(1, (int)Math.Round(image.Height * scale));
            int y = bounds.Top + Math.Max(0, (bounds.Height - h) / 2);

            Rectangle dest = new Rectangle(bounds.Left, y, w, h);
            g.DrawImage(image, dest);
        }

        /// <summary>
        /// Starts from Font.Size (or 17 when there is no usable font), scales it by SizePercent and
        /// clamps it to 8–28. It then steps down by 0.5 until the text fits, and gives up at 7.5
        /// with bold Segoe UI. Fonts that fail the test are disposed; the caller owns the returned
        /// one.
        /// </summary>
        private Font CreateFittedFont(Graphics g, string text, Rectangle rect, StringFormat format)
        {
            float maxSize = Font != null && Font.Size > 0 ? Font.Size : 17.0f;
            maxSize = maxSize * AppSettings.HeaderLogoOptions.NormalizeSizePercent(SizePercent) / 100.0f;
            maxSize = Math.Max(8.0f, Math.Min(28.0f, maxSize));

            string family = AppSettings.HeaderLogoOptions.FontFamilyName(FontPreset);

            for (float size = maxSize; size >= 7.5f; size -= 0.5f)
            {
                Font font = CreateLogoFont(family, size);
                // The 1000-wide layout box keeps measurement from wrapping or clipping
                // horizontally, so the width test below sees the full text width.
                SizeF measured = g.MeasureString(text, font, new SizeF(1000, rect.Height + 8), format);

                // Width may exceed rect by 1 pixel and height by 8, which allows for the ascent
                // and descent that GenericTypographic still measures.
                if (measured.Width <= rect.Width + 1 && measured.Height <= rect.Height + 8)
                    return font;

                font.Dispose();
            }

            return CreateLogoFont("Segoe UI", 7.5f);
        }

        /// <summary>
        /// Always bold and sized in points. If constructing the font for the requested family
        /// throws anything, the same size in Segoe UI is used instead.
        /// </summary>
        private static Font CreateLogoFont(string family, float size)
        {
            try
            {
                return new Font(family, size, FontStyle.Bold, GraphicsUnit.Point);
            }
            catch
            {
                return new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Point);
            }
        }

        /// <summary>
        /// Immutable set of the five colors used by OnPaint. Top and Bottom are the fill gradient
        /// ends, and Top alone is used when the gradient is off.
        /// </summary>
        private readonly struct LogoPalette
        {
            public LogoPalette(Color top, Color bottom, Color glow, Color outline, Color highlight)
            {
                Top = top;
                Bottom = bottom;
                Glow = glow;
                Outline = outline;
                Highlight = highlight;
            }

            public Color Top { get; }
            public Color Bottom { get; }
            public Color Glow { get; }
            public Color Outline { get; }
            public Color Highlight { get; }

            /// <summary>
            /// The key goes through AppSettings.HeaderLogoOptions.NormalizePalette first. Any value
            /// other than the four named cases falls to the default palette, which is the only one
            /// that uses fallback (the label's ForeColor).
            /// </summary>
            public static LogoPalette FromKey(string key, Color fallback)
            {
                switch (AppSettings.HeaderLogoOptions.NormalizePalette(key))
                {
                    case "BlueCyber":
                        return new LogoPalette(
                            Color.FromArgb(245, 235, 255, 255),
                            Color.FromArgb(255, 40, 190, 255),
                            Color.FromArgb(85, 0, 170, 255),
                            Color.FromArgb(220, 0, 30, 70),
                            Color.FromArgb(210, 255, 255, 255));
                    case "GreenTerminal":
                        return new LogoPalette(
                            Color.FromArgb(245, 215, 255, 220),
                            Color.FromArgb(255, 55, 230, 90),
                            Color.FromArgb(85, 0, 255, 100),
                            Color.FromArgb(220, 0, 55, 20),
                            Color.FromArgb(210, 250, 255, 250));
                    case "Gold":
                        return new LogoPalette(
                            Color.FromArgb(245, 255, 245, 185),
                            Color.FromArgb(255, 255, 175, 35),
                            Color.FromArgb(85, 255, 180, 20),
                            Color.FromArgb(230, 80, 45, 0),
                            Color.FromArgb(210, 255, 255, 230));
                    case "WhiteSimple":
                        return new LogoPalette(
                            Color.FromArgb(245, 255, 255, 255),
                            Color.FromArgb(255, 210, 220, 235),
                            Color.FromArgb(70, 160, 170, 190),
                            Color.FromArgb(220, 35, 35, 45),
                            Color.FromArgb(180, 255, 255, 255));
                    default:
                        // A ForeColor equal to Color.Empty gets a built-in top color instead; any
                        // other ForeColor becomes the top of the fill.
                        Color top = fallback == Color.Empty ? Color.FromArgb(245, 255, 210, 255) : fallback;
                        return new LogoPalette(
                            top,
                            Color.FromArgb(255, 255, 75, 220),
                            Color.FromArgb(85, 180, 80, 255),
                            Color.FromArgb(220, 35, 0, 55),
                            Color.FromArgb(210, 255, 245, 255));
                }
            }
        }
    }
}
