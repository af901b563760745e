/*
 * Holds one immutable theme-library row (name, zip file name, path, local last-write time, kind).
 * It builds its list text by prefixing a bracketed kind tag to the display name.
 */
using System;

namespace BrivaNix
{
    /// <summary>Pro drag-list row: embedded theme zip or user-imported path.</summary>
    internal sealed class LuxuryThemeLibraryItem
    {
        public LuxuryThemeLibraryItem(string displayName, string fileName, string zipPath, DateTime lastWriteLocal, LuxuryThemeLibraryKind kind)
        {
            // Null strings become empty, so the string properties are never null.
            DisplayName = displayName ?? string.Empty;
            FileName = fileName ?? string.Empty;
            ZipPath = zipPath ?? string.Empty;
            LastWriteLocal = lastWriteLocal;
            Kind = kind;
        }

        public string DisplayName { get; }
        /// <summary>Zip-relative path, e.g. themes/Stock_Stage1.zip</summary>
        public string FileName { get; }
        /// <summary>Absolute or backslash path to the zip on disk.</summary>
        public string ZipPath { get; }
        public DateTime LastWriteLocal { get; }
        public LuxuryThemeLibraryKind Kind { get; }

        public string KindTag
        {
            get
            {
                // Any kind other than Free or Creator, including an undefined enum value, maps to
                // "[Local]".
                return Kind switch
                {
                    LuxuryThemeLibraryKind.Free => "[Free]",
                    LuxuryThemeLibraryKind.Creator => "[Creator]",
                    _ => "[Local]",
                };
            }
        }

        /// <summary>
        /// For example, Kind Free with DisplayName "Stage1" gives "[Free] Stage1"; an empty
        /// DisplayName leaves a trailing space.
        /// </summary>
        public string ListName => KindTag + " " + DisplayName;

        public override string ToString() => ListName;
    }
}
