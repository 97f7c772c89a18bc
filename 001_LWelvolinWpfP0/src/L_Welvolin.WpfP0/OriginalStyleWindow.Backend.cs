/*
 * Runs the main window's background layer, backend connection, backend status indicator, first-run
 * guides, boot-time GPU checks and custom scrolling. ConnectBackendAsync is the hub: it tries an
 * offline EC backend, a synthetic preview probe or a timed GCU connection. On failure it counts
 * attempts, asks the user once and restarts the retry timer. On success it stores the probe and
 * services and then runs the capability, boot-check, guide and update steps in order. Flags such
 * as _connectAttempting, _gpuBootChecksStarted, _firstRunChecked and _updateCheckStarted stop
 * repeated calls from redoing one-time work, and all settings go through AppConfig keys.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0 {
    public partial class OriginalStyleWindow {
        /// <summary>
        /// The toggle can fire before the window is loaded; then only visibility is updated, and
        /// nothing is reloaded or written to config.
        /// </summary>
        private void BackgroundToggle_Changed(object sender, RoutedEventArgs e) {
            if (IsLoaded) {
                // 打开开关时，若图片还没加载（比如之前是关的），按当前配置现场补一次
                if (BackgroundToggle.IsChecked == true && BackgroundImage.Source == null) {
                    ReloadBackgroundImage();
                }
            }
            // Runs whether or not the window is loaded, so each toggle also swaps between the
            // image layer and WindowBackdrop.
            UpdateBackgroundVisibility();
            if (IsLoaded) {
                // Stored as 1 or 0, and Flush writes it at once rather than waiting for a later
                // save.
                AppConfig.Set("ui_bg_enabled", BackgroundToggle.IsChecked == true ? 1 : 0);
                AppConfig.Flush();
            }
        }

        /// <summary>按 AppConfig.ui_bg_image 现场加载背景图；为空或文件不存在则退回内置图。</summary>
        internal void ReloadBackgroundImage() {
            // Any exception from a bad path, an undecodable file or the built-in resource leaves
            // Source null. BackgroundToggle_Changed treats null as not loaded and retries on the
            // next switch-on.
            try {
                var path = AppConfig.GetString("ui_bg_image") ?? "";
                if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path)) {
                    // CacheOption must be set between BeginInit and EndInit; OnLoad decodes the
                    // whole file at EndInit, so the bitmap does not keep the file open afterwards.
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.UriSource = new Uri(path, UriKind.Absolute);
                    img.EndInit();
                    BackgroundImage.Source = img;
                } else {
                    // Used when the configured path is null, blank or whitespace, or names a file
                    // that does not exist.
                    BackgroundImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/background.jpg", UriKind.Absolute));
                }
                // Applied after Source is set for both custom and built-in images; skipped if
                // loading threw.
                ApplyBackgroundAppearance();
            } catch {
                BackgroundImage.Source = null;
            }
        }

        /// <summary>把不透明度 / 蒙版 / 模糊三个滑块的值应用到背景层。</summary>
        internal void ApplyBackgroundAppearance() {
            // 不透明度默认 65，蒙版默认 50。
            int opacity = Math.Clamp(AppConfig.Get("ui_bg_opacity", 65), 0, 100);
            // Clamp pulls saved values into 0..100: the default 65 gives opacity 0.65, and a
            // stored 150 gives 1.0.
            int scrim = Math.Clamp(AppConfig.Get("ui_bg_scrim", 50), 0, 100);
            BackgroundImage.Opacity = opacity / 100.0;
            BackgroundScrim.Opacity = scrim / 100.0;
            // Uses the default key "ui_bg_blur"; other Image elements can pass their own key to
            // the static method.
            ApplyBackgroundBlur(BackgroundImage);
        }

        /// <summary>
        /// 按配置给背景图应用模糊（默认半径 12）。
        /// 这里单独留个公开入口，是为了让外观设置窗口保存后也能立刻刷新这一个背景层，
        /// 不用把整张图重新解码一遍。
        /// </summary>
        internal static void ApplyBackgroundBlur(Image image, string configKey = "ui_bg_blur") {
            // A null image is ignored, so callers can pass an element that may not exist.
            if (image == null) return;
            try {
                // Radius is clamped to 0..40 with default 12, so a stored 100 becomes 40 and a
                // negative value becomes 0.
                int blur = Math.Clamp(AppConfig.Get(configKey, 12), 0, 40);
                image.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                // Scales the image by 8% from its centre, so each edge extends about 4% past its
                // layout box. This is set even when blur is 0.
                image.RenderTransform = new System.Windows.Media.ScaleTransform(1.08, 1.08);
                // A zero radius removes the effect entirely instead of keeping a BlurEffect with
                // radius 0.
                if (blur <= 0) {
                    image.Effect = null;
                    return;
                }
                // Gaussian kernel with Performance bias trades some blur quality for rendering
                // speed.
                image.Effect = new System.Windows.Media.Effects.BlurEffect {
                    Radius = blur,
                    KernelType = System.Windows.Media.Effects.KernelType.Gaussian,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance,
                };
            } catch (Exception ex) {
                // 效果应用失败时异常类型不固定 —— 用 catch-all 兜底并落日志，不静默吞掉。
                Logger.WriteLine("[ui] 背景模糊应用失败（已忽略）：" + ex.GetType().Name + " " + ex.Message);
                // Clears any half-applied effect so the image still draws unblurred.
                image.Effect = null;
            }
        }

        /// <summary>
        /// The background image and the WindowBackdrop material never show together: the backdrop
        /// is disabled while the image is visible and applied again when it is hidden.
        /// </summary>
        private void UpdateBackgroundVisibility() {
            if (BackgroundToggle.IsChecked == true) {
                // The scrim brush is rebuilt from _dark on each call, so calling this again after
                // a theme change refreshes its colour.
                WindowBackdrop.Disable(this);
                // 蒙版压深描述文字，自身可以做透明。
                BackgroundScrim.Fill = _dark
                    ? new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00))   // 黑 60%
                    : new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));   // 白 40%
                BackgroundImage.Visibility = Visibility.Visible;
                BackgroundScrim.Visibility = Visibility.Visible;
            } else {
                // Collapsed rather than Hidden, so the layers take no layout space while the
                // backdrop is shown.
                BackgroundImage.Visibility = Visibility.Collapsed;
                BackgroundScrim.Visibility = Visibility.Collapsed;
                WindowBackdrop.Apply(this);
            }
        }

        /// <summary>
        /// Entry point for other code to reapply the image-or-backdrop state, for example after
        /// _dark changes.
        /// </summary>
        internal void ApplyBackdropBackgroundState() => UpdateBackgroundVisibility();
        /// <summary>
        /// The handler is async void, so every exception is caught here and shown in StatusText
        /// instead of escaping to the dispatcher.
        /// </summary>
        private async void BackendStatus_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            try {
                // 非 EC 模式且需要补包时，让状态卡作为补包入口；之后仍走后端自检。
                if (!WpfBackend.EcModeActive && GcuPackageImport.ShouldOffer()) {
                    // The owner window is disposed once the offer finishes, before the backend
                    // check runs.
                    using var owner = new GcuOwnerWindow(this);
                    await GcuPackageImport.OfferAsync(owner, false);
                }
                // With no probe yet, a full connect runs; otherwise only the status light and data
                // are refreshed.
                if (_backendProbe == null) await ConnectBackendAsync();
                else {
                    UpdateBackendStatus();
                    RefreshFromBackend();
                }
            } catch (Exception ex) { StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_48 + ex.Message; }
        }

        /// <summary>
        /// Runs at most once per window because of _updateCheckStarted, never on a startup launch,
        /// and only when auto-check is enabled. It waits 8 seconds before checking, and any failure
        /// is ignored.
        /// </summary>
        private async void StartSilentUpdateCheckIfAllowed() {
            if (IsStartupLaunch()) { Logger.WriteLine("[startup] startup 参数：跳过静默更新检查"); return; }
            if (_updateCheckStarted || !CalleVel.Update.UpdateChecker.AutoCheckEnabled) return;
            _updateCheckStarted = true;
            try {
                await Task.Delay(TimeSpan.FromSeconds(8));
                var info = await CalleVel.Update.UpdateChecker.CheckGitHubAsync(false);
                if (info?.UpdateAvailable == true) {
                    // The toast is queued onto the UI thread through the dispatcher.
                    Dispatcher.BeginInvoke(() => ToastService.Show(WpfStrings.UpdateAvailablePrefix + info.LatestVersion + WpfStrings.UpdateAvailableSuffix));
                }
            } catch { }
        }

        /// <summary>
        /// Has two stages. The full guide appears while onboarding_version is below 1. After that,
        /// the iGPU-only prompt appears once, when igpu_only_asked is not 1. _firstRunChecked
        /// limits this to one run per window.
        /// </summary>
        private void ShowFirstRunGuidesIfNeeded() {
            if (IsStartupLaunch()) { Logger.WriteLine("[startup] startup 参数：跳过首次引导（留待正常启动）"); return; }
            if (_firstRunChecked) return;
            _firstRunChecked = true;
            try {
                // 旧用户已经完成首发引导提示时，不再重复打扰。
                if (AppConfig.Get("onboarding_version", 0) < 1) {
                    _ = _backendProbe?.Hw;
                    // On non-Obtaza machines igpu_only_asked is set before the full guide opens,
                    // so the second-stage prompt is not shown later as well.
                    if (!WpfBackend.MachineIsObtaza) {
                        AppConfig.Set("igpu_only_asked", 1);
                        AppConfig.Flush();
                    }
                    new FirstRunGuideWindow(false) { Owner = this }.ShowDialog();
                    // onboarding_version is written only after the dialog closes; if ShowDialog
                    // throws, the catch runs and the guide shows again on the next launch.
                    AppConfig.Set("onboarding_version", 1);
                    AppConfig.Flush();
                    return;
                }
                // The prompt shows on non-Obtaza machines unless hardware is cached and the GPU is
                // Gen50 or reports reliable iGPU-only support. With no cached hardware, a
                // non-Obtaza machine gets it. The flag is set before the dialog, so the prompt
                // appears only once.
                if (AppConfig.Get("igpu_only_asked", 0) != 1) {
                    var cached = _backendProbe?.Hw;
                    if (!WpfBackend.MachineIsObtaza
                        && !(cached != null
                             && (WpfBackend.DgpuGeneration == DgpuGenerationKind.Gen50 || cached.HasReliableIgpuOnlyCapability))) {
                        AppConfig.Set("igpu_only_asked", 1);
                        AppConfig.Flush();
                        new FirstRunGuideWindow(true) { Owner = this }.ShowDialog();
                    }
                }
            } catch (Exception ex) { StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_49 + ex.Message; }
        }

        /// <summary>
        /// 开机后台校验两件事（静默）：
        /// ① 显卡重启校验；
        /// ② 超频保护。
        /// 连接后台重试会反复经过这里，所以必须去重。
        /// </summary>
        private void StartGpuBootChecksOnce() {
            // Connection retries pass through here repeatedly; the flag makes the hook and both
            // tasks start only once.
            if (_gpuBootChecksStarted) return;
            _gpuBootChecksStarted = true;
            // The verifier may call back from any thread, so the text is set directly on the UI
            // thread or queued through BeginInvoke.
            GpuRestartVerifier.NotifyOverride = (verdict, text) => {
                if (Dispatcher.CheckAccess()) Notify(); else Dispatcher.BeginInvoke(Notify);
                void Notify() { StatusText.Text = text; }
            };
            // Both tasks are fire-and-forget; each catches and logs its own exceptions.
            _ = VerifyGpuRestartAfterBootAsync();
            _ = ApplyGpuOcGuardAfterBootAsync();
        }

        /// <summary>重启校验：发现漏发就顺手刷新后端状态。</summary>
        private async Task VerifyGpuRestartAfterBootAsync() {
            try {
                // Waits up to the given 8 seconds; a Resent verdict means a restart signal was
                // sent again, so backend data is refreshed.
                var verdict = await GpuRestartVerifier.RunAfterBootAsync(TimeSpan.FromSeconds(8));
                if (verdict == GpuRestartVerdict.Resent) RefreshFromBackend();
            } catch (Exception ex) { Logger.WriteLine("[gpu-restart] 启动校验失败：" + ex.Message); }
        }

        /// <summary>
        /// 开机超频保护：只在后端服务已就位时，
        /// 交给显卡服务代理（WpfBackend.ApplyGpuOcGuardAsync）处理。
        /// </summary>
        private async Task ApplyGpuOcGuardAfterBootAsync() {
            try {
                // Skipped when no probe or no service exists, as in the offline EC or preview
                // routes.
                if (_backendProbe?.Service != null)
                    await WpfBackend.ApplyGpuOcGuardAsync();
            } catch (Exception ex) { Logger.WriteLine("[gpu-oc] 开机保护失败：" + ex.Message); }
        }

        /// <summary>
        /// Re-entrancy guard: a call made while another attempt is running returns at once. An
        /// existing probe only refreshes its line. These early returns come before the flag is set,
        /// so they do not clear it.
        /// </summary>
        private async Task ConnectBackendAsync() {
            if (_connectAttempting) return;
            if (_backendProbe != null) { BackendLine.Text = _backendProbe.Snapshot(); return; }
            _connectAttempting = true;
            try {
            // Direct EC mode tries the offline backend first; if it starts, the method returns and
            // finally clears the flag.
            if (IsEcModeActive && WpfBackend.GcuDirectMode) {
                if (TryStartExperimentalOfflineBackend("直接 EC 模式")) return;
            }
            // UI audit mode builds a probe from WpfBackend.Hw without any real connection. If Hw
            // is null, the normal GCU connect runs instead.
            if (CalleVel.Program.UiAuditMode) {
                var uiHw = WpfBackend.Hw;
                if (uiHw != null) {
                    try {
                        _backendProbe = new BackendProbe(uiHw);
                        _services = new Services.AppServices(_backendProbe);
                        BackendLine.Text = _backendProbe.Snapshot();
                        UpdateBackendStatus();
                        ApplyCapabilities();
                        BackendReady?.Invoke();
                        SyncGcuLanguage(AppConfig.GetString("language"));
                        Logger.WriteLine("[ui-probe] 使用合成 Hw 预览，已跳过真实后端连接");
                        return;
                    } catch (Exception ex) { Logger.WriteLine("[ui-probe] 合成 Hw 预览失败：" + ex.GetType().Name + " " + ex.Message); }
                    finally { _connectAttempting = false; }
                    // Reached only when preview setup threw; the real connection is not tried in
                    // that case.
                    return;
                }
            }
            // Amber while connecting; red on failure and green on success come from the same
            // SetBackendStatus path.
            SetBackendStatus(WpfStrings.BackendGcuConnecting, "#F59E0B", WpfStrings.BackendGcuConnectingTip);
            BackendLine.Text = WpfStrings.OriginalStyleWindow_xaml_Text_50;
            // 连接先给 15 秒，繁忙时不轻易判定失败。
            bool connected = await _backendHost.ConnectAsync(TimeSpan.FromSeconds(15));
            var probe = _backendHost.Probe;
            if (!connected || probe == null) {
                // A timeout shows the timeout string instead of the host's LastError.
                string lastError = _backendHost.TimedOut ? WpfStrings.UpdateTimeoutStatus : _backendHost.LastError;
                SetBackendStatus(WpfStrings.BackendGcuDisconnected, "#EF4444", WpfStrings.BackendGcuDisconnectedTip);
                BackendLine.Text = lastError;
                _backendProbe = null;
                // Counts consecutive failures; it is reset to 0 only on success, below.
                _gcuConnectFailures++;
                Logger.WriteError("[backend] GCU 连接失败 " + _gcuConnectFailures + "/5：" + lastError);
                // 第一次连接失败就弹：让用户知道要么装 GCU、要么改用 EC 直控，而不是放着一直重试。
                if (!_gcuOfflineAsked) {
                    // Set before the dialog opens, so the question appears once per window
                    // instance whatever the user answers.
                    _gcuOfflineAsked = true;
                    using var owner = new GcuOwnerWindow(this);
                    if (System.Windows.Forms.MessageBox.Show(owner, CalleVel.Properties.Strings.GcuConnectFailedAsk, CalleVel.Properties.Strings.GcuConnectFailedTitle,
                            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes) {
                        // After Yes, if the offline backend fails to start, execution continues to
                        // the five-failure check and the retry timer.
                        GcuEcMode.AutoEnterEcModeWhenGcuMissing("用户在连接失败提示里选择改用 EC 直控");
                        Logger.WriteLine("[gcu-svc] 连接失败提示：用户选择改用 EC 直控（gcu_ec_direct=1）");
                        if (TryStartExperimentalOfflineBackend(lastError)) return;
                    } else {
                        // After No, retries are suppressed and the timer is stopped; returning
                        // here skips the timer restart below.
                        GcuEcMode.SuppressConnectRetryForRun("用户选择保持 GCU 模式");
                        _backendRetryTimer.Stop();
                        Logger.WriteLine("[gcu-svc] 连接失败提示：保持 GCU 模式，本次运行不再重试连接");
                        return;
                    }
                }
                // 连续 5 次仍连不上 GCU：
                //   - EC 模式（或同方机型）：改走离线 EC 后端。
                //   - GCU 模式下不静默降级成 EC 离线后端，继续重试。
                if (_gcuConnectFailures >= 5 && (WpfBackend.EcModeActive || WpfBackend.IsTongfangFamily)) {
                    // On the fifth consecutive failure with EC mode active or a Tongfang-family
                    // machine, the offline backend is tried. If that also fails, the retry timer
                    // starts again.
                    if (TryStartExperimentalOfflineBackend(lastError)) return;
                }
                // Otherwise the timer schedules another attempt, which comes back through this
                // method.
                _backendRetryTimer.Start();
                return;
            }
            // Success: the probe, route and counter are set before any status or capability code
            // reads them.
            _backendProbe = probe;
            _backendRoute = BackendRoute.Gcu;
            _gcuConnectFailures = 0;
            UpdateBackendStatus();
            SetTextIfChanged(BackendLine, probe.Snapshot());
            _services = new Services.AppServices(probe);
            // 实例化性能模式服务，并在后台恢复上次模式。
            try {
                // The performance-mode singleton is created only if absent, so a reconnect reuses
                // the existing instance.
                if (CalleVel.Mode.PerfModeService.Instance == null) CalleVel.Mode.PerfModeService.Create(probe.Service, probe.Hw);
                _ = RestorePerfModeOnStartupAsync(); // 后台执行，不阻塞启动
            } catch { }
            // 先同步当前显卡模式，再按能力更新界面可用性。
            _backendRetryTimer.Stop();
            SyncGpuDbForMode(probe.CurrentMode, "WPF 启动同步");
            await probe.RefreshGpuModeAsync();
            ApplyCapabilities();
            BackendReady?.Invoke();
            SyncGcuLanguage(AppConfig.GetString("language"));
            StartGpuBootChecksOnce();
            ScheduleCapabilityWarmup();
            ShowFirstRunGuidesIfNeeded();
            StartSilentUpdateCheckIfAllowed();
            // The periodic backend timer starts last, after all setup steps have run.
            _backendTimer.Start();
            } finally { _connectAttempting = false; }
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: EC route, NUC/UMI without GCU,
        /// Xingyao local, other non-GCU backend, GCU connected, reconnecting, and finally
        /// disconnected. Values from _services are preferred over the probe when services exist.
        /// </summary>
        private void UpdateBackendStatus() {
            var probe = _backendProbe;
            if (probe == null) return;
            if (_backendRoute == BackendRoute.Ec) {
                // 改用 EC 直控后没有 GCU 后端，状态灯必须如实显示本地 EC/ACPI 通道是否真的就绪；
                // ACPIDriver 缺失会让后端名义上变 EC，但所有读写都会失败 —— 不能再一律显示“已就绪”，否则误导用户以为 EC 可用。
                if (!WpfBackend.AcpiDriverAvailable) {
                    SetBackendStatus(WpfStrings.BackendNonGcuNotReady, "#F59E0B", WpfStrings.L("EC 通道不可用：ACPIDriver（UWACPIDriver）未安装或未加载；安装目录里已带驱动，程序会尝试自动安装，装好后此指示会自动变绿", "EC channel unavailable: ACPIDriver is not installed or loaded; the app will retry installation"));
                    return;
                }
                SetBackendStatus(WpfStrings.BackendNonGcuReady, "#4ADE80", WpfStrings.L("EC 本地模式已就绪（无需 GCU）", "EC local mode ready (GCU not required)"));
                return;
            }
            if (!probe.IsGcuConnected && WpfBackend.MachineIsNucUmiFamily) {
                SetBackendStatus(WpfStrings.BackendNonGcuReady, "#4ADE80", WpfStrings.L("NUC/UMI 直接 ACPI/EC 模式已就绪（无需 GCU）", "NUC/UMI direct ACPI/EC mode ready (GCU not required)"));
                return;
            }
            if (!probe.IsGcuConnected && probe.Connected && IsXingyaoPlatform) {
                SetBackendStatus(WpfStrings.BackendNonGcuReady, "#4ADE80", WpfStrings.L("星耀 WMAA 本地模式已就绪（无需 GCU）", "Xingyao WMAA local mode ready (GCU not required)"));
                return;
            }
            if (_services?.BackendStatus.IsNonGcuBackend ?? probe.IsNonGcuBackend) {
                bool nonGcuConnected = _services?.BackendStatus.Connected ?? probe.Connected;
                SetBackendStatus(nonGcuConnected ? WpfStrings.BackendNonGcuReady : WpfStrings.BackendNonGcuNotReady, nonGcuConnected ? "#4ADE80" : "#F59E0B", WpfStrings.BackendNonGcuTip);
                return;
            }
            if (_services?.BackendStatus.IsGcuConnected ?? probe.IsGcuConnected) {
                SetBackendStatus(WpfStrings.BackendGcuConnected, "#4ADE80", WpfStrings.BackendGcuConnectedTip);
                return;
            }
            // A session still waiting to subscribe is shown as connecting, not as disconnected.
            if ((_services?.BackendStatus.IsReconnecting ?? probe.IsReconnecting) || probe.IsSessionAwaitingSubscribe) {
                SetBackendStatus(WpfStrings.BackendGcuConnecting, "#F59E0B", WpfStrings.BackendGcuConnectingTip);
                return;
            }
            SetBackendStatus(WpfStrings.BackendGcuDisconnected, "#EF4444", WpfStrings.BackendGcuDisconnectedTip);
        }

        /// <summary>
        /// Called on every periodic refresh, so repeated identical values must not touch the
        /// TextBlock.
        /// </summary>
        private void SetBackendStatus(string text, string hex, string tooltip) {
            // 按值去重：文字/颜色/提示都没变就不 set，免得周期刷新白白重绘。
            if (string.Equals(_lastStatusText, text, StringComparison.Ordinal)
                && string.Equals(_lastStatusHex, hex, StringComparison.Ordinal)
                && string.Equals(_lastStatusTip, tooltip, StringComparison.Ordinal)) return;
            _lastStatusText = text;
            _lastStatusHex = hex;
            _lastStatusTip = tooltip;
            BackendStatus.Text = text;
            BackendStatus.Foreground = StatusBrush(hex);
            BackendStatus.ToolTip = tooltip;
        }

        /// <summary>状态颜色冻结后共享：刷新路径不再反复解析 hex。</summary>
        private static SolidColorBrush StatusBrush(string hex) {
            // The dictionary is static and shared by all windows, so access is locked. Frozen
            // brushes can be shared across threads and reused on each call.
            lock (StatusBrushes) {
                if (StatusBrushes.TryGetValue(hex, out var brush)) return brush;
                brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                StatusBrushes[hex] = brush;
                return brush;
            }
        }

        /// <summary>
        /// Adds the button lazily before TurboModeButton, or at the end if Turbo is not in the
        /// grid. When the mode is not allowed, it is removed and set to null. Repeated calls with
        /// the same value change nothing.
        /// </summary>
        private void EnsureSilentTurboButton(bool allowed) {
            if (allowed && SilentTurboModeButton == null) {
                SilentTurboModeButton = new ToggleButton { Tag = "#FB7185", Style = (Style)FindResource("ModeSegment"), Content = WpfStrings.SilentTurbo };
                SilentTurboModeButton.Click += ModeButton_Click;
                int turboIndex = ModeGrid.Children.IndexOf(TurboModeButton);
                if (turboIndex < 0) turboIndex = ModeGrid.Children.Count;
                ModeGrid.Children.Insert(turboIndex, SilentTurboModeButton);
            }
            if (SilentTurboModeButton == null) return;
            if (!allowed) {
                ModeGrid.Children.Remove(SilentTurboModeButton);
                SilentTurboModeButton = null;
            }
        }

        /// <summary>主滚动区里当前挂着展开的 ComboBox —— 这时滚轮是该操作下拉，绝不能去滚标签页。</summary>
        private static bool HasOpenComboBox(DependencyObject root) {
            // Depth-first search of the whole visual subtree; returns true at the first open
            // drop-down found.
            for (int i = VisualTreeHelper.GetChildrenCount(root), j = 0; j < i; j++) {
                var child = VisualTreeHelper.GetChild(root, j);
                if (child is ComboBox combo && combo.IsDropDownOpen) return true;
                if (HasOpenComboBox(child)) return true;
            }
            return false;
        }

        private void MainScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            // Interaction is noted before any early return, so every wheel event counts.
            WindowInteractionState.Note();
            if (e.Handled || MainScroll == null) return;
            if (HasOpenComboBox(MainScroll)) {
                // 下拉菜单还开着：让这次滚轮只用来操作菜单，不能顺带把标签页也滚走。
                e.Handled = true;
                return;
            }
            var dep = e.OriginalSource as DependencyObject;
            // 鼠标若在内层可滚动容器上，只要它还能沿滚轮方向滚，就交给它自己处理；
            // 滚到头了再滚外层。
            ScrollViewer? nestedScroll = null;
            // Walks up from the element under the mouse to MainScroll. An open ComboBox on the way
            // returns without handling, so the drop-down itself gets the wheel.
            while (dep != null && dep != MainScroll) {
                if (dep is ComboBox combo && combo.IsDropDownOpen) return;
                if (dep is ScrollViewer nested && nested != MainScroll) {
                    nestedScroll = nested;
                    break;
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
            if (nestedScroll != null) {
                // A positive Delta means wheel up. For example, a nested list already at offset 0
                // cannot scroll up, so the outer area scrolls instead.
                bool canScroll = e.Delta > 0
                    ? nestedScroll.VerticalOffset > 0
                    : nestedScroll.VerticalOffset < nestedScroll.ScrollableHeight;
                if (canScroll) return;
            }
            // Subtracting Delta scrolls up for wheel-up: a notch of +120 lowers the offset by 120.
            MainScroll.ScrollToVerticalOffset(MainScroll.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void RestoreSavedMiniHeight() {
            try {
                // A value of 0 or less means no height has been saved, so the XAML height is kept.
                int saved = AppConfig.Get(MiniHeightConfigKey, 0);
                if (saved <= 0) return;

                // While set, ScheduleMiniHeightSave and SaveMiniHeight ignore calls, so applying
                // the restored height does not save it again.
                _restoringMiniHeight = true;
                // Math.Max keeps the upper bound at least MinHeight, which Math.Clamp requires.
                // For example, a work area of 1040 gives a maximum of 1008, so a saved 2000
                // becomes 1008.
                double max = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 32);
                Height = Math.Clamp(saved, MinHeight, max);
            } catch {
            } finally {
                _restoringMiniHeight = false;
            }
        }

        /// <summary>
        /// Debounce: each call restarts the timer, so only the last resize in a burst is saved.
        /// Wide mode is never saved.
        /// </summary>
        private void ScheduleMiniHeightSave() {
            if (_restoringMiniHeight || _wideMode || !IsLoaded) return;
            _miniHeightSaveTimer.Stop();
            _miniHeightSaveTimer.Start();
        }

        private void SaveMiniHeight() {
            if (_restoringMiniHeight || _wideMode || !IsLoaded) return;
            try {
                // Rounded to whole units; heights below MinHeight are not stored.
                int height = (int)Math.Round(ActualHeight);
                if (height >= MinHeight) {
                    AppConfig.Set(MiniHeightConfigKey, height);
                    AppConfig.Flush();
                }
            } catch { }
        }

        /// <summary>
        /// Keeps a separate scroll bar in step with MainScroll and hides it when there is less than
        /// half a unit to scroll.
        /// </summary>
        private void SyncMainScrollBar() {
            try {
                double max = MainScroll.ScrollableHeight;
                bool needed = max > 0.5;
                if (MainScrollBar.Visibility != (needed ? Visibility.Visible : Visibility.Collapsed))
                    MainScrollBar.Visibility = needed ? Visibility.Visible : Visibility.Collapsed;
                if (!needed) return;

                MainScrollBar.Maximum = max;
                MainScrollBar.ViewportSize = MainScroll.ViewportHeight;
                MainScrollBar.SmallChange = 32;
                // A page step is 80% of the viewport but at least 32: a viewport of 500 pages by
                // 400.
                MainScrollBar.LargeChange = Math.Max(32, MainScroll.ViewportHeight * 0.8);
                // Suppresses MainScrollBar_ValueChanged so setting Value does not scroll
                // MainScroll back to the same offset.
                _syncingMainScrollBar = true;
                MainScrollBar.Value = MainScroll.VerticalOffset;
            } catch {
            } finally {
                _syncingMainScrollBar = false;
            }
        }

        private void MainScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Only user moves of the bar scroll the content; programmatic syncs return here.
            if (_syncingMainScrollBar) return;
            try {
                MainScroll.ScrollToVerticalOffset(e.NewValue);
            } catch { }
        }

        /// <summary>
        /// Capabilities are reapplied before the data refresh, so the refresh sees the updated
        /// availability.
        /// </summary>
        internal void ReloadCapabilities() {
            ApplyCapabilities();
            RefreshFromBackend();
        }
    }
}
