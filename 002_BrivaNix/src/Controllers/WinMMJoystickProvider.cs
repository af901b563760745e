/*
 * Polls up to 16 WinMM joystick ids on a thread-pool timer and turns changes in their button
 * masks, four-way POV and, when enabled, six analog axes into ButtonDown/ButtonUp bindings and
 * per-device analog updates. Start arms the timer, each TimerTick runs one Poll under a busy
 * guard, and Poll calls PollJoyId for each id before retuning the timer period from how active the
 * input was. Per-device previous state lives in arrays indexed by WinMM id, and a caps cache
 * supplies the name, manufacturer id and product id that build stable device keys and select the
 * axis mapping. Stop and TimerTick cooperate through a lock, a busy flag and an idle event so that
 * state is cleared only when no poll is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// Polling-based WinMM joystick provider.
    /// - تكشف الأزرار 1..32 كـ "J{id+1}:B{n}"
    /// - POV كـ "J{id+1}:POV:{U|D|L|R}"
    /// </summary>
    internal sealed class WinMMJoystickProvider : IDisposable
    {
        /// <summary>
        /// Bits for JOYINFOEX.dwFlags; each one asks joyGetPosEx to fill the matching field, and
        /// PollJoyId requests the six axis fields only when EnableAnalogAxes is true.
        /// </summary>
        private const int JOY_RETURNX = 0x01;
        private const int JOY_RETURNY = 0x02;
        private const int JOY_RETURNZ = 0x04;
        private const int JOY_RETURNR = 0x08;
        private const int JOY_RETURNU = 0x10;
        private const int JOY_RETURNV = 0x20;
        private const int JOY_RETURNPOV = 0x40;
        private const int JOY_RETURNBUTTONS = 0x80;
        /// <summary>
        /// Success code of joyGetPosEx and joyGetDevCaps; any other value, including the 1
        /// substituted when a native call throws, is handled as a failure.
        /// </summary>
        private const uint JOYERR_NOERROR = 0;

        /// <summary>
        /// Created on the first Start and reused afterwards; Stop parks it with an infinite period
        /// instead of disposing it, and only Dispose releases it.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Poll picks one of these periods after every pass: active while something is held or
        /// moving, warm after recent edges, cold once no edge has been seen for _coldAfterMs. The
        /// constructor overwrites all of them.
        /// </summary>
        private int _activeIntervalMs = 16; // active input

        private int _warmIntervalMs = 50; // recent activity
        private int _coldIntervalMs = 250; // long idle
        private int _coldAfterMs = 5000; // 5s idle
        /// <summary>
        /// Minimum spacing between passes that probe every id rather than only known-connected
        /// ones; Poll raises it to 2000 ms while no device is connected.
        /// </summary>
        private int _fullScanIntervalMs = 1000; // probe empty IDs without tight churn

        /// <summary>
        /// Starts 1 s past the cold threshold in the constructor and in ResetRuntimeIsolationState,
        /// so a fresh session sits in the cold tier until an edge is seen.
        /// </summary>
        private int _lastActivityTick = int.MinValue;
        /// <summary>
        /// int.MinValue means no full scan has happened yet, which makes the next Poll a full scan
        /// regardless of elapsed time.
        /// </summary>
        private int _lastFullScanTick = int.MinValue;

        /// <summary>
        /// Number of ids scanned, the smaller of joyGetNumDevs and 16, or 0 if that call throws;
        /// every per-device array has this length, so a WinMM id doubles as the array index.
        /// </summary>
        private readonly uint _maxDevs;
        /// <summary>
        /// Last observed state per id, used to turn the next reading into edges; a true entry also
        /// means the id is polled between full scans and gets Up events when it goes away.
        /// </summary>
        private readonly bool[] _prevConnected;
        private readonly uint[] _prevButtons;
        private readonly string[] _prevPov;
        /// <summary>
        /// Last analog state stored for the id; PollJoyId compares the new reading with it to
        /// decide whether an analog event is raised.
        /// </summary>
        private readonly NonXInputAnalogState[] _prevAnalog;
        private readonly bool[] _trigCalibrated;
        private readonly bool[] _ltInvert;
        private readonly bool[] _rtInvert;
        private readonly int[] _ltBase;
        private readonly int[] _rtBase;
        /// <summary>
        /// Throttles the FullDebugLogging analog line in RaiseAnalog to one entry per device key
        /// every 40 ms; the dictionary holds the last write time in UTC ticks and is only touched
        /// under this gate.
        /// </summary>
        private readonly object _analogDiagLogGate = new object();
        private readonly Dictionary<string, long> _lastAnalogDiagLogTicksUtc = new(StringComparer.OrdinalIgnoreCase);
        // تشخيص مؤقت ثابت لـ DualSense (يكتب كل ~0.45s) — لإثبات ما يرسله WinMM فعليًا
        private readonly int[] _dsRawLogLastTick;

        /// <summary>
        /// Serializes Start, Stop, SetTimerInterval, Dispose and the entry check in TimerTick, so
        /// Enabled, the timer period and the idle event change together.
        /// </summary>
        private readonly object _lifecycleGate = new();
        /// <summary>
        /// Set whenever no Poll is running; TimerTick resets it before polling and sets it again in
        /// its finally block, and Start and Stop wait on it for up to 5 seconds.
        /// </summary>
        private readonly ManualResetEventSlim _pollIdle = new(initialState: true);
        /// <summary>
        /// Captured on the first Start that finds one; button events are posted to it whenever it
        /// is present, analog events only when MarshalAnalogToSynchronizationContext is true.
        /// Without it, events are raised on the timer thread.
        /// </summary>
        private SynchronizationContext _sync;
        /// <summary>
        /// 1 while a Poll is executing; a timer callback that arrives meanwhile returns at once
        /// instead of running a second Poll alongside it.
        /// </summary>
        private int _polling;
        /// <summary>
        /// 1 when Stop gave up waiting for the poll; the TimerTick that finishes that poll then
        /// runs ClearStoppedState, provided the provider is still disabled.
        /// </summary>
        private int _stopClearPending;

        /// <summary>
        /// When true, PollJoyId treats any connected device whose stable key is not in the snapshot
        /// as absent. The set is replaced whole through Volatile.Write and not changed afterwards,
        /// so the timer thread sees either the old set or the new one.
        /// </summary>
        private volatile bool _freezeToAllowedKeys;
        private HashSet<string> _allowedStableKeysSnapshot = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards the caps cache, which is read from the timer thread and from callers of
        /// GetStableDeviceKey and FreezeToCurrentConnectedSnapshot.
        /// </summary>
        private readonly object _capsLock = new object();
        /// <summary>
        /// Keyed by WinMM id; an entry is dropped when the id fails joyGetPosEx, so a different
        /// device that later appears under the same id is queried again.
        /// </summary>
        private readonly Dictionary<uint, CapsInfo> _capsCache = new();

        // Learned idle center offsets per device.
        private readonly short[] _centerOffsetLX;
        private readonly short[] _centerOffsetLY;
        private readonly short[] _centerOffsetRX;
        private readonly short[] _centerOffsetRY;
        private readonly int[] _centerSampleCount;
        private readonly long[] _centerAccumLX;
        private readonly long[] _centerAccumLY;
        private readonly long[] _centerAccumRX;
        private readonly long[] _centerAccumRY;
        private readonly int[] _genericStartupSuppressRemaining;

        /// <summary>
        /// Written only under _lifecycleGate: true from a successful Start until the next Stop.
        /// </summary>
        public bool Enabled { get; private set; }

        /// <summary>
        /// Adds the six axis fields to each joyGetPosEx request, enables the analog branch of
        /// PollJoyId, and lets analog activity keep the timer in the active tier.
        /// </summary>
        public bool EnableAnalogAxes { get; set; }
        /// <summary>
        /// When true, devices whose product name matches one of the two names in
        /// IsLikelyVirtualPadWinMM are dropped from polling and from the connected-key enumeration.
        /// </summary>
        public bool SuppressVirtualPadShadows { get; set; }
        /// <summary>
        /// Consulted per analog update with the device key; false keeps the stored state current
        /// but raises no analog event and counts as no activity. A callback that throws is treated
        /// as allowing the update.
        /// </summary>
        public Func<string, bool>? ShouldRaiseAnalogForStableKey { get; set; }

        /// <summary>
        /// Records the keys of every device connected at this moment, virtual clones excluded when
        /// suppression is on, as the allow-list. Devices are probed on the caller's thread, and the
        /// set is published before the flag is raised, so a poll that sees the flag also sees the
        /// new set.
        /// </summary>
        public void FreezeToCurrentConnectedSnapshot()
        {
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in EnumerateConnectedStableKeys())
                allowed.Add(key);
            Volatile.Write(ref _allowedStableKeysSnapshot, allowed);
            _freezeToAllowedKeys = true;
        }

        /// <summary>
        /// Clears the flag first, so IsStableKeyAllowed already returns true before the empty set
        /// replaces the old one.
        /// </summary>
        public void UnfreezeSnapshot()
        {
            _freezeToAllowedKeys = false;
            Volatile.Write(ref _allowedStableKeysSnapshot, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns true for every key while not frozen; while frozen a null or blank key is
        /// rejected and any other key must be in the snapshot, compared case-insensitively.
        /// </summary>
        public bool IsStableKeyAllowed(string stableKey)
        {
            if (!_freezeToAllowedKeys)
                return true;
            if (string.IsNullOrWhiteSpace(stableKey))
                return false;
            return Volatile.Read(ref _allowedStableKeysSnapshot).Contains(stableKey);
        }

        /// <summary>
        /// Returns every per-device array and the caps cache to initial values and lifts any
        /// freeze, without raising Up events for buttons still recorded as held, unlike
        /// ClearStoppedState. The activity tick is pushed past the cold threshold and the full-scan
        /// tick reset to the sentinel, so the next Poll does a full scan. Each step is wrapped
        /// separately so one failure does not stop the rest.
        /// </summary>
        public void ResetRuntimeIsolationState()
        {
            try { UnfreezeSnapshot(); } catch { }
            try { _lastActivityTick = Environment.TickCount - _coldAfterMs - 1000; } catch { }
            try { _lastFullScanTick = int.MinValue; } catch { }
            try { lock (_capsLock) { _capsCache.Clear(); } } catch { }
            for (var i = 0; i < _prevConnected.Length; i++)
            {
                try { _prevConnected[i] = false; } catch { }
                try { _prevButtons[i] = 0; } catch { }
                try { _prevPov[i] = null; } catch { }
                try { _prevAnalog[i] = default; } catch { }
                try { _trigCalibrated[i] = false; } catch { }
                try { _ltInvert[i] = false; } catch { }
                try { _rtInvert[i] = false; } catch { }
                try { _ltBase[i] = 0; } catch { }
                try { _rtBase[i] = 0; } catch { }
                try { _dsRawLogLastTick[i] = 0; } catch { }
                try { _centerOffsetLX[i] = 0; } catch { }
                try { _centerOffsetLY[i] = 0; } catch { }
                try { _centerOffsetRX[i] = 0; } catch { }
                try { _centerOffsetRY[i] = 0; } catch { }
                try { _centerSampleCount[i] = 0; } catch { }
                try { _centerAccumLX[i] = 0; } catch { }
                try { _centerAccumLY[i] = 0; } catch { }
                try { _centerAccumRX[i] = 0; } catch { }
                try { _centerAccumRY[i] = 0; } catch { }
                try { _genericStartupSuppressRemaining[i] = 0; } catch { }
            }
        }

        /// <summary>
        /// Lazy iterator: nothing is probed until it is enumerated, and each key reflects the id's
        /// connection at that moment. Only buttons and POV are requested because the read here just
        /// tests presence.
        /// </summary>
        private IEnumerable<string> EnumerateConnectedStableKeys()
        {
            for (uint id = 0; id < _maxDevs; id++)
            {
                var ji = new WinMMNative.JOYINFOEX
                {
                    dwSize = Marshal.SizeOf<WinMMNative.JOYINFOEX>(),
                    dwFlags = JOY_RETURNBUTTONS | JOY_RETURNPOV
                };

                uint res;
                try
                {
                    res = WinMMNative.joyGetPosEx(id, ref ji);
                }
                catch
                {
                    // A throwing native call counts as a failure, so that id is skipped.
                    res = 1u;
                }

                if (res == JOYERR_NOERROR)
                {
                    // Ensure cache is populated even before first poll loop pass.
                    try
                    {
                        // Empty caps mean a failed joyGetDevCaps result was cached; querying again
                        // lets a device that answered late get its real name and ids before its
                        // key is built.
                        var cachedCaps = GetCapsCached(id);
                        if (string.IsNullOrWhiteSpace(cachedCaps.Name) && cachedCaps.Mid == 0 && cachedCaps.Pid == 0)
                            RefreshCaps(id);
                    }
                    catch { }

                    if (SuppressVirtualPadShadows && IsLikelyVirtualPadWinMM(id))
                        continue;

                    // Devices without usable caps yield the index-based fallback key, such as
                    // WinMM:J3 for id 2.
                    yield return GetStableDeviceKey(id);
                }
            }
        }

        /// <summary>
        /// Both events carry a WinMM binding named J{id+1}:B{n} or J{id+1}:POV:{U|D|L|R}; RaiseDown
        /// and RaiseUp invoke them and swallow handler exceptions.
        /// </summary>
        public event Action<ControllerBinding>? ButtonDown;
        public event Action<ControllerBinding>? ButtonUp;

        /// <summary>
        /// Fired on its own WinMM path for analog-class joystick devices.
        /// The device key is the stable device key:
        /// WinMM:{MID}{PID}:{name-hash}.
        /// </summary>
        public event Action<string, NonXInputAnalogState>? AnalogStateUpdatedByDevice;

        /// <summary>
        /// When true, analog callbacks are marshaled to the original provider context.
        /// Keep false for runtime engagement tap because UI-thread/async overhead can
        /// delay Locked mode.
        /// </summary>
        public bool MarshalAnalogToSynchronizationContext { get; set; }

        private int _currentIntervalMs = 16;
        /// <summary>
        /// Clamps the active period to at least 8 ms and keeps the warm period no shorter than it:
        /// pollIntervalMs 16 gives 16/50/250 ms, pollIntervalMs 100 gives 100/100/250 ms. The timer
        /// starts at the cold period and the activity tick starts already cold, so polling is slow
        /// until input is seen.
        /// </summary>
        public WinMMJoystickProvider(int pollIntervalMs = 16)
        {
            _activeIntervalMs = Math.Max(8, pollIntervalMs);
            _warmIntervalMs = Math.Max(_activeIntervalMs, 50);
            _coldIntervalMs = 250;
            _coldAfterMs = 5000;
            _fullScanIntervalMs = 1000;
            _currentIntervalMs = _coldIntervalMs;
            _lastActivityTick = Environment.TickCount - _coldAfterMs - 1000;
            _lastFullScanTick = int.MinValue;

            // A failing native call leaves zero ids and empty arrays, and TimerTick then returns
            // immediately on every tick.
            try { _maxDevs = Math.Min(WinMMNative.joyGetNumDevs(), 16u); }
            catch { _maxDevs = 0; }

            var n = (int)_maxDevs;

            _prevConnected = new bool[n];
            _prevButtons = new uint[n];
            _prevPov = new string[n];
            _prevAnalog = new NonXInputAnalogState[n];
            _trigCalibrated = new bool[n];
            _ltInvert = new bool[n];
            _rtInvert = new bool[n];
            _ltBase = new int[n];
            _rtBase = new int[n];
            _dsRawLogLastTick = new int[n];
            _centerOffsetLX = new short[n];
            _centerOffsetLY = new short[n];
            _centerOffsetRX = new short[n];
            _centerOffsetRY = new short[n];
            _centerSampleCount = new int[n];
            _centerAccumLX = new long[n];
            _centerAccumLY = new long[n];
            _centerAccumRX = new long[n];
            _centerAccumRY = new long[n];
            _genericStartupSuppressRemaining = new int[n];
        }

        /// <summary>
        /// Waits up to 5 seconds for a poll left over from an earlier Stop, then enables the
        /// provider and fires the timer at once with the current period. When the wait times out it
        /// returns with Enabled unchanged, so the caller has to call Start again.
        /// </summary>
        public void Start()
        {
            const int StartWaitMilliseconds = 5000;

            var stopIsStillSettling = false;
            try
            {
                // stopIsStillSettling is true when Wait saw the idle event set within the timeout,
                // meaning no poll is running.
                stopIsStillSettling = _pollIdle.Wait(TimeSpan.FromMilliseconds(StartWaitMilliseconds));
            }
            catch
            {
            }

            if (!stopIsStillSettling)
            {
                // A previous Stop is still unwinding.  Its guarded clear will run when
                // the active poll finishes, so do not apply overlapping lifecycle changes.
                try { AppLogger.Full("[WinMM] Start deferred: previous poll is still active."); } catch { }
                return;
            }

            lock (_lifecycleGate)
            {
                // Any deferred clear still marked by an earlier Stop is cancelled before Enabled
                // becomes true; TimerTick only clears while disabled, so such a clear could not
                // hit the new session either way.
                Interlocked.Exchange(ref _stopClearPending, 0);
                Enabled = true;

                // Captured only once, so the context of the first Start that has one is kept even
                // when later Starts run on another thread.
                if (_sync is null)
                    _sync = SynchronizationContext.Current;

                if (_timer is null)
                {
                    // Due time 0 runs the first poll immediately on a thread-pool thread.
                    _timer = new System.Threading.Timer(_ => TimerTick(), null, 0, _currentIntervalMs);
                    return;
                }

                try { _timer.Change(0, _currentIntervalMs); } catch { }
            }
        }

        /// <summary>
        /// Disables and halts the timer under the lock, then waits outside it, since the running
        /// poll's TimerTick needs the same lock to finish. If the poll settles, ClearStoppedState
        /// runs here and emits Up events for anything still held; otherwise the clear is left to
        /// the TimerTick that ends that poll.
        /// </summary>
        public void Stop()
        {
            const int StopWaitMilliseconds = 5000;
            lock (_lifecycleGate)
            {
                Enabled = false;
                try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
            }

            var isIdle = false;
            try
            {
                isIdle = _pollIdle.Wait(TimeSpan.FromMilliseconds(StopWaitMilliseconds));
            }
            catch
            {
            }

            if (isIdle)
            {
                Interlocked.Exchange(ref _stopClearPending, 0);
                ClearStoppedState();
            }
            else
            {
                Interlocked.Exchange(ref _stopClearPending, 1);
                try { AppLogger.Full("[WinMM] Stop deferred state clear: poll did not become idle within 5 seconds."); } catch { }
            }
        }

        /// <summary>
        /// Emits Up events for the buttons and POV each connected id still had recorded, then
        /// forgets all previous readings, so a stop leaves no binding held down. It writes the same
        /// arrays PollJoyId uses without a lock, so both callers run it only when no poll is
        /// active.
        /// </summary>
        private void ClearStoppedState()
        {
            for (uint i = 0; i < _maxDevs; i++)
            {
                if (_prevConnected[i])
                    EmitAllUpsFromPrev(i);
                _prevConnected[i] = false;
                _prevButtons[i] = 0;
                _prevPov[i] = null;
                _prevAnalog[i] = default;
                // Reset runtime center tracking on stop/session rebuild.
                _centerOffsetLX[i] = 0;
                _centerOffsetLY[i] = 0;
                _centerOffsetRX[i] = 0;
                _centerOffsetRY[i] = 0;
                _centerSampleCount[i] = 0;
                _centerAccumLX[i] = 0;
                _centerAccumLY[i] = 0;
                _centerAccumRX[i] = 0;
                _centerAccumRY[i] = 0;
                _genericStartupSuppressRemaining[i] = 0;
            }
        }

        /// <summary>
        /// Clamps to 8..5000 ms and only touches the timer when the period changes and the provider
        /// is enabled; the new period is also the due time, so the next tick comes one full period
        /// after this call. Poll calls this at the end of every pass.
        /// </summary>
        private void SetTimerInterval(int ms)
        {
            ms = Math.Max(8, Math.Min(5000, ms));
            lock (_lifecycleGate)
            {
                if (ms == _currentIntervalMs) return;
                _currentIntervalMs = ms;
                if (!Enabled) return;
                try { _timer?.Change(_currentIntervalMs, _currentIntervalMs); } catch { }
            }
        }

        /// <summary>
        /// One timer callback: check Enabled and the busy flag under the lock, run Poll outside it,
        /// then release the busy flag, run any clear left pending by Stop, and set the idle event
        /// last so Start and Stop never see idle before that clear.
        /// </summary>
        private void TimerTick()
        {
            lock (_lifecycleGate)
            {
                // Capture idle under the same gate Start/Stop use. This closes the
                // lost-wakeup window between the enabled check and state reset.
                if (!Enabled || _maxDevs == 0) return;
                // System.Threading.Timer can start a callback while the previous one is still
                // running; this exchange lets only one through.
                if (Interlocked.Exchange(ref _polling, 1) == 1) return; // skip if busy
                _pollIdle.Reset();
            }
            // Exceptions from Poll are swallowed so the finally block always restores the busy
            // flag and the idle event.
            try { Poll(); }
            catch { }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
                if (Volatile.Read(ref _stopClearPending) == 1)
                {
                    lock (_lifecycleGate)
                    {
                        // The exchange claims the pending clear so it runs at most once; a
                        // provider re-enabled in the meantime keeps its state.
                        if (!Enabled &&
                            Interlocked.Exchange(ref _stopClearPending, 0) == 1)
                        {
                            ClearStoppedState();
                        }
                    }
                }
                _pollIdle.Set();
            }
        }

        /// <summary>
        /// One scan pass: decide between a full scan of every id and a quick pass over
        /// known-connected ids, poll them, then pick the next timer period. The order of choice is
        /// active when something is held or, with analog enabled, on an edge or active axis; the
        /// scan period when nothing was connected at the start; cold after 5 s without edges; warm
        /// otherwise.
        /// </summary>
        private void Poll()
        {
            int now = Environment.TickCount;
            bool anyPrevConnected = false;
            for (int i = 0; i < _prevConnected.Length; i++)
            {
                if (_prevConnected[i]) { anyPrevConnected = true; break; }
            }

            // Full scans are less frequent while no joystick is connected.
            int effectiveFullScanIntervalMs = anyPrevConnected
                ? _fullScanIntervalMs
                : Math.Max(_fullScanIntervalMs, 2000);

            // Example with a device connected: last full scan at tick 10000 and now 10999 gives
            // 999, below 1000, so a quick pass; at 11000 it becomes a full scan and the tick is
            // recorded. unchecked keeps the difference right across TickCount wraparound.
            bool fullScan = _lastFullScanTick == int.MinValue || unchecked(now - _lastFullScanTick) >= effectiveFullScanIntervalMs;
            if (fullScan) _lastFullScanTick = now;

            // With no device known and no full scan due, the pass only sets the timer to the 2000
            // ms scan period.
            if (!anyPrevConnected && !fullScan)
            {
                SetTimerInterval(effectiveFullScanIntervalMs);
                return;
            }

            bool anyDownNow = false;
            bool anyEdge = false;
            bool anyAnalogActive = false;

            // Between full scans only devices that were already connected are polled: a failing
            // joyGetPosEx means a real transition to disconnected.
            if (fullScan)
            {
                // A full scan visits every id, so newly plugged devices are found.
                for (uint i = 0; i < _maxDevs; i++)
                    PollJoyId(i, ref anyDownNow, ref anyEdge, ref anyAnalogActive);
            }
            else
            {
                for (uint i = 0; i < _maxDevs; i++)
                {
                    if (!_prevConnected[i])
                        continue;
                    PollJoyId(i, ref anyDownNow, ref anyEdge, ref anyAnalogActive);
                }
            }

            // Only held inputs and edges count as activity; analog movement counts only through
            // the anyEdge or anyDownNow flags PollJoyId sets for it.
            if (anyDownNow || anyEdge)
                _lastActivityTick = now;

            // With the constructor's starting tick this begins at about 6000 ms, already past the
            // 5000 ms cold threshold.
            int idleFor = unchecked(now - _lastActivityTick);

            int intervalMs;
            // Example: a held button sets anyDownNow and forces the active period; with nothing
            // held, a connected device whose last edge was 3 s ago gets the warm period, 6 s ago
            // the cold one.
            if (anyDownNow || (EnableAnalogAxes && (anyEdge || anyAnalogActive)))
                intervalMs = _activeIntervalMs;
            else if (!anyPrevConnected)
                intervalMs = effectiveFullScanIntervalMs;
            else if (idleFor >= _coldAfterMs)
                intervalMs = _coldIntervalMs;
            else
                intervalMs = _warmIntervalMs;

            SetTimerInterval(intervalMs);
        }

        /// <summary>
        /// Reads one id, raises events for differences from its previous state and sets the three
        /// shared flags for Poll. A failed read, a suppressed virtual clone and a device outside
        /// the frozen allow-list take the same path: Up events for whatever was held, then all
        /// per-id state wiped, so the id counts as newly connected if it later passes. Only the
        /// failed-read path also drops the caps entry.
        /// </summary>
        private void PollJoyId(uint id, ref bool anyDownNow, ref bool anyEdge, ref bool anyAnalogActive)
        {
            var ji = new WinMMNative.JOYINFOEX
            {
                dwSize = Marshal.SizeOf<WinMMNative.JOYINFOEX>(),
                dwFlags = EnableAnalogAxes
                    ? (JOY_RETURNBUTTONS | JOY_RETURNPOV | JOY_RETURNX | JOY_RETURNY | JOY_RETURNZ | JOY_RETURNR | JOY_RETURNU | JOY_RETURNV)
                    : (JOY_RETURNBUTTONS | JOY_RETURNPOV)
            };

            uint res;
            try
            {
                res = WinMMNative.joyGetPosEx(id, ref ji);
            }
            catch
            {
                res = 1u;
            }
            // Any non-zero result, including an id with no device behind it, counts as
            // disconnected.
            bool connected = (res == JOYERR_NOERROR);

            // Windows can expose a WinMM clone of a virtual XInput pad. Suppress that clone
            // entirely so its buttons and axes are not reported twice.
            if (connected && SuppressVirtualPadShadows)
            {
                // An empty cached entry is refreshed here because IsLikelyVirtualPadWinMM reads
                // only the cache, and an empty name never matches.
                var capsForClone = GetCapsCached(id);
                if (string.IsNullOrWhiteSpace(capsForClone.Name) && capsForClone.Mid == 0 && capsForClone.Pid == 0)
                    capsForClone = RefreshCaps(id);
                if (IsLikelyVirtualPadWinMM(id))
                {
                    if (_prevConnected[id])
                    {
                        EmitAllUpsFromPrev(id);
                        anyEdge = true;
                    }
                    // Clear retained state so clone buttons cannot become phantom driving/gears.
                    _prevConnected[id] = false;
                    _prevButtons[id] = 0;
                    _prevPov[id] = null;
                    _prevAnalog[id] = default;
                    _trigCalibrated[id] = false;
                    _ltInvert[id] = false;
                    _rtInvert[id] = false;
                    _ltBase[id] = 0;
                    _rtBase[id] = 0;
                    _genericStartupSuppressRemaining[id] = 0;
                    return;
                }
            }

            if (!connected)
            {
                if (_prevConnected[id])
                {
                    EmitAllUpsFromPrev(id);
                    anyEdge = true;
                }
                // Dropping the caps entry makes the next device under this id be queried afresh
                // instead of inheriting the previous device's name and ids.
                lock (_capsLock) { _capsCache.Remove(id); }
                _prevConnected[id] = false;
                _prevButtons[id] = 0;
                _prevPov[id] = null;
                _prevAnalog[id] = default;
                _trigCalibrated[id] = false;
                _ltInvert[id] = false;
                _rtInvert[id] = false;
                _ltBase[id] = 0;
                _rtBase[id] = 0;
                _genericStartupSuppressRemaining[id] = 0;
                return;
            }

            if (connected && _freezeToAllowedKeys)
            {
                // The allow-list holds stable keys, not ids, so the same controller stays allowed
                // after it returns under a different WinMM id.
                var stableKeyForAllowList = GetStableDeviceKey(id);
                if (!IsStableKeyAllowed(stableKeyForAllowList))
                {
                    if (_prevConnected[id])
                    {
                        EmitAllUpsFromPrev(id);
                        anyEdge = true;
                    }
                    _prevConnected[id] = false;
                    _prevButtons[id] = 0;
                    _prevPov[id] = null;
                    _prevAnalog[id] = default;
                    _trigCalibrated[id] = false;
                    _ltInvert[id] = false;
                    _rtInvert[id] = false;
                    _ltBase[id] = 0;
                    _rtBase[id] = 0;
                    _genericStartupSuppressRemaining[id] = 0;
                    return;
                }
            }

            // wasConnected is false on the first successful read after a connect or after any of
            // the reset paths above.
            bool wasConnected = _prevConnected[id];
            _prevConnected[id] = true;
            var caps = GetCapsCached(id);

            if (!wasConnected)
            {
                ResetGenericStartupSuppress(id, caps);
            }

            // ---- Axes ----
            if (EnableAnalogAxes)
            {
                // Axes are converted even for a device vetoed by ShouldRaiseAnalogForStableKey, so
                // its stored previous state stays current.
                var analog = BuildAnalogStateFromJoyInfo(id, ji);
                if (ConsumeGenericStartupSuppress(id, caps))
                {
                    analog = default;
                }
                var prevAnalog = _prevAnalog[id];
                string stableKey;
                // The analog callback key is the same stable device key used for bindings.
                try
                {
                    // Both the veto callback and the analog event use this key; the index-based
                    // fallback covers a blank key and exceptions.
                    stableKey = GetStableDeviceKey(id);
                    if (string.IsNullOrWhiteSpace(stableKey))
                        stableKey = $"WinMM:J{id + 1}";
                }
                catch
                {
                    stableKey = $"WinMM:J{id + 1}";
                }

                bool allowAnalogPipeline = true;
                try
                {
                    if (ShouldRaiseAnalogForStableKey != null)
                        allowAnalogPipeline = ShouldRaiseAnalogForStableKey(stableKey);
                }
                catch
                {
                    allowAnalogPipeline = true;
                }

                // Either flag later marks the pass as busy, which keeps the timer in the active
                // tier while a stick is held off center or moving.
                bool analogActiveNow = allowAnalogPipeline && IsAnalogStateActive(analog);
                bool meaningfulAnalogChange = allowAnalogPipeline && HasMeaningfulAnalogDelta(prevAnalog, analog);

                // Any difference, even one below the HasMeaningfulAnalogDelta thresholds, updates
                // the stored state and raises an event when allowed; the thresholds only affect
                // the timer tier.
                if (analog != prevAnalog)
                {
                    _prevAnalog[id] = analog;

                    if (allowAnalogPipeline)
                    {
                        RaiseAnalog(stableKey, analog);

                        // IMPORTANT: Keep WinMM analog independent from digital runtime/event
                        // filters. Normal axes must react immediately even when the device emits
                        // little or no joyGetPosEx button/POV activity.
                        anyEdge = true;
                    }
                }

                if (analogActiveNow || meaningfulAnalogChange)
                {
                    anyDownNow = true;
                }
            }

            // ---- Buttons ----
            uint prev = _prevButtons[id];
            // dwButtons holds one bit per button, bit 0 being button 1.
            uint cur = (uint)ji.dwButtons;
            _prevButtons[id] = cur;

            // Example: prev 0b0101 and cur 0b0110 give pressed 0b0010, a Down for B2, and released
            // 0b0001, an Up for B1.
            uint pressed = cur & ~prev;
            uint released = prev & ~cur;

            if (pressed != 0 || released != 0) anyEdge = true;

            // Downs for a pass are raised before its Ups, so two buttons swapped within one
            // interval reach handlers in that order.
            foreach (var b in DecodeButtons(pressed, id)) RaiseDown(b);
            foreach (var b in DecodeButtons(released, id)) RaiseUp(b);

            // ---- POV (4-way) ----
            string povNow = DecodePov4Way(ji.dwPOV);
            string povPrev = _prevPov[id];

            // A POV change is sent as Up for the old direction then Down for the new one; a move
            // to a diagonal or to center decodes to null and produces only the Up.
            if (!string.Equals(povNow, povPrev, StringComparison.Ordinal))
            {
                anyEdge = true;

                if (!string.IsNullOrEmpty(povPrev))
                    RaiseUp(new ControllerBinding("WinMM", $"J{id + 1}:POV:{povPrev}"));

                if (!string.IsNullOrEmpty(povNow))
                    RaiseDown(new ControllerBinding("WinMM", $"J{id + 1}:POV:{povNow}"));
            }
            _prevPov[id] = povNow;

            // A held button or POV keeps the timer in the active tier even without new edges.
            if (cur != 0) anyDownNow = true;
            if (!string.IsNullOrEmpty(povNow)) anyDownNow = true;
        }

        /// <summary>
        /// Matches by case-insensitive substring of the cached product name against two fixed
        /// controller names; an empty name never matches.
        /// </summary>
        private bool IsLikelyVirtualPadWinMM(uint joyId)
        {
            var caps = GetCapsCached(joyId);
            var name = caps.Name;
            if (string.IsNullOrWhiteSpace(name)) return false;
            return name.IndexOf("Controller (XBOX 360 For Windows)", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Controller (XInput STANDARD GAMEPAD)", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the cached entry or queries once and caches the result, an empty result from a
        /// failed query included; the native query runs while the lock is held, so callers for
        /// other ids wait for it.
        /// </summary>
        private CapsInfo GetCapsCached(uint joyId)
        {
            lock (_capsLock)
            {
                if (_capsCache.TryGetValue(joyId, out var info))
                    return info;

                info = QueryCaps(joyId);
                _capsCache[joyId] = info;
                return info;
            }
        }

        /// <summary>
        /// Always queries and overwrites the cache, for places where an empty entry may have been
        /// cached before the device answered.
        /// </summary>
        private CapsInfo RefreshCaps(uint joyId)
        {
            var info = QueryCaps(joyId);
            lock (_capsLock)
            {
                _capsCache[joyId] = info;
            }
            return info;
        }

        /// <summary>
        /// Returns an empty name with zero ids when joyGetDevCaps fails or throws; callers read
        /// that triple as unknown caps.
        /// </summary>
        private static CapsInfo QueryCaps(uint joyId)
        {
            try
            {
                if (WinMMNative.joyGetDevCaps(joyId, out WinMMNative.JOYCAPS caps, (uint)Marshal.SizeOf<WinMMNative.JOYCAPS>()) == JOYERR_NOERROR)
                    return new CapsInfo(caps.szPname ?? string.Empty, caps.wMid, caps.wPid);
            }
            catch
            {
            }

            return new CapsInfo(string.Empty, 0, 0);
        }

        /// <summary>
        /// The key is WinMM: then manufacturer and product id as four hex digits each, then the low
        /// 16 bits of a hash of the trimmed name mixed with both ids; Mid 0x054C with Pid 0x0CE6
        /// gives WinMM:054C0CE6:hhhh. Two identical controllers therefore share one key. Without
        /// usable caps it falls back to the index-based WinMM:J{id+1}.
        /// </summary>
        public string GetStableDeviceKey(uint joyId)
        {
            // Stable key = manufacturer/product id plus a stable model/name discriminator.
            // Do NOT include WinMM device index/order in the key. Index order is ephemeral:
            // it changes after replug/power cycles.
            var caps = GetCapsCached(joyId);
            if (string.IsNullOrWhiteSpace(caps.Name) && caps.Mid == 0 && caps.Pid == 0)
                return $"WinMM:J{joyId + 1}";

            string modelName = (caps.Name ?? string.Empty).Trim();
            // FNV-1a style hash: xor each value in, then multiply by 16777619. Each char is cast
            // to byte, so only its low 8 bits are mixed in.
            uint nameHash = 2166136261u;
            foreach (var ch in modelName)
            {
                nameHash ^= (uint)(byte)ch;
                nameHash *= 16777619u;
            }

            nameHash ^= caps.Mid;
            nameHash *= 16777619u;
            nameHash ^= caps.Pid;
            nameHash *= 16777619u;

            return $"WinMM:{caps.Mid:X4}{caps.Pid:X4}:{(nameHash & 0xFFFFu):X4}";
        }

        /// <summary>
        /// True for every manufacturer id other than the two handled specially in
        /// BuildAnalogStateFromJoyInfo; such devices get their axes back without center or rest
        /// snapping.
        /// </summary>
        private static bool IsGenericWinMMJoystick(CapsInfo caps)
        {
            return caps.Mid != 0x054C && caps.Mid != 0x045E;
        }

        /// <summary>
        /// Clears the id's startup counter when a device newly connects; ids outside the array are
        /// ignored.
        /// </summary>
        private void ResetGenericStartupSuppress(uint joyId, CapsInfo caps)
        {
            int idx = (int)joyId;
            if (idx < 0 || idx >= _genericStartupSuppressRemaining.Length)
                return;
            _genericStartupSuppressRemaining[idx] = 0;
        }

        private bool ConsumeGenericStartupSuppress(uint joyId, CapsInfo caps)
        {
            int idx = (int)joyId;
            if (idx < 0 || idx >= _genericStartupSuppressRemaining.Length)
                return false;
            return false;
        }

        /// <summary>
        /// Optionally logs the state, then invokes AnalogStateUpdatedByDevice with the device key
        /// and swallows handler exceptions. The handler is read once into a local so a concurrent
        /// unsubscribe cannot null it between the check and the call.
        /// </summary>
        private void RaiseAnalog(string deviceKey, NonXInputAnalogState state)
        {
            try
            {
                if (DiagFlags.FullDebugLogging)
                {
                    string diagKeyRaw = (deviceKey ?? string.Empty).Trim();
                    string diagKey = string.IsNullOrWhiteSpace(diagKeyRaw) ? "WinMM:?" : diagKeyRaw;
                    long nowTicksUtc = DateTime.UtcNow.Ticks;
                    bool shouldWriteAnalogDiag = true;

                    lock (_analogDiagLogGate)
                    {
                        if (_lastAnalogDiagLogTicksUtc.TryGetValue(diagKey, out long lastTicksUtc))
                        {
                            // Example: writes at 0 ms and 30 ms for one key keep only the first;
                            // one at 45 ms is written and becomes the new reference time.
                            var delta = new TimeSpan(nowTicksUtc - lastTicksUtc);
                            if (delta.TotalMilliseconds < 40)
                                shouldWriteAnalogDiag = false;
                        }

                        if (shouldWriteAnalogDiag)
                            _lastAnalogDiagLogTicksUtc[diagKey] = nowTicksUtc;
                    }

                    if (shouldWriteAnalogDiag)
                        AppLogger.Info($"[WinMMAnalog] device={diagKey} LX={state.LX} LY={state.LY} RX={state.RX} RY={state.RY} LT={state.LT} RT={state.RT}");
                }
            }
            catch { }

            var handler = AnalogStateUpdatedByDevice;
            if (handler is null) return;

            // Analog axes are hot-path input. Do not use the normal digital
            // SynchronizationContext path here unless asked for, because it can add
            // enough latency to prevent Locked mode during Camera Yaw/Steering.
            if (MarshalAnalogToSynchronizationContext)
            {
                var sync = _sync;
                if (sync != null)
                {
                    // Posting returns at once and the handler runs later on the context, so the
                    // event can arrive after newer polls have already happened.
                    sync.Post(_ =>
                    {
                        try { handler(deviceKey, state); } catch { }
                    }, null);
                    return;
                }
            }

            try { handler(deviceKey, state); } catch { }
        }

        /// <summary>
        /// True if any stick or trigger value is non-zero; for pads whose values are snapped, a
        /// centered, released pad reports inactive.
        /// </summary>
        private static bool IsAnalogStateActive(NonXInputAnalogState state)
        {
            return state.LX != 0 ||
                   state.LY != 0 ||
                   state.RX != 0 ||
                   state.RY != 0 ||
                   state.LT != 0 ||
                   state.RT != 0;
        }

        /// <summary>
        /// Example: LX moving from 0 to 599 is not meaningful, to 600 it is; a trigger moving from
        /// 10 to 16 is. The differences are computed in int, so a swing from -32768 to 32767 does
        /// not overflow.
        /// </summary>
        private static bool HasMeaningfulAnalogDelta(NonXInputAnalogState prev, NonXInputAnalogState current)
        {
            // Small thresholds avoid packet spam / ghost noise, while still letting
            // real analog movement reach the aggregator.
            const short stickThreshold = 600;
            const int triggerThreshold = 6;

            return Math.Abs(current.LX - prev.LX) >= stickThreshold ||
                   Math.Abs(current.LY - prev.LY) >= stickThreshold ||
                   Math.Abs(current.RX - prev.RX) >= stickThreshold ||
                   Math.Abs(current.RY - prev.RY) >= stickThreshold ||
                   Math.Abs(current.LT - prev.LT) >= triggerThreshold ||
                   Math.Abs(current.RT - prev.RT) >= triggerThreshold;
        }

        /// <summary>
        /// Zeroes values whose magnitude is within threshold: with 1024, both -1024 and 1024 become
        /// 0 while 1025 stays. The cast to int keeps Math.Abs from throwing on -32768.
        /// </summary>
        private static short SnapStickCenter(short value, int threshold)
        {
            return Math.Abs((int)value) <= threshold ? (short)0 : value;
        }

        /// <summary>
        /// Treats trigger values up to threshold as released: with 8, a reading of 8 becomes 0 and
        /// 9 stays.
        /// </summary>
        private static byte SnapTriggerRest(byte value, int threshold)
        {
            return value <= threshold ? (byte)0 : value;
        }

        // Converts WinMM axis positions into signed stick and trigger values.
        private NonXInputAnalogState BuildAnalogStateFromJoyInfo(uint joyId, WinMMNative.JOYINFOEX ji)
        {
            // Maps a raw 0..65535 position to a signed stick value: 0 gives -32768, 32768 gives 0,
            // 65535 gives 32767; out-of-range raw values are clamped first.
            static short ToStick(int v)
            {
                if (v < 0) v = 0;
                if (v > 65535) v = 65535;
                var s = v - 32768;
                if (s < short.MinValue) s = short.MinValue;
                if (s > short.MaxValue) s = short.MaxValue;
                return (short)s;
            }

            // Negates the value, mapping -32768 to 32767 because its negation does not fit in a
            // short.
            static short InvertY(short v)
            {
                if (v == short.MinValue) return short.MaxValue;
                return (short)(-v);
            }

            // Rounds v*255/65535 to the nearest integer: 32768 gives 128 and 65534 gives 255. The
            // product stays well inside int range because v is below 65535 here.
            static byte ToTrigger(int v)
            {
                if (v <= 0) return 0;
                if (v >= 65535) return 255;
                var b = (v * 255 + 32767) / 65535;
                if (b < 0) b = 0;
                if (b > 255) b = 255;
                return (byte)b;
            }

            // The cached manufacturer and product ids select one of three mappings: the DualSense
            // layout, the combined-trigger layout, or the fallback that covers several other
            // layouts.
            var caps = GetCapsCached(joyId);

            // DualSense (054C:0CE6): X/Y = left stick, Z/R = right stick, V = LT, U = RT.
            if (caps.Mid == 0x054C && caps.Pid == 0x0CE6)
            {
                // Sticks within 1024 of center and triggers at or below 8 are zeroed to hide
                // resting noise.
                var lx = SnapStickCenter(ToStick(ji.dwXpos), 1024);
                var ly = SnapStickCenter(InvertY(ToStick(ji.dwYpos)), 1024);
                var rx = SnapStickCenter(ToStick(ji.dwZpos), 1024);
                var ry = SnapStickCenter(InvertY(ToStick(ji.dwRpos)), 1024);
                var lt = SnapTriggerRest(ToTrigger(ji.dwVpos), 8);
                var rt = SnapTriggerRest(ToTrigger(ji.dwUpos), 8);
                try
                {
                    if (DiagFlags.AnalogDiagnostics)
                    {
                        int jx = (int)joyId;
                        int nowTick = Environment.TickCount;
                        int lastTick = (jx >= 0 && jx < _dsRawLogLastTick.Length) ? _dsRawLogLastTick[jx] : 0;
                        // Example: with the last log at tick 1000, a poll at 1450 skips it and one
                        // at 1451 writes it; the first check compares against 0.
                        if (nowTick - lastTick > 450)
                        {
                            if (jx >= 0 && jx < _dsRawLogLastTick.Length) _dsRawLogLastTick[jx] = nowTick;
                            AppLogger.Info($"[WinMMRaw:DualSense] joyId={joyId} X={ji.dwXpos} Y={ji.dwYpos} Z={ji.dwZpos} R={ji.dwRpos} U={ji.dwUpos} V={ji.dwVpos} -> LX={lx} LY={ly} RX={rx} RY={ry} LT={lt} RT={rt}");
                        }
                    }
                }
                catch { }
                return new NonXInputAnalogState(lx, ly, rx, ry, lt, rt);
            }

            // Xbox-style HID pad (045E:02FF): R/U = right stick, Z carries both triggers
            // as one combined axis around mid-scale.
            if (caps.Mid == 0x045E && caps.Pid == 0x02FF)
            {
                // This pad's sticks use a wider dead zone of 1536 and its triggers get no rest
                // snapping.
                var lx = SnapStickCenter(ScaleAxisToStick(ji.dwXpos, 0, 65535), 1536);
                var ly = SnapStickCenter(InvertStickSafe(ScaleAxisToStick(ji.dwYpos, 0, 65535)), 1536);
                var rx = SnapStickCenter(ScaleAxisToStick(ji.dwRpos, 0, 65535), 1536);
                var ry = SnapStickCenter(InvertStickSafe(ScaleAxisToStick(ji.dwUpos, 0, 65535)), 1536);

                // The shared Z axis reads 32768 with both triggers released; above mid-scale it is
                // taken as LT, below as RT.
                int triggerAxis = ji.dwZpos - 32768;
                byte lt = 0;
                byte rt = 0;
                if (triggerAxis > 0)
                {
                    int pos = triggerAxis;
                    if (pos > 32767) pos = 32767;
                    // Rounded to the nearest step: Z 49152 gives 16384 and LT 128, Z 65535 gives
                    // LT 255; in the branch below Z 0 gives RT 255.
                    lt = (byte)((pos * 255 + 16383) / 32767);
                }
                else if (triggerAxis < 0)
                {
                    int neg = -triggerAxis;
                    if (neg > 32768) neg = 32768;
                    rt = (byte)((neg * 255 + 16384) / 32768);
                }

                return new NonXInputAnalogState(lx, ly, rx, ry, lt, rt);
            }

            // X/Y is always the left stick with Y inverted; the right stick and trigger axes
            // depend on the pad family chosen below.
            var lxFallback = ScaleAxisToStick(ji.dwXpos, 0, 65535);
            var lyFallback = InvertStickSafe(ScaleAxisToStick(ji.dwYpos, 0, 65535));

            var capsForRx = caps;
            // Sony pads other than the DualSense use Z/V for the right stick and R/U for the
            // triggers; the 0E8F:0003 pad uses R/Z for the right stick.
            bool isSonyPad = capsForRx.Mid == 0x054C;
            bool isRzStickPad = capsForRx.Mid == 0x0E8F && capsForRx.Pid == 0x0003;
            bool rightStickUsesTriggerAxes = false;

            short rxFallback;
            short ryRaw;
            if (isSonyPad)
            {
                rxFallback = ScaleAxisToStick(ji.dwZpos, 0, 65535);
                ryRaw = ScaleAxisToStick(ji.dwVpos, 0, 65535);
            }
            else if (isRzStickPad)
            {
                rxFallback = ScaleAxisToStick(ji.dwRpos, 0, 65535);
                ryRaw = ScaleAxisToStick(ji.dwZpos, 0, 65535);
            }
            else
            {
                // Pick the pair of axes that rests away from the far ends as the right stick.
                int z = ji.dwZpos;
                // An axis counts as stick-like when its current value is at least 4096 and below
                // 0xF000, away from both ends of the range; the test uses the live readings on
                // every poll, not a remembered rest value.
                int r = ji.dwRpos;
                int u = ji.dwUpos;
                int v = ji.dwVpos;

                bool zRestSane = z >= 4096 && z < 0xF000;
                bool rRestSane = r >= 4096 && r < 0xF000;
                bool uRestSane = u >= 4096 && u < 0xF000;
                bool vRestSane = v >= 4096 && v < 0xF000;

                int rankZR = (zRestSane ? 1 : 0) + (rRestSane ? 1 : 0);
                int rankRU = (rRestSane ? 1 : 0) + (uRestSane ? 1 : 0);
                int rankUV = (uRestSane ? 1 : 0) + (vRestSane ? 1 : 0);

                // Example: Z 0, R 32768, U 32768, V 0 gives ranks ZR 1, RU 2, UV 1, so R/U becomes
                // the right stick and the triggers report 0. With all four axes mid-range every
                // rank is 2, neither strict comparison passes, and Z/R is used.
                if (rankRU >= 2 && rankRU > rankZR && rankRU >= rankUV)
                {
                    rxFallback = ScaleAxisToStick(r, 0, 65535);
                    ryRaw = ScaleAxisToStick(u, 0, 65535);
                    rightStickUsesTriggerAxes = true;
                }
                else if (rankUV >= 2 && rankUV > rankZR)
                {
                    rxFallback = ScaleAxisToStick(u, 0, 65535);
                    ryRaw = ScaleAxisToStick(v, 0, 65535);
                    rightStickUsesTriggerAxes = true;
                }
                else
                {
                    rxFallback = ScaleAxisToStick(z, 0, 65535);
                    ryRaw = ScaleAxisToStick(r, 0, 65535);
                }
            }

            var ryFallback = InvertStickSafe(ryRaw);

            byte ltFallback;
            byte rtFallback;
            if (isSonyPad)
            {
                ltFallback = ScaleAxisToByte(ji.dwRpos, 0, 65535);
                rtFallback = ScaleAxisToByte(ji.dwUpos, 0, 65535);
            }
            else if (rightStickUsesTriggerAxes)
            {
                // The axes usually used for triggers already carry the right stick.
                ltFallback = 0;
                rtFallback = 0;
            }
            else
            {
                ltFallback = ScaleAxisToByte(ji.dwUpos, 0, 65535);
                rtFallback = ScaleAxisToByte(ji.dwVpos, 0, 65535);
            }

            // Generic devices get these values unsnapped; only Sony pads and 045E products other
            // than 02FF go on to the dead-zone step.
            if (IsGenericWinMMJoystick(caps))
            {
                return new NonXInputAnalogState(lxFallback, lyFallback, rxFallback, ryFallback, ltFallback, rtFallback);
            }

            // Sony pads snap within 1024 of center and 045E products within 2048; the 0E8F pad has
            // already returned above as a generic device.
            int absoluteMidLimit = (!isRzStickPad && !isSonyPad) ? 2048 : 1024;

            lxFallback = SnapStickCenter(lxFallback, absoluteMidLimit);
            lyFallback = SnapStickCenter(lyFallback, absoluteMidLimit);
            rxFallback = SnapStickCenter(rxFallback, absoluteMidLimit);
            ryFallback = SnapStickCenter(ryFallback, absoluteMidLimit);
            ltFallback = SnapTriggerRest(ltFallback, 8);
            rtFallback = SnapTriggerRest(rtFallback, 8);

            return new NonXInputAnalogState(lxFallback, lyFallback, rxFallback, ryFallback, ltFallback, rtFallback);
        }

        private NonXInputAnalogState ApplyIdleCenterCalibration(uint joyId, WinMMNative.JOYINFOEX ji, NonXInputAnalogState analog)
        {
            // WinMM can expose a little non-neutral idle on some controllers.
            // Learn the resting offset only while the device is fully idle, then subtract it
            // from future axes. This reduces center jitter without masking real steering/gas.
            int idx = (int)joyId;
            if (idx < 0 || idx >= _centerSampleCount.Length)
                return analog;

            try
            {
                bool looksIdle = ji.dwButtons == 0 &&
                                 (ji.dwPOV < 0 || ji.dwPOV == 0xFFFF) &&
                                 Math.Abs(analog.LX) <= 12000 &&
                                 Math.Abs(analog.LY) <= 12000 &&
                                 Math.Abs(analog.RX) <= 12000 &&
                                 Math.Abs(analog.RY) <= 12000 &&
                                 analog.LT <= 24 &&
                                 analog.RT <= 24;

                if (looksIdle && _centerSampleCount[idx] < 24)
                {
                    _centerAccumLX[idx] += analog.LX;
                    _centerAccumLY[idx] += analog.LY;
                    _centerAccumRX[idx] += analog.RX;
                    _centerAccumRY[idx] += analog.RY;
                    _centerSampleCount[idx]++;

                    int n = _centerSampleCount[idx];
                    if (n >= 4)
                    {
                        _centerOffsetLX[idx] = ClampStick((int)Math.Round(_centerAccumLX[idx] / (double)n));
                        _centerOffsetLY[idx] = ClampStick((int)Math.Round(_centerAccumLY[idx] / (double)n));
                        _centerOffsetRX[idx] = ClampStick((int)Math.Round(_centerAccumRX[idx] / (double)n));
                        _centerOffsetRY[idx] = ClampStick((int)Math.Round(_centerAccumRY[idx] / (double)n));
                    }
                }
            }
            catch
            {
            }

            return new NonXInputAnalogState(
                ApplyCenterOffset(analog.LX, _centerOffsetLX[idx]),
                ApplyCenterOffset(analog.LY, _centerOffsetLY[idx]),
                ApplyCenterOffset(analog.RX, _centerOffsetRX[idx]),
                ApplyCenterOffset(analog.RY, _centerOffsetRY[idx]),
                analog.LT,
                analog.RT);
        }

        private static short ApplyCenterOffset(short value, short offset)
        {
            int v = value - offset;
            if (Math.Abs(v) <= 1024)
                v = 0;
            return ClampStick(v);
        }

        private static short ClampStick(int value)
        {
            if (value < short.MinValue) value = short.MinValue;
            if (value > short.MaxValue) value = short.MaxValue;
            return (short)value;
        }

        private static byte NormalizeTriggerAxis(
            int value,
            int baseline,
            bool inverted)
        {
            long distance;
            long dynamicRange;

            if (inverted)
            {
                distance = (long)baseline - value;
                dynamicRange = baseline;
            }
            else
            {
                distance = (long)value - baseline;
                dynamicRange = 65535 - baseline;
            }

            if (distance <= 0 || dynamicRange <= 0)
                return 0;

            // Ignore tiny idle drift near the learned neutral point.
            if (distance < 256)
                return 0;

            long normalized = (distance * 255) / dynamicRange;

            if (normalized < 0)
                return 0;

            if (normalized > 255)
                return 255;

            return (byte)normalized;
        }

        /// <summary>
        /// Same negation as InvertY, with -32768 mapped to 32767 so the result fits in a short.
        /// </summary>
        private static short InvertStickSafe(short v)
        {
            if (v == short.MinValue) return short.MaxValue;
            return (short)(-v);
        }

        private static void SplitCombinedTriggerAxis(byte combined, out byte lt, out byte rt)
        {
            // Some WinMM/X-pad paths expose LT/RT as one signed axis around the controller's
            // mid point. Convert the deflection from the mid point into directional trigger power.
            int delta = combined - 127;
            int power = Math.Abs(delta) * 2;
            if (power > 255) power = 255;
            if (delta >= 0)
            {
                rt = (byte)power; // RT = Accelerator
                lt = 0;
            }
            else
            {
                lt = (byte)power; // LT = Brake
                rt = 0;
            }
        }

        // ---------------------------------------------------------------------
        // Generic WinMM axis scaling helpers.

        private static short ScaleAxisToStick(int value, int min, int max)
        {
            // Normalizes value into 0..1 over min..max, clamps, and maps to -32768..32767: over
            // 0..65535, 0 gives -32768, 32768 gives 0 and 65535 gives 32767. An empty or reversed
            // range returns 0.
            try
            {
                if (max <= min) return 0;
                // Map into 0..65535 then subtract 32768 to get a signed value.
                double r = (double)(value - min) / (double)(max - min);
                if (r < 0) r = 0; else if (r > 1) r = 1;
                int v = (int)Math.Round(r * 65535.0) - 32768;
                if (v < short.MinValue) v = short.MinValue;
                if (v > short.MaxValue) v = short.MaxValue;
                return (short)v;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Same normalization onto 0..255 with rounding: over 0..65535, 32768 gives 127.50 and
        /// rounds to 128, 65535 gives 255.
        /// </summary>
        private static byte ScaleAxisToByte(int value, int min, int max)
        {
            try
            {
                if (max <= min) return 0;
                double r = (double)(value - min) / (double)(max - min);
                if (r < 0) r = 0; else if (r > 1) r = 1;
                int v = (int)Math.Round(r * 255.0);
                if (v < 0) v = 0;
                if (v > 255) v = 255;
                return (byte)v;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Raises Up for every button bit and the POV direction still recorded for the id without
        /// changing that record; each caller clears it afterwards.
        /// </summary>
        private void EmitAllUpsFromPrev(uint id)
        {
            try
            {
                foreach (var b in DecodeButtons(_prevButtons[id], id))
                    RaiseUp(b);

                if (!string.IsNullOrEmpty(_prevPov[id]))
                    RaiseUp(new ControllerBinding("WinMM", $"J{id + 1}:POV:{_prevPov[id]}"));
            }
            catch { }
        }

        /// <summary>
        /// Logs, then delivers the binding, posting to the captured context when there is one and
        /// calling the handler directly otherwise; the handler is read into a local first so an
        /// unsubscribe cannot leave a null call.
        /// </summary>
        private void RaiseDown(ControllerBinding binding)
        {
            try
            {
                AppLogger.Full($"[WinMM:Down] {binding}");
            }
            catch { }

            var handler = ButtonDown;
            if (handler is null) return;

            var sync = _sync;
            if (sync != null)
            {
                sync.Post(_ =>
                {
                    try { handler(binding); } catch { }
                }, null);
                return;
            }

            try { handler(binding); } catch { }
        }

        /// <summary>
        /// Counterpart of RaiseDown for the ButtonUp event, with the same logging, context posting
        /// and exception swallowing.
        /// </summary>
        private void RaiseUp(ControllerBinding binding)
        {
            try
            {
                AppLogger.Full($"[WinMM:Up] {binding}");
            }
            catch { }

            var handler = ButtonUp;
            if (handler is null) return;

            var sync = _sync;
            if (sync != null)
            {
                sync.Post(_ =>
                {
                    try { handler(binding); } catch { }
                }, null);
                return;
            }

            try { handler(binding); } catch { }
        }

        /// <summary>
        /// Yields one binding per set bit from bit 0 upward, numbering buttons from 1: mask 0b1001
        /// on id 0 yields J1:B1 then J1:B4. Being lazy, it decodes each binding as the caller's
        /// loop raises it.
        /// </summary>
        private static IEnumerable<ControllerBinding> DecodeButtons(uint mask, uint joyId)
        {
            if (mask == 0) yield break;

            for (int i = 0; i < 32; i++)
            {
                uint bit = 1u << i;
                if ((mask & bit) == 0) continue;

                int btn1 = i + 1;
                yield return new ControllerBinding("WinMM", $"J{joyId + 1}:B{btn1}");
            }
        }

        /// <summary>
        /// dwPOV is in hundredths of a degree; only the four cardinal readings map to a direction,
        /// so diagonals such as 4500 and the centered values decode to null.
        /// </summary>
        private static string DecodePov4Way(int dwPOV)
        {
            if (dwPOV < 0 || dwPOV == 0xFFFF) return null;

            return dwPOV switch
            {
                0 => "U",
                9000 => "R",
                18000 => "D",
                27000 => "L",
                _ => null
            };
        }

        /// <summary>
        /// Rebuilds the held bindings from the recorded state of connected ids, as
        /// WinMM:J{id+1}:B{n} and WinMM:J{id+1}:POV:{dir}; an exception returns whatever was
        /// collected before it.
        /// </summary>
        public System.Collections.Generic.HashSet<string> GetCurrentPressedBindingTextsSnapshot()
        {
            var result = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                var devices = _maxDevs;
                for (uint id = 0; id < devices; id++)
                {
                    if (!_prevConnected[id])
                        continue;

                    var mask = _prevButtons[id];
                    if (mask != 0)
                    {
                        for (int i = 0; i < 32; i++)
                        {
                            uint bit = 1u << i;
                            if ((mask & bit) == 0) continue;
                            int btn1 = i + 1;
                            result.Add($"WinMM:J{id + 1}:B{btn1}");
                        }
                    }

                    var pov = _prevPov[id];
                    if (!string.IsNullOrWhiteSpace(pov))
                    {
                        result.Add($"WinMM:J{id + 1}:POV:{pov}");
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Stops, waiting up to 5 seconds for a poll, then disposes the timer under the lifecycle
        /// lock. The idle event is disposed only when set, because a poll still running would call
        /// Set on it later in TimerTick.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Stop();
                lock (_lifecycleGate)
                {
                    _timer?.Dispose();
                    _timer = null;
                }
                if (_pollIdle.IsSet)
                    _pollIdle.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Cached joyGetDevCaps result: name, manufacturer id and product id, where an empty name
        /// with both ids zero means unknown.
        /// </summary>
        private readonly struct CapsInfo
        {
            public readonly string Name;
            public readonly ushort Mid;
            public readonly ushort Pid;

            public CapsInfo(string name, ushort mid, ushort pid)
            {
                Name = name ?? string.Empty;
                Mid = mid;
                Pid = pid;
            }
        }
    }
}
