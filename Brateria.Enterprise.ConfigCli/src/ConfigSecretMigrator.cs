/*
 * Moves secrets in an XML configuration between three forms. Connection strings of Dictionary and
 * LocalDatabase entries become plain text. Relational connection strings and other sensitive
 * values are re-encrypted under the settings key in the "v2" AES-GCM format, or blanked when there
 * is no key. Migrate and UpgradeInPlace both run the same three passes, in the same order, on one
 * in-memory XmlDocument and one shared report, and differ only in how they write the result.
 * RequiresSecretMigration answers, without changing anything, whether those passes still have work
 * to do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.ConfigCli;

public static class ConfigSecretMigrator
{
    /// <summary>
    /// Full element names after NormalizeDatabaseName; the parent of a ConnectionString element is
    /// matched against these to choose its pass.
    /// </summary>
    private const string DictionaryElement = "Brateria.Enterprise.Activities.Extraction.Settings.Databases.Dictionary";
    private const string LocalDatabaseElement = "Brateria.Enterprise.Activities.Extraction.Settings.Databases.LocalDatabase";
    private const string RelationalDatabaseElement = "Brateria.Enterprise.Activities.Extraction.Settings.Databases.RelationalDatabase";
    /// <summary>
    /// Marks a value in the v2 layout; both decrypt paths check it with an ordinal, case-sensitive
    /// StartsWith.
    /// </summary>
    private const string Version2Prefix = "BRATERIA:PWENC:v2:";
    /// <summary>
    /// Byte sizes of the v2 payload parts: salt, AES-GCM nonce, authentication tag and a 32-byte
    /// AES-256 key.
    /// </summary>
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeySize = 32;
    /// <summary>
    /// PBKDF2-SHA256 iteration count used both when encrypting and when decrypting v2 values, so
    /// every v2 attempt pays this cost once.
    /// </summary>
    private const int Pbkdf2Iterations = 600000;

    /// <summary>
    /// Each entry is tried in order by TryDecryptLegacyValue. The first one that decrypts to plausible text wins.
    /// </summary>
    private static readonly string[] LegacyPassphrases = ["<legacy-passphrase-1>", "<legacy-passphrase-2>"];
    /// <summary>
    /// Matched case-insensitively against the element's local name, so "PassWord" and "Password"
    /// collapse to one entry and "password" also matches.
    /// </summary>
    private static readonly HashSet<string> SensitiveElementNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "AbbyyLicensePassword",
        "ApiKey",
        "ClientCertificatePassword",
        "ClientSecret",
        "ExcelPassWords",
        "LlmApiKey",
        "MsGraphClientSecret",
        "PassWord",
        "Password",
        "PdfPassWords",
        "PptPassWords",
        "RerankApiKey",
        "ReportingConnectionString",
        "WordPassWords",
        "ZipFilePassWords"
    };

    /// <summary>
    /// Refuses to write anything if any value would be blanked or could not be read. Otherwise it
    /// writes to a temporary file, lets the caller upgrade and validate that file, and swaps it in
    /// only if the source is byte-for-byte unchanged.
    /// </summary>
    public static ConfigSecretMigrationReport UpgradeInPlace(
        string inputPath,
        string? settingsKey,
        Action<string> upgradeAndValidate,
        Action ensureCanReplace)
    {
        ArgumentNullException.ThrowIfNull(upgradeAndValidate);
        ArgumentNullException.ThrowIfNull(ensureCanReplace);

        var fullInputPath = Path.GetFullPath(inputPath);
        // A UTC timestamp to milliseconds plus a GUID keeps the temporary and backup names from
        // clashing with earlier runs.
        var suffix = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "." + Guid.NewGuid().ToString("N");
        var temporaryOutputPath = fullInputPath + ".upgrade-" + suffix + ".tmp";
        var backupPath = fullInputPath + "." + suffix + ".bak";

        // Checked before reading and again just before the swap; an exception from this callback
        // aborts while the original is still untouched.
        ensureCanReplace();
        // This handle stays open until the method returns, including during File.Replace.
        // FileShare.Delete lets that replace move the file while it is still open.
        using var inputStream = new FileStream(fullInputPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        using var sourceSnapshot = new MemoryStream();
        // The bytes are kept so they can be compared with the file on disk just before replacing
        // it.
        inputStream.CopyTo(sourceSnapshot);
        var sourceBytes = sourceSnapshot.ToArray();

        // The snapshot was just written to, so it must be rewound before XmlDocument reads it.
        sourceSnapshot.Position = 0;
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(sourceSnapshot);
        var report = new ConfigSecretMigrationReport
        {
            Input = fullInputPath,
            Output = fullInputPath
        };

        // Pass order matters: plain-path strings are decoded first, and the sensitive-value pass
        // leaves ConnectionString elements to the first two passes.
        ConvertPlainPathConnectionStrings(doc, report, settingsKey);
        MigrateRelationalConnectionStrings(doc, report, settingsKey);
        MigrateSensitiveValues(doc, report, settingsKey);

        // With no key, MigrateSensitiveElement blanks every non-empty sensitive value, so any
        // redaction here means the key is missing. Only the in-memory document has changed at this
        // point.
        if (report.SensitiveValuesRedacted > 0 && string.IsNullOrWhiteSpace(settingsKey))
        {
            throw new InvalidOperationException(
                "The settings encryption key is missing. Configure BRATERIA_SETTINGS_ENCRYPTION_KEY " +
                "(or BRATERIA_SETTINGSENCRYPTION_KEY) for Designer and the services, then restart " +
                "Designer. Use the same key on every machine that opens this configuration. The original file has not been changed.");
        }

        // Any blanked value, unreadable secret, or plain-path value that still looks encrypted
        // stops the upgrade, because the replacement would lose data.
        if (report.SensitiveValuesRedacted > 0 || report.SensitiveValuesUnreadable > 0 || report.PlainPathValuesUnreadable > 0)
        {
            throw new InvalidOperationException(
                "Some encrypted settings could not be read. Check the configured encryption key and the source configuration. " +
                "No secrets were removed. The original file has not been changed.");
        }

        try
        {
            doc.Save(temporaryOutputPath);
            // The caller receives the temporary path and may rewrite or reject it; an exception
            // skips the replace, and the finally block removes the file.
            upgradeAndValidate(temporaryOutputPath);
            ensureCanReplace();

            // Detects edits made by another process after the snapshot was taken; any byte
            // difference aborts without touching the file.
            var currentBytes = File.ReadAllBytes(fullInputPath);
            if (!currentBytes.AsSpan().SequenceEqual(sourceBytes))
            {
                throw new IOException("The configuration changed during the upgrade. Reopen it and try again.");
            }

            // Moves the temporary file over the original and keeps the previous content at
            // backupPath; after this the temporary file no longer exists.
            File.Replace(temporaryOutputPath, fullInputPath, backupPath);
            report.Backup = backupPath;
            report.Saved = true;
            return report;
        }
        finally
        {
            // Only finds a file when something failed after Save, so a failed run leaves no stray
            // temporary copy.
            if (File.Exists(temporaryOutputPath))
            {
                File.Delete(temporaryOutputPath);
            }
        }
    }

    /// <summary>
    /// Read-only check, returning true at the first element that still needs work. A plain-path
    /// connection string that looks encrypted counts, as does any sensitive value not already in
    /// the modern encrypted form.
    /// </summary>
    public static bool RequiresSecretMigration(XmlDocument doc)
    {
        foreach (var element in SelectElements(doc, "//*"))
        {
            var value = element.InnerText;
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Parent names are normalized so both naming schemes hit the same checks.
            var parentName = NormalizeDatabaseName(element.ParentNode?.LocalName ?? "");
            if (element.LocalName == "ConnectionString" &&
                IsPlainPathDatabase(parentName) &&
                LooksEncrypted(value))
            {
                return true;
            }

            // The DataBaseSettings comparison here is case-sensitive, while
            // MigrateRelationalConnectionStrings compares it ignoring case.
            var sensitive =
                IsSensitiveElement(element) ||
                element.LocalName == "ConnectionString" &&
                (parentName == RelationalDatabaseElement || parentName == "DataBaseSettings");

            if (sensitive && !PasswordEncryptor.IsModernEncryptedValue(value))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Plain string replacement, for example
    /// "CEActExtraction.Settings.ExtractionTypes.LocalDatabase" becomes LocalDatabaseElement; any
    /// other name passes through unchanged.
    /// </summary>
    private static string NormalizeDatabaseName(string name)
    {
        return name
            .Replace("CEActExtraction.Settings.ExtractionTypes.", "Brateria.Enterprise.Activities.Extraction.Settings.Databases.")
            .Replace("CEActExtraction.Settings.Databases.", "Brateria.Enterprise.Activities.Extraction.Settings.Databases.");
    }

    /// <summary>
    /// Either the name is in SensitiveElementNames, or it is a Value under ActivityScriptProperty
    /// whose Encrypt child parses as true. A missing or non-boolean Encrypt makes TryParse fail,
    /// and the value counts as not sensitive.
    /// </summary>
    private static bool IsSensitiveElement(XmlElement element)
    {
        return SensitiveElementNames.Contains(element.LocalName) ||
               element.LocalName == "Value" &&
               element.ParentNode?.LocalName == "ActivityScriptProperty" &&
               bool.TryParse(element.ParentNode.SelectSingleNode("Encrypt")?.InnerText, out var encrypt) &&
               encrypt;
    }

    /// <summary>
    /// Unlike UpgradeInPlace, this writes the result even when values were blanked or unreadable;
    /// the report counters record those cases.
    /// </summary>
    public static ConfigSecretMigrationReport Migrate(ConfigSecretMigrationOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        var input = Path.GetFullPath(options.InputPath ?? throw new ArgumentException("Input path is required.", nameof(options)));
        var output = Path.GetFullPath(options.OutputPath ?? throw new ArgumentException("Output path is required.", nameof(options)));
        if (!File.Exists(input))
        {
            throw new FileNotFoundException("Config file not found.", input);
        }

        // Paths are compared case-insensitively after GetFullPath, so "C:\a.xml" and "c:\A.XML"
        // count as the same file.
        var overwriteInput = string.Equals(input, output, StringComparison.OrdinalIgnoreCase);
        // A dry run writes no configuration file, so it may target its own input without
        // --overwrite.
        if (overwriteInput && !options.Overwrite && !options.DryRun)
        {
            throw new InvalidOperationException("Input and output are the same path. Pass --overwrite to update in place.");
        }

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.Load(input);

        var report = new ConfigSecretMigrationReport
        {
            Input = input,
            Output = output,
            DryRun = options.DryRun
        };

        ConvertPlainPathConnectionStrings(doc, report, options.SettingsKey);
        MigrateRelationalConnectionStrings(doc, report, options.SettingsKey);
        MigrateSensitiveValues(doc, report, options.SettingsKey);

        // In a dry run the three passes still mutate the in-memory document, so the report
        // describes what a real run would do.
        if (!options.DryRun)
        {
            var outputDir = Path.GetDirectoryName(output);
            if (!string.IsNullOrWhiteSpace(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            if (overwriteInput)
            {
                // The name has one-second resolution and File.Copy does not overwrite, so a second
                // in-place run within the same second fails here before saving.
                report.Backup = input + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
                File.Copy(input, report.Backup);
            }

            doc.Save(output);
            report.Saved = true;
        }

        // The report is written even in a dry run; AddChange stores no value text, so it holds no
        // secrets.
        if (!string.IsNullOrWhiteSpace(options.ReportPath))
        {
            var reportPath = Path.GetFullPath(options.ReportPath);
            var reportDir = Path.GetDirectoryName(reportPath);
            if (!string.IsNullOrWhiteSpace(reportDir))
            {
                Directory.CreateDirectory(reportDir);
            }

            File.WriteAllText(
                reportPath,
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        }

        return report;
    }

    /// <summary>
    /// For Dictionary and LocalDatabase parents the stored value is a path, which is decrypted back
    /// to plain text. Values that look encrypted but cannot be decrypted are counted as unreadable
    /// and left unchanged.
    /// </summary>
    private static void ConvertPlainPathConnectionStrings(XmlDocument doc, ConfigSecretMigrationReport report, string? settingsKey)
    {
        foreach (var element in SelectElements(doc, "//*[local-name()='ConnectionString']"))
        {
            var parentName = NormalizeDatabaseName(element.ParentNode?.LocalName ?? "");
            if (!IsPlainPathDatabase(parentName))
            {
                continue;
            }

            // Trimming makes whitespace-only values count as empty; the trimmed text is only
            // written back when a decryption succeeds.
            var value = (element.InnerText ?? "").Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                report.EmptyValuesSkipped++;
                AddChange(report, "skipped-empty", "plain-path", element, null);
                continue;
            }

            // The key is only tried on v2 values; everything else goes through the legacy
            // passphrases. The plausibility check rejects garbage from a wrong key.
            if (TryDecryptValue(value, settingsKey, out var plain, out var algorithm) && IsPlausiblePlainText(plain))
            {
                element.InnerText = plain;
                report.PlainPathValuesConverted++;
                AddChange(report, "converted-to-plaintext", "plain-path", element, algorithm);
                continue;
            }

            // A path like "C:\data\db.sqlite" fails Base64 decoding and has ':' and '\', so it
            // falls through to already-plaintext.
            if (LooksEncrypted(value))
            {
                report.PlainPathValuesUnreadable++;
                AddChange(report, "unreadable-legacy-value", "plain-path", element, null);
                continue;
            }

            report.PlainPathValuesAlreadyPlaintext++;
            AddChange(report, "already-plaintext", "plain-path", element, null);
        }
    }

    /// <summary>
    /// Connection strings under RelationalDatabase or DataBaseSettings (any letter case) are
    /// secrets, so they are re-encrypted or blanked rather than turned into plain text.
    /// </summary>
    private static void MigrateRelationalConnectionStrings(XmlDocument doc, ConfigSecretMigrationReport report, string? settingsKey)
    {
        foreach (var element in SelectElements(doc, "//*[local-name()='ConnectionString']"))
        {
            var parentName = NormalizeDatabaseName(element.ParentNode?.LocalName ?? "");
            if (!parentName.Equals(RelationalDatabaseElement, StringComparison.OrdinalIgnoreCase) &&
                !parentName.Equals("DataBaseSettings", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            MigrateSensitiveElement(element, report, "relational-connection-string", settingsKey);
        }
    }

    /// <summary>
    /// Walks every element and re-encrypts the ones IsSensitiveElement accepts, including
    /// ReportingConnectionString.
    /// </summary>
    private static void MigrateSensitiveValues(XmlDocument doc, ConfigSecretMigrationReport report, string? settingsKey)
    {
        foreach (var element in SelectElements(doc, "//*"))
        {
            if (!IsSensitiveElement(element))
            {
                continue;
            }

            if (element.LocalName.Equals("ReportingConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                MigrateSensitiveElement(element, report, "sensitive-value", settingsKey);
                continue;
            }

            // Keeps elements named ConnectionString out of this pass, since the first two passes
            // own them.
            if (!element.LocalName.Equals("ConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                MigrateSensitiveElement(element, report, "sensitive-value", settingsKey);
            }
        }
    }

    /// <summary>
    /// Ends with the element either skipped as empty, blanked, or holding a fresh v2 value under
    /// settingsKey. A value already in v2 under the same key is decrypted and re-encrypted, so its
    /// text changes on every run.
    /// </summary>
    private static void MigrateSensitiveElement(XmlElement element, ConfigSecretMigrationReport report, string kind, string? settingsKey)
    {
        // Without a key nothing can be re-encrypted, so the value is blanked instead of kept
        // readable.
        if (string.IsNullOrWhiteSpace(settingsKey))
        {
            RedactElement(element, report, kind);
            return;
        }

        var value = element.InnerText ?? "";
        if (string.IsNullOrWhiteSpace(value))
        {
            report.EmptyValuesSkipped++;
            AddChange(report, "skipped-empty", kind, element, null);
            return;
        }

        // A value that cannot be decrypted but is shaped like ciphertext is blanked. This includes
        // a plain secret of 16 or more letters and digits whose length is a multiple of 4.
        if (!TryDecryptValue(value, settingsKey, out var plain, out var algorithm))
        {
            if (LooksEncrypted(value))
            {
                RedactUnreadableElement(element, report, kind);
                return;
            }

            // Text that is not Base64-shaped is taken as existing plain text and encrypted as-is,
            // without trimming.
            plain = value;
            algorithm = "plaintext";
        }
        else if (!IsPlausiblePlainText(plain))
        {
            // A legacy decryption can report success with a wrong key and yield binary noise,
            // which is blanked here rather than stored.
            RedactUnreadableElement(element, report, kind);
            return;
        }

        // EncryptModernValue picks a new salt and nonce, so identical inputs produce different
        // stored strings.
        element.InnerText = EncryptModernValue(plain, settingsKey);
        report.SensitiveValuesEncrypted++;
        AddChange(report, "encrypted-with-settings-key", kind, element, algorithm);
    }

    /// <summary>
    /// Used only when there is no settings key; empty values are counted as skipped so the
    /// redaction count reflects real secrets lost.
    /// </summary>
    private static void RedactElement(XmlElement element, ConfigSecretMigrationReport report, string kind)
    {
        var previousValue = element.InnerText ?? "";
        if (string.IsNullOrWhiteSpace(previousValue))
        {
            report.EmptyValuesSkipped++;
            AddChange(report, "skipped-empty", kind, element, null);
            return;
        }

        element.InnerText = "";
        report.SensitiveValuesRedacted++;
        AddChange(report, "redacted", kind, element, null);
    }

    /// <summary>
    /// Callers have already rejected empty values, so this always counts both a redaction and an
    /// unreadable value; UpgradeInPlace refuses to save when these counts are non-zero.
    /// </summary>
    private static void RedactUnreadableElement(XmlElement element, ConfigSecretMigrationReport report, string kind)
    {
        element.InnerText = "";
        report.SensitiveValuesRedacted++;
        report.SensitiveValuesUnreadable++;
        AddChange(report, "redacted-unreadable", kind, element, null);
    }

    private static bool IsPlainPathDatabase(string elementName)
    {
        return elementName.Equals(DictionaryElement, StringComparison.OrdinalIgnoreCase)
            || elementName.Equals(LocalDatabaseElement, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Either the modern encrypted form, as decided by PasswordEncryptor, or any Base64-shaped
    /// text.
    /// </summary>
    private static bool LooksEncrypted(string value)
    {
        return PasswordEncryptor.IsModernEncryptedValue(value) || CouldBeBase64(value);
    }

    private static bool CouldBeBase64(string value)
    {
        // Base64 text always has a length that is a multiple of 4; values shorter than 16
        // characters are treated as plain. Length 15 or 18 fails; a 24-character run of letters
        // and digits passes.
        if (value.Length < 16 || value.Length % 4 != 0)
        {
            return false;
        }

        foreach (var c in value)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, so this test is
            // looser than strict Base64.
            if (!char.IsLetterOrDigit(c) && c != '+' && c != '/' && c != '=')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tries each passphrase in array order and returns at the first success. Per key, a v2 value
    /// is tried only as v2; any other value is tried with CBC and then ECB, and each of those must
    /// also pass IsPlausiblePlainText.
    /// </summary>
    private static bool TryDecryptLegacyValue(string encryptedText, out string plainText, out string algorithm)
    {
        foreach (var passphrase in LegacyPassphrases)
        {
            var key = GenerateLegacyPassKey(passphrase);

            // The v2 branch has no plausibility check here; callers apply it to the returned text.
            if (encryptedText.StartsWith(Version2Prefix, StringComparison.Ordinal))
            {
                if (TryDecryptVersion2(encryptedText, key, out plainText))
                {
                    algorithm = "v2-static-passphrase";
                    return true;
                }

                continue;
            }

            if (TryDecryptLegacyAesCbc(encryptedText, key, out plainText) && IsPlausiblePlainText(plainText))
            {
                algorithm = "legacy-aes-cbc";
                return true;
            }

            if (TryDecryptLegacyAesEcb(encryptedText, key, out plainText) && IsPlausiblePlainText(plainText))
            {
                algorithm = "legacy-aes-ecb";
                return true;
            }
        }

        plainText = "";
        algorithm = "";
        return false;
    }

    /// <summary>
    /// The settings key is tried first, and only for v2 values; on failure every value, v2 or not,
    /// is retried with the legacy keys. The algorithm label records which path succeeded.
    /// </summary>
    private static bool TryDecryptValue(
        string encryptedText,
        string? settingsKey,
        out string plainText,
        out string algorithm)
    {
        if (!string.IsNullOrWhiteSpace(settingsKey) &&
            encryptedText.StartsWith(Version2Prefix, StringComparison.Ordinal) &&
            TryDecryptVersion2(encryptedText, settingsKey, out plainText))
        {
            algorithm = "modern-v2";
            return true;
        }

        return TryDecryptLegacyValue(encryptedText, out plainText, out algorithm);
    }

    /// <summary>
    /// The stored value is Version2Prefix plus Base64 of salt(16) | nonce(12) | tag(16) |
    /// ciphertext. A 5-byte UTF-8 plaintext gives a 49-byte payload and 68 Base64 characters.
    /// </summary>
    private static string EncryptModernValue(string plainText, string keyMaterial)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var keyBytes = Encoding.UTF8.GetBytes(keyMaterial);
        // The key comes from PBKDF2-SHA256 over the UTF-8 key text and a per-value salt, so the
        // same settings key yields a different AES key for each value.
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

        // Clears the byte copies of key and plaintext; the plainText string passed in cannot be
        // cleared.
        CryptographicOperations.ZeroMemory(keyBytes);
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(plainBytes);
        return Version2Prefix + Convert.ToBase64String(payload);
    }

    /// <summary>
    /// Reverses EncryptModernValue's layout. Any failure returns false with an empty string,
    /// whether bad Base64, a short payload, or a tag mismatch from a wrong key or altered data.
    /// </summary>
    private static bool TryDecryptVersion2(string encryptedText, string keyMaterial, out string plainText)
    {
        try
        {
            var payload = Convert.FromBase64String(encryptedText[Version2Prefix.Length..]);
            // 44 bytes is the smallest payload: salt, nonce and tag with an empty ciphertext. The
            // empty result that gives is later rejected by IsPlausiblePlainText.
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
            // AES-GCM checks the tag and throws on mismatch, so a wrong key cannot return garbage
            // the way the legacy modes can.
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

    /// <summary>
    /// Expects Base64 of a 16-byte IV followed by ciphertext, so at least 17 bytes are required.
    /// </summary>
    private static bool TryDecryptLegacyAesCbc(string encryptedText, string keyString, out string plainText)
    {
        try
        {
            var fullCipher = Convert.FromBase64String(encryptedText);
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
            // GenerateLegacyPassKey returns 32 Base64 characters, so the UTF-8 bytes form a
            // 32-byte AES-256 key.
            aes.Key = Encoding.UTF8.GetBytes(keyString);

            var iv = new byte[16];
            Buffer.BlockCopy(fullCipher, 0, iv, 0, iv.Length);
            aes.IV = iv;

            var cipherBytes = new byte[fullCipher.Length - iv.Length];
            Buffer.BlockCopy(fullCipher, iv.Length, cipherBytes, 0, cipherBytes.Length);

            using var decryptor = aes.CreateDecryptor();
            // PKCS7 padding is verified here and throws when invalid, but a wrong key can still
            // pass by chance; hence callers check plausibility.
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

    /// <summary>
    /// The whole Base64 text is ciphertext, with no IV.
    /// </summary>
    private static bool TryDecryptLegacyAesEcb(string encryptedText, string keyString, out string plainText)
    {
        try
        {
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.ECB;
            // ISO 10126 fill bytes are random, so only the final length byte constrains a wrong
            // key and decryption often "succeeds"; the plausibility check filters those results.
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
    /// Uses the passphrase's own ASCII bytes as the salt, SHA-1 and 2 iterations, so each
    /// passphrase always yields the same key.
    /// </summary>
    private static string GenerateLegacyPassKey(string passphrase)
    {
        var strBytes = Encoding.ASCII.GetBytes(passphrase);
        using var keyGenerator = new PasswordDeriveBytes(passphrase, strBytes, "SHA1", 2);
        // 23 bytes encode to exactly 32 Base64 characters (8 groups of 4), which matches the
        // 256-bit key the legacy decryptors need.
        var secretKeyBytes = keyGenerator.GetBytes(23);
        return Convert.ToBase64String(secretKeyBytes);
    }

    /// <summary>
    /// Accepts 1 to 4096 characters that are not all whitespace and contain no control characters
    /// except tab, LF and CR. For example, any '\0' from a wrong-key decryption rejects the result.
    /// </summary>
    private static bool IsPlausiblePlainText(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096)
        {
            return false;
        }

        return value.All(c => !char.IsControl(c) || c is '\t' or '\n' or '\r');
    }

    /// <summary>
    /// Yields only XmlElement nodes from the XPath result; a null result yields nothing.
    /// </summary>
    private static IEnumerable<XmlElement> SelectElements(XmlDocument doc, string xPath)
    {
        var nodes = doc.SelectNodes(xPath);
        if (nodes is null)
        {
            yield break;
        }

        foreach (XmlNode node in nodes)
        {
            if (node is XmlElement element)
            {
                yield return element;
            }
        }
    }

    /// <summary>
    /// Stores only where the element is and what was done, never its text, so the report can be
    /// serialized safely.
    /// </summary>
    private static void AddChange(
        ConfigSecretMigrationReport report,
        string action,
        string kind,
        XmlElement element,
        string? algorithm)
    {
        report.Changes.Add(new ConfigSecretMigrationChange
        {
            Action = action,
            Kind = kind,
            XPath = GetXPath(element),
            Element = element.LocalName,
            Parent = element.ParentNode?.LocalName ?? "",
            Algorithm = algorithm
        });
    }

    /// <summary>
    /// Builds an absolute, 1-based positional path by walking up to the document node. At each
    /// level it counts earlier siblings with the same qualified name, for example
    /// "/Config[1]/Db[1]/Password[2]".
    /// </summary>
    private static string GetXPath(XmlElement element)
    {
        var parts = new Stack<string>();
        XmlNode? node = element;
        while (node is XmlElement current)
        {
            var index = 1;
            var previous = current.PreviousSibling;
            while (previous is not null)
            {
                // Name includes any namespace prefix, so elements with the same local name but
                // different prefixes are numbered separately.
                if (previous is XmlElement previousElement && previousElement.Name == current.Name)
                {
                    index++;
                }

                previous = previous.PreviousSibling;
            }

            parts.Push($"{current.Name}[{index}]");
            node = node.ParentNode;
        }

        // The stack yields the root first, so joining it gives the path in document order.
        return "/" + string.Join("/", parts);
    }
}
