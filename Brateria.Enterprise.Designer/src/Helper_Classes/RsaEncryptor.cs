/*
 * Encrypts and decrypts license strings. New values use AES-GCM with a key derived by
 * PBKDF2-SHA256 from an environment variable and a random per-value salt. They are packed as salt,
 * nonce, tag and ciphertext, then Base64-encoded behind a version prefix. Decrypt chooses by that
 * prefix. Values without it are tried as AES-CBC with a key derived from built-in constants. If
 * that throws, an older CBC scheme with zero padding and a constant IV is used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brateria.Enterprise.Designer.Helper_Classes
{
    internal sealed class RsaEncryptor
	{
        private const string Version2Prefix = "BRATERIA:LIC:v2:";
        private const string LicenseEncryptionKeyEnvironmentVariable = "BRATERIA_LICENSE_ENCRYPTION_KEY";
        private const string LicenseEncryptionKeyConfigurationEnvironmentVariable = "BRATERIA_LICENSEENCRYPTION_KEY";
        private const string PasswordHash = "PASSWORD_HASH_PLACEHOLDER"; // For Encryption
        private const string SaltKey = "SALT_KEY_PLACEHOLDER"; // For Encryption
        private const string ViKey = "IV_KEY_PLACEHOLD"; // For Encryption
        /// <summary>
        /// Gives the payload layout: a 44-byte header (16 salt, 12 nonce, 16 tag) followed by
        /// ciphertext of the plaintext's length. Example: a 5-byte plaintext gives 49 bytes before
        /// Base64. KeySize is in bytes, giving AES-256.
        /// </summary>
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int KeySize = 32;
        /// <summary>
        /// Decryption must use the same counts that encrypted a value, so changing either count
        /// makes stored values unreadable.
        /// </summary>
        private const int Pbkdf2Iterations = 600000;
        private const int LegacyPbkdf2Iterations = 10000;

        #region Encryption
        internal string Encrypt(string plainText)
		{
            // Null or empty input gives "" without a prefix; Decrypt maps "" back to "".
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            // A fresh salt and nonce on each call give each value its own key and nonce, so the
            // same plaintext encrypts differently every time.
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var key = DeriveModernKey(salt);
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var cipherText = new byte[plainBytes.Length];
            var tag = new byte[TagSize];

            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Encrypt(nonce, plainBytes, cipherText, tag);

            var payload = new byte[SaltSize + NonceSize + TagSize + cipherText.Length];
            Buffer.BlockCopy(salt, 0, payload, 0, SaltSize);
            Buffer.BlockCopy(nonce, 0, payload, SaltSize, NonceSize);
            Buffer.BlockCopy(tag, 0, payload, SaltSize + NonceSize, TagSize);
            Buffer.BlockCopy(cipherText, 0, payload, SaltSize + NonceSize + TagSize, cipherText.Length);

            // Wipes the derived key and the plaintext bytes once the payload is built; the
            // plainText string itself is not affected.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainBytes);

            return Version2Prefix + Convert.ToBase64String(payload);
		}
        #endregion

        #region Decryption
        internal string Decrypt(string encryptedText)
		{
            if (string.IsNullOrEmpty(encryptedText))
            {
                return "";
            }

            if (encryptedText.StartsWith(Version2Prefix, StringComparison.Ordinal))
            {
                return DecryptVersion2(encryptedText);
            }

            // Any exception from the AES-CBC attempt, such as a bad key, bad padding or input
            // shorter than 16 bytes, switches to the older scheme. If that one throws too, the
            // exception reaches the caller.
            try
            {
                return DecryptLegacyAes(encryptedText);
            }
            catch (Exception)
            {
                return DecryptLegacy(encryptedText);
            }
		}

        private static string DecryptVersion2(string encryptedText)
        {
            var payload = Convert.FromBase64String(encryptedText[Version2Prefix.Length..]);
            // A valid payload holds at least the 44-byte header. Encrypt never produces exactly 44
            // bytes, because empty input returns early.
            if (payload.Length < SaltSize + NonceSize + TagSize)
            {
                throw new CryptographicException("Encrypted license value is too short.");
            }

            var salt = payload[..SaltSize];
            var nonce = payload[SaltSize..(SaltSize + NonceSize)];
            var tag = payload[(SaltSize + NonceSize)..(SaltSize + NonceSize + TagSize)];
            var cipherText = payload[(SaltSize + NonceSize + TagSize)..];
            var plainBytes = new byte[cipherText.Length];
            var key = DeriveModernKey(salt);

            using var aesGcm = new AesGcm(key, TagSize);
            // Throws a CryptographicException when the tag does not match, meaning a different key
            // or altered data.
            aesGcm.Decrypt(nonce, cipherText, tag, plainBytes);
            var result = Encoding.UTF8.GetString(plainBytes);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainBytes);
            return result;
        }

        private static byte[] DeriveModernKey(byte[] salt)
        {
            // Reads the first variable and falls back to the second. Whitespace-only values count
            // as missing, and Encrypt and Decrypt both need the same value.
            var encryptionKey = Environment.GetEnvironmentVariable(LicenseEncryptionKeyEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(encryptionKey))
            {
                encryptionKey = Environment.GetEnvironmentVariable(LicenseEncryptionKeyConfigurationEnvironmentVariable);
            }

            if (string.IsNullOrWhiteSpace(encryptionKey))
            {
                throw new InvalidOperationException("License encryption key is missing. Configure BRATERIA_LICENSE_ENCRYPTION_KEY.");
            }

            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(encryptionKey), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, KeySize);
        }

        private static string DecryptLegacyAes(string encryptedText)
        {
            var cipherTextBytes = Convert.FromBase64String(encryptedText);

            var legacyKeyBytes = Rfc2898DeriveBytes.Pbkdf2(
                PasswordHash,
                Encoding.ASCII.GetBytes(SaltKey),
                LegacyPbkdf2Iterations,
                HashAlgorithmName.SHA256,
                KeySize);

            // The first 16 bytes are the IV and the rest is ciphertext. Example: 48 bytes give a
            // 16-byte IV and two 16-byte blocks.
            if (cipherTextBytes.Length < 16)
                throw new ArgumentException("Ciphertext too short for AES");

            var iv = new byte[16];
            Array.Copy(cipherTextBytes, 0, iv, 0, 16);

            var cipher = new byte[cipherTextBytes.Length - 16];
            Array.Copy(cipherTextBytes, 16, cipher, 0, cipher.Length);

            using Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = legacyKeyBytes;
            aes.IV = iv;

            using ICryptoTransform decryptor = aes.CreateDecryptor();
            // Throws a CryptographicException on invalid PKCS7 padding, which Decrypt catches to
            // try the older scheme.
            byte[] decrypted = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
            return Encoding.UTF8.GetString(decrypted);
        }

        private static string DecryptLegacy(string encryptedText)
        {
            var cipherTextBytes = Convert.FromBase64String(encryptedText);
            // This older scheme uses its own derivation: 1000 iterations with SHA-1.
            var keyBytes = Rfc2898DeriveBytes.Pbkdf2(
                PasswordHash,
                Encoding.ASCII.GetBytes(SaltKey),
                1000,
                HashAlgorithmName.SHA1,
                KeySize);

            using var aesLegacy = Aes.Create();
            aesLegacy.Mode = CipherMode.CBC;
            // Zero padding leaves trailing null bytes after the text; the final TrimEnd removes
            // them.
            aesLegacy.Padding = PaddingMode.Zeros;
            using var decryptor = aesLegacy.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(ViKey));
            using var memoryStream = new MemoryStream(cipherTextBytes);
            using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // CBC output is never longer than its input, so a buffer the size of the ciphertext is
            // large enough.
            var plainTextBytes = new byte[cipherTextBytes.Length];
            var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }
        #endregion Decryption
    }
}
