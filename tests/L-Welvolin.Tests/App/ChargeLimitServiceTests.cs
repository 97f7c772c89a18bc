using System.Reflection;
using CalleVel;
using CalleVel.Battery;
using CalleVel.Contracts;
using CalleVel.Hardware;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Charge-limit panel: threshold save/disable through the dashboard, its range rules, the slider and the write-back to 100%.</summary>
[Collection("charge-limit")]
public class ChargeLimitServiceTests : IDisposable
{
    private readonly WelvolinHw _hw = new(caps: new WelvolinDeviceCapabilities());
    private readonly List<int> _writes = new();
    private int _ecPercent = 80;
    private bool _writeOk = true;

    /// <summary>
    /// Each test starts with the EC path on, a limit of 80% and chargeFull cleared.
    /// </summary>
    public ChargeLimitServiceTests()
    {
        AppConfig.Set("ec_charge_limit", "1");
        AppConfig.Set("charge_limit", 80);
        BatteryControl.chargeFull = false;
        // A refused write returns (false, p) and leaves _ecPercent unchanged, so a readback still
        // sees the old limit.
        EcChargeLimit.TrySetOverride = p => { if (_writeOk) { _writes.Add(p); _ecPercent = p; } return (_writeOk, p); };
        EcChargeLimit.ReadPercentOverride = () => _ecPercent;
    }

    /// <summary>
    /// The overrides and config keys are process-wide and must be cleared so later tests see the
    /// real paths.
    /// </summary>
    public void Dispose()
    {
        EcChargeLimit.TrySetOverride = null!;
        EcChargeLimit.ReadPercentOverride = null!;
        foreach (var key in new[] { "ec_charge_limit", "charge_limit", "charge_full", "charge_mode_percent", "charge_threshold_on", "charge_threshold_low", "charge_threshold_high" })
            AppConfig.Remove(key);
    }

    [Fact]
    public async Task Threshold_SavedThroughDashboard_WritesEcAndIsRemembered()
    {
        var services = new AppServices(new BackendProbe(_hw));
        var commands = new DashboardCommands(services, services.Backend.Probe!);

        Assert.True((await commands.SaveChargeLimitAsync(70, 80)).Ok);
        var on = services.ChargeLimit.Read();
        Assert.Equal((true, 70, 80), (on.Enabled, on.LowPercent, on.HighPercent));

        Assert.True(services.ChargeLimit.Disable().Ok);
        var off = services.ChargeLimit.Read();
        Assert.Equal((false, 70, 80), (off.Enabled, off.LowPercent, off.HighPercent));  // 关闭只记开关，阈值留给回显
        // Saving 70–80 writes only the upper limit (80); disabling writes 100.
        Assert.Equal(new[] { 80, 100 }, _writes);
    }

    [Theory]
    [InlineData(true, 0, 80, nameof(WpfStrings.ChargeRangeInvalid))]
    [InlineData(true, 70, 100, nameof(WpfStrings.ChargeRangeInvalid))]
    [InlineData(true, 80, 80, nameof(WpfStrings.ChargeOrderInvalid))]
    [InlineData(false, 70, 80, nameof(WpfStrings.ChargeUnsupported))]
    public void Threshold_RefusedBeforeAnyWrite(bool backend, int low, int high, string message)
    {
        var services = new AppServices(backend ? new BackendProbe(_hw) : null);
        Assert.Equal(ServiceResult.Fail(WpfStrings.ResourceManager.GetString(message)!), services.ChargeLimit.SaveThreshold(low, high));
        Assert.Empty(_writes);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]  // EC 拒写 ⇒ 滑块退回上次的上限
    public void Slider_AppliesOrRollsBack(bool writeOk)
    {
        _writeOk = writeOk;
        // On a refused write the outcome carries the previous limit (80) to roll the slider back
        // to, and the selected percent stays 80.
        var outcome = ChargeLimitApplyService.ApplySliderPercent(_hw, 60);
        Assert.Equal(writeOk, outcome.Ok);
        Assert.Equal(writeOk ? null : 80, outcome.RollbackPercent);
        Assert.Equal(writeOk ? 60 : 80, BatteryControl.SelectedModePercent());
    }

    [Theory]
    [InlineData(100, true, 0, true)]   // 已是 100% ⇒ 不写
    [InlineData(80, true, 1, true)]
    [InlineData(80, false, 0, false)]  // 回读仍 80% ⇒ 失败，不记满充
    public async Task WriteBackFullCharge_VerifiesReadback(int ecNow, bool writeOk, int writes, bool full)
    {
        (_ecPercent, _writeOk) = (ecNow, writeOk);
        var result = await ChargeLimitApplyService.WriteBackFullChargeAsync(_hw);
        Assert.Equal(full, result.Ok);
        Assert.Equal((writes, full), (_writes.Count, BatteryControl.chargeFull));
    }
}

/// <summary>Obtaza board bridge: the panel reads the threshold as on from the mode register (board and EC answered by stand-ins).</summary>
[Collection("backend")]
public class ObtazaThresholdReadTests
{
    /// <summary>
    /// The field names must match BoardWhitelist's private statics, or GetField returns null and
    /// the ! dereference throws.
    /// </summary>
    private static void SetBoardCache(object? evidence, bool cached)
    {
        typeof(BoardWhitelist).GetField("_cachedEvidence", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, evidence);
        typeof(BoardWhitelist).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, cached);
    }

    [Fact]
    public void Threshold_ReadBackAsOn_FromModeRegister()
    {
        // The saved config says off, so an "on" result can only come from the registers.
        BatteryLimitRestore.SaveConfig(false, 0, 0);
        SetBoardCache(new BoardWhitelist.BoardProductEvidence("MRID6-23", "", "", "", "MRID6-23", "reg.BaseBoardProduct"), true);
        // Every other address answers -1; 0x83C0 answers 0x48, which the panel is expected to
        // report as Mode 72.
        EcPortIo.ReadByteOverride = address => address switch { 0x814F => 80, 0x8150 => 60, 0x8149 => 15, 0x83C0 => 0x48, _ => -1 };
        try
        {
            var state = new AppServices(new BackendProbe(new WelvolinHw(caps: new WelvolinDeviceCapabilities()))).ChargeLimit.Read();
            Assert.Equal((true, true, 60, 80, 72), (state.Supported, state.Enabled, state.LowPercent, state.HighPercent, state.Mode));
        }
        finally
        {
            EcPortIo.ReadByteOverride = null;
            // The cache is reset even on failure, since BoardWhitelist's statics outlive this
            // test.
            SetBoardCache(null, false);
        }
    }
}
