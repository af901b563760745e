using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace BrivaNix
{
    /// <summary>
    /// Start-up check of the release files: a manifest and its signature beside the executable,
    /// the manifest's app name, author and official links, and the executable's hash. The
    /// signature is checked against the release public key; this source holds no key, so every
    /// build made from it fails the check.
    /// </summary>
    internal static class AppSecurity
    {
        internal const string ManifestFileName = "release.manifest.json";
        internal const string SignatureFileName = "release.manifest.sig";
        private const string ExpectedAppName = "UltimateShiftController";
        private const string ExpectedAuthor = "Lornera";
        private const string OfficialOfuseUrl = "https://donate.example/ofuse";
        private const string OfficialKoFiUrl = "https://donate.example/kofi";

        /// <summary>RSA public key (XML) of official releases; none is held here.</summary>
        private const string ReleasePublicKeyXml = "";

        public static bool VerifyBinaryIntegrity()
        {
            // Null means every check passed; otherwise this is the message head of the first
            // failure.
            string head = Check();
            if (head == null)
                return true;

            // Newlines are flattened so the log entry stays on one line.
            try { AppLogger.Error("[Security] integrity check failed: " + head.Replace("\n", " ")); } catch { }
            try
            {
                // A failing message box is ignored; the method still returns false.
                MessageBox.Show(
                    head + "\n\n" + string.Format(Strings.SecurityRedownloadFooterFormat, OfficialOfuseUrl),
                    ExpectedAppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>Returns null when every check passes, else the message head of the first failure.</summary>
        private static string Check()
        {
            try
            {
                string exePath = Application.ExecutablePath;
                // GetDirectoryName returns null for a root path; the app base directory is used
                // then.
                string dir = Path.GetDirectoryName(exePath) ?? AppDomain.CurrentDomain.BaseDirectory;
                string manifestPath = Path.Combine(dir, ManifestFileName);
                string signaturePath = Path.Combine(dir, SignatureFileName);
                if (!File.Exists(manifestPath) || !File.Exists(signaturePath))
                    return Strings.SecurityMissingFilesHead;

                byte[] manifestBytes = File.ReadAllBytes(manifestPath);
                byte[] signature;
                // Trim drops a trailing newline or spaces around the Base64 text.
                try { signature = Convert.FromBase64String(File.ReadAllText(signaturePath).Trim()); }
                catch (FormatException) { return Strings.SecuritySignatureFileInvalidHead; }
                if (signature.Length == 0)
                    return Strings.SecuritySignatureFileInvalidHead;

                // The signature covers the raw manifest bytes and is checked before parsing, so
                // every field read below comes from signed content.
                if (!VerifySignature(manifestBytes, signature))
                    return Strings.SecuritySignatureVerifyFailedHead;

                ReleaseManifest manifest;
                try { manifest = JsonSerializer.Deserialize<ReleaseManifest>(Encoding.UTF8.GetString(manifestBytes)); }
                catch (JsonException) { return Strings.SecurityManifestParseFailedHead; }
                if (manifest == null || manifest.Files == null)
                    return Strings.SecurityManifestInvalidHead;
                if (!string.Equals(manifest.AppName, ExpectedAppName, StringComparison.Ordinal))
                    return Strings.SecurityManifestAppNameMismatchHead;
                if (!string.Equals(manifest.Author, ExpectedAuthor, StringComparison.Ordinal))
                    return Strings.SecurityManifestAuthorMismatchHead;
                if (!string.Equals(manifest.OfuseUrl, OfficialOfuseUrl, StringComparison.Ordinal)
                    || !string.Equals(manifest.KoFiUrl, OfficialKoFiUrl, StringComparison.Ordinal))
                    return Strings.SecurityOfficialLinkMismatchHead;

                // The key is the executable's file name only, not its path; a blank hash counts as
                // missing.
                if (!manifest.Files.TryGetValue(Path.GetFileName(exePath), out string expectedHash) || string.IsNullOrWhiteSpace(expectedHash))
                    return Strings.SecurityExeHashMissingHead;
                string actualHash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(exePath))
                    actualHash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                if (!string.Equals(actualHash, expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
                    return Strings.SecurityExeTamperedHead;

                return null;
            }
            catch
            {
                return Strings.SecurityGenericVerifyFailedHead;
            }
        }

        private static bool VerifySignature(byte[] data, byte[] signature)
        {
            if (string.IsNullOrEmpty(ReleasePublicKeyXml))
                return false;
            using var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(ReleasePublicKeyXml);
            // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the SHA-256
            // hash of the data.
            return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
        }
    }

    /// <summary>
    /// What the Windows Forms project template generates for net48: visual styles on and the
    /// GDI+ text rendering default off.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // Must run before the first window is created; Windows Forms throws
            // InvalidOperationException after that.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
