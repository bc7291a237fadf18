/*
 * Unit tests that run the bridge's services in-process, with fakes and null loggers and without
 * any broker or database. AlertRuleTests passes topic and payload pairs through FakeMqttClient
 * into an AlertService and counts history entries per rule. MessageProcessingTests pushes messages
 * through MessageProcessor's filters and buffer into FakeDatabaseManager and inspects the stored
 * batches. The other classes check ConnectionHealthService event bookkeeping, RetryService attempt
 * counts and predicates, AppConfigurationManager decryption and reload events, and how the health
 * check maps link states to a status. Several assertions rely on fixed sleeps or short delays
 * rather than on signals.
 */
using System.Globalization;
using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Models;
using MQTTBridge.Services;
using Xunit;

namespace MQTTBridge.Tests;

public class AlertRuleTests
{
    private readonly FakeMqttClient _mqtt = new();
    private readonly AlertService _alerts;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own AlertService and
    /// an empty history. ServiceTests shows that rules added through the API end up in
    /// alert-rules.json in the output directory. Deleting that file first keeps rules saved by an
    /// earlier run out of this service. EnsureSubscribed is called before any message is delivered.
    /// </summary>
    public AlertRuleTests()
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "alert-rules.json"));
        _alerts = new AlertService(_mqtt, NullLogger<AlertService>.Instance, new NoHttpClientFactory());
        _alerts.EnsureSubscribed();
    }

    /// <summary>
    /// Counts history entries for one rule id only, so it measures how often that rule fired, not
    /// the total across rules.
    /// </summary>
    private int Fired(string ruleId) => _alerts.GetAlertHistory().Count(e => e.RuleId == ruleId);

    /// <summary>
    /// Adds the rule, delivers one message and waits a fixed 50 ms before counting, so evaluation
    /// has to finish within that delay. With a single message the result is 0 or 1.
    /// </summary>
    private async Task<int> FiresAsync(AlertRule rule, string topic, string payload)
    {
        var id = _alerts.AddRule(rule).Id;
        _mqtt.Receive(topic, payload);
        await Task.Delay(50);
        return Fired(id);
    }

    /// <summary>
    /// Every rule here uses GreaterThan with threshold 1 against payload 5, so the condition always
    /// holds and the topic filter alone decides the count. The cases show that '+' matches exactly
    /// one level (home/kitchen/sub/temp fails) and that '#' matches any remaining levels but not a
    /// longer first level (homeX/a fails home/#). They also show that '*' matches inside a level
    /// and that letter case is ignored.
    /// </summary>
    [Theory]
    [InlineData("#", "any/topic", 1)]
    [InlineData("home/+/temp", "home/kitchen/temp", 1)]
    [InlineData("home/+/temp", "home/kitchen/sub/temp", 0)]
    [InlineData("home/#", "home/a/b", 1)]
    [InlineData("home/#", "homeX/a", 0)]
    [InlineData("*sensor*", "x/Sensor1/y", 1)]
    [InlineData("Home/Kitchen", "home/kitchen", 1)]
    [InlineData("home/kitchen", "home/hall", 0)]
    public async Task TopicFilters(string filter, string topic, int expected) =>
        Assert.Equal(expected, await FiresAsync(new AlertRule { Name = "r", TopicFilter = filter, Condition = AlertCondition.GreaterThan, Threshold = 1 }, topic, "5"));

    /// <summary>
    /// These rules leave TopicFilter at its default, and the cases expecting 1 show that this
    /// default matches topic t. GreaterThan 20 against 20 gives 0, while GreaterThanOrEqual gives
    /// 1. EqualTo 20 still fires for 20.00005, so equality is expected to allow a small tolerance.
    /// </summary>
    [Theory]
    [InlineData(AlertCondition.GreaterThan, 20, "20", 0)]
    [InlineData(AlertCondition.LessThan, 20, "19.5", 1)]
    [InlineData(AlertCondition.EqualTo, 20, "20.00005", 1)]
    [InlineData(AlertCondition.NotEqualTo, 20, "20", 0)]
    [InlineData(AlertCondition.GreaterThanOrEqual, 20, "20", 1)]
    [InlineData(AlertCondition.LessThanOrEqual, 20, "21", 0)]
    public async Task Conditions(AlertCondition condition, double threshold, string payload, int expected) =>
        Assert.Equal(expected, await FiresAsync(new AlertRule { Name = "r", Condition = condition, Threshold = threshold }, "t", payload));

    /// <summary>
    /// Under de-DE the comma is the decimal separator and the point groups thousands, so "19.5"
    /// parsed with the current culture would come out as 195, above the threshold. One alert means
    /// both the raw payload and the JSON string value are read with a point: 19.5 &lt; 20.
    /// </summary>
    [Theory]
    [InlineData(null, "19.5")]
    [InlineData("$.temp", """{"temp":"19.5"}""")]
    public async Task DecimalPointsParseUnderACommaDecimalCulture(string? path, string payload)
    {
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        Assert.Equal(1, await FiresAsync(new AlertRule { Name = "r", JsonPath = path, Condition = AlertCondition.LessThan, Threshold = 20 }, "t", payload));
    }

    /// <summary>
    /// All cases use GreaterThan with threshold 30. The first shows path segments matched
    /// regardless of case (Temp finds temp). The second shows the leading $. is optional and a
    /// numeric string counts as a number. The third shows a boolean yields no value. The last shows
    /// a non-JSON payload with a path produces no alert rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("$.data.Temp", """{"data":{"temp":31}}""", 1)]
    [InlineData("data.temp", """{"data":{"temp":"31"}}""", 1)]
    [InlineData("$.data.temp", """{"data":{"temp":true}}""", 0)]
    [InlineData("$.missing", "not json", 0)]
    public async Task JsonPaths(string path, string payload, int expected) =>
        Assert.Equal(expected, await FiresAsync(new AlertRule { Name = "r", JsonPath = path, Condition = AlertCondition.GreaterThan, Threshold = 30 }, "t", payload));

    /// <summary>
    /// The cooled rule fires on payload 1 and is then held back on payload 2 by its 60 second
    /// cooldown, giving one entry; the disabled rule gives none. UpdateRule is expected to keep the
    /// existing TriggerCount of 1, even though the replacement object carries its default. For an
    /// unknown id it returns null.
    /// </summary>
    [Fact]
    public async Task CooldownAndDisabledRulesSuppressAlerts()
    {
        var cooled = _alerts.AddRule(new AlertRule { Name = "cooled", Condition = AlertCondition.GreaterThan, CooldownSeconds = 60 });
        var disabled = _alerts.AddRule(new AlertRule { Name = "off", Enabled = false, Condition = AlertCondition.GreaterThan });
        _mqtt.Receive("t", "1");
        await Task.Delay(50);
        _mqtt.Receive("t", "2");
        await Task.Delay(50);
        Assert.Equal(1, Fired(cooled.Id));
        Assert.Equal(0, Fired(disabled.Id));

        var updated = _alerts.UpdateRule(cooled.Id, new AlertRule { Name = "cooled", Condition = AlertCondition.GreaterThan, CooldownSeconds = 60 })!;
        Assert.Equal(1, updated.TriggerCount);
        Assert.Null(_alerts.UpdateRule("unknown", new AlertRule()));
    }

    /// <summary>
    /// The webhook targets port 1 on loopback, where no listener is expected, so the request fails.
    /// The alert is still recorded, with Success false. Wait.UntilAsync polls instead of using the
    /// 50 ms delay because a failed request can take longer.
    /// </summary>
    [Fact]
    public async Task WebhookFailureIsRecordedInTheHistory()
    {
        var rule = _alerts.AddRule(new AlertRule { Name = "hook", Action = AlertAction.Webhook, WebhookUrl = "http://127.0.0.1:1/", Condition = AlertCondition.GreaterThan });
        _mqtt.Receive("t", "1");
        await Wait.UntilAsync(() => Task.FromResult(Fired(rule.Id) == 1));
        Assert.False(_alerts.GetAlertHistory().Single().Success);
    }

    /// <summary>
    /// Hands AlertService a new HttpClient on each call, with no named-client configuration.
    /// </summary>
    private class NoHttpClientFactory : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }
}

