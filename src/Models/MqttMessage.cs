namespace MQTTBridge.Models;

/// <summary>
/// A message as a broker client delivers it, before filtering and parsing.
/// </summary>
public class MqttMessage
{
    public string Topic { get; set; } = string.Empty;
    public byte[] Payload { get; set; } = Array.Empty<byte>();
    public MqttQualityOfServiceLevel QoS { get; set; }
    public bool Retain { get; set; }
    /// <summary>
    /// Receive time in UTC.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public Dictionary<string, string> UserProperties { get; set; } = new();
}

public class MqttMessageReceivedEventArgs : EventArgs
{
    public MqttMessage Message { get; set; } = new();
}

public class MqttConnectionStatusChangedEventArgs : EventArgs
{
    public bool IsConnected { get; set; }
    public string? Reason { get; set; }
}
