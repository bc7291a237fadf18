using System.Runtime;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using MQTTBridge.Configuration;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Data.SqlClient;
using MQTTnet;

namespace MQTTBridge.Services;

/// <summary>
/// Counter only rises, while Gauge can move both ways.
/// </summary>
public enum MetricType
{
    Counter,
    Gauge
}
