using System;
using Nefarius.ViGEm.Client.Targets;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using static BrivaNix.Controllers.XInputNative;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// Xbox 360 twin of VirtualDS4OutputManager: one virtual X360 pad on the ViGEm bus per active
    /// slot 0..3, fed with XInput states. The XInput button word, sticks and triggers map one to
    /// one onto the X360 report.
    /// </summary>
    internal sealed class VirtualX360OutputManager : IDisposable
    {
        private static readonly Xbox360Button[] AllButtons = (Xbox360Button[])Enum.GetValues(typeof(Xbox360Button));

        private bool _enabled;
        private Nefarius.ViGEm.Client.ViGEmClient? _client;

        private readonly object _lock = new object();
        private readonly Xbox360Controller?[] _pads = new Xbox360Controller?[4];
        private readonly bool[] _active = new bool[4];

        /// <summary>
        /// Last submitted gamepad per slot; a tick of 0 means nothing reusable, so the next update is sent.
        /// </summary>
        private readonly XInputGamepad[] _last = new XInputGamepad[4];
        private readonly long[] _lastStateTicksUtc = new long[4];

        /// <summary>
        /// The OS XInput user index taken by the most recently connected virtual pad, so the
        /// physical XInput poller can skip its own output. Null while no virtual pad is connected.
        /// </summary>
        public int? LastLoopbackXInputIndex { get; private set; }

        /// <summary>
        /// Like the DS4 manager, only the client is created here; pads appear when a slot is marked active.
        /// </summary>
        public VirtualX360OutputManager()
        {
            TryInit();
        }

        private void TryInit()
        {
            try
            {
                _client = new Nefarius.ViGEm.Client.ViGEmClient();
                _enabled = true;
            }
            catch
            {
                _client = null;
                _enabled = false;
            }
        }

        public void SetEnabled(bool enabled)
        {
            lock (_lock)
            {
                bool suspended = false;
                try { suspended = VirtualOutputSuspend.IsSuspended; } catch { suspended = false; }
                if (enabled && suspended)
                {
                    try { AppLogger.Info("Virtual X360: enable suppressed (VirtualOutputSuspend)"); } catch { }
                    _enabled = false;
                    try { DisconnectAll_NoThrow(false); } catch { }
                    return;
                }

                if (enabled)
                {
                    if (_client == null)
                        TryInit();
                    _enabled = _client != null;
                    return;
                }

                _enabled = false;
                DisconnectAll_NoThrow(false);
            }
        }

        public void MarkSlotActive(int slot)
        {
            if (slot < 0 || slot >= 4)
                return;

            lock (_lock)
            {
                _active[slot] = true;
                if (_enabled)
                    EnsureConnected_NoThrow(slot);
            }
        }

        /// <summary>
        /// An unchanged state is skipped for up to 5 seconds unless forceSubmit is set (the pad
        /// macro resend needs every pulse to reach the pad).
        /// </summary>
        public void UpdateFromXInputState(uint slot, XInputState st, bool forceSubmit)
        {
            if (!_enabled) return;
            if (slot >= 4) return;
            int idx = (int)slot;
            if (!_active[idx]) return;

            lock (_lock)
            {
                if (!_enabled)
                    return;

                var g = st.Gamepad;
                long now = DateTime.UtcNow.Ticks;
                if (!forceSubmit && _lastStateTicksUtc[idx] > 0 && (now - _lastStateTicksUtc[idx]) < 50000000 && _last[idx].Equals(g))
                    return;

                EnsureConnected_NoThrow(idx);
                var pad = _pads[idx];
                if (pad == null) return;

                try
                {
                    foreach (var b in AllButtons)
                        pad.SetButtonState(b, (g.wButtons & (ushort)b) != 0);
                    pad.SetSliderValue(Xbox360Slider.LeftTrigger, g.bLeftTrigger);
                    pad.SetSliderValue(Xbox360Slider.RightTrigger, g.bRightTrigger);
                    pad.SetAxisValue(Xbox360Axis.LeftThumbX, g.sThumbLX);
                    pad.SetAxisValue(Xbox360Axis.LeftThumbY, g.sThumbLY);
                    pad.SetAxisValue(Xbox360Axis.RightThumbX, g.sThumbRX);
                    pad.SetAxisValue(Xbox360Axis.RightThumbY, g.sThumbRY);
                    pad.SubmitReport();

                    _last[idx] = g;
                    _lastStateTicksUtc[idx] = now;
                }
                catch (Exception ex)
                {
                    // A pad the bus no longer takes is dropped, so the next update creates a new one.
                    try { AppLogger.Info($"Virtual X360: submit failed slot={idx}: {ex.Message}"); } catch { }
                    DropPad_NoThrow(idx);
                }
            }
        }

        /// <summary>
        /// Caller must hold _lock.
        /// </summary>
        private void EnsureConnected_NoThrow(int slot)
        {
            if (_pads[slot] != null || _client == null)
                return;

            try
            {
                var pad = _client.CreateXbox360Controller();
                // Each update sets the whole state and submits it once.
                pad.AutoSubmitReport = false;
                pad.Connect();
                _pads[slot] = pad;
                _lastStateTicksUtc[slot] = 0;
                if (pad.Index >= 0 && pad.Index <= 3)
                    LastLoopbackXInputIndex = pad.Index;
                try { AppLogger.Info($"Virtual X360: slot={slot} connected xinput={pad.Index}"); } catch { }
            }
            catch (Exception ex)
            {
                _pads[slot] = null;
                try { AppLogger.Info($"Virtual X360: connect failed slot={slot}: {ex.Message}"); } catch { }
            }
        }

        private void DropPad_NoThrow(int slot)
        {
            try { _pads[slot]?.Disconnect(); } catch { }
            _pads[slot] = null;
            _last[slot] = default;
            _lastStateTicksUtc[slot] = 0;
        }

        /// <summary>
        /// Caller must hold _lock. With resetActiveMask false, the active slots reconnect on the next update.
        /// </summary>
        private void DisconnectAll_NoThrow(bool resetActiveMask)
        {
            for (int i = 0; i < 4; i++)
            {
                DropPad_NoThrow(i);
                if (resetActiveMask)
                    _active[i] = false;
            }
            LastLoopbackXInputIndex = null;
        }

        public void ResetRuntimeIsolationState()
        {
            lock (_lock)
            {
                try { DisconnectAll_NoThrow(true); } catch { }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _enabled = false;
                DisconnectAll_NoThrow(true);

                try { _client?.Dispose(); } catch { }
                _client = null;
            }
        }
    }
}
