/*
 * Packages a theme's configuration and asset files into a JSON envelope, and keeps an imported
 * payload in a per-user protected cache that the active profile reads from. BuildPayload gathers
 * the configs and Base64 asset bytes. CreateDebugEnvelope or CreateReleaseEnvelope then wraps
 * them, either as plain Base64 or encrypted with a PBKDF2-derived AES-GCM key. WriteEnvelopeToFile
 * and ReadEnvelopeFromFile move the envelope to and from disk, and ReadPayload recovers the
 * payload from it. LuxuryCreatorProtection names a payload with ComputeCacheId and stores it with
 * SaveProtectedCache (DPAPI file plus in-memory copy), and an ActiveLink file ties the current
 * profile to that cache id. Lookups go link file, then cache, then payload, and assets are written
 * out on demand to a hidden runtime folder under the same id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrivaNix.AppSettings
{
    internal static class LuxuryCreatorPackage
    {
        /// <summary>
        /// Shared by envelope and payload serialization, so the inner payload JSON is indented too
        /// before it is Base64-encoded or encrypted.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Metadata fields are always stored in clear. The payload is held either in PayloadBase64
        /// (debug) or split into salt, nonce, cipher and tag (release), and ReadPayload picks the
        /// branch from ProtectionMode.
        /// </summary>
        internal sealed class Envelope
        {
            public int SchemaVersion { get; set; } = 1;
            public string ExportKind { get; set; } = "creator";
            public string ProtectionMode { get; set; } = "debug";
            public string ThemeName { get; set; } = "";
            public string CreatorName { get; set; } = "";
            public string CreatorUrl { get; set; } = "";
            public string BuyerDisplayName { get; set; } = "";
            public string BuyerId { get; set; } = "";
            public string OrderId { get; set; } = "";
            public string PackageId { get; set; } = "";
            public string IssuedAtUtc { get; set; } = "";
            public string Notes { get; set; } = "";
            /// <summary>
            /// CreateReleaseEnvelope does not set this property, so it keeps 150000, the same count
            /// it uses to derive its key; this lets ReadPayload derive a matching key.
            /// </summary>
            public int KdfIterations { get; set; } = 150000;
            public string PayloadEncoding { get; set; } = "base64json";
            public string PayloadBase64 { get; set; } = "";
            public string SaltBase64 { get; set; } = "";
            public string NonceBase64 { get; set; } = "";
            public string CipherBase64 { get; set; } = "";
            public string TagBase64 { get; set; } = "";
        }

        /// <summary>
        /// Unified and LegacyText may each be null, and asset bytes travel as Base64 strings, so
        /// the whole payload is a single JSON document.
        /// </summary>
        internal sealed class Payload
        {
            public string ThemeName { get; set; } = "";
            public HudLuxuryChallengerConfig? Unified { get; set; }
            public HudLuxuryChallengerTextConfig? LegacyText { get; set; }
            public List<AssetFile> Assets { get; set; } = new();
        }

        internal sealed class AssetFile
        {
            /// <summary>
            /// Matched after slash normalization and case-insensitively by
            /// TryResolveAssetAbsoluteForCurrentProfile.
            /// </summary>
            public string RelativePath { get; set; } = "";
            public string ContentBase64 { get; set; } = "";
        }

        internal static string SerializeEnvelope(Envelope env) => JsonSerializer.Serialize(env, JsonOptions);
        /// <summary>
        /// Returns null when the JSON is the literal null; malformed JSON throws JsonException.
        /// </summary>
        internal static Envelope? DeserializeEnvelope(string json) => JsonSerializer.Deserialize<Envelope>(json, JsonOptions);

        /// <summary>
        /// The payload is only Base64-encoded, not encrypted, so ReadPayload needs no password for
        /// it. Null metadata arguments become empty strings.
        /// </summary>
        internal static Envelope CreateDebugEnvelope(
            string themeName,
            string creatorName,
            string creatorUrl,
            string buyerDisplayName,
            string buyerId,
            string orderId,
            string packageId,
            string notes,
            Payload payload)
        {
            // IssuedAtUtc uses the "O" round-trip ISO 8601 format in UTC.
            return new Envelope
            {
                ProtectionMode = "debug",
                ThemeName = themeName ?? string.Empty,
                CreatorName = creatorName ?? string.Empty,
                CreatorUrl = creatorUrl ?? string.Empty,
                BuyerDisplayName = buyerDisplayName ?? string.Empty,
                BuyerId = buyerId ?? string.Empty,
                OrderId = orderId ?? string.Empty,
                PackageId = packageId ?? string.Empty,
                IssuedAtUtc = DateTime.UtcNow.ToString("O"),
                Notes = notes ?? string.Empty,
                PayloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, JsonOptions)))
            };
        }

        internal static Envelope CreateReleaseEnvelope(
            string themeName,
            string creatorName,
            string creatorUrl,
            string buyerDisplayName,
            string buyerId,
            string orderId,
            string packageId,
            string notes,
            string password,
            Payload payload)
        {
            // Blank or whitespace-only passwords are rejected before any key derivation is done.
            if (string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException("Password is required for release creator package.");

            byte[] plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, JsonOptions));
            // A fresh 16-byte salt and a 12-byte nonce are drawn for every export, so exporting
            // the same payload twice with the same password gives different key and cipher bytes.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            // PBKDF2 with SHA-256 and 150000 iterations yields 32 bytes, an AES-256 key.
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 150000, HashAlgorithmName.SHA256, 32);
            // GCM output has the plaintext's length; the 16-byte tag is kept separately and
            // matches the tag size given to AesGcm.
            byte[] cipher = new byte[plain.Length];
            byte[] tag = new byte[16];
            using (var aes = new AesGcm(key, 16))
                aes.Encrypt(nonce, plain, cipher, tag);

            // PayloadBase64 stays empty in release mode; the payload exists only as CipherBase64
            // plus the values needed to decrypt it.
            return new Envelope
            {
                ProtectionMode = "release",
                ThemeName = themeName ?? string.Empty,
                CreatorName = creatorName ?? string.Empty,
                CreatorUrl = creatorUrl ?? string.Empty,
                BuyerDisplayName = buyerDisplayName ?? string.Empty,
                BuyerId = buyerId ?? string.Empty,
                OrderId = orderId ?? string.Empty,
                PackageId = packageId ?? string.Empty,
                IssuedAtUtc = DateTime.UtcNow.ToString("O"),
                Notes = notes ?? string.Empty,
                SaltBase64 = Convert.ToBase64String(salt),
                NonceBase64 = Convert.ToBase64String(nonce),
                CipherBase64 = Convert.ToBase64String(cipher),
                TagBase64 = Convert.ToBase64String(tag)
            };
        }

        /// <summary>
        /// The mode is compared case-insensitively with "debug", and any other value, including an
        /// empty one, takes the encrypted path.
        /// </summary>
        internal static Payload ReadPayload(Envelope env, string? password)
        {
            if (env == null) throw new ArgumentNullException(nameof(env));
            if (string.Equals(env.ProtectionMode, "debug", StringComparison.OrdinalIgnoreCase))
            {
                // A missing PayloadBase64 decodes to zero bytes, and deserializing the resulting
                // empty text fails.
                byte[] raw = Convert.FromBase64String(env.PayloadBase64 ?? string.Empty);
                return JsonSerializer.Deserialize<Payload>(Encoding.UTF8.GetString(raw), JsonOptions)
                    ?? throw new InvalidOperationException("Creator payload is empty.");
            }

            // The password is checked only here, after the debug branch has returned.
            if (string.IsNullOrWhiteSpace(password))
                throw new InvalidOperationException("Password is required.");

            byte[] salt = Convert.FromBase64String(env.SaltBase64 ?? string.Empty);
            byte[] nonce = Convert.FromBase64String(env.NonceBase64 ?? string.Empty);
            byte[] cipher = Convert.FromBase64String(env.CipherBase64 ?? string.Empty);
            byte[] tag = Convert.FromBase64String(env.TagBase64 ?? string.Empty);
            // A stored iteration count of zero or less, for example 0 or -5, falls back to 150000.
            var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, env.KdfIterations <= 0 ? 150000 : env.KdfIterations, HashAlgorithmName.SHA256, 32);
            byte[] plain = new byte[cipher.Length];
            try
            {
                using var aes = new AesGcm(key, 16);
                // A wrong password derives a different key, so the tag check fails with a
                // CryptographicException instead of producing garbage plaintext.
                aes.Decrypt(nonce, cipher, tag, plain);
            }
            catch (CryptographicException)
            {
                // A wrong password and altered cipher or tag bytes give the same message, since
                // GCM cannot tell them apart.
                throw new InvalidOperationException("Invalid password or corrupted creator package.");
            }

            return JsonSerializer.Deserialize<Payload>(Encoding.UTF8.GetString(plain), JsonOptions)
                ?? throw new InvalidOperationException("Creator payload is empty.");
        }

        /// <summary>
        /// The theme name comes from unified.ThemeName, else legacy's Default.Text, else empty.
        /// Assets are enumerated once in order with duplicates kept; a null path becomes "" and
        /// null content becomes an empty Base64 string.
        /// </summary>
        internal static Payload BuildPayload(
            HudLuxuryChallengerConfig? unified,
            HudLuxuryChallengerTextConfig? legacy,
            IEnumerable<(string RelativePath, byte[] Content)> assets)
        {
            var payload = new Payload
            {
                ThemeName = unified?.ThemeName ?? legacy?.Default?.Text ?? string.Empty,
                Unified = unified,
                LegacyText = legacy
            };

            foreach (var item in assets)
            {
                payload.Assets.Add(new AssetFile
                {
                    RelativePath = item.RelativePath ?? string.Empty,
                    ContentBase64 = Convert.ToBase64String(item.Content ?? Array.Empty<byte>())
                });
            }

            return payload;
        }

        internal static void WriteEnvelopeToFile(string path, Envelope env)
        {
            // Falls back to AppPaths.SettingsRoot when Path.GetDirectoryName returns null.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppPaths.SettingsRoot);
            SafeFilePersistence.WriteAllTextAtomic(path, SerializeEnvelope(env), true);
        }

        /// <summary>
        /// File.ReadAllText throws if the file is missing; a file containing only null JSON becomes
        /// an InvalidOperationException.
        /// </summary>
        internal static Envelope ReadEnvelopeFromFile(string path)
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            return DeserializeEnvelope(json) ?? throw new InvalidOperationException("Invalid creator package.");
        }
    }

    internal static class LuxuryCreatorProtection
    {
        /// <summary>
        /// Extra entropy for DPAPI: Protect and Unprotect must get the same bytes, so changing them
        /// makes existing .bin caches unreadable, and TryReadProtectedCache then returns false.
        /// </summary>
        private static readonly byte[] CacheEntropy = Encoding.UTF8.GetBytes("USC.CreatorCache.v1");
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        private static readonly object Sync = new();
        /// <summary>
        /// Process-wide memory copy of decrypted payloads keyed by cache id, case-insensitive so
        /// "ABC" and "abc" share an entry; every access is under Sync.
        /// </summary>
        private static readonly Dictionary<string, LuxuryCreatorPackage.Payload> PayloadCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stored as JSON per profile. Only CacheId is required by
        /// TryReadActiveLinkForCurrentProfile; the other fields are descriptive copies of envelope
        /// metadata.
        /// </summary>
        internal sealed class ActiveLink
        {
            public int SchemaVersion { get; set; } = 1;
            public string SourcePackagePath { get; set; } = "";
            public string CacheId { get; set; } = "";
            public string ProtectionMode { get; set; } = "";
            public string ThemeName { get; set; } = "";
            public string CreatorName { get; set; } = "";
            public string BuyerDisplayName { get; set; } = "";
            public string OrderId { get; set; } = "";
            public string PackageId { get; set; } = "";
            public string LastImportedUtc { get; set; } = "";
        }

        /// <summary>
        /// Each read creates the folder and applies the hidden attributes, so callers always
        /// receive an existing directory.
        /// </summary>
        private static string CreatorCacheDir
        {
            get
            {
                string path = Path.Combine(AppPaths.LuxuryThemesDir, "_CreatorCache");
                Directory.CreateDirectory(path);
                TrySetHidden(path);
                return path;
            }
        }

        private static string CreatorRuntimeDir
        {
            get
            {
                string path = Path.Combine(AppPaths.AutoSaveDir, "_CreatorRuntime");
                Directory.CreateDirectory(path);
                TrySetHidden(path);
                return path;
            }
        }

        /// <summary>
        /// Checks only that the link file exists, so this can be true while
        /// TryReadActiveLinkForCurrentProfile fails on unreadable content.
        /// </summary>
        internal static bool HasActiveLinkForCurrentProfile()
            => File.Exists(ProfileContext.ActiveHudLuxuryCreatorLinkPath);

        /// <summary>
        /// The link is read before it is deleted because the runtime folder is found by its
        /// CacheId. Each step swallows errors so later steps still run. The protected .bin cache
        /// and its memory entry are left in place.
        /// </summary>
        internal static void ClearActiveLinkForCurrentProfile()
        {
            try
            {
                if (TryReadActiveLinkForCurrentProfile(out var link) && link != null)
                    TryDeleteRuntimeArtifacts(link.CacheId);
            }
            catch
            {
            }

            try
            {
                if (File.Exists(ProfileContext.ActiveHudLuxuryCreatorLinkPath))
                    File.Delete(ProfileContext.ActiveHudLuxuryCreatorLinkPath);
            }
            catch
            {
            }

            ClearPlainActiveConfigCopies();
        }

        /// <summary>
        /// A non-blank PackageId wins after sanitizing, e.g. " pkg:1 " becomes "pkg_1" on Windows.
        /// Otherwise the id is SHA-256 of the package file bytes, or of "theme|creator|issued" when
        /// the file is absent, cut to the first 24 hex characters (12 bytes).
        /// </summary>
        internal static string ComputeCacheId(string packagePath, LuxuryCreatorPackage.Envelope env)
        {
            if (!string.IsNullOrWhiteSpace(env.PackageId))
                return SanitizeKey(env.PackageId);

            using var sha = SHA256.Create();
            byte[] bytes = File.Exists(packagePath)
                ? File.ReadAllBytes(packagePath)
                : Encoding.UTF8.GetBytes((env.ThemeName ?? string.Empty) + "|" + (env.CreatorName ?? string.Empty) + "|" + (env.IssuedAtUtc ?? string.Empty));
            return Convert.ToHexString(sha.ComputeHash(bytes)).Substring(0, 24);
        }

        /// <summary>
        /// DPAPI with CurrentUser scope lets only the same Windows user decrypt the file. The file
        /// is written before the memory entry, so a failed write leaves the memory cache unchanged.
        /// </summary>
        internal static void SaveProtectedCache(string cacheId, LuxuryCreatorPackage.Payload payload)
        {
            Directory.CreateDirectory(CreatorCacheDir);
            string path = GetCachePath(cacheId);
            byte[] json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, JsonOptions));
            byte[] protectedBytes = ProtectedData.Protect(json, CacheEntropy, DataProtectionScope.CurrentUser);
            SafeFilePersistence.WriteAllBytesAtomic(path, protectedBytes, true);
            TrySetHidden(path);
            lock (Sync)
                PayloadCache[cacheId] = payload;
        }

        /// <summary>
        /// Memory is checked first. On disk, a missing file, a DPAPI failure, bad JSON or null
        /// content all return false instead of throwing.
        /// </summary>
        internal static bool TryReadProtectedCache(string cacheId, out LuxuryCreatorPackage.Payload? payload)
        {
            payload = null;
            lock (Sync)
            {
                if (PayloadCache.TryGetValue(cacheId, out var cached))
                {
                    payload = cached;
                    return true;
                }
            }

            string path = GetCachePath(cacheId);
            if (!File.Exists(path))
                return false;

            try
            {
                byte[] protectedBytes = File.ReadAllBytes(path);
                byte[] json = ProtectedData.Unprotect(protectedBytes, CacheEntropy, DataProtectionScope.CurrentUser);
                var loaded = JsonSerializer.Deserialize<LuxuryCreatorPackage.Payload>(Encoding.UTF8.GetString(json), JsonOptions);
                if (loaded == null)
                    return false;
                payload = loaded;
                // After one successful disk read, later calls for the same id are served from
                // memory.
                lock (Sync)
                    PayloadCache[cacheId] = loaded;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Falls back to ProfileContext.ActiveHudIconsDir when the link path has no directory part.
        /// </summary>
        internal static void WriteActiveLinkForCurrentProfile(ActiveLink link)
        {
            string path = ProfileContext.ActiveHudLuxuryCreatorLinkPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ProfileContext.ActiveHudIconsDir);
            SafeFilePersistence.WriteAllTextAtomic(path, JsonSerializer.Serialize(link, JsonOptions), true);
            TrySetHidden(path);
        }

        /// <summary>
        /// A link with a blank CacheId counts as no link, since nothing could be looked up with it.
        /// </summary>
        internal static bool TryReadActiveLinkForCurrentProfile(out ActiveLink? link)
        {
            link = null;
            try
            {
                string path = ProfileContext.ActiveHudLuxuryCreatorLinkPath;
                if (!File.Exists(path))
                    return false;
                string json = File.ReadAllText(path, Encoding.UTF8);
                var loaded = JsonSerializer.Deserialize<ActiveLink>(json, JsonOptions);
                if (loaded == null || string.IsNullOrWhiteSpace(loaded.CacheId))
                    return false;
                link = loaded;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each step runs only if the previous one succeeded; link may be set even when the method
        /// returns false because the cache read failed.
        /// </summary>
        internal static bool TryGetActivePayloadForCurrentProfile(out ActiveLink? link, out LuxuryCreatorPackage.Payload? payload)
        {
            payload = null;
            return TryReadActiveLinkForCurrentProfile(out link)
                && link != null
                && TryReadProtectedCache(link.CacheId, out payload)
                && payload != null;
        }

        /// <summary>
        /// Succeeds only when a payload is active and it actually carries a Unified config.
        /// </summary>
        internal static bool TryGetActiveUnifiedConfigForCurrentProfile(out HudLuxuryChallengerConfig? unified)
        {
            unified = null;
            if (!TryGetActivePayloadForCurrentProfile(out _, out var payload) || payload?.Unified == null)
                return false;
            unified = payload.Unified;
            return true;
        }

        /// <summary>
        /// Succeeds only when a payload is active and it actually carries a LegacyText config.
        /// </summary>
        internal static bool TryGetActiveLegacyTextConfigForCurrentProfile(out HudLuxuryChallengerTextConfig? legacy)
        {
            legacy = null;
            if (!TryGetActivePayloadForCurrentProfile(out _, out var payload) || payload?.LegacyText == null)
                return false;
            legacy = payload.LegacyText;
            return true;
        }

        /// <summary>
        /// Example: "/icons/a.png" and "icons\a.png" normalize to the same key, so either finds the
        /// asset. Its bytes are written once to a file named by the first 24 hex characters of
        /// SHA-256 of that key, plus the original extension, inside the runtime folder for the
        /// link's cache id.
        /// </summary>
        internal static string? TryResolveAssetAbsoluteForCurrentProfile(string? relPath)
        {
            if (string.IsNullOrWhiteSpace(relPath))
                return null;

            if (!TryGetActivePayloadForCurrentProfile(out var link, out var payload) || link == null || payload == null)
                return null;

            string normRel = NormalizeRelPath(relPath);
            // Paths compare case-insensitively after normalization, and with duplicate paths the
            // first asset wins.
            LuxuryCreatorPackage.AssetFile? asset = payload.Assets?.FirstOrDefault(a =>
                string.Equals(NormalizeRelPath(a.RelativePath), normRel, StringComparison.OrdinalIgnoreCase));
            if (asset == null)
                return null;

            string ext = Path.GetExtension(asset.RelativePath ?? string.Empty);
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normRel))).Substring(0, 24);
            string dir = GetRuntimeDir(link.CacheId);
            Directory.CreateDirectory(dir);
            TrySetHidden(dir);
            string file = Path.Combine(dir, hash + ext);
            // An existing file is reused without rewriting, so new content under the same cache id
            // and path appears only after TryDeleteRuntimeArtifacts removes the folder.
            if (!File.Exists(file))
            {
                byte[] bytes = Convert.FromBase64String(asset.ContentBase64 ?? string.Empty);
                File.WriteAllBytes(file, bytes);
                TrySetHidden(file);
            }

            return file;
        }

        /// <summary>
        /// Removes the active profile's plain config files; failures are ignored per file.
        /// </summary>
        internal static void ClearPlainActiveConfigCopies()
        {
            TryDelete(ProfileContext.ActiveHudLuxuryChallengerConfigPath);
            TryDelete(ProfileContext.ActiveHudLuxuryChallengerTextConfigPath);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A blank id returns early, and deletion is recursive over the id's runtime folder; any IO
        /// error is ignored.
        /// </summary>
        internal static void TryDeleteRuntimeArtifacts(string? cacheId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(cacheId)) return;
                string path = GetRuntimeDir(cacheId);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        private static string GetRuntimeDir(string cacheId) => Path.Combine(CreatorRuntimeDir, SanitizeKey(cacheId));
        private static string GetCachePath(string cacheId) => Path.Combine(CreatorCacheDir, SanitizeKey(cacheId) + ".bin");

        /// <summary>
        /// Turns both slash kinds into the platform separator and drops leading separators, e.g.
        /// "/icons/a.png" becomes "icons\a.png" on Windows.
        /// </summary>
        private static string NormalizeRelPath(string? rel)
            => (rel ?? string.Empty).Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);

        /// <summary>
        /// A blank value becomes a new 32-character GUID on each call. Invalid file-name characters
        /// become '_', and a name made only of dots, e.g. "..", becomes "__" so it cannot refer to
        /// a parent or current directory.
        /// </summary>
        private static string SanitizeKey(string value)
        {
            string safe = string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                safe = safe.Replace(c, '_');
            if (safe.Trim('.').Length == 0)
                safe = safe.Replace('.', '_');
            return safe;
        }

        /// <summary>
        /// Adds Hidden, NotContentIndexed and System to the existing attributes and writes them
        /// only when something changed; any IO error leaves the attributes as they were.
        /// </summary>
        private static void TrySetHidden(string path)
        {
            try
            {
                var attrs = File.GetAttributes(path);
                var next = attrs | FileAttributes.Hidden;
                try { next |= FileAttributes.NotContentIndexed; } catch { }
                try { next |= FileAttributes.System; } catch { }
                if (next != attrs)
                    File.SetAttributes(path, next);
            }
            catch
            {
            }
        }
    }
}
