/*
 * A WPF window that edits the CPU and GPU fan curves of one performance mode. It loads points
 * through FanCurveLoadService and writes them through the FanCurveSaveService path chosen by
 * FanCurveTarget's mold and backend. Loads are skipped while edits are pending or a curve is being
 * dragged, so the reloads triggered by PerfModeService events and by a 450 ms one-shot timer never
 * overwrite the user's work. A static list of open editors supports app-wide unsaved-change
 * checks. A static event keeps the CPU/GPU independent-control checkbox and GPU editability in
 * step across windows.
 */
using System.Windows;
using System.Windows.Controls;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel.Hardware;
using CalleVel.Mode;
using WpfMessageBox = System.Windows.MessageBox;

namespace L_Welvolin.WpfP0
{
    public partial class FanCurveWindow : Window
    {
        /// <summary>
        /// Shared by every instance; weak references let a window that was never removed still be
        /// collected, and OnClosed prunes dead entries along with the closing window.
        /// </summary>
        private static readonly List<WeakReference<FanCurveWindow>> OpenEditors = new();

        private string _modeId;
        /// <summary>
        /// Set by MarkDirty on any curve Changed event and by a local default restore, cleared by
        /// saves that report it. While it is true, LoadFromHardware does nothing and closing the
        /// window asks for confirmation.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// One-shot timer: every mode-change event restarts it, and its tick stops it before doing
        /// a forced reload, so each burst of events ends with one extra reload 450 ms after the
        /// last event.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _activeModeRefreshTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(450),
        };
        /// <summary>
        /// True while code, not the user, sets GcuRespectiveCheck.IsChecked, so that
        /// GcuRespective_Changed ignores the resulting event instead of sending a switch request.
        /// </summary>
        private bool _syncingRespective;
        private bool _hasRespectiveSwitch;
        /// <summary>
        /// The backend switch exists and the CPU section is shown; this gates both the checkbox
        /// visibility and the automatic enable on open.
        /// </summary>
        private bool _respectiveAvailable;
        /// <summary>
        /// Makes the automatic enable run at most once per window, even if Loaded fires again.
        /// </summary>
        private bool _respectiveAutoTried;

        private static L_Welvolin.WpfP0.Services.FanCurveMold Mold => FanCurveTarget.Mold;

