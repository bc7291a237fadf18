/*
 * End-to-end tests that launch the bridge as a separate process through BridgeProcess, pass
 * settings as key/value overrides and read its console output. One test drives the command-line
 * encryption tool and one checks a startup validation failure. The rest carry a Needs trait naming
 * the services they require and run against mosquitto and a StandInDatabase. They cover retention,
 * reconnect and resubscribe after a broker restart, the final flush on stop, parallel bulk insert,
 * and failed subscription handling.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Services;
using Xunit;

namespace MQTTBridge.Tests;

public class RunTests
{
    [Fact]
    public async Task EncryptionToolEncryptsValuesAndSettingsFiles()
    {
        // generate-key writes encryption.key in the working directory. When the tool is run again
        // with the answer n, it prints Operation cancelled and the key file is unchanged. The
        // encrypt output is cut after "Encrypted value: " and reused as decrypt input. A missing
        // key file, and encrypt with neither --value nor --file, each print an error.
        var dir = Wait.TempDirectory();
        Assert.Contains("Generated new encryption key: encryption.key", await BridgeProcess.RunToolAsync(dir, null, "generate-key"));
        var key = await File.ReadAllTextAsync(Path.Combine(dir, "encryption.key"));
        Assert.Contains("Operation cancelled.", await BridgeProcess.RunToolAsync(dir, "n", "generate-key"));
        Assert.Equal(key, await File.ReadAllTextAsync(Path.Combine(dir, "encryption.key")));

        var encrypted = (await BridgeProcess.RunToolAsync(dir, null, "encrypt", "--value", "s3cret")).Split("Encrypted value: ")[1].Trim();
        Assert.Contains("Decrypted value: s3cret", await BridgeProcess.RunToolAsync(dir, null, "decrypt", "--value", encrypted));
        Assert.Contains("Error: Encryption key file not found", await BridgeProcess.RunToolAsync(dir, null, "decrypt", "--value", encrypted, "--key-file", "other.key"));
        Assert.Contains("Error: Either --value or --file must be specified", await BridgeProcess.RunToolAsync(dir, null, "encrypt"));

        // Three values come back with an ENC: prefix: the connection string and both passwords.
        // Username stays plain, and the source file keeps its plain connection string. Encrypting
        // out.json in place a second time leaves its text unchanged, so values that already carry
        // ENC: are not encrypted again.
        await File.WriteAllTextAsync(Path.Combine(dir, "settings.json"),
            """{"Database":{"ConnectionString":"Server=x"},"Mqtt":{"Password":"p","Username":"u"},"Service":{"WebManagement":{"CertificatePassword":"c"}}}""");
        await BridgeProcess.RunToolAsync(dir, null, "encrypt", "--file", "settings.json", "--output", "out.json");
        var output = await File.ReadAllTextAsync(Path.Combine(dir, "out.json"));
        Assert.Equal(3, output.Split("ENC:").Length - 1);
        Assert.Contains("\"Username\": \"u\"", output);
        Assert.Contains("Server=x", await File.ReadAllTextAsync(Path.Combine(dir, "settings.json")));
        await BridgeProcess.RunToolAsync(dir, null, "encrypt", "--file", "out.json");
        Assert.Equal(output, await File.ReadAllTextAsync(Path.Combine(dir, "out.json")));
    }

    [Fact]
    public async Task SettingOutOfItsRangeStopsTheStartAndIsNamed()
    {
        // A CleanupInterval of one second is rejected by validation, so the process is expected to
        // exit with a nonzero code and name the field in its output.
        await using var bridge = BridgeProcess.Start(Wait.TempDirectory(), new Dictionary<string, string>
        {
            ["Service:Retention:CleanupInterval"] = "00:00:01"
        });
        Assert.NotEqual(0, await bridge.ExitCodeAsync());
        Assert.Contains("The field CleanupInterval must be between", bridge.Output);
    }

    [Fact]
    [Trait("Needs", "mosquitto, SQL Server stand-in")]
    public async Task RetentionArchivesAndDeletesOldMessagesByTheDefaultAndTopicPolicies()
    {
        // Rows are written 60, 2, 0 and 0 days old before the bridge starts. With a 30 day default
        // and 1 day for short/%, old/a (60 > 30) and short/b (2 > 1) are copied to MqttArchive and
        // deleted, leaving short/c and fresh/d. Each {"v":1} payload adds one property row, so 2
        // rows remain in MqttMessageData.
        using var database = new StandInDatabase();
        var options = Options.Create(new DatabaseConfiguration { ConnectionString = database.ConnectionString });
        var retry = new RetryService(NullLogger<RetryService>.Instance);
        var manager = new DatabaseManager(options, NullLogger<DatabaseManager>.Instance, new LoggingService(NullLogger<LoggingService>.Instance), retry);
        await manager.InitializeSchemaAsync();
        var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, manager, new LoggingService(NullLogger<LoggingService>.Instance), options);
        foreach (var (topic, days) in new[] { ("old/a", 60), ("short/b", 2), ("short/c", 0), ("fresh/d", 0) })
            await processor.ProcessMessageAsync(new Models.MqttMessage { Topic = topic, Payload = "{\"v\":1}"u8.ToArray(), Timestamp = DateTime.UtcNow.AddDays(-days) });
        await processor.FlushBufferAsync();

        var dir = Wait.TempDirectory();
        await using var bridge = BridgeProcess.Start(dir, new Dictionary<string, string>
        {
            ["Database:ConnectionString"] = database.ConnectionString,
            ["Mqtt:ClientId"] = $"bridge-{Guid.NewGuid():N}",
            ["Service:AutoConnect"] = "true",
            ["Service:Logging:LogToFile"] = "false",
            ["Service:Retention:Enabled"] = "true",
            ["Service:Retention:CleanupInterval"] = "00:01:00",
            ["Service:Retention:DefaultRetentionDays"] = "30",
            ["Service:Retention:TopicRetentionDays:short/%"] = "1",
            ["Service:Retention:ArchiveBeforeDelete"] = "true",
            ["Service:Retention:ArchiveTableName"] = "MqttArchive"
        });
        await bridge.WaitForOutputAsync("Retention policy executed successfully", 120);
        await Wait.UntilAsync(async () => await database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttMessages]") == 2);

        Assert.Equal(1, await database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttMessages] WHERE [Topic] = @T", ("@T", "short/c")));
        Assert.Equal(1, await database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttMessages] WHERE [Topic] = @T", ("@T", "fresh/d")));
        Assert.Equal(2, await database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttMessageData]"));
        Assert.Equal(2, await database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttArchive] WHERE [Topic] IN (@A, @B)", ("@A", "old/a"), ("@B", "short/b")));
    }

    /// <summary>
    /// Mqtt:MaxReconnectDelay and ReconnectDelay keep retries close together. With BatchSize 2 and
    /// a five minute FlushInterval, rows appear only once two messages are buffered. Only
    /// plant/+/temp is subscribed, so the humidity message is never stored.
    /// </summary>
    [Fact]
    [Trait("Needs", "mosquitto, SQL Server stand-in")]
    public async Task MqttReconnectsAndResubscribesAfterTheBrokerRestartsAndStopsOnCtrlC()
    {
        var port = Wait.FreePort();
        using var database = new StandInDatabase();
        var broker = StartMosquitto(port);
        var dir = Wait.TempDirectory();
        await using var bridge = BridgeProcess.Start(dir, new Dictionary<string, string>
        {
            ["Database:ConnectionString"] = database.ConnectionString,
            ["Database:FlushInterval"] = "00:05:00",
            ["Database:BatchSize"] = "2",
            ["Mqtt:BrokerPort"] = port.ToString(),
            ["Mqtt:ProtocolVersion"] = "V500",
            ["Mqtt:ReconnectDelay"] = "00:00:01",
            ["Mqtt:MaxReconnectDelay"] = "2",
            ["Service:AutoConnect"] = "true",
            ["Service:TopicSubscriptions:0:Topic"] = "plant/+/temp",
            ["Service:Logging:LogToFile"] = "false",
            ["Service:Logging:EnableDebugLogging"] = "true"
        });
        await bridge.WaitForOutputAsync("MQTTBridge service started");
        async Task<long> Stored() => await database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttMessages] WHERE [Topic] = @T", ("@T", "plant/1/temp"));

        await Wait.PublishMqttAsync(port, "plant/1/temp", "20");
        await Wait.PublishMqttAsync(port, "plant/1/humidity", "50");
        await Wait.PublishMqttAsync(port, "plant/1/temp", "21");
        await Wait.UntilAsync(async () => await Stored() == 2);

        // The test waits for a failed reconnect line before restarting the broker, so the bridge
        // is already retrying. A split length of 3 means "Subscribed to plant/+/temp" was logged
        // twice: at start and after the reconnect.
        broker.Kill();
        broker.WaitForExit();
        await bridge.WaitForOutputAsync("MQTT reconnect failed");
        broker = StartMosquitto(port);
        await Wait.UntilAsync(() => Task.FromResult(bridge.Output.Split("Subscribed to plant/+/temp").Length == 3), 30, () => bridge.Output);
        await Wait.PublishMqttAsync(port, "plant/1/temp", "22");
        await Wait.PublishMqttAsync(port, "plant/1/temp", "23");
        await Wait.UntilAsync(async () => await Stored() == 4);
        Assert.Equal(0, await database.ScalarAsync("SELECT COUNT(*) FROM [dbo].[MqttMessages] WHERE [Topic] = @T", ("@T", "plant/1/humidity")));

        // The last message stays in the buffer (BatchSize 2, FlushInterval 5 minutes) until Ctrl+C flushes it.
        await Wait.PublishMqttAsync(port, "plant/1/temp", "24");
        // Messages 20, 22 and 24 each land in an empty buffer and log "Buffer count: 1", while 21
        // and 23 fill it to 2 and flush. A split length of 4 means three such lines, so 24 is
        // buffered with 4 rows stored. After the stop returns exit code 0, the fifth row is
        // present.
        await Wait.UntilAsync(() => Task.FromResult(bridge.Output.Split("added to buffer. Buffer count: 1").Length == 4), 30, () => bridge.Output);
        Assert.Equal(4, await Stored());
        Assert.Equal(0, await bridge.StopAsync());
        Assert.Contains("MQTTBridge service stopped", bridge.Output);
        Assert.Equal(5, await Stored());
        broker.Kill();
    }

    [Fact]
    [Trait("Needs", "SQL Server stand-in")]
    public async Task ParallelBulkInsertStoresEveryRowOfALargeBatch()
    {
        // 3000 messages are inserted with MaxDegreeOfParallelism 2. Both distinct counts,
        // MessageId and PropertyValue (v runs from 0 to 2999), equal 3000, so no message or
        // property row is lost across the parallel writes.
        using var database = new StandInDatabase();
        var options = Options.Create(new DatabaseConfiguration { ConnectionString = database.ConnectionString, MaxDegreeOfParallelism = 2 });
        var manager = new DatabaseManager(options, NullLogger<DatabaseManager>.Instance, new LoggingService(NullLogger<LoggingService>.Instance), new RetryService(NullLogger<RetryService>.Instance));
        await manager.InitializeSchemaAsync();
        await manager.BulkInsertMessagesAsync(Enumerable.Range(0, 3000).Select(i => new Models.ProcessedMessage { MessageId = Guid.NewGuid(), Topic = "bulk", ParsedData = new() { ["v"] = (long)i } }));

        Assert.Equal(3000, await database.ScalarAsync("SELECT COUNT(DISTINCT [MessageId]) FROM [dbo].[MqttMessages]"));
        Assert.Equal(3000, await database.ScalarAsync("SELECT COUNT(DISTINCT [PropertyValue]) FROM [dbo].[MqttMessageData]"));
    }

    [Fact]
    [Trait("Needs", "mosquitto")]
    public async Task FailedSubscriptionLeavesMqttDisconnectedSoTheNextConnectSubscribesAgain()
    {
        // MQTT does not allow '#' before the last level, so subscribing to bad/#/topic fails.
        // ConnectMqttAsync returns false and leaves the client disconnected. A second call
        // therefore tries to connect and subscribe again instead of treating the client as
        // connected, and fails the same way.
        using var mqtt = new MqttClientService(NullLogger<MqttClientService>.Instance);
        var database = new FakeDatabaseManager();
        using var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, database, new LoggingService(NullLogger<LoggingService>.Instance), Options.Create(new DatabaseConfiguration()));
        var connections = new ConnectionStateManager(NullLogger<ConnectionStateManager>.Instance, new LoggingService(NullLogger<LoggingService>.Instance),
            new RetryService(NullLogger<RetryService>.Instance), mqtt, new RabbitMqClientService(NullLogger<RabbitMqClientService>.Instance), database, processor);
        var options = new MqttConnectionOptions { ClientId = $"state-{Guid.NewGuid():N}" };
        var topics = new List<TopicSubscription> { new() { Topic = "bad/#/topic" } };

        Assert.False(await connections.ConnectMqttAsync(options, topics));
        connections.GetStatus();
        Assert.False(mqtt.IsConnected);
        Assert.False(await connections.ConnectMqttAsync(options, topics));
    }

    /// <summary>
    /// Starts mosquitto on the given port with its output streams redirected. The caller kills the
    /// returned process itself.
    /// </summary>
    private static Process StartMosquitto(int port) =>
        Process.Start(new ProcessStartInfo("mosquitto", $"-p {port}") { RedirectStandardError = true, RedirectStandardOutput = true })!;
}
