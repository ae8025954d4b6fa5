using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Brateria.Enterprise.Common
{
    /// <summary>
    /// Encrypts and decrypts secret settings (passwords, client secrets, connection strings) as
    /// they are stored in the configuration. Values are written in the format that the ConfigCli's
    /// ConfigSecretMigrator writes and reads: "BRATERIA:PWENC:v2:" followed by base64 of salt(16) +
    /// nonce(12) + tag(16) + AES-256-GCM ciphertext, the key derived with PBKDF2-SHA256 (600000
    /// iterations) from the settings key in BRATERIA_SETTINGS_ENCRYPTION_KEY (or
    /// BRATERIA_SETTINGSENCRYPTION_KEY), which the secret provider of the hosts sets. Values of
    /// older configurations (v2 under a legacy passphrase, legacy AES-CBC and AES-ECB) are still
    /// read.
    /// </summary>
    public static class PasswordEncryptor
    {
        private const string Version2Prefix = "BRATERIA:PWENC:v2:";
        private const int SaltSize = 16;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private const int KeySize = 32;
        private const int Pbkdf2Iterations = 600000;

        /// <summary>
        /// The same list, in the same order, as ConfigSecretMigrator uses.
        /// </summary>
        private static readonly string[] LegacyPassphrases = ["<legacy-passphrase-1>", "<legacy-passphrase-2>"];

        /// <summary>
        /// True when the value is already in the v2 form. This is a prefix test only.
        /// </summary>
        public static bool IsModernEncryptedValue(string value)
        {
            return value != null && value.StartsWith(Version2Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Encrypts with the settings key; each call draws a new salt and nonce. Null and empty
        /// values give an empty string and need no key. Without a settings key this throws, so a
        /// secret is never written in plain text.
        /// </summary>
        public static string EncryptSettingsValue(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }

            string settingsKey = GetSettingsKey();
            if (string.IsNullOrWhiteSpace(settingsKey))
            {
                throw new InvalidOperationException(
                    "The settings encryption key is missing. Configure BRATERIA_SETTINGS_ENCRYPTION_KEY " +
                    "(or BRATERIA_SETTINGSENCRYPTION_KEY) for Designer and the services.");
            }

            return EncryptModernValue(plainText, settingsKey);
        }

        /// <summary>
        /// Null and empty values come back unchanged. A v2 value is decrypted with the settings
        /// key, then with the legacy passphrases; if none fits, this throws CryptographicException.
        /// Any other value is tried as legacy AES-CBC and AES-ECB; a value that none of them turns
        /// into plausible text is taken as a plain-text setting and returned as it stands.
        /// </summary>
        public static string DecryptSettingsValue(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                return encryptedText;
            }

            string plainText;
            if (IsModernEncryptedValue(encryptedText))
            {
                string settingsKey = GetSettingsKey();
                if (!string.IsNullOrWhiteSpace(settingsKey) && TryDecryptVersion2(encryptedText, settingsKey, out plainText))
                {
                    return plainText;
                }

                foreach (var passphrase in LegacyPassphrases)
                {
                    if (TryDecryptVersion2(encryptedText, GenerateLegacyPassKey(passphrase), out plainText))
                    {
                        return plainText;
                    }
                }

                throw new CryptographicException(
                    "An encrypted setting could not be decrypted. Check BRATERIA_SETTINGS_ENCRYPTION_KEY: " +
                    "it must be the key the configuration was saved with.");
            }

            foreach (var passphrase in LegacyPassphrases)
            {
                var key = GenerateLegacyPassKey(passphrase);
                // ECB with ISO10126 padding often "succeeds" with a wrong key, so every result
                // must look like text.
                if ((TryDecryptLegacyAesCbc(encryptedText, key, out plainText) ||
                     TryDecryptLegacyAesEcb(encryptedText, key, out plainText)) &&
                    IsPlausiblePlainText(plainText))
                {
                    return plainText;
                }
            }

            return encryptedText;
        }

        private static string GetSettingsKey()
        {
            string key = Environment.GetEnvironmentVariable("BRATERIA_SETTINGS_ENCRYPTION_KEY");
            if (string.IsNullOrWhiteSpace(key))
            {
                key = Environment.GetEnvironmentVariable("BRATERIA_SETTINGSENCRYPTION_KEY");
            }

            return key;
        }

        private static string EncryptModernValue(string plainText, string keyMaterial)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var keyBytes = Encoding.UTF8.GetBytes(keyMaterial);
            var key = Rfc2898DeriveBytes.Pbkdf2(keyBytes, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, KeySize);
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var cipherBytes = new byte[plainBytes.Length];
            var tag = new byte[TagSize];

            using var gcm = new AesGcm(key, TagSize);
            gcm.Encrypt(nonce, plainBytes, cipherBytes, tag);

            var payload = new byte[salt.Length + nonce.Length + tag.Length + cipherBytes.Length];
            Buffer.BlockCopy(salt, 0, payload, 0, salt.Length);
            Buffer.BlockCopy(nonce, 0, payload, salt.Length, nonce.Length);
            Buffer.BlockCopy(tag, 0, payload, salt.Length + nonce.Length, tag.Length);
            Buffer.BlockCopy(cipherBytes, 0, payload, salt.Length + nonce.Length + tag.Length, cipherBytes.Length);

            CryptographicOperations.ZeroMemory(keyBytes);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plainBytes);
            return Version2Prefix + Convert.ToBase64String(payload);
        }

        private static bool TryDecryptVersion2(string encryptedText, string keyMaterial, out string plainText)
        {
            try
            {
                var payload = Convert.FromBase64String(encryptedText[Version2Prefix.Length..]);
                if (payload.Length < SaltSize + NonceSize + TagSize)
                {
                    plainText = "";
                    return false;
                }

                var salt = payload[..SaltSize];
                var nonce = payload[SaltSize..(SaltSize + NonceSize)];
                var tag = payload[(SaltSize + NonceSize)..(SaltSize + NonceSize + TagSize)];
                var cipherBytes = payload[(SaltSize + NonceSize + TagSize)..];
                var plainBytes = new byte[cipherBytes.Length];
                var keyBytes = Encoding.UTF8.GetBytes(keyMaterial);
                var key = Rfc2898DeriveBytes.Pbkdf2(keyBytes, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, KeySize);

                using var gcm = new AesGcm(key, TagSize);
                // A wrong key fails the tag check and throws here.
                gcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
                plainText = Encoding.UTF8.GetString(plainBytes);
                CryptographicOperations.ZeroMemory(keyBytes);
                CryptographicOperations.ZeroMemory(key);
                CryptographicOperations.ZeroMemory(plainBytes);
                return true;
            }
            catch
            {
                plainText = "";
                return false;
            }
        }

        private static bool TryDecryptLegacyAesCbc(string encryptedText, string keyString, out string plainText)
        {
            try
            {
                var fullCipher = Convert.FromBase64String(encryptedText);
                // The 16-byte IV comes first, then at least one ciphertext byte.
                if (fullCipher.Length < 17)
                {
                    plainText = "";
                    return false;
                }

                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = Encoding.UTF8.GetBytes(keyString);

                var iv = new byte[16];
                Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
                aes.IV = iv;

                var cipherBytes = new byte[fullCipher.Length - iv.Length];
                Buffer.BlockCopy(fullCipher, iv.Length, cipherBytes, 0, cipherBytes.Length);

                using var decryptor = aes.CreateDecryptor();
                var plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                plainText = Encoding.UTF8.GetString(plainBytes);
                return true;
            }
            catch
            {
                plainText = "";
                return false;
            }
        }

        private static bool TryDecryptLegacyAesEcb(string encryptedText, string keyString, out string plainText)
        {
            try
            {
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.ISO10126;
                aes.Key = Encoding.UTF8.GetBytes(keyString);

                using var decryptor = aes.CreateDecryptor();
                var cipherBytes = Convert.FromBase64CharArray(encryptedText.ToCharArray(), 0, encryptedText.Length);
                plainText = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
                return true;
            }
            catch
            {
                plainText = "";
                return false;
            }
        }

        /// <summary>
        /// 23 bytes encode to 32 base64 characters, the 32-byte AES key of the legacy formats.
        /// </summary>
        private static string GenerateLegacyPassKey(string passphrase)
        {
            var strBytes = Encoding.ASCII.GetBytes(passphrase);
            using var keyGenerator = new PasswordDeriveBytes(passphrase, strBytes, "SHA1", 2);
            var secretKeyBytes = keyGenerator.GetBytes(23);
            return Convert.ToBase64String(secretKeyBytes);
        }

        /// <summary>
        /// Whitespace-only results, results over 4096 characters and results with control
        /// characters other than tab, LF and CR count as a failed decryption.
        /// </summary>
        private static bool IsPlausiblePlainText(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 4096)
            {
                return false;
            }

            return value.All(c => !char.IsControl(c) || c is '\t' or '\n' or '\r');
        }
    }
}