        /// <summary>
        /// Windows that were already collected are skipped. The result is true as soon as one live
        /// editor reports real differences.
        /// </summary>
        internal static bool HasAnyUnsavedChanges()
        {
            foreach (var reference in OpenEditors)
            {
                if (reference.TryGetTarget(out var window) && window.HasRealUnsavedChanges())
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A set _dirty flag can be stale. If the user drags a point away and back, the duties
        /// match the saved ones again, and the flag is cleared here. Only duties are compared, not
        /// temperatures. If loading the settings throws, the edits are treated as unsaved.
        /// </summary>
        internal bool HasRealUnsavedChanges()
        {
            if (!_dirty) return false;
            try
            {
                var settings = ModeSettings.Load(_modeId);
                if (SameDuties(CpuCurve.Duties, settings.CpuFanDuty) &&
                    SameDuties(GpuCurve.Duties, settings.GpuFanDuty))
                {
                    _dirty = false;
                    return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// A missing saved array or a length mismatch counts as different; for example, 16 current
        /// duties against a null saved array gives false.
        /// </summary>
        private static bool SameDuties(int[] current, int[]? saved)
        {
            if (saved == null || saved.Length != current.Length)
                return false;
            for (var i = 0; i < current.Length; i++)
                if (current[i] != saved[i]) return false;
            return true;
        }

        /// <summary>
        /// Only clears the flags, so closing no longer prompts; the curve points shown are left as
        /// they are.
        /// </summary>
        internal static void DiscardAllUnsavedChanges()
        {
            foreach (var reference in OpenEditors)
            {
                if (reference.TryGetTarget(out var window))
                    window._dirty = false;
            }
        }

        public FanCurveWindow(string modeId, bool showCpu = true, bool showGpu = true)
        {
            InitializeComponent();
            OpenEditors.Add(new WeakReference<FanCurveWindow>(this));
            _modeId = modeId;
            // Any exception in this block is swallowed. Flags not yet assigned keep their false
            // default, which makes ApplyRespectiveVisual treat the GPU curve as editable.
            try
            {
                // A mode with no stored FanCurveOn value shows push-on.
                PushFanCurveCheck.IsChecked = ModeSettings.Load(modeId).FanCurveOn ?? true;
                var hw = FanCurveTarget.Hw;
                // 只看真实后端；不做探针。
                var gcuBackend = FanCurveTarget.Kind == FanCurve.FanCurveBackendKind.Gcu;
                // The switch is offered only when the active backend is GCU and the hardware
                // reports a live GCU connection.
                _hasRespectiveSwitch = gcuBackend && hw?.IsGcuConnected == true;
                // 后端无开关或不显示 CPU 区时隐藏整条。
                _respectiveAvailable = _hasRespectiveSwitch && showCpu;
                GcuRespectiveCheck.Visibility = _respectiveAvailable
                    ? Visibility.Visible : Visibility.Collapsed;
                GcuRespectiveCheck.IsChecked = hw?.FanRespective == true;
                Logger.WriteLine($"[fan] 独立控制勾选框：后端={FanCurveTarget.Kind}" +
                    $" · GCU连接={hw?.IsGcuConnected == true}" +
                    $" · 固件上报该字段={hw?.SupportsFanRespective == true}" +
                    $" · 当前值={hw?.FanRespective == true}" +
                    $" ⇒ 显示={_respectiveAvailable}");
            }
            catch
            {
            }
            CpuSection.Visibility = showCpu ? Visibility.Visible : Visibility.Collapsed;
            GpuSection.Visibility = showGpu ? Visibility.Visible : Visibility.Collapsed;
            // The GPU section is hidden for the Wujie SMU APU target, when the hardware explicitly
            // reports no GPU curve support (a null Hw leaves it shown), or when the EC five-point
            // curve is in use.
            if (FanCurveTarget.IsWujieSmuApu)
                GpuSection.Visibility = Visibility.Collapsed;
            if (FanCurveTarget.Hw?.SupportsGpuFanCurve == false || EcFanFivePoint.InUse)
                GpuSection.Visibility = Visibility.Collapsed;
            // 按加载期间已确定的状态一次性定型，后续切换走事件。
            ApplyRespectiveVisual(GcuRespectiveCheck.IsChecked == true);
            // 其他窗口（如性能档页）改了独立控制时，本窗口的勾选框与 GPU 可用性同步刷新。
            RespectiveStateChanged += OnRespectiveStateChanged;
            // Only the Obtaza mold uses the loop and sync options, and LoadFromHardware and
            // Apply_Click read them only in that case.
            if (Mold == FanCurveMold.Obtaza)
            {
                ObtazaLoopCheck.Visibility = Visibility.Visible;
                ObtazaSyncCheck.Visibility = Visibility.Visible;
            }
            if (!WpfBackend.ResolveFanCurveSupport(FanCurveTarget.LegacyFanCurve))
                HintText.Text = WpfStrings.FanCurveWindow_xaml_Text;
            CpuCurve.Changed += MarkDirty;
            GpuCurve.Changed += MarkDirty;
            Closing += OnClosing;
            Closed += OnClosed;
            _activeModeRefreshTimer.Tick += (_, _) =>
            {
                _activeModeRefreshTimer.Stop();
                OnActiveModeChanged(force: true);
            };
            // Null-conditional subscription: if no service instance exists, no mode-change reloads
            // happen.
            PerfModeService.Instance?.ActiveChanged += OnActiveModeChanged;
            PerfModeService.Instance?.Applied += OnAppliedMode;
            // The first load runs before the window is shown; the Loaded handler below repeats it
            // at Background priority after layout, unless the user has already begun editing.
            LoadFromHardware();
            Loaded += async (_, _) => await TryEnableRespectiveOnOpenAsync();
            Loaded += (_, _) => Dispatcher.BeginInvoke(() =>
            {
                if (!_dirty && !CpuCurve.IsDragging && !GpuCurve.IsDragging)
                    LoadFromHardware();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Undoes the subscriptions made in the constructor so the static event and the service no
        /// longer reference this window.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            OpenEditors.RemoveAll(reference =>
                !reference.TryGetTarget(out var window) || window == this);
            var service = PerfModeService.Instance;
            if (service != null)
            {
                service.ActiveChanged -= OnActiveModeChanged;
                service.Applied -= OnAppliedMode;
            }
            _activeModeRefreshTimer.Stop();
            RespectiveStateChanged -= OnRespectiveStateChanged;
            // SaveWujie receives this window as well, and StopWujie is given the same instance
            // when the window closes.
            FanCurveSaveService.StopWujie(this, "窗口关闭");
        }

        private void OnAppliedMode(PerfApplyOutcome outcome) => OnActiveModeChanged();

        private void OnActiveModeChanged() => OnActiveModeChanged(false);

        /// <summary>
        /// Callers may raise events off the UI thread, so the call is re-posted to the dispatcher.
        /// A blank displayed mode id is ignored. Otherwise it reloads now and then restarts the
        /// timer for a later forced reload.
        /// </summary>
        private void OnActiveModeChanged(bool force)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => OnActiveModeChanged(force));
                return;
            }
            var modeId = PerfModeService.Instance?.DisplayedModeId;
            if (string.IsNullOrWhiteSpace(modeId))
                return;
            SetModeId(modeId, force);
            _activeModeRefreshTimer.Stop();
            _activeModeRefreshTimer.Start();
        }

        /// <summary>
        /// Same id with no force is a no-op (ordinal compare). When the editor is dirty, the id
        /// still changes but the curves keep their edits, so a later Apply writes them under the
        /// new id.
        /// </summary>
        internal void SetModeId(string modeId, bool force = false)
        {
            if (!force && string.Equals(_modeId, modeId, StringComparison.Ordinal))
                return;
            _modeId = modeId;
            LoadFromHardware();
        }

        /// <summary>
        /// Prepares the window for embedding: it hides the chrome and the first TextBlock child of
        /// each section, which is treated as the section label.
        /// </summary>
        internal void PrepareInline()
        {
            TitleText.Visibility = Visibility.Collapsed;
            HintText.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
            if (CpuSection.Children.Count > 0 && CpuSection.Children[0] is TextBlock cpuLabel)
                cpuLabel.Visibility = Visibility.Collapsed;
            if (GpuSection.Children.Count > 0 && GpuSection.Children[0] is TextBlock gpuLabel)
                gpuLabel.Visibility = Visibility.Collapsed;
        }

        private void MarkDirty()
        {
            _dirty = true;
            StatusText.Text = WpfStrings.FanCurveWindow_xaml_Text_2;
        }

        /// <summary>
        /// Any answer other than Yes cancels the close.
        /// </summary>
        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_dirty) return;
            var r = WpfMessageBox.Show(
                this,
                WpfStrings.FanCurveWindow_xaml_MessageBoxShowthis,
                "L-Welvolin", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes)
                e.Cancel = true;
        }
        
        /// <summary>
        /// Each guard leaves the current curves untouched. The Obtaza checkboxes are updated only
        /// when the load supplies values. The EC five-point path loads only the CPU curve, does
        /// nothing if the read fails, and never persists.
        /// </summary>
        private void LoadFromHardware()
        {
            if (!FanCurveTarget.Available)
                return;
            if (_dirty)
                return;
            // 拖拽中的曲线：加载不能覆盖用户的在途编辑。
            if (CpuCurve.IsDragging || GpuCurve.IsDragging)
                return;
            var load = FanCurveLoadService.Load(_modeId);
            if (load.ObtazaLoop.HasValue)
                ObtazaLoopCheck.IsChecked = load.ObtazaLoop.Value;
            if (load.ObtazaSync.HasValue)
                ObtazaSyncCheck.IsChecked = load.ObtazaSync.Value;
            if (EcFanFivePoint.InUse)
            {
                if (EcFanFivePoint.TryRead(out var five))
                    CpuCurve.LoadPoints(EcFanFivePoint.Count, five);
                return;
            }
            CpuCurve.Load(load.CpuTemps, load.CpuDuties);
            GpuCurve.Load(load.GpuTemps, load.GpuDuties);
            // The load result decides whether the hardware curve is written to settings for a mode
            // that has none stored.
            if (load.PersistIfMissing)
                PersistHardwareCurveIfMissing(load.CpuSaved, load.GpuSaved);
        }

        /// <summary>CPU/GPU 独立控制开关被改变时通知其他性能档窗口同步自己的勾选框与 GPU 可用性。</summary>
        internal static event Action<bool>? RespectiveStateChanged;

        /// <summary>
        /// Queued on this window's dispatcher. The raising window also receives its own event, and
        /// setting its checkbox to the same value goes through the _syncingRespective guard, so no
        /// second switch is sent.
        /// </summary>
        private void OnRespectiveStateChanged(bool on) =>
            Dispatcher.BeginInvoke(new Action(() => ApplyRespectiveState(on)));

        /// <summary>当前 GCU 控制器是否为 CPU/GPU 各自独立风扇控制。</summary>
        internal bool RespectiveOn => GcuRespectiveCheck.IsChecked == true;

        internal void ApplyRespectiveState(bool on)
        {
            _syncingRespective = true;
            GcuRespectiveCheck.IsChecked = on;
            _syncingRespective = false;
            ApplyRespectiveVisual(on);
        }

        /// <summary>
        /// Without a backend switch, CPU and GPU share one curve and the GPU curve stays editable.
        /// With the switch off, the GPU curve is disabled and dimmed to 0.45 opacity.
        /// </summary>
        private void ApplyRespectiveVisual(bool on)
        {
            // 后端没有这个开关时本来就共享同一条曲线，一律可用。
            var gpuEditable = !_hasRespectiveSwitch || on;
            GpuCurve.IsEnabled = gpuEditable;
            GpuCurve.Opacity = gpuEditable ? 1 : 0.45;
        }

        /// <summary>
        /// Runs once on open. It does nothing if the switch is unavailable, the hardware or service
        /// is missing, or independent control is already on. The checkbox is set before the await,
        /// then reverted to the hardware's read-back value if the switch did not apply. Only
        /// success is broadcast to other windows.
        /// </summary>
        private async Task TryEnableRespectiveOnOpenAsync()
        {
            if (_respectiveAutoTried || !_respectiveAvailable) return;
            _respectiveAutoTried = true;
            var hw = FanCurveTarget.Hw;
            var service = WpfBackend.Service;
            if (hw == null || service == null || hw.FanRespective) return;
            ApplyRespectiveState(true);
            if (!await service.SwitchFanRespective(true))
            {
                ApplyRespectiveState(hw.FanRespective);
                StatusText.Text = "开启独立控制未生效（回读与请求不符）";
                return;
            }
            StatusText.Text = "已自动开启 CPU/GPU 独立控制";
            RespectiveStateChanged?.Invoke(true);
        }

        /// <summary>
        /// Ignored while the checkbox is being synced, and before Loaded, when the constructor's
        /// initial IsChecked assignment would otherwise send a request.
        /// </summary>
        private async void GcuRespective_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingRespective || !IsLoaded) return;
            var hw = FanCurveTarget.Hw;
            var service = WpfBackend.Service;
            if (hw == null || service == null) return;
            var requested = GcuRespectiveCheck.IsChecked == true;
            // Disabled during the await so that repeated clicks cannot queue overlapping switch
            // requests; the finally block always re-enables it.
            GcuRespectiveCheck.IsEnabled = false;
            try
            {
                var applied = await service.SwitchFanRespective(requested);
                // If the request was not applied, the checkbox goes back to the hardware value
                // silently; visuals and the broadcast happen only when it was applied.
                if (!applied)
                {
                    _syncingRespective = true;
                    GcuRespectiveCheck.IsChecked = hw.FanRespective;
                    _syncingRespective = false;
                }
                StatusText.Text = applied
                    ? requested
                        ? "已开启 CPU/GPU 独立控制"
                        : "已关闭 CPU/GPU 独立控制"
                    : "切换独立控制未生效（回读与请求不符）";
                if (applied)
                {
                    ApplyRespectiveVisual(requested);
                    RespectiveStateChanged?.Invoke(requested);
                }
            }
            catch (Exception ex)
            {
                _syncingRespective = true;
                GcuRespectiveCheck.IsChecked = hw.FanRespective;
                _syncingRespective = false;
                StatusText.Text = "切换独立控制失败：" + ex.Message;
            }
            finally
            {
                GcuRespectiveCheck.IsEnabled = true;
            }
        }

        /// <summary>
        /// Save paths are tried in a fixed order: NucUmi, Obtaza, Wujie SMU APU, EC, then GCU, and
        /// only the GCU path requires a live connection. The first four honour PreserveDirty, while
        /// GCU always takes save.Dirty. PushFanCurveCheck?.IsChecked != false treats an
        /// indeterminate (null) state as push.
        /// </summary>
        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (!FanCurveTarget.Available)
            {
                StatusText.Text = WpfStrings.FanCurveWindow_xaml_Text_3;
                return;
            }
            if (Mold == FanCurveMold.NucUmi)
            {
                try
                {
                    var save = FanCurveSaveService.SaveNuc(_modeId, CpuCurve.Duties, GpuCurve.Duties,
                        CpuCurve.Temperatures, GpuCurve.Temperatures,
                        PushFanCurveCheck?.IsChecked != false);
                    if (!save.PreserveDirty) _dirty = save.Dirty;
                    StatusText.Text = save.Detail;
                }
                catch (Exception ex)
                {
                    StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
                }
                return;
            }
            if (Mold == FanCurveMold.Obtaza)
            {
                try
                {
                    // Obtaza takes temperatures as ints, converted by TempsToInts to a fixed
                    // length of 16.
                    var save = FanCurveSaveService.SaveObtaza(
                        _modeId, CpuCurve.Duties, GpuCurve.Duties,
                        TempsToInts(CpuCurve.Temperatures), TempsToInts(GpuCurve.Temperatures),
                        PushFanCurveCheck?.IsChecked != false,
                        ObtazaLoopCheck.IsChecked == true, ObtazaSyncCheck.IsChecked == true);
                    if (!save.PreserveDirty) _dirty = save.Dirty;
                    StatusText.Text = save.Detail;
                }
                catch (Exception ex)
                {
                    StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
                }
                return;
            }
            if (FanCurveTarget.IsWujieSmuApu)
            {
                try
                {
                    // The Wujie path always saves a shared curve (independent: false), regardless
                    // of the checkbox.
                    var save = FanCurveSaveService.SaveWujie(this, _modeId, CpuCurve.Duties, GpuCurve.Duties,
                        CpuCurve.Temperatures, GpuCurve.Temperatures, independent: false);
                    if (!save.PreserveDirty) _dirty = save.Dirty;
                    StatusText.Text = save.Detail;
                }
                catch (Exception ex)
                {
                    StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
                }
                return;
            }
            if (Mold == FanCurveMold.Ec)
            {
                try
                {
                    var save = FanCurveSaveService.SaveEc(_modeId, CpuCurve.Duties, GpuCurve.Duties,
                        CpuCurve.Temperatures, GpuCurve.Temperatures,
                        PushFanCurveCheck?.IsChecked != false);
                    if (!save.PreserveDirty) _dirty = save.Dirty;
                    StatusText.Text = save.Detail;
                }
                catch (Exception ex)
                {
                    StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
                }
                return;
            }
            if (!FanCurveTarget.IsGcuConnected)
            {
                StatusText.Text = WpfStrings.FanCurveWindow_xaml_Text_3;
                return;
            }
            try
            {
                var save = await FanCurveSaveService.SaveGcuAsync(
                    _modeId, CpuCurve.Duties, GpuCurve.Duties,
                    PushFanCurveCheck?.IsChecked != false,
                    CpuCurve.Temperatures, GpuCurve.Temperatures);
                _dirty = save.Dirty;
                StatusText.Text = save.Detail;
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
            }
        }

        private void PersistHardwareCurveIfMissing(int[]? cpuSaved, int[]? gpuSaved)
        {
            if (!FanCurveTarget.Available) return;
            FanCurveSaveService.PersistDutiesIfMissing(
                _modeId, cpuSaved, gpuSaved, CpuCurve.Duties, GpuCurve.Duties);
        }

        /// <summary>
        /// For EC, NucUmi and Wujie, the built-in default points are only loaded into the editors
        /// and marked dirty; nothing is written until Apply. Other molds ask for confirmation and
        /// then hand control back through FanCurveRestoreService.
        /// </summary>
        private async void RestoreDefault_Click(object sender, RoutedEventArgs e)
        {
            if (!FanCurveTarget.Available)
                return;
            if (Mold == FanCurveMold.Ec || Mold == FanCurveMold.NucUmi || Mold == FanCurveMold.Wujie)
            {
                var wujie = Mold == FanCurveMold.Wujie;
                CpuCurve.Load(wujie
                    ? FanCurveDefaultView.WujieCpuTemperatures
                    : FanCurveDefaultView.CpuTemperatures,
                    wujie ? FanCurveDefaultView.WujieCpuDutyBytes : FanCurveDefaultView.CpuDutyBytes);
                GpuCurve.Load(wujie
                    ? FanCurveDefaultView.WujieGpuTemperatures
                    : FanCurveDefaultView.GpuTemperatures,
                    wujie ? FanCurveDefaultView.WujieGpuDutyBytes : FanCurveDefaultView.GpuDutyBytes);
                _dirty = true;
                StatusText.Text = WpfStrings.L("已载入默认曲线（未下发，点「应用」写入 EC）",
                    "Default curve loaded (not sent; press Apply to write to EC)");
                return;
            }
            var confirm = WpfMessageBox.Show(
                this,
                WpfStrings.L(
                    "将停止自定义风扇曲线、交还固件/EC 自动控制，并清除该档已保存的曲线点位。继续？",
                    "This stops the custom fan curve, returns control to firmware/EC, and clears saved curve points for this mode. Continue?"),
                WpfStrings.L("恢复默认风扇曲线", "Restore default fan curve"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes)
                return;
            try
            {
                var outcome = await FanCurveRestoreService.RestoreAsync();
                if (!outcome.Handled)
                {
                    StatusText.Text = WpfStrings.L(
                        "本机不支持恢复默认曲线",
                        "Restoring the default curve is not supported on this machine");
                    return;
                }
                if (outcome.ClearSaved)
                    ClearSavedFanCurve();
                // Explicit curves from the outcome take priority. A hardware reload is used only
                // when the outcome supplies no curves, and _dirty is cleared first because
                // LoadFromHardware returns early while it is set.
                if (outcome.CpuTemps != null && outcome.CpuDuties != null
                    && outcome.GpuTemps != null && outcome.GpuDuties != null)
                {
                    CpuCurve.Load(outcome.CpuTemps, outcome.CpuDuties);
                    GpuCurve.Load(outcome.GpuTemps, outcome.GpuDuties);
                }
                else if (outcome.ReloadFromHardware)
                {
                    _dirty = false;
                    LoadFromHardware();
                }
                // The final flag: success gives false, failure with a reload gives false, and
                // failure without a reload gives true, so the editor still reports the shown curve
                // as unsaved.
                _dirty = !outcome.Success && !outcome.ReloadFromHardware;
                StatusText.Text = outcome.Success
                    ? outcome.Detail
                    : WpfStrings.L("恢复默认失败：", "Restore default failed: ") + outcome.Detail;
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.L("恢复默认失败：", "Restore default failed: ") + ex.Message;
                Logger.WriteLine("[fan] 恢复默认曲线失败：" + ex.GetType().Name + " " + ex.Message);
            }
        }
        
        private void ClearSavedFanCurve()
        {
            FanCurveSaveService.ClearSavedDuties(_modeId);
        }

        /// <summary>
        /// Always returns 16 values: a 10-entry input yields 10 copied values followed by 6 zeros,
        /// and entries beyond 16 are dropped.
        /// </summary>
        private static int[] TempsToInts(byte[] temps)
        {
            var t = new int[16];
            for (var i = 0; i < t.Length && i < temps.Length; i++) t[i] = temps[i];
            return t;
        }

        /// <summary>
        /// Close goes through OnClosing, so pending edits still trigger the confirmation prompt.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
