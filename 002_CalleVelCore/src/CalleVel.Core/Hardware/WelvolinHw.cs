using System.Collections.Concurrent;
using System.Text.Json;
using CalleVel.Contracts;
using Microsoft.Win32;
using MQTTnet;
using MQTTnet.Protocol;

namespace CalleVel.Hardware;

/// <summary>
/// GCU 客户端：经本机 MQTT（AppConfig gcu_mqtt_broker，默认 127.0.0.1:13688）连厂商 GCU 服务。
/// 命令发到 <c>xxx/Control</c>（灯光为 <c>xxx/Ctrl</c>），服务推来的 <c>xxx/Status</c> 按主题缓存，
/// 状态属性都从缓存读；断线后自动重连。宝龙达 / 老同方 MIFS 机型不走 MQTT，由本机后端接管。
/// </summary>
internal sealed partial class WelvolinHw : IDisposable
{
    internal const string DefaultBroker = "127.0.0.1:13688";
    internal const string BrokerConfigKey = "gcu_mqtt_broker";

    /// <summary>GCU 的两个服务名（同时也是进程名）。</summary>
    internal static readonly string[] GcuServiceNames = ["GCUService", "GCUBridge"];

    /// <summary>后端候选表里「选 GCU」的标记对象。</summary>
    internal static readonly object GcuBackendMarker = new();

