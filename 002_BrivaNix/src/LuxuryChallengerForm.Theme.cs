using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using HudPreviewMode = BrivaNix.HudSettingsForm.HudPreviewMode;

namespace BrivaNix
{
    /// <summary>
    /// Theme tab: the theme library (zip files holding luxury_challenger.json and the profile
    /// files it names), recent themes, and creator packages (.usccreator).
    /// </summary>
    internal sealed partial class LuxuryChallengerForm
    {
        /// <summary>
        /// Builds the theme tab top to bottom; y is the running vertical position that AddNote and
        /// AddRow move down past each row they add.
        /// </summary>
        private TabPage MakeThemeTab()
        {
            var page = new TabPage(Strings.LuxuryTabTheme) { AutoScroll = true };
            int y = 12;
            AddNote(page, ref y, Strings.LuxuryThemeIntro);
            _txtThemeName = new TextBox { Width = 300 };
            _txtThemeName.TextChanged += delegate
            {
                // Text set by code while _loading is true is not an edit; without this return,
                // filling the box during a load would write the autosave and mark the form dirty.
                if (_loading) return;
                _config.ThemeName = _txtThemeName.Text;
                WriteAutoSave();
                RequestDirtyUiUpdate();
            };
            AddRow(page, ref y, Strings.LuxuryThemeNameLabel, _txtThemeName);
            _cmbRecentThemes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            AttachComboUnexpectedCloseGuard(_cmbRecentThemes);
            // SelectionChangeCommitted fires only when the user picks an item, so refilling the
            // items in RefreshThemeList never starts a load.
            _cmbRecentThemes.SelectionChangeCommitted += delegate
            {
                if (_cmbRecentThemes.SelectedItem is LuxuryThemeLibraryItem item) LoadThemeWithPrompts(item.ZipPath);
            };
            AddRow(page, ref y, Strings.LuxuryRecentThemesLabel, _cmbRecentThemes);

            page.Controls.Add(new Label { Text = Strings.LuxuryThemeLibraryLabel, AutoSize = true, Location = new Point(12, y) });
            // Leaves room for the library label above the list.
            y += 22;
            _lstThemes = new ListBox { Location = new Point(12, y), Size = new Size(360, 200), IntegralHeight = false };
            _lstThemes.SelectedIndexChanged += delegate { UpdateThemeSummary(); };
            _lstThemes.DoubleClick += delegate { LoadSelectedTheme(); };
            page.Controls.Add(_lstThemes);
            _lblThemeSummary = new Label { Location = new Point(384, y), AutoSize = true, MaximumSize = new Size(380, 0) };
            page.Controls.Add(_lblThemeSummary);
            // List height of 200 plus a 10 pixel gap before the button rows.
            y += 210;

            AddRow(page, ref y, null,
                MakeButton(Strings.LuxuryThemeSaveCurrentButton, SaveCurrentThemeToLibrary),
                MakeButton(Strings.LuxuryThemeLoadSelectedButton, LoadSelectedTheme),
                MakeButton(Strings.LuxuryThemeRenameSelectedButton, RenameSelectedTheme),
                MakeButton(Strings.LuxuryThemeDeleteSelectedButton, DeleteSelectedTheme),
                MakeButton(Strings.LuxuryThemeRefreshButton, RefreshThemeList),
                MakeButton(Strings.LuxuryThemeOpenFolderButton, OpenThemeFolder));
            AddRow(page, ref y, null,
                MakeButton(Strings.LuxuryExportButtonEllipsis, ExportThemeZipWithDialog),
                MakeButton(Strings.LuxuryImportButtonEllipsis, ImportThemeWithDialog),
                MakeButton(Strings.LuxuryCreatorExportButtonEllipsis, ExportCreatorPackageWithDialog));
            AddNote(page, ref y, Strings.LuxuryCreatorPackageInfoBody);
            return page;
        }

        /// <summary>
        /// Null when the list is empty, nothing is selected, or the tab has not been built yet.
        /// </summary>
        private LuxuryThemeLibraryItem SelectedTheme => _lstThemes?.SelectedItem as LuxuryThemeLibraryItem;

