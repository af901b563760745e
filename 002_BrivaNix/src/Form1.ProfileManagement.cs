/*
 * Manages named profiles for the main form. It lists them in the profile combo box from per-folder
 * profile.json files and flat .json files, and loads the selected one. It switches profiles only
 * after an unsaved-changes prompt, saves after confirmation, and remembers the last choice in
 * Profile.sc. inProfileComboChange is shared state: it is raised whenever code changes the combo
 * itself, so the SelectedIndexChanged handler ignores those changes. currentProfileName holds the
 * active key and is passed to ProfileContext on every load or switch. Saving from the current slot
 * promotes it to a new uniquely named profile and then clears the current slot's autosave and
 * preview images.
 */
using WF = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using BrivaNix.AppSettings;
using System.IO.Compression;

namespace BrivaNix
{
    public partial class Form1 : WF::Form
    {
        /// <summary>
        /// Both display helpers return the localized unset label for null or empty text and the
        /// text unchanged otherwise.
        /// </summary>
        private static string DisplayHyperKey(string text) =>
            string.IsNullOrEmpty(text) ? Strings.UnsavedValueUnset : text;

        private static string DisplayHyperPhysicalInput(string text) =>
            string.IsNullOrEmpty(text) ? Strings.UnsavedValueUnset : text;

        /// <summary>
        /// Returns an empty string when no category is flagged, and callers treat empty as "no
        /// warning". Otherwise the flagged terms are joined in a fixed order: keys, HUD, tabs, main
        /// settings. The result is placed into the header format. With keys and tabs flagged, the
        /// header gets keys + separator + tabs. Detail lines follow under the details header, one
        /// per line, and actionSentence ends the message after a blank line.
        /// </summary>
        private static string BuildUnsavedWarningMessage(
            string actionSentence,
            bool hasKeyChanges,
            bool hasHudChanges,
            bool hasTabChanges,
            bool hasMainSettingsChanges,
            string[] detailLines)
        {
            if (!hasKeyChanges && !hasHudChanges && !hasTabChanges && !hasMainSettingsChanges)
                return string.Empty;

            var termList = new List<string>();
            if (hasKeyChanges) termList.Add(Strings.UnsavedTermKeys);
            if (hasHudChanges) termList.Add(Strings.UnsavedTermHud);
            if (hasTabChanges) termList.Add(Strings.UnsavedTermTabs);
            if (hasMainSettingsChanges) termList.Add(Strings.UnsavedTermMainSettings);

            string changedWhat;
            // At least one term exists here, because the all-false case has already returned.
            if (termList.Count == 1)
            {
                changedWhat = termList[0];
            }
            else if (termList.Count == 2)
            {
                changedWhat = termList[0] + Strings.UnsavedTermSeparator + termList[1];
            }
            else
            {
                changedWhat = string.Join(Strings.UnsavedTermSeparator, termList);
            }

            string head = string.Format(Strings.UnsavedWarningHeaderFormat, changedWhat);

            // A null or empty detailLines array yields just the header, a blank line and the
            // action sentence.
            if (detailLines != null && detailLines.Length > 0)
            {
                string body = string.Join("\n", detailLines);
                return head + "\n\n" + Strings.UnsavedDetailsHeader + "\n" + body + "\n\n" + actionSentence;
            }

            return head + "\n\n" + actionSentence;
        }

