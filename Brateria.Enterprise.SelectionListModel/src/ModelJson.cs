using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Brateria.Enterprise.SelectionListModel;

/// <summary>
/// The one JSON and hash convention of model, dataset and builder files: camelCase names read
/// case-insensitively, indented output, and lowercase hexadecimal SHA-256.
/// </summary>
public static class ModelJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Text is hashed as UTF-8 without a byte order mark.
    /// </summary>
    public static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// An empty or "null" file throws instead of returning null.
    /// </summary>
    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options) ?? throw new InvalidDataException("Empty JSON file: " + path);

    public static void Write<T>(string path, T value) =>
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, Options));
}
