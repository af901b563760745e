/*
 * Runs the mapping editor's key-capture text boxes, the Hyper and Ultra physical-input boxes, and
 * the formatting of raw input tokens for the capture boxes and the pressed-input label. Capture
 * state is shared form-wide: activeKeyCapture, its three allow flags and five key/controller sets
 * must be set and cleared together, and starting, switching, committing or cancelling always
 * resets them as a group. Hyper and Ultra physical captures use their own target fields, and a
 * synthetic key checks them before the text-box target. Key-down and key-up events update
 * pressedKeys and two tick maps under _inputStateLock, then refresh the label outside the lock.
 * Pressed parts can be merged into user-named pad chords, with longer chords taking priority.
 */
using BrivaNix.Controllers;

namespace BrivaNix
{
    public partial class Form1 : Form
    {
        #region _MappingEnableDisable

        /// <summary>
        /// Exactly one input widget is shown: txtKey for rKey, comboSpecial for rSpecial, and
        /// comboOther in every other case, including when neither of those radios is checked.
        /// txtKey is also disabled while hidden, so a disabled box cannot take focus and start a
        /// capture.
        /// </summary>
        internal void UpdateMappingMode(MappingControls m)
        {
            if (m.rKey.Checked)
            {
                m.txtKey.Enabled = true;
                m.txtKey.Visible = true;
                m.comboSpecial.Visible = false;
                m.comboOther.Visible = false;
            }
            else if (m.rSpecial.Checked)
            {
                m.txtKey.Enabled = false;
                m.txtKey.Visible = false;
                m.comboSpecial.Visible = true;
                m.comboOther.Visible = false;
            }
            else
            {
                m.txtKey.Enabled = false;
                m.txtKey.Visible = false;
                m.comboSpecial.Visible = false;
                m.comboOther.Visible = true;
            }
        }

        /// <summary>
        /// Hiding the modifier panel also unchecks all four modifiers, so a hidden panel never
        /// leaves Shift/Ctrl/Alt/Win applied to the mapping. Each box is only written when it is
        /// currently checked.
        /// </summary>
        internal void ToggleModifierPanel(MappingControls m)
        {
            bool on = m.chkUseModifier.Checked;
            m.panelModifiers.Visible = on;
            if (!on)
            {
                if (m.chkShift.Checked) m.chkShift.Checked = false;
                if (m.chkCtrl.Checked) m.chkCtrl.Checked = false;
                if (m.chkAlt.Checked) m.chkAlt.Checked = false;
                if (m.chkWin.Checked) m.chkWin.Checked = false;
            }
        }

        #endregion

        #region _KeyTextBox

        // Click/DoubleClick starts capture
        private void KeyText_Click(object? sender, EventArgs e)
        {
            // Only TextBox senders are handled; anything else is ignored.
            if (sender is not TextBox tb) return;

            // A one-shot flag: the first click after it is set is swallowed and the flag is reset,
            // so later clicks start capture normally.
            if (suppressNextKeyTextClick)
            {
                suppressNextKeyTextClick = false;
                return;
            }

            // Clicking the box that is already capturing does nothing, so the keys and controller
            // parts gathered so far are not wiped by a restart.
            if (ReferenceEquals(activeKeyCapture, tb))
                return;

            StartKeyTextCapture(tb);
        }

        /// <summary>
        /// Unlike a single click, a double-click skips the suppress and same-box checks, so on the
        /// active box it clears the gathered parts and shows the waiting text again.
        /// </summary>
        private void KeyText_DoubleClick(object? sender, EventArgs e)
        {
            if (sender is TextBox tb)
                StartKeyTextCapture(tb);
        }

        private void KeyText_LostFocus(object? sender, EventArgs e)
        {
            // Focus loss cancels only when this box is the active target; the box returns to its
            // stored text and a partial chord is not committed.
            if (sender is TextBox tb && ReferenceEquals(activeKeyCapture, tb))
                CancelActiveKeyCaptureAndRestore();
        }

