/*
 * Holds RabbitMQ consumer settings, off by default; the defaults connect to localhost:5672 on the
 * root virtual host with guest credentials, a topic exchange type and a durable queue named
 * mqttbridge.
 */
using System.ComponentModel.DataAnnotations;

namespace MQTTBridge.Configuration;

public class RabbitMqConnectionOptions
{
    public bool Enabled { get; set; } = false;

    [Required]
    [StringLength(255, MinimumLength = 1)]
    public string HostName { get; set; } = "localhost";

    [Range(1, 65535)]
    public int Port { get; set; } = 5672;

    [StringLength(255)]
    public string Username { get; set; } = "guest";

    [StringLength(255)]
    public string Password { get; set; } = "guest";

    [StringLength(255)]
    public string VirtualHost { get; set; } = "/";

    [StringLength(255)]
    public string Exchange { get; set; } = string.Empty;

    [StringLength(50)]
    public string ExchangeType { get; set; } = "topic";

    [StringLength(255)]
    public string QueueName { get; set; } = "mqttbridge";

    /// <summary>
    /// The single default key # matches every routing key under topic exchange rules.
    /// </summary>
    public List<string> RoutingKeys { get; set; } = new() { "#" };

    public bool DurableQueue { get; set; } = true;

    /// <summary>
    /// The property is a ushort, so values above 65535 cannot be stored; the Range further caps it
    /// at 10000.
    /// </summary>
    [Range(1, 10000)]
    public ushort PrefetchCount { get; set; } = 50;

    [Range(typeof(TimeSpan), "00:00:01", "00:10:00")]
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(5);

    [StringLength(255)]
    public string ConsumerTag { get; set; } = "MQTTBridge";

    public bool UseTls { get; set; } = false;
}
