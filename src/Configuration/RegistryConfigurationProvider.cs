#pragma warning disable CA1416 // Platform compatibility - Windows-only code

using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace MQTTBridge.Configuration;

/// <summary>
/// Configuration provider that reads configuration values from Windows Registry
/// </summary>
[SupportedOSPlatform("windows")]
public class RegistryConfigurationProvider : ConfigurationProvider
{
    private readonly string _registryPath;

    public RegistryConfigurationProvider(string registryPath)
    {
        // A null path is rejected here, not later in Load.
        _registryPath = registryPath ?? throw new ArgumentNullException(nameof(registryPath));
    }

    public override void Load()
    {
        try
        {
#pragma warning disable CA1416
            // Only HKEY_LOCAL_MACHINE is read, so values under the current user are never seen.
            using var key = Registry.LocalMachine.OpenSubKey(_registryPath);
            if (key == null)
            {
                // A missing key leaves Data empty, and other configuration sources keep their
                // values.
                return; // Registry path doesn't exist, skip silently
            }

            LoadRegistryValues(key, string.Empty);
#pragma warning restore CA1416
        }
        catch (Exception)
        {
            // If registry access fails, just skip silently
            // This allows the service to run without registry configuration
        }
    }

    /// <summary>
    /// Subkey names become ":"-joined configuration sections; for example value Port under subkey
    /// Mqtt gives key "Mqtt:Port".
    /// </summary>
    private void LoadRegistryValues(RegistryKey key, string prefix)
    {
        // Read all values in current key
        foreach (var valueName in key.GetValueNames())
        {
            var value = key.GetValue(valueName);
            if (value != null)
            {
                var configKey = string.IsNullOrEmpty(prefix) ? valueName : $"{prefix}:{valueName}";
                // Every registry type becomes a string through ToString; a multi-string value
                // therefore gives its type name, not its items.
                Data[configKey] = value.ToString() ?? string.Empty;
            }
        }

        // Recursively read subkeys
        foreach (var subKeyName in key.GetSubKeyNames())
        {
#pragma warning disable CA1416
            // Subkeys that cannot be opened return null and are skipped, but an access error
            // inside the loop ends the whole load through the outer catch.
            using var subKey = key.OpenSubKey(subKeyName);
            if (subKey != null)
            {
                var subPrefix = string.IsNullOrEmpty(prefix) ? subKeyName : $"{prefix}:{subKeyName}";
                LoadRegistryValues(subKey, subPrefix);
            }
#pragma warning restore CA1416
        }
    }
}

/// <summary>
/// Configuration source for Windows Registry
/// </summary>
[SupportedOSPlatform("windows")]
public class RegistryConfigurationSource : IConfigurationSource
{
    public string RegistryPath { get; set; } = @"SOFTWARE\MQTTBridge";

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new RegistryConfigurationProvider(RegistryPath);
    }
}

/// <summary>
/// Extension methods for adding registry configuration
/// </summary>
public static class RegistryConfigurationExtensions
{
    /// <summary>
    /// Add Windows Registry configuration source
    /// </summary>
    /// <param name="builder">Configuration builder</param>
    /// <param name="registryPath">Registry path (default: SOFTWARE\MQTTBridge)</param>
    /// <returns>Configuration builder</returns>
    [SupportedOSPlatform("windows")]
    public static IConfigurationBuilder AddRegistry(this IConfigurationBuilder builder, string registryPath = @"SOFTWARE\MQTTBridge")
    {
        return builder.Add(new RegistryConfigurationSource { RegistryPath = registryPath });
    }
}
#pragma warning restore CA1416
