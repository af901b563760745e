using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix.UI.Dialogs
{
    /// <summary>
    /// Asks which "SYS:" id an unknown system input switch signature should be registered as. The
    /// suggested id is prefilled; OK returns DialogResult.OK with the edited id in CanonicalId.
    /// </summary>
    internal sealed class SystemInputSwitchRegistrationDialog : Form
    {
        private readonly TextBox _txtCanonicalId;

        public SystemInputSwitchRegistrationDialog(string canonicalId, string rawSignature)
        {
            Text = "System input switch";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 150);

            var lblSignature = new Label
            {
                Text = "Signature: " + (rawSignature ?? string.Empty),
                Location = new Point(12, 12),
                Size = new Size(396, 34)
            };
            var lblName = new Label
            {
                Text = "Name (SYS:...):",
                Location = new Point(12, 54),
                AutoSize = true
            };
            _txtCanonicalId = new TextBox
            {
                Text = canonicalId ?? string.Empty,
                Location = new Point(12, 74),
                Width = 396
            };
            // Both buttons carry a DialogResult, so either closes the modal dialog without a click
            // handler.
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(252, 112), Width = 75 };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(333, 112), Width = 75 };

            Controls.AddRange(new Control[] { lblSignature, lblName, _txtCanonicalId, btnOk, btnCancel });
            // Enter acts as OK and Esc as Cancel.
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Trimmed, so whitespace-only input gives an empty string.
        /// </summary>
        public string CanonicalId => (_txtCanonicalId.Text ?? string.Empty).Trim();
    }
}
