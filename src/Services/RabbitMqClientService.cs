/*
 * Connects to RabbitMQ and presents it through the broker-client interface: ConnectAsync opens a
 * connection and channel, declares the queue, plus the exchange and its bindings when one is set,
 * then starts a consumer whose deliveries are raised as MessageReceived events. Shutdown and
 * recovery callbacks of the connection raise ConnectionStatusChanged, and PublishAsync sends
 * through the same channel. ConnectAsync must run before PublishAsync. DisconnectAsync closes the
 * channel, then the connection, and clears both, so a later ConnectAsync starts afresh.
 */
using System.Text;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace MQTTBridge.Services;

/// <summary>
/// Consumes a RabbitMQ queue bound to the configured exchange and raises each delivery as an
/// MqttMessage, with the routing key as topic. Recovery after a drop is left to the client
/// library's automatic recovery, every ReconnectDelay.
/// </summary>
public class RabbitMqClientService : IMessageBrokerClient
{
    private readonly ILogger<RabbitMqClientService> _logger;
    private RabbitMqConnectionOptions _options = new();
    private IConnection? _connection;
    private IChannel? _channel;
    private long _messagesReceived;

    public RabbitMqClientService(ILogger<RabbitMqClientService> logger)
    {
        _logger = logger;
    }

    public event EventHandler<MqttMessageReceivedEventArgs>? MessageReceived;
    public event EventHandler<MqttConnectionStatusChangedEventArgs>? ConnectionStatusChanged;

    public string BrokerType => "RabbitMQ";
    public bool IsConnected => _connection?.IsOpen == true;
    /// <summary>
    /// VirtualHost is appended as is: host broker, port 5672 and virtual host / give broker:5672/.
    /// </summary>
    public string BrokerAddress => $"{_options.HostName}:{_options.Port}{_options.VirtualHost}";
    public long MessagesReceived => Interlocked.Read(ref _messagesReceived);

    public async Task ConnectAsync(RabbitMqConnectionOptions options, CancellationToken cancellationToken = default)
    {
        _options = options;
        // Topology recovery makes the library redeclare the queue, exchange, bindings and consumer
        // after a reconnect, so the declarations below run only once per ConnectAsync.
        var factory = new ConnectionFactory
        {
            HostName = options.HostName,
            Port = options.Port,
            UserName = options.Username,
            Password = options.Password,
            VirtualHost = options.VirtualHost,
            Ssl = new SslOption { Enabled = options.UseTls, ServerName = options.HostName },
            AutomaticRecoveryEnabled = true,
            TopologyRecoveryEnabled = true,
            NetworkRecoveryInterval = options.ReconnectDelay,
            ClientProvidedName = options.ConsumerTag
        };

        _connection = await factory.CreateConnectionAsync(cancellationToken);
        // Fires for any close, including one started by DisconnectAsync, and passes the broker's
        // reply text as the reason.
        _connection.ConnectionShutdownAsync += (_, e) =>
        {
            RaiseStatus(false, e.ReplyText);
            return Task.CompletedTask;
        };
        _connection.RecoverySucceededAsync += (_, _) =>
        {
            RaiseStatus(true, "Connection recovered");
            return Task.CompletedTask;
        };

        _channel = await _connection.CreateChannelAsync(cancellationToken: cancellationToken);
        // The queue is non-exclusive and not auto-deleted; if it already exists with a different
        // durability, the broker refuses the declaration and ConnectAsync throws.
        await _channel.QueueDeclareAsync(options.QueueName, options.DurableQueue, false, false, cancellationToken: cancellationToken);
        if (!string.IsNullOrEmpty(options.Exchange))
        {
            await _channel.ExchangeDeclareAsync(options.Exchange, options.ExchangeType, options.DurableQueue, cancellationToken: cancellationToken);
            foreach (var routingKey in options.RoutingKeys)
                await _channel.QueueBindAsync(options.QueueName, options.Exchange, routingKey, cancellationToken: cancellationToken);
        }
        // Prefetch is per consumer (global false) with no byte limit, so at most PrefetchCount
        // deliveries are unacknowledged at once.
        await _channel.BasicQosAsync(0, options.PrefetchCount, false, cancellationToken);

        var consumer = new AsyncEventingBasicConsumer(_channel);
        consumer.ReceivedAsync += OnReceivedAsync;
        // autoAck is false, so each delivery stays unacknowledged until OnReceivedAsync acks it.
        await _channel.BasicConsumeAsync(options.QueueName, false, options.ConsumerTag, consumer, cancellationToken);

        _logger.LogInformation("Connected to RabbitMQ at {BrokerAddress}, consuming {QueueName}", BrokerAddress, options.QueueName);
        RaiseStatus(true, "Connected");
    }

    private async Task OnReceivedAsync(object sender, BasicDeliverEventArgs e)
    {
        // The body is copied because its memory is only valid during this callback; QoS is fixed
        // at AtMostOnce and the timestamp is the arrival time.
        var message = new MqttMessage
        {
            Topic = e.RoutingKey,
            Payload = e.Body.ToArray(),
            QoS = MqttQualityOfServiceLevel.AtMostOnce,
            Retain = false,
            Timestamp = DateTime.UtcNow
        };
        // Only byte-array headers, decoded as UTF-8, and string headers become user properties;
        // other header types are dropped, and a delivery without headers yields none.
        foreach (var (name, value) in e.BasicProperties.Headers ?? new Dictionary<string, object?>())
        {
            if (value is byte[] bytes) message.UserProperties[name] = Encoding.UTF8.GetString(bytes);
            else if (value is string text) message.UserProperties[name] = text;
        }

        Interlocked.Increment(ref _messagesReceived);
        // A handler exception is logged and swallowed so the ack below still runs; a message whose
        // handling failed is therefore acknowledged and not redelivered.
        try
        {
            MessageReceived?.Invoke(this, new MqttMessageReceivedEventArgs { Message = message });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling RabbitMQ message with routing key {RoutingKey}", e.RoutingKey);
        }
        await ((AsyncEventingBasicConsumer)sender).Channel.BasicAckAsync(e.DeliveryTag, false);
    }

    private void RaiseStatus(bool connected, string? reason)
    {
        _logger.LogInformation("RabbitMQ {State}: {Reason}", connected ? "connected" : "disconnected", reason);
        ConnectionStatusChanged?.Invoke(this, new MqttConnectionStatusChangedEventArgs { IsConnected = connected, Reason = reason });
    }

    public async Task PublishAsync(string topic, string payload, byte qos = 0, bool retain = false, CancellationToken cancellationToken = default)
    {
        if (_channel == null || !IsConnected) throw new InvalidOperationException("RabbitMQ is not connected");
        await _channel.BasicPublishAsync(_options.Exchange, topic, Encoding.UTF8.GetBytes(payload), cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Clearing both fields makes IsConnected false and makes PublishAsync throw until the next
        // ConnectAsync.
        if (_channel != null) await _channel.CloseAsync(cancellationToken);
        if (_connection != null) await _connection.CloseAsync(cancellationToken);
        _channel = null;
        _connection = null;
    }
}
