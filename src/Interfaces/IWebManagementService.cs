using Microsoft.Extensions.DependencyInjection;

namespace MQTTBridge.Interfaces;

/// <summary>
/// Service for hosting web-based management interface with API endpoints and Swagger UI
/// </summary>
public interface IWebManagementService
{
    /// <summary>
    /// Start the web management server
    /// </summary>
    /// <param name="port">HTTP port to listen on</param>
    /// <param name="useHttps">Whether to use HTTPS</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task StartAsync(int port, bool useHttps, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stop the web management server gracefully
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Register API endpoints and middleware with dependency injection
    /// </summary>
    /// <param name="services">Service collection</param>
    void RegisterEndpoints(IServiceCollection services);

    /// <summary>
    /// Indicates whether the web management server is currently running
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Current web server port, null if not running
    /// </summary>
    int? Port { get; }
}
