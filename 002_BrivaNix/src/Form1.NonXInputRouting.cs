using System;
using System.Threading;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;

namespace BrivaNix;

// Pads that are not XInput devices (WinMM joysticks) reach the virtual pads here: their analog
// reports and button edges become the state of the virtual slot the device is assigned to, through
// the same filters and overlay as physical XInput pads in ControllerManager_RawStateUpdated.
public partial class Form1
{
    private void WinMMJoystickProvider_AnalogStateUpdatedByDevice(string deviceKey, NonXInputAnalogState analog)
    {
        try
        {
            var stableId = NormalizePhysicalDeviceKeyForSlotFiltering(deviceKey);
            if (TryExtractVidPidKey(deviceKey, out var vidPid))
            {
                lock (_analogKeyLinkGate)
                    _lastWinMMAnalogTickByVidPid[vidPid] = DateTime.UtcNow.Ticks;
            }
            DiagLogAnalogIn("WinMM", deviceKey, stableId, analog);

            var st = nonXInputVirtualRouter.Update(deviceKey, s =>
            {
                s.Gamepad.sThumbLX = analog.LX;
                s.Gamepad.sThumbLY = analog.LY;
                s.Gamepad.sThumbRX = analog.RX;
                s.Gamepad.sThumbRY = analog.RY;
                s.Gamepad.bLeftTrigger = analog.LT;
                s.Gamepad.bRightTrigger = analog.RT;
                return s;
            });

            var settings = mainSettings;
            if (settings == null) return;
            if (!settings.EnableVirtualX360Output || VirtualOutputSuspend.IsSuspended)
            {
                DiagMaybePromptVirtualOutputOff();
                return;
            }

            int slot = ResolveNonXInputVirtualSlot(settings, deviceKey, stableId);
            if (slot < 0)
            {
                DiagLogAnalogBlocked("WinMM", deviceKey, stableId);
                return;
            }
            SendPhysicalStateToVirtual(settings, stableId, (uint)slot, st, true);
        }
        catch
        {
        }
    }

    private void WinMMJoystickProvider_VirtualButtonDown(ControllerBinding binding) => RouteWinMMButtonToVirtual(binding, true);

    private void WinMMJoystickProvider_VirtualButtonUp(ControllerBinding binding) => RouteWinMMButtonToVirtual(binding, false);

    /// <summary>
    /// A WinMM button or POV edge ("J1:B1", "J1:POV:U") sets or clears its XInput button in the
    /// joystick's state; buttons without an XInput name change nothing.
    /// </summary>
    private void RouteWinMMButtonToVirtual(ControllerBinding binding, bool down)
    {
        try
        {
            var provider = winMMJoystickProvider;
            if (provider == null || !binding.Device.Equals("WinMM", StringComparison.OrdinalIgnoreCase)) return;
            if (!TryGetWinMMJoyId(binding.Code, out var joyId) || !TryMapWinMMToXInput(binding.Code, out var code)) return;

            var deviceKey = provider.GetStableDeviceKey((uint)(joyId - 1));
            var st = nonXInputVirtualRouter.Update(deviceKey, s =>
            {
                ApplyXInputSetCode(ref s, code, down);
                return s;
            });

            var settings = mainSettings;
            if (settings == null || !settings.EnableVirtualX360Output || VirtualOutputSuspend.IsSuspended) return;
            var stableId = NormalizePhysicalDeviceKeyForSlotFiltering(deviceKey);
            int slot = ResolveNonXInputVirtualSlot(settings, deviceKey, stableId);
            if (slot >= 0)
                SendPhysicalStateToVirtual(settings, stableId, (uint)slot, st, true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The virtual slot (0..3) of the enabled slot of the selected output type that holds the
    /// device's VID/PID, or -1. The WinMM twin of a physical Xbox pad gets -1, because that pad
    /// already reaches the virtual pad through XInput.
    /// </summary>
    private int ResolveNonXInputVirtualSlot(MainSettings settings, string deviceKey, string stableId)
    {
        bool ds4 = string.Equals(settings.VirtualOutputType, "DS4", StringComparison.OrdinalIgnoreCase);
        if (ds4 ? ShouldIgnoreXboxWinMMShadowForVirtualDS4(deviceKey) : ShouldIgnoreXboxWinMMShadowForVirtualX360(deviceKey))
            return -1;

        try { _virtualSlotsCache = MainSettingsManager.GetVirtualSlotsWorking(); } catch { }
        return NonXInputVirtualRouter.ResolveSlotIndex(_virtualSlotsCache, settings.VirtualOutputType, stableId);
    }

    /// <summary>
    /// The virtual slot (0..3) a physical XInput pad feeds, or -1: the first enabled slot (by
    /// SlotId) of the selected output type whose device is a physical XInput pad. XInput does not
    /// say which device a pad is, so its settings key is that slot's VID/PID, the key the target
    /// dialog stores its options under.
    /// </summary>
    private int ResolveXInputVirtualSlot(MainSettings settings, out string settingsKey)
    {
        try { _virtualSlotsCache = MainSettingsManager.GetVirtualSlotsWorking(); } catch { }
        string type = X360ModeIsolation.IsX360(settings.VirtualOutputType) ? "X360" : "DS4";
        var slot = (_virtualSlotsCache?.Slots ?? new List<MainSettingsManager.VirtualSlot>())
            .Where(s => s != null && s.IsEnabled && s.SlotId >= 1 && s.SlotId <= 4
                && string.Equals((s.OutputType ?? "DS4").Trim(), type, StringComparison.OrdinalIgnoreCase)
                && X360PhysicalRoutingPolicy.LooksLikePhysicalXInputSlot(s))
            .OrderBy(s => s.SlotId)
            .FirstOrDefault();
        settingsKey = (slot?.DeviceVidPid ?? string.Empty).Trim();
        return slot == null ? -1 : slot.SlotId - 1;
    }

    private void SendPhysicalStateToVirtual(MainSettings settings, string filterKey, uint slot, XInputNative.XInputState st, bool fromWinMM = false)
    {
        Interlocked.Exchange(ref _diagLastPhysicalInputTicksUtc, DateTime.UtcNow.Ticks);
        var kill = GetPassthroughKillCache();
        // A joystick's state holds its buttons under their XInput names, so its kill codes
        // ("WinMM:J1:B1") are given in those names too.
        if (fromWinMM && kill != null)
            kill = new HashSet<string>(kill.Select(c => c.StartsWith("WinMM:", StringComparison.OrdinalIgnoreCase)
                && TryMapWinMMToXInput(c.Substring("WinMM:".Length), out var x) ? "XInput:" + x : c), StringComparer.OrdinalIgnoreCase);
        var outSt = ApplyVirtualOutputFilters(filterKey, st, settings, kill, IsPassthroughEnabledForMode(GetExecutionMode()));
        RememberPadMacroVirtualBaseState(slot, outSt);
        ApplyPadOutputOverlay(ref outSt);
        DiagLogAnalogOut(slot, outSt);

        if (string.Equals(settings.VirtualOutputType, "DS4", StringComparison.OrdinalIgnoreCase))
        {
            virtualDS4OutputManager?.UpdateFromXInputState(slot, outSt);
        }
        else
        {
            outSt.Gamepad.wButtons = unchecked((ushort)(outSt.Gamepad.wButtons & ~0x0C00));
            virtualX360OutputManager?.UpdateFromXInputState(slot, outSt, true);
        }
    }
}
