/*
 * Builds the authorization header value for ZGW requests from the Authentication section of the
 * bound configuration. The configured type chooses between a newly signed HS256 JWT and a static
 * API key, and both come back with a "Bearer " prefix. The configuration is read once in the
 * constructor. Each JWT request mints a new token with its own jti and a 60-minute lifetime. The
 * audit getters return the configured values as they are, and an unsupported type or missing
 * credentials throw rather than yield a header.
 */
using Microsoft.Extensions.Options;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Brateria.Enterprise.CommonGround.Configuration;

namespace Brateria.Enterprise.CommonGround.Authentication;

/// <summary>
/// Service for handling ZGW API authentication
/// </summary>
public class ZgwAuthenticationService : IZgwAuthenticationService
{
    /// <summary>
    /// Taken from options.Value once at construction; the service does not read the options again
    /// afterwards.
    /// </summary>
    private readonly ZgwAuthenticationConfiguration _config;
    private readonly JwtSecurityTokenHandler _tokenHandler;

    public ZgwAuthenticationService(IOptions<ZgwConfiguration> options)
    {
        _config = options.Value.Authentication;
        _tokenHandler = new JwtSecurityTokenHandler();
    }

    /// <summary>
    /// Generate JWT token for ZGW API authentication
    /// </summary>
    public async Task<string> GetAuthenticationHeaderAsync()
    {
        // Exceptions from either helper reach the caller unchanged. The default arm catches enum
        // values cast outside JWT and ApiKey.
        return _config.Type switch
        {
            ZgwAuthenticationType.JWT => await GenerateJwtTokenAsync(),
            ZgwAuthenticationType.ApiKey => GetApiKeyHeader(),
            _ => throw new NotSupportedException($"Authentication type {_config.Type} is not supported")
        };
    }

    /// <summary>
    /// Get user representation for audit headers
    /// </summary>
    public string GetUserRepresentation()
    {
        return _config.UserRepresentation;
    }

    /// <summary>
    /// Get application ID for audit headers
    /// </summary>
    public string GetApplicationId()
    {
        return _config.ApplicationId;
    }

    private Task<string> GenerateJwtTokenAsync()
    {
        // Checked up front because ClientId fills iss, sub and the issuer, and Secret becomes the
        // HMAC signing key.
        if (string.IsNullOrEmpty(_config.ClientId) || string.IsNullOrEmpty(_config.Secret))
        {
            throw new InvalidOperationException("ClientId and Secret are required for JWT authentication");
        }

        // A single timestamp feeds iat, exp, notBefore and expires so they agree; exp is always
        // iat plus 3600 seconds.
        var now = DateTime.UtcNow;
        var claims = new[]
        {
            new Claim("iss", _config.ClientId),
            new Claim("sub", _config.ClientId),
            new Claim("aud", "zgw-apis"),
            new Claim("iat", ((DateTimeOffset)now).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            new Claim("exp", ((DateTimeOffset)now.AddMinutes(60)).ToUnixTimeSeconds().ToString(), ClaimValueTypes.Integer64),
            new Claim("jti", Guid.NewGuid().ToString())
        };

        // Add optional claims if configured
        if (!string.IsNullOrEmpty(_config.UserRepresentation))
        {
            // Append plus ToArray yields a new array, and each optional claim is added only when
            // its setting is non-empty. ApplicationId is sent under the claim name user_id.
            claims = claims.Append(new Claim("user_representation", _config.UserRepresentation)).ToArray();
        }

        if (!string.IsNullOrEmpty(_config.ApplicationId))
        {
            claims = claims.Append(new Claim("user_id", _config.ApplicationId)).ToArray();
        }

        // The UTF-8 bytes of Secret are the symmetric key for HMAC-SHA256.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config.Secret));
        var signingCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var token = new JwtSecurityToken(
            issuer: _config.ClientId,
            audience: "zgw-apis",
            claims: claims,
            notBefore: now,
            expires: now.AddMinutes(60),
            signingCredentials: signingCredentials
        );

        var tokenString = _tokenHandler.WriteToken(token);
        // Nothing here awaits, so the task is already completed when returned.
        return Task.FromResult($"Bearer {tokenString}");
    }

    private string GetApiKeyHeader()
    {
        if (string.IsNullOrEmpty(_config.ApiKey))
        {
            throw new InvalidOperationException("ApiKey is required for API Key authentication");
        }

        // The prefix test is case-sensitive: "abc" becomes "Bearer abc", "Bearer abc" is kept, and
        // "bearer abc" becomes "Bearer bearer abc".
        return _config.ApiKey.StartsWith("Bearer ") ? _config.ApiKey : $"Bearer {_config.ApiKey}";
    }
}
