/*
 * Encrypts strings into a prefixed AES-GCM format and decrypts that format as well as two older
 * AES-CBC formats. Encrypt derives a key from an environment variable and a random salt with
 * PBKDF2, then packs salt, nonce, tag and ciphertext into one Base64 string after Version2Prefix.
 * Decrypt routes on that prefix: prefixed input goes to DecryptVersion2, and anything else is
 * tried with DecryptLegacyAes, falling back to DecryptLegacyCore when that throws. The legacy
 * paths build their keys from the class constants, not from the environment.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Brateria.Enterprise.Core
{
    internal sealed class RsaEncryptor
    {
        private const string Version2Prefix = "BRATERIA:LIC:v2:";
        /// <summary>
        /// The first variable name is read first, and the second only when the first is null, empty
        /// or whitespace.
        /// </summary>
        private const string LicenseEncryptionKeyEnvironmentVariable = "BRATERIA_LICENSE_ENCRYPTION_KEY";
        private const string LicenseEncryptionKeyConfigurationEnvironmentVariable = "BRATERIA_LICENSEENCRYPTION_KEY";
        private const string PasswordHash = "<PASSWORD_HASH_PLACEHOLDER>";
        private const string SaltKey = "<SALT_KEY_PLACEHOLDER>";
        private const string ViKey = "VI_KEY_PLACEHLDR";
        /// <summary>
        /// Packed layout in bytes: salt 0–15, nonce 16–27, tag 28–43, ciphertext from 44 onward, so
        /// a three-byte plaintext packs to 47 bytes before Base64.
        /// </summary>
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int KeySize = 32;
        /// <summary>
        /// Used for the prefixed format. The legacy count serves DecryptLegacyAes, while
        /// DecryptLegacyCore passes 1000 inline.
        /// </summary>
        private const int Pbkdf2Iterations = 600000;
        private const int LegacyPbkdf2Iterations = 10000;

        internal string Encrypt(string plainText)
        {
            // Null or empty input becomes an empty string, which Decrypt also maps back to an
            // empty string.
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            // A fresh salt and nonce on each call make the same plaintext encrypt to a different
            // string every time.
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var key = DeriveModernKey(salt);
            var plaintextBytes = Encoding.UTF8.GetBytes(plainText);
            // GCM ciphertext is the same length as the plaintext, and the authentication tag is
            // kept separately.
            var ciphertext = new byte[plaintextBytes.Length];
            var tag = new byte[TagSize];

            using (var aesGcm = new AesGcm(key, TagSize))
            {
                aesGcm.Encrypt(nonce, plaintextBytes, ciphertext, tag);

                var packed = new byte[SaltSize + NonceSize + TagSize + ciphertext.Length];
                Buffer.BlockCopy(salt, 0, packed, 0, SaltSize);
                Buffer.BlockCopy(nonce, 0, packed, SaltSize, NonceSize);
                Buffer.BlockCopy(tag, 0, packed, SaltSize + NonceSize, TagSize);
                Buffer.BlockCopy(ciphertext, 0, packed, SaltSize + NonceSize + TagSize, ciphertext.Length);

                // Zeroing clears the derived key and the UTF-8 copy of the plaintext. The caller's
                // string itself cannot be cleared.
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plaintextBytes);

                return Version2Prefix + Convert.ToBase64String(packed);
            }
        }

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

            // Any exception from the CBC path sends the input to DecryptLegacyCore, for example
            // invalid Base64, input shorter than 16 bytes or a padding mismatch. Exceptions from
            // that second path reach the caller.
            try
            {
                return DecryptLegacyAes(encryptedText);
            }
            catch (Exception)
            {
                return DecryptLegacyCore(encryptedText);
            }
        }

        private static string DecryptVersion2(string encryptedText)
        {
            var packed = Convert.FromBase64String(encryptedText[Version2Prefix.Length..]);
            // At least 44 bytes are required. An empty ciphertext after the tag is accepted and
            // yields an empty string.
            if (packed.Length < SaltSize + NonceSize + TagSize)
            {
                throw new CryptographicException("Encrypted license value is too short.");
            }

            var salt = packed[..SaltSize];
            var nonce = packed[SaltSize..(SaltSize + NonceSize)];
            var tag = packed[(SaltSize + NonceSize)..(SaltSize + NonceSize + TagSize)];
            var ciphertext = packed[(SaltSize + NonceSize + TagSize)..];
            var plaintext = new byte[ciphertext.Length];
            var key = DeriveModernKey(salt);

            using (var aesGcm = new AesGcm(key, TagSize))
            {
                // Throws a CryptographicException when the tag does not match, for example when
                // the environment key differs from the one used to encrypt.
                aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                var decryptedText = Encoding.UTF8.GetString(plaintext);

                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plaintext);

                return decryptedText;
            }
        }

        private static byte[] DeriveModernKey(byte[] salt)
        {
            // Encrypt and prefixed decryption both throw InvalidOperationException when neither
            // variable holds a non-blank value.
            var passwordHash = Environment.GetEnvironmentVariable(LicenseEncryptionKeyEnvironmentVariable);
            if (string.IsNullOrWhiteSpace(passwordHash))
            {
                passwordHash = Environment.GetEnvironmentVariable(LicenseEncryptionKeyConfigurationEnvironmentVariable);
            }

            if (string.IsNullOrWhiteSpace(passwordHash))
            {
                throw new InvalidOperationException("License encryption key is missing. Configure BRATERIA_LICENSE_ENCRYPTION_KEY.");
            }

            // PBKDF2 with SHA-256 and 600000 iterations yields 32 bytes, which selects AES-256 in
            // AesGcm.
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(passwordHash),
                salt,
                Pbkdf2Iterations,
                HashAlgorithmName.SHA256,
                KeySize);
        }

        private static string DecryptLegacyAes(string encryptedText)
        {
            var combinedCiphertext = Convert.FromBase64String(encryptedText);
            var key = Rfc2898DeriveBytes.Pbkdf2(
                PasswordHash,
                Encoding.ASCII.GetBytes(SaltKey),
                LegacyPbkdf2Iterations,
                HashAlgorithmName.SHA256,
                KeySize);

            // The first 16 bytes are the IV, and the rest is the CBC ciphertext.
            if (combinedCiphertext.Length < 16)
            {
                throw new ArgumentException("Ciphertext too short for AES");
            }

            var iv = new byte[16];
            Array.Copy(combinedCiphertext, 0, iv, 0, 16);

            var ciphertextOnly = new byte[combinedCiphertext.Length - 16];
            Array.Copy(combinedCiphertext, 16, ciphertextOnly, 0, ciphertextOnly.Length);

            using (var aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // TransformFinalBlock strips PKCS7 padding. A wrong key usually fails that
                    // check and throws, which triggers the fallback in Decrypt.
                    var plaintextBytes = decryptor.TransformFinalBlock(ciphertextOnly, 0, ciphertextOnly.Length);
                    return Encoding.UTF8.GetString(plaintextBytes);
                }
            }
        }

        private static string DecryptLegacyCore(string encryptedText)
        {
            // Same password and salt constants as DecryptLegacyAes, but SHA-1 with 1000
            // iterations.
            var key = Rfc2898DeriveBytes.Pbkdf2(
                PasswordHash,
                Encoding.ASCII.GetBytes(SaltKey),
                1000,
                HashAlgorithmName.SHA1,
                KeySize);

            using (var rijndael = Aes.Create())
            {
                rijndael.Mode = CipherMode.CBC;
                // No padding is removed, so the plaintext keeps any trailing zero characters until
                // the trim below.
                rijndael.Padding = PaddingMode.None;

                // The IV is the ASCII bytes of ViKey, which must be 16 characters to match the
                // 128-bit AES block.
                using (var dec = rijndael.CreateDecryptor(key, Encoding.ASCII.GetBytes(ViKey)))
                using (var memoryStreamCipherText = new MemoryStream(Convert.FromBase64String(encryptedText)))
                using (var cryptoStreamData = new CryptoStream(memoryStreamCipherText, dec, CryptoStreamMode.Read))
                {
                    // The buffer is sized to the decoded ciphertext length. Without padding
                    // removal the plaintext cannot be longer, and a single Read reports how many
                    // bytes were filled.
                    var pTextBytes = new byte[Convert.FromBase64String(encryptedText).Length];
                    var readBytes = cryptoStreamData.Read(pTextBytes, 0, pTextBytes.Length);
                    // Trailing NUL characters left by zero-filled blocks are trimmed from the
                    // decoded text.
                    return Encoding.UTF8.GetString(pTextBytes, 0, readBytes).TrimEnd("\0".ToCharArray());
                }
            }
        }
    }
}
