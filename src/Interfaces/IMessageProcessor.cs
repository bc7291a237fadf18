/*
 * Declares a message processor that accepts MQTT messages into a buffer, flushes it on demand,
 * takes its filters through ConfigureFilters and exposes buffer and throughput counts.
 */
using MQTTBridge.Models;

namespace MQTTBridge.Interfaces;

public interface IMessageProcessor
{
    Task ProcessMessageAsync(MqttMessage message, CancellationToken cancellationToken = default);
    Task FlushBufferAsync(CancellationToken cancellationToken = default);
    void ConfigureFilters(IEnumerable<MessageFilter> filters);

    int BufferCount { get; }
    long TotalProcessedMessages { get; }
    long TotalFlushedMessages { get; }
}
