using MQTTBridge.Models;

namespace MQTTBridge.Interfaces;

/// <summary>
/// GetConfiguration returns a configuration section by its type; ConfigurationChanged fires after a
/// reload.
/// </summary>
public interface IAppConfigurationManager
{
    event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;

    T GetConfiguration<T>() where T : class;
    Task ReloadConfigurationAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Encrypt a sensitive string value using the configured encryption key
    /// </summary>
    /// <param name="plainText">Text to encrypt</param>
    /// <returns>Encrypted value with prefix indicating encryption</returns>
    string EncryptString(string plainText);
}
