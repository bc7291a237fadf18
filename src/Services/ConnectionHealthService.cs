/*
 * Keeps a bounded, in-memory log of connection and disconnection events for the MQTT client, the
 * RabbitMQ client and manually reported database changes, and turns that log into per-broker
 * summaries. EnsureSubscribed must run first: it hooks both clients' ConnectionStatusChanged
 * events and records each client's current state. From then on the two handlers append events and
 * update the last-connected, last-disconnected and reconnect fields. Every write goes through
 * AddEvent, which caps the queue at 500 entries. GetEvents and GetSummary read a snapshot of the
 * queue, and GetSummary joins it with those fields and the clients' live IsConnected values.
 */
using System.Collections.Concurrent;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Services;

/// <summary>
/// Tracks connection state changes to provide MQTT/RabbitMQ uptime visibility over time.
/// Maintains a rolling history of connection/disconnection events for dashboard display.
/// </summary>
public class ConnectionHealthService : IDisposable
{
    private readonly IMqttClientService _mqttClient;
    private readonly RabbitMqClientService _rabbitMqClient;
    private readonly ILogger<ConnectionHealthService> _logger;
    /// <summary>
    /// The oldest event sits at the head, and AddEvent trims from there, so only the latest
    /// MaxEvents survive across all three sources combined.
    /// </summary>
    private readonly ConcurrentQueue<ConnectionHealthEvent> _events = new();
    private const int MaxEvents = 500;
    /// <summary>
    /// EnsureSubscribed sets this and Dispose clears it, so a repeated EnsureSubscribed call
    /// neither attaches the handlers twice nor adds another pair of initial-state events.
    /// </summary>
    private bool _subscribed;

    // Current connection state tracking
    private DateTime _lastMqttConnected;
    /// <summary>
    /// A default DateTime means no such event has been seen yet: the handlers test against default
    /// before computing durations, and GetSummary maps it to null.
    /// </summary>
    private DateTime _lastMqttDisconnected;
    /// <summary>
    /// Unlike the event queue, these counters are never trimmed, so they cover the whole lifetime
    /// of the service rather than the retained window.
    /// </summary>
    private int _mqttReconnectCount;
    private DateTime _lastRmqConnected;
    private DateTime _lastRmqDisconnected;
    private int _rmqReconnectCount;

    public ConnectionHealthService(
        IMqttClientService mqttClient,
        RabbitMqClientService rabbitMqClient,
        ILogger<ConnectionHealthService> logger)
    {
        _mqttClient = mqttClient;
        _rabbitMqClient = rabbitMqClient;
        _logger = logger;
    }

    /// <summary>
    /// Subscribe to broker connection events. Safe to call multiple times.
    /// </summary>
    public void EnsureSubscribed()
    {
        if (_subscribed) return;

        // Once Dispose has cleared _subscribed, calling this again reattaches the handlers and
        // records a fresh pair of initial-state events.
        _mqttClient.ConnectionStatusChanged += OnMqttConnectionStatusChanged;
        _rabbitMqClient.ConnectionStatusChanged += OnRmqConnectionStatusChanged;
        _subscribed = true;

        // Record initial state
        AddEvent(new ConnectionHealthEvent
        {
            Timestamp = DateTime.UtcNow,
            Source = "MQTT",
            EventType = _mqttClient.IsConnected ? "Connected" : "Disconnected",
            IsConnected = _mqttClient.IsConnected,
            Details = "Initial state"
        });

        // Initial-state events only enter the queue and do not set the last-connected fields. A
        // first disconnect that follows an initially connected state therefore carries no
        // UptimeSeconds.
        AddEvent(new ConnectionHealthEvent
        {
            Timestamp = DateTime.UtcNow,
            Source = "RabbitMQ",
            EventType = _rabbitMqClient.IsConnected ? "Connected" : "Disconnected",
            IsConnected = _rabbitMqClient.IsConnected,
            Details = "Initial state"
        });

        _logger.LogInformation("ConnectionHealthService subscribed to MQTT and RabbitMQ connection events");
    }

