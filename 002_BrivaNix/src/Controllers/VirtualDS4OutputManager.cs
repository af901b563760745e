/*
 * Drives up to four virtual DualShock 4 pads through the ViGEm client and translates XInput
 * gamepad states into DS4 buttons, trigger sliders, d-pad and stick axes. Pads are created lazily.
 * The constructor only opens the client, and a slot gets a connected pad when it is marked active
 * (MarkSlotActive, ForceConnectSlot, SetActiveSlotsMask) or when UpdateFromXInputState meets an
 * active slot without one. Each update compares the incoming state with the last submitted one and
 * skips identical frames younger than five seconds. Otherwise, under the shared lock, it applies
 * the state through compiled delegates cached per pad type, falls back to reflection, and then
 * submits a report. Pad methods are resolved by name and argument compatibility, and failures are
 * swallowed so callers see no exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using static BrivaNix.Controllers.XInputNative;

namespace BrivaNix.Controllers
{
    // Pourquoi: exposer un rendu virtuel DS4 via l'overlay Virtual Controller sans Program.
    //              - Init ViGEmClient binaire, mais controleur DS4 virtuel caste via reflection.
    internal sealed class VirtualDS4OutputManager : IDisposable
    {
        /// <summary>
        /// One compiled-delegate bundle per pad runtime type, shared by all instances. A null
        /// result is cached too, so a type whose bundle failed to build keeps using reflection
        /// without rebuilding.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Ds4FastApi?> _fastApiCache = new ConcurrentDictionary<Type, Ds4FastApi?>();
        /// <summary>
        /// Resolved methods are keyed by "type full name::method(arg count)". The key ignores
        /// argument types, so calls with the same name and count (SetButtonState with a
        /// DualShock4Button or with a DualShock4SpecialButton) reuse whichever method was resolved
        /// first, and ConvertArg adapts later arguments to it. Null results are cached as well.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MethodInfo?> _methodCache = new ConcurrentDictionary<string, MethodInfo?>();
        /// <summary>
        /// Resolved properties are keyed by "type full name::property", with null stored when the
        /// property is absent.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PropertyInfo?> _propCache = new ConcurrentDictionary<string, PropertyInfo?>();

        /// <summary>
        /// Delegates compiled from expression trees that call pad methods directly, with the pad
        /// passed as object. Any member stays null when no matching public method was found on the
        /// pad type.
        /// </summary>
        private sealed class Ds4FastApi
        {
            public Action<object, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button, bool>? SetButtonState;
            /// <summary>
            /// SetButtonSpecialState is compiled from a SetButtonState overload that accepts
            /// DualShock4SpecialButton, and the next field from a method named
            /// SetSpecialButtonState. Both are optional, and each one present is called for PS.
            /// </summary>
            public Action<object, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton, bool>? SetButtonSpecialState;
            public Action<object, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton, bool>? SetSpecialButtonState;
            public Action<object, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider, byte>? SetSliderValue;
            public Action<object, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis, byte>? SetAxisValue;
            public Action<object, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection>? SetDPadDirection;
            public Action<object>? SubmitReport;

            /// <summary>
            /// Only these four setters must exist before the fast path is used. The PS setters are
            /// skipped when absent, and SubmitReport has its own fallback in TrySubmitFast_NoThrow.
            /// </summary>
            public bool CanApplyCore =>
                SetButtonState != null &&
                SetSliderValue != null &&
                SetAxisValue != null &&
                SetDPadDirection != null;
        }

        /// <summary>
        /// True only while a client exists and output has not been disabled, suspended or disposed.
        /// Updates and new connections are refused while it is false.
        /// </summary>
        public bool Enabled { get; private set; }

        private Nefarius.ViGEm.Client.ViGEmClient? _client;
        /// <summary>
        /// Raised with the slot index each time EnsureConnected_NoThrow creates and connects a pad.
        /// Handlers run while _lock is held, and any exception they throw is swallowed.
        /// </summary>
        public event Action<int>? VirtualControllerConnected;

        /// <summary>
        /// Guards the client, pads and per-slot flags across every public mutator.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Pads are held as object and driven by method name through reflection or compiled
        /// delegates. The index is the slot 0 to 3, matching every loop and range check in the
        /// class.
        /// </summary>
        private readonly object?[] _pads = new object?[4];
        /// <summary>
        /// _connected means a pad was created and its Connect call returned; _active means the
        /// caller wants output on that slot. A slot can be active but unconnected when Enabled is
        /// false or creation failed.
        /// </summary>
        private readonly bool[] _connected = new bool[4];
        private readonly bool[] _active = new bool[4];
        /// <summary>
        /// Per-slot flag that zeroes the analog trigger sliders while the digital trigger buttons
        /// are still reported.
        /// </summary>
        private readonly bool[] _disableTriggerPressure = new bool[4];

        /// <summary>
        /// UTC ticks of the last submitted state per slot. A value of 0 means there is no valid
        /// last state, which forces the next update through the skip check. The field is written
        /// with Interlocked so the unlocked read in UpdateFromXInputState sees a whole value.
        /// </summary>
        private readonly long[] _lastStateTicksUtc = new long[4];
/// <summary>
/// These hold the last submitted XInput fields per slot and are compared field by field with each
/// incoming state.
/// </summary>
private readonly uint[] _lastButtons = new uint[4];
        private readonly short[] _lastLX = new short[4];
        private readonly short[] _lastLY = new short[4];
        private readonly short[] _lastRX = new short[4];
        private readonly short[] _lastRY = new short[4];
        private readonly byte[] _lastLT = new byte[4];
        private readonly byte[] _lastRT = new byte[4];
        /// <summary>
        /// Counts logged submits per slot. Nothing in this class resets it, so at most 48 log lines
        /// are written per slot over the manager's lifetime.
        /// </summary>
        private readonly int[] _diagFlushCount = new int[4];

        // XInput DPad bits
        private const ushort XUSB_GAMEPAD_DPAD_UP = 0x0001;
        /// <summary>
        /// Together with UP above, these d-pad masks are combined by MapDPad into a single DS4
        /// direction.
        /// </summary>
        private const ushort XUSB_GAMEPAD_DPAD_DOWN = 0x0002;
        private const ushort XUSB_GAMEPAD_DPAD_LEFT = 0x0004;
        private const ushort XUSB_GAMEPAD_DPAD_RIGHT = 0x0008;

        // XInput buttons
        private const ushort XUSB_GAMEPAD_START = 0x0010;
        /// <summary>
        /// Masks tested against wButtons. Both apply paths map START to Options, BACK to Share,
        /// GUIDE to PS and the 0x0800 bit to the touchpad click.
        /// </summary>
        private const ushort XUSB_GAMEPAD_BACK = 0x0020;
        private const ushort XUSB_GAMEPAD_LEFT_THUMB = 0x0040;
        private const ushort XUSB_GAMEPAD_RIGHT_THUMB = 0x0080;
        private const ushort XUSB_GAMEPAD_LEFT_SHOULDER = 0x0100;
        private const ushort XUSB_GAMEPAD_RIGHT_SHOULDER = 0x0200;
        private const ushort XUSB_GAMEPAD_GUIDE = 0x0400;
        private const ushort XUSB_GAMEPAD_TOUCHPAD = 0x0800; // communément utilisé par certains projets pour Touchpad
        private const ushort XUSB_GAMEPAD_A = 0x1000;
        private const ushort XUSB_GAMEPAD_B = 0x2000;
        private const ushort XUSB_GAMEPAD_X = 0x4000;
        private const ushort XUSB_GAMEPAD_Y = 0x8000;

        /// <summary>
        /// The constructor creates no slot; Enabled reflects only whether the client could be
        /// opened.
        /// </summary>
        public VirtualDS4OutputManager()
        {
            // IMPORTANT: on NE crée PAS de DS4 virtuel ici.
            // Le DS4 ne doit apparaître qu'après l'action explicite "Add virtual controller" -> MarkSlotActive().
            // On tente seulement d'initialiser ViGEmClient (safe) pour activer la capacité.
            TryInit();
        }

        /// <summary>
        /// Any exception while creating the client leaves _client null and Enabled false.
        /// SetEnabled(true) and ForceConnectSlot retry later by calling this again.
        /// </summary>
        private void TryInit()
        {
            try
            {
                _client = new Nefarius.ViGEm.Client.ViGEmClient();
                Enabled = true;
            }
            catch
            {
                _client = null;
                Enabled = false;
            }
        }

        /// <summary>
        /// Enabling only opens the client if needed and connects no pad. Pads come back through
        /// MarkSlotActive, ForceConnectSlot, SetActiveSlotsMask or the next UpdateFromXInputState
        /// for an active slot. Disabling disconnects every pad but keeps the active mask, so
        /// re-enabling resumes the same slots.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            lock (_lock)
            {
                // SUSPEND: aucune capacité virtuelle pendant l'onglet actif.
                bool suspended = false;
                // A failure while reading the suspension flag is treated as not suspended.
                try { suspended = VirtualOutputSuspend.IsSuspended; } catch { suspended = false; }
                // Suspension overrides an enable request: output is forced off and pads are torn
                // down. The active mask is kept, so those slots return after a later successful
                // enable.
                if (enabled && suspended)
                {
                    try { AppLogger.Info("Virtual DS4: enable suppressed (VirtualOutputSuspend)"); } catch { }
                    Enabled = false;
                    try { DisconnectAll_NoThrow(false); } catch { }
                    return;
                }

                // An existing client is reused; creation is retried only when no client is held.
                if (enabled)
                {
                    if (_client == null)
                        TryInit();

                    Enabled = _client != null;
                    return;
                }

                Enabled = false;
                DisconnectAll_NoThrow(false);
            }
        }

        /// <summary>
        /// Out-of-range slots are ignored. Calling this again on an already active slot only
        /// retries the connection, which gives a slot whose pad failed to create another attempt.
        /// </summary>
        public void MarkSlotActive(int slot)
        {
            if (slot < 0 || slot >= 4)
                return;

            lock (_lock)
            {
                if (_active[slot])
                {
                    // Déjà actif: garantir connexion si capacité activée
                    if (Enabled)
                        EnsureConnected_NoThrow(slot);
                    return;
                }

                // While disabled, this only records the slot as wanted. The pad is created later
                // by SetActiveSlotsMask, ForceConnectSlot or the next update once Enabled is true.
                _active[slot] = true;
                // Backend DS4 seul: créer uniquement ce slot, sans XInput virtuel.
                if (Enabled)
                {
                    EnsureConnected_NoThrow(slot);
                }
            }
        }


        /// <summary>
        /// Unlike MarkSlotActive, this also opens the client when needed. Once connected, it pushes
        /// a neutral report so the new pad starts centred instead of waiting for the first physical
        /// input.
        /// </summary>
        public void ForceConnectSlot(int slot)
        {
            if (slot < 0 || slot >= 4)
                return;

            lock (_lock)
            {
                // When the client still cannot be opened, the slot is not even marked active.
                if (!Enabled)
                {
                    if (_client == null)
                        TryInit();
                    Enabled = _client != null;
                    if (!Enabled)
                        return;
                }

                _active[slot] = true;
                EnsureConnected_NoThrow(slot);

                // Reset état "propre" (neutre) sans pousser d'input physique.
                try
                {
                    // If the connection attempt failed, _pads[slot] is null and no neutral report
                    // is sent.
                    var pad = _pads[slot];
                    if (pad != null)
                    {
                        // on remet un état DS4 neutre
                        TryInvokeConvert_NoThrow(pad, "SetDPadDirection", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.None);
                        // 128 is the centre of a 0..255 DS4 axis, close to what MapAxisByte gives
                        // for a centred stick (127). The triggers are set to 0, meaning released.
                        TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.LeftThumbX, (byte)128);
                        TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.LeftThumbY, (byte)128);
                        TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.RightThumbX, (byte)128);
                        TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.RightThumbY, (byte)128);
                        TryInvokeConvert_NoThrow(pad, "SetSliderValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider.LeftTrigger, (byte)0);
                        TryInvokeConvert_NoThrow(pad, "SetSliderValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider.RightTrigger, (byte)0);

                        // An explicit submit makes the neutral values reach the driver at once.
                        // All of these calls go through reflection, not through the compiled
                        // delegates.
                        TryInvokeConvert_NoThrow(pad, "SubmitReport");
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns a copy taken without _lock, so callers can keep it freely, but it can lag behind
        /// a concurrent change.
        /// </summary>
        public bool[] GetConnectedSlotsSnapshot()
        {
            return (bool[])_connected.Clone();
        }

        public bool[] GetActiveSlotsSnapshot()
        {
            return (bool[])_active.Clone();
        }

        /// <summary>
        /// A null or shorter mask counts as false for the missing slots; for example, a mask of
        /// length 2 clears the flag on slots 2 and 3.
        /// </summary>
        public void SetDisableTriggerPressureMask(bool[] mask)
        {
            lock (_lock)
            {
                for (int i = 0; i < 4; i++)
                {
                    bool shouldDisable = mask != null && i < mask.Length && mask[i];
                    if (_disableTriggerPressure[i] != shouldDisable)
                    {
                        _disableTriggerPressure[i] = shouldDisable;
                        // Clearing the timestamp defeats the identical-frame skip, so the next
                        // update resends the triggers under the new setting even if the controller
                        // did not move.
                        System.Threading.Interlocked.Exchange(ref _lastStateTicksUtc[i], 0);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the whole active mask; as with the trigger mask, null or missing entries count
        /// as false.
        /// </summary>
        public void SetActiveSlotsMask(bool[] mask)
        {
            lock (_lock)
            {
                for (int i = 0; i < 4; i++)
                {
                    bool desired = mask != null && i < mask.Length && mask[i];
                    _active[i] = desired;

                    // Si on désactive un slot, on le coupe immédiatement, SANS DESTROY.
                    // Le hit cesse tout de suite côté jeu, mais la ressource reste prête
                    // à être reconnectée sans recréer le contrôleur.
                    if (!desired)
                    {
                        // A deactivated slot's pad is disconnected and its reference dropped
                        // without Dispose. Because _pads is cleared, reactivating the slot goes
                        // through EnsureConnected_NoThrow and creates a new controller.
                        try
                        {
                            var pad = _pads[i];
                            if (pad != null)
                                TryInvokeConvert_NoThrow(pad, "Disconnect");
                        }
                        catch
                        {
                        }

                        _pads[i] = null;
                        _connected[i] = false;
                        // The timestamp is reset so the first frame after a reconnection is never
                        // skipped as identical.
                        System.Threading.Interlocked.Exchange(ref _lastStateTicksUtc[i], 0);
                    }
                    else if (Enabled)
                    {
                        // Slots that are active are connected here only when output is enabled;
                        // otherwise they stay wanted until a later call.
                        EnsureConnected_NoThrow(i);
                    }
                }
            }
        }


        /// <summary>
        /// Per-frame entry point. The checks before the lock reject disabled, out-of-range and
        /// inactive slots cheaply. A uint slot above the int range casts to a negative index and is
        /// rejected too.
        /// </summary>
        public void UpdateFromXInputState(uint slot, XInputState st)
        {
            if (!Enabled) return;
            int idx = (int)slot;
            if (idx < 0 || idx >= 4) return;
            if (!_active[idx]) return;

            // Fast-path: si rien n'a changé depuis le dernier flush DS4 et qu'aucun reset mémoire n'a invalidé
            // l'état, on évite un double submit report inutile.
            try
            {
                long nowTicks = DateTime.UtcNow.Ticks;
                long lastTicks = System.Threading.Interlocked.Read(ref _lastStateTicksUtc[idx]);
                // The skip applies only when a valid timestamp exists, less than 50,000,000 ticks
                // (5 seconds) have passed, and every button, stick and trigger value equals the
                // last submitted one. An unchanged input is therefore still resent about every 5
                // seconds while updates keep arriving.
                if (lastTicks > 0 &&
                    (nowTicks - lastTicks) < 50000000 &&
                    _lastButtons[idx] == st.Gamepad.wButtons &&
                    _lastLX[idx] == st.Gamepad.sThumbLX &&
                    _lastLY[idx] == st.Gamepad.sThumbLY &&
                    _lastRX[idx] == st.Gamepad.sThumbRX &&
                    _lastRY[idx] == st.Gamepad.sThumbRY &&
                    _lastLT[idx] == st.Gamepad.bLeftTrigger &&
                    _lastRT[idx] == st.Gamepad.bRightTrigger)
                {
                    return;
                }
            }
            catch
            {
            }

            lock (_lock)
            {
                // Enabled is checked again under the lock because SetEnabled or Dispose may have
                // turned it off after the first check.
                if (!Enabled)
                    return;

                // Connection is lazy, so an active slot whose pad was dropped is recreated on its
                // next frame.
                EnsureConnected_NoThrow(idx);

                // Appliquer état sur contrôleur DS4 virtuel
                object? pad = _pads[idx];
                // Nothing is recorded without a pad, so the next call retries the connection
                // instead of being skipped.
                if (pad == null) return;

                ApplyState_NoThrow(pad, st, _disableTriggerPressure[idx]);

                // Capture runtime du submit DS4 (diagnostic)
                try
                {
                    // For example, the 49th submit on a slot increments the counter to 49 and is
                    // no longer logged.
                    int n = System.Threading.Interlocked.Increment(ref _diagFlushCount[idx]);
                    if (n <= 48)
                    {
                        AppLogger.Info($"[DS4Flush] slot={idx} count={n} btn=0x{st.Gamepad.wButtons:X4} LT={st.Gamepad.bLeftTrigger} RT={st.Gamepad.bRightTrigger} LX={st.Gamepad.sThumbLX} LY={st.Gamepad.sThumbLY} RX={st.Gamepad.sThumbRX} RY={st.Gamepad.sThumbRY}");
                    }
                }
                catch
                {
                }

                // Submit via délégué compilé si disponible, sinon via reflection.
                if (!TrySubmitFast_NoThrow(pad))
                {
                    // Reflection fallback, used when this pad type has no compiled SubmitReport or
                    // the delegate threw.
                    TryInvokeConvert_NoThrow(pad, "SubmitReport");
                }

                // Mémorise le dernier état flushé pour éviter les resends identiques.
                try
                {
                    // The state is recorded only after it was applied and submitted, so a frame
                    // that returned early is never treated as sent.
                    _lastButtons[idx] = st.Gamepad.wButtons;
                    _lastLX[idx] = st.Gamepad.sThumbLX;
                    _lastLY[idx] = st.Gamepad.sThumbLY;
                    _lastRX[idx] = st.Gamepad.sThumbRX;
                    _lastRY[idx] = st.Gamepad.sThumbRY;
                    _lastLT[idx] = st.Gamepad.bLeftTrigger;
                    _lastRT[idx] = st.Gamepad.bRightTrigger;
                    // The timestamp is written last, which makes the stored fields count as valid
                    // for the skip check.
                    System.Threading.Interlocked.Exchange(ref _lastStateTicksUtc[idx], DateTime.UtcNow.Ticks);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Callers hold _lock and decide whether the slot is active and output is enabled. This
        /// method checks only the range, an existing connection and the client.
        /// </summary>
        private void EnsureConnected_NoThrow(int slot)
        {
            if (slot < 0 || slot >= 4)
                return;

            // A pad that is already connected is left untouched, which keeps this cheap enough to
            // call every frame.
            if (_connected[slot] && _pads[slot] != null)
                return;

            if (_client == null)
                return;

            // The order is create, set AutoSubmitReport through reflection (tolerating a client
            // without that property), then Connect looked up by name. A missing Connect throws
            // MissingMethodException into the catch.
            try
            {
                // Crée un contrôleur DS4 virtuel
                object ds4 = _client.CreateDualShock4Controller();

                // TrySetProperty_NoThrow gère les conversions (Nullable<T>, enum, numeric).
                TrySetProperty_NoThrow(ds4, "AutoSubmitReport", true);

                (FindBestMethod(ds4.GetType(), "Connect", Array.Empty<object>()) ?? throw new MissingMethodException("Connect")).Invoke(ds4, null);

                // The pad is stored and flagged only after Connect returns, so a failure at any
                // earlier step leaves the slot empty for a later retry.
                _pads[slot] = ds4;
_connected[slot] = true;

// Raised only for a fresh connection, never on the early return above.
try { VirtualControllerConnected?.Invoke(slot); } catch { }
            }
            catch
            {
                // On any failure the slot stays unconnected while its active flag is left as it
                // was.
                _pads[slot] = null;
                _connected[slot] = false;
            }
        }

        /// <summary>
        /// Compiled delegates are tried first. The reflection path below applies the same mapping
        /// one call at a time; when the fast path threw partway, it rewrites every value.
        /// </summary>
        private static void ApplyState_NoThrow(object pad, XInputState st, bool disableTriggerPressure)
        {
            if (TryApplyStateFast_NoThrow(pad, st, disableTriggerPressure))
                return;

            try
            {
                // Face buttons follow position: A goes to Cross, B to Circle, X to Square and Y to
                // Triangle.
                ushort b = st.Gamepad.wButtons;

                // ViGEm DS4 utilise des boutons mappés: Cross/Circle/Square/Triangle, TriggerLeft/TriggerRight, ShoulderLeft/ShoulderRight,
                // ThumbLeft/ThumbRight, Options/Share, Ps.
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Cross, (b & (XUSB_GAMEPAD_A)) != 0);
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Circle, (b & (XUSB_GAMEPAD_B)) != 0);
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Square, (b & (XUSB_GAMEPAD_X)) != 0);
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Triangle, (b & (XUSB_GAMEPAD_Y)) != 0);

                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ShoulderLeft, (b & XUSB_GAMEPAD_LEFT_SHOULDER) != 0);
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ShoulderRight, (b & XUSB_GAMEPAD_RIGHT_SHOULDER) != 0);

                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ThumbLeft, (b & XUSB_GAMEPAD_LEFT_THUMB) != 0);
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ThumbRight, (b & XUSB_GAMEPAD_RIGHT_THUMB) != 0);

                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Options, (b & XUSB_GAMEPAD_START) != 0);
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Share, (b & XUSB_GAMEPAD_BACK) != 0);

                // SpécialButton PS existe via DualShock4SpecialButton.Ps
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton.Ps, (b & XUSB_GAMEPAD_GUIDE) != 0);
                // PS is sent both through a SetButtonState overload taking DualShock4SpecialButton
                // and through SetSpecialButtonState. Whichever the pad type lacks is skipped
                // silently by TryInvokeConvert_NoThrow.
                TryInvokeConvert_NoThrow(pad, "SetSpecialButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton.Ps, (b & XUSB_GAMEPAD_GUIDE) != 0);

                // Touchpad : bit Touchpad (0x0800)
                TrySetDs4ButtonByName_NoThrow(pad, "Touchpad", (b & XUSB_GAMEPAD_TOUCHPAD) != 0);

                // Triggers analog
                byte lt = disableTriggerPressure ? (byte)0 : st.Gamepad.bLeftTrigger;
                byte rt = disableTriggerPressure ? (byte)0 : st.Gamepad.bRightTrigger;
                // With pressure disabled the sliders get 0, while TriggerLeft and TriggerRight
                // below still use the raw values. For example, bLeftTrigger 200 gives slider 0 but
                // TriggerLeft pressed, and any value above 0 counts as pressed.
                TryInvokeConvert_NoThrow(pad, "SetSliderValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider.LeftTrigger, lt);
                TryInvokeConvert_NoThrow(pad, "SetSliderValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider.RightTrigger, rt);
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.TriggerLeft, (st.Gamepad.bLeftTrigger > 0));
                TryInvokeConvert_NoThrow(pad, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.TriggerRight, (st.Gamepad.bRightTrigger > 0));

                // D-pad
                TryInvokeConvert_NoThrow(pad, "SetDPadDirection", MapDPad(b));

                // Axes
                TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.LeftThumbX, MapAxisByte(st.Gamepad.sThumbLX));
                // XInput Y is positive for up; MapAxisByteInvertY turns that into a low byte,
                // while the X axes keep their direction.
                TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.LeftThumbY, MapAxisByteInvertY(st.Gamepad.sThumbLY));
                TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.RightThumbX, MapAxisByte(st.Gamepad.sThumbRX));
                TryInvokeConvert_NoThrow(pad, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.RightThumbY, MapAxisByteInvertY(st.Gamepad.sThumbRY));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Diagonals are tested before single directions, so up plus right gives Northeast.
        /// Conflicting bits resolve by test order: up plus down gives North, up plus left plus
        /// right gives Northeast, and no bits give None.
        /// </summary>
        private static Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection MapDPad(ushort b)
        {
            bool up = (b & XUSB_GAMEPAD_DPAD_UP) != 0;
            bool down = (b & XUSB_GAMEPAD_DPAD_DOWN) != 0;
            bool left = (b & XUSB_GAMEPAD_DPAD_LEFT) != 0;
            bool right = (b & XUSB_GAMEPAD_DPAD_RIGHT) != 0;

            if (up && right) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.Northeast;
            if (up && left) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.Northwest;
            if (down && right) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.Southeast;
            if (down && left) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.Southwest;

            if (up) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.North;
            if (right) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.East;
            if (down) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.South;
            if (left) return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.West;

            return Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.None;
        }

        /// <summary>
        /// The signed range is shifted to 0..65535 and then scaled to 0..255 with integer division.
        /// For example, -32768 gives 0, 0 gives 32768*255/65535 = 127, and 32767 gives 255. The
        /// clamps cannot fire for a short input but keep the result within a byte.
        /// </summary>
        private static byte MapAxisByte(short v)
        {
            int iv = v;
            if (iv < -32768) iv = -32768;
            if (iv > 32767) iv = 32767;
            int t = (iv + 32768) * 255 / 65535;
            if (t < 0) t = 0;
            if (t > 255) t = 255;
            return (byte)t;
        }

        /// <summary>
        /// Negation is done in int, so -32768 becomes 32768 without overflow and is then clamped to
        /// 32767. For example, -32768 gives 255, 32767 becomes -32767 and gives 0, and 10000
        /// becomes -10000 and gives 22768*255/65535 = 88.
        /// </summary>
        private static byte MapAxisByteInvertY(short v)
        {
            int iv = -v;
            if (iv < -32768) iv = -32768;
            if (iv > 32767) iv = 32767;
            return MapAxisByte((short)iv);
        }

        /// <summary>
        /// Tears down every slot, calling Disconnect and then Dispose when the pad is IDisposable.
        /// resetActiveMask chooses whether slots stay wanted (SetEnabled) or are forgotten
        /// (ResetRuntimeIsolationState, Dispose). Callers hold _lock.
        /// </summary>
        private void DisconnectAll_NoThrow(bool resetActiveMask)
        {
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    var pad = _pads[i];
                    if (pad != null)
                    {
                        // IMPORTANT: en multi-slot refresh/reinit, le simple Disconnect laisse parfois
                        // le node ViGEm encore vu côté jeu. On ferme donc l'objet background complètement
                        // quand il est possible, pour forcer dès la frame suivante la recréation d'un vrai DS4.
                        TryInvokeConvert_NoThrow(pad, "Disconnect");
                        try
                        {
                            if (pad is IDisposable disp)
                                disp.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                // Slot state is cleared even when Disconnect or Dispose threw, so the next
                // EnsureConnected_NoThrow creates a fresh pad.
                _pads[i] = null;
                _connected[i] = false;

                // IMPORTANT: invalider aussi le cache "dernier état flushé".
                // Sinon, lors d'un switch slot/machine, la première frame identique à la dernière
                // frame du slot précédent peut être skippée et le node DS4 reconstruit reste muet.
                _lastButtons[i] = 0;
                _lastLX[i] = 0;
                _lastLY[i] = 0;
                _lastRX[i] = 0;
                _lastRY[i] = 0;
                _lastLT[i] = 0;
                _lastRT[i] = 0;
                // A zero timestamp also marks the zeroed fields as invalid, so they are never
                // matched as a real last state.
                System.Threading.Interlocked.Exchange(ref _lastStateTicksUtc[i], 0);

                if (resetActiveMask)
                    _active[i] = false;
            }
        }

        /// <summary>
        /// Force un remontage propre hors-UI du backend DS4 côté overlay virtuel.
        /// Utilisé au switch de label/slot/machine avant déplacement.
        /// </summary>
        public void ResetRuntimeIsolationState()
        {
            // The active mask is cleared as well, so no output flows until slots are marked active
            // again. Enabled and the client are kept, which lets reactivation reconnect right
            // away.
            lock (_lock)
            {
                try { DisconnectAll_NoThrow(true); } catch { }

                for (int i = 0; i < 4; i++)
                {
                    _lastButtons[i] = 0;
                    _lastLX[i] = 0;
                    _lastLY[i] = 0;
                    _lastRX[i] = 0;
                    _lastRY[i] = 0;
                    _lastLT[i] = 0;
                    _lastRT[i] = 0;
                    System.Threading.Interlocked.Exchange(ref _lastStateTicksUtc[i], 0);
                }
            }
        }

        /// <summary>
        /// Enabled goes false first so updates stop at their checks, and the pads are torn down
        /// before the client that created them. With _client null afterwards, SetEnabled(true) or
        /// ForceConnectSlot would open a new client.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                Enabled = false;
                DisconnectAll_NoThrow(true);

                try { _client?.Dispose(); } catch { }
                _client = null;
            }
        }

        /// <summary>
        /// Returns false, so that the reflection path takes over, when no delegates exist for the
        /// pad type, a core setter is missing, or any call throws. The null-forgiving calls rely on
        /// CanApplyCore having checked those four setters.
        /// </summary>
        private static bool TryApplyStateFast_NoThrow(object pad, XInputState st, bool disableTriggerPressure)
        {
            try
            {
                var api = GetFastApi(pad);
                if (api == null || !api.CanApplyCore)
                    return false;

                ushort b = st.Gamepad.wButtons;

                api.SetButtonState!(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Cross, (b & XUSB_GAMEPAD_A) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Circle, (b & XUSB_GAMEPAD_B) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Square, (b & XUSB_GAMEPAD_X) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Triangle, (b & XUSB_GAMEPAD_Y) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ShoulderLeft, (b & XUSB_GAMEPAD_LEFT_SHOULDER) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ShoulderRight, (b & XUSB_GAMEPAD_RIGHT_SHOULDER) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ThumbLeft, (b & XUSB_GAMEPAD_LEFT_THUMB) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.ThumbRight, (b & XUSB_GAMEPAD_RIGHT_THUMB) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Options, (b & XUSB_GAMEPAD_START) != 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Share, (b & XUSB_GAMEPAD_BACK) != 0);

                bool psPressed = (b & XUSB_GAMEPAD_GUIDE) != 0;
                // The PS setters are optional, and the null-conditional call skips whichever one
                // the pad type lacks.
                api.SetButtonSpecialState?.Invoke(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton.Ps, psPressed);
                api.SetSpecialButtonState?.Invoke(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton.Ps, psPressed);

                // The touchpad has no compiled delegate, so it always goes through reflection by
                // enum name.
                TrySetDs4ButtonByName_NoThrow(pad, "Touchpad", (b & XUSB_GAMEPAD_TOUCHPAD) != 0);

                byte lt = disableTriggerPressure ? (byte)0 : st.Gamepad.bLeftTrigger;
                byte rt = disableTriggerPressure ? (byte)0 : st.Gamepad.bRightTrigger;
                api.SetSliderValue!(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider.LeftTrigger, lt);
                api.SetSliderValue(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider.RightTrigger, rt);
                // The digital trigger buttons use the raw values even when pressure is disabled,
                // matching the reflection path.
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.TriggerLeft, st.Gamepad.bLeftTrigger > 0);
                api.SetButtonState(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.TriggerRight, st.Gamepad.bRightTrigger > 0);

                api.SetDPadDirection!(pad, MapDPad(b));
                api.SetAxisValue!(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.LeftThumbX, MapAxisByte(st.Gamepad.sThumbLX));
                api.SetAxisValue(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.LeftThumbY, MapAxisByteInvertY(st.Gamepad.sThumbLY));
                api.SetAxisValue(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.RightThumbX, MapAxisByte(st.Gamepad.sThumbRX));
                api.SetAxisValue(pad, Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.RightThumbY, MapAxisByteInvertY(st.Gamepad.sThumbRY));

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// False means there is no compiled SubmitReport for this type or the call threw. The
        /// caller then submits through reflection.
        /// </summary>
        private static bool TrySubmitFast_NoThrow(object pad)
        {
            try
            {
                var api = GetFastApi(pad);
                if (api == null || api.SubmitReport == null)
                    return false;
                api.SubmitReport(pad);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The static lambda captures nothing. ConcurrentDictionary.GetOrAdd may run the factory
        /// more than once under contention but stores a single result per type.
        /// </summary>
        private static Ds4FastApi? GetFastApi(object pad)
        {
            try
            {
                return _fastApiCache.GetOrAdd(pad.GetType(), static t => BuildFastApi(t));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The sample arguments only steer FindBestMethod toward an overload whose parameters
        /// accept them; they are never passed to the pad. Each delegate is compiled on its own, so
        /// one missing method leaves only that member null.
        /// </summary>
        private static Ds4FastApi? BuildFastApi(Type t)
        {
            try
            {
                return new Ds4FastApi
                {
                    SetButtonState = TryCompileAction2<Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button, bool>(t, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button.Cross, true),
                    SetButtonSpecialState = TryCompileAction2<Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton, bool>(t, "SetButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton.Ps, true),
                    SetSpecialButtonState = TryCompileAction2<Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton, bool>(t, "SetSpecialButtonState", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4SpecialButton.Ps, true),
                    SetSliderValue = TryCompileAction2<Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider, byte>(t, "SetSliderValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Slider.LeftTrigger, (byte)0),
                    SetAxisValue = TryCompileAction2<Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis, byte>(t, "SetAxisValue", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Axis.LeftThumbX, (byte)128),
                    SetDPadDirection = TryCompileAction1<Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection>(t, "SetDPadDirection", Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4DPadDirection.None),
                    SubmitReport = TryCompileAction0(t, "SubmitReport")
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces a delegate equivalent to inst =&gt; ((T)inst).Method(), where T is the pad's
        /// runtime type. It only works for objects of that type, which the per-type cache
        /// guarantees.
        /// </summary>
        private static Action<object>? TryCompileAction0(Type t, string methodName)
        {
            try
            {
                var method = FindBestMethod(t, methodName, Array.Empty<object>());
                if (method == null)
                    return null;

                var inst = Expression.Parameter(typeof(object), "inst");
                var call = Expression.Call(Expression.Convert(inst, t), method);
                return Expression.Lambda<Action<object>>(call, inst).Compile();
            }
            catch
            {
                return null;
            }
        }

        private static Action<object, T1>? TryCompileAction1<T1>(Type t, string methodName, T1 sample1)
        {
            try
            {
                // The sample picks the overload, and the compiled lambda then converts its typed
                // argument to that overload's actual parameter type.
                var method = FindBestMethod(t, methodName, new object?[] { sample1 });
                if (method == null)
                    return null;

                var p = method.GetParameters();
                if (p.Length != 1)
                    return null;

                var inst = Expression.Parameter(typeof(object), "inst");
                var p1 = Expression.Parameter(typeof(T1), "p1");
                // Expression.Convert throws when no conversion exists between the two types, and
                // the catch turns that into a null delegate.
                var call = Expression.Call(Expression.Convert(inst, t), method, Expression.Convert(p1, p[0].ParameterType));
                return Expression.Lambda<Action<object, T1>>(call, inst, p1).Compile();
            }
            catch
            {
                return null;
            }
        }

        private static Action<object, T1, T2>? TryCompileAction2<T1, T2>(Type t, string methodName, T1 sample1, T2 sample2)
        {
            try
            {
                // Two-argument form of the same scheme, used for the setters that take a DS4 enum
                // plus a bool or a byte.
                var method = FindBestMethod(t, methodName, new object?[] { sample1, sample2 });
                if (method == null)
                    return null;

                var p = method.GetParameters();
                if (p.Length != 2)
                    return null;

                var inst = Expression.Parameter(typeof(object), "inst");
                var p1 = Expression.Parameter(typeof(T1), "p1");
                var p2 = Expression.Parameter(typeof(T2), "p2");
                var call = Expression.Call(
                    Expression.Convert(inst, t),
                    method,
                    Expression.Convert(p1, p[0].ParameterType),
                    Expression.Convert(p2, p[1].ParameterType));
                return Expression.Lambda<Action<object, T1, T2>>(call, inst, p1, p2).Compile();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reflection fallback for any pad call: it resolves the method through the cache, converts
        /// each argument to its parameter type and invokes it, swallowing every failure including a
        /// missing method. For example, the first SetAxisValue call with two arguments searches the
        /// type once, and later calls with that name and count reuse the cached method.
        /// </summary>
        private static void TryInvokeConvert_NoThrow(object target, string methodName, params object[] args)
        {
            try
            {
                var t = target.GetType();
                string key = t.FullName + "::" + methodName + "(" + args.Length.ToString() + ")";
                MethodInfo? m = _methodCache.GetOrAdd(key, _ => FindBestMethod(t, methodName, args));
                if (m == null) return;

                // Adapter les paramètres attendus (ENUM vs byte vs bool)
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != args.Length) return;

                object?[] convArgs = new object?[args.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    // ConvertArg returns the argument unchanged when it cannot convert it; Invoke
                    // then throws into the catch.
                    convArgs[i] = ConvertArg(args[i], ps[i].ParameterType);
                }

                m.Invoke(target, convArgs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up the button by enum member name, ignoring case. If DualShock4Button has no such
        /// member, Enum.Parse throws and the press is dropped. A successful parse is never null, so
        /// btn is set whenever parsing succeeds.
        /// </summary>
        private static void TrySetDs4ButtonByName_NoThrow(object pad, string buttonName, bool pressed)
        {
            try
            {
                // Certains builds DS4 exposent des boutons via enum DualShock4Button.
                object? btn = null;

                if (Enum.Parse(typeof(Nefarius.ViGEm.Client.Targets.DualShock4.DualShock4Button), buttonName, ignoreCase: true) is var e && e != null)
                    btn = e;

                if (btn != null)
                    TryInvokeConvert_NoThrow(pad, "SetButtonState", btn, pressed);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first public instance method, in the order GetMethods yields them, whose
        /// name matches exactly, whose parameter count matches and whose arguments each pass
        /// CanConvert. It returns null when none qualifies. Matching overloads are not ranked, so
        /// the first one found wins.
        /// </summary>
        private static MethodInfo? FindBestMethod(Type t, string methodName, object?[] args)
        {
            // Trouve la première méthode compatible par nombre d'args + conversion plausible.
            var methods = t.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            foreach (var m in methods)
            {
                if (!string.Equals(m.Name, methodName, StringComparison.Ordinal))
                    continue;

                var ps = m.GetParameters();
                if (ps.Length != args.Length)
                    continue;

                bool ok = true;
                for (int i = 0; i < ps.Length; i++)
                {
                    if (!CanConvert(args[i], ps[i].ParameterType))
                    {
                        ok = false;
                        break;
                    }
                }
                if (!ok)
                    continue;

                return m;
            }

            return null;
        }

        /// <summary>
        /// Judges plausibility only. Numeric to numeric is accepted regardless of range, so an int
        /// 300 passes for a byte parameter and fails later in Convert.ChangeType.
        /// </summary>
        private static bool CanConvert(object? arg, Type paramType)
        {
            // Nullable<T> => on compare au type sous-jacent
            var under = Nullable.GetUnderlyingType(paramType);
            // Nullable parameters are judged by their underlying type, so a byte? parameter
            // accepts a byte.
            if (under != null)
                paramType = under;

            // Null fits only reference parameters. After unwrapping, a Nullable<T> parameter also
            // rejects null because T is a value type.
            if (arg == null)
                return !paramType.IsValueType;

            var argType = arg.GetType();
            if (paramType.IsAssignableFrom(argType))
                return true;

            // enum <-> underlying numeric
            if (paramType.IsEnum)
            {
                // Enum parameters accept any numeric value, later turned into the enum through
                // Enum.ToObject, or the identical enum type. A different enum type is refused,
                // which keeps the DualShock4Button and DualShock4SpecialButton overloads apart.
                if (IsNumericType(argType)) return true;
                if (argType.IsEnum && argType == paramType) return true;
                return false;
            }

            // numeric <-> numeric
            if (IsNumericType(paramType) && IsNumericType(argType))
                return true;

            // object param
            if (paramType == typeof(object))
                return true;

            return false;
        }

        /// <summary>
        /// Mirrors CanConvert: it unwraps Nullable, passes assignable values through, turns numbers
        /// into enum values through the enum's underlying type and changes between numeric types.
        /// For example, an int 2 for an enum backed by ushort becomes ushort 2 and then that enum's
        /// value 2.
        /// </summary>
        private static object? ConvertArg(object? arg, Type paramType)
        {
            // Nullable<T> => on unwrap et on convertit le type sous-jacent (ex: byte?, bool?, enum?)
            var under = Nullable.GetUnderlyingType(paramType);
            if (under != null)
                paramType = under;

            if (arg == null)
                return null;

            var argType = arg.GetType();
            if (paramType.IsAssignableFrom(argType))
                return arg;

            try
            {
                if (paramType.IsEnum)
                {
                    if (argType.IsEnum && argType == paramType)
                        return arg;
                    var eu = Enum.GetUnderlyingType(paramType);
                    var num = Convert.ChangeType(arg, eu);
                    return Enum.ToObject(paramType, num!);
                }

                if (IsNumericType(paramType) && IsNumericType(argType))
                {
                    // Convert.ChangeType throws OverflowException for out-of-range values, such as
                    // 300 to byte. The catch then falls back to returning the argument unchanged.
                    return Convert.ChangeType(arg, paramType);
                }
            }
            catch
            {
            }

            return arg;
        }

        /// <summary>
        /// Enums are excluded first because Type.GetTypeCode reports an enum by its underlying
        /// integer code. Bool and char do not count as numeric.
        /// </summary>
        private static bool IsNumericType(Type t)
        {
            if (t.IsEnum) return false;
            var tc = Type.GetTypeCode(t);
            return tc is TypeCode.Byte or TypeCode.SByte
                       or TypeCode.Int16 or TypeCode.UInt16
                       or TypeCode.Int32 or TypeCode.UInt32
                       or TypeCode.Int64 or TypeCode.UInt64
                       or TypeCode.Single or TypeCode.Double
                       or TypeCode.Decimal;
        }

        /// <summary>
        /// Sets a public instance property by name when it exists and is writable, converting the
        /// value to the property's type (the underlying type for Nullable). Any failure leaves the
        /// property unchanged; this is how AutoSubmitReport is set on new pads.
        /// </summary>
        private static void TrySetProperty_NoThrow(object target, string propName, object value)
        {
            try
            {
                Type t = target.GetType();
                string key = t.FullName + "::" + propName;
                // A missing property is cached as null, so later calls for the same type and name
                // return immediately.
                PropertyInfo? pi = _propCache.GetOrAdd(key, _ => t.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance));
                if (pi == null || !pi.CanWrite)
                    return;

                // Convertir value en type cible (Nullable<T> / enum / numeric)
                object? toSet = value;

                try
                {
                    var pt = pi.PropertyType;
                    var under = Nullable.GetUnderlyingType(pt);
                    if (under != null)
                        pt = under;

                    // Conversion is tried only when the value does not already fit. A failed
                    // conversion keeps the original value and lets SetValue throw into the outer
                    // catch.
                    if (toSet != null && !pt.IsAssignableFrom(toSet.GetType()))
                    {
                        if (pt.IsEnum)
                        {
                            var eu = Enum.GetUnderlyingType(pt);
                            var num = Convert.ChangeType(toSet, eu);
                            toSet = Enum.ToObject(pt, num!);
                        }
                        else if (IsNumericType(pt) && IsNumericType(toSet.GetType()))
                        {
                            toSet = Convert.ChangeType(toSet, pt);
                        }
                        else if (pt == typeof(bool) && toSet is IConvertible)
                        {
                            // A bool property accepts any IConvertible through Convert.ToBoolean,
                            // so an int 1 becomes true and 0 becomes false.
                            toSet = Convert.ToBoolean(toSet);
                        }
                    }
                }
                catch
                {
                }

                pi.SetValue(target, toSet);
            }
            catch
            {
            }
        }
    }
}
