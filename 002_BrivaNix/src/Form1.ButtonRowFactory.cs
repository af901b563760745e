/*
 * Builds the editor for one button's mapping, loads the header logo, fills the two fixed dropdown
 * lists, and offers to restore a profile's autosave. CreateButtonRow places an upper (input) side
 * and a lower (output) side in one group box. On each side, three radio buttons choose which of
 * three stacked editors applies: a key-capture text box, an F-key combo or an "other" combo. A
 * side can also add modifier checkboxes, and the lower side adds turbo controls. Each user edit
 * calls MarkDirty and OnRowEdited, which feed the form's shared unsaved-change state.
 * CheckAndOfferProfileAutoSaveRestore reads the current profile's autosave JSON at most once per
 * form, throws it away if it is unreadable or matches the last save, and otherwise asks the user
 * whether to apply it.
 */
using BrivaNix.Localization;
using NAudio.CoreAudioApi;
using Microsoft.Win32;
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Text.Json;
using System.Text;
using System.IO.Compression;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Text.RegularExpressions;
using WinFormsKeys = System.Windows.Forms.Keys;
using WinFormsKeyEventArgs = System.Windows.Forms.KeyEventArgs;
using WinFormsKeyPressEventArgs = System.Windows.Forms.KeyPressEventArgs;

namespace BrivaNix;