        /// <summary>
        /// lastProfileFile must be set before ReloadProfileList, because that method reads it
        /// through LoadLastProfileName to restore the last selection.
        /// </summary>
        private void InitializeProfileSystem()
        {
            lastProfileFile = Path.Combine(profilesDir, "Profile.sc");
            if (!Directory.Exists(profilesDir))
                Directory.CreateDirectory(profilesDir);

            ReloadProfileList(true);

            // Removing the handler before adding it keeps a single subscription if this runs more
            // than once.
            comboProfile.SelectedIndexChanged -= ComboProfile_SelectedIndexChanged;
            comboProfile.SelectedIndexChanged += ComboProfile_SelectedIndexChanged;
        }
        /// <summary>
        /// Rebuilds the combo items with the guard flag raised, so clearing items and setting the
        /// selection do not run the switch handler. The finally block lowers the flag even if a
        /// filesystem call throws. Index 0 is always the current-settings item, and named profiles
        /// follow it.
        /// </summary>
        private void ReloadProfileList(bool loadSelected)
        {
            inProfileComboChange = true;
            try
            {
                comboProfile.Items.Clear();
                comboProfile.Items.Add(Strings.ProfileCurrentItem);

                if (!Directory.Exists(profilesDir))
                    Directory.CreateDirectory(profilesDir);

                // Names taken from folders are recorded case-insensitively, so a flat file with
                // the same name adds no second entry.
                var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // 1) `profiles\<名前>\profile.json` 形式（_Current は除外）
                foreach (string dir in Directory.GetDirectories(profilesDir))
                {
                    // The _Current folder and any folder without a profile.json are not listed.
                    string keyFromFolder = Path.GetFileName(dir);
                    if (string.Equals(keyFromFolder, "_Current", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!File.Exists(Path.Combine(dir, "profile.json")))
                        continue;

                    added.Add(keyFromFolder);
                    comboProfile.Items.Add(keyFromFolder);
                }

                // 2) `profiles\<名前>.json` 形式
                foreach (string path in Directory.GetFiles(profilesDir, "*.json"))
                {
                    // Flat files are skipped when named for the current key, prefixed _autosave_,
                    // containing .hs. or .us., or containing displayName.
                    string key = Path.GetFileNameWithoutExtension(path);
                    if (string.Equals(key, CurrentProfileKey, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (key.StartsWith("_autosave_", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // 旧形式の取りこぼし（<名前>.hs.json / <名前>.us.json）を除外
                    if (key.IndexOf(".hs.", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        key.IndexOf(".us.", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    if (key.IndexOf("displayName", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    // A folder Game and a file game.json produce one entry, Game.
                    if (added.Contains(key))
                        continue;

                    comboProfile.Items.Add(key);
                }

                // Either the fixed literal or the localized current-item label is mapped to the
                // current key, so it selects index 0.
                string last = LoadLastProfileName();
                if (string.Equals(last, "現在の設定", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(last, Strings.ProfileCurrentItem, StringComparison.OrdinalIgnoreCase))
                    last = CurrentProfileKey;
                // A named profile is selected only if the list contains it. Items.Contains uses
                // string equality, which is case-sensitive, unlike the filters above. Any other
                // value falls back to index 0.
                if (!string.IsNullOrEmpty(last) && !IsCurrentProfile(last) && comboProfile.Items.Contains(last))
                {
                    comboProfile.SelectedItem = last;
                    currentProfileName = last;
                }
                else
                {
                    comboProfile.SelectedIndex = 0;
                    currentProfileName = CurrentProfileKey;
                }

                // ProfileContext is updated before loading. The current key loads the blank
                // template; a named profile loads from the path GetProfilePath resolves.
                if (loadSelected)
                {
                    BrivaNix.AppSettings.ProfileContext.SetActiveProfile(currentProfileName);
                    if (IsCurrentProfile(currentProfileName))
                        LoadNewProfileTemplate();
                    else
                    {
                        string path = GetProfilePath(currentProfileName);
                        LoadProfileFromFile(path);
                    }
                }
            }
            finally
            {
                inProfileComboChange = false;
            }
        }
        /// <summary>
        /// Ignores changes made by code while the guard is raised. Index 0 and -1 both map to the
        /// current key. If there are unsaved changes and the user answers No, the combo is set back
        /// to the previous profile under the guard and nothing is loaded. On Yes, the previous
        /// profile's autosave is deleted before the new profile loads.
        /// </summary>
        private void ComboProfile_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (inProfileComboChange)
                return;

            string newProfileKey = comboProfile.SelectedIndex <= 0
                ? CurrentProfileKey
                : (comboProfile.SelectedItem?.ToString() ?? CurrentProfileKey);

            if (HasActualUnsavedChanges())
            {
                string warningMsg = BuildUnsavedWarningMessage(
                    Strings.UnsavedActionSwitchProfile,
                    lastUnsavedKeyChanged,
                    lastUnsavedHudChanged,
                    lastUnsavedTabLayoutChanged,
                    lastUnsavedMainSettingsChanged,
                    lastUnsavedDetailLines);

                // An empty message skips the dialog, but the previous profile's autosave is still
                // cleared below.
                if (!string.IsNullOrEmpty(warningMsg))
                {
                    var dialogResult = WF::MessageBox.Show(
                        warningMsg,
                        Strings.UnsavedDialogTitle,
                        WF::MessageBoxButtons.YesNo,
                        WF::MessageBoxIcon.Warning);

                    if (dialogResult == WF::DialogResult.No)
                    {
                        SelectProfileInCombo(currentProfileName);
                        return;
                    }
                }

                // 前プロファイルのautosaveを削除（プロファイル切り替え確定時）
                ClearAutoSaveForProfile(currentProfileName);
            }

            currentProfileName = newProfileKey;
            BrivaNix.AppSettings.ProfileContext.SetActiveProfile(currentProfileName);
            if (IsCurrentProfile(currentProfileName))
                LoadNewProfileTemplate();
            else
            {
                string path = GetProfilePath(currentProfileName);
                LoadProfileFromFile(path);
            }

            // The last profile name is saved only once the switch has gone through, never when the
            // user cancels.
            SaveLastProfileName(currentProfileName);
        }

        /// <summary>
        /// Changes the selection under the guard so the switch handler does not run. The current
        /// key always maps to index 0.
        /// </summary>
        private void SelectProfileInCombo(string profileKey)
        {
            inProfileComboChange = true;
            try
            {
                if (IsCurrentProfile(profileKey))
                {
                    comboProfile.SelectedIndex = 0;
                    return;
                }

                comboProfile.SelectedItem = profileKey;
            }
            finally
            {
                inProfileComboChange = false;
            }
        }

        private static string SanitizeProfileKey(string name)
        {
            return AppPaths.SanitizeProfileFolderName(name);
        }
        /// <summary>
        /// Deletes the current slot's autosave and its profile.json in separate try blocks, so a
        /// failure in one does not stop the other. All four tab layouts are then reset with
        /// BuildDefaultLayout(2), and a null root is applied.
        /// </summary>
        private void LoadNewProfileTemplate()
        {
            // current の自動保存と profile.json を削除する
            try { ClearAutoSaveForProfile(CurrentProfileKey); } catch { }
            try
            {
                string cfg = Path.Combine(AppPaths.GetProfileDir(CurrentProfileKey), "profile.json");
                if (File.Exists(cfg)) File.Delete(cfg);
            }
            catch { }

            normalTabLayout = BuildDefaultLayout(2);
            hyperTabLayout = BuildDefaultLayout(2);
            ultraTabLayout = BuildDefaultLayout(2);
            ultimateTabLayout = BuildDefaultLayout(2);
            ApplyLoadedRootConfig(null, true);
        }
        /// <summary>
        /// The current key always resolves to its AppPaths JSON path. A named profile prefers its
        /// per-profile path. The flat profiles\&lt;name&gt;.json is returned only when it exists
        /// and the per-profile file does not. For example, with only profiles\Game.json present,
        /// that file is returned; once the per-profile file exists, it wins.
        /// </summary>
        private string GetProfilePath(string profileName)
        {
            if (IsCurrentProfile(profileName))
                return AppPaths.GetProfileJsonPath(CurrentProfileKey);

            // 優先: プロファイルごとの JSON パス
            string runtimePath = AppPaths.GetProfileJsonPath(profileName);
            // フォールバック: profiles\<名前>.json（旧形式）
            string legacyFlatJsonPath = Path.Combine(profilesDir, SanitizeProfileKey(profileName) + ".json");

            if (File.Exists(legacyFlatJsonPath) && !File.Exists(runtimePath))
                return legacyFlatJsonPath;

            return runtimePath;
        }
        /// <summary>
        /// Returns the trimmed file text. A missing file, blank content or a read error all give
        /// null.
        /// </summary>
        private string? LoadLastProfileName()
        {
            try
            {
                if (!File.Exists(lastProfileFile))
                    return null;

                string text = File.ReadAllText(lastProfileFile).Trim();
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes atomically and keeps a backup of the existing file; any failure is swallowed and
        /// the selection simply is not remembered.
        /// </summary>
        private void SaveLastProfileName(string name)
        {
            try
            {
                if (!Directory.Exists(profilesDir))
                    Directory.CreateDirectory(profilesDir);

                SafeFilePersistence.WriteAllTextAtomic(lastProfileFile, name, backupExisting: true);
            }
            catch
            {
                // 最後のプロファイル名の保存失敗は無視
            }
        }
        /// <summary>
        /// True only when no named profile exists in either form; the current key always gives
        /// false.
        /// </summary>
        private bool IsFirstNamedProfileSave(string profileName)
        {
            if (IsCurrentProfile(profileName))
                return false;

            if (!Directory.Exists(profilesDir))
                return true;

            foreach (string dir in Directory.GetDirectories(profilesDir))
            {
                if (string.Equals(Path.GetFileName(dir), "_Current", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (File.Exists(Path.Combine(dir, "profile.json")))
                    return false;
            }

            foreach (string path in Directory.GetFiles(profilesDir, "*.json"))
            {
                string key = Path.GetFileNameWithoutExtension(path);
                if (key.StartsWith("_autosave_", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(key, CurrentProfileKey, StringComparison.OrdinalIgnoreCase))
                    continue;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A name exists if it is the current key, or if either the folder form or the flat form
        /// exists under its sanitized key. Any exception reports false.
        /// </summary>
        private bool ProfileNameExists(string profileName)
        {
            if (IsCurrentProfile(profileName))
                return true;

            try
            {
                string key = SanitizeProfileKey(profileName);
                if (File.Exists(Path.Combine(profilesDir, key, "profile.json")))
                    return true;

                string legacyJson = Path.Combine(profilesDir, key + ".json");
                if (File.Exists(legacyJson))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A blank base becomes DefaultFirstProfileName, and any other base is trimmed. Numeric
        /// suffixes are tried from 2 upward. If "Main" and "Main_2" both exist, the result is
        /// "Main_3".
        /// </summary>
        private string GetUniqueProfileName(string baseName)
        {
            string name = string.IsNullOrWhiteSpace(baseName) ? DefaultFirstProfileName : baseName.Trim();
            if (!ProfileNameExists(name))
                return name;

            int n = 2;
            while (true)
            {
                string test = $"{name}_{n}";
                if (!ProfileNameExists(test))
                    return test;
                n++;
            }
        }

        /// <summary>
        /// Creates the destination and copies files with overwrite. It then recurses into each
        /// subfolder unless skipDirName returns true for that folder's name. Exceptions propagate
        /// to the caller.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string destDir, Func<string, bool>? skipDirName = null)
        {
            Directory.CreateDirectory(destDir);
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string dest = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, dest, overwrite: true);
            }

            foreach (string sub in Directory.GetDirectories(sourceDir))
            {
                string name = Path.GetFileName(sub);
                if (skipDirName != null && skipDirName(name))
                    continue;
                CopyDirectoryRecursive(sub, Path.Combine(destDir, name), skipDirName);
            }
        }

        /// <summary>プロファイルフォルダの icons / locales / UI を保存先のプロファイルフォルダへ複製する。</summary>
        private static void CopyProfileSupportDirs(string sourceProfileDir, string destProfileDir)
        {
            // Each of icons, locales and UI is copied only if it exists. One try wraps all three,
            // so a failure silently skips any folders not yet copied.
            try
            {
                string srcIcons = Path.Combine(sourceProfileDir, "icons");
                string dstIcons = Path.Combine(destProfileDir, "icons");
                if (Directory.Exists(srcIcons))
                    CopyDirectoryRecursive(srcIcons, dstIcons, null);

                string srcLoc = Path.Combine(sourceProfileDir, "locales");
                string dstLoc = Path.Combine(destProfileDir, "locales");
                if (Directory.Exists(srcLoc))
                    CopyDirectoryRecursive(srcLoc, dstLoc, null);

                string srcUi = Path.Combine(sourceProfileDir, "UI");
                string dstUi = Path.Combine(destProfileDir, "UI");
                if (Directory.Exists(srcUi))
                    CopyDirectoryRecursive(srcUi, dstUi, null);
            }
            catch
            {
            }
        }

        /// <summary>自動保存先の HUD フォルダにあるプレビューPNGを削除する</summary>
        private static void ClearProfilePreviewArtifacts(string profileKey)
        {
            // Works in the autosave HUD folder, not the saved profile folder. It deletes the fixed
            // preview name plus every *_preview.png, and ignores all errors.
            try
            {
                string hudDir = Path.Combine(AppPaths.GetProfileAutoSaveDir(profileKey), "icons", "hud");
                if (!Directory.Exists(hudDir))
                    return;

                TryDeleteFile(Path.Combine(hudDir, "hud_ultimate_preview.png"));
                foreach (string path in Directory.GetFiles(hudDir, "*_preview.png"))
                    TryDeleteFile(path);
            }
            catch
            {
            }
        }
        /// <summary>
        /// The default confirm text is replaced by the unsaved-changes summary when one is built;
        /// that summary ends with the same confirm sentence. Any answer but Yes aborts before
        /// anything is written. An exception while building the summary falls back to the default
        /// text.
        /// </summary>
        private void SaveCurrentProfile()
        {
            string saveConfirmMessage = Strings.MainSaveConfirmMessage;
            try
            {
                if (HasActualUnsavedChanges())
                {
                    string unsavedSummary = BuildUnsavedWarningMessage(
                        actionSentence: Strings.MainSaveConfirmMessage,
                        hasKeyChanges: lastUnsavedKeyChanged,
                        hasHudChanges: lastUnsavedHudChanged,
                        hasTabChanges: lastUnsavedTabLayoutChanged,
                        hasMainSettingsChanges: lastUnsavedMainSettingsChanged,
                        detailLines: lastUnsavedDetailLines);

                    if (!string.IsNullOrWhiteSpace(unsavedSummary))
                    {
                        saveConfirmMessage = unsavedSummary;
                    }
                }
            }
            catch { }

            var confirmResult = ShowModalDialogSafe(
                saveConfirmMessage,
                Strings.MainSaveConfirmTitle,
                WF::MessageBoxButtons.YesNo,
                WF::MessageBoxIcon.Question
            );

            if (confirmResult != WF::DialogResult.Yes)
                return;

            // SelectedIndex <= 0 covers both the current item and no selection.
            if (comboProfile.SelectedIndex <= 0)
                currentProfileName = CurrentProfileKey;
            else if (comboProfile.SelectedItem != null)
                currentProfileName = comboProfile.SelectedItem.ToString();

            string fromCurrentKey = currentProfileName;
            bool fromCurrent = IsCurrentProfile(fromCurrentKey);

            // SaveConfigs runs before the profile JSON is built and written.
            SaveConfigs(editingMode);

            // Saving from the current slot creates a named profile. If "Profile" already exists,
            // "Profile_2" is added to the combo and selected under the guard.
            if (fromCurrent)
            {
                string defaultName = GetUniqueProfileName(DefaultFirstProfileName);
                inProfileComboChange = true;
                try
                {
                    if (!comboProfile.Items.Contains(defaultName))
                        comboProfile.Items.Add(defaultName);
                    comboProfile.SelectedItem = defaultName;
                }
                finally
                {
                    inProfileComboChange = false;
                }
                currentProfileName = defaultName;
            }

            IsFirstNamedProfileSave(currentProfileName);
            string path = GetProfilePath(currentProfileName);
            // SaveProfileToFile shows its own error dialog. Returning here skips the settings
            // commit, autosave cleanup and baseline reset, so the form stays dirty.
            if (!SaveProfileToFile(path))
                return;

            // 保存成功時に Main Settings もファイルへ永続化する
            try { SaveMainSettings(); } catch { }
            // 仮スロットも、メイン確定ボタンと同じ保存ファイルへ書き込む
            try { BrivaNix.AppSettings.MainSettingsManager.CommitVirtualSlotsWorkingToDisk(); } catch { }
            // The main settings autosave is cleared only after settings and virtual slots have
            // been committed.
            try { BrivaNix.AppSettings.MainSettingsManager.ClearAutoSave(); } catch { }
            // 「設定を保存」後に再度開いても、ディスクからのスロット再読み込みで直近の状態と一致させる
            try { _mainSettingsForm?.SyncCommittedBaselineAfterMainSave(); } catch { }

            // After promotion, icons, locales and UI are copied from the current slot's folder to
            // the new profile's folder. The current slot's autosave and preview PNGs are then
            // removed.
            if (fromCurrent)
            {
                try
                {
                    string src = AppPaths.GetProfileDir(fromCurrentKey);
                    string dst = AppPaths.GetProfileDir(currentProfileName);
                    CopyProfileSupportDirs(src, dst);
                }
                catch { }

                try
                {
                    ClearAutoSaveForProfile(fromCurrentKey);
                    ClearProfilePreviewArtifacts(fromCurrentKey);
                }
                catch { }
            }

            // The new profile's own autosave is removed now that its saved file is written.
            ClearAutoSaveForProfile(currentProfileName);
            BrivaNix.AppSettings.ProfileContext.SetActiveProfile(currentProfileName);

            try
            {
                if (hudForm != null && !hudForm.IsDisposed)
                {
                    // 差分プレビュー（保存前のdiff画像）が維持されると、保存後も「保存前」を表示し続けるため、
                    // 保存成功時点で確実にプレビュー参照をクリアしてから LuxuryImagePath を再適用する。
                    hudForm.LuxuryImagePreviewPath = null;
                    hudForm.LuxuryImagePath = hudForm.LuxuryImagePath;
                }
            }
            catch { }

            SaveLastProfileName(currentProfileName);

            // The dirty flag, saved signature, baseline and edit history are reset only after
            // every write above has finished.
            isDirty = false;
            try { RefreshMainSaveButtonState(); } catch { }
            UpdateLastSavedConfigSignature();
            CaptureBaselineFromCurrent();
            ResetMainEditHistoryFromCurrent();
        }
        /// <summary>
        /// Makes sure profilesDir and the file's parent folder exist. It then serializes
        /// BuildRootConfig with ProfileJsonOptions and writes it atomically with a backup. Any
        /// exception shows an error dialog with its message and returns false.
        /// </summary>
        private bool SaveProfileToFile(string path)
        {
            try
            {
                if (!Directory.Exists(profilesDir))
                    Directory.CreateDirectory(profilesDir);

                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                RootConfig root = BuildRootConfig();

                string json = JsonSerializer.Serialize(root, ProfileJsonOptions);
                SafeFilePersistence.WriteAllTextAtomic(path, json, backupExisting: true);

                return true;
            }
            catch (Exception ex)
            {
                WF::MessageBox.Show(
                    string.Format(Strings.ProfileSaveFailedMessageFormat, ex.Message),
                    Strings.ProfileSaveErrorTitle,
                    WF::MessageBoxButtons.OK,
                    WF::MessageBoxIcon.Error);
                return false;
            }
        }
        /// <summary>
        /// A missing file and invalid or unreadable JSON both leave root null.
        /// ApplyLoadedRootConfig then receives null, the same way the blank template does, and no
        /// error is shown.
        /// </summary>
        private void LoadProfileFromFile(string path)
        {
            RootConfig? root = null;

            if (File.Exists(path))
            {
                try
                {
                    string text = File.ReadAllText(path);
                    root = JsonSerializer.Deserialize<RootConfig>(text, ProfileJsonOptions);
                }
                catch
                {
                    root = null;
                }
            }

            ApplyLoadedRootConfig(root, true);
        }
    }
}
