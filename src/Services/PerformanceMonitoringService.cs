/*
 * Keeps running counters for processed messages, rows written and errors per category, and on
 * request joins them with the live state of the MQTT client, database manager and message
 * processor and a snapshot of the current process into one HealthCheckData. The counters change
 * only through Interlocked or a ConcurrentDictionary, so the record methods and GetHealthCheckData
 * need no lock between them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MQTTBridge.Interfaces;

namespace MQTTBridge.Services;

/// <summary>
/// Counts processed messages, database writes and errors, and decides the health status: both
/// links up is Healthy, both down Unhealthy, otherwise Degraded.
/// </summary>
public class PerformanceMonitoringService
{
    private readonly DateTime _startTime = DateTime.UtcNow;
    private readonly ConcurrentDictionary<string, long> _errors = new();
    private long _messagesProcessed;
    private long _rowsWritten;

    public void RecordMessageProcessed(int payloadSize, TimeSpan duration) => Interlocked.Increment(ref _messagesProcessed);

    /// <summary>
    /// Adds the row count of each write, so a bulk write of 500 rows adds 500 and DatabaseWriteRate
    /// counts rows, not writes, per second.
    /// </summary>
    public void RecordDatabaseWrite(int count, TimeSpan duration) => Interlocked.Add(ref _rowsWritten, count);

    public void RecordError(string category) => _errors.AddOrUpdate(category, 1, (_, n) => n + 1);

    public HealthCheckData GetHealthCheckData(IMqttClientService mqttClient, IDatabaseManager databaseManager, IMessageProcessor messageProcessor)
    {
        var uptime = DateTime.UtcNow - _startTime;
        // Rates are averages over the whole uptime, not a recent window; the one-second floor
        // stops an early call from inflating them, so 40 messages 0.2 s after start give 40 per
        // second rather than 200.
        var seconds = Math.Max(uptime.TotalSeconds, 1);
        using var process = Process.GetCurrentProcess();
        var data = new HealthCheckData
        {
            MqttConnected = mqttClient.IsConnected,
            DatabaseConnected = databaseManager.IsConnected,
            BufferCount = messageProcessor.BufferCount,
            MemoryUsage = process.WorkingSet64,
            ThreadCount = process.Threads.Count,
            MessageProcessingRate = Interlocked.Read(ref _messagesProcessed) / seconds,
            DatabaseWriteRate = Interlocked.Read(ref _rowsWritten) / seconds,
            TotalMessagesProcessed = Interlocked.Read(ref _messagesProcessed),
            TotalErrors = _errors.Values.Sum(),
            Uptime = uptime
        };
        // Only the two connection flags decide the status; buffer size and error count never lower
        // it.
        data.Status = data.MqttConnected && data.DatabaseConnected ? HealthStatus.Healthy
            : !data.MqttConnected && !data.DatabaseConnected ? HealthStatus.Unhealthy
            : HealthStatus.Degraded;
        return data;
    }
}

public class HealthCheckData
{
    public HealthStatus Status { get; set; }
    public bool MqttConnected { get; set; }
    public bool DatabaseConnected { get; set; }
    public int BufferCount { get; set; }
    public long MemoryUsage { get; set; }
    public int ThreadCount { get; set; }
    public double MessageProcessingRate { get; set; }
    public double DatabaseWriteRate { get; set; }
    public long TotalMessagesProcessed { get; set; }
    public long TotalErrors { get; set; }
    public TimeSpan Uptime { get; set; }
}
