using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using static BrivaNix.DarkDialogControls;

namespace BrivaNix;

/// <summary>
/// Output route of every sound the app plays: backend, device and master volume. OK writes them
/// into the settings it was given; Cancel leaves them alone.
/// </summary>
internal sealed class AudioOutputSettingsForm : Form
{
    /// <summary>
    /// Play, Stop and form close all use this key, so only the test tone is stopped.
    /// </summary>
    private const string TestBusyKey = "audio_output_settings_test";

    private readonly MainSettings _settings;
    private readonly ComboBox _comboBackend;
    private readonly ComboBox _comboDevice;
    private readonly NumericUpDown _numMasterVolume;

    public AudioOutputSettingsForm(MainSettings settings)
    {
        // With no settings given, OK writes into an object no one else holds.
        _settings = settings ?? new MainSettings();

        ApplyDialogStyle(this, Strings.AudioOutputSettingsTitle, 10f, new Size(520, 250));

        var lblHint = new Label { Location = new Point(16, 12), Size = new Size(488, 40), Text = Strings.AudioOutputHint, ForeColor = Color.Silver };

        var lblBackend = new Label { Location = new Point(16, 64), Size = new Size(150, 24), Text = Strings.AudioOutputPlaybackBackendLabel };
        _comboBackend = new ComboBox
        {
            Location = new Point(170, 60),
            Size = new Size(200, 28),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro
        };
        // Only the backend that NormalizeBackend can return is offered.
        _comboBackend.Items.Add(new UscAudioOutputDeviceOption(UscAudioOutputHelper.BackendDirectSound, Strings.AudioOutputPlaybackBackendDirectSound));
        // Selected before RefreshDevices runs, since the device list depends on the selected
        // backend.
        _comboBackend.SelectedIndex = 0;

        var lblDevice = new Label { Location = new Point(16, 100), Size = new Size(150, 24), Text = Strings.AudioOutputDeviceLabel };
        _comboDevice = new ComboBox
        {
            Location = new Point(170, 96),
            Size = new Size(240, 28),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro
        };
        var btnRefresh = MakeButton(Strings.AudioOutputRefreshButton, new Point(418, 95), new Size(86, 30));
        // The current choice is kept when that device is still listed.
        btnRefresh.Click += (_, __) => RefreshDevices((_comboDevice.SelectedItem as UscAudioOutputDeviceOption)?.Key);

        var lblVolume = new Label { Location = new Point(16, 136), Size = new Size(150, 24), Text = Strings.AudioOutputMasterVolumeLabel };
        _numMasterVolume = new NumericUpDown
        {
            Location = new Point(170, 134),
            Size = new Size(80, 26),
            Minimum = 1,
            Maximum = 400,
            Value = UscAudioOutputHelper.NormalizeMasterVolumePercent(_settings.AudioMasterVolumePercent),
            BackColor = Color.FromArgb(35, 35, 35),
            ForeColor = Color.Gainsboro
        };
        var lblVolumeHint = new Label { Location = new Point(258, 136), Size = new Size(246, 24), Text = Strings.AudioOutputMasterVolumeHint, ForeColor = Color.Silver };

        var btnTest = MakeButton(Strings.AudioOutputTestButton, new Point(16, 176), new Size(120, 30));
        btnTest.Click += (_, __) => PlayTestTone();
        var btnStop = MakeButton(Strings.AudioOutputStopButton, new Point(142, 176), new Size(90, 30));
        btnStop.Click += (_, __) => HudAudioEngine.StopByKey(TestBusyKey);

        var btnOk = MakeButton(Strings.Ok, new Point(298, 208), new Size(100, 32));
        btnOk.Click += (_, __) =>
        {
            // Settings change only here; both keys are normalized once more before they are
            // stored.
            _settings.AudioPlaybackBackend = SelectedBackend();
            _settings.AudioOutputDeviceKey = SelectedDeviceKey();
            _settings.AudioMasterVolumePercent = (int)_numMasterVolume.Value;
            DialogResult = DialogResult.OK;
            Close();
        };
        var btnCancel = MakeButton(Strings.Cancel, new Point(404, 208), new Size(100, 32));
        // Cancel closes through DialogResult without touching the settings.
        btnCancel.DialogResult = DialogResult.Cancel;
        AcceptButton = btnOk;
        CancelButton = btnCancel;

        Controls.AddRange(new Control[] { lblHint, lblBackend, _comboBackend, lblDevice, _comboDevice, btnRefresh, lblVolume, _numMasterVolume, lblVolumeHint, btnTest, btnStop, btnOk, btnCancel });

        // Runs after the backend is selected, so the stored device is looked up in that backend's
        // list.
        RefreshDevices(_settings.AudioOutputDeviceKey);
        // The test tone stops however the dialog closes: OK, Cancel or the window's close box.
        FormClosed += (_, __) => HudAudioEngine.StopByKey(TestBusyKey);
    }


    private string SelectedBackend()
    {
        return UscAudioOutputHelper.NormalizeBackend((_comboBackend.SelectedItem as UscAudioOutputDeviceOption)?.Key);
    }

    private string SelectedDeviceKey()
    {
        return UscAudioOutputHelper.NormalizeOutputDeviceKey((_comboDevice.SelectedItem as UscAudioOutputDeviceOption)?.Key);
    }

    /// <summary>
    /// Lists the devices of the backend and selects <paramref name="key"/>; a device that is gone
    /// falls back to the default device (the first entry).
    /// </summary>
    private void RefreshDevices(string key)
    {
        string wanted = UscAudioOutputHelper.NormalizeOutputDeviceKey(key);
        // EndUpdate sits in finally so the combo box draws again even when enumeration throws.
        _comboDevice.BeginUpdate();
        try
        {
            _comboDevice.Items.Clear();
            foreach (var d in UscAudioOutputHelper.EnumerateOutputDevices(SelectedBackend()))
                _comboDevice.Items.Add(d);
            var match = _comboDevice.Items.OfType<UscAudioOutputDeviceOption>()
                .FirstOrDefault(d => string.Equals(d.Key, wanted, StringComparison.OrdinalIgnoreCase));
            // Matching ignores case; with an empty list nothing is selected and the device key
            // passed on is null.
            if (match != null) _comboDevice.SelectedItem = match;
            else if (_comboDevice.Items.Count > 0) _comboDevice.SelectedIndex = 0;
        }
        finally
        {
            _comboDevice.EndUpdate();
        }
    }

    /// <summary>
    /// Plays the test tone through the route chosen in this dialog, before it is stored.
    /// </summary>
    private void PlayTestTone()
    {
        try
        {
            // A throwaway MainSettings carries the unsaved choices, so testing never changes
            // _settings.
            var route = new MainSettings
            {
                AudioPlaybackBackend = SelectedBackend(),
                AudioOutputDeviceKey = SelectedDeviceKey(),
                AudioMasterVolumePercent = (int)_numMasterVolume.Value
            };
            string path = UscAudioOutputHelper.EnsureTestToneWavPath();
            var options = UscAudioOutputHelper.ApplyGlobalOutputSettings(new HudAudioPlaybackOptions(), route);
            HudAudioEngine.PlayWav(path, HudAudioPlaybackBehavior.Restart, TestBusyKey, options);
        }
        catch (Exception ex)
        {
            // A failed test is only logged; the dialog stays open.
            try { AppLogger.Warn("AudioOutput test failed: " + ex.Message); } catch { }
        }
    }
}
