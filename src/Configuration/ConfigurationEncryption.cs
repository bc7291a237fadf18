/*
 * Key files are written as base64 and read back only if they decode to exactly 32 bytes.
 * EncryptValue and DecryptValue turn a single string into and out of the prefixed form with that
 * key. EncryptConfigurationFileAsync walks a JSON settings file and passes each matching value to
 * EncryptValue.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MQTTBridge.Configuration;

/// <summary>
/// AES-GCM encryption of configuration values with a 256-bit key kept in a key file. An encrypted
/// value is the prefix followed by base64 of nonce, tag and cipher text; each value gets its own
/// nonce.
/// </summary>
public static class ConfigurationEncryption
{
    /// <summary>
    /// The configuration manager's decrypting walk and EncryptNode both use this ordinal prefix to
    /// tell an encrypted value from plain text.
    /// </summary>
    public const string EncryptedValuePrefix = "ENC:";
    /// <summary>
    /// In the decoded value the nonce takes bytes 0–11, the tag bytes 12–27, and the cipher text
    /// everything from byte 28 on.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] GenerateEncryptionKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The key file holds the key as base64 text.
    /// </summary>
    public static async Task SaveEncryptionKeyAsync(byte[] key, string keyFile)
    {
        // GetFullPath makes a bare file name resolve to the working directory, so the directory is
        // never empty for a relative path.
        var directory = Path.GetDirectoryName(Path.GetFullPath(keyFile));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(keyFile, Convert.ToBase64String(key));
    }

    public static async Task<byte[]> LoadEncryptionKeyAsync(string keyFile)
    {
        var text = await File.ReadAllTextAsync(keyFile);
        try
        {
            // Trim drops a trailing newline left by an editor; a value that decodes to any other
            // length, such as 16 bytes, gets the same exception as text that is not base64.
            var key = Convert.FromBase64String(text.Trim());
            if (key.Length == 32) return key;
        }
        catch (FormatException) { }
        throw new InvalidDataException($"Encryption key file is not a valid 256-bit key: {keyFile}");
    }

    public static string EncryptValue(string plainText, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(plainText);
        // AES-GCM cipher text is as long as the plain text, so "abc" (3 bytes) needs 31 bytes,
        // which is 44 base64 characters and 48 with the prefix.
        var result = new byte[NonceSize + TagSize + plain.Length];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
        // The nonce is copied in after encryption, into the 12 bytes that Encrypt leaves
        // untouched.
        nonce.CopyTo(result, 0);
        return EncryptedValuePrefix + Convert.ToBase64String(result);
    }

    public static string DecryptValue(string encryptedValue, byte[] key)
    {
        if (!encryptedValue.StartsWith(EncryptedValuePrefix, StringComparison.Ordinal))
            throw new FormatException($"Value is not encrypted (it does not start with '{EncryptedValuePrefix}')");
        try
        {
            var data = Convert.FromBase64String(encryptedValue[EncryptedValuePrefix.Length..]);
            // Data shorter than 28 bytes gives a negative array size, whose exception is caught
            // below.
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(key, TagSize);
            // A wrong key or any changed byte fails the tag check here.
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or OverflowException or ArgumentException)
        {
            throw new CryptographicException("Value cannot be decrypted: the encryption key does not match or the value is damaged", ex);
        }
    }

    /// <summary>
    /// The secret settings that the configuration classes hold.
    /// </summary>
    public static string[] GetDefaultSensitiveKeys() => new[] { "ConnectionString", "Password", "CertificatePassword" };

    /// <summary>
    /// Encrypts every string value whose property name is a sensitive key, at any depth, leaving
    /// values that are already encrypted, and writes the result indented to outputFile.
    /// </summary>
    public static async Task EncryptConfigurationFileAsync(string inputFile, string outputFile, IEnumerable<string> sensitiveKeys, byte[] key)
    {
        var root = JsonNode.Parse(await File.ReadAllTextAsync(inputFile),
            documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        // Names are matched ignoring case, so "password" is treated like "Password".
        var keys = new HashSet<string>(sensitiveKeys, StringComparer.OrdinalIgnoreCase);
        EncryptNode(root, keys, key);
        // The relaxed encoder writes the '+' of base64 as it is, not as an escape.
        await File.WriteAllTextAsync(outputFile, root?.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    private static void EncryptNode(JsonNode? node, HashSet<string> keys, byte[] key)
    {
        if (node is JsonArray array)
        {
            foreach (var item in array) EncryptNode(item, keys, key);
        }
        else if (node is JsonObject obj)
        {
            // The entries are copied to a list first because values are replaced while the object
            // is being enumerated.
            foreach (var (name, value) in obj.ToList())
            {
                // Values that already carry the prefix are left alone, so running the file through
                // twice does not encrypt a value a second time.
                if (keys.Contains(name) && value is JsonValue v && v.TryGetValue<string>(out var text)
                    && !text.StartsWith(EncryptedValuePrefix, StringComparison.Ordinal))
                    obj[name] = EncryptValue(text, key);
                else
                    EncryptNode(value, keys, key);
            }
        }
    }
}