        // Commits live capture state only when there is a real value.
        // Empty / placeholder edits are treated as cancellation, not a committed blank.
        private bool HasCommittedKeyCaptureValue(TextBox tb)
        {
            try
            {
                // A stored value counts as committed whatever the box shows. Otherwise the live
                // text counts unless it is empty, "-", the waiting placeholder (exact match), or
                // the unset-combo text (case-insensitive). For example, no stored text and a live
                // "-" gives false. Any exception also gives false.
                var meta = tb.Tag as KeyCaptureMeta;
                if (!string.IsNullOrWhiteSpace(meta?.StoredKeyText))
                    return true;

                var live = (tb.Text ?? string.Empty).Trim();
                if (live.Length == 0)
                    return false;

                if (live == "-")
                    return false;

                if (string.Equals(live, Strings.KeyCaptureWaiting, StringComparison.Ordinal))
                    return false;

                if (string.Equals(live, Strings.ComboUnset, StringComparison.OrdinalIgnoreCase))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        // Keep the visible box aligned with stored state on cancel.
        private void RestoreKeyCaptureText(TextBox tb)
        {
            try
            {
                // With a stored value the box is reformatted from it. Without one, only the
                // waiting placeholder is cleared, and any other text is left as it is.
                var meta = tb.Tag as KeyCaptureMeta;
                var stored = meta?.StoredKeyText ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(stored))
                {
                    tb.Text = FormatKeyCaptureDisplay(stored);
                    return;
                }

                // If it still looks in-progress / placeholder, clear it.
                if (string.Equals(tb.Text, Strings.KeyCaptureWaiting, StringComparison.Ordinal))
                    tb.Text = string.Empty;
            }
            catch
            {
                // last resort no-op
            }
        }

        // Synthetic unlock keystrokes can enter Form1 here.
        // Returns true if the key was committed to an active capture target:
        //   - Hyper Key Physical Input
        //   - Ultra Key Physical Input
        //   - KEY_* source mapping row
        // and therefore must be SUPPRESSED from normal BrivaNix parsing.
        private bool CommitAnyActiveCaptureFromSyntheticKey(Keys keyCode)
        {
            // Targets are checked in order: Hyper physical, then Ultra physical, then the key text
            // box. False means no target took the key, so normal parsing continues. A key that
            // normalizes to None is never consumed.
            keyCode = NormalizeRuntimeKeyboardKey(keyCode);
            if (keyCode == Keys.None)
                return false;

            if (activeHyperPhysicalCapture is not null)
            {
                // The physical target is cleared before the input is set, so each physical capture
                // takes one key and then ends.
                activeHyperPhysicalCapture = null;
                SetHyperPhysicalInputFromKey(keyCode);
                ShowModifierPhysicalLayerTriggerWarning(keyCode, UiMode.Hyper);
                EndControllerCaptureIfActive();
                MarkDirty();
                return true;
            }

            if (activeUltraPhysicalCapture is not null)
            {
                activeUltraPhysicalCapture = null;
                SetUltraPhysicalInputFromKey(keyCode);
                ShowModifierPhysicalLayerTriggerWarning(keyCode, UiMode.Ultra);
                EndControllerCaptureIfActive();
                MarkDirty();
                return true;
            }

            if (activeKeyCapture is null)
                return false;

            // The raw token is the Keys enum name, for example Keys.D5 gives "D5". That is what
            // gets stored; only the displayed text is formatted.
            var keyText = keyCode.ToString();
            RememberLastAnyInput(keyText);

            // Translation physical-trigger targets skip the reserved-layer check. When the key is
            // rejected it is still reported as consumed, but the return comes before the reset
            // below, so the box keeps capturing.
            if (!IsTranslationPhysicalTriggerCaptureTarget(activeKeyCapture) &&
                RejectReservedLayerTriggerCaptureIfNeeded(keyText))
                return true;

            // If writing the meta or formatting throws, the box falls back to the raw token; a
            // failure there is ignored as well.
            try
            {
                if (activeKeyCapture.Tag is KeyCaptureMeta meta)
                    meta.StoredKeyText = keyText;

                activeKeyCapture.Text = FormatKeyCaptureDisplay(keyText);
            }
            catch
            {
                try
                {
                    activeKeyCapture.Text = keyText;
                }
                catch
                {
                }
            }

            // This reset matches the cancel and switch paths; leaving any of these sets filled
            // would carry stale keys into the next capture.
            activeKeyCapture = null;
            activeKeyCaptureAllowController = false;
            activeKeyCaptureAllowChord = false;
            activeKeyCaptureAllowControllerChord = false;
            keyCaptureKeysDown.Clear();
            keyCaptureKeysAll.Clear();
            controllerCaptureDown.Clear();
            controllerCaptureAllSet.Clear();
            controllerCaptureAllOrder.Clear();
            EndControllerCaptureIfActive();
            MarkDirty();
            // A commit marks the form dirty and notifies the row editor; the cancel path does
            // neither.
            OnRowEdited();
            return true;
        }

        private void CancelActiveKeyCaptureAndRestore()
        {
            // The target is kept in a local because the finally block nulls activeKeyCapture, and
            // the translation-trigger check after it still needs to see which box was cancelled.
            var target = activeKeyCapture;

            try
            {
                if (target is not null)
                    RestoreKeyCaptureText(target);
            }
            catch
            {
            }
            finally
            {
                // The reset runs in finally so the capture state is cleared even if restoring the
                // text throws.
                activeKeyCapture = null;
                activeKeyCaptureAllowController = false;
                activeKeyCaptureAllowChord = false;
                activeKeyCaptureAllowControllerChord = false;
                keyCaptureKeysDown.Clear();
                keyCaptureKeysAll.Clear();
                controllerCaptureDown.Clear();
                controllerCaptureAllSet.Clear();
                controllerCaptureAllOrder.Clear();
                EndControllerCaptureIfActive();
            }

            // Translation-trigger cleanup runs only after the shared capture state has been reset.
            if (IsTranslationPhysicalTriggerCaptureTarget(target))
                CancelTranslationPhysicalTriggerCapture();
        }

        private void StartKeyTextCapture(TextBox tb)
        {
            // The previous box must be resolved first, because that commit reads the allow flags
            // and sets that are cleared just below.
            CommitPendingKeyCaptureIfSwitching(tb);

            activeKeyCapture = tb;
            PrimeSpecialToggleBaselines();

            var meta = tb.Tag as KeyCaptureMeta;
            // A box whose Tag is not a KeyCaptureMeta gets all three flags false, so it captures
            // without controller or chord input.
            activeKeyCaptureAllowController = meta?.AllowController ?? false;
            activeKeyCaptureAllowChord = meta?.AllowChord ?? false;
            activeKeyCaptureAllowControllerChord = meta?.AllowControllerChord ?? false;

            keyCaptureKeysDown.Clear();
            keyCaptureKeysAll.Clear();
            controllerCaptureDown.Clear();
            controllerCaptureAllSet.Clear();
            controllerCaptureAllOrder.Clear();

            // The waiting placeholder is treated as "no value" by HasCommittedKeyCaptureValue and
            // RestoreKeyCaptureText, so cancelling never stores it.
            tb.Text = Strings.KeyCaptureWaiting;

            // Controller capture starts only when the box's meta allows controller input; the
            // physical boxes start it unconditionally.
            if (activeKeyCaptureAllowController)
                BeginControllerCaptureIfNeeded();
        }

        // Switching to another capture box commits what was captured so far
        // in the previous box, or restores its stored text.
        private void CommitPendingKeyCaptureIfSwitching(TextBox nextTarget)
        {
            if (activeKeyCapture is null)
                return;

            // Restarting on the same box is not a switch, so nothing is committed.
            if (ReferenceEquals(activeKeyCapture, nextTarget))
                return;

            var previous = activeKeyCapture;
            var meta = previous.Tag as KeyCaptureMeta;
            bool committed = false;

            try
            {
                // A chord is committed only when chord or controller input is allowed and at least
                // one key or controller part was gathered. Otherwise the box goes back to its
                // stored text, or has the waiting placeholder cleared.
                if ((activeKeyCaptureAllowController || activeKeyCaptureAllowChord) &&
                    (controllerCaptureAllOrder.Count > 0 || keyCaptureKeysAll.Count > 0))
                {
                    var captured = BuildCapturedMixedChordText();
                    if (!string.IsNullOrWhiteSpace(captured))
                    {
                        // A chord reserved by an upper-layer trigger is not stored; the box goes
                        // back to its previous text. Translation physical-trigger targets skip
                        // this check.
                        if (!IsTranslationPhysicalTriggerCaptureTarget(previous) &&
                            IsInputReservedByUpperLayerTriggerForCapture(captured, previous, out _))
                        {
                            RestoreKeyCaptureText(previous);
                            committed = false;
                        }
                        else
                        {
                            if (meta is not null)
                                meta.StoredKeyText = captured;

                            previous.Text = FormatKeyCaptureDisplay(captured);
                            committed = true;
                        }
                    }
                }
                else if (meta is not null && !string.IsNullOrWhiteSpace(meta.StoredKeyText))
                {
                    previous.Text = FormatKeyCaptureDisplay(meta.StoredKeyText);
                }
                else if (string.Equals(previous.Text, Strings.KeyCaptureWaiting, StringComparison.Ordinal))
                {
                    previous.Text = string.Empty;
                }
            }
            catch
            {
            }
            finally
            {
                // The shared capture state is cleared whether or not the commit succeeded or
                // threw.
                activeKeyCapture = null;
                activeKeyCaptureAllowController = false;
                activeKeyCaptureAllowChord = false;
                activeKeyCaptureAllowControllerChord = false;
                keyCaptureKeysDown.Clear();
                keyCaptureKeysAll.Clear();
                controllerCaptureDown.Clear();
                controllerCaptureAllSet.Clear();
                controllerCaptureAllOrder.Clear();
                EndControllerCaptureIfActive();
            }

            // Dirty marking and OnRowEdited run after the reset, so any handler they trigger sees
            // no active capture. They run only for a real commit.
            if (committed)
            {
                MarkDirty();
                OnRowEdited();
            }
        }

        // Right click clears the physical input, left click starts capture.
        private void HyperPhysicalText_MouseDown(object? sender, MouseEventArgs e)
        {
            // Only TextBox senders are handled.
            if (sender is not TextBox tb) return;

            // A right click clears the bound Hyper input at once, without starting a capture.
            // Buttons other than left and right are ignored.
            if (e.Button == MouseButtons.Right)
            {
                activeHyperPhysicalCapture = null;
                ClearHyperPhysicalInput();
                EndControllerCaptureIfActive();
                MarkDirty();
                return;
            }

            if (e.Button != MouseButtons.Left)
                return;

            // A left click takes over from any text-box capture by nulling activeKeyCapture
            // directly; its text is not restored and its sets are not cleared here.
            activeKeyCapture = null;
            PrimeSpecialToggleBaselines();
            activeHyperPhysicalCapture = tb;
            tb.Text = Strings.HyperPhysicalWaitingShort;
            tb.ForeColor = Color.AliceBlue;
            BeginControllerCaptureIfNeeded();
        }

        private void HyperPhysicalText_LostFocus(object? sender, EventArgs e)
        {
            // Focus loss acts only while waiting for input. It then clears the Hyper input itself,
            // not just the pending capture, so leaving the box mid-capture removes the previous
            // binding.
            if (activeHyperPhysicalCapture is null)
                return;

            activeHyperPhysicalCapture = null;
            ClearHyperPhysicalInput();
            EndControllerCaptureIfActive();
            MarkDirty();
        }

        private void UltraPhysicalText_MouseDown(object? sender, MouseEventArgs e)
        {
            if (sender is not TextBox tb) return;

            // Same flow as the Hyper box: a right click clears the input, a left click starts
            // capture, and other buttons are ignored.
            if (e.Button == MouseButtons.Right)
            {
                activeUltraPhysicalCapture = null;
                ClearUltraPhysicalInput();
                EndControllerCaptureIfActive();
                MarkDirty();
                return;
            }

            if (e.Button != MouseButtons.Left)
                return;

            activeKeyCapture = null;
            PrimeSpecialToggleBaselines();
            activeUltraPhysicalCapture = tb;
            tb.Text = Strings.UltraPhysicalWaitingShort;
            tb.ForeColor = Color.AliceBlue;
            BeginControllerCaptureIfNeeded();
        }

        private void UltraPhysicalText_LostFocus(object? sender, EventArgs e)
        {
            // Like the Hyper box, leaving while waiting clears the bound Ultra input.
            if (activeUltraPhysicalCapture is null)
                return;

            activeUltraPhysicalCapture = null;
            ClearUltraPhysicalInput();
            EndControllerCaptureIfActive();
            MarkDirty();
        }

        #endregion

        #region _PressedLabel

        /// <summary>
        /// The caller must already hold _inputStateLock; both callers invoke this inside it. A
        /// key's last-seen tick is refreshed only while the key is still down, or for mouse buttons
        /// while the low-level hold is still recorded. Keys that are no longer down keep their old
        /// tick and age out. Nothing is removed from pressedKeys here.
        /// </summary>
        private void RefreshPressedKeyboardLastSeen_NoLock(int now)
        {
            foreach (var key in pressedKeys)
            {
                Keys normalized = NormalizeRuntimeKeyboardKey(key);
                if (normalized == Keys.None || IsRuntimeIgnoredSystemKey(normalized))
                {
                    continue;
                }

                // Mouse buttons stay live while their low-level hold is still down.
                if ((IsMouseButtonKey(normalized) && _physicallyHeldMouseButtons.Contains(normalized)) ||
                    IsKeyCurrentlyDown(normalized))
                {
                    _pressedKeyLastSeenTick[normalized] = now;
                }
            }
        }

        private void UpdatePressedLabelOnKeyDown(Keys keyCode)
        {
            // Keys are normalized before any check, so variants of a key share one entry in the
            // set and tick maps.
            keyCode = NormalizeRuntimeKeyboardKey(keyCode);

            if (ShouldIgnoreRuntimeSystemKeyEvent(keyCode))
            {
                return;
            }

            bool added;
            lock (_inputStateLock)
            {
                // HashSet.Add returns false for a key already held, for example an auto-repeat
                // key-down. Both ticks are still overwritten, but the label and shortcut refresh
                // below is skipped.
                added = pressedKeys.Add(keyCode);
                int now = Environment.TickCount;
                _pressedKeyLastSeenTick[keyCode] = now;
                _pressedKeyLastHookDownTick[keyCode] = now; // first-hook-down tick for sticky checks

                // A new key-down is a good moment to reconcile stale keys.
                RefreshPressedKeyboardLastSeen_NoLock(now);
            }

            // The UI and shortcut refreshes run outside the lock, so they do not hold
            // _inputStateLock.
            if (added)
            {
                UpdatePressedLabelFromInputs();
            }

            if (added)
            {
                UpdateInputShortcutRuntimes();
            }
        }

        private void UpdatePressedLabelOnKeyUp(Keys keyCode)
        {
            keyCode = NormalizeRuntimeKeyboardKey(keyCode);

            if (ShouldIgnoreRuntimeSystemKeyEvent(keyCode))
            {
                return;
            }

            bool removed;
            lock (_inputStateLock)
            {
                // Both tick entries are dropped even if the key was not in pressedKeys, so a
                // key-up for an unseen key leaves no stale ticks. The UI is refreshed only when a
                // key was actually removed.
                removed = pressedKeys.Remove(keyCode);

                _pressedKeyLastSeenTick.Remove(keyCode);
                _pressedKeyLastHookDownTick.Remove(keyCode); // release clears first-hook-down tick

                // Clean up any stale keyboard entries while the release is being processed.
                RefreshPressedKeyboardLastSeen_NoLock(Environment.TickCount);
            }

            if (removed)
            {
                UpdatePressedLabelFromInputs();
            }

            if (removed)
            {
                UpdateInputShortcutRuntimes();
            }
        }

        private bool TryGetExactPadButtonName(string raw, out string name)
        {
            name = string.Empty;

            try
            {
                // With no settings, no names map, or a blank token, the result is false.
                var dict = mainSettings?.PadButtonNames;
                if (dict is null || string.IsNullOrWhiteSpace(raw)) return false;

                // An exact dictionary lookup is tried first, then a case-insensitive scan. The
                // first case-insensitive key match decides the result: a blank name there returns
                // false without checking further entries. Names are returned trimmed, and any
                // exception gives false.
                if (dict.TryGetValue(raw, out var exact) && !string.IsNullOrWhiteSpace(exact))
                {
                    name = exact.Trim();
                    return true;
                }

                foreach (var kv in dict)
                {
                    if (!string.Equals(kv.Key, raw, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (string.IsNullOrWhiteSpace(kv.Value))
                        return false;

                    name = kv.Value.Trim();
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool TryFormatKeyboardPressedKey(string raw, out string display)
        {
            display = string.Empty;

            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var token = raw.Trim();

            // Do not treat numeric pad ids as engine Keys.
            if (int.TryParse(token, out _))
                return false;

            if (!Enum.TryParse<Keys>(token, ignoreCase: true, out var key))
                return false;

            // Keep modifier bits out of token presentation language.
            var code = ((int)key) & 0xFFFF;

            // Digit rows show as the bare digit: "D7" gives code D0+7, so '0'+7 becomes "7".
            if (code >= (int)Keys.D0 && code <= (int)Keys.D9)
            {
                display = ((char)('0' + (code - (int)Keys.D0))).ToString();
                return true;
            }

            if (code >= (int)Keys.NumPad0 && code <= (int)Keys.NumPad9)
            {
                // The number pad is prefixed: "NumPad3" gives "Num3".
                display = "Num" + (code - (int)Keys.NumPad0);
                return true;
            }

            // Named keys get short labels. Both OemPipe and OemBackslash show as a backslash. Any
            // other key uses its enum name.
            display = code switch
            {
                (int)Keys.Back => "Backspace",
                (int)Keys.Tab => "Tab",
                (int)Keys.Enter => "Enter",
                (int)Keys.Escape => "Esc",
                (int)Keys.Space => "Space",
                (int)Keys.PageUp => "PageUp",
                (int)Keys.PageDown => "PageDown",
                (int)Keys.End => "End",
                (int)Keys.Home => "Home",
                (int)Keys.Left => "Left",
                (int)Keys.Up => "Up",
                (int)Keys.Right => "Right",
                (int)Keys.Down => "Down",
                (int)Keys.Insert => "Ins",
                (int)Keys.Delete => "Del",
                (int)Keys.Multiply => "Num*",
                (int)Keys.Add => "Num+",
                (int)Keys.Subtract => "Num-",
                (int)Keys.Decimal => "Num.",
                (int)Keys.Divide => "Num/",
                (int)Keys.OemSemicolon => ";",
                (int)Keys.Oemplus => "=",
                (int)Keys.Oemcomma => ",",
                (int)Keys.OemMinus => "-",
                (int)Keys.OemPeriod => ".",
                (int)Keys.OemQuestion => "/",
                (int)Keys.Oemtilde => "`",
                (int)Keys.OemOpenBrackets => "[",
                (int)Keys.OemPipe => "\\",
                (int)Keys.OemCloseBrackets => "]",
                (int)Keys.OemQuotes => "'",
                (int)Keys.OemBackslash => "\\",
                _ => key.ToString()
            };

            return !string.IsNullOrWhiteSpace(display);
        }

        private string FormatPressedKeyboardPart(string raw, string? fallbackDisplay = null)
        {
            // Keyboard token language only; do not evaluate controller/runtime mappings.
            var normalized = PadLabelKey.NormalizeForLookup(raw);

            if (!string.IsNullOrWhiteSpace(fallbackDisplay))
                return fallbackDisplay!;

            if (SystemInputSwitchRouter.IsCanonicalId(normalized))
                return _systemInputSwitchRouter.GetDisplayName(normalized);

            if (TryFormatKeyboardPressedKey(normalized, out var keyboardDisplay))
                return keyboardDisplay;

            return ControllerDisplayFormatter.Format(
                normalized,
                null,
                ControllerDisplayFormatter.DisplayContext.PressedList);
        }
        #endregion

        #region _FormatKeyLabel
        // Mirrors the Pressed OSD token language so KEY_* capture cannot drift
        // into Xbox/SC_Shift/full-name display vocabulary. Normal controller /
        // raw-key / Pad_Ex rows keep their existing display path.
        private string FormatKeyCaptureDisplay(string rawText)
        {
            var text = (rawText ?? string.Empty).Trim();
            if (text.Length == 0)
                return text;

            // Chord parts are split on '+' and empty parts are dropped, so "A+B+" gives ["A","B"].
            var rawParts = text
                .Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => (p ?? string.Empty).Trim())
                .Where(p => p.Length > 0)
                .ToArray();

            if (rawParts.Length == 0)
                return text;

            // Do not reuse Pressed OSD token mapping for controller/raw-key captures.
            // Only recognized keyboard parts use Pressed-style labels; VK_, DEVICE_PS,
            // scan_, pad ids, and raw key codes remain on their existing KEY_* display path.
            bool hasKeyboardToken = false;
            // One recognized keyboard part is enough to switch the whole chord to per-part
            // formatting.
            foreach (var rawPart in rawParts)
            {
                if (TryFormatKeyCapturePhysicalKeyboardPart(rawPart, out _))
                {
                    hasKeyboardToken = true;
                    break;
                }
            }

            // With no keyboard part, the whole trimmed text is formatted in one call, not part by
            // part.
            if (!hasKeyboardToken)
            {
                // Controller / raw-key / Pad_Ex captures keep their existing display path.
                return FormatExistingKeyCaptureDisplay(text);
            }

            var formattedParts = new List<string>(rawParts.Length);

            foreach (var rawPart in rawParts)
            {
                var normalized = PadLabelKey.NormalizeForLookup(rawPart);
                if (string.IsNullOrWhiteSpace(normalized))
                    continue;

                // In a mixed chord, each part independently gets either a keyboard label or the
                // existing controller display.
                var display = TryFormatKeyCapturePhysicalKeyboardPart(normalized, out var keyboardDisplay)
                    ? keyboardDisplay
                    : FormatExistingKeyCaptureDisplay(normalized);

                if (!string.IsNullOrWhiteSpace(display))
                    formattedParts.Add(display);
            }

            // If every part was dropped, the trimmed input is returned unchanged.
            return formattedParts.Count > 0
                ? string.Join("+", formattedParts)
                : text;
        }

        private string FormatExistingKeyCaptureDisplay(string raw)
        {
            // Do not read the volatile Pressed OSD cache here; controller button names
            // can depend on the currently active device preset.
            return ControllerDisplayFormatter.Format(
                raw,
                mainSettings.PadButtonNames,
                ControllerDisplayFormatter.DisplayContext.DebugMapping);
        }

        private static bool TryFormatKeyCapturePhysicalKeyboardPart(string raw, out string display)
        {
            display = string.Empty;

            var normalized = PadLabelKey.NormalizeForLookup(raw);
            // Modifier words are matched before enum parsing because "CTRL" and "WIN" are not Keys
            // names. "SHIFT", "CONTROL" and "ALT" would parse, but their values mask to None and
            // would be rejected below. This switch gives all of them fixed uppercase labels.
            switch (normalized.ToUpperInvariant())
            {
                case "CTRL":
                case "CONTROL":
                    display = "CTRL";
                    return true;

                case "SHIFT":
                    display = "SHIFT";
                    return true;

                case "ALT":
                    display = "ALT";
                    return true;

                case "WIN":
                case "WINDOWS":
                    display = "WIN";
                    return true;
            }

            // Tokens that are blank, system-switch ids, plain numbers or not Keys names are not
            // treated as keyboard input.
            if (string.IsNullOrWhiteSpace(normalized) ||
                SystemInputSwitchRouter.IsCanonicalId(normalized) ||
                int.TryParse(normalized, out _) ||
                !Enum.TryParse<Keys>(normalized, ignoreCase: true, out var parsed))
            {
                return false;
            }

            var key = (Keys)(((int)parsed) & 0xFFFF);
            // Mouse buttons parse as Keys but are rejected here, so mouse-button captures stay on
            // the existing display path.
            if (key == Keys.None || IsMouseButtonKey(key))
                return false;

            // The normalized token is formatted again, not the masked key.
            return TryFormatKeyboardPressedKey(normalized, out display);
        }

        private string FormatPressedSinglePart(string raw, string? fallbackDisplay = null)
        {
            var normalized = PadLabelKey.NormalizeForLookup(raw);
            // The order here differs from FormatPressedKeyboardPart. Keyboard labels come first,
            // then system-switch ids, then an exact custom name; the fallback display is used only
            // after those, and the formatter with custom names is last.
            if (TryFormatKeyboardPressedKey(normalized, out var keyboardDisplay))
                return keyboardDisplay;

            if (SystemInputSwitchRouter.IsCanonicalId(normalized))
                return _systemInputSwitchRouter.GetDisplayName(normalized);

            // Only the hover-icon / exact-name context may use full custom names.
            if (TryGetExactPadButtonName(normalized, out var exact) &&
                !string.IsNullOrWhiteSpace(exact))
                return exact;

            if (!string.IsNullOrWhiteSpace(fallbackDisplay))
                return fallbackDisplay!;

            return ControllerDisplayFormatter.Format(
                normalized,
                mainSettings?.PadButtonNames,
                ControllerDisplayFormatter.DisplayContext.PressedList);
        }

        private List<PadComboCandidate> GetOrderedPadComboCandidates()
        {
            var result = new List<PadComboCandidate>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Names Name Order: expand only user-confirmed / existing exact Names contexts.
            void addCandidate(string? rawKey, int orderIndex)
            {
                if (string.IsNullOrWhiteSpace(rawKey))
                    return;

                if (!rawKey.Contains("+"))
                    return; // normal single inputs stay outside the Names lane

                var normalizedKey = PadLabelKey.NormalizeForLookup(rawKey);
                if (string.IsNullOrWhiteSpace(normalizedKey))
                    return;

                if (!normalizedKey.Contains("+"))
                    return; // normal single inputs stay outside the Names lane

                if (!TryGetExactPadButtonName(normalizedKey, out var exactName) ||
                    string.IsNullOrWhiteSpace(exactName))
                    return; // only already-active named chord itemids are valid context names

                // Keys already added from the order list are skipped when met again in the names
                // map, so they keep their preferred order index.
                if (!seen.Add(normalizedKey))
                    return;

                var parts = PadLabelKey.SplitNormalizedChordParts(normalizedKey);
                if (parts.Count < 2)
                    return;

                result.Add(new PadComboCandidate
                {
                    Key = normalizedKey,
                    Name = exactName.Trim(),
                    Parts = parts.ToArray(),
                    OrderIndex = orderIndex
                });
            }

            // 1) NamesOrder wins among combo candidates.
            var preferred = mainSettings?.PadButtonNameOrder ?? new List<string>();
            var namesMap = mainSettings?.PadButtonNames;
            // Without any names there are no candidates, even if an order list exists.
            if (namesMap is null || namesMap.Count == 0)
                return result;

            for (int i = 0; i < preferred.Count; i++)
            {
                addCandidate(preferred[i], i);
            }

            // 2) Remaining exact Names entries, defensive for stale/manual settings.
            int nextOrder = preferred.Count;
            foreach (var key in namesMap.Keys)
            {
                addCandidate(key, nextOrder++);
            }

            // 3) Prefer more-specific combo (longer part count), then older order.
            result.Sort((a, b) =>
            {
                var byCount = b.Parts.Length.CompareTo(a.Parts.Length);
                if (byCount != 0) return byCount;

                var byOrder = a.OrderIndex.CompareTo(b.OrderIndex);
                if (byOrder != 0) return byOrder;

                return StringComparer.OrdinalIgnoreCase.Compare(a.Key, b.Key);
            });

            return result;
        }
        private bool TryFindPadComboMatch(List<PressedAliasItem> items, PadComboCandidate candidate, out List<int> matchedIndices)
        {
            matchedIndices = new List<int>();
            var used = new HashSet<int>();

            // Each chord part takes the first unused, alias-eligible item whose Raw value matches
            // it case-insensitively. One missing part fails the whole candidate. The indices come
            // back in part order, not sorted.
            foreach (var part in candidate.Parts)
            {
                var matchedIndex = -1;

                for (int i = 0; i < items.Count; i++)
                {
                    if (used.Contains(i))
                        continue;

                    if (!items[i].AllowPadAlias)
                        continue;

                    if (!string.Equals(items[i].Raw, part, StringComparison.OrdinalIgnoreCase))
                        continue;

                    matchedIndex = i;
                    break;
                }

                if (matchedIndex < 0)
                {
                    matchedIndices.Clear();
                    return false;
                }

                used.Add(matchedIndex);
                matchedIndices.Add(matchedIndex);
            }

            return matchedIndices.Count >= 2;
        }

        private List<string> BuildPressedDisplayPartsWithPadAliases(
            IEnumerable<string> controllerRawParts,
            IEnumerable<(string Raw, string Display)> modifierRawParts,
            IEnumerable<string> keyRawParts)
        {
            var items = new List<PressedAliasItem>();

            // Only controller parts can be merged into a named chord; modifier and key parts are
            // added with allowPadAlias false.
            foreach (var raw in controllerRawParts)
            {
                AddPressedPart(items, raw, null, allowPadAlias: true, isKey: false);
            }

            foreach (var part in modifierRawParts)
            {
                AddPressedPart(items, part.Raw, part.Display, allowPadAlias: false, isKey: true);
            }

            foreach (var raw in keyRawParts)
            {
                AddPressedPart(items, raw, null, allowPadAlias: false, isKey: true);
            }

            // Too few meaningful parts: keep the old display, normalized, no alias replacement.
            if (items.Count <= 1)
            {
                return items
                    .Where(x => !string.IsNullOrWhiteSpace(x.Display))
                    .Select(x => x.Display!)
                    .ToList();
            }

            var candidates = GetOrderedPadComboCandidates();

            // Candidates are applied in sorted order. Each match replaces its items, so a later
            // candidate can only use items that remain.
            foreach (var candidate in candidates)
            {
                if (!TryFindPadComboMatch(items, candidate, out var matchedIndices))
                    continue;

                if (matchedIndices.Count < 2)
                    continue;

                // The minimum is taken before sorting because the indices are in part order.
                // Removing from the highest index down keeps the lower indices valid. Example:
                // items [X, Y, Ctrl] with candidate "X+Y" named "Jump" matches [0,1], removes 1
                // then 0, and inserts at 0, giving [Jump, Ctrl].
                var insertAt = matchedIndices.Min();
                matchedIndices.Sort();

                for (int i = matchedIndices.Count - 1; i >= 0; i--)
                {
                    items.RemoveAt(matchedIndices[i]);
                }

                items.Insert(insertAt, new PressedAliasItem
                {
                    Raw = candidate.Key,
                    Display = candidate.Name
                });
            }

            // Items with a blank display are left out of the final list.
            return items
                .Where(x => !string.IsNullOrWhiteSpace(x.Display))
                .Select(x => x.Display!)
                .ToList();
        }
        #endregion
    }
}