/// <summary>
/// Each test builds its own processor with BatchSize 3 and a five minute FlushInterval. During a
/// test, a write therefore happens only on the third buffered message or on an explicit
/// FlushBufferAsync call, not on the timer.
/// </summary>
public class MessageProcessingTests : IDisposable
{
    private readonly FakeDatabaseManager _database = new();
    private readonly MessageProcessor _processor;

    public MessageProcessingTests()
    {
        _processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, _database, new LoggingService(NullLogger<LoggingService>.Instance),
            Options.Create(new DatabaseConfiguration { BatchSize = 3, FlushInterval = TimeSpan.FromMinutes(5) }));
    }

    public void Dispose() => _processor.Dispose();

    private Task ProcessAsync(string topic, string payload) =>
        _processor.ProcessMessageAsync(new MqttMessage { Topic = topic, Payload = System.Text.Encoding.UTF8.GetBytes(payload) });

    /// <summary>
    /// Expected outcome per message. logs/a/b is excluded by logs/#. big/a (5 bytes) fails
    /// size&gt;5 while big/b (6) passes, and small/a fails size&lt;5 while small/b (4) passes.
    /// text/b passes contains:error despite the upper case. other/a matches no filter and is kept.
    /// mix/a matches both an exclude and an include and is dropped.
    /// </summary>
    [Fact]
    public async Task FiltersIncludeExcludeAndConditions()
    {
        _processor.ConfigureFilters(new[]
        {
            new MessageFilter { TopicPattern = "logs/#", Action = FilterAction.Exclude },
            new MessageFilter { TopicPattern = "big/+", Condition = "size>5" },
            new MessageFilter { TopicPattern = "small/+", Condition = "size<5" },
            new MessageFilter { TopicPattern = "text/+", Condition = "contains:error" },
            new MessageFilter { TopicPattern = "mix/#", Action = FilterAction.Exclude },
            new MessageFilter { TopicPattern = "mix/+" }
        });
        foreach (var (topic, payload) in new[]
        {
            ("logs/a/b", "x"), ("big/a", "12345"), ("big/b", "123456"), ("small/a", "12345"), ("small/b", "1234"),
            ("text/a", "all fine"), ("text/b", "An ERROR here"), ("other/a", "kept"), ("mix/a", "x")
        })
            await ProcessAsync(topic, payload);
        await _processor.FlushBufferAsync();

        // Sorting the topics makes the comparison independent of how the stored messages were
        // split into batches.
        var stored = _database.Batches.SelectMany(b => b).Select(m => m.Topic).OrderBy(t => t);
        Assert.Equal(new[] { "big/b", "other/a", "small/b", "text/b" }, stored);
    }

    /// <summary>
    /// The third message reaches BatchSize 3 and triggers a flush. The fake throws, and that
    /// exception surfaces from ProcessMessageAsync. The batch stays buffered (count 3), and the
    /// next successful flush writes all three as one batch in their original order.
    /// </summary>
    [Fact]
    public async Task FailedFlushKeepsTheBatchForTheNextFlush()
    {
        _database.Fail = true;
        await ProcessAsync("a", "1");
        await ProcessAsync("b", "2");
        await Assert.ThrowsAsync<InvalidOperationException>(() => ProcessAsync("c", "3"));
        Assert.Equal(3, _processor.BufferCount);

        _database.Fail = false;
        await _processor.FlushBufferAsync();
        Assert.Equal(new[] { "a", "b", "c" }, _database.Batches.Single().Select(m => m.Topic));
    }

    /// <summary>
    /// Nested objects and arrays flatten into dotted keys with bracketed indexes, and each value
    /// keeps its JSON type: integers become long, 2.5 a double, strings and booleans stay as they
    /// are, and null becomes DBNull.Value. A bare number is stored under the empty key, and an
    /// empty array yields null ParsedData.
    /// </summary>
    [Fact]
    public async Task JsonPayloadsAreFlattenedIntoTypedProperties()
    {
        await ProcessAsync("j", """{"a":{"b":[1,2.5]},"s":"x","t":true,"n":null}""");
        await ProcessAsync("k", "42");
        await ProcessAsync("l", "[]");
        await _processor.FlushBufferAsync();

        var messages = _database.Batches.SelectMany(b => b).ToDictionary(m => m.Topic);
        var data = messages["j"].ParsedData!;
        Assert.Equal(1L, data["a.b[0]"]);
        Assert.Equal(2.5, data["a.b[1]"]);
        Assert.Equal("x", data["s"]);
        Assert.Equal(true, data["t"]);
        Assert.Equal(DBNull.Value, data["n"]);
        Assert.Equal(42L, messages["k"].ParsedData![""]);
        Assert.Null(messages["l"].ParsedData);
    }

    /// <summary>
    /// After two messages nothing is written and both stay buffered. The third fills BatchSize 3
    /// and is flushed at once, with no explicit call. Its byte payload is kept in PayloadBinary
    /// with PayloadText null. The counters then show an empty buffer and 3 flushed messages.
    /// </summary>
    [Fact]
    public async Task BufferFlushesAtBatchSizeAndBinaryPayloadsKeepNoText()
    {
        await ProcessAsync("a", "1");
        await ProcessAsync("b", "2");
        Assert.Empty(_database.Batches);
        Assert.Equal(2, _processor.BufferCount);
        await _processor.ProcessMessageAsync(new MqttMessage { Topic = "c", Payload = new byte[] { 0xFF, 0xFE } });

        var batch = Assert.Single(_database.Batches);
        Assert.Equal(3, batch.Count);
        Assert.Null(batch[2].PayloadText);
        Assert.Equal(new byte[] { 0xFF, 0xFE }, batch[2].PayloadBinary);
        Assert.Equal(0, _processor.BufferCount);
        Assert.Equal(3, _processor.TotalFlushedMessages);
    }
}

