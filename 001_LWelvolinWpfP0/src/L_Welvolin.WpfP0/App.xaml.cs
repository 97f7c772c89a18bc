/*
 * Starts the WPF process by firing background warmups and console isolation, then lets the
 * update-helper, headless-probe and headless-startup paths handle their arguments and exit before
 * any single-instance check. Only after that does a named mutex admit one interactive instance per
 * name. A later instance signals the first through a named auto-reset event, whose thread-pool
 * wait hops onto the dispatcher to bring the main window forward. Language, diagnostics, fonts and
 * services are set up before the main window is created and shown, and OnExit undoes hardware
 * state and releases the event, wait and mutex in that order. Crash handlers append deduplicated
 * records to a log file under the roaming application data folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CalleVel;

namespace L_Welvolin.WpfP0
{
    // WPF 主入口单实例互斥；可经 L_WELVOLIN_WPF_INSTANCE 环境变量改名，
    // 名称不同的实例互不拒绝启动。
    public partial class App : Application
    {
        /// <summary>
        /// A missing or empty variable falls back to the default name; the Local\ prefix scopes the
        /// mutex to the current session.
        /// </summary>
        private static readonly string InstanceMutexName =
            Environment.GetEnvironmentVariable("L_WELVOLIN_WPF_INSTANCE") is { Length: > 0 } instanceName
                ? @"Local\" + instanceName
                : @"Local\L-Welvolin";
        /// <summary>
        /// The event name is built from the mutex name, so instances started under different names
        /// also signal separate events.
        /// </summary>
        private static readonly string ShowMainEventName = InstanceMutexName + ".ShowMain";
        private Mutex? _instanceMutex;
        /// <summary>
        /// True only when this process created the mutex; OnExit releases it only in that case,
        /// since ReleaseMutex throws for a thread that does not own it.
        /// </summary>
        private bool _ownsInstanceMutex;
        private EventWaitHandle? _showMainEvent;
        /// <summary>
        /// Kept so OnExit can stop further callbacks before the event is disposed.
        /// </summary>
        private System.Threading.RegisteredWaitHandle? _showMainWait;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Installed first so that failures anywhere in the rest of startup reach the crash
            // log.
            InstallCrashHandlers();
            // 进程启动即预热 GCU。
            Services.WpfBackend.BeginGcuWarmupOnStartup();

            // 官方控制台隔离放进后台任务，避免拖慢窗口首帧。
            _ = Task.Run(() =>
            {
                // Runs on a pool thread; every exception is caught here and only logged, so this
                // fire-and-forget task does not depend on the unobserved-task handler.
                try
                {
                    // EC mode marks its stack active before isolating; the other mode runs UI
                    // isolation only and logs just the detail text.
                    if (Services.WpfBackend.EcModeActive)
                    {
                        // 标记 EC 栈活跃
                        Services.WpfBackend.EcMarkActive();
                        var ecIso = CalleVel.Helpers.OfficialConsoleIsolation.EnsureEcModeIsolation();
                        Logger.WriteLine($"[official-console] 启动对齐(EC) ⇒ {(ecIso.Launched ? "完成" : "未完全生效")} · {ecIso.Detail}");
                    }
                    else
                    {
                        var gcuIso = CalleVel.Helpers.OfficialConsoleIsolation.EnsureGcuModeUiIsolation();
                        Logger.WriteLine($"[official-console] 启动对齐(GCU) ⇒ {gcuIso.Detail}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine($"[official-console] 启动对齐异常：{ex.Message}");
                }
            });

            // acpi 驱动自愈放到后台线程执行，异常只记录不外抛。
            _ = Task.Run(() =>
            {
                try
                {
                    Services.WpfBackend.EnsureAcpiDriverInBackground();
                }
                catch (Exception ex)
                {
                    Logger.WriteError($"[acpi-drv] 自愈异常（已吞掉）：{ex.GetType().Name} {ex.Message}");
                }
            });
            // 摄像头探测预热：在应用空闲时跑一次。
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at ApplicationIdle priority, so the probe runs on the UI thread only
                // after higher-priority dispatcher work such as layout and rendering.
                try
                {
                    var present = Services.WpfBackend.WarmupCameraProbe();
                    Logger.WriteLine($"[camera] 设备探测预热：{(present ? "有摄像头" : "未发现摄像头")}");
                }
                catch (Exception ex)
                {
                    Logger.WriteLine($"[camera] 探测预热失败（已吞掉）：{ex.GetType().Name} {ex.Message}");
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            // 更新辅助与无界面探针在单实例互斥之前处理，处理后直接退出。
            if (Services.DllUpdateHelper.TryHandle(e.Args, out var exitCode))
            {
                // These early returns come before the mutex is created, so helper and probe runs
                // neither take nor check the single-instance lock.
                Environment.ExitCode = exitCode;
                Shutdown();
                return;
            }
            if (Services.UiProbeRunnerService.TryHandleHeadless(e.Args, out var probeExitCode))
            {
                Environment.ExitCode = probeExitCode;
                Shutdown();
                return;
            }

            // Applied only after the helper and probe paths are ruled out, and before the headless
            // startup path, which therefore also runs under it.
            Services.NvmlSafetyPolicy.Apply();

            // Any argument equal to "startup" in any letter case sets the flag; it later drives
            // the off-screen start and the hide-to-tray step.
            var autoLaunch = false;
            foreach (var a in e.Args)
            {
                if (string.Equals(a, "startup", StringComparison.OrdinalIgnoreCase)) { autoLaunch = true; break; }
            }

            // 无界面静默启动入口：处理后直接退出。
            if (Services.HeadlessStartupService.TryHandle(e.Args, out var startupExitCode))
            {
                Environment.ExitCode = startupExitCode;
                Shutdown();
                return;
            }

            // With initiallyOwned true, the process owns the mutex immediately when it creates it;
            // if the name already exists, ownership is not taken and createdNew is false.
            _instanceMutex = new Mutex(true, InstanceMutexName, out var createdNew);
            _ownsInstanceMutex = createdNew;
            if (!createdNew)
            {
                try
                {
                    // A second instance only asks the first to show its window, swallows any open
                    // or signal failure, and shuts down either way; if the first instance has not
                    // yet created the event, the request is lost.
                    if (EventWaitHandle.TryOpenExisting(ShowMainEventName, out var showHandle))
                    {
                        showHandle.Set();
                        showHandle.Dispose();
                    }
                }
                catch
                {
                }
                Shutdown();
                return;
            }
            // AutoReset means each Set from a second instance releases exactly one callback.
            _showMainEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowMainEventName);
            // A timeout of -1 waits forever, and executeOnlyOnce false keeps the wait active after
            // each signal; the callback runs on a pool thread, so it posts to the dispatcher
            // before touching windows.
            _showMainWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(
                _showMainEvent,
                (_, _) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // If MainWindow has not been assigned yet, neither branch matches and the
                    // signal has no effect.
                    if (MainWindow is OriginalStyleWindow original)
                        original.ShowMainFromExternal();
                    else if (MainWindow is { } window)
                    {
                        window.Show();
                        if (window.WindowState == WindowState.Minimized)
                            window.WindowState = WindowState.Normal;
                        window.Activate();
                    }
                })),
                null,
                -1,
                false);

            // 先同步界面语言，再创建主窗口与启动恢复。
            try
            {
                // Any value starting with "en" selects en-US, and everything else selects zh-CN,
                // including a missing value: "en-GB" gives en-US and "ja" gives zh-CN. Setting
                // DefaultThreadCurrentUICulture as well makes threads created later use the same
                // UI culture.
                var language = AppConfig.GetString("language", null) ?? "zh-CN";
                var culture = CultureInfo.GetCultureInfo(language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en-US" : "zh-CN");
                Thread.CurrentThread.CurrentUICulture = culture;
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            catch
            {
            }

            try
            {
                // All four calls share one try, so a failure in an earlier one skips the later
                // ones.
                Services.StartupDiagnosticsService.Run();
                Services.ModelScopeDiagnosticsService.LogStatus();
                // 启动期只读取隐藏入口的解析结果并记录其状态。
                _ = Services.UiQaShowAll.Enabled;
                Services.UiQaShowAll.LogStartupState();
            }
            catch (Exception ex)
            {
                // 诊断属于辅助观测，绝不允许影响启动主路径
                Logger.WriteLine($"[diag] 启动诊断接线失败（不影响启动）：{ex.GetType().Name} {ex.Message}");
            }

            // Unlike the surrounding blocks, these calls have no local catch.
            Services.UiProbeRunnerService.TryApplyPreview(e.Args);
            Services.VirtualDisplayBlankService.InitializeStartupCleanup();
            Services.VirtualDisplayBlankService.AttachPowerEvents();
            Services.WpfBackend.AttachLocalChannelEvidence();

            // GCU 载荷缺失时为性能模式拒绝提供详情文本。
            CalleVel.Mode.PerfModeRunner.RejectedDetailProvider = () =>
                Services.WpfBackend.GcuPayloadMissing ? "未安装或缺少控制组件（载荷缺失），请重装控制组件后再试" : null;

            // 启动后输出 GCU 就绪状态日志
            try
            {
                // Written through WriteError whatever the outcome, so the readiness line appears
                // alongside errors in the log.
                Logger.WriteError($"[gcu-ready] 载荷={(Services.WpfBackend.GcuPayloadMissing ? "缺失" : "存在")} · {Services.WpfBackend.GcuPayloadDetail} · 控制端口 13688={(Services.WpfBackend.GcuControlPortReachable ? "通" : "不通")}");
            }
            catch (Exception ex)
            {
                Logger.WriteError($"[gcu-ready] 就绪判定失败：{ex.Message}");
            }

            // Font resources are set before the main window is constructed.
            ApplyFont();

            // 无 UI 启动项检测
            _ = Task.Run(() => CalleVel.Startup.StartupCheck());

            // 启用本地监控
            _ = Task.Run(() => HardwareControl.EnableLocalMonitoring());

            // base.OnStartup raises the Startup event, so its subscribers see only interactive
            // starts of the primary instance.
            base.OnStartup(e);

            // 大写锁定软屏显：默认启用，可经环境变量关闭
            if (!string.Equals(Environment.GetEnvironmentVariable("LWELVOLIN_DISABLE_LOCK_OSD"), "1", StringComparison.Ordinal))
                LockKeyOsdService.Start();

            // 无线开关监听：默认启用，可经环境变量关闭
            if (!string.Equals(Environment.GetEnvironmentVariable("LWELVOLIN_DISABLE_RADIO"), "1", StringComparison.Ordinal))
                CalleVel.Helpers.RadioSwitch.Start();

            // Assigning MainWindow is what lets the show-main callback find this window.
            var mainWindow = new OriginalStyleWindow();
            MainWindow = mainWindow;
            // 静默启动或上次为宽屏模式时先在屏幕外透明显示；否则定位到右下角
            var hideForStartup = autoLaunch || string.Equals(
                AppConfig.GetString("last_window_mode", null), "wide", StringComparison.OrdinalIgnoreCase);
            // Opacity 0 and coordinates far off-screen let Show create the window without a
            // visible flash; Manual startup location is needed for Left and Top to take effect.
            if (hideForStartup)
            {
                mainWindow.Opacity = 0;
                mainWindow.ShowInTaskbar = false;
                mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                mainWindow.Left = -20000;
                mainWindow.Top = -20000;
            }
            else
            {
                mainWindow.PositionCompactBottomRight();
            }
            // The window is shown in both cases; startup recovery is scheduled only after that.
            mainWindow.Show();
            Services.StartupRecoveryService.Schedule();

            // startup 参数：系统空闲后隐藏所有非浮层窗口，驻留托盘。
            if (autoLaunch)
            {
                // SystemIdle is the lowest dispatcher priority, so this runs after all pending UI
                // work.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // It hides every open window except OverlayWindow instances and restores
                    // Opacity to 1, so that a later show from the tray is visible.
                    try
                    {
                        foreach (Window w in Application.Current.Windows)
                        {
                            if (w is OverlayWindow) continue;
                            w.ShowInTaskbar = false;
                            w.Hide();
                        }
                        mainWindow.Opacity = 1;
                        Logger.WriteLine("[startup] startup 参数：已静默驻留托盘（启动恢复继续后台执行）");
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteLine($"[startup] 静默驻留失败（已吞掉）：{ex.GetType().Name} {ex.Message}");
                    }
                }), System.Windows.Threading.DispatcherPriority.SystemIdle);
            }
        }

        private void InstallCrashHandlers()
        {
            // ExceptionObject can be a non-Exception object; the cast then yields null and the
            // record reads "no exception object".
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                WriteCrash("AppDomain", args.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                WriteCrash("Task", args.Exception);
                // The exception is marked observed only after it has been recorded.
                args.SetObserved();
            };
            DispatcherUnhandledException += (_, args) =>
            {
                WriteCrash("Dispatcher", args.Exception);
                // Setting Handled keeps the application running after a UI-thread exception; a
                // failing toast is ignored.
                args.Handled = true;
                try { ToastService.Show("内部错误已记录，详情见 crash.txt", isError: true); }
                catch { }
            };
        }

        // 同一崩溃签名短时重复时只计数，何时再写完整记录由 CrashShouldWriteFull 决定；
        // 写失败继续吞掉，绝不反向放大崩溃。
        private static readonly System.Collections.Generic.Dictionary<string, (DateTime Seen, int Count)> CrashSignatures = new();
        /// <summary>
        /// Guards CrashSignatures, which crash handlers on any thread may update at the same time.
        /// </summary>
        private static readonly object CrashLock = new();

        /// <summary>
        /// The signature combines source, exception type name and first stack frame, and
        /// CrashShouldWriteFull compares the current time with the time of the last full write for
        /// that signature. When the write is suppressed, only the count grows. On the next full
        /// write the count is folded into the text, so three suppressed repeats give a suffix
        /// reporting 3, and the count then resets to 0.
        /// </summary>
        private static void WriteCrash(string source, Exception? ex)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalleVel");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "crash.txt");
                var sig = Services.WpfBackend.CrashSignature(source,
                    ex?.GetType().FullName ?? "",
                    Services.WpfBackend.CrashFirstFrame(ex?.StackTrace));
                var now = DateTime.UtcNow;
                string payload;
                lock (CrashLock)
                {
                    // An unseen signature leaves st at its default: Seen is DateTime.MinValue and
                    // Count is 0.
                    CrashSignatures.TryGetValue(sig, out var st);
                    if (!Services.WpfBackend.CrashShouldWriteFull(now, st.Seen))
                    {
                        // Seen is kept unchanged, so the suppression window is measured from the
                        // last full write, not from the latest repeat.
                        CrashSignatures[sig] = (st.Seen, st.Count + 1);
                        return;
                    }
                    var folded = st.Count > 0 ? $"（上次之后同类已抑制 {st.Count} 次）" : "";
                    CrashSignatures[sig] = (now, 0);
                    // The record uses local time, while the suppression check uses UtcNow.
                    payload = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {source} · {(ex == null ? "(no exception object)" : ex.ToString())}{folded}{Environment.NewLine}{new string('-', 72)}{Environment.NewLine}";
                }

                // 达到上限先轮转；随后写入失败继续被外层 catch 吞掉
                var info = new FileInfo(file);
                // Rotation keeps a single backup; an existing .1 file is overwritten. File I/O
                // happens outside the lock.
                if (info.Exists && Services.WpfBackend.CrashShouldRotate(info.Length))
                    File.Move(file, file + ".1", overwrite: true);
                File.AppendAllText(file, payload, Encoding.UTF8);
            }
            catch
            {
                // 崩溃处理绝不能放大本次故障
            }
        }

        /// <summary>
        /// Each cleanup step has its own try, so one failure does not skip the rest; hardware and
        /// services are stopped before the wait, event and mutex are released.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // 退出前让 RGB 引擎停在静态色
            try { Services.WpfBackend.rgb?.ParkOnStaticBeforeExit(); } catch { }
            try { Services.VirtualDisplayBlankService.Shutdown(); } catch { }
            try { HardwareControl.DisableLocalMonitoring(); } catch { }
            // 停止无界机型风扇主动控制
            try { Services.WpfBackend.StopWujieFanActive("程序退出"); } catch { }
            // 退出时恢复风扇状态
            try { Services.WpfBackend.RestoreObtazaFanOnExit(); } catch { }
            // Unregistering first stops further callbacks before the event handle is disposed.
            _showMainWait?.Unregister(null);
            _showMainEvent?.Dispose();
            if (_ownsInstanceMutex)
            {
                try { _instanceMutex?.ReleaseMutex(); } catch { }
            }
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// The family is resolved by name when the user-level install succeeds. Otherwise it uses a
        /// "path#family" reference when the file exists, and falls back to the bare family name,
        /// which resolves only if the font is available on the system. Any failure leaves both
        /// resource keys unchanged.
        /// </summary>
        private static void ApplyFont()
        {
            try
            {
                var baseDir = AppContext.BaseDirectory;
                var fontDir = Path.Combine(baseDir, "Fonts");
                var regular = Path.Combine(fontDir, "HarmonyOS_Sans_SC_Regular.ttf");
                var bold = Path.Combine(fontDir, "HarmonyOS_Sans_SC_Bold.ttf");
                // 优先用户级安装字体，并按字族名引用
                FontFamily regularFamily, boldFamily;
                if (UserFontInstaller.EnsureInstalled(regular, bold))
                {
                    regularFamily = new FontFamily("HarmonyOS Sans SC");
                    boldFamily = new FontFamily("HarmonyOS Sans SC");
                }
                else
                {
                    // 用户级安装不可用：退回 路径#字族名 方式
                    regularFamily = File.Exists(regular) ? new FontFamily(regular + "#HarmonyOS Sans SC") : new FontFamily("HarmonyOS Sans SC");
                    boldFamily = File.Exists(bold) ? new FontFamily(bold + "#HarmonyOS Sans SC") : new FontFamily("HarmonyOS Sans SC");
                }
                System.Windows.Application.Current.Resources["AppFontFamily"] = regularFamily;
                System.Windows.Application.Current.Resources["AppFontBoldFamily"] = boldFamily;
            }
            catch { }
        }
    }

    /// <summary>
    /// IsDark starts true, but no brush is written until Apply is called. Apply replaces whole
    /// brushes under fixed keys, so DynamicResource consumers pick up the change.
    /// </summary>
    internal static class AppTheme
    {
        internal static bool IsDark { get; private set; } = true;

        // 主题通过替换应用资源中的画刷切换（键名不变）
        internal static void Apply(bool dark)
        {
            IsDark = dark;
            var r = System.Windows.Application.Current.Resources;
            if (dark)
            {
                r["WindowBgBrush"] = Brush("#0B0D10");
                r["CardBrush"] = Brush("#FF161A20");
                r["DockBrush"] = Brush("#B3161A20");   // 停靠条半透明
                r["CardBorderBrush"] = Brush("#2AFFFFFF");
                r["ControlBrush"] = Brush("#22FFFFFF");
                r["ControlHoverBrush"] = Brush("#2AFFFFFF");
                r["TextBrush"] = Brush("#F3F5F8");
                r["MutedBrush"] = Brush("#CBD5E1");
                r["HeaderStatBrush"] = Brush("#E2E9F2");
                r["TrackBrush"] = Brush("#35FFFFFF");
                r["PopupBrush"] = Brush("#F21B2029");
                r["SegmentCheckedBackgroundBrush"] = Brush("#22FFFFFF");
                r["SegmentCheckedForegroundBrush"] = Brush("#F3F5F8");
            }
            else
            {
                r["WindowBgBrush"] = Brush("#F7F8FA");
                r["CardBrush"] = Brush("#FFFFFFFF");
                r["DockBrush"] = Brush("#CCFFFFFF");
                r["CardBorderBrush"] = Brush("#33000000");
                r["ControlBrush"] = Brush("#1A000000");
                r["ControlHoverBrush"] = Brush("#26000000");
                r["TextBrush"] = Brush("#1B2029");
                r["MutedBrush"] = Brush("#5A6574");
                r["HeaderStatBrush"] = Brush("#3E4A59");
                r["TrackBrush"] = Brush("#26000000");
                r["PopupBrush"] = Brush("#FFFFFFFF");
                r["SegmentCheckedBackgroundBrush"] = Brush("#1A3B82F6");   // 蓝色 10% 底
                r["SegmentCheckedForegroundBrush"] = Brush("#1B2029");
            }

            // Reapplied because the freshly created CardBrush carries the alpha from its hex
            // string, and the configured opacity must override it.
            ApplyCardOpacity();
        }

        // ui_card_opacity（0=全透明~100=不透明）只调 CardBrush 的 Alpha 通道
        internal static void ApplyCardOpacity()
        {
            try
            {
                // A missing key returns null, which this pattern also rejects, so there is nothing
                // to adjust.
                if (System.Windows.Application.Current.Resources["CardBrush"] is not System.Windows.Media.SolidColorBrush brush) return;
                // The configured value is clamped first, so 150 becomes 100 (alpha 255); 50 gives
                // Math.Round(127.5) = 128.
                var percent = Math.Clamp(AppConfig.Get("ui_card_opacity", 100), 0, 100);
                var c = brush.Color;
                c.A = (byte)Math.Round(percent * 255.0 / 100.0);
                // A new brush is stored rather than modifying the old one, so the resource entry
                // changes and dynamic references update.
                System.Windows.Application.Current.Resources["CardBrush"] = new System.Windows.Media.SolidColorBrush(c);
            }
            catch { }
        }

        private static SolidColorBrush Brush(string hex)
        {
            // ConvertFromString throws on an invalid string; Apply has no catch, so the error
            // reaches its caller.
            return new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
    }

    /// <summary>
    /// 程序显示版本号。读取次序：<c>AssemblyInformationalVersion</c>（去掉 +... 后缀）
    /// → 文件的 ProductVersion → 程序集版本号；均不可用时为空串。
    /// </summary>
    public static class AppVersion
    {
        /// <summary>
        /// Sources are tried in order and the first non-blank one wins; any exception returns an
        /// empty string.
        /// </summary>
        private static string Resolve()
        {
            try
            {
                var asm = typeof(AppVersion).Assembly;
                var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrWhiteSpace(info))
                {
                    // 附加的构建提交信息（+... 后缀）不属于显示版本号
                    var plus = info.IndexOf('+');
                    // "1.2.3+abc" becomes "1.2.3"; with plus > 0 required, a string that starts
                    // with '+' is kept whole.
                    return (plus > 0 ? info[..plus] : info).Trim();
                }
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(asm.Location).ProductVersion;
                if (!string.IsNullOrWhiteSpace(fileVersion))
                {
                    return fileVersion.Trim();
                }
                return asm.GetName().Version?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // 显示用版本号（无 v 前缀）
        public static string Display { get; } = Resolve();
    }
}
