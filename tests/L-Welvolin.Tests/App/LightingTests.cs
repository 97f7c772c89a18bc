using System.Drawing;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Services;
using MQTTnet;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Per-key RGB engine (rgb.cfg, frame rules) and the lighting decisions the window and LightingService rest on.</summary>
[Collection("roaming")]
public class LightingTests
{
    [Fact]
    public void RgbConfig_SaveThenLoad_RestoresSettingsAndKeepsDefaultsForBadValues()
    {
        var saved = new KeyboardRgb { Brightness = 80, KbHidMode = 7, KbPowerOn = false, ReactiveRandom = true, BreathColor = Color.FromArgb(10, 20, 30) };
        saved.StaticColors[2] = Color.FromArgb(1, 2, 3);
        saved.SaveConfig();
        var loaded = new KeyboardRgb();
        loaded.LoadConfig();
        // Saving KbPowerOn=false reads back with KbPowerExplicitOff set, so an explicit off is
        // remembered as a choice.
        Assert.Equal((80, 7, false, true, true), (loaded.Brightness, loaded.KbHidMode, loaded.KbPowerOn, loaded.KbPowerExplicitOff, loaded.ReactiveRandom));
        Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), loaded.BreathColor.ToArgb());
        Assert.Equal(Color.FromArgb(1, 2, 3).ToArgb(), loaded.StaticColors[2].ToArgb());

        // A non-numeric Brightness falls back to the default 50, while the valid KbHidMode=4 on
        // the next line still loads.
        File.WriteAllText(KeyboardRgb.ConfigPath, "Brightness=abc\nKbHidMode=4\n");
        var broken = new KeyboardRgb();
        broken.LoadConfig();
        Assert.Equal((50, 4), (broken.Brightness, broken.KbHidMode));
        File.Delete(KeyboardRgb.ConfigPath);
    }

    [Theory]
    [InlineData(1, 0, 0)]   // 单区：整盘 StaticColor
    [InlineData(2, 0, 20)]  // 按列两区：最右列用第二色
    [InlineData(2, 1, 20)]  // 按行两区：第一行仍是第一色
    public void StaticFrame_SplitsZonesByLayout(int zones, int layout, int column)
    {
        var rgb = new KeyboardRgb { StaticZones = zones, StaticLayout = layout, StaticColor = Color.FromArgb(9, 9, 9) };
        // Effect 9 is the static effect (see VisibleHidEffects). Frame rows are laid end to end,
        // so indices below Cols sit in the first row.
        var frame = rgb.RenderFrame(9, 0);
        // With layout 0 (columns), indices from Cols/2 onward take StaticColors[1]. With layout 1
        // (rows) the first row keeps StaticColors[0].
        var expected = zones == 1 ? rgb.StaticColor : rgb.StaticColors[layout == 0 && column >= KeyboardRgb.Cols / 2 ? 1 : 0];
        Assert.Equal(expected.ToArgb(), frame[column].ToArgb());
        Assert.Equal(KeyboardRgb.Rows * KeyboardRgb.Cols, frame.Length);
    }

    [Fact]
    public void BreathFrame_IsDarkAtCycleStartAndFullAtHalfPeriod()
    {
        var rgb = new KeyboardRgb { BreathColor = Color.FromArgb(200, 100, 50), BreathSpeed = 4 };
        Assert.Equal(Color.Black.ToArgb(), rgb.RenderFrame(0, 0)[0].ToArgb());
        // The period works out to 12 / BreathSpeed seconds. With speed 4 that is 3 s, so at 1.5 s
        // the frame is at full colour.
        Assert.Equal(Color.FromArgb(200, 100, 50).ToArgb(), rgb.RenderFrame(0, 12.0 / 4 / 2)[0].ToArgb());
    }

    [Theory]
    [InlineData(2, "Breathing")]   // GCU ModeId 2 ⇒ 本地呼吸
    [InlineData(105, "Rainbow")]   // Streamer 色轮
    [InlineData(108, "Single")]    // 闪电没有固件对应 ⇒ 原样
    [InlineData(-1, "Single")]
    public void EffectCode_MapsToFirmwareEffectName(long code, string expected)
        => Assert.Equal(expected, new KeyboardRgb().ConsumptionNameFromEffectCode(code, "Single"));

    [Fact]
    public void UnsavedChannel_TurnedOnByUser_GetsTheServiceDefaults()
    {
        var lighting = new AppServices().Lighting;
        // Removing the key first guarantees the channel has no saved state.
        AppConfig.Remove("light_channel_HidLightbar_Hinge/Ctrl");
        lighting.SaveChannelPower("HidLightbar_Hinge/Ctrl", true, "用户点击「灯光」开关");
        var saved = lighting.LoadChannel("HidLightbar_Hinge/Ctrl", "Single");
        // ColorArgb -1 is 0xFFFFFFFF as an int, which is opaque white.
        Assert.Equal((4, 1, -1, true), (saved.Light, saved.Speed, saved.ColorArgb, saved.PowerOn));  // 不是 0/0/#000000
        AppConfig.Remove("light_channel_HidLightbar_Hinge/Ctrl");
    }

    [Fact]
    public void ChannelEffectIs_OnlyMatchesASavedEffect()
    {
        var lighting = new AppServices().Lighting;
        AppConfig.Remove("light_channel_HidLightbar_Sync/Ctrl");
        // Before anything is saved, no effect name matches, not even a default one.
        Assert.False(lighting.ChannelEffectIs("HidLightbar_Sync/Ctrl", "Rainbow"));
        lighting.SaveChannelEffect("HidLightbar_Sync/Ctrl", "Rainbow");
        Assert.True(lighting.ChannelEffectIs("HidLightbar_Sync/Ctrl", "Rainbow"));
        AppConfig.Remove("light_channel_HidLightbar_Sync/Ctrl");
    }

    /// <summary>
    /// Local time is in seconds and backend time in minutes, so 60 against 1 is a match. A longer
    /// local time is pushed. A shorter one is adopted unless the user changed it. A backend value
    /// of -1 skips.
    /// </summary>
    [Theory]
    [InlineData(60, 1, false, IdleTimerAction.Skip)]    // 一致
    [InlineData(120, 1, false, IdleTimerAction.Push)]   // 本地更长
    [InlineData(30, 5, false, IdleTimerAction.Adopt)]   // 不缩小后端的关灯时间
    [InlineData(30, 5, true, IdleTimerAction.Push)]     // 用户改过
    [InlineData(30, -1, false, IdleTimerAction.Skip)]   // 后端未知
    public void IdleTimerPolicy_Decides(int local, int backendMinutes, bool userChanged, object expected)
        => Assert.Equal(expected, LightingIdleTimerPolicy.Decide(local, backendMinutes, userChanged));

    [Theory]
    [InlineData(100, 120)]
    [InlineData(50, 45)]
    [InlineData(90, 120)]   // 等距取较长
    [InlineData(9000, 10800)]
    public void IdleTimerPolicy_SnapsToNearestKnownOption(int seconds, int expected)
    {
        // Inputs are chosen off the known list, so Snap must move each one to a known option.
        Assert.False(LightingIdleTimerPolicy.IsKnown(seconds));
        Assert.Equal(expected, LightingIdleTimerPolicy.Snap(seconds));
        Assert.True(LightingIdleTimerPolicy.IsKnown(expected));
    }

    /// <summary>
    /// LocalHid needs the service, a known channel and the local gate. Without the service both
    /// rows end Unavailable.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, LightingChannelPlan.LocalHid)]
    [InlineData(true, false, true, LightingChannelPlan.Service)]
    [InlineData(false, true, false, LightingChannelPlan.Unavailable)]
    [InlineData(false, false, true, LightingChannelPlan.Unavailable)]
    public void ChannelRouting_PrefersLocalHidThenService(bool service, bool known, bool localGate, object expected)
        => Assert.Equal(expected, LightingChannelRouting.Decide(service, known, localGate));

    [Theory]
    [InlineData(false, false, true)]  // 从没设过 ⇒ 亮
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    public void SwitchWithoutReadback_FollowsOnlyExplicitChoice(bool powerExplicit, bool powerOn, bool expected)
        => Assert.Equal(expected, LightingState.ResolveSwitchWithoutReadback(powerExplicit, powerOn));

    [Fact]
    public void HidEffects_SingleZoneKeyboardGetsStaticAndBreathingOnly()
    {
        // A single-zone board shows ids 9 and 0 in that order. A zone count of 0 shows all 10
        // effects.
        Assert.Equal(new[] { 9, 0 }, LightingCatalog.VisibleHidEffects(1).Select(e => e.Id));
        Assert.Equal(10, LightingCatalog.VisibleHidEffects(0).Length);
    }

    [Theory]
    [InlineData("Panel_sRGB.icm", true)]
    [InlineData("DCI-P3.icc", true)]
    [InlineData("factory_default.icc", true)]
    [InlineData("my-calibration.icc", false)]
    public void Calibration_StandardIccFilesAreNotCustom(string file, bool expected)
        => Assert.Equal(expected, CalibrationMode.IsStandardIccFile(file));

    [Fact]
    public void ColorRamp_IsIdentityOnResetAndWarmTemperatureLowersBlue()
    {
        var identity = SoftwareColorEnhancement.BuildRamp(null);
        // An identity ramp runs from 0 to 65535. Index 255 is the top of the first channel and 767
        // the top of the last, blue.
        Assert.Equal((0, 65535, 65535), ((int)identity[0], (int)identity[255], (int)identity[767]));
        var warm = SoftwareColorEnhancement.BuildRamp(new CalleVel.Contracts.DisplayEffectProfile
        {
            Brightness = 50, ColorTemp = 3000, ColorR = 255, ColorG = 255, ColorB = 255, VibrantValue = 1, Constrast = 1, Gamma = 1,
        });
        // At 3000 K red keeps its full top while blue drops below 50000.
        Assert.Equal(65535, warm[255]);
        Assert.True(warm[767] < 50000);
    }
}

