/*
 * Builds editor metadata for a configuration property from reflection. Resolve reads the
 * property's help, configuration, description, display, default-value and validation attributes,
 * picks a display name and description by priority, and derives enum choices, sensitivity,
 * identity and editability. When no attribute supplies a description, the tooltip catalog lazily
 * loads tooltip strings from a .resx file found on disk and scores each entry against the property
 * name, display name and declaring type name. Scored match lists are cached per type, property and
 * display name for the life of the process.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using System.Reflection;
using System.Globalization;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Common.ConfigurationMetadata;

public static class ConfigurationPropertyMetadataResolver
{
    /// <summary>
    /// Generic shorthand for GetKey(typeof(T), propertyName); the same fallback rules apply.
    /// </summary>
    public static string GetKey<T>(string propertyName) => GetKey(typeof(T), propertyName);

    public static string GetKey(Type type, string propertyName)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);
        // The lookup ignores case, so "maxretries" finds MaxRetries, and it includes static
        // properties. If two public properties differ only by case, GetProperty throws
        // AmbiguousMatchException.
        PropertyInfo? property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
        // Using the declaring type means a property inherited from a base class gets the base
        // class's key, whichever derived type was passed in.
        Type declaringType = property?.DeclaringType ?? type;
        // When no property is found, the key falls back to the given type and the name exactly as
        // typed, so an unknown name still yields a key instead of throwing.
        return declaringType.FullName + "." + (property?.Name ?? propertyName);
    }

    public static ConfigurationPropertyMetadata Resolve(Type type, string propertyName)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);
        // Unlike GetKey, this overload throws when the name matches no public property.
        PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase)
            ?? throw new ArgumentException($"Property '{propertyName}' was not found on {type.FullName}.", nameof(propertyName));
        return Resolve(property);
    }

    public static ConfigurationPropertyMetadata Resolve(PropertyInfo property)
    {
        ArgumentNullException.ThrowIfNull(property);
        ConfigurationHelpAttribute? help = property.GetCustomAttribute<ConfigurationHelpAttribute>(inherit: true);
        ConfigurationPropertyAttribute? configuration = property.GetCustomAttribute<ConfigurationPropertyAttribute>(inherit: true);
        DescriptionAttribute? description = property.GetCustomAttribute<DescriptionAttribute>(inherit: true);
        DisplayAttribute? display = property.GetCustomAttribute<DisplayAttribute>(inherit: true);
        DisplayNameAttribute? displayName = property.GetCustomAttribute<DisplayNameAttribute>(inherit: true);
        DefaultValueAttribute? defaultValue = property.GetCustomAttribute<DefaultValueAttribute>(inherit: true);
        // Description priority is the help attribute, then DescriptionAttribute, then
        // DisplayAttribute's description. FirstNonEmpty skips blank values and trims the winner.
        string? resolvedDescription = FirstNonEmpty(help?.Description, description?.Description, display?.GetDescription());
        // Humanize is the last resort and is never blank for an ordinary identifier, which is why
        // the result is taken as non-null. For example, MaxRetryCount becomes "Max Retry Count".
        string resolvedDisplayName = FirstNonEmpty(help?.DisplayName, displayName?.DisplayName, display?.GetName(), Humanize(property.Name))!;
        // The legacy tooltip catalog is consulted only when no attribute gave a description, so
        // attribute text always wins over resource text.
        LegacyConfigurationTooltipMatch? legacyMatch = string.IsNullOrWhiteSpace(resolvedDescription)
            ? LegacyConfigurationTooltipCatalog.FindConfidentMatch(property, resolvedDisplayName)
            : null;
        resolvedDescription = FirstNonEmpty(resolvedDescription, legacyMatch?.Text);
        // Source names the first of the help, Description and Display attributes that is present,
        // and only falls back to the catalog tag when a legacy match was used. It is null when
        // nothing supplied a description.
        string? source = help != null ? nameof(ConfigurationHelpAttribute) : description != null ? nameof(DescriptionAttribute) : display?.GetDescription() != null ? nameof(DisplayAttribute) : legacyMatch != null ? "WpfDesignerResource" : null;
        // Every ValidationAttribute becomes a rule, and the resolved display name is passed in so
        // that default error messages name the field as the editor shows it.
        ConfigurationValidationRule[] rules = [.. property.GetCustomAttributes<ValidationAttribute>(inherit: true).Select(attribute => ToValidationRule(attribute, resolvedDisplayName))];
        // Unwrapping Nullable<T> lets a nullable enum property still expose its enum members as
        // allowed values.
        Type enumType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        ConfigurationAllowedValue[] allowedValues = enumType.IsEnum
            ? [.. Enum.GetValues(enumType).Cast<object>().Select(value => ToAllowedValue(enumType, value))]
            : Array.Empty<ConfigurationAllowedValue>();
        // A property counts as identity either through the attribute flag or through the fixed
        // names matched by IsIdentityName.
        bool identity = configuration?.Identity == true || IsIdentityName(property.Name);
        ConfigurationPersistence persistence = configuration?.Persistence ?? ConfigurationPersistence.Auto;
        // String implements IEnumerable, so it is excluded explicitly. Any other enumerable counts
        // as a collection reference, which stays editable without a setter because its contents
        // can be changed in place.
        bool collectionReference = property.PropertyType != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType);
        // All four conditions must hold: writable or a collection, not disabled by the attribute,
        // not identity, and not runtime-only persistence.
        bool editable = (property.CanWrite || collectionReference)
            && (configuration?.Editable ?? true)
            && !identity
            && persistence != ConfigurationPersistence.Runtime;
        return new ConfigurationPropertyMetadata(
            GetKey(property.DeclaringType ?? property.ReflectedType!, property.Name),
            property.Name,
            resolvedDisplayName,
            resolvedDescription,
            source,
            help?.Example,
            help?.Unit,
            help?.DependsOn,
            help?.RequiredWhen,
            help?.ValidationHint,
            help?.Sensitive == true || IsSensitiveName(property.Name),
            defaultValue != null,
            defaultValue?.Value,
            rules,
            allowedValues,
            persistence,
            editable,
            identity,
            configuration?.ReferenceKind);
    }

    /// <summary>
    /// Removes underscores and lowercases before searching for substrings, so API_KEY becomes
    /// "apikey" and matches, and DbConnectionString matches as well.
    /// </summary>
    public static bool IsSensitiveName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        string normalized = name.Replace("_", string.Empty, StringComparison.Ordinal).ToLowerInvariant();
        return normalized.Contains("password", StringComparison.Ordinal)
            || normalized.Contains("secret", StringComparison.Ordinal)
            || normalized.Contains("apikey", StringComparison.Ordinal)
            || normalized.Contains("connectionstring", StringComparison.Ordinal)
            || normalized.Contains("certificatepassword", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only whole names match, ignoring case; CustomerId is not identity here, although the
    /// catalog's RequiresContext treats every name ending in "Id" as context-sensitive.
    /// </summary>
    public static bool IsIdentityName(string? name)
        => string.Equals(name, "Id", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "ProjectId", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "IsDefault", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Maps the data-annotation attributes listed in the switch to a rule kind with optional
    /// minimum, maximum and pattern. Any other attribute keeps its CLR type name as the kind, for
    /// example "EmailAddressAttribute".
    /// </summary>
    private static ConfigurationValidationRule ToValidationRule(ValidationAttribute attribute, string displayName)
    {
        string? message = attribute.ErrorMessage;
        if (string.IsNullOrWhiteSpace(message))
        {
            // An explicit ErrorMessage is used as-is; otherwise the attribute formats its default
            // message, and any exception it throws leaves the message null rather than failing the
            // whole resolve.
            try { message = attribute.FormatErrorMessage(displayName); }
            catch { message = null; }
        }
        return attribute switch
        {
            RequiredAttribute => new ConfigurationValidationRule("required", null, null, null, message),
            RangeAttribute range => new ConfigurationValidationRule("range", range.Minimum, range.Maximum, null, message),
            StringLengthAttribute stringLength => new ConfigurationValidationRule("string-length", stringLength.MinimumLength, stringLength.MaximumLength, null, message),
            MinLengthAttribute minLength => new ConfigurationValidationRule("min-length", minLength.Length, null, null, message),
            MaxLengthAttribute maxLength => new ConfigurationValidationRule("max-length", null, maxLength.Length, null, message),
            RegularExpressionAttribute regex => new ConfigurationValidationRule("regular-expression", null, null, regex.Pattern, message),
            _ => new ConfigurationValidationRule(attribute.GetType().Name, null, null, null, message)
        };
    }

    /// <summary>
    /// Builds one choice per enum member: its name, its value converted to the enum's underlying
    /// integer type, and a label taken from the Description attribute, then Display's description,
    /// then Display's name, or null when none is set.
    /// </summary>
    private static ConfigurationAllowedValue ToAllowedValue(Type enumType, object value)
    {
        string name = value.ToString() ?? string.Empty;
        FieldInfo? field = enumType.GetField(name);
        string? label = FirstNonEmpty(
            field?.GetCustomAttribute<DescriptionAttribute>()?.Description,
            field?.GetCustomAttribute<DisplayAttribute>()?.GetDescription(),
            field?.GetCustomAttribute<DisplayAttribute>()?.GetName());
        Type underlyingType = Enum.GetUnderlyingType(enumType);
        // Converting to the underlying type yields a plain number, for example a byte for a
        // byte-backed enum, instead of the boxed enum value.
        object enumValue = Convert.ChangeType(value, underlyingType, CultureInfo.InvariantCulture);
        return new ConfigurationAllowedValue(name, enumValue, label);
    }

    /// <summary>
    /// Splits on lower-to-upper case changes and on underscores or other non-word characters, then
    /// capitalises each word without lowercasing the rest, so "api_key" becomes "Api Key".
    /// </summary>
    private static string Humanize(string value)
        => string.Join(" ", WordBoundaryPattern.Split(value).Where(word => !string.IsNullOrWhiteSpace(word)).Select(word => word[..1].ToUpperInvariant() + (word.Length > 1 ? word[1..] : string.Empty)));

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when every value is
    /// blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    /// <summary>
    /// Acronyms stay joined because a split happens only after a lowercase letter or digit;
    /// "HTTPPort" remains a single word.
    /// </summary>
    private static readonly Regex WordBoundaryPattern = new("(?<=[a-z0-9])(?=[A-Z])|[_\\W]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}

public static class LegacyConfigurationTooltipCatalog
{
    private const string ToolTipSuffix = "_ToolTip";
    /// <summary>
    /// Generic names such as these exact-match tooltips on many settings pages, so
    /// FindConfidentMatch accepts them only when the declaring type's name picks a single winner.
    /// </summary>
    private static readonly HashSet<string> ContextSensitivePropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ConnectionType", "Enabled", "HostName", "Name", "Password", "PassWord", "Port",
        "ProxyHostName", "ProxyPort", "Timeout", "Type", "UserName", "Value"
    };
    private static readonly Regex WordBoundaryPattern = new("(?<=[a-z0-9])(?=[A-Z])|[_\\W]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The catalog is loaded once, on first use. If the resource file is missing, the empty list is
    /// kept for the rest of the process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<LegacyConfigurationTooltipEntry>> Catalog = new(LoadEntries);
    /// <summary>
    /// Entries are never evicted; each distinct type, property and display-name combination keeps
    /// its fully sorted match list.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<LegacyConfigurationTooltipMatch>> MatchCache = new(StringComparer.Ordinal);

    public static IReadOnlyList<LegacyConfigurationTooltipEntry> Entries => Catalog.Value;

    public static IReadOnlyList<LegacyConfigurationTooltipMatch> FindMatches(
        PropertyInfo property,
        string? displayName = null,
        int maximum = 5)
    {
        ArgumentNullException.ThrowIfNull(property);
        // A non-positive maximum returns an empty result without computing or caching any matches.
        if (maximum <= 0)
            return Array.Empty<LegacyConfigurationTooltipMatch>();
        // A null display name contributes an empty segment, so for example "Ns.SmtpSettings|Port|"
        // is cached separately from a call that passes a display name.
        string cacheKey = $"{property.DeclaringType?.FullName}|{property.Name}|{displayName}";
        // The full list is cached sorted by descending score, with ties broken by ordinal key, and
        // each call only takes its prefix.
        IReadOnlyList<LegacyConfigurationTooltipMatch> ordered = MatchCache.GetOrAdd(
            cacheKey,
            _ => Match(property, displayName)
                .OrderByDescending(match => match.Score)
                .ThenBy(match => match.Key, StringComparer.Ordinal)
                .ToArray());
        return ordered.Take(maximum).ToArray();
    }

    public static LegacyConfigurationTooltipMatch? FindConfidentMatch(
        PropertyInfo property,
        string? displayName = null)
    {
        // Passing int.MaxValue retrieves every cached candidate, not just the top five.
        IReadOnlyList<LegacyConfigurationTooltipMatch> candidates = FindMatches(property, displayName, int.MaxValue);
        // Only exact name or label matches are considered. They are ranked by context tokens
        // first, so a match on the declaring type outranks a higher token score.
        LegacyConfigurationTooltipMatch[] ranked = candidates
            .Where(match => match.ExactPropertyMatch)
            .OrderByDescending(match => match.ContextTokenMatches)
            .ThenByDescending(match => match.Score)
            .ThenBy(match => match.Key, StringComparer.Ordinal)
            .ToArray();
        if (ranked.Length == 0)
            return null;
        LegacyConfigurationTooltipMatch best = ranked[0];
        // Using -1 when there is a single candidate lets that candidate win on any positive
        // context count.
        int secondContextMatches = ranked.Length > 1 ? ranked[1].ContextTokenMatches : -1;
        // First try to resolve using the settings page/type context if a confident winner exists.
        if (best.ContextTokenMatches > 0 && best.ContextTokenMatches > secondContextMatches)
            return best;

        // For context-sensitive properties (Name, Type, Port, Password, etc.) do not accept a
        // generic exact match without a context winner.
        if (RequiresContext(property))
            return null;
        // A single exact match with no context is accepted only for names that RequiresContext did
        // not reject.
        if (ranked.Length == 1)
            return best;

        // If all exact matches share the same text, the candidates are interchangeable — pick the best one.
        if (ranked.All(match => string.Equals(match.Text, best.Text, StringComparison.Ordinal)))
            return best;

        // Several exact matches with differing text and no context winner are ambiguous, so no
        // description is guessed.
        return null;
    }

    /// <summary>
    /// A name needs context when it is in the fixed list, ends with "Id" in any case, or is
    /// sensitive, such as DbPassword.
    /// </summary>
    private static bool RequiresContext(PropertyInfo property)
        => ContextSensitivePropertyNames.Contains(property.Name)
        || property.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase)
        || ConfigurationPropertyMetadataResolver.IsSensitiveName(property.Name);

    /// <summary>
    /// Lazily yields one match per catalog entry that either matches exactly or shares at least one
    /// property token; all other entries are skipped.
    /// </summary>
    private static IEnumerable<LegacyConfigurationTooltipMatch> Match(PropertyInfo property, string? displayName)
    {
        string propertyNormalized = Normalize(property.Name);
        string displayNormalized = Normalize(displayName);
        string[] propertyTokens = SplitWords(property.Name).Concat(SplitWords(displayName))
            .Where(token => token.Length > 1)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Context tokens come from the declaring type's simple name, dropping words of two letters
        // or fewer and the generic words base, settings and profile. SmtpSettings therefore yields
        // just "smtp".
        string[] contextTokens = SplitWords(property.DeclaringType?.Name)
            .Where(token => token.Length > 2 && token is not ("base" or "settings" or "profile"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (LegacyConfigurationTooltipEntry entry in Entries)
        {
            // Every entry key ends with the suffix, because LoadEntries keeps only such keys, so
            // this slice always removes the suffix.
            string entryPropertyKey = entry.Key[..^ToolTipSuffix.Length];
            string entryPropertyNormalized = Normalize(entryPropertyKey);
            string entryLabelNormalized = Normalize(entry.Label);
            // Matching is by suffix, so property Name exact-matches a key like ProxyView_HostName:
            // "proxyviewhostname" ends with "name". That breadth is why generic names need a
            // context winner.
            bool exactProperty = !string.IsNullOrWhiteSpace(propertyNormalized)
                && (entryPropertyNormalized.EndsWith(propertyNormalized, StringComparison.Ordinal)
                    || entryLabelNormalized.Equals(propertyNormalized, StringComparison.Ordinal));
            bool exactDisplay = !string.IsNullOrWhiteSpace(displayNormalized)
                && entryLabelNormalized.Equals(displayNormalized, StringComparison.Ordinal);
            bool exact = exactProperty || exactDisplay;
            int propertyTokenMatches = propertyTokens.Count(token => entry.Tokens.Contains(token, StringComparer.OrdinalIgnoreCase));
            if (!exact && propertyTokenMatches == 0)
                continue;
            int contextTokenMatches = contextTokens.Count(token => entry.Tokens.Contains(token, StringComparer.OrdinalIgnoreCase));
            // Worked example: an exact property match (100) sharing two name tokens (20) and one
            // context token (2) scores 122.
            int score = (exactProperty ? 100 : 0)
                + (exactDisplay ? 80 : 0)
                + (propertyTokenMatches * 10)
                + (contextTokenMatches * 2);
            yield return new LegacyConfigurationTooltipMatch(entry.Key, entry.Text, entry.Label, score, exact)
            {
                PropertyTokenMatches = propertyTokenMatches,
                ContextTokenMatches = contextTokenMatches
            };
        }
    }

    /// <summary>
    /// Reads the data elements of the .resx XML, keeping only those with a non-blank name and
    /// value, then builds one entry per name ending in the tooltip suffix, sorted by ordinal key.
    /// </summary>
    private static IReadOnlyList<LegacyConfigurationTooltipEntry> LoadEntries()
    {
        string? resourcePath = ResolveResourcePath();
        if (string.IsNullOrWhiteSpace(resourcePath) || !File.Exists(resourcePath))
            return Array.Empty<LegacyConfigurationTooltipEntry>();

        XDocument document = XDocument.Load(resourcePath);
        Dictionary<string, string> resources = document.Root?.Elements("data")
            .Select(element => new
            {
                Name = element.Attribute("name")?.Value,
                Value = element.Element("value")?.Value
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.Name) && !string.IsNullOrWhiteSpace(item.Value))
            .ToDictionary(item => item.Name!, item => item.Value!.Trim(), StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);

        return resources
            .Where(item => item.Key.EndsWith(ToolTipSuffix, StringComparison.Ordinal))
            .Select(item => CreateEntry(item.Key, item.Value, resources))
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .ToArray();
    }

    private static LegacyConfigurationTooltipEntry CreateEntry(
        string key,
        string tooltip,
        IReadOnlyDictionary<string, string> resources)
    {
        string propertyKey = key[..^ToolTipSuffix.Length];
        // The label is the resource stored under the key without the suffix, trimmed of a trailing
        // colon, so "Host Name:" becomes "Host Name". Otherwise it is the humanised last
        // underscore-separated segment of that key.
        string label = resources.TryGetValue(propertyKey, out string? propertyLabel)
            ? propertyLabel.Trim().TrimEnd(':').Trim()
            : Humanize(propertyKey.Split('_', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? propertyKey);
        // Tokens merge the key's words and the label's words, dropping single letters and the
        // words view and tooltip.
        string[] tokens = SplitWords(propertyKey)
            .Concat(SplitWords(label))
            .Where(token => token.Length > 1 && token is not "view" and not "tooltip")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new LegacyConfigurationTooltipEntry(key, tooltip.Trim(), label, tokens);
    }

    /// <summary>
    /// Candidates are checked in order: the file beside the application, then the designer
    /// project's resource file under each folder from the base directory up to its root, then the
    /// same walk from the current directory. The first existing path wins.
    /// </summary>
    private static string? ResolveResourcePath()
    {
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "WpfDesignerResources.resx")
        };
        AddSourceCandidates(candidates, AppContext.BaseDirectory);
        AddSourceCandidates(candidates, Directory.GetCurrentDirectory());
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Adds one path per folder level. For example, starting at /app/bin, it checks
    /// /app/bin/src/..., then /app/src/..., then /src/....
    /// </summary>
    private static void AddSourceCandidates(ICollection<string> candidates, string startPath)
    {
        DirectoryInfo? directory = new(startPath);
        while (directory != null)
        {
            candidates.Add(Path.Combine(
                directory.FullName,
                "src",
                "Brateria.Enterprise.Designer",
                "Properties",
                "Resources.resx"));
            directory = directory.Parent;
        }
    }

    /// <summary>
    /// Unlike the resolver's Humanize, this version lowercases words first, so "HostName" becomes
    /// "Host Name" but "URLPath" becomes "Urlpath".
    /// </summary>
    private static string Humanize(string value)
        => string.Join(" ", SplitWords(value).Select(word => word[..1].ToUpperInvariant() + (word.Length > 1 ? word[1..] : string.Empty)));

    /// <summary>
    /// Words are trimmed and lowercased, and blank pieces are dropped; null or blank input gives no
    /// words.
    /// </summary>
    private static IEnumerable<string> SplitWords(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? Array.Empty<string>()
            : WordBoundaryPattern.Split(value).Select(word => word.Trim().ToLowerInvariant()).Where(word => !string.IsNullOrWhiteSpace(word));

    /// <summary>
    /// Joins the lowercased words, so "Host Name:" and "HostName" both normalise to "hostname" and
    /// can be compared ordinally.
    /// </summary>
    private static string Normalize(string? value)
        => string.Concat(SplitWords(value));
}
