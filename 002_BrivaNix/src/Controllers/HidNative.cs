/*
 * Declares the Windows HID interop needed to read a controller: opening a device path, getting its
 * preparsed data, querying its capabilities and decoding input reports. A caller opens the device
 * with CreateFile, passes the handle to HidD_GetPreparsedData, sizes arrays from HidP_GetCaps,
 * reads reports with ReadFile and decodes them with HidP_GetUsages and HidP_GetUsageValue against
 * the same preparsed data, then frees it with HidD_FreePreparsedData. The structs mirror native
 * layouts field by field, so their field order, field sizes and array lengths must not change.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BrivaNix.Controllers
{
    internal static class HidNative
    {
        /// <summary>
        /// Passed to the HidP_* calls to choose input, output or feature reports; numbering from
        /// zero matches the native enum.
        /// </summary>
        internal enum HIDP_REPORT_TYPE
        {
            Input,
            Output,
            Feature
        };

        /// <summary>
        /// The report byte lengths give the buffer size for ReadFile, and the Number counts give
        /// the array lengths for the caps queries.
        /// </summary>
        internal struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;

            /// <summary>
            /// Seventeen reserved words sit between the lengths and the counts; any other count
            /// would shift every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;

            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        /// <summary>
        /// One entry per button range or single button; IsRange says which view of Union holds the
        /// usages.
        /// </summary>
        internal struct HIDP_BUTTON_CAPS
        {
            public ushort UsagePage;
            public byte ReportID;

            /// <summary>
            /// Native BOOLEAN is one byte, so U1 is required; default bool marshalling uses four
            /// bytes and would misalign every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.U1)]
            public bool IsAlias;

            public ushort BitField;
            public ushort LinkCollection;
            public ushort LinkUsage;
            public ushort LinkUsagePage;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsStringRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsDesignatorRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsAbsolute;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public uint[] Reserved;

            public HIDP_BUTTON_CAPS_UNION Union;
        }

        /// <summary>
        /// Range and NotRange share offset 0 and are both 16 bytes; read Range when IsRange is
        /// true, otherwise NotRange.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct HIDP_BUTTON_CAPS_UNION
        {
            [FieldOffset(0)]
            public HIDP_RANGE Range;

            [FieldOffset(0)]
            public HIDP_NOTRANGE NotRange;
        }

        internal struct HIDP_RANGE
        {
            public ushort UsageMin;
            public ushort UsageMax;
            public ushort StringMin;
            public ushort StringMax;
            public ushort DesignatorMin;
            public ushort DesignatorMax;
            public ushort DataIndexMin;
            public ushort DataIndexMax;
        }

        internal struct HIDP_NOTRANGE
        {
            public ushort Usage;
            public ushort Reserved1;
            public ushort StringIndex;
            public ushort Reserved2;
            public ushort DesignatorIndex;
            public ushort Reserved3;
            public ushort DataIndex;
            public ushort Reserved4;
        }

        /// <summary>
        /// Describes a value control such as an axis; LogicalMin and LogicalMax bound the raw value
        /// from HidP_GetUsageValue, and BitSize with ReportCount give its width.
        /// </summary>
        internal struct HIDP_VALUE_CAPS
        {
            public ushort UsagePage;
            public byte ReportID;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsAlias;

            public ushort BitField;
            public ushort LinkCollection;
            public ushort LinkUsage;
            public ushort LinkUsagePage;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsStringRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsDesignatorRange;

            [MarshalAs(UnmanagedType.U1)]
            public bool IsAbsolute;

            [MarshalAs(UnmanagedType.U1)]
            public bool HasNull;

            /// <summary>
            /// Keeps the native one-byte field before BitSize so later fields stay aligned.
            /// </summary>
            public byte Reserved;
            public ushort BitSize;
            public ushort ReportCount;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public ushort[] Reserved2;

            public int UnitsExp;
            public int Units;
            public int LogicalMin;
            public int LogicalMax;
            public int PhysicalMin;
            public int PhysicalMax;

            public HIDP_VALUE_CAPS_UNION Union;
        }

        [StructLayout(LayoutKind.Explicit)]
        internal struct HIDP_VALUE_CAPS_UNION
        {
            [FieldOffset(0)]
            public HIDP_RANGE Range;

            [FieldOffset(0)]
            public HIDP_NOTRANGE NotRange;
        }

        /// <summary>
        /// Access, share and disposition values for CreateFile: read access, sharing with other
        /// readers and writers, and opening only an existing device.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const uint OPEN_EXISTING = 3;

        /// <summary>
        /// Unicode so device paths pass unchanged; the SafeFileHandle closes itself, and a failed
        /// open returns an invalid handle whose cause is in Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// The returned pointer belongs to the caller and must go back through
        /// HidD_FreePreparsedData once decoding ends.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(
            SafeFileHandle hObject,
            out IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        /// <summary>
        /// Passes no OVERLAPPED structure, so the handle must be opened without the overlapped flag
        /// and the call waits for a report; the buffer should be at least InputReportByteLength
        /// bytes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(
            SafeFileHandle hFile,
            [Out] byte[] lpBuffer,
            int nNumberOfBytesToRead,
            out int lpNumberOfBytesRead,
            IntPtr lpOverlapped);

        /// <summary>
        /// HidP_* functions return an NTSTATUS code and this is the success value, 0x110000, so
        /// results must be compared with it rather than with zero.
        /// </summary>
        internal const int HIDP_STATUS_SUCCESS = 1114112;

        /// <summary>
        /// No SetLastError on the HidP_* imports; failure shows only in the returned status.
        /// </summary>
        [DllImport("hid.dll")]
        internal static extern int HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS caps);

        /// <summary>
        /// The length goes in as the array capacity and comes back as the number of entries
        /// written.
        /// </summary>
        [DllImport("hid.dll")]
        internal static extern int HidP_GetButtonCaps(
            HIDP_REPORT_TYPE reportType,
            [Out] HIDP_BUTTON_CAPS[] buttonCaps,
            ref ushort buttonCapsLength,
            IntPtr preparsedData);

        [DllImport("hid.dll")]
        internal static extern int HidP_GetValueCaps(
            HIDP_REPORT_TYPE reportType,
            [Out] HIDP_VALUE_CAPS[] valueCaps,
            ref ushort valueCapsLength,
            IntPtr preparsedData);

        /// <summary>
        /// usageLength goes in as the capacity of usageList and comes back as the count of pressed
        /// buttons on that page; report and reportLength are the bytes from ReadFile.
        /// </summary>
        [DllImport("hid.dll")]
        internal static extern int HidP_GetUsages(
            HIDP_REPORT_TYPE reportType,
            ushort usagePage,
            ushort linkCollection,
            [Out] ushort[] usageList,
            ref uint usageLength,
            IntPtr preparsedData,
            byte[] report,
            uint reportLength);

        /// <summary>
        /// Yields the raw logical value, not scaled to physical units.
        /// </summary>
        [DllImport("hid.dll")]
        internal static extern int HidP_GetUsageValue(
            HIDP_REPORT_TYPE reportType,
            ushort usagePage,
            ushort linkCollection,
            ushort usage,
            out uint usageValue,
            IntPtr preparsedData,
            byte[] report,
            uint reportLength);
    }
}
