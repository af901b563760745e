/*
 * Lays out twelve button-row groups in two columns of six inside a black, non-scrolling panel on a
 * tab page, and lays them out again when sizes change. BuildViewTab creates the panel and the
 * rows, and ComputeButtonRowGroupWidth derives each group's width from the first usable width that
 * ResolveButtonRowsContentWidth finds. ReflowButtonRowsPanel then positions the groups and,
 * through ApplyMappingControlsInnerLayout, the controls inside them. Reflow can run for one tab or
 * for every page of tabMain. The per-tab path finds the rows through the page's Tag and the panel
 * by name, so it does nothing unless both are present.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.ComponentModel.Design;
using NAudio.CoreAudioApi;
using System.IO.Compression;
using Nefarius.ViGEm.Client.Targets; 
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using Microsoft.Win32;
using NAudio.CoreAudioApi.Interfaces;
using System.Windows.Forms.Design;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The rows array needs at least twelve slots. Indices 0–5 form the left column and 6–11
        /// the right. Each group is created at Point.Empty and is given its real position by the
        /// reflow further down.
        /// </summary>
        private void BuildViewTab(TabPage tab, ButtonRow[] rows)
        {
            tab.SuspendLayout();
            tab.Controls.Clear();

            Panel panelRows = new Panel
            {
                Name = ButtonRowsPanelName,
                Dock = DockStyle.Fill,
                AutoScroll = false,
                BackColor = Color.Black
            };

            // SizeChanged reflows with the captured rows array. HandleCreated queues a reflow that
            // looks the rows up through the tab's Tag, so it only acts if the Tag holds them.
            panelRows.SizeChanged += (_, __) => ReflowButtonRowsPanel(panelRows, rows);
            panelRows.HandleCreated += (_, __) => BeginInvokeReflowTabButtonRows(tab);

            // Layout stays suspended while the twelve groups are added. The final
            // tab.ResumeLayout(true) then runs one pending layout pass instead of one per added
            // control.
            panelRows.SuspendLayout();
            tab.Controls.Add(panelRows);

            // This width is only an estimate, since the panel may not be sized yet. Every later
            // reflow recomputes it.
            int groupWidth = ComputeButtonRowGroupWidth(tab, panelRows);

            for (int i = 0; i < 6; i++)
            {
                int left = i;
                int right = i + 6;

                // The left row i gets number i+1 (1–6) and the right row gets i+7 (7–12), so
                // numbering runs down the left column and then down the right.
                rows[left] = CreateButtonRow(left + 1, Point.Empty, groupWidth);
                panelRows.Controls.Add(rows[left].Group);

                rows[right] = CreateButtonRow(right + 1, Point.Empty, groupWidth);
                panelRows.Controls.Add(rows[right].Group);
            }

            ReflowButtonRowsPanel(panelRows, rows);

            panelRows.ResumeLayout(false);
            tab.ResumeLayout(true);
        }

        /// <summary>
        /// Returns the first width above 300 from this chain: panel client width, tab client width,
        /// parent TabControl display width, tabMain display width, tabMain client width, and form
        /// client width minus 4. Anything smaller counts as not laid out yet. Each probe is wrapped
        /// in its own try/catch, so an exception just falls through to the next source.
        /// </summary>
        private int ResolveButtonRowsContentWidth(TabPage tab, Panel panelRows)
        {
            int width = 0;

            try
            {
                if (panelRows != null && panelRows.ClientSize.Width > 300)
                    width = panelRows.ClientSize.Width;
            }
            catch
            {
            }

            try
            {
                if (width <= 300 && tab != null && tab.ClientSize.Width > 300)
                    width = tab.ClientSize.Width;
            }
            catch
            {
            }

            try
            {
                if (width <= 300)
                {
                    TabControl owner = tab?.Parent as TabControl;

                    if (owner != null && owner.DisplayRectangle.Width > 300)
                        width = owner.DisplayRectangle.Width;
                }
            }
            catch
            {
            }

            try
            {
                if (width <= 300 && tabMain != null && tabMain.DisplayRectangle.Width > 300)
                    width = tabMain.DisplayRectangle.Width;
            }
            catch
            {
            }

            try
            {
                if (width <= 300 && tabMain != null && tabMain.ClientSize.Width > 300)
                    width = tabMain.ClientSize.Width;
            }
            catch
            {
            }

            try
            {
                if (width <= 300)
                {
                    if (ClientSize.Width > 300)
                        width = ClientSize.Width - 4;
                }
            }
            catch
            {
            }

            // The final default also covers a form width of 301–304, where subtracting 4 leaves
            // 300 or less.
            if (width <= 300)
                width = 1060;

            return Math.Max(0, width);
        }

        private int ComputeButtonRowGroupWidth(TabPage tab, Panel panelRows)
        {
            int contentWidth = ResolveButtonRowsContentWidth(tab, panelRows);
            // Subtracts a 10 px margin twice and splits the rest between two columns. For example,
            // 1060 gives usable 1040 and a group width of 520, so the right column starts at 5 +
            // 520 + 10 = 535 and ends at 1055.
            int usable = contentWidth - 10 - 10;
            int groupWidth = usable / 2;

            if (groupWidth < ButtonRowMinUsableGroupW)
                groupWidth = ButtonRowMinUsableGroupW;

            // This check only matters if ButtonRowMinUsableGroupW is itself zero or negative.
            if (groupWidth <= 0)
                groupWidth = ButtonRowFallbackGroupW;

            return groupWidth;
        }

        private void ReflowButtonRowsPanel(Panel panelRows, ButtonRow[] rows)
        {
            // Fewer than twelve rows means nothing is moved. Null entries inside the array are
            // skipped later by ReflowButtonRow.
            if (panelRows == null || rows == null || rows.Length < 12)
                return;

            TabPage page = panelRows.Parent as TabPage;
            int groupWidth = ComputeButtonRowGroupWidth(page, panelRows);

            try { panelRows.SuspendLayout(); } catch { }

            try
            {
                // Scrolling is switched off on every reflow, so groups below the panel's bottom
                // are clipped rather than reachable by scrolling.
                panelRows.AutoScroll = false;
                panelRows.AutoScrollMinSize = Size.Empty;

                for (int i = 0; i < 6; i++)
                {
                    int left = i;
                    int right = i + 6;

                    // Rows in the same index pair share a y value. For example, i = 2 places both
                    // rows 3 and 9 at 8 + 2 × ButtonRowsGapY.
                    int y = 8 + (i * ButtonRowsGapY);
                    int leftX = 5;
                    int rightX = 5 + groupWidth + 10;

                    ReflowButtonRow(rows[left], leftX, y, groupWidth);
                    ReflowButtonRow(rows[right], rightX, y, groupWidth);
                }
            }
            finally
            {
                // Passes false because every child gets explicit bounds through SetBounds, so no
                // layout pass is needed.
                try { panelRows.ResumeLayout(false); } catch { }
            }
        }

        private void ReflowButtonRow(ButtonRow row, int x, int y, int groupW)
        {
            if (row?.Group == null)
                return;

            row.Group.SetBounds(x, y, groupW, ButtonRowGroupH);
            ApplyButtonRowInnerLayout(row, groupW);
        }

        private void ApplyButtonRowInnerLayout(ButtonRow row, int groupWidth)
        {
            // The upper mapping sits at y 18 with its modifiers at 36. The lower one sits at y 60
            // with its modifiers at 80 and also gets the turbo controls.
            ApplyMappingControlsInnerLayout(row.Upper, groupWidth, 18, 36, false);
            ApplyMappingControlsInnerLayout(row.Lower, groupWidth, 60, 80, true);
        }

        private void ApplyMappingControlsInnerLayout(MappingControls c, int groupWidth, int y, int yMods, bool lower)
        {
            if (c == null)
                return;

            int groupYOffset = lower ? y - 8 : y - 6;
            int rKeyW = 260;

            int rightEdge = groupWidth - 10;
            int chkUseModifierW = 110;

            int usableRightEdge = rightEdge - chkUseModifierW;
            // With a group width of 520: rightEdge is 510, the checkbox starts at 400, and keyW =
            // max(120, 400 − 10 − 260) = 130. The input therefore spans 260–390.
            int keyW = Math.Max(120, usableRightEdge - 10 - rKeyW);

            try
            {
                // The three radio buttons sit at x 0, 80 and 160 inside their parent panel, which
                // is placed at x 10 with a size of 240×22.
                if (c.rKey?.Parent is Panel p)
                    p.SetBounds(10, groupYOffset, 240, 22);

                c.rKey?.SetBounds(0, 2, 80, 18);
                c.rSpecial?.SetBounds(80, 2, 80, 18);
                c.rOther?.SetBounds(160, 2, 80, 18);

                // All three inputs get the same slot at x 260, and each keeps its own height.
                c.txtKey?.SetBounds(rKeyW, y - 6, keyW, c.txtKey.Height);
                c.comboSpecial?.SetBounds(rKeyW, y - 6, keyW, c.comboSpecial.Height);
                c.comboOther?.SetBounds(rKeyW, y - 6, keyW, c.comboOther.Height);

                c.chkUseModifier?.SetBounds(usableRightEdge, y - 5, chkUseModifierW, 18);

                c.panelModifiers?.SetBounds(10, yMods, 260, 18);

                if (lower)
                {
                    // The checkbox starts 120 px before the group's right side and the numeric box
                    // ends 10 px before it. At 520 wide, these are 410–470 and 465–510.
                    c.chkTurbo?.SetBounds(groupWidth - 10 - 110, yMods - 5, 60, 18);
                    c.numTurbo?.SetBounds(groupWidth - 10 - 45, yMods - 6, 45, c.numTurbo.Height);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches only the page's direct children, matching the name ordinally. Returns null if
        /// no match is found or enumeration throws.
        /// </summary>
        private Panel GetButtonRowsPanel(TabPage page)
        {
            if (page == null)
                return null;

            try
            {
                foreach (Control control in page.Controls)
                {
                    if (control is Panel panel && string.Equals(panel.Name, ButtonRowsPanelName, StringComparison.Ordinal))
                        return panel;
                }
            }
            catch
            {
            }

            return null;
        }

        private void ReflowTabButtonRows(TabPage page)
        {
            // Pages whose Tag is not a ButtonRow array are ignored.
            ButtonRow[] rows = page?.Tag as ButtonRow[];

            if (rows == null)
                return;

            Panel panel = GetButtonRowsPanel(page);

            if (panel != null)
                ReflowButtonRowsPanel(panel, rows);
        }

        private void ReflowAllBuiltTabButtonRows()
        {
            if (tabMain == null)
                return;

            foreach (TabPage page in tabMain.TabPages)
                ReflowTabButtonRows(page);
        }

        /// <summary>
        /// Queues the reflow on the form's message loop once the form has a handle, so it runs
        /// after pending work. Without a handle it runs right away. A disposed form does nothing,
        /// and if queueing throws, one direct attempt is made with its errors swallowed.
        /// </summary>
        private void BeginInvokeReflowTabButtonRows(TabPage page)
        {
            try
            {
                if (IsDisposed || Disposing)
                    return;

                if (IsHandleCreated)
                    BeginInvoke(new Action(() => ReflowTabButtonRows(page)));
                else
                    ReflowTabButtonRows(page);
            }
            catch
            {
                try { ReflowTabButtonRows(page); } catch { }
            }
        }

        /// <summary>
        /// Follows the same deferral and fallback pattern, applied to every page of tabMain.
        /// </summary>
        private void BeginInvokeReflowAllBuiltTabButtonRows()
        {
            try
            {
                if (IsDisposed || Disposing)
                    return;

                if (IsHandleCreated)
                    BeginInvoke(new Action(ReflowAllBuiltTabButtonRows));
                else
                    ReflowAllBuiltTabButtonRows();
            }
            catch
            {
                try { ReflowAllBuiltTabButtonRows(); } catch { }
            }
        }
    }
}
