/*
 * Pushes the in-memory `mainSettings` onto the running app: the UI, translation, startup and
 * shortcut options, the virtual controller output backends, the controller manager and the
 * joystick providers. `ApplyMainSettings` runs these steps in a fixed order, and most of them sit
 * in their own try/catch, so a failure in one does not stop the rest. Two fields carry state
 * between calls. `_prevVirtualX360Enabled` lets each call detect an OFF→ON or ON→OFF change of
 * virtual output, and `_isInitialApplyMainSettings` marks the first successful apply. Only on that
 * first apply does `AutoActivateVirtualControllersFromKnownControllers` fill virtual slots from
 * saved controllers that are currently connected.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BrivaNix.Controllers;

namespace BrivaNix
{
    public partial class Form1
    {
        private void ApplyMainSettings()
        {
            trayManager?.UpdateMenuTexts();

            // NOTE (UI Rebuild R1):
            // - Language is applied by the runtime translation layer (no restart).
            // - Do NOT call RebuildMainTableLayoutSafe here; changing the root TableLayoutPanel can break
            //   TableLayoutPanel.SetRowSpan() resolution in WinForms (SetRowSpan(HorizontalSplitRoot, ...)).

            try
            {
                // Each of the following UI and translation steps is isolated, so an exception in
                // one of them does not skip the virtual output and controller setup further down.
                ApplyHeaderLogoSettings();
            }
            catch
            {
                // ignore
            }

            try
            {
                ApplyMainUiTheme();
            }
            catch
            {
                // ignore
            }

            try
            {
                UpdateLayerDecoratorsRuntime();
            }
            catch
            {
                // ignore
            }

            try
            {
                RefreshJapaneseImeConvertKeyReconversionRuntimeState();
            }
            catch
            {
                // ignore
            }

            try
            {
                GetTranslationRuntime().ApplySettings(rebuildLanguageCatalog: true, allowModelLoad: false);
            }
            catch
            {
                // ignore
            }

            // Keep the analog diagnostics flag off.
            try
            {
                DiagFlags.AnalogDiagnostics = false;
            }
            catch
            {
                // ignore
            }

            // Unlike the surrounding steps, these two calls are not wrapped, so an exception from
            // either one leaves `ApplyMainSettings` before any virtual output or controller setup
            // runs.
            AccessibilityShortcutSuppressor.ApplyOrRestore(mainSettings.DisableAccessibilityShortcuts);
            StartupRegistration.Apply(mainSettings.RunAtStartup);

            // Becomes true only when the whole try block below finishes on the first apply, so the
            // auto-activation near the end runs once, after the first successful apply.
            bool initialApplyCompleted = false;
            try
            {
                // X360 出力の ON/OFF は設定に追従する
                try
                {
                    // The transition is found by comparing against the value stored at the end of
                    // the previous successful call. For example, previous false and now true
                    // freezes the providers. An unchanged value does nothing.
                    bool virtNow = mainSettings.EnableVirtualX360Output;

                    if (virtNow && !_prevVirtualX360Enabled)
                    {
                        // OFF→ON: OFF中の入力をスナップショットとして捨て、ON以降のみを流す
                        winMMJoystickProvider?.FreezeToCurrentConnectedSnapshot();
                        hidRawInputManager?.FreezeToCurrentConnectedSnapshot();

                        // PAD Macro 仮想出力判定のリセット（OFF→ON遷移時）
                        try
                        {
                            // Resets four per-slot diagnostic and base-value entries. If any array
                            // holds fewer than four items, the empty catch stops the reset partway
                            // and also skips the timestamp.
                            for (int i = 0; i < 4; i++)
                            {
                                _diagAnalogEverNonZero[i] = false;
                                _diagAnalogReportCount[i] = 0;
                                _padMacroVirtualBaseValid[i] = false;
                                _diagAnalogPrompted[i] = false;
                            }
                            _diagVirtualEnabledAtUtc = DateTime.UtcNow;
                        }
                        catch { }
                    }
                    else if (!virtNow && _prevVirtualX360Enabled)
                    {
                        // ON→OFF
                        winMMJoystickProvider?.UnfreezeSnapshot();
                        hidRawInputManager?.UnfreezeSnapshot();
                    }
                }
                catch
                {
                    // ignore
                }

                // X360(ViGEm) requires elevation; when not elevated and VirtualOutputType=X360 is saved,
                // only log it.
                bool elevatedNow = false;
                // If the elevation check fails, the process is treated as not elevated, which at
                // most adds a log line below.
                try
                {
                    elevatedNow = IsProcessElevated();
                }
                catch
                {
                    elevatedNow = false;
                }

                if (!elevatedNow && string.Equals(mainSettings.VirtualOutputType, "X360", StringComparison.OrdinalIgnoreCase))
                {
                    try { AppLogger.Info("X360AdminGuard: process is NOT elevated -> keep VirtualOutputType=X360"); } catch { }
                    // IMPORTANT:
                    // Do NOT overwrite mainSettings.VirtualOutputType here.
                    // Virtual-output-related settings are written only during shutdown (to preserve settings.json
                    // when APP is not started).
                }

                // A null type or any value other than "DS4", compared case-insensitively, falls
                // through to the X360 branch.
                bool wantDs4 = string.Equals(mainSettings.VirtualOutputType, "DS4", StringComparison.OrdinalIgnoreCase);

                bool suspended = false;
                // Suspension takes precedence over the saved settings: both managers are switched
                // off, but `mainSettings` is left unchanged, so a later apply can turn them back
                // on.
                try { suspended = VirtualOutputSuspend.IsSuspended; } catch { suspended = false; }

                if (suspended)
                {
                    // Keep user's settings, but force-disable any outputs at runtime.
                    try { virtualDS4OutputManager?.SetEnabled(false); } catch { }
                    try { virtualX360OutputManager?.SetEnabled(false); } catch { }
                    try { AppLogger.Info("Setting: VirtualOutput=SUSPENDED -> forced OFF"); } catch { }
                }
                else
                {
                    if (mainSettings.EnableVirtualX360Output)
                    {
                        // Each branch enables the chosen manager and disables the other, so at
                        // most one backend is enabled when output is on.
                        if (wantDs4)
                        {
                            try { virtualDS4OutputManager?.SetEnabled(true); } catch { }
                            try { virtualX360OutputManager?.SetEnabled(false); } catch { }
                            AppLogger.Info("Setting: EnableVirtualOutput=true Type=DS4");
                        }
                        else
                        {
                            try { virtualX360OutputManager?.SetEnabled(true); } catch { }
                            try { virtualDS4OutputManager?.SetEnabled(false); } catch { }
                            AppLogger.Info("Setting: EnableVirtualOutput=true Type=X360");
                        }
                    }
                    else
                    {
                        try { virtualX360OutputManager?.SetEnabled(false); } catch { }
                        try { virtualDS4OutputManager?.SetEnabled(false); } catch { }
                        AppLogger.Info("Setting: EnableVirtualOutput=false");
                    }
                }

                // Start も Setting 変更も「有効仮想スロットを自動でアタッチ」する（バックエンド混在を防ぐ）
                try
                {
                    // This runs whenever output is enabled in settings, including while suspended,
                    // and it can show dialogs.
                    if (mainSettings.EnableVirtualX360Output)
                    {
                        RecreateVirtualControllersFromEnabledSlots("SetVirtualOutputsFromSettings", suppressDialogs: false);
                    }
                }
                catch
                {
                    // ignore
                }

                try { UpdateVirtualPadsSummaryUi(); } catch { }

                // disable 時はポップアップを閉じて（辞書に戻して）ゴースト防止
                if (!mainSettings.EnableVirtualX360Output)
                {
                    CancelVirtualLinkPopup();
                }
                // ポップアップの提案同期（キャンセル後に必ず実行）
                try { UpdateVirtualPadsSummaryUi(); } catch { }
                // Only reached when nothing above escaped the try, so after a failed call the next
                // call compares against the older value.
                _prevVirtualX360Enabled = mainSettings.EnableVirtualX360Output;
                // Cleared inside the try: if an exception escapes above, a later call still
                // treats itself as the initial apply.
                initialApplyCompleted = _isInitialApplyMainSettings;
                _isInitialApplyMainSettings = false;
            }
            catch (Exception ex)
            {
                // The message names `SetEnabled`, but this catches any exception from the whole
                // virtual output block.
                try { AppLogger.Error($"VirtualX360 SetEnabled failed: {ex.Message}"); } catch { }
            }

            // If no controller manager exists, the stick inversion flags, the ignored XInput index
            // refresh and `Start` are all skipped.
            if (controllerManager != null)
            {
                controllerManager.InvertLeftStickVertical = mainSettings.InvertLeftStickVertical;
                controllerManager.InvertLeftStickHorizontal = mainSettings.InvertLeftStickHorizontal;
                controllerManager.InvertRightStickVertical = mainSettings.InvertRightStickVertical;
                controllerManager.InvertRightStickHorizontal = mainSettings.InvertRightStickHorizontal;
                try { controllerManager.TreatXInputAsInput = (mainSettings.EnableXInput) ? true : true; } catch { }
                // The ignored virtual XInput index is refreshed before `Start`, so the manager
                // starts with the current value.
                RefreshIgnoredVirtualXInputIndex_NoThrow("ApplyMainSettings");

                bool enableXInput = mainSettings.EnableXInput;
                controllerManager.Start();
            }

            // Runs after the controller manager has started. It depends on the initial-apply flag
            // captured inside the try block above.
            if (initialApplyCompleted)
            {
                if (mainSettings.EnableVirtualX360Output)
                {
                    AutoActivateVirtualControllersFromKnownControllers();
                }
            }

            bool enableHidBackend = true; // 起動ごとに固定: 常にON

            if (hidRawInputManager != null)
            {
                hidRawInputManager.Enabled = enableHidBackend;
            }

            if (winMMJoystickProvider != null)
            {
                // Virtual output ON: suppress WinMM shadows of the virtual pads.
                winMMJoystickProvider.SuppressVirtualPadShadows = mainSettings.EnableVirtualX360Output;

                if (enableHidBackend)
                {
                    // `Start` is called on every apply, not only the first.
                    winMMJoystickProvider.Start();
                }
                else
                {
                    winMMJoystickProvider.Stop();
                }
            }

            bool enableXInputBackend = mainSettings.EnableXInput;

            // XInput has no external backend manager; handled by ControllerManager built-in XInput collection.

            if (!enableHidBackend)
            {
                PurgePressedControllerDevice("HID");
                PurgePressedControllerDevice("WinMM");
            }

            // The final visual refresh runs after all backends are configured. The first and third
            // calls are unguarded, so an exception from them leaves the method.
            RefreshAllMappingKeyTextDisplays();
            try { RefreshModeLinkedPaletteVisuals(); } catch { }
            UpdatePressedLabelFromInputs();
            try { RefreshMainSaveButtonState(); } catch { }
        }

        /// <summary>
        /// 保存済み KnownControllers の中で現在認識できているものをスロットへ自動投入する。
        /// </summary>
        private void AutoActivateVirtualControllersFromKnownControllers()
        {
            // Slots are filled only for saved controllers whose ContainerId matches a device
            // interface present right now. Any failure is swallowed, so at worst fewer slots are
            // marked.
            try
            {
                if (!mainSettings.EnableVirtualX360Output)
                {
                    return;
                }

                List<AppSettings.KnownController> known = mainSettings.KnownControllers;
                if (known == null || known.Count == 0)
                {
                    return;
                }

                // 現在列挙できるHIDインターフェースから ContainerId を集める。
                HashSet<string> presentContainerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Present IDs are formatted as "{guid}", because `Guid.ToString()` gives no
                    // braces by default. Saved ContainerIds must include the braces to match,
                    // although case does not matter because of the set's comparer.
                    foreach (string path in DeviceContainerIdResolver.EnumeratePresentDeviceInterfacePaths())
                    {
                        if (DeviceContainerIdResolver.TryGetContainerId(path, out Guid cid) && cid != Guid.Empty)
                        {
                            string key = "{" + cid.ToString() + "}";
                            presentContainerIds.Add(key);
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                // With no present devices found, or enumeration failing, nothing is marked and
                // nothing is logged.
                if (presentContainerIds.Count == 0)
                {
                    return;
                }

                int activated = 0;
                // The backend is chosen with the same "DS4" test used in `ApplyMainSettings`. Any
                // other value marks slots on the X360 manager.
                bool backendDs4 = string.Equals(mainSettings.VirtualOutputType, "DS4", StringComparison.OrdinalIgnoreCase);

                // Slots are assigned in `KnownControllers` order, using the count activated so
                // far. For example, with [A absent, B present, C present], B gets slot 0 and C
                // gets slot 1.
                foreach (AppSettings.KnownController kc in known)
                {
                    // At most four slots are filled, numbered 0 to 3. Further present controllers
                    // are ignored.
                    if (activated >= 4) break;

                    // Null entries and blank ContainerIds are skipped without using up a slot.
                    string cid = (kc?.ContainerId ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(cid)) continue;

                    if (!presentContainerIds.Contains(cid))
                    {
                        continue;
                    }

                    try
                    {
                        if (backendDs4)
                        {
                            virtualDS4OutputManager?.MarkSlotActive(activated);
                        }
                        else
                        {
                            virtualX360OutputManager?.MarkSlotActive(activated);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                    // The counter also advances when `MarkSlotActive` throws or the manager is
                    // null, so that slot index is used up and the log count includes it.
                    activated++;
                }

                if (activated > 0)
                {
                    AppLogger.Info($"AutoActivateVirtualControllers: activated {activated} slot(s) from KnownControllers.");
                }
            }
            catch
            {
                // ignore
            }
        }

    }
}
