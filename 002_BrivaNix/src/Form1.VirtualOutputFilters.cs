/*
 * Filters one physical controller's XInput state before it reaches a virtual output, and builds
 * the set of inputs withheld from passthrough. ApplyVirtualOutputFilters looks up per-device
 * settings by device key, with "XInput:0" as both fallback and merge source. It then applies, in
 * order, an optional button remap, stick deadzones, stick swap, inversion that depends on camera
 * mode, trigger digitizing or trigger deadzones, and finally suppression.
 * CollectCurrentlySuppressedControllerInputsForPassthrough collects binding strings from the
 * enabled tabs of the current mode, and ApplyVirtualOutputFilters clears only the kill-set entries
 * prefixed "XInput:". DiagLogAnalogOut logs per-slot analog output at most once per 250 ms and
 * prompts once if a slot never reports analog movement.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Media;
using System.Numerics;
using System.Text.Json;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using Microsoft.Win32;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using static BrivaNix.Form1.UiMode;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Per-slot analog diagnostics; it reads and updates the per-slot counters, flags and
        /// timestamps indexed by slot, and every failure is swallowed so diagnostics never throw
        /// into the caller.
        /// </summary>
        private void DiagLogAnalogOut(uint slot, in BrivaNix.Controllers.XInputNative.XInputState st)
        {
            if (!DiagFlags.AnalogDiagnostics) return;
            // Slots above 3 are ignored, so idx stays within 0..3 for every per-slot array used
            // below.
            if (slot > 3) return;
            try
            {
                int idx = (int)slot;
                // Counting and the non-zero check run before the throttle, so every report counts
                // toward the 120-report prompt threshold even when it is not logged.
                _diagAnalogReportCount[idx]++;
                if (IsAnalogNonZero(in st)) _diagAnalogEverNonZero[idx] = true;

                long now = System.DateTime.UtcNow.Ticks;
                // A stored value of 0 means the slot has never logged, so the first report always
                // logs; e.g. last logged at T, a call at T+100 ms returns, a call at T+300 ms
                // logs.
                long last = System.Threading.Interlocked.Read(ref _diagLastAnalogOutLogTicksUtc[idx]);
                if (last > 0)
                {
                    var elapsed = new System.TimeSpan(now - last);
                    if (elapsed.TotalMilliseconds < 250) return;
                }
                // The timestamp is stored before the log line is written, so a failing log call
                // still throttles the next 250 ms.
                System.Threading.Interlocked.Exchange(ref _diagLastAnalogOutLogTicksUtc[idx], now);

                // Buttons are printed as four hex digits; axes and triggers as signed and unsigned
                // decimals.
                AppLogger.Info(
                    $"[AnalogOut:slot{idx}] " +
                    $"btn=0x{st.Gamepad.wButtons:X4} " +
                    $"LX={st.Gamepad.sThumbLX} LY={st.Gamepad.sThumbLY} RX={st.Gamepad.sThumbRX} RY={st.Gamepad.sThumbRY} " +
                    $"LT={st.Gamepad.bLeftTrigger} RT={st.Gamepad.bRightTrigger}");

                try
                {
                    // The prompt fires at most once per slot, only after at least 120 reports in
                    // which no analog value was ever non-zero.
                    if (!_diagAnalogPrompted[idx] && !_diagAnalogEverNonZero[idx] && _diagAnalogReportCount[idx] >= 120)
                    {
                        var tStart = _diagVirtualEnabledAtUtc;
                        // DateTime.MinValue means no enable time was recorded, which blocks the
                        // prompt; otherwise at least 5 seconds must have passed since the virtual
                        // output was enabled.
                        if (tStart != System.DateTime.MinValue && (System.DateTime.UtcNow - tStart).TotalSeconds >= 5.0)
                        {
                            // The flag is set before queuing, so later reports on this slot cannot
                            // queue a second message box.
                            _diagAnalogPrompted[idx] = true;
                            try
                            {
                                // BeginInvoke posts the modal message box to the UI thread without
                                // blocking the calling thread.
                                BeginInvoke(new System.Action(() =>
                                {
                                    try
                                    {
                                        System.Windows.Forms.MessageBox.Show(
                                            this,
                                            Strings.AnalogDiagPromptMessage,
                                            Strings.AnalogDiagPromptTitle,
                                            System.Windows.Forms.MessageBoxButtons.OK,
                                            System.Windows.Forms.MessageBoxIcon.Information);
                                    }
                                    catch { }
                                }));
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns a case-insensitive set of binding strings to keep out of passthrough:
        /// single-part key bindings always, chord parts only while the chord is held, plus the two
        /// physical trigger bindings.
        /// </summary>
        private System.Collections.Generic.HashSet<string> CollectCurrentlySuppressedControllerInputsForPassthrough()
        {
            var suppress = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

            System.Collections.Generic.HashSet<string> fullPressed;
            System.Collections.Generic.HashSet<string> filteredPressed;
            // If either pressed-set query throws, both become empty, so multi-part chords cannot
            // match and only single bindings and trigger bindings are collected.
            try
            {
                fullPressed = GetFullPressedControllerSetForMatching();
                filteredPressed = GetFilteredPressedControllerSetForMatching();
            }
            catch
            {
                fullPressed = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                filteredPressed = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            }

            // Only the current execution mode is evaluated; the loop below runs once over a
            // one-element array.
            UiMode modeEval = GetExecutionMode();
            UiMode[] modesEval = new[] { modeEval };

            foreach (var m in modesEval)
            {
                int tabCount = GetTabCountForMode(m);
                for (int tab = 0; tab < tabCount; tab++)
                {
                    if (!IsTabEnabledForMode(m, tab))
                        continue;

                    ButtonConfig[] cfgs;
                    try
                    {
                        // A tab whose configuration cannot be read is skipped instead of aborting
                        // the whole collection.
                        cfgs = GetTabConfigArray(m, tab);
                    }
                    catch
                    {
                        continue;
                    }

                    for (int i = 0; i < cfgs.Length; i++)
                    {
                        ButtonConfig cfg = cfgs[i];
                        if (cfg == null || cfg.Upper == null)
                            continue;

                        // Only upper-slot entries in KeyInput mode carry controller bindings here;
                        // other modes are ignored.
                        if (cfg.Upper.Mode != KeyMode.KeyInput)
                            continue;

                        string raw = cfg.Upper.KeyText?.Trim() ?? string.Empty;
                        // "-" is treated the same as an empty binding.
                        if (string.IsNullOrWhiteSpace(raw) || raw == "-")
                            continue;

                        string[] parts = SplitChordParts(raw);
                        if (parts.Length == 0)
                            continue;

                        var normalized = new System.Collections.Generic.List<string>(parts.Length);
                        bool allOk = true;

                        foreach (string p0 in parts)
                        {
                            // Each part is normalized and parsed; if any part fails, the whole
                            // entry is skipped, so a chord is never suppressed partially.
                            if (!BrivaNix.Controllers.ControllerBinding.TryParse(NormalizeControllerBindingTextForMatch(p0), out BrivaNix.Controllers.ControllerBinding b0))
                            {
                                allOk = false;
                                break;
                            }

                            // The parsed binding's ToString form is stored rather than the raw
                            // text, so the set entries come from the parsed value.
                            normalized.Add(b0.ToString());
                        }

                        if (!allOk || normalized.Count == 0)
                            continue;

                        // A single binding is suppressed whether or not it is currently pressed.
                        if (normalized.Count == 1)
                        {
                            suppress.Add(normalized[0]);
                            continue;
                        }

                        string[] chordArr = normalized.ToArray();

                        // A chord's parts are added only when ControllerBindingSetEquals accepts
                        // the full or the filtered pressed set against it; otherwise each part
                        // passes through normally while held alone.
                        if (ControllerBindingSetEquals(fullPressed, chordArr) || ControllerBindingSetEquals(filteredPressed, chordArr))
                        {
                            foreach (var p in normalized)
                                suppress.Add(p);
                        }
                    }
                }
            }

            // Physical Switch Triggers should also suppress their mapped physical controller inputs from passthrough while active,
            // but only when the Trigger config contains controller bindings.
            try
            {
                // The trigger binding is added whenever it parses, without checking whether it is
                // currently pressed; a parse failure just skips it.
                if (!string.IsNullOrWhiteSpace(hyperPhysicalTriggerController) && BrivaNix.Controllers.ControllerBinding.TryParse(hyperPhysicalTriggerController, out BrivaNix.Controllers.ControllerBinding hc))
                    suppress.Add(hc.ToString());
            }
            catch
            {
            }

            try
            {
                // Same rule for the second physical trigger binding.
                if (!string.IsNullOrWhiteSpace(ultraPhysicalTriggerController) && BrivaNix.Controllers.ControllerBinding.TryParse(ultraPhysicalTriggerController, out BrivaNix.Controllers.ControllerBinding uc))
                    suppress.Add(uc.ToString());
            }
            catch
            {
            }

            return suppress;
        }

        /// <summary>
        /// Runs the per-device output pipeline; the order matters, e.g. the deadzone applies to the
        /// physical stick values before a swap moves them to the other stick.
        /// </summary>
        private static BrivaNix.Controllers.XInputNative.XInputState ApplyVirtualOutputFilters(
            string deviceKey,
            BrivaNix.Controllers.XInputNative.XInputState st,
            BrivaNix.AppSettings.MainSettings settings,
            System.Collections.Generic.HashSet<string> passthroughKill,
            bool layerPassthroughEnabled)
        {
            // Without settings the state passes through unchanged.
            if (settings == null)
                return st;

            var dict = settings.GetControllerDeviceSettingsForCurrentOutput();

            deviceKey = deviceKey ?? string.Empty;
            // A blank device key also returns the input unchanged, before any lookup.
            if (string.IsNullOrWhiteSpace(deviceKey))
                return st;

            // Settings for an unknown device key fall back to "XInput:0", then to the defaults.
            // When "XInput:0" exists, it doubles as the merge source, so it is effectively merged
            // with itself.
            if (!dict.TryGetValue(deviceKey, out var s) || s == null)
            {
                // When neither the device key nor "XInput:0" has an entry, fresh default settings
                // are used and merge below stays null.
                if (!dict.TryGetValue("XInput:0", out s) || s == null)
                    s = new BrivaNix.AppSettings.ControllerPerDeviceSettings();
            }

            var outSt = st;

            // Any non-zero map field, including a negative one, selects the remap path.
            if (HasAnyPassthroughMap(s))
            {
                // Any output type other than "X360", compared case-insensitively, uses the DS4
                // button layout in the remap.
                bool isX360Out = string.Equals(settings.VirtualOutputType, "X360", System.StringComparison.OrdinalIgnoreCase);
                outSt = ApplyPassthroughMapToXInput(st, s, isX360Out);
            }

            // Camera mode counts as on if either this device or "XInput:0" reports it on.
            bool cameraOn = BrivaNix.Controllers.CameraModeRuntime.Get(deviceKey, s.CameraModeDefaultOn);
            BrivaNix.AppSettings.ControllerPerDeviceSettings merge = null;
            try
            {
                if (dict.TryGetValue("XInput:0", out var m0) && m0 != null)
                {
                    merge = m0;
                    cameraOn = cameraOn || BrivaNix.Controllers.CameraModeRuntime.Get("XInput:0", m0.CameraModeDefaultOn);
                }
            }
            catch
            {
            }

            // A deadzone of 0 means "inherit from XInput:0"; e.g. device left stick 0 with
            // XInput:0 at 10 gives 10, so a device cannot force 0 while XInput:0 is non-zero.
            int dzL = s.DeadzoneLeftStick;
            int dzR = s.DeadzoneRightStick;
            int dzTL = s.DeadzoneLT;
            int dzTR = s.DeadzoneRT;
            try
            {
                if (merge != null)
                {
                    if (dzL == 0) dzL = merge.DeadzoneLeftStick;
                    if (dzR == 0) dzR = merge.DeadzoneRightStick;
                    if (dzTL == 0) dzTL = merge.DeadzoneLT;
                    if (dzTR == 0) dzTR = merge.DeadzoneRT;
                }
            }
            catch
            {
            }

            // The deadzone applies to each axis on its own, not radially; e.g. 10% gives threshold
            // 3276, so LX=2000 becomes 0 while LY=20000 stays.
            if (dzL > 0)
            {
                outSt.Gamepad.sThumbLX = ApplyDeadzoneAxis(outSt.Gamepad.sThumbLX, dzL);
                outSt.Gamepad.sThumbLY = ApplyDeadzoneAxis(outSt.Gamepad.sThumbLY, dzL);
            }
            if (dzR > 0)
            {
                outSt.Gamepad.sThumbRX = ApplyDeadzoneAxis(outSt.Gamepad.sThumbRX, dzR);
                outSt.Gamepad.sThumbRY = ApplyDeadzoneAxis(outSt.Gamepad.sThumbRY, dzR);
            }

            // Stick swap (applied before inversion)
            bool swapSticks = s.SwapAnalogSticks;
            try
            {
                // Swap is on if either the device or XInput:0 enables it.
                if (!swapSticks && merge != null) swapSticks = merge.SwapAnalogSticks;
            }
            catch { }
            if (swapSticks)
            {
                short tx = outSt.Gamepad.sThumbLX; short ty = outSt.Gamepad.sThumbLY;
                outSt.Gamepad.sThumbLX = outSt.Gamepad.sThumbRX; outSt.Gamepad.sThumbLY = outSt.Gamepad.sThumbRY;
                outSt.Gamepad.sThumbRX = tx; outSt.Gamepad.sThumbRY = ty;
            }

            // Camera mode selects a separate set of invert flags; each flag is then ORed with the
            // same flag from XInput:0.
            bool invLX = cameraOn ? s.CameraInvertLeftStickHorizontal : s.InvertLeftStickHorizontal;
            bool invLY = cameraOn ? s.CameraInvertLeftStickVertical : s.InvertLeftStickVertical;
            bool invRX = cameraOn ? s.CameraInvertRightStickHorizontal : s.InvertRightStickHorizontal;
            bool invRY = cameraOn ? s.CameraInvertRightStickVertical : s.InvertRightStickVertical;

            try
            {
                if (merge != null)
                {
                    if (cameraOn)
                    {
                        invLX = invLX || merge.CameraInvertLeftStickHorizontal;
                        invLY = invLY || merge.CameraInvertLeftStickVertical;
                        invRX = invRX || merge.CameraInvertRightStickHorizontal;
                        invRY = invRY || merge.CameraInvertRightStickVertical;
                    }
                    else
                    {
                        invLX = invLX || merge.InvertLeftStickHorizontal;
                        invLY = invLY || merge.InvertLeftStickVertical;
                        invRX = invRX || merge.InvertRightStickHorizontal;
                        invRY = invRY || merge.InvertRightStickVertical;
                    }
                }
            }
            catch
            {
            }

            // Inversion runs after the swap, so the flags refer to the output stick positions.
            if (invLX) outSt.Gamepad.sThumbLX = InvertAxisSafe(outSt.Gamepad.sThumbLX);
            if (invLY) outSt.Gamepad.sThumbLY = InvertAxisSafe(outSt.Gamepad.sThumbLY);
            if (invRX) outSt.Gamepad.sThumbRX = InvertAxisSafe(outSt.Gamepad.sThumbRX);
            if (invRY) outSt.Gamepad.sThumbRY = InvertAxisSafe(outSt.Gamepad.sThumbRY);

            bool disableTrig = s.DisableTriggerPressure;
            try
            {
                // Trigger digitizing is on if either the device or XInput:0 enables it.
                if (!disableTrig && dict.TryGetValue("XInput:0", out var m1) && m1 != null)
                    disableTrig = m1.DisableTriggerPressure;
            }
            catch
            {
            }

            if (disableTrig)
            {
                // Triggers become all-or-nothing with a threshold of 30: 31 gives 255 and 30 gives
                // 0; trigger deadzones are not applied in this branch.
                outSt.Gamepad.bLeftTrigger = outSt.Gamepad.bLeftTrigger > 30 ? (byte)255 : (byte)0;
                outSt.Gamepad.bRightTrigger = outSt.Gamepad.bRightTrigger > 30 ? (byte)255 : (byte)0;
            }
            else
            {
                if (dzTL > 0)
                    outSt.Gamepad.bLeftTrigger = ApplyDeadzoneTrigger(outSt.Gamepad.bLeftTrigger, dzTL);

                if (dzTR > 0)
                    outSt.Gamepad.bRightTrigger = ApplyDeadzoneTrigger(outSt.Gamepad.bRightTrigger, dzTR);
            }

            // With layer passthrough off, buttons and triggers are zeroed but the filtered stick
            // values still go out.
            if (!layerPassthroughEnabled)
            {
                outSt.Gamepad.wButtons = 0;
                outSt.Gamepad.bLeftTrigger = 0;
                outSt.Gamepad.bRightTrigger = 0;
                return outSt;
            }

            // KillAllButtons is read only from the resolved device settings, not merged from
            // XInput:0, and likewise leaves the sticks intact.
            if (s.KillAllButtons)
            {
                outSt.Gamepad.wButtons = 0;
                outSt.Gamepad.bLeftTrigger = 0;
                outSt.Gamepad.bRightTrigger = 0;
                return outSt;
            }

            // The kill set is applied only when the device enables PassthroughButtons; a null set
            // leaves the state unchanged.
            if (s.PassthroughButtons && passthroughKill != null)
            {
                foreach (var code in passthroughKill)
                {
                    // Filtering applies to the physical (XInput) input names.
                    if (!code.StartsWith("XInput:", System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The prefix is stripped, e.g. "XInput:LB" becomes "LB" for
                    // ApplyXInputKillCode.
                    string btn = code.Substring("XInput:".Length);
                    ApplyXInputKillCode(ref outSt, btn);
                }
            }

            return outSt;
        }

        /// <summary>
        /// Negating -32768 gives 32768, which does not fit in a short, so that case maps to 32767;
        /// all other values negate exactly.
        /// </summary>
        private static short InvertAxisSafe(short v)
        {
            if (v == short.MinValue) return short.MaxValue;
            int inv = -v;
            if (inv > short.MaxValue) inv = short.MaxValue;
            if (inv < short.MinValue) inv = short.MinValue;
            return (short)inv;
        }

        /// <summary>
        /// Zeros values strictly inside ±threshold without rescaling the rest; the percent is
        /// capped at 50, e.g. 10% gives (int)(32767*0.1)=3276, so -3275..3275 become 0 and 3276
        /// stays.
        /// </summary>
        private static short ApplyDeadzoneAxis(short v, int deadzonePercent)
        {
            if (deadzonePercent <= 0) return v;
            if (deadzonePercent > 50) deadzonePercent = 50;

            double max = 32767.0;
            int thr = (int)(max * deadzonePercent / 100.0);
            if (thr <= 0) return v;

            int iv = (int)v;
            if (iv > -thr && iv < thr) return 0;
            return v;
        }

        /// <summary>
        /// Unlike the axes, the boundary is inclusive; e.g. 10% gives (int)25.5=25, so 25 becomes 0
        /// and 26 stays unchanged.
        /// </summary>
        private static byte ApplyDeadzoneTrigger(byte v, int deadzonePercent)
        {
            if (deadzonePercent <= 0) return v;
            if (deadzonePercent > 50) deadzonePercent = 50;

            double max = 255.0;
            int thr = (int)(max * deadzonePercent / 100.0);
            if (v <= thr) return 0;
            return v;
        }

        /// <summary>
        /// ORs every map field together, so the result is true when at least one of them is
        /// non-zero.
        /// </summary>
        private static bool HasAnyPassthroughMap(BrivaNix.AppSettings.ControllerPerDeviceSettings s)
        {
            return (s.PassthroughMapA | s.PassthroughMapB | s.PassthroughMapX | s.PassthroughMapY |
                    s.PassthroughMapLB | s.PassthroughMapRB | s.PassthroughMapBack | s.PassthroughMapStart |
                    s.PassthroughMapLS | s.PassthroughMapRS | s.PassthroughMapLT | s.PassthroughMapRT |
                    s.PassthroughMapGuide | s.PassthroughMapTouchpad | s.PassthroughMapMic |
                    s.PassthroughMapBtn16 | s.PassthroughMapBtn17 | s.PassthroughMapBtn18 | s.PassthroughMapBtn19) != 0;
        }

        /// <summary>
        /// Rebuilds the face, shoulder, stick-click, guide and touchpad bits and both triggers from
        /// configured source indices; D-pad bits are kept and sticks are not touched.
        /// </summary>
        private static BrivaNix.Controllers.XInputNative.XInputState ApplyPassthroughMapToXInput(
            BrivaNix.Controllers.XInputNative.XInputState src,
            BrivaNix.AppSettings.ControllerPerDeviceSettings s,
            bool isX360Output)
        {
            // A map value above 0 names a source index; 0 or negative keeps the target's own
            // default index.
            int MapOrSelf(int map, int self)
            {
                if (map > 0) return map;
                return self;
            }

            // Index 0 and index 14 are never assigned, so they always read as not pressed.
            bool[] btn = new bool[15];

            ushort b = src.Gamepad.wButtons;
            // The same index means different physical inputs per layout; e.g. index 1 reads bit
            // 0x1000 for X360 but bit 0x4000 for DS4, and indices 7/8 are triggers only for DS4.
            if (isX360Output)
            {
                btn[1] = (b & 0x1000) != 0; // A
                btn[2] = (b & 0x2000) != 0; // B
                btn[3] = (b & 0x4000) != 0; // X
                btn[4] = (b & 0x8000) != 0; // Y
                btn[5] = (b & 0x0100) != 0; // LB
                btn[6] = (b & 0x0200) != 0; // RB
                btn[7] = (b & 0x0020) != 0; // Back
                btn[8] = (b & 0x0010) != 0; // Start
                btn[9] = (b & 0x0040) != 0; // LS
                btn[10] = (b & 0x0080) != 0; // RS
                // Triggers count as pressed buttons above 30, the same threshold used for
                // digitizing.
                btn[11] = src.Gamepad.bLeftTrigger > 30; // LT
                btn[12] = src.Gamepad.bRightTrigger > 30; // RT
                btn[13] = (b & 0x0400) != 0; // Guide
            }
            else
            {
                btn[1] = (b & 0x4000) != 0; // Cross
                btn[2] = (b & 0x1000) != 0; // Circle
                btn[3] = (b & 0x2000) != 0; // Square
                btn[4] = (b & 0x8000) != 0; // Triangle
                btn[5] = (b & 0x0100) != 0; // L1
                btn[6] = (b & 0x0200) != 0; // R1
                btn[7] = src.Gamepad.bLeftTrigger > 30; // L2
                btn[8] = src.Gamepad.bRightTrigger > 30; // R2
                btn[9] = (b & 0x0020) != 0; // Share/Back
                btn[10] = (b & 0x0010) != 0; // Options/Start
                btn[11] = (b & 0x0040) != 0; // L3
                btn[12] = (b & 0x0080) != 0; // R3
                btn[13] = (b & 0x0400) != 0; // Guide
            }

            var outSt = src;

            // Only sets bits, never clears them, so it relies on the cleared base built below;
            // out-of-range source indices are ignored.
            void SetButton(int map, int self, ushort mask)
            {
                int srcIdx = MapOrSelf(map, self);
                if (srcIdx <= 0 || srcIdx >= btn.Length) return;
                if (btn[srcIdx]) outSt.Gamepad.wButtons |= mask;
            }

            // Mapping a trigger to its own analog index keeps the analog value; any other source
            // gives 255 or 0; e.g. on X360 with LT mapped to 1, holding A gives LT=255.
            byte GetTriggerValueFromSourceIndex(int srcIdx, bool left)
            {
                // srcIdx uses analog trigger indices: LT=11(X360)/7(DS4), RT=12(X360)/8(DS4)
                if (left)
                {
                    if (srcIdx == (isX360Output ? 11 : 7)) return src.Gamepad.bLeftTrigger;
                }
                else
                {
                    if (srcIdx == (isX360Output ? 12 : 8)) return src.Gamepad.bRightTrigger;
                }

                // Otherwise treat as a digital button index (A/B/X/Y/LB/RB/etc.)
                if (srcIdx > 0 && srcIdx < btn.Length && btn[srcIdx])
                    return 255;

                return 0;
            }

            // IMPORTANT: mapping is intended to be a remap (not just adding extra outputs).
            // Keep only the DPad bits from the source, then rebuild the other buttons purely from configured sources.
            ushort clear = (ushort)(outSt.Gamepad.wButtons & 0x000F);
            // Only the D-pad bits 0x000F survive; e.g. 0x1005 becomes 0x0005 before the mapped
            // bits are added back.
            outSt.Gamepad.wButtons = clear;

            // Target slots (indices into btn[] above)
            // X360: 1..6 face + 7=Back,8=Start + 9=LS,10=RS + 11=LT,12=RT + 13 guide
            // DS4 : 1..6 face + 7=L2,8=R2 + 9=Share/Back,10=Options/Start + 11=L3,12=R3 + 13=PS

            int bIdxA = isX360Output ? 1 : 2;       // A or Cross
            // With all maps at 0, each target reads back its own physical bit in both layouts;
            // e.g. on DS4 target 0x4000 defaults to index 1, which was read from 0x4000.
            int bIdxB = isX360Output ? 2 : 3;       // B or Circle
            int bIdxX = isX360Output ? 3 : 1;       // X or Square
            int bIdxY = isX360Output ? 4 : 4;       // Y or Triangle
            int bIdxLB = isX360Output ? 5 : 5;      // LB or L1
            int bIdxRB = isX360Output ? 6 : 6;      // RB or R1
            int bIdxBack = isX360Output ? 7 : 9;    // Back or Share
            int bIdxStart = isX360Output ? 8 : 10;  // Start or Options
            int bIdxLS = isX360Output ? 9 : 11;     // LS or L3
            int bIdxRS = isX360Output ? 10 : 12;    // RS or R3
            int bIdxGuide = 13;                     // Guide or PS
            int bIdxLT = isX360Output ? 11 : 7;     // LT or L2
            int bIdxRT = isX360Output ? 12 : 8;     // RT or R2

            SetButton(s.PassthroughMapA, bIdxA, 0x1000);
            SetButton(s.PassthroughMapB, bIdxB, 0x2000);
            SetButton(s.PassthroughMapX, bIdxX, 0x4000);
            SetButton(s.PassthroughMapY, bIdxY, 0x8000);
            SetButton(s.PassthroughMapLB, bIdxLB, 0x0100);
            SetButton(s.PassthroughMapRB, bIdxRB, 0x0200);

            SetButton(s.PassthroughMapBack, bIdxBack, 0x0020);
            SetButton(s.PassthroughMapStart, bIdxStart, 0x0010);

            SetButton(s.PassthroughMapLS, bIdxLS, 0x0040);
            SetButton(s.PassthroughMapRS, bIdxRS, 0x0080);

            SetButton(s.PassthroughMapGuide, bIdxGuide, 0x0400);

            // The touchpad target defaults to index 0, which SetButton rejects, so bit 0x0800 is
            // cleared unless its map names a source.
            SetButton(s.PassthroughMapTouchpad, 0, 0x0800);

            // Triggers (remap)
            int ltSrcIdx = MapOrSelf(s.PassthroughMapLT, bIdxLT);
            // A mapped trigger can take a button as its source, and a button map can name a
            // trigger index to read the trigger as pressed above 30.
            int rtSrcIdx = MapOrSelf(s.PassthroughMapRT, bIdxRT);

            outSt.Gamepad.bLeftTrigger = GetTriggerValueFromSourceIndex(ltSrcIdx, left: true);
            outSt.Gamepad.bRightTrigger = GetTriggerValueFromSourceIndex(rtSrcIdx, left: false);

            return outSt;
        }

        /// <summary>
        /// Clears one named input in place; names compare case-insensitively, the four long names
        /// map to their short forms, and unrecognized names leave the state unchanged.
        /// </summary>
        private static void ApplyXInputKillCode(ref BrivaNix.Controllers.XInputNative.XInputState st, string? code)
        {
            code = (code ?? string.Empty).Trim();
            if (code.Length == 0) return;

            string c = code;
            if (c.Equals("LeftShoulder", System.StringComparison.OrdinalIgnoreCase)) c = "LB";
            if (c.Equals("RightShoulder", System.StringComparison.OrdinalIgnoreCase)) c = "RB";
            if (c.Equals("LeftThumb", System.StringComparison.OrdinalIgnoreCase)) c = "LS";
            if (c.Equals("RightThumb", System.StringComparison.OrdinalIgnoreCase)) c = "RS";

            switch (c.ToUpperInvariant())
            {
                case "A": st.Gamepad.wButtons &= unchecked((ushort)~0x1000); break;
                case "B": st.Gamepad.wButtons &= unchecked((ushort)~0x2000); break;
                case "X": st.Gamepad.wButtons &= unchecked((ushort)~0x4000); break;
                case "Y": st.Gamepad.wButtons &= unchecked((ushort)~0x8000); break;
                case "LB": st.Gamepad.wButtons &= unchecked((ushort)~0x0100); break;
                case "RB": st.Gamepad.wButtons &= unchecked((ushort)~0x0200); break;
                case "BACK": st.Gamepad.wButtons &= unchecked((ushort)~0x0020); break;
                case "START": st.Gamepad.wButtons &= unchecked((ushort)~0x0010); break;
                case "LS": st.Gamepad.wButtons &= unchecked((ushort)~0x0040); break;
                case "RS": st.Gamepad.wButtons &= unchecked((ushort)~0x0080); break;
                case "DPADUP": st.Gamepad.wButtons &= unchecked((ushort)~0x0001); break;
                case "DPADDOWN": st.Gamepad.wButtons &= unchecked((ushort)~0x0002); break;
                case "DPADLEFT": st.Gamepad.wButtons &= unchecked((ushort)~0x0004); break;
                case "DPADRIGHT": st.Gamepad.wButtons &= unchecked((ushort)~0x0008); break;
                // Trigger codes zero the analog value; sticks are never affected by any code.
                case "LT": st.Gamepad.bLeftTrigger = 0; break;
                case "RT": st.Gamepad.bRightTrigger = 0; break;
            }
        }
    }
}
