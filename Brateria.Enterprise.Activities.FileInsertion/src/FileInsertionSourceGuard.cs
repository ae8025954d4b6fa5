/*
 * Decides whether a local file path may be used as a file insertion source, using limits read from
 * the FileInsertion section of a JSON settings file in the application base directory.
 * FileInsertionSourceGuardOptions loads those settings in any letter case and accepts string-typed
 * values. It falls back to built-in defaults when the file, its text or the section is missing.
 * FileInsertionSourceGuard normalizes the configured local and UNC roots once in its constructor.
 * It then checks each source: file URIs and device-prefixed paths are refused, extraction-field
 * paths get stricter rules, and paths must sit under the roots and pass existence, extension and
 * size checks before the normalized path is returned.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Activities.FileInsertion;

/// <summary>
/// Values come from init or from Read; a new instance leaves extraction-field paths disabled and no
/// roots configured.
/// </summary>
public sealed class FileInsertionSourceGuardOptions
{
    internal const string ConfigurationFileName = "brateria.appsettings.json";

    internal const string ConfigurationSectionName = "FileInsertion";
    /// <summary>
    /// Read uses these when a key is absent or unusable, and the property initializers repeat the
    /// same values; 104857600 is 100 × 1024 × 1024.
    /// </summary>
    private const int DefaultMaxFilesFromExtractionField = 50;
    private const long DefaultMaxLocalFileBytes = 104857600L;


    /// <summary>
    /// Hand-edited settings may carry trailing commas and comments, but other malformed JSON still
    /// makes JsonDocument.Parse throw.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new JsonDocumentOptions
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip
    };

    public bool AllowLocalPathsFromExtractionFields { get; init; }

    public string[] AllowedLocalRoots { get; init; } = Array.Empty<string>();

    public string[] AllowedUncRoots { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Zero or a negative value turns the count limit off, because
    /// ValidateExtractionFieldSourceCount only checks positive limits; MaxLocalFileBytes behaves
    /// the same way in ValidateLocalFileSize.
    /// </summary>
    public int MaxFilesFromExtractionField { get; init; } = 50;

    public long MaxLocalFileBytes { get; init; } = 104857600L;


    public static FileInsertionSourceGuardOptions Load()
    {
        return Load(AppContext.BaseDirectory);
    }

    /// <summary>
    /// A missing file yields the defaults, while read errors from File.ReadAllText propagate.
    /// </summary>
    internal static FileInsertionSourceGuardOptions Load(string basePath)
    {
        string path = Path.Combine(basePath, "brateria.appsettings.json");
        if (!File.Exists(path))
        {
            return new FileInsertionSourceGuardOptions();
        }

        return Read(File.ReadAllText(path));
    }

    internal static FileInsertionSourceGuardOptions Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new FileInsertionSourceGuardOptions();
        }

        using JsonDocument document = JsonDocument.Parse(json, JsonOptions);
        // The section name matches in any letter case, and a root that is not a JSON object also
        // yields defaults.
        if (!TryGetProperty(document.RootElement, ConfigurationSectionName, out JsonElement section))
        {
            return new FileInsertionSourceGuardOptions();
        }

        return new FileInsertionSourceGuardOptions
        {
            AllowLocalPathsFromExtractionFields = ReadBoolean(
                section,
                "AllowLocalPathsFromExtractionFields",
                defaultValue: false),
            AllowedLocalRoots = ReadStringArray(section, "AllowedLocalRoots"),
            AllowedUncRoots = ReadStringArray(section, "AllowedUncRoots"),
            MaxFilesFromExtractionField = ReadInteger(
                section,
                "MaxFilesFromExtractionField",
                DefaultMaxFilesFromExtractionField),
            MaxLocalFileBytes = ReadLong(
                section,
                "MaxLocalFileBytes",
                DefaultMaxLocalFileBytes)
        };
    }

    /// <summary>
    /// Accepts JSON true or false, or a string that bool.TryParse understands such as "True";
    /// numbers, null or unparsable strings give the default.
    /// </summary>
    private static bool ReadBoolean(JsonElement section, string propertyName, bool defaultValue)
    {
        if (!TryGetProperty(section, propertyName, out JsonElement property))
        {
            return defaultValue;
        }

        return property.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(property.GetString(), out bool value) ? value : defaultValue,
            _ => defaultValue,
        };
    }

    private static int ReadInteger(JsonElement section, string propertyName, int defaultValue)
    {
        if (!TryGetProperty(section, propertyName, out JsonElement property))
        {
            return defaultValue;
        }

        // TryGetInt32 fails for fractions and out-of-range numbers, so 3.5 or 3000000000 leave the
        // default; a string such as "75" is also accepted.
        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out int numberValue))
        {
            return numberValue;
        }

        if (property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), out int stringValue))
        {
            return stringValue;
        }

        return defaultValue;
    }

    /// <summary>
    /// Same rules as ReadInteger but with 64-bit values, so sizes above int.MaxValue are kept.
    /// </summary>
    private static long ReadLong(JsonElement section, string propertyName, long defaultValue)
    {
        if (!TryGetProperty(section, propertyName, out JsonElement property))
        {
            return defaultValue;
        }

        if (property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out long numberValue))
        {
            return numberValue;
        }

        if (property.ValueKind == JsonValueKind.String && long.TryParse(property.GetString(), out long stringValue))
        {
            return stringValue;
        }

        return defaultValue;
    }

    private static string[] ReadStringArray(JsonElement section, string propertyName)
    {
        if (!TryGetProperty(section, propertyName, out JsonElement property))
        {
            return Array.Empty<string>();
        }

        // A single string counts as a one-item list, so "/in" and ["/in"] load the same.
        if (property.ValueKind == JsonValueKind.String)
        {
            string value = property.GetString();
            return string.IsNullOrWhiteSpace(value) ? Array.Empty<string>() : new[] { value };
        }

        if (property.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        // Non-string items and blank strings are dropped, so ["/in", 5, " "] loads as ["/in"].
        return property.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
    }

    /// <summary>
    /// Lookup ignores case, and when names repeat with different case the first in document order
    /// wins.
    /// </summary>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement property)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            property = default;
            return false;
        }

        foreach (JsonProperty candidate in element.EnumerateObject())
        {
            if (string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                property = candidate.Value;
                return true;
            }
        }

        property = default;
        return false;
    }
}

internal sealed class FileInsertionSourceGuard
{
    private readonly FileInsertionSourceGuardOptions _options;
    private readonly string[] _allowedRoots;
    /// <summary>
    /// Windows compares paths in any case and other systems compare them exactly; this choice
    /// drives both root deduplication and the prefix test.
    /// </summary>
    private readonly StringComparison _pathComparison = (OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal);

    /// <summary>
    /// Null options mean defaults. A root that is a file URI, device-prefixed or not fully
    /// qualified makes this constructor throw. Roots that normalize alike collapse to one, e.g.
    /// C:\Data\ and c:\data on Windows.
    /// </summary>
    public FileInsertionSourceGuard(FileInsertionSourceGuardOptions options)
    {
        _options = options ?? new FileInsertionSourceGuardOptions();
        _allowedRoots = _options.AllowedLocalRoots
            .Concat(_options.AllowedUncRoots)
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(NormalizeConfiguredRoot)
            .Distinct(_pathComparison == StringComparison.OrdinalIgnoreCase
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal)
            .ToArray();
    }

    public bool HasConfiguredRoots => _allowedRoots.Length > 0;

    public void ValidateExtractionFieldSourceCount(int sourceCount)
    {
        // A count equal to the limit passes, so with the default of 50, 51 sources throw.
        if (_options.MaxFilesFromExtractionField > 0 && sourceCount > _options.MaxFilesFromExtractionField)
        {
            throw new InvalidOperationException(
                $"FileInsertion extraction field contains {sourceCount} file sources, exceeding the configured maximum of {_options.MaxFilesFromExtractionField}.");
        }
    }

    /// <summary>
    /// Returns the normalized full path for later steps. Checks run in order: blank, file URI,
    /// device prefix, kind rules and roots, then existence, extension and size, so a path outside
    /// the roots is refused before the file system is probed.
    /// </summary>
    public string ValidateLocalSource(string source, FileInsertionSourceKind sourceKind)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new InvalidOperationException("FileInsertion local source path is empty.");
        }

        if (IsFileUri(source))
        {
            throw new InvalidOperationException("FileInsertion local source paths must be filesystem paths, not file:// URIs.");
        }

        if (HasExtendedPathPrefix(source))
        {
            throw new InvalidOperationException("FileInsertion local source paths with extended device prefixes are not allowed.");
        }

        // Extraction-field values must carry their own root: C:\in\a.pdf passes, while in\a.pdf or
        // C:a.pdf depend on the current directory and are refused.
        if (sourceKind == FileInsertionSourceKind.ExtractionField && !Path.IsPathFullyQualified(source))
        {
            throw new InvalidOperationException("FileInsertion local source paths from extraction fields must be fully qualified.");
        }

        string fullPath = NormalizePath(source);
        // Extraction-field paths need both the enable flag and at least one root. Other kinds are
        // confined only when roots exist and may be relative, resolved against the current
        // directory.
        if (sourceKind == FileInsertionSourceKind.ExtractionField)
        {
            if (!_options.AllowLocalPathsFromExtractionFields)
            {
                throw new InvalidOperationException(
                    "Local FileInsertion paths from extraction fields are disabled. Use HTTP(S) sources or enable FileInsertion:AllowLocalPathsFromExtractionFields with FileInsertion:AllowedLocalRoots or FileInsertion:AllowedUncRoots.");
            }

            if (!HasConfiguredRoots)
            {
                throw new InvalidOperationException(
                    "Local FileInsertion paths from extraction fields require FileInsertion:AllowedLocalRoots or FileInsertion:AllowedUncRoots.");
            }

            EnsureUnderConfiguredRoot(fullPath);
        }
        else if (HasConfiguredRoots)
        {
            EnsureUnderConfiguredRoot(fullPath);
        }

        // Directories fail here too, since File.Exists is false for them; the message carries only
        // the file name.
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("FileInsertion local source file was not found.", Path.GetFileName(fullPath));
        }

        ValidateSupportedFileExtension(fullPath);
        ValidateLocalFileSize(fullPath);
        return fullPath;
    }

    /// <summary>
    /// A size equal to the limit is allowed, and FileInfo.Length throws FileNotFoundException if
    /// the file has gone.
    /// </summary>
    public void ValidateLocalFileSize(string filePath)
    {
        if (_options.MaxLocalFileBytes <= 0)
        {
            return;
        }

        FileInfo fileInfo = new FileInfo(filePath);
        if (fileInfo.Length > _options.MaxLocalFileBytes)
        {
            throw new InvalidOperationException(
                $"FileInsertion local source '{Path.GetFileName(filePath)}' exceeds the configured maximum size of {_options.MaxLocalFileBytes} bytes.");
        }
    }

    private void EnsureUnderConfiguredRoot(string normalizedSource)
    {
        if (_allowedRoots.Any(root => IsSameOrChildPath(normalizedSource, root)))
        {
            return;
        }

        throw new InvalidOperationException(
            $"FileInsertion local source '{Path.GetFileName(normalizedSource)}' is outside the configured allowed roots.");
    }

    /// <summary>
    /// A separator is appended so that root C:\data matches C:\data\x.pdf but not
    /// C:\database\x.pdf. A drive root such as C:\ already ends with one and is used as is.
    /// </summary>
    private bool IsSameOrChildPath(string candidate, string root)
    {
        if (string.Equals(candidate, root, _pathComparison))
        {
            return true;
        }

        string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

        return candidate.StartsWith(rootWithSeparator, _pathComparison);
    }

    private static void ValidateSupportedFileExtension(string filePath)
    {
        // Only the last extension counts: archive.tar.gz gives gz, and report.PDF gives PDF.
        string extension = Path.GetExtension(filePath).TrimStart('.');
        if (string.IsNullOrWhiteSpace(extension))
        {
            throw new InvalidOperationException(
                $"FileInsertion local source '{Path.GetFileName(filePath)}' does not have an allowed file extension.");
        }

        // The extension is accepted, in any case, when it equals a value EnumHelper lists for
        // SupportedFileFormats or a Value in the pairs it returns for ZipFileFormats.
        if (EnumHelper.GetAllValues<SupportedFileFormats>().Any(format => format.Equals(extension, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        if (EnumHelper.GetAllValuesAndDescriptions<ZipFileFormats>().Any(format => format.Value.Equals(extension, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        throw new InvalidOperationException(
            $"FileInsertion local source '{Path.GetFileName(filePath)}' has an unsupported file extension.");
    }

    /// <summary>
    /// Applies the same refusals as ValidateLocalSource, but demands a fully qualified root every
    /// time.
    /// </summary>
    private static string NormalizeConfiguredRoot(string root)
    {
        if (IsFileUri(root))
        {
            throw new InvalidOperationException("FileInsertion allowed roots must be filesystem paths, not file:// URIs.");
        }

        if (HasExtendedPathPrefix(root))
        {
            throw new InvalidOperationException("FileInsertion allowed roots with extended device prefixes are not allowed.");
        }

        if (!Path.IsPathFullyQualified(root))
        {
            throw new InvalidOperationException($"FileInsertion allowed root '{root}' must be fully qualified.");
        }

        return NormalizePath(root);
    }

    private static string NormalizePath(string path)
    {
        // GetFullPath resolves dot segments, so C:\data\..\in\ becomes C:\in once the trailing
        // separator is trimmed below.
        string fullPath = Path.GetFullPath(path.Trim());
        string pathRoot = Path.GetPathRoot(fullPath);
        // A bare volume root such as C:\ or / keeps its separator, because trimming it would leave
        // C: or an empty string.
        if (!string.IsNullOrEmpty(pathRoot) && string.Equals(fullPath, pathRoot, StringComparison.OrdinalIgnoreCase))
        {
            return fullPath;
        }

        return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool IsFileUri(string value)
    {
        // Uri.UriSchemeFile is "file", so any text beginning with file: in any case is refused,
        // even without slashes.
        return value.TrimStart().StartsWith(Uri.UriSchemeFile + ":", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasExtendedPathPrefix(string value)
    {
        string trimmed = value.Trim();
        // Whitespace is trimmed first, so a padded \\?\ or \\.\ path is still caught.
        return trimmed.StartsWith(@"\\?\", StringComparison.Ordinal) ||
               trimmed.StartsWith(@"\\.\", StringComparison.Ordinal);
    }
}
