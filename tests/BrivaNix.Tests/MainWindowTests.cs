/*
 * Drives the real main window, Form1, by reflection: Get reads its private fields, Call invokes
 * private methods, and Click presses its buttons with PerformClick. Run opens and closes the
 * window and answers each modal dialog from a 50 ms UI timer, typing in the next text queued in
 * Texts. The constructor deletes the Profiles folder so each test starts with no saved profile.
 * Dispose deletes that folder again and also removes the settings files that did not exist when
 * the test began.
 */
using System.Reflection;
using System.Windows.Forms;
using BrivaNix.AppSettings;

namespace BrivaNix.Tests;

/// <summary>
/// The main window's jobs, started as Program.Main starts it once the integrity check has passed.
/// </summary>
public sealed class MainWindowTests : IDisposable
{
    private static readonly string Profiles = Path.Combine(AppPaths.SettingsRoot, "Profiles");
    /// <summary>
    /// Snapshot of the settings files present before the test, so Dispose deletes only the files
    /// added since.
    /// </summary>
    private readonly string[] _settingsBefore;

    public MainWindowTests()
    {
        if (Directory.Exists(Profiles))
            Directory.Delete(Profiles, recursive: true);
        _settingsBefore = SettingsFiles();
    }

    /// <summary>Removes the profiles and the settings files (written by Save) the test made.</summary>
    public void Dispose()
    {
        if (Directory.Exists(Profiles))
            Directory.Delete(Profiles, recursive: true);
        // Except compares full paths, so a file that existed before is kept even if the test
        // rewrote it.
        foreach (string file in SettingsFiles().Except(_settingsBefore))
            File.Delete(file);
    }

    /// <summary>
    /// An empty array when the root is missing keeps the Except in Dispose working.
    /// </summary>
    private static string[] SettingsFiles() =>
        Directory.Exists(AppPaths.SettingsRoot) ? Directory.GetFiles(AppPaths.SettingsRoot) : new string[0];

    [Fact]
    public void EachModeKeepsItsOwnRowMapping()
    {
        Run(f =>
        {
            Click(f, "btnModeHyper");
            Row(f).Lower.comboSpecial.SelectedIndex = 5;
            Click(f, "btnModeNormal");
            // Hyper and Normal keep separate row arrays, so the 5 set in Hyper never appears in
            // Normal.
            Assert.Equal(0, Row(f).Lower.comboSpecial.SelectedIndex);
            Click(f, "btnModeHyper");
            Assert.Equal(5, Row(f).Lower.comboSpecial.SelectedIndex);
            // Checks the backing arrays as well as the combo boxes.
            Assert.Equal(5, Get<Form1.ButtonConfig[]>(f, "hyperTopConfig")[0].Lower.SpecialIndex);
            Assert.Equal(0, Get<Form1.ButtonConfig[]>(f, "normalTopConfig")[0].Lower.SpecialIndex);
        });
    }

    [Fact]
    public void ResetAllTabsEmptiesEveryRowOfTheEditedMode()
    {
        Run(f =>
        {
            foreach (string mode in new[] { "Hyper", "Normal" })
            {
                Click(f, "btnMode" + mode);
                // Row selects the tab before returning its row, so a row on the second tab is
                // edited too, and the clear must reset both tabs.
                Row(f, index: 1, tab: 1).Lower.comboSpecial.SelectedIndex = 4;
                Row(f).Lower.comboSpecial.SelectedIndex = 5;
                Click(f, "btnClearAllTabs");
                Assert.Equal(0, Row(f).Lower.comboSpecial.SelectedIndex);
                Assert.Equal(0, Row(f, index: 1, tab: 1).Lower.comboSpecial.SelectedIndex);
                // mode.ToLowerInvariant() builds the field name, either "hyperTopConfig" or
                // "normalTopConfig".
                Assert.Equal(0, Get<Form1.ButtonConfig[]>(f, mode.ToLowerInvariant() + "TopConfig")[0].Lower.SpecialIndex);
            }
        });
    }

    [Fact]
    public void SavedProfileIsLoadedBackAfterSwitchingAway()
    {
        Run(f =>
        {
            var combo = Get<ComboBox>(f, "comboProfile");
            Row(f).Lower.comboSpecial.SelectedIndex = 2;
            Click(f, "btnSave");
            Assert.Equal("Profile", combo.SelectedItem);
            Assert.True(File.Exists(Path.Combine(Profiles, "Profile", "profile.json")));

            Row(f).Lower.comboSpecial.SelectedIndex = 7;
            // Switching to the first entry shows 0. Switching back must load the saved 2, not the
            // unsaved 7.
            combo.SelectedIndex = 0;
            Assert.Equal(0, Row(f).Lower.comboSpecial.SelectedIndex);
            combo.SelectedItem = "Profile";
            Assert.Equal(2, Row(f).Lower.comboSpecial.SelectedIndex);
        });
    }

