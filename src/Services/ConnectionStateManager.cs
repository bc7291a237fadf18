/*
 * Serializes connect, disconnect and schema-initialization calls for the MQTT client, the RabbitMQ
 * client and the database behind one SemaphoreSlim, so only one of these operations runs at a time
 * across all three. Each resource has a local flag that is set once its connect steps succeed and
 * cleared once its disconnect returns. The public Is...Connected properties need both that flag
 * and the client's own IsConnected. Connects go through RetryService with per-resource retry
 * counts and delays. Exceptions raised inside the locked section are logged and returned as false,
 * and GetStatus raises the flags to match live client state before reporting.
 */
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Services;

/// <summary>
/// Manages connection state and coordinates database/MQTT initialization and connection
/// </summary>
public class ConnectionStateManager
{
    private readonly ILogger<ConnectionStateManager> _logger;
    private readonly LoggingService _loggingService;
    private readonly RetryService _retryService;
    private readonly IMqttClientService _mqttClient;
    private readonly RabbitMqClientService _rabbitMqClient;
    private readonly IDatabaseManager _databaseManager;
    private readonly IMessageProcessor _messageProcessor;
    
    /// <summary>
    /// This lock is not reentrant. A method that already holds it must call the Internal variant,
    /// as ConnectDatabaseAsync does, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Only this class's connect and disconnect methods and GetStatus change these flags. The
    /// clients can change state without the flags changing, which is why the properties below also
    /// check the client.
    /// </summary>
    private bool _mqttConnected;
    private bool _rabbitMqConnected;
    private bool _databaseConnected;
    private bool _isInitialized;

    /// <summary>
    /// If the flag is set but the client is down, this reads false; GetStatus exposes both sides
    /// separately.
    /// </summary>
    public bool IsMqttConnected => _mqttConnected && _mqttClient.IsConnected;
    public bool IsRabbitMqConnected => _rabbitMqConnected && _rabbitMqClient.IsConnected;
    public bool IsDatabaseConnected => _databaseConnected && _databaseManager.IsConnected;
    /// <summary>
    /// True when either broker is up, provided the database is also up.
    /// </summary>
    public bool IsFullyConnected => (IsMqttConnected || IsRabbitMqConnected) && IsDatabaseConnected;
    public bool IsInitialized => _isInitialized;

    public ConnectionStateManager(
        ILogger<ConnectionStateManager> logger,
        LoggingService loggingService,
        RetryService retryService,
        IMqttClientService mqttClient,
        RabbitMqClientService rabbitMqClient,
        IDatabaseManager databaseManager,
        IMessageProcessor messageProcessor)
    {
        _logger = logger;
        _loggingService = loggingService;
        _retryService = retryService;
        _mqttClient = mqttClient;
        _rabbitMqClient = rabbitMqClient;
        _databaseManager = databaseManager;
        _messageProcessor = messageProcessor;
    }

