/*
 * A Windows Forms dialog part that sets up list-view interop, holds the controls and working state
 * for per-controller settings, and provides two diagnostic helpers for logging. The static helpers
 * call user32 through SendMessage, InvalidateRect and UpdateWindow on the list's native handle.
 * They first apply what they can through managed properties and only send native messages once a
 * handle exists. The logging helpers read the current selection and list state, and each wraps its
 * work in try/catch so that a failure while describing state cannot throw further.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using BrivaNix.Controllers;

namespace BrivaNix
{
    internal sealed partial class HidHideTargetMultiSelectDialog : Form
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);

        [DllImport("user32.dll")]
        private static extern bool UpdateWindow(IntPtr hWnd);

        // ListView messages/styles
        private const int LVM_FIRST = 0x1000;
        /// <summary>
        /// Evaluates to 0x1000 + 54 = 0x1036; it is sent with a mask so that only the listed
        /// extended-style bits change.
        /// </summary>
        private const int LVM_SETEXTENDEDLISTVIEWSTYLE = LVM_FIRST + 54;

        private const int LVS_EX_TRACKSELECT = 0x00000008;
        private const int LVS_EX_ONECLICKACTIVATE = 0x00000040;
        private const int LVS_EX_TWOCLICKACTIVATE = 0x00000080;
        private const int LVS_EX_LABELTIP = 0x00004000;
        private const int LVS_EX_INFOTIP = 0x00000400;
        private const int LVS_EX_UNDERLINEHOT = 0x00000800;
        private const int LVS_EX_UNDERLINECOLD = 0x00001000;

        /// <summary>
        /// Evaluates to 0x1000 + 31 = 0x101F and returns the handle of the list's column header
        /// control.
        /// </summary>
        private const int LVM_GETHEADER = LVM_FIRST + 31;
        private const int WM_ERASEBKGND = 0x0014;
        private const int WM_PAINT = 0x000F;
        private readonly Func<IReadOnlyList<ControllerDeviceOption>> _getConnected;
        private readonly Func<string> _getLastInput;
        private readonly Func<string> _getLastXInput;
        private readonly Func<string, int?> _getVirtualSlot;
        private readonly Func<IReadOnlyList<string>>? _getPressedControllerSnapshot;
        private readonly string _outputType;
        private readonly Label _lblHint;
        private readonly ListView _list;

        private readonly Button _btnOk;
        private readonly Button _btnCancel;
        private readonly Button _btnAdd;
        private readonly Button _btnDelete;
        private readonly Button _btnResetSelected;

        // Right column: toggle
        private readonly CheckBox _chkKillAll;
        private readonly CheckBox _chkPassthrough;
        private readonly Button _btnPassthroughMap;
        private readonly CheckBox _chkDisableTriggerPressure;

        // Analog
        private readonly Label _lblAnalogHeader;
        private readonly Label _lblL;
        private readonly CheckBox _chkLV;
        private readonly CheckBox _chkLH;
        private readonly Label _lblR;
        private readonly CheckBox _chkRV;
        private readonly CheckBox _chkRH;
        private readonly CheckBox _chkSwapSticks;
        private readonly CheckBox _chkCameraMode;
        private readonly Label _lblCameraShortcut;
        private readonly TextBox _txtCameraShortcut;
        private readonly CheckBox _chkCameraToast;
        private readonly Label _lblCameraHelp;
        private readonly ToolTip _toolTip;

        // Camera-Zeile der Stick-Matrix
        private readonly Label _lblCamL;
        private readonly CheckBox _chkCamLV;
        private readonly CheckBox _chkCamLH;
        private readonly Label _lblCamR;
        private readonly CheckBox _chkCamRV;
        private readonly CheckBox _chkCamRH;

        // Deadzone
        private readonly Label _lblDeadzoneHeader;

        private readonly Label _lblDzL;
        private readonly NumericUpDown _numDzL;
        private readonly Label _lblDzR;
        private readonly NumericUpDown _numDzR;
        private readonly Label _lblDzLT;
        private readonly NumericUpDown _numDzLT;
        private readonly Label _lblDzRT;
        private readonly NumericUpDown _numDzRT;
        private bool _suppressEvents;

        private string? _currentKey;

        // State icon
        private bool _mouseDownOnStateIcon;
        private bool _keyboardToggle;

        private bool _camShortcutCapturing;
        private GlobalKeyboardHook? _camKeyHook;
        private GlobalMouseHook? _camMouseHook;
        private System.Windows.Forms.Timer? _camPollTimer;
        private bool _cloakDesiredOn;

        private bool _x360HasXboxConnected;
        private readonly Label _lblXInputPriorityWarning;

        private readonly Label _lblCloakPill;
        private readonly Label _lblRule;

        private readonly Panel _hdrPanel;
        private readonly Label _hdrCol0;
        private readonly Label _hdrCol1;
        private readonly Panel _hdrDivider;
        private readonly Label _lblSelected;

        // Column fit
        private bool _inFitColumns = false;
        private bool _userEdited = false;
        /// <summary>
        /// An interval of 16 ms gives 1000 / 16 = 62.5 ticks per second when the timer runs.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 16 }; // ~60 fps

        private readonly Dictionary<string, ControllerPerDeviceSettings> _deviceSettings;
        private readonly MainSettings _workingSettings;
        private readonly bool _noDiskIO;

        /// <summary>
        /// Returns the same dictionary instance as _deviceSettings, so later edits to that field
        /// are visible through this property.
        /// </summary>
        public IReadOnlyDictionary<string, ControllerPerDeviceSettings> UpdatedDeviceSettings => _deviceSettings;

        /// <summary>
        /// Turns off hot tracking, hover selection, tooltips and single-click activation, first
        /// through managed properties and then through native extended styles.
        /// </summary>
        private static void DisableListViewHoverStuff(ListView lv)
        {
            try
            {
                // A null or disposed list is ignored silently instead of throwing.
                if (lv == null || lv.IsDisposed)
                    return;

                lv.ShowItemToolTips = false;
                lv.HotTracking = false;
                lv.HoverSelection = false;
                lv.Activation = ItemActivation.Standard;

                // Without a native handle, only the managed properties are stored and the
                // extended-style message is skipped.
                if (!lv.IsHandleCreated)
                    return;

                // The bits combine to 0x5CC8: 0x8 | 0x40 | 0x80 | 0x400 | 0x800 | 0x1000 | 0x4000.
                int mask = LVS_EX_TRACKSELECT | LVS_EX_ONECLICKACTIVATE | LVS_EX_TWOCLICKACTIVATE
                           | LVS_EX_LABELTIP | LVS_EX_INFOTIP | LVS_EX_UNDERLINEHOT | LVS_EX_UNDERLINECOLD;
                // wParam is the mask of styles to change and lParam is their new values, so
                // passing zero clears exactly these bits and leaves other extended styles such as
                // checkboxes untouched.
                SendMessage(lv.Handle, LVM_SETEXTENDEDLISTVIEWSTYLE, (IntPtr)mask, IntPtr.Zero);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Repaints the header control first, then the whole list including its children, so that
        /// header visuals update right away instead of on the next paint cycle.
        /// </summary>
        private static void ForceHeaderRepaint(ListView lv)
        {
            try
            {
                if (lv == null || lv.IsDisposed)
                    return;
                if (!lv.IsHandleCreated)
                    return;

                // A zero result means there is no header window, in which case only the list
                // itself is repainted.
                IntPtr header = SendMessage(lv.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
                if (header != IntPtr.Zero)
                {
                    // Passing a null rectangle invalidates the whole header, and true erases its
                    // background before repainting; UpdateWindow then paints it synchronously.
                    InvalidateRect(header, IntPtr.Zero, true);
                    UpdateWindow(header);
                }

                // Invalidate(true) also marks child controls dirty, and Update processes the
                // pending paint at once.
                lv.Invalidate(true);
                lv.Update();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes one error line containing the phase label, output type, current key (empty when
        /// null), the joined SelectedKeys (or "&lt;null&gt;"), the exception type, its message, and
        /// the stack trace on the following line.
        /// </summary>
        private void LogHidHideCrashTrace(string phase, Exception ex)
        {
            try
            {
                string selected = SelectedKeys == null ? "<null>" : string.Join(",", SelectedKeys);
                AppLogger.Error($"[HIDHIDE_CRASH_TRACE] phase={phase} outputType={_outputType} currentKey={_currentKey ?? ""} selectedKeys={selected} :: {ex.GetType().Name} {ex.Message}\n{ex.StackTrace}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a one-line summary such as "state: outputType=X checked=2 selected=Pad" for log
        /// entries.
        /// </summary>
        private string AuditSnapshot()
        {
            try
            {
                int checkedCount = 0;
                try
                {
                    // Cast is needed because the item collection is non-generic; a null list or a
                    // failed enumeration counts as 0.
                    checkedCount = _list == null
                        ? 0
                        : _list.Items.Cast<ListViewItem>().Count(x => x != null && x.Checked);
                }
                catch
                {
                    checkedCount = 0;
                }

                string selected = "-";
                try
                {
                    // A name is reported only when exactly one item is selected; zero or several
                    // selections leave "-".
                    if (_list != null && _list.SelectedItems.Count == 1)
                        selected = _list.SelectedItems[0].Text ?? "-";
                }
                catch
                {
                    selected = "-";
                }

                return $"state: outputType={_outputType} checked={checkedCount} selected={selected}";
            }
            catch
            {
                // Fallback used if formatting the full snapshot fails; it keeps only the output
                // type.
                return "state: outputType=" + _outputType + " (snapshot failed)";
            }
        }
    }
}
