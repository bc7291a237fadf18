/*
 * Runs the bridge for the host's lifetime. ExecuteAsync attaches one message handler to both
 * broker clients, optionally connects the database, MQTT and RabbitMQ through
 * ConnectionStateManager, and starts the web management service. It then stays inside two periodic
 * loops until the stopping token fires. StopAsync undoes this in order: it waits for ExecuteAsync,
 * drains the processor's buffer, stops the web service, and disconnects the brokers before the
 * database.
 */
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Services;

/// <summary>
/// The hosted service: hands the messages of both broker clients to the processor, connects when
/// AutoConnect is set, starts the web management service, and runs the statistics and retention
/// timers.
/// </summary>
public class MQTTBridgeService : BackgroundService
{
    private readonly ILogger<MQTTBridgeService> _logger;
    private readonly IMqttClientService _mqttClient;
    private readonly RabbitMqClientService _rabbitMqClient;
    private readonly IMessageProcessor _messageProcessor;
    private readonly IDatabaseManager _databaseManager;
    private readonly ConnectionStateManager _connectionStateManager;
    private readonly AlertService _alertService;
    private readonly ConnectionHealthService _connectionHealthService;
    private readonly IWebManagementService _webManagementService;
    private readonly MqttConnectionOptions _mqttOptions;
    private readonly RabbitMqConnectionOptions _rabbitMqOptions;
    private readonly ServiceConfiguration _serviceConfig;

    public MQTTBridgeService(
        ILogger<MQTTBridgeService> logger,
        IMqttClientService mqttClient,
        RabbitMqClientService rabbitMqClient,
        IMessageProcessor messageProcessor,
        IDatabaseManager databaseManager,
        ConnectionStateManager connectionStateManager,
        AlertService alertService,
        ConnectionHealthService connectionHealthService,
        IWebManagementService webManagementService,
        IOptions<MqttConnectionOptions> mqttOptions,
        IOptions<RabbitMqConnectionOptions> rabbitMqOptions,
        IOptions<ServiceConfiguration> serviceConfig)
    {
        _logger = logger;
        _mqttClient = mqttClient;
        _rabbitMqClient = rabbitMqClient;
        _messageProcessor = messageProcessor;
        _databaseManager = databaseManager;
        _connectionStateManager = connectionStateManager;
        _alertService = alertService;
        _connectionHealthService = connectionHealthService;
        _webManagementService = webManagementService;
        _mqttOptions = mqttOptions.Value;
        _rabbitMqOptions = rabbitMqOptions.Value;
        _serviceConfig = serviceConfig.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _alertService.EnsureSubscribed();
        _connectionHealthService.EnsureSubscribed();
        // Handlers are attached before any connect below, so messages delivered right after
        // subscribing reach the processor.
        _mqttClient.MessageReceived += OnMessageReceived;
        _rabbitMqClient.MessageReceived += OnMessageReceived;

        if (_serviceConfig.AutoConnect)
        {
            var databaseConnected = await _connectionStateManager.ConnectDatabaseAsync(stoppingToken);
            _connectionHealthService.RecordDatabaseEvent(databaseConnected, databaseConnected ? "Connected" : "Connection failed");
            // Under AutoConnect, MQTT is always connected; RabbitMQ is connected only when
            // enabled.
            await _connectionStateManager.ConnectMqttAsync(_mqttOptions, _serviceConfig.TopicSubscriptions, stoppingToken);
            if (_rabbitMqOptions.Enabled)
                await _connectionStateManager.ConnectRabbitMqAsync(_rabbitMqOptions, stoppingToken);
        }

        var web = _serviceConfig.WebManagement;
        if (web.Enabled)
            await _webManagementService.StartAsync(web.Port, web.UseHttps, stoppingToken);

        _logger.LogInformation("MQTTBridge service started");
        // Statistics logging always runs; retention runs only when enabled. WhenAll ends once both
        // loops return on cancellation, and it faults if an action throws anything else.
        var tasks = new List<Task> { RunEveryAsync(_serviceConfig.Logging.StatisticsInterval, LogStatistics, stoppingToken) };
        if (_serviceConfig.Retention.Enabled)
            tasks.Add(RunEveryAsync(_serviceConfig.Retention.CleanupInterval, RunRetentionAsync, stoppingToken));
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// The event signature forces async void. The catch keeps an exception from escaping, where it
    /// would crash the process. The raising client does not wait for processing, so calls to
    /// ProcessMessageAsync can overlap.
    /// </summary>
    private async void OnMessageReceived(object? sender, MqttMessageReceivedEventArgs e)
    {
        try
        {
            await _messageProcessor.ProcessMessageAsync(e.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process message on {Topic}", e.Message.Topic);
        }
    }

    /// <summary>
    /// The first tick comes one interval after start, not at once, and ticks missed while the
    /// action runs are merged into one. A zero or negative interval throws.
    /// </summary>
    private static async Task RunEveryAsync(TimeSpan interval, Func<CancellationToken, Task> action, CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await action(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private Task LogStatistics(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Statistics: MQTT received {MqttReceived}, RabbitMQ received {RabbitMqReceived}, processed {Processed}, flushed {Flushed}, buffered {Buffered}, stored {Stored}",
            _mqttClient.MessagesReceived, _rabbitMqClient.MessagesReceived, _messageProcessor.TotalProcessedMessages,
            _messageProcessor.TotalFlushedMessages, _messageProcessor.BufferCount, _databaseManager.MessagesStored);
        return Task.CompletedTask;
    }

    private async Task RunRetentionAsync(CancellationToken cancellationToken)
    {
        var retention = _serviceConfig.Retention;
        // There is one policy per TopicRetentionDays entry, then the default policy with a null
        // pattern last. For {"sensors/%": 7} and a default of 30, it runs sensors/% at 7 days,
        // then all topics at 30.
        var policies = retention.TopicRetentionDays
            .Select(t => new RetentionPolicy { TopicPattern = t.Key, RetentionDays = t.Value })
            .Append(new RetentionPolicy { RetentionDays = retention.DefaultRetentionDays });
        foreach (var policy in policies)
        {
            policy.ArchiveBeforeDelete = retention.ArchiveBeforeDelete;
            policy.ArchiveTableName = retention.ArchiveTableName;
            try
            {
                await _databaseManager.ExecuteRetentionPolicyAsync(policy, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing policy is logged and the next one still runs; cancellation passes
                // through and ends the retention loop.
                _logger.LogError(ex, "Retention policy for {TopicPattern} failed", policy.TopicPattern ?? "all topics");
            }
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // base.StopAsync cancels the stopping token and waits for ExecuteAsync, so both loops have
        // ended before the buffer is drained.
        await base.StopAsync(cancellationToken);
        try
        {
            // Flushing repeats until the buffer is empty, picking up messages that arrive while
            // the brokers are still connected.
            while (_messageProcessor.BufferCount > 0)
                await _messageProcessor.FlushBufferAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to flush the message buffer on stop");
        }
        if (_webManagementService.IsRunning)
            await _webManagementService.StopAsync(cancellationToken);
        // The brokers go down after the flush and the database goes last, since flushing still
        // writes to it.
        await _connectionStateManager.DisconnectMqttAsync(cancellationToken);
        await _connectionStateManager.DisconnectRabbitMqAsync(cancellationToken);
        // The health event is recorded only when DisconnectDatabaseAsync returns true.
        if (await _connectionStateManager.DisconnectDatabaseAsync(cancellationToken))
            _connectionHealthService.RecordDatabaseEvent(false, "Service stopping");
        _logger.LogInformation("MQTTBridge service stopped");
    }
}
