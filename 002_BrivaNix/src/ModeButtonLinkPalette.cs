/*
 * Resolves and applies the colours of the mode-selection buttons, for both the main form's modes
 * and the HUD settings preview modes. Build turns settings, availability and caller-supplied
 * colours into a PaletteState, and Apply reads it to pick the mode's base colour. Apply derives
 * idle, hover, pressed and border shades from that base, chooses text colours by a contrast ratio,
 * and writes the results to the button's FlatAppearance. It also registers one Paint handler per
 * button, with per-button state in a static dictionary, so a selected button gets a
 * white-black-white frame. Dictionary entries are removed when their button is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BrivaNix.AppSettings;

namespace BrivaNix
{
    internal static class ModeButtonLinkPalette
    {
        /// <summary>
        /// Snapshot produced by Build; its properties are init-only, so a changed setting needs a
        /// new Build rather than an edit.
        /// </summary>
        internal sealed class PaletteState
        {
            public Color NormalBack { get; init; }
            public Color HyperBack { get; init; }
            public Color UltraBack { get; init; }
            public Color UltimateBack { get; init; }
            public Color IdleText { get; init; }
            public Color ActiveText { get; init; }
            public bool LinkBackgrounds { get; init; }
            public bool LinkTextColors { get; init; }
        }

        /// <summary>
        /// A null settings object counts as both links switched off, so every background falls back
        /// to its fixed default.
        /// </summary>
        public static PaletteState Build(
            MainSettings settings,
            bool challengerAvailable,
            Color normalBack,
            Color hyperBack,
            Color ultraBack,
            Color ultimateBack,
            Color idleText,
            Color activeText)
        {
            // Linking needs both the setting and challengerAvailable, e.g. the setting true with
            // challengerAvailable false still gives LimeGreen for Normal.
            bool linkBackgrounds = (settings?.LinkModeButtonsToChallengerHud ?? false) && challengerAvailable;
            bool linkTextColors = (settings?.LinkModeButtonTextToHudTextColors ?? false) && challengerAvailable;

            // IdleText and ActiveText are sanitised even when LinkTextColors is false; Apply only
            // reads them when it is true.
            return new PaletteState
            {
                NormalBack = linkBackgrounds ? SafeColor(normalBack, Color.LimeGreen) : Color.LimeGreen,
                HyperBack = linkBackgrounds ? SafeColor(hyperBack, Color.DarkOrange) : Color.DarkOrange,
                UltraBack = linkBackgrounds ? SafeColor(ultraBack, Color.DeepSkyBlue) : Color.DeepSkyBlue,
                UltimateBack = linkBackgrounds ? SafeColor(ultimateBack, Color.Violet) : Color.Violet,
                IdleText = SafeColor(idleText, Color.Gainsboro),
                ActiveText = SafeColor(activeText, Color.White),
                LinkBackgrounds = linkBackgrounds,
                LinkTextColors = linkTextColors
            };
        }

        /// <summary>
        /// Any mode other than Hyper, Ultra or Ultimate, including Normal, maps to NormalBack.
        /// </summary>
        public static Color GetBaseColor(PaletteState palette, Form1.UiMode mode)
        {
            return mode switch
            {
                Form1.UiMode.Hyper => palette.HyperBack,
                Form1.UiMode.Ultra => palette.UltraBack,
                Form1.UiMode.Ultimate => palette.UltimateBack,
                _ => palette.NormalBack
            };
        }

        public static Color GetBaseColor(PaletteState palette, HudSettingsForm.HudPreviewMode mode)
        {
            return mode switch
            {
                HudSettingsForm.HudPreviewMode.Hyper => palette.HyperBack,
                HudSettingsForm.HudPreviewMode.Ultra => palette.UltraBack,
                HudSettingsForm.HudPreviewMode.Ultimate => palette.UltimateBack,
                _ => palette.NormalBack
            };
        }

        public static void Apply(Button button, PaletteState palette, Form1.UiMode mode, bool selected)
        {
            Apply(button, GetBaseColor(palette, mode), selected, palette.LinkTextColors, palette.IdleText, palette.ActiveText);
        }

        public static void Apply(Button button, PaletteState palette, HudSettingsForm.HudPreviewMode mode, bool selected)
        {
            Apply(button, GetBaseColor(palette, mode), selected, palette.LinkTextColors, palette.IdleText, palette.ActiveText);
        }

        /// <summary>
        /// Unselected buttons show a dark shade of the mode colour and selected ones show the full
        /// colour, so the chosen mode stands out.
        /// </summary>
        private static void Apply(Button button, Color baseColor, bool selected, bool linkTextColors, Color idleText, Color activeText)
        {
            if (button == null) return;

            Color filledBack = baseColor;
            // Keeps 42% of each channel, e.g. LimeGreen (50,205,50) becomes (21,86,21).
            Color idleBack = Darken(baseColor, 0.58);

            Color border = selected ? Lighten(baseColor, 0.12) : Darken(baseColor, 0.12);
            // Unselected hover lightens the dark idle shade rather than the base, e.g. (21,86,21)
            // becomes (44,103,44).
            Color hover = selected ? Lighten(baseColor, 0.05) : Lighten(idleBack, 0.10);
            Color down = selected ? Darken(baseColor, 0.04) : Lighten(idleBack, 0.04);

            // Linked text is kept only if it reaches the 2.8 contrast threshold against the fill;
            // otherwise black or white, whichever contrasts more.
            Color filledText = linkTextColors ? EnsureContrast(activeText, filledBack, ContrastFor(filledBack)) : ContrastFor(filledBack);
            // Unlinked idle text is always Gainsboro, whatever idleText was passed.
            Color notChosenText = linkTextColors ? EnsureContrast(Darken(idleText, 0.12), idleBack, ContrastFor(idleBack)) : Color.Gainsboro;

            button.BackColor = selected ? filledBack : idleBack;
            button.ForeColor = selected ? filledText : notChosenText;
            button.FlatAppearance.BorderColor = border;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.MouseOverBackColor = hover;
            button.FlatAppearance.MouseDownBackColor = down;

            EnsureUnderlinePaintHook(button, selected, baseColor);
        }

        private sealed class UnderlinePaintState
        {
            public bool Selected { get; set; }
            public Color BaseColor { get; set; } = Color.White;
        }

        private static readonly Dictionary<Button, UnderlinePaintState> _underlineStates = new();

        private static void EnsureUnderlinePaintHook(Button button, bool selected, Color baseColor)
        {
            // The Paint and Disposed handlers are attached only on the first Apply for a button,
            // so repeated Apply calls never stack handlers.
            if (!_underlineStates.TryGetValue(button, out UnderlinePaintState state))
            {
                state = new UnderlinePaintState();
                _underlineStates[button] = state;

                button.Paint += Button_PaintUnderlineAnchor;
                button.Disposed += (_, _) => _underlineStates.Remove(button);
            }

            state.Selected = selected;
            state.BaseColor = baseColor;
            // Forces a repaint so the frame appears or disappears at once; any exception from
            // Invalidate is swallowed.
            try { button.Invalidate(); } catch { }
        }

        private static void Button_PaintUnderlineAnchor(object sender, PaintEventArgs e)
        {
            if (sender is not Button button) return;
            if (!_underlineStates.TryGetValue(button, out UnderlinePaintState state)) return;
            // Unselected buttons keep their normal painting with no frame.
            if (!state.Selected) return;

            // One is subtracted because a 1-pixel DrawRectangle covers width+1 pixels; Math.Max
            // keeps the rectangle at least 1 pixel on tiny buttons.
            var outer = new Rectangle(0, 0, Math.Max(1, button.ClientSize.Width - 1), Math.Max(1, button.ClientSize.Height - 1));
            var inner = Rectangle.Inflate(outer, -1, -1);
            var innerest = Rectangle.Inflate(outer, -2, -2);

            using var whiteOuter = new Pen(Color.White, 1f);
            using var blackMid = new Pen(Color.Black, 1f);
            using var whiteInner = new Pen(Color.White, 1f);

            e.Graphics.DrawRectangle(whiteOuter, outer);
            // Inner rings are skipped when shrinking leaves them too small to draw, e.g. on a
            // 3-pixel-high button.
            if (inner.Width > 1 && inner.Height > 1)
                e.Graphics.DrawRectangle(blackMid, inner);
            if (innerest.Width > 1 && innerest.Height > 1)
                e.Graphics.DrawRectangle(whiteInner, innerest);
        }

        /// <summary>
        /// Scales every channel toward 0 and keeps alpha; amount is clamped to 0..0.95, so no input
        /// can turn a colour fully black.
        /// </summary>
        public static Color Darken(Color color, double amount)
        {
            amount = Math.Max(0, Math.Min(0.95, amount));
            return Color.FromArgb(
                color.A,
                Clamp((int)Math.Round(color.R * (1.0 - amount))),
                Clamp((int)Math.Round(color.G * (1.0 - amount))),
                Clamp((int)Math.Round(color.B * (1.0 - amount))));
        }

        /// <summary>
        /// Moves every channel toward 255 by the clamped fraction, e.g. 100 at 0.5 gives 178.
        /// </summary>
        public static Color Lighten(Color color, double amount)
        {
            amount = Math.Max(0, Math.Min(0.95, amount));
            return Color.FromArgb(
                color.A,
                Clamp((int)Math.Round(color.R + (255 - color.R) * amount)),
                Clamp((int)Math.Round(color.G + (255 - color.G) * amount)),
                Clamp((int)Math.Round(color.B + (255 - color.B) * amount)));
        }

        private static Color SafeColor(Color value, Color fallback)
        {
            // A colour with A, R, G and B all zero is treated as unset and replaced by the
            // fallback.
            return value.A == 0 && value.R == 0 && value.G == 0 && value.B == 0 ? fallback : value;
        }

        private static Color EnsureContrast(Color preferred, Color background, Color fallback)
        {
            // Below a 2.8 ratio the preferred colour is dropped for the fallback.
            return ContrastRatio(preferred, background) >= 2.8 ? preferred : fallback;
        }

        private static Color ContrastFor(Color background)
        {
            double black = ContrastRatio(Color.Black, background);
            double white = ContrastRatio(Color.White, background);
            // On a tie, black wins.
            return black >= white ? Color.Black : Color.White;
        }

        /// <summary>
        /// The order of the arguments does not matter, because the brighter luminance is always the
        /// numerator; results range from 1 (identical) to 21 (black on white).
        /// </summary>
        private static double ContrastRatio(Color a, Color b)
        {
            double l1 = RelativeLuminance(a);
            double l2 = RelativeLuminance(b);
            if (l1 < l2)
            {
                var temp = l1; l1 = l2; l2 = temp;
            }
            return (l1 + 0.05) / (l2 + 0.05);
        }

        /// <summary>
        /// Linearises each gamma-encoded channel and weights green most heavily, so white yields
        /// 1.0 and black 0.0.
        /// </summary>
        private static double RelativeLuminance(Color c)
        {
            static double Channel(int v)
            {
                double x = v / 255.0;
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(255, value));
        }
    }
}
