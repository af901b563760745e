/*
 * Builds the main window's controls in code. A black header panel holds the mode buttons, the
 * trigger-key and physical-input pickers, the HUD checkboxes, the turbo bulk control, the profile
 * and import/export buttons, and the link buttons. A black footer panel shows status and per-mode
 * mapping labels, with undo, redo, clean, settings, about and save buttons that a resize handler
 * lines up on the right. A TabControlEx fills the space between them, starting with two pages
 * built from topRows and sideRows and managed by a TabManager. Each control's events hand off to
 * methods elsewhere in the partial class, such as SetUiMode, MarkDirty, SaveCurrentProfile and the
 * reflow helpers.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix;

public partial class Form1 : Form
{
    /// <summary>
    /// Assigns the control fields that the handlers and refresh methods of this class read. Calls
    /// inside it that touch those fields, such as UpdateKeyboardCleaningLockUi and the reflow
    /// helpers, come after the fields they need have been created.
    /// </summary>
    private void InitializeUI()
    {
        // Runs before any control exists; the next tooltip call is RefreshMainToolTips, after the
        // header controls are built.
        EnsureMainToolTip();
        // Header
        var headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 132,
            BackColor = Color.Black
        };

        // The logo label has a fixed 198x42 size with AutoEllipsis off, so text wider than the box
        // is clipped rather than shortened with an ellipsis. Its hand cursor goes with the
        // behavior wired later by InitializeHeaderLogoBehavior.
        labelHeader = new GlowLogoLabel
        {
            Text = "ULTIMATE SHIFT",
            ForeColor = Color.Violet,
            BackColor = Color.Black,
            Font = new Font("Bahnschrift", 17, FontStyle.Bold),
            AutoSize = false,
            AutoEllipsis = false,
            Size = new Size(198, 42),
            Location = new Point(18, 8),
            Cursor = Cursors.Hand,
            ImageAlign = ContentAlignment.MiddleLeft,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // The four mode buttons sit 110 px apart, at x = 220, 330, 440 and 550. Normal starts lit
        // in LimeGreen and the other three start black with gray borders, matching a Normal
        // starting mode. Each click passes its UiMode value to SetUiMode.
        btnModeNormal = new Button
        {
            Text = Strings.ModeNormalButton,
            Location = new Point(220, 18),
            Size = new Size(100, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.LimeGreen,
            ForeColor = Color.Black
        };
        btnModeNormal.FlatAppearance.BorderColor = Color.LimeGreen;
        btnModeNormal.Click += (s, e) => SetUiMode(UiMode.Normal);

        btnModeHyper = new Button
        {
            Text = Strings.ModeHyperButton,
            Location = new Point(330, 18),
            Size = new Size(100, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        btnModeHyper.FlatAppearance.BorderColor = Color.Gray;
        btnModeHyper.Click += (s, e) => SetUiMode(UiMode.Hyper);

        btnModeUltra = new Button
        {
            Text = Strings.ModeUltraButton,
            Location = new Point(440, 18),
            Size = new Size(100, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        btnModeUltra.FlatAppearance.BorderColor = Color.Gray;
        btnModeUltra.Click += (s, e) => SetUiMode(UiMode.Ultra);

        btnModeUltimate = new Button
        {
            Text = Strings.ModeUltimateButton,
            Location = new Point(550, 18),
            Size = new Size(100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        btnModeUltimate.FlatAppearance.BorderColor = Color.Gray;
        btnModeUltimate.Click += (s, e) => SetUiMode(UiMode.Ultimate);

        // The title and the summary beside it share the row at y = 54; the summary starts at x =
        // 120, just past the title's 96 px width.
        labelShiftSummaryTitle = new Label
        {
            Text = Strings.ShiftSummaryTitle,
            Location = new Point(20, 54),
            AutoSize = false,
            AutoEllipsis = false,
            Size = new Size(96, 18),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            BackColor = Color.Black
        };

        // Is 34 px tall, so the formatted summary can wrap to a second line. It starts with
        // ComboUnset in both slots of ShiftSummaryFormat, showing neither trigger key as set.
        labelShiftSummary = new Label
        {
            Text = string.Format(Strings.ShiftSummaryFormat, Strings.ComboUnset, Strings.ComboUnset),
            Location = new Point(120, 54),
            AutoSize = false,
            AutoEllipsis = false,
            Size = new Size(205, 34),
            TextAlign = ContentAlignment.TopLeft,
            ForeColor = Color.Gainsboro,
            BackColor = Color.Black
        };

        // Covers the same area as the title and summary together (x 20 to 325, y 54 to 88). It
        // starts hidden while the summary shows.
        labelUltimateInfo = new Label
        {
            Text = Strings.UltimateInfoLabel,
            Location = new Point(20, 54),
            AutoSize = false,
            AutoEllipsis = false,
            Size = new Size(305, 34),
            ForeColor = Color.Violet,
            BackColor = Color.Black,
            Visible = false
        };

        // The Hyper and Ultra key labels share position (20, 63) and both start hidden, so their
        // Visible flags decide which one appears.
        labelHyperKey = new Label
        {
            Text = Strings.HyperKeyLabel,
            Location = new Point(20, 63),
            AutoSize = false,
            AutoEllipsis = true,
            Size = new Size(190, 18),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            BackColor = Color.Black,
            Visible = false
        };

        labelUltraKey = new Label
        {
            Text = Strings.UltraKeyLabel,
            Location = new Point(20, 63),
            AutoSize = false,
            AutoEllipsis = true,
            Size = new Size(190, 18),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            BackColor = Color.Black,
            Visible = false
        };

        // Uses DropDownList so only listed entries can be picked. Index 0 is the unset entry and
        // indices 1 to 12 are F13 to F24: index 1 is F13, and index 12 is 12 + 12, which gives
        // F24.
        comboHyperKey = new ComboBox
        {
            Location = new Point(220, 59),
            Width = 100,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = false
        };
        comboHyperKey.Items.Add(Strings.ComboUnset);
        for (int i = 13; i <= 24; i++)
        {
            comboHyperKey.Items.Add($"F{i}");
        }
        // Index 0 is selected before the handler is attached, so this initial choice does not
        // reach ComboHyperKey_SelectedIndexChanged.
        comboHyperKey.SelectedIndex = 0;
        comboHyperKey.SelectedIndexChanged += ComboHyperKey_SelectedIndexChanged;

        // Built the same way as comboHyperKey and at the same spot (220, 59). Both start hidden.
        comboUltraKey = new ComboBox
        {
            Location = new Point(220, 59),
            Width = 100,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Visible = false
        };
        comboUltraKey.Items.Add(Strings.ComboUnset);
        for (int i = 13; i <= 24; i++)
        {
            comboUltraKey.Items.Add($"F{i}");
        }
        // As with the Hyper combo, selecting the unset entry before attaching the handler keeps
        // construction from running ComboUltraKey_SelectedIndexChanged.
        comboUltraKey.SelectedIndex = 0;
        comboUltraKey.SelectedIndexChanged += ComboUltraKey_SelectedIndexChanged;

        // The two physical-input labels share (20, 95) and start hidden.
        labelHyperPhysical = new Label
        {
            Text = Strings.HyperPhysicalInputLabel,
            Location = new Point(20, 95),
            AutoSize = true,
            ForeColor = Color.White,
            BackColor = Color.Black,
            Visible = false
        };

        labelUltraPhysical = new Label
        {
            Text = Strings.UltraPhysicalInputLabel,
            Location = new Point(20, 95),
            AutoSize = true,
            ForeColor = Color.White,
            BackColor = Color.Black,
            Visible = false
        };

        // Is read-only, so the user cannot type here; only the attached mouse-down and lost-focus
        // handlers act on it. It shows the short unset text until something else assigns it.
        txtHyperPhysical = new NoSelectTextBox
        {
            Location = new Point(220, 83),
            Width = 110,
            ReadOnly = true,
            BackColor = Color.Black,
            ForeColor = Color.Gainsboro,
            BorderStyle = BorderStyle.FixedSingle,
            Text = Strings.HyperPhysicalUnsetShort,
            Visible = false
        };
        txtHyperPhysical.MouseDown += HyperPhysicalText_MouseDown;
        txtHyperPhysical.LostFocus += HyperPhysicalText_LostFocus;

        // The Ultra counterpart shares the Hyper box's position (220, 83) and starts hidden too.
        txtUltraPhysical = new NoSelectTextBox
        {
            Location = new Point(220, 83),
            Width = 110,
            ReadOnly = true,
            BackColor = Color.Black,
            ForeColor = Color.Gainsboro,
            BorderStyle = BorderStyle.FixedSingle,
            Text = Strings.UltraPhysicalUnsetShort,
            Visible = false
        };
        txtUltraPhysical.MouseDown += UltraPhysicalText_MouseDown;
        txtUltraPhysical.LostFocus += UltraPhysicalText_LostFocus;

        // Checked is set in the initializer, before the CheckedChanged handler is attached, so
        // building the form does not mark anything dirty.
        chkHsHud = new CheckBox
        {
            Text = Strings.HsHudLabel,
            Location = new Point(340, 60),
            AutoSize = true,
            ForeColor = Color.Violet,
            BackColor = Color.Black,
            Checked = false
        };
        // UpdateHudOptionsFromUi runs before the suppression check, so HUD options follow the
        // checkbox even when a profile switch or import sets it. Only MarkDirty is skipped in that
        // case.
        chkHsHud.CheckedChanged += (s, e) =>
        {
            UpdateHudOptionsFromUi();
            if (_suppressHsHudDirty)
            {
                // プロファイル切替・import/export 中の値反映では Save を灯さない。
                // ただし昇格トリガ等で未保存ドットが立っているなら Save だけは点灯させる。
                try { RefreshMainSaveButtonState(); } catch { }
                return;
            }
            MarkDirty();
        };

        chkHsRock = new CheckBox
        {
            Text = Strings.HsRockLabel,
            Location = new Point(430, 60),
            AutoSize = true,
            ForeColor = Color.Violet,
            BackColor = Color.Black
        };
        // Unlike chkHsHud, this handler has no _suppressHsHudDirty check, so every checked change
        // marks the form dirty, including changes made from code.
        chkHsRock.CheckedChanged += (s, e) =>
        {
            UpdateHudOptionsFromUi();
            MarkDirty();
        };

        chkHsTransparent = new CheckBox
        {
            Text = Strings.HsTransparentLabel,
            Location = new Point(340, 80),
            AutoSize = true,
            ForeColor = Color.Violet,
            BackColor = Color.Black
        };
        // Same pattern as chkHsRock: update the HUD options from the UI, then mark dirty with no
        // suppression check.
        chkHsTransparent.CheckedChanged += (s, e) =>
        {
            UpdateHudOptionsFromUi();
            MarkDirty();
        };

        chkHsText = new CheckBox
        {
            Text = Strings.HsTextLabel,
            Location = new Point(430, 80),
            AutoSize = true,
            ForeColor = Color.Violet,
            BackColor = Color.Black,
            Checked = false
        };
        // Checked = false is applied before this handler exists, so only later changes run
        // UpdateHudOptionsFromUi and MarkDirty.
        chkHsText.CheckedChanged += (s, e) =>
        {
            UpdateHudOptionsFromUi();
            MarkDirty();
        };

        // NumericUpDown keeps the value within 1 to 16 and starts at 5. This method never reads
        // the value; it only places the control beside the convert button.
        numTurboBulkCurrentTab = new NumericUpDown
        {
            Location = new Point(340, 102),
            Width = 52,
            Minimum = 1,
            Maximum = 16,
            Increment = 1,
            Value = 5,
            BackColor = Color.Black,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            TextAlign = HorizontalAlignment.Center
        };

        btnTurboBulkConvertCurrentTab = new Button
        {
            Text = Strings.TurboBulkConvertButtonText,
            Location = new Point(398, 100),
            Size = new Size(132, 24),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        btnTurboBulkConvertCurrentTab.FlatAppearance.BorderColor = Color.DimGray;
        // Fits the localized button text to the button's 132 px width. The last argument is passed
        // through unchanged.
        Localization.UiTextFit.SetTextFit(btnTurboBulkConvertCurrentTab, Strings.TurboBulkConvertButtonText, btnTurboBulkConvertCurrentTab.Width, 6);
        // The click reaches ApplyTurboBulkToCurrentTab with no arguments, so the target tab and
        // count come from that method, not from this wiring.
        btnTurboBulkConvertCurrentTab.Click += (s, e) => ApplyTurboBulkToCurrentTab();

        // The callout and hint labels start empty and hidden at y = 54 and y = 72. These positions
        // overlap the summary and key rows, so Visible decides what shows.
        labelTriggerCallout = new Label
        {
            Text = string.Empty,
            ForeColor = Color.Gainsboro,
            Font = new Font("Meiryo UI", 9),
            AutoSize = false,
            Location = new Point(20, 54),
            Size = new Size(200, 18),
            Visible = false
        };

        labelTriggerHint = new Label
        {
            Text = string.Empty,
            ForeColor = Color.Gainsboro,
            Font = new Font("Meiryo UI", 9),
            AutoSize = false,
            Location = new Point(20, 72),
            Size = new Size(200, 18),
            Visible = false
        };

        // Is 184x34 with TopLeft alignment, so the guide text may use two lines. It ends at x =
        // 854, just left of the first link button at x = 860.
        labelGuide = new Label
        {
            Text = Strings.GuideText,
            AutoSize = false,
            Size = new Size(184, 34),
            TextAlign = ContentAlignment.TopLeft,
            ForeColor = Color.White,
            BackColor = Color.Black,
            Location = new Point(670, 18)
        };

        labelProfile = new Label
        {
            Text = Strings.ProfileLabel,
            AutoSize = true,
            ForeColor = Color.White,
            BackColor = Color.Black,
            Location = new Point(540, 63)
        };

        // Starts with a single entry for the current profile, selected at index 0. No selection
        // handler is attached here.
        comboProfile = new ComboBox
        {
            Location = new Point(610, 59),
            Width = 140,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        comboProfile.Items.Add(Strings.ProfileCurrentItem);
        comboProfile.SelectedIndex = 0;

        btnImport = new Button
        {
            Text = Strings.ImportButtonText,
            Location = new Point(760, 58),
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        btnImport.FlatAppearance.BorderColor = Color.Gray;
        btnImport.Click += (s, e) => ImportProfileViaDialog();

        btnExport = new Button
        {
            Text = Strings.ExportButtonText,
            Location = new Point(845, 58),
            Size = new Size(80, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        btnExport.FlatAppearance.BorderColor = Color.Gray;
        btnExport.Click += (s, e) => ExportProfileViaDialog();

        // The two link buttons sit side by side, at x = 860 and x = 950, 90 px each.
        btnOfuse = new Button
        {
            Text = Strings.DonateOfuseButtonText,
            Size = new Size(90, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White,
            Location = new Point(860, 22)
        };
        btnOfuse.FlatAppearance.BorderColor = Color.Gray;
        btnOfuse.Click += (s, e) =>
        {
            // UseShellExecute lets the operating system open the address with its default handler.
            // Any exception from Process.Start is swallowed, so a failed launch leaves the click
            // with no visible effect.
            try { Process.Start(new ProcessStartInfo { FileName = "https://donate.example/ofuse", UseShellExecute = true }); } catch { }
        };

        btnKoFi = new Button
        {
            Text = Strings.DonateKoFiButtonText,
            Size = new Size(90, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.White,
            Location = new Point(950, 22)
        };
        btnKoFi.FlatAppearance.BorderColor = Color.Gray;
        btnKoFi.Click += (s, e) =>
        {
            // Uses the same shell launch as the other link button, and failures are ignored the
            // same way.
            try { Process.Start(new ProcessStartInfo { FileName = "https://donate.example/kofi", UseShellExecute = true }); } catch { }
        };

        btnHudReset = new Button
        {
            Text = Strings.HudResetButtonText,
            Location = new Point(950, 58),
            Size = new Size(90, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.Orange
        };
        btnHudReset.FlatAppearance.BorderColor = Color.Gray;
        // Orange text sets HUD reset apart from the gray-on-black buttons around it. The click
        // goes to BtnHudReset_Click.
        btnHudReset.Click += BtnHudReset_Click;

        btnKeyboardCleaningLock = new Button
        {
            Text = Strings.KeyboardCleaningLockButtonText,
            Location = new Point(930, 92),
            Size = new Size(110, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Black,
            ForeColor = Color.Gainsboro
        };
        btnKeyboardCleaningLock.FlatAppearance.BorderColor = Color.Gray;
        btnKeyboardCleaningLock.Click += (s, e) => ToggleKeyboardCleaningLock();
        // Runs right after the lock button is created so its first look reflects the current lock
        // state before the form is shown.
        UpdateKeyboardCleaningLockUi();

        // At this point the header controls exist but the footer buttons have not been created
        // yet.
        RefreshMainToolTips();

        // Controls earlier in the collection are drawn above later ones where bounds overlap. The
        // overlapping labels and pickers rely mostly on their Visible flags.
        headerPanel.Controls.Add(labelHeader);
        headerPanel.Controls.Add(btnModeNormal);
        headerPanel.Controls.Add(btnModeHyper);
        headerPanel.Controls.Add(btnModeUltra);
        headerPanel.Controls.Add(btnModeUltimate);
        headerPanel.Controls.Add(labelShiftSummaryTitle);
        headerPanel.Controls.Add(labelShiftSummary);
        headerPanel.Controls.Add(labelUltimateInfo);
        headerPanel.Controls.Add(labelTriggerCallout);
        headerPanel.Controls.Add(labelTriggerHint);
        headerPanel.Controls.Add(labelHyperKey);
        headerPanel.Controls.Add(comboHyperKey);
        headerPanel.Controls.Add(labelUltraKey);
        headerPanel.Controls.Add(comboUltraKey);
        headerPanel.Controls.Add(labelHyperPhysical);
        headerPanel.Controls.Add(txtHyperPhysical);
        headerPanel.Controls.Add(labelUltraPhysical);
        headerPanel.Controls.Add(txtUltraPhysical);
        headerPanel.Controls.Add(chkHsHud);
        headerPanel.Controls.Add(chkHsRock);
        headerPanel.Controls.Add(chkHsTransparent);
        headerPanel.Controls.Add(chkHsText);
        headerPanel.Controls.Add(numTurboBulkCurrentTab);
        headerPanel.Controls.Add(btnTurboBulkConvertCurrentTab);
        headerPanel.Controls.Add(labelGuide);
        headerPanel.Controls.Add(labelProfile);
        headerPanel.Controls.Add(comboProfile);
        headerPanel.Controls.Add(btnImport);
        headerPanel.Controls.Add(btnExport);
        headerPanel.Controls.Add(btnOfuse);
        headerPanel.Controls.Add(btnKoFi);
        headerPanel.Controls.Add(btnHudReset);
        headerPanel.Controls.Add(btnKeyboardCleaningLock);

        // Called once the logo label has been parented to the header panel.
        InitializeHeaderLogoBehavior();

        // Footer
        var footerPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 132,
            BackColor = Color.Black
        };

        // Status and pressed-key lines sit at y = 10 and y = 30 on the left, above the four
        // mapping labels.
        labelStatus = new Label
        {
            Text = Strings.StatusNormal,
            AutoSize = true,
            Location = new Point(20, 10),
            ForeColor = Color.White
        };

        labelPressed = new Label
        {
            Text = Strings.PressedPrefix + Strings.PressedNone,
            AutoSize = true,
            Location = new Point(20, 30),
            ForeColor = Color.White
        };

        // Every footer button except Save starts at (0, 0); the footer Resize handler below gives
        // them their real positions.
        btnPressedClean = new Button
        {
            Text = Strings.PressedCleanButtonText,
            Location = new Point(0, 0),
            Size = new Size(100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.DimGray
        };
        btnPressedClean.FlatAppearance.BorderColor = Color.DimGray;
        // Clicking the clean button calls ResetPressedInputState.
        btnPressedClean.Click += (s, e) => ResetPressedInputState();

        btnMainUndo = new Button
        {
            Text = Strings.MainUndoButtonText,
            Location = new Point(0, 0),
            Size = new Size(100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.White
        };
        btnMainUndo.FlatAppearance.BorderColor = Color.DimGray;
        btnMainUndo.Click += (s, e) => UndoMainEditHistory();

        btnMainRedo = new Button
        {
            Text = Strings.MainRedoButtonText,
            Location = new Point(0, 0),
            Size = new Size(100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.White
        };
        btnMainRedo.FlatAppearance.BorderColor = Color.DimGray;
        btnMainRedo.Click += (s, e) => RedoMainEditHistory();

        // The four mapping labels are spaced 18 px apart, at y = 50, 68, 86 and 104, each starting
        // with its "none" text.
        labelNormalMap = new Label
        {
            Text = Strings.NormalMapNone,
            AutoSize = true,
            Location = new Point(20, 50),
            ForeColor = Color.White
        };

        labelHyperMap = new Label
        {
            Text = Strings.HyperMapNone,
            AutoSize = true,
            Location = new Point(20, 68),
            ForeColor = Color.White
        };

        labelUltraMap = new Label
        {
            Text = Strings.UltraMapNone,
            AutoSize = true,
            Location = new Point(20, 86),
            ForeColor = Color.White
        };

        labelUltimateMap = new Label
        {
            Text = Strings.UltimateMapNone,
            AutoSize = true,
            Location = new Point(20, 104),
            ForeColor = Color.White
        };

        btnSettings = new Button
        {
            Text = Strings.SettingsButtonText,
            Location = new Point(0, 0),
            Size = new Size(100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.White
        };
        btnSettings.FlatAppearance.BorderColor = Color.DimGray;
        btnSettings.Click += (s, e) => ShowSettingsDialog();

        btnAbout = new Button
        {
            Text = Strings.AboutButtonText,
            Location = new Point(0, 0),
            Size = new Size(100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 45, 45),
            ForeColor = Color.White
        };
        btnAbout.FlatAppearance.BorderColor = Color.DimGray;
        btnAbout.Click += (s, e) => ShowAboutDialog();

        // Save has no Location. The Resize handler places it last on the second row, and LimeGreen
        // sets it apart from the dark gray buttons.
        btnSave = new Button
        {
            Text = Strings.SaveButtonText,
            Size = new Size(100, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.LimeGreen,
            ForeColor = Color.Black
        };
        btnSave.FlatAppearance.BorderColor = Color.LimeGreen;

        footerPanel.Controls.Add(labelStatus);
        footerPanel.Controls.Add(labelPressed);
        footerPanel.Controls.Add(btnPressedClean);
        footerPanel.Controls.Add(btnMainUndo);
        footerPanel.Controls.Add(btnMainRedo);
        footerPanel.Controls.Add(labelNormalMap);
        footerPanel.Controls.Add(labelHyperMap);
        footerPanel.Controls.Add(labelUltraMap);
        footerPanel.Controls.Add(labelUltimateMap);
        footerPanel.Controls.Add(btnSettings);
        footerPanel.Controls.Add(btnAbout);
        footerPanel.Controls.Add(btnSave);

        // Right-aligns two rows of three 100 px buttons with 10 px gaps and a 30 px right margin.
        // For a 1100 px footer, totalW = 100+10+100+10+100 = 320 and x2 = 1100-30-320 = 750,
        // giving undo 750, redo 860 and clean 970 (right edge 1070). Settings, About and Save take
        // the same x values at y = 64. A footer narrower than totalW + 30 makes x2 negative.
        footerPanel.Resize += (s, e) =>
        {
            int totalW = btnMainUndo.Width + 10 + btnMainRedo.Width + 10 + btnPressedClean.Width;
            int x2 = footerPanel.Width - 30 - totalW;
            btnMainUndo.Location = new Point(x2, 18);
            btnMainRedo.Location = new Point(btnMainUndo.Right + 10, 18);
            btnPressedClean.Location = new Point(btnMainRedo.Right + 10, 18);
            btnSettings.Location = new Point(x2, 64);
            btnAbout.Location = new Point(btnSettings.Right + 10, 64);
            btnSave.Location = new Point(btnAbout.Right + 10, 64);
        };

        btnSave.Click += (s, e) => SaveCurrentProfile();

        // Fills whatever space the docked header and footer leave.
        tabMain = new TabControlEx
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black
        };

        // tabMain was just created as a TabControlEx, so this match always succeeds. It yields a
        // typed variable for setting the strip colors.
        if (tabMain is TabControlEx nextUi)
        {
            nextUi.StripBackColor = Color.Black;
            nextUi.OuterBorderColor = Color.White;
            nextUi.SeparatorColor = Color.FromArgb(70, 70, 70);
        }
        var tab1 = new TabPage(Strings.DefaultTab1Title)
        {
            BackColor = Color.Black,
            ForeColor = Color.White
        };
        var tab2 = new TabPage(Strings.DefaultTab2Title)
        {
            BackColor = Color.Black,
            ForeColor = Color.White
        };

        // Each default page is built from its own row collection, and then Tag stores that same
        // collection so later code can reach a page's rows from the page itself.
        BuildViewTab(tab1, topRows);
        BuildViewTab(tab2, sideRows);

        tab1.Tag = topRows;
        tab2.Tag = sideRows;

        tabMain.TabPages.Add(tab1);
        tabMain.TabPages.Add(tab2);
        // Created after both default pages are in tabMain, with the count of tabs capped at 10.
        tabManager = new TabManager(tabMain, 2)
        {
            MaxTabCount = 10,
            EnabledTextColor = Color.White,
            AccentColor = Color.White
        };
        // These handlers are attached after the manager is constructed, so nothing raised during
        // construction reaches them.
        tabManager.TabsChanged += TabManager_TabsChanged;
        tabManager.TabAdded += TabManager_TabAdded;
        tabManager.TabRemoved += TabManager_TabRemoved;
        tabManager.TabMoved += TabManager_TabMoved;

        // On a tab switch, the newly selected page's button rows are reflowed first, and then a
        // border update for the current tab is scheduled.
        tabMain.SelectedIndexChanged += (s, e) =>
        {
            ReflowTabButtonRows(tabMain.SelectedTab);
            ScheduleCurrentTabBorderUpdate();
        };

        // A resize reflows the rows of every built tab, not just the selected one, so a later tab
        // switch finds rows already sized to the new width.
        tabMain.Resize += (s, e) =>
        {
            ReflowAllBuiltTabButtonRows();
        };

        tabMain.HandleCreated += (s, e) =>
        {
            // ハンドル作成直前の Resize は Begin/EndInvoke キューに積まれて捨てられるため、
            // ハンドルできたタイミングで必ず再整列しておく。
            BeginInvokeReflowAllBuiltTabButtonRows();
        };

        // One more queued reflow after the form first appears, when the final client size is
        // known.
        Shown += (s, e) => BeginInvokeReflowAllBuiltTabButtonRows();

        // Runs after the manager and all tab handlers are set up, so layouts are taken from the
        // two default pages now in tabMain.
        InitializeTabLayoutsFromCurrentTabs();

        // Docked controls are laid out from the end of the collection, so the header and footer,
        // added after tabMain, dock first. Fill then takes only the space left between them.
        Controls.Add(tabMain);
        Controls.Add(footerPanel);
        Controls.Add(headerPanel);
    }
}
