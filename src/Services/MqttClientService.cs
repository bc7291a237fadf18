/*
 * Wraps one MQTTnet client for the service's lifetime. ConnectAsync builds and keeps the client
 * options, SubscribeAsync records each subscribed filter, and incoming messages are copied into
 * MqttMessage objects and raised through MessageReceived. When an open connection drops without
 * DisconnectAsync having set the stop flag, a background loop reconnects with the kept options and
 * resubscribes the recorded filters.
 */
using System.Buffers;
using System.Security.Cryptography.X509Certificates;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;
using MQTTnet;
using MQTTnet.Packets;

namespace MQTTBridge.Services;

/// <summary>
/// MQTT client on MQTTnet. After a drop that DisconnectAsync did not ask for it reconnects,
/// waiting ReconnectDelay and doubling the wait up to MaxReconnectDelay seconds, and subscribes
/// the remembered topics again.
/// </summary>
public class MqttClientService : IMqttClientService, IDisposable
{
    private readonly ILogger<MqttClientService> _logger;
    private readonly IMqttClient _client;
    /// <summary>
    /// These are the filters to restore after a reconnect; the list is locked on every use because
    /// the reconnect loop reads it from another thread.
    /// </summary>
    private readonly List<TopicFilter> _subscriptions = new();
    private MqttConnectionOptions _options = new();
    private MqttClientOptions? _clientOptions;
    /// <summary>
    /// Marked volatile because DisconnectAsync sets it while the reconnect loop reads it on another
    /// thread.
    /// </summary>
    private volatile bool _disconnectRequested;
    /// <summary>
    /// Updated and read with Interlocked so the statistics timer sees a whole 64-bit value.
    /// </summary>
    private long _messagesReceived;

    public MqttClientService(ILogger<MqttClientService> logger)
    {
        _logger = logger;
        _client = new MqttClientFactory().CreateMqttClient();
        _client.ApplicationMessageReceivedAsync += OnApplicationMessageReceivedAsync;
        // Fires on every successful connect, including those made by the reconnect loop.
        _client.ConnectedAsync += _ =>
        {
            RaiseStatus(true, "Connected");
            return Task.CompletedTask;
        };
        _client.DisconnectedAsync += OnDisconnectedAsync;
    }

    public event EventHandler<MqttMessageReceivedEventArgs>? MessageReceived;
    public event EventHandler<MqttConnectionStatusChangedEventArgs>? ConnectionStatusChanged;

    public string BrokerType => "MQTT";
    public bool IsConnected => _client.IsConnected;
    public string BrokerAddress => $"{_options.BrokerHost}:{_options.BrokerPort}";
    public long MessagesReceived => Interlocked.Read(ref _messagesReceived);

    public async Task ConnectAsync(MqttConnectionOptions options, CancellationToken cancellationToken = default)
    {
        // Kept for BrokerAddress and for the reconnect delays.
        _options = options;
        var builder = new MqttClientOptionsBuilder()
            .WithTcpServer(options.BrokerHost, options.BrokerPort)
            .WithClientId(options.ClientId)
            .WithProtocolVersion(options.ProtocolVersion == MqttProtocolVersion.V500
                ? MQTTnet.Formatter.MqttProtocolVersion.V500
                : MQTTnet.Formatter.MqttProtocolVersion.V311)
            .WithKeepAlivePeriod(options.KeepAlive);
        if (!string.IsNullOrEmpty(options.Username))
            builder.WithCredentials(options.Username, options.Password);
        if (options.UseTls)
        {
            builder.WithTlsOptions(tls =>
            {
                tls.UseTls();
                // The client certificate is loaded from a PKCS#12 file with the configured
                // password.
                if (!string.IsNullOrEmpty(options.CertificatePath))
                    tls.WithClientCertificates(new[] { X509CertificateLoader.LoadPkcs12FromFile(options.CertificatePath, options.CertificatePassword) });
            });
        }

        _clientOptions = builder.Build();
        // Cleared before connecting so a later drop of this connection starts the reconnect loop.
        _disconnectRequested = false;
        await _client.ConnectAsync(_clientOptions, cancellationToken);
        _logger.LogInformation("Connected to MQTT broker {BrokerAddress} as {ClientId}", BrokerAddress, options.ClientId);
    }

    public async Task SubscribeAsync(IEnumerable<TopicFilter> topics, CancellationToken cancellationToken = default)
    {
        var list = topics.ToList();
        // The broker subscription comes first, and the filters are recorded only if it succeeds. A
        // filter whose topic is already recorded replaces the old one, so resubscribing can change
        // its QoS.
        await SubscribeCoreAsync(list, cancellationToken);
        lock (_subscriptions)
        {
            _subscriptions.RemoveAll(s => list.Any(t => t.Topic == s.Topic));
            _subscriptions.AddRange(list);
        }
    }

