/*
 * Helpers for end-to-end tests that run the built bridge as its own dotnet process against a local
 * SQL Server-protocol database on a SQLite file and an MQTT broker. A test can pass a database's
 * ConnectionString to BridgeProcess.Start as a setting, publish with Wait.PublishMqttAsync, then
 * poll ScalarAsync inside Wait.UntilAsync until rows appear. BridgeProcess merges stdout and
 * stderr into one locked buffer that WaitForOutputAsync polls. Test parallelization is turned off
 * for the whole assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using MQTTnet;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MQTTBridge.Tests;

/// <summary>
/// The SQL Server stand-in from stubs/, started in this process on a free port over a SQLite file.
/// </summary>
public sealed class StandInDatabase : IDisposable
{
    /// <summary>
    /// Each instance gets its own file, since the GUID in "N" form is 32 hex digits with no
    /// hyphens.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"mqttbridge-{Guid.NewGuid():N}.db");

    public StandInDatabase()
    {
        Server = new TdsServer(0, _file);
        Server.Start();
    }

    public TdsServer Server { get; }

    /// <summary>
    /// The port comes from Server.Port after start rather than from the 0 passed in. Encrypt=False
    /// stops the client from asking for TLS.
    /// </summary>
    public string ConnectionString => $"Server=127.0.0.1,{Server.Port};Database=MQTTBridge;User ID=bridge;Password=test;Encrypt=False";

    /// <summary>
    /// Opens a fresh connection per call and returns the first column of the first row as a long.
    /// No rows gives null, which converts to 0, while a SQL NULL is DBNull and throws.
    /// </summary>
    public async Task<long> ScalarAsync(string sql, params (string Name, object Value)[] parameters)
    {
        await using var connection = new SqlConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    public void Dispose()
    {
        // Pooled connections left by ScalarAsync are closed first, then the server, and the file
        // is deleted last.
        SqlConnection.ClearAllPools();
        Server.Dispose();
        File.Delete(_file);
    }
}

/// <summary>
/// The built MQTTBridge run as its users run it, with settings as environment variables.
/// </summary>
public sealed class BridgeProcess : IAsyncDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private BridgeProcess(Process process)
    {
        _process = process;
        // The handlers run on background threads, so every access to the shared builder takes its
        // lock. Reaching the end of a stream gives null Data, which adds an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public static BridgeProcess Start(string workingDirectory, IDictionary<string, string>? settings, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };
        // The DLL is taken from the test output directory, so the working directory only sets
        // where the program runs.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MQTTBridge.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Keys with ":" become "__", the .NET configuration convention for environment variables.
        // For example, "Mqtt:Port" becomes "Mqtt__Port". Null settings add nothing.
        foreach (var (key, value) in settings ?? new Dictionary<string, string>())
            start.Environment[key.Replace(":", "__")] = value;
        return new BridgeProcess(Process.Start(start)!);
    }

    /// <summary>
    /// Runs a command of the encryption tool to its end and gives back what it printed.
    /// </summary>
    public static async Task<string> RunToolAsync(string workingDirectory, string? input, params string[] args)
    {
        await using var tool = Start(workingDirectory, null, args);
        // Closing stdin marks the end of input, so a tool that reads a line does not wait forever.
        if (input != null) await tool._process.StandardInput.WriteLineAsync(input);
        tool._process.StandardInput.Close();
        // This throws if the tool runs past 60 seconds. The parameterless wait after it also waits
        // for the async readers to reach end of stream, so Output is complete.
        await tool._process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        tool._process.WaitForExit();
        return tool.Output;
    }

    public Task WaitForOutputAsync(string text, int seconds = 60) =>
        Wait.UntilAsync(() => Task.FromResult(Output.Contains(text)), seconds, () => $"'{text}' not in output:\n{Output}");

    /// <summary>
    /// Stops the service as Ctrl+C does and gives back its exit code.
    /// </summary>
    public async Task<int> StopAsync()
    {
        // Sends SIGINT through the kill command, the same signal as Ctrl+C. This lets the program
        // shut down itself rather than be killed.
        Process.Start("kill", $"-INT {_process.Id}")!.WaitForExit();
        return await ExitCodeAsync();
    }

    /// <summary>
    /// Waits for the program to end and gives back its exit code.
    /// </summary>
    public async Task<int> ExitCodeAsync()
    {
        await _process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        return _process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        // Kill(true) ends the whole process tree. The wait that follows has no timeout.
        if (!_process.HasExited) _process.Kill(true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}

public static class Wait
{
    /// <summary>
    /// Polls every 250 ms. Exceptions before the deadline count as "not yet", while one after it
    /// propagates. The condition runs at least once even with seconds set to 0.
    /// </summary>
    public static async Task UntilAsync(Func<Task<bool>> condition, int seconds = 30, Func<string>? failure = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            try
            {
                if (await condition()) return;
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }
            if (DateTime.UtcNow > deadline) Assert.Fail(failure?.Invoke() ?? "Condition not met in time");
            await Task.Delay(250);
        }
    }

    public static int FreePort()
    {
        // Port 0 makes the OS choose a free loopback port, which is read and released at once.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), $"mqttbridge-test-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static async Task PublishMqttAsync(int port, string topic, string payload)
    {
        using var client = new MqttClientFactory().CreateMqttClient();
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build());
        // QoS 1 makes the publish wait for the broker's acknowledgement before the disconnect.
        await client.PublishStringAsync(topic, payload, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtLeastOnce);
        await client.DisconnectAsync();
    }
}