/// <summary>Lighting services over a loopback GCU as the main window drives them: start-up channel replay and the idle-off timer.</summary>
[Collection("backend")]
public sealed class LightingGcuTests : IAsyncLifetime
{
    private FakeGcu _gcu = null!;
    private readonly List<string> _commands = [];  // 设置命令（GET 不记）

    // 假 GCU：记下设置命令，字段原样作为状态推回。
    public async Task InitializeAsync() => _gcu = await FakeGcu.StartAsync(async (topic, fields) =>
    {
        // GET is answered silently and not recorded, so _commands holds set commands only.
        if ((string?)fields["Action"] == "GET") return;
        lock (_commands) _commands.Add(topic);
        fields.Remove("Action");
        // The fields, minus Action, are echoed as state on the status topic that matches the
        // control topic.
        await _gcu.Client.PublishStringAsync(WelvolinHw.StatusTopicOf(topic), fields.ToJsonString());
    }, "+/Ctrl");

    public Task DisposeAsync() => _gcu.DisposeAsync().AsTask();

    private static async Task<(WelvolinHw Hw, ILightingService Lighting)> ConnectAsync()
    {
        // SyncLight is enabled so the HidLightbar_Sync channel exists on this backend.
        var hw = new WelvolinHw(caps: new WelvolinDeviceCapabilities { SyncLight = true });
        Assert.True(await hw.ConnectAsync());
        return (hw, new AppServices(new BackendProbe(hw, new WelvolinService(hw))).Lighting);
    }

