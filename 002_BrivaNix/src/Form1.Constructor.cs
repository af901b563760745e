/*
 * Builds the main window's starting state and keeps a cached copy of the HUD window's look and
 * placement. The constructor first gives every collection, lock and per-slot array its initial
 * value. It then loads the main settings and adjusts them for the HidHide check and the saved pad
 * button names, sets the language, and only after that runs config, UI, platform and profile setup
 * before attaching the keyboard and mouse hooks. The HUD helpers share one set of hudCached
 * fields: CaptureHudCacheFromForm or CaptureHudCacheFromRoot fill them and set hudCacheValid, and
 * AreHudCacheSnapshotsEqual compares two snapshots. ApplyHudCacheToForm writes the cache back to a
 * HUD form and places it with the anchor and on-screen helpers.
 */
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using BrivaNix.Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;
using NativePoint = System.Drawing.Point;

namespace BrivaNix;

public partial class Form1 : Form
{
    /// <summary>
    /// Field setup comes first, so every collection, lock and array exists before any later step
    /// runs or any hook handler is attached; the order of the calls after that matters, as noted on
    /// each step.
    /// </summary>
    public Form1()
    {
        _testAreaStateLock = new object();
        _testAreaScreenBounds = Rectangle.Empty;
        _shadowedWinMMJoyIds = new HashSet<int>();
        // String-keyed maps and sets for controller codes use OrdinalIgnoreCase, so two codes that
        // differ only in letter case share one entry and one count.
        _controllerCanonicalBindingByRaw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _pressedControllerCanonicalRefCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _recentPureDecoratorControllerUpTick = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _activeControllerChordTurboParts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        _activeControllerChordHoldParts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        _firedControllerChordParts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        _activeControllerMappingModeByInput = new Dictionary<string, UiMode>(StringComparer.OrdinalIgnoreCase);
        _startupTabWarmupIndex = -1;
        _mainEditHistoryJson = new List<string>();
        // The history index starts at -1, one below the first valid position, matching the empty
        // history list created just above.
        _mainEditHistoryIndex = -1;
        // Row and config arrays all have 12 slots, and each element starts as null.
        topRows = new ButtonRow[12];
        sideRows = new ButtonRow[12];
        keyCaptureKeysDown = new HashSet<Keys>();
        keyCaptureKeysAll = new HashSet<Keys>();
        controllerCaptureDown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        controllerCaptureAllSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        controllerCaptureAllOrder = new List<string>();
        // Controller input starts allowed in both physical capture modes.
        activeHyperPhysicalCaptureAllowController = true;
        activeUltraPhysicalCaptureAllowController = true;
        mainSettings = new MainSettings();
        normalTopConfig = new ButtonConfig[12];
        hyperTopConfig = new ButtonConfig[12];
        ultraTopConfig = new ButtonConfig[12];
        ultimateTopConfig = new ButtonConfig[12];
        normalSideConfig = new ButtonConfig[12];
        hyperSideConfig = new ButtonConfig[12];
        ultraSideConfig = new ButtonConfig[12];
        ultimateSideConfig = new ButtonConfig[12];
        // The baseline arrays mirror the eight live config arrays one for one, with the same
        // 12-slot size.
        baselineNormalTop = new ButtonConfig[12];
        baselineHyperTop = new ButtonConfig[12];
        baselineUltraTop = new ButtonConfig[12];
        baselineUltimateTop = new ButtonConfig[12];
        baselineNormalSide = new ButtonConfig[12];
        baselineHyperSide = new ButtonConfig[12];
        baselineUltraSide = new ButtonConfig[12];
        baselineUltimateSide = new ButtonConfig[12];
        // Extra tab lists start empty for each of the four modes and for their baselines.
        normalExtraTabs = new List<ButtonConfig[]>();
        hyperExtraTabs = new List<ButtonConfig[]>();
        ultraExtraTabs = new List<ButtonConfig[]>();
        ultimateExtraTabs = new List<ButtonConfig[]>();
        baselineNormalExtraTabs = new List<ButtonConfig[]>();
        baselineHyperExtraTabs = new List<ButtonConfig[]>();
        baselineUltraExtraTabs = new List<ButtonConfig[]>();
        baselineUltimateExtraTabs = new List<ButtonConfig[]>();
        _japaneseImeConvertKeyReconversionEngine = new JapaneseImeConvertKeyReconversionEngine();
        _outputHoldLock = new object();
        // A count per virtual-key code, rather than a set, lets the same key be recorded as held
        // more than once at the same time.
        _heldVkRefCount = new Dictionary<ushort, int>();
        _activeOutputHoldByInput = new Dictionary<Keys, List<ushort>>();
        _activeOutputHoldByControllerInput = new Dictionary<string, List<ushort>>(StringComparer.OrdinalIgnoreCase);
        _activeTestAreaPreviewByInput = new HashSet<Keys>();
        _activePadHoldByInput = new Dictionary<Keys, PadChord>();
        _activePadHoldByControllerInput = new Dictionary<string, PadChord>(StringComparer.OrdinalIgnoreCase);
        // Turbo timers are System.Threading.Timer instances, not the WinForms timer alias, so
        // their callbacks run on thread-pool threads rather than the UI thread.
        _activePadTurboTimersByInput = new Dictionary<Keys, System.Threading.Timer>();
        _activePadTurboByInput = new Dictionary<Keys, PadTurbo>();
        _activePadTurboTimersByControllerInput = new Dictionary<string, System.Threading.Timer>(StringComparer.OrdinalIgnoreCase);
        _activePadTurboByControllerInput = new Dictionary<string, PadTurbo>(StringComparer.OrdinalIgnoreCase);
        _controllerPadTriggerLatchByInput = new Dictionary<string, ControllerPadTriggerLatch>(StringComparer.OrdinalIgnoreCase);
        _activeTurboTimersByInput = new Dictionary<Keys, System.Threading.Timer>();
        _activeTurboByInput = new Dictionary<Keys, TurboResolved>();
        _activeTurboTimersByControllerInput = new Dictionary<string, System.Threading.Timer>(StringComparer.OrdinalIgnoreCase);
        _activeTurboByControllerInput = new Dictionary<string, TurboResolved>(StringComparer.OrdinalIgnoreCase);
        _activeTurboHeldModsByInput = new Dictionary<Keys, List<ushort>>();
        _activeTurboHeldModsByControllerInput = new Dictionary<string, List<ushort>>(StringComparer.OrdinalIgnoreCase);
        _activeDecoratorVks = new HashSet<ushort>();
        _decoratorBypassByControllerInput = new Dictionary<string, List<ushort>>(StringComparer.OrdinalIgnoreCase);
        _decoratorBypassVkRefCount = new Dictionary<ushort, int>();
        _lastDesiredDecoratorVks = new HashSet<ushort>();
        mainUiThemeClassicSnapshot = new Dictionary<Control, MainUiThemeSnapshot>();
        // Four entries, each starting at -1; the per-slot diagnostic and pad-macro arrays below
        // use the same length of four.
        _xinputToVirtualSlot = new int[] { -1, -1, -1, -1 };
        _recreateVirtualGate = new object();
        _recreateVirtualLastReason = string.Empty;
        _recreateVirtualDebounceLastReason = string.Empty;
        _isInitialApplyMainSettings = true;
        _analogKeyLinkGate = new object();
        _touchpadMouseGate = new object();
        _touchpadMouseRuntimeByDevice = new Dictionary<string, TouchpadMouseRuntimeState>(StringComparer.OrdinalIgnoreCase);
        _touchpadMouseDiagTicksByDevice = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        _lastWinMMAnalogTickByVidPid = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        _lastHidAnalogTickByVidPid = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        _diagLastPhysicalDeviceKey = "";
        _diagVirtualSendCount = new long[4];
        // Last-send times start at DateTime.MinValue for each of the four slots, the same start
        // value used for _diagVirtualEnabledAtUtc and _passthroughKillCacheAtUtc.
        _diagVirtualLastSendUtc = new DateTime[] { DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, DateTime.MinValue };
        _diagVirtualLastButtons = new ushort[4];
        _diagVirtualLastLX = new short[4];
        _diagVirtualLastLY = new short[4];
        _diagVirtualLastRX = new short[4];
        _diagVirtualLastRY = new short[4];
        _diagVirtualLastLT = new byte[4];
        _diagVirtualLastRT = new byte[4];
        _diagVirtualLastStateTicksUtc = new long[4];
        _padMacroVirtualStateGate = new object();
        _padMacroVirtualBaseStates = new XInputNative.XInputState[4];
        _padMacroVirtualBaseValid = new bool[4];
        _diagVirtualEnabledAtUtc = DateTime.MinValue;
        _diagAnalogEverNonZero = new bool[4];
        _diagAnalogReportCount = new int[4];
        _diagAnalogPrompted = new bool[4];
        _diagLastAnalogOutLogTicksUtc = new long[4];
        _diagAnalogGate = new object();
        _diagLastAnalogInLogTicksUtc = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        _diagLastBlockedLogTicksUtc = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        _passthroughKillCacheAtUtc = DateTime.MinValue;
        _passthroughKillCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        profilesDir = AppPaths.ProfilesDir;
        lastProfileFile = "";
        currentProfileName = CurrentProfileKey;
        lastUnsavedDetailLines = Array.Empty<string>();
        _hsDisplayNamesLock = new object();
        _hsDisplayNameByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _usLabelAssetsByKey = new Dictionary<string, UsLabelAssetSettings>(StringComparer.OrdinalIgnoreCase);
        _hsDisplayKeyOrder = new List<string>();
        rawPressedKeys = new HashSet<Keys>();
        pressedKeys = new HashSet<Keys>();
        pressedSystemInputSwitchCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        displaySystemInputSwitchCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _systemInputSwitchLastSeenTick = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _systemInputSwitchRawKeysByCanonical = new Dictionary<string, HashSet<Keys>>(StringComparer.OrdinalIgnoreCase);
        _systemInputSwitchRouter = new SystemInputSwitchRouter();
        _pressedKeyLastSeenTick = new Dictionary<Keys, int>();
        _pressedKeyLastHookDownTick = new Dictionary<Keys, int>();
        _recentSystemInputSwitchLocalBypassUntilTick = new Dictionary<Keys, int>();
        _recentSystemInputSwitchLocalSuppressUntilTick = new Dictionary<Keys, int>();
        _systemInputSwitchRuntimeCacheLock = new object();
        _systemInputSwitchRuntimeCacheDirty = true;
        _systemInputSwitchRuntimeRegisteredIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _systemInputSwitchRuntimeCandidatesByModeAndCanonical = new Dictionary<string, List<SystemInputSwitchRuntimeCandidate>>(StringComparer.OrdinalIgnoreCase);
        _physicallyHeldMouseButtons = new HashSet<Keys>();
        _suppressedMouseDownAwaitingUp = new HashSet<Keys>();
        _keyDownSuppressedAwaitingUp = new Dictionary<Keys, bool>();
        pressedControllerCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _pressedControllerLastSeenTick = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _cameraShortcutActiveKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _touchpadShortcutActiveKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _inputStateLock = new object();
        _lastPressedLabelText = "";

        Text = "Ultimate Shift Controller";
        StartPosition = FormStartPosition.CenterScreen;
        try
        {
            // ExtractAssociatedIcon can return null, in which case the form keeps its current
            // icon; any exception is ignored, so an icon problem never stops construction.
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? Icon;
        }
        catch
        {
        }
        // A fixed client size, a fixed single border and no maximize box keep the window at 1070
        // by 915.
        ClientSize = new Size(1070, 915);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        BackColor = Color.Black;
        ForeColor = Color.White;
        Font = new Font("Meiryo UI", 9f);

        // Settings loaded from storage replace the default MainSettings created above; every
        // settings step below reads and changes this instance.
        mainSettings = MainSettingsManager.Load();
        // With both run-at-startup and start-in-tray on, the window is made fully transparent and
        // kept off the taskbar, so it does not appear while the rest of startup runs.
        startupAutoTrayNoMainFlash = mainSettings.RunAtStartup && mainSettings.StartInTray;
        if (startupAutoTrayNoMainFlash)
        {
            Opacity = 0d;
            ShowInTaskbar = false;
        }
        try
        {
            // If HidHide is enabled but the detector reports it as not installed, the feature is
            // switched off and all three target-device settings go back to "AUTO"; the catch
            // applies the same reset when detection itself throws.
            if (mainSettings.EnableHidHide && !HidHideDetector.IsInstalled())
            {
                mainSettings.EnableHidHide = false;
                mainSettings.HidHideTargetDevice = "AUTO";
                mainSettings.HidHideTargetDeviceDS4 = "AUTO";
                mainSettings.HidHideTargetDeviceX360 = "AUTO";
            }
        }
        catch
        {
            mainSettings.EnableHidHide = false;
            mainSettings.HidHideTargetDevice = "AUTO";
            mainSettings.HidHideTargetDeviceDS4 = "AUTO";
            mainSettings.HidHideTargetDeviceX360 = "AUTO";
        }
        try
        {
            // Saved pad button names and their order are copied into new collections on the
            // settings object, and a null Names or Order becomes an empty one; if loading fails,
            // the values already in mainSettings stay.
            PadNamesSettings padNames = PadNamesSettingsManager.Load();
            mainSettings.PadButtonNames = new Dictionary<string, string>(padNames.Names ?? new Dictionary<string, string>());
            mainSettings.PadButtonNameOrder = new List<string>(padNames.Order ?? new List<string>());
        }
        catch
        {
        }
        // The language is initialized from the loaded settings before any config or UI setup runs.
        LanguageManager.Initialize(mainSettings.LanguageCode);

        // KeyPreview lets the form receive key events before the focused control does.
        KeyPreview = true;
        FormClosing += Form1_FormClosing;
        FormClosed += Form1_FormClosed;
        AttachCrashSafetyHandlers();
        InitConfigs();
        InitializeUI();
        // uiInitialized is set only after InitializeUI returns, and before platform and profile
        // setup.
        uiInitialized = true;
        InitializePlatformIntegrations();
        InitializeProfileSystem();
        UpdateHyperStateLabel();
        // SetUiMode(UiMode.Normal) is called both before and after ApplyMainUiTheme, so Normal
        // mode is set again once the theme has been applied.
        SetUiMode(UiMode.Normal);
        ApplyMainUiTheme();
        SetUiMode(UiMode.Normal);
        // The auto-save restore offer is deferred to the Shown event, so it runs once the window
        // is displayed rather than during construction.
        Shown += (_, __) => CheckAndOfferAutoSaveRestore();

        // The global hooks are created only after UI and profile setup;
        // InitializeTranslationIntegration runs after the keyboard handlers are attached and
        // before the mouse hook exists.
        globalHook = new GlobalKeyboardHook();
        globalHook.KeyDown += GlobalHook_KeyDown;
        globalHook.KeyUp += GlobalHook_KeyUp;
        InitializeTranslationIntegration();
        globalMouseHook = new GlobalMouseHook();
        globalMouseHook.ButtonDown += GlobalMouseHook_ButtonDown;
        globalMouseHook.ButtonUp += GlobalMouseHook_ButtonUp;
        InitializeMainEditHistory();
        // Runs last, after every UI setup step above, so the recursive pass that starts at the
        // form covers the controls built by then.
        DisableDefaultMainFormKeyboardNavigation();
    }

