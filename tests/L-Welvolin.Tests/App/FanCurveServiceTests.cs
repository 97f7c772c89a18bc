using System.Text.Json.Nodes;
using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Mode;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using MQTTnet;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>
/// Fan-curve window services against the backend the window sees (WpfBackend): save then load on the EC path,
/// save with readback and restore of the built-in curve over a loopback GCU.
/// </summary>
[Collection("backend")]
public sealed class FanCurveServiceTests : IAsyncLifetime
{
    /// <summary>
    /// 16 points: temperatures 30, 34 … 90 and duties 20, 25 … 95.
    /// </summary>
    private static readonly byte[] Temps = Enumerable.Range(0, 16).Select(i => (byte)(30 + i * 4)).ToArray();
    private static readonly int[] Duties = Enumerable.Range(0, 16).Select(i => 20 + i * 5).ToArray();
    private FakeGcu _gcu = null!;
    private int? _readbackOffset = 0;

    public async Task InitializeAsync()
    {
        // 假 GCU：收到设曲线命令就把曲线作为 Fan/Status 推回（第一点可偏差；null = 不回报）。
        _gcu = await FakeGcu.StartAsync(async (_, fields) =>
        {
            // Other actions, or a null offset, get no reply, which is how the no-readback case is
            // simulated.
            if ((string?)fields["Action"] != "SET_FAN_SPEED_CURVE_SETTING" || _readbackOffset is not { } offset) return;
            // Action is removed so the echo carries only curve fields.
            fields.Remove("Action");
            if (fields["CpuCurveDuty"] is JsonArray cpu) cpu[0] = (int)cpu[0]! + offset;
            await _gcu.Client.PublishStringAsync("Fan/Status", fields.ToJsonString());
        }, "Fan/Control");
    }

    public async Task DisposeAsync()
    {
        // WpfBackend is process-wide, so it is detached before the fake GCU stops.
        WpfBackend.Attach(null, null);
        await _gcu.DisposeAsync();
    }

    private static async Task<WelvolinHw> AttachAsync(bool gcu)
    {
        var hw = new WelvolinHw(caps: new WelvolinDeviceCapabilities());
        // Connecting needs the fake GCU started in InitializeAsync.
        if (gcu) Assert.True(await hw.ConnectAsync());
        WpfBackend.Attach(hw, null);
        return hw;
    }

    /// <summary>假 GCU 推一条 Fan/Status：两路都是 Temps/Duties（kind = "" 为当前曲线，"Default" 为内置默认曲线）。</summary>
    private Task PublishCurveAsync(string kind)
    {
        var axis = new JsonArray(Temps.Select(t => (JsonNode)(int)t).ToArray());
        var duty = new JsonArray(Duties.Select(d => (JsonNode)d).ToArray());
        // The GPU arrays are deep-cloned because a JsonNode can have only one parent; adding the
        // same array twice throws.
        return _gcu.Client.PublishStringAsync("Fan/Status", new JsonObject
        {
            [$"Cpu{kind}CurveUpT"] = axis, [$"Cpu{kind}CurveDuty"] = duty,
            [$"Gpu{kind}CurveUpT"] = axis.DeepClone(), [$"Gpu{kind}CurveDuty"] = duty.DeepClone(),
        }.ToJsonString());
    }

    [Fact]
    public async Task EcCurve_SavedWithoutApplying_LoadsBack()
    {
        using var _ = await AttachAsync(gcu: false);
        var save = FanCurveSaveService.SaveEc("custom79", Duties, Duties, Temps, Temps, push: false);
        Assert.Equal(new FanCurveSaveResult(true, false, WpfStrings.FanCurveWindow_xaml_Text_4), save);

        var load = FanCurveLoadService.Load("custom79");
        Assert.Equal(Duties, load.CpuDuties.Select(d => (int)d));
        Assert.Equal(Temps, load.GpuTemps);
        // The EC save also keeps per-mode temperature axes under their own keys, so those are
        // removed too.
        ModeSettings.Reset("custom79");
        AppConfig.Remove("ec_fan_cputemps_custom79");
        AppConfig.Remove("ec_fan_gputemps_custom79");
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(5, false)]     // 回读不符 ⇒ 编辑保持未保存
    [InlineData(null, false)]  // GCU 没回报曲线
    public async Task GcuCurve_AppliedOnlyWhenReadBack(int? readbackOffset, bool applied)
    {
        using var hw = await AttachAsync(gcu: true);
        _readbackOffset = readbackOffset;
        // Only an exact readback counts: an offset of 5 or no reply leaves the edit dirty and
        // nothing stored for the mode.
        var save = await FanCurveSaveService.SaveGcuAsync("custom78", Duties, Duties, push: true, Temps, Temps);
        var detail = applied ? WpfStrings.FanCurveWindow_xaml_Text_5 : WpfStrings.FanCurveWindow_xaml_Text_6;
        Assert.Equal((applied, !applied, detail), (save.Success, save.Dirty, save.Detail));
        Assert.Equal(applied ? Duties : null, ModeSettings.Load("custom78").CpuFanDuty);
        ModeSettings.Reset("custom78");
    }

    [Theory]
    [InlineData("balanced")]
    [InlineData("custom77")]
    public async Task HardwareCurve_LoadsWithItsOwnTemperatureAxis(string modeId)
    {
        using var hw = await AttachAsync(gcu: true);
        await PublishCurveAsync("");
        // Waits up to 5 s for all 16 GPU duties to arrive.
        for (int i = 0; i < 100 && hw.GpuCurveDuty.Length < 16; i++) await Task.Delay(50);

        var load = FanCurveLoadService.Load(modeId);
        // A built-in mode and a custom mode alike must take the axis the hardware reported.
        Assert.Equal(Temps.Concat(Temps), load.CpuTemps.Concat(load.GpuTemps));
    }

    [Theory]
    [InlineData(true, "已恢复默认：已写回内置默认风扇曲线", "Restored: built-in default fan curve written")]
    [InlineData(false, "找不到内置默认曲线资源", "Built-in default curve resource not found")]
    public async Task Restore_WritesGcuBuiltInCurve(bool reported, string zh, string en)
    {
        using var hw = await AttachAsync(gcu: true);
        if (reported)
        {
            await PublishCurveAsync("Default");
            // Waits until the default curve is cached; without it, restore is still handled but
            // fails and keeps the saved curve.
            for (int i = 0; i < 100 && !hw.TryGetBuiltInDefaultFanCurve(out _, out _, out _, out _); i++) await Task.Delay(50);
        }

        var outcome = await FanCurveRestoreService.RestoreAsync();
        Assert.Equal((true, reported, reported, WpfStrings.L(zh, en)), (outcome.Handled, outcome.Success, outcome.ClearSaved, outcome.Detail));
        if (reported) Assert.Equal(Duties, outcome.CpuDuties.Select(d => (int)d));
    }
}
