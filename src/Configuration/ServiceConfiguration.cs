/*
 * Defines the service-level option tree: topic subscriptions, retention, logging and web
 * management, plus user accounts for web login. Each nested section is created by a property
 * initializer and marked Required, so a bound instance keeps a non-null section even when
 * configuration omits it. DataAnnotations attributes bound the intervals, day counts, ports and
 * string lengths.
 */
using System.ComponentModel.DataAnnotations;

namespace MQTTBridge.Configuration;

public class ServiceConfiguration
{
    /// <summary>
    /// Has no initializer, so it defaults to false.
    /// </summary>
    public bool AutoConnect { get; set; }

    public List<TopicSubscription> TopicSubscriptions { get; set; } = new();

    [Required]
    public RetentionConfiguration Retention { get; set; } = new();

    [Required]
    public LoggingConfiguration Logging { get; set; } = new();

    [Required]
    public WebManagementConfiguration WebManagement { get; set; } = new();
}

public class TopicSubscription
{
    [Required]
    [StringLength(500, MinimumLength = 1)]
    public string Topic { get; set; } = string.Empty;

    /// <summary>
    /// Range 0 to 2 matches the three MQTT QoS levels; default 0.
    /// </summary>
    [Range(0, 2)]
    public int QualityOfService { get; set; } = 0;
}

public class RetentionConfiguration
{
    public bool Enabled { get; set; } = false;

    [Range(1, 3650)]
    public int DefaultRetentionDays { get; set; } = 30;

    /// <summary>
    /// Maps a topic to a day count; the Range on DefaultRetentionDays does not check these entries.
    /// </summary>
    public Dictionary<string, int> TopicRetentionDays { get; set; } = new();

    /// <summary>
    /// Allowed from one minute to seven days; default once every 24 hours.
    /// </summary>
    [Range(typeof(TimeSpan), "00:01:00", "7.00:00:00")]
    public TimeSpan CleanupInterval { get; set; } = TimeSpan.FromHours(24);
    
    public bool ArchiveBeforeDelete { get; set; } = false;
    
    /// <summary>
    /// Nullable with no initializer; StringLength treats null as valid, so the limit only applies
    /// once a name is set.
    /// </summary>
    [StringLength(128)]
    public string? ArchiveTableName { get; set; }
}

public class LoggingConfiguration
{
    [Required]
    [StringLength(50)]
    public string LogLevel { get; set; } = "Information";

    public bool EnableDebugLogging { get; set; } = false;

    /// <summary>
    /// Allowed from 30 seconds to one hour; default five minutes.
    /// </summary>
    [Range(typeof(TimeSpan), "00:00:30", "01:00:00")]
    public TimeSpan StatisticsInterval { get; set; } = TimeSpan.FromMinutes(5);

    public bool LogToEventLog { get; set; } = true;

    public bool LogToFile { get; set; } = true;

    /// <summary>
    /// Defaults to the relative path logs.
    /// </summary>
    [Required]
    [StringLength(500, MinimumLength = 1)]
    public string LogFilePath { get; set; } = "logs";
}

public class WebManagementConfiguration
{
    public bool Enabled { get; set; } = false;

    [Range(1, 65535)]
    public int Port { get; set; } = 8080;
    
    public bool UseHttps { get; set; } = false;
    
    [StringLength(500)]
    public string? CertificatePath { get; set; }
    
    [StringLength(255)]
    public string? CertificatePassword { get; set; }
}

/// <summary>
/// User configuration for web authentication
/// </summary>
public class UserConfiguration
{
    /// <summary>
    /// List of configured users
    /// </summary>
    public List<User> Users { get; set; } = new();
}

/// <summary>
/// User account configuration
/// </summary>
public class User
{
    /// <summary>
    /// Username for login
    /// </summary>
    [Required]
    [StringLength(50, MinimumLength = 3)]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// BCrypt hashed password
    /// </summary>
    [Required]
    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>
    /// User role (Administrator, Operator, Viewer)
    /// </summary>
    [Required]
    public string Role { get; set; } = "Viewer";

    /// <summary>
    /// Whether the user account is enabled
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When the user account was created
    /// </summary>
    public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Last login timestamp
    /// </summary>
    public DateTime? LastLogin { get; set; }
}
