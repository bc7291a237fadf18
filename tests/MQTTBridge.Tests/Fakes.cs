/*
 * Test doubles stand in for the MQTT client and the database manager. Tests drive the fake client
 * through Receive and SetConnected, which raise the same events a live connection would, while its
 * connect, subscribe, disconnect and publish calls finish at once without doing anything. The fake
 * database records each bulk insert as its own list and derives its stored count from those
 * batches. It throws while Fail is set, so tests can exercise write failures.
 */
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Tests;

/// <summary>
/// Test double of the MQTT client: raises the events a broker connection would.
/// </summary>
public class FakeMqttClient : IMqttClientService
{
    public event EventHandler<MqttMessageReceivedEventArgs>? MessageReceived;
    public event EventHandler<MqttConnectionStatusChangedEventArgs>? ConnectionStatusChanged;
    public string BrokerType => "MQTT";
    public bool IsConnected { get; set; }
    public string BrokerAddress => "fake";
    public long MessagesReceived => 0;

    /// <summary>
    /// The payload is encoded as UTF-8 bytes; with no handler attached, the null-conditional invoke
    /// makes this a no-op.
    /// </summary>
    public void Receive(string topic, string payload) =>
        MessageReceived?.Invoke(this, new MqttMessageReceivedEventArgs { Message = new MqttMessage { Topic = topic, Payload = System.Text.Encoding.UTF8.GetBytes(payload) } });

    public void SetConnected(bool connected)
    {
        // The property is set before the event is raised, so handlers reading IsConnected see the
        // new state.
        IsConnected = connected;
        ConnectionStatusChanged?.Invoke(this, new MqttConnectionStatusChangedEventArgs { IsConnected = connected });
    }

    public Task ConnectAsync(MqttConnectionOptions options, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SubscribeAsync(IEnumerable<TopicFilter> topics, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task PublishAsync(string topic, string payload, byte qos = 0, bool retain = false, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>
/// Test double of the database: keeps every batch that the processor writes, or fails while Fail is set.
/// </summary>
public class FakeDatabaseManager : IDatabaseManager
{
    public List<List<ProcessedMessage>> Batches { get; } = new();
    public bool IsConnected { get; set; }
    public bool Fail { get; set; }
    /// <summary>
    /// Derived on each read, for example batches of 3 and 2 give 5.
    /// </summary>
    public long MessagesStored => Batches.Sum(b => b.Count);

    public Task BulkInsertMessagesAsync(IEnumerable<ProcessedMessage> messages, CancellationToken cancellationToken = default)
    {
        // Checked before recording, so a failed call adds no batch and leaves MessagesStored
        // unchanged.
        if (Fail) throw new InvalidOperationException("Database down");
        // ToList copies the sequence at call time, and the lock keeps concurrent inserts from
        // adding to the list at the same moment.
        lock (Batches) Batches.Add(messages.ToList());
        return Task.CompletedTask;
    }

    public Task InitializeSchemaAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// The result mirrors IsConnected, so a test sets that property to choose the outcome.
    /// </summary>
    public Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default) => Task.FromResult(IsConnected);
    public Task ExecuteRetentionPolicyAsync(RetentionPolicy policy, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task DisconnectAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public BulkInsertMetrics GetBulkInsertMetrics() => new();
    public TransactionConfiguration GetTransactionConfiguration() => new();
}
