/*
 * Polls the four XInput controller slots on a WinForms timer and turns state changes into
 * ButtonDown and ButtonUp events carrying XInput bindings. On each tick, Poll decides whether to
 * probe every slot or only the connected ones. PollIndex reads a slot, applies stick inversion,
 * forwards the raw state, and diffs it against the stored previous state to raise edges for
 * buttons, a single D-pad direction and triggers past a threshold. The per-slot arrays for
 * previous state, connection and D-pad direction are shared by Poll, the pressed-input snapshot,
 * Stop and disconnect handling, which release anything still held. After each tick the timer
 * interval is re-tuned to an active, warm, cold or scan rate according to recent activity, and
 * polling runs only between Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BrivaNix.Controllers
{
    // Polls XInput and emits ControllerBinding("XInput", "A"|"B"|"X"|"Y"|"LB"|"RB"|"LT"|"RT"|"LS"|"RS"|"DPadUp"|"DPadDown"|"DPadLeft"|"DPadRight"|"Back"|"Start")
    internal sealed class ControllerManager : IDisposable
    {
        // polls XInput at an adaptive interval
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// Indexed by slot 0–3, this holds the state read on the last successful poll. It is the
        /// baseline for edge detection and the source for the pressed snapshot.
        /// </summary>
        private readonly XInputNative.XInputState[] _prev = new XInputNative.XInputState[4];
        /// <summary>
        /// Holds the state last written to the analog trace for each slot, so tracing compares
        /// against what was logged rather than against the previous poll.
        /// </summary>
        private readonly XInputNative.XInputState[] _lastLoggedAnalog = new XInputNative.XInputState[4];
        private readonly bool[] _prevConnected = new bool[4];
        /// <summary>
        /// Holds the 4-way D-pad direction per slot: 0 none, 1 up, 2 right, 3 down, 4 left, as
        /// returned by DecodeDpad4Way.
        /// </summary>
        private readonly byte[] _prevDpad = new byte[4];
        /// <summary>
        /// A trigger counts as pressed only when its value is strictly above 30, so 31 presses it
        /// and 30 does not.
        /// </summary>
        private const byte TriggerThreshold = 30;
        /// <summary>
        /// A stick axis whose magnitude is above 1024, or a trigger above 8, counts as activity and
        /// keeps polling at the active rate even though it raises no event.
        /// </summary>
        private const int ActivityAxisEpsilon = 1024;
        private const byte ActivityTriggerEpsilon = 8;
        /// <summary>
        /// These defaults are overwritten by the constructor.
        /// </summary>
        private int _activeIntervalMs = 16;
        private int _warmIntervalMs = 50;
        private int _coldIntervalMs = 250;
        private int _coldAfterMs = 5000;
        private int _fullScanIntervalMs = 1000;
        /// <summary>
        /// Both fields hold Environment.TickCount milliseconds. int.MinValue in _lastFullScanTick
        /// marks "never scanned", which forces a full scan on the first tick.
        /// </summary>
        private int _lastActivityTick = int.MinValue;
        private int _lastFullScanTick = int.MinValue;
        private int _currentIntervalMs = 16;

        public bool Enabled { get; set; } = false;

        // When set, the specified XInput index is skipped entirely
        // while the rest of the runtime pipeline continues normally.
        public int? IgnoreXInputIndex { get; set; } = null;
        public bool InvertLeftStickVertical { get; set; } = false;
        public bool InvertLeftStickHorizontal { get; set; } = false;
        public bool InvertRightStickVertical { get; set; } = false;
        public bool InvertRightStickHorizontal { get; set; } = false;
        /// <summary>
        /// When false, edges are still tracked but ButtonDown and ButtonUp are not raised and the
        /// snapshot is empty. Poll then keeps reading slots only if IgnoreXInputIndex is set.
        /// </summary>
        public bool TreatXInputAsInput { get; set; } = true;

        public event Action<ControllerBinding>? ButtonDown;
        public event Action<ControllerBinding>? ButtonUp;
        /// <summary>
        /// Receives the slot index and the state after stick inversion, for each successful read of
        /// a slot that is not ignored.
        /// </summary>
        public event Action<uint, XInputNative.XInputState>? RawStateUpdated;

        /// <summary>
        /// Example: a value of 16 gives an active rate of 16 ms and a warm rate of 50 ms. A value
        /// of 5 is raised to 8, and a value of 100 gives 100 ms for both. The timer starts at the
        /// cold 250 ms rate, and the last activity is set 6000 ms in the past, so the first ticks
        /// count as idle.
        /// </summary>
        public ControllerManager(int pollIntervalMs = 16)
        {
            _activeIntervalMs = Math.Max(8, pollIntervalMs);
            _warmIntervalMs = Math.Max(_activeIntervalMs, 50);
            _coldIntervalMs = 250;
            _coldAfterMs = 5000;
            _fullScanIntervalMs = 1000;
            _currentIntervalMs = _coldIntervalMs;
            _lastActivityTick = Environment.TickCount - _coldAfterMs - 1000;
            _lastFullScanTick = int.MinValue;
            _timer = new System.Windows.Forms.Timer { Interval = _currentIntervalMs };
            _timer.Tick += (_, __) => Poll();
        }

        public void Start()
        {
            // Enabled is set before the timer starts so that Poll does not drop the first tick.
            Enabled = true;
            _timer.Start();
        }

        public void Stop()
        {
            Enabled = false;
            _timer.Stop();
            // Reset state so subsequent presses re-trigger edges
            for (uint i = 0; i < 4; i++)
            {
                // The release events must come before the clearing below, because
                // EmitAllUpsFromPrev reads _prev and _prevDpad.
                if (_prevConnected[i])
                {
                    EmitAllUpsFromPrev(i);
                }

                _prevConnected[i] = false;
                _prev[i] = default;
                _lastLoggedAnalog[i] = default;
                _prevDpad[i] = 0;
            }
        }

        private void SetTimerInterval(int ms)
        {
            // The interval is clamped to 8–1000 ms, and assignments that would not change it are
            // skipped. _currentIntervalMs is updated before the timer is set, and any exception
            // from setting Interval is swallowed.
            ms = Math.Max(8, Math.Min(1000, ms));
            if (ms == _currentIntervalMs)
            {
                return;
            }

            _currentIntervalMs = ms;

            try
            {
                _timer.Interval = ms;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads only the state cached by the last poll and does not query the hardware. Inputs
        /// from all connected, non-ignored slots merge into one case-insensitive set of
        /// "XInput:&lt;code&gt;" strings, the same codes the events use.
        /// </summary>
        public HashSet<string> GetCurrentPressedBindingTextsSnapshot()
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!Enabled || !this.TreatXInputAsInput)
            {
                return set;
            }

            try
            {
                int? hideIdx = this.IgnoreXInputIndex;

                for (uint i = 0; i < 4; i++)
                {
                    if (hideIdx.HasValue && (int)i == hideIdx.Value)
                    {
                        continue;
                    }

                    if (!_prevConnected[i])
                    {
                        continue;
                    }

                    XInputNative.XInputState cur = _prev[i];

                    // Buttons bitmask
                    ushort w = cur.Gamepad.wButtons;
                    if ((w & 0x1000) != 0) set.Add("XInput:A");
                    if ((w & 0x2000) != 0) set.Add("XInput:B");
                    if ((w & 0x4000) != 0) set.Add("XInput:X");
                    if ((w & 0x8000) != 0) set.Add("XInput:Y");
                    if ((w & 0x0100) != 0) set.Add("XInput:LB");
                    if ((w & 0x0200) != 0) set.Add("XInput:RB");
                    if ((w & 0x0020) != 0) set.Add("XInput:Back");
                    if ((w & 0x0010) != 0) set.Add("XInput:Start");
                    if ((w & 0x0040) != 0) set.Add("XInput:LS");
                    if ((w & 0x0080) != 0) set.Add("XInput:RS");

                    // Because the cached direction is 4-way, a held diagonal adds no D-pad entry.
                    byte d = _prevDpad[i];
                    if (d == 1) set.Add("XInput:DPadUp");
                    else if (d == 2) set.Add("XInput:DPadRight");
                    else if (d == 3) set.Add("XInput:DPadDown");
                    else if (d == 4) set.Add("XInput:DPadLeft");

                    if (cur.Gamepad.bLeftTrigger > TriggerThreshold) set.Add("XInput:LT");
                    if (cur.Gamepad.bRightTrigger > TriggerThreshold) set.Add("XInput:RT");
                }
            }
            catch
            {
                // Best-effort snapshot only
            }

            return set;
        }

        private void Poll()
        {
            if (!Enabled)
            {
                return;
            }

            // A single slow tick at the scan interval keeps the loop alive here without reading
            // any controller.
            if (!this.TreatXInputAsInput && !this.IgnoreXInputIndex.HasValue)
            {
                // No passthrough and nothing else to do here right now.
                // We still keep a slow tick so toggling the option later doesn't require a restart.
                SetTimerInterval(_fullScanIntervalMs);
                return;
            }

            // Tick differences are taken with unchecked int subtraction, so they stay correct when
            // TickCount wraps around.
            int now = Environment.TickCount;

            bool anyConnected = false;
            for (int k = 0; k < 4; k++)
            {
                if (_prevConnected[k])
                {
                    anyConnected = true;
                    break;
                }
            }

            // With the constructor values, this is 1000 ms on both branches.
            int scanInterval = anyConnected ? _fullScanIntervalMs : Math.Max(_fullScanIntervalMs, 1000);
            // A full scan probes every slot, including disconnected ones, so that newly plugged
            // controllers are found. Between full scans only slots already known to be connected
            // are read.
            bool fullScan = (_lastFullScanTick == int.MinValue) || ((now - _lastFullScanTick) >= scanInterval);
            if (fullScan)
            {
                _lastFullScanTick = now;
            }

            // With no controller connected and no scan due, nothing is read and the next tick
            // comes after the scan interval.
            if (!anyConnected && !fullScan)
            {
                SetTimerInterval(scanInterval);
                return;
            }

            bool anyDownNow = false;
            bool anyEdge = false;

            // If not connected, skip XInput polling entirely
            try
            {
                if (fullScan)
                {
                    int? hideIdx = this.IgnoreXInputIndex;
                    for (uint i = 0; i < 4; i++)
                    {
                        if (hideIdx.HasValue && (int)i == hideIdx.Value)
                        {
                            continue;
                        }

                        PollIndex(i, ref anyDownNow, ref anyEdge);
                    }
                }
                else
                {
                    int? hideIdx = this.IgnoreXInputIndex;
                    for (uint i = 0; i < 4; i++)
                    {
                        if (hideIdx.HasValue && (int)i == hideIdx.Value)
                        {
                            continue;
                        }

                        if (!_prevConnected[i])
                        {
                            continue;
                        }

                        PollIndex(i, ref anyDownNow, ref anyEdge);
                    }
                }
            }
            catch
            {
                // Keep timer running even if a controller goes away mid-poll
            }

            // A held input or any edge pushes back the start of the idle period.
            if (anyEdge || anyDownNow)
            {
                _lastActivityTick = now;
            }

            // anyConnected reflects the state before this tick. Example: with a controller
            // connected, nothing held and the last edge 3000 ms ago, the interval is warm (50 ms);
            // after 5000 ms it is cold (250 ms). A held input gives the active rate (16 ms), and
            // no known controller gives 1000 ms.
            int idleMs = now - _lastActivityTick;
            int nextInterval;
            if (anyDownNow)
            {
                nextInterval = _activeIntervalMs;
            }
            else if (!anyConnected)
            {
                nextInterval = Math.Max(_fullScanIntervalMs, 1000);
            }
            else
            {
                nextInterval = (idleMs >= _coldAfterMs) ? _coldIntervalMs : _warmIntervalMs;
            }

            SetTimerInterval(nextInterval);
        }

        private void PollIndex(uint i, ref bool anyDownNow, ref bool anyEdge)
        {
            // A failed read is treated as a disconnect. Release events go out only if the slot was
            // connected, and then the slot's state is cleared.
            if (!XInputNative.TryGetState(i, out XInputNative.XInputState cur))
            {
                if (_prevConnected[i])
                {
                    EmitAllUpsFromPrev(i);
                    anyEdge = true;
                }
                _prevConnected[i] = false;
                _prev[i] = default;
                _prevDpad[i] = 0;
                return;
            }

            _prevConnected[i] = true;

            // Inversion is applied before the raw event, the trace and the stored state, so all of
            // them see the inverted axes.
            if (this.InvertLeftStickHorizontal)
            {
                cur.Gamepad.sThumbLX = InvertAxis(cur.Gamepad.sThumbLX);
            }

            if (this.InvertLeftStickVertical)
            {
                cur.Gamepad.sThumbLY = InvertAxis(cur.Gamepad.sThumbLY);
            }

            if (this.InvertRightStickHorizontal)
            {
                cur.Gamepad.sThumbRX = InvertAxis(cur.Gamepad.sThumbRX);
            }

            if (this.InvertRightStickVertical)
            {
                cur.Gamepad.sThumbRY = InvertAxis(cur.Gamepad.sThumbRY);
            }

            try
            {
                int? hideIdx = this.IgnoreXInputIndex;
                if (!hideIdx.HasValue || (int)i != hideIdx.Value)
                {
                    RawStateUpdated?.Invoke(i, cur);
                }
            }
            catch
            {
                // Raw passthrough listener failures must not stop actual shift control.
            }

            try
            {
                if (IsFullTraceEnabled() && ShouldTraceAnalogDelta(_lastLoggedAnalog[i], cur))
                {
                    TraceXInput($"analog index={i} LX={cur.Gamepad.sThumbLX} LY={cur.Gamepad.sThumbLY} RX={cur.Gamepad.sThumbRX} RY={cur.Gamepad.sThumbRY} LT={cur.Gamepad.bLeftTrigger} RT={cur.Gamepad.bRightTrigger}");
                    _lastLoggedAnalog[i] = cur;
                }
            }
            catch
            {
                // Diagnostic logging must not affect polling.
            }

            // The previous state must be captured before _prev is overwritten, since the diffs
            // below need both states.
            var prev = _prev[i];

            // combine to final state
            _prev[i] = cur;

            // Buttons (mask out D-pad bits 0x000F)
            ushort b0 = (ushort)(prev.Gamepad.wButtons & 0xFFF0);
            ushort b1 = (ushort)(cur.Gamepad.wButtons & 0xFFF0);
            ushort down = (ushort)(b1 & ~b0);
            ushort up   = (ushort)(b0 & ~b1);

            if (down != 0 || up != 0) anyEdge = true;

            foreach (var code in DecodeButtons(down))
            {
                TraceXInput($"edge=down index={i} code={code}");
                SafeInvokeDown(code);
            }
            foreach (var code in DecodeButtons(up))
            {
                TraceXInput($"edge=up index={i} code={code}");
                SafeInvokeUp(code);
            }

            // DPad 4-way (choose a single primary direction).
            byte pd = _prevDpad[i];
            byte cd = DecodeDpad4Way(cur.Gamepad.wButtons);
            if (pd != cd)
            {
                anyEdge = true;

                if (pd != 0)
                {
                    string c = DpadDirToCode(pd);
                    TraceXInput($"edge=up index={i} code={c}");
                    SafeInvokeUp(c);
                }

                if (cd != 0)
                {
                    string c = DpadDirToCode(cd);
                    TraceXInput($"edge=down index={i} code={c}");
                    SafeInvokeDown(c);
                }

                _prevDpad[i] = cd;
            }

            // Triggers as digital with threshold
            bool prevLT = prev.Gamepad.bLeftTrigger  > TriggerThreshold;
            bool curLT  = cur.Gamepad.bLeftTrigger   > TriggerThreshold;
            if (curLT && !prevLT) { TraceXInput($"edge=down index={i} code=LT"); SafeInvokeDown("LT"); anyEdge = true; }
            if (!curLT && prevLT) { TraceXInput($"edge=up index={i} code=LT"); SafeInvokeUp("LT"); anyEdge = true; }

            bool prevRT = prev.Gamepad.bRightTrigger > TriggerThreshold;
            bool curRT  = cur.Gamepad.bRightTrigger  > TriggerThreshold;
            if (curRT && !prevRT) { TraceXInput($"edge=down index={i} code=RT"); SafeInvokeDown("RT"); anyEdge = true; }
            if (!curRT && prevRT) { TraceXInput($"edge=up index={i} code=RT"); SafeInvokeUp("RT"); anyEdge = true; }

            // Track whether anything is currently held (buttons only; D-pad bits excluded)
            if (b1 != 0) anyDownNow = true;

            // D-Pad 4-way state still counts as "down now".
            if (cd != 0) anyDownNow = true;

            if (curLT || curRT) anyDownNow = true;

            // Stick movement keeps polling at the active rate even though it raises no events.
            if (HasMeaningfulAnalogActivity(cur)) anyDownNow = true;

        }

        /// <summary>
        /// Raises a release for each button, the D-pad direction and each trigger that the stored
        /// state shows as held, and resets the stored D-pad direction. Resetting _prev is left to
        /// the caller. Exceptions are swallowed so that callers can always go on to clear the slot.
        /// </summary>
        private void EmitAllUpsFromPrev(uint idx)
        {
            try
            {
                foreach (var code in DecodeButtons((ushort)(_prev[idx].Gamepad.wButtons & 0xFFF0)))
                {
                    TraceXInput($"edge=up index={idx} code={code}");
                    SafeInvokeUp(code);
                }
                byte d = _prevDpad[idx];
                if (d != 0)
                {
                    string c = DpadDirToCode(d);
                    TraceXInput($"edge=up index={idx} code={c}");
                    SafeInvokeUp(c);
                }
                _prevDpad[idx] = 0;

                if (_prev[idx].Gamepad.bLeftTrigger > TriggerThreshold) { TraceXInput($"edge=up index={idx} code=LT"); SafeInvokeUp("LT"); }
                if (_prev[idx].Gamepad.bRightTrigger > TriggerThreshold) { TraceXInput($"edge=up index={idx} code=RT"); SafeInvokeUp("RT"); }
            }
            catch { /* ignore */ }
        }

        private static bool IsFullTraceEnabled()
        {
            // If reading the flag throws, tracing is treated as off.
            try { return DiagFlags.FullDebugLogging; } catch { return false; }
        }

        private static void TraceXInput(string message)
        {
            if (!IsFullTraceEnabled())
            {
                return;
            }

            try { AppLogger.Info("[XInputTrace] " + message); } catch { }
        }

        /// <summary>
        /// When TreatXInputAsInput is false, the edge has already been recorded and only the event
        /// is held back. Exceptions from listeners are swallowed so that the rest of the tick still
        /// runs.
        /// </summary>
        private void SafeInvokeDown(string code)
        {
            if (!this.TreatXInputAsInput)
            {
                TraceXInput("suppress=down code=" + code + " reason=TreatXInputAsInput=false");
                return;
            }

            try { ButtonDown?.Invoke(new ControllerBinding("XInput", code)); }
            catch { /* listener errors must not kill timer tick */ }
        }

        private void SafeInvokeUp(string code)
        {
            if (!this.TreatXInputAsInput)
            {
                TraceXInput("suppress=up code=" + code + " reason=TreatXInputAsInput=false");
                return;
            }

            try { ButtonUp?.Invoke(new ControllerBinding("XInput", code)); }
            catch { /* listener errors must not kill timer tick */ }
        }

        /// <summary>
        /// The comparison is against the last logged state, so slow drift adds up. Example: with LX
        /// logged at 0, readings of 1000 and 1500 are not logged, but 2100 is, because the
        /// difference reaches 2048.
        /// </summary>
        private static bool ShouldTraceAnalogDelta(in XInputNative.XInputState prev, in XInputNative.XInputState cur)
        {
            try
            {
                // Log only meaningful deltas to avoid spamming the log at poll rate.
                // XInput stick/trigger motion is noisy, so require a larger delta than button edges.
                if (Math.Abs(cur.Gamepad.sThumbLX - prev.Gamepad.sThumbLX) >= 2048) return true;
                if (Math.Abs(cur.Gamepad.sThumbLY - prev.Gamepad.sThumbLY) >= 2048) return true;
                if (Math.Abs(cur.Gamepad.sThumbRX - prev.Gamepad.sThumbRX) >= 2048) return true;
                if (Math.Abs(cur.Gamepad.sThumbRY - prev.Gamepad.sThumbRY) >= 2048) return true;
                if (Math.Abs(cur.Gamepad.bLeftTrigger - prev.Gamepad.bLeftTrigger) >= 8) return true;
                if (Math.Abs(cur.Gamepad.bRightTrigger - prev.Gamepad.bRightTrigger) >= 8) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasMeaningfulAnalogActivity(in XInputNative.XInputState state)
        {
            try
            {
                if (Math.Abs((int)state.Gamepad.sThumbLX) > ActivityAxisEpsilon) return true;
                if (Math.Abs((int)state.Gamepad.sThumbLY) > ActivityAxisEpsilon) return true;
                if (Math.Abs((int)state.Gamepad.sThumbRX) > ActivityAxisEpsilon) return true;
                if (Math.Abs((int)state.Gamepad.sThumbRY) > ActivityAxisEpsilon) return true;
                if (state.Gamepad.bLeftTrigger > ActivityTriggerEpsilon) return true;
                if (state.Gamepad.bRightTrigger > ActivityTriggerEpsilon) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// -32768 has no positive counterpart in a short, so it maps to 32767. Every other value is
        /// simply negated, so 100 becomes -100.
        /// </summary>
        private static short InvertAxis(short value)
        {
            if (value == short.MinValue)
            {
                return short.MaxValue;
            }

            return (short)(-value);
        }

        // XInput canonical button names used by the binder/bindings
        private static IEnumerable<string> DecodeButtons(ushort mask)
        {
            // 0x1000=A, 0x2000=B, 0x4000=X, 0x8000=Y, 0x0100=LB, 0x0200=RB, 0x0020=Back, 0x0010=Start, 0x0040=LS, 0x0080=RS
            if ((mask & 0x1000) != 0) yield return "A";
            if ((mask & 0x2000) != 0) yield return "B";
            if ((mask & 0x4000) != 0) yield return "X";
            if ((mask & 0x8000) != 0) yield return "Y";
            if ((mask & 0x0100) != 0) yield return "LB";
            if ((mask & 0x0200) != 0) yield return "RB";
            if ((mask & 0x0020) != 0) yield return "Back";
            if ((mask & 0x0010) != 0) yield return "Start";
            if ((mask & 0x0040) != 0) yield return "LS";
            if ((mask & 0x0080) != 0) yield return "RS";
        }

        /// <summary>
        /// Returns 0 when no direction is pressed or when two or more are, which covers diagonals
        /// and opposite directions. For example, 0x0001|0x0008 (Up+Right) gives 0.
        /// </summary>
        private static byte DecodeDpad4Way(ushort wButtons)
        {
            // XInput D-Pad bits:
            // 0x0001 = Up, 0x0002 = Down, 0x0004 = Left, 0x0008 = Right
            bool up    = (wButtons & 0x0001) != 0;
            bool down  = (wButtons & 0x0002) != 0;
            bool left  = (wButtons & 0x0004) != 0;
            bool right = (wButtons & 0x0008) != 0;

            // Count pressed directions (exclude diagonals for 4-way mode).
            int c = 0;
            if (up) c++;
            if (down) c++;
            if (left) c++;
            if (right) c++;

            // Emit D-Pad only for single-axis input (exactly one direction pressed).
            // Diagonals are not exposed as separate bindings.
            if (c != 1) return 0;

            if (up) return 1;
            if (right) return 2;
            if (down) return 3;
            return 4; // left
        }

        private static string DpadDirToCode(byte dir)
        {
            // Callers pass only nonzero values from DecodeDpad4Way, which are 1–4. Any other value
            // maps to "DPadUp".
            return dir switch
            {
                1 => "DPadUp",
                2 => "DPadRight",
                3 => "DPadDown",
                4 => "DPadLeft",
                _ => "DPadUp"
            };
        }

        public void Dispose()
        {
            // Unlike Stop, this raises no release events and leaves the per-slot state as it is.
            try { _timer.Stop(); _timer.Dispose(); } catch { }
        }
    }
}
