/*
 * Copies selected fields from a provider's user-info JSON into claims on an identity. Each claim
 * kind is looked up by an optional dotted path that defaults to the claim type, matching property
 * names exactly first, then case-insensitively. Only scalar values become claims, and a claim with
 * the same type and value is never added twice.
 */
using Brateria.Enterprise.Portal.AuthenticationOptions;
using System.Security.Claims;
using System.Text.Json;

namespace Brateria.Enterprise.Portal.Extensions;

internal static class OAuthUserInfoClaimsMapper
{
    public static void MapClaims(ClaimsIdentity identity, OAuthOptions options, JsonElement userInfo)
    {
        if (identity == null)
        {
            return;
        }

        AddClaim(identity, options.UserIdentifierClaim, options.UserIdentifierJsonPath, userInfo);
        AddClaim(identity, options.UserNameClaim, options.UserNameJsonPath, userInfo);
        AddClaim(identity, options.UserEmailClaim, options.UserEmailJsonPath, userInfo);
        AddClaim(identity, options.TenantIdClaim, options.TenantIdJsonPath, userInfo);
        // Only groups expand an array into one claim per element; for the other kinds an array
        // yields no claim.
        AddClaim(identity, options.UserGroupsClaim, options.UserGroupsJsonPath, userInfo, allowMultiple: true);
    }

    private static void AddClaim(
        ClaimsIdentity identity,
        string? claimType,
        string? jsonPath,
        JsonElement userInfo,
        bool allowMultiple = false)
    {
        // An unset claim type disables that mapping entirely.
        if (string.IsNullOrWhiteSpace(claimType))
        {
            return;
        }

        // Without a path the claim type doubles as the JSON key, so claim type email reads
        // userInfo.email.
        var sourcePath = string.IsNullOrWhiteSpace(jsonPath) ? claimType : jsonPath;
        if (!TryGetJsonElement(userInfo, sourcePath, out var value))
        {
            return;
        }

        if (allowMultiple && value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                AddJsonValue(identity, claimType, item);
            }
            return;
        }

        AddJsonValue(identity, claimType, value);
    }

    private static void AddJsonValue(ClaimsIdentity identity, string claimType, JsonElement element)
    {
        // Numbers keep their raw JSON text, so 1.50 stays "1.50" rather than being normalized;
        // objects, arrays and null produce no claim.
        var text = element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => null
        };

        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!identity.HasClaim(claimType, text))
        {
            identity.AddClaim(new Claim(claimType, text));
        }
    }

    internal static bool TryGetJsonElement(JsonElement root, string path, out JsonElement value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalizedPath = path.Trim();
        // A leading "$." is dropped, so "$.profile.mail" walks profile then mail; empty segments
        // from doubled dots are ignored.
        if (normalizedPath.StartsWith("$."))
        {
            normalizedPath = normalizedPath[2..];
        }

        var current = root;
        foreach (var segment in normalizedPath.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Descent stops with false as soon as a non-object is met, so array indexing is not
            // supported.
            if (current.ValueKind != JsonValueKind.Object || !TryGetProperty(current, segment, out current))
            {
                return false;
            }
        }

        value = current;
        return true;
    }

    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.TryGetProperty(propertyName, out value))
        {
            return true;
        }

        // The fallback scan returns the first case-insensitive match in document order.
        foreach (var property in element.EnumerateObject())
        {
            if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
