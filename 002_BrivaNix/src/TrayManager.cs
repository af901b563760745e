using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix.TrayApp
{
    /// <summary>
    /// The notification-area icon of the main window and its menu (Show / Hide / Settings / About /
    /// Exit). A minimize goes to the tray when the settings say so, and a start hidden in the tray
    /// happens on the first Shown.
    /// </summary>
    internal sealed class TrayManager : IDisposable
    {
        /// <summary>
        /// The settings flag is read on every minimize, so a change to it applies without
        /// rebuilding the tray.
        /// </summary>
        private readonly Form _form;
        private readonly Func<bool> _minimizeToTray;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu;
        private readonly ToolStripMenuItem _itemShow;
        private readonly ToolStripMenuItem _itemHide;
        private readonly ToolStripMenuItem _itemSettings;
        private readonly ToolStripMenuItem _itemAbout;
        private readonly ToolStripMenuItem _itemExit;
        private bool _startHidden;
        private bool _balloonShown;

        public TrayManager(Form form, Func<bool> minimizeToTray, Action showSettings, Action showAbout, bool startHidden)
        {
            _form = form;
            _minimizeToTray = minimizeToTray;
            _startHidden = startHidden;

            _itemShow = new ToolStripMenuItem(Strings.TrayMenuShow, null, (_, __) => ShowFromTray());
            _itemHide = new ToolStripMenuItem(Strings.TrayMenuHide, null, (_, __) => HideToTray());
            // Settings, About and Exit bring the window back first, so the dialog or the close
            // starts from a visible form.
            _itemSettings = new ToolStripMenuItem(Strings.TrayMenuSettings, null, (_, __) => { ShowFromTray(); showSettings?.Invoke(); });
            _itemAbout = new ToolStripMenuItem(Strings.TrayMenuAbout, null, (_, __) => { ShowFromTray(); showAbout?.Invoke(); });
            _itemExit = new ToolStripMenuItem(Strings.TrayMenuExit, null, (_, __) => { ShowFromTray(); _form.Close(); });

            _menu = new ContextMenuStrip();
            _menu.Items.AddRange(new ToolStripItem[] { _itemShow, _itemHide, new ToolStripSeparator(), _itemSettings, _itemAbout, new ToolStripSeparator(), _itemExit });

            _notifyIcon = new NotifyIcon
            {
                Icon = form.Icon ?? SystemIcons.Application,
                Text = Strings.TrayBalloonTitle,
                ContextMenuStrip = _menu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (_, __) => ShowFromTray();

            _form.Resize += Form_Resize;
            _form.Shown += Form_Shown;
        }

        /// <summary>
        /// Re-reads every caption from Strings; the items and their click handlers stay as they
        /// are.
        /// </summary>
        public void UpdateMenuTexts()
        {
            _itemShow.Text = Strings.TrayMenuShow;
            _itemHide.Text = Strings.TrayMenuHide;
            _itemSettings.Text = Strings.TrayMenuSettings;
            _itemAbout.Text = Strings.TrayMenuAbout;
            _itemExit.Text = Strings.TrayMenuExit;
            _notifyIcon.Text = Strings.TrayBalloonTitle;
        }

        public void ShowFromTray()
        {
            if (_form.IsDisposed)
                return;
            // If the window is brought up from the tray before its first Shown, this keeps
            // Form_Shown from hiding it again.
            _startHidden = false;
            _form.Opacity = 1d;
            _form.ShowInTaskbar = true;
            _form.Show();
            // Show alone leaves a minimized window minimized, so the state is restored after it.
            if (_form.WindowState == FormWindowState.Minimized)
                _form.WindowState = FormWindowState.Normal;
            _form.Activate();
        }

        private void HideToTray()
        {
            if (_form.IsDisposed)
                return;
            _form.ShowInTaskbar = false;
            _form.Hide();
        }

        private void Form_Shown(object sender, EventArgs e)
        {
            if (_startHidden)
                HideToTray();
        }

        private void Form_Resize(object sender, EventArgs e)
        {
            if (_form.WindowState != FormWindowState.Minimized || !_minimizeToTray())
                return;
            HideToTray();
            // The hint that the window went to the tray is shown once per run.
            if (!_balloonShown)
            {
                _balloonShown = true;
                // The tip asks for 3000 ms.
                _notifyIcon.ShowBalloonTip(3000, Strings.TrayBalloonTitle, Strings.TrayBalloonMinimized, ToolTipIcon.Info);
            }
        }

        public void Dispose()
        {
            _form.Resize -= Form_Resize;
            _form.Shown -= Form_Shown;
            // Hidden before Dispose so the icon leaves the notification area at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _menu.Dispose();
        }
    }
}
