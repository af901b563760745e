using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// Reads the Windows device tree (SetupAPI and CfgMgr32): present devices with their VID/PID,
    /// present HID interface paths, and the ContainerId that groups the nodes of one physical
    /// device. Every member returns empty or false when the device tree cannot be read.
    /// </summary>
    internal static class DeviceContainerIdResolver
    {
        /// <summary>
        /// One present device node, as filled by EnumeratePresentDevicesWithVidPid.
        /// </summary>
        internal sealed class PresentDevice
        {
            /// <summary>"VIDxxxx_PIDxxxx" with upper-case hex.</summary>
            public string VidPid { get; set; } = string.Empty;
            /// <summary>
            /// The full instance id that the VID/PID was read from.
            /// </summary>
            public string DeviceInstanceId { get; set; } = string.Empty;
            public string BusReportedName { get; set; } = string.Empty;
            /// <summary>
            /// Guid.Empty when the node has no ContainerId or the property is not 16 bytes long.
            /// </summary>
            public Guid ContainerId { get; set; }
        }

        /// <summary>
        /// USB ids carry "VID_054C&amp;PID_09CC"; Bluetooth ids carry "VID&amp;0002054C_PID&amp;09CC",
        /// where the first four digits name the vendor id source.
        /// </summary>
        private static readonly Regex VidPidRegex = new Regex(@"VID(?:_|&[0-9A-F]{4})(?<vid>[0-9A-F]{4}).{0,2}?PID[_&](?<pid>[0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Every present device node whose instance id holds a VID/PID, of any class.
        /// </summary>
        public static List<PresentDevice> EnumeratePresentDevicesWithVidPid()
        {
            // Every failure path returns this list, empty or partly filled.
            var list = new List<PresentDevice>();
            IntPtr set = INVALID_HANDLE_VALUE;
            try
            {
                // With no class guid, DIGCF_ALLCLASSES lists every class; DIGCF_PRESENT leaves out
                // the nodes of unplugged devices.
                set = SetupDiGetClassDevsW(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
                if (set == INVALID_HANDLE_VALUE) return list;

                // cbSize must hold the managed size of the struct (32 bytes on 64-bit, 28 on
                // 32-bit) or the enumeration fails. The same struct is reused for every index.
                var info = new SP_DEVINFO_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVINFO_DATA>() };
                // The loop ends at the first index that SetupDiEnumDeviceInfo rejects.
                for (uint i = 0; SetupDiEnumDeviceInfo(set, i, ref info); i++)
                {
                    // One extra character for the terminating NUL.
                    var id = new StringBuilder(MAX_DEVICE_ID_LEN + 1);
                    if (CM_Get_Device_IDW(info.DevInst, id, (uint)id.Capacity, 0) != CR_SUCCESS) continue;

                    var m = VidPidRegex.Match(id.ToString());
                    if (!m.Success) continue;

                    list.Add(new PresentDevice
                    {
                        VidPid = "VID" + m.Groups["vid"].Value.ToUpperInvariant() + "_PID" + m.Groups["pid"].Value.ToUpperInvariant(),
                        DeviceInstanceId = id.ToString(),
                        BusReportedName = TryGetDevNodeProperty(info.DevInst, DEVPKEY_Device_BusReportedDeviceDesc, out var name) ? Encoding.Unicode.GetString(name).TrimEnd('\0') : string.Empty,
                        ContainerId = TryGetDevNodeProperty(info.DevInst, DEVPKEY_Device_ContainerId, out var cid) && cid.Length == 16 ? new Guid(cid) : Guid.Empty
                    });
                }
            }
            catch (Exception ex)
            {
                // The logger call is guarded too, so no exception leaves this method.
                try { AppLogger.Info("[DeviceContainerIdResolver] enumerate devices failed: " + ex.Message); } catch { }
            }
            finally
            {
                // The device info list is destroyed on every path, including the early returns.
                if (set != INVALID_HANDLE_VALUE) try { SetupDiDestroyDeviceInfoList(set); } catch { }
            }
            return list;
        }

        /// <summary>
        /// Paths of the present HID interfaces ("\\?\HID#VID_...#...{guid}"), the form raw input
        /// reports as a device name.
        /// </summary>
        public static IEnumerable<string> EnumeratePresentDeviceInterfacePaths()
        {
            var list = new List<string>();
            IntPtr set = INVALID_HANDLE_VALUE;
            try
            {
                // A local copy, since the Guid is passed by ref.
                Guid hid = GUID_DEVINTERFACE_HID;
                set = SetupDiGetClassDevsW(ref hid, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
                if (set == INVALID_HANDLE_VALUE) return list;

                var ifData = new SP_DEVICE_INTERFACE_DATA { cbSize = (uint)Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
                for (uint i = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hid, i, ref ifData); i++)
                {
                    // This call only reports the required size. With no buffer it fails by design,
                    // so its result is ignored.
                    SetupDiGetDeviceInterfaceDetailW(set, ref ifData, IntPtr.Zero, 0, out uint required, IntPtr.Zero);
                    if (required == 0) continue;
                    // required covers the cbSize field and the NUL-terminated path.
                    IntPtr buf = Marshal.AllocHGlobal((int)required);
                    try
                    {
                        // cbSize is the fixed part of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 8 on 64-bit, 6 on 32-bit.
                        Marshal.WriteInt32(buf, IntPtr.Size == 8 ? 8 : 6);
                        if (SetupDiGetDeviceInterfaceDetailW(set, ref ifData, buf, required, out _, IntPtr.Zero))
                        {
                            // DevicePath starts right after the 4-byte cbSize field.
                            var path = Marshal.PtrToStringUni(buf + 4);
                            if (!string.IsNullOrWhiteSpace(path)) list.Add(path);
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buf);
                    }
                }
            }
            catch (Exception ex)
            {
                try { AppLogger.Info("[DeviceContainerIdResolver] enumerate interfaces failed: " + ex.Message); } catch { }
            }
            finally
            {
                if (set != INVALID_HANDLE_VALUE) try { SetupDiDestroyDeviceInfoList(set); } catch { }
            }
            return list;
        }

        /// <summary>
        /// The ContainerId of the device node behind an interface path.
        /// </summary>
        public static bool TryGetContainerId(string path, out Guid containerId)
        {
            containerId = Guid.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                var key = DEVPKEY_Device_InstanceId;
                uint size = 0;
                // This first call is a size query, as above. A size of zero means the interface or
                // the property is unknown.
                CM_Get_Device_Interface_PropertyW(path.Trim(), ref key, out _, null, ref size, 0);
                if (size == 0) return false;
                var buf = new byte[size];
                if (CM_Get_Device_Interface_PropertyW(path.Trim(), ref key, out _, buf, ref size, 0) != CR_SUCCESS) return false;

                // The instance id comes back as UTF-16 with a trailing NUL.
                string instanceId = Encoding.Unicode.GetString(buf).TrimEnd('\0');
                if (CM_Locate_DevNodeW(out uint devInst, instanceId, CM_LOCATE_DEVNODE_NORMAL) != CR_SUCCESS) return false;
                if (!TryGetDevNodeProperty(devInst, DEVPKEY_Device_ContainerId, out var cid) || cid.Length != 16) return false;

                containerId = new Guid(cid);
                // Guid.Empty is reported as not found.
                return containerId != Guid.Empty;
            }
            catch
            {
                containerId = Guid.Empty;
                return false;
            }
        }

        /// <summary>
        /// The VID/PID of the first present device node in the container.
        /// </summary>
        public static bool TryGetVidPidFromContainerId(Guid containerId, out string vidPid)
        {
            vidPid = string.Empty;
            if (containerId == Guid.Empty) return false;
            // Walks the whole device tree on every call. When a container holds several nodes, the
            // first one in enumeration order wins.
            foreach (var d in EnumeratePresentDevicesWithVidPid())
            {
                if (d.ContainerId == containerId)
                {
                    vidPid = d.VidPid;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Size first, then data. The property type is not checked, so callers check the length
        /// themselves.
        /// </summary>
        private static bool TryGetDevNodeProperty(uint devInst, DEVPROPKEY key, out byte[] value)
        {
            value = Array.Empty<byte>();
            uint size = 0;
            CM_Get_DevNode_PropertyW(devInst, ref key, out _, null, ref size, 0);
            // A size of 0 means the node lacks the property.
            if (size == 0) return false;
            var buf = new byte[size];
            if (CM_Get_DevNode_PropertyW(devInst, ref key, out _, buf, ref size, 0) != CR_SUCCESS) return false;
            value = buf;
            return true;
        }

        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;
        private const uint CR_SUCCESS = 0;
        private const uint CM_LOCATE_DEVNODE_NORMAL = 0;
        private const int MAX_DEVICE_ID_LEN = 200;
        private static readonly Guid GUID_DEVINTERFACE_HID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        private static readonly DEVPROPKEY DEVPKEY_Device_InstanceId = new DEVPROPKEY(new Guid("78c34fc8-104a-4aca-9ea4-524d52996e57"), 256);
        private static readonly DEVPROPKEY DEVPKEY_Device_ContainerId = new DEVPROPKEY(new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), 2);
        private static readonly DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc = new DEVPROPKEY(new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), 4);

        /// <summary>
        /// Must match the native layout: a 16-byte GUID followed by a 4-byte property id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;

            public DEVPROPKEY(Guid fmtid, uint pid)
            {
                this.fmtid = fmtid;
                this.pid = pid;
            }
        }

        /// <summary>
        /// Field order and types mirror the native struct. Reserved is pointer-sized, which makes
        /// cbSize differ between 32-bit and 64-bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// This overload passes a null class guid, for use with DIGCF_ALLCLASSES.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevsW(IntPtr classGuid, string? enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr detail, uint detailSize, out uint requiredSize, IntPtr deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_IDW(uint devInst, StringBuilder buffer, uint bufferLen, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_DevNode_PropertyW(uint devInst, ref DEVPROPKEY propertyKey, out uint propertyType, byte[]? buffer, ref uint bufferSize, uint flags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern uint CM_Get_Device_Interface_PropertyW(string deviceInterface, ref DEVPROPKEY propertyKey, out uint propertyType, byte[]? buffer, ref uint bufferSize, uint flags);
    }
}
