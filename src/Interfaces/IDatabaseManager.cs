using MQTTBridge.Models;

namespace MQTTBridge.Interfaces;

public interface IDatabaseManager
{
    Task InitializeSchemaAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Messages passed in one call are written as one bulk operation with BulkInsertIsolationLevel.
    /// </summary>
    Task BulkInsertMessagesAsync(IEnumerable<ProcessedMessage> messages, CancellationToken cancellationToken = default);
    Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Runs with RetentionIsolationLevel from DatabaseConfiguration.
    /// </summary>
    Task ExecuteRetentionPolicyAsync(RetentionPolicy policy, CancellationToken cancellationToken = default);

    bool IsConnected { get; }
    /// <summary>
    /// Counts stored messages, not received ones.
    /// </summary>
    long MessagesStored { get; }

    Task DisconnectAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get current bulk insert performance metrics
    /// </summary>
    /// <returns>Bulk insert metrics</returns>
    BulkInsertMetrics GetBulkInsertMetrics();
    
    /// <summary>
    /// Get current transaction configuration
    /// </summary>
    /// <returns>Transaction configuration</returns>
    TransactionConfiguration GetTransactionConfiguration();
}
