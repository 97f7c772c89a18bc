using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalleVel;
using CalleVel.Display;
using CalleVel.Hardware.Architecture;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 屏幕：亮度 / 刷新率走 Windows，动态刷新率有 GCU 走 GCU、否则走本机；Overdrive、MiniLED 走后端；
/// 校色与色彩增强沿用窗口的路径与记忆键（calib_*、display_effect*）。
/// </summary>
internal sealed class DisplayService : IDisplayService
{
    /// <summary>
    /// Keep this order in step with the names array in DisplayEffectModes, because keys and names
    /// are paired by index.
    /// </summary>
    private static readonly string[] EffectKeys = { "VibrantMode", "InternetMode", "VideoMode", "LowBlueMode", "CinemaMode", "PhotoMode" };

    private readonly BackendAccessor _backend;

    internal DisplayService(BackendAccessor backend)
    {
        _backend = backend;
    }

    public DisplaySnapshot Read()
    {
        var probe = _backend.Probe;
        var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
        // DefaultIfEmpty(0) stops Max and Min from throwing when no rates are reported; both then
        // read 0.
        int[] rates = ScreenNative.GetAvailableRefreshRates(null);
        // If the read fails, brightness is reported as -1 along with the false flag.
        bool brightness = ScreenBrightness.TryGet(out int percent);
        // Width and height fall back to 0 when there is no primary screen. Auto refresh comes from
        // the GCU when one is connected, otherwise from the screen_auto setting.
        return new DisplaySnapshot(
            bounds?.Width ?? 0, bounds?.Height ?? 0,
            ScreenNative.GetRefreshRate(null), rates.DefaultIfEmpty(0).Max(), rates.DefaultIfEmpty(0).Min(),
            _backend.Hw is { IsGcuConnected: true } hw ? hw.AutoRefreshRate : AppConfig.Is("screen_auto"),
            brightness ? percent : -1, brightness,
            probe?.SupportsLcdOverdrive == true, WpfBackend.LcdOverdriveOn,
            WpfBackend.SupportsLocalDimming, WpfBackend.LocalDimmingOn,
            false, false, false, false,
            probe?.ColorCalibrationLevel ?? IccHelper.HighestStandardLevel(), probe?.SupportsColorCalibration == true);
    }

