using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Services;

/// <summary>
/// Message processor with parsing and buffering capabilities
/// </summary>
public class MessageProcessor : IMessageProcessor, IDisposable
{
    private readonly ILogger<MessageProcessor> _logger;
    private readonly IDatabaseManager _databaseManager;
    private readonly DatabaseConfiguration _databaseConfig;
    private readonly LoggingService _loggingService;
    /// <summary>
    /// Optional; when it is not supplied, metrics are skipped and processing carries on.
    /// </summary>
    private readonly PerformanceMonitoringService? _performanceMonitoring;
    private readonly ConcurrentQueue<ProcessedMessage> _messageBuffer = new();
    private volatile List<MessageFilter> _filters = new();
    private readonly Timer _flushTimer;
    private readonly SemaphoreSlim _flushSemaphore = new(1, 1);
    private readonly DateTime _startTime = DateTime.UtcNow;
    
    private long _bufferCount;
    private long _totalProcessedMessages;
    private long _totalFlushedMessages;
    private volatile bool _disposed;

    public MessageProcessor(
        ILogger<MessageProcessor> logger,
        IDatabaseManager databaseManager,
        LoggingService loggingService,
        IOptions<DatabaseConfiguration> databaseConfig,
        PerformanceMonitoringService? performanceMonitoring = null)
    {
        _logger = logger;
        _databaseManager = databaseManager;
        _loggingService = loggingService;
        _databaseConfig = databaseConfig.Value;
        _performanceMonitoring = performanceMonitoring;
        
        // Start periodic flush timer
        _flushTimer = new Timer(async _ =>
        {
            try
            {
                await FlushBufferAsync();
            }
            catch (Exception)
            {
                // Errors are already logged by FlushBufferAsync
            }
        }, null, _databaseConfig.FlushInterval, _databaseConfig.FlushInterval);
        
        _logger.LogInformation("MessageProcessor initialized with batch size {BatchSize}, timeout {BatchTimeout}, max buffer {MaxBuffer}, flush interval {FlushInterval}",
            _databaseConfig.BatchSize, _databaseConfig.BatchTimeout, _databaseConfig.MaxBufferSize, _databaseConfig.FlushInterval);
    }

    /// <summary>
    /// Gets the current buffer count
    /// </summary>
    public int BufferCount => (int)Interlocked.Read(ref _bufferCount);

    /// <summary>
    /// Gets the total processed messages
    /// </summary>
    public long TotalProcessedMessages => Interlocked.Read(ref _totalProcessedMessages);

    /// <summary>
    /// Gets the total flushed messages
    /// </summary>
    public long TotalFlushedMessages => Interlocked.Read(ref _totalFlushedMessages);

