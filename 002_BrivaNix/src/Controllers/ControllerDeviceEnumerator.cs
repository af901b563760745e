/*
 * Builds the list of selectable controllers by probing three input backends in order: XInput user
 * slots, HID devices reported by the given raw-input manager, and WinMM joysticks. Each backend
 * sits in its own try/catch, so a failure in one drops only that backend's entries and the others
 * are still listed. Each option pairs a key, such as XInput:0 or a WinMM key, with a label for
 * display. A null manager or provider skips its backend.
 */
using System;
using System.Collections.Generic;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// Pairs an identifying key with a human-readable label.
    /// </summary>
    internal sealed record ControllerDeviceOption(string Key, string DisplayName);

    internal static class ControllerDeviceEnumerator
    {
        public static IReadOnlyList<ControllerDeviceOption> EnumerateConnected(HidRawInputManager hid, WinMMJoystickProvider winmm)
        {
            var list = new List<ControllerDeviceOption>();

            // XInput: enumerate by connected state for each user slot.
            try
            {
                // Slots 0 to 3 count as connected when a state read succeeds. Labels number from
                // 1, so slot 0 becomes key XInput:0 shown as "XInput 1".
                for (uint i = 0; i < 4; i++)
                {
                    if (!XInputNative.TryGetState(i, out _)) continue;

                    var player = (int)(i + 1);
                    list.Add(new ControllerDeviceOption($"XInput:{i}", $"XInput {player}"));
                }
            }
            catch
            {
                // ignore
            }

            // HID
            try
            {
                if (hid != null)
                {
                    var hidList = hid.GetConnectedDeviceOptions();
                    // A null list from the manager adds nothing.
                    if (hidList != null) list.AddRange(hidList);
                }
            }
            catch
            {
                // ignore
            }

            // WinMM joysticks
            try
            {
                if (winmm != null)
                {
                    uint num;
                    // The device count is capped at 16 and treated as zero if the native call
                    // throws.
                    try { num = Math.Min(WinMMNative.joyGetNumDevs(), 16u); } catch { num = 0; }

                    for (uint i = 0; i < num; i++)
                    {
                        var info = new WinMMNative.JOYINFOEX
                        {
                            dwSize = System.Runtime.InteropServices.Marshal.SizeOf<WinMMNative.JOYINFOEX>(),
                            dwFlags = 0xC0 // JOY_RETURNBUTTONS | JOY_RETURNPOV
                        };

                        uint rc;
                        // A throwing call is mapped to a nonzero result, so that index is skipped
                        // like a disconnected one.
                        try { rc = WinMMNative.joyGetPosEx(i, ref info); } catch { rc = 1; }
                        if (rc != 0) continue; // not connected

                        // This default name stays unless the device capabilities report a
                        // non-blank product name.
                        string name = $"Joystick {i + 1}";
                        try
                        {
                            var caps = new WinMMNative.JOYCAPS();
                            if (WinMMNative.joyGetDevCaps(i, out caps, (uint)System.Runtime.InteropServices.Marshal.SizeOf<WinMMNative.JOYCAPS>()) == 0)
                            {
                                var pn = (caps.szPname ?? string.Empty).Trim();
                                if (!string.IsNullOrWhiteSpace(pn)) name = pn;
                            }
                        }
                        catch { }

                        // The fallback key uses the 1-based index, so index 0 gives WinMM:J1. It
                        // is replaced by the provider's stable key whenever that key is non-blank.
                        var key = $"WinMM:J{i + 1}";
                        try
                        {
                            var sk = winmm.GetStableDeviceKey(i);
                            if (!string.IsNullOrWhiteSpace(sk)) key = sk;
                        }
                        catch { }

                        list.Add(new ControllerDeviceOption(key, name));
                    }
                }
            }
            catch
            {
                // ignore
            }

            return list;
        }
    }
}
