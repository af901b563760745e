using System;
using System.Runtime.InteropServices;

namespace BrivaNix.Controllers
{
    /// <summary>
    /// P/Invoke declarations for the winmm.dll joystick API. The field order and widths of both
    /// structs follow the native JOYINFOEX and JOYCAPSW layouts.
    /// </summary>
    internal static class WinMMNative
    {
        /// <summary>
        /// Every DWORD is declared as int. dwSize must be set to the marshaled size and dwFlags to
        /// the JOY_RETURN* bits wanted before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct JOYINFOEX
        {
            public int dwSize;
            public int dwFlags;
            public int dwXpos;
            public int dwYpos;
            public int dwZpos;
            public int dwRpos;
            public int dwUpos;
            public int dwVpos;
            public int dwButtons;
            public int dwButtonNumber;
            public int dwPOV;
            public int dwReserved1;
            public int dwReserved2;
        }

        /// <summary>
        /// Wide-character JOYCAPSW. szPname holds the product name; the remaining fields are kept
        /// only so the struct has the native size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct JOYCAPS
        {
            public ushort wMid;
            public ushort wPid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint wXmin, wXmax, wYmin, wYmax, wZmin, wZmax;
            public uint wNumButtons, wPeriodMin, wPeriodMax;
            public uint wRmin, wRmax, wUmin, wUmax, wVmin, wVmax;
            public uint wCaps, wMaxAxes, wNumAxes, wMaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szRegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szOEMVxD;
        }

        [DllImport("winmm.dll")]
        internal static extern uint joyGetNumDevs();

        /// <summary>
        /// Returns 0 (JOYERR_NOERROR) when the joystick is connected and ji was filled.
        /// </summary>
        [DllImport("winmm.dll")]
        internal static extern uint joyGetPosEx(uint uJoyID, ref JOYINFOEX pji);

        /// <summary>
        /// The native id parameter is pointer-sized (UINT_PTR), so the uint id is widened here.
        /// </summary>
        internal static uint joyGetDevCaps(uint uJoyID, out JOYCAPS pjc, uint cbjc)
            => joyGetDevCapsW(new UIntPtr(uJoyID), out pjc, cbjc);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern uint joyGetDevCapsW(UIntPtr uJoyID, out JOYCAPS pjc, uint cbjc);
    }
}