        private void RefreshThemeList()
        {
            // Can run before the tab exists; the list and the recent combo are created together in
            // MakeThemeTab, so this one check covers both.
            if (_lstThemes == null) return;
            var themes = LuxuryChallengerThemeLibrary.EnumerateThemes();
            _lstThemes.BeginUpdate();
            _lstThemes.Items.Clear();
            foreach (var item in themes)
                _lstThemes.Items.Add(item);
            _lstThemes.EndUpdate();

            // Recent paths whose file is gone are pruned here, which is also how deleted or moved
            // themes leave the recent list.
            s_prefs.RecentThemes.RemoveAll(p => !File.Exists(p));
            _cmbRecentThemes.Items.Clear();
            foreach (var path in s_prefs.RecentThemes)
                _cmbRecentThemes.Items.Add(themes.FirstOrDefault(t => string.Equals(t.ZipPath, path, StringComparison.OrdinalIgnoreCase))
                    ?? new LuxuryThemeLibraryItem(Path.GetFileNameWithoutExtension(path), Path.GetFileName(path), path, File.GetLastWriteTime(path), LuxuryChallengerThemeLibrary.DetectKindFromPath(path)));
            // Clearing the list drops the selection, so the summary is rebuilt afterwards.
            UpdateThemeSummary();
        }

        private void UpdateThemeSummary()
        {
            var item = SelectedTheme;
            // Three states: a selected theme, an empty library, or themes present with none
            // selected.
            _lblThemeSummary.Text = item != null
                ? string.Format(Strings.LuxuryThemeSummaryFormat, item.ListName, item.FileName, item.LastWriteLocal)
                : _lstThemes.Items.Count == 0 ? Strings.LuxuryThemeSummaryEmpty : Strings.LuxuryThemeNoSelectionMessage;
        }

        /// <summary>
        /// Moves path to the front of the recent list; a path already present (ignoring case) is
        /// moved rather than duplicated.
        /// </summary>
        private static void AddRecentTheme(string path)
        {
            s_prefs.RecentThemes.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            s_prefs.RecentThemes.Insert(0, path);
            // Only the insert can push the count over the cap, so at most one entry is dropped
            // from the tail.
            if (s_prefs.RecentThemes.Count > MaxRecentThemeItems)
                s_prefs.RecentThemes.RemoveRange(MaxRecentThemeItems, s_prefs.RecentThemes.Count - MaxRecentThemeItems);
        }

        // ---------------------------------------------------------------- zip themes

        /// <summary>Profile-relative files that the config names (images and sounds) and that exist.</summary>
        private List<(string RelativePath, byte[] Content)> CollectAssets()
        {
            // Gathers every candidate path from every mode: the image, both mode sounds and one
            // per sound event; blanks and repeats are expected and filtered below.
            var rels = new List<string>();
            foreach (var m in AllModes)
            {
                rels.Add(GetOrCreateImageMode(m).ImagePath);
                var s = GetOrCreateSoundMode(m);
                rels.Add(s.RelPath);
                rels.Add(s.RelPathOnModeChange);
                rels.AddRange(SoundEventSuffix.Keys.Select(k => GetSoundRel(s, k)));
            }
            var assets = new List<(string, byte[])>();
            // Blank and rooted paths are dropped because only profile-relative files can become
            // zip entries; a file named by several modes is stored once, compared ignoring case.
            foreach (var rel in rels.Where(r => !string.IsNullOrWhiteSpace(r) && !Path.IsPathRooted(r)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string abs = ResolveProfileAsset(rel);
                // A named file that does not exist is left out without error, so a theme may name
                // files it does not carry.
                if (File.Exists(abs))
                    assets.Add((rel.Replace('\\', '/'), File.ReadAllBytes(abs)));
            }
            return assets;
        }

        /// <summary>
        /// Writes luxury_challenger.json and the collected assets into a zip at path, replacing any
        /// existing file.
        /// </summary>
        private void WriteThemeZip(string path)
        {
            // Checked before anything is built or written while a creator theme is active.
            ThrowIfCreatorProtected();
            using var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the archive is disposed; the archive must be
            // disposed first so its directory is written before ms.ToArray below.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                // The config is written as UTF-8 without a byte order mark.
                using (var w = new StreamWriter(zip.CreateEntry(ConfigEntryName).Open(), new UTF8Encoding(false)))
                    w.Write(Serialize(_config));
                foreach (var (rel, content) in CollectAssets())
                    using (var s = zip.CreateEntry(rel).Open())
                        s.Write(content, 0, content.Length);
            }
            // The archive is built entirely in memory, so a failure while building leaves the
            // existing file at path untouched.
            SafeFilePersistence.WriteAllBytesAtomic(path, ms.ToArray(), false);
        }