public class ConnectionHealthTests
{
    /// <summary>
    /// EnsureSubscribed is called twice, yet the expected counts (1 reconnect, 4 mqtt events) leave
    /// no room for duplicated handlers. About 100 ms connected and 100 ms down puts uptime near 50
    /// percent, checked loosely between 30 and 90. RabbitMQ is never connected, so its uptime is 0.
    /// </summary>
    [Fact]
    public void ReconnectsUptimeAndEventFilters()
    {
        var mqtt = new FakeMqttClient();
        using var health = new ConnectionHealthService(mqtt, new RabbitMqClientService(NullLogger<RabbitMqClientService>.Instance), NullLogger<ConnectionHealthService>.Instance);
        health.EnsureSubscribed();
        health.EnsureSubscribed();
        mqtt.SetConnected(true);
        Thread.Sleep(100);
        mqtt.SetConnected(false);
        Thread.Sleep(100);
        mqtt.SetConnected(true);
        health.RecordDatabaseEvent(true, "up");

        var summary = health.GetSummary();
        Assert.Equal(1, summary.MqttReconnects);
        Assert.True(summary.MqttCurrentlyConnected);
        Assert.InRange(summary.MqttUptimePercent, 30, 90);
        Assert.Equal(0, summary.RmqUptimePercent);
        Assert.Equal(6, summary.TotalEvents);

        // The lower-case source "mqtt" still matches, and events come newest first. The latest
        // reconnect carries the downtime before it and the disconnect before that carries the
        // uptime. With limit 1, the database event recorded last is returned.
        var mqttEvents = health.GetEvents(source: "mqtt").ToList();
        Assert.Equal(4, mqttEvents.Count);
        Assert.NotNull(mqttEvents[0].DowntimeSeconds);
        Assert.NotNull(mqttEvents[1].UptimeSeconds);
        Assert.Equal("Database", health.GetEvents(limit: 1).Single().Source);
        Assert.Empty(health.GetEvents(source: "unknown"));

        // Time spent down since the last disconnect counts against the uptime.
        mqtt.SetConnected(false);
        Thread.Sleep(600);
        Assert.InRange(health.GetSummary().MqttUptimePercent, 0, 40);
    }
}

