/*
 * Builds per-mode HUD text styling from named or randomly generated presets, covering four layers:
 * text font and fill, outline, glow and a double border. ApplyVisualPresentationPreset first
 * resets all four layers to one baseline. A generated key is then handed to
 * ApplyGeneratedVisualPresentationPreset, and any other key picks a hand-tuned case whose values
 * overwrite the baseline. ApplyPresentationPreset runs this over the modes chosen for the apply,
 * then refreshes the UI and autosaves. A random preview writes a draft straight into the current
 * mode's settings and records its level and seed, and applying the draft only saves it. Any
 * exception ends these handlers silently.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrivaNix
{
    internal sealed partial class LuxuryChallengerForm : Form
    {
        /// <summary>
        /// Puts every field the presets touch back to one fixed baseline, so each preset case only
        /// has to state what differs from it. Without this reset, a layer switched on by an earlier
        /// preset would carry over into a later one, for example a glow enabled by "l2_neon_blue"
        /// after switching to "l1_ink". Glow and double border get Override set to true but Enabled
        /// set to false, so a preset has to turn them on explicitly.
        /// </summary>
        private static void ResetVisualPresetBase(ModeTextSettings txt, ModeOutlineSettings outline, ModeGlowSettings glow, ModeDoubleBorderSettings db)
        {
            txt.FontName = "Segoe UI";
            txt.Bold = false;
            txt.Italic = false;
            txt.FillBrush = MakeSolidBrush(Color.White.ToArgb());

            // The outline starts switched on at strength 3, and most presets only raise its
            // strength and change its brush.
            outline.Enabled = true;
            outline.Strength = 3;
            outline.Brush = MakeSolidBrush(LuxuryArgb(230, 0, 0, 0));

            glow.Override = true;
            glow.Enabled = false;
            glow.Strength = 4;
            glow.Brush = MakeSolidBrush(LuxuryArgb(220, 255, 255, 255));

            // Base double-border geometry is 1.0 outer, 1.0 inner and a 1.5 gap. A preset that
            // enables the border without setting these values would draw with them.
            db.Override = true;
            db.Enabled = false;
            db.OuterThickness = 1.0f;
            db.InnerThickness = 1.0f;
            db.GapPx = 1.5f;
            db.OuterBrush = MakeSolidBrush(Color.White.ToArgb());
            db.InnerBrush = MakeSolidBrush(LuxuryArgb(220, 220, 220, 220));
        }

        /// <summary>
        /// Mutates the four settings objects passed in and returns nothing. The caller decides
        /// which mode they belong to and when the change is saved or shown.
        /// </summary>
        private static void ApplyVisualPresentationPreset(ModeTextSettings txt, ModeOutlineSettings outline, ModeGlowSettings glow, ModeDoubleBorderSettings db, string key)
        {
            // The reset runs before key parsing, so every path (generated, named or default)
            // starts from the same baseline.
            ResetVisualPresetBase(txt, outline, glow, db);
            // Normalizes the key so matching ignores case and surrounding spaces: " L3_Frost "
            // becomes "l3_frost" and hits that case. A null key becomes empty and falls through to
            // the default.
            string preset = (key ?? "").Trim().ToLowerInvariant();
            int generatedLevel;
            int generatedSlot;
            // Generated keys are checked before the named switch. When parsing succeeds, the level
            // and slot it yields fully decide the result and the switch is never reached.
            if (TryParseGeneratedVisualPresetKey(preset, out generatedLevel, out generatedSlot))
            {
                ApplyGeneratedVisualPresentationPreset(txt, outline, glow, db, generatedLevel, generatedSlot);
                return;
            }
            // Named presets are grouped by prefix, and their strength rises with it: outline 3–4
            // at l1, 4 at l2, 5 at l3, 5–6 at l4, 6 at l5 and 7 at l6. No l1 case enables glow or
            // bold. Glow reaches strength 8 at l5 and 10 at l6. Every l5 and l6 case enables the
            // double border.
            switch (preset)
            {
                case "l1_soft_white":
                    txt.FontName = "Segoe UI";
                    txt.FillBrush = MakeSolidBrush(Color.White.ToArgb());
                    outline.Strength = 3;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(235, 18, 18, 18));
                    break;
                case "l1_cool_blue":
                    txt.FontName = "Segoe UI";
                    // MakeLinearBrush takes a leading number and an array of (position, color)
                    // stops. The first value varies between 0, -20, 18 and -18 across presets, and
                    // the stop positions always run upward from 0.0 to 1.0.
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 255, 255)), (1.0, LuxuryArgb(255, 160, 220, 255)) });
                    outline.Strength = 3;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(230, 18, 54, 92));
                    break;
                case "l1_mint":
                    txt.FontName = "Yu Gothic UI";
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 244, 255, 250)), (1.0, LuxuryArgb(255, 163, 235, 210)) });
                    outline.Strength = 3;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(228, 24, 77, 60));
                    break;
                case "l1_ink":
                    txt.FontName = "Arial";
                    txt.FillBrush = MakeSolidBrush(Color.White.ToArgb());
                    outline.Strength = 4;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(245, 10, 10, 10));
                    break;
                case "l2_sharp_gold":
                    txt.FontName = "Georgia";
                    txt.Bold = true;
                    // Three stops with the middle one at 0.55, so the second color sits a little
                    // past the centre of the gradient.
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 245, 200)), (0.55, LuxuryArgb(255, 255, 212, 90)), (1.0, LuxuryArgb(255, 255, 255, 235)) });
                    outline.Strength = 4;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(235, 82, 54, 8));
                    break;
                case "l2_neon_blue":
                    txt.FontName = "Consolas";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 232, 250, 255)), (1.0, LuxuryArgb(255, 88, 228, 255)) });
                    outline.Strength = 4;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(235, 0, 54, 96));
                    // The glow must be enabled here because the baseline leaves it off. Without
                    // this line the strength and brush set below would have no visible source.
                    glow.Enabled = true;
                    glow.Strength = 4;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(190, 78, 222, 255));
                    break;
                case "l2_neon_pink":
                    txt.FontName = "Segoe UI";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 240, 250)), (1.0, LuxuryArgb(255, 255, 110, 196)) });
                    outline.Strength = 4;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(235, 94, 20, 65));
                    glow.Enabled = true;
                    glow.Strength = 4;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(190, 255, 130, 210));
                    break;
                case "l2_matrix_green":
                    txt.FontName = "Consolas";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 224, 255, 224)), (1.0, LuxuryArgb(255, 84, 255, 120)) });
                    outline.Strength = 4;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(240, 0, 18, 0));
                    glow.Enabled = true;
                    glow.Strength = 3;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(155, 70, 255, 120));
                    break;
                case "l3_cyber_purple":
                    txt.FontName = "Tahoma";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 240, 236, 255)), (0.52, LuxuryArgb(255, 188, 108, 255)), (1.0, LuxuryArgb(255, 102, 214, 255)) });
                    outline.Strength = 5;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(240, 44, 0, 88));
                    glow.Enabled = true;
                    glow.Strength = 6;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(176, 180, 96, 255));
                    // The first named preset to enable the double border. Its thickness and gap
                    // values replace the baseline 1.0 / 1.0 / 1.5.
                    db.Enabled = true;
                    db.OuterThickness = 1.3f;
                    db.InnerThickness = 1.0f;
                    db.GapPx = 1.2f;
                    db.OuterBrush = MakeSolidBrush(LuxuryArgb(212, 210, 150, 255));
                    db.InnerBrush = MakeSolidBrush(LuxuryArgb(205, 120, 250, 255));
                    break;
                case "l3_frost":
                    txt.FontName = "Yu Gothic UI";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 255, 255)), (0.65, LuxuryArgb(255, 205, 239, 255)), (1.0, LuxuryArgb(255, 164, 214, 255)) });
                    outline.Strength = 5;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(236, 16, 54, 92));
                    glow.Enabled = true;
                    glow.Strength = 5;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(178, 120, 220, 255));
                    break;
                case "l3_amber":
                    txt.FontName = "Segoe UI";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 246, 220)), (0.58, LuxuryArgb(255, 255, 188, 82)), (1.0, LuxuryArgb(255, 255, 119, 45)) });
                    outline.Strength = 5;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(238, 86, 42, 0));
                    glow.Enabled = true;
                    glow.Strength = 5;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(182, 255, 170, 56));
                    break;
                case "l3_royal":
                    txt.FontName = "Georgia";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 255, 245)), (0.55, LuxuryArgb(255, 255, 221, 132)), (1.0, LuxuryArgb(255, 255, 244, 215)) });
                    outline.Strength = 5;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(242, 16, 44, 120));
                    glow.Enabled = true;
                    glow.Strength = 4;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(136, 255, 209, 96));
                    db.Enabled = true;
                    db.OuterThickness = 1.2f;
                    db.InnerThickness = 0.9f;
                    db.GapPx = 1.4f;
                    db.OuterBrush = MakeSolidBrush(LuxuryArgb(220, 255, 222, 120));
                    db.InnerBrush = MakeSolidBrush(LuxuryArgb(210, 255, 255, 255));
                    break;
                case "l4_aurora":
                    txt.FontName = "Yu Gothic UI";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 220, 255, 235)), (0.34, LuxuryArgb(255, 140, 255, 240)), (0.68, LuxuryArgb(255, 180, 190, 255)), (1.0, LuxuryArgb(255, 255, 172, 255)) });
                    // The animation is attached to the brush after it is created, so fill, outline
                    // and glow each carry their own animation. Every MakeBrushAnimation call in
                    // this method ends with 30 and 128. In this case only the first argument is
                    // non-zero: 0.18 here, then 0.14 and 0.16 for the other two layers.
                    txt.FillBrush.Animation = MakeBrushAnimation(0.18, 0, 0, 0, 0, 0, 30, 128);
                    outline.Strength = 5;
                    outline.Brush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(230, 80, 255, 210)), (0.5, LuxuryArgb(232, 120, 180, 255)), (1.0, LuxuryArgb(230, 255, 135, 220)) });
                    outline.Brush.Animation = MakeBrushAnimation(0.14, 0, 0, 0, 0, 0, 30, 128);
                    glow.Enabled = true;
                    glow.Strength = 6;
                    glow.Brush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(120, 90, 255, 220)), (0.5, LuxuryArgb(126, 100, 200, 255)), (1.0, LuxuryArgb(120, 255, 120, 210)) });
                    glow.Brush.Animation = MakeBrushAnimation(0.16, 0, 0, 0, 0, 0, 30, 128);
                    break;
                case "l4_comet":
                    txt.FontName = "Segoe UI";
                    txt.Bold = true;
                    // Fill and outline share the leading value -20, and both animate with only the
                    // second argument set (18), so the two layers are driven alike.
                    txt.FillBrush = MakeLinearBrush(-20, new[] { (0.0, LuxuryArgb(255, 255, 255, 255)), (0.4, LuxuryArgb(255, 200, 248, 255)), (1.0, LuxuryArgb(255, 90, 180, 255)) });
                    txt.FillBrush.Animation = MakeBrushAnimation(0, 18, 0, 0, 0, 0, 30, 128);
                    outline.Strength = 6;
                    outline.Brush = MakeLinearBrush(-20, new[] { (0.0, LuxuryArgb(236, 8, 30, 90)), (1.0, LuxuryArgb(236, 36, 92, 150)) });
                    outline.Brush.Animation = MakeBrushAnimation(0, 18, 0, 0, 0, 0, 30, 128);
                    glow.Enabled = true;
                    glow.Strength = 6;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(170, 96, 210, 255));
                    db.Enabled = true;
                    db.OuterThickness = 1.4f;
                    db.InnerThickness = 1.0f;
                    db.GapPx = 1.0f;
                    db.OuterBrush = MakeSolidBrush(LuxuryArgb(220, 255, 255, 255));
                    db.InnerBrush = MakeSolidBrush(LuxuryArgb(205, 98, 214, 255));
                    break;
                case "l4_dual_frame":
                    txt.FontName = "Arial";
                    txt.Bold = true;
                    txt.FillBrush = MakeSolidBrush(Color.White.ToArgb());
                    outline.Strength = 5;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(240, 0, 0, 0));
                    // Glow stays off so the two-tone frame around a black outline is the only
                    // added effect.
                    glow.Enabled = false;
                    db.Enabled = true;
                    db.OuterThickness = 2.0f;
                    db.InnerThickness = 1.2f;
                    // This is the only negative gap among the named presets. The value is passed
                    // on as given, with no clamping here.
                    db.GapPx = -0.6f;
                    db.OuterBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 255, 255)), (1.0, LuxuryArgb(255, 190, 230, 255)) });
                    // Both border brushes are gradients here, while most other presets give the
                    // inner border a solid brush.
                    db.InnerBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 96, 208, 255)), (1.0, LuxuryArgb(255, 255, 255, 255)) });
                    break;
                case "l4_prism":
                    txt.FontName = "Segoe UI";
                    txt.Bold = true;
                    // Five evenly spaced stops (0, 0.25, 0.5, 0.75, 1.0) give the fill a multi-hue
                    // spread. None of the l4_prism brushes gets an animation.
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 92, 92)), (0.25, LuxuryArgb(255, 255, 196, 88)), (0.5, LuxuryArgb(255, 88, 255, 166)), (0.75, LuxuryArgb(255, 92, 180, 255)), (1.0, LuxuryArgb(255, 228, 98, 255)) });
                    outline.Strength = 6;
                    outline.Brush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(240, 255, 110, 110)), (0.33, LuxuryArgb(240, 255, 220, 110)), (0.66, LuxuryArgb(240, 110, 210, 255)), (1.0, LuxuryArgb(240, 220, 110, 255)) });
                    glow.Enabled = true;
                    glow.Strength = 6;
                    glow.Brush = MakeSolidBrush(LuxuryArgb(164, 255, 255, 255));
                    db.Enabled = true;
                    db.OuterThickness = 1.8f;
                    db.InnerThickness = 1.1f;
                    db.GapPx = 1.2f;
                    db.OuterBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 122, 122)), (0.5, LuxuryArgb(255, 122, 255, 210)), (1.0, LuxuryArgb(255, 140, 150, 255)) });
                    db.InnerBrush = MakeSolidBrush(LuxuryArgb(228, 255, 255, 255));
                    break;
                case "l5_fire_pulse":
                    txt.FontName = "Verdana";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 255, 224)), (0.35, LuxuryArgb(255, 255, 196, 92)), (0.75, LuxuryArgb(255, 255, 108, 46)), (1.0, LuxuryArgb(255, 224, 30, 30)) });
                    // Only the first animation argument is set (0.35), the largest first value
                    // among the named presets.
                    txt.FillBrush.Animation = MakeBrushAnimation(0.35, 0, 0, 0, 0, 0, 30, 128);
                    outline.Strength = 6;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(246, 72, 12, 0));
                    glow.Enabled = true;
                    glow.Strength = 8;
                    // MakeRadialBrush takes three leading numbers and then stops. The first two
                    // are 0.5 and 0.5 (0.45 for the l6 fill), and the third ranges from 0.95 to
                    // 1.05 across presets. The fifth and sixth MakeBrushAnimation arguments are
                    // non-zero only on radial brushes: 0.18 and 0.9 on the next line.
                    glow.Brush = MakeRadialBrush(0.5, 0.5, 0.95, new[] { (0.0, LuxuryArgb(175, 255, 200, 84)), (0.65, LuxuryArgb(135, 255, 92, 32)), (1.0, LuxuryArgb(70, 160, 18, 0)) });
                    glow.Brush.Animation = MakeBrushAnimation(0, 0, 0, 0, 0.18, 0.9, 30, 128);
                    db.Enabled = true;
                    db.OuterThickness = 2.0f;
                    db.InnerThickness = 1.3f;
                    db.GapPx = 1.0f;
                    db.OuterBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 224, 120)), (1.0, LuxuryArgb(255, 255, 112, 44)) });
                    db.InnerBrush = MakeSolidBrush(LuxuryArgb(228, 255, 255, 255));
                    break;
                case "l5_polar_pulse":
                    txt.FontName = "Segoe UI";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(0, new[] { (0.0, LuxuryArgb(255, 255, 255, 255)), (0.52, LuxuryArgb(255, 210, 245, 255)), (1.0, LuxuryArgb(255, 122, 218, 255)) });
                    // The polar preset mirrors fire_pulse in structure: a first-argument-only fill
                    // animation (0.22) plus a radial glow animated through its fifth and sixth
                    // arguments (0.14, 0.72).
                    txt.FillBrush.Animation = MakeBrushAnimation(0.22, 0, 0, 0, 0, 0, 30, 128);
                    outline.Strength = 6;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(242, 6, 36, 92));
                    glow.Enabled = true;
                    glow.Strength = 8;
                    glow.Brush = MakeRadialBrush(0.5, 0.5, 1.0, new[] { (0.0, LuxuryArgb(165, 160, 255, 255)), (0.7, LuxuryArgb(110, 110, 220, 255)), (1.0, LuxuryArgb(55, 0, 82, 160)) });
                    glow.Brush.Animation = MakeBrushAnimation(0, 0, 0, 0, 0.14, 0.72, 30, 128);
                    db.Enabled = true;
                    db.OuterThickness = 1.8f;
                    db.InnerThickness = 1.1f;
                    db.GapPx = 0.8f;
                    db.OuterBrush = MakeSolidBrush(LuxuryArgb(220, 202, 244, 255));
                    db.InnerBrush = MakeSolidBrush(LuxuryArgb(214, 255, 255, 255));
                    break;
                case "l5_rainbow_scan":
                    txt.FontName = "Consolas";
                    txt.Bold = true;
                    txt.FillBrush = MakeLinearBrush(18, new[] { (0.0, LuxuryArgb(255, 255, 92, 92)), (0.2, LuxuryArgb(255, 255, 180, 76)), (0.4, LuxuryArgb(255, 255, 238, 92)), (0.6, LuxuryArgb(255, 92, 255, 176)), (0.8, LuxuryArgb(255, 92, 176, 255)), (1.0, LuxuryArgb(255, 224, 92, 255)) });
                    // Both the first and second animation arguments are set (0.24, 24). Outline
                    // and glow use 0.20 and 24, so all three animated layers share the second
                    // value and the leading brush value 18.
                    txt.FillBrush.Animation = MakeBrushAnimation(0.24, 24, 0, 0, 0, 0, 30, 128);
                    outline.Strength = 6;
                    outline.Brush = MakeLinearBrush(18, new[] { (0.0, LuxuryArgb(240, 255, 120, 120)), (0.5, LuxuryArgb(240, 120, 255, 220)), (1.0, LuxuryArgb(240, 140, 140, 255)) });
                    outline.Brush.Animation = MakeBrushAnimation(0.20, 24, 0, 0, 0, 0, 30, 128);
                    glow.Enabled = true;
                    glow.Strength = 8;
                    glow.Brush = MakeLinearBrush(18, new[] { (0.0, LuxuryArgb(126, 255, 120, 120)), (0.5, LuxuryArgb(126, 120, 255, 220)), (1.0, LuxuryArgb(126, 140, 140, 255)) });
                    glow.Brush.Animation = MakeBrushAnimation(0.20, 24, 0, 0, 0, 0, 30, 128);
                    db.Enabled = true;
                    db.OuterThickness = 1.9f;
                    db.InnerThickness = 1.1f;
                    db.GapPx = 1.2f;
                    db.OuterBrush = MakeLinearBrush(18, new[] { (0.0, LuxuryArgb(255, 255, 130, 130)), (0.5, LuxuryArgb(255, 120, 255, 210)), (1.0, LuxuryArgb(255, 160, 160, 255)) });
                    db.InnerBrush = MakeSolidBrush(LuxuryArgb(230, 255, 255, 255));
                    break;
                case "l6_showcase":
                    txt.FontName = "Yu Gothic UI";
                    txt.Bold = true;
                    // Five-stop radial fill centred at (0.5, 0.45), with an animation that sets
                    // five of the first six arguments (0.30, 0, 0.08, 22, 0.08, 0.6).
                    txt.FillBrush = MakeRadialBrush(0.5, 0.45, 1.05, new[] { (0.0, LuxuryArgb(255, 255, 255, 255)), (0.25, LuxuryArgb(255, 255, 220, 130)), (0.5, LuxuryArgb(255, 120, 255, 225)), (0.75, LuxuryArgb(255, 120, 170, 255)), (1.0, LuxuryArgb(255, 255, 120, 220)) });
                    txt.FillBrush.Animation = MakeBrushAnimation(0.30, 0, 0.08, 22, 0.08, 0.6, 30, 128);
                    outline.Strength = 7;
                    outline.Brush = MakeLinearBrush(18, new[] { (0.0, LuxuryArgb(244, 255, 140, 140)), (0.33, LuxuryArgb(244, 255, 230, 120)), (0.66, LuxuryArgb(244, 120, 255, 220)), (1.0, LuxuryArgb(244, 150, 160, 255)) });
                    outline.Brush.Animation = MakeBrushAnimation(0.28, 18, 0, 0, 0, 0, 30, 128);
                    glow.Enabled = true;
                    glow.Strength = 10;
                    glow.Brush = MakeRadialBrush(0.5, 0.5, 1.05, new[] { (0.0, LuxuryArgb(160, 255, 250, 180)), (0.55, LuxuryArgb(128, 140, 220, 255)), (1.0, LuxuryArgb(62, 255, 120, 210)) });
                    glow.Brush.Animation = MakeBrushAnimation(0.22, 0, 0.10, 18, 0.12, 0.70, 30, 128);
                    db.Enabled = true;
                    db.OuterThickness = 2.2f;
                    db.InnerThickness = 1.4f;
                    db.GapPx = 0.6f;
                    db.OuterBrush = MakeLinearBrush(18, new[] { (0.0, LuxuryArgb(255, 255, 160, 160)), (0.5, LuxuryArgb(255, 120, 255, 230)), (1.0, LuxuryArgb(255, 180, 180, 255)) });
                    // l6_showcase is the only named preset that animates both border brushes as
                    // well as fill, outline and glow.
                    db.OuterBrush.Animation = MakeBrushAnimation(0.28, 18, 0, 0, 0, 0, 30, 128);
                    db.InnerBrush = MakeLinearBrush(-18, new[] { (0.0, LuxuryArgb(235, 255, 255, 255)), (0.5, LuxuryArgb(235, 255, 232, 164)), (1.0, LuxuryArgb(235, 220, 240, 255)) });
                    // The inner border uses -18 and -12 where the outer uses 18 and 18, so the
                    // sign is reversed between the two borders.
                    db.InnerBrush.Animation = MakeBrushAnimation(0.22, -12, 0, 0, 0, 0, 30, 128);
                    break;
                // A null or unrecognized key gets exactly the same values as "l1_soft_white". A
                // mistyped key therefore still yields a styled result and raises no error.
                default:
                    txt.FontName = "Segoe UI";
                    txt.FillBrush = MakeSolidBrush(Color.White.ToArgb());
                    outline.Strength = 3;
                    outline.Brush = MakeSolidBrush(LuxuryArgb(235, 18, 18, 18));
                    break;
            }
        }

        /// <summary>
        /// Applies one named or generated preset to the modes selected by GetLuxuryModesForApply
        /// from applyAll and the current mode. GetOrCreate calls make sure a mode without stored
        /// settings gets settings objects before the preset writes into them. The UI refresh,
        /// autosave and status message happen once, after every chosen mode has been updated.
        /// </summary>
        private void ApplyPresentationPreset(string key, bool applyAll)
        {
            try
            {
                var modes = GetLuxuryModesForApply(applyAll, _currentMode);
                foreach (HudSettingsForm.HudPreviewMode mode in modes)
                {
                    ModeTextSettings txt = GetOrCreateMode(mode);
                    ModeOutlineSettings outline = GetOrCreateOutlineMode(mode);
                    ModeGlowSettings glow = GetOrCreateGlowMode(mode);
                    ModeDoubleBorderSettings db = GetOrCreateDoubleBorderMode(mode);
                    ApplyVisualPresentationPreset(txt, outline, glow, db, key);
                }
                // Only the current mode's values are reloaded into the controls, since that is the
                // mode the UI shows. The second argument is passed as true, as in the random
                // preview.
                ApplyModeToUi(_currentMode, true);
                // Unlike the random preview, a named preset is saved at once, with no draft step.
                WriteAutoSave();
                SetStatusOverride(Strings.LuxuryPresetApplyDoneStatus, 3);
            }
            catch { }
        }

        private void PreviewRandomPresentationPreset()
        {
            try
            {
                // SelectedIndex is zero-based, so adding 1 gives the level. With no combo box the
                // index defaults to 4, giving level 5. An index of -1 (nothing selected) gives 0,
                // which Math.Max raises to 1.
                int level = Math.Max(1, (_cmbPresentationRandomLevel?.SelectedIndex ?? 4) + 1);
                // A fresh Guid hash gives a different seed each preview. The seed is kept and
                // shown in the summary, and seeding Random with it makes the draws for this
                // preview come from that number alone.
                int seed = Guid.NewGuid().GetHashCode();
                Random rng = new Random(seed);
                ModeTextSettings txt = GetOrCreateMode(_currentMode);
                ModeOutlineSettings outline = GetOrCreateOutlineMode(_currentMode);
                ModeGlowSettings glow = GetOrCreateGlowMode(_currentMode);
                ModeDoubleBorderSettings db = GetOrCreateDoubleBorderMode(_currentMode);
                // The reset is needed here because ApplyRandomVisualPresentationPreset is called
                // directly rather than through ApplyVisualPresentationPreset, which does its own
                // reset.
                ResetVisualPresetBase(txt, outline, glow, db);
                ApplyRandomVisualPresentationPreset(txt, outline, glow, db, level, rng);
                // The draft is already written into the current mode's live settings. These fields
                // only record which level and seed produced it, and that it has not been saved
                // yet.
                _pendingRandomPresentationLevel = level;
                _pendingRandomPresentationSeed = seed;
                _hasPendingRandomPresentationDraft = true;
                ApplyModeToUi(_currentMode, true);
                // The summary label may be absent, and in that case the draft is still applied and
                // recorded.
                if (_lblPresentationPresetSummary != null)
                    _lblPresentationPresetSummary.Text =
                        string.Format(Strings.LuxuryPresetRandomResultFormat, level, seed);
                // Marks the UI dirty instead of calling WriteAutoSave, so the draft stays unsaved
                // until ApplyPendingRandomPresentationPreset runs.
                RequestDirtyUiUpdate();
                SetStatusOverride(Strings.LuxuryPresetRandomDraftStatus, 3);
            }
            catch { }
        }

        /// <summary>
        /// Saves the current random draft. If no draft is pending, it first creates one with
        /// PreviewRandomPresentationPreset, which sets the pending flag, so the save always follows
        /// a generated draft.
        /// </summary>
        private void ApplyPendingRandomPresentationPreset()
        {
            try
            {
                if (!_hasPendingRandomPresentationDraft)
                    PreviewRandomPresentationPreset();
                WriteAutoSave();
                // The flag is cleared only after WriteAutoSave returns. If saving throws, the
                // catch leaves the draft marked as pending.
                _hasPendingRandomPresentationDraft = false;
                SetStatusOverride(Strings.LuxuryPresetApplyDoneStatus, 3);
            }
            catch { }
        }

        /// <summary>
        /// Maps a preview mode to a list position: Hyper gives 1, Ultra gives 2, Ultimate gives 3,
        /// and every other mode gives 0.
        /// </summary>
        private static int GetListIndexForMode(HudSettingsForm.HudPreviewMode mode)
        {
            switch (mode)
            {
                case HudSettingsForm.HudPreviewMode.Hyper: return 1;
                case HudSettingsForm.HudPreviewMode.Ultra: return 2;
                case HudSettingsForm.HudPreviewMode.Ultimate: return 3;
                default: return 0;
            }
        }
    }
}