    private async Task SubscribeCoreAsync(List<TopicFilter> topics, CancellationToken cancellationToken)
    {
        if (topics.Count == 0) return;
        var builder = new MqttClientSubscribeOptionsBuilder();
        foreach (var topic in topics)
            builder.WithTopicFilter(topic.Topic, (MQTTnet.Protocol.MqttQualityOfServiceLevel)topic.QualityOfServiceLevel);
        await _client.SubscribeAsync(builder.Build(), cancellationToken);
        _logger.LogInformation("Subscribed to {Topics}", string.Join(", ", topics.Select(t => t.Topic)));
    }

    private Task OnApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        // The payload sequence is copied into a new array that the message owns.
        var message = new MqttMessage
        {
            Topic = e.ApplicationMessage.Topic,
            Payload = e.ApplicationMessage.Payload.ToArray(),
            QoS = (MqttQualityOfServiceLevel)e.ApplicationMessage.QualityOfServiceLevel,
            Retain = e.ApplicationMessage.Retain,
            Timestamp = DateTime.UtcNow
        };
        // A null list gives no properties, and a name sent twice keeps its last value.
        foreach (var property in e.ApplicationMessage.UserProperties ?? new List<MqttUserProperty>())
            message.UserProperties[property.Name] = property.ReadValueAsString();

        // Counted before the handlers run, so messages whose handling fails are still counted.
        Interlocked.Increment(ref _messagesReceived);
        try
        {
            // Handlers run synchronously on the MQTTnet callback, and their exceptions are logged
            // here rather than returned to MQTTnet.
            MessageReceived?.Invoke(this, new MqttMessageReceivedEventArgs { Message = message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling MQTT message on {Topic}", message.Topic);
        }
        return Task.CompletedTask;
    }

    private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        // A failed connect attempt also ends here; only a drop of an open connection is reported
        // and starts the reconnect loop.
        if (!e.ClientWasConnected) return Task.CompletedTask;
        RaiseStatus(false, e.Exception?.Message ?? e.Reason.ToString());
        // The loop runs on its own task so this callback returns at once.
        if (!_disconnectRequested) _ = Task.Run(ReconnectAsync);
        return Task.CompletedTask;
    }

    private async Task ReconnectAsync()
    {
        // For example, ReconnectDelay 2 s and MaxReconnectDelay 60 wait 2, 4, 8, 16, 32, then 60 s
        // after each failure. A ReconnectDelay above the cap is used once before the cap applies.
        var delay = _options.ReconnectDelay;
        var maxDelay = TimeSpan.FromSeconds(_options.MaxReconnectDelay);
        while (!_disconnectRequested && !_client.IsConnected)
        {
            _logger.LogWarning("MQTT connection lost, reconnecting in {Delay}", delay);
            await Task.Delay(delay);
            // Checked again after the wait, so a DisconnectAsync during the delay stops the loop
            // without connecting.
            if (_disconnectRequested) return;
            try
            {
                // Reuses the options built by ConnectAsync, without a cancellation token.
                await _client.ConnectAsync(_clientOptions!);
                List<TopicFilter> topics;
                lock (_subscriptions) topics = _subscriptions.ToList();
                await SubscribeCoreAsync(topics, CancellationToken.None);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("MQTT reconnect failed: {Error}", ex.Message);
                delay = delay * 2 > maxDelay ? maxDelay : delay * 2;
            }
        }
    }

    private void RaiseStatus(bool connected, string? reason)
    {
        _logger.LogInformation("MQTT {State}: {Reason}", connected ? "connected" : "disconnected", reason);
        ConnectionStatusChanged?.Invoke(this, new MqttConnectionStatusChangedEventArgs { IsConnected = connected, Reason = reason });
    }

    /// <summary>
    /// qos is cast straight to the MQTTnet level, so only 0, 1 and 2 are meaningful.
    /// </summary>
    public async Task PublishAsync(string topic, string payload, byte qos = 0, bool retain = false, CancellationToken cancellationToken = default)
    {
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithQualityOfServiceLevel((MQTTnet.Protocol.MqttQualityOfServiceLevel)qos)
            .WithRetainFlag(retain)
            .Build();
        await _client.PublishAsync(message, cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Set before disconnecting so the resulting Disconnected callback does not start a
        // reconnect, and so a running reconnect loop stops at its next check.
        _disconnectRequested = true;
        if (_client.IsConnected)
            await _client.DisconnectAsync(new MqttClientDisconnectOptions(), cancellationToken);
    }

    public void Dispose() => _client.Dispose();
}
