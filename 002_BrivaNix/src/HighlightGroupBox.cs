using System;
using System.Windows.Forms;
using System.Drawing;

namespace BrivaNix
{
    // Custom GroupBox control with customizable border color
    internal class HighlightGroupBox : GroupBox
    {
        public Color BorderColor { get; set; } = Color.White;

        public HighlightGroupBox() : base()
        {
            // PERFORMANCE OPTIMIZATION: Enable double buffering to prevent flickering
            this.SetStyle(ControlStyles.UserPaint | 
                          ControlStyles.AllPaintingInWmPaint | 
                          ControlStyles.OptimizedDoubleBuffer | 
                          ControlStyles.ResizeRedraw, true);
            // Applies the changed styles to the existing window handle.
            this.UpdateStyles();
        }

        // Clip children and siblings when painting
        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                System.Windows.Forms.CreateParams cp = base.CreateParams;
                // Clip flags stop this full-client fill from painting over child controls.
                cp.Style |= 0x06000000; // WS_CLIPCHILDREN | WS_CLIPSIBLINGS
                return cp;
            }
        }

        // WinForms "ShouldSerialize" pattern for designer property serialization
        public bool ShouldSerializeBorderColor()
        {
            // Only serializes if color isn't set to "White"
            return !BorderColor.Equals(Color.White);
        }

        public void ResetBorderColor()
        {
            BorderColor = Color.White; // Reset to default
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // PERFORMANCE OPTIMIZATION: Fill background first to prevent flickering
            using (var backgroundBrush = new SolidBrush(this.BackColor))
            {
                e.Graphics.FillRectangle(backgroundBrush, this.ClientRectangle);
            }
            
            // Measure the text size
            Size textSize = TextRenderer.MeasureText(this.Text, this.Font);
            // Caption starts 8 pixels in, so its background erase cuts a gap into the top border
            // there.
            int textLeft = 8; // Padding from left edge

            // Define the group box border rectangle
            Rectangle borderRect = this.ClientRectangle;
            // Top border runs through the vertical middle of the caption; the extra pixel keeps
            // the bottom edge, drawn at Y + Height, inside the client area.
            borderRect.Y += textSize.Height / 2;
            borderRect.Height -= textSize.Height / 2 + 1;

            // Add padding to avoid border cut-off
            borderRect.X += 1;
            // With width reduced by 2 after X moves by 1, the right edge, drawn at X + Width, sits
            // two pixels inside the client area.
            borderRect.Width -= 2;

            // Draw the custom border
            using (var pen = new Pen(this.BorderColor))
            {
                e.Graphics.DrawRectangle(pen, borderRect);
            }

            // Define text background rectangle to erase border behind text
            Rectangle textRect = new Rectangle(textLeft, 0, textSize.Width, textSize.Height);

            // Erase the border behind the text using BackColor
            using (var eraseBrush = new SolidBrush(this.BackColor))
            {
                e.Graphics.FillRectangle(eraseBrush, textRect);
            }

            // Draw the text
            TextRenderer.DrawText(
                e.Graphics,
                this.Text,
                this.Font,
                textRect.Location,
                this.ForeColor
            );
        }

    }
}
