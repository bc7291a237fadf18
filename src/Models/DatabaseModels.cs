/*
 * Plain data classes with no logic of their own: a retention policy that MQTTBridgeService builds
 * for each retention run, plus settings records for bulk inserts and transaction isolation levels.
 */
using MQTTBridge.Configuration;

namespace MQTTBridge.Models;

/// <summary>
/// A null TopicPattern applies the policy to every topic; otherwise it is a LIKE pattern.
/// </summary>
public class RetentionPolicy
{
    public int RetentionDays { get; set; }
    public string? TopicPattern { get; set; }
    /// <summary>
    /// MQTTBridgeService copies these two archive settings from the retention configuration into
    /// every policy it builds.
    /// </summary>
    public bool ArchiveBeforeDelete { get; set; }
    public string? ArchiveTableName { get; set; }
}

public class BulkInsertMetrics
{
    public int ConnectionPoolSize { get; set; }
    public int BatchSize { get; set; }
    public TimeSpan BatchTimeout { get; set; }
    public int MaxBufferSize { get; set; }
    public bool EnableParallelProcessing { get; set; }
    public int MaxDegreeOfParallelism { get; set; }
    public bool IsConnected { get; set; }
}

public class TransactionConfiguration
{
    public TransactionIsolationLevel BulkInsertIsolationLevel { get; set; }
    public TransactionIsolationLevel RetentionIsolationLevel { get; set; }
    public TransactionIsolationLevel SchemaIsolationLevel { get; set; }
}
