/*
 * Supplies the main form's theme colour helpers, a counter for open modal UI, and the rules for
 * filtering and matching controller device keys when virtual pad output is on. Colour choice runs
 * through ContrastRatio and RelativeLuminance, so button text stays readable whatever colour the
 * palette picks. Device keys are reduced to a "VID{xxxx}_PID{xxxx}" form by TryExtractVidPidKey,
 * and that form links WinMM/HID analog timestamps, virtual slot settings and the Xbox shadow
 * checks. The tick maps guarded by _analogKeyLinkGate are written elsewhere, read by the
 * Was*AnalogSeenRecently methods and cleared by ResetVirtualRuntimeIsolationState.
 * RememberPadMacroVirtualBaseState must record a slot's state before
 * ForceResendVirtualStatesForPadMacroPulse will send anything for that slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;
using System.Linq;
using System.Drawing;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Picks the palette surface a child control should blend into. An exact ARGB match of the
        /// parent's BackColor against Card, then Panel, then Back wins first; otherwise the
        /// container type decides, with Panel as the fallback and also the result on any exception.
        /// ToArgb is compared because Color equality also compares names, so a named colour and an
        /// equal unnamed one would not match.
        /// </summary>
        private static Color GetWeb2ChildSurfaceColor(Control parent, MainUiThemePalette p)
        {
            try
            {
                Color c = parent.BackColor;
                if (c.ToArgb() == p.Card.ToArgb()) return p.Card;
                if (c.ToArgb() == p.Panel.ToArgb()) return p.Panel;
                if (c.ToArgb() == p.Back.ToArgb()) return p.Back;

                if (parent is HighlightGroupBox || parent is GroupBox) return p.Card;
                if (parent is TabPage || parent is TabControl || parent is Form) return p.Back;

                return p.Panel;
            }
            catch
            {
                return p.Panel;
            }
        }

        /// <summary>
        /// Narrower than GetWeb2ChildSurfaceColor: only a group box or a Card-coloured parent gives
        /// Card, and everything else, including a Back-coloured parent, gets Panel.
        /// </summary>
        private static Color GetWeb2PanelSurfaceColor(Control parent, MainUiThemePalette p)
        {
            try
            {
                if (parent is HighlightGroupBox || parent is GroupBox) return p.Card;
                if (parent.BackColor.ToArgb() == p.Card.ToArgb()) return p.Card;
                return p.Panel;
            }
            catch
            {
                return p.Panel;
            }
        }

        /// <summary>
        /// Forces flat style with visual-style back colour off, so that BackColor and
        /// FlatAppearance colours actually take effect. The save button uses the Save palette
        /// entries and every other button uses the Button entries, with the text colour passed
        /// through EnsureReadable. Example: with ButtonBack RGB(200,200,200), hover becomes 206 per
        /// channel (10% toward white) and press becomes 184 (8% toward black).
        /// </summary>
        private void ApplyWeb2Button(Button b, MainUiThemePalette p)
        {
            try
            {
                b.FlatStyle = FlatStyle.Flat;
                b.UseVisualStyleBackColor = false;

                // Colours depend on Enabled at the time of the call, so a later Enabled change
                // does not recolour the button until this runs again. The disabled branch sets no
                // hover or press colours, so the earlier ones stay.
                if (!b.Enabled)
                {
                    b.BackColor = p.DisabledBack;
                    b.ForeColor = p.DisabledText;
                    b.FlatAppearance.BorderColor = Darken(p.DisabledText, 0.35);
                    return;
                }

                if (b == btnSave)
                {
                    b.BackColor = p.SaveBack;
                    b.ForeColor = EnsureReadable(p.SaveText, p.SaveBack);
                    b.FlatAppearance.BorderColor = Lighten(p.SaveBack, 0.15);
                    b.FlatAppearance.MouseOverBackColor = Lighten(p.SaveBack, 0.08);
                    b.FlatAppearance.MouseDownBackColor = Darken(p.SaveBack, 0.08);
                }
                else
                {
                    b.BackColor = p.ButtonBack;
                    b.ForeColor = EnsureReadable(p.ButtonText, p.ButtonBack);
                    b.FlatAppearance.BorderColor = p.Border;
                    b.FlatAppearance.MouseOverBackColor = Lighten(p.ButtonBack, 0.10);
                    b.FlatAppearance.MouseDownBackColor = Darken(p.ButtonBack, 0.08);
                }
            }
            catch { }
        }

        /// <summary>
        /// Membership test by reference against eight fixed controls, including the accent bar that
        /// UpdateMainUiThemeAccentBar creates. Returns false if the comparison throws.
        /// </summary>
        private bool IsMainUiThemeProtectedControl(Control c)
        {
            try
            {
                return c == btnModeNormal
                    || c == btnModeHyper
                    || c == btnModeUltra
                    || c == btnModeUltimate
                    || c == btnSave
                    || c == btnKeyboardCleaningLock
                    || c == labelHeader
                    || c == _mainUiThemeAccentBar;
            }
            catch { return false; }
        }

        /// <summary>
        /// Hides the bar when there is no palette or its gradient is off. Otherwise it creates a
        /// 4-pixel bar docked to the bottom if none exists or the old one was disposed, moves it
        /// under the mode buttons' current parent, copies the gradient colours and angle, and shows
        /// it on top.
        /// </summary>
        private void UpdateMainUiThemeAccentBar(MainUiThemePalette palette)
        {
            try
            {
                if (palette == null || !palette.GradientEnabled)
                {
                    if (_mainUiThemeAccentBar != null) _mainUiThemeAccentBar.Visible = false;
                    return;
                }
                var parent = btnModeNormal?.Parent;
                // Without a live parent for the mode buttons nothing is created or changed, and
                // the bar keeps its previous visibility.
                if (parent == null || parent.IsDisposed) return;
                if (_mainUiThemeAccentBar == null || _mainUiThemeAccentBar.IsDisposed)
                {
                    _mainUiThemeAccentBar = new GradientAccentBar
                    {
                        Name = "mainUiThemeAccentBar",
                        Dock = DockStyle.Bottom,
                        Height = 4,
                        Visible = false
                    };
                }
                // Reparents only when the mode buttons' container differs from the bar's current
                // one, so repeated calls do not churn the control tree.
                if (_mainUiThemeAccentBar.Parent != parent)
                {
                    try { _mainUiThemeAccentBar.Parent?.Controls.Remove(_mainUiThemeAccentBar); } catch { }
                    parent.Controls.Add(_mainUiThemeAccentBar);
                }
                _mainUiThemeAccentBar.StartColor = palette.GradientStart;
                _mainUiThemeAccentBar.EndColor = palette.GradientEnd;
                _mainUiThemeAccentBar.GradientAngle = palette.GradientAngle;
                _mainUiThemeAccentBar.Visible = true;
                _mainUiThemeAccentBar.BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// Reference test against five specific labels. Any other label, or an exception, gives
        /// false.
        /// </summary>
        private bool IsSubTextLabel(Label label)
        {
            try
            {
                return label == labelShiftSummary
                    || label == labelTriggerCallout
                    || label == labelTriggerHint
                    || label == labelGuide
                    || label == labelProfile;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keeps the preferred colour only when its contrast ratio is at least 3.0; otherwise it
        /// falls back to black or white. Example: white on RGB(200,200,200) gives about 1.67, so
        /// BestTextColor picks black at about 12.5.
        /// </summary>
        internal static Color EnsureReadable(Color preferred, Color background)
        {
            return ContrastRatio(preferred, background) >= 3.0
                ? preferred
                : BestTextColor(background);
        }

        /// <summary>
        /// Compares both candidates against the background, and a tie goes to black.
        /// </summary>
        internal static Color BestTextColor(Color background)
        {
            var blackContrast = ContrastRatio(Color.Black, background);
            var whiteContrast = ContrastRatio(Color.White, background);
            return blackContrast >= whiteContrast ? Color.Black : Color.White;
        }

        /// <summary>
        /// Scales each channel toward 0 by (1 - amount), with amount clamped to [0, 0.95] and alpha
        /// kept. Example: channel 200 with amount 0.08 gives round(184.0) = 184.
        /// </summary>
        internal static Color Darken(Color color, double amount)
        {
            amount = Math.Max(0.0, Math.Min(0.95, amount));
            return Color.FromArgb(
                color.A,
                Clamp((int)Math.Round(color.R * (1.0 - amount))),
                Clamp((int)Math.Round(color.G * (1.0 - amount))),
                Clamp((int)Math.Round(color.B * (1.0 - amount)))
            );
        }

        /// <summary>
        /// Moves each channel toward 255 by amount times the remaining gap. Example: channel 200
        /// with amount 0.15 gives 200 + 55 × 0.15 = 208.25, which rounds to 208.
        /// </summary>
        internal static Color Lighten(Color color, double amount)
        {
            amount = Math.Max(0.0, Math.Min(0.95, amount));
            return Color.FromArgb(
                color.A,
                Clamp((int)Math.Round(color.R + ((255 - color.R) * amount))),
                Clamp((int)Math.Round(color.G + ((255 - color.G) * amount))),
                Clamp((int)Math.Round(color.B + ((255 - color.B) * amount)))
            );
        }

        /// <summary>
        /// The luminances are swapped so the brighter one is always the numerator, which makes the
        /// ratio independent of argument order. It ranges from 1 for equal colours to 21 for black
        /// against white (1.05 / 0.05).
        /// </summary>
        internal static double ContrastRatio(Color a, Color b)
        {
            var la = RelativeLuminance(a);
            var lb = RelativeLuminance(b);
            if (la < lb)
            {
                var tmp = la;
                la = lb;
                lb = tmp;
            }
            return (la + 0.05) / (lb + 0.05);
        }

        /// <summary>
        /// Uses the sRGB relative-luminance formula: each channel is linearised (a linear part
        /// below 0.03928, a 2.4 power curve above), then weighted with green counting most. The
        /// result runs from 0 for black to 1 for white.
        /// </summary>
        private static double RelativeLuminance(Color c)
        {
            static double Channel(int v)
            {
                var x = v / 255.0;
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            return (0.2126 * Channel(c.R)) + (0.7152 * Channel(c.G)) + (0.0722 * Channel(c.B));
        }

        /// <summary>
        /// Keeps values within 0–255, because Color.FromArgb throws on channel values outside that
        /// range.
        /// </summary>
        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }

        /// <summary>
        /// Nesting counter: nested dialogs each call this, and IsUiModalOpen stays true until every
        /// matching ExitUiModal has run.
        /// </summary>
        private void EnterUiModal()
        {
            Interlocked.Increment(ref _uiModalDepth);
        }

        private void ExitUiModal()
        {
            // An unmatched extra exit would leave the counter negative, and a later enter would
            // then not reach 1; snapping it back to 0 prevents that.
            if (Interlocked.Decrement(ref _uiModalDepth) < 0)
                Interlocked.Exchange(ref _uiModalDepth, 0);
        }

        /// <summary>
        /// Volatile read lets other threads see the latest depth without taking a lock.
        /// </summary>
        internal bool IsUiModalOpen => Volatile.Read(ref _uiModalDepth) > 0;

        /// <summary>
        /// Takes no lock around pressedControllerCodes itself. A blank id, or one that normalises
        /// to an empty string, returns false before the lookup.
        /// </summary>
        private bool IsControllerBindingHeldOrRecentlySeen_NoLock(string id, int nowTick, int graceMs = 120)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            var norm = NormalizeRuntimeInputPart(id);
            if (norm.Length == 0) return false;
            return pressedControllerCodes.Contains(norm);
        }

        /// <summary>
        /// All-of check: a null or empty array, any blank part, or any part not currently held
        /// makes the whole chord false. Example: { "A", " LB " } checks "A" and "LB".
        /// </summary>
        private bool AreControllerChordPartsHeldOrRecentlySeen(string[] parts, int graceMs = 120)
        {
            if (parts == null || parts.Length == 0) return false;
            for (int i = 0; i < parts.Length; i++)
            {
                var p = (parts[i] ?? string.Empty).Trim();
                if (p.Length == 0) return false;
                if (!IsRuntimeInputPartHeldOrRecentlySeen(p)) return false;
            }
            return true;
        }

        /// <summary>
        /// Each step has its own try, so a failure in one step does not skip the rest. Held outputs
        /// and pressed-input state are released first. Then the WinMM and HID analog tick maps are
        /// cleared, which makes the Was*AnalogSeenRecently checks return false until new input
        /// arrives. Touchpad runtime state is cleared under its own lock, slot links are reset and
        /// the slot cache is dropped, and then the router and input providers are reset. The
        /// virtual output managers are reset only when resetVirtualManagers is true.
        /// </summary>
        private void ResetVirtualRuntimeIsolationState(string reason, bool resetVirtualManagers)
        {
            try { AuditLogger.Op($"TaskB: RuntimeIsolation RESET begin reason={reason} resetVirtualManagers={resetVirtualManagers}"); } catch { }

            try { ReleaseAllMappedOutputHolds(); } catch { }
            try { ResetPressedInputState(); } catch { }

            try
            {
                lock (_analogKeyLinkGate)
                {
                    _lastWinMMAnalogTickByVidPid.Clear();
                    _lastHidAnalogTickByVidPid.Clear();
                }
                lock (_touchpadMouseGate)
                {
                    _touchpadMouseRuntimeByDevice.Clear();
                }
            }
            catch { }

            // Sets every XInput-index entry to -1 and drops the cached virtual slots, so no
            // earlier slot link survives the reset.
            try { for (int i = 0; i < _xinputToVirtualSlot.Length; i++) _xinputToVirtualSlot[i] = -1; } catch { }
            try { _virtualSlotsCache = null; } catch { }

            try { nonXInputVirtualRouter?.Reset(); } catch { }
            try { hidRawInputManager?.ResetRuntimeIsolationState(); } catch { }
            try { winMMJoystickProvider?.ResetRuntimeIsolationState(); } catch { }
            if (resetVirtualManagers)
            {
                try { virtualDS4OutputManager?.ResetRuntimeIsolationState(); } catch { }
                try { virtualX360OutputManager?.ResetRuntimeIsolationState(); } catch { }
            }

            // The UI summary is refreshed after all the resets, so it reflects the cleared state.
            try { UpdateVirtualPadsSummaryUi(); } catch { }
            try { AuditLogger.Op($"TaskB: RuntimeIsolation RESET done reason={reason} resetVirtualManagers={resetVirtualManagers}"); } catch { }
        }

        /// <summary>
        /// Returns an uppercase key of the form "VID{4 hex}_PID{4 hex}", or false with an empty
        /// key. A "WinMM:" key must carry the eight hex digits right after the prefix. Other keys
        /// may hold VID and PID anywhere, with an optional "_" or "-" before the digits; the greedy
        /// ".*" takes the last PID that follows the VID. Example: "XInput:VID_045e_PID_028e_IG_0"
        /// gives "VID045E_PID028E".
        /// </summary>
        private static bool TryExtractVidPidKey(string src, out string vidPidKey)
        {
            vidPidKey = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(src)) return false;

                var s = src.Trim();

                // WinMM keys start with the VID and PID digits directly:
                //   WinMM:{VID}{PID}...
                if (s.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase))
                {
                    // If a "WinMM:" key does not start with eight hex digits, it falls through to
                    // the general patterns below.
                    var winm = System.Text.RegularExpressions.Regex.Match(s, @"^WinMM:(?<vid>[0-9A-Fa-f]{4})(?<pid>[0-9A-Fa-f]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (winm.Success)
                    {
                        var vid = winm.Groups["vid"].Value.ToUpperInvariant();
                        var pid = winm.Groups["pid"].Value.ToUpperInvariant();
                        vidPidKey = $"VID{vid}_PID{pid}";
                        return true;
                    }
                }

                // XInput:VID_045E_PID_028E_IG_0
                var m = System.Text.RegularExpressions.Regex.Match(
                    s,
                    @"VID[_\-]?([0-9A-Fa-f]{4}).*PID[_\-]?([0-9A-Fa-f]{4})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (!m.Success)
                {
                    m = System.Text.RegularExpressions.Regex.Match(
                        s,
                        @"VID([0-9A-Fa-f]{4}).*PID([0-9A-Fa-f]{4})",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }

                if (!m.Success) return false;

                var vid2 = m.Groups[1].Value.ToUpperInvariant();
                var pid2 = m.Groups[2].Value.ToUpperInvariant();
                vidPidKey = $"VID{vid2}_PID{pid2}";
                return true;
            }
            catch
            {
                vidPidKey = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Trims the key. XInput keys are returned unchanged, a CID key is resolved through its
        /// container id to a VID/PID key, and any other key is reduced to its VID/PID key when one
        /// can be extracted. A CID that does not parse or resolve is kept as the trimmed key. On an
        /// exception the original, untrimmed argument is returned, which may be null.
        /// </summary>
        private string NormalizePhysicalDeviceKeyForSlotFiltering(string? deviceKey)
        {
            try
            {
                var k = (deviceKey ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(k)) return k;

                // XInput is already index based; do not remap it here.
                if (k.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase))
                    return k;

// CID keys carry a container id; convert back to the VID/PID lookup key used by routing/pad mapping.
if (k.StartsWith("CID:", StringComparison.OrdinalIgnoreCase))
{
    // "CID:" is four characters long, so the container id text starts at index 4.
    var rawCid = k.Substring(4).Trim();
    // An empty GUID is never passed to the resolver.
    if (Guid.TryParse(rawCid, out var cid) &&
        cid != Guid.Empty &&
        DeviceContainerIdResolver.TryGetVidPidFromContainerId(cid, out var vpCid) &&
        !string.IsNullOrWhiteSpace(vpCid))
    {
        return vpCid.Trim();
    }

    return k;
}

                if (TryExtractVidPidKey(k, out var vp) && !string.IsNullOrWhiteSpace(vp))
                    return vp.Trim();

                return k;
            }
            catch
            {
                return deviceKey;
            }
        }



        /// <summary>
        /// Replaces a physical key with the DeviceInstancePath saved on a virtual slot, but only
        /// when exactly one enabled slot of the selected output type has the same VID/PID.
        /// Detection mode, missing settings, or both virtual X360 output and HidHide being off
        /// leave the key unchanged.
        /// </summary>
        private string CanonicalizePhysicalControllerDeviceKey(string? deviceKey)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(deviceKey)) return deviceKey;

                try
                {
                    if (ControllerDetectDialog.DetectModeActive)
                        return deviceKey;
                }
                catch { }

                var s = mainSettings;
                if (s == null) return deviceKey;
                if (!s.EnableVirtualX360Output && !s.EnableHidHide)
                    return deviceKey;

                try
                {
                    // The slot list is reloaded on every call. If the reload throws, the
                    // previously cached list is used instead.
                    _virtualSlotsCache = MainSettingsManager.GetVirtualSlotsWorking();
                }
                catch { }

                var slots = _virtualSlotsCache?.Slots;
                if (slots == null || slots.Count == 0) return deviceKey;

                // Any VirtualOutputType other than "X360" counts as DS4, which matches the "DS4"
                // default used for slots with a null OutputType.
                var selected = string.Equals(s.VirtualOutputType, "X360", StringComparison.OrdinalIgnoreCase) ? "X360" : "DS4";
                if (!TryExtractVidPidKey(deviceKey ?? string.Empty, out var vidPid))
                    return deviceKey;

                MainSettingsManager.VirtualSlot? match = null;
                int matchCount = 0;

                foreach (var slot in slots)
                {
                    if (slot == null || !slot.IsEnabled) continue;
                    if (!string.Equals((slot.OutputType ?? "DS4").Trim(), selected, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!string.Equals((slot.DeviceVidPid ?? string.Empty).Trim(), vidPid, StringComparison.OrdinalIgnoreCase))
                        continue;

                    match = slot;
                    matchCount++;
                    // A second match makes the result ambiguous, so the loop stops. Example: two
                    // enabled DS4 slots that both hold VID045E_PID028E give matchCount 2, and the
                    // original key is returned.
                    if (matchCount > 1) break;
                }

                if (matchCount == 1 && match != null)
                {
                    // A matching slot with a blank DeviceInstancePath also leaves the key
                    // unchanged.
                    var legacyKey = (match.DeviceInstancePath ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(legacyKey))
                        return legacyKey;
                }
            }
            catch { }

            return deviceKey;
        }

        /// <summary>
        /// Reads the last WinMM analog timestamp for the key's VID/PID under _analogKeyLinkGate,
        /// then compares the age outside the lock. The ticks are DateTime.UtcNow ticks of 100 ns.
        /// Example: an entry 50 ms old with withinMs 120 gives true. A missing entry, a
        /// non-positive tick or a key without VID/PID gives false.
        /// </summary>
        private bool WasWinMMAnalogSeenRecently(string stableIdOrKey, int withinMs)
        {
            try
            {
                if (!TryExtractVidPidKey(stableIdOrKey, out var vidPid))
                    return false;

                var now = DateTime.UtcNow.Ticks;
                long last;
                lock (_analogKeyLinkGate)
                {
                    if (!_lastWinMMAnalogTickByVidPid.TryGetValue(vidPid, out last))
                        return false;
                }

                if (last <= 0) return false;

                var delta = (now - last);
                var span = new TimeSpan(delta);
                return span.TotalMilliseconds <= withinMs;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same check as WasWinMMAnalogSeenRecently, but against the HID timestamp map. Both maps
        /// are emptied by ResetVirtualRuntimeIsolationState.
        /// </summary>
        private bool WasHidAnalogSeenRecently(string stableIdOrKey, int withinMs)
        {
            try
            {
                if (!TryExtractVidPidKey(stableIdOrKey, out var vidPid))
                    return false;

                var now = DateTime.UtcNow.Ticks;
                long last;
                lock (_analogKeyLinkGate)
                {
                    if (!_lastHidAnalogTickByVidPid.TryGetValue(vidPid, out last))
                        return false;
                }

                if (last <= 0) return false;

                var delta = (now - last);
                var span = new TimeSpan(delta);
                return span.TotalMilliseconds <= withinMs;
            }
            catch { return false; }
        }


        private bool ShouldIgnoreXboxWinMMShadowForVirtualX360(string? deviceKey)
        {
            try
            {
                var s = mainSettings;
                if (s == null) return false;

                // Only relevant when Virtual X360 Output is enabled.
                if (!s.EnableVirtualX360Output) return false;

                // No real XInput slots => nobody to collide with.
                if (!s.EnableXInput) return false;

                // True only when virtual output, XInput and output type X360 are all active and
                // the key is a Microsoft VID with a PID other than 028E.
                if (!string.Equals(s.VirtualOutputType, "X360", StringComparison.OrdinalIgnoreCase)) return false;

                return IsMicrosoftXboxPhysicalWinMMShadow(deviceKey);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the OS XInput slot owned by the active VIGEm X360 virtual pad, if known.
        /// Used to make the virtual self-filter exact instead of VID/PID-wide. This avoids
        /// suppressing an additional physical Xbox Elite 2 / Xbox One pad merely because our
        /// virtual X360 also exposes Xbox identifiers.
        /// </summary>
        private int? GetVirtualX360LoopbackIndexToIgnore_NoThrow()
        {
            try
            {
                var s = mainSettings;
                if (s == null) return null;
                if (!s.EnableVirtualX360Output) return null;
                if (!s.EnableXInput) return null;
                if (!string.Equals(s.VirtualOutputType, "X360", StringComparison.OrdinalIgnoreCase)) return null;
                // While virtual output is suspended, no XInput index is ignored.
                if (VirtualOutputSuspend.IsSuspended) return null;

                var idx = virtualX360OutputManager?.LastLoopbackXInputIndex;
                if (!idx.HasValue) return null;
                // Only XInput user indices 0–3 are accepted. Anything else yields null, meaning
                // nothing is ignored.
                if (idx.Value < 0 || idx.Value > 3) return null;
                return idx.Value;
            }
            catch { return null; }
        }

        /// <summary>
        /// Pushes the loopback index into the controller manager only when it differs from the
        /// current one, so the log line appears once per change. A null index clears the ignore,
        /// and reason is used only for the log.
        /// </summary>
        private void RefreshIgnoredVirtualXInputIndex_NoThrow(string reason)
        {
            try
            {
                if (controllerManager == null) return;
                var idx = GetVirtualX360LoopbackIndexToIgnore_NoThrow();
                var current = controllerManager.IgnoreXInputIndex;
                // Nullable equality treats two nulls as equal, so a repeated "none" state causes
                // no write.
                if (current == idx) return;

                controllerManager.IgnoreXInputIndex = idx;
                try { AppLogger.Info("TaskB: X360 virtual XInput ignore=" + (idx.HasValue ? idx.Value.ToString() : "<none>") + " reason=" + reason); } catch { }
            }
            catch { }
        }

        private bool ShouldIgnoreXboxWinMMShadowForVirtualDS4(string? deviceKey)
        {
            try
            {
                var s = mainSettings;
                if (s == null) return false;
                // Uses EnableVirtualX360Output as the master switch for the DS4 type too, as
                // ForceResendVirtualStatesForPadMacroPulse does. This differs from the X360
                // variant only in the required type.
                if (!s.EnableVirtualX360Output) return false;
                if (!s.EnableXInput) return false;

                if (!string.Equals(s.VirtualOutputType, "DS4", StringComparison.OrdinalIgnoreCase)) return false;

                return IsMicrosoftXboxPhysicalWinMMShadow(deviceKey);
            }
            catch { return false; }
        }

        /// <summary>
        /// Example: "WinMM:045E1234…" becomes VID045E_PID1234 and gives true, PID028E gives false,
        /// and any other VID or an unparseable key gives false.
        /// </summary>
        private static bool IsMicrosoftXboxPhysicalWinMMShadow(string? deviceKey)
        {
            try
            {
                if (!TryExtractVidPidKey(deviceKey ?? string.Empty, out var vp))
                    return false;

                // Microsoft VID.
                if (!vp.StartsWith("VID045E_", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Xbox 360 Controller appears as VID_045E&PID_028E in both WinMM and virtual X360 loopback cases.
                // PID_028E alone is not a physical/virtual discriminator, so do not ignore it here.
                if (string.Equals(vp, "VID045E_PID028E", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Treat any other Microsoft PID as Xbox/XInput-like for DS4/X360 virtual suppression.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Recomputes the suppressed-input set on every call, storing both the set and the time it
        /// was built in the cache fields.
        /// </summary>
        private HashSet<string>? GetPassthroughKillCache()
        {
            _passthroughKillCacheAtUtc = DateTime.UtcNow; _passthroughKillCache = CollectCurrentlySuppressedControllerInputsForPassthrough();
            return _passthroughKillCache;
        }

        /// <summary>
        /// Interlocked.Read gives an untorn 64-bit read even in a 32-bit process. Zero or negative
        /// ticks, or ticks the DateTime constructor rejects, give DateTime.MinValue.
        /// </summary>
        private DateTime GetDiagLastPhysicalInputUtc()
        {
            var t = Interlocked.Read(ref _diagLastPhysicalInputTicksUtc);
            if (t <= 0) return DateTime.MinValue;
            try { return new DateTime(t, DateTimeKind.Utc); } catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Records the base state that pad-macro pulses resend, and marks the slot valid. Slots 4
        /// and above are ignored; being a uint, the slot cannot be negative.
        /// </summary>
        private void RememberPadMacroVirtualBaseState(uint slot, in Controllers.XInputNative.XInputState st)
        {
            try
            {
                if (slot >= 4u) return;
                lock (_padMacroVirtualStateGate)
                {
                    _padMacroVirtualBaseStates[(int)slot] = st;
                    _padMacroVirtualBaseValid[(int)slot] = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// PAD-Turbo output helper: re-sends the last remembered state of each virtual controller slot
        /// with the pad-mapping overlay applied.
        /// </summary>
        internal void ForceResendVirtualStatesForPadMacroPulse()
        {
            try
            {
                // With the master switch off or output suspended, nothing is resent.
                if (mainSettings == null || !mainSettings.EnableVirtualX360Output || VirtualOutputSuspend.IsSuspended)
                    return;

                bool useDs4 = string.Equals(mainSettings.VirtualOutputType, "DS4", StringComparison.OrdinalIgnoreCase);
                // Copies all four states and their valid flags under the lock, then works on the
                // copies. Each state stays paired with its flag, and the lock is not held during
                // the overlay or the sends.
                var states = new Controllers.XInputNative.XInputState[4];
                var valid = new bool[4];
                lock (_padMacroVirtualStateGate)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        states[i] = _padMacroVirtualBaseStates[i];
                        valid[i] = _padMacroVirtualBaseValid[i];
                    }
                }

                for (uint slot = 0; slot < 4; slot++)
                {
                    // Slots never recorded by RememberPadMacroVirtualBaseState are skipped.
                    if (!valid[(int)slot]) continue;

                    var st = states[(int)slot];
                    // The overlay changes only this local copy, so every pulse starts again from
                    // the same stored base state.
                    try { ApplyPadOutputOverlay(ref st); } catch { }

                    if (!useDs4)
                    {
                        // For X360 output the button bits in mask 0x0C00 are cleared before
                        // sending; DS4 output keeps them.
                        try { st.Gamepad.wButtons = unchecked((ushort)(st.Gamepad.wButtons & ~0x0C00)); } catch { }
                    }

                    try
                    {
                        AppLogger.Info($"[PadTurboResend] slot={slot} type={(useDs4 ? "DS4" : "X360")} btn=0x{st.Gamepad.wButtons:X4} LT={st.Gamepad.bLeftTrigger} RT={st.Gamepad.bRightTrigger} LX={st.Gamepad.sThumbLX} LY={st.Gamepad.sThumbLY} RX={st.Gamepad.sThumbRX} RY={st.Gamepad.sThumbRY}");
                    }
                    catch { }

                    if (useDs4)
                    {
                        virtualDS4OutputManager?.UpdateFromXInputState(slot, st);
                        try { virtualDS4OutputManager?.UpdateFromXInputState(slot, st); } catch { }
                    }
                    else
                    {
                        virtualX360OutputManager?.UpdateFromXInputState(slot, st, true);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Any stick axis other than exactly zero counts as active, but a trigger must exceed 3.
        /// Example: LT 3 gives false and LT 4 gives true.
        /// </summary>
        private static bool IsAnalogNonZero(in Controllers.XInputNative.XInputState st)
        {
            try
            {
                if (st.Gamepad.sThumbLX != 0) return true;
                if (st.Gamepad.sThumbLY != 0) return true;
                if (st.Gamepad.sThumbRX != 0) return true;
                if (st.Gamepad.sThumbRY != 0) return true;
                if (st.Gamepad.bLeftTrigger > 3) return true;
                if (st.Gamepad.bRightTrigger > 3) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs only with analog diagnostics on, and logs at most one line per deviceKey every 250
        /// ms. The check and the timestamp update share one lock, so two threads cannot both log
        /// the same window. Skipped calls leave the timestamp as it was, so a continuous stream
        /// logs about four times a second.
        /// </summary>
        private void DiagLogAnalogIn(string src, string deviceKey, string stableId, in Controllers.NonXInputAnalogState analog)
        {
            if (!DiagFlags.AnalogDiagnostics) return;

            try
            {
                var now = DateTime.UtcNow.Ticks;
                long last;
                lock (_diagAnalogGate)
                {
                    if (_diagLastAnalogInLogTicksUtc.TryGetValue(deviceKey, out last))
                    {
                        var delta = (now - last);
                        if (new TimeSpan(delta).TotalMilliseconds < 250)
                            return;
                    }
                    _diagLastAnalogInLogTicksUtc[deviceKey] = now;
                }

                AppLogger.Info(
                    $"[AnalogIn:{src}] key='{deviceKey}' stable='{stableId}' " +
                    $"LX={analog.LX} LY={analog.LY} RX={analog.RX} RY={analog.RY} LT={analog.LT} RT={analog.RT}"
                );
            }
            catch { }
        }

        /// <summary>
        /// Shows a one-time information box when analog input arrives, virtual output is off, and
        /// at least one slot of the selected type is enabled. The message box is queued with
        /// BeginInvoke, so the input path returns at once.
        /// </summary>
        private void DiagMaybePromptVirtualOutputOff()
        {
            if (!DiagFlags.AnalogDiagnostics) return;
            if (_diagPromptedVirtualOff) return;

            try
            {
                // Don't fight the controlled-shutdown barrier.
                if (VirtualOutputSuspend.IsSuspended) return;
            }
            catch { }

            // Avoid hijacking Settings/Profiles UI.
            try
            {
                foreach (Form fm in Application.OpenForms)
                {
                    if (fm == null) continue;
                    if (!fm.Visible) continue;
                    if (fm == this) continue;
                    // Open dialogs are recognised by their type name, so renaming one of those
                    // classes would stop it from blocking the prompt.
                    var tn = fm.GetType().Name;
                    if (string.Equals(tn, "SettingsForm", StringComparison.Ordinal)) return;
                    if (string.Equals(tn, "HidHideTargetMultiSelectDialog", StringComparison.Ordinal)) return;
                    if (string.Equals(tn, "VirtualLinkDiagDialog", StringComparison.Ordinal)) return;
                }
            }
            catch { }

            // Debounce across multiple inputs / repeated UI refreshes.
            try
            {
                var now = DateTime.UtcNow.Ticks;
                // The timestamp is updated before the settings checks, so every call that gets
                // this far starts a new 5-second window, even if it then returns without
                // prompting.
                var last = Interlocked.Read(ref _diagLastVirtualOffPromptTicksUtc);
                if (last > 0)
                {
                    var delta = (now - last);
                    if (new TimeSpan(delta).TotalSeconds < 5)
                    {
                        return;
                    }
                }
                Interlocked.Exchange(ref _diagLastVirtualOffPromptTicksUtc, now);
            }
            catch { }

            try
            {
                var s = mainSettings;
                if (s == null) return;

                // A null type defaults to "DS4", matching the default used for slot OutputType.
                var type = (s.VirtualOutputType ?? "DS4").Trim();

                // If any virtual pad master is enabled, nothing to prompt.
                bool anyMaster = false;
                try { anyMaster = s.EnableVirtualX360Output; } catch { anyMaster = false; }
                if (anyMaster) return;

                // Check per-slot toggles for the currently selected type.
                bool any = false;
                try
                {
                    var vs = MainSettingsManager.GetVirtualSlotsWorking();
                    if (vs != null && vs.Slots != null)
                    {
                        foreach (var sl in vs.Slots)
                        {
                            if (sl == null) continue;
                            var t = (sl.OutputType ?? "DS4").Trim();
                            if (!string.Equals(t, type, StringComparison.OrdinalIgnoreCase)) continue;
                            if (sl.IsEnabled) { any = true; break; }
                        }
                    }
                }
                catch { }

                if (!any) return;

                // The flag is set before the box is queued, so a failed show is not retried; once
                // set, this method returns at its top.
                _diagPromptedVirtualOff = true;

                try { AppLogger.Info("[Diag] analog input detected but virtual output is OFF (type=" + type + ")"); } catch { }

                // Don't block the UI thread while inputs are flowing.
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            MessageBox.Show(this,
                                string.Format(Strings.AnalogDiagVirtualOffMessageFormat, type),
                                Strings.AnalogDiagVirtualOffTitle,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        catch { }
                    }));
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Same throttling as DiagLogAnalogIn, but with a 1000 ms window and a separate map.
        /// Blocked-input logging therefore does not delay the input logs for the same device.
        /// </summary>
        private void DiagLogAnalogBlocked(string src, string deviceKey, string stableId)
        {
            if (!DiagFlags.AnalogDiagnostics) return;
            try
            {
                var now = DateTime.UtcNow.Ticks;
                long last;
                lock (_diagAnalogGate)
                {
                    if (_diagLastBlockedLogTicksUtc.TryGetValue(deviceKey, out last))
                    {
                        var delta = (now - last);
                        if (new TimeSpan(delta).TotalMilliseconds < 1000)
                            return;
                    }
                    _diagLastBlockedLogTicksUtc[deviceKey] = now;
                }

                AppLogger.Info($"[AnalogBlock:{src}] key='{deviceKey}' stable='{stableId}' (not allowed by enabled-slot filter)");
            }
            catch { }
        }
    }
}
