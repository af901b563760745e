using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace BrivaNix.AppSettings
{
    /// <summary>
    /// net48 lacks the AES-GCM class and the static PBKDF2 call that LuxuryCreatorPackage uses;
    /// these give the same calls and the same bytes, through BouncyCastle and the framework's
    /// Rfc2898DeriveBytes.
    /// </summary>
    internal static class CryptoCompat
    {
        /// <summary>
        /// A static extension member, so callers write Rfc2898DeriveBytes.Pbkdf2(...) just as on
        /// newer runtimes.
        /// </summary>
        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                // Each call derives from a fresh instance, so repeated calls with the same inputs
                // give the same bytes.
                using var kdf = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return kdf.GetBytes(outputLength);
            }
        }
    }

    internal sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;
        private readonly int _tagSize;

        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            // The key is copied, so later changes to the caller's array do not affect this
            // instance; Dispose clears only the copy.
            _key = (byte[])key.Clone();
            _tagSize = tagSizeInBytes;
        }

        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag)
        {
            // A new cipher for every call, so no state is carried from one message to the next.
            var gcm = Create(true, nonce);
            // BouncyCastle writes the ciphertext followed by the tag: a 100-byte plaintext with a
            // 16-byte tag gives 116 bytes, ciphertext 0-99 and tag 100-115.
            var output = new byte[gcm.GetOutputSize(plaintext.Length)];
            int length = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
            gcm.DoFinal(output, length);
            Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(output, plaintext.Length, tag, 0, _tagSize);
        }

        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext)
        {
            var gcm = Create(false, nonce);
            // BouncyCastle expects the tag after the ciphertext in one input, so the two are
            // joined here.
            var input = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
            var output = new byte[gcm.GetOutputSize(input.Length)];
            try
            {
                int length = gcm.ProcessBytes(input, 0, input.Length, output, 0);
                gcm.DoFinal(output, length);
            }
            catch (InvalidCipherTextException ex)
            {
                // Thrown as CryptographicException, the type a framework tag mismatch also raises,
                // so callers need only one catch.
                throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
            }
            Buffer.BlockCopy(output, 0, plaintext, 0, plaintext.Length);
        }

        private GcmBlockCipher Create(bool forEncryption, byte[] nonce)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            // AeadParameters takes the tag size in bits, hence the factor 8.
            gcm.Init(forEncryption, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce));
            return gcm;
        }

        public void Dispose() => Array.Clear(_key, 0, _key.Length);
    }
}