    /// <summary>
    /// Processes a message and adds it to the buffer
    /// </summary>
    /// <param name="message">Message to process</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task ProcessMessageAsync(MqttMessage message, CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MessageProcessor));
        }

        var processingStopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            // Check if message should be filtered out
            if (!ShouldProcessMessage(message))
            {
                _logger.LogDebug("Message from topic {Topic} filtered out", message.Topic);
                return;
            }

            var processedMessage = await ConvertToProcessedMessageAsync(message, cancellationToken);
            _messageBuffer.Enqueue(processedMessage);
            
            // The count is raised after the enqueue, so a concurrent flush can dequeue the item
            // first and briefly drive the counter below the real queue length.
            var currentBufferCount = Interlocked.Increment(ref _bufferCount);
            Interlocked.Increment(ref _totalProcessedMessages);
            
            processingStopwatch.Stop();

            // Log message processing performance
            _loggingService.LogMessageProcessing(message.Topic, message.Payload.Length, processingStopwatch.Elapsed, true);
            _performanceMonitoring?.RecordMessageProcessed(message.Payload.Length, processingStopwatch.Elapsed);

            _logger.LogDebug("Message from topic {Topic} added to buffer. Buffer count: {BufferCount}", message.Topic, currentBufferCount);

            // Flush if buffer is full or has reached batch size
            if (currentBufferCount >= _databaseConfig.BatchSize || 
                currentBufferCount >= _databaseConfig.MaxBufferSize ||
                ShouldFlushBasedOnThroughput(currentBufferCount))
            {
                await FlushBufferAsync(cancellationToken);
            }

            // Check if we're approaching memory limits and log warning
            if (currentBufferCount > _databaseConfig.MaxBufferSize * 0.9)
            {
                _logger.LogWarning("Message buffer is approaching capacity ({BufferCount}/{MaxBuffer}). Consider increasing flush frequency or batch size.", 
                    currentBufferCount, _databaseConfig.MaxBufferSize);
            }
        }
        catch (Exception ex)
        {
            processingStopwatch.Stop();
            
            // Log message processing error
            _loggingService.LogError(ex, "MessageProcessing", new { Topic = message.Topic, PayloadSize = message.Payload.Length, ElapsedTime = processingStopwatch.Elapsed.TotalMilliseconds });
            _loggingService.LogMessageProcessing(message.Topic, message.Payload.Length, processingStopwatch.Elapsed, false);
            _performanceMonitoring?.RecordError("message_processing");
            
            throw;
        }
    }

    /// <summary>
    /// Flushes buffered messages to database
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task FlushBufferAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
        {
            return;
        }

        await FlushBufferCoreAsync(cancellationToken);
    }

    /// <summary>
    /// Drains up to one batch from the buffer and writes it to the database
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    private async Task FlushBufferCoreAsync(CancellationToken cancellationToken)
    {
        // Ensure only one flush operation at a time
        await _flushSemaphore.WaitAsync(cancellationToken);
        var messages = new List<ProcessedMessage>();
        try
        {
            // Drain the buffer up to batch size
            while (messages.Count < _databaseConfig.BatchSize && _messageBuffer.TryDequeue(out var message))
            {
                messages.Add(message);
                Interlocked.Decrement(ref _bufferCount);
            }

            if (messages.Count > 0)
            {
                await _databaseManager.BulkInsertMessagesAsync(messages, cancellationToken);
                Interlocked.Add(ref _totalFlushedMessages, messages.Count);
                
                _logger.LogDebug("Flushed {MessageCount} messages to database. Total processed: {TotalProcessed}, Total flushed: {TotalFlushed}", 
                    messages.Count, TotalProcessedMessages, TotalFlushedMessages);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error flushing message buffer");
            // The batch goes back into the buffer, so a later flush writes it.
            foreach (var message in messages)
            {
                _messageBuffer.Enqueue(message);
                Interlocked.Increment(ref _bufferCount);
            }
            throw;
        }
        finally
        {
            _flushSemaphore.Release();
        }
    }

    /// <summary>
    /// Configures message filters
    /// </summary>
    /// <param name="filters">Message filters to apply</param>
    public void ConfigureFilters(IEnumerable<MessageFilter> filters)
    {
        // The new set replaces the old one in a single assignment, so a message is checked
        // against either the whole old set or the whole new one.
        _filters = filters.ToList();
        
        _logger.LogInformation("Configured {FilterCount} message filters", _filters.Count);
    }

    /// <summary>
    /// Determines if a message should be processed based on filters
    /// </summary>
    /// <param name="message">Message to check</param>
    /// <returns>True if message should be processed</returns>
    private bool ShouldProcessMessage(MqttMessage message)
    {
        if (!_filters.Any())
        {
            return true; // No filters means accept all messages
        }

        // The first filter whose pattern matches decides, in the order the filters were
        // configured.
        foreach (var filter in _filters)
        {
            if (MatchesTopicPattern(message.Topic, filter.TopicPattern))
            {
                bool shouldProcess = filter.Action == FilterAction.Include;
                
                // Check condition if specified
                if (!string.IsNullOrEmpty(filter.Condition))
                {
                    // A matching Exclude filter always rejects; a condition can only narrow an
                    // Include, never turn an Exclude into a keep.
                    shouldProcess = shouldProcess && EvaluateCondition(message, filter.Condition);
                }
                
                return shouldProcess;
            }
        }

        // Topics that match no filter are kept, so filters act as exceptions to accepting
        // everything.
        return true; // Default to process if no filter matches
    }

    /// <summary>
    /// Checks if topic matches pattern (supports MQTT wildcards)
    /// </summary>
    /// <param name="topic">Message topic</param>
    /// <param name="pattern">Filter pattern</param>
    /// <returns>True if topic matches pattern</returns>
    private static bool MatchesTopicPattern(string topic, string pattern)
    {
        try
        {
            // Convert MQTT wildcard patterns to regex
            var regexPattern = System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\+", "[^/]+")  // '+' matches single level
                .Replace("\\#", ".*");    // '#' matches multiple levels
            
            // Anchored at both ends, so the whole topic must match, and matching ignores case.
            return System.Text.RegularExpressions.Regex.IsMatch(topic, "^" + regexPattern + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
        catch (Exception)
        {
            // A pattern that cannot be turned into a regex matches nothing, so that filter is
            // skipped instead of failing the message.
            return false;
        }
    }

    /// <summary>
    /// Evaluates condition against message
    /// </summary>
    /// <param name="message">Message to evaluate</param>
    /// <param name="condition">Condition expression</param>
    /// <returns>True if condition is met</returns>
    private static bool EvaluateCondition(MqttMessage message, string condition)
    {
        try
        {
            // Basic condition evaluation
            // Examples: "size>1000", "size<500", "contains:ERROR"
            
            if (condition.StartsWith("size>"))
            {
                // Bounds are compared against the payload length in bytes; "size>1000" keeps a
                // 1001-byte payload and drops a 1000-byte one.
                var size = int.Parse(condition[5..]);
                return message.Payload.Length > size;
            }
            
            if (condition.StartsWith("size<"))
            {
                var size = int.Parse(condition[5..]);
                return message.Payload.Length < size;
            }
            
            if (condition.StartsWith("contains:"))
            {
                var searchText = condition[9..];
                var payloadText = Encoding.UTF8.GetString(message.Payload);
                // The search is case-insensitive over the UTF-8 decoded payload; invalid bytes
                // decode as U+FFFD.
                return payloadText.Contains(searchText, StringComparison.OrdinalIgnoreCase);
            }
            
            // Default to true for unknown conditions
            return true;
        }
        catch (Exception)
        {
            return true; // Default to process on error
        }
    }

    /// <summary>
    /// Determines if buffer should be flushed based on current throughput
    /// </summary>
    /// <param name="currentBufferCount">Current buffer count</param>
    /// <returns>True if should flush</returns>
    private bool ShouldFlushBasedOnThroughput(long currentBufferCount)
    {
        // Calculate messages per second over the application lifetime
        var elapsedSeconds = Math.Max(1, (DateTime.UtcNow - _startTime).TotalSeconds);
        var messagesPerSecond = TotalProcessedMessages / elapsedSeconds;
        
        // Very high throughput scenario: more than 5000 messages/second
        if (messagesPerSecond > 5000)
        {
            // Even more aggressive flushing for very high throughput
            return currentBufferCount >= (_databaseConfig.BatchSize / 4);
        }
        
        // High throughput scenario: more than 1000 messages/second
        if (messagesPerSecond > 1000)
        {
            // Use more aggressive flushing for high throughput
            return currentBufferCount >= (_databaseConfig.BatchSize / 2);
        }
        
        return false;
    }

    /// <summary>
    /// Converts MqttMessage to ProcessedMessage with parsing
    /// </summary>
    /// <param name="message">MQTT message to convert</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Processed message</returns>
    private async Task<ProcessedMessage> ConvertToProcessedMessageAsync(MqttMessage message, CancellationToken cancellationToken)
    {
        var processedMessage = new ProcessedMessage
        {
            MessageId = Guid.NewGuid(),
            Topic = message.Topic,
            QoSLevel = (int)message.QoS,
            ReceivedTimestamp = message.Timestamp,
            ProcessedTimestamp = DateTime.UtcNow,
            IsRetained = message.Retain,
            UserProperties = message.UserProperties.Any()
                ? JsonSerializer.Serialize(message.UserProperties)
                : null
        };

        // Process payload
        await ProcessPayloadAsync(processedMessage, message.Payload, cancellationToken);

        return processedMessage;
    }

    /// <summary>
    /// Processes message payload with memory-efficient handling
    /// </summary>
    /// <param name="processedMessage">Processed message to update</param>
    /// <param name="payload">Raw payload data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    private async Task ProcessPayloadAsync(ProcessedMessage processedMessage, byte[] payload, CancellationToken cancellationToken)
    {
        if (payload == null || payload.Length == 0)
        {
            // Empty and null payloads get empty text and a non-null empty array, so later stages
            // never see null for either field.
            processedMessage.PayloadText = string.Empty;
            processedMessage.PayloadBinary = payload ?? Array.Empty<byte>();
            return;
        }

        // Always store binary data first (memory efficient)
        processedMessage.PayloadBinary = payload;
        
        // Try to convert text safely with UTF-8 validation
        try
        {
            var payloadText = Encoding.UTF8.GetString(payload);
            
            // Check if conversion was successful (no replacement characters indicates valid UTF-8)
            if (!payloadText.Contains('�'))
            {
                processedMessage.PayloadText = payloadText;
                
                // Process JSON payload
                await TryParseJsonAsync(processedMessage, payloadText, cancellationToken);
            }
            else
            {
                _logger.LogDebug("Message from topic {Topic} contains binary data", processedMessage.Topic);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Error processing payload for topic {Topic}, storing as binary only", processedMessage.Topic);
        }
    }

    /// <summary>
    /// Attempts to parse JSON from text payload
    /// </summary>
    /// <param name="processedMessage">Processed message to update</param>
    /// <param name="payloadText">Text payload to parse</param>
    /// <param name="cancellationToken">Cancellation token</param>
    private Task TryParseJsonAsync(ProcessedMessage processedMessage, string payloadText, CancellationToken cancellationToken)
    {
        // Try to parse as JSON
        try
        {
            using var document = JsonDocument.Parse(payloadText);
            
            var extractedProperties = new Dictionary<string, object>();
            ExtractJsonProperties(document.RootElement, extractedProperties, string.Empty);
            
            // A payload of only a scalar (e.g. "42") is stored under the empty key; an empty
            // object or array yields no entries and ParsedData stays unset.
            if (extractedProperties.Any())
            {
                processedMessage.ParsedData = extractedProperties;
                _logger.LogDebug("Parsed {PropertyCount} JSON properties from topic {Topic}", 
                    extractedProperties.Count, processedMessage.Topic);
            }
        }
        catch (JsonException)
        {
            // Not JSON, which is fine - many messages aren't JSON
            _logger.LogDebug("Payload from topic {Topic} is not valid JSON", processedMessage.Topic);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error parsing JSON from topic {Topic}", processedMessage.Topic);
        }
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Recursively extracts properties from JSON element
    /// </summary>
    /// <param name="element">JSON element to process</param>
    /// <param name="result">Dictionary to store extracted properties</param>
    /// <param name="prefix">Prefix for property names</param>
    private static void ExtractJsonProperties(JsonElement element, Dictionary<string, object> result, string prefix)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // Nested keys join with '.' and arrays add "[i]", e.g. {"a":{"b":[1,2]}} gives
                    // "a.b[0]"=1 and "a.b[1]"=2. A property name containing '.' can collide with a
                    // nested path, and the later value overwrites the earlier.
                    var key = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}";
                    ExtractJsonProperties(property.Value, result, key);
                }
                break;
                
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var key = $"{prefix}[{index}]";
                    ExtractJsonProperties(item, result, key);
                    index++;
                }
                break;
                
            case JsonValueKind.String:
                result[prefix] = element.GetString() ?? string.Empty;
                break;
                
            case JsonValueKind.Number:
                // Whole numbers within long range stay exact as long; others (e.g. 1.5 or 1e30)
                // become double.
                if (element.TryGetInt64(out var longValue))
                    result[prefix] = longValue;
                else if (element.TryGetDouble(out var doubleValue))
                    result[prefix] = doubleValue;
                break;
                
            case JsonValueKind.True:
            case JsonValueKind.False:
                result[prefix] = element.GetBoolean();
                break;
                
            case JsonValueKind.Null:
                // JSON null is stored as DBNull so it can go straight to the database as a SQL
                // NULL.
                result[prefix] = DBNull.Value;
                break;
        }
    }

    /// <summary>
    /// Disposes resources
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the final flush so FlushBufferAsync, including timer callbacks, returns at
        // once; the flush here goes through FlushBufferCoreAsync directly to get past that check.
        _disposed = true;
        
        try
        {
            // Flush remaining messages, one batch at a time; what a timeout leaves stays buffered
            // and shows up in the "Remaining in buffer" count logged below.
            while (BufferCount > 0)
            {
                var flushTask = FlushBufferCoreAsync(CancellationToken.None);
                if (!flushTask.Wait(TimeSpan.FromSeconds(5)))
                {
                    _logger.LogWarning("Timeout waiting for final buffer flush during disposal");
                    break;
                }
            }
            
            // Log final performance statistics
            _logger.LogInformation("MessageProcessor disposed. Final stats - Processed: {TotalProcessed}, Flushed: {TotalFlushed}, Remaining in buffer: {BufferCount}",
                TotalProcessedMessages, TotalFlushedMessages, BufferCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error disposing MessageProcessor");
        }
        finally
        {
            _flushTimer?.Dispose();
            _flushSemaphore?.Dispose();
        }
    }
}
