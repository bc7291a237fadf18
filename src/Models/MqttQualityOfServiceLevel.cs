namespace MQTTBridge.Models;

/// <summary>
/// MQTT QoS levels supported by MQTTBridge
/// </summary>
public enum MqttQualityOfServiceLevel
{
    /// <summary>
    /// QoS 0: At most once delivery (fire and forget)
    /// </summary>
    AtMostOnce = 0,

    /// <summary>
    /// QoS 1: At least once delivery (acknowledged)
    /// </summary>
    AtLeastOnce = 1,

    /// <summary>
    /// QoS 2: Exactly once delivery (assured)
    /// </summary>
    ExactlyOnce = 2
}
