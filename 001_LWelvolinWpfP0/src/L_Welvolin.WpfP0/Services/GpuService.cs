using System.Threading.Tasks;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0.Services;

/// <summary>显卡模式：切换 / 重启待定走 BackendProbe（GCU-MQTT、宝龙达 VDisplay），核显省电与 NUC 显卡档读 WpfBackend。</summary>
internal sealed class GpuService : IGpuService
{
    private readonly BackendAccessor _backend;

    internal GpuService(BackendAccessor backend)
    {
        _backend = backend;
    }

    /// <summary>
    /// -1 means there is no probe.
    /// </summary>
    public int CurrentMode => _backend.Probe?.CurrentGpuMode ?? -1;

    public bool CanSwitch(int mode) => _backend.Probe?.CanSwitchGpuMode(mode) == true;

    public ServiceResult SwitchOnObtaza(int mode, out bool confirmed)
    {
        // This is cleared first so callers see false when there is no probe.
        confirmed = false;
        // Success does not depend on confirmation; confirmed only picks the message text.
        return _backend.Probe?.SwitchGpuModeObtaza(mode, out confirmed) == true
            ? ServiceResult.Success(confirmed ? WpfStrings.L("显卡模式已写入并回读确认", "GPU mode written and confirmed") : WpfStrings.L("显卡模式已写入", "GPU mode written"))
            : ServiceResult.Fail(WpfStrings.L("显卡模式写入失败", "Failed to write GPU mode"));
    }

    public async Task<ServiceResult> SwitchAsync(int mode)
        => _backend.Probe is { } probe && await probe.SwitchGpuModeAsync(mode).ConfigureAwait(false)
            ? ServiceResult.Success(WpfStrings.L("显卡模式已切换", "GPU mode switched"))
            : ServiceResult.Fail(WpfStrings.L("显卡模式切换失败", "GPU mode switch failed"));

    public async Task<ServiceResult> RequestRestartAsync(int mode)
        => _backend.Probe is { } probe && await probe.RequestGpuModeRestartAsync(mode).ConfigureAwait(false)
            ? ServiceResult.Success(WpfStrings.L("已记下目标显卡模式，重启后生效", "Target GPU mode saved; applies after restart"))
            : ServiceResult.Fail(WpfStrings.L("显卡模式重启切换请求失败", "GPU mode restart request failed"));

    /// <summary>
    /// With no probe, this completes at once without refreshing.
    /// </summary>
    public Task RefreshAsync() => _backend.Probe?.RefreshGpuModeAsync() ?? Task.CompletedTask;

    public bool HasPendingRestart => _backend.Probe?.HasPendingGpuRestart == true;

    public int PendingTargetMode => _backend.Probe?.PendingGpuTarget ?? -1;

    public void MarkRestartPending(int mode) => _backend.Probe?.MarkGpuRestartPending(mode);

    public void ClearRestartPending() => _backend.Probe?.ClearGpuRestartPending();

    public bool SupportsIgpuSaving => WpfBackend.IgpuSwitchSupported;

    public int IgpuSavingMode => WpfBackend.IgpuOnlySaveMode;

    public bool SupportsNucGpuMode => WpfBackend.NucGpuModeSupported(_backend.Hw);
}
