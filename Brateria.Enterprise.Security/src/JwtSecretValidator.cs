/*
 * Rejects an HMAC signing secret that is blank or shorter than 32 UTF-8 bytes, throwing an error
 * that names the configuration key.
 */
namespace Brateria.Enterprise.Security;

public static class JwtSecretValidator
{
    public const int MinimumHmacSecretBytes = 32;

    public static void ValidateHmacSecret(string secret, string configurationKey)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException($"{configurationKey} is required.");
        }

        // This counts encoded bytes, not characters: sixteen copies of "é" give 32 bytes and pass,
        // while 31 ASCII characters fail.
        var byteCount = System.Text.Encoding.UTF8.GetByteCount(secret);
        if (byteCount < MinimumHmacSecretBytes)
        {
            throw new InvalidOperationException(
                $"{configurationKey} must contain at least {MinimumHmacSecretBytes} bytes of entropy.");
        }
    }
}