        /// <summary>Saves the working theme as Local/&lt;name&gt;.zip (overwriting) and returns its path.</summary>
        internal string SaveThemeToLibrary(string themeName)
        {
            ThrowIfCreatorProtected();
            LuxuryChallengerThemeLibrary.EnsureThemeLibraryDirs();
            // The name is stored and autosaved before the zip is written so the config inside the
            // zip carries it.
            _config.ThemeName = themeName;
            WriteAutoSave();
            // The same name always yields the same path; an existing file is overwritten here, and
            // confirming that is left to the caller.
            string path = LuxuryChallengerThemeLibrary.BuildThemeZipPath(themeName);
            WriteThemeZip(path);
            AddRecentTheme(path);
            RefreshThemeList();
            ApplyModeToUi(_currentMode, false);
            return path;
        }

        /// <summary>
        /// Loads a theme file into the editor: a zip becomes the working copy (saved with Save);
        /// a creator package is applied to the profile at once. The password is used for release
        /// packages only.
        /// </summary>
        internal void LoadTheme(string path, string password)
        {
            // Extension compared ignoring case; every other file is opened as a zip.
            if (string.Equals(Path.GetExtension(path), ".usccreator", StringComparison.OrdinalIgnoreCase))
            {
                ImportCreatorPackage(path, password);
            }
            else
            {
                HudLuxuryChallengerConfig loaded;
                // The trailing separator stops the prefix test below from accepting a sibling
                // folder whose name merely starts with the profile folder's name.
                string root = Path.GetFullPath(ProfileContext.ActiveProfileDir) + Path.DirectorySeparatorChar;
                using (var zip = ZipFile.OpenRead(path))
                {
                    // The config is read and parsed before any entry is extracted, so a missing
                    // config throws with no profile file changed.
                    var entry = zip.GetEntry(ConfigEntryName)
                        ?? throw new InvalidOperationException(Strings.LuxuryImportMissingConfigMessage);
                    using (var r = new StreamReader(entry.Open(), Encoding.UTF8))
                        loaded = Deserialize(r.ReadToEnd());
                    foreach (var e in zip.Entries)
                    {
                        // Directory entries end in "/" and carry no content.
                        if (e.FullName == ConfigEntryName || e.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                        string target = Path.GetFullPath(Path.Combine(root, e.FullName));
                        // Entries whose resolved path falls outside the profile directory, such as
                        // ones with "..", are skipped without error.
                        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Existing profile files with the same relative path are overwritten.
                        e.ExtractToFile(target, true);
                    }
                }
                // The working config is replaced only after extraction finishes; a zip theme is
                // never creator-protected, so the flag is cleared.
                _config = loaded;
                _creatorProtected = false;
                WriteAutoSave();
            }
            // Runs for both zip themes and creator packages.
            AddRecentTheme(path);
            RefreshThemeList();
            ApplyModeToUi(_currentMode, true);
            SetStatusOverride(Strings.LuxuryThemeLoadedStatus, 3);
        }

        /// <summary>
        /// Any .usccreator file whose protection mode is not "debug", including a null or empty
        /// mode, counts as a release package and needs a password.
        /// </summary>
        private static bool IsReleasePackage(string path, out LuxuryCreatorPackage.Envelope env)
        {
            env = null;
            if (!string.Equals(Path.GetExtension(path), ".usccreator", StringComparison.OrdinalIgnoreCase)) return false;
            env = LuxuryCreatorPackage.ReadEnvelopeFromFile(path);
            return !string.Equals(env.ProtectionMode, "debug", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Asks the password of a release package, then loads the theme; false when cancelled.</summary>
        private bool LoadThemeWithPrompts(string path)
        {
            // done turns true only when LoadTheme returns normally; a cancelled prompt leaves it
            // false, and ImportThemeWithDialog relies on that to remove its copy.
            bool done = false;
            RunUi(() =>
            {
                string password = null;
                if (IsReleasePackage(path, out var env))
                {
                    password = PromptText(Strings.LuxuryCreatorImportPasswordTitle,
                        string.Format(Strings.LuxuryCreatorImportPasswordBodyFormat, env.ThemeName, env.CreatorName, env.BuyerDisplayName, env.OrderId, env.PackageId), "", true);
                    // Null means the prompt was cancelled; an empty string is passed on as a
                    // password.
                    if (password == null)
                    {
                        SetStatusOverride(Strings.LuxuryImportCancelledMessage, 3);
                        return;
                    }
                }
                LoadTheme(path, password);
                done = true;
            }, Strings.LuxuryImportErrorTitle, Strings.LuxuryImportFailedMessageFormat);
            return done;
        }

        // ---------------------------------------------------------------- creator packages

        /// <summary>
        /// Reads a creator package; a wrong password throws before anything changes. The payload
        /// goes to the protected cache and the profile links to it; plain copies of the config are
        /// removed, so the HUD uses the creator theme.
        /// </summary>
        internal void ImportCreatorPackage(string path, string password)
        {
            var env = LuxuryCreatorPackage.ReadEnvelopeFromFile(path);
            // The password is checked here, before the cache, the profile link or the working
            // config is touched.
            var payload = LuxuryCreatorPackage.ReadPayload(env, password);
            if (payload.Unified == null)
                throw new InvalidOperationException(Strings.LuxuryImportMissingConfigMessage);
            // The cache is written before the link so the link always names a cache that exists.
            string cacheId = LuxuryCreatorProtection.ComputeCacheId(path, env);
            LuxuryCreatorProtection.SaveProtectedCache(cacheId, payload);
            // Any previous link is cleared before the new one is written.
            LuxuryCreatorProtection.ClearActiveLinkForCurrentProfile();
            LuxuryCreatorProtection.WriteActiveLinkForCurrentProfile(new LuxuryCreatorProtection.ActiveLink
            {
                SourcePackagePath = path,
                CacheId = cacheId,
                ProtectionMode = env.ProtectionMode,
                ThemeName = env.ThemeName,
                CreatorName = env.CreatorName,
                BuyerDisplayName = env.BuyerDisplayName,
                OrderId = env.OrderId,
                PackageId = env.PackageId,
                LastImportedUtc = DateTime.UtcNow.ToString("O"),
            });
            // The plain autosave is removed so it cannot later stand in for the creator theme.
            DeleteAutoSave();
            _creatorProtected = true;
            // A clone keeps the working config separate from the payload object.
            _config = CloneConfig(payload.Unified);
            // Baseline and last autosave text match the imported config, so it starts out counting
            // as unchanged.
            SetBaseline(_config);
            _lastAutoSaveJson = Serialize(_config);
            // Undo and redo are cleared so no step can lead back to the config from before the
            // import.
            _undo.Clear();
            _redo.Clear();
        }

        internal void ExportCreatorPackage(string path, bool release, string password, string creatorName, string creatorUrl,
            string buyerDisplayName, string buyerId, string orderId, string packageId, string notes)
        {
            ThrowIfCreatorProtected();
            // Only release packages need a password; a debug package ignores it.
            if (release && string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException(Strings.LuxuryCreatorImportPasswordRequiredMessage);
            var payload = LuxuryCreatorPackage.BuildPayload(CloneConfig(_config), CloneConfig(_config).Text, CollectAssets());
            // A null theme name goes into the envelope as "".
            string theme = _config.ThemeName ?? "";
            var env = release
                ? LuxuryCreatorPackage.CreateReleaseEnvelope(theme, creatorName, creatorUrl, buyerDisplayName, buyerId, orderId, packageId, notes, password, payload)
                : LuxuryCreatorPackage.CreateDebugEnvelope(theme, creatorName, creatorUrl, buyerDisplayName, buyerId, orderId, packageId, notes, payload);
            LuxuryCreatorPackage.WriteEnvelopeToFile(path, env);
        }

        // ---------------------------------------------------------------- button handlers

        private void SaveCurrentThemeToLibrary()
        {
            if (_creatorProtected)
            {
                MessageBox.Show(this, Strings.LuxuryCreatorProtectedEditBlockedMessage, Strings.LuxuryCreatorProtectedEditBlockedTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The text box name is used first; the prompt appears only when it is blank.
            string name = _txtThemeName.Text;
            if (string.IsNullOrWhiteSpace(name))
                name = PromptText(Strings.LuxuryThemeSaveNameDialogTitle, Strings.LuxuryThemeSaveNameDialogLabel, "");
            if (string.IsNullOrWhiteSpace(name)) return;
            // Trimmed after the blank check; the existence check and the save both use this
            // trimmed name, so they hit the same path.
            name = name.Trim();
            // Asks before overwriting only when a theme with that name already exists.
            if (File.Exists(LuxuryChallengerThemeLibrary.BuildThemeZipPath(name)) &&
                MessageBox.Show(this, string.Format(Strings.LuxuryThemeOverwriteConfirmFormat, name), Strings.LuxuryThemeOverwriteConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            RunUi(() =>
            {
                SaveThemeToLibrary(name);
                SetStatusOverride(Strings.LuxuryThemeSavedStatus, 3);
            }, Strings.LuxuryExportErrorTitle, Strings.LuxuryThemeLocalSaveFailedFormat);
        }

        private void LoadSelectedTheme()
        {
            var item = SelectedTheme;
            if (item == null)
            {
                MessageBox.Show(this, Strings.LuxuryThemeNoSelectionMessage, Strings.LuxuryThemeLibraryLabel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            LoadThemeWithPrompts(item.ZipPath);
        }

        private void RenameSelectedTheme()
        {
            var item = SelectedTheme;
            if (item == null)
            {
                MessageBox.Show(this, Strings.LuxuryThemeNoSelectionMessage, Strings.LuxuryThemeLibraryLabel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string name = PromptText(Strings.LuxuryThemeSaveNameDialogTitle, Strings.LuxuryThemeRenameDialogLabel, item.DisplayName);
            if (string.IsNullOrWhiteSpace(name)) return;
            try
            {
                // Only the name changes; the kind and the file extension of the selected theme are
                // kept.
                string target = LuxuryChallengerThemeLibrary.BuildImportedThemePath(name.Trim(), item.Kind, Path.GetExtension(item.ZipPath));
                // An existing target is refused with a message of its own rather than File.Move's.
                if (File.Exists(target))
                    throw new IOException(Strings.LuxuryThemeDuplicateNameMessage);
                File.Move(item.ZipPath, target);
                int recent = s_prefs.RecentThemes.FindIndex(p => string.Equals(p, item.ZipPath, StringComparison.OrdinalIgnoreCase));
                // The recent entry is updated in place, so the renamed theme keeps its position in
                // the recent list.
                if (recent >= 0) s_prefs.RecentThemes[recent] = target;
                RefreshThemeList();
                SetStatusOverride(Strings.LuxuryThemeRenameDoneStatus, 3);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format(Strings.LuxuryThemeRenameFailedFormat, ex.Message), Strings.LuxuryThemeLibraryLabel, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void DeleteSelectedTheme()
        {
            var item = SelectedTheme;
            if (item == null)
            {
                MessageBox.Show(this, Strings.LuxuryThemeNoSelectionMessage, Strings.LuxuryThemeLibraryLabel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, string.Format(Strings.LuxuryThemeDeleteConfirmFormat, item.DisplayName), Strings.LuxuryThemeDeleteConfirmTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            RunUi(() =>
            {
                // The recent entry for this file is dropped by RefreshThemeList, whose existence
                // check no longer finds it.
                File.Delete(item.ZipPath);
                RefreshThemeList();
                SetStatusOverride(Strings.LuxuryThemeDeletedStatus, 3);
            }, Strings.LuxuryExportErrorTitle, Strings.LuxuryExportFailedMessageFormat);
        }

        private void OpenThemeFolder()
        {
            try
            {
                LuxuryChallengerThemeLibrary.EnsureThemeLibraryDirs();
                // UseShellExecute makes the shell open the folder; a failure is only logged, with
                // no message shown.
                Process.Start(new ProcessStartInfo { FileName = LuxuryChallengerThemeLibrary.ThemeLibraryDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Open theme folder failed: " + ex.Message);
            }
        }

        private void ExportThemeZipWithDialog()
        {
            if (_creatorProtected)
            {
                MessageBox.Show(this, Strings.LuxuryCreatorProtectedEditBlockedMessage, Strings.LuxuryCreatorProtectedEditBlockedTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using var dlg = new SaveFileDialog
            {
                Title = Strings.LuxuryExportDialogTitle,
                Filter = Strings.LuxuryExportDialogFilter,
                FileName = LuxuryChallengerThemeLibrary.SanitizeThemeName(_config.ThemeName) + ".zip",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            RunUi(() =>
            {
                // Exporting writes only the chosen file; the library and the recent list are left
                // unchanged.
                WriteThemeZip(dlg.FileName);
                MessageBox.Show(this, Strings.LuxuryExportDoneMessage, Strings.LuxuryExportDoneTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }, Strings.LuxuryExportErrorTitle, Strings.LuxuryExportFailedMessageFormat);
        }

        /// <summary>Imports a theme file: it is copied into the library, then loaded.</summary>
        private void ImportThemeWithDialog()
        {
            using var dlg = new OpenFileDialog { Title = Strings.LuxuryImportDialogTitle, Filter = Strings.LuxuryImportDialogFilter };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (MessageBox.Show(this, Strings.LuxuryImportConfirmOverwriteMessage, Strings.LuxuryImportConfirmOverwriteTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                SetStatusOverride(Strings.LuxuryImportCancelledMessage, 3);
                return;
            }
            string path = dlg.FileName;
            RunUi(() =>
            {
                string full = Path.GetFullPath(path);
                // A file already inside the library is loaded where it is, with no copy made.
                if (!full.StartsWith(Path.GetFullPath(LuxuryChallengerThemeLibrary.ThemeLibraryDir), StringComparison.OrdinalIgnoreCase))
                {
                    string ext = Path.GetExtension(full);
                    // The kind follows the extension: .usccreator is a creator theme, anything
                    // else is a free one.
                    var kind = string.Equals(ext, ".usccreator", StringComparison.OrdinalIgnoreCase) ? LuxuryThemeLibraryKind.Creator : LuxuryThemeLibraryKind.Free;
                    string copy = LuxuryChallengerThemeLibrary.BuildImportedThemePath(Path.GetFileNameWithoutExtension(full), kind, ext);
                    // An earlier imported copy with the same name is overwritten.
                    File.Copy(full, copy, true);
                    path = copy;
                }
            }, Strings.LuxuryImportErrorTitle, Strings.LuxuryImportFailedMessageFormat);
            // path is the library copy when one was made, otherwise the chosen file itself.
            if (LoadThemeWithPrompts(path))
                MessageBox.Show(this, Strings.LuxuryImportDoneMessage, Strings.LuxuryImportDoneTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (path != dlg.FileName)
            {
                // A refused import leaves no copy in the library.
                try { File.Delete(path); } catch { }
                RefreshThemeList();
            }
        }

        private void ExportCreatorPackageWithDialog()
        {
            if (_creatorProtected)
            {
                MessageBox.Show(this, Strings.LuxuryCreatorProtectedEditBlockedMessage, Strings.LuxuryCreatorProtectedEditBlockedTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Index 0 is debug and 1 is release; release is the default.
            var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            mode.Items.AddRange(new object[] { Strings.LuxuryCreatorExportModeDebug, Strings.LuxuryCreatorExportModeRelease });
            mode.SelectedIndex = 1;
            var password = new TextBox { UseSystemPasswordChar = true };
            var creator = new TextBox();
            var creatorUrl = new TextBox();
            var buyerName = new TextBox();
            var buyerId = new TextBox();
            var orderId = new TextBox();
            // Each dialog proposes a new package id of 32 hex digits without dashes.
            var packageId = new TextBox { Text = Guid.NewGuid().ToString("N") };
            var notes = new TextBox();
            // Cancelling the field dialog ends the export before the file dialog opens.
            if (!ShowFieldsDialog(Strings.LuxuryCreatorExportDialogTitle, Strings.LuxuryCreatorPackageWarningBody,
                (Strings.LuxuryCreatorExportModeLabel, mode),
                (Strings.LuxuryCreatorExportPasswordLabel, password),
                (Strings.LuxuryFreeExportCreatorNameLabel, creator),
                (Strings.LuxuryCreatorExportCreatorUrlLabel, creatorUrl),
                (Strings.LuxuryCreatorExportBuyerDisplayNameLabel, buyerName),
                (Strings.LuxuryCreatorExportBuyerIdLabel, buyerId),
                (Strings.LuxuryCreatorExportOrderIdLabel, orderId),
                (Strings.LuxuryCreatorExportPackageIdLabel, packageId),
                (Strings.LuxuryFreeExportNotesLabel, notes)))
                return;
            using var dlg = new SaveFileDialog
            {
                Title = Strings.LuxuryCreatorExportDialogTitle,
                Filter = Strings.LuxuryCreatorExportDialogFilter,
                FileName = LuxuryChallengerThemeLibrary.SanitizeThemeName(_config.ThemeName) + ".usccreator",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            RunUi(() =>
            {
                // Index 1 selects a release package.
                ExportCreatorPackage(dlg.FileName, mode.SelectedIndex == 1, password.Text, creator.Text, creatorUrl.Text,
                    buyerName.Text, buyerId.Text, orderId.Text, packageId.Text, notes.Text);
                MessageBox.Show(this, Strings.LuxuryCreatorExportDoneMessage, Strings.LuxuryExportDoneTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }, Strings.LuxuryExportErrorTitle, Strings.LuxuryExportFailedMessageFormat);
        }
    }
}
