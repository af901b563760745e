using System;
using System.Runtime.InteropServices;

namespace BrivaNix
{
    /// <summary>
    /// Turns off the StickyKeys (Shift x5) and FilterKeys (hold right Shift 8 s) hotkeys while the
    /// setting asks for it, and puts the user's previous values back on Restore. Changes are made
    /// for the session only (never written to the user profile), and a feature that is already
    /// switched on is left alone.
    /// </summary>
    internal static class AccessibilityShortcutSuppressor
    {
        /// <summary>
        /// SPI action codes for SystemParametersInfo; the GET/SET pairs must be used with the
        /// struct of the same feature.
        /// </summary>
        private const uint SPI_GETFILTERKEYS = 0x0032;
        private const uint SPI_SETFILTERKEYS = 0x0033;
        private const uint SPI_GETSTICKYKEYS = 0x003A;
        private const uint SPI_SETSTICKYKEYS = 0x003B;
        private const uint FEATURE_ON = 0x0001;        // SKF_STICKYKEYSON / FKF_FILTERKEYSON
        private const uint HOTKEYACTIVE = 0x0004;      // SKF_HOTKEYACTIVE / FKF_HOTKEYACTIVE
        private const uint CONFIRMHOTKEY = 0x0008;     // SKF_CONFIRMHOTKEY / FKF_CONFIRMHOTKEY

        /// <summary>
        /// Sequential layout keeps the fields in Win32 order, and cbSize must hold the struct's own
        /// size before any call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct STICKYKEYS
        {
            public uint cbSize;
            public uint dwFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FILTERKEYS
        {
            public uint cbSize;
            public uint dwFlags;
            public uint iWaitMSec;
            public uint iDelayMSec;
            public uint iRepeatMSec;
            public uint iBounceMSec;
        }

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref STICKYKEYS pvParam, uint fWinIni);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref FILTERKEYS pvParam, uint fWinIni);

        /// <summary>
        /// Apply and Restore take the same lock, so a restore cannot clear saved values while an
        /// apply is filling them.
        /// </summary>
        private static readonly object Gate = new object();
        private static STICKYKEYS? _savedSticky;
        private static FILTERKEYS? _savedFilter;

        public static void ApplyOrRestore(bool disableShortcuts)
        {
            if (!disableShortcuts)
            {
                Restore();
                return;
            }

            lock (Gate)
            {
                try
                {
                    // Values are saved only once, so a repeated apply keeps the values from before
                    // the first one for Restore.
                    if (_savedSticky == null)
                    {
                        var sk = new STICKYKEYS { cbSize = (uint)Marshal.SizeOf<STICKYKEYS>() };
                        // If the read fails or the feature is already on, nothing is saved or
                        // changed, and Restore leaves that feature alone.
                        if (SystemParametersInfo(SPI_GETSTICKYKEYS, sk.cbSize, ref sk, 0) && (sk.dwFlags & FEATURE_ON) == 0)
                        {
                            // Saved before the set, so Restore writes back the original flags even
                            // when the set call fails.
                            _savedSticky = sk;
                            var off = sk;
                            off.dwFlags &= ~(HOTKEYACTIVE | CONFIRMHOTKEY);
                            // fWinIni 0 changes the current session only; the result is not
                            // checked.
                            SystemParametersInfo(SPI_SETSTICKYKEYS, off.cbSize, ref off, 0);
                        }
                    }

                    if (_savedFilter == null)
                    {
                        var fk = new FILTERKEYS { cbSize = (uint)Marshal.SizeOf<FILTERKEYS>() };
                        if (SystemParametersInfo(SPI_GETFILTERKEYS, fk.cbSize, ref fk, 0) && (fk.dwFlags & FEATURE_ON) == 0)
                        {
                            _savedFilter = fk;
                            var off = fk;
                            off.dwFlags &= ~(HOTKEYACTIVE | CONFIRMHOTKEY);
                            SystemParametersInfo(SPI_SETFILTERKEYS, off.cbSize, ref off, 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception type is logged, and a failing logger is swallowed, so
                    // this method never throws.
                    try { AppLogger.Info("[Accessibility] apply unavailable: " + ex.GetType().Name); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes back the values saved by ApplyOrRestore. Nothing happens when nothing was saved.
        /// </summary>
        public static void Restore()
        {
            lock (Gate)
            {
                try
                {
                    if (_savedSticky is STICKYKEYS sk)
                        SystemParametersInfo(SPI_SETSTICKYKEYS, sk.cbSize, ref sk, 0);
                    if (_savedFilter is FILTERKEYS fk)
                        SystemParametersInfo(SPI_SETFILTERKEYS, fk.cbSize, ref fk, 0);
                }
                catch (Exception ex)
                {
                    try { AppLogger.Info("[Accessibility] restore unavailable: " + ex.GetType().Name); } catch { }
                }
                // Cleared even when a write failed, so the next apply reads the current values
                // afresh.
                _savedSticky = null;
                _savedFilter = null;
            }
        }
    }
}
