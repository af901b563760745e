using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using NAudio.Wave;

namespace BrivaNix;

/// <summary>
/// Borderless top-most overlay that shows the current layer (Normal/Hyper/Ultra/Ultimate) in its
/// colours, the trigger key and the last mapped action. Ultimate can be drawn in the luxury style
/// of the profile's challenger config (luxury_challenger.json).
/// </summary>
internal sealed class HyperHudForm : Form
{
    /// <summary>
    /// The default size is also the base height for label image scaling.
    /// </summary>
    private static readonly Size DefaultHudSize = new Size(360, 90);
    /// <summary>
    /// Pixels of exactly this near-black colour become see-through in TransparentMode. It differs
    /// from Color.Black, so the black backdrop stays opaque in normal mode.
    /// </summary>
    private static readonly Color TransparentKeyColor = Color.FromArgb(255, 1, 0, 1);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };

    private Color _idleColor, _activeColor, _ultraColor, _ultimateColor, _idleTextColor, _activeTextColor;
    private int _idleOpacityPercent, _activeOpacityPercent;
    private bool _ultimateLuxuryEnabled, _luxuryOutline = true, _luxuryGlow = true, _luxuryDoubleBorder = true, _luxuryChallengerEnabled, _luxuryImageEnabled;
    private int _luxuryStrength = 3, _luxuryUltimateBgOpacityPercent = 100;
    private string _luxuryImagePath = "", _luxuryImagePreviewPath;

    private Keys? _hyperKey, _ultraKey;
    private bool _hyperPressed, _ultraPressed;
    private HudSettingsForm.HudPreviewMode? _previewMode;
    private string _lastActionText = "";
    private string _usLabelPreviewText;
    private UsLabelAssetSettings _usLabelAsset;
    private string _toastText;
    private DateTime _toastUntilUtc;

    private HudLuxuryChallengerConfig _challenger;
    private string _challengerSource;
    private DateTime _challengerStamp;
    private HudStandardSoundConfig _standardSound;
    private DateTime _standardSoundStamp;
    private DateTime _standardSoundLastUtc = DateTime.MinValue;
    private DateTime _challengerSoundLastUtc = DateTime.MinValue;
    private readonly Dictionary<string, DateTime> _challengerSoundEventLastUtc = new();

    private string _imageCachePath;
    private Image _imageCache;

    private readonly System.Windows.Forms.Timer _pollTimer;
    private Point _dragStartCursor;
    private Rectangle _dragStartBounds;
    private bool _dragging, _resizing;
    private const int ResizeGrip = 12;

    private static int _previewSerial;

    public HyperHudForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        MinimumSize = new Size(80, 30);
        BackColor = Color.Black;
        ResetToDefaults();

        var menu = new ContextMenuStrip();
        menu.Items.Add(Strings.HudMenuIdleColor, null, (_, __) => PickColor(IdleColor, c => IdleColor = c));
        menu.Items.Add(Strings.HudMenuActiveColor, null, (_, __) => PickColor(ActiveColor, c => ActiveColor = c));
        menu.Items.Add(Strings.HudMenuTextColor, null, (_, __) => PickColor(TextColor, c => TextColor = c));
        menu.Items.Add(Strings.HudMenuOpacity, null, (_, __) => ShowOpacityDialog());
        ContextMenuStrip = menu;

        // The poll shows the theme editor's saves and ends toasts without any call from outside.
        _pollTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _pollTimer.Tick += (_, __) => OnPollTick();
        _pollTimer.Start();
    }

    /// <summary>The main window; dialogs opened from the HUD menu are owned by it.</summary>
    public Form MainOwnerForm { get; set; }

    /// <summary>
    /// Showing the HUD does not take focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    public Color IdleColor { get => _idleColor; set { _idleColor = value; ApplyVisualState(); } }
    public Color ActiveColor { get => _activeColor; set { _activeColor = value; ApplyVisualState(); } }
    public Color UltraColor { get => _ultraColor; set { _ultraColor = value; ApplyVisualState(); } }
    public Color UltimateColor { get => _ultimateColor; set { _ultimateColor = value; ApplyVisualState(); } }
    public Color IdleTextColor { get => _idleTextColor; set { _idleTextColor = value; ApplyVisualState(); } }
    public Color ActiveTextColor { get => _activeTextColor; set { _activeTextColor = value; ApplyVisualState(); } }

    /// <summary>The single text colour of the HUD menu: it sets the idle and the active text colour.</summary>
    public Color TextColor
    {
        get => _idleTextColor;
        set { _idleTextColor = value; _activeTextColor = value; ApplyVisualState(); }
    }

    public int IdleOpacityPercent { get => _idleOpacityPercent; set { _idleOpacityPercent = Math.Max(0, Math.Min(100, value)); ApplyVisualState(); } }
    /// <summary>
    /// Active opacity never goes below 5 %, which matches the opacity dialog's minimum.
    /// </summary>
    public int ActiveOpacityPercent { get => _activeOpacityPercent; set { _activeOpacityPercent = Math.Max(5, Math.Min(100, value)); ApplyVisualState(); } }

    public bool AlwaysShowLastAction { get; set; }
    public bool AbbreviateModifiers { get => _abbreviate; set { _abbreviate = value; Invalidate(); } }
    private bool _abbreviate;

    public bool UltimateLuxuryEnabled { get => _ultimateLuxuryEnabled; set { _ultimateLuxuryEnabled = value; Invalidate(); } }
    public bool LuxuryOutline { get => _luxuryOutline; set { _luxuryOutline = value; Invalidate(); } }
    public bool LuxuryGlow { get => _luxuryGlow; set { _luxuryGlow = value; Invalidate(); } }
    public bool LuxuryDoubleBorder { get => _luxuryDoubleBorder; set { _luxuryDoubleBorder = value; Invalidate(); } }
    public bool LuxuryChallengerEnabled { get => _luxuryChallengerEnabled; set { _luxuryChallengerEnabled = value; Invalidate(); } }
    public bool LuxuryImageEnabled { get => _luxuryImageEnabled; set { _luxuryImageEnabled = value; Invalidate(); } }
    public int LuxuryStrength { get => _luxuryStrength; set { _luxuryStrength = Math.Max(1, Math.Min(10, value)); Invalidate(); } }
    public int LuxuryUltimateBgOpacityPercent { get => _luxuryUltimateBgOpacityPercent; set { _luxuryUltimateBgOpacityPercent = Math.Max(0, Math.Min(100, value)); Invalidate(); } }

    /// <summary>Assigning the path, even the same one, drops the loaded image so the file is read again.</summary>
    public string LuxuryImagePath
    {
        get => _luxuryImagePath;
        // A null path is stored as "".
        set { _luxuryImagePath = value ?? ""; DropImageCache(); Invalidate(); }
    }

    /// <summary>An image shown instead of LuxuryImagePath while it is set (null = none).</summary>
    public string LuxuryImagePreviewPath
    {
        get => _luxuryImagePreviewPath;
        set { _luxuryImagePreviewPath = value; DropImageCache(); Invalidate(); }
    }

    public bool TransparentMode { get; private set; }
    public bool ShowText { get; private set; } = true;
    public bool Locked { get; private set; }

    /// <summary>The layer shown: the settings dialog's preview if one is set, else the trigger state.</summary>
    internal HudSettingsForm.HudPreviewMode CurrentMode
    {
        get
        {
            if (_previewMode.HasValue) return _previewMode.Value;
            // Both triggers are checked first, because pressing both means Ultimate.
            if (_hyperPressed && _ultraPressed) return HudSettingsForm.HudPreviewMode.Ultimate;
            if (_hyperPressed) return HudSettingsForm.HudPreviewMode.Hyper;
            if (_ultraPressed) return HudSettingsForm.HudPreviewMode.Ultra;
            return HudSettingsForm.HudPreviewMode.Default;
        }
    }

    /// <summary>Set by the HUD settings dialog to show one layer's look; null returns to the trigger state.</summary>
    internal HudSettingsForm.HudPreviewMode? PreviewMode
    {
        get => _previewMode;
        set { _previewMode = value; ApplyVisualState(); }
    }

    public void ResetToDefaults()
    {
        _idleColor = Color.FromArgb(40, 40, 40);
        _activeColor = Color.FromArgb(0, 120, 215);
        _ultraColor = Color.FromArgb(200, 90, 0);
        _ultimateColor = Color.FromArgb(140, 0, 170);
        _idleTextColor = Color.White;
        _activeTextColor = Color.White;
        _idleOpacityPercent = 60;
        _activeOpacityPercent = 90;
        // ResetToDefaults sets the fields directly and applies the visual state once at the end.
        Size = DefaultHudSize;
        ApplyVisualState();
    }

    public void SetModes(bool transparent, bool showText)
    {
        TransparentMode = transparent;
        ShowText = showText;
        ApplyVisualState();
    }

    public void SetLocked(bool locked)
    {
        Locked = locked;
        // Locking stops any drag or resize in progress.
        if (locked) { _dragging = false; _resizing = false; }
    }

    public void SetTriggerState(Keys? hyperKey, bool hyperPressed, Keys? ultraKey, bool ultraPressed)
    {
        // The mode is taken before the fields change, so sounds and clearing happen only when the
        // shown layer actually changes.
        var before = CurrentMode;
        _hyperKey = hyperKey;
        _ultraKey = ultraKey;
        _hyperPressed = hyperPressed;
        _ultraPressed = ultraPressed;
        var after = CurrentMode;
        if (before != after)
        {
            // Releasing the triggers clears the last action unless it is to stay shown.
            if (after == HudSettingsForm.HudPreviewMode.Default && !AlwaysShowLastAction)
                _lastActionText = "";
            // What the layer left played (a loop, say) stops with it; a layer whose challenger
            // sound overrides plays it instead of the standard sound.
            HudAudioEngine.StopByPrefix("hud:challenger");
            var sound = ChallengerSound();
            // Event names are built from the enum member names, e.g. "EnterUltra" or "ExitHyper".
            // Renaming a HudPreviewMode member breaks the reflective property lookup in
            // PlayChallengerSound.
            string enter = after == HudSettingsForm.HudPreviewMode.Default ? null : "Enter" + after;
            string exit = before == HudSettingsForm.HudPreviewMode.Default ? null : "Exit" + before;
            if (sound == null)
                PlayStandardSound();
            else if (sound.PreferEnterOverModeChange)
                PlayChallengerSound(sound, enter, exit, "ModeChange");
            else
                PlayChallengerSound(sound, "ModeChange", enter, exit);
        }
        ApplyVisualState();
    }

    public void SetLastActionText(string text)
    {
        // The comparison runs before _lastActionText is overwritten. Repeating the same text
        // sounds only when ActionRepeatSameText is on.
        if (!string.IsNullOrEmpty(text) && ChallengerSound() is { } sound && (text != _lastActionText || sound.ActionRepeatSameText))
            PlayChallengerSound(sound, "Action");
        _lastActionText = text ?? "";
        Invalidate();
    }

    /// <summary>Shows the label's image (and hides the text if the label says so); plays its sound when asked.</summary>
    public void SetUsLabelAsset(UsLabelAssetSettings asset, bool playSound)
    {
        _usLabelAsset = asset?.Clone();
        if (playSound && asset != null && asset.SoundEnabled && !string.IsNullOrWhiteSpace(asset.SoundRelPath))
        {
            string abs = UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(asset.SoundRelPath);
            if (File.Exists(abs))
            {
                var o = asset.SoundOptions ?? HudLuxuryChallengerModeSoundSettings.CreateDefault();
                PlaySoundSettings(abs, o, o.PlaybackMode, "hud:label");
            }
        }
        Invalidate();
    }

    /// <summary>Text shown in place of the last action while a label dialog previews it (null = none).</summary>
    public void SetUsLabelPreviewText(string text)
    {
        _usLabelPreviewText = text;
        Invalidate();
    }

    public void ShowToastText(string text, int durationMs)
    {
        PlayChallengerSound(ChallengerSound(), "Toast");
        _toastText = text ?? "";
        // Zero or negative durations still last 1 ms. The toast then vanishes on the next paint
        // and is cleared by the next poll, within 500 ms.
        _toastUntilUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(1, durationMs));
        Invalidate();
    }

    /// <summary>Drops TopMost until the returned handle is disposed, so a modal message box shows in front.</summary>
    public IDisposable SuspendTopMostForModalDialog()
    {
        bool was = TopMost;
        TopMost = false;
        return new TopMostRestore(this, was);
    }

    private sealed class TopMostRestore : IDisposable
    {
        private readonly HyperHudForm _form;
        private readonly bool _topMost;
        public TopMostRestore(HyperHudForm form, bool topMost) { _form = form; _topMost = topMost; }
        public void Dispose()
        {
            // The previous TopMost value is restored, not true, and only while the form still
            // exists.
            if (!_form.IsDisposed) _form.TopMost = _topMost;
        }
    }

    // ----- sound -----

    /// <summary>Plays a WAV with the rate/reverb adjustment of the label sound dialog (busy key "hud:preview").</summary>
    public static void PlayAdjustedWavPreview(string abs, int ratePercent, int volumePercent, int reverbPercent, string playbackMode, HudAudioPlaybackOptions opt)
    {
        PlayAdjusted(abs, ratePercent, reverbPercent, playbackMode, "hud:preview",
            opt ?? new HudAudioPlaybackOptions { VolumePercent = volumePercent });
    }

    public static void StopAdjustedWavPreviewAll()
    {
        HudAudioEngine.StopByPrefix("hud:preview");
    }

    internal static HudAudioPlaybackBehavior ParsePlaybackMode(string mode)
    {
        switch ((mode ?? "").Trim().ToLowerInvariant())
        {
            case "restart": return HudAudioPlaybackBehavior.Restart;
            case "overlap": return HudAudioPlaybackBehavior.Overlap;
            default: return HudAudioPlaybackBehavior.Finish;
        }
    }

    /// <summary>
    /// Rate and reverb are applied by writing an adjusted copy of the WAV (rate changes speed and
    /// pitch together, reverb is a feedback echo); 100 % rate and 0 % reverb play the file itself.
    /// </summary>
    private static bool PlayAdjusted(string abs, int ratePercent, int reverbPercent, string playbackMode, string busyKey, HudAudioPlaybackOptions opt)
    {
        string path = abs;
        // A rate of 0 or below means unset and plays at 100 %. Other values are clamped to 50–300,
        // so 20 becomes 50 and 500 becomes 300.
        int rate = ratePercent <= 0 ? 100 : Math.Max(50, Math.Min(300, ratePercent));
        int reverb = Math.Max(0, Math.Min(100, reverbPercent));
        if (rate != 100 || reverb > 0)
        {
            try
            {
                string dir = Path.Combine(AppPaths.SettingsRoot, "audio_test");
                Directory.CreateDirectory(dir);
                // File names cycle through eight slots (hud_adjusted_0 to _7). A new adjusted copy
                // overwrites only the one written eight plays earlier. The counter is static and
                // shared by every HUD instance.
                path = Path.Combine(dir, $"hud_adjusted_{Interlocked.Increment(ref _previewSerial) % 8}.wav");
                WriteAdjustedWav(abs, path, rate, reverb);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[HUD] adjusted WAV failed: " + ex.Message);
                // When the adjusted copy cannot be written, nothing plays and false is returned.
                return false;
            }
        }
        return HudAudioEngine.PlayWav(path, ParsePlaybackMode(playbackMode), busyKey, opt);
    }

    /// <summary>
    /// Plays a WAV with one sound setting (of a label or a challenger layer): rate, reverb and
    /// volume, fades and loop when its advanced options are on, and its own output device.
    /// </summary>
    internal static bool PlaySoundSettings(string abs, HudLuxuryChallengerModeSoundSettings o, string playbackMode, string busyKey)
    {
        bool adv = o.EnableAdvancedOptions;
        var opt = UscAudioOutputHelper.ApplyGlobalOutputSettings(new HudAudioPlaybackOptions
        {
            VolumePercent = o.VolumePercent <= 0 ? 100 : Math.Max(1, Math.Min(400, o.VolumePercent)),
            FadeInMs = adv && o.FadeInEnabled ? Math.Max(0, Math.Min(5000, o.FadeInMs)) : 0,
            FadeOutMs = adv && o.FadeOutEnabled ? Math.Max(0, Math.Min(5000, o.FadeOutMs)) : 0,
            LoopEnabled = adv && o.LoopEnabled,
            LoopIntervalMs = adv && o.LoopEnabled ? Math.Max(100, o.LoopIntervalMs) : 0
        }, null);
        string device = o.OutputDeviceKey ?? "";
        // Device keys are "directsound:<guid>" or "waveout:<number>". Anything else keeps the
        // global output settings.
        if (device.StartsWith("directsound:", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(device.Substring("directsound:".Length), out var guid))
            opt.DirectSoundDeviceGuid = guid;
        else if (device.StartsWith("waveout:", StringComparison.OrdinalIgnoreCase) && int.TryParse(device.Substring("waveout:".Length), out int n))
            opt.OutputDeviceNumber = n;
        return PlayAdjusted(abs, o.PlaybackRatePercent, o.ReverbPercent, playbackMode, busyKey, opt);
    }

    /// <summary>
    /// The current layer's challenger sound while the challenger config is in use (as for the
    /// background) and the layer overrides the standard sound; else null.
    /// </summary>
    private HudLuxuryChallengerModeSoundSettings ChallengerSound()
    {
        var mode = CurrentMode;
        // Challenger sounds apply while the challenger is enabled, or in Ultimate with luxury on,
        // matching when PaintHud loads the config.
        if (!_luxuryChallengerEnabled && !(mode == HudSettingsForm.HudPreviewMode.Ultimate && _ultimateLuxuryEnabled)) return null;
        var cfg = GetChallengerConfig().Sound;
        var s = cfg == null ? null : ForMode(cfg.Default, cfg.Hyper, cfg.Ultra, cfg.Ultimate, mode);
        return s != null && s.Override ? s : null;
    }

    /// <summary>
    /// Plays a layer's sound for the events of one moment ("ModeChange", "EnterHyper", "Toast", ...),
    /// first to last: each whose trigger is on, with its own file when per-trigger sounds are on
    /// (the common one when that is unset and the fallback is on), else the common file, its own
    /// playback mode or the common one, once its cooldown and the debounce have passed. Only the
    /// first that plays unless several may sound at once.
    /// </summary>
    private void PlayChallengerSound(HudLuxuryChallengerModeSoundSettings s, params string[] events)
    {
        if (s == null || !s.Enabled) return;
        var now = DateTime.UtcNow;
        // The debounce is shared by all events: any challenger sound that played blocks every
        // event until DebounceMs has passed.
        if (s.DebounceEnabled && (now - _challengerSoundLastUtc).TotalMilliseconds < s.DebounceMs) return;
        foreach (string e in events.Where(e => e != null))
        {
            // Sound settings are looked up by name: "TriggerOn", "RelPathOn", "CooldownMsOn" and
            // "PlaybackModeOn" plus the event, e.g. "TriggerOnEnterHyper". Every event passed in
            // must have all four properties, or GetProperty returns null and the lookup throws.
            object Get(string prefix) => typeof(HudLuxuryChallengerModeSoundSettings).GetProperty(prefix + e).GetValue(s);
            if (!(bool)Get("TriggerOn")) continue;
            string rel = s.UsePerTriggerSounds ? (string)Get("RelPathOn") : s.RelPath;
            if (string.IsNullOrWhiteSpace(rel) && s.UsePerTriggerSounds && s.FallbackToCommonSoundIfTriggerUnset) rel = s.RelPath;
            // Sound paths share the image resolver: rooted paths are used as given and relative
            // ones resolve against the profile. A blank path gives "", which fails File.Exists.
            string abs = ResolveImagePath(rel);
            // An event not yet played gets DateTime.MinValue, so its first play always passes the
            // cooldown.
            _challengerSoundEventLastUtc.TryGetValue(e, out var last);
            if (!File.Exists(abs) || (now - last).TotalMilliseconds < (int)Get("CooldownMsOn")) continue;
            string mode = (string)Get("PlaybackModeOn");
            PlaySoundSettings(abs, s, string.IsNullOrWhiteSpace(mode) ? s.PlaybackMode : mode, "hud:challenger");
            // Both timestamps are set only when a sound was started, not for skipped events.
            _challengerSoundEventLastUtc[e] = _challengerSoundLastUtc = now;
            if (!s.AllowMultipleTriggersSameMoment) return;
        }
    }

    private static void WriteAdjustedWav(string src, string dst, int ratePercent, int reverbPercent)
    {
        using var reader = new WaveFileReader(src);
        var provider = reader.ToSampleProvider();
        var fmt = provider.WaveFormat;
        var samples = new List<float>();
        // The read buffer holds one second of interleaved samples.
        var buf = new float[fmt.SampleRate * fmt.Channels];
        int n;
        while ((n = provider.Read(buf, 0, buf.Length)) > 0)
            samples.AddRange(buf.Take(n));
        if (reverbPercent > 0)
        {
            // The 60 ms delay is counted in interleaved samples, so each channel echoes itself. At
            // 44100 Hz stereo that is 2646 frames × 2 = 5292 samples.
            int delay = (int)(fmt.SampleRate * 0.06) * fmt.Channels;
            // Feedback reaches at most 0.6 at 100 %; at 50 % it is 0.3.
            float feedback = reverbPercent / 100f * 0.6f;
            // Four delays of silence (240 ms) are appended so the echo tail is not cut off.
            samples.AddRange(new float[delay * 4]);
            // This runs in place, so samples[i - delay] already holds its own echo. Each echo
            // repeats every 60 ms and shrinks by the feedback factor, and the result is clamped to
            // [-1, 1].
            for (int i = delay; i < samples.Count; i++)
                samples[i] = Math.Max(-1f, Math.Min(1f, samples[i] + samples[i - delay] * feedback));
        }
        // Rate works by declaring a different sample rate for the same samples. At 150 % a 44100
        // Hz file is written as 66150 Hz and plays 1.5× faster and higher. The rate never goes
        // below 1000 Hz.
        int outRate = Math.Max(1000, fmt.SampleRate * ratePercent / 100);
        // The adjusted copy is always written as IEEE float.
        using var writer = new WaveFileWriter(dst, WaveFormat.CreateIeeeFloatWaveFormat(outRate, fmt.Channels));
        writer.WriteSamples(samples.ToArray(), 0, samples.Count);
    }

    internal static HudStandardSoundConfig LoadStandardSoundConfig()
    {
        try
        {
            string path = ProfileContext.ActiveHudStandardSoundConfigPath;
            if (File.Exists(path))
                return JsonSerializer.Deserialize<HudStandardSoundConfig>(File.ReadAllText(path), JsonOptions) ?? HudStandardSoundConfig.CreateDefault();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[HUD] hud_standard_sound.json unreadable: " + ex.Message);
        }
        return HudStandardSoundConfig.CreateDefault();
    }

    internal static void SaveStandardSoundConfig(HudStandardSoundConfig config)
    {
        SafeFilePersistence.WriteAllTextAtomic(ProfileContext.ActiveHudStandardSoundConfigPath, JsonSerializer.Serialize(config, JsonOptions), true);
    }

    /// <summary>The layer-switch sound of hud_standard_sound.json, at most once per cooldown.</summary>
    private void PlayStandardSound()
    {
        try
        {
            string path = ProfileContext.ActiveHudStandardSoundConfigPath;
            // A missing file stamps as DateTime.MinValue. The config is reloaded whenever the
            // stamp differs from the cached one.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (_standardSound == null || stamp != _standardSoundStamp)
            {
                _standardSound = LoadStandardSoundConfig();
                _standardSoundStamp = stamp;
            }
            var cfg = _standardSound;
            if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.RelPath)) return;
            var now = DateTime.UtcNow;
            // A negative cooldown counts as 0.
            if ((now - _standardSoundLastUtc).TotalMilliseconds < Math.Max(0, cfg.CooldownMs)) return;
            string abs = UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(cfg.RelPath);
            if (!File.Exists(abs)) return;
            // The cooldown starts before playing, so a play that fails still counts.
            _standardSoundLastUtc = now;
            PlayAdjusted(abs, cfg.PlaybackRatePercent, 0, cfg.PlaybackMode, "hud:standard",
                UscAudioOutputHelper.ApplyGlobalOutputSettings(new HudAudioPlaybackOptions(), null));
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[HUD] standard sound failed: " + ex.Message);
        }
    }

    // ----- challenger config -----

    /// <summary>While the theme editor is open, its working copy (the autosave of every edit) is shown.</summary>
    private static string ChallengerSourcePath()
        => LuxuryCreatorProtection.HasActiveLinkForCurrentProfile()
            ? ProfileContext.ActiveHudLuxuryCreatorLinkPath
            : Application.OpenForms.OfType<LuxuryChallengerForm>().Any() && File.Exists(LuxuryChallengerForm.AutoSavePath)
                ? LuxuryChallengerForm.AutoSavePath
                : ProfileContext.ActiveHudLuxuryChallengerConfigPath;

    private static DateTime StampOf(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

    /// <summary>
    /// The active profile's challenger config: the imported creator theme when one is linked, else
    /// the open theme editor's working copy, else luxury_challenger.json. It is read again whenever
    /// the file's last-write time changes.
    /// </summary>
    internal HudLuxuryChallengerConfig GetChallengerConfig()
    {
        string source = ChallengerSourcePath();
        DateTime stamp = StampOf(source);
        if (_challenger != null && source == _challengerSource && stamp == _challengerStamp)
            return _challenger;

        HudLuxuryChallengerConfig cfg = null;
        try
        {
            // A linked creator theme is read only through the protection helper, never as JSON. If
            // that fails, cfg stays null.
            if (source == ProfileContext.ActiveHudLuxuryCreatorLinkPath)
                LuxuryCreatorProtection.TryGetActiveUnifiedConfigForCurrentProfile(out cfg);
            else if (File.Exists(source))
                cfg = JsonSerializer.Deserialize<HudLuxuryChallengerConfig>(File.ReadAllText(source), JsonOptions);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[HUD] luxury_challenger.json unreadable: " + ex.Message);
        }
        // The result is never null. An unreadable source becomes an empty config and stays cached
        // until the source or its stamp changes.
        _challenger = cfg ?? new HudLuxuryChallengerConfig();
        _challengerSource = source;
        _challengerStamp = stamp;
        // Image paths can come from the config, so a reload also drops the loaded image.
        DropImageCache();
        return _challenger;
    }

    private void OnPollTick()
    {
        bool repaint = false;
        // A toast ends here even if nothing repaints. Its hide sound plays only with
        // ToastAlsoOnHide.
        if (_toastText != null && DateTime.UtcNow >= _toastUntilUtc)
        {
            var sound = ChallengerSound();
            if (sound != null && sound.ToastAlsoOnHide) PlayChallengerSound(sound, "Toast");
            _toastText = null;
            repaint = true;
        }
        // The source is watched only once a config has been loaded. A repaint makes PaintHud call
        // GetChallengerConfig, which reloads it.
        if (_challenger != null)
        {
            string source = ChallengerSourcePath();
            if (source != _challengerSource || StampOf(source) != _challengerStamp)
                repaint = true;
        }
        if (repaint) Invalidate();
    }

    private static T ForMode<T>(T d, T h, T u, T t, HudSettingsForm.HudPreviewMode mode)
        => mode switch
        {
            HudSettingsForm.HudPreviewMode.Hyper => h,
            HudSettingsForm.HudPreviewMode.Ultra => u,
            HudSettingsForm.HudPreviewMode.Ultimate => t,
            _ => d
        };

    // ----- state and text -----

    private void ApplyVisualState()
    {
        var mode = CurrentMode;
        bool active = mode != HudSettingsForm.HudPreviewMode.Default;
        // Opacity is the percent over 100: 60 gives 0.6.
        try { Opacity = (active ? _activeOpacityPercent : _idleOpacityPercent) / 100.0; } catch { }
        // In TransparentMode the key colour fills the window, so only what is painted over it
        // remains visible.
        BackColor = TransparentMode ? TransparentKeyColor : Color.Black;
        TransparencyKey = TransparentMode ? TransparentKeyColor : Color.Empty;
        Invalidate();
    }

    private Color ModeBackColor(HudSettingsForm.HudPreviewMode mode)
        => ForMode(_idleColor, _activeColor, _ultraColor, _ultimateColor, mode);

    /// <summary>The text the HUD shows now: a toast, else the layer name and key, then the action.</summary>
    internal string DisplayText
    {
        get
        {
            if (!ShowText) return "";
            var mode = CurrentMode;
            bool toast = _toastText != null && DateTime.UtcNow < _toastUntilUtc;
            string action = toast ? _toastText : (_usLabelPreviewText ?? _lastActionText ?? "");
            // A label that hides text hides the action but never a toast.
            if (!toast && _usLabelAsset != null && !_usLabelAsset.ShowText) action = "";
            if (AbbreviateModifiers) action = AbbreviateModifierText(action);

            if (_luxuryChallengerEnabled)
            {
                var t = ModeText(GetChallengerConfig(), mode);
                if (t == null || !t.ShowModeTag || (toast && !t.ModeTagOnToast)) return action;
                string tag = t.ModeTagShort
                    ? ForMode(Strings.HudSettingsPreviewDefaultShort, Strings.HudSettingsPreviewHyperShort, Strings.HudSettingsPreviewUltraShort, Strings.HudSettingsPreviewUltimateShort, mode)
                    : ForMode(Strings.ModeNameNormal, Strings.ModeNameHyper, Strings.ModeNameUltra, Strings.ModeNameUltimate, mode).Trim('[', ']');
                if (t.ModeTagBracket) tag = "[" + tag + "]";
                if (action.Length == 0) return tag;
                return t.ModeTagPrefix ? tag + " " + action : action + " " + tag;
            }

            if (toast) return action;
            string modeName = ForMode(Strings.ModeNameNormal, Strings.ModeNameHyper, Strings.ModeNameUltra, Strings.ModeNameUltimate, mode);
            // Normal and Hyper show the hyper key. Ultimate shows both keys only when both are
            // known, else the hyper key.
            Keys? key = mode == HudSettingsForm.HudPreviewMode.Ultra ? _ultraKey : _hyperKey;
            string keyText = key.HasValue && key.Value != Keys.None ? key.Value.ToString() : Strings.HudNoKeyText;
            if (mode == HudSettingsForm.HudPreviewMode.Ultimate && _hyperKey.HasValue && _ultraKey.HasValue)
                keyText = _hyperKey.Value + "+" + _ultraKey.Value;
            // An empty no-key text leaves just the mode name.
            string header = string.IsNullOrEmpty(keyText) ? modeName : modeName + " " + keyText;
            return action.Length == 0 ? header : header + "\n" + action;
        }
    }

    private static HudLuxuryChallengerModeTextSettings ModeText(HudLuxuryChallengerConfig cfg, HudSettingsForm.HudPreviewMode mode)
        => cfg.Text == null ? null : ForMode(cfg.Text.Default, cfg.Text.Hyper, cfg.Text.Ultra, cfg.Text.Ultimate, mode);

    /// <summary>"SHIFT + CTRL + Z" becomes "SC+Z": leading modifiers shrink to their first letters.</summary>
    internal static string AbbreviateModifierText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        var parts = text.Split('+').Select(p => p.Trim()).ToList();
        string mods = "";
        int i = 0;
        // The last part is never abbreviated. "CTRL + Z" gives "C+Z", "Z" is unchanged, and
        // scanning stops at the first non-modifier: "CTRL + A + B" gives "C+A + B".
        for (; i < parts.Count - 1; i++)
        {
            string p = parts[i].ToUpperInvariant();
            if (p == "SHIFT" || p == "CTRL" || p == "ALT" || p == "WIN") mods += p[0];
            else break;
        }
        if (mods.Length == 0) return text;
        return mods + "+" + string.Join(" + ", parts.Skip(i));
    }

    // ----- painting -----

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        PaintHud(e.Graphics, ClientRectangle);
    }

    internal void PaintHud(Graphics g, Rectangle rect)
    {
        var mode = CurrentMode;
        bool luxury = mode == HudSettingsForm.HudPreviewMode.Ultimate && _ultimateLuxuryEnabled;
        var cfg = luxury || _luxuryChallengerEnabled ? GetChallengerConfig() : null;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

        // Background: the layer colour; luxury Ultimate uses its own opacity, and a challenger
        // background that overrides takes its colour and opacity from the config.
        Color back = ModeBackColor(mode);
        int bgOpacity = luxury ? _luxuryUltimateBgOpacityPercent : 100;
        var bg = cfg?.Background == null ? null : ForMode(cfg.Background.Default, cfg.Background.Hyper, cfg.Background.Ultra, cfg.Background.Ultimate, mode);
        if (bg != null && bg.Override && (luxury || _luxuryChallengerEnabled))
        {
            if (bg.ColorOverride) back = Color.FromArgb(bg.Argb);
            bgOpacity = bg.OpacityPercent;
        }
        if (TransparentMode)
            g.Clear(TransparentKeyColor);
        else
        {
            g.Clear(Color.Black);
            // Alpha is the colour's alpha scaled by the opacity: 255 at 50 % gives 127. It is
            // drawn over black, so lower opacity darkens the HUD. See-through comes only from the
            // window Opacity or TransparentMode.
            using var b = new SolidBrush(Color.FromArgb(Math.Max(0, Math.Min(255, back.A * bgOpacity / 100)), back.R, back.G, back.B));
            g.FillRectangle(b, rect);
        }

        if (luxury)
        {
            var img = ForMode(cfg.Image.Default, cfg.Image.Hyper, cfg.Image.Ultra, cfg.Image.Ultimate, mode);
            // A layer image that overrides decides both on/off and path. Otherwise the form's
            // settings apply, and a preview path wins over the saved one.
            bool imgOn = img != null && img.Override ? img.Enabled : _luxuryImageEnabled;
            string imgPath = img != null && img.Override ? img.ImagePath : (_luxuryImagePreviewPath ?? _luxuryImagePath);
            if (imgOn) DrawImage(g, rect, ResolveImagePath(imgPath), 100, true, 100);
        }

        var asset = _usLabelAsset;
        if (asset != null && asset.ImageEnabled && !string.IsNullOrWhiteSpace(asset.ImageRelPath))
        {
            int scale = asset.ImageScalePercent <= 0 ? 100 : asset.ImageScalePercent;
            // Scale grows with the HUD height against the default 90 px: at 180 px tall, 100 %
            // becomes 200 %.
            if (asset.ImageScaleWithHud) scale = scale * rect.Height / DefaultHudSize.Height;
            DrawImage(g, rect, UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(asset.ImageRelPath),
                asset.ImageOpacityPercent, asset.ImageFitToHud, scale);
        }

        if (luxury)
        {
            var d = ForMode(cfg.DoubleBorder.Default, cfg.DoubleBorder.Hyper, cfg.DoubleBorder.Ultra, cfg.DoubleBorder.Ultimate, mode);
            if (d != null && (d.Override ? d.Enabled : _luxuryDoubleBorder))
            {
                // Thickness is at least 0.5. A pen is centred on its line, so the outer border is
                // inset by half its width. The inner inset is outer + gap + inner / 2; for example
                // 2 + 3 + 0.5 = 5.5.
                float outer = Math.Max(0.5f, d.OuterThickness), inner = Math.Max(0.5f, d.InnerThickness);
                using (var ob = MakeBrush(d.OuterBrush, rect))
                using (var op = new Pen(ob, outer))
                    g.DrawRectangle(op, rect.X + outer / 2, rect.Y + outer / 2, rect.Width - outer - 1, rect.Height - outer - 1);
                float inset = outer + Math.Max(0f, d.GapPx) + inner / 2;
                using (var ib = MakeBrush(d.InnerBrush, rect))
                using (var ip = new Pen(ib, inner))
                    g.DrawRectangle(ip, rect.X + inset, rect.Y + inset, rect.Width - 2 * inset - 1, rect.Height - 2 * inset - 1);
            }
        }

        string text = DisplayText;
        if (string.IsNullOrEmpty(text)) return;

        var ts = _luxuryChallengerEnabled ? ModeText(cfg, mode) : null;
        Font font = Font;
        bool ownFont = false;
        // A font is created only when the layer text names a font or size. An unusable font falls
        // back to the form font, and only a font created here is disposed.
        if (ts != null && (!string.IsNullOrWhiteSpace(ts.FontName) || ts.FontSize > 0))
        {
            try
            {
                var style = (ts.Bold ? FontStyle.Bold : FontStyle.Regular) | (ts.Italic ? FontStyle.Italic : FontStyle.Regular);
                font = new Font(string.IsNullOrWhiteSpace(ts.FontName) ? Font.FontFamily.Name : ts.FontName, ts.FontSize > 0 ? ts.FontSize : Font.Size, style);
                ownFont = true;
            }
            catch { font = Font; }
        }

        try
        {
            // The offsets shift the whole layout box; text stays centred within it.
            var layout = new RectangleF(rect.X + (ts?.OffsetX ?? 0), rect.Y + (ts?.OffsetY ?? 0), rect.Width, rect.Height);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            if (ts != null && ts.Vertical) sf.FormatFlags |= StringFormatFlags.DirectionVertical;
            Color textColor = mode == HudSettingsForm.HudPreviewMode.Default ? _idleTextColor : _activeTextColor;
            // The spec's fill brush wins. Otherwise Normal uses the idle text colour and every
            // other layer the active one.
            using var fill = ts?.FillBrush != null ? MakeBrush(ts.FillBrush, rect) : new SolidBrush(textColor);

            if (!luxury)
            {
                g.DrawString(text, font, fill, layout, sf);
                return;
            }

            using var path = new GraphicsPath();
            // AddString takes the em size in world units, so points are converted to pixels. At 96
            // DPI, 14 pt becomes 18.67 px.
            path.AddString(text, font.FontFamily, (int)font.Style, g.DpiY * font.SizeInPoints / 72f, layout, sf);
            var glow = ForMode(cfg.Glow.Default, cfg.Glow.Hyper, cfg.Glow.Ultra, cfg.Glow.Ultimate, mode);
            if (glow != null && (glow.Override ? glow.Enabled : _luxuryGlow))
            {
                int strength = glow.Override ? Math.Max(1, glow.Strength) : _luxuryStrength;
                Color gc = FirstColor(glow.Brush, Color.White);
                // Glow passes go from widest to narrowest. Each pass has low alpha, A / (strength
                // + 1) but at least 8, so the overlap is brightest next to the glyphs. Example:
                // strength 3 on alpha 255 gives three passes of alpha 63 at widths 9, 6 and 3.
                for (int i = strength; i >= 1; i--)
                {
                    using var gp = new Pen(Color.FromArgb(Math.Max(8, gc.A / (strength + 1)), gc), i * 3f) { LineJoin = LineJoin.Round };
                    g.DrawPath(gp, path);
                }
            }
            var outline = ForMode(cfg.Outline.Default, cfg.Outline.Hyper, cfg.Outline.Ultra, cfg.Outline.Ultimate, mode);
            // The outline needs both the form's flag and the config's Enabled; there is no
            // override switch. Its width comes from the config only while the challenger is
            // enabled.
            if (outline != null && _luxuryOutline && outline.Enabled)
            {
                int width = _luxuryChallengerEnabled ? Math.Max(1, outline.Strength) : _luxuryStrength;
                using var ob = MakeBrush(outline.Brush, rect);
                // The pen is twice the strength because its inner half is covered by the fill
                // drawn afterwards.
                using var op = new Pen(ob, width * 2f) { LineJoin = LineJoin.Round };
                g.DrawPath(op, path);
            }
            // The fill comes last so it covers the inner half of the glow and outline strokes.
            g.FillPath(fill, path);
        }
        finally
        {
            if (ownFont) font.Dispose();
        }
    }

    private string ResolveImagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        if (Path.IsPathRooted(path)) return path;
        return UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(path);
    }

    private void DrawImage(Graphics g, Rectangle rect, string path, int opacityPercent, bool fit, int scalePercent)
    {
        var img = LoadImage(path);
        if (img == null) return;
        float w, h;
        if (fit)
        {
            // Fit scales uniformly so the whole image fits and is then centred. A 200×100 image in
            // 360×90 gives s = 0.9, so it is drawn at 180×90.
            float s = Math.Min(rect.Width / (float)img.Width, rect.Height / (float)img.Height);
            w = img.Width * s; h = img.Height * s;
        }
        else
        {
            w = img.Width * scalePercent / 100f; h = img.Height * scalePercent / 100f;
        }
        var dest = new Rectangle((int)(rect.X + (rect.Width - w) / 2), (int)(rect.Y + (rect.Height - h) / 2), (int)w, (int)h);
        using var attrs = new ImageAttributes();
        // Matrix33 multiplies alpha, so 40 % draws the image at 0.4 opacity.
        attrs.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Max(0, Math.Min(100, opacityPercent)) / 100f });
        g.DrawImage(img, dest, 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, attrs);
    }

    /// <summary>One image is kept loaded (copied, so the file stays free); another path replaces it.</summary>
    private Image LoadImage(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // Paths are compared case-insensitively.
        if (_imageCache != null && string.Equals(_imageCachePath, path, StringComparison.OrdinalIgnoreCase))
            return _imageCache;
        DropImageCache();
        try
        {
            using var fromFile = Image.FromFile(path);
            // The copy lets the file handle close when fromFile is disposed.
            _imageCache = new Bitmap(fromFile);
            _imageCachePath = path;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("[HUD] image unreadable: " + ex.Message);
        }
        // After a failed load the cache path stays null, so the next call reads the file again.
        return _imageCache;
    }

    private void DropImageCache()
    {
        _imageCache?.Dispose();
        _imageCache = null;
        _imageCachePath = null;
    }

    private static Color FirstColor(HudLuxuryBrushSpec spec, Color fallback)
    {
        var s = spec?.Stops?.FirstOrDefault(x => x != null);
        return s == null ? fallback : Color.FromArgb(s.Argb);
    }

    /// <summary>Solid, linear or radial brush of a spec over the given area (animation is not played).</summary>
    private static Brush MakeBrush(HudLuxuryBrushSpec spec, Rectangle area)
    {
        // Stops are sorted by position. With no stops the brush is plain white.
        var stops = (spec?.Stops ?? new List<HudLuxuryColorStop>()).Where(s => s != null).OrderBy(s => s.Position).ToList();
        if (stops.Count == 0) return new SolidBrush(Color.White);
        if (spec.Type == HudLuxuryBrushType.Solid || stops.Count == 1) return new SolidBrush(Color.FromArgb(stops[0].Argb));

        var r = new RectangleF(area.X, area.Y, Math.Max(1, area.Width), Math.Max(1, area.Height));
        var colors = stops.Select(s => Color.FromArgb(s.Argb)).ToArray();
        var positions = stops.Select(s => (float)Math.Max(0, Math.Min(1, s.Position))).ToArray();
        // ColorBlend requires the first position to be 0 and the last to be 1, so the outer stops
        // are pinned there whatever the spec says.
        positions[0] = 0f;
        positions[positions.Length - 1] = 1f;

        if (spec.Type == HudLuxuryBrushType.LinearGradient)
        {
            var lb = new LinearGradientBrush(r, colors[0], colors[colors.Length - 1], (float)spec.AngleDeg);
            lb.InterpolationColors = new ColorBlend { Colors = colors, Positions = positions };
            return lb;
        }

        // CenterX, CenterY and Radius are fractions of the area. The radius is relative to its
        // larger side.
        float cx = r.X + (float)spec.CenterX * r.Width, cy = r.Y + (float)spec.CenterY * r.Height;
        float rad = Math.Max(1f, (float)spec.Radius * Math.Max(r.Width, r.Height));
        using var path = new GraphicsPath();
        path.AddEllipse(cx - rad, cy - rad, rad * 2, rad * 2);
        // A path gradient counts its blend from the edge (0) to the centre (1), the reverse of the stops.
        var pb = new PathGradientBrush(path) { CenterPoint = new PointF(cx, cy) };
        pb.InterpolationColors = new ColorBlend
        {
            Colors = colors.Reverse().ToArray(),
            Positions = positions.Reverse().Select(p => 1f - p).ToArray()
        };
        return pb;
    }

    // ----- moving, resizing and the menu -----

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || Locked) return;
        _dragStartCursor = Cursor.Position;
        _dragStartBounds = Bounds;
        // The resize grip is the 12 px square in the bottom-right corner.
        _resizing = e.X >= ClientSize.Width - ResizeGrip && e.Y >= ClientSize.Height - ResizeGrip;
        _dragging = !_resizing;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Screen coordinates are used, so moving the form does not change the measured delta.
        var p = Cursor.Position;
        int dx = p.X - _dragStartCursor.X, dy = p.Y - _dragStartCursor.Y;
        if (_dragging)
            Location = new Point(_dragStartBounds.X + dx, _dragStartBounds.Y + dy);
        else if (_resizing)
            Size = new Size(_dragStartBounds.Width + dx, _dragStartBounds.Height + dy);
        else
            Cursor = !Locked && e.X >= ClientSize.Width - ResizeGrip && e.Y >= ClientSize.Height - ResizeGrip ? Cursors.SizeNWSE : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging && !_resizing) return;
        _dragging = false;
        _resizing = false;
        // ResizeEnd is raised once after every mouse move or resize.
        OnResizeEnd(EventArgs.Empty);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    private void PickColor(Color current, Action<Color> apply)
    {
        // The suspend handle is disposed after the dialog, so TopMost returns only once the dialog
        // has closed.
        using var suspend = SuspendTopMostForModalDialog();
        using var dlg = new ColorDialog { Color = current, FullOpen = true };
        if (dlg.ShowDialog((IWin32Window)MainOwnerForm ?? this) == DialogResult.OK)
            apply(dlg.Color);
    }

    private void ShowOpacityDialog()
    {
        using var suspend = SuspendTopMostForModalDialog();
        using var dlg = new Form
        {
            Text = Strings.HudOpacityTitle,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(260, 120)
        };
        var lblIdle = new Label { Text = Strings.HudOpacityIdleLabel, Location = new Point(12, 14), Size = new Size(120, 24) };
        var numIdle = new NumericUpDown { Location = new Point(140, 12), Size = new Size(100, 24), Minimum = 0, Maximum = 100, Value = IdleOpacityPercent };
        var lblActive = new Label { Text = Strings.HudOpacityActiveLabel, Location = new Point(12, 46), Size = new Size(120, 24) };
        var numActive = new NumericUpDown { Location = new Point(140, 44), Size = new Size(100, 24), Minimum = 5, Maximum = 100, Value = ActiveOpacityPercent };
        var ok = new Button { Text = Strings.HudOpacityOk, DialogResult = DialogResult.OK, Location = new Point(60, 82), Size = new Size(86, 28) };
        var cancel = new Button { Text = Strings.HudOpacityCancel, DialogResult = DialogResult.Cancel, Location = new Point(154, 82), Size = new Size(86, 28) };
        dlg.Controls.AddRange(new Control[] { lblIdle, numIdle, lblActive, numActive, ok, cancel });
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        if (dlg.ShowDialog((IWin32Window)MainOwnerForm ?? this) != DialogResult.OK) return;
        // The setters clamp again, so values from the dialog stay in range.
        IdleOpacityPercent = (int)numIdle.Value;
        ActiveOpacityPercent = (int)numActive.Value;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer stops polls after disposal.
            _pollTimer.Dispose();
            DropImageCache();
            ContextMenuStrip?.Dispose();
        }
        base.Dispose(disposing);
    }
}
