using MQTTBridge.Services;

namespace MQTTBridge.Models;

public enum AlertAction
{
    Log,
    Webhook
}

public enum AlertCondition
{
    /// <summary>
    /// Compares a metric value with a threshold; the names give the operator.
    /// </summary>
    GreaterThan,
    LessThan,
    EqualTo,
    NotEqualTo,
    GreaterThanOrEqual,
    LessThanOrEqual
}
