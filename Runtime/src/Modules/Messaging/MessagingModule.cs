/*
 * Bridges tag value changes to an MQTT broker. Initialize resets every setting and reads new ones
 * from the messaging_manager object of the config. Start connects synchronously with MQTT 3.1.1,
 * then subscribes to every tag name the tag manager lists at that moment, so each later update is
 * published as a JSON object holding the value and quality. Initialize, Start, Stop and Shutdown
 * all go through DisconnectAndClearSubscriptions, which drops tag subscriptions under a lock
 * before disconnecting and disposing the client. SetTagManager must be called before Start, or the
 * module runs but publishes nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.Messaging
{
    /// <summary>
    /// MQTT messaging from <c>communications</c> → <c>messaging_manager</c>: subscribes to <see cref="TagManager"/> changes
    /// and publishes JSON to <c>norvirel/tags/{tag name with characters other than letters, digits, '-' and '_' replaced by '_'}</c> on each update (QoS 1).
    /// </summary>
    public sealed class MessagingModule : ModuleBase
    {
        public override string ModuleName => "MessagingModule";
        public override string DisplayName => "Messaging (MQTT)";

        public override IReadOnlyList<string> Dependencies => new[] { "TagsModule" };

        /// <summary>
        /// Null until SetTagManager is called; with no manager, Start still reports running but
        /// subscribes to no tags.
        /// </summary>
        private TagManager? _tagManager;
        private IMqttClient? _mqttClient;
        /// <summary>
        /// Guarded by _subLock. The client field is not locked, so readers copy it to a local
        /// before use.
        /// </summary>
        private readonly List<TagSubscription> _tagSubscriptions = new List<TagSubscription>();
        private readonly object _subLock = new object();

        private bool _managerEnabled;
        private string _brokerHost = string.Empty;
        private int _brokerPort = 1883;
        private bool _useTls;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _clientId = string.Empty;
        private bool _sparkplugEnabled;

        public void SetTagManager(TagManager tagManager) => _tagManager = tagManager;

        public override bool Initialize(JsonObject? config = null)
        {
            // Drops any earlier connection and resets every field first, so re-initializing with a
            // shorter config does not keep an old broker, credentials or Sparkplug flag.
            DisconnectAndClearSubscriptions();
            _managerEnabled = false;
            _brokerHost = string.Empty;
            _brokerPort = 1883;
            _useTls = false;
            _username = string.Empty;
            _password = string.Empty;
            _clientId = string.Empty;
            _sparkplugEnabled = false;

            JsonObject? mm = config?["messaging_manager"] as JsonObject;
            if (mm == null)
            {
                SetStatus("Disabled (no messaging_manager in communications.json)");
                RaiseInitialized();
                return true;
            }

            // A missing enabled key counts as disabled, and missing mqtt keys keep the defaults
            // set above, such as port 1883.
            _managerEnabled = mm["enabled"]?.GetValue<bool>() ?? false;
            JsonObject? mqtt = mm["mqtt"] as JsonObject;
            if (mqtt != null)
            {
                _brokerHost = mqtt["brokerHost"]?.GetValue<string>() ?? string.Empty;
                _brokerPort = mqtt["brokerPort"]?.GetValue<int>() ?? 1883;
                _useTls = mqtt["useTls"]?.GetValue<bool>() ?? false;
                _clientId = mqtt["clientId"]?.GetValue<string>() ?? string.Empty;
                _username = mqtt["username"]?.GetValue<string>() ?? string.Empty;
                _password = mqtt["password"]?.GetValue<string>() ?? string.Empty;
            }

            JsonObject? spb = mm["sparkplug"] as JsonObject;
            if (spb != null)
                _sparkplugEnabled = spb["enabled"]?.GetValue<bool>() ?? false;

            if (!_managerEnabled)
            {
                SetStatus("Messaging manager disabled");
                RaiseInitialized();
                return true;
            }

            // A whitespace-only host also fails here; initialization is still raised, but the
            // false result reports the bad config.
            if (string.IsNullOrWhiteSpace(_brokerHost))
            {
                SetStatus("Enabled but broker host is empty");
                RaiseError("MessagingModule: mqtt.brokerHost is required when enabled");
                RaiseInitialized();
                return false;
            }

            // The Sparkplug flag only produces this trace line and changes nothing else.
            if (_sparkplugEnabled)
                Trace.WriteLine("[MessagingModule] Sparkplug B is enabled in config but not implemented in runtime yet.");

            SetStatus($"Configured (MQTT {_brokerHost}:{_brokerPort})");
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            // A disabled or unconfigured module is a successful start that simply stays not
            // running.
            if (!_managerEnabled || string.IsNullOrWhiteSpace(_brokerHost))
            {
                SetRunning(false);
                return true;
            }

            // Clears any previous client and subscriptions, so calling Start twice neither leaves
            // a second connection open nor publishes each update twice.
            DisconnectAndClearSubscriptions();

            try
            {
                var factory = new MqttClientFactory();
                _mqttClient = factory.CreateMqttClient();

                // The N format gives 32 hex digits without dashes. A new id is made on every
                // Start, so each restart appears to the broker as a new client.
                string cid = string.IsNullOrWhiteSpace(_clientId)
                    ? $"NorviRel-{Guid.NewGuid():N}"
                    : _clientId;

                var optionsBuilder = new MqttClientOptionsBuilder()
                    .WithProtocolVersion(MqttProtocolVersion.V311)
                    .WithTcpServer(_brokerHost, _brokerPort)
                    .WithClientId(cid);

                if (_useTls)
                    optionsBuilder.WithTlsOptions(o => o.UseTls());

                if (!string.IsNullOrEmpty(_username))
                    optionsBuilder.WithCredentials(_username, _password);

                MqttClientOptions options = optionsBuilder.Build();

                // Blocks the calling thread until the broker answers or the connect throws, in
                // which case the catch below cleans up.
                var connectResult = _mqttClient.ConnectAsync(options, CancellationToken.None).GetAwaiter().GetResult();
                if (connectResult.ResultCode != MqttClientConnectResultCode.Success)
                {
                    RaiseError($"MQTT connect failed: {connectResult.ResultCode}");
                    Trace.TraceError("[MessagingModule] Connect failed: {0}", connectResult.ResultCode);
                    // Cleanup leaves _mqttClient null, so tag callbacks cannot publish through a
                    // half-open client.
                    DisconnectAndClearSubscriptions();
                    SetRunning(false);
                    return false;
                }

                Trace.WriteLine($"[MessagingModule] Connected to MQTT {_brokerHost}:{_brokerPort}");

                // Subscribes only after a successful connect. Tags added to the manager later are
                // not picked up until the next Start.
                SubscribeAllTagsForPublish();
                SetRunning(true);
                return true;
            }
            catch (Exception ex)
            {
                RaiseError("Messaging start failed: " + ex.Message);
                Trace.TraceError("[MessagingModule] Start: {0}", ex);
                DisconnectAndClearSubscriptions();
                SetRunning(false);
                return false;
            }
        }

        public override void Stop()
        {
            DisconnectAndClearSubscriptions();
            SetRunning(false);
        }

        public override void Shutdown()
        {
            Stop();
        }

        private void DisconnectAndClearSubscriptions()
        {
            lock (_subLock)
            {
                // Each unsubscribe is isolated, so one failure does not stop the rest from being
                // removed before the list is cleared.
                foreach (var sub in _tagSubscriptions)
                {
                    try
                    {
                        _tagManager?.Unsubscribe(sub);
                    }
                    catch
                    {
                    }
                }

                _tagSubscriptions.Clear();
            }

            // The field is cleared before disconnecting, so a concurrent tag callback sees null or
            // a disconnected client and skips publishing.
            IMqttClient? c = _mqttClient;
            _mqttClient = null;
            if (c != null)
            {
                try
                {
                    if (c.IsConnected)
                        c.DisconnectAsync().GetAwaiter().GetResult();
                }
                catch
                {
                }

                try
                {
                    c.Dispose();
                }
                catch
                {
                }
            }
        }

        private void SubscribeAllTagsForPublish()
        {
            TagManager? mgr = _tagManager;
            if (mgr == null)
                return;

            IMqttClient? cli = _mqttClient;
            if (cli == null || !cli.IsConnected)
                return;

            lock (_subLock)
            {
                foreach (string name in mgr.GetTagNames())
                {
                    // The lambda captures this iteration's name and ignores the callback's first
                    // argument, so each subscription publishes under its own tag name.
                    TagSubscription sub = mgr.Subscribe(name,
                        (_, value, quality) => OnTagValueForMqtt(name, value, quality));
                    _tagSubscriptions.Add(sub);
                }
            }
        }

        private void OnTagValueForMqtt(string tagName, object? value, TagQuality quality)
        {
            // Takes a local copy because Stop may set the field to null at any moment from another
            // thread.
            IMqttClient? cli = _mqttClient;
            if (cli == null || !cli.IsConnected)
                return;

            try
            {
                string segment = SanitizeTopicSegment(tagName);
                string topic = "norvirel/tags/" + segment;
                // The value is serialized as-is and the quality as its enum name, giving for
                // example {"value":42,"quality":"<name>"}.
                var payload = new { value = value, quality = quality.ToString() };
                string json = JsonSerializer.Serialize(payload);
                var msg = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(json)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                    .WithRetainFlag(false)
                    .Build();

                // The publish task is not awaited, so the tag callback is never blocked by the
                // broker. Failures after the task starts are not seen by the catch below.
                _ = cli.PublishAsync(msg, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[MessagingModule] Publish failed for '" + tagName + "': " + ex.Message);
            }
        }

        private static string SanitizeTopicSegment(string name)
        {
            // Empty names map to "_" so the topic never ends in a bare slash.
            if (string.IsNullOrEmpty(name))
                return "_";

            char[] arr = name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray();
            return new string(arr);
        }
    }
}
