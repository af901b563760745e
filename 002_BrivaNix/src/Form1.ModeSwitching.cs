/*
 * Handles crash cleanup, form teardown and switching between the Normal, Hyper, Ultra and Ultimate
 * modes. The crash handlers share one release flag, so mapped output holds are released at most
 * once, whichever of thread exception, unhandled exception or application exit comes first. An
 * optional diagnostic snapshot is logged before that release. SetUiMode records the displayed mode
 * and then drives SetEditingMode, which saves the old mode's configs, rebuilds the tabs and loads
 * the new mode's configs. After that, the mode buttons, trigger labels and callouts are refreshed.
 * Colors come from the live HUD form when it exists, and otherwise from cached HUD values.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BrivaNix
{
    public partial class Form1
    {
        /// <summary>
        /// Subscribes to process-wide static events. DetachCrashSafetyHandlers in Form1_FormClosed
        /// must remove them again, or those events would keep the form referenced.
        /// </summary>
        private void AttachCrashSafetyHandlers()
        {
            try
            {
                Application.ThreadException += CrashSafety_ThreadException;
                AppDomain.CurrentDomain.UnhandledException += CrashSafety_UnhandledException;
                Application.ApplicationExit += CrashSafety_ApplicationExit;
            }
            catch { }
        }

        private void DetachCrashSafetyHandlers()
        {
            try
            {
                Application.ThreadException -= CrashSafety_ThreadException;
                AppDomain.CurrentDomain.UnhandledException -= CrashSafety_UnhandledException;
                Application.ApplicationExit -= CrashSafety_ApplicationExit;
            }
            catch { }
        }

        /// <summary>
        /// A logging failure is swallowed so that the output release still runs after it.
        /// </summary>
        private void CrashSafety_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try { CrashSafety_LogSnapshot("ThreadException", e?.Exception, false); } catch { }
            CrashSafety_ReleaseOutputs();
        }

        /// <summary>
        /// ExceptionObject need not be an Exception; any other object is logged as null. This event
        /// can be raised on a thread other than the UI thread.
        /// </summary>
        private void CrashSafety_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try { CrashSafety_LogSnapshot("UnhandledException", e?.ExceptionObject as Exception, e?.IsTerminating ?? false); } catch { }
            CrashSafety_ReleaseOutputs();
        }

        private void CrashSafety_ApplicationExit(object sender, EventArgs e)
        {
            CrashSafety_ReleaseOutputs();
        }

        private void CrashSafety_LogSnapshot(string phase, Exception ex, bool isTerminating)
        {
            try
            {
                if (!DiagFlags.FullDebugLogging)
                {
                    return;
                }

                Keys[] keyboardSnapshot;
                string[] controllerSnapshot;
                lock (_inputStateLock)
                {
                    keyboardSnapshot = new Keys[pressedKeys.Count];
                    pressedKeys.CopyTo(keyboardSnapshot);
                    controllerSnapshot = new string[pressedControllerCodes.Count];
                    pressedControllerCodes.CopyTo(controllerSnapshot);
                }

                string keyboardText = keyboardSnapshot.Length == 0
                    ? "<none>"
                    : string.Join("+", keyboardSnapshot.Select(k => (k & Keys.KeyCode).ToString()));

                string controllerText = controllerSnapshot.Length == 0
                    ? "<none>"
                    : string.Join("+", controllerSnapshot.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));

                // A label may already be disposed if the crash happens during teardown. A missing
                // or disposed label prints <null>, and a null text prints empty.
                string normalText = labelNormalMap != null && !labelNormalMap.IsDisposed
                    ? (labelNormalMap.Text ?? string.Empty)
                    : "<null>";
                string hyperText = labelHyperMap != null && !labelHyperMap.IsDisposed
                    ? (labelHyperMap.Text ?? string.Empty)
                    : "<null>";
                string ultraText = labelUltraMap != null && !labelUltraMap.IsDisposed
                    ? (labelUltraMap.Text ?? string.Empty)
                    : "<null>";
                string ultimateText = labelUltimateMap != null && !labelUltimateMap.IsDisposed
                    ? (labelUltimateMap.Text ?? string.Empty)
                    : "<null>";
                string pressedText = labelPressed != null && !labelPressed.IsDisposed
                    ? (labelPressed.Text ?? string.Empty)
                    : "<null>";

                var sb = new StringBuilder();
                sb.Append("[CRASH_DIAG] phase=").Append(phase);
                sb.Append(" terminating=").Append(isTerminating);
                // Falls back to CurrentProfileKey when the profile name is blank.
                sb.Append(" profile=").Append(string.IsNullOrWhiteSpace(currentProfileName) ? CurrentProfileKey : currentProfileName);
                sb.Append(" mode=").Append(GetExecutionMode());
                sb.Append(" virtualEnabled=").Append(mainSettings?.EnableVirtualX360Output ?? false);
                sb.Append(" virtualType=").Append(mainSettings?.VirtualOutputType ?? "<null>");
                sb.Append(" xinput=").Append(mainSettings?.EnableXInput ?? false);
                sb.Append(" hid=").Append(mainSettings?.EnableHid ?? false);
                sb.Append(" lastInput=").Append(string.IsNullOrWhiteSpace(_lastAnyBindingText) ? "<none>" : _lastAnyBindingText);
                sb.Append(" keys=").Append(keyboardText);
                sb.Append(" controller=").Append(controllerText);
                sb.Append(" normal=").Append(normalText);
                sb.Append(" hyper=").Append(hyperText);
                sb.Append(" ultra=").Append(ultraText);
                sb.Append(" ultimate=").Append(ultimateText);
                sb.Append(" pressed=").Append(pressedText);
                sb.Append(" usMapped=").Append(string.IsNullOrWhiteSpace(_usRuntimeMappedHudText) ? "<none>" : _usRuntimeMappedHudText);
                sb.Append(" usPressed=").Append(string.IsNullOrWhiteSpace(_usRuntimePressedHudText) ? "<none>" : _usRuntimePressedHudText);
                sb.Append(" usAsset=").Append(string.IsNullOrWhiteSpace(_usRuntimeMappedAssetKey) ? "<none>" : _usRuntimeMappedAssetKey);

                AppLogger.Full(sb.ToString());
                // Interpolating ex itself appends its full ToString text, which includes the stack
                // trace.
                if (ex != null)
                {
                    AppLogger.Error($"[CRASH_DIAG] exceptionType={ex.GetType().FullName} message={ex.Message} stack={ex}");
                }
            }
            catch { }
        }

        /// <summary>
        /// Interlocked.Exchange sets the flag to 1 and returns the old value, so only the first
        /// caller on any thread sees 0 and releases outputs. For example, a ThreadException
        /// followed by ApplicationExit releases only once. The flag is never cleared here, so later
        /// calls return at once.
        /// </summary>
        private void CrashSafety_ReleaseOutputs()
        {
            if (Interlocked.Exchange(ref _crashSafetyReleased, 1) != 0)
            {
                return;
            }

            try
            {
                ReleaseAllMappedOutputHolds();
            }
            catch { }
        }
        /// <summary>
        /// Translation integration and crash handlers go first. Each hook then has its handlers
        /// removed before Dispose, so no callback lands on a closing form. Each manager is disposed
        /// and its field nulled, so a repeated call skips it. The virtual output managers and the
        /// edit history timer sit inside try, so a failing Dispose does not stop the remaining
        /// cleanup. The static LanguageChanged event is unsubscribed last.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            DisposeTranslationIntegration();
            DetachCrashSafetyHandlers();

            if (globalHook != null)
            {
                globalHook.KeyDown -= GlobalHook_KeyDown;
                globalHook.KeyUp -= GlobalHook_KeyUp;
                globalHook.Dispose();
                globalHook = null;
            }
            if (globalMouseHook != null)
            {
                globalMouseHook.ButtonDown -= GlobalMouseHook_ButtonDown;
                globalMouseHook.ButtonUp -= GlobalMouseHook_ButtonUp;
                globalMouseHook.Dispose();
                globalMouseHook = null;
            }

            controllerManager?.Dispose();
            controllerManager = null;
            try { virtualX360OutputManager?.Dispose(); } catch { }
            virtualX360OutputManager = null;
            try { virtualDS4OutputManager?.Dispose(); } catch { }
            virtualDS4OutputManager = null;
            hidRawInputManager?.Dispose();
            hidRawInputManager = null;
            winMMJoystickProvider?.Dispose();
            winMMJoystickProvider = null;
            trayManager?.Dispose();
            trayManager = null;
            try { _mainEditHistoryTimer?.Stop(); } catch { }
            try { _mainEditHistoryTimer?.Dispose(); } catch { }
            _mainEditHistoryTimer = null;
            BrivaNix.Localization.LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
        }

        #region Config Management & UI Switching

        /// <summary>
        /// Empties the extra-tab lists, then gives each of the 12 top and 12 side slots a fresh
        /// ButtonConfig for all four modes, in both the live and baseline arrays.
        /// CaptureBaselineFromCurrent runs only after that. The arrays must already exist with at
        /// least 12 elements.
        /// </summary>
        private void InitConfigs()
        {
            normalExtraTabs.Clear();
            hyperExtraTabs.Clear();
            ultraExtraTabs.Clear();
            ultimateExtraTabs.Clear();
            baselineNormalExtraTabs.Clear();
            baselineHyperExtraTabs.Clear();
            baselineUltraExtraTabs.Clear();
            baselineUltimateExtraTabs.Clear();

            for (int i = 0; i < 12; i++)
            {
                normalTopConfig[i] = new ButtonConfig();
                hyperTopConfig[i] = new ButtonConfig();
                ultraTopConfig[i] = new ButtonConfig();
                ultimateTopConfig[i] = new ButtonConfig();
                normalSideConfig[i] = new ButtonConfig();
                hyperSideConfig[i] = new ButtonConfig();
                ultraSideConfig[i] = new ButtonConfig();
                ultimateSideConfig[i] = new ButtonConfig();

                baselineNormalTop[i] = new ButtonConfig();
                baselineHyperTop[i] = new ButtonConfig();
                baselineUltraTop[i] = new ButtonConfig();
                baselineUltimateTop[i] = new ButtonConfig();
                baselineNormalSide[i] = new ButtonConfig();
                baselineHyperSide[i] = new ButtonConfig();
                baselineUltraSide[i] = new ButtonConfig();
                baselineUltimateSide[i] = new ButtonConfig();
            }

            CaptureBaselineFromCurrent();
        }

        /// <summary>
        /// Before the UI is built, only editingMode is recorded and no controls are touched.
        /// Afterwards, currentUiMode must be set first because SetEditingMode reads it through
        /// GetUiAccentColor. UpdateTriggerSummaryLabel runs after UpdateTopModeVisibility because
        /// it re-shows the callout and hint labels that the visibility pass hides.
        /// </summary>
        private void SetUiMode(UiMode mode)
        {
            currentUiMode = mode;

            if (!uiInitialized)
            {
                editingMode = mode;
                return;
            }

            // ここで「編集対象(設定タブ)」も切り替える（ボタンが効いている実感を出す）
            SetEditingMode(mode);

            UpdateModeButtonsVisual();
            UpdateTopModeVisibility();
            UpdateTriggerSummaryLabel();
        }

        /// <summary>
        /// A null btnModeNormal is taken to mean the mode buttons are not built yet. All four
        /// buttons share one palette, and only the one matching currentUiMode is drawn as active.
        /// </summary>
        private void UpdateModeButtonsVisual()
        {
            if (btnModeNormal == null) return;
            ModeButtonLinkPalette.PaletteState palette = BuildModeButtonPalette();
            ModeButtonLinkPalette.Apply(btnModeNormal, palette, UiMode.Normal, currentUiMode == UiMode.Normal);
            ModeButtonLinkPalette.Apply(btnModeHyper, palette, UiMode.Hyper, currentUiMode == UiMode.Hyper);
            ModeButtonLinkPalette.Apply(btnModeUltra, palette, UiMode.Ultra, currentUiMode == UiMode.Ultra);
            ModeButtonLinkPalette.Apply(btnModeUltimate, palette, UiMode.Ultimate, currentUiMode == UiMode.Ultimate);
        }

        /// <summary>
        /// Prefers the live HUD setting. If the HUD is gone or reading it throws, the cached value
        /// is used, and no cached value gives false.
        /// </summary>
        private bool IsChallengerModeLinkAvailable()
        {
            try
            {
                if (hudForm != null && !hudForm.IsDisposed)
                {
                    return hudForm.LuxuryChallengerEnabled;
                }
            }
            catch
            {
            }

            return hudCachedLuxChallenger ?? false;
        }

        /// <summary>
        /// Starts from fixed default colors and overrides them from the live HUD form. Without a
        /// HUD, each cached ARGB value replaces its default only when nonzero, so 0 counts as not
        /// cached. Any exception keeps whatever colors were set so far.
        /// </summary>
        private ModeButtonLinkPalette.PaletteState BuildModeButtonPalette()
        {
            Color normalBase = Color.LimeGreen;
            Color hyperBase = Color.DarkOrange;
            Color ultraBase = Color.DeepSkyBlue;
            Color ultimateBase = Color.Violet;
            Color sliderTextBase = Color.Gainsboro;
            Color challengerTextBase = Color.White;

            try
            {
                if (hudForm != null && !hudForm.IsDisposed)
                {
                    normalBase = hudForm.IdleColor;
                    hyperBase = hudForm.ActiveColor;
                    ultraBase = hudForm.UltraColor;
                    ultimateBase = hudForm.UltimateColor;
                    sliderTextBase = hudForm.IdleTextColor;
                    challengerTextBase = hudForm.ActiveTextColor;
                }
                else
                {
                    if (hudCachedIdleBackColor != 0)
                        normalBase = Color.FromArgb(hudCachedIdleBackColor);
                    if (hudCachedActiveBackColor != 0)
                        hyperBase = Color.FromArgb(hudCachedActiveBackColor);
                    if (hudCachedUltraBackColor != 0)
                        ultraBase = Color.FromArgb(hudCachedUltraBackColor);
                    if (hudCachedUltimateBackColor != 0)
                        ultimateBase = Color.FromArgb(hudCachedUltimateBackColor);
                    if (hudCachedIdleTextColor != 0)
                        sliderTextBase = Color.FromArgb(hudCachedIdleTextColor);
                    if (hudCachedActiveTextColor != 0)
                        challengerTextBase = Color.FromArgb(hudCachedActiveTextColor);
                }
            }
            catch
            {
            }

            return ModeButtonLinkPalette.Build(
                mainSettings,
                IsChallengerModeLinkAvailable(),
                normalBase,
                hyperBase,
                ultraBase,
                ultimateBase,
                sliderTextBase,
                challengerTextBase);
        }

        /// <summary>
        /// Picks the palette's base color for the displayed mode. SetEditingMode uses it to tint
        /// row text and tabs.
        /// </summary>
        private Color GetUiAccentColor()
        {
            return ModeButtonLinkPalette.GetBaseColor(BuildModeButtonPalette(), currentUiMode);
        }

        /// <summary>
        /// F13 through F24 are contiguous enum values, so a numeric range check covers all twelve
        /// keys. Null returns false.
        /// </summary>
        private static bool IsF13ToF24(Keys? k) => k != null && (int)k.Value >= (int)Keys.F13 && (int)k.Value <= (int)Keys.F24;

        /// <summary>
        /// The bare modifier flags are mapped before masking, because Keys.Control &amp;
        /// Keys.KeyCode is Keys.None and the key would be lost. After masking, left and right
        /// variants fold to the generic key, so LControlKey, RControlKey and Keys.Control all
        /// become ControlKey, while Ctrl+A becomes A.
        /// </summary>
        private static Keys NormalizePhysicalLayerTriggerKey(Keys key)
        {
            if (key == Keys.Control) return Keys.ControlKey;
            if (key == Keys.Shift) return Keys.ShiftKey;
            if (key == Keys.Alt) return Keys.Menu;

            key &= Keys.KeyCode;
            return key switch
            {
                Keys.LControlKey or Keys.RControlKey => Keys.ControlKey,
                Keys.LShiftKey or Keys.RShiftKey => Keys.ShiftKey,
                Keys.LMenu or Keys.RMenu => Keys.Menu,
                _ => key
            };
        }

        private static bool IsModifierPhysicalLayerTriggerKey(Keys? key)
        {
            if (!key.HasValue) return false;
            Keys normalized = NormalizePhysicalLayerTriggerKey(key.Value);
            return normalized == Keys.ControlKey || normalized == Keys.ShiftKey || normalized == Keys.Menu;
        }

        /// <summary>
        /// Normalizes both sides, so a trigger set as LShiftKey matches a pressed RShiftKey. An
        /// unset trigger never matches.
        /// </summary>
        private static bool PhysicalLayerTriggerMatches(Keys? configured, Keys actual)
        {
            if (configured == null) return false;
            return NormalizePhysicalLayerTriggerKey(configured.Value) == NormalizePhysicalLayerTriggerKey(actual);
        }

        /// <summary>
        /// Shows the three modifiers by their short names and any other key by its enum name; for
        /// example, RMenu is shown as ALT.
        /// </summary>
        private static string FormatPhysicalLayerTriggerKey(Keys? key)
        {
            if (key == null) return Strings.ComboUnset;
            Keys normalized = NormalizePhysicalLayerTriggerKey(key.Value);
            return normalized switch
            {
                Keys.ControlKey => "CTRL",
                Keys.ShiftKey => "SHIFT",
                Keys.Menu => "ALT",
                _ => normalized.ToString()
            };
        }
        /// <summary>
        /// The shift summary shows only in Normal, and the Hyper and Ultra key pickers only in
        /// their own modes. The callout and hint are always hidden here, and
        /// UpdateTriggerSummaryLabel decides whether to show them again.
        /// </summary>
        private void UpdateTopModeVisibility()
        {
            bool isNormal = (currentUiMode == UiMode.Normal);

            if (labelShiftSummaryTitle != null)
            {
                labelShiftSummaryTitle.Visible = isNormal;
            }
            if (labelShiftSummary != null)
            {
                labelShiftSummary.Visible = isNormal;
            }
            if (labelTriggerCallout != null) labelTriggerCallout.Visible = false;
            if (labelTriggerHint != null) labelTriggerHint.Visible = false;

            bool isHyper = (currentUiMode == UiMode.Hyper);
            if (labelHyperKey != null) labelHyperKey.Visible = isHyper;
            if (comboHyperKey != null) comboHyperKey.Visible = isHyper;

            bool isUltra = (currentUiMode == UiMode.Ultra);
            if (labelUltraKey != null) labelUltraKey.Visible = isUltra;
            if (comboUltraKey != null) comboUltraKey.Visible = isUltra;

            bool isUltimate = (currentUiMode == UiMode.Ultimate);
            if (labelUltimateInfo != null) labelUltimateInfo.Visible = isUltimate;

            UpdateHyperPhysicalUiVisibility();
            UpdateUltraPhysicalUiVisibility();
        }

        /// <summary>
        /// The summary shows both trigger keys by raw enum name, with an unset key shown as
        /// ComboUnset. At most one callout text shows, in this priority: missing Hyper key, missing
        /// Ultra key, Hyper on F13 to F24, Ultra on F13 to F24. Each case applies only in its own
        /// mode. For example, in Hyper with hyperTriggerKey F15, the callout fills
        /// HyperTriggerCalloutFormat with the Ultra key text, the hint shows and labelHyperKey is
        /// hidden.
        /// </summary>
        private void UpdateTriggerSummaryLabel()
        {
            string h = hyperTriggerKey?.ToString() ?? Strings.ComboUnset;
            string u = ultraTriggerKey?.ToString() ?? Strings.ComboUnset;

            if (labelShiftSummary != null)
            {
                labelShiftSummary.Text = string.Format(Strings.ShiftSummaryFormat, h, u);
            }

            bool needHyperKey = (currentUiMode == UiMode.Hyper && hyperTriggerKey == null);
            bool needUltraKey = (currentUiMode == UiMode.Ultra && ultraTriggerKey == null);
            bool hyperF13Plus = (currentUiMode == UiMode.Hyper && IsF13ToF24(hyperTriggerKey));
            bool ultraF13Plus = (currentUiMode == UiMode.Ultra && IsF13ToF24(ultraTriggerKey));

            bool hasF13Plus = hyperF13Plus || ultraF13Plus;
            bool hasCallout = hasF13Plus || needHyperKey || needUltraKey;

            if (labelTriggerCallout != null)
            {
                labelTriggerCallout.Visible = hasCallout;
                if (needHyperKey)
                    labelTriggerCallout.Text = Strings.HyperTriggerNeedKey;
                else if (needUltraKey)
                    labelTriggerCallout.Text = Strings.UltraTriggerNeedKey;
                else if (hyperF13Plus)
                    labelTriggerCallout.Text = string.Format(Strings.HyperTriggerCalloutFormat, u);
                else if (ultraF13Plus)
                    labelTriggerCallout.Text = string.Format(Strings.UltraTriggerCalloutFormat, h);
                else
                    labelTriggerCallout.Text = string.Empty;
            }

            if (labelTriggerHint != null)
            {
                labelTriggerHint.Visible = hasF13Plus;
                labelTriggerHint.Text = hasF13Plus ? Strings.TriggerActionHint : string.Empty;
            }

            // Only the current mode's key label changes, overriding the visibility that
            // UpdateTopModeVisibility gave it.
            if (labelHyperKey != null && currentUiMode == UiMode.Hyper)
                labelHyperKey.Visible = !(hyperF13Plus || needHyperKey);
            if (labelUltraKey != null && currentUiMode == UiMode.Ultra)
                labelUltraKey.Visible = !(ultraF13Plus || needUltraKey);
        }


        /// <summary>
        /// Does nothing unless both triggers hold the same value. The side named by changedIsHyper
        /// is cleared and its combo reset to index 0, while the other side keeps the key. The
        /// message names the mode that kept it. MarkDirty and the summary refresh run even when
        /// silent.
        /// </summary>
        private void ValidateTriggerKeyUniqueness(bool silent, bool changedIsHyper)
        {
            if (hyperTriggerKey == null || ultraTriggerKey == null) return;
            if (hyperTriggerKey.Value != ultraTriggerKey.Value) return;

            Keys dup = hyperTriggerKey.Value;

            if (changedIsHyper)
            {
                hyperTriggerKey = null;
                if (comboHyperKey != null)
                {
                    // The flag is raised only around the index change and lowered in finally, even
                    // if setting the index throws.
                    suppressTriggerKeyComboEvents = true;
                    try
                    {
                        comboHyperKey.SelectedIndex = 0;
                    }
                    finally
                    {
                        suppressTriggerKeyComboEvents = false;
                    }
                }
            }
            else
            {
                ultraTriggerKey = null;
                if (comboUltraKey != null)
                {
                    suppressTriggerKeyComboEvents = true;
                    try
                    {
                        comboUltraKey.SelectedIndex = 0;
                    }
                    finally
                    {
                        suppressTriggerKeyComboEvents = false;
                    }
                }
            }

            if (!silent)
            {
                MessageBox.Show(
                    string.Format(Strings.TriggerKeyConflictMessageFormat, dup, changedIsHyper ? "ULTRA" : "Hyper"),
                    Strings.TriggerKeyConflictTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            MarkDirty();
            UpdateTriggerSummaryLabel();
        }



        /// <summary>
        /// Returns early when the mode is unchanged, so configs are not saved and reloaded
        /// needlessly. The old mode's configs are saved and any active key capture is cancelled
        /// before editingMode changes. Tab layout and pages are built before LoadConfigs, so its
        /// values have controls to land in. isLoadingConfig is restored to its earlier value rather
        /// than cleared.
        /// </summary>
        private void SetEditingMode(UiMode mode)
        {
            if (!uiInitialized)
            {
                editingMode = mode;
                return;
            }

            if (editingMode == mode) return;

            SaveConfigs(editingMode);

            isSwitchingMode = true;
            bool wasLoading = isLoadingConfig;
            isLoadingConfig = true;

            try
            {
                SuspendLayout();
                try { tabMain?.SuspendLayout(); } catch { }
                CancelActiveKeyCaptureAndRestore();
                editingMode = mode;

                ApplyTabLayoutForCurrentMode();
                EnsureAllTabPagesUiBuilt();

                LoadConfigs(editingMode);

                Color accent = GetUiAccentColor();
                UpdateAllRowTextColors(accent);

                if (tabManager != null && tabMain != null)
                {
                    tabManager.EnabledTextColor = accent;
                    tabManager.AccentColor = accent;
                    tabManager.MaxTabCount = 10; // 現状10段タブ固定
                    tabMain.Invalidate();
                }

                UpdateCurrentTabBorderColors();
            }
            finally
            {
                try { tabMain?.ResumeLayout(false); } catch { }
                try { ResumeLayout(false); } catch { }
                isLoadingConfig = wasLoading;
                isSwitchingMode = false;
            }
        }

        /// <summary>
        /// Uses GetExecutionMode rather than currentUiMode. Any value outside the four modes shows
        /// the Normal status.
        /// </summary>
        private void UpdateHyperStateLabel()
        {
            var mode = GetExecutionMode();

            labelStatus.Text = mode switch
            {
                UiMode.Normal => Strings.StatusNormal,
                UiMode.Hyper => Strings.StatusHyper,
                UiMode.Ultra => Strings.StatusUltra,
                UiMode.Ultimate => Strings.StatusUltimate,
                _ => Strings.StatusNormal
            };

        }

        /// <summary>
        /// Calls from other threads are re-posted with BeginInvoke. Each call bumps
        /// _statusFlashToken and replaces the previous timer, so only the latest flash restores the
        /// status, and a stale tick sees a different token and returns. The interval is at least
        /// 120 ms; for example, a durationMs of 50 becomes 120.
        /// </summary>
        internal void ShowTransientStatusLine(string text, int durationMs = 900)
        {
            if (IsDisposed)
            {
                return;
            }

            if (!uiInitialized)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(() => ShowTransientStatusLine(text, durationMs)));
                }
                catch { }
                return;
            }

            _statusFlashToken++;
            int token = _statusFlashToken;

            try
            {
                labelStatus.Text = text ?? string.Empty;
            }
            catch { }

            try
            {
                _statusFlashTimer?.Stop();
                _statusFlashTimer?.Dispose();
            }
            catch { }

            _statusFlashTimer = new System.Windows.Forms.Timer { Interval = Math.Max(120, durationMs) };
            // On its first tick, the handler restores the mode status text and then stops the
            // timer in finally, so it fires only once.
            _statusFlashTimer.Tick += (_, __) =>
            {
                try
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    if (token != _statusFlashToken)
                    {
                        return;
                    }

                    UpdateHyperStateLabel();
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        _statusFlashTimer?.Stop();
                    }
                    catch
                    {
                    }
                }
            };

            try
            {
                _statusFlashTimer.Start();
            }
            catch
            {
            }
        }

        #endregion
    }
}