    /// <summary>挂起与离电关灯走同一道门；离电一半在这里测不了（读不到 WinForms 电源状态）。</summary>
    [Fact]
    public async Task StartupReplay_LeavesSavedChannelsDarkWhileLightingIsHeldOff()
    {
        var (hw, lighting) = await ConnectAsync();
        using var _ = hw;
        lighting.SaveChannelPower("HidLightbar_Sync/Ctrl", true, "用户点击「灯光」开关");
        // This flag is static, so the finally block must reset it. Otherwise later tests start
        // with lighting held off.
        WpfBackend.LightingIdleSuspended = true;
        try
        {
            var held = await lighting.RestoreChannelsOnStartAsync(false);
            Assert.All(held.Results, r => Assert.Null(r.PowerOn));
            lock (_commands) Assert.Empty(_commands);
        }
        finally
        {
            WpfBackend.LightingIdleSuspended = false;
            AppConfig.Remove("light_channel_HidLightbar_Sync/Ctrl");
        }
    }

    [Fact]
    public async Task IdleTimerUnderAMinute_MatchesGcuReadbackAfterOnePush()
    {
        var (hw, lighting) = await ConnectAsync();
        using var _ = hw;
        lighting.SetLightIdleSeconds(10);
        // Waits up to 200 × 50 ms = 10 s for the GCU readback.
        for (int i = 0; i < 200 && hw.CloseTimerMinutes < 0; i++) await Task.Delay(50);
        // 10 s is stored on the GCU in whole minutes. Matches must accept that readback, or
        // reconciliation would push a second command.
        Assert.True(LightingIdleTimerPolicy.Matches(10, hw.CloseTimerMinutes));  // 窗口对账不再补发
        lock (_commands) Assert.Single(_commands);
        AppConfig.Remove("lighting_idle_seconds");
    }
}
