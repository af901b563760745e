/*
 * Restricts file and directory operations to the Settings/Translation folder under the application
 * base directory. Each wrapper passes every path, including both ends of a copy or move, through
 * RequireMutablePath before calling System.IO. That check resolves the full path, requires it to
 * be the root or lie beneath it, rejects any relative segment whose name is in the forbidden set,
 * and rejects reparse points along the existing part of the path. A failed check throws
 * InvalidOperationException with a code string and performs no file operation.
 */
using System.Text;

namespace BrivaNix.Translation;

/// <summary>
/// Declarative Google Chrome and TranslateKit storage ownership boundary. USC uses
/// Chrome's own default ownership by declining a caller profile selector, while
/// Chrome/Profile/Lang Pack/Component/Model/runtime/browser-cache objects remain
/// out of every USC-owned directory and root authority file. Makes the complete
/// ownership constraint explicit and locally unit-verifiable.
///
/// The mediator does not forward arbitrary paths. Callers may only name files
/// under the one USC-owned translation storage directory; any
/// path escape, declared Chrome/profile/pack/model/runtime segment, or
/// reparse point within the mediated tree fails closed.
/// </summary>
internal static class ChromeStorageOwnershipGuard
{
    internal const string ChromeOwnedStorageAuthority = "GOOGLE_CHROME_MANAGED_DEFAULT_STORAGE";

    /// <summary>
    /// Resolved once when the type initializes; every later containment check compares against it
    /// while ignoring case.
    /// </summary>
    private static readonly string TranslationRoot = Path.GetFullPath(Path.Combine(
        AppContext.BaseDirectory, "Settings", "Translation"));

    /// <summary>
    /// Names are checked against every segment below the root, including the final file name and
    /// ignoring case. For example, "Settings/Translation/models/a.json" is rejected because
    /// "models" matches "Models".
    /// </summary>
    private static readonly HashSet<string> ForbiddenDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Chrome-owned: User Data, Profile, Lang Pack(s), Translate model/runtime
        // objects, and Chrome's browser cache all stay out of USC trees.
        "Chrome", "User Data", "Profile", "TranslateKit", "Language Pack",
        "Language Packs", "Component", "Components", "Model", "Models",
        "LLM Runtime", "Browser Cache",
    };

    internal static DirectoryInfo CreateDirectory(string path)
        => Directory.CreateDirectory(RequireMutablePath(path));

    internal static void DeleteDirectory(string path)
        => Directory.Delete(RequireMutablePath(path));

    internal static void DeleteDirectory(string path, bool recursive)
        => Directory.Delete(RequireMutablePath(path), recursive);

    internal static void DeleteFile(string path)
        => File.Delete(RequireMutablePath(path));

    internal static void CopyFile(string source, string destination)
        => File.Copy(RequireMutablePath(source), RequireMutablePath(destination));

    internal static void CopyFile(string source, string destination, bool overwrite)
        => File.Copy(RequireMutablePath(source), RequireMutablePath(destination), overwrite);

    internal static void MoveFile(string source, string destination)
        => File.Move(RequireMutablePath(source), RequireMutablePath(destination));

    internal static void MoveFile(string source, string destination, bool overwrite)
        => File.Move(RequireMutablePath(source), RequireMutablePath(destination), overwrite);

    internal static void WriteAllText(string path, string contents)
        => File.WriteAllText(RequireMutablePath(path), contents);

    internal static void WriteAllText(string path, string contents, Encoding encoding)
        => File.WriteAllText(RequireMutablePath(path), contents, encoding);

    internal static void WriteAllBytes(string path, byte[] bytes)
        => File.WriteAllBytes(RequireMutablePath(path), bytes);

    internal static void WriteAllLines(string path, IEnumerable<string> contents)
        => File.WriteAllLines(RequireMutablePath(path), contents);

    /// <summary>
    /// Blank paths and paths that Path.GetFullPath cannot resolve are turned into
    /// InvalidOperationException. Containment is checked before the name and reparse checks, so
    /// segment checks always run on a path relative to the root.
    /// </summary>
    internal static string RequireMutablePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("USC_TRANSLATION_STORAGE_PATH_EMPTY");
        string fullPath;
        try { fullPath = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new InvalidOperationException("USC_TRANSLATION_STORAGE_PATH_INVALID", ex); }
        // Adding the trailing separator stops a sibling such as "Settings/TranslationOld" from
        // passing the StartsWith check.
        var prefix = TranslationRoot.EndsWith(Path.DirectorySeparatorChar)
            ? TranslationRoot : TranslationRoot + Path.DirectorySeparatorChar;
        if (!fullPath.Equals(TranslationRoot, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "USC_TRANSLATION_STORAGE_OWNERSHIP_VIOLATION Path=" + fullPath + " Root=" + TranslationRoot);
        // For the root itself the relative path is ".", which matches no forbidden name, so the
        // root passes this loop.
        foreach (var segment in Path.GetRelativePath(TranslationRoot, fullPath).Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (ForbiddenDirectoryNames.Contains(segment))
                throw new InvalidOperationException(
                    "USC_TRANSLATION_BROWSER_STORAGE_NAME_REJECTED Segment=" + segment);
        }
        RejectExistingReparsePoints(fullPath);
        return fullPath;
    }

    /// <summary>
    /// Walks each component from the root down to the target, checking the root first, so a
    /// junction or symbolic link at any existing level is rejected.
    /// </summary>
    private static void RejectExistingReparsePoints(string fullPath)
    {
        var current = TranslationRoot;
        RejectIfReparsePoint(current);
        var relative = Path.GetRelativePath(TranslationRoot, fullPath);
        if (relative.Equals(".", StringComparison.Ordinal))
            return;
        foreach (var segment in relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            RejectIfReparsePoint(current);
        }
    }

    /// <summary>
    /// Components that do not exist yet are skipped, so paths for files about to be created pass.
    /// I/O and access errors during the attribute read are rethrown as InvalidOperationException.
    /// </summary>
    private static void RejectIfReparsePoint(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return;
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException(
                    "USC_TRANSLATION_STORAGE_REPARSE_POINT_REJECTED Path=" + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                "USC_TRANSLATION_STORAGE_REPARSE_POINT_CHECK_FAILED Path=" + path, ex);
        }
    }
}