public partial class Form1 : Form
{
    /// <summary>
    /// Returns a ButtonRow whose Group holds every control, ButtonRowGroupH tall and groupWidth
    /// wide, at the given location. The caller still has to add row.Group to a container. Both
    /// sides are built the same way apart from their vertical offsets, the IsOutputSide flag and
    /// the lower side's turbo controls.
    /// </summary>
    private ButtonRow CreateButtonRow(int buttonNo, Point location, int groupWidth)
    {
        ButtonRow row = new ButtonRow();
        HighlightGroupBox brivaNixGroup = new HighlightGroupBox
        {
            Text = string.Format(Strings.ButtonGroupTitleFormat, buttonNo),
            Location = location,
            Size = new Size(groupWidth, ButtonRowGroupH),
            ForeColor = Color.White,
            BackColor = Color.Black,
            BorderColor = Color.White
        };
        // Layout is suspended while many children are added, and resumed at the end with
        // ResumeLayout(false), which does not force an immediate layout pass.
        brivaNixGroup.SuspendLayout();

        // Row baselines: upper editors sit at upperY - 6 = 12, and the upper modifier panel sits
        // on lowerY = 36.
        int upperY = 18;
        int lowerY = 36;

        // The radio buttons sit in their own panel because WinForms makes radios exclusive per
        // container. Separate upper and lower panels let each side keep its own mode instead of
        // all six radios acting as one group.
        Panel brivaNixUpperPanel = new Panel
        {
            Location = new Point(10, upperY - 6),
            Size = new Size(240, 22),
            BackColor = Color.Black
        };

        int targetEditorX = 260;
        // Right column starts 120 px in from the right edge: a 110 px checkbox plus a 10 px
        // margin. targetEditorW fills the gap between x=260 and that column minus 10 px, but never
        // below 120; e.g. groupWidth 600 gives rightBodyX 480 and width 210.
        int rightBodyX = groupWidth - 10 - 110;
        int targetEditorW = Math.Max(120, rightBodyX - 10 - targetEditorX);

        // The three mode radios are each 80 px wide at x 0, 80 and 160, which exactly fills the
        // 240 px panel.
        row.Upper.rKey = new RadioButton
        {
            Text = Strings.ModeKeyInput,
            Location = new Point(0, 2),
            AutoSize = false,
            Size = new Size(80, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        UiTextFit.SetTextFit(row.Upper.rKey, Strings.ModeKeyInput, row.Upper.rKey.Width, 6);
        // Special is the checked mode by default, so comboSpecial (created visible) is the editor
        // that matches the initial state.
        row.Upper.rSpecial = new RadioButton
        {
            Text = Strings.ModeSpecial,
            Location = new Point(80, 2),
            AutoSize = false,
            Size = new Size(80, 18),
            BackColor = Color.Black,
            ForeColor = Color.White,
            Checked = true
        };
        UiTextFit.SetTextFit(row.Upper.rSpecial, Strings.ModeSpecial, row.Upper.rSpecial.Width, 6);
        row.Upper.rOther = new RadioButton
        {
            Text = Strings.ModeOther,
            Location = new Point(160, 2),
            AutoSize = false,
            Size = new Size(80, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        UiTextFit.SetTextFit(row.Upper.rOther, Strings.ModeOther, row.Upper.rOther.Width, 6);

        // Shows a captured key instead of typed text, so it is read-only with shortcuts off. It
        // starts disabled, and the Click, DoubleClick and LostFocus handlers drive the capture.
        row.Upper.txtKey = new TextBox
        {
            Location = new Point(targetEditorX, upperY - 6),
            Width = targetEditorW,
            ReadOnly = true,
            Enabled = false,
            ShortcutsEnabled = false,
            BackColor = Color.Black,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        row.Upper.txtKey.Click += KeyText_Click;
        row.Upper.txtKey.DoubleClick += KeyText_DoubleClick;
        row.Upper.txtKey.LostFocus += KeyText_LostFocus;
        row.Upper.txtKey.ContextMenuStrip = new ContextMenuStrip();
        // The empty ContextMenuStrip replaces the TextBox's built-in edit menu. Cancelling Opening
        // keeps even the empty one from showing, so right-click offers no paste or edit.
        row.Upper.txtKey.ContextMenuStrip.Opening += (_, e) => { e.Cancel = true; };
        // The upper capture is the input side (IsOutputSide false), the lower one the output
        // side; KeyText_Click and friends read this Tag to decide what to capture.
        row.Upper.txtKey.Tag = new KeyCaptureMeta(AllowChord: true, AllowController: true, AllowControllerChord: true, IsOutputSide: false);

        // txtKey, comboSpecial and comboOther share one location and width, stacked on top of each
        // other, so only the editor for the active mode should be visible.
        row.Upper.comboSpecial = new ComboBox
        {
            Location = new Point(targetEditorX, upperY - 6),
            Width = targetEditorW,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        FillSpecialCombo(row.Upper.comboSpecial);
        // Starts hidden because "other" is not the default mode.
        row.Upper.comboOther = new ComboBox
        {
            Location = new Point(targetEditorX, upperY - 6),
            Width = targetEditorW,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = false
        };
        FillOtherCombo(row.Upper.comboOther);

        // Right-column checkbox at rightBodyX, 5 px below the upper baseline instead of 6 so it
        // lines up with the text box.
        row.Upper.chkUseModifier = new CheckBox
        {
            Text = Strings.ModifierLabel,
            Location = new Point(rightBodyX, upperY - 5),
            AutoSize = false,
            Size = new Size(110, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        UiTextFit.SetTextFit(row.Upper.chkUseModifier, Strings.ModifierLabel, row.Upper.chkUseModifier.Width, 6);

        // Hidden until chkUseModifier is ticked (see ToggleModifierPanel below). Coordinates are
        // relative to the group box.
        row.Upper.panelModifiers = new Panel
        {
            Location = new Point(10, lowerY),
            Size = new Size(260, 18),
            Visible = false
        };
        // SHIFT has a fixed 63 px width while the others size to their text at x 64, 122 and 172.
        // This keeps CTRL from overlapping SHIFT.
        row.Upper.chkShift = new CheckBox
        {
            Text = "SHIFT",
            Location = new Point(0, 0),
            AutoSize = false,
            Size = new Size(63, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        row.Upper.chkCtrl = new CheckBox
        {
            Text = "CTRL",
            Location = new Point(64, 0),
            AutoSize = true,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        row.Upper.chkAlt = new CheckBox
        {
            Text = "ALT",
            Location = new Point(122, 0),
            AutoSize = true,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        row.Upper.chkWin = new CheckBox
        {
            Text = "WIN",
            Location = new Point(172, 0),
            AutoSize = true,
            BackColor = Color.Black,
            ForeColor = Color.White
        };

        row.Upper.panelModifiers.Controls.Add(row.Upper.chkShift);
        row.Upper.panelModifiers.Controls.Add(row.Upper.chkCtrl);
        row.Upper.panelModifiers.Controls.Add(row.Upper.chkAlt);
        row.Upper.panelModifiers.Controls.Add(row.Upper.chkWin);

        // With lowerY 36: lowerTargetY is 60, so the lower radio panel sits at 52 and the lower
        // editors at 54. The lower modifiers and turbo both sit at 80, with the modifiers on the
        // left and turbo on the right.
        int lowerTargetY = lowerY + 24;
        int lowerModifiersY = lowerTargetY + 20;
        int turboY = lowerTargetY + 20;
        Panel brivaNixLowerPanel = new Panel
        {
            Location = new Point(10, lowerTargetY - 8),
            Size = new Size(240, 22),
            BackColor = Color.Black
        };

        row.Lower.rKey = new RadioButton
        {
            Text = Strings.ModeKeyInput,
            Location = new Point(0, 2),
            AutoSize = false,
            Size = new Size(80, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        UiTextFit.SetTextFit(row.Lower.rKey, Strings.ModeKeyInput, row.Lower.rKey.Width, 6);
        row.Lower.rSpecial = new RadioButton
        {
            Text = Strings.ModeSpecial,
            Location = new Point(80, 2),
            AutoSize = false,
            Size = new Size(80, 18),
            BackColor = Color.Black,
            ForeColor = Color.White,
            Checked = true
        };
        UiTextFit.SetTextFit(row.Lower.rSpecial, Strings.ModeSpecial, row.Lower.rSpecial.Width, 6);
        row.Lower.rOther = new RadioButton
        {
            Text = Strings.ModeOther,
            Location = new Point(160, 2),
            AutoSize = false,
            Size = new Size(80, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        UiTextFit.SetTextFit(row.Lower.rOther, Strings.ModeOther, row.Lower.rOther.Width, 6);

        // Same setup as the upper capture box, but its Tag below marks it as the output side.
        row.Lower.txtKey = new TextBox
        {
            Location = new Point(targetEditorX, lowerTargetY - 6),
            Width = targetEditorW,
            ReadOnly = true,
            Enabled = false,
            ShortcutsEnabled = false,
            BackColor = Color.Black,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        row.Lower.txtKey.Click += KeyText_Click;
        row.Lower.txtKey.DoubleClick += KeyText_DoubleClick;
        row.Lower.txtKey.LostFocus += KeyText_LostFocus;
        row.Lower.txtKey.ContextMenuStrip = new ContextMenuStrip();
        row.Lower.txtKey.ContextMenuStrip.Opening += (_, e) => { e.Cancel = true; };
        row.Lower.txtKey.Tag = new KeyCaptureMeta(AllowChord: true, AllowController: true, AllowControllerChord: true, IsOutputSide: true);

        row.Lower.comboSpecial = new ComboBox
        {
            Location = new Point(targetEditorX, lowerTargetY - 6),
            Width = targetEditorW,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        FillSpecialCombo(row.Lower.comboSpecial);
        row.Lower.comboOther = new ComboBox
        {
            Location = new Point(targetEditorX, lowerTargetY - 6),
            Width = targetEditorW,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = false
        };
        FillOtherCombo(row.Lower.comboOther);

        row.Lower.chkUseModifier = new CheckBox
        {
            Text = Strings.ModifierLabel,
            Location = new Point(rightBodyX, lowerTargetY - 5),
            AutoSize = false,
            Size = new Size(110, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        UiTextFit.SetTextFit(row.Lower.chkUseModifier, Strings.ModifierLabel, row.Lower.chkUseModifier.Width, 6);

        row.Lower.panelModifiers = new Panel
        {
            Location = new Point(10, lowerModifiersY),
            Size = new Size(260, 18),
            Visible = false
        };
        row.Lower.chkShift = new CheckBox
        {
            Text = "SHIFT",
            Location = new Point(0, 0),
            AutoSize = false,
            Size = new Size(63, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        row.Lower.chkCtrl = new CheckBox
        {
            Text = "CTRL",
            Location = new Point(64, 0),
            AutoSize = true,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        row.Lower.chkAlt = new CheckBox
        {
            Text = "ALT",
            Location = new Point(122, 0),
            AutoSize = true,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        row.Lower.chkWin = new CheckBox
        {
            Text = "WIN",
            Location = new Point(172, 0),
            AutoSize = true,
            BackColor = Color.Black,
            ForeColor = Color.White
        };

        row.Lower.panelModifiers.Controls.Add(row.Lower.chkShift);
        row.Lower.panelModifiers.Controls.Add(row.Lower.chkCtrl);
        row.Lower.panelModifiers.Controls.Add(row.Lower.chkAlt);
        row.Lower.panelModifiers.Controls.Add(row.Lower.chkWin);

        // Starts at the same x as rightBodyX. It is only 60 px wide, leaving room for numTurbo to
        // its right; e.g. groupWidth 600 puts the checkbox at 480 to 540 and the spinner at 545 to
        // 590.
        row.Lower.chkTurbo = new CheckBox
        {
            Text = Strings.TurboLabel,
            Location = new Point(groupWidth - 10 - 110, turboY - 5),
            AutoSize = false,
            Size = new Size(60, 18),
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        UiTextFit.SetTextFit(row.Lower.chkTurbo, Strings.TurboLabel, row.Lower.chkTurbo.Width, 6);

        // Turbo value is limited to 1 through 16 and starts at 5. Out-of-range entries are clamped
        // by NumericUpDown.
        row.Lower.numTurbo = new NumericUpDown
        {
            Location = new Point(groupWidth - 10 - 45, turboY - 6),
            Width = 45,
            Minimum = 1,
            Maximum = 16,
            Value = 5,
            TextAlign = HorizontalAlignment.Center,
            BackColor = Color.Black,
            ForeColor = Color.White
        };

        // Handlers are attached only after the initial Checked, SelectedIndex and Value settings,
        // so building the row does not mark the form dirty. In WinForms, switching mode raises
        // CheckedChanged on both the old and the new radio, so these handlers run twice per
        // switch.
        row.Upper.rKey.CheckedChanged += (s, e) => { UpdateMappingMode(row.Upper); MarkDirty(); OnRowEdited(); };
        row.Upper.rSpecial.CheckedChanged += (s, e) => { UpdateMappingMode(row.Upper); MarkDirty(); OnRowEdited(); };
        row.Upper.rOther.CheckedChanged += (s, e) => { UpdateMappingMode(row.Upper); MarkDirty(); OnRowEdited(); };
        // Ticking the modifier checkbox shows or hides that side's modifier panel through
        // ToggleModifierPanel.
        row.Upper.chkUseModifier.CheckedChanged += (s, e) => { ToggleModifierPanel(row.Upper); MarkDirty(); OnRowEdited(); };

        row.Lower.rKey.CheckedChanged += (s, e) => { UpdateMappingMode(row.Lower); MarkDirty(); OnRowEdited(); };
        row.Lower.rSpecial.CheckedChanged += (s, e) => { UpdateMappingMode(row.Lower); MarkDirty(); OnRowEdited(); };
        row.Lower.rOther.CheckedChanged += (s, e) => { UpdateMappingMode(row.Lower); MarkDirty(); OnRowEdited(); };
        row.Lower.chkUseModifier.CheckedChanged += (s, e) => { ToggleModifierPanel(row.Lower); MarkDirty(); OnRowEdited(); };

        // The combos have no handler of their own beyond marking the form dirty; the selected
        // index is read wherever the mapping is collected.
        row.Upper.comboSpecial.SelectedIndexChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Upper.comboOther.SelectedIndexChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Lower.comboSpecial.SelectedIndexChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Lower.comboOther.SelectedIndexChanged += (s, e) => { MarkDirty(); OnRowEdited(); };

        row.Upper.chkShift.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Upper.chkCtrl.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Upper.chkAlt.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Upper.chkWin.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };

        row.Lower.chkShift.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Lower.chkCtrl.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Lower.chkAlt.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Lower.chkWin.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Lower.chkTurbo.CheckedChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        row.Lower.numTurbo.ValueChanged += (s, e) => { MarkDirty(); OnRowEdited(); };
        // Both key boxes share MappingKeyText_TextChanged instead of the dirty/edited lambda used
        // by the other controls.
        row.Upper.txtKey.TextChanged += MappingKeyText_TextChanged;
        row.Lower.txtKey.TextChanged += MappingKeyText_TextChanged;

        // Only the radios go into the side panels; all other controls are direct children of the
        // group, so their coordinates are relative to the group box.
        brivaNixUpperPanel.Controls.Add(row.Upper.rKey);
        brivaNixUpperPanel.Controls.Add(row.Upper.rSpecial);
        brivaNixUpperPanel.Controls.Add(row.Upper.rOther);
        brivaNixLowerPanel.Controls.Add(row.Lower.rKey);
        brivaNixLowerPanel.Controls.Add(row.Lower.rSpecial);
        brivaNixLowerPanel.Controls.Add(row.Lower.rOther);

        brivaNixGroup.Controls.Add(brivaNixUpperPanel);
        brivaNixGroup.Controls.Add(brivaNixLowerPanel);
        brivaNixGroup.Controls.Add(row.Upper.txtKey);
        brivaNixGroup.Controls.Add(row.Upper.comboSpecial);
        brivaNixGroup.Controls.Add(row.Upper.comboOther);
        brivaNixGroup.Controls.Add(row.Upper.chkUseModifier);
        brivaNixGroup.Controls.Add(row.Upper.panelModifiers);
        brivaNixGroup.Controls.Add(row.Lower.txtKey);
        brivaNixGroup.Controls.Add(row.Lower.comboSpecial);
        brivaNixGroup.Controls.Add(row.Lower.comboOther);
        brivaNixGroup.Controls.Add(row.Lower.chkUseModifier);
        brivaNixGroup.Controls.Add(row.Lower.panelModifiers);
        brivaNixGroup.Controls.Add(row.Lower.chkTurbo);
        brivaNixGroup.Controls.Add(row.Lower.numTurbo);

        row.Group = brivaNixGroup;
        // Runs once per side so the editors reflect the initially checked radio, since the
        // CheckedChanged handlers fire only on later changes.
        UpdateMappingMode(row.Upper);
        UpdateMappingMode(row.Lower);
        brivaNixGroup.ResumeLayout(false);

        return row;
    }

    /// <summary>
    /// Replaces the header label's text with a logo image. It tries the embedded resource first,
    /// then Assets/USC_Header.png under the app's base directory. If neither loads, the label is
    /// left as it was, and any exception is swallowed.
    /// </summary>
    private void TryApplyHeaderLogo(Label headerLabel)
    {
        try
        {
            Image? image = null;
            // A missing or unreadable resource is swallowed here so that the file fallback below
            // still gets a chance.
            try
            {
                using Stream? s = typeof(Form1).Assembly.GetManifestResourceStream("UltimateShiftController.Assets.USC_Header.png");
                if (s != null)
                    image = Image.FromStream(s);
            }
            catch
            {
            }

            if (image == null)
            {
                string filePath = Path.Combine(AppContext.BaseDirectory, "Assets", "USC_Header.png");
                if (!File.Exists(filePath))
                    return;
                // FileShare.ReadWrite lets the file open even while another process has it open
                // for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    image = Image.FromStream(fs);
            }

            if (image == null)
                return;
            // The loaded image is copied into a new Bitmap and the original is disposed, so the
            // label holds its own bitmap.
            using (image)
            {
                headerLabel.Image = new Bitmap(image);
            }
            // Once an image is in place, the text is cleared and the label gets a fixed 200x48
            // size at y 8, keeping its X.
            headerLabel.Text = string.Empty;
            headerLabel.ForeColor = Color.Transparent;
            headerLabel.AutoSize = false;
            headerLabel.Size = new Size(200, 48);
            headerLabel.Location = new Point(headerLabel.Location.X, 8);
            headerLabel.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            headerLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Index 0 is the unset entry and index i (1 to 24) is F{i}, so the selected index equals the
    /// function-key number. The selection is reset to unset.
    /// </summary>
    private void FillSpecialCombo(ComboBox combo)
    {
        combo.Items.Clear();
        combo.Items.Add(Strings.ComboUnset);
        for (int i = 1; i <= 24; i++)
        {
            combo.Items.Add($"F{i}");
        }
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Eleven entries with index 0 as unset. The order of the Add calls fixes each entry's index,
    /// so reordering them changes which index each choice has.
    /// </summary>
    private void FillOtherCombo(ComboBox combo)
    {
        combo.Items.Clear();
        combo.Items.Add(Strings.ComboUnset);
        combo.Items.Add(Strings.OtherMouseMiddle);
        combo.Items.Add(Strings.OtherMouseX1);
        combo.Items.Add(Strings.OtherMouseX2);
        combo.Items.Add(Strings.OtherPageUp);
        combo.Items.Add(Strings.OtherPageDown);
        combo.Items.Add(Strings.OtherHome);
        combo.Items.Add(Strings.OtherEnd);
        combo.Items.Add(Strings.OtherInsert);
        combo.Items.Add(Strings.OtherDelete);
        combo.Items.Add(Strings.OtherPrintScreen);
        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Offers to restore the autosave for currentProfileName. Unreadable files and files that match
    /// the last save are deleted without asking. A declined prompt deletes the file, and an
    /// accepted one applies it as unsaved data.
    /// </summary>
    private void CheckAndOfferProfileAutoSaveRestore()
    {
        // The flag is set before any file work, so a failure below does not cause the check to run
        // again for this form.
        if (autoSaveRestoreCheckedOnce)
            return;
        autoSaveRestoreCheckedOnce = true;
        try
        {
            string path = GetAutoSavePathForProfile(currentProfileName);
            if (!File.Exists(path))
                return;
            AutoSavePackage? pkg = null;
            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                // Any read or parse failure lands in the catch, which deletes the file so the same
                // broken autosave is not offered next time.
                pkg = JsonSerializer.Deserialize<AutoSavePackage>(json, ProfileJsonOptions);
            }
            catch
            {
                TryDeleteFile(path);
                return;
            }

            // A file that parses to null or has no Root is left on disk, and the user is not
            // asked.
            if (pkg == null || pkg.Root == null)
                return;

            // The Root is re-serialized with the same ProfileJsonOptions and compared ordinally
            // with lastSavedConfigSignature. If they are equal, the autosave holds nothing beyond
            // the last save. If serializing fails, the two are treated as different.
            bool sameAsLastSave = false;
            try
            {
                if (lastSavedConfigSignature != null)
                {
                    string rootJson = JsonSerializer.Serialize(pkg.Root, ProfileJsonOptions);
                    if (string.Equals(rootJson, lastSavedConfigSignature, StringComparison.Ordinal))
                        sameAsLastSave = true;
                }
            }
            catch
            {
            }

            if (sameAsLastSave)
            {
                TryDeleteFile(path);
                return;
            }

            // An autosave labelled with another profile is kept but not offered. An empty or
            // missing ProfileName is accepted as belonging to the current profile.
            if (!string.IsNullOrEmpty(pkg.ProfileName) && !string.Equals(pkg.ProfileName, currentProfileName, StringComparison.Ordinal))
                return;

            // A default SavedAtUtc means no time is shown. Otherwise the value is marked as UTC,
            // even if it deserialized with another Kind, before converting to local time.
            DateTime? savedAtLocal = pkg.SavedAtUtc == default
                ? null
                : DateTime.SpecifyKind(pkg.SavedAtUtc, DateTimeKind.Utc).ToLocalTime();
            // The timestamp goes after a blank line in the prompt text, and an empty suffix leaves
            // the prompt unchanged.
            var tsSuffix = savedAtLocal.HasValue
                ? "\n\n" + string.Format(Strings.AutoSaveLastSavedAt, savedAtLocal.Value.ToString("yyyy/MM/dd HH:mm:ss"))
                : "";

            DialogResult dr = MessageBox.Show(
                Strings.AutoSaveRestoreProfilePrompt + tsSuffix,
                Strings.AutoSaveRestoreProfileTitle,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (dr == DialogResult.Yes)
            {
                // Restored data is applied as unsaved (dirty), and a fresh autosave is
                // scheduled right away so the restored state stays on disk until a real save.
                ApplyLoadedRootConfig(pkg.Root, markAsSaved: false);
                ScheduleAutoSave();
            }
            else
            {
                // Declining discards the autosave, so the prompt does not come back.
                TryDeleteFile(path);
            }
        }
        catch
        {
        }
    }
}
