using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Mode;
using GcuBroker;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Services;
using MQTTnet;
using Xunit;

namespace LWelvolin.Tests.Gcu;

/// <summary>GCU 客户端对着本机替身 broker：发命令、收状态、断线重连、载荷规则。</summary>
[Collection("gcu-broker")]
public sealed class GcuClientTests : IAsyncLifetime
{
    private LoopbackBroker _broker = null!;
    private IMqttClient _gcu = null!;
    private readonly List<(string Topic, string Json)> _commands = [];
    /// <summary>
    /// When false, SET commands get no status echo, so nothing can confirm them.
    /// </summary>
    private bool _echo = true;

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        AppConfig.Set(WelvolinHw.BrokerConfigKey, "127.0.0.1:" + port);
        // The port is read back through BrokerEndpoint, so the configured address is what the
        // broker uses.
        _broker = await LoopbackBroker.StartAsync(WelvolinHw.BrokerEndpoint().Port);
        _gcu = await ConnectFakeGcuAsync();
    }

    public async Task DisposeAsync()
    {
        _gcu.Dispose();
        await _broker.DisposeAsync();
    }

    /// <summary>测试里的假 GCU：记下每条命令；SET 命令把字段原样作为状态推回。</summary>
    private async Task<IMqttClient> ConnectFakeGcuAsync()
    {
        var client = new MqttClientFactory().CreateMqttClient();
        client.ApplicationMessageReceivedAsync += async e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var json = e.ApplicationMessage.ConvertPayloadToString();
            // The lock is needed because the handler runs on the MQTT client's thread while tests
            // read the list.
            lock (_commands) _commands.Add((topic, json));
            var fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
            // Only SET is echoed. Other actions are just recorded.
            if (!_echo || fields["Action"].GetString() != "SET") return;
            // Action is dropped so the echoed status carries only device fields.
            fields.Remove("Action");
            await client.PublishStringAsync(WelvolinHw.StatusTopicOf(topic), JsonSerializer.Serialize(fields));
        };
        await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", _broker.Port).Build());
        // Light channels use /Ctrl and everything else /Control, so both are subscribed.
        await client.SubscribeAsync("+/Control");
        await client.SubscribeAsync("+/Ctrl");
        return client;
    }

    private static async Task<WelvolinHw> ConnectedHwAsync()
    {
        var hw = new WelvolinHw(caps: new WelvolinDeviceCapabilities());
        Assert.True(await hw.ConnectAsync());
        return hw;
    }

    private static async Task WaitUntil(Func<bool> condition, int ms = 10_000)
    {
        // This polls every 50 ms up to the limit. The final assert re-checks, so a timeout fails
        // the test.
        for (var waited = 0; !condition() && waited < ms; waited += 50) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task ModeSwitch_IsAppliedOnceGcuReportsTheMode()
    {
        using var hw = await ConnectedHwAsync();
        var service = new WelvolinService(hw);

        // Applied is returned only after the echoed status reports mode 2.
        Assert.Equal(WelvolinService.ModeSwitchResult.Applied, await service.SwitchMode(2));
        Assert.Equal(2, service.CurrentMode);
        lock (_commands) Assert.Contains(_commands, c => c.Topic == "Performance/Control" && c.Json.Contains("\"OperatingMode\":2"));
    }

    /// <summary>自定义档固件槽字段（含温度墙、动态加速、风扇灵敏度）由延迟回读按性能状态确认。</summary>
    [Fact]
    public async Task CustomProfileFields_AreConfirmedFromPerformanceStatus()
    {
        using var hw = await ConnectedHwAsync();
        string before = ModeSettings.ActiveModeId;
        var service = PerfModeService.Create(new WelvolinService(hw), hw);
        string id = service.AddCustom(null)!.Id;
        ModeSettings.Save(id, new PerfModeSettings
        {
            TccOn = true, TccTarget = 88, GpuDynamicBoostOn = true, GpuDynamicBoost = 20, FanSwitchSpeedOn = true, FanSwitchSpeedMs = 300,
        });
        var confirmed = new TaskCompletionSource();
        service.Applied += o =>
        {
            // The run is confirmed only when every firmware-field write step is Confirmed; other
            // step kinds are ignored.
            if (o.Steps.All(s => s.Step.Kind != PerfApplyStepKind.WriteFirmwareField || s.Result == PerfApplyResult.Confirmed)) confirmed.TrySetResult();
        };
        try
        {
            Assert.True((await service.ActivateAsync(id, "test", false))!.ModeSwitched);
            await confirmed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(88, hw.TccTarget);
        }
        finally
        {
            // ModeSettings persists, so the custom mode, the active id and the slots are restored.
            ModeSettings.RemoveCustom(id);
            ModeSettings.ActiveModeId = before;
            ModeSettings.SaveSlots([]);
        }
    }

    [Fact]
    public async Task Command_WithoutStatusReadback_IsNotConfirmed()
    {
        using var hw = await ConnectedHwAsync();
        // Echo is turned off after connecting, so only the commands below go unanswered.
        _echo = false;

        // With no status readback, the command is reported as not applied.
        Assert.False(await hw.SetBatteryProtection(1));
        Assert.Equal(WelvolinService.ModeSwitchResult.Failed, await new WelvolinService(hw).SwitchMode(1));
    }

    [Fact]
    public async Task PushedStatus_UpdatesStateAndRaisesEvents()
    {
        using var hw = await ConnectedHwAsync();
        var lighting = new List<string>();
        var modes = new List<int>();
        hw.LightingStateChanged += lighting.Add;
        hw.ModeChanged += modes.Add;

        await _gcu.PublishStringAsync("HidLightbar/Status", "{\"type\":\"Wave\",\"power\":1,\"light\":3}");
        await _gcu.PublishStringAsync("Performance/Status", "{\"OperatingMode\":1,\"PL1\":55}");
        await _gcu.PublishStringAsync("QuickSwitch/Status", "{\"fnkey\":1,\"winkey\":0}");
        // Waiting on the last published status also covers the earlier ones on the same
        // connection.
        await WaitUntil(() => hw.QuickSwitches.Count == 2);

        // The fingerprint lists fields in a fixed order, with "-" for any field not reported.
        Assert.Equal("type=Wave|powerStatus=-|power=1|light=3|brightNess=-", hw.LightbarStatusFingerprint("HidLightbar/Status"));
        // A channel that never reported gives null.
        Assert.Null(hw.LightbarStatusFingerprint("HidLightbar_Logo/Status"));
        Assert.Equal(["HidLightbar/Status"], lighting);
        Assert.Equal([1], modes);
        Assert.Equal(55, hw.Pl1);
        Assert.True(hw.SupportsQuickSwitch("fnkey") && hw.QuickSwitches["fnkey"] && !hw.QuickSwitches["winkey"]);
        Assert.False(hw.IsSessionAwaitingSubscribe);
    }

    [Fact]
    public async Task ColorCalibration_ChosenTierIsConfirmed_OfferedTiersStay()
    {
        using var hw = await ConnectedHwAsync();
        await _gcu.PublishStringAsync("Display/Status", "{\"ColorCalibrationLevel\":4}");
        await WaitUntil(() => hw.MqttColorCalibrationLevel == 4);

        Assert.True(await new WelvolinService(hw).SetColorCalibration(2));
        // Choosing tier 2 updates the mode but keeps the offered maximum of 4 from the status.
        Assert.Equal((2, 4), (hw.ColorCalibrationMode, hw.MqttColorCalibrationLevel));
    }

    [Fact]
    public async Task LightEffect_PublishesChannelPayload()
    {
        using var hw = await ConnectedHwAsync();

        Assert.True(await new WelvolinService(hw).SetLightEffect("HidLightbar_Logo/Ctrl", "Breath", 3, 2, "None", Color.FromArgb(255, 16, 32), true));

        string json;
        lock (_commands) json = _commands.Last(c => c.Topic == "HidLightbar_Logo/Ctrl").Json;
        // The string is compared exactly: field order, uppercase #RRGGBB, power 1 for true, and
        // Action last.
        Assert.Equal("{\"type\":\"Breath\",\"light\":3,\"speed\":2,\"direction\":\"None\",\"power\":1,\"color\":\"#FF1020\",\"Action\":\"SET\"}", json);
        Assert.Equal("Breath", hw.LightEffect("HidLightbar_Logo/Status"));
    }

    [Fact]
    public async Task LostBroker_ReconnectsAndCountsGeneration()
    {
        using var hw = await ConnectedHwAsync();
        Assert.Equal(1, hw.ConnectionGeneration);

        await _broker.StopAsync();
        await WaitUntil(() => !hw.IsGcuConnected);
        // While disconnected, Publish returns false.
        Assert.False(await hw.Publish("Fan/Control", new() { ["Action"] = "GET" }));
        await _broker.DisposeAsync();
        // The new broker uses the same port, so the client can reconnect to the configured
        // address.
        _broker = await LoopbackBroker.StartAsync(_broker.Port);

        await WaitUntil(() => hw.IsGcuConnected && !hw.IsReconnecting, 20_000);
        // The reconnect counts as a second connection.
        Assert.Equal(2, hw.ConnectionGeneration);
    }

    [Theory]
    [InlineData("Keyboard/Status", "Keyboard/Ctrl")]
    [InlineData("HidLightbar_Hinge/Status", "HidLightbar_Hinge/Ctrl")]
    [InlineData("Fan/Status", "Fan/Control")]
    [InlineData("Battery/Status", "Battery/Control")]
    public void ControlTopic_UsesCtrlForLightsOnly(string status, string control) =>
        Assert.Equal(control, WelvolinHw.ControlTopicOf(status));
}
