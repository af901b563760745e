using System;
using System.Collections.Generic;
using BrivaNix.AppSettings;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// Turns the input of pads that are not XInput devices (WinMM joysticks) into XInput-shaped
    /// states for the virtual pads. Each device keeps its own state, built up from its analog
    /// reports and its button edges, and goes to the virtual slot it is assigned to.
    /// </summary>
    internal sealed class NonXInputVirtualRouter
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, XInputNative.XInputState> _stateByDevice = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The 0-based virtual slot of the first enabled slot (by SlotId) of the selected output type
        /// whose DeviceVidPid is the device's VID/PID key, or -1 when no such slot exists. A slot
        /// with no type counts as DS4; SlotId 1..4 gives index 0..3, and other ids are skipped.
        /// </summary>
        public static int ResolveSlotIndex(MainSettingsManager.VirtualSlotsSettings? slots, string? outputType, string? vidPidKey)
        {
            var key = (vidPidKey ?? string.Empty).Trim();
            if (key.Length == 0 || slots?.Slots == null) return -1;

            var selected = string.Equals((outputType ?? string.Empty).Trim(), "X360", StringComparison.OrdinalIgnoreCase) ? "X360" : "DS4";
            MainSettingsManager.VirtualSlot? best = null;
            foreach (var slot in slots.Slots)
            {
                if (slot == null || !slot.IsEnabled) continue;
                if (slot.SlotId < 1 || slot.SlotId > 4) continue;
                if (!string.Equals((slot.OutputType ?? "DS4").Trim(), selected, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals((slot.DeviceVidPid ?? string.Empty).Trim(), key, StringComparison.OrdinalIgnoreCase)) continue;
                if (best == null || slot.SlotId < best.SlotId) best = slot;
            }
            return best == null ? -1 : best.SlotId - 1;
        }

        /// <summary>
        /// Changes the device's state and returns the new state. The change runs under the router's
        /// lock, because analog reports and button edges arrive on different threads.
        /// </summary>
        public XInputNative.XInputState Update(string deviceKey, Func<XInputNative.XInputState, XInputNative.XInputState> change)
        {
            var key = (deviceKey ?? string.Empty).Trim();
            lock (_gate)
            {
                _stateByDevice.TryGetValue(key, out var st);
                st = change(st);
                st.dwPacketNumber = unchecked(st.dwPacketNumber + 1);
                _stateByDevice[key] = st;
                return st;
            }
        }

        /// <summary>
        /// Forgets every device's state, so no stick or button carries over a runtime reset.
        /// </summary>
        public void Reset()
        {
            lock (_gate)
            {
                _stateByDevice.Clear();
            }
        }
    }
}
