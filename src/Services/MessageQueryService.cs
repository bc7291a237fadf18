/*
 * Answers read-only queries over the messages table and its property table, each through
 * QueryAsync, which opens its own connection, binds named parameters and maps every row with a
 * caller's delegate. Filtering, counting and grouping by topic run in SQL. The topic hierarchy,
 * top-topic list and time-series buckets are built in memory from those rows. Cutoff times are
 * computed from UTC now.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Services;

/// <summary>
/// Reads the messages and parsed properties that DatabaseManager stores; time-series intervals and
/// the topic hierarchy are built here.
/// </summary>
public class MessageQueryService : IMessageQueryService
{
    private readonly DatabaseConfiguration _config;
    private readonly string _connectionString;
    private readonly string _messagesTable;
    private readonly string _dataTable;

    public MessageQueryService(IOptions<DatabaseConfiguration> config)
    {
        _config = config.Value;
        _connectionString = DatabaseManager.BuildConnectionString(_config);
        // Table names cannot be SQL parameters, so they are escaped and bracketed once here and
        // pasted into every statement.
        _messagesTable = $"[dbo].[{DatabaseManager.EscapeIdentifier(_config.MessagesTableName)}]";
        _dataTable = $"[dbo].[{DatabaseManager.EscapeIdentifier(_config.MessageDataTableName)}]";
    }

    public async Task<IEnumerable<MessageQueryResult>> GetRecentMessagesAsync(MessageQueryParams queryParams, CancellationToken cancellationToken = default)
    {
        // The always-true start lets each optional filter append with AND, while values still go
        // in as parameters.
        var where = "WHERE 1 = 1";
        var parameters = new Dictionary<string, object>();
        if (!string.IsNullOrEmpty(queryParams.Topic))
        {
            where += " AND [Topic] = @Topic";
            parameters["@Topic"] = queryParams.Topic;
        }
        if (queryParams.StartTime.HasValue)
        {
            where += " AND [ReceivedTimestamp] >= @StartTime";
            parameters["@StartTime"] = queryParams.StartTime.Value;
        }
        if (queryParams.EndTime.HasValue)
        {
            where += " AND [ReceivedTimestamp] <= @EndTime";
            parameters["@EndTime"] = queryParams.EndTime.Value;
        }
        // TOP takes the limit as a parameter too; with ORDER BY DESC the newest messages come
        // first.
        parameters["@Limit"] = queryParams.Limit;

        return await QueryAsync(
            $"SELECT TOP (@Limit) [MessageId], [Topic], [PayloadText], [QoSLevel], [ReceivedTimestamp], [IsRetained] FROM {_messagesTable} {where} ORDER BY [ReceivedTimestamp] DESC",
            parameters, ReadMessage, cancellationToken);
    }

    public async Task<MessageStatistics> GetMessageStatisticsAsync(int hours = 24, CancellationToken cancellationToken = default)
    {
        // One cutoff is shared by all three queries, each on its own connection. No rows gives
        // zero totals and null first and last times.
        var since = new Dictionary<string, object> { ["@Since"] = DateTime.UtcNow.AddHours(-hours) };
        var counts = await QueryAsync(
            $"SELECT [Topic], COUNT(*) AS [MessageCount] FROM {_messagesTable} WHERE [ReceivedTimestamp] >= @Since GROUP BY [Topic] ORDER BY COUNT(*) DESC",
            since, r => (Topic: r.GetString(0), Count: Convert.ToInt64(r.GetValue(1))), cancellationToken);
        var first = await QueryAsync(
            $"SELECT TOP (1) [ReceivedTimestamp] FROM {_messagesTable} WHERE [ReceivedTimestamp] >= @Since ORDER BY [ReceivedTimestamp]",
            since, r => r.GetDateTime(0), cancellationToken);
        var last = await QueryAsync(
            $"SELECT TOP (1) [ReceivedTimestamp] FROM {_messagesTable} WHERE [ReceivedTimestamp] >= @Since ORDER BY [ReceivedTimestamp] DESC",
            since, r => r.GetDateTime(0), cancellationToken);
        // TopTopics takes the first ten rows of the count-ordered list; topics tied on count come
        // back in whatever order the server returns.
        return new MessageStatistics
        {
            TotalMessages = counts.Sum(c => c.Count),
            UniqueTopics = counts.Count,
            FirstMessage = first.Count > 0 ? first[0] : null,
            LastMessage = last.Count > 0 ? last[0] : null,
            TopTopics = counts.Take(10).ToDictionary(c => c.Topic, c => c.Count)
        };
    }

    public async Task<IEnumerable<TopicHierarchyStats>> GetTopicHierarchyStatsAsync(int hours = 24, CancellationToken cancellationToken = default)
    {
        var counts = await QueryAsync(
            $"SELECT [Topic], COUNT(*) AS [MessageCount] FROM {_messagesTable} WHERE [ReceivedTimestamp] >= @Since GROUP BY [Topic]",
            new Dictionary<string, object> { ["@Since"] = DateTime.UtcNow.AddHours(-hours) },
            r => (Topic: r.GetString(0), Count: Convert.ToInt64(r.GetValue(1))), cancellationToken);
        // Each topic adds its count to every prefix of itself. home/kitchen/temp with 5 and
        // home/hall with 3 give home 8 at level 1, home/kitchen 5 and home/hall 3 at level 2, and
        // home/kitchen/temp 5 at level 3. A leading slash yields an empty first segment.
        var levels = new Dictionary<string, TopicHierarchyStats>();
        foreach (var (topic, count) in counts)
        {
            var parts = topic.Split('/');
            for (var level = 1; level <= parts.Length; level++)
            {
                var path = string.Join('/', parts.Take(level));
                if (!levels.TryGetValue(path, out var stats))
                    levels[path] = stats = new TopicHierarchyStats { Path = path, Level = level };
                stats.MessageCount += count;
            }
        }
        // Ordinal order puts every parent ahead of its children, since a prefix sorts first.
        return levels.Values.OrderBy(s => s.Path, StringComparer.Ordinal).ToList();
    }

    public async Task<MessageQueryResult> GetMessageByIdAsync(Guid messageId, CancellationToken cancellationToken = default)
    {
        var id = new Dictionary<string, object> { ["@MessageId"] = messageId };
        var messages = await QueryAsync(
            $"SELECT [MessageId], [Topic], [PayloadText], [QoSLevel], [ReceivedTimestamp], [IsRetained] FROM {_messagesTable} WHERE [MessageId] = @MessageId",
            id, ReadMessage, cancellationToken);
        // No matching row returns null, so callers must check despite the non-nullable return
        // type.
        if (messages.Count == 0) return null!;
        var properties = await QueryAsync(
            $"SELECT [PropertyName], [PropertyValue] FROM {_dataTable} WHERE [MessageId] = @MessageId",
            id, r => (Name: r.GetString(0), Value: r.IsDBNull(1) ? string.Empty : r.GetString(1)), cancellationToken);
        // ToDictionary throws if one message has two rows with the same property name; a NULL
        // value becomes an empty string.
        messages[0].Properties = properties.ToDictionary(p => p.Name, p => p.Value);
        return messages[0];
    }

    public async Task<TopicTimeSeries> GetTimeSeriesDataAsync(TimeSeriesQueryParams queryParams, CancellationToken cancellationToken = default)
    {
        // Only properties stored with DataType Int64 or Double are read, between inclusive bounds
        // and in time order. The text value is parsed with double.TryParse under the current
        // culture, and rows that fail to parse are dropped.
        var values = await QueryAsync(
            $"SELECT m.[ReceivedTimestamp], d.[PropertyValue] FROM {_messagesTable} m JOIN {_dataTable} d ON d.[MessageId] = m.[MessageId] " +
            "WHERE m.[Topic] = @Topic AND d.[PropertyName] = @PropertyName AND d.[DataType] IN (@Int64, @Double) " +
            "AND m.[ReceivedTimestamp] >= @StartTime AND m.[ReceivedTimestamp] <= @EndTime ORDER BY m.[ReceivedTimestamp]",
            new Dictionary<string, object>
            {
                ["@Topic"] = queryParams.Topic, ["@PropertyName"] = queryParams.PropertyName,
                ["@Int64"] = nameof(Int64), ["@Double"] = nameof(Double),
                ["@StartTime"] = queryParams.StartTime, ["@EndTime"] = queryParams.EndTime
            },
            r => (Time: r.GetDateTime(0), Value: double.TryParse(r.GetString(1), out var v) ? v : (double?)null), cancellationToken);

        // Buckets are at least one minute long and aligned to whole multiples of the interval
        // counted from DateTime ticks zero. With 5 minutes, a reading at 10:07:30 goes to the
        // 10:05 point. Empty intervals produce no point, and GroupBy keeps first-seen order, so
        // the points stay chronological.
        var interval = TimeSpan.FromMinutes(Math.Max(1, queryParams.IntervalMinutes)).Ticks;
        return new TopicTimeSeries
        {
            Topic = queryParams.Topic,
            PropertyName = queryParams.PropertyName,
            Points = values.Where(v => v.Value.HasValue)
                .GroupBy(v => v.Time.Ticks / interval)
                .Select(g => new TimeSeriesPoint
                {
                    Timestamp = new DateTime(g.Key * interval, DateTimeKind.Utc),
                    Average = g.Average(v => v.Value!.Value),
                    Minimum = g.Min(v => v.Value!.Value),
                    Maximum = g.Max(v => v.Value!.Value),
                    Count = g.Count()
                }).ToList()
        };
    }

    /// <summary>
    /// Lists the topics that had at least one numeric property since the cutoff, in topic order.
    /// </summary>
    public async Task<IEnumerable<string>> GetNumericTopicsAsync(int hours = 24, CancellationToken cancellationToken = default)
    {
        return await QueryAsync(
            $"SELECT DISTINCT m.[Topic] FROM {_messagesTable} m JOIN {_dataTable} d ON d.[MessageId] = m.[MessageId] " +
            "WHERE d.[DataType] IN (@Int64, @Double) AND m.[ReceivedTimestamp] >= @Since ORDER BY m.[Topic]",
            new Dictionary<string, object>
            {
                ["@Int64"] = nameof(Int64), ["@Double"] = nameof(Double), ["@Since"] = DateTime.UtcNow.AddHours(-hours)
            },
            r => r.GetString(0), cancellationToken);
    }

    private async Task<List<T>> QueryAsync<T>(string sql, Dictionary<string, object> parameters, Func<SqlDataReader, T> read, CancellationToken cancellationToken)
    {
        // Each call opens a new connection, returned to the SqlClient pool on dispose, and reads
        // all rows into a list before returning.
        await using var connection = new SqlConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = _config.CommandTimeout };
        // AddWithValue infers each parameter's SQL type from the .NET value.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var results = new List<T>();
        while (await reader.ReadAsync(cancellationToken)) results.Add(read(reader));
        return results;
    }

    /// <summary>
    /// Columns are read by position, so every SELECT using this must list them in this order. The
    /// timestamp is marked UTC because the reader returns an unspecified kind, and Convert accepts
    /// any integer column type for QoS.
    /// </summary>
    private static MessageQueryResult ReadMessage(SqlDataReader r) => new()
    {
        MessageId = r.GetGuid(0),
        Topic = r.GetString(1),
        PayloadText = r.IsDBNull(2) ? null : r.GetString(2),
        QoSLevel = Convert.ToInt32(r.GetValue(3)),
        ReceivedTimestamp = DateTime.SpecifyKind(r.GetDateTime(4), DateTimeKind.Utc),
        IsRetained = r.GetBoolean(5)
    };
}