    private void DisableDefaultMainFormKeyboardNavigation()
    {
        // Any exception while locking navigation is swallowed, so construction still finishes.
        try
        {
            ApplyKeyboardNavigationLockRecursive(this);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Compares two snapshots field by field and returns false at the first difference. The image
    /// path is compared ordinally with null counted as empty, so a null path and "" are equal.
    /// </summary>
    private static bool AreHudCacheSnapshotsEqual(HudCacheSnapshot a, HudCacheSnapshot b)
    {
        if (a.Valid != b.Valid)
            return false;
        if (a.Bounds != b.Bounds)
            return false;
        if (a.IdleBackColor != b.IdleBackColor || a.ActiveBackColor != b.ActiveBackColor)
            return false;
        if (a.IdleTextColor != b.IdleTextColor || a.ActiveTextColor != b.ActiveTextColor)
            return false;
        if (a.IdleOpacity != b.IdleOpacity || a.ActiveOpacity != b.ActiveOpacity)
            return false;
        if (a.AlwaysShowLastAction != b.AlwaysShowLastAction || a.AbbreviateModifiers != b.AbbreviateModifiers)
            return false;
        if (a.UltraBackColor != b.UltraBackColor || a.UltimateBackColor != b.UltimateBackColor)
            return false;
        if (a.UltimateLuxuryEnabled != b.UltimateLuxuryEnabled)
            return false;
        if (a.LuxOutline != b.LuxOutline || a.LuxGlow != b.LuxGlow)
            return false;
        if (a.LuxDoubleBorder != b.LuxDoubleBorder || a.LuxStrength != b.LuxStrength)
            return false;
        if (a.LuxChallenger != b.LuxChallenger || a.LuxuryImageEnabled != b.LuxuryImageEnabled)
            return false;
        if (!string.Equals(a.LuxuryImagePath ?? string.Empty, b.LuxuryImagePath ?? string.Empty, StringComparison.Ordinal))
            return false;
        if (a.LuxuryUltimateBgOpacity != b.LuxuryUltimateBgOpacity)
            return false;

        return true;
    }

    private void CaptureHudCacheFromForm()
    {
        // Nothing is captured while there is no live HUD form, so the existing cache and
        // hudCacheValid stay as they were.
        if (hudForm == null || hudForm.IsDisposed)
            return;
        try
        {
            // Colors are stored as ARGB integers, the same form that ApplyHudCacheToForm turns
            // back into Color with FromArgb.
            hudCachedBounds = hudForm.Bounds;
            hudCachedIdleBackColor = hudForm.IdleColor.ToArgb();
            hudCachedActiveBackColor = hudForm.ActiveColor.ToArgb();
            hudCachedUltraBackColor = hudForm.UltraColor.ToArgb();
            hudCachedUltimateBackColor = hudForm.UltimateColor.ToArgb();
            hudCachedUltimateLuxuryEnabled = hudForm.UltimateLuxuryEnabled;
            hudCachedLuxOutline = hudForm.LuxuryOutline;
            hudCachedLuxGlow = hudForm.LuxuryGlow;
            hudCachedLuxDoubleBorder = hudForm.LuxuryDoubleBorder;
            hudCachedLuxStrength = hudForm.LuxuryStrength;
            hudCachedLuxChallenger = hudForm.LuxuryChallengerEnabled;
            hudCachedLuxuryImageEnabled = hudForm.LuxuryImageEnabled;
            hudCachedLuxuryImagePath = hudForm.LuxuryImagePath;
            hudCachedLuxuryUltimateBgOpacity = hudForm.LuxuryUltimateBgOpacityPercent;
            hudCachedIdleTextColor = hudForm.IdleTextColor.ToArgb();
            hudCachedActiveTextColor = hudForm.ActiveTextColor.ToArgb();
            hudCachedIdleOpacity = hudForm.IdleOpacityPercent;
            hudCachedActiveOpacity = hudForm.ActiveOpacityPercent;
            hudCachedAlwaysShowLastAction = hudForm.AlwaysShowLastAction;
            hudCachedAbbreviateModifiers = hudForm.AbbreviateModifiers;
            // hudCacheValid is set only after every property read succeeds; if one throws, the
            // catch leaves the flag as it was, though earlier fields may already hold new values.
            hudCacheValid = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Fills the cache from plain values instead of a live form. Only the bounds, the idle and
    /// active colors, the opacities and the two text flags are set, so the Ultra, Ultimate and
    /// luxury fields keep whatever they held.
    /// </summary>
    private void CaptureHudCacheFromRoot(
        int x, int y, int w, int h,
        int idleBack, int activeBack,
        int idleText, int activeText,
        int idleOpacity, int activeOpacity,
        bool alwaysShowLast, bool abbreviate)
    {
        // A zero or negative width or height rejects the whole call, so nothing changes and
        // hudCacheValid is not set.
        if (w <= 0 || h <= 0)
            return;
        hudCachedBounds = new Rectangle(x, y, w, h);
        hudCachedIdleBackColor = idleBack;
        hudCachedActiveBackColor = activeBack;
        hudCachedIdleTextColor = idleText;
        hudCachedActiveTextColor = activeText;
        hudCachedIdleOpacity = idleOpacity;
        hudCachedActiveOpacity = activeOpacity;
        hudCachedAlwaysShowLastAction = alwaysShowLast;
        hudCachedAbbreviateModifiers = abbreviate;
        hudCacheValid = true;
    }

    /// <summary>
    /// Returns r unchanged if it touches the working area of any screen; otherwise it fits r into
    /// the primary working area.
    /// </summary>
    private Rectangle EnsureHudBoundsOnScreen(Rectangle r)
    {
        // Sizes below 20 pixels are raised to 20 before the screen test.
        if (r.Width < 20) r.Width = 20;
        if (r.Height < 20) r.Height = 20;
        foreach (Screen scr in Screen.AllScreens)
        {
            if (scr.WorkingArea.IntersectsWith(r))
                return r;
        }

        // With no primary screen, a 1920 by 1080 area at the origin is used. Example: r = (-3000,
        // 100, 300, 200) touches no screen, and in a 1920 by 1080 area at (0,0) X is raised to 0,
        // giving (0, 100, 300, 200).
        Rectangle wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        // Width and height are capped first, so the right and bottom clamps below can never push X
        // or Y past the left or top edge.
        if (r.Width > wa.Width) r.Width = wa.Width;
        if (r.Height > wa.Height) r.Height = wa.Height;
        int x = r.X, y = r.Y;
        if (x < wa.Left) x = wa.Left;
        if (y < wa.Top) y = wa.Top;
        // Example: r = (2500, 2000, 300, 200) with only a (0,0,1920,1080) area; 2800 exceeds 1920,
        // so X becomes 1620, and 2200 exceeds 1080, so Y becomes 880.
        if (x + r.Width > wa.Right) x = wa.Right - r.Width;
        if (y + r.Height > wa.Bottom) y = wa.Bottom - r.Height;
        return new Rectangle(x, y, r.Width, r.Height);
    }

    /// <summary>テストエリアパネルがあればその矩形、なければ Form1 のクライアント矩形（HUD 表示位置計算用・画面座標）。</summary>
    private Rectangle GetHudAnchorRectScreen()
    {
        // A visible test-area panel comes first; if it is missing, disposed or hidden, or if the
        // conversion throws, the form's client area is used, and if that conversion also fails,
        // the form's outer bounds are used.
        try
        {
            if (panelTestArea != null && !panelTestArea.IsDisposed && panelTestArea.Visible)
                return panelTestArea.RectangleToScreen(panelTestArea.ClientRectangle);
        }
        catch
        {
        }
        try
        {
            return RectangleToScreen(ClientRectangle);
        }
        catch
        {
            return new Rectangle(Left, Top, Width, Height);
        }
    }

    private Rectangle CenterRectInAnchor(Size size, Rectangle anchorScreenRect)
    {
        // Integer division centers the size in the anchor. Example: anchor (100,100,1000,800) and
        // size 300x200 give (450, 400). A size larger than the anchor gives a negative offset, so
        // the rectangle overhangs both sides.
        int x = anchorScreenRect.Left + (anchorScreenRect.Width - size.Width) / 2;
        int y = anchorScreenRect.Top + (anchorScreenRect.Height - size.Height) / 2;
        return new Rectangle(x, y, size.Width, size.Height);
    }

    private Rectangle BottomRightRectInAnchor(Size size, Rectangle anchorScreenRect, int marginRight = 28, int marginBottom = 28)
    {
        // Example: anchor (100,100,1000,800), so Right is 1100 and Bottom is 900; with size
        // 300x200 and the default margins of 28, the result is (772, 672).
        int x = anchorScreenRect.Right - size.Width - marginRight;
        int y = anchorScreenRect.Bottom - size.Height - marginBottom;
        return new Rectangle(x, y, size.Width, size.Height);
    }

    private Rectangle SlightRightDownRectInAnchor(Size size, Rectangle anchorScreenRect, int offsetX = 64, int offsetY = 48)
    {
        // Same centering as CenterRectInAnchor, then moved by the offsets; with the anchor and
        // size above and the defaults of 64 and 48, the result is (514, 448).
        int x = anchorScreenRect.Left + (anchorScreenRect.Width - size.Width) / 2 + offsetX;
        int y = anchorScreenRect.Top + (anchorScreenRect.Height - size.Height) / 2 + offsetY;
        return new Rectangle(x, y, size.Width, size.Height);
    }

    private void ApplyHudCacheToForm(HyperHudForm form)
    {
        // Without a valid cache, the form keeps all its own settings, bounds included.
        if (!hudCacheValid)
            return;
        // An exception part-way through is swallowed, and the properties already assigned stay in
        // place.
        try
        {
            // A zero color value counts as unset and is skipped, so the form keeps its current
            // color; a cached ARGB of 0 is therefore never applied.
            if (hudCachedIdleBackColor != 0)
                form.IdleColor = Color.FromArgb(hudCachedIdleBackColor);
            if (hudCachedActiveBackColor != 0)
                form.ActiveColor = Color.FromArgb(hudCachedActiveBackColor);
            if (hudCachedUltraBackColor != 0)
                form.UltraColor = Color.FromArgb(hudCachedUltraBackColor);
            if (hudCachedUltimateBackColor != 0)
                form.UltimateColor = Color.FromArgb(hudCachedUltimateBackColor);
            // Nullable cached values are applied only when they have a value, and the image path
            // only when it has non-whitespace text.
            if (hudCachedUltimateLuxuryEnabled.HasValue)
                form.UltimateLuxuryEnabled = hudCachedUltimateLuxuryEnabled.Value;
            if (hudCachedLuxOutline.HasValue)
                form.LuxuryOutline = hudCachedLuxOutline.Value;
            if (hudCachedLuxGlow.HasValue)
                form.LuxuryGlow = hudCachedLuxGlow.Value;
            if (hudCachedLuxDoubleBorder.HasValue)
                form.LuxuryDoubleBorder = hudCachedLuxDoubleBorder.Value;
            if (hudCachedLuxStrength.HasValue)
                form.LuxuryStrength = hudCachedLuxStrength.Value;
            if (hudCachedLuxChallenger.HasValue)
                form.LuxuryChallengerEnabled = hudCachedLuxChallenger.Value;
            if (hudCachedLuxuryImageEnabled.HasValue)
                form.LuxuryImageEnabled = hudCachedLuxuryImageEnabled.Value;
            if (!string.IsNullOrWhiteSpace(hudCachedLuxuryImagePath))
                form.LuxuryImagePath = hudCachedLuxuryImagePath;
            if (hudCachedLuxuryUltimateBgOpacity.HasValue)
                form.LuxuryUltimateBgOpacityPercent = hudCachedLuxuryUltimateBgOpacity.Value;
            if (hudCachedIdleTextColor != 0)
                form.IdleTextColor = Color.FromArgb(hudCachedIdleTextColor);
            if (hudCachedActiveTextColor != 0)
                form.ActiveTextColor = Color.FromArgb(hudCachedActiveTextColor);
            // Opacities outside their accepted ranges are skipped: 0 to 100 for idle and 5 to 100
            // for active, so a cached active opacity of 3 leaves the form's value unchanged.
            if (hudCachedIdleOpacity >= 0 && hudCachedIdleOpacity <= 100)
                form.IdleOpacityPercent = hudCachedIdleOpacity;
            if (hudCachedActiveOpacity >= 5 && hudCachedActiveOpacity <= 100)
                form.ActiveOpacityPercent = hudCachedActiveOpacity;
            // These two flags have no unset state and are always written.
            form.AlwaysShowLastAction = hudCachedAlwaysShowLastAction;
            form.AbbreviateModifiers = hudCachedAbbreviateModifiers;
            Rectangle r = hudCachedBounds;
            // Cached bounds of exactly 64 by 64 at (0,0) are replaced by the form's current size
            // centered on the HUD anchor.
            if (r.X == 0 && r.Y == 0 && r.Width == 64 && r.Height == 64)
            {
                Rectangle anchor = GetHudAnchorRectScreen();
                r = CenterRectInAnchor(form.Size, anchor);
            }
            // The resulting rectangle passes through EnsureHudBoundsOnScreen before it is applied,
            // so cached bounds that touch no current screen land inside the primary working area.
            form.Bounds = EnsureHudBoundsOnScreen(r);
        }
        catch
        {
        }
    }
}
