using MQTTBridge.Models;

namespace MQTTBridge.Interfaces;

/// <summary>
/// Interface for querying stored MQTT messages from the database
/// </summary>
public interface IMessageQueryService
{
    /// <summary>
    /// Get recent messages from database
    /// </summary>
    /// <param name="queryParams">Query parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of messages</returns>
    Task<IEnumerable<MessageQueryResult>> GetRecentMessagesAsync(
        MessageQueryParams queryParams,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get message statistics for the last X hours
    /// </summary>
    /// <param name="hours">Number of hours to look back</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Message statistics</returns>
    Task<MessageStatistics> GetMessageStatisticsAsync(
        int hours = 24,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get topic hierarchy statistics
    /// </summary>
    /// <param name="hours">Number of hours to look back</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Topic hierarchy statistics</returns>
    Task<IEnumerable<TopicHierarchyStats>> GetTopicHierarchyStatsAsync(
        int hours = 24,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific message by ID
    /// </summary>
    /// <param name="messageId">Message ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Message or null if not found</returns>
    Task<MessageQueryResult> GetMessageByIdAsync(
        Guid messageId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get aggregated time-series data for a topic
    /// </summary>
    /// <param name="queryParams">Time-series query parameters</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Aggregated time-series data</returns>
    Task<TopicTimeSeries> GetTimeSeriesDataAsync(
        TimeSeriesQueryParams queryParams,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get list of numeric topics that have stored message data
    /// </summary>
    /// <param name="hours">Number of hours to look back</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of numeric topics</returns>
    Task<IEnumerable<string>> GetNumericTopicsAsync(
        int hours = 24,
        CancellationToken cancellationToken = default);
}
