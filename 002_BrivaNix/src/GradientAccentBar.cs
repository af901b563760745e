/*
 * Fills its client area with a linear gradient from StartColor to EndColor at GradientAngle, as a
 * thin decorative bar. Each setter repaints only when the value really changes. The control is
 * disabled, is not a tab stop and is 4 pixels tall by default.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrivaNix
{
    internal sealed class GradientAccentBar : Control
    {
        private Color _startColor = Color.DeepSkyBlue;
        private Color _endColor = Color.MediumPurple;
        /// <summary>
        /// Held in degrees in the range [0, 360) by NormalizeAngle.
        /// </summary>
        private float _angle = 0f;

        public GradientAccentBar()
        {
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw,
                true);

            TabStop = false;
            // Disabled so the bar takes no mouse or keyboard input.
            Enabled = false;
            Height = 4;
        }

        public Color StartColor
        {
            get { return _startColor; }
            set
            {
                if (_startColor == value)
                    return;

                _startColor = value;
                Invalidate();
            }
        }

        public Color EndColor
        {
            get { return _endColor; }
            set
            {
                if (_endColor == value)
                    return;

                _endColor = value;
                Invalidate();
            }
        }

        public float GradientAngle
        {
            get { return _angle; }
            set
            {
                // Normalizes before comparing, so 370 and 10 both store 10, and changes smaller
                // than 0.01 degrees cause no repaint.
                float normalized = NormalizeAngle(value);

                if (Math.Abs(_angle - normalized) < 0.01f)
                    return;

                _angle = normalized;
                Invalidate();
            }
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Never paint this control's own background.
        }

        /// <summary>
        /// The fill covers the whole client rectangle, which is why skipping background painting
        /// leaves no gaps.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = ClientRectangle;

            if (rect.Width <= 0 || rect.Height <= 0)
                return;

            // The final true lets GDI+ adjust the angle to the rectangle's proportions.
            using (LinearGradientBrush brush = new LinearGradientBrush(
                rect,
                _startColor,
                _endColor,
                _angle,
                true))
            {
                e.Graphics.FillRectangle(brush, rect);
            }
        }

        /// <summary>
        /// C# % keeps the sign of the dividend, so negatives need the +360 step. For example, -90
        /// gives 270 and 725 gives 5.
        /// </summary>
        private static float NormalizeAngle(float value)
        {
            value = value % 360f;

            if (value < 0f)
                value += 360f;

            return value;
        }
    }
}
