using System.Collections.Generic;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;

namespace BrivaNix;

sealed partial class SettingsForm : Form
{
    #region HidHide / ViGEm native interop

    /// <summary>
    /// Values match the native token information class numbering, so entries must not be renumbered
    /// or reordered.
    /// </summary>
    private enum TOKEN_INFORMATION_CLASS
    {
        TokenUser = 1,
        TokenGroups = 2,
        TokenPrivileges = 3,
        TokenOwner = 4,
        TokenPrimaryGroup = 5,
        TokenDefaultDacl = 6,
        TokenSource = 7,
        TokenType = 8,
        TokenImpersonationLevel = 9,
        TokenStatistics = 10,
        TokenRestrictedSids = 11,
        TokenSessionId = 12,
        TokenGroupsAndPrivileges = 13,
        TokenSessionReference = 14,
        TokenSandBoxInert = 15,
        TokenAuditPolicy = 16,
        TokenOrigin = 17,
        TokenElevationType = 18,
        TokenLinkedToken = 19,
        TokenElevation = 20
    }


    /// <summary>
    /// AutoAll selects every device; Keys names them individually when AutoAll is false.
    /// </summary>
    private sealed record HidHideSelection(bool AutoAll, List<string> Keys);
    #endregion

    /// <summary>
    /// UI-only: PreFilter for modal exclusive settings lock.
    /// Keeps passive dialogs visible, blocks ordinary input to
    /// the locked form and its sibling settings/dialog windows,
    /// and only tries to activate/focus the lock owner when the
    /// user clicks inside that locked flow.
    /// </summary>
    private sealed class ExclusiveSettingsMessageFilter : IMessageFilter
    {
        private readonly SettingsForm _owner;

        public ExclusiveSettingsMessageFilter(SettingsForm owner)
        {
            _owner = owner;
        }

        public bool PreFilterMessage(ref Message m)
        {
            try
            {
                // The filter stays installed while no lock is held, so this check keeps it inert
                // then and lets every message through.
                if (!_owner.HasExclusiveSettingsLock()) return false;
                if (!IsClientInputMessage(m.Msg)) return false;

                Control? c = null;
                // A handle that does not map to a managed control leaves c null, so form is null
                // and the owner decides whether unowned windows are blocked.
                try { c = Control.FromHandle(m.HWnd); } catch { }

                Form? form = c?.FindForm();
                if (!_owner.ShouldBlockFormForExclusiveLock(form)) return false;

                // Passive dialogs (MessageBox / Yes-No popup) must stay
                // visible and must NOT yank focus back to the locked
                // settings message or convert mouse movement/hovering
                // into an aggressive activation loop. Block the input
                // quietly; if the user clicks again elsewhere outside a
                // passive dialog, we can still try to bounce back into
                // the lock flow.
                if (IsPassiveExclusiveBlockedMessage(m.Msg))
                    return true;

                // Only active input reaches here; a failed activation still swallows the message
                // so the locked flow keeps exclusive input.
                try { _owner.TryActivateExclusiveSettingsChild(null); } catch { }
                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
