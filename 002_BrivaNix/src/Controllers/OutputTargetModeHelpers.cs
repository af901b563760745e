/*
 * Supports the X360 output mode. One class hides selected physical devices through HidHide, two
 * decide from output type and virtual slot data how physical XInput input is routed, and one reads
 * XInput controller state. ApplySelectedTargetsBeforeEnable runs in a fixed order: whitelist this
 * executable, turn cloaking on, match present devices, hide them, then wait. The routing helpers
 * depend only on the settings passed in and share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using BrivaNix.AppSettings;

namespace BrivaNix.Controllers
{
    internal static class X360HidHideSync
    {
        /// <summary>
        /// Never throws. Each step has its own try, so a failed whitelist or cloak call does not
        /// stop hiding, and the outer catch only logs. Returns early, without sleeping, when no
        /// targets are given or none are present.
        /// </summary>
        internal static void ApplySelectedTargetsBeforeEnable(IReadOnlyList<string> selectedVidPids, int settleDelayMs = 450)
        {
            try
            {
                // A null list counts as empty. Values are trimmed and upper-cased before Distinct,
                // so " abc" and "ABC" count once.
                var targets = (selectedVidPids ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim().ToUpperInvariant())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (targets.Count == 0)
                {
                    try { AppLogger.Info("[X360HidHideSync] skip: no selected VID/PID targets"); } catch { }
                    return;
                }

                // Register this executable in the HidHide application whitelist before any device is hidden.
                try
                {
                    HidHideAutoWhitelist.TryRegisterSelf(out string whitelistMsg);
                    if (!string.IsNullOrWhiteSpace(whitelistMsg))
                        AppLogger.Info("[X360HidHideSync] whitelist: " + whitelistMsg);
                }
                catch { }

                // HidHide master switch must be enabled before device deny-list entries are applied reliably.
                try
                {
                    if (HidHideCli.TryCloakOn(out var cloakRun))
                        AppLogger.Info($"[X360HidHideSync] cloak ON exit={cloakRun.ExitCode}");
                    else
                        AppLogger.Info("[X360HidHideSync] cloak ON failed");
                }
                catch { }

                var x360Instances = new List<string>();
                try
                {
                    // The enumerated VID/PID is upper-cased so the ordinal List.Contains can match
                    // the upper-cased targets. If enumeration throws midway, instances already
                    // collected are still hidden.
                    foreach (var d in DeviceContainerIdResolver.EnumeratePresentDevicesWithVidPid())
                    {
                        var vidPid = (d?.VidPid ?? string.Empty).Trim().ToUpperInvariant();
                        var inst = (d?.DeviceInstanceId ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(vidPid) || string.IsNullOrWhiteSpace(inst))
                            continue;

                        // Xbox 360 controller instances (VID045E_PID028E) are never hidden here.
                        if (targets.Contains(vidPid) && !vidPid.Equals("VID045E_PID028E", StringComparison.OrdinalIgnoreCase))
                            x360Instances.Add(inst);
                    }
                }
                catch { }

                if (x360Instances.Count == 0)
                {
                    try { AppLogger.Info("[X360HidHideSync] no present devices matched targets: " + string.Join(",", targets)); } catch { }
                    return;
                }

                (int selected, int hidden, List<HidHideCli.CliRunResult> failures) = HidHideCli.TryHideManyDetailed(x360Instances);
                // Logs hidden over selected counts; for example, success=2/3 means one of three
                // instances failed to hide.
                try { AppLogger.Info($"[X360HidHideSync] hide selected devices: success={hidden}/{selected} targets={string.Join(",", targets)}"); }
                catch { }

                try
                {
                    if (failures != null && failures.Count > 0)
                    {
                        // Logs at most three failures, each with stderr cut to 180 characters plus
                        // "...".
                        foreach (var f in failures.Take(3))
                        {
                            var e = (f.StdErr ?? string.Empty).Trim();
                            if (e.Length > 180) e = e.Substring(0, 180) + "...";
                            AppLogger.Info($"[X360HidHideSync] hide FAIL exit={f.ExitCode} args='{f.Args}' stderr='{e}'");
                        }
                    }
                }
                catch { }

                // Blocks the calling thread for settleDelayMs after the hide calls, 450 by
                // default, with negative values treated as 0.
                try { Thread.Sleep(Math.Max(0, settleDelayMs)); } catch { }
            }
            catch (Exception ex)
            {
                try { AppLogger.Error($"[X360HidHideSync] failed: {ex}"); } catch { }
            }
        }
    }

    internal static class X360ModeIsolation
    {
        internal static bool IsX360(string outputType)
        {
            // Null and surrounding spaces are tolerated, so " x360 " matches. IsDs4 is the plain
            // negation, so null, empty or any other output type counts as DS4.
            return string.Equals((outputType ?? string.Empty).Trim(), "X360", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsDs4(string outputType)
        {
            return !IsX360(outputType);
        }

        internal static bool ShouldSuspendVirtualOutputDuringHidHideSelection(string outputType)
        {
            return IsX360(outputType);
        }
    }


    internal static class X360PhysicalRoutingPolicy
    {
        internal static IReadOnlyList<BrivaNix.AppSettings.MainSettingsManager.VirtualSlot> GetEnabledX360Slots(BrivaNix.AppSettings.MainSettingsManager.VirtualSlotsSettings slots)
        {
            try
            {
                // A slot with a null OutputType is read as "DS4" and left out. Null and disabled
                // slots are skipped, and any exception yields an empty list.
                return (slots?.Slots ?? new List<BrivaNix.AppSettings.MainSettingsManager.VirtualSlot>())
                    .Where(s => s != null && s.IsEnabled && string.Equals((s.OutputType ?? "DS4").Trim(), "X360", StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch
            {
                return Array.Empty<BrivaNix.AppSettings.MainSettingsManager.VirtualSlot>();
            }
        }

        internal static bool LooksLikePhysicalXInputSlot(BrivaNix.AppSettings.MainSettingsManager.VirtualSlot slot)
        {
            if (slot == null) return false;
            try
            {
                string name = (slot.DisplayName ?? string.Empty).Trim();
                string instance = (slot.DeviceInstancePath ?? string.Empty).Trim();
                string vidPid = (slot.DeviceVidPid ?? string.Empty).Trim();
                // Any one hit returns true, checked in order: an "XInput:" instance prefix, "&IG_"
                // anywhere in the instance path, "XINPUT" or "XBOX" in the display name, or a
                // VID/PID starting with the VID045E prefix in either spelling.
                if (instance.StartsWith("XInput:", StringComparison.OrdinalIgnoreCase)) return true;
                if (instance.IndexOf("&IG_", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (name.IndexOf("XINPUT", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (name.IndexOf("XBOX", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (vidPid.StartsWith("VID045E_PID", StringComparison.OrdinalIgnoreCase)) return true;
                if (vidPid.StartsWith("VID_045E_PID_", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        internal static bool AllowsPhysicalXInput(BrivaNix.AppSettings.MainSettingsManager.VirtualSlotsSettings slots)
        {
            var enabled = GetEnabledX360Slots(slots);
            if (enabled.Count == 0) return false;
            foreach (var s in enabled)
            {
                if (LooksLikePhysicalXInputSlot(s)) return true;
            }
            return false;
        }

        internal static int ResolveTargetSlotForPhysicalXInput(BrivaNix.AppSettings.MainSettingsManager.VirtualSlotsSettings slots)
        {
            var enabled = GetEnabledX360Slots(slots);
            if (enabled.Count == 0) return 0;
            // Prefers the first enabled X360 slot that looks physical, else the first enabled one.
            // Its 1-based SlotId becomes a 0..3 index: SlotId 3 gives 2, 9 clamps to 3, and 0
            // clamps to 0. With no enabled X360 slots it also returns 0, the same as slot 1.
            var preferred = enabled.FirstOrDefault(LooksLikePhysicalXInputSlot) ?? enabled[0];
            return Math.Max(0, Math.Min(3, preferred.SlotId - 1));
        }
    }

    internal static class XInputNative
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct XInputGamepad
        {
            /// <summary>
            /// Field order and sizes follow the native XINPUT_GAMEPAD layout, so sequential
            /// marshalling fills them directly. Triggers range 0..255 and thumb axes are signed
            /// 16-bit.
            /// </summary>
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XInputState
        {
            /// <summary>
            /// The packet number comes first, as in XINPUT_STATE, and changes whenever the
            /// controller state changes.
            /// </summary>
            public uint dwPacketNumber;
            public XInputGamepad Gamepad;
        }

        [Flags]
        internal enum XInputButtons : ushort
        {
            /// <summary>
            /// Bit values match the XInput wButtons mask, so wButtons can be cast to this enum and
            /// tested per flag. Pressing A and B together reads 0x3000.
            /// </summary>
            None = 0,
            DPadUp = 0x0001,
            DPadDown = 0x0002,
            DPadLeft = 0x0004,
            DPadRight = 0x0008,
            Start = 0x0010,
            Back = 0x0020,
            LeftThumb = 0x0040,
            RightThumb = 0x0080,
            LeftShoulder = 0x0100,
            RightShoulder = 0x0200,
            A = 0x1000,
            B = 0x2000,
            X = 0x4000,
            Y = 0x8000
        }

        [System.Runtime.InteropServices.DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState_1_4(uint dwUserIndex, out XInputState pState);

        [System.Runtime.InteropServices.DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
        private static extern uint XInputGetState_9_1_0(uint dwUserIndex, out XInputState pState);

        public static bool TryGetState(uint userIndex, out XInputState state)
        {
            // A return of 0 (ERROR_SUCCESS) means state was read for that index. xinput9_1_0.dll
            // is used only when xinput1_4.dll cannot be loaded. Other exceptions from the first
            // call give false with a zeroed state.
            try { return XInputGetState_1_4(userIndex, out state) == 0; }
            catch (DllNotFoundException) { return XInputGetState_9_1_0(userIndex, out state) == 0; }
            catch
            {
                state = default;
                return false;
            }
        }
    }
}
