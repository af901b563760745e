/*
 * Writes a file by putting the bytes in a uniquely named temp file beside the target, flushing it
 * to disk, optionally copying the old file to a backup, and then moving the temp file into place.
 * Extracts a zip by resolving each entry against a root path that ends with a separator, and
 * rejects any entry outside that root before anything is written for it.
 */
using System;
using System.IO;
using System.Text;

namespace BrivaNix
{
    /// <summary>
    /// Writes a file through a temporary file beside it and then replaces the target, so a crash
    /// never leaves a half-written file. With backupExisting the previous file is kept as
    /// "&lt;path&gt;.bak", which the settings loaders fall back to.
    /// </summary>
    internal static class SafeFilePersistence
    {
        /// <summary>
        /// The text is encoded as UTF-8 without a byte order mark, and null contents produce an
        /// empty file.
        /// </summary>
        public static void WriteAllTextAtomic(string path, string contents, bool backupExisting)
            => WriteAllBytesAtomic(path, new UTF8Encoding(false).GetBytes(contents ?? ""), backupExisting);

        public static void WriteAllBytesAtomic(string path, byte[] data, bool backupExisting)
        {
            string fullPath = Path.GetFullPath(path);
            string? dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The GUID gives each write its own temp name, and CreateNew throws rather than reuse
            // an existing file.
            string tempPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) also flushes the operating system's buffers to disk before the
                    // target is replaced.
                    stream.Flush(true);
                }

                if (File.Exists(fullPath))
                {
                    if (backupExisting)
                        File.Copy(fullPath, fullPath + ".bak", overwrite: true);
                    File.Delete(fullPath);
                }
                File.Move(tempPath, fullPath);
            }
            finally
            {
                // After a successful move no temp file is left to delete. Errors here are
                // swallowed so they do not replace an earlier exception.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Extracts a zip archive, refusing any entry whose path would land outside the target folder.
    /// </summary>
    internal static class SafeZipExtractor
    {
        public static void ExtractToDirectory(string zipPath, string destinationDir)
        {
            string root = Path.GetFullPath(destinationDir);
            // The trailing separator stops a sibling folder such as "C:\out2" from passing the
            // prefix check for "C:\out".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);

            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                // GetFullPath collapses ".." segments, so an entry named "..\x.txt" resolves
                // outside root and is rejected.
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Zip entry is outside the target folder: " + entry.FullName);

                // Names ending in a slash are directory entries with no data to extract.
                if (entry.FullName.EndsWith("/", StringComparison.Ordinal) || entry.FullName.EndsWith("\\", StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                // The parent folder is created here because an archive may contain a file without
                // a directory entry for its folder.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                System.IO.Compression.ZipFileExtensions.ExtractToFile(entry, target, overwrite: true);
            }
        }
    }
}
