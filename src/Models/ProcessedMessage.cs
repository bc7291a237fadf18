namespace MQTTBridge.Models;

/// <summary>
/// A filtered and parsed message, ready for the bulk insert; ParsedData holds the flattened JSON
/// properties.
/// </summary>
public class ProcessedMessage
{
    public Guid MessageId { get; set; }
    public string Topic { get; set; } = string.Empty;
    public string? PayloadText { get; set; }
    public byte[]? PayloadBinary { get; set; }
    public int QoSLevel { get; set; }
    public DateTime ReceivedTimestamp { get; set; }
    public DateTime ProcessedTimestamp { get; set; }
    public bool IsRetained { get; set; }
    /// <summary>
    /// MQTT 5 user properties serialized as JSON, or null when there are none.
    /// </summary>
    public string? UserProperties { get; set; }
    public Dictionary<string, object>? ParsedData { get; set; }
}
