/*
 * Reports service health to the ASP.NET Core health check system from a snapshot that the
 * performance monitoring service builds out of the MQTT client, database manager and message
 * processor. The snapshot's status is passed through unchanged, its metrics are copied into the
 * result's data, and a short text is derived from its connection and buffer fields. An exception
 * while building the result is logged and reported as Unhealthy.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using MQTTBridge.Interfaces;

namespace MQTTBridge.Services;

public class MQTTBridgeHealthCheck : IHealthCheck
{
    private readonly IMqttClientService _mqttClient;
    private readonly IDatabaseManager _databaseManager;
    private readonly IMessageProcessor _messageProcessor;
    private readonly PerformanceMonitoringService _performanceMonitoring;
    private readonly ILogger<MQTTBridgeHealthCheck> _logger;

    public MQTTBridgeHealthCheck(
        IMqttClientService mqttClient,
        IDatabaseManager databaseManager,
        IMessageProcessor messageProcessor,
        PerformanceMonitoringService performanceMonitoring,
        ILogger<MQTTBridgeHealthCheck> logger)
    {
        _mqttClient = mqttClient;
        _databaseManager = databaseManager;
        _messageProcessor = messageProcessor;
        _performanceMonitoring = performanceMonitoring;
        _logger = logger;
    }

    /// <summary>
    /// All work is synchronous, so results are wrapped with Task.FromResult rather than awaited.
    /// </summary>
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            var healthData = _performanceMonitoring.GetHealthCheckData(
                _mqttClient, 
                _databaseManager, 
                _messageProcessor);

            // Uptime is flattened to seconds, e.g. 90 minutes becomes 5400.
            var data = new Dictionary<string, object>
            {
                ["mqtt_connected"] = healthData.MqttConnected,
                ["database_connected"] = healthData.DatabaseConnected,
                ["buffer_count"] = healthData.BufferCount,
                ["memory_usage_bytes"] = healthData.MemoryUsage,
                ["thread_count"] = healthData.ThreadCount,
                ["message_processing_rate"] = healthData.MessageProcessingRate,
                ["database_write_rate"] = healthData.DatabaseWriteRate,
                ["total_messages_processed"] = healthData.TotalMessagesProcessed,
                ["total_errors"] = healthData.TotalErrors,
                ["uptime_seconds"] = healthData.Uptime.TotalSeconds
            };

            // This class adds no thresholds of its own to the status.
            var status = healthData.Status;
            var description = GetHealthDescription(healthData);

            return Task.FromResult(new HealthCheckResult(status, description, data: data));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error performing health check");
            // The exception travels with the result so health output can show its cause.
            return Task.FromResult(HealthCheckResult.Unhealthy("Health check failed", ex));
        }
    }

    /// <summary>
    /// Returns a fixed text for Healthy. Otherwise it joins detected problems with commas, e.g.
    /// MQTT down and 8500 buffered gives "MQTT disconnected, Buffer near capacity (8500)", or falls
    /// back to "Service degraded" when none apply.
    /// </summary>
    private string GetHealthDescription(HealthCheckData healthData)
    {
        if (healthData.Status == HealthStatus.Healthy)
            return "All systems operational";

        var issues = new List<string>();
        
        if (!healthData.MqttConnected)
            issues.Add("MQTT disconnected");
        
        if (!healthData.DatabaseConnected)
            issues.Add("Database disconnected");
        
        // Strictly greater, so exactly 8000 adds no issue.
        if (healthData.BufferCount > 8000)
            issues.Add($"Buffer near capacity ({healthData.BufferCount})");

        return issues.Any() ? string.Join(", ", issues) : "Service degraded";
    }
}
