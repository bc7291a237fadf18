/*
 * Retries an async operation in a loop: a failure that passes the filters is logged and followed
 * by a delay that doubles up to a cap, while the last failure, or any failure the filters reject,
 * propagates unchanged. The two static factories build predicates for the retryPredicate argument
 * that accept transient database or MQTT errors.
 */
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using MQTTnet.Exceptions;

namespace MQTTBridge.Services;

/// <summary>
/// Runs an operation again after a failure, with an exponential back-off from baseDelay capped at
/// maxDelay. maxAttempts counts every attempt, maxRetries the attempts after the first.
/// </summary>
public class RetryService
{
    /// <summary>
    /// A SqlException is retried when any one of its errors carries one of these numbers.
    /// </summary>
    private static readonly int[] TransientSqlErrors = { -2, 20, 53, 64, 121, 233, 1205, 4060, 10053, 10054, 10060, 10061, 40143, 40197, 40501, 40613, 49918, 49919, 49920 };

    private readonly ILogger<RetryService> _logger;

    public RetryService(ILogger<RetryService> logger)
    {
        _logger = logger;
    }

    public Task ExecuteWithRetryAsync(
        Func<Task> operation,
        string operationName,
        int? maxRetries = null,
        int? maxAttempts = null,
        TimeSpan? baseDelay = null,
        TimeSpan? maxDelay = null,
        Func<Exception, bool>? retryPredicate = null,
        object? context = null,
        CancellationToken cancellationToken = default)
    {
        // The operation is wrapped to return true so both overloads share one loop.
        return ExecuteWithRetryAsync(async () => { await operation(); return true; }, operationName,
            maxRetries, maxAttempts, baseDelay, maxDelay, retryPredicate, context, cancellationToken);
    }

    public async Task<T> ExecuteWithRetryAsync<T>(
        Func<Task<T>> operation,
        string operationName,
        int? maxRetries = null,
        int? maxAttempts = null,
        TimeSpan? baseDelay = null,
        TimeSpan? maxDelay = null,
        Func<Exception, bool>? retryPredicate = null,
        object? context = null,
        CancellationToken cancellationToken = default)
    {
        // maxAttempts wins over maxRetries; with neither, 3 retries give 4 attempts. Any count
        // below 1 still runs the operation once, since the filter fails on the first error.
        var attempts = maxAttempts ?? (maxRetries ?? 3) + 1;
        var delay = baseDelay ?? TimeSpan.FromSeconds(1);
        var cap = maxDelay ?? TimeSpan.FromSeconds(30);

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Because the filter is a when clause, the last attempt, cancellation and errors
                // the predicate rejects are rethrown with their original stack.
                return await operation();
            }
            catch (Exception ex) when (attempt < attempts
                && ex is not OperationCanceledException
                && !cancellationToken.IsCancellationRequested
                && (retryPredicate?.Invoke(ex) ?? true))
            {
                _logger.LogWarning(ex, "{OperationName} failed on attempt {Attempt} of {MaxAttempts}, retrying in {DelayMs}ms {@Context}",
                    operationName, attempt, attempts, delay.TotalMilliseconds, context);
                // Cancelling during the wait ends the loop with OperationCanceledException instead
                // of the last error.
                await Task.Delay(delay, cancellationToken);
                // With the default 1 s base and 30 s cap, the waits run 1, 2, 4, 8, 16, 30, 30 s.
                delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, cap.Ticks));
            }
        }
    }

    /// <summary>
    /// Transient SqlException numbers, timeouts and broken connections.
    /// </summary>
    public static Func<Exception, bool> CreateDatabaseRetryPredicate() => ex => ex switch
    {
        SqlException sql => sql.Errors.Cast<SqlError>().Any(e => TransientSqlErrors.Contains(e.Number)),
        TimeoutException or SocketException or IOException => true,
        InvalidOperationException => ex.InnerException is SocketException or IOException,
        _ => false
    };

    /// <summary>
    /// MQTTnet communication errors (timeouts included), socket errors and timeouts.
    /// </summary>
    public static Func<Exception, bool> CreateMqttRetryPredicate() => ex =>
        ex is MqttCommunicationException or SocketException or TimeoutException;
}
