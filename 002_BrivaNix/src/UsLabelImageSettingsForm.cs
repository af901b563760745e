/*
 * Copies user-picked image and audio files into the active profile and maps stored
 * profile-relative asset paths back to absolute files, and provides a fixed-size dialog for
 * editing a label's image settings. The dialog keeps a working copy in Result and a normalized
 * baseline taken at construction. Every control change rebuilds a settings object from the
 * controls and sends it through PreviewChanged so a listener can show it live. Unsaved changes are
 * detected by comparing a string signature of that object with the baseline. Revert keeps one redo
 * snapshot; closing with unsaved changes asks first and, on Yes, resets Result to the baseline.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using NAudio.Wave;

namespace BrivaNix;

internal static class UsLabelAssetFileHelper
{
    /// <summary>
    /// Turns backslashes into forward slashes and strips leading slashes, so "\icons\a.png" becomes
    /// "icons/a.png"; null gives an empty string.
    /// </summary>
    internal static string NormalizeProfileRelPath(string? relPath)
        => (relPath ?? string.Empty).Replace('\\', '/').TrimStart('/');

    internal static string GetAbsoluteTargetPathForActiveProfile(string relPath)
    {
        var rel = NormalizeProfileRelPath(relPath);
        // Leading slashes are already gone, which matters because Path.Combine returns a rooted
        // second argument alone and would drop the profile directory.
        return Path.Combine(ProfileContext.ActiveProfileDir, rel.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Checks candidates in this order: the protection resolver's path, then the active profile,
    /// then the same relative path under the profiles root. Each is returned only if the file
    /// exists. Empty or whitespace input gives an empty string.
    /// </summary>
    internal static string ResolveExistingAbsoluteFromProfileRelative(string? relPath)
    {
        var rel = NormalizeProfileRelPath(relPath ?? string.Empty);
        if (string.IsNullOrWhiteSpace(rel))
            return string.Empty;

        var preferred = LuxuryCreatorProtection.TryResolveAssetAbsoluteForCurrentProfile(rel);
        if (!string.IsNullOrWhiteSpace(preferred) && File.Exists(preferred))
            return preferred;

        var activeProfile = GetAbsoluteTargetPathForActiveProfile(rel);
        if (File.Exists(activeProfile)) return activeProfile;
        var profilesRoot = Path.Combine(AppPaths.ProfilesDir, rel.Replace('/', Path.DirectorySeparatorChar));
        if (File.Exists(profilesRoot)) return profilesRoot;
        // When no candidate exists, the active-profile path is still returned, so callers get a
        // target path rather than an empty string.
        return activeProfile;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_'. If the result is empty
    /// or whitespace, "asset" is returned instead.
    /// </summary>
    internal static string SanitizeFileName(string name)
    {
        if (name is null) name = string.Empty;
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        return string.IsNullOrWhiteSpace(name) ? "asset" : name;
    }

    /// <summary>
    /// Copies the image into icons/hud under the active profile with a millisecond timestamp name.
    /// It keeps the source extension lowercased (".PNG" becomes ".png") and uses ".png" when there
    /// is none. Returns the forward-slash relative path that ImageRelPath stores.
    /// </summary>
    internal static string ImportImageToProfile(string srcAbs)
    {
        var ext = (Path.GetExtension(srcAbs) ?? ".png").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
        // Path.Combine inserts platform separators; Replace turns them back into '/' for the
        // stored form.
        var targetRel = Path.Combine("icons", "hud", $"hs_label_image_{DateTime.Now:yyyyMMdd_HHmmss_fff}{ext}").Replace('\\', '/');
        var targetAbs = GetAbsoluteTargetPathForActiveProfile(targetRel);
        // File.Copy does not create folders, so icons/hud is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(targetAbs) ?? ProfileContext.ActiveProfileDir);
        // Overwrite means two imports in the same millisecond with the same extension replace each
        // other.
        File.Copy(srcAbs, targetAbs, overwrite: true);
        return targetRel;
    }

    /// <summary>
    /// Same naming scheme as images, but the target always ends in .wav whatever the source format.
    /// </summary>
    internal static string ImportAudioToProfileWav(string srcAbs)
    {
        var targetRel = Path.Combine("icons", "hud", $"hs_label_sound_{DateTime.Now:yyyyMMdd_HHmmss_fff}.wav").Replace('\\', '/');
        var targetAbs = GetAbsoluteTargetPathForActiveProfile(targetRel);
        Directory.CreateDirectory(Path.GetDirectoryName(targetAbs) ?? ProfileContext.ActiveProfileDir);
        CopyOrConvertImportedAudioToWav(srcAbs, targetAbs);
        return targetRel;
    }

    /// <summary>
    /// The extension is lowercased, so ".MP3" also matches. A .wav is copied as is; an .mp3 is
    /// decoded through MediaFoundationReader and written as 16-bit WAV. Anything else throws
    /// InvalidOperationException after the target folder has already been created.
    /// </summary>
    private static void CopyOrConvertImportedAudioToWav(string srcAbs, string dstAbs)
    {
        var ext = (Path.GetExtension(srcAbs) ?? string.Empty).Trim().ToLowerInvariant();
        if (ext == ".wav")
        {
            File.Copy(srcAbs, dstAbs, overwrite: true);
            return;
        }
        if (ext == ".mp3")
        {
            using var reader = new NAudio.Wave.MediaFoundationReader(srcAbs);
            NAudio.Wave.WaveFileWriter.CreateWaveFile16(dstAbs, reader.ToSampleProvider());
            return;
        }
        throw new InvalidOperationException("Unsupported audio format.");
    }
}

internal sealed class UsLabelImageSettingsForm : Form
{
    /// <summary>
    /// Normalized snapshot taken at open; the target of Revert and the reference for the dirty
    /// check. It is never reassigned.
    /// </summary>
    private readonly UsLabelAssetSettings _baseline;
    /// <summary>
    /// Single-level redo state, set by Revert and Clear. Redo does not reset it, so pressing Redo
    /// again reapplies the same state.
    /// </summary>
    private UsLabelAssetSettings? _redoSnapshot;
    /// <summary>
    /// Set just before a button calls Close, so FormClosing skips a second unsaved-changes prompt.
    /// </summary>
    private bool _suppressClosePrompt;

    private readonly CheckBox _chkShowText;
    private readonly CheckBox _chkFitToHud;
    private readonly CheckBox _chkScaleWithHud;
    private readonly NumericUpDown _numOpacity;
    private readonly NumericUpDown _numScale;
    private readonly TextBox _txtPath;
    private readonly Button _btnChoose;
    private readonly Button _btnClear;
    private readonly Button _btnScaleDown;
    private readonly Button _btnScaleUp;
    private readonly Button _btnRevert;
    private readonly Button _btnRedo;
    private readonly Button _btnOk;
    private readonly Button _btnCancel;

    /// <summary>
    /// Holds the live image path and the sound fields. Opacity, scale and checkbox values stay only
    /// in the controls until CommitAndClose copies them in.
    /// </summary>
    public UsLabelAssetSettings Result { get; private set; }
    /// <summary>
    /// Each raise passes a newly built settings object. Exceptions thrown by handlers are swallowed
    /// in RaisePreviewChanged.
    /// </summary>
    public event Action<UsLabelAssetSettings>? PreviewChanged;

    public UsLabelImageSettingsForm(UsLabelAssetSettings current)
    {
        // Works on a clone of the passed settings, or on defaults when null is passed.
        Result = current?.Clone() ?? UsLabelAssetSettings.CreateDefault();
        Result.ImageRelPath ??= string.Empty;
        // ImageEnabled is derived from whether a path is set, not taken from the input.
        Result.ImageEnabled = !string.IsNullOrWhiteSpace(Result.ImageRelPath);
        // Zero or negative becomes 100; other values are clamped to 5..100, so 150 becomes 100 and
        // 3 becomes 5.
        Result.ImageOpacityPercent = Result.ImageOpacityPercent <= 0 ? 100 : Math.Max(5, Math.Min(100, Result.ImageOpacityPercent));
        // Same rule for scale within 10..400: 0 becomes 100 and 8 becomes 10.
        Result.ImageScalePercent = Result.ImageScalePercent <= 0 ? 100 : Math.Max(10, Math.Min(400, Result.ImageScalePercent));
        // The baseline is taken after normalization, so out-of-range input alone does not make the
        // dialog dirty.
        _baseline = Result.Clone();

        Text = Strings.HsDisplayNamesImageSettingsTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ShowIcon = false;
        BackColor = Color.Black;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(560, 300);
        // Equal minimum and maximum sizes lock the window size.
        MinimumSize = new Size(576, 339);
        MaximumSize = new Size(576, 339);
        // Handles closes that bypass the buttons, such as the title-bar close.
        FormClosing += UsLabelImageSettingsForm_FormClosing;

        var lblFile = new Label { Text = Strings.HsDisplayNamesImageFile, Location = new Point(16, 18), Size = new Size(100, 24) };
        _txtPath = new TextBox { Location = new Point(120, 16), Size = new Size(330, 28), ReadOnly = true, BackColor = Color.FromArgb(35,35,35), ForeColor = Color.Gainsboro, Text = string.IsNullOrWhiteSpace(Result.ImageRelPath) ? Strings.HudSettingsLuxuryImageNone : Result.ImageRelPath };
        _btnChoose = MakeButton(Strings.HsDisplayNamesChoose, 458, 14, 86, (_,__) => ChooseImage());

        var lblOpacity = new Label { Text = Strings.HsDisplayNamesImageOpacity, Location = new Point(16, 62), Size = new Size(110, 24) };
        // The value is clamped before assignment because NumericUpDown throws
        // ArgumentOutOfRangeException outside Minimum..Maximum.
        _numOpacity = new NumericUpDown { Location = new Point(130, 60), Size = new Size(90, 28), Minimum = 5, Maximum = 100, Value = Math.Max(5, Math.Min(100, Result.ImageOpacityPercent <= 0 ? 100 : Result.ImageOpacityPercent)), BackColor = Color.FromArgb(35,35,35), ForeColor = Color.White };
        _numOpacity.ValueChanged += (_,__) => RaisePreviewChanged();
        AttachDirectNumericCommit(_numOpacity, RaisePreviewChanged);
        var lblOpacityNote = new Label { Text = Strings.HsDisplayNamesImageTransparencyNote, Location = new Point(236, 62), Size = new Size(300, 24), ForeColor = Color.DarkGray, BackColor = Color.Black };

        _chkShowText = new CheckBox { Text = Strings.HsDisplayNamesShowStandardText, Location = new Point(16, 102), Size = new Size(220, 24), Checked = Result.ShowText, ForeColor = Color.Gainsboro, BackColor = Color.Black };
        _chkFitToHud = new CheckBox { Text = Strings.HsDisplayNamesImageFitToHud, Location = new Point(16, 132), Size = new Size(210, 24), Checked = Result.ImageFitToHud, ForeColor = Color.Gainsboro, BackColor = Color.Black };
        _chkScaleWithHud = new CheckBox { Text = Strings.HsDisplayNamesImageScaleWithHud, Location = new Point(236, 132), Size = new Size(190, 24), Checked = Result.ImageScaleWithHud, ForeColor = Color.Gainsboro, BackColor = Color.Black };
        _chkShowText.CheckedChanged += (_,__) => RaisePreviewChanged();
        // Fit-to-HUD also toggles the scale controls, so the enabled states refresh before the
        // preview.
        _chkFitToHud.CheckedChanged += (_,__) => { RefreshUiState(); RaisePreviewChanged(); };
        _chkScaleWithHud.CheckedChanged += (_,__) => RaisePreviewChanged();

        var lblScale = new Label { Text = Strings.HsDisplayNamesImageScalePercent, Location = new Point(16, 166), Size = new Size(110, 24) };
        _numScale = new NumericUpDown { Location = new Point(130, 164), Size = new Size(90, 28), Minimum = 10, Maximum = 400, Value = Math.Max(10, Math.Min(400, Result.ImageScalePercent <= 0 ? 100 : Result.ImageScalePercent)), BackColor = Color.FromArgb(35,35,35), ForeColor = Color.White };
        _numScale.ValueChanged += (_,__) => RaisePreviewChanged();
        AttachDirectNumericCommit(_numScale, RaisePreviewChanged);
        _btnScaleDown = MakeButton("-10", 228, 162, 56, (_,__) => AdjustScale(-10));
        _btnScaleUp = MakeButton("+10", 290, 162, 56, (_,__) => AdjustScale(10));
        var lblScaleNote = new Label { Text = Strings.HsDisplayNamesImageScaleNote, Location = new Point(16, 198), Size = new Size(528, 34), ForeColor = Color.DarkGray, BackColor = Color.Black };

        _btnClear = MakeButton(Strings.HsDisplayNamesClear, 16, 248, 86, (_,__) => ClearImage());
        _btnRevert = MakeButton(Strings.HsDisplayNamesRevert, 108, 248, 110, (_,__) => RevertChanges());
        _btnRedo = MakeButton(Strings.MainRedoButtonText, 224, 248, 110, (_,__) => RedoChanges());
        _btnOk = MakeButton(Strings.HsDisplayNamesOk, 366, 248, 86, (_,__) => CommitAndClose());
        _btnCancel = MakeButton(Strings.SettingsClose, 458, 248, 86, (_,__) => TryCloseFromButton());

        Controls.AddRange(new Control[]
        {
            lblFile, _txtPath, _btnChoose,
            lblOpacity, _numOpacity, lblOpacityNote,
            _chkShowText, _chkFitToHud, _chkScaleWithHud,
            lblScale, _numScale, _btnScaleDown, _btnScaleUp, lblScaleNote,
            _btnClear, _btnRevert, _btnRedo, _btnOk, _btnCancel
        });

        // Must run after every control exists, since both calls read the controls through
        // BuildPreviewFromControls and RefreshUiState.
        RefreshUiState();
        UpdateDirtyState();
        // The first preview goes out on Shown, so handlers subscribed after construction still
        // receive the starting state.
        Shown += (_,__) => RaisePreviewChanged();
    }

    /// <summary>
    /// Applies typed text on Enter and on Leave. Enter also marks the key as handled so it goes no
    /// further, then runs the callback with its errors swallowed. Leave only commits; any resulting
    /// ValueChanged raises the preview anyway.
    /// </summary>
    private void AttachDirectNumericCommit(NumericUpDown nud, Action onCommitted)
    {
        nud.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            CommitNumericEditor(nud);
            e.SuppressKeyPress = true;
            e.Handled = true;
            try { onCommitted(); } catch { }
        };

        nud.Leave += (_, __) => CommitNumericEditor(nud);
    }

    /// <summary>
    /// Empty text sets Minimum. Otherwise the text is parsed in the current culture, then the
    /// invariant culture. Unparsable text keeps the current Value. The result is clamped, so typing
    /// "450" into scale gives 400. Any exception is swallowed.
    /// </summary>
    private static void CommitNumericEditor(NumericUpDown nud)
    {
        try
        {
            var txt = (nud.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(txt))
            {
                nud.Value = nud.Minimum;
                return;
            }

            decimal parsed;
            if (!decimal.TryParse(txt, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out parsed))
            {
                if (!decimal.TryParse(txt, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                {
                    parsed = nud.Value;
                }
            }

            if (parsed < nud.Minimum) parsed = nud.Minimum;
            if (parsed > nud.Maximum) parsed = nud.Maximum;

            nud.Value = parsed;
        }
        catch { }
    }

    /// <summary>
    /// Joins the image fields and ShowText with '|', writing bools as 1 or 0. Transparency and
    /// sound fields are left out, so they never count toward dirtiness.
    /// </summary>
    private static string BuildAssetSignature(UsLabelAssetSettings? asset)
    {
        return $"{(asset!.ShowText ? 1 : 0)}|{(asset.ImageEnabled ? 1 : 0)}|{asset.ImageRelPath}|{asset.ImageOpacityPercent}|{(asset.ImageFitToHud ? 1 : 0)}|{(asset.ImageScaleWithHud ? 1 : 0)}|{asset.ImageScalePercent}";
    }

    /// <summary>
    /// Any failure while building the signature is treated as not dirty.
    /// </summary>
    private bool IsDirty()
    {
        try
        {
            var current = BuildPreviewFromControls();
            return !string.Equals(BuildAssetSignature(current), BuildAssetSignature(_baseline), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    private void UpdateDirtyState()
    {
        var dirty = IsDirty();
        // The title gets a trailing " *" while unsaved changes exist.
        Text = dirty ? Strings.HsDisplayNamesImageSettingsTitle + " *" : Strings.HsDisplayNamesImageSettingsTitle;
        _btnRevert.Enabled = dirty;
        _btnRedo.Enabled = _redoSnapshot is not null;
        _btnRedo.BackColor = _btnRedo.Enabled
            ? Color.FromArgb(90, 90, 90)
            : Color.FromArgb(45, 45, 45);
    }

    /// <summary>
    /// Copies a state into Result and every control. Setting a control can fire its change handler,
    /// so listeners may see intermediate previews before the final one raised here.
    /// </summary>
    private void ApplyState(UsLabelAssetSettings? state, bool raisePreview)
    {
        Result = state?.Clone() ?? UsLabelAssetSettings.CreateDefault();
        _txtPath.Text = string.IsNullOrWhiteSpace(Result.ImageRelPath) ? Strings.HudSettingsLuxuryImageNone : Result.ImageRelPath;
        _chkShowText.Checked = Result.ShowText;
        _chkFitToHud.Checked = Result.ImageFitToHud;
        _chkScaleWithHud.Checked = Result.ImageScaleWithHud;
        // Clamped again because assigning an out-of-range Value to a NumericUpDown throws.
        _numOpacity.Value = Math.Max(5, Math.Min(100, Result.ImageOpacityPercent <= 0 ? 100 : Result.ImageOpacityPercent));
        _numScale.Value = Math.Max(10, Math.Min(400, Result.ImageScalePercent <= 0 ? 100 : Result.ImageScalePercent));
        RefreshUiState();
        UpdateDirtyState();
        if (raisePreview)
            RaisePreviewChanged();
    }

    /// <summary>
    /// Captured from the controls rather than Result, so unsaved numeric and checkbox edits are
    /// kept. On failure it becomes null, which disables Redo.
    /// </summary>
    private void CaptureRedoSnapshot()
    {
        try { _redoSnapshot = BuildPreviewFromControls().Clone(); }
        catch { _redoSnapshot = null; }
    }

    /// <summary>
    /// The snapshot is taken before restoring, so Redo can bring back the values that were on
    /// screen before the revert.
    /// </summary>
    private void RevertChanges()
    {
        CaptureRedoSnapshot();
        ApplyState(_baseline, true);
    }

    private void RedoChanges()
    {
        if (_redoSnapshot is null) return;
        ApplyState(_redoSnapshot, true);
    }

    /// <summary>
    /// Clear is enabled only while a path is set. Fit-to-HUD disables the scale checkbox, field and
    /// step buttons. The null checks let this run even when some controls are not yet assigned.
    /// </summary>
    private void RefreshUiState()
    {
        var enabled = !string.IsNullOrWhiteSpace(Result.ImageRelPath);
        var fit = _chkFitToHud?.Checked == true;
        _btnClear.Enabled = enabled;
        if (_chkScaleWithHud is not null) _chkScaleWithHud.Enabled = !fit;
        if (_numScale is not null) _numScale.Enabled = !fit;
        if (_btnScaleDown is not null) _btnScaleDown.Enabled = !fit;
        if (_btnScaleUp is not null) _btnScaleUp.Enabled = !fit;
    }

    private Button MakeButton(string text, int x, int y, int w, EventHandler onClick)
    {
        var btn = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(45,45,45), ForeColor = Color.White };
        btn.FlatAppearance.BorderColor = Color.DimGray;
        btn.Click += onClick;
        return btn;
    }

    /// <summary>
    /// Image fields come from the controls; the path and sound fields come from Result.
    /// Transparency is always reset to 100 with no key.
    /// </summary>
    private UsLabelAssetSettings BuildPreviewFromControls() => new UsLabelAssetSettings
    {
        ShowText = _chkShowText.Checked,
        ImageEnabled = !string.IsNullOrWhiteSpace(Result.ImageRelPath),
        ImageRelPath = Result.ImageRelPath ?? string.Empty,
        ImageOpacityPercent = (int)_numOpacity.Value,
        ImageFitToHud = _chkFitToHud.Checked,
        ImageScaleWithHud = _chkScaleWithHud.Checked,
        ImageScalePercent = (int)_numScale.Value,
        TransparencyCorrectionPercent = 100,
        TransparencyKeyArgb = null,
        SoundEnabled = Result.SoundEnabled,
        SoundRelPath = Result.SoundRelPath ?? string.Empty,
        SoundOptions = Result.SoundOptions ?? HudLuxuryChallengerModeSoundSettings.CreateDefault()
    };

    /// <summary>
    /// Steps the scale and clamps it, so 395 + 10 gives 400. Setting Value raises ValueChanged,
    /// which sends a preview.
    /// </summary>
    private void AdjustScale(int delta)
    {
        try
        {
            var next = (int)_numScale.Value + delta;
            if (next < (int)_numScale.Minimum) next = (int)_numScale.Minimum;
            if (next > (int)_numScale.Maximum) next = (int)_numScale.Maximum;
            _numScale.Value = next;
        }
        catch { }
    }

    /// <summary>
    /// Refreshes the enabled states and dirty marker before notifying, so the UI matches the state
    /// being sent.
    /// </summary>
    private void RaisePreviewChanged()
    {
        RefreshUiState();
        UpdateDirtyState();
        try { PreviewChanged?.Invoke(BuildPreviewFromControls()); } catch { }
    }

    /// <summary>
    /// Starts in the active profile folder if it exists, else in the settings root.
    /// </summary>
    private void ChooseImage()
    {
        using var dlg = new OpenFileDialog
        {
            Title = Strings.HsDisplayNamesImageSettingsTitle,
            Filter = Strings.HsDisplayNamesImageDialogFilter,
            InitialDirectory = Directory.Exists(ProfileContext.ActiveProfileDir) ? ProfileContext.ActiveProfileDir : AppPaths.SettingsRoot
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            // The file is copied into the profile at once, so it stays on disk even if the dialog
            // is later cancelled. An import error shows a warning and leaves Result unchanged.
            var imported = UsLabelAssetFileHelper.ImportImageToProfile(dlg.FileName);
            Result.ImageRelPath = imported;
            _txtPath.Text = string.IsNullOrWhiteSpace(imported) ? Strings.HudSettingsLuxuryImageNone : imported;
            RefreshUiState();
            RaisePreviewChanged();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Strings.ProfileImportErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Only empties the stored path; the imported file stays on disk.
    /// </summary>
    private void ClearImage()
    {
        CaptureRedoSnapshot();
        Result.ImageRelPath = string.Empty;
        _txtPath.Text = Strings.HudSettingsLuxuryImageNone;
        RefreshUiState();
        RaisePreviewChanged();
    }

    /// <summary>
    /// Pending typed text is committed first so it is included. The suppress flag is set before
    /// Close so FormClosing does not prompt.
    /// </summary>
    private void CommitAndClose()
    {
        CommitNumericEditor(_numOpacity);
        CommitNumericEditor(_numScale);
        Result = BuildPreviewFromControls();
        Result.ImageEnabled = !string.IsNullOrWhiteSpace(Result.ImageRelPath);
        _suppressClosePrompt = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Stops WAV previews, then asks only if there are unsaved changes. Yes discards them by
    /// restoring the baseline into Result; No keeps the dialog open.
    /// </summary>
    private void TryCloseFromButton()
    {
        CommitNumericEditor(_numOpacity);
        CommitNumericEditor(_numScale);
        try { HyperHudForm.StopAdjustedWavPreviewAll(); } catch { }

        if (!_suppressClosePrompt && IsDirty())
        {
            var result = ShowUnsavedWarning(Strings.HsDisplayNamesImageUnsavedWarning, Strings.HsDisplayNamesImageSettingsTitle);
            if (result != DialogResult.Yes)
                return;
            Result = _baseline.Clone();
        }

        _suppressClosePrompt = true;
        DialogResult = DialogResult.Cancel;
        Close();
    }
    /// <summary>
    /// Brings the dialog forward and makes it topmost while the box is shown so the prompt is not
    /// hidden, then restores TopMost. If that fails, it falls back to a box with no owner.
    /// </summary>
    private DialogResult ShowUnsavedWarning(string message, string title)
    {
        try
        {
            BringToFront();
            Activate();

            var wasTopMost = TopMost;
            TopMost = true;
            try
            {
                return MessageBox.Show(this, message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            }
            finally
            {
                TopMost = wasTopMost;
            }
        }
        catch
        {
            return MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// Covers closes not started by a button. Answering No cancels the close; Yes resets Result to
    /// the baseline.
    /// </summary>
    private void UsLabelImageSettingsForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        CommitNumericEditor(_numOpacity);
        CommitNumericEditor(_numScale);
        try { HyperHudForm.StopAdjustedWavPreviewAll(); } catch { }
        if (_suppressClosePrompt || !IsDirty()) return;
        if (ShowUnsavedWarning(Strings.HsDisplayNamesImageUnsavedWarning, Strings.HsDisplayNamesImageSettingsTitle) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        Result = _baseline.Clone();
    }
}
