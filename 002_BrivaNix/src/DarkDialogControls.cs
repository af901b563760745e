using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix;

/// <summary>
/// The flat dark button of the settings dialogs.
/// </summary>
internal static class DarkDialogControls
{
    internal static Button MakeButton(string text, Point location, Size size)
    {
        var b = new Button
        {
            Text = text,
            Location = location,
            Size = size,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.Gainsboro
        };
        b.FlatAppearance.BorderColor = Color.DimGray;
        return b;
    }
}
