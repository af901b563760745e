/*
 * Builds the choice lists for the Luxury Challenger drag lists: a fixed three-entry performance
 * list and a generated 100-entry presentation list. Each entry pairs a stable key with a label and
 * summary taken from Strings, and every call returns a fresh list.
 */
using System.Collections.Generic;

namespace BrivaNix
{
    /// <summary>Immutable drag-list entry for Luxury Challenger (display + stable token).</summary>
    internal sealed class LuxuryProfileChoiceDef
    {
        /// <summary>
        /// Null arguments become empty strings, so Key, Label and Summary are never null.
        /// </summary>
        public LuxuryProfileChoiceDef(string key, string label, string summary)
        {
            Key = key ?? "";
            Label = label ?? "";
            Summary = summary ?? "";
        }

        public string Key { get; }
        public string Label { get; }
        public string Summary { get; }

        /// <summary>
        /// Returns Label, so a list control that shows the object displays the label text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Sellable slot catalog (UX + ops contract). Labels and summaries are stable.
    /// </summary>
    internal static class LuxuryChallengerProfileCatalog
    {
        public static IReadOnlyList<LuxuryProfileChoiceDef> GetPerformanceProfiles()
        {
            // The list is ordered eco, balanced, rich.
            return new List<LuxuryProfileChoiceDef>
            {
                new LuxuryProfileChoiceDef("eco", Strings.LuxuryPerfEco, Strings.LuxuryPerfEcoSummary),
                new LuxuryProfileChoiceDef("balanced", Strings.LuxuryPerfBalanced, Strings.LuxuryPerfBalancedSummary),
                new LuxuryProfileChoiceDef("rich", Strings.LuxuryPerfRich, Strings.LuxuryPerfRichSummary),
            };
        }

        /// <summary>Ten presentation archetypes × ten variants = 100 rows; keys are stable.</summary>
        public static IReadOnlyList<LuxuryProfileChoiceDef> GetPresentationPresets()
        {
            // Capacity 100 matches the 10 by 10 loops, and rows are ordered by level, then by
            // variant.
            var list = new List<LuxuryProfileChoiceDef>(100);
            for (var lv = 1; lv <= 10; lv++)
            {
                for (var iv = 1; iv <= 10; iv++)
                {
                    // The variant is zero-padded to two digits but the level is not: lv=3, iv=7
                    // gives "l3_v07", and lv=10, iv=10 gives "l10_v10".
                    var key = $"l{lv}_v{iv:00}";
                    // The format string receives level and variant as unpadded ints in arguments 0
                    // and 1.
                    var label = string.Format(Strings.LuxuryPresetGeneratedLabelFormat, lv, iv);
                    var summary = BuildGeneratedSummary(lv, iv);
                    list.Add(new LuxuryProfileChoiceDef(key, label, summary));
                }
            }

            return list;
        }

        private static string BuildGeneratedSummary(int level, int variant)
        {
            return string.Format(Strings.LuxuryPresetGeneratedSummaryFormat, level, variant);
        }
    }
}
