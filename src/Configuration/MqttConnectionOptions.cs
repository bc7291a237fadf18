/*
 * Holds MQTT broker connection settings with DataAnnotations bounds that a validator can check;
 * the defaults describe a plain, non-TLS connection to localhost:1883 over MQTT 3.1.1 with client
 * id MQTTBridge.
 */
using System.ComponentModel.DataAnnotations;

namespace MQTTBridge.Configuration;

public class MqttConnectionOptions
{
    [Required]
    [StringLength(255, MinimumLength = 1)]
    public string BrokerHost { get; set; } = "localhost";

    [Range(1, 65535)]
    public int BrokerPort { get; set; } = 1883;

    public MqttProtocolVersion ProtocolVersion { get; set; } = MqttProtocolVersion.V311;

    [StringLength(255)]
    public string? Username { get; set; }

    [StringLength(255)]
    public string? Password { get; set; }

    [Required]
    [StringLength(100, MinimumLength = 1)]
    public string ClientId { get; set; } = "MQTTBridge";
    
    public bool UseTls { get; set; } = false;
    
    [StringLength(500)]
    public string? CertificatePath { get; set; }
    
    [StringLength(255)]
    public string? CertificatePassword { get; set; }

    /// <summary>
    /// Must be between one second and one hour; default one minute.
    /// </summary>
    [Range(typeof(TimeSpan), "00:00:01", "01:00:00")]
    public TimeSpan KeepAlive { get; set; } = TimeSpan.FromSeconds(60);

    [Range(typeof(TimeSpan), "00:00:01", "00:10:00")]
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Expressed as whole seconds, unlike the TimeSpan ReconnectDelay above; the default 300 is
    /// five minutes.
    /// </summary>
    [Range(1, 3600)]
    public int MaxReconnectDelay { get; set; } = 300;
}

/// <summary>
/// MQTT protocol version for compatibility and feature selection
/// </summary>
public enum MqttProtocolVersion
{
    /// <summary>
    /// MQTT 3.1.1 - Widely compatible, fewer features
    /// </summary>
    V311,

    /// <summary>
    /// MQTT 5.0 - Enhanced features, requires broker support
    /// </summary>
    V500
}
