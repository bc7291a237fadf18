namespace MQTTBridge.Models;

/// <summary>
/// Condition is optional: "size&gt;N", "size&lt;N" or "contains:text".
/// </summary>
public class MessageFilter
{
    public string TopicPattern { get; set; } = string.Empty;
    public FilterAction Action { get; set; } = FilterAction.Include;
    public string? Condition { get; set; }
}

public class TopicFilter
{
    public string Topic { get; set; } = string.Empty;
    public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
}
