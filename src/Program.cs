/*
 * The first argument picks between the configuration encryption tool and the service host. The
 * host reads its logging settings straight from configuration, registers each configuration
 * section as options resolved through the configuration manager, and runs the hosted bridge
 * service until shutdown.
 */
using System.CommandLine;
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Services;

// The encryption tool's commands run the tool; any other arguments start the service.
if (args.Length > 0 && args[0] is "encrypt" or "decrypt" or "generate-key")
    return await ConfigurationEncryptionTool.CreateCommand().InvokeAsync(args);

// Setting the content root to the executable's folder means configuration files are found beside
// it whatever the working directory, which matters when running as a Windows service.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
if (OperatingSystem.IsWindows())
    builder.Configuration.AddRegistry();
builder.Services.AddWindowsService(options => options.ServiceName = "MQTTBridge");

// This is read without the configuration manager, so values here are neither decrypted nor
// validated.
var logging = builder.Configuration.GetSection("Service:Logging").Get<LoggingConfiguration>() ?? new LoggingConfiguration();
// EnableDebugLogging wins over LogLevel. LogLevel is parsed ignoring case, so "warning" gives
// Warning, and an unknown name throws at startup.
var minimumLevel = logging.EnableDebugLogging ? LogLevel.Debug : Enum.Parse<LogLevel>(logging.LogLevel, true);
builder.Logging.ClearProviders();
builder.Logging.SetMinimumLevel(minimumLevel);
builder.Logging.AddConsole();
if (logging.LogToEventLog && OperatingSystem.IsWindows())
    builder.Logging.AddEventLog();
if (logging.LogToFile)
    builder.Logging.AddFile(Path.Combine(logging.LogFilePath, "mqttbridge-{Date}.log"), minimumLevel);

var services = builder.Services;
services.AddSingleton<IAppConfigurationManager, AppConfigurationManager>();
// Each factory runs once, at first resolve, so decryption and validation errors surface when the
// first dependent service is built, and a later reload does not change these instances.
services.AddSingleton(sp => Options.Create(sp.GetRequiredService<IAppConfigurationManager>().GetConfiguration<MqttConnectionOptions>()));
services.AddSingleton(sp => Options.Create(sp.GetRequiredService<IAppConfigurationManager>().GetConfiguration<RabbitMqConnectionOptions>()));
services.AddSingleton(sp => Options.Create(sp.GetRequiredService<IAppConfigurationManager>().GetConfiguration<DatabaseConfiguration>()));
services.AddSingleton(sp => Options.Create(sp.GetRequiredService<IAppConfigurationManager>().GetConfiguration<ServiceConfiguration>()));
services.AddHttpClient();
services.AddSingleton<LoggingService>();
services.AddSingleton<RetryService>();
services.AddSingleton<PerformanceMonitoringService>();
services.AddSingleton<IDatabaseManager, DatabaseManager>();
services.AddSingleton<IMessageProcessor, MessageProcessor>();
services.AddSingleton<IMqttClientService, MqttClientService>();
services.AddSingleton<RabbitMqClientService>();
services.AddSingleton<ConnectionStateManager>();
services.AddSingleton<AlertService>();
services.AddSingleton<ConnectionHealthService>();
services.AddSingleton<IMessageQueryService, MessageQueryService>();
services.AddSingleton<IWebManagementService, WebManagementService>();
services.AddHostedService<MQTTBridgeService>();

await builder.Build().RunAsync();
return 0;
