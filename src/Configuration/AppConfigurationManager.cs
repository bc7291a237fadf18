using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Configuration;

/// <summary>
/// Binds each configuration class from its section, decrypts the values that carry the
/// encryption prefix with the key file named by Encryption:KeyFile, and validates the result
/// against its validation attributes.
/// </summary>
public class AppConfigurationManager : IAppConfigurationManager
{
    private static readonly Dictionary<Type, string> SectionNames = new()
    {
        [typeof(MqttConnectionOptions)] = "Mqtt",
        [typeof(RabbitMqConnectionOptions)] = "RabbitMq",
        [typeof(DatabaseConfiguration)] = "Database",
        [typeof(ServiceConfiguration)] = "Service"
    };

    private readonly IConfiguration _configuration;
    private readonly ILogger<AppConfigurationManager> _logger;

    public AppConfigurationManager(IConfiguration configuration, ILogger<AppConfigurationManager> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;

    private string KeyFile => _configuration["Encryption:KeyFile"] ?? "encryption.key";

    public T GetConfiguration<T>() where T : class
    {
        var section = _configuration.GetSection(SectionNames[typeof(T)]);
        var value = section.Get<T>() ?? (T)Activator.CreateInstance(typeof(T))!;
        // The binder adds configured items to a list's default items (RoutingKeys starts with "#");
        // a configured list replaces them.
        foreach (var list in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(List<string>) && section.GetSection(p.Name).Exists()))
            list.SetValue(value, section.GetSection(list.Name).Get<List<string>>());
        byte[]? key = null;
        DecryptValues(value, ref key);
        return value;
    }

    /// <summary>
    /// Walks the string properties of a configuration object and of its nested configuration
    /// objects; the key is loaded at the first encrypted value. Each object is then validated, and
    /// an invalid value throws a ValidationException that names the setting.
    /// </summary>
    private void DecryptValues(object target, ref byte[]? key)
    {
        foreach (var property in target.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
        {
            var value = property.GetValue(target);
            if (value is string text && text.StartsWith(ConfigurationEncryption.EncryptedValuePrefix, StringComparison.Ordinal))
            {
                key ??= ConfigurationEncryption.LoadEncryptionKeyAsync(KeyFile).GetAwaiter().GetResult();
                property.SetValue(target, ConfigurationEncryption.DecryptValue(text, key));
            }
            else if (value != null && property.PropertyType.Namespace == typeof(AppConfigurationManager).Namespace && property.PropertyType.IsClass)
            {
                DecryptValues(value, ref key);
            }
        }
        Validator.ValidateObject(target, new ValidationContext(target), validateAllProperties: true);
    }

    public Task ReloadConfigurationAsync(CancellationToken cancellationToken = default)
    {
        (_configuration as IConfigurationRoot)?.Reload();
        _logger.LogInformation("Configuration reloaded");
        foreach (var type in SectionNames.Keys)
            ConfigurationChanged?.Invoke(this, new ConfigurationChangedEventArgs { ConfigurationType = type.Name, ChangedAt = DateTime.UtcNow });
        return Task.CompletedTask;
    }

    public string EncryptString(string plainText)
    {
        var key = ConfigurationEncryption.LoadEncryptionKeyAsync(KeyFile).GetAwaiter().GetResult();
        return ConfigurationEncryption.EncryptValue(plainText, key);
    }
}
