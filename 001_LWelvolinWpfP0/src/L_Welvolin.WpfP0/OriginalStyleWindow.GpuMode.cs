/*
 * Drives the window's GPU-mode, integrated-GPU power-saving, battery charge-limit, refresh-rate
 * and quick-switch controls. Clicks are routed by machine capability flags from WpfBackend and the
 * shared `_backendProbe` to one of several paths: an ACPI power-saving switch, a legacy EC MUX
 * switch, a UEFI cold write followed by a reboot, or hot switching through `_services` or the
 * probe. Power-saving paths first probe discrete-GPU occupancy, may close or wait on apps holding
 * the discrete GPU, run `GpuSwitchPipeline.RunColdTransaction` off the UI thread, and then
 * relaunch the closed apps. `ApplyIgpuVisual` is the shared point that repaints the power-saving
 * row from an `IgpuVisualSnapshot`. `_igpuSavingBusy` and `_gpuPromptOpen` carry in-progress state
 * between these handlers.
 */
using CalleVel.Gpu;
using CalleVel.Hardware;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow : Window
    {
        /// <summary>
        /// Repaints the power-saving row from a snapshot and must run on the UI thread. The row is
        /// built lazily the first time it has to be shown. If it has never been built and is
        /// hidden, nothing else is touched.
        /// </summary>
        private void ApplyIgpuVisual(IgpuVisualSnapshot snapshot)
        {
            // The row is visible only with hot swap, GPU mode 1 and no pending restart, unless the
            // QA show-all preview forces it. For example, HotSwap=true, GpuMode=1 and
            // PendingRestart=true hides the row.
            bool show = snapshot.HotSwap && snapshot.GpuMode == 1 && !snapshot.PendingRestart
                || UiQaShowAll.Enabled;
            if (show && IgpuSavingPreviewRow == null) BuildIgpuSavingRow();
            // The builder may still leave the row null, and a hidden row that was never built
            // needs no update, so both cases stop here.
            if (IgpuSavingPreviewRow == null) return;
            IgpuSavingPreviewRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (_igpuSavingLabel != null)
                _igpuSavingLabel.Text = snapshot.SwitchSupported ? "核显省电（热切）" : "静默独显";
            // SaveMode maps to the three radio buttons as 1 for off, 0 for on and 3 for auto. Any
            // other value leaves all three unchecked and shows the unknown status.
            int mode = snapshot.SaveMode;
            if (IgpuSavingOffPreview != null) IgpuSavingOffPreview.IsChecked = mode == 1;
            if (IgpuSavingOnPreview != null) IgpuSavingOnPreview.IsChecked = mode == 0;
            if (IgpuSavingAutoPreview != null) IgpuSavingAutoPreview.IsChecked = mode == 3;
            if (IgpuSavingPreviewStatus != null)
                IgpuSavingPreviewStatus.Text = _igpuSavingBusy ? WpfStrings.SwitchingEllipsis
                    : mode == 0 ? WpfStrings.IgpuSavingCurrentOn
                    : mode == 1 ? WpfStrings.IgpuSavingCurrentOff
                    : mode == 3 ? WpfStrings.IgpuSavingCurrentAuto
                    : WpfStrings.IgpuSavingCurrentUnknown;
        }

        /// <summary>
        /// Builds a fresh snapshot on a worker thread and applies it on the dispatcher. Calls that
        /// arrive while a refresh is already running are dropped, not queued.
        /// </summary>
        private void QueueIgpuVisualRefresh()
        {
            // Atomic test-and-set: only the caller that flips the flag from 0 to 1 proceeds. Every
            // other caller returns at once.
            if (Interlocked.Exchange(ref _igpuVisualRefreshBusy, 1) != 0) return;
            _ = Task.Run(() =>
            {
                IgpuVisualSnapshot? snapshot = null;
                try
                {
                    // Reads `_backendProbe` once into a local so a concurrent reassignment can't
                    // change it mid-read. No snapshot is produced while the hardware object is
                    // absent.
                    var probe = _backendProbe;
                    var hw = probe?.Hw;
                    if (hw != null)
                    {
                        snapshot = new IgpuVisualSnapshot(
                            probe?.CurrentGpuMode ?? hw.GpuMode,
                            WpfBackend.SupportsGpuHotSwap,
                            probe?.HasPendingGpuRestart == true,
                            CalleVel.AppConfig.Get("acpi_igpu_auto", 0) != 0 ? 3 : WpfBackend.IgpuOnlySaveMode,
                            WpfBackend.IgpuSwitchSupported);
                    }
                }
                catch { }
                finally
                {
                    // The flag is released before dispatching, so a refresh requested during the
                    // UI update can start a new probe.
                    Interlocked.Exchange(ref _igpuVisualRefreshBusy, 0);
                }
                // Applied only when a snapshot was actually produced. The lambda captures the
                // non-null copy.
                if (snapshot is { } value)
                    Dispatcher.BeginInvoke(() => ApplyIgpuVisual(value));
            });
        }

        /// <summary>
        /// Performs the ACPI power-saving switch and returns whether the cold transaction reported
        /// success. A mode of "no_confirm" refuses to close anything, and any other string closes
        /// discrete-GPU apps first. When occupancyAlreadyConfirmed is true the occupancy probe is
        /// skipped and treated as empty.
        /// </summary>
        private async Task<bool> TryForceIgpuSavingAsync(string mode, bool occupancyAlreadyConfirmed)
        {
            if (WpfBackend.EcChargeLegacyBlocked || WpfBackend.MachineIsGcu) return false;
            var hw = _backendProbe?.Hw;
            if (hw == null) return false;
            bool switchSupported = WpfBackend.IgpuSwitchSupported;
            if (!switchSupported) return false;
            int current = _backendProbe?.CurrentGpuMode ?? hw.GpuMode;
            // Hot swap must be supported for the current GPU mode as read from the probe. When the
            // probe has no current mode, the hardware's own mode is used instead.
            if (!BackendProbe.SupportsGpuHotSwap(current)) return false;

            bool closeAll = mode != "no_confirm";
            var occupancy = occupancyAlreadyConfirmed
                ? GpuOccupancyInfo.None
                : await Task.Run(() => GpuOccupancyProbe.EvaluateOnly(current));
            // Without permission to close apps, any running discrete-GPU app blocks the switch.
            // The config is not touched here, so the caller can roll back.
            if (!closeAll && occupancy.HasDiscreteApp)
            {
                StatusText.Text = "后台仍有独显程序，请使用“关闭并启用”；本地配置不会伪装为已切换。";
                return false;
            }
            // Locked devices, such as handle-based holds, can't be released by ending processes.
            // They block even a forced switch.
            if (closeAll && occupancy.HasLockedDiscreteDevice)
            {
                StatusText.Text = occupancy.HasDiscreteApp
                    ? "强制切换只能结束可识别进程；句柄等独显占用请先关闭程序"
                    : WpfStrings.GpuOccupiedNeedCloseApps;
                return false;
            }

            // The alternative-app dialog appears only when apps hold the discrete GPU and at least
            // one catalogued alternative is installed. Otherwise the flow goes straight on to
            // closing apps.
            if (closeAll && occupancy.HasDiscreteApp)
            {
                var alternatives = DgpuAlternativeAppCatalog.LoadInstalledNames();
                if (alternatives.Count > 0)
                {
                    var choice = AlternativeAppWindow.Ask(TryFindWindow(), alternatives);
                    if (choice == AlternativeAppAction.Cancel)
                    {
                        StatusText.Text = "已取消切换显卡模式";
                        return false;
                    }
                    if (choice == AlternativeAppAction.WaitAndRetry)
                    {
                        // Polls up to 45 times at 2-second intervals, about 90 seconds in total,
                        // until the closer reports Ready. It passes retryHandleLocks: false, so
                        // each poll is a lighter check.
                        bool ready = false;
                        for (int attempt = 0; attempt < 45; attempt++)
                        {
                            await Task.Delay(2000);
                            if ((await Task.Run(() => CloseAllDiscreteGpuApps(retryHandleLocks: false))).Ready)
                            { ready = true; break; }
                            StatusText.Text = $"请在另一款软件中完成操作，程序会自动继续强制切换…（{attempt+1}/45）";
                            RefreshQuickChips();
                        }
                        if (!ready)
                        {
                            StatusText.Text = "仍等不到独显程序结束，未执行强制切换";
                            return false;
                        }
                    }
                    else if (choice == AlternativeAppAction.LaunchAlternatives)
                    {
                        DgpuAlternativeAppCatalog.TryLaunchAll();
                        StatusText.Text = "已打开替代软件，请完成后重新选择切换";
                        return false;
                    }
                }
            }

            // The default plan, with no targets, is used when closeAll is false. It is replaced
            // below once apps have actually been closed.
            var plan = new GpuSwitchPlan(closeAll, GpuSwitchTransport.AcpiIgpu);
            try
            {
                if (closeAll)
                {
                    var closed = await Task.Run(CloseAllDiscreteGpuApps);
                    var targets = closed.Applications.ToList();
                    // The closer's result is rewrapped as occupancy info for CloseDiscreteApps,
                    // which also reports which apps to reopen. A failure stops the switch only
                    // when there were real targets, so a driver-only hold continues.
                    if (!CloseDiscreteApps(
                            new GpuOccupancyInfo(targets, closed.Drivers, closed.LockReasons, closed.InconclusiveDevices, "准备强制核显省电"),
                            out var reopen) && targets.Count > 0)
                    {
                        StatusText.Text = "仍有后台显卡进程未结束，已停止切换";
                        RefreshFromBackend();
                        return false;
                    }
                    plan = new GpuSwitchPlan(true, GpuSwitchTransport.AcpiIgpu, targets, closed.Drivers.ToList(), reopen);
                    // Registers at most one relaunch action per process ID, and an existing entry
                    // is never overwritten. Processes whose image path can't be read get no
                    // action.
                    foreach (var application in targets)
                    {
                        if (TerminatedProcessActions.ContainsKey(application.ProcessId)) continue;
                        string path = await Task.Run(() => ReadProcessImagePath(application));
                        if (!string.IsNullOrWhiteSpace(path))
                            TerminatedProcessActions[application.ProcessId] = () => { try { Process.Start(path); } catch { } };
                    }
                    // With no apps closed but drivers still held, the status says a driver hold is
                    // being released. Otherwise it says the closed apps are being switched away
                    // from.
                    StatusText.Text = targets.Count == 0 && closed.Drivers.Count > 0
                        ? "已结束灰色独显程序，正在释放驱动占用"
                        : "已结束独显程序，正在链式切换显卡";
                    RefreshQuickChips();
                }
                else
                {
                    StatusText.Text = "无残留独显程序，直接链式切换显卡…";
                }

                // The cold transaction runs on a worker thread so the UI stays responsive. Its
                // result carries Ok, Restarted and Blockers.
                var result = await Task.Run(() => GpuSwitchPipeline.RunColdTransaction(plan));
                // The relaunch watchdog runs only when the plan asked for restarts and the
                // pipeline restarted at least one app. The foreground window is captured now so it
                // can be brought back afterwards.
                if (plan.RestartApplications && result.Restarted > 0)
                {
                    IntPtr expectedForeground = GetForegroundWindow();
                    _ = Task.Run(() =>
                    {
                        // For about 8 seconds, one pass every 500 ms (roughly 16 passes), it
                        // starts any closed app that has a readable executable path and is not
                        // running. After each pass it restores the saved foreground window.
                        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
                        while (DateTime.UtcNow < deadline)
                        {
                            try { Thread.Sleep(500); } catch { return; }
                            foreach (var application in plan.ClosedApplications)
                            {
                                if (string.IsNullOrWhiteSpace(application.ExecutablePath) || !File.Exists(application.ExecutablePath))
                                    continue;
                                if (ProcessIsRunning(application.FileName, application.ExecutablePath))
                                    continue;
                                try { Process.Start(application.ExecutablePath); } catch { }
                            }
                            DesktopShell.RestoreForeground(expectedForeground);
                        }
                    });
                }
                // A pending GPU restart is cleared only after a forced (closeAll) ACPI switch that
                // completed without exception.
                bool wasPending = _backendProbe?.HasPendingGpuRestart == true;
                if (closeAll && wasPending)
                    _backendProbe?.ClearGpuRestartPending();
                RefreshFromBackend();
                // The snapshot is rebuilt straight after RefreshFromBackend so the row reflects
                // the post-switch mode and pending flag without waiting for a queued refresh.
                ApplyIgpuVisual(new IgpuVisualSnapshot(
                    _backendProbe?.CurrentGpuMode ?? hw.GpuMode,
                    WpfBackend.SupportsGpuHotSwap,
                    _backendProbe?.HasPendingGpuRestart == true,
                    CalleVel.AppConfig.Get("acpi_igpu_auto", 0) != 0 ? 3 : WpfBackend.IgpuOnlySaveMode,
                    WpfBackend.IgpuSwitchSupported));
                StatusText.Text = result.Ok
                    ? $"显卡模式切换完成（结束 {plan.ClosedApplications.Count()} 个、启动 {result.Restarted} 个）"
                    : "显卡模式切换未完成，请检查独显占用";
                // Remaining blockers are only logged. They don't change the return value, which
                // follows result.Ok.
                if (result.Blockers.Count > 0)
                    Logger.WriteLine("[igpu-saving] 强制执行剩余阻断: " + string.Join(", ", result.Blockers));
                return result.Ok;
            }
            catch (Exception ex)
            {
                // Exception type chooses the message: InvalidOperationException shows the
                // beta-unsupported text, and anything else shows the firmware-unsupported text.
                // Both return false.
                StatusText.Text = ex is InvalidOperationException
                    ? WpfStrings.EcBatteryUnsupportedBeta
                    : WpfStrings.EcBatteryUnsupportedFirmware;
                return false;
            }
        }

        /// <summary>
        /// Returns the main module path of a still-open process. It returns null when the process
        /// can't be opened or its module can't be read, and callers treat null as "no relaunch".
        /// </summary>
        private static string ReadProcessImagePath(DgpuApplication application)
        {
            try
            {
                using var process = Process.GetProcessById(application.ProcessId);
                return process.MainModule?.FileName;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the ACPI power-saving preference to config, shows it optimistically, then runs
        /// the forced switch. If the switch fails, the previous auto flag and pending-restart state
        /// are restored so the UI doesn't claim a switch that didn't happen.
        /// </summary>
        private async Task SwitchAcpiIgpuSavingAsync(string mode)
        {
            if (WpfBackend.EcChargeLegacyBlocked || WpfBackend.MachineIsGcu || WpfBackend.MachineIsUmi) return;
            // Negative parse results mean an unrecognised mode string, and nothing is changed.
            int valueToApply = WpfBackend.ParseIgpuOnlySaveMode(mode);
            if (valueToApply < 0) return;

            // Both "on" (0) and auto enable power saving. Every other valid value is treated as
            // disabling it.
            bool enabled = valueToApply == 0 || valueToApply == BackendProbe.IgpuOnlySaveModeAuto;
            // These are captured before any change and are the rollback values used when the
            // switch fails.
            bool wasPending = _backendProbe?.HasPendingGpuRestart == true;
            int previousAuto = CalleVel.AppConfig.Get("acpi_igpu_auto", 0);
            if (enabled)
            {
                // The guard may refuse enabling and supply the reason. In that case config stays
                // untouched.
                if (!IgpuOnlyModeGuard.TryRequestEnable(out string blockReason))
                {
                    StatusText.Text = blockReason;
                    RefreshFromBackend();
                    return;
                }
                // The auto flag is 1 only for the auto mode. For example, mode 0 stores 0 while
                // still enabling power saving.
                CalleVel.AppConfig.Set("acpi_igpu_auto",
                    valueToApply == BackendProbe.IgpuOnlySaveModeAuto ? 1 : 0);
            }
            else
            {
                CalleVel.AppConfig.Set("acpi_igpu_auto", 0);
            }
            // Flushed before the switch so the snapshot below and any concurrent refresh read the
            // new setting.
            CalleVel.AppConfig.Flush();
            // This optimistic snapshot forces PendingRestart to false. It falls back to the
            // GcuModeAuto GPU mode when the probe is missing.
            ApplyIgpuVisual(new IgpuVisualSnapshot(
                _backendProbe?.CurrentGpuMode ?? BackendProbe.GcuModeAuto,
                WpfBackend.SupportsGpuHotSwap,
                false,
                CalleVel.AppConfig.Get("acpi_igpu_auto", 0) != 0 ? 3 : WpfBackend.IgpuOnlySaveMode,
                WpfBackend.IgpuSwitchSupported));
            StatusText.Text = enabled ? WpfStrings.IgpuSavingSwitching : WpfStrings.IgpuOnlyModeDisabled;
            if (!enabled) IgpuOnlyModeGuard.MarkExited();

            // In QA preview mode only the UI changes. No hardware switch is attempted.
            if (UiQaShowAll.Enabled)
            {
                StatusText.Text = enabled ? "页面预览：核显省电已开启" : "页面预览：核显省电已关闭";
                return;
            }

            // Disabling passes "off", which counts as closeAll because it isn't "no_confirm".
            // Enabling passes the user's mode through unchanged.
            bool ok = await TryForceIgpuSavingAsync(enabled ? mode : "off", occupancyAlreadyConfirmed: false);
            if (ok)
                StatusText.Text = enabled ? $"{WpfStrings.IgpuSavingSwitching} 已完成" : WpfStrings.IgpuSavingSwitching;
            if (!ok)
            {
                // Rollback restores the auto flag captured before the change. It re-marks the
                // restart pending as the integrated-GPU mode when one existed before.
                CalleVel.AppConfig.Set("acpi_igpu_auto", previousAuto);
                CalleVel.AppConfig.Flush();
                if (wasPending) _backendProbe?.MarkGpuRestartPending(BackendProbe.GcuModeIgpu);
                ApplyIgpuVisual(new IgpuVisualSnapshot(
                    _backendProbe?.CurrentGpuMode ?? BackendProbe.GcuModeAuto,
                    WpfBackend.SupportsGpuHotSwap,
                    wasPending,
                    CalleVel.AppConfig.Get("acpi_igpu_auto", 0) != 0 ? 3 : WpfBackend.IgpuOnlySaveMode,
                    WpfBackend.IgpuSwitchSupported));
                // The failure text replaces the plain "switching" status only. A more specific
                // message set by the forced switch is kept.
                if (StatusText.Text == WpfStrings.IgpuSavingSwitching)
                    StatusText.Text = WpfStrings.IgpuSavingSwitchFailed;
                // The arm panel is collapsed only when the guard reports no active mode.
                if (!IgpuOnlyModeGuard.HasActiveMode) IgpuOnlySaveArmPanel(false);
            }
            RefreshFromBackend();
        }

        /// <summary>
        /// Entry point for the power-saving radio buttons. Nothing runs until the visual warning
        /// has been confirmed. It then chooses the ACPI path, the Umi cold-switch path, or the
        /// legacy EC MUX path below.
        /// </summary>
        private async Task SwitchIgpuSavingAsync(string mode)
        {
            if (!IgpuSavingVisualConfirmed)
            {
                // The status is only written when it differs, so repeated clicks don't reassign
                // the same warning.
                if (StatusText.Text != WpfStrings.IgpuSavingVisualWarning)
                    StatusText.Text = WpfStrings.IgpuSavingVisualWarning;
                return;
            }
            if (WpfBackend.IgpuSwitchUsesAcpi)
            {
                await SwitchAcpiIgpuSavingAsync(mode);
                return;
            }
            if (WpfBackend.MachineIsUmi)
            {
                // The busy flag makes the row show "switching" while the Umi cold switch waits for
                // the restart dialog.
                _igpuSavingBusy = true;
                ApplyIgpuVisual(new IgpuVisualSnapshot(
                    _backendProbe?.CurrentGpuMode ?? BackendProbe.GcuModeIgpu,
                    WpfBackend.SupportsGpuHotSwap,
                    _backendProbe?.HasPendingGpuRestart == true,
                    _backendProbe?.IgpuSaveMode ?? WpfBackend.IgpuOnlySaveMode,
                    WpfBackend.IgpuSwitchSupported));

                await SwitchUmiGpuColdAsync(BackendProbe.GcuModeIgpu, GpuEcoButton);
                return;
            }
            if (_backendProbe == null) return;
            if (!WpfBackend.SupportsGpuHotSwap)
            {
                StatusText.Text = WpfStrings.IgpuSavingUnsupported;
                RefreshFromBackend();
                return;
            }
            if (WpfBackend.EcChargeLegacyBlocked)
            {
                StatusText.Text = WpfStrings.EcBatteryUnsupportedFirmware;
                RefreshFromBackend();
                return;
            }
            // As on the ACPI path, only the literal "no_confirm" skips closing discrete-GPU apps.
            bool closeAll = mode != "no_confirm";

            // From here every early return clears `_igpuSavingBusy` before leaving, so the row
            // doesn't stay stuck on "switching".
            _igpuSavingBusy = true;
            ApplyIgpuVisual(new IgpuVisualSnapshot(
                _backendProbe?.CurrentGpuMode ?? BackendProbe.GcuModeAuto,
                WpfBackend.SupportsGpuHotSwap,
                _backendProbe?.HasPendingGpuRestart == true,
                _backendProbe?.IgpuSaveMode ?? WpfBackend.IgpuOnlySaveMode,
                WpfBackend.IgpuSwitchSupported));

            // Occupancy is evaluated against GcuModeAuto, not the current mode as the ACPI path
            // does.
            var occupancy = await Task.Run(() => GpuOccupancyProbe.EvaluateOnly(BackendProbe.GcuModeAuto));
            if (!closeAll && occupancy.HasDiscreteApp)
            {
                _igpuSavingBusy = false;
                StatusText.Text = "后台仍有独显程序，请使用“关闭并启用”；本地配置不会伪装为已切换。";
                return;
            }
            if (closeAll && occupancy.HasLockedDiscreteDevice)
            {
                _igpuSavingBusy = false;
                StatusText.Text = occupancy.HasDiscreteApp
                    ? "强制切换只能结束可识别进程；句柄等独显占用请先关闭程序"
                    : WpfStrings.GpuOccupiedNeedCloseApps;
                return;
            }
            if (closeAll && occupancy.HasDiscreteApp)
            {
                var installedAlternatives = DgpuAlternativeAppCatalog.LoadInstalledNames();
                if (installedAlternatives.Count > 0)
                {
                    var choice = AlternativeAppWindow.Ask(TryFindWindow(), installedAlternatives);
                    if (choice == AlternativeAppAction.Cancel)
                    {
                        _igpuSavingBusy = false;
                        StatusText.Text = "已取消切换显卡模式";
                        RefreshFromBackend();
                        return;
                    }
                    if (choice == AlternativeAppAction.WaitAndRetry)
                    {
                        bool ready = false;
                        // Same 45 by 2-second polling as the ACPI path, about 90 seconds at most,
                        // before giving up.
                        for (int attempt = 0; attempt < 45; attempt++)
                        {
                            await Task.Delay(2000);
                            var recheck = await Task.Run(() => CloseAllDiscreteGpuApps(retryHandleLocks: false));
                            if (recheck.Ready) { ready = true; break; }
                            StatusText.Text = $"请在另一款软件中完成操作，程序会自动继续切换…（{attempt + 1}/45）";
                            RefreshQuickChips();
                        }
                        if (!ready)
                        {
                            _igpuSavingBusy = false;
                            StatusText.Text = "仍等不到独显程序结束，未执行切换";
                            RefreshFromBackend();
                            return;
                        }
                    }
                    else if (choice == AlternativeAppAction.LaunchAlternatives)
                    {
                        DgpuAlternativeAppCatalog.TryLaunchAll();
                        _igpuSavingBusy = false;
                        StatusText.Text = "已打开替代软件，请完成后重新选择切换";
                        RefreshFromBackend();
                        return;
                    }
                }
            }

            // Legacy plans use the EC MUX transport. They are rebuilt with real targets, drivers
            // and reopen data once apps are closed.
            var plan = new GpuSwitchPlan(closeAll, GpuSwitchTransport.LegacyEcMux);
            if (closeAll)
            {
                var closed = await Task.Run(CloseAllDiscreteGpuApps);
                var targets = closed.Applications.ToList();
                // As on the ACPI path, a failed close aborts only when there were application
                // targets.
                if (!CloseDiscreteApps(
                        new GpuOccupancyInfo(targets, closed.Drivers, closed.LockReasons, closed.InconclusiveDevices, "准备切换传统 MUX 核显省电"),
                        out var reopen) && targets.Count > 0)
                {
                    _igpuSavingBusy = false;
                    StatusText.Text = "仍有后台显卡进程未结束，已停止切换";
                    RefreshFromBackend();
                    return;
                }
                plan = new GpuSwitchPlan(true, GpuSwitchTransport.LegacyEcMux, targets, closed.Drivers.ToList(), reopen);
                // One relaunch action per process ID, skipping IDs that already have one.
                foreach (var application in targets)
                {
                    if (TerminatedProcessActions.ContainsKey(application.ProcessId)) continue;
                    string path = await Task.Run(() => ReadProcessImagePath(application));
                    if (!string.IsNullOrWhiteSpace(path))
                        TerminatedProcessActions[application.ProcessId] = () => { try { Process.Start(path); } catch { } };
                }
                StatusText.Text = targets.Count == 0 && closed.Drivers.Count > 0
                    ? "已结束灰色独显程序，正在释放驱动占用"
                    : "已结束独显程序，正在链式切换显卡";
                RefreshQuickChips();
            }
            else
            {
                StatusText.Text = "正在链式切换显卡…";
            }

            // The foreground window is captured before the transaction, so the watchdog restores
            // the window that was active when switching began.
            var expectedForeground = GetForegroundWindow();
            var result = await Task.Run(() => GpuSwitchPipeline.RunColdTransaction(plan));
            // This watchdog starts after every legacy transaction, whatever the result. With no
            // closed applications it only restores the foreground window every 500 ms for 8
            // seconds.
            _ = Task.Run(() =>
            {
                var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
                while (DateTime.UtcNow < deadline)
                {
                    try { Thread.Sleep(500); } catch { return; }
                    foreach (var application in plan.ClosedApplications)
                    {
                        if (string.IsNullOrWhiteSpace(application.ExecutablePath) || !File.Exists(application.ExecutablePath))
                            continue;
                        if (ProcessIsRunning(application.FileName, application.ExecutablePath))
                            continue;
                        try { Process.Start(application.ExecutablePath); } catch { }
                    }
                    DesktopShell.RestoreForeground(expectedForeground);
                }
            });
            RefreshFromBackend();
            // The busy flag is cleared only after RefreshFromBackend, so the snapshot below
            // reflects final backend state rather than "switching".
            _igpuSavingBusy = false;
            ApplyIgpuVisual(new IgpuVisualSnapshot(
                _backendProbe?.CurrentGpuMode ?? BackendProbe.GcuModeAuto,
                WpfBackend.SupportsGpuHotSwap,
                _backendProbe?.HasPendingGpuRestart == true,
                _backendProbe?.IgpuSaveMode ?? WpfBackend.IgpuOnlySaveMode,
                WpfBackend.IgpuSwitchSupported));
            StatusText.Text = result.Ok
                ? (closeAll ? $"显卡模式切换完成（结束 {plan.ClosedApplications.Count()} 个独显程序、启动 {result.Restarted} 个）" : "显卡模式切换完成")
                : "显卡模式切换未完成，请检查独显占用";
        }

        /// <summary>
        /// Handles the GPU mode segment buttons, whose Tag must hold an integer mode. The route is
        /// chosen by machine flags: a UEFI or EC cold switch, an Obtaza switch, a restart request
        /// after a prompt, or a hot switch through `_services` or the probe.
        /// </summary>
        private async void GpuMode_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string raw ||
                _backendProbe == null) return;
            int mode = int.Parse(raw);

            // The EC-local route applies only when hardware is present and the machine is neither
            // Obtaza nor in the NUC/Umi family.
            bool ecLocalRoute = IsEcLocalRoute && _backendProbe.Hw != null &&
                !WpfBackend.MachineIsObtaza && !WpfBackend.MachineIsNucUmiFamily;
            bool muxRoute = !WpfBackend.MachineGcuConnected && WpfBackend.UefiMuxVariablePresent;
            // The occupancy check is skipped for the EC-local and MUX routes, because those switch
            // on reboot. Otherwise `_services` decides when present, and the probe decides when
            // not.
            bool blockedByDiscreteApps = !ecLocalRoute && !muxRoute &&
                !(_services?.Gpu.CanSwitch(mode) ?? _backendProbe.CanSwitchGpuMode(mode));
            if (blockedByDiscreteApps)
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_37;
                RefreshFromBackend();
                return;
            }

            string modeName = ((ContentControl)btn).Content?.ToString() ?? WpfStrings.ModeNamePrefix + mode;
            // Clicking the already-active mode clears any pending restart and reports the current
            // mode instead of switching.
            if ((_services?.Gpu.CurrentMode ?? _backendProbe.CurrentGpuMode) == mode)
            {
                if (_services != null) _services.Gpu.ClearRestartPending();
                else _backendProbe.ClearGpuRestartPending();
                StatusText.Text = WpfStrings.CurrentPrefix + modeName;
                RefreshFromBackend();
                return;
            }
            // Umi machines and the EC-local and MUX routes all use the UEFI cold write, followed
            // by a restart prompt.
            if (WpfBackend.MachineIsUmi || ecLocalRoute || muxRoute)
            {
                await SwitchUmiGpuColdAsync(mode, btn);
                return;
            }
            if (_backendProbe.IsObtaza)
            {
                // Mode 0 is rejected on Obtaza machines before any switch is attempted.
                if (mode == 0)
                {
                    StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_38;
                    RefreshFromBackend();
                    return;
                }
                if ((_services?.Gpu.CurrentMode ?? _backendProbe.CurrentGpuMode) == mode)
                {
                    if (_services != null) _services.Gpu.ClearRestartPending();
                    else _backendProbe.ClearGpuRestartPending();
                    RefreshFromBackend();
                    return;
                }
                // Both branches set restartNeeded through the out parameter. A successful switch
                // always marks a restart pending, and restartNeeded only chooses the message.
                bool switched = _services == null
                    ? _backendProbe.SwitchGpuModeObtaza(mode, out bool restartNeeded)
                    : _services.Gpu.SwitchOnObtaza(mode, out restartNeeded).Ok;
                if (switched)
                {
                    if (_services != null) _services.Gpu.MarkRestartPending(mode);
                    else _backendProbe.MarkGpuRestartPending(mode);
                    StatusText.Text = restartNeeded ? WpfStrings.GpuTargetModeRestart : WpfStrings.GpuSwitchUnconfirmed;
                }
                else
                {
                    StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_39;
                }
                RefreshFromBackend();
                return;
            }
            if (!_backendProbe.IsObtaza)
            {
                _gpuPromptOpen = true;
                foreach (var old in new[] { GpuEcoButton, GpuHybridButton, GpuDirectButton })
                    old.IsChecked = old == btn;
                HighlightSegment(btn);
                // The prompt is modal. `_gpuPromptOpen` is set around it and reset in finally even
                // if ShowDialog throws.
                GpuRestartPromptWindow dialog = new GpuRestartPromptWindow(modeName) { Owner = this };
                try
                {
                    dialog.ShowDialog();
                }
                finally { _gpuPromptOpen = false; }
                if (dialog.Result == GpuPromptResult.Cancel)
                {
                    RefreshFromBackend();
                    return;
                }
                // Only SwitchAndRestart requests a restart-based switch. Any other non-cancel
                // result falls through to the hot switch below.
                if (dialog.Result == GpuPromptResult.SwitchAndRestart)
                {
                    bool ok2 = _services != null
                        ? (await DashboardCommands.RequestGpuRestartAsync(mode)).Ok
                        : await _backendProbe.RequestGpuModeRestartAsync(mode);
                    if (ok2)
                    {
                        if (_services != null) _services.Gpu.MarkRestartPending(mode);
                        else _backendProbe.MarkGpuRestartPending(mode);
                        StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_40;
                        UpdateGpuButtons(mode, pending: true);
                        // 目标档已记下，下次开机兑现：立即重启（同 UEFI 冷切换）
                        try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /f /t 5") { CreateNoWindow = true, UseShellExecute = false }); }
                        catch (Exception ex) { StatusText.Text = WpfStrings.L("目标显卡模式已记下，但重启失败：", "Target GPU mode saved, but restart failed: ") + ex.Message; }
                    }
                    else
                    {
                        StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_41;
                    }
                    RefreshFromBackend();
                    return;
                }
            }
            foreach (var old in new[] { GpuEcoButton, GpuHybridButton, GpuDirectButton })
                old.IsChecked = old == btn;
            HighlightSegment(btn);

            // A hot switch followed by a mode refresh. Success for mode 1 clears any pending
            // restart, while success for any other mode marks a restart pending for that mode.
            bool ok = _services != null
                ? (await DashboardCommands.SetGpuModeAsync(mode)).Ok
                : await _backendProbe.SwitchGpuModeAsync(mode);
            if (_services != null)
                await _services.Gpu.RefreshAsync();
            else
                await _backendProbe.RefreshGpuModeAsync();
            _ = _backendProbe.CurrentGpuMode;
            if (ok && mode != 1)
            {
                if (_services != null) _services.Gpu.MarkRestartPending(mode);
                else _backendProbe.MarkGpuRestartPending(mode);
                UpdateGpuButtons(mode, pending: true);
            }
            else if (ok)
            {
                if (_services != null) _services.Gpu.ClearRestartPending();
                else _backendProbe.ClearGpuRestartPending();
            }
            StatusText.Text = ok
                ? WpfStrings.GpuModeSentRestart
                : WpfStrings.GpuModeFailed;
            RefreshFromBackend();
        }

        /// <summary>
        /// Writes the target GPU mode to UEFI for the next boot after a confirmation dialog, and
        /// reboots if the user asks. Modes outside 0 to 2 are ignored.
        /// </summary>
        private async Task SwitchUmiGpuColdAsync(int mode, ToggleButton button)
        {
            if (_backendProbe == null || mode < 0 || mode > 2) return;
            // Mode 0 needs an explicit true from CanOfferIgpuOnlyIfKnown. Both null (unknown) and
            // false reject it.
            if (mode == 0 && WpfBackend.CanOfferIgpuOnlyIfKnown != true)
            {
                StatusText.Text = "本机不支持纯核显模式";
                RefreshFromBackend();
                return;
            }

            string modeName = ((ContentControl)button).Content?.ToString() ?? WpfStrings.ModeNamePrefix + mode;
            _gpuPromptOpen = true;
            // The chosen button is checked before the dialog opens. Cancel relies on
            // RefreshFromBackend to restore the real state.
            foreach (var old in new[] { GpuEcoButton, GpuHybridButton, GpuDirectButton })
                old.IsChecked = old == button;
            HighlightSegment(button);
            GpuRestartPromptWindow dialog = new GpuRestartPromptWindow(modeName) { Owner = this };
            try
            {
                dialog.ShowDialog();
            }
            finally { _gpuPromptOpen = false; }
            if (dialog.Result == GpuPromptResult.Cancel)
            {
                RefreshFromBackend();
                return;
            }

            // The UEFI write happens only after a non-cancel result. Its detail text is logged and
            // shown to the user either way.
            bool ok2 = WpfBackend.UefiWriteColdMode(mode, out string detail2);
            Logger.WriteLine($"[gpu-mux] 冷切换模式={mode} " + (ok2 ? "OK" : "FAIL") + "：" + detail2);
            if (!ok2)
            {
                StatusText.Text = WpfStrings.L("UEFI 显卡模式写入失败：", "Failed to write UEFI GPU mode: ") + detail2;
                RefreshFromBackend();
                return;
            }
            // A successful write marks the restart pending and shows the button as pending,
            // whether or not the user chose an immediate restart.
            if (_services != null) _services.Gpu.MarkRestartPending(mode);
            else _backendProbe.MarkGpuRestartPending(mode);
            UpdateGpuButtons(mode, pending: true);

            if (dialog.Result == GpuPromptResult.SwitchAndRestart)
            {
                StatusText.Text = WpfStrings.L("已写入 NVRAM，即将重启切换显卡模式", "NVRAM written; restarting to switch GPU mode");
                try { Process.Start(new ProcessStartInfo("shutdown.exe", "/r /f /t 5") { CreateNoWindow = true, UseShellExecute = false }); }
                catch (Exception ex) { StatusText.Text = WpfStrings.L("NVRAM 已写入，但重启失败：", "NVRAM written, but restart failed: ") + ex.Message; }
            }
            else
            {
                StatusText.Text = WpfStrings.L("已写入 NVRAM，重启后切换显卡模式：", "NVRAM written; GPU mode will switch after restart: ") + detail2;
            }
            RefreshFromBackend();
        }

        /// <summary>
        /// Applies one of three battery modes from the segment buttons. It checks routes in order:
        /// stepped levels, Obtaza with services, Xingyao, the slider toggle, EC/GCU local, then the
        /// legacy call. Only the first matching route runs. Mode 0 maps to 100%, 1 to 80% and 2 to
        /// 60%, and any other value falls back to 80%.
        /// </summary>
        private async void BatteryMode_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string raw ||
                _backendProbe == null) return;
            // All sibling toggles in the button's panel are unchecked except the clicked one. The
            // parent is assumed to be a Panel.
            foreach (var child in ((Panel)btn.Parent).Children)
            {
                if (child is ToggleButton t) t.IsChecked = t == btn;
            }
            HighlightSegment(btn);

            int mode = int.Parse(raw);
            LockBatteryMode(mode, "按钮");
            int percentForMode = mode switch { 0 => 100, 1 => 80, 2 => 60, _ => 80 };
            var hwForRoute = _backendProbe.Hw;
            bool obtaza = hwForRoute?.UsesObtaza == true;
            // The GCU route needs a GCU connection and excludes both Obtaza and Xingyao machines.
            bool modeGcu = !obtaza && hwForRoute?.IsGcuConnected == true && !IsXingyaoPlatform;
            bool ecLocalRoute = !obtaza && hwForRoute?.IsGcuConnected != true
                && hwForRoute?.IsNucUmiFamily != true && !IsXingyaoPlatform;

            if (ChargeLimitUsesSteppedLevels)
            {
                // A user gesture has to be captured before the stepped limit is applied. If either
                // step fails, the mode is reported as failed.
                if (CalleVel.Battery.BatteryControl.CaptureChargeLimitGesture() &&
                    CalleVel.Battery.BatteryControl.ApplyChargeLimitFromUserGesture(percentForMode))
                {
                    PlCustomService.ClearActive();
                    ApplyBatteryModeHighlight(mode);
                    StatusText.Text = mode switch
                    {
                        1 => "平衡模式：充电 80%",
                        2 => "健康模式：充电 60%",
                        _ => "长效模式：不限制充电"
                    };
                }
                else
                {
                    StatusText.Text = WpfStrings.BatteryModeFailed;
                    RefreshFromBackend();
                }
                return;
            }

            if (obtaza && _services != null)
            {
                bool enable = mode != 0;
                // The limit pair for mode 1 is 75 to 80, for mode 2 it is 55 to 60, and mode 0
                // disables the limit as 0 to 100. Only an enabled limit is saved for restore.
                // Disabling saves false with zeros.
                int low = mode switch { 1 => 75, 2 => 55, _ => 0 };
                int high = mode switch { 1 => 80, 2 => 60, _ => 100 };
                SetBatteryLimitTexts(low, high, enable);
                var result = await Task.Run(() => enable
                    ? DashboardCommands.EnableChargeLimitRaw(low, high)
                    : DashboardCommands.DisableChargeLimitRaw());
                if (result.Ok)
                {
                    if (enable) WpfBackend.SaveBatteryLimitRestore(enable, low, high);
                    else WpfBackend.SaveBatteryLimitRestore(false, 0, 0);
                    ApplyBatteryModeHighlight(mode);
                    StatusText.Text = mode switch
                    {
                        1 => "平衡模式：充电 80%",
                        2 => "工作站模式：充电 60%",
                        _ => "长效模式：不限制充电"
                    };
                }
                else
                {
                    StatusText.Text = WpfStrings.BatteryModeFailed + " " + result.Detail;
                    RefreshFromBackend();
                }
                return;
            }

            if (IsXingyaoPlatform)
            {
                bool enable = mode != 0;
                int low = mode switch { 1 => 75, 2 => 55, _ => 0 };
                int high = mode switch { 1 => 80, 2 => 60, _ => 100 };
                // The PMC call runs on a worker thread and returns both the result and the output
                // text. The output is shown and logged on success and on failure.
                var xingyaoRun = await Task.Run(() =>
                {
                    string output;
                    bool applied = enable
                        ? WpfBackend.XingyaoApplyChargeLimit(true, low, high, out output)
                        : WpfBackend.XingyaoRestoreChargeLimit(out output);
                    return (applied, output);
                });
                bool xingyaoOk = xingyaoRun.applied;
                string detail = xingyaoRun.output;
                if (xingyaoOk)
                {
                    _xingyaoChargeLoaded = true;
                    _syncingBatteryLimit = true;
                    // The sync flag is held only while the three controls are written and is
                    // cleared in finally, even if a setter throws.
                    try
                    {
                        XingyaoChargeEnable.IsChecked = enable;
                        XingyaoChargeLowBox.Text = low.ToString();
                        XingyaoChargeHighBox.Text = high.ToString();
                    }
                    finally { _syncingBatteryLimit = false; }

                    XingyaoChargeStatus.Text = detail;
                    ApplyBatteryModeHighlight(mode);
                    StatusText.Text = mode switch
                    {
                        1 => "平衡模式：充电 80%",
                        2 => "工作站模式：充电 60%",
                        _ => "长效模式：不限制充电"
                    };
                }
                else
                {
                    XingyaoChargeStatus.Text = detail;
                    StatusText.Text = WpfStrings.BatteryModeFailed + " " + detail;
                    RefreshFromBackend();
                }
                Logger.WriteError("[xingyao-pmc2] " + detail);
                return;
            }

            // With the slider toggle on, the mode's percentage goes through the NUC EC call or the
            // gesture-based limit. The slider is then updated under the sync flag.
            if (ChargeSliderToggle.IsChecked == true)
            {
                bool userLimitOk;
                if (WpfBackend.MachineIsNucUmiFamily)
                {
                    userLimitOk = WpfBackend.NucSetBatteryPercent(percentForMode, out string nucDetail);
                    Logger.WriteLine($"[nuc-battery] 三档→EC 0x07B9 {(userLimitOk ? "OK" : "FAIL")}：{nucDetail}");
                }
                else
                {
                    userLimitOk = CalleVel.Battery.BatteryControl.CaptureChargeLimitGesture() &&
                                  CalleVel.Battery.BatteryControl.ApplyChargeLimitFromUserGesture(percentForMode);
                }
                if (userLimitOk)
                {
                    _syncingBatteryLimit = true;
                    // For mode 2 the slider is set to 60. The 40 to 100 clamp never alters the
                    // 100, 80 or 60 values produced above.
                    BatteryLimitSlider.Value = Math.Clamp(percentForMode, 40, 100);
                    _syncingBatteryLimit = false;
                    if (modeGcu)
                        CalleVel.Battery.BatteryControl.SetSelectedModePercent(percentForMode);
                    ApplyBatteryModeHighlight(mode);
                    StatusText.Text = WpfStrings.BatteryModeSent;
                }
                else
                {
                    StatusText.Text = WpfStrings.BatteryModeFailed;
                    RefreshFromBackend();
                }
                Logger.WriteLine($"[charge-route] 无极限充=ON ⇒ mode={mode} 走 EC 路 ok={userLimitOk}");
                return;
            }

            // The EC override path needs a GCU or EC-local route and excludes Obtaza, NUC/Umi,
            // Xingyao and legacy-blocked machines.
            bool gcuLocalCharge = modeGcu || ecLocalRoute || IsEcLocalRoute;
            if (gcuLocalCharge && !obtaza && hwForRoute?.IsNucUmiFamily != true && !IsXingyaoPlatform && !WpfBackend.EcChargeLegacyBlocked)
            {
                var gcuRun = await Task.Run(() =>
                {
                    bool applied = WpfBackend.EcSetChargeLimitOverride(percentForMode, out string detail);
                    return (applied, detail);
                });
                bool gcuOk = gcuRun.applied;
                string gcuDetail = gcuRun.detail;
                if (gcuOk)
                {
                    CalleVel.Battery.BatteryControl.SetSelectedModePercent(percentForMode);
                    ApplyBatteryModeHighlight(mode);
                    // After the override succeeds, the backend is aligned to the mode and a watch
                    // is started that reasserts the EC mode bits for this percentage. An alignment
                    // failure only adds a note to the status.
                    int reassertMode = WpfBackend.EcChargeModeBits(percentForMode);
                    var gcuAlign = await WpfBackend.AlignBackendBatteryProtectionAsync(mode);
                    WpfBackend.StartChargeModeWatch(reassertMode);
                    string gcuModeLabel = mode switch { 1 => "平衡模式：充电 80%", 2 => "工作站模式：充电 60%", _ => "长效模式：不限制充电" };
                    StatusText.Text = gcuAlign == WpfBackend.BatteryAlignResult.Failed
                        ? gcuModeLabel + "（后端未确认该档）"
                        : gcuModeLabel;
                }
                else
                {
                    StatusText.Text = WpfStrings.BatteryModeFailed + " " + gcuDetail;
                    RefreshFromBackend();
                }
                Logger.WriteError($"[battery-gcu] mode={mode} {gcuDetail}");
                return;
            }

            // Fallback route: GCU machines always call the probe directly. Other machines use
            // `_services` when present, otherwise the probe.
            bool ok = modeGcu
                ? await _backendProbe.SetBatteryModeAsync(mode)
                : _services != null
                    ? (await DashboardCommands.SetBatteryModeAsync(mode)).Ok
                    : await _backendProbe.SetBatteryModeAsync(mode);

            if (ok && modeGcu)
            {
                CalleVel.Battery.BatteryControl.SetSelectedModePercent(percentForMode);
            }

            StatusText.Text = ok
                ? WpfStrings.BatteryModeSent
                : WpfStrings.BatteryModeFailed;
            Logger.WriteLine($"[charge-route] 无极限充=OFF ⇒ mode={mode} 走传统/GCU 路 ok={ok}");
            // The UI is only resynced from the backend on failure. On success the optimistic
            // highlight stays.
            if (!ok) RefreshFromBackend();
        }

        /// <summary>
        /// Tag holds the refresh rate as an integer. The mini buttons and the highlight are updated
        /// before the rate is applied.
        /// </summary>
        private void RefreshRate_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string raw ||
                _backendProbe == null) return;
            int rate = int.Parse(raw);
            SelectMiniRefreshButton(rate);
            HighlightSegment(btn);
            WideSetRefresh(rate);
        }

        /// <summary>
        /// Sets auto refresh through `_services`, or directly through ScreenControl. Any exception
        /// on the direct path counts as a failure.
        /// </summary>
        private async void AutoRefresh_Click(object? sender, RoutedEventArgs e)
        {
            bool on = AutoRefreshSwitch.IsChecked == true;
            bool okCtrl;
            if (_services != null)
            {
                okCtrl = (await DashboardCommands.SetAutoRefreshAsync(on)).Ok;
            }
            else
            {
                try
                {
                    CalleVel.Display.ScreenControl.SetAutoRefresh(on ? 1 : 0);
                    okCtrl = CalleVel.Display.ScreenControl.AutoScreen();
                }
                catch (Exception ex) { okCtrl = false; Logger.WriteLine("[auto-refresh] Windows 路径失败：" + ex.Message); }
            }
            // The preference is saved and flushed even when the control call failed.
            CalleVel.AppConfig.Set("screen_auto", on ? 1 : 0);
            CalleVel.AppConfig.Flush();
            SyncRefreshRateState();
            StatusText.Text = okCtrl
                ? WpfStrings.DisplayAutoRefreshSent
                : WpfStrings.DisplayAutoRefreshFailed;
        }

        /// <summary>
        /// The tile's checked state becomes the requested state. For "micmute" it is inverted
        /// before being sent.
        /// </summary>
        private async void QuickTile_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not ToggleButton btn || btn.Tag is not string key ||
                _backendProbe == null) return;
            bool on = btn.IsChecked == true;
            if (key == "micmute") on = !on;
            bool ok = await DashboardCommands.SetQuickAsync(key, on);
            string label = QuickSwitchService.DisplayLabel(key);
            StatusText.Text = ok ? WpfStrings.QuickSentPrefix + label : WpfStrings.QuickFailedPrefix + label;
        }

        /// <summary>
        /// Radio change callbacks may arrive off the UI thread, so all work is marshalled to the
        /// dispatcher and exceptions there are swallowed.
        /// </summary>
        private void OnRadioStateChanged(CalleVel.Helpers.RadioSwitchKind kind, bool on)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    string key = kind == CalleVel.Helpers.RadioSwitchKind.Wifi ? "wifi" : "bt";
                    // The OSD is shown only when Add returns false. The notification that first
                    // records a radio kind adds it silently.
                    if (!_radioOsdPrimed.Add(kind)) OsdService.ShowQuickSwitch(key, on);

                    if (_backendProbe != null)
                    {
                        UpdateQuickTileStates();
                        if (MoreGroupsPanel != null)
                        {
                            // Each tagged checkbox in the extra groups panel is re-read from the
                            // probe, and then the "on" count is updated.
                            foreach (var packed in EnumerateCheckBoxes(MoreGroupsPanel))
                            {
                                if (packed.Tag is not string t) continue;
                                packed.IsChecked = _backendProbe.QuickState(t);
                            }
                            UpdateMoreSwitchCount();
                        }
                    }
                    // The wide window, if open, mirrors the owner's refreshed state.
                    _wideWindow?.RefreshFromOwner();
                }
                catch { }
            });
        }

        /// <summary>
        /// Lock-key changes resync the same quick tiles and checkboxes as radio changes, without an
        /// OSD, and do nothing while there is no backend probe.
        /// </summary>
        private void OnLockKeyChanged(string key, bool on)
        {
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_backendProbe == null) return;
                    UpdateQuickTileStates();
                    if (MoreGroupsPanel != null)
                    {
                        foreach (var packed in EnumerateCheckBoxes(MoreGroupsPanel))
                        {
                            if (packed.Tag is not string t) continue;
                            packed.IsChecked = _backendProbe.QuickState(t);
                        }
                        UpdateMoreSwitchCount();
                    }
                    _wideWindow?.RefreshFromOwner();
                }
                catch { }
            });
        }
    }
}
