/*
 * Checks incoming MQTT messages against user-defined numeric threshold rules and reacts by logging
 * or posting a webhook. Rules live in a concurrent dictionary keyed by Id, and each change to them
 * is also saved to a JSON file next to the application. The constructor only loads that file;
 * messages are evaluated only after EnsureSubscribed attaches the handler, either directly or
 * through AddRule. For each message, every enabled rule is checked in turn for topic filter,
 * cooldown, extracted value and condition. Each rule that passes gets an unawaited
 * TriggerAlertAsync call, which updates the rule's counters, records an event in a bounded history
 * queue and saves the rules again. Dispose detaches the handler.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using MQTTBridge.Interfaces;
using MQTTBridge.Models;

namespace MQTTBridge.Services
{
    public class AlertService : IDisposable
    {
        private readonly IMqttClientService _mqttClient;
        private readonly ILogger<AlertService> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Holds the live rule objects, which TriggerAlertAsync mutates in place (LastTriggered,
        /// TriggerCount), so readers of GetRule see those counters change.
        /// </summary>
        private readonly ConcurrentDictionary<string, AlertRule> _rules = new();
        /// <summary>
        /// Oldest event at the head, newest at the tail; TriggerAlertAsync trims it to
        /// MaxAlertHistory after each enqueue.
        /// </summary>
        private readonly ConcurrentQueue<AlertEvent> _alertHistory = new();
        private const int MaxAlertHistory = 200;
        private bool _subscribed;
        private readonly string _alertsFilePath;
        private readonly object _saveLock = new();

        public AlertService(
            IMqttClientService mqttClient,
            ILogger<AlertService> logger,
            IHttpClientFactory httpClientFactory)
        {
            _mqttClient = mqttClient;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            // The same path is used for loading at startup and for every save.
            _alertsFilePath = Path.Combine(AppContext.BaseDirectory, "alert-rules.json");
            LoadRulesFromFile();
        }

        public void EnsureSubscribed()
        {
            // Guards against attaching the handler twice, which would evaluate and fire each rule
            // twice per message.
            if (_subscribed) return;
            _mqttClient.MessageReceived += OnMessageReceived;
            _subscribed = true;
            _logger.LogInformation("AlertService subscribed to MQTT messages, {Count} rules loaded", _rules.Count);
        }

        private void OnMessageReceived(object? sender, MqttMessageReceivedEventArgs e)
        {
            if (_rules.IsEmpty) return;
            var msg = e.Message;
            string? payloadText = null;
            // A payload that cannot be decoded drops the whole message for all rules.
            try { payloadText = Encoding.UTF8.GetString(msg.Payload); } catch { return; }
            if (string.IsNullOrEmpty(payloadText)) return;

            // ConcurrentDictionary.Values returns a snapshot, so rules added, updated or removed
            // during this loop do not disturb it. The per-rule try below keeps one failing rule
            // from stopping the rest.
            foreach (var rule in _rules.Values.Where(r => r.Enabled))
            {
                try
                {
                    if (!TopicMatchesFilter(msg.Topic, rule.TopicFilter)) continue;
                    // Example: with CooldownSeconds 60 and a last trigger 45 seconds ago, the rule
                    // is skipped; at 60 seconds or more it is evaluated again.
                    if (rule.LastTriggered.HasValue)
                    {
                        var elapsed = (DateTime.UtcNow - rule.LastTriggered.Value).TotalSeconds;
                        if (elapsed < rule.CooldownSeconds) continue;
                    }

                    var numericValue = ExtractNumericValue(payloadText, rule.JsonPath);
                    if (numericValue == null) continue;

                    // The task is not awaited, so the handler does not wait for webhooks.
                    // TriggerAlertAsync sets LastTriggered before its first await, so the cooldown
                    // is already in force when this call returns.
                    if (EvaluateCondition(numericValue.Value, rule.Condition, rule.Threshold))
                        _ = TriggerAlertAsync(rule, msg.Topic, numericValue.Value);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error evaluating alert rule {RuleName} for topic {Topic}", rule.Name, msg.Topic);
                }
            }
        }

        /// <summary>
        /// Walks a dot-separated path through the JSON payload, trying an exact property match
        /// first and then a case-insensitive one. Only object property names are supported.
        /// Stepping into a non-object makes the lookup throw, and the catch turns that, or any
        /// parse error, into null.
        /// </summary>
        private static double? ExtractNumericValue(string payloadText, string? jsonPath)
        {
            if (string.IsNullOrEmpty(jsonPath))
            {
                // With no path, the whole trimmed payload must parse as a plain number, with '.'
                // as the decimal point whatever the service's culture.
                if (double.TryParse(payloadText.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d)) return d;
                return null;
            }
            try
            {
                using var doc = JsonDocument.Parse(payloadText);
                // Example: "$.sensor.temp" loses its leading '$' and '.' characters and becomes
                // "sensor.temp", giving the segments "sensor" and "temp".
                var path = jsonPath.TrimStart('$', '.');
                var parts = path.Split('.');
                var element = doc.RootElement;
                foreach (var part in parts)
                {
                    if (!element.TryGetProperty(part, out var next))
                    {
                        bool found = false;
                        foreach (var prop in element.EnumerateObject())
                        {
                            if (prop.Name.Equals(part, StringComparison.OrdinalIgnoreCase))
                            {
                                element = prop.Value;
                                found = true;
                                break;
                            }
                        }
                        if (!found) return null;
                    }
                    else element = next;
                }
                // A number is returned directly, and a string is parsed with invariant culture, so
                // {"temp":"21.5"} gives 21.5. Booleans, null, objects and arrays give null, and
                // the rule is skipped.
                return element.ValueKind switch
                {
                    JsonValueKind.Number => element.GetDouble(),
                    JsonValueKind.String => double.TryParse(element.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var d) ? d : null,
                    _ => null
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Equality uses a tolerance of 0.0001: a value of 20.00005 against a threshold of 20
        /// counts as EqualTo. An unrecognized condition never fires.
        /// </summary>
        private static bool EvaluateCondition(double value, AlertCondition condition, double threshold)
        {
            return condition switch
            {
                AlertCondition.GreaterThan => value > threshold,
                AlertCondition.LessThan => value < threshold,
                AlertCondition.EqualTo => Math.Abs(value - threshold) < 0.0001,
                AlertCondition.NotEqualTo => Math.Abs(value - threshold) >= 0.0001,
                AlertCondition.GreaterThanOrEqual => value >= threshold,
                AlertCondition.LessThanOrEqual => value <= threshold,
                _ => false
            };
        }

        private async Task TriggerAlertAsync(AlertRule rule, string topic, double value)
        {
            // Both updates happen synchronously on the shared rule object, before any await.
            rule.LastTriggered = DateTime.UtcNow;
            rule.TriggerCount++;

            // Success starts true and only the webhook branch can change it. A Log action, or a
            // Webhook rule with an empty URL, is recorded as a success, and the latter sends
            // nothing.
            var alertEvent = new AlertEvent
            {
                Timestamp = DateTime.UtcNow, RuleId = rule.Id, RuleName = rule.Name,
                Topic = topic, Value = value, Threshold = rule.Threshold,
                Condition = rule.Condition.ToString(), Action = rule.Action.ToString(), Success = true
            };

            var conditionSymbol = GetConditionSymbol(rule.Condition);
            // Example: "ALERT [Boiler]: home/boiler/temp value 85 > threshold 80".
            var message = $"ALERT [{rule.Name}]: {topic} value {value} {conditionSymbol} threshold {rule.Threshold}";

            switch (rule.Action)
            {
                case AlertAction.Log:
                    _logger.LogWarning("🔔 {AlertMessage}", message);
                    break;
                case AlertAction.Webhook:
                    if (!string.IsNullOrEmpty(rule.WebhookUrl))
                    {
                        try
                        {
                            var httpClient = _httpClientFactory.CreateClient();
                            var payload = JsonSerializer.Serialize(new
                            {
                                Rule = rule.Name, Topic = topic, Value = value,
                                Threshold = rule.Threshold, Condition = rule.Condition.ToString(),
                                Timestamp = DateTime.UtcNow
                            });
                            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                            // A non-success status is recorded as, for example, "HTTP 500".
                            // Network or timeout exceptions are caught below and recorded with
                            // their message.
                            using var response = await httpClient.PostAsync(rule.WebhookUrl, content);
                            alertEvent.Success = response.IsSuccessStatusCode;
                            if (!response.IsSuccessStatusCode) alertEvent.ErrorMessage = $"HTTP {(int)response.StatusCode}";
                            _logger.LogWarning("🔔 {AlertMessage} → Webhook {Status}",
                                message, response.IsSuccessStatusCode ? "OK" : $"Failed ({(int)response.StatusCode})");
                        }
                        catch (Exception ex)
                        {
                            alertEvent.Success = false;
                            alertEvent.ErrorMessage = ex.Message;
                            _logger.LogError(ex, "Failed to send webhook for alert {RuleName}", rule.Name);
                        }
                    }
                    break;
            }

            // Trimming happens after the append: the 201st event pushes out the oldest one.
            _alertHistory.Enqueue(alertEvent);
            while (_alertHistory.Count > MaxAlertHistory) _alertHistory.TryDequeue(out _);
            // Saving here persists the new LastTriggered and TriggerCount, so every fired alert
            // rewrites the whole rules file.
            SaveRulesToFile();
        }

        private static string GetConditionSymbol(AlertCondition c) => c switch
        {
            AlertCondition.GreaterThan => ">", AlertCondition.LessThan => "<",
            AlertCondition.EqualTo => "==", AlertCondition.NotEqualTo => "!=",
            AlertCondition.GreaterThanOrEqual => ">=", AlertCondition.LessThanOrEqual => "<=",
            _ => "?"
        };

        /// <summary>
        /// Forms are tried in order and the first match decides. '#' alone matches everything. Any
        /// '*' is stripped and the rest is matched as a case-insensitive substring, so "*temp*"
        /// matches "home/kitchen/temperature". A trailing "/#" is checked before '+', so in "a/+/#"
        /// the prefix "a/+" is compared literally.
        /// </summary>
        private static bool TopicMatchesFilter(string topic, string filter)
        {
            if (filter == "#") return true;
            if (filter.Contains('*')) return topic.Contains(filter.Replace("*", ""), StringComparison.OrdinalIgnoreCase);
            if (filter.EndsWith("/#"))
            {
                // The prefix keeps no trailing slash: "home/#" gives "home", which matches "home"
                // itself and any topic below it, such as "home/a", but not "homeX/a".
                var prefix = filter.Substring(0, filter.Length - 2);
                return topic.Equals(prefix, StringComparison.OrdinalIgnoreCase) || topic.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
            }
            if (filter.Contains('+'))
            {
                var parts = filter.Split('/');
                var topicParts = topic.Split('/');
                // '+' stands for exactly one level: "home/+/temp" matches "home/kitchen/temp" but
                // not "home/kitchen/x/temp".
                if (parts.Length != topicParts.Length) return false;
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i] != "+" && !parts[i].Equals(topicParts[i], StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            return topic.Equals(filter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sorted by Name on each call; the dictionary itself has no order.
        /// </summary>
        public IEnumerable<AlertRule> GetAllRules() => _rules.Values.OrderBy(r => r.Name);
        public AlertRule? GetRule(string id) => _rules.TryGetValue(id, out var rule) ? rule : null;

        /// <summary>
        /// Any Id supplied by the caller is replaced. Adding a rule also attaches the message
        /// handler, so the first added rule starts evaluation even if EnsureSubscribed was never
        /// called.
        /// </summary>
        public AlertRule AddRule(AlertRule rule)
        {
            // Format "N" gives 32 hex digits without hyphens; only the first 8 are kept.
            rule.Id = Guid.NewGuid().ToString("N")[..8];
            _rules[rule.Id] = rule;
            EnsureSubscribed();
            SaveRulesToFile();
            _logger.LogInformation("Alert rule added: {Name} ({Id})", rule.Name, rule.Id);
            return rule;
        }

        /// <summary>
        /// Replaces the whole rule object but carries over its trigger state, so an edit keeps the
        /// cooldown and count. An unknown id returns null and adds nothing.
        /// </summary>
        public AlertRule? UpdateRule(string id, AlertRule updated)
        {
            if (!_rules.ContainsKey(id)) return null;
            updated.Id = id;
            updated.LastTriggered = _rules[id].LastTriggered;
            updated.TriggerCount = _rules[id].TriggerCount;
            _rules[id] = updated;
            SaveRulesToFile();
            _logger.LogInformation("Alert rule updated: {Name} ({Id})", updated.Name, id);
            return updated;
        }

        public bool DeleteRule(string id)
        {
            // The file is rewritten only when something was actually removed.
            var removed = _rules.TryRemove(id, out _);
            if (removed) SaveRulesToFile();
            return removed;
        }

        public IEnumerable<AlertEvent> GetAlertHistory(int? limit = null)
        {
            // Newest first; the array is a snapshot, so later alerts do not change an enumeration
            // already returned.
            var events = _alertHistory.ToArray().Reverse();
            return limit.HasValue ? events.Take(limit.Value) : events;
        }

        /// <summary>
        /// Enums are written as names, matching the converter used by LoadRulesFromFile. Errors are
        /// logged and swallowed, so the in-memory rules stay in effect even when the disk write
        /// fails.
        /// </summary>
        private void SaveRulesToFile()
        {
            try
            {
                // Alerts run as tasks of their own, so saves are serialized and the last one
                // written holds the newest state.
                lock (_saveLock)
                {
                    var json = JsonSerializer.Serialize(_rules.Values.ToList(), new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Converters = { new JsonStringEnumConverter() }
                    });
                    File.WriteAllText(_alertsFilePath, json);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save alert rules to file");
            }
        }

        private void LoadRulesFromFile()
        {
            try
            {
                // A missing file simply starts the service with no rules.
                if (!File.Exists(_alertsFilePath)) return;
                var json = File.ReadAllText(_alertsFilePath);
                var rules = JsonSerializer.Deserialize<List<AlertRule>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() }
                });
                // Rules sharing an Id collapse into one, and the later entry in the file wins.
                if (rules != null)
                    foreach (var rule in rules) _rules[rule.Id] = rule;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load alert rules from file");
            }
        }

        public void Dispose()
        {
            // Only the event handler is released; the injected client and factory are left to
            // their owner.
            if (_subscribed) { _mqttClient.MessageReceived -= OnMessageReceived; _subscribed = false; }
        }
    }
}
