/*
 * Creates new configuration objects (locators, validation rules, databases, field formatters and
 * accounts) from a short type key that the caller picks from the public option lists. Every Create
 * method follows the same path. It normalizes and checks the key, builds the matching concrete
 * type through a switch, stamps the project id and settles on a name that does not clash with the
 * shared static collection. It then appends the object to that collection if asked and returns it
 * wrapped in a creation result. Naming always compares case-insensitively, and for some kinds also
 * asks a caller-supplied predicate whether a name is already taken elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brateria.Enterprise.Core.Configuration
{
    /// <summary>
    /// Stateless apart from the read-only option lists; all mutable state it reads or writes lives
    /// in the static collections of other settings classes, so results depend on what those
    /// collections hold at call time.
    /// </summary>
    public static class ConfigurationObjectFactory
    {
        /// <summary>
        /// Each Key here must have a matching arm in CreateLocator, GetLocatorList and (unless it
        /// is "script") the prefix switch of GenerateUniqueLocatorName, otherwise a key that passes
        /// validation ends in UnreachableException. Title is not used for locator naming; locators
        /// get generated prefix names instead.
        /// </summary>
        public static IReadOnlyList<ConfigurationCreationOption> LocatorOptions { get; } =
        [
            new ConfigurationCreationOption("format", "Format"),
            new ConfigurationCreationOption("barcode", "Barcode"),
            new ConfigurationCreationOption("database", "Database"),
            new ConfigurationCreationOption("table", "Table"),
            new ConfigurationCreationOption("mailheader", "Mail Header"),
            new ConfigurationCreationOption("zone", "Zone"),
            new ConfigurationCreationOption("script", "Script"),
            new ConfigurationCreationOption("combo", "Combo"),
            new ConfigurationCreationOption("trainable", "Trainable"),
            new ConfigurationCreationOption("invoice", "Invoice"),
            new ConfigurationCreationOption("functionfile", "Function File"),
            new ConfigurationCreationOption("class", "Classification"),
            new ConfigurationCreationOption("nlp", "NLP"),
            new ConfigurationCreationOption("person", "Person"),
            new ConfigurationCreationOption("signature", "Signature"),
            new ConfigurationCreationOption("contentmatch", "Content Match"),
            new ConfigurationCreationOption("selectionlist", "Selection List"),
            new ConfigurationCreationOption("selectionlistmodel", "Selection List Model"),
            new ConfigurationCreationOption("onnxclassifier", "ONNX Classifier")
        ];

        /// <summary>
        /// Title doubles as the default name for non-script rules, so "Regex" yields a rule named
        /// "Regex", then "Regex 2" when that is taken.
        /// </summary>
        public static IReadOnlyList<ConfigurationCreationOption> ValidationRuleOptions { get; } =
        [
            new ConfigurationCreationOption("regex", "Regex"),
            new ConfigurationCreationOption("simple", "Simple"),
            new ConfigurationCreationOption("date", "Date"),
            new ConfigurationCreationOption("list", "List"),
            new ConfigurationCreationOption("function", "Function"),
            new ConfigurationCreationOption("lookup", "Lookup"),
            new ConfigurationCreationOption("script", "Script"),
            new ConfigurationCreationOption("invoice", "Invoice")
        ];

        /// <summary>
        /// Keys must stay in step with the switches in CreateDatabase and GetDatabaseList.
        /// </summary>
        public static IReadOnlyList<ConfigurationCreationOption> DatabaseOptions { get; } =
        [
            new ConfigurationCreationOption("dictionary", "Dictionary"),
            new ConfigurationCreationOption("local", "Local"),
            new ConfigurationCreationOption("relational", "Relational"),
        ];

        /// <summary>
        /// Keys must stay in step with the switches in CreateFieldFormatter and
        /// GetFieldFormatterList; Title is the default name for non-script formatters.
        /// </summary>
        public static IReadOnlyList<ConfigurationCreationOption> FieldFormatterOptions { get; } =
        [
            new ConfigurationCreationOption("simple", "Simple"),
            new ConfigurationCreationOption("date", "Date"),
            new ConfigurationCreationOption("script", "Script"),
            new ConfigurationCreationOption("amount", "Amount")
        ];

        /// <summary>
        /// Keys must stay in step with the AccountTypes switch in CreateAccount; Title is the
        /// default account name.
        /// </summary>
        public static IReadOnlyList<ConfigurationCreationOption> AccountOptions { get; } =
        [
            new ConfigurationCreationOption("filesystem", "FileSystem"),
            new ConfigurationCreationOption("exchange", "Exchange"),
            new ConfigurationCreationOption("pst", "Pst"),
            new ConfigurationCreationOption("api", "Api"),
            new ConfigurationCreationOption("cleanup", "Cleanup")
        ];

        /// <summary>
        /// When addToCollection is false the locator is named against the current collection but
        /// not added, so two such calls in a row can return the same name.
        /// </summary>
        public static ConfigurationCreationResult<Activities.Extraction.Settings.Locators.BaseLocator> CreateLocator(
            string key,
            Guid projectId,
            string? name = null,
            bool addToCollection = true,
            Func<string, bool>? externalNameExists = null)
        {
            // Throws ArgumentOutOfRangeException for unknown, null or blank keys before anything
            // is built; from here on key is lowercase and trimmed, e.g. " Zone " becomes "zone".
            key = NormalizeAndValidateKey(key, LocatorOptions, "locator");

            // The default arm cannot be reached because the key was validated against
            // LocatorOptions above.
            Activities.Extraction.Settings.Locators.BaseLocator locator = key switch
            {
                "format" => new Activities.Extraction.Settings.Locators.FormatLocator(),
                "barcode" => new Activities.Extraction.Settings.Locators.BarcodeLocator(),
                "database" => new Activities.Extraction.Settings.Locators.DatabaseLocator(),
                "table" => new Activities.Extraction.Settings.Locators.TableLocator(),
                "mailheader" => new Activities.Extraction.Settings.Locators.MailHeaderLocator(),
                "zone" => new Activities.Extraction.Settings.Locators.ZoneLocator(),
                "script" => new Activities.Extraction.Settings.Locators.ScriptLocator { StoredScript = string.Empty },
                "combo" => new Activities.Extraction.Settings.Locators.ComboLocator(),
                "trainable" => new Activities.Extraction.Settings.Locators.TrainableLocator(),
                "invoice" => new Activities.Extraction.Settings.Locators.InvoiceLocator(),
                "functionfile" => new Activities.Extraction.Settings.Locators.FunctionFileLocator(),
                "class" => new Activities.Extraction.Settings.Locators.ClassLocator(),
                "nlp" => new Activities.Extraction.Settings.Locators.NlpLocator(),
                "person" => new Activities.Extraction.Settings.Locators.PersonLocator(),
                "signature" => new Activities.Extraction.Settings.Locators.SignatureLocator(),
                "contentmatch" => new Activities.Extraction.Settings.Locators.ContentMatchLocator(),
                "selectionlist" => new Activities.Extraction.Settings.Locators.SelectionListLocator(),
                "selectionlistmodel" => new Activities.Extraction.Settings.Locators.SelectionListModelLocator(),
                "onnxclassifier" => new Activities.Extraction.Settings.Locators.OnnxClassifierLocator(),
                _ => throw new UnreachableException()
            };

            // Name must be set before the collection add and before the script template is built,
            // because the template takes the final name.
            locator.ProjectId = projectId;
            // A blank or null name gets a generated one; a given name is kept unless it clashes,
            // in which case " 2", " 3" and so on are appended. For locators the external predicate
            // is consulted here for every kind, but in the generated path only for script
            // locators.
            locator.Name = string.IsNullOrWhiteSpace(name)
                ? GenerateUniqueLocatorName(key, externalNameExists)
                : EnsureUniqueName(name, Activities.Extraction.Settings.LocatorsCollection.AllItems.Select(item => item.Name), externalNameExists);

            // Adds to the per-type list chosen by the key; uniqueness was checked against
            // AllItems, not just that list.
            if (addToCollection)
                GetLocatorList(key).Add(locator);

            // Only script locators get a template, built from the final name and two fixed
            // strings; other kinds return null.
            ConfigurationScriptTemplate? scriptTemplate =
                locator is Activities.Extraction.Settings.Locators.ScriptLocator
                    ? new ConfigurationScriptTemplate(locator.Name, "Locators", "SampleLocator")
                    : null;

            return new ConfigurationCreationResult<Activities.Extraction.Settings.Locators.BaseLocator>(locator, key, scriptTemplate);
        }

        /// <summary>
        /// Same flow as CreateLocator, but non-script names derive from the option Title rather
        /// than a prefix pattern.
        /// </summary>
        public static ConfigurationCreationResult<Activities.Validation.Settings.ValidationRules.ValidationRuleBase> CreateValidationRule(
            string key,
            Guid projectId,
            string? name = null,
            bool addToCollection = true,
            Func<string, bool>? externalNameExists = null)
        {
            key = NormalizeAndValidateKey(key, ValidationRuleOptions, "validation rule");

            // The default arm cannot be reached because the key was validated against
            // ValidationRuleOptions.
            Activities.Validation.Settings.ValidationRules.ValidationRuleBase rule = key switch
            {
                "regex" => new Activities.Validation.Settings.ValidationRules.ValidationRuleRegex(true),
                "simple" => new Activities.Validation.Settings.ValidationRules.ValidationRuleSimple(),
                "date" => new Activities.Validation.Settings.ValidationRules.ValidationRuleDate(),
                "list" => new Activities.Validation.Settings.ValidationRules.ValidationRuleList(),
                "function" => new Activities.Validation.Settings.ValidationRules.ValidationRuleFunction(),
                "lookup" => new Activities.Validation.Settings.ValidationRules.ValidationRuleLookup(),
                "script" => new Activities.Validation.Settings.ValidationRules.ValidationRuleScript { StoredScript = string.Empty },
                "invoice" => new Activities.Validation.Settings.ValidationRules.ValidationRuleInvoice(),
                _ => throw new UnreachableException()
            };

            rule.ProjectId = projectId;
            // The generated name is computed even when a name is supplied. Script rules get a
            // class-style name such as "ScriptValidationRule1"; others reuse the Title, e.g.
            // "Date", "Date 2".
            string generatedName = key == "script"
                ? GenerateUniqueClassName("ScriptValidationRule", Activities.Validation.Settings.ValidationRulesCollection.AllItems.Select(item => item.Name), externalNameExists)
                : GenerateUniqueName(GetTitle(ValidationRuleOptions, key), Activities.Validation.Settings.ValidationRulesCollection.AllItems.Select(item => item.Name));

            // The external predicate is passed only for script rules, so for other kinds a
            // supplied name is checked just against ValidationRulesCollection.AllItems.
            rule.Name = string.IsNullOrWhiteSpace(name)
                ? generatedName
                : EnsureUniqueName(name, Activities.Validation.Settings.ValidationRulesCollection.AllItems.Select(item => item.Name), key == "script" ? externalNameExists : null);

            // Skipped when addToCollection is false, leaving the rule detached from the shared
            // lists.
            if (addToCollection)
                GetValidationRuleList(key).Add(rule);

            // Only script rules carry a template; it is built after naming so it sees the final
            // rule name.
            ConfigurationScriptTemplate? scriptTemplate =
                rule is Activities.Validation.Settings.ValidationRules.ValidationRuleScript
                    ? new ConfigurationScriptTemplate(rule.Name, "ValidationRules", "SampleValidationRule")
                    : null;

            return new ConfigurationCreationResult<Activities.Validation.Settings.ValidationRules.ValidationRuleBase>(rule, key, scriptTemplate);
        }

        /// <summary>
        /// Databases take no external predicate, so their names are unique only within
        /// DatabasesCollection.AllItems, and no script template is ever returned.
        /// </summary>
        public static ConfigurationCreationResult<Common.Structures.BaseDataset> CreateDatabase(string key, Guid projectId, string? name = null, bool addToCollection = true)
        {
            // Rejects keys outside DatabaseOptions with ArgumentOutOfRangeException.
            key = NormalizeAndValidateKey(key, DatabaseOptions, "database");

            Common.Structures.BaseDataset database = key switch
            {
                "dictionary" => new Activities.Extraction.Settings.Databases.Dictionary(),
                "local" => new Activities.Extraction.Settings.Databases.LocalDatabase(),
                "relational" => new Activities.Extraction.Settings.Databases.RelationalDatabase(),
                _ => throw new UnreachableException()
            };

            database.ProjectId = projectId;
            // Default names come from the Title, e.g. "Local", then "Local 2" if "Local" already
            // exists in any casing.
            database.Name = string.IsNullOrWhiteSpace(name)
                ? GenerateUniqueName(GetTitle(DatabaseOptions, key), Activities.Extraction.Settings.DatabasesCollection.AllItems.Select(item => item.Name))
                : EnsureUniqueName(name, Activities.Extraction.Settings.DatabasesCollection.AllItems.Select(item => item.Name));

            // The list is chosen by key, so a dictionary lands in Dictionaries even though naming
            // checked all database kinds together.
            if (addToCollection)
                GetDatabaseList(key).Add(database);

            return new ConfigurationCreationResult<Common.Structures.BaseDataset>(database, key, null);
        }

        /// <summary>
        /// Mirrors CreateValidationRule: script formatters get class-style names checked also
        /// against the external predicate, and other kinds get Title-based names checked only
        /// internally.
        /// </summary>
        public static ConfigurationCreationResult<Activities.Validation.Settings.FieldFormatters.FieldFormatterBase> CreateFieldFormatter(
            string key,
            Guid projectId,
            string? name = null,
            bool addToCollection = true,
            Func<string, bool>? externalNameExists = null)
        {
            key = NormalizeAndValidateKey(key, FieldFormatterOptions, "field formatter");

            // The default arm cannot be reached because the key was validated against
            // FieldFormatterOptions.
            Activities.Validation.Settings.FieldFormatters.FieldFormatterBase formatter = key switch
            {
                "simple" => new Activities.Validation.Settings.FieldFormatters.FieldFormatterSimple(),
                "date" => new Activities.Validation.Settings.FieldFormatters.FieldFormatterDate(),
                "script" => new Activities.Validation.Settings.FieldFormatters.FieldFormatterScript { StoredScript = string.Empty },
                "amount" => new Activities.Validation.Settings.FieldFormatters.FieldFormatterAmount(),
                _ => throw new UnreachableException()
            };

            formatter.ProjectId = projectId;
            // Script formatters count up from "ScriptFormatter1"; other kinds start at their
            // Title, e.g. "Amount".
            string generatedName = key == "script"
                ? GenerateUniqueClassName("ScriptFormatter", Activities.Validation.Settings.FieldFormattersCollection.AllItems.Select(item => item.Name), externalNameExists)
                : GenerateUniqueName(GetTitle(FieldFormatterOptions, key), Activities.Validation.Settings.FieldFormattersCollection.AllItems.Select(item => item.Name));

            // The external predicate applies only when key is "script".
            formatter.Name = string.IsNullOrWhiteSpace(name)
                ? generatedName
                : EnsureUniqueName(name, Activities.Validation.Settings.FieldFormattersCollection.AllItems.Select(item => item.Name), key == "script" ? externalNameExists : null);

            if (addToCollection)
                GetFieldFormatterList(key).Add(formatter);

            // Built after naming so the template carries the formatter's final name.
            ConfigurationScriptTemplate? scriptTemplate =
                formatter is Activities.Validation.Settings.FieldFormatters.FieldFormatterScript
                    ? new ConfigurationScriptTemplate(formatter.Name, "FieldFormatters", "SampleFieldFormatter")
                    : null;

            return new ConfigurationCreationResult<Activities.Validation.Settings.FieldFormatters.FieldFormatterBase>(formatter, key, scriptTemplate);
        }

        /// <summary>
        /// Unlike the other methods there is one settings type for all kinds; the key only selects
        /// the AccountType value set on it.
        /// </summary>
        public static ConfigurationCreationResult<Settings.BaseAccountSettings> CreateAccount(string key, Guid projectId, string? name = null, bool addToCollection = true)
        {
            // Rejects keys outside AccountOptions before the account type is mapped.
            key = NormalizeAndValidateKey(key, AccountOptions, "account");

            Settings.AccountTypes accountType = key switch
            {
                "filesystem" => Settings.AccountTypes.FileSystem,
                "exchange" => Settings.AccountTypes.Exchange,
                "pst" => Settings.AccountTypes.Pst,
                "api" => Settings.AccountTypes.Api,
                "cleanup" => Settings.AccountTypes.Cleanup,
                _ => throw new UnreachableException()
            };

            // Name is resolved inside the initializer against CoreSettings.AccountList, before the
            // new account is added, so it never clashes with itself.
            Settings.BaseAccountSettings account = new()
            {
                ProjectId = projectId,
                AccountType = accountType,
                Name = string.IsNullOrWhiteSpace(name)
                    ? GenerateUniqueName(GetTitle(AccountOptions, key), Settings.CoreSettings.AccountList.Select(item => item.Name))
                    : EnsureUniqueName(name, Settings.CoreSettings.AccountList.Select(item => item.Name))
            };

            // Accounts go into the single CoreSettings.AccountList regardless of type.
            if (addToCollection)
                Settings.CoreSettings.AccountList.Add(account);

            // The result key is accountType.ToString() rather than the lowercase key that the
            // other Create methods return.
            return new ConfigurationCreationResult<Settings.BaseAccountSettings>(account, accountType.ToString(), null);
        }

        /// <summary>
        /// Shared entry check for all Create methods; the kind text is used only in the exception
        /// message.
        /// </summary>
        private static string NormalizeAndValidateKey(string key, IReadOnlyList<ConfigurationCreationOption> options, string kind)
        {
            // A null key becomes the empty string, which matches no option and so throws below
            // instead of causing a NullReferenceException.
            string normalized = key?.Trim().ToLowerInvariant() ?? string.Empty;
            // Comparison is exact and ordinal against the lowercase option keys, so normalization
            // must happen first. The exception reports the caller's original key, not the
            // normalized one.
            if (!options.Any(option => option.Key == normalized))
                throw new ArgumentOutOfRangeException(nameof(key), key, $"Unknown {kind} type '{key}'.");

            return normalized;
        }

        /// <summary>
        /// Returns the display Title for a key; callers pass an already validated key, so First
        /// always finds a match.
        /// </summary>
        private static string GetTitle(IReadOnlyList<ConfigurationCreationOption> options, string key)
        {
            return options.First(option => option.Key == key).Title;
        }

        /// <summary>
        /// Maps a validated locator key to the static list that holds that kind; the list returned
        /// is the shared instance, so adding to it changes global state.
        /// </summary>
        private static List<Activities.Extraction.Settings.Locators.BaseLocator> GetLocatorList(string key)
        {
            return key switch
            {
                "format" => Activities.Extraction.Settings.LocatorsCollection.FormatLocators,
                "barcode" => Activities.Extraction.Settings.LocatorsCollection.BarcodeLocators,
                "database" => Activities.Extraction.Settings.LocatorsCollection.DatabaseLocators,
                "table" => Activities.Extraction.Settings.LocatorsCollection.TableLocators,
                "mailheader" => Activities.Extraction.Settings.LocatorsCollection.MailHeaderLocators,
                "zone" => Activities.Extraction.Settings.LocatorsCollection.ZoneLocators,
                "script" => Activities.Extraction.Settings.LocatorsCollection.ScriptLocators,
                "combo" => Activities.Extraction.Settings.LocatorsCollection.ComboLocators,
                "trainable" => Activities.Extraction.Settings.LocatorsCollection.TrainableLocators,
                "invoice" => Activities.Extraction.Settings.LocatorsCollection.InvoiceLocators,
                "functionfile" => Activities.Extraction.Settings.LocatorsCollection.FunctionFileLocators,
                "class" => Activities.Extraction.Settings.LocatorsCollection.ClassLocators,
                "nlp" => Activities.Extraction.Settings.LocatorsCollection.NlpLocators,
                "person" => Activities.Extraction.Settings.LocatorsCollection.PersonLocators,
                "signature" => Activities.Extraction.Settings.LocatorsCollection.SignatureLocators,
                "contentmatch" => Activities.Extraction.Settings.LocatorsCollection.ContentMatchLocators,
                "selectionlist" => Activities.Extraction.Settings.LocatorsCollection.SelectionListLocators,
                "selectionlistmodel" => Activities.Extraction.Settings.LocatorsCollection.SelectionListModelLocators,
                "onnxclassifier" => Activities.Extraction.Settings.LocatorsCollection.OnnxClassifierLocators,
                _ => throw new UnreachableException()
            };
        }

        /// <summary>
        /// Maps a validated rule key to its shared static list in ValidationRulesCollection.
        /// </summary>
        private static List<Activities.Validation.Settings.ValidationRules.ValidationRuleBase> GetValidationRuleList(string key)
        {
            return key switch
            {
                "regex" => Activities.Validation.Settings.ValidationRulesCollection.RegexValidationRules,
                "simple" => Activities.Validation.Settings.ValidationRulesCollection.SimpleValidationRules,
                "date" => Activities.Validation.Settings.ValidationRulesCollection.DateValidationRules,
                "list" => Activities.Validation.Settings.ValidationRulesCollection.ListValidationRules,
                "function" => Activities.Validation.Settings.ValidationRulesCollection.FunctionValidationRules,
                "lookup" => Activities.Validation.Settings.ValidationRulesCollection.LookupValidationRules,
                "script" => Activities.Validation.Settings.ValidationRulesCollection.ScriptValidationRules,
                "invoice" => Activities.Validation.Settings.ValidationRulesCollection.InvoiceValidationRules,
                _ => throw new UnreachableException()
            };
        }

        /// <summary>
        /// Maps a validated database key to its shared static list; the returned list is typed to
        /// the common BaseDataset base.
        /// </summary>
        private static List<Common.Structures.BaseDataset> GetDatabaseList(string key)
        {
            return key switch
            {
                "dictionary" => Activities.Extraction.Settings.DatabasesCollection.Dictionaries,
                "local" => Activities.Extraction.Settings.DatabasesCollection.LocalDatabases,
                "relational" => Activities.Extraction.Settings.DatabasesCollection.RelationalDatabases,
                _ => throw new UnreachableException()
            };
        }

        /// <summary>
        /// Maps a validated formatter key to its shared static list in FieldFormattersCollection.
        /// </summary>
        private static List<Activities.Validation.Settings.FieldFormatters.FieldFormatterBase> GetFieldFormatterList(string key)
        {
            return key switch
            {
                "simple" => Activities.Validation.Settings.FieldFormattersCollection.SimpleFieldFormatters,
                "date" => Activities.Validation.Settings.FieldFormattersCollection.DateFieldFormatters,
                "script" => Activities.Validation.Settings.FieldFormattersCollection.ScriptFieldFormatters,
                "amount" => Activities.Validation.Settings.FieldFormattersCollection.AmountFieldFormatters,
                _ => throw new UnreachableException()
            };
        }

        /// <summary>
        /// Builds a default locator name. Script locators get class-style names; every other kind
        /// gets a bracketed, numbered prefix name.
        /// </summary>
        private static string GenerateUniqueLocatorName(string key, Func<string, bool>? externalNameExists)
        {
            // Only the script branch consults externalNameExists.
            if (key == "script")
            {
                return GenerateUniqueClassName(
                    "ScriptLocator",
                    Activities.Extraction.Settings.LocatorsCollection.AllItems.Select(item => item.Name),
                    externalNameExists);
            }

            // The prefix ends in a space, and the number and closing ">" are appended later,
            // giving e.g. "<LocFmt 1>".
            string prefix = key switch
            {
                "barcode" => "<LocBarcode ",
                "format" => "<LocFmt ",
                "table" => "<LocTable ",
                "mailheader" => "<LocMailHeader ",
                "database" => "<LocDB ",
                "zone" => "<LocZone ",
                "combo" => "<LocCombo ",
                "trainable" => "<LocTrainable ",
                "invoice" => "<LocInvoice ",
                "functionfile" => "<LocFuncfile ",
                "class" => "<LocClass ",
                "nlp" => "<LocNlp ",
                "person" => "<LocPerson ",
                "signature" => "<LocSignature ",
                "contentmatch" => "<LocContentMatch ",
                "selectionlist" => "<LocSelectionList ",
                "selectionlistmodel" => "<LocSelectionListModel ",
                "onnxclassifier" => "<LocOnnxClassifier ",
                _ => throw new UnreachableException()
            };

            // Checks against all locator kinds, so numbering is shared only per prefix text but
            // clashes are detected across the whole collection.
            HashSet<string> existingNames = ExistingNames(
                Activities.Extraction.Settings.LocatorsCollection.AllItems.Select(item => item.Name));

            // Numbering starts at 1 and the first free number wins, so gaps are reused: with
            // "<LocZone 1>" and "<LocZone 3>" present the result is "<LocZone 2>".
            int index = 1;
            string candidate = $"{prefix}{index}>";
            while (existingNames.Contains(candidate))
                candidate = $"{prefix}{++index}>";

            return candidate;
        }

        /// <summary>
        /// Produces names with no separator, such as "ScriptLocator1". Each candidate must be free
        /// both in the collection (ignoring case) and, when given, according to externalNameExists.
        /// </summary>
        private static string GenerateUniqueClassName(string prefix, IEnumerable<string> existingNames, Func<string, bool>? externalNameExists)
        {
            HashSet<string> comparableNames = ExistingNames(existingNames);

            // Counting starts at 1, so the plain prefix without a number is never returned.
            int index = 1;
            string candidate = prefix + index.ToString();
            // The predicate is invoked once per candidate until one is free, so it must eventually
            // return false; otherwise the loop does not end.
            while (comparableNames.Contains(candidate) || (externalNameExists is not null && externalNameExists(candidate)))
                candidate = prefix + (++index).ToString();

            return candidate;
        }

        /// <summary>
        /// Returns baseName itself when free; otherwise appends " 2", " 3" and so on. With "Simple"
        /// and "Simple 2" taken the result is "Simple 3".
        /// </summary>
        private static string GenerateUniqueName(string baseName, IEnumerable<string> existingNames)
        {
            HashSet<string> comparableNames = ExistingNames(existingNames);

            // The check ignores case, so an existing "simple" blocks "Simple".
            if (!comparableNames.Contains(baseName))
                return baseName;

            // Suffixes start at 2, treating the bare name as the first instance.
            int index = 2;
            string candidate = $"{baseName} {index}";
            while (comparableNames.Contains(candidate))
                candidate = $"{baseName} {++index}";

            return candidate;
        }

        /// <summary>
        /// Same scheme as GenerateUniqueName but for a caller-supplied name, with an optional
        /// external check applied to the bare name and to every suffixed candidate.
        /// </summary>
        private static string EnsureUniqueName(string requestedName, IEnumerable<string> existingNames, Func<string, bool>? externalNameExists = null)
        {
            HashSet<string> comparableNames = ExistingNames(existingNames);

            // The requested name is returned unchanged, including its original casing and
            // surrounding whitespace, when nothing clashes.
            if (!comparableNames.Contains(requestedName) && (externalNameExists is null || !externalNameExists(requestedName)))
                return requestedName;

            int index = 2;
            string candidate = $"{requestedName} {index}";
            // With "Rule" and "rule 2" both taken, the candidate "Rule 2" also collides ignoring
            // case, so the result is "Rule 3".
            while (comparableNames.Contains(candidate) || (externalNameExists is not null && externalNameExists(candidate)))
                candidate = $"{requestedName} {++index}";

            return candidate;
        }

        /// <summary>
        /// Null and whitespace-only names are dropped so unnamed items never block a candidate. The
        /// set uses InvariantCultureIgnoreCase, which is what makes every uniqueness check in this
        /// class case-insensitive.
        /// </summary>
        private static HashSet<string> ExistingNames(IEnumerable<string> names)
        {
            return names
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name)
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
