namespace MQTTBridge.Models;

/// <summary>
/// StartTime and EndTime are UTC.
/// </summary>
public class MessageQueryParams
{
    public string? Topic { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public int Limit { get; set; } = 100;
}

public class MessageQueryResult
{
    public Guid MessageId { get; set; }
    public string Topic { get; set; } = string.Empty;
    public string? PayloadText { get; set; }
    public int QoSLevel { get; set; }
    public DateTime ReceivedTimestamp { get; set; }
    public bool IsRetained { get; set; }
    /// <summary>
    /// Parsed properties; filled only for a single message.
    /// </summary>
    public Dictionary<string, string>? Properties { get; set; }
}

public class MessageStatistics
{
    public long TotalMessages { get; set; }
    public int UniqueTopics { get; set; }
    public DateTime? FirstMessage { get; set; }
    public DateTime? LastMessage { get; set; }
    /// <summary>
    /// The busiest topics with their message counts, busiest first.
    /// </summary>
    public Dictionary<string, long> TopTopics { get; set; } = new();
}

public class TopicHierarchyStats
{
    /// <summary>
    /// The topic up to this level, such as "home/kitchen"; Level 1 is the first segment.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public int Level { get; set; }
    public long MessageCount { get; set; }
}

public class TimeSeriesQueryParams
{
    public string Topic { get; set; } = string.Empty;
    public string PropertyName { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int IntervalMinutes { get; set; } = 5;
}

public class TopicTimeSeries
{
    public string Topic { get; set; } = string.Empty;
    public string PropertyName { get; set; } = string.Empty;
    public List<TimeSeriesPoint> Points { get; set; } = new();
}

/// <summary>
/// One interval of a time series; Timestamp is the start of the interval.
/// </summary>
public class TimeSeriesPoint
{
    public DateTime Timestamp { get; set; }
    public double Average { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public int Count { get; set; }
}
