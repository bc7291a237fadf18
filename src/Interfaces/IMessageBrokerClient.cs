/*
 * Declares the broker-independent client contract: message and connection-status events, read-only
 * broker identity and a received-message counter, disconnect, and publish taking a string payload
 * with an optional QoS byte and retain flag.
 */
using MQTTBridge.Models;

namespace MQTTBridge.Interfaces;

public interface IMessageBrokerClient
{
    event EventHandler<MqttMessageReceivedEventArgs>? MessageReceived;
    event EventHandler<MqttConnectionStatusChangedEventArgs>? ConnectionStatusChanged;

    string BrokerType { get; }
    bool IsConnected { get; }
    string BrokerAddress { get; }
    long MessagesReceived { get; }

    Task DisconnectAsync(CancellationToken cancellationToken = default);

    // Generic publish method that all brokers must support
    Task PublishAsync(string topic, string payload, byte qos = 0, bool retain = false, CancellationToken cancellationToken = default);
}
