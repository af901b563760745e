using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// Raw-input reader for HID joysticks and gamepads (usage page 1, usages 4 and 5). The owning
    /// window passes its messages to ProcessMessage; WM_INPUT reports are decoded with the HidP_*
    /// functions. Bindings look like "HID:&lt;device path&gt;:U09:&lt;button&gt;" (usage page 9, 1-based
    /// button usage) and "HID:&lt;device path&gt;:POV:U/R/D/L" (4-way hat, diagonals read as centered,
    /// as for WinMM). The device key is "HID:&lt;device path&gt;".
    /// </summary>
    internal sealed class HidRawInputManager : IDisposable
    {
        private const int WM_INPUT = 0x00FF;
        private const int WM_INPUT_DEVICE_CHANGE = 0x00FE;
        private const int GIDC_REMOVAL = 2;
        private const uint RID_INPUT = 0x10000003;
        private const uint RIDI_DEVICENAME = 0x20000007;
        private const uint RIDI_DEVICEINFO = 0x2000000B;
        private const uint RIM_TYPEHID = 2;
        private const uint RIDEV_REMOVE = 0x00000001;
        private const uint RIDEV_INPUTSINK = 0x00000100;
        private const uint RIDEV_DEVNOTIFY = 0x00002000;
        private const ushort UsagePageGenericDesktop = 0x01;
        private const ushort UsagePageButton = 0x09;
        private const ushort UsageJoystick = 0x04;
        private const ushort UsageGamepad = 0x05;
        private const ushort UsageHatSwitch = 0x39;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICELIST
        {
            public IntPtr hDevice;
            public uint dwType;
        }

        /// <summary>
        /// 16 bytes on 32-bit, 24 on 64-bit. HandleInput takes this size from Marshal, so the
        /// RAWHID fields are read at the right offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTHEADER
        {
            public uint dwType;
            public uint dwSize;
            public IntPtr hDevice;
            public IntPtr wParam;
        }

        /// <summary>
        /// RID_DEVICE_INFO with the HID member of its union; 32 bytes, the size of the largest
        /// (keyboard) member.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 32)]
        private struct RID_DEVICE_INFO_HID
        {
            [FieldOffset(0)] public uint cbSize;
            [FieldOffset(4)] public uint dwType;
            [FieldOffset(8)] public uint dwVendorId;
            [FieldOffset(12)] public uint dwProductId;
            [FieldOffset(16)] public uint dwVersionNumber;
            [FieldOffset(20)] public ushort usUsagePage;
            [FieldOffset(22)] public ushort usUsage;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetRawInputDeviceInfoW")]
        private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, IntPtr pData, ref uint pcbSize);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[] pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

        /// <summary>
        /// Per-device state, keyed by raw-input handle in _devices. Buttons and Pov are read and
        /// written only under _gate. Pov is null while the hat is centered.
        /// </summary>
        private sealed class DeviceState
        {
            public string Path = string.Empty;
            /// <summary>
            /// Owned here and released only through FreePreparsed. Zero when the device could not
            /// be opened.
            /// </summary>
            public IntPtr Preparsed;
            /// <summary>
            /// Total number of button usages over all button caps; it sizes the buffer for
            /// HidP_GetUsages.
            /// </summary>
            public int MaxButtons;
            public bool HasHat;
            public ushort HatLinkCollection;
            public int HatMin;
            public int HatMax;
            public readonly HashSet<ushort> Buttons = new HashSet<ushort>();
            public string Pov;
            public string Key => "HID:" + Path;
        }

        /// <summary>
        /// Guards _devices, the Buttons and Pov of every DeviceState, and the last-seen pair.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<IntPtr, DeviceState> _devices = new Dictionary<IntPtr, DeviceState>();
        private readonly IntPtr _hwndTarget;
        private bool _registered;
        private bool _enabled = true;
        /// <summary>
        /// The allowed set is never changed once published. It is swapped as a whole and read with
        /// Volatile.Read.
        /// </summary>
        private volatile bool _freezeToAllowedKeys;
        private HashSet<string> _allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _lastSeenKey;
        private DateTime _lastSeenUtc = DateTime.MinValue;

        /// <summary>
        /// Both events are raised outside _gate, after the state is updated. Within one report, all
        /// releases come before all presses. A handler that throws is ignored.
        /// </summary>
        public event Action<ControllerBinding> ButtonDown;
        public event Action<ControllerBinding> ButtonUp;

        /// <summary>
        /// Registers joystick and gamepad raw input for hwndTarget, also while the window is in the
        /// background. A failed registration leaves the manager silent.
        /// </summary>
        public HidRawInputManager(IntPtr hwndTarget)
        {
            _hwndTarget = hwndTarget;
            try
            {
                // The count of 2 matches the two entries from BuildRegistration. RIDEV_INPUTSINK
                // needs a target window. RIDEV_DEVNOTIFY brings the WM_INPUT_DEVICE_CHANGE
                // messages handled in ProcessMessage.
                _registered = RegisterRawInputDevices(BuildRegistration(RIDEV_INPUTSINK | RIDEV_DEVNOTIFY, hwndTarget), 2, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
                if (!_registered)
                    AppLogger.Info("[HID] RegisterRawInputDevices failed win32=" + Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                _registered = false;
                try { AppLogger.Info("[HID] raw input unavailable: " + ex.GetType().Name); } catch { }
            }
        }

        /// <summary>
        /// Turning the manager off releases every held button and hat direction.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting the same value again does nothing.
                if (_enabled == value) return;
                _enabled = value;
                if (!value) ReleaseAll();
            }
        }

        public void ProcessMessage(ref Message m)
        {
            if (m.Msg == WM_INPUT)
            {
                // Reports that arrive while disabled are dropped without touching any state.
                if (_enabled) HandleInput(m.LParam);
                return;
            }

            // Only removals are handled here; a new device is picked up by its first report
            // through GetOrCreateDevice. LParam is the device handle, which is the key in
            // _devices.
            if (m.Msg == WM_INPUT_DEVICE_CHANGE && m.WParam.ToInt64() == GIDC_REMOVAL)
            {
                DeviceState removed;
                lock (_gate)
                {
                    if (!_devices.TryGetValue(m.LParam, out removed)) return;
                    _devices.Remove(m.LParam);
                }
                // Releases are raised outside the lock and before the preparsed data is freed.
                RaiseReleases(removed);
                FreePreparsed(removed);
            }
        }

        /// <summary>
        /// For example, buttons 1 and 3 held with the hat pushed right give
        /// "HID:&lt;path&gt;:U09:1", "HID:&lt;path&gt;:U09:3" and "HID:&lt;path&gt;:POV:R".
        /// </summary>
        public HashSet<string> GetCurrentPressedBindingTextsSnapshot()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_gate)
            {
                foreach (var dev in _devices.Values)
                {
                    foreach (ushort usage in dev.Buttons) result.Add(dev.Key + ":U09:" + usage);
                    if (!string.IsNullOrEmpty(dev.Pov)) result.Add(dev.Key + ":POV:" + dev.Pov);
                }
            }
            return result;
        }

        /// <summary>
        /// Lists the joysticks and gamepads currently attached, keyed "HID:&lt;device path&gt;".
        /// </summary>
        public IReadOnlyList<ControllerDeviceOption> GetConnectedDeviceOptions()
        {
            var list = new List<ControllerDeviceOption>();
            try
            {
                uint count = 0;
                uint itemSize = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
                // The first call only counts, and returns 0 on success.
                if (GetRawInputDeviceList(null, ref count, itemSize) != 0 || count == 0) return list;
                var items = new RAWINPUTDEVICELIST[count];
                // If a device arrives between the two calls, the buffer is too small; this call
                // then returns uint.MaxValue and the list stays empty.
                uint got = GetRawInputDeviceList(items, ref count, itemSize);
                if (got == uint.MaxValue) return list;

                for (int i = 0; i < got; i++)
                {
                    if (items[i].dwType != RIM_TYPEHID) continue;
                    // The API reads cbSize from the buffer, so it is written there before the
                    // call.
                    var info = new RID_DEVICE_INFO_HID { cbSize = (uint)Marshal.SizeOf<RID_DEVICE_INFO_HID>() };
                    uint size = info.cbSize;
                    IntPtr buf = Marshal.AllocHGlobal((int)size);
                    try
                    {
                        Marshal.StructureToPtr(info, buf, false);
                        // The continue still runs the finally, which frees the buffer.
                        if (GetRawInputDeviceInfo(items[i].hDevice, RIDI_DEVICEINFO, buf, ref size) == uint.MaxValue) continue;
                        info = Marshal.PtrToStructure<RID_DEVICE_INFO_HID>(buf);
                    }
                    finally { Marshal.FreeHGlobal(buf); }

                    // Uses the same usages as the registration, so the list holds just the kinds
                    // of device whose reports this manager reads.
                    if (info.usUsagePage != UsagePageGenericDesktop || (info.usUsage != UsageJoystick && info.usUsage != UsageGamepad)) continue;
                    string path = GetDevicePath(items[i].hDevice);
                    if (string.IsNullOrEmpty(path)) continue;
                    // For example, vendor 0x054C and product 0x09CC give "HID VID_054C&PID_09CC".
                    // The key has the same form as DeviceState.Key, which the snapshot check in
                    // HandleInput relies on.
                    list.Add(new ControllerDeviceOption("HID:" + path, $"HID VID_{info.dwVendorId:X4}&PID_{info.dwProductId:X4}"));
                }
            }
            catch (Exception ex)
            {
                try { AppLogger.Info("[HID] device list unavailable: " + ex.GetType().Name); } catch { }
            }
            return list;
        }

        /// <summary>
        /// The device that last pressed a button or moved its hat, and when.
        /// </summary>
        public bool TryGetLastSeenDeviceKey(out string deviceKey, out DateTime whenUtc)
        {
            // Read under _gate, so the key and the time belong to the same press.
            lock (_gate)
            {
                deviceKey = _lastSeenKey;
                whenUtc = _lastSeenUtc;
            }
            return !string.IsNullOrEmpty(deviceKey);
        }

        /// <summary>
        /// From now on only the devices attached at this moment are read; a device attached later
        /// is ignored until UnfreezeSnapshot.
        /// </summary>
        public void FreezeToCurrentConnectedSnapshot()
        {
            // Built from the devices attached now, before the flag is raised.
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var option in GetConnectedDeviceOptions()) allowed.Add(option.Key);
            // The set is published before the flag, so a reader that sees the flag set also sees
            // this set.
            Volatile.Write(ref _allowedKeys, allowed);
            _freezeToAllowedKeys = true;
        }

        public void UnfreezeSnapshot()
        {
            _freezeToAllowedKeys = false;
            Volatile.Write(ref _allowedKeys, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Drops the snapshot, the last-seen device and every cached device with its state, so each
        /// device is read afresh; held inputs are reported again by their next report.
        /// </summary>
        public void ResetRuntimeIsolationState()
        {
            try { UnfreezeSnapshot(); } catch { }
            List<DeviceState> old;
            lock (_gate)
            {
                old = new List<DeviceState>(_devices.Values);
                _devices.Clear();
                _lastSeenKey = null;
                _lastSeenUtc = DateTime.MinValue;
            }
            // Freed outside the lock, once the devices can no longer be reached through _devices.
            // No ButtonUp is raised here.
            foreach (var dev in old) FreePreparsed(dev);
        }

        public void Dispose()
        {
            try
            {
                // RIDEV_REMOVE requires a null target window.
                if (_registered)
                    RegisterRawInputDevices(BuildRegistration(RIDEV_REMOVE, IntPtr.Zero), 2, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
            }
            catch { }
            _registered = false;
            List<DeviceState> old;
            lock (_gate)
            {
                old = new List<DeviceState>(_devices.Values);
                _devices.Clear();
            }
            // No ButtonUp is raised for inputs still held.
            foreach (var dev in old) FreePreparsed(dev);
        }

        private static RAWINPUTDEVICE[] BuildRegistration(uint flags, IntPtr hwnd)
        {
            return new[]
            {
                new RAWINPUTDEVICE { usUsagePage = UsagePageGenericDesktop, usUsage = UsageJoystick, dwFlags = flags, hwndTarget = hwnd },
                new RAWINPUTDEVICE { usUsagePage = UsagePageGenericDesktop, usUsage = UsageGamepad, dwFlags = flags, hwndTarget = hwnd }
            };
        }

        private void HandleInput(IntPtr hRawInput)
        {
            uint headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
            uint size = 0;
            // The first call only asks for the size. A size no larger than the header plus the two
            // RAWHID counts holds no report.
            if (GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref size, headerSize) != 0 || size <= headerSize + 8) return;

            IntPtr buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetRawInputData(hRawInput, RID_INPUT, buf, ref size, headerSize) == uint.MaxValue) return;
                var header = Marshal.PtrToStructure<RAWINPUTHEADER>(buf);
                if (header.dwType != RIM_TYPEHID) return;

                DeviceState dev = GetOrCreateDevice(header.hDevice);
                if (dev == null || dev.Preparsed == IntPtr.Zero) return;

                // A device outside the snapshot has its held inputs released once and is then
                // ignored; releasing an empty state raises nothing.
                if (_freezeToAllowedKeys && !Volatile.Read(ref _allowedKeys).Contains(dev.Key))
                {
                    RaiseReleases(dev);
                    return;
                }

                // RAWHID: dwSizeHid, dwCount, then dwCount reports of dwSizeHid bytes each.
                int sizeHid = Marshal.ReadInt32(buf, (int)headerSize);
                int count = Marshal.ReadInt32(buf, (int)headerSize + 4);
                // The product is taken as long so that a bogus count cannot overflow and pass the
                // check. For example, on 64-bit, two 64-byte reports need 24 + 8 + 128 = 160
                // bytes.
                if (sizeHid <= 0 || count <= 0 || headerSize + 8 + (long)sizeHid * count > size) return;
                for (int i = 0; i < count; i++)
                {
                    var report = new byte[sizeHid];
                    Marshal.Copy(IntPtr.Add(buf, (int)headerSize + 8 + i * sizeHid), report, 0, sizeHid);
                    ApplyReport(dev, report);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        private void ApplyReport(DeviceState dev, byte[] report)
        {
            // Events are collected here and raised after every lock is left, so no handler runs
            // while _gate is held.
            var downs = new List<ControllerBinding>();
            var ups = new List<ControllerBinding>();

            if (dev.MaxButtons > 0)
            {
                var usages = new ushort[dev.MaxButtons];
                uint len = (uint)usages.Length;
                // A report that carries no buttons (another report id) leaves the button state as is.
                if (HidNative.HidP_GetUsages(HidNative.HIDP_REPORT_TYPE.Input, UsagePageButton, 0, usages, ref len, dev.Preparsed, report, (uint)report.Length) == HidNative.HIDP_STATUS_SUCCESS)
                {
                    var now = new HashSet<ushort>();
                    // Only the first len entries were filled.
                    for (int i = 0; i < len; i++) now.Add(usages[i]);
                    lock (_gate)
                    {
                        foreach (ushort u in now)
                            if (dev.Buttons.Add(u)) downs.Add(new ControllerBinding("HID", dev.Path + ":U09:" + u));
                        // Copied so that buttons can be removed while iterating.
                        foreach (ushort u in new List<ushort>(dev.Buttons))
                            if (!now.Contains(u)) { dev.Buttons.Remove(u); ups.Add(new ControllerBinding("HID", dev.Path + ":U09:" + u)); }
                    }
                }
            }

            // A report without the hat value leaves the direction as it was.
            if (dev.HasHat &&
                HidNative.HidP_GetUsageValue(HidNative.HIDP_REPORT_TYPE.Input, UsagePageGenericDesktop, dev.HatLinkCollection, UsageHatSwitch, out uint value, dev.Preparsed, report, (uint)report.Length) == HidNative.HIDP_STATUS_SUCCESS)
            {
                string pov = DecodeHat((int)value, dev.HatMin, dev.HatMax);
                lock (_gate)
                {
                    if (!string.Equals(pov, dev.Pov, StringComparison.Ordinal))
                    {
                        // As for WinMM, the old direction is released before the new one is pressed.
                        if (!string.IsNullOrEmpty(dev.Pov)) ups.Add(new ControllerBinding("HID", dev.Path + ":POV:" + dev.Pov));
                        if (!string.IsNullOrEmpty(pov)) downs.Add(new ControllerBinding("HID", dev.Path + ":POV:" + pov));
                        dev.Pov = pov;
                    }
                }
            }

            // Only presses update the last-seen device; releases and a hat returning to center do
            // not.
            if (downs.Count > 0)
            {
                lock (_gate)
                {
                    _lastSeenKey = dev.Key;
                    _lastSeenUtc = DateTime.UtcNow;
                }
            }

            foreach (var b in ups) Raise(ButtonUp, b);
            foreach (var b in downs) Raise(ButtonDown, b);
        }

        /// <summary>
        /// Maps a hat value to U/R/D/L. Values outside the logical range mean centered; for an
        /// 8-position hat the diagonals are also read as centered.
        /// </summary>
        private static string DecodeHat(int value, int min, int max)
        {
            // The max <= min check also rules out a zero or negative position count below.
            if (value < min || value > max || max <= min) return null;
            int positions = max - min + 1;
            // For an 8-position hat with range 0..7, value 2 gives 2 * 360 / 8 = 90, which is "R".
            // Value 1 gives 45, which reads as centered. Value 8 is out of range, also centered.
            // For a 4-position hat with range 0..3, value 1 gives 90.
            int angle = (value - min) * 360 / positions;
            return angle switch
            {
                0 => "U",
                90 => "R",
                180 => "D",
                270 => "L",
                _ => null
            };
        }

        private DeviceState GetOrCreateDevice(IntPtr hDevice)
        {
            lock (_gate)
            {
                if (_devices.TryGetValue(hDevice, out var known)) return known;
            }

            // A device that cannot be opened is cached with no preparsed data so it is not retried on
            // every report.
            var dev = new DeviceState { Path = GetDevicePath(hDevice) ?? string.Empty };
            if (dev.Path.Length > 0) LoadCaps(dev);

            lock (_gate)
            {
                // The lock was left while the device was opened, so another thread may have added
                // the same handle meanwhile. The first entry is kept, and the data loaded here is
                // freed.
                if (_devices.TryGetValue(hDevice, out var raced))
                {
                    FreePreparsed(dev);
                    return raced;
                }
                _devices[hDevice] = dev;
            }
            return dev;
        }

        private static void LoadCaps(DeviceState dev)
        {
            try
            {
                // Access 0 opens the device for queries only, without read or write rights.
                using (var handle = HidNative.CreateFile(dev.Path, 0, HidNative.FILE_SHARE_READ | HidNative.FILE_SHARE_WRITE, IntPtr.Zero, HidNative.OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    if (handle.IsInvalid || !HidNative.HidD_GetPreparsedData(handle, out IntPtr preparsed)) return;
                    // The preparsed data outlives the handle closed here; it is freed by
                    // FreePreparsed.
                    dev.Preparsed = preparsed;
                }

                if (HidNative.HidP_GetCaps(dev.Preparsed, out var caps) != HidNative.HIDP_STATUS_SUCCESS) return;

                if (caps.NumberInputButtonCaps > 0)
                {
                    ushort n = caps.NumberInputButtonCaps;
                    var buttonCaps = new HidNative.HIDP_BUTTON_CAPS[n];
                    if (HidNative.HidP_GetButtonCaps(HidNative.HIDP_REPORT_TYPE.Input, buttonCaps, ref n, dev.Preparsed) == HidNative.HIDP_STATUS_SUCCESS)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            if (buttonCaps[i].UsagePage != UsagePageButton) continue;
                            // For example, a range with UsageMin 1 and UsageMax 12 counts 12.
                            dev.MaxButtons += buttonCaps[i].IsRange
                                ? buttonCaps[i].Union.Range.UsageMax - buttonCaps[i].Union.Range.UsageMin + 1
                                : 1;
                        }
                    }
                }

                if (caps.NumberInputValueCaps > 0)
                {
                    ushort n = caps.NumberInputValueCaps;
                    var valueCaps = new HidNative.HIDP_VALUE_CAPS[n];
                    if (HidNative.HidP_GetValueCaps(HidNative.HIDP_REPORT_TYPE.Input, valueCaps, ref n, dev.Preparsed) == HidNative.HIDP_STATUS_SUCCESS)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var vc = valueCaps[i];
                            if (vc.UsagePage != UsagePageGenericDesktop) continue;
                            // Only the first hat found is used.
                            bool isHat = vc.IsRange
                                ? vc.Union.Range.UsageMin <= UsageHatSwitch && UsageHatSwitch <= vc.Union.Range.UsageMax
                                : vc.Union.NotRange.Usage == UsageHatSwitch;
                            if (!isHat) continue;
                            dev.HasHat = true;
                            dev.HatLinkCollection = vc.LinkCollection;
                            dev.HatMin = vc.LogicalMin;
                            dev.HatMax = vc.LogicalMax;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Whatever was loaded before the failure stays in place.
                try { AppLogger.Info("[HID] caps unavailable for " + dev.Path + ": " + ex.GetType().Name); } catch { }
            }
        }

        private static string GetDevicePath(IntPtr hDevice)
        {
            uint chars = 0;
            // The first call reports the length in characters, including the terminator. The
            // buffer takes two bytes per UTF-16 character.
            if (GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, IntPtr.Zero, ref chars) != 0 || chars == 0) return null;
            IntPtr buf = Marshal.AllocHGlobal((int)chars * 2);
            try
            {
                if (GetRawInputDeviceInfo(hDevice, RIDI_DEVICENAME, buf, ref chars) == uint.MaxValue) return null;
                return Marshal.PtrToStringUni(buf)?.Trim();
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        private void ReleaseAll()
        {
            List<DeviceState> devices;
            // Copied under the lock; the releases are raised outside it.
            lock (_gate) devices = new List<DeviceState>(_devices.Values);
            foreach (var dev in devices) RaiseReleases(dev);
        }

        private void RaiseReleases(DeviceState dev)
        {
            var ups = new List<ControllerBinding>();
            lock (_gate)
            {
                foreach (ushort u in dev.Buttons) ups.Add(new ControllerBinding("HID", dev.Path + ":U09:" + u));
                if (!string.IsNullOrEmpty(dev.Pov)) ups.Add(new ControllerBinding("HID", dev.Path + ":POV:" + dev.Pov));
                // State is cleared so that the next report presses again whatever is still held.
                dev.Buttons.Clear();
                dev.Pov = null;
            }
            foreach (var b in ups) Raise(ButtonUp, b);
        }

        private static void Raise(Action<ControllerBinding> handler, ControllerBinding binding)
        {
            if (handler == null) return;
            // A throwing handler must not stop the remaining events or the message handling.
            try { handler(binding); } catch { }
        }

        private static void FreePreparsed(DeviceState dev)
        {
            if (dev == null || dev.Preparsed == IntPtr.Zero) return;
            try { HidNative.HidD_FreePreparsedData(dev.Preparsed); } catch { }
            // Zeroed so that a second call does nothing. Removal, reset, disposal and a lost race
            // in GetOrCreateDevice all call this method.
            dev.Preparsed = IntPtr.Zero;
        }
    }
}