    /// <summary>
    /// Initializes database schema with retry logic
    /// </summary>
    public async Task<bool> InitializeDatabaseAsync(CancellationToken cancellationToken = default)
    {
        // The wait happens before the try, so a cancelled wait throws without reaching the finally
        // and never releases a slot it did not take.
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            return await InitializeDatabaseInternalAsync(cancellationToken);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock, so callers must already hold _connectionLock. A success is cached in
    /// _isInitialized and later calls skip the schema step; a failure leaves it false, so the next
    /// call tries the whole step again.
    /// </summary>
    private async Task<bool> InitializeDatabaseInternalAsync(CancellationToken cancellationToken = default)
    {
        if (_isInitialized)
        {
            _logger.LogInformation("Database already initialized");
            return true;
        }

        _logger.LogInformation("Initializing database schema");
        _loggingService.LogLifecycleEvent("DatabaseInitializationStarting", "Starting database schema initialization");

        try
        {
            // The schema step is retried up to 5 times from a 2 s base delay, only for exceptions
            // the database predicate accepts. Any exception that escapes the retry wrapper is
            // caught below and turned into false.
            await _retryService.ExecuteWithRetryAsync(
                () => _databaseManager.InitializeSchemaAsync(cancellationToken),
                "DatabaseSchemaInitialization",
                maxRetries: 5, // Limited retries for initialization
                baseDelay: TimeSpan.FromSeconds(2),
                retryPredicate: RetryService.CreateDatabaseRetryPredicate(),
                cancellationToken: cancellationToken);

            _isInitialized = true;
            _loggingService.LogLifecycleEvent("DatabaseInitializationCompleted", "Database schema initialized successfully");
            _logger.LogInformation("Database initialization completed");

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize database");
            _loggingService.LogError(ex, "DatabaseInitialization");
            return false;
        }
    }

    /// <summary>
    /// Connects MQTT client with retry logic
    /// </summary>
    public async Task<bool> ConnectMqttAsync(
        MqttConnectionOptions mqttOptions, 
        List<TopicSubscription> topics, 
        CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        // This separates a failure of the connect itself, which leaves nothing to undo, from a
        // later failure while subscribing.
        var clientConnected = false;
        try
        {
            // Both the flag and the live client must agree. If the client dropped while the flag
            // stayed true, this call connects and subscribes again.
            if (_mqttConnected && _mqttClient.IsConnected)
            {
                _logger.LogInformation("MQTT already connected");
                return true;
            }

            _logger.LogInformation("Connecting to MQTT broker at {BrokerHost}:{BrokerPort}", 
                mqttOptions.BrokerHost, mqttOptions.BrokerPort);
            _loggingService.LogLifecycleEvent("MqttConnectionStarting", "Connecting to MQTT broker",
                new { mqttOptions.BrokerHost, mqttOptions.BrokerPort, mqttOptions.UseTls });

            // Subscribing happens only after the connect has succeeded. If the subscription fails,
            // the catch below disconnects the client again, so it agrees with _mqttConnected.
            await _retryService.ExecuteWithRetryAsync(
                () => _mqttClient.ConnectAsync(mqttOptions, cancellationToken),
                "MqttBrokerConnection",
                maxRetries: 10, // More retries for external broker
                baseDelay: TimeSpan.FromSeconds(1),
                maxDelay: TimeSpan.FromMinutes(2),
                retryPredicate: RetryService.CreateMqttRetryPredicate(),
                cancellationToken: cancellationToken);
            // Reached only after ConnectAsync has succeeded within up to 10 retries, with a 1 s
            // base delay capped at 2 minutes.
            clientConnected = true;

            // Subscribe to topics
            if (topics.Any())
            {
                // QualityOfService is cast straight to the enum, so its number has to be a valid
                // MqttQualityOfServiceLevel value (0, 1 or 2). With an empty list, the client is
                // marked connected without subscribing. A null list makes Any throw, and the catch
                // then disconnects the already-connected client.
                var topicFilters = topics.Select(ts => new TopicFilter
                {
                    Topic = ts.Topic,
                    QualityOfServiceLevel = (MqttQualityOfServiceLevel)ts.QualityOfService
                }).ToList();

                _logger.LogInformation("Subscribing to {TopicCount} topics", topicFilters.Count);
                // All filters are subscribed in one call. No delay arguments are passed, so
                // RetryService's own defaults govern the up-to-5 retries.
                await _retryService.ExecuteWithRetryAsync(
                    () => _mqttClient.SubscribeAsync(topicFilters, cancellationToken),
                    "MqttTopicSubscription",
                    maxRetries: 5,
                    retryPredicate: RetryService.CreateMqttRetryPredicate(),
                    cancellationToken: cancellationToken);
            }

            // This is set only after both the connect and any subscription have succeeded.
            _mqttConnected = true;
            _loggingService.LogLifecycleEvent("MqttConnectionCompleted", "Connected to MQTT broker successfully");
            _logger.LogInformation("MQTT connection completed");

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to MQTT broker");
            _loggingService.LogError(ex, "MqttConnection");
            if (clientConnected)
            {
                // CancellationToken.None lets cleanup run even when the caller's token caused the
                // failure. If this disconnect throws, the exception leaves the method after the
                // finally has released the lock.
                await _mqttClient.DisconnectAsync(CancellationToken.None);
                _mqttConnected = false;
            }
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Disconnects MQTT client gracefully
    /// </summary>
    public async Task<bool> DisconnectMqttAsync(CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            // Only the local flag is checked; a failed connect has already disconnected the
            // client.
            if (!_mqttConnected)
            {
                _logger.LogInformation("MQTT not connected");
                return true;
            }

            _logger.LogInformation("Disconnecting from MQTT broker");
            // If DisconnectAsync throws, _mqttConnected stays true and false is returned, so a
            // later call tries the disconnect again.
            await _mqttClient.DisconnectAsync(cancellationToken);
            _mqttConnected = false;
            _loggingService.LogLifecycleEvent("MqttDisconnected", "Disconnected from MQTT broker");
            _logger.LogInformation("MQTT disconnection completed");

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disconnect from MQTT broker");
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Connects to database, initializing the schema first if needed
    /// </summary>
    public async Task<bool> ConnectDatabaseAsync(CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            // Ensure schema exists first
            if (!_isInitialized)
            {
                // This calls the Internal variant because the method already holds
                // _connectionLock.
                var schemaInit = await InitializeDatabaseInternalAsync(cancellationToken);
                if (!schemaInit)
                {
                    _logger.LogError("Failed to initialize database");
                    return false;
                }
            }

            // The schema is checked before the connection. A reachable database whose
            // initialization fails therefore returns false without a connection test.
            if (_databaseConnected && _databaseManager.IsConnected)
            {
                _logger.LogInformation("Database already connected");
                return true;
            }

            _logger.LogInformation("Connecting to database");

            // The database manager is already configured with connection string
            // We just need to verify the connection is working
            _databaseConnected = await _databaseManager.TestConnectionAsync(cancellationToken);
            
            // The flag takes whatever TestConnectionAsync returns. If the test throws instead, the
            // flag keeps its previous value and the catch returns false.
            if (_databaseConnected)
            {
                _loggingService.LogLifecycleEvent("DatabaseConnected", "Connected to database successfully");
                _logger.LogInformation("Database connection completed, IsConnected: {IsConnected}", _databaseManager.IsConnected);
            }
            else
            {
                _logger.LogWarning("Database manager reports not connected after initialization");
            }

            return _databaseConnected;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to database");
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Disconnects from database
    /// </summary>
    public async Task<bool> DisconnectDatabaseAsync(CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            if (!_databaseConnected)
            {
                _logger.LogInformation("Database not connected");
                return true;
            }

            _logger.LogInformation("Disconnecting from database");
            // The flag is cleared only after DisconnectAsync returns; if it throws, the flag stays
            // set and false is returned. _isInitialized stays true, so a reconnect skips schema
            // setup.
            await _databaseManager.DisconnectAsync(cancellationToken);
            _databaseConnected = false;
            _loggingService.LogLifecycleEvent("DatabaseDisconnected", "Disconnected from database");
            _logger.LogInformation("Database disconnection completed");

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disconnect from database");
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Connects to RabbitMQ broker with retry logic
    /// </summary>
    public async Task<bool> ConnectRabbitMqAsync(
        RabbitMqConnectionOptions options,
        CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            if (_rabbitMqConnected && _rabbitMqClient.IsConnected)
            {
                _logger.LogInformation("RabbitMQ already connected");
                return true;
            }

            _logger.LogInformation("Connecting to RabbitMQ at {Host}:{Port}",
                options.HostName, options.Port);

            // Unlike the MQTT and database calls, no retry predicate is passed, so RetryService
            // alone decides which exceptions get the up to 10 retries.
            await _retryService.ExecuteWithRetryAsync(
                () => _rabbitMqClient.ConnectAsync(options, cancellationToken),
                "RabbitMqConnection",
                maxRetries: 10,
                baseDelay: TimeSpan.FromSeconds(1),
                maxDelay: TimeSpan.FromMinutes(2),
                cancellationToken: cancellationToken);

            _rabbitMqConnected = true;
            _loggingService.LogLifecycleEvent("RabbitMqConnectionCompleted", "Connected to RabbitMQ broker successfully");

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to connect to RabbitMQ broker");
            _loggingService.LogError(ex, "RabbitMqConnection");
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Disconnects from RabbitMQ broker
    /// </summary>
    public async Task<bool> DisconnectRabbitMqAsync(CancellationToken cancellationToken = default)
    {
        await _connectionLock.WaitAsync(cancellationToken);
        try
        {
            if (!_rabbitMqConnected)
            {
                _logger.LogInformation("RabbitMQ not connected");
                return true;
            }

            _logger.LogInformation("Disconnecting from RabbitMQ broker");
            // As with the other disconnects, the flag is cleared only after DisconnectAsync
            // returns. An exception leaves it set and makes the method return false.
            await _rabbitMqClient.DisconnectAsync(cancellationToken);
            _rabbitMqConnected = false;
            _loggingService.LogLifecycleEvent("RabbitMqDisconnected", "Disconnected from RabbitMQ broker");

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to disconnect from RabbitMQ broker");
            return false;
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Gets current connection status
    /// </summary>
    public object GetStatus()
    {
        // Sync connection state with actual connection status
        if (_databaseManager.IsConnected && !_databaseConnected)
        {
            // The sync only goes one way: flags are raised to match a connected client but never
            // lowered here. It also runs without taking _connectionLock.
            _logger.LogInformation("Syncing database connection state - manager is connected but state flag was false");
            _databaseConnected = true;
            // As a result, a later ConnectDatabaseAsync skips InitializeSchemaAsync entirely.
            _isInitialized = true; // Mark as initialized since it's connected
        }
        
        // Also sync MQTT connection state
        if (_mqttClient.IsConnected && !_mqttConnected)
        {
            _logger.LogInformation("Syncing MQTT connection state - client is connected but state flag was false");
            _mqttConnected = true;
        }

        if (_rabbitMqClient.IsConnected && !_rabbitMqConnected)
        {
            _logger.LogInformation("Syncing RabbitMQ connection state - client is connected but state flag was false");
            _rabbitMqConnected = true;
        }

        // Callers see this anonymous object's shape only through serialization or reflection.
        // Connected is the combined check, ClientConnected or ManagerConnected is the live state,
        // and StateFlag is the local flag. After the sync above, the two can differ only when a
        // flag is true while its client is down.
        return new
        {
            Mqtt = new
            {
                Connected = IsMqttConnected,
                ClientConnected = _mqttClient.IsConnected,
                StateFlag = _mqttConnected
            },
            RabbitMq = new
            {
                Connected = IsRabbitMqConnected,
                ClientConnected = _rabbitMqClient.IsConnected,
                StateFlag = _rabbitMqConnected
            },
            Database = new
            {
                Connected = IsDatabaseConnected,
                ManagerConnected = _databaseManager.IsConnected,
                Initialized = _isInitialized,
                StateFlag = _databaseConnected
            },
            FullyConnected = IsFullyConnected
        };
    }
}
