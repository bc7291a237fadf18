using System.ComponentModel.DataAnnotations;

namespace MQTTBridge.Configuration;

public class DatabaseConfiguration
{
    [Required]
    [StringLength(1000, MinimumLength = 1)]
    public string ConnectionString { get; set; } = string.Empty;

    /// <summary>
    /// WindowsIntegrated needs no user or password in ConnectionString.
    /// </summary>
    public AuthenticationType AuthType { get; set; } = AuthenticationType.SqlServer;

    [Range(1, 1000)]
    public int ConnectionPoolSize { get; set; } = 100;

    /// <summary>
    /// BatchSize and BatchTimeout bound one batch: whichever limit is reached first ends it, for
    /// example 1000 messages or 5 seconds.
    /// </summary>
    [Range(1, 10000)]
    public int BatchSize { get; set; } = 1000;

    [Range(typeof(TimeSpan), "00:00:01", "00:10:00")]
    public TimeSpan BatchTimeout { get; set; } = TimeSpan.FromSeconds(5);
    
    [Required]
    [StringLength(128, MinimumLength = 1)]
    public string MessagesTableName { get; set; } = "MqttMessages";
    
    [Required]
    [StringLength(128, MinimumLength = 1)]
    public string MessageDataTableName { get; set; } = "MqttMessageData";

    public Dictionary<string, string> ColumnMappings { get; set; } = new();

    [Range(1, 300)]
    public int CommandTimeout { get; set; } = 30;

    [Range(0, 10)]
    public int MaxRetryAttempts { get; set; } = 3;

    /// <summary>
    /// The range starts at 100, which lets a buffer hold at least a small batch; keep BatchSize at
    /// or below this value.
    /// </summary>
    [Range(100, 50000)]
    public int MaxBufferSize { get; set; } = 10000;

    [Range(typeof(TimeSpan), "00:00:01", "00:05:00")]
    public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(30);

    public bool EnableParallelProcessing { get; set; } = true;

    /// <summary>
    /// The default is the processor count, but the range check rejects it on machines with more
    /// than 16 processors, so set this value there.
    /// </summary>
    [Range(1, 16)]
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

    public TransactionIsolationLevel BulkInsertIsolationLevel { get; set; } = TransactionIsolationLevel.ReadCommitted;

    public TransactionIsolationLevel RetentionIsolationLevel { get; set; } = TransactionIsolationLevel.ReadCommitted;

    /// <summary>
    /// Schema work defaults to Serializable so that two instances creating tables at once are
    /// ordered.
    /// </summary>
    public TransactionIsolationLevel SchemaIsolationLevel { get; set; } = TransactionIsolationLevel.Serializable;
}

/// <summary>
/// Transaction isolation levels for database operations
/// </summary>
public enum TransactionIsolationLevel
{
    /// <summary>
    /// Use database/connection default isolation level
    /// </summary>
    Unspecified,

    /// <summary>
    /// Read committed - prevents dirty reads
    /// </summary>
    ReadCommitted,

    /// <summary>
    /// Repeatable read - prevents dirty reads and non-repeatable reads
    /// </summary>
    RepeatableRead,

    /// <summary>
    /// Serializable - highest isolation, prevents all phenomena
    /// </summary>
    Serializable,

    /// <summary>
    /// Read uncommitted - allows dirty reads (lowest isolation)
    /// </summary>
    ReadUncommitted,

    /// <summary>
    /// Snapshot isolation (SQL Server specific)
    /// </summary>
    Snapshot
}

/// <summary>
/// Database authentication type selection
/// </summary>
public enum AuthenticationType
{
    /// <summary>
    /// SQL Server Authentication (username/password)
    /// </summary>
    SqlServer,
    
    /// <summary>
    /// Windows Integrated Authentication (recommended for Kerberos with managed accounts)
    /// </summary>
    WindowsIntegrated
}
