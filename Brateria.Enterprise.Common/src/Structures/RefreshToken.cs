using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brateria.Enterprise.Common.Structures;

/// <summary>
/// Represents a refresh token entity in the database.
/// Refresh tokens enable long-lived authentication sessions without requiring
/// users to repeatedly authenticate with external identity providers.
/// </summary>
[Table("RefreshTokens")]
public class RefreshToken
{
    /// <summary>
    /// Primary key for the refresh token entity.
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// The actual refresh token value (stored as plain text for lookup performance).
    /// This is a cryptographically secure random string that uniquely identifies the token.
    /// </summary>
    [Required]
    [MaxLength(500)]
    public string Token { get; set; }

    /// <summary>
    /// The user ID that owns this refresh token.
    /// Format depends on identity provider (e.g., GUID for Entra ID, sub claim for other providers).
    /// </summary>
    [Required]
    [MaxLength(100)]
    public string UserId { get; set; }

    /// <summary>
    /// The email address of the user (for easier lookup and display purposes).
    /// </summary>
    [MaxLength(255)]
    public string Email { get; set; }

    /// <summary>
    /// The tenant ID associated with the user (for multi-tenant scenarios).
    /// </summary>
    [MaxLength(100)]
    public string TenantId { get; set; }

    /// <summary>
    /// The external system ID (e.g., Entra ID tenant ID) used to mint this token.
    /// </summary>
    [MaxLength(100)]
    public string ExternalSystemId { get; set; }

    /// <summary>
    /// The JWT ID (jti) claim corresponding to the access token issued with this refresh token.
    /// Used for refresh-time double-check against the revoked-jti deny list.
    /// </summary>
    [MaxLength(100)]
    public string JwtId { get; set; }

    /// <summary>
    /// OAuth-style scope captured at issuance (e.g. "openid profile api").
    /// </summary>
    [MaxLength(200)]
    public string Scope { get; set; }

    /// <summary>
    /// When this refresh token expires and can no longer be used to obtain new access tokens.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>
    /// Whether this refresh token has been explicitly revoked (e.g., during user logout).
    /// Revoked tokens cannot be used even if they haven't expired.
    /// </summary>
    public bool IsRevoked { get; set; } = false;

    /// <summary>
    /// Timestamp when this refresh token was revoked (null if not revoked).
    /// Useful for audit logging and security analysis.
    /// </summary>
    public DateTime? RevokedAt { get; set; }

    /// <summary>
    /// Timestamp when this refresh token was created.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// IP address from which this refresh token was created (for security monitoring).
    /// </summary>
    [MaxLength(45)] // Supports both IPv4 and IPv6
    public string CreatedFromIp { get; set; }

    /// <summary>
    /// User agent string from the client that requested this refresh token.
    /// </summary>
    [MaxLength(500)]
    public string UserAgent { get; set; }
}