public class RetryTests
{
    private readonly RetryService _retry = new(NullLogger<RetryService>.Instance);

    /// <summary>
    /// maxAttempts 3 means 3 calls in total, while maxRetries 2 means the first call plus 2
    /// retries, also 3. The database predicate does not retry InvalidOperationException, and
    /// OperationCanceledException stops at once, each after 1 call. In the last case
    /// SocketException is thrown on calls 1 and 2, the MQTT predicate retries it, and call 3
    /// returns 7.
    /// </summary>
    [Fact]
    public async Task AttemptsRetriesPredicateAndCancellation()
    {
        var calls = 0;
        await Assert.ThrowsAsync<TimeoutException>(() => _retry.ExecuteWithRetryAsync(() => { calls++; throw new TimeoutException(); },
            "op", maxAttempts: 3, baseDelay: TimeSpan.FromMilliseconds(1)));
        Assert.Equal(3, calls);

        calls = 0;
        await Assert.ThrowsAsync<TimeoutException>(() => _retry.ExecuteWithRetryAsync(() => { calls++; throw new TimeoutException(); },
            "op", maxRetries: 2, baseDelay: TimeSpan.FromMilliseconds(1)));
        Assert.Equal(3, calls);

        calls = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() => _retry.ExecuteWithRetryAsync(() => { calls++; throw new InvalidOperationException(); },
            "op", maxRetries: 5, retryPredicate: RetryService.CreateDatabaseRetryPredicate()));
        Assert.Equal(1, calls);

