/*
 * Draws a one-pixel border around the client area after normal panel painting, in a configurable
 * color that defaults to white and is persisted by the designer only when it differs from white.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix
{
    internal class TestAreaPanel : Panel
    {
        public Color BorderColor { get; set; } = Color.White;

        public bool ShouldSerializeBorderColor()
        {
            return !BorderColor.Equals(Color.White);
        }

        public void ResetBorderColor()
        {
            BorderColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var rect = this.ClientRectangle;
            // Shrinks the rectangle by one pixel so the right and bottom edges are drawn inside
            // the client area.
            rect.Width -= 1;
            rect.Height -= 1;
            using var pen = new Pen(BorderColor);
            e.Graphics.DrawRectangle(pen, rect);
        }
    }
}
