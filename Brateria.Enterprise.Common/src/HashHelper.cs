/*
 * Computes the SHA-256 digest of a file's bytes by streaming it through IncrementalHash in
 * 81920-byte chunks, either synchronously or asynchronously. Digests are rendered as lowercase
 * hex, and ComputeSha256String chains the synchronous hash with BytesToString.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Brateria.Enterprise.Common
{
    public static class HashHelper
    {
        public static byte[] ComputeSha256(string filePath)
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var stream = File.OpenRead(filePath);
            var buffer = new byte[81920]; // 80 KB buffer
            int bytesRead;
            // Only the bytesRead prefix is hashed, because the final read can be short: a
            // 200000-byte file is read as 81920, 81920 and 36160 bytes.
            while ((bytesRead = stream.Read(buffer)) > 0)
            {
                hasher.AppendData(buffer.AsSpan(0, bytesRead));
            }
            return hasher.GetHashAndReset();
        }

        public static async Task<byte[]> ComputeSha256Async(string filePath, CancellationToken cancellationToken = default)
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var stream = File.OpenRead(filePath);
            await using (stream.ConfigureAwait(false))
            {
                var buffer = new byte[81920]; // 80 KB buffer
                int bytesRead;
                // A cancelled token surfaces from ReadAsync as an OperationCanceledException, so
                // no partial hash is returned.
                while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    hasher.AppendData(buffer.AsSpan(0, bytesRead));
                }
                return hasher.GetHashAndReset();
            }
        }

        public static string BytesToString(byte[] bytes)
        {
            // Each byte becomes two lowercase hex digits (0x0A gives "0a"). A 32-byte digest
            // therefore yields 64 characters, and an empty array yields an empty string.
            string hexString = "";

            foreach (byte b in bytes)
            {
                hexString += b.ToString("x2"); // Format as 2-digit hexadecimal
            }

            return hexString;
        }

        /// <summary>
        /// The extension's target is a path: the file it names is hashed, not the string itself.
        /// </summary>
        public static string ComputeSha256String(this string filePath)
        {
            var hashBytes = ComputeSha256(filePath);
            return BytesToString(hashBytes);
        }
    }
}
