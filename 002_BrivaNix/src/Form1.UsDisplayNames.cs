/*
 * Gets the selected text from the focused window, runs the display-names dialog, drives the
 * runtime label shown on the HUD, and resolves per-profile display names. Selected text comes
 * first through UI Automation, loaded by reflection, or else through edit-control messages sent to
 * the focused window. The HUD label combines mapped text, pressed text and a label asset, and may
 * play a sound after a short delay when a second button could still form a combo. The names map,
 * asset map, key order and the dialog's live selection are shared state guarded by
 * _hsDisplayNamesLock. While the names dialog is open, runtime HUD updates are skipped so the
 * dialog's preview stays on screen.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Media;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using BrivaNix.AppSettings;
using Microsoft.Win32;
using NAudio.Wave;
using WindowsTimer = System.Windows.Forms.Timer;
using Nefarius.ViGEm.Client;
using Nefarius.ViGEm.Client.Targets.Xbox360;
using Nefarius.ViGEm.Client.Targets.DualShock4;
using BrivaNix;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Reads the focused element's selection through UI Automation, resolved entirely by
        /// reflection, and returns false on any missing type, member or pattern, or on any
        /// exception.
        /// </summary>
        private static bool TryReadSelectedTextWithUiAutomation(out string selectedText)
        {
            selectedText = string.Empty;

            try
            {
                // A null value means the automation assembly could not be loaded, so this path is
                // unavailable and the caller must fall back to other means.
                Assembly? uiAutomationClientAssembly = TranslationUiAutomationClientAssembly.Value;
                if (uiAutomationClientAssembly == null)
                    return false;

                Type? automationElementType = uiAutomationClientAssembly.GetType(
                    "System.Windows.Automation.AutomationElement", throwOnError: false);
                Type? textPatternType = uiAutomationClientAssembly.GetType(
                    "System.Windows.Automation.TextPattern", throwOnError: false);
                if (automationElementType == null || textPatternType == null)
                    return false;

                object? focusedElement = automationElementType
                    .GetProperty("FocusedElement", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null);
                object? textPatternInfo = textPatternType
                    .GetField("Pattern", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null);
                if (focusedElement == null || textPatternInfo == null)
                    return false;

                // TryGetCurrentPattern has an out parameter, so it is invoked with an argument
                // array and the pattern object is read back from args[1] afterwards.
                MethodInfo? tryGetPattern = automationElementType.GetMethod(
                    "TryGetCurrentPattern", BindingFlags.Public | BindingFlags.Instance);
                if (tryGetPattern == null)
                    return false;

                object?[] args = { textPatternInfo, null };
                // The call must return a boxed true and fill args[1]; any other result means the
                // focused element exposes no text pattern.
                if (tryGetPattern.Invoke(focusedElement, args) is not bool ok || !ok || args[1] == null)
                    return false;

                // GetSelection returns an array of text ranges; an empty array means nothing is
                // selected.
                Array? ranges = textPatternType.GetMethod(
                    "GetSelection", BindingFlags.Public | BindingFlags.Instance)?.Invoke(args[1], null) as Array;
                if (ranges == null || ranges.Length == 0)
                    return false;

                StringBuilder builder = new StringBuilder();
                foreach (object? range in ranges)
                {
                    if (range == null)
                        continue;

                    // GetText with -1 asks for the range's whole text with no length limit; a
                    // missing method or a non-string result becomes an empty string and is
                    // skipped.
                    string text = range.GetType().GetMethod(
                        "GetText", BindingFlags.Public | BindingFlags.Instance)?.Invoke(
                        range, new object[] { -1 }) as string ?? string.Empty;
                    if (string.IsNullOrEmpty(text))
                        continue;

                    // Non-empty ranges are joined with a line break, so a multi-range selection
                    // such as "ab" and "cd" yields "ab", a newline, then "cd".
                    if (builder.Length > 0)
                        builder.AppendLine();
                    builder.Append(text);
                }

                selectedText = builder.ToString();
                // A selection made only of whitespace counts as no selection, even though
                // selectedText keeps that whitespace.
                return !string.IsNullOrWhiteSpace(selectedText);
            }
            catch
            {
                selectedText = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Reads the selection from an edit-class control inside the foreground window's thread by
        /// sending messages, each with a 1500 ms timeout so a window that does not respond cannot
        /// stall the caller.
        /// </summary>
        private static bool TryReadSelectedTextFromStandardControl(IntPtr foreground, out string selectedText)
        {
            selectedText = string.Empty;
            try
            {
                // A zero thread or process id means the handle did not resolve to a live window,
                // so there is nothing to query.
                uint foregroundThreadId = GetWindowThreadProcessId(foreground, out uint foregroundProcessId);
                if (foregroundThreadId == 0 || foregroundProcessId == 0)
                    return false;

                TranslationGuiThreadInfo guiThreadInfo = new TranslationGuiThreadInfo { cbSize = Marshal.SizeOf<TranslationGuiThreadInfo>() };
                if (!TranslationGetGuiThreadInfo(foregroundThreadId, ref guiThreadInfo))
                    return false;

                // The thread's focused child window holds the caret and selection; if no child has
                // focus, the foreground window itself is queried.
                IntPtr selectionWindow = guiThreadInfo.hwndFocus != IntPtr.Zero
                    ? guiThreadInfo.hwndFocus
                    : foreground;
                GetWindowThreadProcessId(selectionWindow, out uint selectionProcessId);
                // The focused window must belong to the same process as the foreground window,
                // otherwise the selection would be read from an unrelated program.
                if (selectionProcessId != foregroundProcessId)
                    return false;

                StringBuilder className = new StringBuilder(256);
                if (TranslationGetClassName(selectionWindow, className, className.Capacity) <= 0)
                    return false;
                string classNameText = className.ToString();
                // Only classes whose name contains EDIT in any case, such as Edit or RichEdit
                // variants, are queried, because the selection messages below follow the
                // edit-control convention.
                if (classNameText.IndexOf("EDIT", StringComparison.OrdinalIgnoreCase) < 0)
                    return false;

                // A zero return from the timeout call means the message failed or timed out.
                if (TranslationSendMessageTimeout(selectionWindow, TranslationEmGetSel, UIntPtr.Zero, IntPtr.Zero,
                    3u, 1500u, out UIntPtr rangeResult) == IntPtr.Zero)
                    return false;

                // The selection result packs the start offset in the low 16 bits and the end
                // offset in the next 16; for example 0x00070002 gives start 2 and end 7.
                uint packedRange = (uint)rangeResult.ToUInt64();
                int start = (int)(packedRange & 0xFFFF);
                int end = (int)((packedRange >> 16) & 0xFFFF);
                // An empty or reversed range means there is only a caret, not a selection.
                if (end <= start)
                    return false;

                if (TranslationSendMessageTimeout(selectionWindow, TranslationWmGetTextLength, UIntPtr.Zero, IntPtr.Zero,
                    3u, 1500u, out UIntPtr textLengthResult) == IntPtr.Zero)
                    return false;

                int textLength = (int)textLengthResult.ToUInt64();
                // Offsets past the text length, empty text, or text above the configured maximum
                // are rejected before any buffer is allocated.
                if (textLength <= 0 || textLength > TranslationMaxStandardControlTextLength || start > textLength || end > textLength)
                    return false;

                // One extra slot of capacity leaves room for the terminating null character that
                // the text-copy message writes.
                StringBuilder buffer = new StringBuilder(textLength + 1);
                if (TranslationSendMessageTimeoutText(selectionWindow, TranslationWmGetText,
                    new UIntPtr((uint)buffer.Capacity), buffer, 3u,
                    1500u, out _) == IntPtr.Zero)
                    return false;

                // Cuts the selected span out of the full control text; with start 2 and end 7 this
                // returns five characters.
                selectedText = buffer.ToString(start, end - start);
                return !string.IsNullOrWhiteSpace(selectedText);
            }
            catch
            {
                selectedText = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Checks that the managed TranslationInput layout has the size expected for the current
        /// pointer width before it is marshalled to native code.
        /// </summary>
        private static int GetValidatedTranslationInputSize()
        {
            int inputSize = Marshal.SizeOf<TranslationInput>();
            // The expected size depends on the process bitness: 40 bytes in a 64-bit process and
            // 28 bytes in a 32-bit one.
            int expectedInputSize = IntPtr.Size == 8 ? 40 : 28;
            // Throwing here, instead of returning a size, stops a struct declared with the wrong
            // layout from ever being passed on.
            if (inputSize != expectedInputSize)
                throw new InvalidOperationException(
                    $"Translation INPUT ABI mismatch. actual={inputSize} expected={expectedInputSize} pointer={IntPtr.Size}");

            return inputSize;
        }

        /// <summary>
        /// Opens the display-names dialog for the current profile, or brings an existing one to the
        /// front, and keeps the HUD on top while it is open.
        /// </summary>
        private void ShowUsDisplayNamesDialog(IWin32Window owner)
        {
            // A blank profile name falls back to CurrentProfileKey, the same rule
            // LoadUsDisplayNamesForCurrentProfile uses, so the dialog and the runtime read the
            // same profile.
            string profileName = string.IsNullOrWhiteSpace(currentProfileName) ? CurrentProfileKey : currentProfileName;
            List<UsDisplayNameTarget> targets = new List<UsDisplayNameTarget>();
            // Targets are gathered for all four modes; if one mode throws, the targets already
            // added are kept and the dialog still opens.
            try
            {
                targets.AddRange(BuildUsDisplayNameTargets(HudSettingsForm.HudPreviewMode.Default));
                targets.AddRange(BuildUsDisplayNameTargets(HudSettingsForm.HudPreviewMode.Hyper));
                targets.AddRange(BuildUsDisplayNameTargets(HudSettingsForm.HudPreviewMode.Ultra));
                targets.AddRange(BuildUsDisplayNameTargets(HudSettingsForm.HudPreviewMode.Ultimate));
            }
            catch
            {
            }

            // Only one dialog instance exists at a time; a second request just reactivates it.
            if (_usDisplayNamesForm != null && !_usDisplayNamesForm.IsDisposed)
            {
                try
                {
                    _usDisplayNamesForm.BringToFront();
                    _usDisplayNamesForm.Activate();
                }
                catch
                {
                }
                return;
            }

            var dlg = new UsDisplayNamesForm(profileName, targets)
            {
                StartPosition = FormStartPosition.CenterParent,
                ShowInTaskbar = false,
                ShowIcon = false
            };
            // The field is set before the dialog is shown, so IsUsLabelDialogOpen already reports
            // true and runtime HUD updates stop while it opens.
            _usDisplayNamesForm = dlg;
            EnterUiModal();
            // The HUD shows the dialog's preview, so it stays in front while the dialog is open,
            // even while Settings has dropped its TopMost.
            bool hudWasTopMost = hudForm != null && hudForm.TopMost;
            if (hudForm != null && !hudForm.IsDisposed)
            {
                hudForm.TopMost = true;
                hudForm.BringToFront();
            }

            try
            {
                // Closing the dialog restores the HUD's TopMost state and then calls
                // CloseUsDialog, whichever way the dialog was shown.
                dlg.FormClosed += (_, __) =>
                {
                    if (hudForm != null && !hudForm.IsDisposed)
                        hudForm.TopMost = hudWasTopMost;
                    CloseUsDialog();
                };

                // A SettingsForm owner gets a non-modal child window attached to it; if showing or
                // attaching throws, the dialog is disposed and the shared state is reset.
                if (owner is SettingsForm settingsOwner)
                {
                    try
                    {
                        // Dedicated settings child form 먼저 표시 후 연결
                        dlg.Show(settingsOwner);
                        settingsOwner.AttachExclusiveSettingsChild(dlg);
                    }
                    catch
                    {
                        try
                        {
                            dlg.Dispose();
                        }
                        catch
                        {
                        }

                        CloseUsDialog();
                    }
                    // The return still runs the finally block, but after a successful Show the
                    // dialog is visible, so CloseUsDialog is not called there.
                    return;
                }

                if (owner is Form parentForm)
                {
                    // ShowDialog blocks until the user closes the dialog, so by the time the
                    // finally block runs the dialog is no longer visible.
                    dlg.ShowDialog(parentForm);
                }
                else
                {
                    dlg.ShowDialog();
                }
            }
            finally
            {
                // Resets the dialog state whenever the dialog is no longer showing, covering both
                // the modal paths and a failed non-modal show.
                if (dlg.IsDisposed || !dlg.Visible)
                {
                    CloseUsDialog();
                }
            }
        }

        /// <summary>
        /// Refreshes the mode buttons and the open dialog's palette, first moving itself onto the
        /// UI thread with BeginInvoke when called from another thread.
        /// </summary>
        internal void RefreshModeLinkedPaletteVisuals()
        {
            try
            {
                if (IsDisposed)
                    return;

                if (InvokeRequired)
                {
                    BeginInvoke((System.Windows.Forms.MethodInvoker)(() => RefreshModeLinkedPaletteVisuals()));
                    return;
                }

                UpdateModeButtonsVisual();

                try
                {
                    _usDisplayNamesForm?.RefreshModePaletteExternal();
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records which dialog row is selected, with its name and asset, under the names lock,
        /// then mirrors that selection onto the HUD preview.
        /// </summary>
        internal void SetUsDialogLiveSelection(string? key, string? name, UsLabelAssetSettings? asset)
        {
            lock (_hsDisplayNamesLock)
            {
                // Blank keys and names are stored as null, so TryGetUsDialogLiveOverrideKey treats
                // them as no live selection.
                _usLiveDialogSelectedKey = string.IsNullOrWhiteSpace(key) ? null : key;
                _usLiveDialogSelectedName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
                _usLiveDialogSelectedAsset = asset?.Clone();
            }

            ShowUsDialogLiveSelectionOnHud(_usLiveDialogSelectedName, _usLiveDialogSelectedAsset);
        }

        /// <summary>
        /// Clears the dialog's live selection, so name lookups go back to the stored maps, and
        /// clears the HUD preview.
        /// </summary>
        internal void ClearHsDialogLiveSelection()
        {
            lock (_hsDisplayNamesLock)
            {
                _usLiveDialogSelectedKey = null;
                _usLiveDialogSelectedName = null;
                _usLiveDialogSelectedAsset = null;
            }

            ShowUsDialogLiveSelectionOnHud(null, null);
        }

        /// <summary>The dialog's preview on the HUD: the selected row's name and image (null clears it).</summary>
        private void ShowUsDialogLiveSelectionOnHud(string? name, UsLabelAssetSettings? asset)
        {
            try
            {
                if (hudForm == null || hudForm.IsDisposed)
                    return;
                hudForm.SetUsLabelPreviewText(name);
                hudForm.SetUsLabelAsset(asset, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets every mode's last-action label to its "none" text and then clears the runtime
        /// HUD; the Ultra and Ultimate labels may be null and are skipped in that case.
        /// </summary>
        internal void ClearHsRuntimeActionPreview()
        {
            try
            {
                labelNormalMap.Text = Strings.NormalMapNone;
                labelHyperMap.Text = Strings.HyperMapNone;
                if (labelUltraMap != null)
                {
                    labelUltraMap.Text = Strings.UltraMapNone;
                }

                if (labelUltimateMap != null)
                {
                    labelUltimateMap.Text = Strings.UltimateMapNone;
                }

                ForceClearUsRuntimeHud();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the HUD's last-action text and label asset from the three runtime fields; mapped
        /// text takes precedence over pressed text.
        /// </summary>
        private void ApplyUsRuntimeHudComposite(bool playMappedSound)
        {
            try
            {
                // While the names dialog is open, the HUD shows the dialog's preview, so runtime
                // state is not pushed to it.
                if (IsUsLabelDialogOpen())
                {
                    return;
                }

                if (hudForm == null || hudForm.IsDisposed)
                {
                    return;
                }

                string? mapped = string.IsNullOrWhiteSpace(_usRuntimeMappedHudText) ? null : _usRuntimeMappedHudText;
                string? pressed = string.IsNullOrWhiteSpace(_usRuntimePressedHudText) ? null : _usRuntimePressedHudText;
                string? mappedAsset = string.IsNullOrWhiteSpace(_usRuntimeMappedAssetKey) ? null : _usRuntimeMappedAssetKey;

                // For example, with mapped "Dash" and pressed "A+B" the HUD shows "Dash"; with
                // mapped null it shows "A+B" after the turbo-marker option is applied.
                string combined = ApplyHudRuntimeTextOptions(mapped ?? pressed ?? string.Empty);
                try { AppLogger.Info($"[HUD_DIAG] ApplyUsRuntimeHudComposite mapped={mapped ?? "<null>"} pressed={pressed ?? "<null>"} asset={mappedAsset ?? "<null>"} final={combined}"); } catch { }
                try
                {
                    hudForm.SetLastActionText(combined);
                }
                catch
                {
                }

                // The asset path runs whenever there is mapped text or an asset key; pressed text
                // alone clears the asset, the preview and any pending sound.
                if (!string.IsNullOrWhiteSpace(mapped) || !string.IsNullOrWhiteSpace(mappedAsset))
                {
                    try
                    {
                        ApplyHsHudLabelAsset(mappedAsset, playMappedSound);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    CancelUsRuntimePendingSound();
                    _usRuntimeCurrentSoundKey = null;
                    try
                    {
                        hudForm.SetUsLabelAsset(null, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        hudForm.SetUsLabelPreviewText(null);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores trimmed mapped text, or null for blank input, and recomposes the HUD without
        /// playing a sound.
        /// </summary>
        private void SetUsRuntimeMappedHud(string? text)
        {
            try
            {
                _usRuntimeMappedHudText = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                ApplyUsRuntimeHudComposite(playMappedSound: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops the mapped text, the asset key and any pending sound while keeping the pressed
        /// text, then recomposes the HUD so pressed text can show again.
        /// </summary>
        private void ClearUsRuntimeMappedHud()
        {
            try
            {
                if (IsUsLabelDialogOpen())
                {
                    return;
                }

                // This flag is used only to decide whether to write a diagnostic log line, so
                // clearing an already empty state does not log.
                bool hadTextOrAsset = !string.IsNullOrWhiteSpace(_usRuntimeMappedHudText) ||
                                      !string.IsNullOrWhiteSpace(_usRuntimeMappedAssetKey);

                _usRuntimeMappedHudText = null;
                _usRuntimeMappedAssetKey = null;
                CancelUsRuntimePendingSound();
                _usRuntimeCurrentSoundKey = null;
                if (hadTextOrAsset)
                {
                    try { AppLogger.Info("[HUD_DIAG] ClearUsRuntimeMappedHud"); } catch { }
                }
                ApplyUsRuntimeHudComposite(playMappedSound: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores trimmed pressed text, or null for blank input, and recomposes the HUD; mapped
        /// text still wins if both are set.
        /// </summary>
        private void SetUsRuntimePressedHud(string? text)
        {
            try
            {
                _usRuntimePressedHudText = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                ApplyUsRuntimeHudComposite(playMappedSound: false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims the HUD text and, when HideTurboStateOnHud is set, removes the turbo markers; on
        /// any exception the trimmed text is returned unchanged.
        /// </summary>
        private string ApplyHudRuntimeTextOptions(string? text)
        {
            try
            {
                string value = (text ?? string.Empty).Trim();
                if (value.Length == 0)
                {
                    return value;
                }

                if (mainSettings != null && mainSettings.HideTurboStateOnHud)
                {
                    value = RemoveTurboStateMarkers(value);
                }

                return value;
            }
            catch
            {
                return (text ?? string.Empty).Trim();
            }
        }

        /// <summary>
        /// Removes markers shaped like "(Tx" or "(tX" followed by one or more digits and ")",
        /// together with the whitespace before them, then normalizes the '+' separators.
        /// </summary>
        private static string RemoveTurboStateMarkers(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string input = text.Trim();
            var sb = new StringBuilder(input.Length);

            for (int i = 0; i < input.Length; i++)
            {
                // The i + 3 bound requires at least one character after "(Tx", so a marker cut off
                // at the end of the string is kept as plain text.
                if (input[i] == '(' &&
                    i + 3 < input.Length &&
                    (input[i + 1] == 'T' || input[i + 1] == 't') &&
                    (input[i + 2] == 'x' || input[i + 2] == 'X'))
                {
                    int j = i + 3;
                    bool hasDigit = false;
                    while (j < input.Length && char.IsDigit(input[j]))
                    {
                        hasDigit = true;
                        j++;
                    }

                    // Without digits or a closing parenthesis, as in "(Tx)" or "(Tx2", the '(' is
                    // copied as an ordinary character and scanning carries on.
                    if (hasDigit && j < input.Length && input[j] == ')')
                    {
                        // Remove marker and any whitespace before it.
                        while (sb.Length > 0 && char.IsWhiteSpace(sb[sb.Length - 1]))
                        {
                            sb.Length--;
                        }

                        // Setting i to the ')' position and continuing makes the loop's increment
                        // step past the whole marker.
                        i = j;
                        continue;
                    }
                }

                sb.Append(input[i]);
            }

            // For example, "A (Tx2) + B" becomes "A + B" after the marker is removed, and
            // splitting on '+' with trimming then gives "A+B"; empty parts such as those from
            // "A++B" are dropped.
            var normalizedParts = sb.ToString()
                .Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0);

            return string.Join("+", normalizedParts);
        }

        private string GetUsRuntimePressedHudText()
        {
            try
            {
                return _usRuntimePressedHudText ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reports whether any keyboard key or controller code is still held, reading both sets
        /// under _inputStateLock so they come from the same moment.
        /// </summary>
        private bool HasAnyPhysicalInputsHeld()
        {
            try
            {
                lock (_inputStateLock)
                {
                    return pressedKeys.Count > 0 || pressedControllerCodes.Count > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses how far to clear the HUD: active mapping output keeps the composite, held inputs
        /// clear only the mapped part, and no input at all clears everything.
        /// </summary>
        private void ClearUsRuntimeHudByPhysicalState()
        {
            try
            {
                if (HasAnyActiveRuntimeMappingOutput())
                {
                    ApplyUsRuntimeHudComposite(playMappedSound: false);
                    return;
                }

                if (HasAnyPhysicalInputsHeld())
                {
                    ClearUsRuntimeMappedHud();
                }
                else
                {
                    ForceClearUsRuntimeHud();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears all three runtime fields and blanks the HUD's text, asset and preview; this does
        /// nothing while the dialog is open, so the dialog's preview is kept.
        /// </summary>
        private void ForceClearUsRuntimeHud()
        {
            try
            {
                if (IsUsLabelDialogOpen())
                {
                    return;
                }

                _usRuntimeMappedHudText = null;
                _usRuntimePressedHudText = null;
                _usRuntimeMappedAssetKey = null;

                // The fields are cleared even when there is no HUD, so a HUD created later starts
                // from an empty state.
                if (hudForm == null || hudForm.IsDisposed)
                {
                    return;
                }

                try { AppLogger.Info("[HUD_DIAG] ForceClearUsRuntimeHud"); } catch { }
                try
                {
                    hudForm.SetLastActionText(string.Empty);
                }
                catch
                {
                }

                try
                {
                    hudForm.SetUsLabelAsset(null, false);
                }
                catch
                {
                }

                try
                {
                    hudForm.SetUsLabelPreviewText(null);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The dialog counts as open as long as the field holds an undisposed instance, visible or
        /// not.
        /// </summary>
        private bool IsUsLabelDialogOpen()
        {
            return _usDisplayNamesForm != null && !_usDisplayNamesForm.IsDisposed;
        }


        internal bool IsUsLabelRuntimeSuppressed()
        {
            return IsUsLabelDialogOpen();
        }

        /// <summary>
        /// Entry point for setting the mapped HUD text; it does nothing while the dialog is open
        /// and otherwise logs the text and stores it as the mapped text.
        /// </summary>
        private void TrySetUsRuntimeHudText(string? text)
        {
            try
            {
                if (IsUsLabelDialogOpen())
                {
                    return;
                }

                try { AppLogger.Info("[HUD_DIAG] TrySetUsRuntimeHudText text=" + (text ?? string.Empty)); } catch { }
                SetUsRuntimeMappedHud(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the mapped asset key and decides whether its sound plays now, later, or not at all.
        /// </summary>
        private void TryApplyUsRuntimeLabelAsset(string? key, bool playSound)
        {
            try
            {
                if (IsUsLabelDialogOpen())
                {
                    return;
                }

                _usRuntimeMappedAssetKey = string.IsNullOrWhiteSpace(key) ? null : key;

                // With neither mapped text nor a key there is nothing to show, so the sound, asset
                // and preview are all cleared directly.
                if (string.IsNullOrWhiteSpace(_usRuntimeMappedHudText) &&
                    string.IsNullOrWhiteSpace(key))
                {
                    CancelUsRuntimePendingSound();
                    _usRuntimeCurrentSoundKey = null;
                    try
                    {
                        hudForm?.SetUsLabelAsset(null, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        hudForm?.SetUsLabelPreviewText(null);
                    }
                    catch
                    {
                    }
                    return;
                }

                // When no sound is wanted, any pending sound is cancelled and only the visuals are
                // recomposed.
                if (!playSound || string.IsNullOrWhiteSpace(key))
                {
                    CancelUsRuntimePendingSound();
                    _usRuntimeCurrentSoundKey = null;
                    ApplyUsRuntimeHudComposite(playMappedSound: false);
                    return;
                }

                // If this button is part of a known combo, the sound waits in case the second
                // button arrives and the combo's label replaces this one.
                if (ShouldDelayUsRuntimeSoundForPotentialCombo(key))
                {
                    // A repeat of the key that is already pending or already playing is ignored,
                    // so the timer is not restarted and the sound is not played twice.
                    if (string.Equals(_usRuntimePendingSoundKey, key, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(_usRuntimeCurrentSoundKey, key, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // First keep the single label visually immediate, but delay its sound until the
                    // possible second physical button has had time to arrive.
                    CancelUsRuntimePendingSound();
                    ApplyHsHudLabelAsset(key, playSound: false);
                    // After the 30 ms delay the tick handler plays this key's sound, unless a
                    // later cancel or reschedule has changed the generation.
                    ScheduleUsRuntimePendingSound(key, 30);
                    return;
                }

                // Otherwise the sound plays right away and the key is recorded as the one
                // currently sounding.
                CancelUsRuntimePendingSound();
                _usRuntimeCurrentSoundKey = key;
                ApplyHsHudLabelAsset(key, playSound: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Arms a single reusable UI timer that plays the pending key's sound once after delayMs,
        /// unless another schedule or a cancel happens first.
        /// </summary>
        private void ScheduleUsRuntimePendingSound(string key, int delayMs)
        {
            try
            {
                if (hudForm == null || hudForm.IsDisposed)
                {
                    return;
                }

                // Each schedule gets a new generation number; the tick plays only if no cancel or
                // later schedule has increased the counter since. For example, a schedule sets
                // both values to 5, a cancel raises the counter to 6, and the tick sees 5 and 6
                // and returns.
                _usRuntimePendingSoundGeneration++;
                _usRuntimePendingSoundTargetGeneration = _usRuntimePendingSoundGeneration;
                _usRuntimePendingSoundKey = key;

                // The timer is created once and reused, so only one Tick handler is ever attached.
                if (_usRuntimePendingSoundTimer == null)
                {
                    _usRuntimePendingSoundTimer = new WindowsTimer();
                    _usRuntimePendingSoundTimer.Tick += (_, __) =>
                    {
                        try
                        {
                            // The timer is stopped at the start of each tick, so every schedule
                            // fires at most once.
                            _usRuntimePendingSoundTimer?.Stop();
                            if (_usRuntimePendingSoundTargetGeneration != _usRuntimePendingSoundGeneration)
                            {
                                return;
                            }

                            // The dialog may have opened during the delay, and runtime sounds are
                            // suppressed while it is open.
                            if (IsUsLabelDialogOpen())
                            {
                                return;
                            }

                            string? pendingKey = _usRuntimePendingSoundKey;
                            if (string.IsNullOrWhiteSpace(pendingKey))
                            {
                                return;
                            }

                            _usRuntimeCurrentSoundKey = pendingKey;
                            ApplyHsHudLabelAsset(pendingKey, playSound: true);
                        }
                        catch
                        {
                        }
                    };
                }

                // Stopping before Start restarts the countdown, so a reschedule waits the full new
                // delay.
                _usRuntimePendingSoundTimer.Stop();
                // Math.Max keeps the interval at least 1 ms, since a Windows Forms timer rejects
                // an interval below 1.
                _usRuntimePendingSoundTimer.Interval = Math.Max(1, delayMs);
                _usRuntimePendingSoundTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invalidates any scheduled tick by raising the generation, and forgets both the pending
        /// key and the key currently sounding.
        /// </summary>
        private void CancelUsRuntimePendingSound()
        {
            try
            {
                _usRuntimePendingSoundGeneration++;
                _usRuntimePendingSoundKey = null;
                _usRuntimeCurrentSoundKey = null;
                _usRuntimePendingSoundTimer?.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when a single-button key of the form "prefix|tab|button" appears inside a
        /// combo key for the same mode and tab, either the dialog's live selection or a saved key.
        /// </summary>
        private bool ShouldDelayUsRuntimeSoundForPotentialCombo(string key)
        {
            try
            {
                string? combo;
                List<string> orderKeys;
                // A key that is already a combo cannot be part of a larger combo here, so it never
                // delays.
                if (TryParseHsComboKey(key, out _, out _, out _))
                {
                    return false;
                }

                string[] parts = key.Split('|');
                if (parts.Length < 3)
                {
                    return false;
                }

                // The first part is the mode prefix produced by GetHsModePrefix, for example "H"
                // in "H|1|2".
                HudSettingsForm.HudPreviewMode keyMode = UsDisplayNamesForm.KeyPrefixToPreviewMode(parts[0]);

                if (!int.TryParse(parts[1], out int tabIndex))
                {
                    return false;
                }

                if (!int.TryParse(parts[2], out int buttonIndex))
                {
                    return false;
                }

                // The live selection and a copy of the key order are read under the lock, so the
                // scans below run without holding it.
                lock (_hsDisplayNamesLock)
                {
                    combo = _usLiveDialogSelectedKey;
                    orderKeys = new List<string>(_hsDisplayKeyOrder);
                }
                if (!string.IsNullOrWhiteSpace(combo) &&
                    TryParseHsComboKey(combo, out HudSettingsForm.HudPreviewMode parsedMode, out int parsedTab, out int[] parsedIndices))
                {
                    // For example, key "H|1|2" matches a combo key "H|1|2+5" because the mode, tab
                    // and button index all agree.
                    if (parsedMode == keyMode &&
                        parsedTab == tabIndex &&
                        parsedIndices.Contains(buttonIndex))
                    {
                        return true;
                    }
                }

                foreach (string orderKey in orderKeys)
                {
                    if (!string.IsNullOrWhiteSpace(orderKey) &&
                        TryParseHsComboKey(orderKey, out HudSettingsForm.HudPreviewMode orderMode, out int orderTab, out int[] orderIndices) &&
                        orderMode == keyMode &&
                        orderTab == tabIndex &&
                        orderIndices.Contains(buttonIndex))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false only when the dialog has no live selection; otherwise returns true, giving
        /// the name and asset only when the key matches the selection ignoring case.
        /// </summary>
        private bool TryGetUsDialogLiveOverrideKey(string key, out string? name, out UsLabelAssetSettings? asset)
        {
            lock (_hsDisplayNamesLock)
            {
                if (string.IsNullOrWhiteSpace(_usLiveDialogSelectedKey))
                {
                    name = null;
                    asset = null;
                    return false;
                }

                // While a row is selected, every other key gets true with a null name, so callers
                // report no name for those keys instead of reading the stored maps.
                if (!string.Equals(_usLiveDialogSelectedKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    name = null;
                    asset = null;
                    return true;
                }

                name = _usLiveDialogSelectedName;
                asset = _usLiveDialogSelectedAsset?.Clone();
                return true;
            }
        }

        /// <summary>
        /// Loads the current profile's names and assets and builds a display order, then replaces
        /// all three shared collections together under the lock.
        /// </summary>
        private void LoadUsDisplayNamesForCurrentProfile()
        {
            UsDisplayNamesSettings data = UsDisplayNamesSettingsManager.Load(string.IsNullOrWhiteSpace(currentProfileName) ? CurrentProfileKey : currentProfileName);

            var namesMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var assetsMap = new Dictionary<string, UsLabelAssetSettings>(StringComparer.OrdinalIgnoreCase);
            var orderKeys = new List<string>();

            try
            {
                foreach (var kv in data.Names)
                {
                    // Entries with a blank key or a blank name are dropped, and the stored names
                    // are trimmed.
                    if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value))
                    {
                        continue;
                    }

                    namesMap[kv.Key] = kv.Value.Trim();
                }

                foreach (var kv in data.Assets ?? new Dictionary<string, UsLabelAssetSettings>())
                {
                    if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value == null)
                    {
                        continue;
                    }

                    assetsMap[kv.Key] = kv.Value.Clone();
                }

                // The order starts with the saved Order list, keeping only keys that still have a
                // name or an asset; remaining name keys follow, then asset-only keys, each key
                // once ignoring case.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string key in data.Order)
                {
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        continue;
                    }

                    if (!namesMap.ContainsKey(key) && !assetsMap.ContainsKey(key))
                    {
                        continue;
                    }

                    if (seen.Add(key))
                    {
                        orderKeys.Add(key);
                    }
                }

                foreach (string key in namesMap.Keys)
                {
                    if (seen.Add(key))
                    {
                        orderKeys.Add(key);
                    }
                }

                foreach (string key in assetsMap.Keys)
                {
                    if (seen.Add(key))
                    {
                        orderKeys.Add(key);
                    }
                }
            }
            catch
            {
            }

            // Readers see either the old set of collections or the new one, never a mix, because
            // all three references are swapped inside one lock.
            lock (_hsDisplayNamesLock)
            {
                _hsDisplayNameByKey = namesMap;
                _usLabelAssetsByKey = assetsMap;
                _hsDisplayKeyOrder = orderKeys;
            }
        }

        /// <summary>
        /// Maps a preview mode to its one-letter key prefix; Default, and any value not listed,
        /// maps to "N".
        /// </summary>
        private static string GetHsModePrefix(HudSettingsForm.HudPreviewMode mode)
        {
            return mode switch
            {
                HudSettingsForm.HudPreviewMode.Hyper => "H",
                HudSettingsForm.HudPreviewMode.Ultra => "U",
                HudSettingsForm.HudPreviewMode.Ultimate => "T",
                _ => "N"
            };
        }

        private static HudSettingsForm.HudPreviewMode GetUsPreviewMode(UiMode mode)
        {
            return mode switch
            {
                UiMode.Hyper => HudSettingsForm.HudPreviewMode.Hyper,
                UiMode.Ultra => HudSettingsForm.HudPreviewMode.Ultra,
                UiMode.Ultimate => HudSettingsForm.HudPreviewMode.Ultimate,
                _ => HudSettingsForm.HudPreviewMode.Default
            };
        }

        private static UiMode GetUiModeFromPreview(HudSettingsForm.HudPreviewMode mode)
        {
            return mode switch
            {
                HudSettingsForm.HudPreviewMode.Hyper => UiMode.Hyper,
                HudSettingsForm.HudPreviewMode.Ultra => UiMode.Ultra,
                HudSettingsForm.HudPreviewMode.Ultimate => UiMode.Ultimate,
                _ => UiMode.Normal
            };
        }

        /// <summary>
        /// Single-button keys look like "N|0|3": mode prefix, tab index and button index separated
        /// by '|'.
        /// </summary>
        private static string BuildUsDisplayKey(HudSettingsForm.HudPreviewMode mode, int tabIndex, int buttonIndex)
        {
            return $"{GetHsModePrefix(mode)}|{tabIndex}|{buttonIndex}";
        }

        private static string BuildUsDisplayComboKey(HudSettingsForm.HudPreviewMode mode, int tabIndex, IEnumerable<int> buttonIndices)
        {
            // Duplicate indices are removed and the rest sorted, so Ultra, tab 2 and buttons {5,
            // 1, 5} all give "U|2|1+5" whatever order the buttons were pressed in.
            string indices = string.Join("+", buttonIndices.Distinct().OrderBy(x => x));
            return $"{GetHsModePrefix(mode)}|{tabIndex}|{indices}";
        }

        /// <summary>
        /// Looks up the name for one button; an active live dialog selection takes precedence over
        /// the stored names map.
        /// </summary>
        private bool TryGetUsDisplayName(HudSettingsForm.HudPreviewMode mode, int tabIndex, int buttonIndex, out string name)
        {
            name = "";
            string key = BuildUsDisplayKey(mode, tabIndex, buttonIndex);

            // The live check may end the lookup with false even when the stored map has a name,
            // because another row is currently selected.
            if (TryGetUsDialogLiveOverrideKey(key, out string? liveName, out _))
            {
                if (!string.IsNullOrWhiteSpace(liveName))
                {
                    name = liveName!;
                    return true;
                }

                return false;
            }

            lock (_hsDisplayNamesLock)
            {
                if (_hsDisplayNameByKey.TryGetValue(key, out string? storedName) &&
                    !string.IsNullOrWhiteSpace(storedName))
                {
                    name = storedName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The bool overload picks Hyper for true and Default for false.
        /// </summary>
        private bool TryGetUsDisplayName(bool forHyper, int tabIndex, int buttonIndex, out string name)
        {
            return TryGetUsDisplayName(forHyper ? HudSettingsForm.HudPreviewMode.Hyper : HudSettingsForm.HudPreviewMode.Default, tabIndex, buttonIndex, out name);
        }

        private bool TryGetUsDisplayName(UiMode mode, int tabIndex, int buttonIndex, out string name)
        {
            return TryGetUsDisplayName(GetUsPreviewMode(mode), tabIndex, buttonIndex, out name);
        }

        /// <summary>
        /// Returns the personalized name if one resolves, and the given fallback otherwise.
        /// </summary>
        private string ApplyUsDisplayName(HudSettingsForm.HudPreviewMode mode, int tabIndex, int buttonIndex, string fallback)
        {
            if (TryGetUsDisplayName(mode, tabIndex, buttonIndex, out string personalized))
            {
                return personalized;
            }

            return fallback;
        }

        private string ApplyUsDisplayName(bool forHyper, int tabIndex, int buttonIndex, string fallback)
        {
            return ApplyUsDisplayName(forHyper ? HudSettingsForm.HudPreviewMode.Hyper : HudSettingsForm.HudPreviewMode.Default, tabIndex, buttonIndex, fallback);
        }

        private string ApplyUsDisplayName(UiMode mode, int tabIndex, int buttonIndex, string fallback)
        {
            return ApplyUsDisplayName(GetUsPreviewMode(mode), tabIndex, buttonIndex, fallback);
        }

        /// <summary>
        /// Looks up a name by a ready-made key, single or combo, using the same
        /// live-selection-first rule and trimming the result.
        /// </summary>
        private bool TryGetUsDisplayNameByKey(string key, out string name)
        {
            name = string.Empty;
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            if (TryGetUsDialogLiveOverrideKey(key, out string? liveName, out _))
            {
                if (!string.IsNullOrWhiteSpace(liveName))
                {
                    name = liveName!.Trim();
                    return true;
                }

                return false;
            }

            lock (_hsDisplayNamesLock)
            {
                if (_hsDisplayNameByKey.TryGetValue(key, out string? storedName) &&
                    !string.IsNullOrWhiteSpace(storedName))
                {
                    name = storedName.Trim();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up the name for a two-button combo; pressing the same button twice is not a combo
        /// and returns false.
        /// </summary>
        private bool TryGetUsComboDisplayName(HudSettingsForm.HudPreviewMode mode, int tabIndex, int buttonIndexA, int buttonIndexB, out string name)
        {
            name = "";
            if (buttonIndexA == buttonIndexB)
            {
                return false;
            }

            // Sorting the pair makes (5, 1) and (1, 5) resolve to the same key, "prefix|tab|1+5".
            int left = Math.Min(buttonIndexA, buttonIndexB);
            int right = Math.Max(buttonIndexA, buttonIndexB);

            var comboKey = BuildUsDisplayComboKey(mode, tabIndex, new[] { left, right });
            if (TryGetUsDialogLiveOverrideKey(comboKey, out string? liveName, out _))
            {
                if (!string.IsNullOrWhiteSpace(liveName))
                {
                    name = liveName!;
                    return true;
                }

                return false;
            }

            lock (_hsDisplayNamesLock)
            {
                if (_hsDisplayNameByKey.TryGetValue(comboKey, out string? stored) &&
                    !string.IsNullOrWhiteSpace(stored))
                {
                    name = stored;
                    return true;
                }
            }

            return false;
        }
    }
}
