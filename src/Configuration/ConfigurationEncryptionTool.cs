/*
 * Builds a command-line interface with three subcommands, encrypt, decrypt and generate-key, each
 * bound to a private async handler that leaves the cryptography and key file I/O to
 * ConfigurationEncryption. The encrypt handler loads the key file if it exists and otherwise
 * creates and saves a new one, then encrypts either a single value or the default sensitive keys
 * of a configuration file. Every handler catches exceptions and prints their message instead of
 * throwing. All key file options default to encryption.key in the working directory.
 */
using System;
using System.CommandLine;
using System.IO;
using System.Threading.Tasks;

namespace MQTTBridge.Configuration;

/// <summary>
/// Command-line tool for encrypting and decrypting configuration values
/// </summary>
public static class ConfigurationEncryptionTool
{
    /// <summary>
    /// Create the command-line interface for configuration encryption
    /// </summary>
    /// <returns>Root command with subcommands</returns>
    public static Command CreateCommand()
    {
        var rootCommand = new RootCommand("MQTTBridge Configuration Encryption Tool");

        // Encrypt command
        var encryptCommand = new Command("encrypt", "Encrypt a configuration value or file");
        // Neither --value nor --file is required by the parser; the handler prefers --value when
        // both are given and prints an error when neither is.
        var valueOption = new Option<string>("--value", "Value to encrypt");
        var fileOption = new Option<string>("--file", "Configuration file to encrypt");
        // The default factory means --key-file is never null, which is why the handler's keyFile
        // parameter is non-nullable while the others are nullable.
        var keyFileOption = new Option<string>("--key-file", () => "encryption.key", "Path to encryption key file");
        // Only used for file encryption; without it the input file itself is rewritten.
        var outputOption = new Option<string>("--output", "Output file (for file encryption)");

        encryptCommand.AddOption(valueOption);
        encryptCommand.AddOption(fileOption);
        encryptCommand.AddOption(keyFileOption);
        encryptCommand.AddOption(outputOption);

        // SetHandler binds options by position, so the lambda parameters must stay in the same
        // order as the option list that follows it.
        encryptCommand.SetHandler(async (value, file, keyFile, output) =>
        {
            await HandleEncryptCommand(value, file, keyFile, output);
        }, valueOption, fileOption, keyFileOption, outputOption);

        // Decrypt command
        var decryptCommand = new Command("decrypt", "Decrypt a configuration value");
        // Unlike encrypt, --value is required here, so the parser rejects the command before the
        // handler runs when it is missing.
        var encryptedValueOption = new Option<string>("--value", "Encrypted value to decrypt") { IsRequired = true };
        var decryptKeyFileOption = new Option<string>("--key-file", () => "encryption.key", "Path to encryption key file");

        decryptCommand.AddOption(encryptedValueOption);
        decryptCommand.AddOption(decryptKeyFileOption);

        decryptCommand.SetHandler(async (encryptedValue, keyFile) =>
        {
            await HandleDecryptCommand(encryptedValue, keyFile);
        }, encryptedValueOption, decryptKeyFileOption);

        // Generate key command
        var generateKeyCommand = new Command("generate-key", "Generate a new encryption key");
        // Uses the same default file name as the encrypt and decrypt --key-file options, so a key
        // generated with no arguments is found by both.
        var keyOutputOption = new Option<string>("--output", () => "encryption.key", "Output file for the encryption key");

        generateKeyCommand.AddOption(keyOutputOption);

        generateKeyCommand.SetHandler(async (output) =>
        {
            await HandleGenerateKeyCommand(output);
        }, keyOutputOption);

        rootCommand.AddCommand(encryptCommand);
        rootCommand.AddCommand(decryptCommand);
        rootCommand.AddCommand(generateKeyCommand);

        return rootCommand;
    }

    private static async Task HandleEncryptCommand(string? value, string? file, string keyFile, string? output)
    {
        try
        {
            byte[] encryptionKey;

            // Load or generate encryption key
            if (File.Exists(keyFile))
            {
                // An existing key is reused; otherwise the first encrypt run creates the key file
                // that later decrypt runs will need.
                encryptionKey = await ConfigurationEncryption.LoadEncryptionKeyAsync(keyFile);
                Console.WriteLine($"Using existing encryption key from: {keyFile}");
            }
            else
            {
                encryptionKey = ConfigurationEncryption.GenerateEncryptionKey();
                // The new key is saved before anything is encrypted, so if saving throws, no
                // ciphertext is printed or written.
                await ConfigurationEncryption.SaveEncryptionKeyAsync(encryptionKey, keyFile);
                Console.WriteLine($"Generated new encryption key: {keyFile}");
            }

            // An empty string counts as absent; with both options given, only the value is
            // encrypted and --file is ignored.
            if (!string.IsNullOrEmpty(value))
            {
                // Encrypt single value
                var encryptedValue = ConfigurationEncryption.EncryptValue(value, encryptionKey);
                Console.WriteLine($"Encrypted value: {encryptedValue}");
            }
            else if (!string.IsNullOrEmpty(file))
            {
                if (!File.Exists(file))
                {
                    Console.WriteLine($"Error: Configuration file not found: {file}");
                    return;
                }

                // Example: --file appsettings.json with no --output writes the encrypted result
                // back into appsettings.json.
                var outputFile = output ?? file;
                // The key list always comes from the default set; no option changes it, and the
                // same list is echoed after success.
                var sensitiveKeys = ConfigurationEncryption.GetDefaultSensitiveKeys();

                // Encrypt configuration file
                await ConfigurationEncryption.EncryptConfigurationFileAsync(
                    file,
                    outputFile,
                    sensitiveKeys,
                    encryptionKey);

                Console.WriteLine($"Configuration file encrypted: {outputFile}");
                Console.WriteLine($"Sensitive keys encrypted: {string.Join(", ", sensitiveKeys)}");
            }
            else
            {
                Console.WriteLine("Error: Either --value or --file must be specified");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Unlike encrypt, a missing key file is an error here, since a freshly generated key could not
    /// decrypt existing values.
    /// </summary>
    private static async Task HandleDecryptCommand(string encryptedValue, string keyFile)
    {
        try
        {
            if (!File.Exists(keyFile))
            {
                Console.WriteLine($"Error: Encryption key file not found: {keyFile}");
                return;
            }

            var encryptionKey = await ConfigurationEncryption.LoadEncryptionKeyAsync(keyFile);
            var decryptedValue = ConfigurationEncryption.DecryptValue(encryptedValue, encryptionKey);

            Console.WriteLine($"Decrypted value: {decryptedValue}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: {ex.Message}");
        }
    }

    private static async Task HandleGenerateKeyCommand(string output)
    {
        try
        {
            // Replacing the key file discards the old key, so values encrypted with it could no
            // longer be decrypted from that file; hence the prompt.
            if (File.Exists(output))
            {
                Console.Write($"Encryption key file already exists: {output}. Overwrite? (y/N): ");
                var response = Console.ReadLine();
                // Only y or Y confirms; empty input, any other text, or null from ReadLine at end
                // of input cancels.
                if (!string.Equals(response, "y", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Operation cancelled.");
                    return;
                }
            }

            var encryptionKey = ConfigurationEncryption.GenerateEncryptionKey();
            await ConfigurationEncryption.SaveEncryptionKeyAsync(encryptionKey, output);

            Console.WriteLine($"Generated new encryption key: {output}");
            Console.WriteLine("Keep this file secure and back it up - you'll need it to decrypt your configuration values.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: {ex.Message}");
        }
    }
}
