/*
 * Runs a separate ASP.NET Core host on a loopback port with Swagger, a JSON health endpoint and
 * minimal-API routes under /api. Its container is filled with instances already resolved from the
 * application's provider, so the routes act on the same connection manager, processor, alert,
 * health and query objects the bridge runs with. StartAsync builds and starts the host, and
 * StopAsync stops and disposes it; IsRunning and Port follow that cycle. The database connect and
 * disconnect routes also record connection-health events, and JSON carries enums as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Services;

/// <summary>
/// Hosts the management API, Swagger UI and /health on its own Kestrel server, over the service's
/// own instances.
/// </summary>
public class WebManagementService : IWebManagementService
{
    private readonly IServiceProvider _services;
    private readonly ServiceConfiguration _serviceConfig;
    private readonly ILogger<WebManagementService> _logger;
    private WebApplication? _app;

    public WebManagementService(IServiceProvider services, IOptions<ServiceConfiguration> serviceConfig, ILogger<WebManagementService> logger)
    {
        _services = services;
        _serviceConfig = serviceConfig.Value;
        _logger = logger;
    }

    public bool IsRunning => _app != null;
    public int? Port { get; private set; }

    public async Task StartAsync(int port, bool useHttps, CancellationToken cancellationToken = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        var web = _serviceConfig.WebManagement;
        // ListenLocalhost binds loopback only, so the API is reachable from this machine alone;
        // with useHttps, WebManagement.CertificatePath must be set, and it is not checked before
        // use.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen =>
        {
            if (useHttps) listen.UseHttps(web.CertificatePath!, web.CertificatePassword);
        }));
        // Registration has to happen before Build, which fixes the host's container.
        RegisterEndpoints(builder.Services);

        var app = builder.Build();
        app.UseSwagger();
        app.UseSwaggerUI();
        // The custom writer replaces the default plain-text body; the HTTP code still follows the
        // middleware defaults, which give 503 only for Unhealthy.
        app.MapHealthChecks("/health", new HealthCheckOptions { ResponseWriter = WriteHealthReportAsync });
        MapApi(app.MapGroup("/api"));

        // _app and Port are assigned only after the server listens, so if StartAsync throws, for
        // instance on a port in use, IsRunning and Port stay as they were.
        await app.StartAsync(cancellationToken);
        _app = app;
        Port = port;
        _logger.LogInformation("Web management started on {Scheme}://localhost:{Port}/swagger", useHttps ? "https" : "http", port);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Stopping when not started, or stopping twice, does nothing.
        if (_app == null) return;
        await _app.StopAsync(cancellationToken);
        // Disposing the host does not dispose the shared singletons, since the container only
        // disposes instances it created itself.
        await _app.DisposeAsync();
        _app = null;
        Port = null;
    }

    /// <summary>
    /// Copies each listed singleton from the application's provider into the web host's collection,
    /// so both containers hand out the same object. Every type must be resolvable there, or
    /// GetRequiredService throws and StartAsync fails before the server starts.
    /// RabbitMqClientService is copied by its class so /publish can resolve it alongside
    /// IMqttClientService.
    /// </summary>
    public void RegisterEndpoints(IServiceCollection services)
    {
        // This is added after the builder's own logging registration, so resolving ILoggerFactory
        // in the web host gives the application's factory.
        services.AddSingleton(_services.GetRequiredService<ILoggerFactory>());
        foreach (var type in new[]
        {
            typeof(IMqttClientService), typeof(RabbitMqClientService), typeof(IDatabaseManager), typeof(IMessageProcessor),
            typeof(PerformanceMonitoringService), typeof(ConnectionStateManager), typeof(AlertService),
            typeof(ConnectionHealthService), typeof(IMessageQueryService), typeof(IAppConfigurationManager)
        })
            services.AddSingleton(type, _services.GetRequiredService(type));
        // Enums are written and read by name, e.g. a health status as "Degraded" rather than 1.
        services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        services.AddEndpointsApiExplorer();
        services.AddSwaggerGen();
        // MQTTBridgeHealthCheck is created from the web host's container, so its constructor may
        // only depend on services registered there.
        services.AddHealthChecks().AddCheck<MQTTBridgeHealthCheck>("mqttbridge");
    }

    private static Task WriteHealthReportAsync(HttpContext context, Microsoft.Extensions.Diagnostics.HealthChecks.HealthReport report)
    {
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(new
        {
            status = report.Status.ToString(),
            checks = report.Entries.Select(e => new
            {
                name = e.Key,
                status = e.Value.Status.ToString(),
                description = e.Value.Description,
                data = e.Value.Data
            })
        }));
    }

    private static void MapApi(RouteGroupBuilder api)
    {
        api.MapGet("/status", (ConnectionStateManager connections) => connections.GetStatus());

        // Options are read from the configuration manager on every request, so a reload takes
        // effect on the next connect; the response carries the manager's boolean result.
        api.MapPost("/mqtt/connect", async (ConnectionStateManager connections, IAppConfigurationManager configuration) =>
            new { Connected = await connections.ConnectMqttAsync(configuration.GetConfiguration<MqttConnectionOptions>(), configuration.GetConfiguration<ServiceConfiguration>().TopicSubscriptions) });
        api.MapPost("/mqtt/disconnect", async (ConnectionStateManager connections) =>
            new { Disconnected = await connections.DisconnectMqttAsync() });
        api.MapPost("/rabbitmq/connect", async (ConnectionStateManager connections, IAppConfigurationManager configuration) =>
            new { Connected = await connections.ConnectRabbitMqAsync(configuration.GetConfiguration<RabbitMqConnectionOptions>()) });
        api.MapPost("/rabbitmq/disconnect", async (ConnectionStateManager connections) =>
            new { Disconnected = await connections.DisconnectRabbitMqAsync() });
        // A failed connect is recorded as a failure event, while a failed disconnect records
        // nothing.
        api.MapPost("/database/connect", async (ConnectionStateManager connections, ConnectionHealthService health) =>
        {
            var connected = await connections.ConnectDatabaseAsync();
            health.RecordDatabaseEvent(connected, connected ? "Connected" : "Connection failed");
            return new { Connected = connected };
        });
        api.MapPost("/database/disconnect", async (ConnectionStateManager connections, ConnectionHealthService health) =>
        {
            var disconnected = await connections.DisconnectDatabaseAsync();
            if (disconnected) health.RecordDatabaseEvent(false, "Disconnected");
            return new { Disconnected = disconnected };
        });
        api.MapGet("/database/metrics", (IDatabaseManager database) =>
            new { BulkInsert = database.GetBulkInsertMetrics(), Transactions = database.GetTransactionConfiguration(), database.MessagesStored });

        api.MapPost("/publish", async (PublishRequest request, IMqttClientService mqtt, RabbitMqClientService rabbitMq) =>
        {
            // The broker name is compared case-insensitively with "RabbitMQ"; any other value, or
            // none, selects MQTT. A publish error, such as RabbitMQ not being connected, is not
            // caught here and fails the request.
            IMessageBrokerClient broker = string.Equals(request.Broker, rabbitMq.BrokerType, StringComparison.OrdinalIgnoreCase) ? rabbitMq : mqtt;
            await broker.PublishAsync(request.Topic, request.Payload, request.Qos, request.Retain);
            return Results.Ok(new { broker.BrokerType, request.Topic });
        });

        api.MapGet("/alerts/rules", (AlertService alerts) => alerts.GetAllRules());
        // Lookup, update and delete answer 404 for an unknown id; delete answers 204 on success.
        api.MapGet("/alerts/rules/{id}", (string id, AlertService alerts) =>
            alerts.GetRule(id) is { } rule ? Results.Ok(rule) : Results.NotFound());
        api.MapPost("/alerts/rules", (AlertRule rule, AlertService alerts) => alerts.AddRule(rule));
        api.MapPut("/alerts/rules/{id}", (string id, AlertRule rule, AlertService alerts) =>
            alerts.UpdateRule(id, rule) is { } updated ? Results.Ok(updated) : Results.NotFound());
        api.MapDelete("/alerts/rules/{id}", (string id, AlertService alerts) =>
            alerts.DeleteRule(id) ? Results.NoContent() : Results.NotFound());
        api.MapGet("/alerts/history", (int? limit, AlertService alerts) => alerts.GetAlertHistory(limit));

        api.MapGet("/connection-health/events", (int? limit, string? source, ConnectionHealthService health) => health.GetEvents(limit, source));
        api.MapGet("/connection-health/summary", (ConnectionHealthService health) => health.GetSummary());

        // Query values that are left out default to 100 messages and, for the hour-based routes,
        // 24 hours; time series default to the last 24 hours in 5-minute buckets.
        api.MapGet("/messages/recent", (string? topic, DateTime? startTime, DateTime? endTime, int? limit, IMessageQueryService messages) =>
            messages.GetRecentMessagesAsync(new MessageQueryParams { Topic = topic, StartTime = startTime, EndTime = endTime, Limit = limit ?? 100 }));
        // The guid constraint keeps /messages/statistics and the other literal paths from binding
        // here, and a non-GUID id matches no route, giving 404.
        api.MapGet("/messages/{id:guid}", async (Guid id, IMessageQueryService messages) =>
            await messages.GetMessageByIdAsync(id) is { } message ? Results.Ok(message) : Results.NotFound());
        api.MapGet("/messages/statistics", (int? hours, IMessageQueryService messages) => messages.GetMessageStatisticsAsync(hours ?? 24));
        api.MapGet("/messages/topics", (int? hours, IMessageQueryService messages) => messages.GetTopicHierarchyStatsAsync(hours ?? 24));
        // topic and propertyName are required query values; a request without either is rejected
        // with 400 before the handler runs.
        api.MapGet("/messages/timeseries", (string topic, string propertyName, DateTime? startTime, DateTime? endTime, int? intervalMinutes, IMessageQueryService messages) =>
            messages.GetTimeSeriesDataAsync(new TimeSeriesQueryParams
            {
                Topic = topic, PropertyName = propertyName, StartTime = startTime ?? DateTime.UtcNow.AddHours(-24),
                EndTime = endTime ?? DateTime.UtcNow, IntervalMinutes = intervalMinutes ?? 5
            }));
        api.MapGet("/messages/numeric-topics", (int? hours, IMessageQueryService messages) => messages.GetNumericTopicsAsync(hours ?? 24));

        api.MapPut("/filters", (List<MessageFilter> filters, IMessageProcessor processor) =>
        {
            processor.ConfigureFilters(filters);
            return new { filters.Count };
        });

        api.MapPost("/configuration/encrypt", (EncryptRequest request, IAppConfigurationManager configuration) =>
            new { EncryptedValue = configuration.EncryptString(request.Value) });
        api.MapPost("/configuration/reload", async (IAppConfigurationManager configuration) =>
        {
            await configuration.ReloadConfigurationAsync();
            return new { Reloaded = true };
        });
    }
}

/// <summary>
/// Broker is "MQTT" (the default) or "RabbitMQ".
/// </summary>
public record PublishRequest(string Topic, string Payload, string? Broker = null, byte Qos = 0, bool Retain = false);

public record EncryptRequest(string Value);
