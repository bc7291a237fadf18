/*
 * Defines threshold alert data: a rule pairs a topic filter and optional JSON path with a
 * comparison against Threshold and an action, while an event records one firing with its value and
 * whether the action succeeded. LastTriggered and TriggerCount keep runtime state on the rule next
 * to its settings.
 */
namespace MQTTBridge.Models;

public enum AlertAction
{
    Log,
    Webhook
}

public enum AlertCondition
{
    GreaterThan,
    LessThan,
    EqualTo,
    NotEqualTo,
    GreaterThanOrEqual,
    LessThanOrEqual
}

/// <summary>
/// TopicFilter takes "#", "a/+/c", "a/#", "*text*" or an exact topic; JsonPath such as
/// "$.data.temp" picks the value, or the whole payload when empty.
/// </summary>
public class AlertRule
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string TopicFilter { get; set; } = "#";
    public string? JsonPath { get; set; }
    public AlertCondition Condition { get; set; }
    public double Threshold { get; set; }
    public AlertAction Action { get; set; } = AlertAction.Log;
    public string? WebhookUrl { get; set; }
    /// <summary>
    /// Stored as whole seconds; default 60.
    /// </summary>
    public int CooldownSeconds { get; set; } = 60;
    public DateTime? LastTriggered { get; set; }
    public int TriggerCount { get; set; }
}

public class AlertEvent
{
    public DateTime Timestamp { get; set; }
    public string RuleId { get; set; } = string.Empty;
    public string RuleName { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public double Value { get; set; }
    public double Threshold { get; set; }
    /// <summary>
    /// Condition and Action are held as strings here, not as the enums AlertRule uses.
    /// </summary>
    public string Condition { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
