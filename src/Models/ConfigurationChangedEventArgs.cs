#nullable enable

namespace MQTTBridge.Models;

/// <summary>
/// Configuration change event arguments
/// </summary>
public class ConfigurationChangedEventArgs : EventArgs
{
    /// <summary>
    /// Names which configuration type was reloaded, so handlers can ignore others.
    /// </summary>
    public string ConfigurationType { get; set; } = string.Empty;
    /// <summary>
    /// UTC, so compare with DateTime.UtcNow, not local time.
    /// </summary>
    public DateTime ChangedAt { get; set; } = DateTime.UtcNow;
}
