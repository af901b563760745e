/*
 * Confines reads to one directory tree. A path is accepted only when its full form equals the root
 * or lies under it, and when neither the root nor any existing component between root and target
 * is a reparse point. The target must also exist as the requested kind. The three public entry
 * points differ only in that kind: file, directory, or either. Every failure throws, so callers
 * can use the returned full path directly.
 */
namespace ChromeTranslateKitHost;

internal static class ChromeOwnedReadBoundary
{
    public static string DemandFile(string root, string path) => Demand(root, path, false);
    public static string DemandDirectory(string root, string path) => Demand(root, path, true);
    public static string DemandExisting(string root, string path) => Demand(root, path, null);

    private static string Demand(string root, string path, bool? requireDirectory)
    {
        var trustedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var resolved = Path.GetFullPath(path);
        var separator = Path.DirectorySeparatorChar;
        // The test ignores case and needs a separator after the root, so for root C:\A the path
        // C:\AB\x is refused while C:\A and C:\A\x pass.
        if (!resolved.Equals(trustedRoot, StringComparison.OrdinalIgnoreCase) &&
            !resolved.StartsWith(trustedRoot + separator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("CHROME_OWNED_PATH_ESCAPE_REJECTED");
        }
        RejectReparsePoint(trustedRoot);
        var relative = Path.GetRelativePath(trustedRoot, resolved);
        if (!relative.Equals(".", StringComparison.Ordinal))
        {
            var current = trustedRoot;
            // Each prefix from the root down to the target is checked, so a link partway along the
            // path is caught as well as one at the end.
            foreach (var component in relative.Split(
                [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, component);
                RejectReparsePoint(current);
            }
        }
        var exists = requireDirectory switch
        {
            true => Directory.Exists(resolved),
            false => File.Exists(resolved),
            null => Directory.Exists(resolved) || File.Exists(resolved)
        };
        if (!exists) throw new FileNotFoundException("CHROME_OWNED_PATH_MISSING", resolved);
        return resolved;
    }

    private static void RejectReparsePoint(string path)
    {
        // Missing entries are skipped here; the existence check in Demand reports them instead.
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("CHROME_OWNED_REPARSE_POINT_REJECTED");
        }
    }
}
