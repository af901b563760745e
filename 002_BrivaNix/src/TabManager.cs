/*
 * Wraps a WinForms TabControl so its leading fixed tabs stay in place while the free tabs after
 * them can be added, renamed, moved and closed, up to a cap. The tab headers are owner-drawn with
 * an enable checkbox and, on free tabs, a close box. Mouse clicks are hit-tested against the same
 * rectangles the drawing uses. Per-tab enabled state and a lock overlay are kept in two
 * dictionaries keyed by TabPage. BuildLayout and ApplyLayout save and restore the tab set, and
 * ApplyLayout batches its adds through layoutBatchDepth so that listeners get one TabsChanged at
 * the end. A floating "+" button on the parent control is kept beside the last tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace BrivaNix
{
    internal sealed class TabManager
    {
        /// <summary>
        /// The wrapped control; its TabPages collection is the single source of tab order, and
        /// every index below refers to it.
        /// </summary>
        private readonly TabControl tabControl;
        /// <summary>
        /// Number of leading tabs that cannot be closed, moved or moved past; clamped to at least 0
        /// in the constructor.
        /// </summary>
        private readonly int fixedTabCount;
        private readonly ContextMenuStrip contextMenu;
        private readonly ToolStripMenuItem menuAdd;
        private readonly ToolStripMenuItem menuRename;
        private readonly ToolStripMenuItem menuMoveLeft;
        private readonly ToolStripMenuItem menuMoveRight;
        private readonly ToolStripMenuItem menuDelete;
        /// <summary>
        /// Tab under the most recent right-click, read by the context menu handlers; null when the
        /// click hit the strip outside any tab.
        /// </summary>
        private TabPage contextTab;
        // Dictionary to track enabled/disabled state for each tab
        private readonly Dictionary<TabPage, bool> tabEnabled = new Dictionary<TabPage, bool>();

        /// <summary>
        /// One transparent Dock.Fill panel per page, shown while the tab is disabled; lying on top
        /// of the page's controls, it receives mouse input over the page so those controls cannot
        /// be clicked.
        /// </summary>
        private readonly Dictionary<TabPage, Panel> tabLockOverlays = new Dictionary<TabPage, Panel>();
        // Visual constants
        private const int BoxSize = 10;      // Size of checkbox and close box
        private const int Margin = 6;        // Padding from tab edges

        // Add button (+) hosted next to the tab strip
        private Button addButton;
        /// <summary>
        /// Records the add button's last applied position.
        /// </summary>
        private Point lastAddButtonLocation = new Point(int.MinValue, int.MinValue);

        /// <summary>
        /// The cap actually used everywhere is Math.Max(fixedTabCount, MaxTabCount), so a cap below
        /// the fixed count never removes fixed tabs.
        /// </summary>
        internal int MaxTabCount { get; set; } = 10;

        internal event EventHandler TabsChanged;
        internal event EventHandler<TabPageChangedEventArgs>? TabAdded;
        internal event EventHandler<TabPageChangedEventArgs>? TabRemoved;
        internal event EventHandler<TabMovedEventArgs>? TabMoved;

        internal Color EnabledTextColor { get; set; } = Color.White;
        internal Color DisabledTextColor { get; set; } = Color.DimGray;
        internal Color AccentColor { get; set; } = Color.Orange;
        /// <summary>
        /// Greater than zero while ApplyLayout runs; AddNewTab reads it to skip its own layout
        /// suspension and per-add notifications.
        /// </summary>
        private int layoutBatchDepth = 0;

        /// <summary>
        /// Throws on a null control. Existing pages are marked enabled and styled, owner drawing
        /// and fixed-size headers are switched on, and the context menu is built. Most of the
        /// layout-related control events are routed to UpdateAddButtonLocation.
        /// </summary>
        public TabManager(TabControl tabControl, int fixedTabCount)
        {
            this.tabControl = tabControl ?? throw new ArgumentNullException(nameof(tabControl));
            // Negative counts become 0, so every index comparison against fixedTabCount treats all
            // tabs as free.
            this.fixedTabCount = Math.Max(0, fixedTabCount);

            foreach (TabPage page in tabControl.TabPages)
            {
                // Pages present before construction start enabled, and each gets its overlay
                // created up front.
                tabEnabled[page] = true;
                ApplyEnabledVisual(page, true);
                page.BackColor = Color.Black;
                page.ForeColor = EnabledTextColor;
            }

            // Ensure strip background is black by default
            tabControl.BackColor = Color.Black;

            // Enable owner draw for custom visuals
            tabControl.DrawMode = TabDrawMode.OwnerDrawFixed;

            // Fixed size mode makes every header take its width from ItemSize, giving the 96-pixel
            // width that the checkbox, text and close box geometry in TabControl_DrawItem is laid
            // out for.
            tabControl.SizeMode = TabSizeMode.Fixed;
            // Keeps any taller height already set but never goes below 22, so the 10-pixel boxes
            // fit vertically.
            tabControl.ItemSize = new Size(96, Math.Max(22, tabControl.ItemSize.Height));
            tabControl.DrawItem += TabControl_DrawItem;
            tabControl.MouseDown += TabControl_MouseDown;

            // Create extra padding on tab headers to fit check box and close buttons
            tabControl.Padding = new Point(18, 4);

            // Reposition the add button when layout/location/handle state changes.
            tabControl.Resize += (s, e) => UpdateAddButtonLocation();
            tabControl.LocationChanged += (s, e) => UpdateAddButtonLocation();
            tabControl.SelectedIndexChanged += (s, e) => UpdateAddButtonLocation();
            tabControl.ControlAdded += (s, e) => UpdateAddButtonLocation();
            tabControl.ControlRemoved += (s, e) => UpdateAddButtonLocation();
            tabControl.ParentChanged += (s, e) => UpdateAddButtonLocation();
            tabControl.HandleCreated += (s, e) => UpdateAddButtonLocation();
            tabControl.VisibleChanged += (s, e) => UpdateAddButtonLocation();

            // The add button lives on the parent, not on the tab control, so it has to be removed
            // and disposed explicitly when the tab control goes away.
            tabControl.Disposed += (s, e) => RemoveAddButton();

            contextMenu = new ContextMenuStrip();
            // Add shares the button's click handler, so the same cap check and confirmation apply
            // from the menu.
            menuAdd = new ToolStripMenuItem(Strings.TabContextAdd);
            menuAdd.Click += AddButton_Click;
            menuRename = new ToolStripMenuItem(Strings.TabContextRename);
            menuRename.Click += (s, e) =>
            {
                if (contextTab != null)
                    RenameTab(contextTab);
            };
            menuMoveLeft = new ToolStripMenuItem(Strings.TabContextMoveLeft);
            menuMoveLeft.Click += (s, e) =>
            {
                if (contextTab != null)
                    MoveTab(contextTab, -1);
            };
            menuMoveRight = new ToolStripMenuItem(Strings.TabContextMoveRight);
            menuMoveRight.Click += (s, e) =>
            {
                if (contextTab != null)
                    MoveTab(contextTab, +1);
            };
            menuDelete = new ToolStripMenuItem(Strings.TabContextDelete);
            menuDelete.Click += (s, e) =>
            {
                // Deletion from the menu always asks for confirmation, as the close box does.
                if (contextTab != null)
                    CloseTab(contextTab, true);
            };
            contextMenu.Items.AddRange(new ToolStripItem[] { menuAdd, menuRename, menuMoveLeft, menuMoveRight, menuDelete });
        }

        /// <summary>
        /// Moves a free tab by delta positions, clamped so it never enters the fixed range or runs
        /// past the end; fixed tabs are ignored. Example with 2 fixed tabs and 5 in total: the tab
        /// at 4 with +1 gives 5, which is clamped to 4 and returns; the tab at 2 with -1 gives 1,
        /// which is clamped to 2 and also returns.
        /// </summary>
        private void MoveTab(TabPage page, int delta)
        {
            if (page == null) return;
            int oldIndex = tabControl.TabPages.IndexOf(page);
            // Also covers a page not in the control, since IndexOf returns -1.
            if (oldIndex < fixedTabCount) return;

            int newIndex = oldIndex + delta;
            if (newIndex < fixedTabCount) newIndex = fixedTabCount;
            if (newIndex >= tabControl.TabPages.Count) newIndex = tabControl.TabPages.Count - 1;
            if (newIndex == oldIndex) return;

            // newIndex was clamped against the count before removal, so after RemoveAt it is at
            // most the new count and Insert stays in range.
            tabControl.TabPages.RemoveAt(oldIndex);
            tabControl.TabPages.Insert(newIndex, page);
            // Reselects the page, because removing it from the collection can move the selection
            // elsewhere.
            tabControl.SelectedTab = page;
            TabMoved?.Invoke(this, new TabMovedEventArgs(page, oldIndex, newIndex));
            UpdateAddButtonLocation();
            tabControl.Invalidate();
            TabsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Snapshots each tab's title, whether it falls in the fixed range, and its enabled state,
        /// in current order; ApplyLayout accepts this array back.
        /// </summary>
        internal TabLayoutInfo[] BuildLayout()
        {
            int count = tabControl.TabPages.Count;
            TabLayoutInfo[] layout = new TabLayoutInfo[count];
            for (int i = 0; i < count; i++)
            {
                TabPage page = tabControl.TabPages[i];
                layout[i] = new TabLayoutInfo
                {
                    Title = page.Text,
                    IsFixed = i < fixedTabCount,
                    Enabled = IsTabEnabled(page)
                };
            }
            return layout;
        }

        /// <summary>
        /// Rebuilds the tabs from a saved layout. A null or empty layout trims the control down to
        /// the fixed tabs and resets the first two to their default titles, enabled. Otherwise it
        /// trims or adds tabs to reach the target count and then applies titles and enabled flags
        /// by position. The finally block restores layout and sends one TabsChanged even when the
        /// early return is taken.
        /// </summary>
        internal void ApplyLayout(TabLayoutInfo[]? layout)
        {
            // Raised before any AddNewTab call so those calls see an open batch and stay quiet.
            layoutBatchDepth++;
            tabControl.SuspendLayout();
            try
            {
                // Remove extra free tabs on profile switch.
                if (layout == null || layout.Length == 0)
                {
                    // Tabs are removed from the end, and their dictionary entries are dropped so
                    // the dictionaries do not keep removed pages.
                    while (tabControl.TabPages.Count > fixedTabCount)
                    {
                        TabPage last = tabControl.TabPages[tabControl.TabPages.Count - 1];
                        tabEnabled.Remove(last);
                        tabLockOverlays.Remove(last);
                        tabControl.TabPages.RemoveAt(tabControl.TabPages.Count - 1);
                    }

                    if (tabControl.TabPages.Count > 0)
                    {
                        tabControl.TabPages[0].Text = Strings.DefaultTab1Title;
                        ApplyEnabledVisual(tabControl.TabPages[0], true);
                        tabEnabled[tabControl.TabPages[0]] = true;
                    }
                    if (tabControl.TabPages.Count > 1)
                    {
                        tabControl.TabPages[1].Text = Strings.DefaultTab2Title;
                        ApplyEnabledVisual(tabControl.TabPages[1], true);
                        tabEnabled[tabControl.TabPages[1]] = true;
                    }
                    return;
                }

                // Target count is the layout length, no less than the fixed count and no more than
                // the effective cap. Example with 2 fixed, cap 10: a 12-entry layout gives min(12,
                // 10) = 10, and a 1-entry layout gives 2.
                int desiredCount = Math.Max(fixedTabCount, layout.Length);
                desiredCount = Math.Min(desiredCount, Math.Max(fixedTabCount, MaxTabCount));

                while (tabControl.TabPages.Count > desiredCount)
                {
                    TabPage last = tabControl.TabPages[tabControl.TabPages.Count - 1];
                    tabEnabled.Remove(last);
                    tabLockOverlays.Remove(last);
                    tabControl.TabPages.RemoveAt(tabControl.TabPages.Count - 1);
                }

                // Creates only the missing tabs. A blank or missing saved title falls back to the
                // base title plus the 1-based position, so index 4 gets the base title followed by
                // "5".
                for (int i = tabControl.TabPages.Count; i < desiredCount; i++)
                {
                    string title = (i < layout.Length && !string.IsNullOrWhiteSpace(layout[i].Title))
                        ? layout[i].Title
                        : Strings.NewTabBaseTitle + (i + 1).ToString();

                    // The target never exceeds the cap AddNewTab checks, so this always creates a
                    // new page rather than returning an existing one.
                    TabPage added = AddNewTab(title, select: false);
                    bool enabled = i < layout.Length ? layout[i].Enabled : true;
                    tabEnabled[added] = enabled;
                    ApplyEnabledVisual(added, enabled);
                }

                // Applies titles and flags to every position, fixed tabs included. A blank saved
                // title keeps the current text, and a position past the layout's end becomes
                // enabled.
                for (int i = 0; i < desiredCount && i < tabControl.TabPages.Count; i++)
                {
                    TabPage page = tabControl.TabPages[i];
                    string title = (i < layout.Length && !string.IsNullOrWhiteSpace(layout[i].Title))
                        ? layout[i].Title
                        : page.Text;
                    bool enabled = i < layout.Length ? layout[i].Enabled : true;
                    page.Text = title;
                    tabEnabled[page] = enabled;
                    ApplyEnabledVisual(page, enabled);
                }
            }
            finally
            {
                layoutBatchDepth--;
                // Performs the layout pass that the adds skipped, before the add button is placed
                // from the final tab rectangles.
                tabControl.ResumeLayout(true);
                UpdateAddButtonLocation();
                tabControl.Invalidate();
                TabsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A page with no entry counts as enabled.
        /// </summary>
        internal bool IsTabEnabled(TabPage page)
        {
            return tabEnabled.TryGetValue(page, out bool enabled) ? enabled : true;
        }

        /// <summary>
        /// Flips the flag and refreshes the overlay and header, but does not reposition the add
        /// button, since tab count and order are unchanged.
        /// </summary>
        private void ToggleTabEnabled(TabPage page)
        {
            bool newVal = !IsTabEnabled(page);
            tabEnabled[page] = newVal;
            ApplyEnabledVisual(page, newVal);
            tabControl.Invalidate();
            TabsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Creates the page's overlay on first use, or again if the old one was disposed. It then
        /// shows the overlay only when the tab is disabled and sets the page's text color to match.
        /// </summary>
        private void ApplyEnabledVisual(TabPage page, bool enabled)
        {
            
            
            Panel? overlay;
            if (!tabLockOverlays.TryGetValue(page, out overlay) || overlay == null || overlay.IsDisposed)
            {
                overlay = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.Transparent, 
                    Visible = false,
                    TabStop = false
                };
                
                overlay.MouseDown += (_, __) => { };
                overlay.MouseUp += (_, __) => { };
                overlay.Click += (_, __) => { };
                
                page.Controls.Add(overlay);
                // Puts the overlay above the page's other controls; the else branch repeats this
                // so controls added to the page later do not end up above it.
                overlay.BringToFront();
                tabLockOverlays[page] = overlay;
            }
            else
            {
                overlay.BringToFront();
            }

            overlay.Visible = !enabled;
            try
            {
                page.ForeColor = enabled ? EnabledTextColor : DisabledTextColor;
            }
            catch { }
        }

        /// <summary>
        /// Appends a free tab unless the effective cap is reached, in which case it creates nothing
        /// and returns the selected tab, or the last tab if none is selected. TabAdded fires in
        /// both batched and unbatched calls. Layout refresh and TabsChanged happen here only
        /// outside ApplyLayout.
        /// </summary>
        internal TabPage AddNewTab(string? initialTitle = null, bool select = true)
        {
            if (tabControl.TabPages.Count >= Math.Max(fixedTabCount, MaxTabCount))
                return tabControl.SelectedTab ?? tabControl.TabPages[tabControl.TabPages.Count - 1];

            // The default name numbers by position after the add, so with 3 tabs present the new
            // one is the base title followed by "4".
            string title = Strings.NewTabBaseTitle + (tabControl.TabPages.Count + 1).ToString();
            var page = new TabPage(string.IsNullOrWhiteSpace(initialTitle) ? title : initialTitle) { BackColor = Color.Black, ForeColor = EnabledTextColor };

            // Suspends layout only when no batch is open, so a nested call inside ApplyLayout does
            // not resume the outer suspension early.
            bool startedBatch = layoutBatchDepth <= 0;
            if (startedBatch) tabControl.SuspendLayout();
            try
            {
                tabControl.TabPages.Add(page);
                tabEnabled[page] = true;
                ApplyEnabledVisual(page, true);

                if (select) tabControl.SelectedTab = page;
                // Read back from the collection rather than assumed to be the last index.
                int addedIndex = tabControl.TabPages.IndexOf(page);
                TabAdded?.Invoke(this, new TabPageChangedEventArgs(page, addedIndex));
            }
            finally
            {
                if (startedBatch) tabControl.ResumeLayout(false);
            }

            if (layoutBatchDepth <= 0)
            {
                UpdateAddButtonLocation();
                tabControl.Invalidate();
                TabsChanged?.Invoke(this, EventArgs.Empty);
            }

            return page;
        }

        /// <summary>
        /// Handles both the "+" button and the Add menu item. At the cap it shows an information
        /// box naming the limit and returns; otherwise a new tab is added and selected only if the
        /// user answers Yes.
        /// </summary>
        private void AddButton_Click(object sender, EventArgs e)
        {
            if (tabControl.TabPages.Count >= Math.Max(fixedTabCount, MaxTabCount))
            {
                MessageBox.Show(string.Format(Strings.TabMaxCountReachedMessage, Math.Max(fixedTabCount, MaxTabCount)), Strings.TabAddConfirmTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(Strings.TabAddConfirmMessage, Strings.TabAddConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                AddNewTab();
            }
        }

        /// <summary>
        /// Paints one header: background, enable checkbox, title, accent underline on the selected
        /// tab, close box on free tabs, then a one-pixel border. The checkbox and close box come
        /// from the same helpers the mouse handler uses.
        /// </summary>
        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            var tc = tabControl;
            TabPage page = tc.TabPages[e.Index];
            Rectangle tabRect = e.Bounds;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

            using (var bg = new SolidBrush(selected ? Color.FromArgb(35, 65, 110) : Color.Black))
                e.Graphics.FillRectangle(bg, tabRect);

            Font font = e.Font ?? tc.Font ?? SystemFonts.DefaultFont;
            bool tabEnabled = IsTabEnabled(page);

            Rectangle checkboxRect = GetCheckBoxRect(tabRect);
            using (var pen = new Pen(Color.Gray, 1))
            {
                e.Graphics.DrawRectangle(pen, checkboxRect);
                if (tabEnabled)
                {
                    // Two gray segments from the left, down to a low point and up to the right,
                    // form a check mark inside the 10-pixel box; a disabled tab shows the empty
                    // box.
                    e.Graphics.DrawLine(pen, checkboxRect.Left + 2, checkboxRect.Top + 5, checkboxRect.Left + 4, checkboxRect.Bottom - 3);
                    e.Graphics.DrawLine(pen, checkboxRect.Left + 4, checkboxRect.Bottom - 3, checkboxRect.Right - 2, checkboxRect.Top + 2);
                }
            }

            int textLeft = checkboxRect.Right + 4;
            // Reserves room for the close box on free tabs. With a 96-wide tab at x 0, text runs
            // from 20 (6 margin, 10 box, 4 gap) to 96 - 22 = 74, and the close box starts at 96 -
            // 10 - 6 = 80.
            int closeBoxAllowance = (e.Index >= fixedTabCount) ? 22 : 6;

            Rectangle textRect = new Rectangle(
                textLeft,
                tabRect.Top + 1,
                Math.Max(0, tabRect.Right - closeBoxAllowance - textLeft),
                Math.Max(0, tabRect.Height - 2));

            // NoPrefix keeps '&' in user titles literal, and EndEllipsis truncates long titles to
            // the space left.
            TextRenderer.DrawText(
                e.Graphics,
                page.Text,
                font,
                textRect,
                tabEnabled ? EnabledTextColor : DisabledTextColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);

            if (selected)
            {
                using var pen = new Pen(AccentColor, 2);
                e.Graphics.DrawLine(pen, tabRect.Left + 2, tabRect.Bottom - 2, tabRect.Right - 2, tabRect.Bottom - 2);
            }

            if (e.Index >= fixedTabCount)
            {
                Rectangle closeRect = GetCloseButtonRect(tabRect);
                using var closePen = new Pen(Color.Gray, 1);
                e.Graphics.DrawRectangle(closePen, closeRect);
                e.Graphics.DrawLine(closePen, closeRect.Left + 2, closeRect.Top + 2, closeRect.Right - 2, closeRect.Bottom - 2);
                e.Graphics.DrawLine(closePen, closeRect.Left + 2, closeRect.Bottom - 2, closeRect.Right - 2, closeRect.Top + 2);
            }

            using (var borderPen = new Pen(selected ? Color.FromArgb(90, 140, 200) : Color.FromArgb(70, 70, 70), 1))
            {
                e.Graphics.DrawRectangle(borderPen, tabRect.X, tabRect.Y, tabRect.Width - 1, tabRect.Height - 1);
            }
        }

        /// <summary>
        /// Left clicks are hit-tested in priority order: checkbox, then close box on free tabs
        /// only, then double-click to rename. A right click records the tab under the cursor,
        /// enables the menu items that apply to it, and shows the menu.
        /// </summary>
        private void TabControl_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int idx = GetTabIndexAt(e.Location);
                if (idx >= 0)
                {
                    Rectangle tabBounds = tabControl.GetTabRect(idx);
                    TabPage page = tabControl.TabPages[idx];

                    Rectangle checkboxRect = GetCheckBoxRect(tabBounds);
                    if (checkboxRect.Contains(e.Location))
                    {
                        ToggleTabEnabled(page);
                        return;
                    }

                    // Fixed tabs have no close box drawn, so their right edge is not treated as
                    // one.
                    if (idx >= fixedTabCount)
                    {
                        Rectangle closeRect = GetCloseButtonRect(tabBounds);
                        if (closeRect.Contains(e.Location))
                        {
                            CloseTab(page, confirm: true);
                            return;
                        }
                    }

                    // Clicks counts consecutive presses, so the second press of a double-click on
                    // the header opens the rename prompt.
                    if (e.Clicks >= 2)
                    {
                        RenameTab(page);
                        return;
                    }
                }
            }

            if (e.Button == MouseButtons.Right)
            {
                int idx = GetTabIndexAt(e.Location);
                contextTab = idx >= 0 ? tabControl.TabPages[idx] : null;
                menuRename.Enabled = contextTab != null;
                int actualIndex = contextTab != null ? tabControl.TabPages.IndexOf(contextTab) : -1;
                bool isFreePage = actualIndex >= fixedTabCount;
                menuDelete.Enabled = contextTab != null && isFreePage;
                // Move Left needs a free tab to its left; at index fixedTabCount the move would be
                // clamped back and do nothing.
                menuMoveLeft.Enabled = contextTab != null && isFreePage && actualIndex > fixedTabCount;
                // Move Right needs a tab after this one.
                menuMoveRight.Enabled = contextTab != null && isFreePage && actualIndex >= fixedTabCount && actualIndex < tabControl.TabPages.Count - 1;
                contextMenu.Show(tabControl, e.Location);
            }
        }

        private void TabControl_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                if (tabControl == null || tabControl.IsDisposed) return;

                int stripHeight = 0;
                if (tabControl.TabCount > 0)
                {
                    for (int i = 0; i < tabControl.TabCount; i++)
                    {
                        Rectangle r = tabControl.GetTabRect(i);
                        if (r.Bottom > stripHeight) stripHeight = r.Bottom;
                    }
                }
                if (stripHeight <= 0)
                {
                    stripHeight = tabControl.ItemSize.Height + 6;
                }

                // Ensure the strip background is black by painting everything except the tab rectangles
                using (var fill = new SolidBrush(Color.Black))
                using (Region outer = new Region(new Rectangle(0, 0, tabControl.Width, stripHeight)))
                {
                    // Exclude tab rectangles so we don't overdraw the tabs
                    for (int i = 0; i < tabControl.TabCount; i++)
                    {
                        Rectangle r = tabControl.GetTabRect(i);
                        outer.Exclude(r);
                    }
                    e.Graphics.FillRegion(fill, outer);

                    // Draw a border around the whole control
                    using (var pen = new Pen(Color.White, 1))
                    {
                        e.Graphics.DrawRectangle(pen, 0, 0, tabControl.Width - 1, tabControl.Height - 1);
                    }

                }
            }
            catch { }
        }
        /// <summary>
        /// Creates the "+" button once, on the tab control's parent or else its form. If neither
        /// exists yet it does nothing, and a later call (for example after ParentChanged) tries
        /// again.
        /// </summary>
        private void EnsureAddButton()
        {
            if (addButton != null) return;

            Control? host = tabControl.Parent ?? tabControl.FindForm();
            if (host == null) return;

            addButton = new Button
            {
                Text = "＋",
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                AutoSize = false,
                Width = 22,
                Height = 18,
                BackColor = Color.Black,
                ForeColor = Color.Gainsboro,
                Font = new Font(SystemFonts.DefaultFont.FontFamily, 9F, FontStyle.Bold)
            };
            addButton.FlatAppearance.BorderSize = 1;
            addButton.FlatAppearance.BorderColor = Color.Gray;
            addButton.FlatAppearance.MouseDownBackColor = Color.DimGray;
            addButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(40, 40, 40);
            addButton.Click += AddButton_Click;
            host.Controls.Add(addButton);
            addButton.BringToFront();
        }

        /// <summary>
        /// Detaches and disposes the button so EnsureAddButton can create a fresh one later.
        /// </summary>
        private void RemoveAddButton()
        {
            if (addButton == null) return;
            var parent = addButton.Parent;
            if (parent != null)
                parent.Controls.Remove(addButton);
            addButton.Dispose();
            addButton = null;
        }

        /// <summary>
        /// Places the "+" button 6 pixels right of the last tab header and vertically centred on
        /// it. The point is converted through screen coordinates into the parent's space, then kept
        /// inside the parent with a 2-pixel right margin. The button is hidden when the handle is
        /// not created yet or there are no tabs. Its visibility follows the tab control's, and it
        /// is disabled and dimmed at the cap.
        /// </summary>
        private void UpdateAddButtonLocation()
        {
            if (!tabControl.IsHandleCreated)
            {
                if (addButton != null) addButton.Visible = false;
                return;
            }

            if (tabControl.TabPages.Count == 0)
            {
                if (addButton != null) addButton.Visible = false;
                return;
            }

            EnsureAddButton();
            if (addButton == null || addButton.Parent == null) return;

            Rectangle lastTab = tabControl.GetTabRect(tabControl.TabPages.Count - 1);
            int x = lastTab.Right + 6;
            // Example: a 22-high header at top 2 with the 18-high button gives y = 2 + (22 - 18) /
            // 2 = 4.
            int y = lastTab.Top + (lastTab.Height - addButton.Height) / 2;
            var strip = new Point(x, y);
            var screen = tabControl.PointToScreen(strip);
            Point local = addButton.Parent.PointToClient(screen);
            var bounds = addButton.Parent.ClientRectangle;
            // The right clamp runs before the left clamp, so if the parent is narrower than the
            // button, x ends at 0.
            if (local.X + addButton.Width > bounds.Right - 2)
                local.X = bounds.Right - addButton.Width - 2;
            if (local.X < 0) local.X = 0;

            if (addButton.Location != local)
            {
                addButton.Location = local;
                lastAddButtonLocation = local;
            }
            else if (lastAddButtonLocation != local)
            {
                lastAddButtonLocation = local;
            }

            bool shouldShow = tabControl.Visible;
            if (addButton.Visible != shouldShow)
                addButton.Visible = shouldShow;

            bool shouldEnable = tabControl.TabPages.Count < Math.Max(fixedTabCount, MaxTabCount);
            if (addButton.Enabled != shouldEnable)
                addButton.Enabled = shouldEnable;
            Color desiredFore = shouldEnable ? Color.Gainsboro : Color.DimGray;
            if (addButton.ForeColor != desiredFore)
                addButton.ForeColor = desiredFore;

            // Keeps the button above siblings on the parent that could otherwise cover it.
            addButton.BringToFront();
        }

        /// <summary>
        /// The checkbox is 10 pixels square, inset 6 from the tab's left edge and vertically
        /// centred. The draw and hit-test code both call this, so the clickable area matches the
        /// drawn box.
        /// </summary>
        private Rectangle GetCheckBoxRect(Rectangle tabBounds)
        {
            int size = BoxSize;
            int x = tabBounds.Left + Margin;
            int y = tabBounds.Top + (tabBounds.Height - size) / 2;
            return new Rectangle(x, y, size, size);
        }

        /// <summary>
        /// Mirror of the checkbox rectangle, inset 6 from the tab's right edge.
        /// </summary>
        private Rectangle GetCloseButtonRect(Rectangle tabBounds)
        {
            int size = BoxSize;
            int x = tabBounds.Right - size - Margin;
            int y = tabBounds.Top + (tabBounds.Height - size) / 2;
            return new Rectangle(x, y, size, size);
        }

        /// <summary>
        /// Linear search over header rectangles; returns -1 for points on the strip outside every
        /// tab.
        /// </summary>
        private int GetTabIndexAt(Point location)
        {
            for (int i = 0; i < tabControl.TabPages.Count; i++)
            {
                var r = tabControl.GetTabRect(i);
                if (r.Contains(location))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Refuses fixed tabs with an information box, and ignores pages no longer in the control.
        /// When confirm is set, it removes the tab only on Yes. TabRemoved carries the index the
        /// page had before removal.
        /// </summary>
        private void CloseTab(TabPage page, bool confirm)
        {
            int index = tabControl.TabPages.IndexOf(page);
            if (index < 0) return;
            if (index < fixedTabCount)
            {
                MessageBox.Show(Strings.TabCannotDeleteFixedMessage, Strings.TabDeleteConfirmTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (confirm)
            {
                if (MessageBox.Show(Strings.TabDeleteConfirmMessage, Strings.TabDeleteConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
            }

            tabEnabled.Remove(page);
            tabControl.TabPages.Remove(page);
            TabRemoved?.Invoke(this, new TabPageChangedEventArgs(page, index));
            UpdateAddButtonLocation();
            tabControl.Invalidate();
            TabsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows a modal prompt owned by the tab control's form. Enter and Escape map to OK and
        /// Cancel through AcceptButton and CancelButton. The title is changed only on OK with
        /// non-blank trimmed text.
        /// </summary>
        private void RenameTab(TabPage page)
        {
            using (Form prompt = new Form())
            {
                prompt.Text = Strings.TabContextRename;
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.ClientSize = new Size(300, 110);
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                prompt.ShowInTaskbar = false;

                Label lbl = new Label() { Text = Strings.TabContextRename, AutoSize = true, Location = new Point(12, 15) };
                TextBox txt = new TextBox() { Text = page.Text, Location = new Point(12, 40), Width = 270 };
                Button ok = new Button() { Text = Strings.HudSettingsOk, DialogResult = DialogResult.OK, Location = new Point(126, 75), Size = new Size(75, 23) };
                Button cancel = new Button() { Text = Strings.HudSettingsCancel, DialogResult = DialogResult.Cancel, Location = new Point(207, 75), Size = new Size(75, 23) };
                prompt.Controls.Add(lbl); prompt.Controls.Add(txt); prompt.Controls.Add(ok); prompt.Controls.Add(cancel);
                prompt.AcceptButton = ok; prompt.CancelButton = cancel;

                var owner = tabControl.FindForm();
                if (prompt.ShowDialog(owner) == DialogResult.OK)
                {
                    var newName = txt.Text.Trim();
                    if (!string.IsNullOrEmpty(newName))
                    {
                        page.Text = newName;
                        tabControl.Invalidate();
                        TabsChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Reloads the context menu captions from Strings, for use after the UI language changes;
        /// tab titles are not touched.
        /// </summary>
        internal void UpdateLocalizationTexts()
        {
            if (menuAdd != null) menuAdd.Text = Strings.TabContextAdd;
            if (menuRename != null) menuRename.Text = Strings.TabContextRename;
            if (menuMoveLeft != null) menuMoveLeft.Text = Strings.TabContextMoveLeft;
            if (menuMoveRight != null) menuMoveRight.Text = Strings.TabContextMoveRight;
            if (menuDelete != null) menuDelete.Text = Strings.TabContextDelete;
        }

        /// <summary>
        /// Carries the affected page and its index: the position after insertion for TabAdded and
        /// the position it held before removal for TabRemoved.
        /// </summary>
        internal sealed class TabPageChangedEventArgs : EventArgs
        {
            public TabPage Page { get; }
            public int Index { get; }

            public TabPageChangedEventArgs(TabPage page, int index)
            {
                Page = page;
                Index = index;
            }
        }

        /// <summary>
        /// Indices are positions in TabPages before and after the move, both at or beyond the fixed
        /// count.
        /// </summary>
        internal sealed class TabMovedEventArgs : EventArgs
        {
            public TabPage Page { get; }
            public int OldIndex { get; }
            public int NewIndex { get; }

            public TabMovedEventArgs(TabPage page, int oldIndex, int newIndex)
            {
                Page = page;
                OldIndex = oldIndex;
                NewIndex = newIndex;
            }
        }
    }
}