    /// <summary>
    /// True when either GCU service name has a key under the Services registry hive. A registry
    /// error on one name moves on to the next, and if neither key exists the result is false.
    /// </summary>
    internal static bool IsGcuServiceInstalled
    {
        get
        {
            foreach (var name in GcuServiceNames)
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, writable: false);
                    if (key != null) return true;
                }
                catch { }
            }
            return false;
        }
    }

    /// <summary>键盘/灯条状态推送（参数 = 状态主题）。</summary>
    internal event Action<string>? LightingStateChanged;

    /// <summary>性能模式被外部改变（参数 = 新 OperatingMode）；本程序刚切过模式的 3 秒内不报。</summary>
    internal event Action<int>? ModeChanged;

    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, JsonElement>> _status = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _statusTick = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _statusCount = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _life = new();
    private readonly bool _synthetic;
    private IMqttClient? _client;
    private int _generation;
    private int _reconnecting;
    private volatile bool _statusSinceConnect;
    /// <summary>
    /// Starts far in the past so the first pushed mode change is reported. Halving long.MinValue
    /// keeps TickCount64 minus this value from overflowing.
    /// </summary>
    private long _userModeSwitchTick = long.MinValue / 2;
    private bool _disposed;

    internal WelvolinHw() => Capabilities = WelvolinDeviceCapabilities.Current;

    /// <summary>合成能力位（UI 探针 / 测试）：不探测本机后端。</summary>
    internal WelvolinHw(WelvolinDeviceCapabilities caps)
    {
        Capabilities = caps;
        _synthetic = true;
    }

    internal WelvolinDeviceCapabilities Capabilities { get; }

    internal MachineIdentity? Identity { get; set; }

    internal bool IsGcuConnected => _client?.IsConnected == true;

    /// <summary>后端可用：GCU 已连，或本机后端（宝龙达/MIFS/NUC/星耀）就绪。</summary>
    internal bool IsConnected => IsGcuConnected || UsesObtaza || UsesLegacyMifs || NucLocalReady || XingyaoLocalReady;

    internal bool IsReconnecting => Volatile.Read(ref _reconnecting) == 1;

    /// <summary>会话已建却尚无真数据（连上后还没收到任何 Status）。</summary>
    internal bool IsSessionAwaitingSubscribe => IsGcuConnected && !_statusSinceConnect;

    /// <summary>后端成功连接的次数：GCU 每次重连 +1，本机后端（宝龙达/MIFS/NUC/星耀）就绪时 +1。</summary>
    internal int ConnectionGeneration => Volatile.Read(ref _generation);

    internal static (string Host, int Port) BrokerEndpoint()
    {
        var text = (AppConfig.GetString(BrokerConfigKey) ?? DefaultBroker).Trim();
        var i = text.LastIndexOf(':');
        return i > 0 && int.TryParse(text[(i + 1)..], out var port) ? (text[..i], port) : (text, 13688);
    }

    /// <summary>
    /// The local backends (Obtaza, legacy MIFS) count as a connection and never open MQTT.
    /// Synthetic instances skip probing and keep whatever backend flags they already have.
    /// </summary>
    internal async Task<bool> ConnectAsync()
    {
        if (!_synthetic) ProbeBackend();
        if (UsesObtaza || UsesLegacyMifs)
        {
            Interlocked.Increment(ref _generation);
            return true;
        }
        return await ConnectMqttAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// A failed probe is logged and leaves the earlier backend flags untouched, so ConnectAsync
    /// goes on to MQTT.
    /// </summary>
    private void ProbeBackend()
    {
        try
        {
            var (kind, service) = WelvolinBackendOrder.Probe();
            Identity = BackendRouter.LastDecision?.Identity;
            ObtazaWmi = service as ObtazaWmi;
            UsesObtaza = kind == WelvolinBackendKind.Obtaza && ObtazaWmi != null;
            UsesLegacyMifs = kind == WelvolinBackendKind.LegacyMifs;
            Logger.WriteLine($"[gcu] 后端探测：{kind}");
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[gcu] 后端探测失败：{ex.GetType().Name} {ex.Message}");
        }
    }

    private async Task<bool> ConnectMqttAsync()
    {
        var (host, port) = BrokerEndpoint();
        try
        {
            var client = _client ??= CreateClient();
            if (client.IsConnected) return true;
            // Process id plus instance hash keeps two clients from sharing an id. An MQTT broker
            // drops the older session when a duplicate id connects.
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(host, port)
                .WithClientId("L-Welvolin-" + Environment.ProcessId + "-" + GetHashCode())
                .WithTimeout(TimeSpan.FromSeconds(5))
                .WithCleanSession()
                .Build();
            // Cleared before connecting so IsSessionAwaitingSubscribe stays true until this
            // session's first Status push.
            _statusSinceConnect = false;
            await client.ConnectAsync(options, _life.Token).ConfigureAwait(false);
            // With a clean session the broker keeps no subscriptions, so every connect and
            // reconnect must subscribe again.
            await client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder().WithTopicFilter("+/Status").Build(), _life.Token)
                .ConfigureAwait(false);
            Interlocked.Increment(ref _generation);
            Logger.WriteLine($"[gcu] 已连接 {host}:{port} · 第 {ConnectionGeneration} 次");
            // One GET per known status topic fills the cache without waiting for the service to
            // push on its own.
            foreach (var topic in StatusTopics)
                await Publish(ControlTopicOf(topic), new() { ["Action"] = "GET" }).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineThrottled("gcu-connect", $"[gcu] 连接 {host}:{port} 失败：{ex.GetType().Name} {ex.Message}", 30_000);
            return false;
        }
    }

    private IMqttClient CreateClient()
    {
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += e =>
        {
            OnStatus(e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString());
            return Task.CompletedTask;
        };
        client.DisconnectedAsync += e =>
        {
            // Only the loss of an established session starts the loop; the loop retries its own
            // failed attempts. After disposal nothing reconnects.
            if (e.ClientWasConnected && !_disposed)
            {
                Logger.WriteLine("[gcu] 连接断开，开始重连：" + e.Reason);
                _ = ReconnectLoopAsync();
            }
            return Task.CompletedTask;
        };
        return client;
    }

    private async Task ReconnectLoopAsync()
    {
        // Single-flight: a second caller returns at once while a loop is running.
        if (Interlocked.Exchange(ref _reconnecting, 1) == 1) return;
        try
        {
            for (var attempt = 1; !_life.IsCancellationRequested; attempt++)
            {
                // Back-off grows by 500 ms per attempt (500, 1000, 1500 ms …) and reaches the 10 s
                // cap at attempt 20.
                await Task.Delay(Math.Min(10_000, 500 * attempt), _life.Token).ConfigureAwait(false);
                if (await ConnectMqttAsync().ConfigureAwait(false)) return;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            Interlocked.Exchange(ref _reconnecting, 0);
            // A drop that arrives while the flag is still set is ignored by the guard above. So
            // the loop re-arms itself whenever it ends without a live connection.
            if (!_life.IsCancellationRequested && !_disposed && _client?.IsConnected != true) _ = ReconnectLoopAsync();
        }
    }

    /// <summary>发一条 JSON 命令；未连接或发送失败返回 false。</summary>
    internal async Task<bool> Publish(string topic, Dictionary<string, object?> payload)
    {
        var client = _client;
        if (client?.IsConnected != true)
        {
            Logger.WriteLineThrottled("gcu-publish-offline", $"[gcu] 未连接，丢弃命令 {topic}", 10_000);
            return false;
        }
        try
        {
            // Sent at-least-once, so the service may receive the same command twice.
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(JsonSerializer.Serialize(payload))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();
            var result = await client.PublishAsync(message, _life.Token).ConfigureAwait(false);
            return result.IsSuccess;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[gcu] 发送 {topic} 失败：{ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    /// <summary>发 SET 命令，并在超时内等状态回读满足 <paramref name="confirmed"/>。</summary>
    internal async Task<bool> SetAndConfirm(string topic, Dictionary<string, object?> payload, Func<bool> confirmed, int timeoutMs = 3000)
    {
        // TryAdd keeps an Action the caller already set. This writes into the caller's dictionary.
        payload.TryAdd("Action", "SET");
        if (!await Publish(topic, payload).ConfigureAwait(false)) return false;
        // Polls every 50 ms. The default 3000 ms allows up to 60 checks, plus one last check after
        // the loop.
        for (var waited = 0; waited < timeoutMs; waited += 50)
        {
            if (confirmed()) return true;
            await Task.Delay(50).ConfigureAwait(false);
        }
        var ok = confirmed();
        if (!ok) Logger.WriteLine($"[gcu] {topic} 已发送但 {timeoutMs} ms 内未回读确认：{JsonSerializer.Serialize(payload)}");
        return ok;
    }

    /// <summary>状态主题 ⇒ 控制主题（灯光用 /Ctrl，其余 /Control）。</summary>
    internal static string ControlTopicOf(string statusTopic)
    {
        // The topic must contain '/'. "Keyboard/Status" maps to "Keyboard/Ctrl"; "Abc/Status" maps
        // to "Abc/Control".
        var root = statusTopic[..statusTopic.LastIndexOf('/')];
        return root + (IsLightTopic(root) ? "/Ctrl" : "/Control");
    }

    internal static string StatusTopicOf(string controlTopic) => controlTopic[..controlTopic.LastIndexOf('/')] + "/Status";

    private static bool IsLightTopic(string topic) =>
        topic.StartsWith("Keyboard", StringComparison.OrdinalIgnoreCase) || topic.StartsWith("HidLightbar", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pushes are merged field by field: a partial push updates only its own keys, and older keys
    /// stay cached.
    /// </summary>
    private void OnStatus(string topic, string json)
    {
        Dictionary<string, JsonElement>? fields;
        try { fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json); }
        catch (JsonException ex)
        {
            // The throttle key includes the topic, so one noisy topic cannot hide errors from
            // another.
            Logger.WriteLineThrottled("gcu-bad-json-" + topic, $"[gcu] {topic} 载荷不是 JSON 对象：{ex.Message}", 60_000);
            return;
        }
        // A literal null payload deserialises to null and is ignored.
        if (fields == null) return;
        // Read before the merge so the new value can be compared with the previous one.
        var oldMode = OperatingMode;
        lock (_gate)
        {
            if (!_status.TryGetValue(topic, out var map)) _status[topic] = map = new(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in fields) map[kv.Key] = kv.Value;
            _statusTick[topic] = Environment.TickCount64;
            _statusCount[topic] = _statusCount.GetValueOrDefault(topic) + 1;
        }
        // Set only after a payload has been merged; a bad payload leaves it unchanged.
        _statusSinceConnect = true;
        if (topic.Equals(QuickTopic, StringComparison.OrdinalIgnoreCase))
            foreach (var key in fields.Keys.Where(k => k != "Action"))
                QuickSwitches[key] = Bool(QuickTopic, key);
        // Sticky: once true it is never reset here.
        if (Bool(GpuTopic, "DgpuPresent")) DgpuEverPresent = true;
        // Handlers run outside the lock. Their exceptions are logged so they never reach the MQTT
        // receive path.
        try
        {
            if (IsLightTopic(topic)) LightingStateChanged?.Invoke(topic);
            var mode = OperatingMode;
            // Int returns -1 for a missing field, so an absent mode never fires. A change within
            // 3000 ms of MarkUserModeSwitch counts as this program's own.
            if (mode >= 0 && mode != oldMode && Environment.TickCount64 - Interlocked.Read(ref _userModeSwitchTick) > 3000)
                ModeChanged?.Invoke(mode);
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[gcu] 状态事件处理异常：{ex.GetType().Name} {ex.Message}");
        }
    }

    /// <summary>本程序主动切模式：之后 3 秒内的模式推送不当作外部切换。</summary>
    internal void MarkUserModeSwitch() => Interlocked.Exchange(ref _userModeSwitchTick, Environment.TickCount64);

    /// <summary>某主题最近一次上报的字段原文（数字按原样文本）；未收到为 null。</summary>
    internal string? StatusText(string topic, string key) => Field(topic, key)?.ToString();

    private JsonElement? Field(string topic, string key)
    {
        lock (_gate)
            return _status.TryGetValue(topic, out var map) && map.TryGetValue(key, out var v) ? v : null;
    }

    /// <summary>
    /// Non-int numbers are truncated (2.7 gives 2), true/false give 1/0, and numeric strings are
    /// parsed. Anything else returns the fallback.
    /// </summary>
    private int Int(string topic, string key, int empty = -1) => Field(topic, key) is not { } v ? empty : v.ValueKind switch
    {
        JsonValueKind.Number => v.TryGetInt32(out var i) ? i : (int)v.GetDouble(),
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        JsonValueKind.String => int.TryParse(v.GetString(), out var s) ? s : empty,
        _ => empty,
    };

    /// <summary>
    /// A missing field reads as false.
    /// </summary>
    private bool Bool(string topic, string key) => Int(topic, key, 0) != 0;

    /// <summary>
    /// Separates never-reported (null) from reported false.
    /// </summary>
    private bool? Tri(string topic, string key) => Field(topic, key) is null ? null : Bool(topic, key);

    private string Str(string topic, string key) =>
        Field(topic, key) is { } v ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) ?? "" : "";

    /// <summary>
    /// Array elements that are not int32 become 0. A missing or non-array field gives an empty
    /// array.
    /// </summary>
    private int[] Ints(string topic, string key) => Field(topic, key) is { ValueKind: JsonValueKind.Array } v
        ? v.EnumerateArray().Select(e => e.TryGetInt32(out var n) ? n : 0).ToArray()
        : [];

    /// <summary>
    /// Values are clamped, not wrapped: 300 gives 255 and -5 gives 0.
    /// </summary>
    private byte[] Bytes(string topic, string key) => Ints(topic, key).Select(n => (byte)Math.Clamp(n, 0, 255)).ToArray();

    private bool Seen(string topic)
    {
        lock (_gate) return _statusTick.ContainsKey(topic);
    }

    /// <summary>该主题累计收到的状态条数（等「下一条状态」用）。</summary>
    internal int StatusCount(string topic)
    {
        lock (_gate) return _statusCount.GetValueOrDefault(topic);
    }

    private long AgeMs(string topic)
    {
        // A never-seen topic reports long.MaxValue, so any freshness check treats it as stale.
        lock (_gate) return _statusTick.TryGetValue(topic, out var t) ? Environment.TickCount64 - t : long.MaxValue;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before the client is disposed so the disconnect that follows starts no reconnect
        // loop.
        _disposed = true;
        _life.Cancel();
        _rainbow?.Cancel();
        try { _client?.Dispose(); } catch { }
        try { ObtazaWmi?.Dispose(); } catch { }
    }
}