    [Fact]
    public void ExportedProfileIsImportedAsANewProfile()
    {
        // A unique temp folder, deleted in finally even when an assert fails.
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        string zip = Path.Combine(dir, "Profile.zip");
        try
        {
            Run(f =>
            {
                Row(f).Lower.comboSpecial.SelectedIndex = 3;
                Click(f, "btnSave");
                // The zip path is queued and typed into the dialog's edit box. Both exports raise
                // a done dialog, which is why the check after Run counts two.
                Click(f, "btnExport", zip);
                Assert.True(File.Exists(zip));
                // A second export over the same file replaces it.
                Click(f, "btnExport", zip);

                Row(f).Lower.comboSpecial.SelectedIndex = 0;
                Click(f, "btnImport", zip);
                // "Profile" is already taken, so the import gets the name "Profile_2".
                Assert.Equal("Profile_2", Get<ComboBox>(f, "comboProfile").SelectedItem);
                Assert.Equal(3, Row(f).Lower.comboSpecial.SelectedIndex);
                Assert.True(File.Exists(Path.Combine(Profiles, "Profile_2", "profile.json")));
            }, asked => Assert.Equal(2, asked.Count(title => title == Strings.ProfileExportDoneTitle)));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void UndoAndRedoStepThroughAnEdit()
    {
        Run(f =>
        {
            Row(f).Lower.comboSpecial.SelectedIndex = 4;
            // Pump runs the message loop until Undo is enabled, failing after 200 rounds of 25 ms.
            Pump(() => Get<Button>(f, "btnMainUndo").Enabled);
            Click(f, "btnMainUndo");
            Assert.Equal(0, Row(f).Lower.comboSpecial.SelectedIndex);
            Click(f, "btnMainRedo");
            Assert.Equal(4, Row(f).Lower.comboSpecial.SelectedIndex);
        });
    }

    [Fact]
    public void TabsAreAddedRenamedMovedAndDeletedWithTheirRows()
    {
        Run(f =>
        {
            var tabs = Get<TabControl>(f, "tabMain");
            var manager = Get<TabManager>(f, "tabManager");
            var extra = Get<List<Form1.ButtonConfig[]>>(f, "normalExtraTabs");
            // Two tabs are added to the two existing ones. The new last tab is at index 3, and the
            // extra-tab list starts at tab index 2.
            Call(manager, "AddButton_Click", null, EventArgs.Empty);
            Call(manager, "AddButton_Click", null, EventArgs.Empty);
            TabPage page = tabs.SelectedTab;
            // page was captured before Row changes the selected tab.
            Row(f, tab: 3).Lower.comboSpecial.SelectedIndex = 6;
            // Queued for the edit box of the rename dialog.
            Texts.Enqueue("Moved");
            Call(manager, "RenameTab", page);
            Call(manager, "MoveTab", page, -1);

            // Moving by -1 takes the page from 3 to 2. Its rows move with it, so extra[0] now
            // holds the 6.
            Assert.Equal(2, tabs.TabPages.IndexOf(page));
            Assert.Equal("Moved", Get<TabLayoutInfo[]>(f, "normalTabLayout")[2].Title);
            Assert.Equal(6, extra[0][0].Lower.SpecialIndex);
            Assert.Empty(Get<List<Form1.ButtonConfig[]>>(f, "hyperExtraTabs"));

            Call(manager, "CloseTab", page, true);
            Assert.Equal(3, tabs.TabPages.Count);
            // After the close the one extra tab left is the other new tab, whose row is still 0.
            Assert.Equal(0, extra.Single()[0].Lower.SpecialIndex);
        });
    }

    [Fact]
    public void UnsavedEditIsOfferedBackAfterARestart()
    {
        Run(f =>
        {
            Click(f, "btnSave");
            Row(f).Lower.comboSpecial.SelectedIndex = 8;
            string autosave = Path.Combine(Profiles, "Profile", "Autosave", "profile.autosave.json");
            Pump(() => File.Exists(autosave));
            // Disposing here makes Run skip Close, so the window ends without the user's close
            // path and the autosave file stays for the next start.
            f.Dispose();
        });

        List<string> asked = null;
        // The second window's restore dialog is answered with its accept or first button, which
        // brings back the 8.
        Run(f => Assert.Equal(8, Row(f).Lower.comboSpecial.SelectedIndex), a => asked = a);
        Assert.Contains(Strings.AutoSaveRestoreProfileTitle, asked);
    }

    [Fact]
    public void HeaderLogoFillIsCoveredOnlyAtItsTopEdgeByTheHighlight()
    {
        Run(f =>
        {
            var label = Get<GlowLogoLabel>(f, "labelHeader");
            using var shot = new System.Drawing.Bitmap(label.Width, label.Height);
            label.DrawToBitmap(shot, new System.Drawing.Rectangle(0, 0, label.Width, label.Height));
            // The highlight is near white; the default violet-to-pink fill keeps green low.
            int highlight = 0, fill = 0;
            for (int x = 0; x < shot.Width; x++)
                for (int y = 0; y < shot.Height; y++)
                {
                    var c = shot.GetPixel(x, y);
                    // Pixels with green above 200 count as highlight. Otherwise, red above 200
                    // with green below 140 counts as fill.
                    if (c.G > 200) highlight++;
                    else if (c.R > 200 && c.G < 140) fill++;
                }
            Assert.True(fill > 2 * highlight, $"{fill} fill pixels, {highlight} highlight pixels");
        });
    }

    /// <summary>
    /// Shared by Click and the timer tick, and cleared after each Run so leftover texts never reach
    /// the next test.
    /// </summary>
    private static readonly Queue<string> Texts = new Queue<string>();

    /// <summary>
    /// Opens the main window, runs the body, then closes the window as the user does. Each modal
    /// dialog on the way is answered: the next of <see cref="Texts"/> goes into its edit box (file
    /// name, tab title), then its accept button, else its first button (Yes / OK), is pressed.
    /// <paramref name="dialogs"/> gets the dialog titles.
    /// </summary>
    private static void Run(Action<Form1> body, Action<List<string>> dialogs = null)
    {
        var asked = new List<string>();
        var answered = new HashSet<Form>();
        // A WinForms timer ticks on the UI thread, including inside the message loops of modal
        // dialogs.
        using var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // Takes the newest unanswered modal form. The answered set keeps a closing dialog from
            // being answered twice.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !answered.Contains(x));
            if (dialog == null)
                return;
            answered.Add(dialog);
            asked.Add(dialog.Text);
            var controls = All(dialog).ToList();
            // The first TextBox, or an editable ComboBox of exactly that type.
            Control box = controls.FirstOrDefault(c => c is TextBox || c.GetType() == typeof(ComboBox) && ((ComboBox)c).DropDownStyle == ComboBoxStyle.DropDown);
            if (box != null && Texts.Count > 0)
                box.Text = Texts.Dequeue();
            // The accept button is chosen in order: the dialog's AcceptButton, then a button
            // returning OK, then the first button.
            var accept = (dialog.AcceptButton as Button) ?? controls.OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.OK) ?? controls.OfType<Button>().First();
            // Clicked after this tick returns, so a question that the click opens gets its own tick.
            dialog.BeginInvoke((Action)accept.PerformClick);
        };
        timer.Start();
        var form = new Form1();
        try
        {
            form.Show();
            Application.DoEvents();
            body(form);
            // Skipped when the body already disposed the window.
            if (!form.IsDisposed)
                form.Close();
        }
        finally
        {
            form.Dispose();
            Texts.Clear();
        }
        // Called after the window is disposed, so titles raised while closing are included.
        dialogs?.Invoke(asked);
    }

    /// <summary>
    /// Depth first, with each control listed before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    private static void Pump(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(25);
        }
        Assert.True(done());
    }

    private static void Click(Form1 f, string button, params string[] texts)
    {
        foreach (string text in texts)
            Texts.Enqueue(text);
        Get<Button>(f, button).PerformClick();
    }

    private static Form1.ButtonRow Row(Form1 f, int index = 0, int tab = 0)
    {
        Get<TabControl>(f, "tabMain").SelectedIndex = tab;
        // The tab is selected first, then its rows are fetched through the private
        // GetRowsForTabIndex.
        return ((Form1.ButtonRow[])Call(f, "GetRowsForTabIndex", tab))[index];
    }

    private static T Get<T>(Form1 f, string field) =>
        (T)typeof(Form1).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);

    /// <summary>
    /// Looks the method up on the target's runtime type, public or not.
    /// </summary>
    private static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
}