    public ServiceResult SetBrightness(int percent)
    {
        try
        {
            ScreenBrightness.Set(percent);
            // The percentage reported back is the read-back value, which can differ from the one
            // requested.
            return ScreenBrightness.TryGet(out int back)
                ? ServiceResult.Success(WpfStrings.OsdBrightness + " " + back + "%")
                : ServiceResult.Fail(WpfStrings.L("亮度已下发，回读失败", "Brightness sent; read-back failed"));
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.L("亮度设置失败：", "Brightness failed: ") + ex.Message);
        }
    }

    public Task<ServiceResult> SetRefreshRateAsync(int hertz) => Task.Run(() =>
    {
        try
        {
            int rc = ScreenNative.SetRefreshRate(null, hertz);
            return ScreenNative.IsDisplayChangeSuccess(rc)
                ? ServiceResult.Success(hertz + " Hz")
                : ServiceResult.Fail(WpfStrings.L("刷新率切换失败 rc=", "Refresh rate switch failed rc=") + rc);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail(WpfStrings.L("刷新率切换失败：", "Refresh rate switch failed: ") + ex.Message);
        }
    });

    public async Task<ServiceResult> SetAutoRefreshAsync(bool on)
    {
        bool ok;
        try
        {
            // A GCU-connected probe switches remotely. Otherwise the local switch is set and then
            // checked through AutoScreen.
            if (_backend.Probe is { IsGcuConnected: true } probe)
                ok = await probe.SwitchAutoRefreshAsync(on).ConfigureAwait(false);
            else
            {
                ScreenControl.SetAutoRefresh(on ? 1 : 0);
                ok = ScreenControl.AutoScreen();
            }
        }
        catch (Exception ex)
        {
            ok = false;
            Logger.WriteLine("[auto-refresh] 切换失败：" + ex.Message);
        }
        // The setting is saved only on success, so a failed or throwing switch leaves the
        // remembered state unchanged.
        if (ok)
        {
            AppConfig.Set("screen_auto", on ? 1 : 0);
            AppConfig.Flush();
        }
        return ok ? ServiceResult.Success(WpfStrings.DisplayAutoRefreshSent) : ServiceResult.Fail(WpfStrings.DisplayAutoRefreshFailed);
    }

    public async Task<ServiceResult> SetLcdOverdriveAsync(bool on)
        => await WpfBackend.SwitchLcdOverdriveAsync(on).ConfigureAwait(false)
            ? ServiceResult.Success(WpfStrings.L("Overdrive 已", "Overdrive ") + (on ? WpfStrings.StateOn : WpfStrings.StateOff))
            : ServiceResult.Fail(WpfStrings.L("Overdrive 切换失败", "Overdrive switch failed"));

    public IReadOnlyList<CalibrationOption> CalibrationOptions()
    {
        int max = _backend.Probe?.ColorCalibrationLevel ?? IccHelper.HighestStandardLevel();
        // Level 1 is always offered, even when the backend reports no higher level.
        var options = new List<CalibrationOption> { new(1, WpfStrings.OriginalStyleWindow_xaml_Content_4, false) };
        string[] names = { "sRGB", "P3", "AdobeRGB" };
        // Levels 2..min(max,4) map to names[level-2]. For example, max 3 gives sRGB and P3; the
        // cap of 4 keeps the index inside the three names.
        for (int level = 2; level <= Math.Min(max, 4); level++) options.Add(new(level, names[level - 2], false));
        // All custom ICC files use level 999 and are told apart by file name. Standard profile
        // files are filtered out here, since the standard levels are already listed above.
        options.AddRange(IccHelper.ListCustomIccFiles().Where(f => !CalibrationMode.IsStandardIccFile(f)).Select(f => new CalibrationOption(999, f, true)));
        return options;
    }

    public int CurrentCalibrationMode => AppConfig.Get("calib_mode", 1);

    public bool CalibrationEnabled => AppConfig.Is("calib_enabled");

    public async Task<ServiceResult> ApplyCalibrationAsync(bool on, int mode)
    {
        var probe = _backend.Probe;
        if (probe == null) return ServiceResult.Fail(WpfStrings.L("后端未连接", "Backend not connected"));
        // Turning off sends level 1, but the requested mode is still stored below, so it comes
        // back when calibration is switched on again.
        if (!await probe.SetColorCalibrationAsync(on ? mode : 1).ConfigureAwait(false))
            return ServiceResult.Fail(WpfStrings.L("校色切换失败", "Calibration switch failed"));
        // Settings are written only after the backend has accepted the change.
        AppConfig.Set("calib_mode", mode);
        AppConfig.Set("calib_enabled", on ? 1 : 0);
        AppConfig.Flush();
        return ServiceResult.Success(on ? WpfStrings.DisplayCalibrationOn : WpfStrings.DisplayCalibrationOff);
    }

    public IReadOnlyList<DisplayEffectOption> DisplayEffectModes()
    {
        string[] names = { WpfStrings.DisplayVibrant, WpfStrings.DisplayInternet, WpfStrings.DisplayVideo, WpfStrings.DisplayLowBlue, WpfStrings.DisplayCinema, WpfStrings.DisplayPhoto };
        // This relies on names having the same length and order as EffectKeys.
        return EffectKeys.Select((key, i) => new DisplayEffectOption(key, names[i])).ToArray();
    }

    public string CurrentDisplayEffectMode => AppConfig.GetString("display_effect_mode") ?? "";

    public async Task<ServiceResult> ApplyDisplayEffectAsync(bool on, string mode)
    {
        var probe = _backend.Probe;
        if (probe == null || !await probe.ApplyDisplayEffectAsync(on, mode).ConfigureAwait(false))
            return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_61);
        AppConfig.Set("display_effect", on ? 1 : 0);
        AppConfig.Flush();
        return ServiceResult.Success(on ? WpfStrings.DisplayColorEnhancementOn : WpfStrings.DisplayColorEnhancementOff);
    }

    public async Task<ServiceResult> SetDisplayEffectModeAsync(string mode, bool applyNow)
    {
        // The mode is stored before any apply, so it stays remembered even if the apply below
        // fails.
        var remembered = RememberDisplayEffectMode(mode);
        // A blank mode fails inside RememberDisplayEffectMode without touching the config.
        if (!applyNow || !remembered.Ok) return remembered;
        var probe = _backend.Probe;
        return probe != null && await probe.ApplyDisplayEffectProfileAsync(mode).ConfigureAwait(false)
            ? ServiceResult.Success(WpfStrings.OriginalStyleWindow_xaml_Text_62 + mode)
            : ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_63);
    }

    public ServiceResult RememberDisplayEffectMode(string mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return ServiceResult.Fail(WpfStrings.OriginalStyleWindow_xaml_Text_63);
        AppConfig.Set("display_effect_mode", mode);
        AppConfig.Flush();
        return ServiceResult.Success(mode);
    }

    public bool ResolveColorEnhancementSupport(bool legacySupport) => Resolve(FeatureId.DisplayEffect, legacySupport);

    public bool ResolveMiniLedSupport(bool legacySupport) => Resolve(FeatureId.LocalDimming, legacySupport);

    public bool ResolveLcdOverdriveSupport(bool legacySupport) => Resolve(FeatureId.LcdOverdrive, legacySupport);

    private bool Resolve(FeatureId feature, bool legacySupport)
    {
        var hw = _backend.Hw;
        // Without hardware info, the legacy flag is returned as it is and no shadow log is
        // written.
        if (hw == null) return legacySupport;
        FeatureGateShadow.LogFeature(feature, hw, legacySupport, "display-service", "visibility");
        return FeatureGate.ResolveSupportOrLegacy(feature, hw, legacySupport);
    }
}
