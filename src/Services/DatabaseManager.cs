/*
 * Writes processed MQTT messages to SQL Server and maintains the tables that hold them.
 * InitializeSchemaAsync creates a messages table and a property table whose foreign key references
 * it. BulkInsertMessagesAsync streams a batch into both tables through SqlBulkCopy, and
 * ExecuteRetentionPolicyAsync can copy old rows to an archive table before deleting them. Each
 * public write runs through RetryService, and every attempt opens its own connection and a
 * transaction whose isolation level comes from configuration, so a failed attempt is rolled back
 * whole before the next one starts. A semaphore sized by ConnectionPoolSize limits how many bulk
 * inserts and retention runs proceed at once, and _isConnected follows the most recent connection
 * open, test or disconnect.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;

namespace MQTTBridge.Services
{
    /// <summary>
    /// Database manager for SQL Server operations optimized for BI readiness.
    /// Provides bulk insert operations, schema management, and retention policy execution.
    /// </summary>
    public class DatabaseManager : IDatabaseManager, IDisposable
    {
        /// <summary>
        /// Configuration object taken from IOptions.Value in the constructor; every operation reads
        /// its table names, timeouts, batch sizes, parallelism settings and isolation levels from
        /// it.
        /// </summary>
        private readonly DatabaseConfiguration _config;
        private readonly ILogger<DatabaseManager> _logger;
        private readonly LoggingService _loggingService;
        private readonly RetryService _retryService;
        /// <summary>
        /// Optional collaborator; every use goes through the null-conditional operator, so metrics
        /// are skipped when no monitor was supplied.
        /// </summary>
        private readonly PerformanceMonitoringService? _performanceMonitoring;
        /// <summary>
        /// Gates BulkInsertMessagesAsync and ExecuteRetentionPolicyAsync only; with
        /// ConnectionPoolSize 4, a fifth concurrent caller waits until one of the four releases.
        /// InitializeSchemaAsync and TestConnectionAsync open connections without taking a slot.
        /// </summary>
        private readonly SemaphoreSlim _connectionSemaphore;
        /// <summary>
        /// Written by CreateConnectionAsync, TestConnectionAsync and DisconnectAsync from whatever
        /// thread runs them; volatile so that IsConnected readers see the latest write.
        /// </summary>
        private volatile bool _isConnected;
        private bool _disposed;
        /// <summary>
        /// Running total changed only with Interlocked.Add and read with Interlocked.Read, so the
        /// 64-bit value is never seen half-written, even on platforms where a plain long access is
        /// not atomic.
        /// </summary>
        private long _messagesStored;

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseManager"/> class.
        /// </summary>
        /// <param name="config">Database configuration.</param>
        /// <param name="logger">Logger instance for structured logging.</param>
        /// <param name="loggingService">Structured logging service.</param>
        /// <param name="retryService">Retry service for transient fault handling.</param>
        /// <param name="performanceMonitoring">Performance monitoring service for metrics collection.</param>
        public DatabaseManager(
            IOptions<DatabaseConfiguration> config,
            ILogger<DatabaseManager> logger,
            LoggingService loggingService,
            RetryService retryService,
            PerformanceMonitoringService? performanceMonitoring = null)
        {
            // Checked before .Value is read, so a null options object gives ArgumentNullException
            // rather than NullReferenceException.
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            _config = config.Value ?? throw new ArgumentNullException(nameof(config), "Configuration value cannot be null");
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _loggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
            _retryService = retryService ?? throw new ArgumentNullException(nameof(retryService));
            _performanceMonitoring = performanceMonitoring;
            
            // Initial and maximum counts are equal, so every slot starts free. A
            // ConnectionPoolSize of zero or less makes SemaphoreSlim throw
            // ArgumentOutOfRangeException here.
            _connectionSemaphore = new SemaphoreSlim(_config.ConnectionPoolSize, _config.ConnectionPoolSize);
        }

        /// <summary>
        /// Gets a value indicating whether the database connection is established.
        /// </summary>
        public bool IsConnected => _isConnected;

        /// <summary>
        /// Gets the total number of messages stored.
        /// </summary>
        public long MessagesStored => Interlocked.Read(ref _messagesStored);

        /// <summary>
        /// Initializes the database schema, creating tables and indexes as needed.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task representing the asynchronous schema initialization.</returns>
        public async Task InitializeSchemaAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Initializing database schema...");
            
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // The lambda is the unit RetryService repeats; each attempt opens a new connection
                // and transaction, so a retry never continues a half-finished earlier attempt.
                await _retryService.ExecuteWithRetryAsync(async () =>
                {
                    await using var connection = await CreateConnectionAsync(cancellationToken);
                    await using var transaction = connection.BeginTransaction(ConvertIsolationLevel(_config.SchemaIsolationLevel));
                    
                    try
                    {
                        // The messages table is created first because the data table's foreign key
                        // references it. Both run in one transaction, so a failure in the second
                        // undoes the first as well.
                        await CreateMessagesTableAsync(connection, transaction, cancellationToken);
                        await CreateMessageDataTableAsync(connection, transaction, cancellationToken);
                        
                        transaction.Commit();
                        _logger.LogDebug("Schema initialization transaction committed successfully with isolation level {IsolationLevel}", _config.SchemaIsolationLevel);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Schema initialization transaction rollback initiated due to error");
                        // Rolls back before rethrowing, so the retry service sees the original
                        // exception and can decide whether to try again.
                        transaction.Rollback();
                        throw;
                    }
                },
                "DatabaseSchemaInitialization",
                maxAttempts: _config.MaxRetryAttempts + 1,
                retryPredicate: RetryService.CreateDatabaseRetryPredicate(),
                cancellationToken: cancellationToken);

                stopwatch.Stop();
                // Record count is 0 because schema work writes no message rows; the false variant
                // in the catch below marks the failure.
                _loggingService.LogDatabaseOperation("SchemaInitialization", stopwatch.Elapsed, 0, true);
                _logger.LogInformation("Database schema initialized successfully in {Duration}ms", stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _loggingService.LogDatabaseOperation("SchemaInitialization", stopwatch.Elapsed, 0, false);
                _loggingService.LogError(ex, "DatabaseSchemaInitialization");
                // Rethrown after logging, so startup code that calls this still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Performs bulk insert of messages using SqlBulkCopy for optimal performance.
        /// </summary>
        /// <param name="messages">The messages to insert.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task representing the asynchronous bulk insert operation.</returns>
        public async Task BulkInsertMessagesAsync(IEnumerable<ProcessedMessage> messages, CancellationToken cancellationToken = default)
        {
            // An empty batch returns at once, without waiting on the semaphore, logging or
            // touching the counter; a null sequence makes the LINQ call throw
            // ArgumentNullException.
            if (!messages.Any())
                return;

            // Materialised once so that every retry attempt inserts the same messages and the
            // count used in logs and metrics stays fixed.
            var messageList = messages.ToList();
            _logger.LogDebug("Starting bulk insert of {MessageCount} messages", messageList.Count);

            var stopwatch = Stopwatch.StartNew();
            
            // Awaited before the try block, so if cancellation fires during the wait, the finally
            // does not release a slot that was never acquired.
            await _connectionSemaphore.WaitAsync(cancellationToken);
            
            try
            {
                await _retryService.ExecuteWithRetryAsync(async () =>
                {
                    await using var connection = await CreateConnectionAsync(cancellationToken);
                    await using var transaction = connection.BeginTransaction(ConvertIsolationLevel(_config.BulkInsertIsolationLevel));
                    
                    try
                    {
                        // Session settings are applied before any copy runs; a failure inside that
                        // helper is logged and swallowed, so it never aborts the insert.
                        await OptimizeConnectionForBulkOperationsAsync(connection, transaction, cancellationToken);
                        // Main rows go in before property rows because the property table's
                        // foreign key, checked under CheckConstraints, needs each MessageId to
                        // exist already in the same transaction.
                        await BulkInsertMainMessagesAsync(connection, transaction, messageList, cancellationToken);
                        
                        // Keeps only messages whose ParsedData is non-null and has at least one
                        // entry; if none qualify, the second bulk copy is skipped entirely.
                        var messagesWithParsedData = messageList.Where(m => m.ParsedData?.Any() == true).ToList();
                        if (messagesWithParsedData.Any())
                        {
                            await BulkInsertParsedDataAsync(connection, transaction, messagesWithParsedData, cancellationToken);
                        }
                        
                        // Commit happens only after both copies succeed; an exception from either
                        // one rolls back the main rows too, so a retry starts again from an empty
                        // state.
                        transaction.Commit();
                        _logger.LogDebug("Transaction committed successfully for {MessageCount} messages with isolation level {IsolationLevel}", 
                            messageList.Count, _config.BulkInsertIsolationLevel);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Transaction rollback initiated for {MessageCount} messages due to error", messageList.Count);
                        transaction.Rollback();
                        throw;
                    }
                },
                "BulkInsertMessages",
                maxAttempts: _config.MaxRetryAttempts + 1,
                retryPredicate: RetryService.CreateDatabaseRetryPredicate(),
                context: new { MessageCount = messageList.Count },
                cancellationToken: cancellationToken);

                // Counted only after the retry service returns successfully, and by message count
                // alone; parsed property rows are not added to this total.
                Interlocked.Add(ref _messagesStored, messageList.Count);
                
                stopwatch.Stop();
                _loggingService.LogDatabaseOperation("BulkInsert", stopwatch.Elapsed, messageList.Count, true);
                
                _performanceMonitoring?.RecordDatabaseWrite(messageList.Count, stopwatch.Elapsed);
                
                // The rate divides by at least 0.001 seconds to avoid dividing by zero: 500
                // messages finishing in 0 ms are logged as 500000 msg/sec.
                _logger.LogDebug("Successfully bulk inserted {MessageCount} messages in {Duration}ms ({Rate} msg/sec)", 
                    messageList.Count, stopwatch.ElapsedMilliseconds, messageList.Count / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001));
            }
            catch
            {
                stopwatch.Stop();
                _loggingService.LogDatabaseOperation("BulkInsert", stopwatch.Elapsed, messageList.Count, false);
                // Recorded once per failed call, after all retry attempts are exhausted, not once
                // per attempt.
                _performanceMonitoring?.RecordError("database_write");
                throw;
            }
            finally
            {
                // Runs on success, on failure and on cancellation alike, so a slot taken above is
                // always returned.
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Tests the database connection and permissions.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>True if connection is successful; otherwise, false.</returns>
        public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // Uses a fixed three attempts instead of the configured retry count, so a health
                // check stays short.
                var result = await _retryService.ExecuteWithRetryAsync(async () =>
                {
                    await using var connection = await CreateConnectionAsync(cancellationToken);
                    
                    // Test basic connectivity
                    await using var command = new SqlCommand("SELECT 1", connection);
                    command.CommandTimeout = _config.CommandTimeout;
                    
                    var scalar = await command.ExecuteScalarAsync(cancellationToken);
                    // SELECT 1 returns a single value, so any non-null scalar counts as a working
                    // connection.
                    return scalar != null;
                },
                "DatabaseConnectionTest",
                maxAttempts: 3,
                retryPredicate: RetryService.CreateDatabaseRetryPredicate(),
                cancellationToken: cancellationToken);
                
                // Overwrites whatever CreateConnectionAsync set, so the flag ends up reflecting
                // the query result as well as the open.
                _isConnected = result;
                
                stopwatch.Stop();
                _loggingService.LogDatabaseOperation("ConnectionTest", stopwatch.Elapsed, 0, result);
                
                if (_isConnected)
                {
                    _logger.LogDebug("Database connection test successful");
                }
                
                return _isConnected;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _loggingService.LogDatabaseOperation("ConnectionTest", stopwatch.Elapsed, 0, false);
                _loggingService.LogError(ex, "DatabaseConnectionTest");
                
                _isConnected = false;
                return false;
            }
        }

        /// <summary>
        /// Executes a retention policy to cleanup or archive old messages.
        /// </summary>
        /// <param name="policy">The retention policy configuration.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task representing the asynchronous retention operation.</returns>
        public async Task ExecuteRetentionPolicyAsync(RetentionPolicy policy, CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Executing retention policy: {RetentionDays} days, Topic: {TopicPattern}", 
                policy.RetentionDays, policy.TopicPattern ?? "All");
            
            var stopwatch = Stopwatch.StartNew();
            // Captured by the retry lambda and overwritten by each attempt, so after success it
            // holds the count from the attempt that committed.
            var deletedCount = 0;

            await _connectionSemaphore.WaitAsync(cancellationToken);
            
            try
            {
                await _retryService.ExecuteWithRetryAsync(async () =>
                {
                    await using var connection = await CreateConnectionAsync(cancellationToken);
                    await using var transaction = connection.BeginTransaction(ConvertIsolationLevel(_config.RetentionIsolationLevel));
                    
                    try
                    {
                        // Computed inside each attempt, so a retry moves the cutoff forward
                        // slightly. With RetentionDays 30 at 12:00 UTC, rows with
                        // ReceivedTimestamp before 12:00 thirty days earlier qualify; a value of 0
                        // selects everything received before the current moment.
                        var cutoffDate = DateTime.UtcNow.AddDays(-policy.RetentionDays);

                        // Archiving needs both the flag and a non-empty table name. It runs before
                        // the delete in the same transaction, so the copy and the removal commit
                        // or roll back together.
                        if (policy.ArchiveBeforeDelete && !string.IsNullOrEmpty(policy.ArchiveTableName))
                        {
                            await ArchiveOldMessagesAsync(connection, transaction, cutoffDate, policy, cancellationToken);
                        }

                        deletedCount = await DeleteOldMessagesAsync(connection, transaction, cutoffDate, policy, cancellationToken);
                        
                        transaction.Commit();
                        _logger.LogDebug("Retention transaction committed successfully, deleted {DeletedCount} messages with isolation level {IsolationLevel}", 
                            deletedCount, _config.RetentionIsolationLevel);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Retention transaction rollback initiated due to error");
                        transaction.Rollback();
                        throw;
                    }
                },
                "RetentionPolicyExecution",
                maxAttempts: _config.MaxRetryAttempts + 1,
                retryPredicate: RetryService.CreateDatabaseRetryPredicate(),
                context: new { RetentionDays = policy.RetentionDays, TopicPattern = policy.TopicPattern },
                cancellationToken: cancellationToken);
                
                stopwatch.Stop();
                // Passes the deleted count and 0 for the second count, even when rows were
                // archived, because ArchiveOldMessagesAsync does not return how many rows it
                // copied.
                _loggingService.LogRetentionOperation("DataRetention", deletedCount, 0, stopwatch.Elapsed);
                _logger.LogInformation("Retention policy executed successfully. Deleted {DeletedCount} messages in {Duration}ms", 
                    deletedCount, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _loggingService.LogError(ex, "RetentionPolicyExecution", new { 
                    RetentionDays = policy.RetentionDays, 
                    TopicPattern = policy.TopicPattern, 
                    Duration = stopwatch.Elapsed.TotalMilliseconds 
                });
                // Rethrown after logging; the finally below still releases the semaphore slot.
                throw;
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Builds the connection string for the configured authentication type.
        /// </summary>
        internal static string BuildConnectionString(DatabaseConfiguration config)
        {
            var connectionString = config.ConnectionString;
            
            // Only WindowsIntegrated rewrites the string; every other authentication type returns
            // the configured connection string unchanged.
            if (config.AuthType == AuthenticationType.WindowsIntegrated)
            {
                var builder = new SqlConnectionStringBuilder(connectionString)
                {
                    IntegratedSecurity = true
                };
                // Removes any SQL login credentials so that they are not sent alongside integrated
                // security.
                builder.Remove("User ID");
                builder.Remove("Password");
                connectionString = builder.ConnectionString;
            }

            return connectionString;
        }

        /// <summary>
        /// Creates and configures a SQL Server connection.
        /// </summary>
        private async Task<SqlConnection> CreateConnectionAsync(CancellationToken cancellationToken)
        {
            // The connection string is rebuilt on every call from the current configuration
            // object.
            var connection = new SqlConnection(BuildConnectionString(_config));
            
            try
            {
                // Opening here means every caller receives a ready connection and owns its
                // disposal, which each caller does with await using.
                await connection.OpenAsync(cancellationToken);
                _isConnected = true;
                return connection;
            }
            catch (Exception ex)
            {
                // Disposed here because the caller never receives the connection when the open
                // fails.
                connection.Dispose();
                _isConnected = false;
                _loggingService.LogError(ex, "DatabaseConnectionCreation", new { 
                    AuthType = _config.AuthType,
                    ConnectionTimeout = _config.CommandTimeout
                });
                throw;
            }
        }

        /// <summary>
        /// Converts the configuration enum to System.Data.IsolationLevel.
        /// </summary>
        private System.Data.IsolationLevel ConvertIsolationLevel(Configuration.TransactionIsolationLevel level)
        {
            // Maps each configuration value to the System.Data value of the same name; any value
            // outside the listed cases falls back to ReadCommitted.
            return level switch
            {
                Configuration.TransactionIsolationLevel.ReadCommitted => System.Data.IsolationLevel.ReadCommitted,
                Configuration.TransactionIsolationLevel.RepeatableRead => System.Data.IsolationLevel.RepeatableRead,
                Configuration.TransactionIsolationLevel.Serializable => System.Data.IsolationLevel.Serializable,
                Configuration.TransactionIsolationLevel.ReadUncommitted => System.Data.IsolationLevel.ReadUncommitted,
                Configuration.TransactionIsolationLevel.Snapshot => System.Data.IsolationLevel.Snapshot,
                Configuration.TransactionIsolationLevel.Unspecified => System.Data.IsolationLevel.Unspecified,
                _ => System.Data.IsolationLevel.ReadCommitted
            };
        }

        /// <summary>
        /// Escapes a name for use inside a bracketed SQL identifier.
        /// </summary>
        internal static string? EscapeIdentifier(string? name) => name?.Replace("]", "]]");

        /// <summary>
        /// Creates the messages table if it doesn't exist.
        /// </summary>
        private async Task CreateMessagesTableAsync(SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
        {
            var tableName = _config.MessagesTableName;
            // The escaped form goes only into the bracketed identifiers below; the raw name is
            // passed to @TableName for the sys.tables lookup. For example, a]b becomes a]]b, which
            // still reads as a single name inside brackets.
            var safeTableName = EscapeIdentifier(tableName);
            // The whole block, indexes included, runs only when no table of that name exists in
            // any schema. An existing table is left as it is and its indexes are not checked,
            // which lets this run on every start.
            var sql = $@"
            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = @TableName)
            BEGIN
                CREATE TABLE [dbo].[{safeTableName}] (
                    [MessageId] UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    [Topic] NVARCHAR(500) NOT NULL,
                    [PayloadText] NVARCHAR(MAX),
                    [PayloadBinary] VARBINARY(MAX),
                    [QoSLevel] TINYINT NOT NULL,
                    [ReceivedTimestamp] DATETIME2(3) NOT NULL,
                    [ProcessedTimestamp] DATETIME2(3) NOT NULL,
                    [IsRetained] BIT NOT NULL DEFAULT 0,
                    [UserProperties] NVARCHAR(MAX)
                );

                -- Create indexes for BI-ready querying
                CREATE NONCLUSTERED INDEX [IX_{safeTableName}_Topic_Timestamp] 
                ON [dbo].[{safeTableName}] ([Topic], [ReceivedTimestamp]);
                
                CREATE NONCLUSTERED INDEX [IX_{safeTableName}_Timestamp] 
                ON [dbo].[{safeTableName}] ([ReceivedTimestamp]);
                
                CREATE NONCLUSTERED INDEX [IX_{safeTableName}_QoS] 
                ON [dbo].[{safeTableName}] ([QoSLevel]);
            END";

            await using var command = new SqlCommand(sql, connection, transaction);
            command.CommandTimeout = _config.CommandTimeout;
            // A null table name is passed as an empty string, so the parameter always has a value.
            command.Parameters.AddWithValue("@TableName", tableName ?? string.Empty);
            await command.ExecuteNonQueryAsync(cancellationToken);
            _logger.LogDebug("Messages table [{TableName}] created or verified", tableName);
        }

        /// <summary>
        /// Creates the message data table for parsed data if it doesn't exist.
        /// </summary>
        private async Task CreateMessageDataTableAsync(SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
        {
            var dataTableName = _config.MessageDataTableName;
            var messagesTableName = _config.MessagesTableName;
            var safeDataTableName = EscapeIdentifier(dataTableName);
            var safeMessagesTableName = EscapeIdentifier(messagesTableName);
            // The foreign key uses ON DELETE CASCADE, so deleting a message row also removes its
            // property rows; DeleteOldMessagesAsync relies on this when it deletes only from the
            // messages table.
            var sql = $@"
            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = @TableName)
            BEGIN
                CREATE TABLE [dbo].[{safeDataTableName}] (
                    [MessageId] UNIQUEIDENTIFIER NOT NULL,
                    [PropertyName] NVARCHAR(255) NOT NULL,
                    [PropertyValue] NVARCHAR(1024),
                    [DataType] NVARCHAR(50),
                    CONSTRAINT [FK_{safeDataTableName}_MessageId] 
                        FOREIGN KEY ([MessageId]) REFERENCES [dbo].[{safeMessagesTableName}]([MessageId]) 
                        ON DELETE CASCADE
                );

                -- Create indexes for efficient querying
                CREATE NONCLUSTERED INDEX [IX_{safeDataTableName}_MessageId] 
                ON [dbo].[{safeDataTableName}] ([MessageId]);
                
                CREATE NONCLUSTERED INDEX [IX_{safeDataTableName}_Property] 
                ON [dbo].[{safeDataTableName}] ([PropertyName], [PropertyValue]);
            END";

            await using var command = new SqlCommand(sql, connection, transaction);
            command.CommandTimeout = _config.CommandTimeout;
            command.Parameters.AddWithValue("@TableName", dataTableName ?? string.Empty);
            await command.ExecuteNonQueryAsync(cancellationToken);
            _logger.LogDebug("Message data table [{TableName}] created or verified", dataTableName);
        }

        /// <summary>
        /// Performs bulk insert of main message data using SqlBulkCopy.
        /// </summary>
        private async Task BulkInsertMainMessagesAsync(SqlConnection connection, SqlTransaction transaction, 
            List<ProcessedMessage> messages, CancellationToken cancellationToken)
        {
            // CheckConstraints makes the server enforce constraints during the copy, which
            // SqlBulkCopy otherwise skips, and FireTriggers runs insert triggers on the
            // destination table.
            using var bulkCopy = new SqlBulkCopy(connection, 
                SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers, transaction);
            
            bulkCopy.DestinationTableName = $"[dbo].[{_config.MessagesTableName}]";
            bulkCopy.BatchSize = _config.BatchSize;
            // The cast truncates: a BatchTimeout of 30.9 seconds becomes 30.
            bulkCopy.BulkCopyTimeout = (int)_config.BatchTimeout.TotalSeconds;
            bulkCopy.EnableStreaming = true;
            // Progress is logged about ten times per batch: BatchSize 5000 gives 500. A BatchSize
            // under 10 would give 0, so the floor of 1 keeps the value positive.
            bulkCopy.NotifyAfter = Math.Max(1, _config.BatchSize / 10);
            
            bulkCopy.SqlRowsCopied += (sender, e) =>
            {
                _logger.LogDebug("Bulk copy progress: {RowsCopied} rows copied", e.RowsCopied);
            };

            var dataTable = new DataTable();
            // Preallocates row storage for one row per message.
            dataTable.MinimumCapacity = messages.Count;
            
            // These column names are the ones CreateDataRow fills in and ApplyColumnMappings maps,
            // so the three must change together.
            dataTable.Columns.Add("MessageId", typeof(Guid));
            dataTable.Columns.Add("Topic", typeof(string));
            dataTable.Columns.Add("PayloadText", typeof(string));
            dataTable.Columns.Add("PayloadBinary", typeof(byte[]));
            dataTable.Columns.Add("QoSLevel", typeof(byte));
            dataTable.Columns.Add("ReceivedTimestamp", typeof(DateTime));
            dataTable.Columns.Add("ProcessedTimestamp", typeof(DateTime));
            dataTable.Columns.Add("IsRetained", typeof(bool));
            dataTable.Columns.Add("UserProperties", typeof(string));

            ApplyColumnMappings(bulkCopy, dataTable);

            // Parallel population applies only above 1000 messages; exactly 1000 still takes the
            // sequential path.
            if (_config.EnableParallelProcessing && messages.Count > 1000)
            {
                await PopulateDataTableParallelAsync(dataTable, messages, cancellationToken);
            }
            else
            {
                PopulateDataTableSequential(dataTable, messages);
            }

            var stopwatch = Stopwatch.StartNew();
            // The whole table is sent in one call, and the server commits it in BatchSize chunks
            // inside the surrounding transaction.
            await bulkCopy.WriteToServerAsync(dataTable, cancellationToken);
            stopwatch.Stop();
            
            _logger.LogDebug("Bulk copy completed: {MessageCount} messages in {Duration}ms ({Rate} msg/sec)", 
                messages.Count, stopwatch.ElapsedMilliseconds, messages.Count / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001));
        }

        /// <summary>
        /// Applies column mappings to the bulk copy operation.
        /// </summary>
        private void ApplyColumnMappings(SqlBulkCopy bulkCopy, DataTable dataTable)
        {
            // Each source column goes to its configured target if one is listed, otherwise to a
            // column of the same name. For example, a mapping of Topic to MqttTopic sends the
            // Topic column there and leaves the other eight unchanged. Mapping by name makes the
            // column order in the destination table irrelevant.
            if (_config.ColumnMappings.Any())
            {
                foreach (DataColumn column in dataTable.Columns)
                {
                    var targetColumn = _config.ColumnMappings.ContainsKey(column.ColumnName) 
                        ? _config.ColumnMappings[column.ColumnName] 
                        : column.ColumnName;
                    
                    bulkCopy.ColumnMappings.Add(column.ColumnName, targetColumn);
                }
            }
            else
            {
                foreach (DataColumn column in dataTable.Columns)
                {
                    bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
                }
            }
        }

        /// <summary>
        /// Populates data table using parallel processing for large datasets.
        /// </summary>
        private async Task PopulateDataTableParallelAsync(DataTable dataTable, List<ProcessedMessage> messages, CancellationToken cancellationToken)
        {
            // The true argument enables load balancing, so threads take small chunks as they go
            // rather than fixed equal ranges.
            var partitioner = Partitioner.Create(messages, true);
            // MaxDegreeOfParallelism of -1 means no limit; 0 or any value below -1 makes the
            // ParallelOptions setter throw ArgumentOutOfRangeException.
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = _config.MaxDegreeOfParallelism
            };

            // A DataTable is not safe from several threads at once, so each row is built under a
            // lock on the table, and rows are added to the table only afterwards, on one thread.
            var rows = new ConcurrentBag<DataRow>();
            
            // Parallel.ForEach blocks its caller, so it is moved onto a thread-pool thread;
            // cancellation surfaces as OperationCanceledException, which the surrounding
            // transaction turns into a rollback.
            await Task.Run(() =>
            {
                Parallel.ForEach(partitioner, parallelOptions, message =>
                {
                    DataRow row;
                    lock (dataTable)
                    {
                        row = CreateDataRow(dataTable, message);
                    }
                    rows.Add(row);
                });
            }, cancellationToken);

            // Rows reach the table in the bag's enumeration order, which need not match the order
            // of the message list.
            foreach (var row in rows)
            {
                dataTable.Rows.Add(row);
            }
        }

        /// <summary>
        /// Populates data table sequentially for smaller datasets.
        /// </summary>
        private void PopulateDataTableSequential(DataTable dataTable, List<ProcessedMessage> messages)
        {
            foreach (var message in messages)
            {
                // Adds each row as soon as it is built; no locking is needed on this
                // single-threaded path.
                var row = CreateDataRow(dataTable, message);
                dataTable.Rows.Add(row);
            }
        }

        /// <summary>
        /// Populates parsed data table sequentially.
        /// </summary>
        private void PopulateParsedDataTableSequential(DataTable dataTable, List<ProcessedMessage> messages)
        {
            foreach (var message in messages)
            {
                if (message.ParsedData != null)
                {
                    foreach (var kvp in message.ParsedData)
                    {
                        var row = dataTable.NewRow();
                        row["MessageId"] = message.MessageId;
                        row["PropertyName"] = kvp.Key;
                        // A null value becomes an empty string with DataType null; the integer 42
                        // becomes PropertyValue 42 with DataType Int32.
                        row["PropertyValue"] = kvp.Value?.ToString() ?? string.Empty;
                        row["DataType"] = kvp.Value?.GetType().Name ?? "null";
                        dataTable.Rows.Add(row);
                    }
                }
            }
        }

        /// <summary>
        /// Populates parsed data table using parallel processing for large datasets.
        /// </summary>
        private async Task PopulateParsedDataTableParallelAsync(DataTable dataTable, List<ProcessedMessage> messages, CancellationToken cancellationToken)
        {
            // Filters again here, so this method also handles messages with null or empty
            // ParsedData when called directly.
            var messagesWithData = messages.Where(m => m.ParsedData?.Any() == true).ToList();
            var partitioner = Partitioner.Create(messagesWithData, true);
            var parallelOptions = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = _config.MaxDegreeOfParallelism
            };

            var rows = new ConcurrentBag<DataRow>();
            
            await Task.Run(() =>
            {
                Parallel.ForEach(partitioner, parallelOptions, message =>
                {
                    if (message.ParsedData != null)
                    {
                        foreach (var kvp in message.ParsedData)
                        {
                            // Built under a lock on the table, as in PopulateDataTableParallelAsync.
                            lock (dataTable)
                            {
                                var row = dataTable.NewRow();
                                row["MessageId"] = message.MessageId;
                                row["PropertyName"] = kvp.Key;
                                row["PropertyValue"] = kvp.Value?.ToString() ?? string.Empty;
                                row["DataType"] = kvp.Value?.GetType().Name ?? "null";
                                rows.Add(row);
                            }
                        }
                    }
                });
            }, cancellationToken);

            // Rows are added on this single thread after all workers finish, in the bag's
            // unordered sequence.
            foreach (var row in rows)
            {
                dataTable.Rows.Add(row);
            }
        }

        /// <summary>
        /// Creates a data row from a processed message.
        /// </summary>
        private DataRow CreateDataRow(DataTable dataTable, ProcessedMessage message)
        {
            // NewRow gives a row with the table's schema that is not yet part of Rows; callers add
            // it.
            var row = dataTable.NewRow();
            row["MessageId"] = message.MessageId;
            row["Topic"] = message.Topic;
            // DBNull.Value marks a missing optional field as SQL NULL; the cast to object lets the
            // ?? operator combine the two types.
            row["PayloadText"] = message.PayloadText ?? (object)DBNull.Value;
            row["PayloadBinary"] = message.PayloadBinary ?? (object)DBNull.Value;
            // Stored as a byte to match the TINYINT column created in CreateMessagesTableAsync.
            row["QoSLevel"] = (byte)message.QoSLevel;
            row["ReceivedTimestamp"] = message.ReceivedTimestamp;
            row["ProcessedTimestamp"] = message.ProcessedTimestamp;
            row["IsRetained"] = message.IsRetained;
            row["UserProperties"] = message.UserProperties ?? (object)DBNull.Value;
            return row;
        }

        /// <summary>
        /// Bulk insert of message properties using SqlBulkCopy.
        /// </summary>
        private async Task BulkInsertParsedDataAsync(SqlConnection connection, SqlTransaction transaction, 
            List<ProcessedMessage> messages, CancellationToken cancellationToken)
        {
            using var bulkCopy = new SqlBulkCopy(connection, 
                SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers, transaction);
            
            bulkCopy.DestinationTableName = $"[dbo].[{_config.MessageDataTableName}]";
            bulkCopy.BatchSize = _config.BatchSize;
            bulkCopy.BulkCopyTimeout = (int)_config.BatchTimeout.TotalSeconds;
            bulkCopy.EnableStreaming = true;

            // Counts property entries rather than messages: 200 messages with 6 properties each
            // give 1200 rows.
            var estimatedRows = messages.Sum(m => m.ParsedData?.Count ?? 0);
            var dataTable = new DataTable();
            dataTable.MinimumCapacity = estimatedRows;
            
            dataTable.Columns.Add("MessageId", typeof(Guid));
            dataTable.Columns.Add("PropertyName", typeof(string));
            dataTable.Columns.Add("PropertyValue", typeof(string));
            dataTable.Columns.Add("DataType", typeof(string));

            foreach (DataColumn column in dataTable.Columns)
            {
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);
            }

            // The threshold compares the property count, so the 1200-row example above takes the
            // parallel path even though there are only 200 messages.
            if (_config.EnableParallelProcessing && estimatedRows > 1000)
            {
                await PopulateParsedDataTableParallelAsync(dataTable, messages, cancellationToken);
            }
            else
            {
                PopulateParsedDataTableSequential(dataTable, messages);
            }

            // Skips the server call when no property rows were built.
            if (dataTable.Rows.Count > 0)
            {
                var stopwatch = Stopwatch.StartNew();
                await bulkCopy.WriteToServerAsync(dataTable, cancellationToken);
                stopwatch.Stop();
                
                _logger.LogDebug("Parsed data bulk copy completed: {RowCount} rows in {Duration}ms ({Rate} rows/sec)", 
                    dataTable.Rows.Count, stopwatch.ElapsedMilliseconds, dataTable.Rows.Count / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001));
            }
        }

        /// <summary>
        /// Deletes old messages based on retention policy.
        /// </summary>
        private async Task<int> DeleteOldMessagesAsync(SqlConnection connection, SqlTransaction transaction, 
            DateTime cutoffDate, RetentionPolicy policy, CancellationToken cancellationToken)
        {
            // Rows strictly older than the cutoff are removed; a row stamped exactly at the cutoff
            // is kept.
            var whereClause = "WHERE [ReceivedTimestamp] < @CutoffDate";
            if (!string.IsNullOrEmpty(policy.TopicPattern))
            {
                // The pattern is used as given with SQL LIKE wildcards; sensors/% selects topics
                // that start with sensors/. A null or empty pattern applies no topic filter.
                whereClause += " AND [Topic] LIKE @TopicPattern";
            }

            // The table name is escaped for its brackets, while the cutoff and the pattern are
            // sent as parameters rather than placed in the SQL text.
            var sql = $@"
            DELETE FROM [dbo].[{EscapeIdentifier(_config.MessagesTableName)}] 
            {whereClause}";

            await using var command = new SqlCommand(sql, connection, transaction);
            command.CommandTimeout = _config.CommandTimeout;
            command.Parameters.AddWithValue("@CutoffDate", cutoffDate);
            
            if (!string.IsNullOrEmpty(policy.TopicPattern))
            {
                command.Parameters.AddWithValue("@TopicPattern", policy.TopicPattern);
            }

            // Returns the rows-affected count reported for the DELETE, which the caller logs as
            // the deleted count.
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Archives old messages to a separate table before deletion.
        /// </summary>
        private async Task ArchiveOldMessagesAsync(SqlConnection connection, SqlTransaction transaction, 
            DateTime cutoffDate, RetentionPolicy policy, CancellationToken cancellationToken)
        {
            // Builds the same filter as DeleteOldMessagesAsync, so the rows copied here are the
            // ones the delete then selects in the same transaction.
            var whereClause = "WHERE [ReceivedTimestamp] < @CutoffDate";
            if (!string.IsNullOrEmpty(policy.TopicPattern))
            {
                whereClause += " AND [Topic] LIKE @TopicPattern";
            }

            var safeArchiveTableName = EscapeIdentifier(policy.ArchiveTableName);
            var safeMessagesTableName = EscapeIdentifier(_config.MessagesTableName);

            // SELECT INTO with WHERE 1 = 0 creates an empty table with the same columns as the
            // messages table, and it runs only when no table of that name exists.
            var createArchiveSql = $@"
            IF NOT EXISTS (SELECT * FROM sys.tables WHERE name = @ArchiveTableName)
            BEGIN
                SELECT * INTO [dbo].[{safeArchiveTableName}] 
                FROM [dbo].[{safeMessagesTableName}] 
                WHERE 1 = 0
            END";

            await using var createCommand = new SqlCommand(createArchiveSql, connection, transaction);
            createCommand.CommandTimeout = _config.CommandTimeout;
            createCommand.Parameters.AddWithValue("@ArchiveTableName", policy.ArchiveTableName ?? string.Empty);
            await createCommand.ExecuteNonQueryAsync(cancellationToken);

            // The INSERT has no column list, so it depends on the archive table having the same
            // columns in the same order as the messages table, as it does when the statement above
            // created it.
            var archiveSql = $@"
            INSERT INTO [dbo].[{safeArchiveTableName}]
            SELECT * FROM [dbo].[{safeMessagesTableName}] 
            {whereClause}";

            await using var archiveCommand = new SqlCommand(archiveSql, connection, transaction);
            archiveCommand.CommandTimeout = _config.CommandTimeout;
            archiveCommand.Parameters.AddWithValue("@CutoffDate", cutoffDate);
            
            if (!string.IsNullOrEmpty(policy.TopicPattern))
            {
                archiveCommand.Parameters.AddWithValue("@TopicPattern", policy.TopicPattern);
            }

            await archiveCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        /// <summary>
        /// Gets current database bulk insert configuration for testing purposes.
        /// </summary>
        public BulkInsertMetrics GetBulkInsertMetrics()
        {
            // Returns a fresh snapshot of configuration values together with the current
            // connection flag; later changes are not reflected in it.
            return new BulkInsertMetrics
            {
                ConnectionPoolSize = _config.ConnectionPoolSize,
                BatchSize = _config.BatchSize,
                BatchTimeout = _config.BatchTimeout,
                MaxBufferSize = _config.MaxBufferSize,
                EnableParallelProcessing = _config.EnableParallelProcessing,
                MaxDegreeOfParallelism = _config.MaxDegreeOfParallelism,
                IsConnected = _isConnected
            };
        }

        /// <summary>
        /// Gets current transaction isolation level configuration for testing purposes.
        /// </summary>
        public TransactionConfiguration GetTransactionConfiguration()
        {
            // Returns the three configured isolation levels as they stand, before
            // ConvertIsolationLevel applies any fallback.
            return new TransactionConfiguration
            {
                BulkInsertIsolationLevel = _config.BulkInsertIsolationLevel,
                RetentionIsolationLevel = _config.RetentionIsolationLevel,
                SchemaIsolationLevel = _config.SchemaIsolationLevel
            };
        }

        /// <summary>
        /// Disconnects from the database and clears connection pool for safe database swapping.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task representing the asynchronous disconnect operation.</returns>
        public async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Disconnecting from database and clearing connection pool");
            
            try
            {
                // The flag is cleared before the pools are cleared, so IsConnected reports false
                // even if ClearAllPools throws.
                _isConnected = false;
                
                // Clears every SqlClient pool in the process, not just pools for this manager's
                // connection string; connections in use are discarded when returned instead of
                // being reused.
                SqlConnection.ClearAllPools();
                
                _logger.LogInformation("Database disconnected and connection pool cleared");
                _loggingService.LogLifecycleEvent("DatabaseDisconnected", "Database connection pool cleared", null);
                
                // The method has no real asynchronous work; awaiting a completed task only
                // satisfies the async signature.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during database disconnect");
                throw;
            }
        }

        /// <summary>
        /// Releases all resources used by the DatabaseManager.
        /// </summary>
        public void Dispose()
        {
            // Only the semaphore is disposed, and repeated calls do nothing; any call still
            // waiting on or releasing it afterwards gets ObjectDisposedException.
            if (!_disposed)
            {
                _connectionSemaphore?.Dispose();
                _disposed = true;
            }
        }

        /// <summary>
        /// Optimizes SQL Server connection settings for bulk operations.
        /// </summary>
        private async Task OptimizeConnectionForBulkOperationsAsync(SqlConnection connection, SqlTransaction transaction, CancellationToken cancellationToken)
        {
            try
            {
                // Each SET is a session-level option on this connection, issued as a separate
                // command inside the bulk insert's transaction.
                var optimizationCommands = new[]
                {
                    "SET NOCOUNT ON",
                    "SET ARITHABORT ON",
                    "SET ANSI_NULLS ON",
                    "SET ANSI_PADDING ON",
                    "SET ANSI_WARNINGS ON",
                    "SET CONCAT_NULL_YIELDS_NULL ON",
                    "SET QUOTED_IDENTIFIER ON"
                };

                foreach (var sql in optimizationCommands)
                {
                    using var cmd = new SqlCommand(sql, connection, transaction);
                    cmd.CommandTimeout = _config.CommandTimeout;
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                _logger.LogDebug("Connection optimized for bulk operations");
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so the bulk copy proceeds with the
                // connection's existing settings.
                _logger.LogWarning(ex, "Failed to optimize connection for bulk operations, continuing with default settings");
            }
        }
    }
}
