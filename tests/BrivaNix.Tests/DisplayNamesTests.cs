using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using NAudio.Wave;

namespace BrivaNix.Tests;

/// <summary>
/// The display-names dialog runs as Form1 opens it (Form1 as owner); its message boxes and the
/// image dialog are answered by a timer while their modal loop runs.
/// </summary>
public class DisplayNamesTests
{
    /// <summary>
    /// Two buttons on tab 0. Saved names and assets are looked up by these Key strings, and the
    /// asserts below read them back by key.
    /// </summary>
    private static readonly List<UsDisplayNameTarget> Targets = new()
    {
        new() { Key = "N|0|0", TabIndex = 0, ButtonIndex = 0, TabTitle = "T1", ButtonTitle = "B1", InputText = "A", OutputText = "X" },
        new() { Key = "N|0|1", TabIndex = 0, ButtonIndex = 1, TabTitle = "T1", ButtonTitle = "B2", InputText = "B", OutputText = "Y" }
    };

    [Fact]
    public void NamesAndImageAreSavedForTheProfileAndShownOnTheHud()
    {
        string png = Path.GetTempFileName() + ".png";
        using (var bmp = new Bitmap(4, 4)) bmp.Save(png);
        // Stays null until the image dialog imports the PNG, so the finally block deletes an
        // imported copy only if one was made.
        string image = null;
        using var main = new Form1();
        // The HUD is on with its text (US HUD, US 文字), so the dialog's preview can be read off it.
        foreach (string box in new[] { "chkHsHud", "chkHsText" })
            ((CheckBox)typeof(Form1).GetField(box, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main)).Checked = true;
        var hud = (HyperHudForm)typeof(Form1).GetField("hudForm", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
        UsLabelAssetSettings HudAsset() => (UsLabelAssetSettings)typeof(HyperHudForm).GetField("_usLabelAsset", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hud);
        try
        {
            string live;
            using (var dlg = new UsDisplayNamesForm("current", Targets) { Owner = main })
            {
                // Form1 keeps the open dialog, as ShowUsDisplayNamesDialog does.
                typeof(Form1).GetField("_usDisplayNamesForm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, dlg);
                dlg.Show();
                AddCandidates(dlg, 0, 1);
                var list = dlg.Controls.OfType<ListView>().Single();
                list.Items[0].Selected = true;
                dlg.Controls.OfType<TextBox>().Single().Text = "Jump";
                // Taken before Apply while "Jump" is only typed, so the final assert shows the HUD
                // already used the unapplied text.
                live = HudText(main, 0);
                Assert.EndsWith("\nJump", hud.DisplayText);
                Click(dlg, Strings.HsDisplayNamesApply);
                list.Items[1].Selected = true;
                dlg.Controls.OfType<TextBox>().Single().Text = "Fire";
                Click(dlg, Strings.HsDisplayNamesApply);
                // Armed before the click, because the click opens the image dialog modally and
                // blocks until the timer answers it.
                WhenShown<UsLabelImageSettingsForm>(_ => true, img =>
                {
                    img.Result.ImageRelPath = image = UsLabelAssetFileHelper.ImportImageToProfile(png);
                    Click(img, Strings.HsDisplayNamesOk);
                });
                // The button's text is these two strings joined by one space, and Click matches it
                // exactly.
                Click(dlg, Strings.HsDisplayNamesImage + " " + Strings.HsDisplayNamesAssetSettings);
                // While the dialog is open, the HUD holds the applied asset as a preview.
                Assert.Equal(image, HudAsset().ImageRelPath);
                Assert.EndsWith("\nFire", hud.DisplayText);
                Click(dlg, Strings.SaveButtonText);
                dlg.Close();
            }
            // Closing the dialog takes its preview off the HUD.
            Assert.Null(HudAsset());
            Assert.DoesNotContain("Fire", hud.DisplayText);

            var loaded = UsDisplayNamesSettingsManager.Load("current");
            // The second name is found by a lowercase key, so a Names lookup must ignore case.
            Assert.Equal(("Jump", "Fire"), (loaded.Names["N|0|0"], loaded.Names["n|0|1"]));
            Assert.Equal(image, loaded.Assets["N|0|1"].ImageRelPath);
            Assert.True(loaded.Assets["N|0|1"].ImageEnabled);
            // Only the button that was given an image gets an asset entry.
            Assert.False(loaded.Assets.ContainsKey("N|0|0"));

            typeof(Form1).GetMethod("LoadUsDisplayNamesForCurrentProfile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null);
            // "-" is the fallback handed to ApplyUsDisplayName, and it comes back for button 5,
            // which has no target.
            Assert.Equal(("Jump", "Jump", "Fire", "-"), (live, HudText(main, 0), HudText(main, 1), HudText(main, 5)));
        }
        finally
        {
            hud.Dispose();
            File.Delete(png);
            if (image != null) File.Delete(UsLabelAssetFileHelper.ResolveExistingAbsoluteFromProfileRelative(image));
            // The saved file is named from the sanitized profile name plus
            // ".hs.displaynames.json", and saving also leaves a .bak beside it.
            string saved = Path.Combine(AppPaths.ProfilesDir, AppPaths.SanitizeProfileFolderName("current") + ".hs.displaynames.json");
            File.Delete(saved);
            File.Delete(saved + ".bak");
        }
    }

    [Fact]
    public void UnsavedNamesAreOfferedBackFromTheAutoSave()
    {
        string profile = "dn-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var dlg = new UsDisplayNamesForm(profile, Targets))
            {
                dlg.Show();
                AddCandidates(dlg, 0);
                dlg.Controls.OfType<TextBox>().Single().Text = "Jump";
                Click(dlg, Strings.HsDisplayNamesApply);
                // Armed before Close so the prompt raised on close is answered Yes. The Names
                // assert below shows that this answer leaves nothing saved.
                AnswerMessageBox(DialogResult.Yes);
                dlg.Close();
                Assert.True(dlg.IsDisposed);
            }
            Assert.Empty(UsDisplayNamesSettingsManager.Load(profile).Names);

            using (var again = new UsDisplayNamesForm(profile, Targets))
            {
                // Armed before Show, since the auto-save offer comes up as the dialog opens. Yes
                // takes the unsaved name back.
                AnswerMessageBox(DialogResult.Yes);
                again.Show();
                // Lets queued UI work finish before the list is read.
                Application.DoEvents();
                // Column 4 of the list view holds the display name.
                Assert.Equal("Jump", again.Controls.OfType<ListView>().Single().Items[0].SubItems[4].Text);
            }
        }
        finally
        {
            // The auto-save outlives the dialog, so it is cleared even though nothing was saved to
            // the profile.
            UsDisplayNamesSettingsManager.ClearAutoSave(profile);
        }
    }

    [Fact]
    public void LabelSoundImportCopiesWavIntoTheProfileAndRefusesOtherFiles()
    {
        string previous = ProfileContext.ActiveProfileKey, profile = "dn-" + Guid.NewGuid().ToString("N");
        string wav = Path.GetTempFileName() + ".wav", text = Path.GetTempFileName() + ".txt";
        using (var writer = new WaveFileWriter(wav, new WaveFormat(8000, 16, 1))) writer.Write(new byte[800], 0, 800);
        File.WriteAllText(text, "not audio");
        ProfileContext.SetActiveProfile(profile);
        try
        {
            string rel = UsLabelAssetFileHelper.ImportAudioToProfileWav(wav);
            Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(Path.Combine(AppPaths.GetProfileDir(profile), rel)));
            Assert.Throws<InvalidOperationException>(() => UsLabelAssetFileHelper.ImportAudioToProfileWav(text));
        }
        finally
        {
            ProfileContext.SetActiveProfile(previous);
            Directory.Delete(AppPaths.GetProfileDir(profile), recursive: true);
            File.Delete(wav);
            File.Delete(text);
        }
    }

    /// <summary>
    /// Picks the private overload by its exact parameter types and passes "-" as the fallback text.
    /// </summary>
    private static string HudText(Form1 main, int button) =>
        (string)typeof(Form1).GetMethod("ApplyUsDisplayName", BindingFlags.NonPublic | BindingFlags.Instance, null,
            new[] { typeof(HudSettingsForm.HudPreviewMode), typeof(int), typeof(int), typeof(string) }, null)
            .Invoke(main, new object[] { HudSettingsForm.HudPreviewMode.Default, 0, button, "-" });

    private static void AddCandidates(Form dlg, params int[] indices)
    {
        var candidates = dlg.Controls.OfType<ListBox>().Single();
        // Several rows are selected at once, and one Add click adds them all.
        foreach (int i in indices) candidates.SetSelected(i, true);
        Click(dlg, Strings.HsDisplayNamesAdd);
    }

    /// <summary>
    /// Single throws on zero or several matches, so each button text on the form must be unique.
    /// </summary>
    private static void Click(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

    private static void AnswerMessageBox(DialogResult answer) =>
        WhenShown<Form>(f => f.GetType().DeclaringType == typeof(MessageBox), f => f.DialogResult = answer);

    /// <summary>Acts once on the first open form of type T that matches, from a UI timer.</summary>
    private static void WhenShown<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        // A Windows Forms timer ticks on the UI thread, so it still fires inside a modal dialog's
        // message loop.
        var timer = new System.Windows.Forms.Timer { Interval = 20 };
        timer.Tick += (_, __) =>
        {
            // Visible keeps it from acting on a form that exists but is not yet shown.
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && match(f));
            if (form == null) return;
            // Disposed before act, so a modal loop started by act cannot tick again and act twice.
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }
}
