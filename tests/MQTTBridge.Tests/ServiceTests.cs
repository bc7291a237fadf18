/*
 * Integration tests against one shared running bridge. BridgeFixture starts it once for the whole
 * ServiceTests class, and each test publishes through MQTT or RabbitMQ or calls the HTTP API. Each
 * test then polls the database or the API until the expected state appears. Because the process
 * and database are shared, every test uses its own topic prefix and restores settings it changes,
 * such as the filter list.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using MQTTBridge.Configuration;
using RabbitMQ.Client;
using Xunit;

namespace MQTTBridge.Tests;

/// <summary>
/// One running service, as a user starts it: mosquitto and rabbitmq-server on their default ports,
/// the SQL Server stand-in, an encrypted connection string, the web management API and a log file.
/// </summary>
public sealed class BridgeFixture : IAsyncLifetime
{
    public StandInDatabase Database { get; } = new();
    public string Directory { get; } = Wait.TempDirectory();
    /// <summary>
    /// A unique name per fixture, also used as the queue name, so runs never share a RabbitMQ
    /// exchange or queue.
    /// </summary>
    public string Exchange { get; } = $"mqttbridge-test-{Guid.NewGuid():N}";
    /// <summary>
    /// Http and Bridge stay unset until InitializeAsync runs.
    /// </summary>
    public HttpClient Http { get; private set; } = null!;
    public BridgeProcess Bridge { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The alert API test later reads alert-rules.json for its rule, so rules saved by earlier
        // runs are removed first. The connection string goes to the process encrypted with the
        // saved key. A one second FlushInterval makes stored rows appear quickly, and statistics
        // are logged every 30 seconds for the log file check.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "alert-rules.json"));
        var key = ConfigurationEncryption.GenerateEncryptionKey();
        await ConfigurationEncryption.SaveEncryptionKeyAsync(key, Path.Combine(Directory, "bridge.key"));
        var port = Wait.FreePort();
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}") };
        Bridge = BridgeProcess.Start(Directory, new Dictionary<string, string>
        {
            ["Encryption:KeyFile"] = "bridge.key",
            ["Database:ConnectionString"] = ConfigurationEncryption.EncryptValue(Database.ConnectionString, key),
            ["Database:FlushInterval"] = "00:00:01",
            ["Mqtt:ClientId"] = $"bridge-{Guid.NewGuid():N}",
            ["Service:AutoConnect"] = "true",
            ["Service:TopicSubscriptions:0:Topic"] = "test/#",
            ["Service:TopicSubscriptions:0:QualityOfService"] = "1",
            ["RabbitMq:Enabled"] = "true",
            ["RabbitMq:Exchange"] = Exchange,
            ["RabbitMq:QueueName"] = Exchange,
            ["RabbitMq:DurableQueue"] = "false",
            ["RabbitMq:RoutingKeys:0"] = "rabbit.#",
            ["Service:WebManagement:Enabled"] = "true",
            ["Service:WebManagement:Port"] = port.ToString(),
            ["Service:Logging:LogFilePath"] = "logs",
            ["Service:Logging:StatisticsInterval"] = "00:00:30"
        });
        await Bridge.WaitForOutputAsync("MQTTBridge service started");
    }

    /// <summary>
    /// Counts stored rows for one topic. Tests poll it because writes only land on the one second
    /// flush.
    /// </summary>
    public async Task<long> StoredAsync(string topic) =>
        await Database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttMessages] WHERE [Topic] = @Topic", ("@Topic", topic));

    public async Task DisposeAsync()
    {
        // The process is stopped before the database is disposed, so the bridge is not writing to
        // a database that has already gone.
        await Bridge.DisposeAsync();
        Database.Dispose();
    }
}

[Trait("Needs", "mosquitto, rabbitmq-server, SQL Server stand-in")]
public class ServiceTests : IClassFixture<BridgeFixture>
{
    private readonly BridgeFixture _f;

    public ServiceTests(BridgeFixture fixture) => _f = fixture;

    private async Task<JsonElement> GetAsync(string path) => await _f.Http.GetFromJsonAsync<JsonElement>(path);

    [Fact]
    public async Task MqttMessageIsStoredWithItsParsedPropertiesWithTheEncryptedConnectionString()
    {
        // The query counts three matches, one per criterion: temp typed Double, room.name with
        // value lab, and room.ids[0] typed Int64.
        await Wait.PublishMqttAsync(1883, "test/store/1", """{"temp": 21.5, "room": {"name": "lab", "ids": [7]}}""");
        await Wait.UntilAsync(async () => await _f.StoredAsync("test/store/1") == 1);

        var properties = await _f.Database.ScalarAsync(
            "SELECT COUNT(*) FROM [dbo].[MqttMessageData] d JOIN [dbo].[MqttMessages] m ON m.[MessageId] = d.[MessageId] " +
            "WHERE m.[Topic] = @Topic AND ((d.[PropertyName] = @A AND d.[DataType] = @Double) OR (d.[PropertyName] = @B AND d.[PropertyValue] = @Lab) OR (d.[PropertyName] = @C AND d.[DataType] = @Int64))",
            ("@Topic", "test/store/1"), ("@A", "temp"), ("@Double", "Double"), ("@B", "room.name"), ("@Lab", "lab"), ("@C", "room.ids[0]"), ("@Int64", "Int64"));
        Assert.Equal(3, properties);
        await Wait.UntilAsync(() => Task.FromResult(System.IO.Directory.GetFiles(Path.Combine(_f.Directory, "logs")).Any(file =>
        {
            // FileShare.ReadWrite lets the test open a log file the running bridge still holds
            // open for writing. The 60 second limit covers the 30 second statistics interval.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Contains("Statistics: MQTT received");
        })), 60);
    }

    [Fact]
    public async Task QueriesGiveBackWhatWasStored()
    {
        // Publishes v = 1, 2 and 6 to test/q/a and one non-JSON payload to test/q/b.
        foreach (var v in new[] { 1, 2, 6 }) await Wait.PublishMqttAsync(1883, "test/q/a", $$"""{"v": {{v}}}""");
        await Wait.PublishMqttAsync(1883, "test/q/b", "not json");
        await Wait.UntilAsync(async () => await _f.StoredAsync("test/q/a") == 3 && await _f.StoredAsync("test/q/b") == 1);

        var recent = await GetAsync("/api/messages/recent?topic=test/q/a&limit=10");
        Assert.Equal(3, recent.GetArrayLength());
        Assert.Equal(2, (await GetAsync("/api/messages/recent?topic=test/q/a&limit=2")).GetArrayLength());

        // The first recent entry carries v = 6, the last one published, so results come newest
        // first; property values come back as strings. uniqueTopics is only checked as at least 2
        // because the shared database holds other tests' topics.
        var id = recent[0].GetProperty("messageId").GetString();
        var message = await GetAsync($"/api/messages/{id}");
        Assert.Equal("6", message.GetProperty("properties").GetProperty("v").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await _f.Http.GetAsync($"/api/messages/{Guid.NewGuid()}")).StatusCode);

        var statistics = await GetAsync("/api/messages/statistics?hours=1");
        Assert.Equal(3, statistics.GetProperty("topTopics").GetProperty("test/q/a").GetInt64());
        Assert.True(statistics.GetProperty("uniqueTopics").GetInt32() >= 2);

        var levels = (await GetAsync("/api/messages/topics")).EnumerateArray().ToDictionary(l => l.GetProperty("path").GetString()!, l => l.GetProperty("messageCount").GetInt64());
        // The test/q level counts 3 + 1 = 4 messages from both child topics.
        Assert.Equal(4, levels["test/q"]);

        // A 1440 minute interval spans a day, so all three values fall into one point: average
        // (1+2+6)/3 = 3, maximum 6, count 3. test/q/b holds no number, so it is left out of the
        // numeric topics.
        var series = await GetAsync("/api/messages/timeseries?topic=test/q/a&propertyName=v&intervalMinutes=1440");
        var point = Assert.Single(series.GetProperty("points").EnumerateArray());
        Assert.Equal(3.0, point.GetProperty("average").GetDouble());
        Assert.Equal(6.0, point.GetProperty("maximum").GetDouble());
        Assert.Equal(3, point.GetProperty("count").GetInt32());

        var numeric = (await GetAsync("/api/messages/numeric-topics")).EnumerateArray().Select(t => t.GetString()).ToList();
        Assert.Contains("test/q/a", numeric);
        Assert.DoesNotContain("test/q/b", numeric);
    }

    [Fact]
    public async Task AlertRuleAddedThroughTheApiFiresAndShowsInTheHistory()
    {
        // The rule has threshold 30 and cooldown 0, and the returned id ties history entries to
        // it. Saving it writes the rule name into alert-rules.json.
        var response = await _f.Http.PostAsync("/api/alerts/rules", new StringContent(
            """{"name":"hot","topicFilter":"test/alert/+","jsonPath":"$.temp","condition":"GreaterThan","threshold":30,"action":"Log","cooldownSeconds":0}""",
            Encoding.UTF8, "application/json"));
        var id = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Contains("\"hot\"", await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "alert-rules.json")));

        // Temp 25 stays below the threshold while 35 fires, so there is exactly one entry, with
        // value 35 and triggerCount 1.
        await Wait.PublishMqttAsync(1883, "test/alert/room", """{"temp": 25}""");
        await Wait.PublishMqttAsync(1883, "test/alert/room", """{"temp": 35}""");
        await Wait.UntilAsync(async () => (await GetAsync("/api/alerts/history?limit=5")).EnumerateArray().Any(e => e.GetProperty("ruleId").GetString() == id));
        var alert = (await GetAsync("/api/alerts/history")).EnumerateArray().Single(e => e.GetProperty("ruleId").GetString() == id);
        Assert.Equal(35, alert.GetProperty("value").GetDouble());
        Assert.Equal(1, (await GetAsync($"/api/alerts/rules/{id}")).GetProperty("triggerCount").GetInt32());

        // PUT replaces the rule and returns the new name. Malformed JSON gives 400, and after a
        // delete (204) the rule is gone (404).
        var update = await _f.Http.PutAsync($"/api/alerts/rules/{id}", new StringContent(
            """{"name":"hotter","topicFilter":"test/alert/+","condition":"GreaterThan","threshold":40}""", Encoding.UTF8, "application/json"));
        Assert.Equal("hotter", (await update.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await _f.Http.PostAsync("/api/alerts/rules", new StringContent("{bad", Encoding.UTF8, "application/json"))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _f.Http.DeleteAsync($"/api/alerts/rules/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _f.Http.GetAsync($"/api/alerts/rules/{id}")).StatusCode);
    }

    [Fact]
    public async Task RabbitMqMessageIsStoredPublishReachesBothBrokersAndTheConnectionsShowInTheHealthEvents()
    {
        // The fixture binds the queue with rabbit.#, so rabbit.sensor is stored and unbound.key
        // never reaches the bridge. The /api/publish calls send one message to RabbitMQ and one,
        // with no broker named, to MQTT; both are stored because the bridge also consumes what it
        // publishes.
        var factory = new ConnectionFactory { HostName = "localhost" };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        await channel.BasicPublishAsync(_f.Exchange, "rabbit.sensor", Encoding.UTF8.GetBytes("""{"level": 4}"""));
        await channel.BasicPublishAsync(_f.Exchange, "unbound.key", Encoding.UTF8.GetBytes("{}"));
        await Wait.UntilAsync(async () => await _f.StoredAsync("rabbit.sensor") == 1);
        Assert.Equal(0, await _f.StoredAsync("unbound.key"));
        (await _f.Http.PostAsJsonAsync("/api/publish", new { topic = "rabbit.published", payload = "1", broker = "RabbitMQ" })).EnsureSuccessStatusCode();
        (await _f.Http.PostAsJsonAsync("/api/publish", new { topic = "test/published", payload = "2" })).EnsureSuccessStatusCode();
        await Wait.UntilAsync(async () => await _f.StoredAsync("rabbit.published") == 1 && await _f.StoredAsync("test/published") == 1);

        // A Connected event whose details are not "Initial state" shows that a real connection was
        // recorded. The lower-case source "database" still returns Database events.
        var events = await GetAsync("/api/connection-health/events?source=RabbitMQ");
        Assert.Contains(events.EnumerateArray(), e => e.GetProperty("eventType").GetString() == "Connected" && e.GetProperty("details").GetString() != "Initial state");
        Assert.Equal("Database", Assert.Single((await GetAsync("/api/connection-health/events?source=database&limit=1")).EnumerateArray()).GetProperty("source").GetString());
        var summary = await GetAsync("/api/connection-health/summary");
        Assert.True(summary.GetProperty("rmqCurrentlyConnected").GetBoolean());
        Assert.True(summary.GetProperty("mqttUptimePercent").GetDouble() > 0);
    }

    [Fact]
    public async Task HealthSwaggerAndStatusAnswerWithTheRunningService()
    {
        // /health reports Healthy with one check carrying its metrics in data, and each missing
        // key is named in the failure message.
        var health = await GetAsync("/health");
        Assert.Equal("Healthy", health.GetProperty("status").GetString());
        var check = health.GetProperty("checks")[0];
        Assert.Equal("All systems operational", check.GetProperty("description").GetString());
        foreach (var key in new[] { "mqtt_connected", "database_connected", "buffer_count", "memory_usage_bytes", "thread_count", "message_processing_rate", "database_write_rate", "total_messages_processed", "total_errors", "uptime_seconds" })
            Assert.True(check.GetProperty("data").TryGetProperty(key, out _), key);

        Assert.Equal(HttpStatusCode.OK, (await _f.Http.GetAsync("/swagger/index.html")).StatusCode);
        Assert.Contains("/api/messages/recent", await _f.Http.GetStringAsync("/swagger/v1/swagger.json"));
        Assert.True((await GetAsync("/api/status")).GetProperty("fullyConnected").GetBoolean());
        // Disconnecting and then reconnecting the database leaves it connected, which the shared
        // fixture needs for later tests.
        await _f.Http.PostAsync("/api/database/disconnect", null);
        var connect = await _f.Http.PostAsync("/api/database/connect", null);
        Assert.True((await connect.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("connected").GetBoolean());
        var encrypted = await _f.Http.PostAsJsonAsync("/api/configuration/encrypt", new { value = "secret" });
        Assert.StartsWith("ENC:", (await encrypted.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("encryptedValue").GetString());
    }

    [Fact]
    public async Task FiltersSetThroughTheApiDropExcludedMessages()
    {
        // test/filter/drop/1 contains keep but is excluded by the drop/# rule. For
        // test/filter/other, "skip" lacks keep, so only "keep me" is stored.
        var response = await _f.Http.PutAsJsonAsync("/api/filters", new object[]
        {
            new { topicPattern = "test/filter/drop/#", action = "Exclude" },
            new { topicPattern = "test/filter/+", action = "Include", condition = "contains:keep" }
        });
        response.EnsureSuccessStatusCode();
        await Wait.PublishMqttAsync(1883, "test/filter/drop/1", "keep");
        await Wait.PublishMqttAsync(1883, "test/filter/other", "skip");
        await Wait.PublishMqttAsync(1883, "test/filter/other", "keep me");
        await Wait.UntilAsync(async () => await _f.StoredAsync("test/filter/other") == 1);
        // Clearing the filters keeps later tests on the shared bridge unfiltered. drop/1 was
        // published before the stored message, so by then it is expected to have been handled and
        // discarded.
        await _f.Http.PutAsJsonAsync("/api/filters", Array.Empty<object>());
        Assert.Equal(0, await _f.StoredAsync("test/filter/drop/1"));
    }
}
