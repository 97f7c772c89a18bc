using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>App service container: backend attach/detach seen by every service, quick-switch routing and rules, tray menu choices.</summary>
public class AppServicesTests
{
    private static BackendProbe Probe() => new(new WelvolinHw(caps: new WelvolinDeviceCapabilities()));

    [Fact]
    public void Backend_AttachAndDetach_ReachEveryService()
    {
        var services = new AppServices(Probe());
        Assert.True(services.BackendStatus.Connected);
        Assert.True(services.QuickSwitches.Supports("highperf"));

        services.DetachBackend();
        Assert.False(services.BackendStatus.Connected);
        Assert.Equal(WpfStrings.L("未连接", "Not connected"), services.BackendStatus.SnapshotText());
        Assert.False(services.QuickSwitches.Supports("highperf"));

        services.AttachBackend(Probe());
        Assert.True(services.QuickSwitches.Supports("highperf"));
    }

    [Theory]
    [InlineData(true, true, true)]    // 服务容器优先
    [InlineData(false, true, true)]   // 无容器 ⇒ 直接走探针
    [InlineData(false, false, false)]
    public async Task QuickToggle_RoutesThroughServicesOrProbe(bool services, bool probe, bool ok)
    {
        AppConfig.Set("lm_osd_enabled", 1);
        var backend = probe ? Probe() : null;
        var commands = new DashboardCommands(services ? new AppServices(backend) : null!, backend!);

        Assert.Equal(ok, await commands.ToggleQuickAsync("osd"));
        Assert.Equal(ok ? 0 : 1, AppConfig.Get("lm_osd_enabled", 1));
    }

    [Theory]
    [InlineData(false, "wifi", nameof(WpfStrings.QuickBackendOffline), "")]
    [InlineData(true, "gcuosd", nameof(WpfStrings.QuickUnsupported), "gcuosd")]  // 非 GCU 机型没有 GCU OSD
    public async Task QuickSet_RefusedWithoutBackendOrSupport(bool backend, string key, string message, string suffix)
    {
        var result = await new AppServices(backend ? Probe() : null).QuickSwitches.SetAsync(key, true);
        Assert.Equal(ServiceResult.Fail(WpfStrings.ResourceManager.GetString(message) + suffix), result);
    }

    [Theory]
    [InlineData(false, "osd", true)]       // 本地 OSD 总开关不需要后端
    [InlineData(false, "capslock", true)]
    [InlineData(true, "gcuosd", false)]
    [InlineData(true, "", false)]
    public void QuickSupports_FollowsKeyRules(bool backend, string key, bool supported)
        => Assert.Equal(supported, new AppServices(backend ? Probe() : null).QuickSwitches.Supports(key));

    [Fact]
    public async Task QuickLocalKey_SetsAndReadsWithoutBackend()
    {
        var quick = new AppServices().QuickSwitches;  // 后端未连接，本机开关照样可用
        Assert.True(quick.Supports("apuboost"));

        await quick.SetAsync("apuboost", true);
        Assert.True(quick.GetState("apuboost"));
        await quick.SetAsync("apuboost", false);
        Assert.False(quick.GetState("apuboost"));
        AppConfig.Remove("apuboost");
    }

    [Fact]
    public void TrayMenu_SavesKnownKeysInCatalogOrder()
    {
        var tray = new AppServices().TrayMenu;
        AppConfig.Remove("tray_menu_items");
        Assert.Equal(TrayMenuConfig.CatalogKeys.Length, tray.LoadEnabled().Count);  // 从没保存过 ⇒ 全部显示

        Assert.True(tray.SaveEnabled(["exit", "MAIN", "bogus"]).Ok);
        Assert.Equal("main,exit", AppConfig.GetString("tray_menu_items"));
        Assert.True(tray.IsEnabled("Main"));
        Assert.False(tray.IsEnabled("performance"));

        tray.SaveEnabled([]);
        Assert.Empty(tray.LoadEnabled());  // 全部关掉不等于恢复默认
        AppConfig.Remove("tray_menu_items");
    }
}
