using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BrivaNix
{
    /// <summary>
    /// Convert-key re-typing for Japanese IME users (see the SettingsJapaneseImeConvertKeyReconversion
    /// tooltip). It remembers the half-width keystrokes typed since the last space, cursor move or
    /// click. A physical Convert key without modifiers is swallowed; a second press within the
    /// double-click time erases that run, opens the IME in hiragana mode and types the same keys
    /// again, leaving unconfirmed kana (no Convert, Space or Enter is sent). A run must hold a
    /// letter or digit; one longer than 50 characters is left untouched.
    /// </summary>
    internal sealed class JapaneseImeConvertKeyReconversionEngine
    {
        private const int MaxChars = 50;
        private const int WM_IME_CONTROL = 0x0283;
        private const int IMC_GETCONVERSIONMODE = 0x0001;
        private const int IMC_SETCONVERSIONMODE = 0x0002;
        private const int IMC_SETOPENSTATUS = 0x0006;
        private const int IME_CMODE_NATIVE = 0x0001;
        private const int IME_CMODE_KATAKANA = 0x0002;
        private const int IME_CMODE_FULLSHAPE = 0x0008;

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetDefaultIMEWnd(IntPtr hWnd);

        private readonly object _gate = new object();
        private readonly List<KeyValuePair<Keys, bool>> _typed = new List<KeyValuePair<Keys, bool>>();
        private bool _truncated;
        private bool _convertPending;
        private int _lastConvertTick;

        /// <summary>
        /// Feeds one physical key-down. Returns true when the key must be swallowed (the Convert
        /// key pressed without Shift, Ctrl or Alt).
        /// </summary>
        public bool ProcessKeyDown(Keys key, Keys modifiers)
        {
            key &= Keys.KeyCode;
            List<KeyValuePair<Keys, bool>> retype = null;
            bool swallow = false;

            lock (_gate)
            {
                if (key == Keys.IMEConvert)
                {
                    if ((modifiers & (Keys.Shift | Keys.Control | Keys.Alt)) != 0)
                    {
                        Reset_NoLock();
                        return false;
                    }

                    int now = Environment.TickCount;
                    if (_convertPending && unchecked(now - _lastConvertTick) <= SystemInformation.DoubleClickTime)
                    {
                        if (!_truncated && _typed.Count > 0 && _typed.Count <= MaxChars && _typed.Exists(p => IsLetterOrDigitKey(p.Key)))
                            retype = new List<KeyValuePair<Keys, bool>>(_typed);
                        Reset_NoLock();
                    }
                    else
                    {
                        _convertPending = true;
                        _lastConvertTick = now;
                    }
                    swallow = true;
                }
                else if (key == Keys.ShiftKey || key == Keys.LShiftKey || key == Keys.RShiftKey || key == Keys.CapsLock)
                {
                    // Shift alone neither types nor moves the cursor.
                }
                else
                {
                    _convertPending = false;
                    if (key == Keys.Back && (modifiers & (Keys.Control | Keys.Alt)) == 0)
                    {
                        if (_typed.Count > 0) _typed.RemoveAt(_typed.Count - 1);
                    }
                    else if (IsHalfWidthTextKey(key) && (modifiers & (Keys.Control | Keys.Alt)) == 0)
                    {
                        // Only the last MaxChars + 1 strokes are kept; an older one dropped means the
                        // run is too long to re-type.
                        if (_typed.Count > MaxChars)
                        {
                            _typed.RemoveAt(0);
                            _truncated = true;
                        }
                        _typed.Add(new KeyValuePair<Keys, bool>(key, (modifiers & Keys.Shift) != 0));
                    }
                    else
                    {
                        Reset_NoLock();
                    }
                }
            }

            if (retype != null)
                ThreadPool.QueueUserWorkItem(_ => Retype(retype));
            return swallow;
        }

        /// <summary>
        /// Forgets the typed run, e.g. after a mouse click that may have moved the cursor.
        /// </summary>
        public void Reset()
        {
            lock (_gate) Reset_NoLock();
        }

        private void Reset_NoLock()
        {
            _typed.Clear();
            _truncated = false;
            _convertPending = false;
        }

        private static void Retype(List<KeyValuePair<Keys, bool>> strokes)
        {
            try
            {
                KeyOutput.SendKeyStroke(Keys.Back, false, false, false, false, strokes.Count);
                OpenImeInHiragana();
                foreach (var stroke in strokes)
                    KeyOutput.SendKeyStroke(stroke.Key, stroke.Value, false, false, false);
            }
            catch (Exception ex)
            {
                try { AppLogger.Info("[ImeReconversion] failed: " + ex.GetType().Name); } catch { }
            }
        }

        /// <summary>
        /// Opens the foreground window's IME and sets full-width hiragana, keeping its romaji/kana
        /// input choice.
        /// </summary>
        private static void OpenImeInHiragana()
        {
            IntPtr imeWnd = ImmGetDefaultIMEWnd(GetForegroundWindow());
            if (imeWnd == IntPtr.Zero) return;
            SendMessage(imeWnd, WM_IME_CONTROL, new IntPtr(IMC_SETOPENSTATUS), new IntPtr(1));
            int mode = SendMessage(imeWnd, WM_IME_CONTROL, new IntPtr(IMC_GETCONVERSIONMODE), IntPtr.Zero).ToInt32();
            mode = (mode | IME_CMODE_NATIVE | IME_CMODE_FULLSHAPE) & ~IME_CMODE_KATAKANA;
            SendMessage(imeWnd, WM_IME_CONTROL, new IntPtr(IMC_SETCONVERSIONMODE), new IntPtr(mode));
        }

        private static bool IsLetterOrDigitKey(Keys key)
        {
            return (key >= Keys.A && key <= Keys.Z) ||
                   (key >= Keys.D0 && key <= Keys.D9) ||
                   (key >= Keys.NumPad0 && key <= Keys.NumPad9);
        }

        /// <summary>
        /// Letters, digits, the numpad characters and the OEM symbol keys.
        /// </summary>
        private static bool IsHalfWidthTextKey(Keys key)
        {
            int vk = (int)key;
            return IsLetterOrDigitKey(key) ||
                   (vk >= 0x6A && vk <= 0x6F && vk != 0x6C) ||
                   (vk >= 0xBA && vk <= 0xC0) ||
                   (vk >= 0xDB && vk <= 0xDF) ||
                   vk == 0xE2;
        }
    }
}
