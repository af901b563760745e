using System;
using System.Collections.Generic;

namespace BrivaNix.AppSettings
{
    /// <summary>
    /// Per-key display names and label assets of one profile (&lt;profile&gt;.hs.displaynames.json).
    /// Keys compare case-insensitively; Order is the list order shown to the user.
    /// </summary>
    internal sealed class UsDisplayNamesSettings
    {
        public Dictionary<string, string> Names { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Order { get; set; } = new();
        public Dictionary<string, UsLabelAssetSettings> Assets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