    /// <summary>
    /// A Connected event measures downtime from the most recent disconnect and counts as a
    /// reconnect only once some disconnect has been seen. A Disconnected event measures uptime from
    /// the most recent connect. Example: a disconnect at t=0 s followed by a connect at t=30 s
    /// gives DowntimeSeconds 30 and adds one to _mqttReconnectCount.
    /// </summary>
    private void OnMqttConnectionStatusChanged(object? sender, MqttConnectionStatusChangedEventArgs e)
    {
        var evt = new ConnectionHealthEvent
        {
            Timestamp = DateTime.UtcNow,
            Source = "MQTT",
            EventType = e.IsConnected ? "Connected" : "Disconnected",
            IsConnected = e.IsConnected,
            Details = e.Reason
        };

        if (e.IsConnected)
        {
            _lastMqttConnected = DateTime.UtcNow;
            // _lastMqttDisconnected is never reset after a reconnect, so every Connected event
            // after the first recorded disconnect adds a reconnect and measures downtime from the
            // latest disconnect.
            if (_lastMqttDisconnected != default)
            {
                evt.DowntimeSeconds = (DateTime.UtcNow - _lastMqttDisconnected).TotalSeconds;
                _mqttReconnectCount++;
            }
        }
        else
        {
            _lastMqttDisconnected = DateTime.UtcNow;
            if (_lastMqttConnected != default)
            {
                evt.UptimeSeconds = (DateTime.UtcNow - _lastMqttConnected).TotalSeconds;
            }
        }

        AddEvent(evt);
    }

    /// <summary>
    /// This applies the same logic as the MQTT handler to the RabbitMQ fields, and it receives the
    /// same event-args type.
    /// </summary>
    private void OnRmqConnectionStatusChanged(object? sender, MqttConnectionStatusChangedEventArgs e)
    {
        var evt = new ConnectionHealthEvent
        {
            Timestamp = DateTime.UtcNow,
            Source = "RabbitMQ",
            EventType = e.IsConnected ? "Connected" : "Disconnected",
            IsConnected = e.IsConnected,
            Details = e.Reason
        };

        if (e.IsConnected)
        {
            _lastRmqConnected = DateTime.UtcNow;
            if (_lastRmqDisconnected != default)
            {
                evt.DowntimeSeconds = (DateTime.UtcNow - _lastRmqDisconnected).TotalSeconds;
                _rmqReconnectCount++;
            }
        }
        else
        {
            _lastRmqDisconnected = DateTime.UtcNow;
            if (_lastRmqConnected != default)
            {
                evt.UptimeSeconds = (DateTime.UtcNow - _lastRmqConnected).TotalSeconds;
            }
        }

        AddEvent(evt);
    }

    /// <summary>
    /// Manually record a database connection state change.
    /// </summary>
    public void RecordDatabaseEvent(bool connected, string? details = null)
    {
        // Database events skip the timestamp and counter fields. They show up in GetEvents but add
        // nothing to GetSummary apart from TotalEvents.
        AddEvent(new ConnectionHealthEvent
        {
            Timestamp = DateTime.UtcNow,
            Source = "Database",
            EventType = connected ? "Connected" : "Disconnected",
            IsConnected = connected,
            Details = details
        });
    }

    private void AddEvent(ConnectionHealthEvent evt)
    {
        _events.Enqueue(evt);
        // Concurrent callers may each see Count above MaxEvents. The loop keeps dequeuing from the
        // oldest end until the count is 500 or below, so the 501st event evicts the first.
        while (_events.Count > MaxEvents)
        {
            _events.TryDequeue(out _);
        }
    }

    /// <summary>
    /// Get connection events history, optionally filtered by source and limited in count.
    /// </summary>
    public IEnumerable<ConnectionHealthEvent> GetEvents(int? limit = null, string? source = null)
    {
        // ToArray snapshots the queue oldest-first, and Reverse makes it newest-first. The later
        // Where and Take are deferred, but they run over this snapshot and not the live queue.
        IEnumerable<ConnectionHealthEvent> events = _events.ToArray().Reverse(); // Most recent first

        if (!string.IsNullOrEmpty(source))
        {
            // This comparison is case-insensitive, so "mqtt" matches, whereas GetSummary compares
            // the source strings exactly.
            events = events.Where(e => e.Source.Equals(source, StringComparison.OrdinalIgnoreCase));
        }

        if (limit.HasValue)
        {
            // Take applies after the filter, so it keeps the newest matching entries. A limit of 0
            // or less yields nothing.
            return events.Take(limit.Value);
        }

        return events;
    }

    /// <summary>
    /// Get a summary of connection health for each broker.
    /// </summary>
    public ConnectionHealthSummary GetSummary()
    {
        // Uptime comes only from events still in the queue, so it covers the retained window,
        // while the reconnect counts and last timestamps come from the untrimmed fields.
        var events = _events.ToArray();
        var mqttEvents = events.Where(e => e.Source == "MQTT").ToArray();
        var rmqEvents = events.Where(e => e.Source == "RabbitMQ").ToArray();

        return new ConnectionHealthSummary
        {
            TotalEvents = events.Length,
            MqttReconnects = _mqttReconnectCount,
            MqttCurrentlyConnected = _mqttClient.IsConnected,
            MqttLastConnected = _lastMqttConnected == default ? null : _lastMqttConnected,
            MqttLastDisconnected = _lastMqttDisconnected == default ? null : _lastMqttDisconnected,
            MqttUptimePercent = CalculateUptimePercent(mqttEvents),
            RmqReconnects = _rmqReconnectCount,
            RmqCurrentlyConnected = _rabbitMqClient.IsConnected,
            RmqLastConnected = _lastRmqConnected == default ? null : _lastRmqConnected,
            RmqLastDisconnected = _lastRmqDisconnected == default ? null : _lastRmqDisconnected,
            RmqUptimePercent = CalculateUptimePercent(rmqEvents)
        };
    }

