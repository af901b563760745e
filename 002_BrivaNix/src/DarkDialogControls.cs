using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix;

/// <summary>
/// The dark fixed-size dialog frame, flat button and details list of the settings dialogs.
/// </summary>
internal static class DarkDialogControls
{
    internal static void ApplyDialogStyle(Form form, string text, float fontSize, Size clientSize)
    {
        form.Text = text;
        form.Font = new Font("Segoe UI", fontSize);
        form.BackColor = Color.Black;
        form.ForeColor = Color.Gainsboro;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.MaximizeBox = false;
        form.MinimizeBox = false;
        form.ShowInTaskbar = false;
        form.ShowIcon = false;
        form.StartPosition = FormStartPosition.CenterParent;
        form.ClientSize = clientSize;
    }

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

    internal static ListView MakeListView(Point location, Size size)
    {
        return new ListView
        {
            Location = location,
            Size = size,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            BackColor = Color.FromArgb(25, 25, 25),
            ForeColor = Color.Gainsboro
        };
    }
}