        calls = 0;
        await Assert.ThrowsAsync<OperationCanceledException>(() => _retry.ExecuteWithRetryAsync(() => { calls++; throw new OperationCanceledException(); }, "op", maxRetries: 5));
        Assert.Equal(1, calls);

        calls = 0;
        Assert.Equal(7, await _retry.ExecuteWithRetryAsync(() => ++calls < 3 ? throw new System.Net.Sockets.SocketException() : Task.FromResult(7),
            "op", baseDelay: TimeSpan.FromMilliseconds(1), retryPredicate: RetryService.CreateMqttRetryPredicate()));
    }
}

public class ConfigurationTests
{
    [Fact]
    public async Task EncryptedSettingsArriveDecryptedAndReloadRaisesChanges()
    {
        var dir = Wait.TempDirectory();
        var key = ConfigurationEncryption.GenerateEncryptionKey();
        await ConfigurationEncryption.SaveEncryptionKeyAsync(key, Path.Combine(dir, "k.key"));
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Encryption:KeyFile"] = Path.Combine(dir, "k.key"),
            ["Mqtt:Password"] = ConfigurationEncryption.EncryptValue("mqtt-secret", key),
            ["Service:WebManagement:CertificatePassword"] = ConfigurationEncryption.EncryptValue("cert-secret", key),
            ["RabbitMq:RoutingKeys:0"] = "a.#"
        }).Build();
        var manager = new AppConfigurationManager(configuration, NullLogger<AppConfigurationManager>.Instance);

        Assert.Equal("mqtt-secret", manager.GetConfiguration<MqttConnectionOptions>().Password);
        Assert.Equal("cert-secret", manager.GetConfiguration<ServiceConfiguration>().WebManagement.CertificatePassword);
        Assert.Equal(new[] { "a.#" }, manager.GetConfiguration<RabbitMqConnectionOptions>().RoutingKeys);
        Assert.Equal("x", ConfigurationEncryption.DecryptValue(manager.EncryptString("x"), key));

        var changed = new List<string>();
        manager.ConfigurationChanged += (_, e) => changed.Add(e.ConfigurationType);
        await manager.ReloadConfigurationAsync();
        Assert.Equal(4, changed.Count);
    }

    [Fact]
    public void ValuesGetTheirOwnIvAndFailWithTheWrongKeyOrWithoutPrefix()
    {
        var key = ConfigurationEncryption.GenerateEncryptionKey();
        Assert.NotEqual(ConfigurationEncryption.EncryptValue("v", key), ConfigurationEncryption.EncryptValue("v", key));
        Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() =>
            ConfigurationEncryption.DecryptValue(ConfigurationEncryption.EncryptValue("v", key), ConfigurationEncryption.GenerateEncryptionKey()));
        Assert.Throws<FormatException>(() => ConfigurationEncryption.DecryptValue("plain", key));
    }
}

public class HealthStatusTests
{
    /// <summary>
    /// Both links up gives Healthy, MQTT up with the database down gives Degraded, and both down
    /// gives Unhealthy.
    /// </summary>
    [Theory]
    [InlineData(true, true, HealthStatus.Healthy)]
    [InlineData(true, false, HealthStatus.Degraded)]
    [InlineData(false, false, HealthStatus.Unhealthy)]
    public async Task StatusFollowsBothLinks(bool mqttUp, bool databaseUp, HealthStatus expected)
    {
        var database = new FakeDatabaseManager { IsConnected = databaseUp };
        using var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, database, new LoggingService(NullLogger<LoggingService>.Instance), Options.Create(new DatabaseConfiguration()));
        var monitoring = new PerformanceMonitoringService();
        var check = new MQTTBridgeHealthCheck(new FakeMqttClient { IsConnected = mqttUp }, database, processor, monitoring, NullLogger<MQTTBridgeHealthCheck>.Instance);
        var result = await check.CheckHealthAsync(new HealthCheckContext());
        Assert.Equal(expected, result.Status);
    }
}
