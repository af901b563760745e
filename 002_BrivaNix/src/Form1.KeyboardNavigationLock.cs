/*
 * Keeps the main form from reacting to keyboard navigation, and captures IME and kana mode keys
 * while a system input switch capture is running. ProcessCmdKey and ProcessDialogKey apply the
 * same checks in the same order. The keyboard cleaning lock swallows everything. An active capture
 * first tries to commit from an IME key, then swallows any remaining capture key. Tab, Enter,
 * Space, paging and arrow keys are swallowed before the base class sees them.
 */
using System.Windows.Forms;

namespace BrivaNix
{
    public partial class Form1
    {
        /// <summary>
        /// Walks the whole control tree depth first, so nested panels are covered too. Clearing
        /// TabStop keeps focus from moving between controls. Turning off UseMnemonic stops an
        /// ampersand letter in a button caption from acting as an Alt shortcut. Each assignment has
        /// its own empty catch, so one control that throws does not stop the walk.
        /// </summary>
        private void ApplyKeyboardNavigationLockRecursive(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                try { child.TabStop = false; } catch { }
                if (child is ButtonBase legacyButton)
                {
                    try { legacyButton.UseMnemonic = false; } catch { }
                }
                if (child.HasChildren)
                {
                    ApplyKeyboardNavigationLockRecursive(child);
                }
            }
        }

        /// <summary>
        /// Modifier bits are masked off first, so Shift+Tab or Ctrl+Enter is blocked as well. The
        /// Space to Down range spans Space, PageUp, PageDown, End, Home and the four arrow keys.
        /// </summary>
        private static bool IsBlockedMainFormUiNavigationKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            return key == Keys.Tab
                || key == Keys.Enter
                || (key >= Keys.Space && key <= Keys.Down);
        }

        /// <summary>
        /// Swallows bare Alt or Ctrl in their left, right or generic form, and any key
        /// IsKanaImeUiCommandKey accepts, with or without modifiers. For example, Ctrl+OemBackslash
        /// returns true, while Ctrl+A returns false and falls through to the navigation check.
        /// </summary>
        private static bool IsSystemInputSwitchCaptureUiKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            bool altKey = key == Keys.Menu
                || key == Keys.LMenu
                || key == Keys.RMenu;
            bool controlKey = key == Keys.ControlKey
                || key == Keys.LControlKey
                || key == Keys.RControlKey;

            if (altKey || controlKey)
            {
                return true;
            }

            bool physicalAlt = (keyData & Keys.Alt) == Keys.Alt;
            bool physicalControl = (keyData & Keys.Control) == Keys.Control;

            if ((physicalAlt || physicalControl) && IsKanaImeUiCommandKey(keyData))
            {
                return true;
            }

            return IsKanaImeUiCommandKey(keyData);
        }

        /// <summary>
        /// Compares only the key code, so modifier bits never change the answer. The last clause
        /// takes every code from 0xF2 through Attn.
        /// </summary>
        private static bool IsKanaImeUiCommandKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            return key == Keys.KanaMode
                || key == Keys.HangulMode
                || key == Keys.IMEAccept
                || key == Keys.IMEModeChange
                || key == Keys.Attn
                || key == Keys.OemBackslash
                || ((int)key >= 0xF2 && key <= Keys.Attn);
        }

        /// <summary>
        /// Returns false unless a capture is active. Alt or Ctrl counts as held when its modifier
        /// bit is set or when the key itself is that modifier. Alt is tested first, so
        /// Ctrl+Alt+KanaMode commits as SYS:ALT_KANA. Without modifiers, OemBackslash commits
        /// nothing here, though the caller still swallows it.
        /// </summary>
        private bool TryCommitSystemInputSwitchCaptureFromUiCommandKey(Keys keyData)
        {
            if (!IsSystemInputSwitchCaptureActive())
            {
                return false;
            }

            Keys key = keyData & Keys.KeyCode;
            bool physicalAlt = (keyData & Keys.Alt) == Keys.Alt
                || key == Keys.Menu
                || key == Keys.LMenu
                || key == Keys.RMenu;
            bool physicalControl = (keyData & Keys.Control) == Keys.Control
                || key == Keys.ControlKey
                || key == Keys.LControlKey
                || key == Keys.RControlKey;

            bool altKana = physicalAlt && IsKanaImeUiCommandKey(keyData);
            if (altKana)
            {
                return CommitAnyActiveCaptureFromSystemInputSwitch("SYS:ALT_KANA");
            }

            bool ctrlKana = physicalControl && IsKanaImeUiCommandKey(keyData);
            if (ctrlKana)
            {
                return CommitAnyActiveCaptureFromSystemInputSwitch("SYS:CTRL_KANA");
            }

            if (!physicalAlt && !physicalControl)
            {
                if (key == Keys.KanaMode || key == Keys.HangulMode || (keyData & Keys.KeyCode) == Keys.KanaMode)
                {
                    return CommitAnyActiveCaptureFromSystemInputSwitch("SYS:JP_KANA_ROMAJI");
                }

                if (key == Keys.IMEAccept
                    || key == Keys.IMEModeChange
                    || key == Keys.Attn
                    || (keyData & Keys.KeyCode) == Keys.IMEAccept
                    || (keyData & Keys.KeyCode) == Keys.IMEModeChange
                    || ((int)(keyData & Keys.KeyCode) >= 0xF2 && (keyData & Keys.KeyCode) <= Keys.Attn))
                {
                    return CommitAnyActiveCaptureFromSystemInputSwitch("SYS:IME_MODECHANGE");
                }
            }

            return false;
        }

        /// <summary>
        /// Returning true marks the key as handled, so it never reaches the focused control. A
        /// capture key that fails to commit is still swallowed rather than passed on to the
        /// navigation check.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (IsKeyboardCleaningLockActiveForKeyboardInput())
            {
                return true;
            }

            if (this.IsSystemInputSwitchCaptureActive())
            {
                if (this.TryCommitSystemInputSwitchCaptureFromUiCommandKey(keyData))
                {
                    return true;
                }

                if (IsSystemInputSwitchCaptureUiKey(keyData))
                {
                    return true;
                }
            }

            if (IsBlockedMainFormUiNavigationKey(keyData))
            {
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Runs the same chain as ProcessCmdKey for keys that arrive through dialog key processing.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            if (IsKeyboardCleaningLockActiveForKeyboardInput())
            {
                return true;
            }

            if (this.IsSystemInputSwitchCaptureActive())
            {
                if (this.TryCommitSystemInputSwitchCaptureFromUiCommandKey(keyData))
                {
                    return true;
                }

                if (IsSystemInputSwitchCaptureUiKey(keyData))
                {
                    return true;
                }
            }

            if (IsBlockedMainFormUiNavigationKey(keyData))
            {
                return true;
            }

            return base.ProcessDialogKey(keyData);
        }
    }
}
