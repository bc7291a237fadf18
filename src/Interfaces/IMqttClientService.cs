/*
 * Extends the broker-independent client contract with MQTT connect, taking MqttConnectionOptions,
 * and subscribe, taking topic filters.
 */
using MQTTBridge.Models;
using MQTTBridge.Configuration;

namespace MQTTBridge.Interfaces;

public interface IMqttClientService : IMessageBrokerClient
{
    Task ConnectAsync(MqttConnectionOptions options, CancellationToken cancellationToken = default);
    Task SubscribeAsync(IEnumerable<TopicFilter> topics, CancellationToken cancellationToken = default);
}
