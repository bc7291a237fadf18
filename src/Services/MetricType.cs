/*
 * Distinguishes counter metrics from gauge metrics; Counter is the default value 0.
 */
namespace MQTTBridge.Services;

public enum MetricType
{
    Counter,
    Gauge
}
