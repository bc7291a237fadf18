/*
 * Fixes the level and message template for each kind of event, so the same kind is always logged
 * with the same structured field names.
 */
namespace MQTTBridge.Services;

/// <summary>
/// Writes structured log entries for lifecycle events, errors, database work, message processing
/// and retention through ILogger.
/// </summary>
public class LoggingService
{
    private readonly ILogger<LoggingService> _logger;

    public LoggingService(ILogger<LoggingService> logger)
    {
        _logger = logger;
    }

    public void LogLifecycleEvent(string eventName, string message, object? data = null)
    {
        _logger.LogInformation("Lifecycle {EventName}: {Message} {@Data}", eventName, message, data);
    }

    public void LogError(Exception exception, string operation, object? context = null)
    {
        // The exception message also goes into its own field, so it can be queried without the
        // stack trace.
        _logger.LogError(exception, "Operation {Operation} failed: {ErrorMessage} {@Context}", operation, exception.Message, context);
    }

    public void LogDatabaseOperation(string operation, TimeSpan duration, int recordCount, bool success)
    {
        // Successful database work logs at Debug and is hidden at the usual Information level;
        // failures rise to Warning.
        _logger.Log(success ? LogLevel.Debug : LogLevel.Warning,
            "Database {Operation} {Result} in {DurationMs}ms, {RecordCount} records",
            operation, success ? "succeeded" : "failed", duration.TotalMilliseconds, recordCount);
    }

    public void LogMessageProcessing(string topic, int payloadSize, TimeSpan duration, bool success)
    {
        // Success logs at Trace, the most verbose level, since this runs once per message;
        // failures rise to Warning.
        _logger.Log(success ? LogLevel.Trace : LogLevel.Warning,
            "Message on {Topic} ({PayloadSize} bytes) {Result} in {DurationMs}ms",
            topic, payloadSize, success ? "processed" : "failed", duration.TotalMilliseconds);
    }

    public void LogRetentionOperation(string operation, int deletedCount, int archivedCount, TimeSpan duration)
    {
        // Retention results always log at Information, whatever the counts.
        _logger.LogInformation("Retention {Operation}: {DeletedCount} deleted, {ArchivedCount} archived in {DurationMs}ms",
            operation, deletedCount, archivedCount, duration.TotalMilliseconds);
    }
}