    /// <summary>
    /// Returns the time-weighted share of connected time from the first retained event up to now,
    /// rounded to one decimal. Each event's state holds until the next event, and the last state
    /// holds until now. Example: Connected at t=0, Disconnected at t=60, Connected at t=90, now
    /// t=100 gives 60 + 10 = 70 connected seconds out of 100, so 70.0.
    /// </summary>
    private static double CalculateUptimePercent(ConnectionHealthEvent[] events)
    {
        // With no events the result is 0. With one event it is all or nothing by that event's
        // state, whatever time has passed since.
        if (events.Length < 2)
            return events.Length == 1 && events[0].IsConnected ? 100.0 : 0.0;

        // Use sorted events to calculate time-weighted uptime
        var sorted = events.OrderBy(e => e.Timestamp).ToArray();
        var totalTime = (sorted.Last().Timestamp - sorted.First().Timestamp).TotalSeconds;
        // When every event shares one timestamp, the segment loop would add nothing, so the state
        // of the last event in sorted order decides the result.
        if (totalTime <= 0) return sorted.Last().IsConnected ? 100.0 : 0.0;

        double connectedTime = 0;
        for (var i = 0; i < sorted.Length - 1; i++)
        {
            if (sorted[i].IsConnected)
            {
                // A segment is credited only when its opening event was connected. Disconnected
                // segments count toward the total but not toward connectedTime.
                connectedTime += (sorted[i + 1].Timestamp - sorted[i].Timestamp).TotalSeconds;
            }
        }

        // Account for the last segment to now
        if (sorted.Last().IsConnected)
        {
            // The open connected segment is extended to now.
            connectedTime += (DateTime.UtcNow - sorted.Last().Timestamp).TotalSeconds;
        }
        // The window always runs to now, so time spent down since a last disconnect counts too.
        totalTime = (DateTime.UtcNow - sorted.First().Timestamp).TotalSeconds;

        return Math.Round((connectedTime / totalTime) * 100, 1);
    }

    public void Dispose()
    {
        // Clearing _subscribed lets a later EnsureSubscribed attach again. The queued events and
        // counters are kept.
        if (_subscribed)
        {
            _mqttClient.ConnectionStatusChanged -= OnMqttConnectionStatusChanged;
            _rabbitMqClient.ConnectionStatusChanged -= OnRmqConnectionStatusChanged;
            _subscribed = false;
        }
    }
}

/// <summary>
/// Represents a single connection health event.
/// </summary>
public class ConnectionHealthEvent
{
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// GetSummary matches this value exactly, while GetEvents matches it case-insensitively.
    /// </summary>
    public string Source { get; set; } = string.Empty; // MQTT, RabbitMQ, Database
    public string EventType { get; set; } = string.Empty; // Connected, Disconnected
    public bool IsConnected { get; set; }
    public string? Details { get; set; }
    /// <summary>
    /// Set only on Disconnected events, and only once a connect has been recorded: the seconds
    /// since that connect.
    /// </summary>
    public double? UptimeSeconds { get; set; }
    /// <summary>
    /// Set only on Connected events that follow a recorded disconnect.
    /// </summary>
    public double? DowntimeSeconds { get; set; }
}

/// <summary>
/// Summary of connection health for dashboard display.
/// </summary>
public class ConnectionHealthSummary
{
    /// <summary>
    /// Counts every retained event, Database ones included, so it never exceeds 500.
    /// </summary>
    public int TotalEvents { get; set; }

    public int MqttReconnects { get; set; }
    public bool MqttCurrentlyConnected { get; set; }
    /// <summary>
    /// Stays null until a handler records a connect, because initial-state events do not set the
    /// underlying field.
    /// </summary>
    public DateTime? MqttLastConnected { get; set; }
    public DateTime? MqttLastDisconnected { get; set; }
    public double MqttUptimePercent { get; set; }

    public int RmqReconnects { get; set; }
    public bool RmqCurrentlyConnected { get; set; }
    public DateTime? RmqLastConnected { get; set; }
    public DateTime? RmqLastDisconnected { get; set; }
    public double RmqUptimePercent { get; set; }
}
