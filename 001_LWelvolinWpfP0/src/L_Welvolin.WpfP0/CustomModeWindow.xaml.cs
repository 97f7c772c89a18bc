/*
 * Edits performance-mode settings. It loads a mode's PerfModeSettings into sliders, switches and
 * combos, tracks unapplied edits by comparing a pipe-joined UI signature against a snapshot, and
 * applies the edited values along one of several routes. The route is chosen from WpfBackend
 * machine flags. Picking a mode in ModeCombo calls ApplyMode at once, then starts a 400 ms
 * debounced activation through PerfModeService, and a sequence counter drops stale activations.
 * The flags _loadingUi, _syncingPowerWalls and _syncingPl4Unit, plus the _modeComboSyncDepth
 * counter, gate the handlers so that programmatic changes neither mark the form dirty nor loop
 * through the PL1/PL2/PL4 coupling, which keeps PL1 at or below PL2 and raises PL4 to at least PL2
 * + 20 W, capped at the PL4 slider maximum. Firmware-profile editing swaps the mode list for one
 * synthesized entry and only saves, and a 2-second timer polls power-wall status text off the UI
 * thread.
 */
using L_Welvolin.WpfP0.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Mode;
using CalleVel.Properties;
using System.Windows.Input;
using System.Windows.Media;
using CalleVel.Display;
using System.Windows.Threading;

namespace L_Welvolin.WpfP0
{
    /// <summary>
    /// WPF 高级自定义功耗墙窗口。
    /// </summary>
    public partial class CustomModeWindow : Window
    {
        /// <summary>
        /// Suffix appended to a power-wall label when the backend reports that wall as unset;
        /// re-read from WpfStrings on every access, so a language change is picked up.
        /// </summary>
        private static string UnsetMark => WpfStrings.CustomUnsetMark;
        private static string PowerWallUnsetHint => WpfStrings.CustomPowerWallUnsetHint;
        /// <summary>
        /// Snapshot of ModeSettings.Modes taken by LoadModes, or the single synthesized entry built
        /// by BindFirmwareProfile; ApplyMode, BindMode and SelectModeAsync resolve ids only against
        /// this list.
        /// </summary>
        private readonly List<PerfModeDefinition> _modes = new();
        /// <summary>
        /// Mode whose settings the form shows; null until LoadModes or BindFirmwareProfile finds
        /// one, and Apply, Restore, MarkDirty and the combo sync helpers all do nothing while it is
        /// null.
        /// </summary>
        private PerfModeDefinition? _current;
        /// <summary>
        /// Settings last loaded or applied for _current; EditedSettings copies this record and
        /// overwrites only the fields the form edits, so stored fields the form never shows keep
        /// their values on save.
        /// </summary>
        private PerfModeSettings _settings = PerfModeSettings.Default;
        /// <summary>
        /// True while LoadPowerPlans rebuilds PowerPlanCombo, so the selection changes caused by
        /// Items.Clear and SelectedIndex do not switch the system power plan or save.
        /// </summary>
        private bool _suppressPlanApply;
        /// <summary>
        /// Set by BindFirmwareProfile and cleared by LoadModes; while true, mode switching and
        /// MarkDirty are blocked, ApplyMode returns after raising its event, and Apply saves a
        /// firmware profile instead of activating.
        /// </summary>
        private bool _firmwareMode;
        /// <summary>
        /// A counter rather than a bool so nested programmatic selections stay suppressed, e.g.
        /// LoadModes raises it to 1, ApplyMode inside calls SyncModeComboToCurrent which raises it
        /// to 2, and ModeCombo_SelectionChanged is ignored until both have decremented.
        /// </summary>
        private int _modeComboSyncDepth;
        /// <summary>
        /// Bumped by every user mode switch and by Apply; a debounced activation captures the value
        /// and, if it no longer matches when the delay or activation finishes, it is treated as
        /// stale and skips its UI updates.
        /// </summary>
        private long _modeSwitchSeq;
        /// <summary>
        /// Most recent id picked in the combo; ActivateAndRefreshAsync reloads this id rather than
        /// the one it was started with, in case a later pick arrived meanwhile.
        /// </summary>
        private string? _requestedModeId;
        /// <summary>
        /// Token of the pending 400 ms delay; a newer selection or Apply cancels it so only the
        /// latest request can activate.
        /// </summary>
        private CancellationTokenSource? _modeActivationDebounceCts;
        /// <summary>
        /// True for the whole of LoadSettingsToUi, so slider and switch events raised while loading
        /// are neither marked dirty nor coupled by SyncPowerWalls; PL4 handlers also check it.
        /// </summary>
        private bool _loadingUi;
        /// <summary>
        /// Whether the form holds edits not yet applied; cleared by ApplyMode, by a successful
        /// apply and by a confirmed discard, and rechecked against the signature before prompting.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// BuildUiSignature snapshot taken at the end of LoadSettingsToUi and after an apply that
        /// leaves the form clean; while empty, DirtySummaryText returns the generic text and no
        /// stale-dirty check is made.
        /// </summary>
        private string _cleanUiSignature = "";
        /// <summary>
        /// Re-entry guard for SyncPowerWalls; the normalize helpers and PL4 readback also set it
        /// while moving PL sliders so their own ValueChanged events are not re-coupled or marked
        /// dirty.
        /// </summary>
        private bool _syncingPowerWalls;
        /// <summary>
        /// Suppresses Pl4UnitSwitch_Changed and MarkDirty while code sets the unit switch to a
        /// value read back from the EC rather than a user choice.
        /// </summary>
        private bool _syncingPl4Unit;
        /// <summary>
        /// True while Pl4UnitDefault_Click replays the unit switch handler, so restoring the
        /// default writes the EC without recording it as the desired auto-apply unit.
        /// </summary>
        private bool _pl4DefaultRestoring;
        /// <summary>
        /// Current PL4 unit multiplier, 1 or 2; Pl4UnitSwitch_Changed compares the new unit with it
        /// to rescale the slider, e.g. a value of 80 at unit 1 becomes 160 at unit 2.
        /// </summary>
        private int _pl4Unit = 1; // 0x0727 EC 上限倍率（进页按实测刷新）
        /// <summary>
        /// Prevents overlapping polls when one status read takes longer than the 2-second tick
        /// interval.
        /// </summary>
        private bool _powerWallBusy;
        /// <summary>
        /// Started on Loaded and stopped on Closed, so no status reads run for a closed window;
        /// each tick awaits UpdatePowerWallStatusAsync.
        /// </summary>
        private readonly DispatcherTimer _powerWallTimer = new()
        {
            Interval = TimeSpan.FromSeconds(2),
        };

        // 固件档位编辑
        private int _firmwareVisualMode;
        /// <summary>
        /// Profile index clamped to 0–4 and shown to the user as index + 1.
        /// </summary>
        private int _firmwareProfileIndex;

        /// <summary>
        /// One label per BuildUiSignature field, in the same order; DirtySummaryText names the
        /// label at each position whose value differs, so adding a field to the signature needs a
        /// label at the same index.
        /// </summary>
        private static readonly string[] SignatureLabels =
        [
            "CPU 功耗 SPL", "CPU 功耗 sPPT", "CPU 功耗 fPPT", "CPU 温度墙",
            "GPU 动态加速", "GPU 功耗上限", "风扇灵敏度", "GPU 核心偏移", "GPU 显存偏移",
            "STAPM 时间", "SMU 慢速功率", "SMU 慢速时间", "SMU 快速时间",
            "GPU 功耗限制", "CPU 温度墙开关", "GPU 动态加速开关", "风扇灵敏度开关",
            "GPU 超频开关", "Windows 电源模式", "电源计划", "CPU 睿频模式", "风扇档", "屏幕刷新率",
            "处理器最大频率（插电）", "处理器最大频率（离电）",
        ];

        /// <summary>
        /// The order matters: text boxes are wired first, class-level handlers registered with
        /// handledEventsToo catch value, check and selection changes from any child and funnel them
        /// into MarkDirty, and device ranges and labels are set before LoadModes so loaded values
        /// are clamped into this machine's ranges.
        /// </summary>
        public CustomModeWindow(string? initialModeId = null)
        {
            InitializeComponent();
            WireNumericBoxes();

            // The fan curve editor button is hidden when the backend reports no fan-curve support;
            // FanCurve_Click and the curve apply step both check its visibility.
            if (!WpfBackend.FanCurveSupported())
                FanCurveButton.Visibility = Visibility.Collapsed;

            WindowWorkAreaPolicy.ClampOnLoaded(this, 360, 320);
            // The final true argument also delivers events a child already marked handled;
            // MarkDirty filters out programmatic changes itself through its guard flags.
            AddHandler(Slider.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>((_, _) => MarkDirty()), true);
            AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => MarkDirty()), true);
            AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler((_, _) => MarkDirty()), true);
            // 排除ModeCombo自身触发的SelectionChanged
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, e) =>
            {
                // An added item that belongs to ModeCombo means a mode switch, which
                // ModeCombo_SelectionChanged handles, not a setting edit; every other combo change
                // counts as an edit.
                if (e.AddedItems.OfType<object>().Any(ModeCombo.Items.Contains)) return;
                MarkDirty();
            }), true);
            // The handler is an async lambda; UpdatePowerWallStatusAsync catches its own
            // exceptions, so a failed read only hides the status row.
            _powerWallTimer.Tick += async (_, _) => await UpdatePowerWallStatusAsync();
            Loaded += (_, _) => _powerWallTimer.Start();
            Closed += (_, _) => _powerWallTimer.Stop();
            ApplyDeviceRanges();
            ApplyCpuPowerLabels();
            // Runs last because it ends in ApplyMode, which loads values through SetSlider and
            // relies on the ranges set just above.
            LoadModes(initialModeId);
        }

        /// <summary>
        /// Each text box is paired with its slider; the PL2 and PL4 boxes also get a step after
        /// commit that re-applies the PL1 ≤ PL2 cap and the PL4 floor and rewrites the neighbouring
        /// boxes.
        /// </summary>
        private void WireNumericBoxes()
        {
            Wire(Pl1Text, Pl1Slider, null);
            Wire(Pl2Text, Pl2Slider,
                () => NormalizeAfterPl2Edit());
            Wire(Pl4Text, Pl4Slider,
                () => NormalizeAfterPl4Edit());
            Wire(TccText, TccSlider);
            Wire(StapmTimeText, StapmTimeSlider);
            Wire(SmuSlowLimitText, SmuSlowLimitSlider);
            Wire(SmuSlowTimeText, SmuSlowTimeSlider);
            Wire(SmuFastTimeText, SmuFastTimeSlider);
            Wire(DbText, DbSlider);
            Wire(GpuTgpText, GpuTgpSlider);
            Wire(GpuPowerLimitText, GpuPowerLimitSlider);
            Wire(CoreOffsetText, CoreOffsetSlider);
            Wire(MemoryOffsetText, MemoryOffsetSlider);
            Wire(FanDelayText, FanDelaySlider);
        }

        /// <summary>
        /// Both LostFocus and Enter commit first and only then run afterCommit, so normalization
        /// sees the committed slider value; Enter is marked handled once committed.
        /// </summary>
        private void Wire(TextBox box, Slider slider, Action? afterCommit = null)
        {
            // 手动编辑输入框不触发 ValueChanged，需在失焦/回车时提交
            box.LostFocus += (_, _) => { CommitNumeric(box, slider); afterCommit?.Invoke(); };
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { CommitNumeric(box, slider); afterCommit?.Invoke(); e.Handled = true; }
            };
        }

        /// <summary>
        /// Called after a typed PL4 value; e.g. PL2 65 and typed PL4 70 give a floor of 85, so
        /// slider and box both become 85. The guard flag keeps these slider moves out of
        /// SyncPowerWalls.
        /// </summary>
        private void NormalizeAfterPl4Edit()
        {
            if (_loadingUi || Pl2Slider is null || Pl4Slider is null) return;
            _syncingPowerWalls = true;
            try
            {
                var floor = ApplyPl4Floor();
                if ((int)Math.Round(Pl4Slider.Value) < floor) Pl4Slider.Value = floor;
                if (Pl4Text is not null) Pl4Text.Text = ((int)Math.Round(Pl4Slider.Value)).ToString();
            }
            finally { _syncingPowerWalls = false; }
        }

        /// <summary>
        /// Called after a typed PL2 value: lowers PL1 to PL2 when above it, raises PL4 to PL2 + 20
        /// (capped at the PL4 maximum), then rewrites the PL1 and PL4 boxes; CommitNumeric already
        /// wrote the PL2 box.
        /// </summary>
        private void NormalizeAfterPl2Edit()
        {
            if (_loadingUi || Pl1Slider is null || Pl2Slider is null || Pl4Slider is null) return;
            _syncingPowerWalls = true;
            try
            {
                var pl2 = (int)Math.Round(Pl2Slider.Value);
                if ((int)Math.Round(Pl1Slider.Value) > pl2) Pl1Slider.Value = pl2;
                var floor = ApplyPl4Floor();
                if ((int)Math.Round(Pl4Slider.Value) < floor) Pl4Slider.Value = floor;
                if (Pl1Text is not null) Pl1Text.Text = ((int)Math.Round(Pl1Slider.Value)).ToString();
                if (Pl4Text is not null) Pl4Text.Text = ((int)Math.Round(Pl4Slider.Value)).ToString();
            }
            finally { _syncingPowerWalls = false; }
        }

        /// <summary>
        /// A non-integer leaves the slider untouched and the box reverts to the slider's rounded
        /// value; an integer is clamped first, e.g. typing 120 into a 15–90 slider sets 90. The
        /// bounds are cast with (int), which truncates fractional limits.
        /// </summary>
        private static void CommitNumeric(TextBox box, Slider slider)
        {
            if (int.TryParse(box.Text, out var v))
            {
                v = Math.Clamp(v, (int)slider.Minimum, (int)slider.Maximum);
                slider.Value = v;
            }
            box.Text = ((int)Math.Round(slider.Value)).ToString();
        }

        /// <summary>
        /// AMD CPUs, or backends that use AMD power fields, label the three CPU power rows
        /// SPL/sPPT/fPPT; all others get the localized PL1/PL2 labels and "PL4".
        /// </summary>
        private void ApplyCpuPowerLabels()
        {
            if (WpfBackend.IsAmdCpu() || WpfBackend.UsesAmdPowerFields())
            {
                Pl1Label.Text = "SPL";
                Pl2Label.Text = "sPPT";
                Pl4Label.Text = "fPPT";
            }
            else
            {
                Pl1Label.Text = WpfStrings.Pl1Label_Text;
                Pl2Label.Text = WpfStrings.Pl2Label_Text;
                Pl4Label.Text = "PL4";
            }
        }

        /// <summary>
        /// Called when device limits may have changed: base ranges and labels first,
        /// machine-specific limits next, then the current settings are reloaded so every value is
        /// re-clamped into the new ranges.
        /// </summary>
        internal void RefreshDeviceLimits()
        {
            ApplyDeviceRanges();
            ApplyCpuPowerLabels();

            if (WpfBackend.HwOrProgram is not null)
            {
                ApplyHardwareControlLimits();
            }

            // 在新滑块范围下重新把数值载入 UI
            if (_current is not null)
                LoadSettingsToUi(_settings);

            // 本机功耗配置：解锁 GPU 相关控件
            if (WpfBackend.LocalPowerConfig())
            {
                DbSwitch.IsEnabled = true;
                GpuOcSwitch.IsEnabled = true;
                GpuTgpSlider.IsEnabled = true;
                // The dynamic boost slider is unlocked only while its switch is on, matching
                // DbSwitch_Changed; with the switch off it stays disabled and dimmed.
                if (DbSwitch.IsChecked == true)
                {
                    DbSlider.IsEnabled = true;
                    DbSlider.IsHitTestVisible = true;
                    DbSlider.Opacity = 1.0;
                }
            }
        }

        /// <summary>
        /// 按当前机型把各滑块的边界同步到后端报告的设备范围。
        /// </summary>
        private void ApplyDeviceRanges()
        {
            // Without a hardware controller every slider keeps its XAML range.
            var hw = WpfBackend.HwOrProgram;
            if (hw is null) return;

            // CPU 功耗墙：用后端读到的范围。
            SetRange(Pl1Slider, WpfBackend.Pl1Minimum, WpfBackend.Pl1Maximum);
            SetRange(Pl2Slider, WpfBackend.Pl2Minimum, WpfBackend.Pl2Maximum);
            SetRange(Pl4Slider, WpfBackend.Pl4Minimum, WpfBackend.Pl4Maximum);
            // Logs the backend PL4 diagnostic next to the slider bounds that resulted, so the
            // backend range and the applied range can be compared.
            Logger.WriteErrorIfChanged("pl4-range",
                "[pl4] 自定义窗口范围核对 → " + hw.Pl4Diagnostic() +
                $" · 滑块={Pl4Slider.Minimum}…{Pl4Slider.Maximum}");
            SetRange(TccSlider, WpfBackend.TccMinimum, WpfBackend.TccMaximum);

            // GPU 功耗/动态增强：用后端探测到的范围。
            SetRange(GpuTgpSlider, WpfBackend.GpuTgpMinimum, WpfBackend.GpuTgpMaximum);
            SetRange(DbSlider, WpfBackend.GpuDbMinimum, WpfBackend.GpuDbMaximum);

            // 频偏：用户可设范围。
            SetRange(CoreOffsetSlider, WpfBackend.GpuCoreOffsetUserMinimum, WpfBackend.GpuCoreOffsetUserMaximum);
            SetRange(MemoryOffsetSlider, WpfBackend.GpuMemoryOffsetUserMinimum, WpfBackend.GpuMemoryOffsetUserMaximum);
        }

        /// <summary>
        /// Rejects invalid ranges: a negative minimum or a maximum not above the minimum, e.g. (0,
        /// 0) when the backend has no value, leaves the slider untouched. Unlike SetSliderRange it
        /// also clamps the current value into the new bounds.
        /// </summary>
        private static void SetRange(Slider? slider, int minimum, int maximum)
        {
            if (slider is null || minimum < 0 || maximum <= minimum) return;
            slider.Minimum = minimum;
            slider.Maximum = maximum;
            // 已有值若落在新范围外则钳位。
            slider.Value = Math.Clamp(slider.Value, minimum, maximum);
        }

        /// <summary>
        /// Lifts the scroll viewer's content into the parent grid at row 1 so the editor can be
        /// embedded without its own scrolling; nothing changes unless the parent is a Grid and the
        /// content is a UIElement.
        /// </summary>
        internal void PrepareInline()
        {
            if (ContentScroll.Parent is not Grid inlineGrid || ContentScroll.Content is not UIElement inlineChild) return;
            inlineGrid.Children.Remove(ContentScroll);
            if (inlineChild is FrameworkElement inlineElement) Grid.SetRow(inlineElement, 1);
            inlineGrid.Children.Add(inlineChild);
        }

        public void SetDark(bool dark) { }

        /// <summary>
        /// Rebuilds the mode list and the combo, then selects and applies the target. The sync
        /// depth stays raised for the whole rebuild, so Items.Clear and the SelectedIndex change
        /// never reach the switch handler; ApplyMode is called directly instead.
        /// </summary>
        private void LoadModes(string? selectedId)
        {
            _modeComboSyncDepth++;
            try
            {
                // Leaving firmware-profile editing restores the combo and the management buttons
                // that BindFirmwareProfile hid or disabled.
                _firmwareMode = false;
                ModeCombo.IsEnabled = true;
                NewButton.Visibility = Visibility.Visible;
                RenameButton.Visibility = Visibility.Visible;
                DeleteButton.Visibility = Visibility.Visible;
                ApplyButton.Visibility = Visibility.Visible;
                NewButton.IsEnabled = true;
                RenameButton.IsEnabled = true;
                DeleteButton.IsEnabled = true;
                ApplyButton.IsEnabled = true;

                _modes.Clear();
                _modes.AddRange(ModeSettings.Modes);

                // 优先上次编辑的模式，再取服务内存态 DisplayedModeId / ActiveModeId
                var target = selectedId
                    ?? AppConfig.GetString("customwin_last_mode", null)
                    ?? PerfModeService.Instance?.DisplayedModeId
                    ?? ModeSettings.ActiveModeId;

                // 查找目标模式
                var targetMode = _modes.FirstOrDefault(m => string.Equals(m.Id, target, StringComparison.Ordinal));
                if (targetMode is null)
                {
                    // 回退到第一个自定义模式，再回退到第一个
                    targetMode = _modes.FirstOrDefault(m => m.IsCustom) ?? _modes.FirstOrDefault();
                }
                // With no modes at all, the method returns before the combo is cleared, leaving
                // _current and the previous items as they were.
                if (targetMode is null) return;

                // 判断目标模式类型
                target = targetMode.Id;
                // The combo never mixes built-in and custom modes; the target's kind decides which
                // set is listed, e.g. editing a custom mode lists only custom modes.
                var isCustomMode = targetMode.IsCustom;

                // 构建下拉列表：只添加同类型模式（标准模式或自定义模式）
                ModeCombo.Items.Clear();
                foreach (var mode in _modes)
                {
                    // 只添加同类型的模式
                    if (isCustomMode && !mode.IsCustom) continue; // 如果编辑自定义，跳过标准模式
                    if (!isCustomMode && mode.IsCustom) continue; // 如果编辑标准，跳过自定义模式

                    // 目标模式始终添加；其他模式需通过固件过滤
                    if (!isCustomMode && !string.Equals(mode.Id, target, StringComparison.Ordinal))
                    {
                        // Built-in modes other than the target appear only if IsOffered for the
                        // current hardware; the target is always listed so the editor can still
                        // show it.
                        if (!Services.PerfModeCapabilities.IsOffered(mode, WpfBackend.HwOrProgram)) continue;
                    }

                    ModeCombo.Items.Add(new ComboBoxItem
                    {
                        Content = ModeName(mode),
                        Tag = mode.Id
                    });
                }

                // 选中目标项
                for (var idx = 0; idx < ModeCombo.Items.Count; idx++)
                {
                    // Items are matched by their Tag id with ordinal comparison, the same key used
                    // for _modes lookups.
                    if (ModeCombo.Items[idx] is ComboBoxItem { Tag: string tagId } && string.Equals(tagId, target, StringComparison.Ordinal))
                    {
                        ModeCombo.SelectedIndex = idx;
                        // 选中会触发 SelectionChanged；也可能被合并，这里确保必须执行一次高级设置刷新。
                        ApplyMode(target);
                        return;
                    }
                }
            }
            finally
            {
                _modeComboSyncDepth--;
            }
        }

        /// <summary>
        /// Wheel scrolling at an edge is left unhandled, so an outer container can scroll;
        /// otherwise the content scrolls by the raw wheel delta, e.g. +120 moves the offset up 120
        /// units.
        /// </summary>
        private void ContentScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Handled || ContentScroll is null) return;

            var delta = e.Delta;
            var offset = ContentScroll.VerticalOffset;

            // 顶部上滚、底部下滚交给窗口。
            if (delta > 0 ? offset <= 0 : offset >= ContentScroll.ScrollableHeight)
            {
                return;
            }

            ContentScroll.ScrollToVerticalOffset(offset - delta);
            e.Handled = true;
        }

        /// <summary>
        /// Produces values such as "65|65|100|95|…|False|…|" in the order of SignatureLabels.
        /// Combos contribute their Tag string, the frequency boxes their trimmed text, and switches
        /// "True" or "False".
        /// </summary>
        private string BuildUiSignature()
        {
            const string sep = "|";
            return string.Join(sep, new object[]
            {
                SliderValue(Pl1Slider), SliderValue(Pl2Slider), SliderValue(Pl4Slider), SliderValue(TccSlider),
                SliderValue(DbSlider), SliderValue(GpuTgpSlider), SliderValue(FanDelaySlider), SliderValue(CoreOffsetSlider), SliderValue(MemoryOffsetSlider),
                SliderValue(StapmTimeSlider), SliderValue(SmuSlowLimitSlider), SliderValue(SmuSlowTimeSlider), SliderValue(SmuFastTimeSlider),
                SliderValue(GpuPowerLimitSlider),
                TccSwitch.IsChecked == true, DbSwitch.IsChecked == true, FanSensitivitySwitch.IsChecked == true, GpuOcSwitch.IsChecked == true,
                SelectedTag(PowerModeCombo), SelectedTag(PowerPlanCombo), SelectedTag(CpuBoostCombo), SelectedTag(RefreshCombo),
                ProcFreqAcBox?.Text.Trim() ?? "", ProcFreqDcBox?.Text.Trim() ?? ""
            });
        }

        /// <summary>
        /// Programmatic changes are ignored while loading, syncing, in firmware mode, during combo
        /// sync or with no mode. The first real edit switches the Apply caption; later edits only
        /// refresh the summary of changed fields.
        /// </summary>
        private void MarkDirty()
        {
            if (_loadingUi || _firmwareMode || _syncingPowerWalls || _syncingPl4Unit || _modeComboSyncDepth > 0 || _current is null) return;
            if (_dirty)
            {
                StatusText.Text = DirtySummaryText();
                return;
            }
            _dirty = true;
            ApplyButton.Content = WpfStrings.CustomModeWindow_xaml_Content;
            StatusText.Text = DirtySummaryText();
        }

        /// <summary>
        /// Compares the current signature with the clean snapshot position by position and lists
        /// the labels that differ, e.g. only PL2 changed yields the prefix plus "CPU 功耗 sPPT". An
        /// edit moved back to its loaded value produces no differences and shows the fallback text.
        /// </summary>
        private string DirtySummaryText()
        {
            var fallback = WpfStrings.CustomModeWindow_xaml_Text;
            if (string.IsNullOrEmpty(_cleanUiSignature)) return fallback;
            var current = BuildUiSignature().Split('|');
            var clean = _cleanUiSignature.Split('|');
            var changed = new List<string>();
            for (var i = 0; i < current.Length && i < clean.Length; i++)
            {
                if (!string.Equals(current[i], clean[i], StringComparison.Ordinal) && i < SignatureLabels.Length)
                    changed.Add(SignatureLabels[i]);
            }
            return changed.Count == 0 ? fallback : "有未应用修改：" + string.Join("、", changed);
        }

        /// <summary>
        /// Sampling and reading run on a pool thread; ConfigureAwait(true) resumes on the
        /// dispatcher so the TextBlock can be set. IsLoaded is checked after the await because the
        /// window may close meanwhile, and blank text hides the row.
        /// </summary>
        private async Task UpdatePowerWallStatusAsync()
        {
            if (_powerWallBusy) return;
            _powerWallBusy = true;
            try
            {
                var text = await Task.Run(() =>
                {
                    PowerStatusService.SampleLocalPower();
                    return PowerStatusService.ReadPowerWallText();
                }).ConfigureAwait(true);
                if (!IsLoaded) return;
                PowerWallStatusText.Text = text;
                PowerWallStatusText.Visibility = string.IsNullOrWhiteSpace(text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }
            catch
            {
                if (!IsLoaded) return;
                PowerWallStatusText.Visibility = Visibility.Collapsed;
            }
            finally
            {
                _powerWallBusy = false;
            }
        }

        /// <summary>
        /// Obtaza and SMU custom APU machines always get the local-apply hint. Otherwise built-in
        /// emulated modes show their 1-based slot or "?", other built-ins the vendor hint, and
        /// custom modes their slot + 1 (slot 0 shows 1) or the unassigned hint.
        /// </summary>
        private void UpdateRouteHint(PerfModeDefinition mode)
        {
            try
            {
                var hw = WpfBackend.HwOrProgram;
                if (WpfBackend.MachineIsObtaza || WpfBackend.MachineIsSmuCustomApu)
                {
                    RouteHintText.Text = Strings.PerfModeHintLocalApply;
                    return;
                }
                var slot = PerfModeService.Instance?.SlotOf(mode.Id);
                RouteHintText.Text = !mode.IsCustom
                    ? mode.IsEmulatedBuiltIn
                        ? string.Format(Strings.PerfModeHintEmulated, slot.HasValue ? (slot.Value + 1).ToString() : "?")
                        : Strings.PerfModeHintVendor
                    : slot.HasValue
                        ? string.Format(Strings.PerfModeHintCustom, slot.Value + 1)
                        : Strings.PerfModeHintCustomUnassigned;
            }
            catch { RouteHintText.Text = ""; }
        }

        /// <summary>
        /// Display names come from PerfModeText.Name, the same text used in the combo, title and
        /// status lines.
        /// </summary>
        private static string ModeName(PerfModeDefinition mode)
        {
            return PerfModeText.Name(mode);
        }

        /// <summary>
        /// Re-parents ActionPanel into the header and compacts every button for a wide inline
        /// layout; the fan curve button is hidden there.
        /// </summary>
        internal void PrepareWideInline()
        {
            FanCurveButton.Visibility = Visibility.Collapsed;
            if (ActionPanel.Parent is Panel actionParent) actionParent.Children.Remove(ActionPanel);
            ActionPanel.Margin = new Thickness(0, 6, 0, 12);
            foreach (var child in ActionPanel.Children)
            {
                if (child is not Button button) continue;
                button.Height = 30;
                button.MinWidth = 78;
                button.Padding = new Thickness(12, 3, 12, 3);
                button.FontSize = 11;
                button.Margin = new Thickness(0, 0, 6, 0);
            }
            HeaderPanel.Children.Add(ActionPanel);
        }

        /// <summary>供 MainWindow 在同一页内复用编辑器并按当前模式选中。</summary>
        public void BindMode(string id)
        {
            // 已在下拉中时只切换显示，避免 LoadModes 重建列表。
            var hasTarget = ModeCombo.Items.OfType<ComboBoxItem>().Any(item =>
            {
                var tag = item.Tag as string;
                return tag is not null && string.Equals(tag, id, StringComparison.Ordinal);
            });
            // Fast path: outside firmware mode, when the id is both in the combo and in _modes,
            // only the settings are switched. Otherwise LoadModes rebuilds everything, which also
            // leaves firmware mode.
            if (!_firmwareMode && hasTarget && _modes.Any(m => string.Equals(m.Id, id, StringComparison.Ordinal)))
            {
                ApplyMode(id);
                return;
            }
            LoadModes(id);
        }

        /// <summary>切换到指定模式并通过性能模式服务激活。</summary>
        public async Task<bool> SelectModeAsync(string id)
        {
            // The form is switched first, then activation runs; ids outside _modes go through
            // BindMode, which may rebuild the list.
            if (_modes.Any(m => string.Equals(m.Id, id, StringComparison.Ordinal)))
                ApplyMode(id);
            else
                BindMode(id);
            var svc = PerfModeService.Instance;
            if (svc is null) return false;
            try
            {
                var hw = WpfBackend.HwOrProgram;
                // On NucUmi family machines the service is only told about the switch and the call
                // counts as success without activation.
                if (WpfBackend.MachineIsNucUmiFamily)
                {
                    svc.NotifyExternalSwitch(id);
                    return true;
                }
                // When the outcome reports no switch, success is decided below by comparing
                // ModeSettings.ActiveModeId with the requested id.
                var outcome = await svc.ActivateAsync(id, "wpf-editor", true).ConfigureAwait(true);
                if (outcome?.ModeSwitched == true)
                {
                    return true;
                }

                // 未报告切换时以当前活动模式为准。
                var mode = ModeSettings.ActiveModeId;
                var ok = string.Equals(mode, id, StringComparison.Ordinal);
                if (!ok)
                    Logger.WriteLine("[perfmode] 配置切换未完成：id=" + id + " ModeSwitched=" + (outcome?.ModeSwitched).ToString());
                return ok;
            }
            catch
            {
                // Any exception counts as not switched, which ActivateAndRefreshAsync reports as a
                // local takeover.
                return false;
            }
        }

        /// <summary>
        /// Ignores programmatic selections and re-selection of the current mode. If the user
        /// declines to discard edits, the combo is reverted; otherwise the form switches at once
        /// under the raised sync depth and a debounced activation starts with a new sequence
        /// number.
        /// </summary>
        private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_firmwareMode || _modeComboSyncDepth > 0) return;
            if (ModeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string id) return;
            if (_current is not null && string.Equals(_current.Id, id, StringComparison.Ordinal)) return;

            if (!ConfirmDiscardUnsavedForModeSwitch())
            {
                RevertModeComboSelection();
                return;
            }

            // The pre-incremented value becomes this switch's ticket; any later switch or Apply
            // makes it stale.
            var seq = ++_modeSwitchSeq;
            _requestedModeId = id;
            _modeComboSyncDepth++;
            try
            {
                ApplyMode(id);
            }
            finally
            {
                _modeComboSyncDepth--;
            }
            _ = DebounceActivateAsync(id, seq);
        }

        /// <summary>
        /// Each call cancels the previous delay, so quick picks activate only the last; e.g. A,
        /// then B 200 ms later cancels A's wait and B activates 400 ms after its own pick. The
        /// sequence check also catches an Apply that started during the delay.
        /// </summary>
        private async Task DebounceActivateAsync(string id, long seq)
        {
            _modeActivationDebounceCts?.Cancel();
            var cts = new CancellationTokenSource();
            _modeActivationDebounceCts = cts;
            StatusText.Text = WpfStrings.L("正在自动切换配置…", "Auto-switching configuration...");
            try
            {
                await Task.Delay(400, cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The token check covers a cancel that races the delay completing; the sequence check
            // covers a newer switch or an Apply.
            if (cts.IsCancellationRequested || seq != _modeSwitchSeq)
                return;
            await ActivateAndRefreshAsync(id, seq).ConfigureAwait(true);
        }

        /// <summary>
        /// After activation a stale sequence skips every UI update. Otherwise the latest requested
        /// mode is reloaded, since activation may have changed stored settings, and the combo is
        /// realigned now and again at background priority.
        /// </summary>
        private async Task ActivateAndRefreshAsync(string id, long seq)
        {
            var switched = false;
            try
            {
                switched = await SelectModeAsync(id).ConfigureAwait(true);
            }
            catch { }

            if (seq != _modeSwitchSeq)
                return;

            var latest = _requestedModeId ?? id;
            if (_modes.Any(m => string.Equals(m.Id, latest, StringComparison.Ordinal)))
                ApplyMode(latest);

            SyncModeComboToCurrent();
            QueueModeComboSync();
            if (_current is not null)
            {
                StatusText.Text = WpfStrings.L("已加载配置：", "Configuration loaded: ") + ModeName(_current)
                                  + (switched ? "" : WpfStrings.L("（本机接管，未改固件档位）", " (local takeover; firmware slot unchanged)"));
            }
        }

        /// <summary>
        /// A stale _dirty is cleared first when the signature equals the clean snapshot, e.g. an
        /// edit undone by hand. Unsaved fan curves count too; Yes discards them and clears _dirty,
        /// No returns false and the caller reverts the combo.
        /// </summary>
        private bool ConfirmDiscardUnsavedForModeSwitch()
        {
            var fanDirty = FanCurveWindow.HasAnyUnsavedChanges();

            // 用最新快照复核，避免残留旧的 _dirty 误报
            if (_dirty && !string.IsNullOrEmpty(_cleanUiSignature)
                && string.Equals(BuildUiSignature(), _cleanUiSignature, StringComparison.Ordinal))
            {
                _dirty = false;
            }

            if (!_dirty && !fanDirty) return true;

            Logger.WriteError("[custom-dirty] 切换配置提示未应用：_dirty=" + _dirty + " fanDirty=" + fanDirty);
            if (ShowDialogMessage(
                    WpfStrings.L("当前配置有未应用的修改（含风扇曲线），切换配置会丢弃这些修改。继续？",
                        "The current configuration has unsaved changes (including fan curves). "
                        + "Switching will discard them. Continue?"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return false;

            FanCurveWindow.DiscardAllUnsavedChanges();
            _dirty = false;
            return true;
        }

        /// <summary>
        /// Puts the combo back on _current's item with the sync depth raised, so the revert does
        /// not start another switch.
        /// </summary>
        private void RevertModeComboSelection()
        {
            if (_current is null) return;
            for (var idx = 0; idx < ModeCombo.Items.Count; idx++)
            {
                if (ModeCombo.Items[idx] is ComboBoxItem { Tag: string tagId }
                    && string.Equals(tagId, _current.Id, StringComparison.Ordinal))
                {
                    _modeComboSyncDepth++;
                    try { ModeCombo.SelectedIndex = idx; }
                    finally { _modeComboSyncDepth--; }
                    return;
                }
            }
        }

        // 模式切换后重新对齐模式下拉，确保高亮与活动模式一致
        private void QueueModeComboSync()
        {
            // Background priority runs the realignment after higher-priority dispatcher work, so
            // it can correct a selection changed later in the same cycle.
            Dispatcher.BeginInvoke(new Action(SyncModeComboToCurrent), DispatcherPriority.Background);
        }

        /// <summary>
        /// SelectedIndex is set only when it differs, under the raised sync depth, so realigning
        /// never triggers ModeCombo_SelectionChanged.
        /// </summary>
        private void SyncModeComboToCurrent()
        {
            if (_current is null) return;
            for (var idx = 0; idx < ModeCombo.Items.Count; idx++)
            {
                if (ModeCombo.Items[idx] is ComboBoxItem { Tag: string tagId }
                    && string.Equals(tagId, _current.Id, StringComparison.Ordinal))
                {
                    if (ModeCombo.SelectedIndex != idx)
                    {
                        _modeComboSyncDepth++;
                        try { ModeCombo.SelectedIndex = idx; }
                        finally { _modeComboSyncDepth--; }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// 编辑固件模式的某个配置档（档位索引钳在 0–4）。
        /// </summary>
        public void BindFirmwareProfile(int visualMode, int profileIndex)
        {
            // The firmware flag is set first, so the SelectedIndex change below and the loading
            // that follows are kept out of mode switching and dirty tracking.
            try
            {
                _firmwareMode = true;
                _firmwareVisualMode = visualMode;
                _firmwareProfileIndex = Math.Clamp(profileIndex, 0, 4);

                // Visual mode 1 maps to Performance, 2 to Quiet, and any other value, including 0,
                // to Balanced.
                var kind = visualMode switch
                {
                    1 => PerfModeKind.Performance,
                    2 => PerfModeKind.Quiet,
                    _ => PerfModeKind.Balanced
                };
                var settings = ModeSettings.Load($"fw{visualMode}p{_firmwareProfileIndex}");
                // 无记录或风扇曲线全空时用厂商默认档
                var cpuFanEmpty = settings.CpuFanDuty is null || settings.CpuFanDuty.All(v => v == 0);
                var gpuFanEmpty = settings.GpuFanDuty is null || settings.GpuFanDuty.All(v => v == 0);
                // A profile is treated as empty when it was never saved or both fan curves are
                // missing or all zero; the vendor default for the kind and profile index then
                // replaces it.
                if (settings.IsUntouched || (cpuFanEmpty && gpuFanEmpty))
                {
                    settings = VendorModeDefaults.ComposeProfile(kind, WpfBackend.HwOrProgram, _firmwareProfileIndex);
                }

                // The synthesized definition carries the built-in id for the kind, not the "fw…"
                // key; FanCurve_Click and Apply use the key from the firmware fields instead.
                var mode = new PerfModeDefinition(PerfModeDefinition.BuiltInId(kind), kind, null, settings);
                _modes.Clear();
                _modes.Add(mode);
                _current = mode;
                _settings = settings;

                ModeCombo.Items.Clear();
                ModeCombo.Items.Add(new ComboBoxItem
                {
                    Content = ModeName(mode) + string.Format(WpfStrings.CustomConfigSuffixFormat, _firmwareProfileIndex + 1),
                    Tag = mode.Id
                });
                ModeCombo.SelectedIndex = 0;
                // The combo holds one disabled entry; new, rename and delete are hidden because a
                // firmware profile cannot be created, renamed or removed here.
                ModeCombo.IsEnabled = false;
                NewButton.Visibility = Visibility.Collapsed;
                RenameButton.Visibility = Visibility.Collapsed;
                DeleteButton.Visibility = Visibility.Collapsed;
                ApplyButton.Visibility = Visibility.Visible;
                ApplyButton.IsEnabled = true;
                LoadSettingsToUi(settings);
                Title = WpfStrings.CustomModeWindow_xaml_Title + ModeName(mode) + string.Format(WpfStrings.CustomConfigSuffixFormat, _firmwareProfileIndex + 1);
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_3;
            }
            catch (Exception ex)
            {
                // An exception shows its message, and any fields already assigned in this method
                // remain in place.
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_4 + ex.Message;
            }
        }

        /// <summary>
        /// Raised by ApplyMode with every id it receives, including in firmware mode before
        /// ApplyMode returns.
        /// </summary>
        internal event Action<string>? ActiveConfigChanged;

        /// <summary>
        /// Reloads the mode's stored settings, dropping unapplied edits, resets dirty state and
        /// captions, updates title, status and route hint, aligns the combo twice, and stores the
        /// id under "customwin_last_mode", which LoadModes tries first next time.
        /// </summary>
        private void ApplyMode(string id)
        {
            ActiveConfigChanged?.Invoke(id);
            if (_firmwareMode)
            {
                return;
            }
            var mode = _modes.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.Ordinal));
            if (mode is null) return;
            _current = mode;
            // Settings come from ModeSettings.Load(id) rather than the PerfModeDefinition in
            // _modes.
            _settings = ModeSettings.Load(id);
            LoadSettingsToUi(_settings);
            _dirty = false;
            ApplyButton.Content = WpfStrings.CpuTuningWindow_xaml_Content;
            Title = WpfStrings.CustomModeWindow_xaml_Title + ModeName(mode);
            StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_5 + ModeName(mode);
            UpdateRouteHint(mode);
            SyncModeComboToCurrent();
            QueueModeComboSync();
            AppConfig.Set("customwin_last_mode", id);
            AppConfig.Flush();
        }

        /// <summary>
        /// Null fields fall back to fixed defaults (PL1/PL2 65, PL4 100, TCC 95, DB 25, TGP 100,
        /// fan delay 300, STAPM 28 s), each clamped by SetSlider. Because _loadingUi blocks
        /// SyncPowerWalls for the whole load, the PL4 floor is applied explicitly after the three
        /// CPU values.
        /// </summary>
        private void LoadSettingsToUi(PerfModeSettings s)
        {
            _loadingUi = true;
            try
            {
                SetSlider(Pl1Slider, Pl1Text, s.Pl1 ?? 65);
            SetSlider(Pl2Slider, Pl2Text, s.Pl2 ?? 65);
            SetSlider(Pl4Slider, Pl4Text, s.Pl4 ?? 100);
            // E.g. stored PL2 65 and PL4 70 give a floor of 85, so PL4 shows 85; the box is
            // rewritten on the next line because ApplyPl4Floor does not touch it.
            ApplyPl4Floor();
            if (Pl4Text is not null) Pl4Text.Text = ((int)Math.Round(Pl4Slider.Value)).ToString();
            TccSwitch.IsChecked = s.TccOn ?? false;
            SetSlider(TccSlider, TccText, s.TccTarget ?? 95);
            DbSwitch.IsChecked = s.GpuDynamicBoostOn ?? false;
            SetSlider(DbSlider, DbText, s.GpuDynamicBoost ?? 25);
            SetSlider(GpuTgpSlider, GpuTgpText, s.GpuTgp ?? 100);
            FanSensitivitySwitch.IsChecked = s.FanSwitchSpeedOn ?? false;
            GpuOcSwitch.IsChecked = s.GpuOverclockOn ?? false;
            SetSlider(FanDelaySlider, FanDelayText, s.FanSwitchSpeedMs ?? 300);
            SetSlider(CoreOffsetSlider, CoreOffsetText, s.GpuCoreOffset ?? 0);
            SetSlider(MemoryOffsetSlider, MemoryOffsetText, s.GpuMemoryOffset ?? 0);
            // Colours the offset boxes for the values just loaded, since the offset handlers that
            // normally do it may not fire when the value is unchanged.
            UpdateGpuOcWarnings();
            DbSlider.IsEnabled = DbSwitch.IsChecked == true;
            TccSlider.IsEnabled = TccSwitch.IsChecked == true;
            // FanSensitivitySwitch 控制风扇延迟滑块，载入时按状态同步。
            FanSensitivitySwitch_Changed(FanSensitivitySwitch, new RoutedEventArgs());
            CoreOffsetSlider.IsEnabled = GpuOcSwitch.IsChecked == true;
            MemoryOffsetSlider.IsEnabled = GpuOcSwitch.IsChecked == true;

            // Combos with no matching tag fall back to index 0, the empty choice.
            SelectComboInt(PowerModeCombo, s.WindowsPowerMode);
            if (ProcFreqAcBox is not null) ProcFreqAcBox.Text = (s.ProcessorMaxFreqAc is int ac) ? ac.ToString() : "";
            if (ProcFreqDcBox is not null) ProcFreqDcBox.Text = (s.ProcessorMaxFreqDc is int dc) ? dc.ToString() : "";
            SelectComboInt(CpuBoostCombo, s.CpuBoost);
            // 刷新率与本机电源计划下拉
            RefreshOptions(s.RefreshHz);
            // The stored plan GUID is selected if it is installed; otherwise the empty first item
            // is selected.
            LoadPowerPlans(s.PowerPlanGuid);

            SetSlider(StapmTimeSlider, StapmTimeText, s.StapmTimeSeconds ?? 28);
            SetSlider(SmuSlowLimitSlider, SmuSlowLimitText, s.SmuSlowLimit ?? 65);
            SetSlider(SmuSlowTimeSlider, SmuSlowTimeText, s.SmuSlowTimeSeconds ?? 28);
            SetSlider(SmuFastTimeSlider, SmuFastTimeText, s.SmuFastTimeSeconds ?? 5);

            // 内置模式显示硬件实读值。
            if (!_firmwareMode && _current?.IsCustom != true && WpfBackend.HwOrProgram is not null)
                LoadLiveHardware();
            // Shows or hides the GPU power-limit row from the current bounds reading, preferring
            // the stored watts when they lie within them.
            RefreshGpuPowerLimit(s.GpuPowerLimitW);

            if (WpfBackend.HwOrProgram is not null)
            {
                ApplyHardwareControlLimits();
                // SMU rows shown here use backend-level flags; the same four rows get their
                // visibility again below from the hardware object's flags, and those later values
                // are what remain.
                var smuPowerRows = CalleVel.Mode.PerfModeCapabilities.UsesSmuForCustomPower(
                    WpfBackend.MachineIsObtaza,
                    WpfBackend.MachineIsObtaza30,
                    WpfBackend.SmuReady(),
                    WpfBackend.MachineIsSmuCustomApu);
                StapmTimeRow.Visibility = smuPowerRows && PawnIO.CpuInfo.IsAMD ? Visibility.Visible : Visibility.Collapsed;
                SmuSlowLimitRow.Visibility = smuPowerRows && PawnIO.CpuInfo.IsAMD ? Visibility.Visible : Visibility.Collapsed;
                SmuSlowTimeRow.Visibility = smuPowerRows ? Visibility.Visible : Visibility.Collapsed;
                SmuFastTimeRow.Visibility = smuPowerRows && PawnIO.CpuInfo.IsAMD ? Visibility.Visible : Visibility.Collapsed;
            }

            var hw = WpfBackend.HwOrProgram;
            var nucN = WpfBackend.NucGpuModeSupported(hw);

            // 自定义模式与固件档可编辑；内置模式的调优卡片只读，系统项与应用按钮始终可用。
            var editable = _firmwareMode || _current?.IsCustom == true;
            var nucLocalControls = hw is not null && WpfBackend.IsIntelCpu() && !WpfBackend.MachineIsNucUmiFamily;
            CpuPowerCard.IsEnabled = editable;
            TempGpuCard.IsEnabled = editable;
            FanCard.IsEnabled = editable;
            SystemCard.IsEnabled = true;
            // Read-only cards are dimmed to 0.45 opacity; the system card and Apply stay enabled
            // because built-in modes can still save system items.
            CpuPowerCard.Opacity = !editable ? 0.45 : 1;
            TempGpuCard.Opacity = !editable ? 0.45 : 1;
            FanCard.Opacity = !editable ? 0.45 : 1;
            SystemCard.Opacity = 1.0;
            ApplyButton.IsEnabled = true;

            // 机型相关卡片/行显示（FeatureVisibility）
            var hwv = WpfBackend.HwOrProgram;
            var hideDgpuRows = !CalleVel.Hardware.FeatureVisibility.DgpuRows(hwv);
            var hasXingyao = hwv is not null && WpfBackend.IsIntelCpu() && WpfBackend.IsXingyaoPlatform && !hwv.IsNucUmiFamily;
            var hasWujieSmu = hwv?.WujieSmuApu ?? false;
            var hasSmuApu = hwv?.SmuCustomApu ?? false;
            var usesBaoSmu = hwv is not null && CalleVel.Mode.PerfModeCapabilities.UsesSmuForCustomPower(
                hwv.UsesObtaza,
                hwv.IsObtaza30Series,
                WpfBackend.SmuReady(),
                hasSmuApu);
            var isGcuTongfang = IsGcuTongfangMachine();
            var isGcuTongfangIntel = IsGcuTongfangIntel();
            // Card and row visibility comes from FeatureVisibility plus the machine flags; the
            // temperature/GPU card and the DB row hide together.
            Pl4Row.Visibility = CalleVel.Hardware.FeatureVisibility.Pl4Row(hwv) ? Visibility.Visible : Visibility.Collapsed;
            DbRow.Visibility = hideDgpuRows || hasXingyao ? Visibility.Collapsed : Visibility.Visible;
            // 温度/GPU 卡只含 DB+TGP；无可见控制行时一起收起
            TempGpuCard.Visibility = hideDgpuRows || hasXingyao ? Visibility.Collapsed : Visibility.Visible;
            // The PL4 unit row appears only on Intel machines in the Tongfang family that are
            // neither Obtaza, NucUmi, Xingyao nor WujieSmuApu.
            var tongfangIntelApu = hwv is not null && !hwv.UsesObtaza && !hwv.IsNucUmiFamily && WpfBackend.IsIntelCpu()
                && (hwv.IsTongfangFamily || WpfBackend.TongfangFamily()) && !WpfBackend.IsXingyaoPlatform
                && hwv?.WujieSmuApu != true;
            Pl4UnitRow.Visibility = tongfangIntelApu ? Visibility.Visible : Visibility.Collapsed;
            // 总开关恢复上次 UI（AppConfig）；进页按 EC 只读刷新
            _syncingPl4Unit = true;
            try
            {
                // The edit panel opens only when the "pl4_edit_open" key exists and is set; a
                // missing key means closed.
                var open = AppConfig.Exists("pl4_edit_open") && AppConfig.Is("pl4_edit_open");
                Pl4EditSwitch.IsChecked = open;
                Pl4UnitControls.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                // On a successful EC read, a doubled unit gives multiplier 2 and otherwise 1; the
                // switch shows that state but stays disabled while the panel is closed.
                if (WpfBackend.EcPl4TryRead(out var d0, out var raw0))
                {
                    _pl4Unit = d0 ? 2 : 1;
                    Pl4UnitSwitch.IsChecked = d0;
                    Pl4UnitSwitch.IsEnabled = open;
                    Logger.WriteErrorIfChanged("pl4-unit-init",
                        "[pl4-unit] 初始 EC 读数=0x" + raw0.ToString("X2") + " ⇒ 双倍EC值=" + d0
                        + " · 外层开关=" + open);
                    Pl4UnitStatus.Text = Pl4StatusText(d0, raw0);
                    if (open)
                    {
                        // With the panel open: the read unit is pushed to the backend, the
                        // per-board default is recorded once, and a saved desired unit may be
                        // applied; if that applies, the EC is read again so the switch shows the
                        // new state.
                        WpfBackend.HwOrProgram?.SetPl4UnitDouble(d0);
                        RecordPl4Default(d0);
                        UpdatePl4SavedHint();
                        if (Services.Pl4UnitAutoApply.ApplyIfNeeded("打开自定义"))
                        {
                            if (WpfBackend.EcPl4TryRead(out var d1, out var raw1))
                            {
                                _pl4Unit = d1 ? 2 : 1;
                                Pl4UnitSwitch.IsChecked = d1;
                                Pl4UnitStatus.Text = Pl4StatusText(d1, raw1);
                            }
                        }
                        RefreshPl4Readback("");
                    }
                }
                else
                {
                    // If the EC read fails, the switch is unchecked and disabled, and an open
                    // panel also clears the backend's unit override.
                    Pl4UnitSwitch.IsChecked = false;
                    Pl4UnitSwitch.IsEnabled = false;
                    Pl4UnitStatus.Text = "本机 EC 地址 0x0727 读取失败（口径按后端回报显示）";
                    if (open) WpfBackend.ClearPl4UnitOverride();
                }
            }
            finally { _syncingPl4Unit = false; }
            UpdatePl4SavedHint();
            // NucUmi machines with an NucArl discrete GPU hide the TGP row, as do machines whose
            // TGP is neither adjustable nor NucUmi.
            var hasDgpu = hwv is not null && hwv.IsNucUmiFamily && hwv.DgpuGeneration == CalleVel.Gpu.DgpuGenerationKind.NucArl;
            var usesTgpLimiter = hwv is not null && (hwv.GpuTgpAdjustable || hwv.IsNucUmiFamily);
            GpuTgpRow.Visibility = hideDgpuRows || hasXingyao || hasDgpu || !usesTgpLimiter ? Visibility.Collapsed : Visibility.Visible;
            FanCard.Visibility = CalleVel.Hardware.FeatureVisibility.FanCard(hwv) ? Visibility.Visible : Visibility.Collapsed;
            StapmTimeRow.Visibility = usesBaoSmu && !hasWujieSmu && PawnIO.CpuInfo.IsAMD ? Visibility.Visible : Visibility.Collapsed;
            SmuSlowLimitRow.Visibility = usesBaoSmu && !hasWujieSmu && PawnIO.CpuInfo.IsAMD ? Visibility.Visible : Visibility.Collapsed;
            SmuSlowTimeRow.Visibility = usesBaoSmu && !hasWujieSmu ? Visibility.Visible : Visibility.Collapsed;
            // The fast-time row is always collapsed here, so EditedSettings stores
            // SmuFastTimeSeconds as null.
            SmuFastTimeRow.Visibility = Visibility.Collapsed;
            // DB 滑块按开关状态启用，未开启时不可拖动
            DbSlider.IsEnabled = DbSwitch.IsChecked == true;
            DbSlider.IsHitTestVisible = DbSlider.IsEnabled;
            DbSlider.Opacity = DbSlider.IsEnabled ? 1 : 0.45;

            // Taken last, after every control is set, so the snapshot matches what the user sees
            // and a later compare only finds real edits.
            _cleanUiSignature = BuildUiSignature();
            }
            finally { _loadingUi = false; }
        }

        /// <summary>
        /// Replaces stored values with current hardware readings; a zero or negative reading leaves
        /// the stored value in place, while the switches and clock offsets are always taken from
        /// hardware.
        /// </summary>
        private void LoadLiveHardware()
        {
            if (WpfBackend.HwOrProgram is null) return;

            // 只读硬件当前值
            if (WpfBackend.Pl1 > 0) SetSlider(Pl1Slider, Pl1Text, WpfBackend.Pl1);
            if (WpfBackend.Pl2 > 0) SetSlider(Pl2Slider, Pl2Text, WpfBackend.Pl2);
            if (WpfBackend.Pl4 > 0) SetSlider(Pl4Slider, Pl4Text, WpfBackend.Pl4);
            if (WpfBackend.TccTarget > 0) SetSlider(TccSlider, TccText, WpfBackend.TccTarget);
            TccSwitch.IsChecked = WpfBackend.TccSwitch;

            if (WpfBackend.GpuTgp > 0) SetSlider(GpuTgpSlider, GpuTgpText, WpfBackend.GpuTgp);
            // On Obtaza machines the GPU power-limit slider shows the current value reported by
            // NvmlHelper, when it is positive.
            if (WpfBackend.MachineIsObtaza && NvmlHelper.TryGetPowerLimitBounds(out _, out _, out var gpuPowerCurrent) && gpuPowerCurrent > 0)
                SetSlider(GpuPowerLimitSlider, GpuPowerLimitText, gpuPowerCurrent);

            DbSwitch.IsChecked = WpfBackend.GpuDbSwitch;
            if (WpfBackend.GpuDb > 0) SetSlider(DbSlider, DbText, WpfBackend.GpuDb);

            FanSensitivitySwitch.IsChecked = WpfBackend.FanSwitchSpeedEnabled;
            if (WpfBackend.FanSwitchSpeed > 0) SetSlider(FanDelaySlider, FanDelayText, WpfBackend.FanSwitchSpeed);

            GpuOcSwitch.IsChecked = WpfBackend.HwGpuOverclockEnabled;
            SetSlider(CoreOffsetSlider, CoreOffsetText, WpfBackend.EffectiveGpuCoreClockOffset);
            SetSlider(MemoryOffsetSlider, MemoryOffsetText, WpfBackend.EffectiveGpuMemoryClockOffset);

            DbSlider.IsEnabled = DbSwitch.IsChecked == true;
            TccSlider.IsEnabled = TccSwitch.IsChecked == true;
            FanSensitivitySwitch_Changed(FanSensitivitySwitch, new RoutedEventArgs());
            CoreOffsetSlider.IsEnabled = GpuOcSwitch.IsChecked == true;
            MemoryOffsetSlider.IsEnabled = GpuOcSwitch.IsChecked == true;
        }

        /// <summary>枚举本机 Windows 电源计划填充下拉；选中当前保存的项。</summary>
        private void LoadPowerPlans(string? selectedGuid)
        {
            // Index 0 is an empty-tag entry meaning no plan change; GUIDs match
            // case-insensitively, and a GUID that is not installed selects index 0.
            _suppressPlanApply = true;
            try
            {
                PowerPlanCombo.Items.Clear();
                PowerPlanCombo.Items.Add(new ComboBoxItem { Content = WpfStrings.CustomModeWindow_Content_4, Tag = "" });
                foreach (var (guid, name) in WpfBackend.WinPowerPlanPlans())
                    PowerPlanCombo.Items.Add(new ComboBoxItem { Content = name, Tag = guid });
                int sel = 0;
                if (!string.IsNullOrWhiteSpace(selectedGuid))
                    for (int i = 1; i < PowerPlanCombo.Items.Count; i++)
                        if (PowerPlanCombo.Items[i] is ComboBoxItem it && string.Equals(it.Tag as string, selectedGuid, StringComparison.OrdinalIgnoreCase))
                        {
                            sel = i;
                            break;
                        }
                PowerPlanCombo.SelectedIndex = sel;
            }
            finally
            {
                _suppressPlanApply = false;
            }
        }

        // 功耗计划选择后立即切换系统电源计划并保存
        private async void PowerPlan_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Takes effect immediately, outside Apply: only PowerPlanGuid is written into stored
            // settings, leaving other unapplied edits alone. The empty entry does nothing, and on
            // failure the combo is rebuilt from the stored GUID.
            if (_suppressPlanApply || _current is null) return;
            if (PowerPlanCombo.SelectedItem is not ComboBoxItem item) return;
            if (item.Tag is not string guid) return;
            if (string.IsNullOrWhiteSpace(guid)) return;
            try
            {
                if (WpfBackend.WinPowerPlanSetActive(guid))
                {
                    _settings = _settings with { PowerPlanGuid = guid };
                    ModeSettings.Save(_current.Id, _settings);
                    StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_6;
                }
                else
                {
                    // 切换失败则回退下拉项
                    StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_7; LoadPowerPlans(_settings.PowerPlanGuid);
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_8 + ex.Message;
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// 按功耗墙是否已设置更新 CPU 功耗/温度标签与提示。
        /// </summary>
        private void ApplyPowerWallVisuals()
        {
            var hw = WpfBackend.HwOrProgram;
            if (hw is null || (!WpfBackend.MachineIsObtaza && !WpfBackend.MachineIsSmuCustomApu))
            {
                Pl1Label.Text = WpfStrings.CustomModeWindow_xaml_Text_9;
                Pl2Label.Text = WpfStrings.CustomModeWindow_xaml_Text_10;
                TccLabel.Text = WpfStrings.CustomModeWindow_xaml_Text_11;
                return;
            }
            var pl1Unset = WpfBackend.ObtazaPl1Unset;
            var pl2Unset = WpfBackend.ObtazaPl2Unset;
            var tempUnset = WpfBackend.ObtazaTempWallUnset;
            var usesSmu = CalleVel.Mode.PerfModeCapabilities.UsesSmuForCustomPower(
                WpfBackend.MachineIsObtaza,
                hw.IsObtaza30Series,
                WpfBackend.SmuReady(),
                WpfBackend.MachineIsSmuCustomApu);
            var pl1Name = usesSmu ? Strings.SmuStapmLimitLabel : WpfStrings.CustomPowerPl1Label;
            var pl2Name = usesSmu ? Strings.SmuFastLimitLabel : WpfStrings.CustomPowerPl2Label;
            Pl1Label.Text = pl1Name + (pl1Unset ? UnsetMark : "");
            Pl2Label.Text = pl2Name + (pl2Unset ? UnsetMark : "");
            TccLabel.Text = WpfStrings.CustomModeWindow_xaml_Text_11 + (tempUnset ? UnsetMark : "");
            Pl1Label.ToolTip = pl1Unset ? PowerWallUnsetHint : null;
            Pl2Label.ToolTip = pl2Unset ? PowerWallUnsetHint : null;
            TccLabel.ToolTip = tempUnset ? PowerWallUnsetHint : null;
            if (_current?.IsCustom is true && _settings.IsUntouched)
            {
                Pl1Slider.Value = Pl1Slider.Minimum;
                Pl2Slider.Value = Pl2Slider.Minimum;
                TccSwitch.IsChecked = false;
                TccSlider.Value = TccSlider.Minimum;
                GpuOcSwitch.IsChecked = false;
                CoreOffsetSlider.Value = 0;
                MemoryOffsetSlider.Value = 0;
            }
        }

        /// <summary>
        /// Shown only on Obtaza machines whose bounds read succeeds with maximum above minimum.
        /// Stored watts within the bounds are used, otherwise the current limit, e.g. bounds 80–140
        /// and a stored value of 150 give the current reading.
        /// </summary>
        private void RefreshGpuPowerLimit(int? savedWatts)
        {
            var minimum = 0;
            var maximum = 0;
            var current = 0;
            var show = WpfBackend.HwOrProgram?.UsesObtaza == true
                && NvmlHelper.TryGetPowerLimitBounds(out minimum, out maximum, out current)
                && maximum > minimum;
            GpuPowerLimitRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;
            GpuPowerLimitSlider.Minimum = minimum;
            GpuPowerLimitSlider.Maximum = maximum;
            var v = savedWatts is int sw && sw >= 0 && sw <= maximum && sw >= minimum ? sw : current;
            SetSlider(GpuPowerLimitSlider, GpuPowerLimitText, v);
        }

        /// <summary>
        /// Applies the same validity rule as SetRange but does not set Value; callers that need the
        /// current value re-clamped do it themselves.
        /// </summary>
        private static void SetSliderRange(Slider slider, int min, int max)
        {
            if (min < 0 || max <= min) return;
            slider.Minimum = min;
            slider.Maximum = max;
        }

        /// <summary>
        /// 本机是否为装有 GCU 服务的同方机型（排除宝龙达与 NUC 系列）。
        /// </summary>
        private static bool IsGcuTongfangMachine()
        {
            // True only with a hardware controller present, on a machine that is neither Obtaza
            // nor NucUmi, and with the GCU service installed.
            if (WpfBackend.HwOrProgram is null) return false;
            return !WpfBackend.MachineIsObtaza && !WpfBackend.MachineIsNucUmiFamily
                && WpfBackend.IsGcuServiceInstalled;
        }

        /// <summary>
        /// 装有 GCU 服务的同方 Intel 机型（非兴耀平台）。
        /// </summary>
        private static bool IsGcuTongfangIntel()
        {
            var hw = WpfBackend.HwOrProgram;
            return IsGcuTongfangMachine() && WpfBackend.IsIntelCpu() && !WpfBackend.IsXingyaoPlatform;
        }

        /// <summary>
        /// 按机型把 CPU/GPU/风扇控制项的范围与可用状态锁在当前可下发能力内。
        /// </summary>
        private void ApplyHardwareControlLimits()
        {
            // Ranges are layered and later steps overwrite earlier ones: base or SMU ranges,
            // local-config PL1/PL2 caps, GCU PL4 fallback, EC unit cap, GPU ranges, Xingyao fixed
            // limits, NucUmi fallbacks; then enable states, and finally a 1000 ms cap on the fan
            // delay.
            var hw = WpfBackend.HwOrProgram;
            if (hw is null) return;

            if (WpfBackend.MachineIsSmuCustomApu)
            {
                // SMU 机型：CPU 功耗/温度范围取 SMU 限值。
                Pl1Slider.Minimum = WpfBackend.SmuLimits().Item1;
                Pl1Slider.Maximum = WpfBackend.SmuLimits().Item2;
                Pl2Slider.Minimum = WpfBackend.SmuLimits().Item1;
                Pl2Slider.Maximum = WpfBackend.SmuLimits().Item2;
                TccSlider.Minimum = WpfBackend.SmuLimits().Item3;
                TccSlider.Maximum = WpfBackend.SmuLimits().Item4;
            }
            else
            {
                SetSliderRange(Pl1Slider, WpfBackend.Pl1Minimum, WpfBackend.Pl1Maximum);
                SetSliderRange(Pl2Slider, WpfBackend.Pl2Minimum, WpfBackend.Pl2Maximum);

                // 本机功耗配置：上限按实读 PL1/PL2 加 25W 余量。
                if (WpfBackend.LocalPowerConfig()
                    && WpfBackend.TryReadTurboPl1Pl2(out var cpdPl1, out var cpdPl2))
                {
                    if (cpdPl1 > 0)
                    {
                        // E.g. a turbo PL1 reading of 45 W gives a 15–70 W range, and the current
                        // value is clamped into it.
                        SetSliderRange(Pl1Slider, 15, cpdPl1 + 25);
                        Pl1Slider.Value = Math.Clamp(Pl1Slider.Value, 15, cpdPl1 + 25);
                    }
                    if (cpdPl2 > 0)
                    {
                        SetSliderRange(Pl2Slider, 15, cpdPl2 + 25);
                        Pl2Slider.Value = Math.Clamp(Pl2Slider.Value, 15, cpdPl2 + 25);
                    }
                }
            }

            SetSliderRange(Pl4Slider, WpfBackend.Pl4Minimum, WpfBackend.Pl4Maximum);
            Logger.WriteErrorIfChanged("pl4-range",
                "[pl4] 自定义窗口范围核对 → " + hw.Pl4Diagnostic() +
                $" · 滑块={Pl4Slider.Minimum}…{Pl4Slider.Maximum}");

            // GCU 同方机型：后端未给出有效 PL4 范围时放宽到 5–300W。
            if (IsGcuTongfangMachine())
            {
                // The fixed 5–300 W range is used only when the backend PL4 range fails the same
                // validity rule SetSliderRange applies.
                if (WpfBackend.Pl4Minimum < 0 || WpfBackend.Pl4Maximum <= WpfBackend.Pl4Minimum)
                    SetSliderRange(Pl4Slider, 5, 300);
            }

            // EC PL4 倍率：上限 = 255 × 倍率；能读到实际 PL4 时取实读值 + 50W（不超过 EC 上限）。
            if (WpfBackend.EcPl4TryRead(out var plUnitDouble))
            {
                _pl4Unit = plUnitDouble ? 2 : 1;
                var wattRaw = plUnitDouble ? 2 : 1;
                // E.g. unit 2 gives an EC cap of 510; a turbo PL4 of 120 gives a software cap of
                // 240, and 240 + 50 = 290 is below 510, so the range is 5–290. Unit 1 with a turbo
                // of 230 gives 280, capped to 255.
                var displayCapEc = 255 * wattRaw;
                var usableCap = displayCapEc;
                if (WpfBackend.TryReadTurboPl4(out var turboPl4))
                {
                    var softwareCap = turboPl4 * wattRaw;
                    if (softwareCap > 0) usableCap = Math.Min(softwareCap + 50, displayCapEc);
                }
                SetSliderRange(Pl4Slider, 5, usableCap);
                Pl4Slider.Value = Math.Clamp(Pl4Slider.Value, 5, usableCap);
            }

            SetSliderRange(TccSlider, WpfBackend.TccMinimum, WpfBackend.TccMaximum);
            SetSliderRange(GpuTgpSlider, WpfBackend.GpuTgpMinimum, WpfBackend.GpuTgpMaximum);
            SetSliderRange(DbSlider, WpfBackend.GpuDbMinimum, WpfBackend.GpuDbMaximum);

            // 本机功耗配置：GPU TGP / 动态加速范围取 EC 报告的范围。
            if (WpfBackend.LocalPowerConfig() && WpfBackend.TryGetGpuTgpRange(hw, out var range))
            {
                // The local configuration takes TGP floor and base maximum plus a 0–DbMaxWatts
                // dynamic boost range from the reported GPU range, clamping both current values.
                SetSliderRange(GpuTgpSlider, range.FloorWatts, range.BaseMaxWatts);
                GpuTgpSlider.Value = Math.Clamp(GpuTgpSlider.Value, range.FloorWatts, range.BaseMaxWatts);
                SetSliderRange(DbSlider, 0, range.DbMaxWatts);
                DbSlider.Value = Math.Clamp(DbSlider.Value, 0, range.DbMaxWatts);
            }

            // The fan delay maximum is first capped at 12700 and later at 1000.
            SetSliderRange(FanDelaySlider, WpfBackend.FanSwitchSpeedMinimum,
                Math.Min(WpfBackend.FanSwitchSpeedMaximum, 12700));

            // NucUmi machines without local power configuration use backend ranges with fallbacks
            // and get every tuning switch enabled.
            var nucLocalControl = WpfBackend.MachineIsNucUmiFamily && !WpfBackend.LocalPowerConfig();
            if (WpfBackend.IsIntelCpu() && WpfBackend.IsXingyaoPlatform && !WpfBackend.MachineIsNucUmiFamily
                && !WpfBackend.IsGcuServiceInstalled)
            {
                // Xingyao Intel machines without the GCU service get a fixed 5–100 W range for PL1
                // and PL2, replacing any earlier range.
                SetSliderRange(Pl1Slider, 5, 100);
                SetSliderRange(Pl2Slider, 5, 100);
            }

            // NUC 系列（非本机功耗配置）：按后端范围设置，无有效范围时用兜底值。
            if (nucLocalControl)
            {
                SetSliderRange(Pl1Slider,
                    WpfBackend.Pl1Minimum,
                    WpfBackend.Pl1Maximum);
                SetSliderRange(Pl2Slider,
                    WpfBackend.Pl2Minimum,
                    WpfBackend.Pl2Maximum);
                SetSliderRange(Pl4Slider,
                    WpfBackend.Pl4Minimum,
                    WpfBackend.Pl4Maximum);
                Logger.WriteErrorIfChanged("pl4-range",
                    "[pl4] 自定义窗口范围核对 → " + hw.Pl4Diagnostic() +
                    $" · 滑块={Pl4Slider.Minimum}…{Pl4Slider.Maximum}");
                SetSliderRange(TccSlider,
                    WpfBackend.TccMinimum,
                    WpfBackend.TccMaximum);
                SetSliderRange(GpuTgpSlider,
                    WpfBackend.GpuTgpMinimum,
                    WpfBackend.GpuTgpMaximum);
                SetSliderRange(DbSlider,
                    WpfBackend.GpuDbMinimum,
                    WpfBackend.GpuDbMaximum);

                SetSliderRange(FanDelaySlider,
                    WpfBackend.FanSwitchSpeedMinimum,
                    Math.Min(WpfBackend.FanSwitchSpeedMaximum, 12700));

                if (WpfBackend.TryGetGpuTgpRange(hw, out var nucRange))
                {
                    SetSliderRange(GpuTgpSlider, nucRange.FloorWatts, nucRange.BaseMaxWatts);
                    SetSliderRange(DbSlider, 0, nucRange.DbMaxWatts);
                }

                // Each fallback applies only when the slider still has no valid range, e.g. PL1
                // becomes 5–200 W and TCC 75–100 when the backend gave nothing usable.
                if (Pl1Slider.Maximum <= Pl1Slider.Minimum) SetSliderRange(Pl1Slider, 5, 200);
                if (Pl2Slider.Maximum <= Pl2Slider.Minimum) SetSliderRange(Pl2Slider, 5, 250);
                if (Pl4Slider.Maximum <= Pl4Slider.Minimum) SetSliderRange(Pl4Slider, 5, 250);
                if (TccSlider.Maximum <= TccSlider.Minimum) SetSliderRange(TccSlider, 75, 100);
                if (GpuTgpSlider.Maximum <= GpuTgpSlider.Minimum) SetSliderRange(GpuTgpSlider, 60, 175);
                if (DbSlider.Maximum <= DbSlider.Minimum) SetSliderRange(DbSlider, 0, 30);
                if (FanDelaySlider.Maximum <= FanDelaySlider.Minimum) SetSliderRange(FanDelaySlider, 100, 10000);
            }

            var firmwareMode = _firmwareMode;
            var localPower = WpfBackend.LocalPowerConfig();
            // Each switch is enabled if any of four holds: NucUmi local control, the backend
            // capability flag, firmware-profile editing, or local power configuration.
            TccSwitch.IsEnabled = nucLocalControl || WpfBackend.TccAdjustable || firmwareMode || localPower;
            DbSwitch.IsEnabled = nucLocalControl || WpfBackend.GpuDynamicBoostAdjustable || firmwareMode || localPower;
            GpuTgpSlider.IsEnabled = nucLocalControl || WpfBackend.GpuTgpAdjustable || firmwareMode || localPower;
            FanSensitivitySwitch.IsEnabled = nucLocalControl || WpfBackend.SupportsFanSwitchSpeed || firmwareMode || localPower;
            GpuOcSwitch.IsEnabled = nucLocalControl || WpfBackend.SupportsGpuOverclock || firmwareMode || localPower;
            // Controls whose capability is missing are dimmed, even where firmware mode keeps them
            // enabled.
            if (!WpfBackend.GpuTgpAdjustable && !nucLocalControl && !localPower)
                GpuTgpSlider.Opacity = 0.45;
            if (!WpfBackend.GpuDynamicBoostAdjustable && !nucLocalControl && !localPower)
            {
                DbSwitch.Opacity = 0.45;
                DbSlider.Opacity = 0.45;
            }
            else
            {
                DbSwitch.Opacity = 1;
                if (DbSwitch.IsChecked == true) DbSlider.Opacity = 1;
            }
            // The last cap on the fan delay is 1000 ms whatever the backend reported, and the
            // current value is re-clamped into it.
            FanDelaySlider.Maximum = Math.Min(FanDelaySlider.Maximum, 1000);
            FanDelaySlider.Value = Math.Clamp(FanDelaySlider.Value, FanDelaySlider.Minimum, FanDelaySlider.Maximum);
        }

        /// <summary>解析频率框（留空/非法/超出 400–6000 为 null，0 保留为 0）。</summary>
        private static int? ParseProcFreq(TextBox? box)
        {
            // E.g. "3500" gives 3500, "0" gives 0, "300" or "7000" give null, and blank or "abc"
            // give null.
            if (box is null) return null;
            var t = box.Text.Trim();
            if (t.Length == 0) return null;
            if (!int.TryParse(t, out var v)) return null;
            if (v == 0) return 0;
            return v is >= 400 and <= 6000 ? v : (int?)null;
        }

        /// <summary>表单上的当前值，叠在已载入的设置上（直写路线与服务路线共用）。</summary>
        private PerfModeSettings EditedSettings() => _settings with
        {
            // CPU 功耗 + PL4 + 电源时间常量 + GPU + 风扇 + 系统项
            Pl1 = (int)Math.Round(Pl1Slider.Value),
            Pl2 = (int)Math.Round(Pl2Slider.Value),
            Pl4 = (int)Math.Round(Pl4Slider.Value),
            TccOn = TccSwitch.IsChecked == true,
            TccTarget = (int)TccSlider.Value,
            GpuDynamicBoostOn = DbSwitch.IsChecked == true,
            GpuDynamicBoost = (int)DbSlider.Value,
            GpuTgp = (int)GpuTgpSlider.Value,
            GpuOverclockOn = GpuOcSwitch.IsChecked == true,
            GpuCoreOffset = (int)CoreOffsetSlider.Value,
            GpuMemoryOffset = (int)MemoryOffsetSlider.Value,
            StapmTimeSeconds = StapmTimeRow.Visibility == Visibility.Visible ? (int)StapmTimeSlider.Value : null,
            SmuSlowLimit = SmuSlowLimitRow.Visibility == Visibility.Visible ? (int)SmuSlowLimitSlider.Value : null,
            SmuSlowTimeSeconds = SmuSlowTimeRow.Visibility == Visibility.Visible ? (int)SmuSlowTimeSlider.Value : null,
            SmuFastTimeSeconds = SmuFastTimeRow.Visibility == Visibility.Visible ? (int)SmuFastTimeSlider.Value : null,
            FanSwitchSpeedOn = FanSensitivitySwitch.IsChecked == true,
            FanSwitchSpeedMs = (int)FanDelaySlider.Value,
            WindowsPowerMode = SelectedTagInt(PowerModeCombo),
            PowerPlanGuid = string.IsNullOrWhiteSpace(SelectedTag(PowerPlanCombo)) ? null : SelectedTag(PowerPlanCombo),
            GpuPowerLimitW = GpuPowerLimitRow.Visibility == Visibility.Visible ? (int)GpuPowerLimitSlider.Value : null,
            CpuBoost = SelectedTagInt(CpuBoostCombo),
            FanBoost = null,
            RefreshHz = SelectedTagInt(RefreshCombo),
            ProcessorMaxFreqAc = ParseProcFreq(ProcFreqAcBox),
            ProcessorMaxFreqDc = ParseProcFreq(ProcFreqDcBox)
        };

        /// <summary>
        /// Rates from HzList and the display's available rates are merged, de-duplicated and listed
        /// highest first after the empty entry. If enumeration throws, only the items added so far
        /// remain, and an unmatched current rate selects index 0.
        /// </summary>
        private void RefreshOptions(int? current)
        {
            RefreshCombo.Items.Clear();
            RefreshCombo.Items.Add(new ComboBoxItem { Content = WpfStrings.CustomModeWindow_Content_4, Tag = "" });
            try
            {
                IEnumerable<int> bounds = WpfBackend.HwOrProgram?.HzList ?? Array.Empty<int>();
                try { bounds = bounds.Concat(ScreenNative.GetAvailableRefreshRates(null, true) ?? Array.Empty<int>()); } catch { }
                foreach (var hz in bounds.Distinct().OrderByDescending(v => v))
                    RefreshCombo.Items.Add(new ComboBoxItem { Content = $"{hz}Hz", Tag = hz.ToString() });
            }
            catch { }
            int sel = 0;
            for (int i = 0; i < RefreshCombo.Items.Count; i++)
                if (RefreshCombo.Items[i] is ComboBoxItem it && it.Tag is string tag && int.TryParse(tag, out var v) && v == current)
                { sel = i; break; }
            RefreshCombo.SelectedIndex = sel;
        }

        /// <summary>
        /// The value is clamped to the slider bounds before both controls are set, e.g. 20000 on a
        /// 100–1000 slider shows 1000 in the slider and the box.
        /// </summary>
        private static void SetSlider(Slider slider, TextBox text, int value)
        {
            value = (int)Math.Clamp(value, slider.Minimum, slider.Maximum);
            slider.Value = value;
            text.Text = value.ToString();
        }

        /// <summary>
        /// Index 0 is selected first, so a null value, or one that matches no integer tag, leaves
        /// the empty first choice.
        /// </summary>
        private static void SelectComboInt(ComboBox combo, int? value)
        {
            combo.SelectedIndex = 0;
            if (value is null) return;
            for (int i = 0; i < combo.Items.Count; i++)
                if (combo.Items[i] is ComboBoxItem it && it.Tag is string tag && int.TryParse(tag, out var v) && v == value.Value)
                { combo.SelectedIndex = i; return; }
        }

        private static void SelectComboBool(ComboBox combo, bool? value)
        {
            combo.SelectedIndex = 0;
            if (value is null) return;
            for (int i = 0; i < combo.Items.Count; i++)
                if (combo.Items[i] is ComboBoxItem it && it.Tag is string tag && int.TryParse(tag, out var v) && (v == 1) == value.Value)
                { combo.SelectedIndex = i; return; }
        }

        /// <summary>
        /// Rounds to the nearest integer, which the signature and the PL coupling both use.
        /// </summary>
        internal static int SliderValue(Slider slider) => (int)Math.Round(slider.Value);
        /// <summary>
        /// Returns "" when nothing is selected or the tag is not a string.
        /// </summary>
        internal static string SelectedTag(ComboBox combo) =>
            combo.SelectedItem is ComboBoxItem item ? item.Tag as string ?? "" : "";
        /// <summary>
        /// Null when nothing is selected or the tag is not an integer, e.g. the empty first entry.
        /// </summary>
        internal static int? SelectedTagInt(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item && item.Tag is string id && int.TryParse(id, out var v)) return v;
            return null;
        }

        // PL1 滑块变
        private void Pl1_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The box mirrors the rounded value. PL2 is raised to PL1 first, which runs
            // Pl2_Changed and its own coupling, and then coupling runs for PL1.
            var v = (int)Math.Round(e.NewValue);
            if (Pl1Text is not null) Pl1Text.Text = v.ToString();
            // PL1 超过 PL2 时抬高 PL2
            if (!_loadingUi && Pl2Slider is not null && (int)Math.Round(Pl2Slider.Value) < v) Pl2Slider.Value = v;
            SyncPowerWalls("pl1");
            // 不自动下发：只在“应用当前模式”时统一下发
        }

        // PL2 滑块变
        private void Pl2_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Coupling for PL2 caps PL1 at the new PL2 and raises PL4 to PL2 + 20.
            var v = (int)Math.Round(e.NewValue);
            if (Pl2Text is not null) Pl2Text.Text = v.ToString();
            SyncPowerWalls("pl2");
        }

        // PL4 滑块变
        private void Pl4_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Tagged "fppt" so coupling lowers PL2 and PL1 instead of pushing PL4 back up, when
            // possible.
            if (Pl4Text is not null) Pl4Text.Text = ((int)Math.Round(e.NewValue)).ToString();
            SyncPowerWalls("fppt");
        }

        /// <summary>
        /// Reads the EC unit and PL4 watts. On failure with a prefix, the failure is shown and the
        /// backend override cleared; with an empty prefix it fails silently. On success the switch,
        /// the backend unit and the slider (clamped) are set without triggering handlers or
        /// coupling.
        /// </summary>
        private void RefreshPl4Readback(string prefix)
        {
            try
            {
                if (Pl4Slider is null || Pl4Text is null) return;
                if (!WpfBackend.EcPl4TryRead(out var doubleUnit, out var raw)
                    || !WpfBackend.EcPl4TryReadWatts(out var watts, out _, out _))
                {
                    if (!string.IsNullOrEmpty(prefix))
                    {
                        Pl4UnitStatus.Text = prefix + "PL4 回读失败";
                        WpfBackend.ClearPl4UnitOverride();
                    }
                    return;
                }
                _syncingPl4Unit = true;
                try { Pl4UnitSwitch.IsChecked = doubleUnit; }
                finally { _syncingPl4Unit = false; }
                _syncingPowerWalls = true;
                try
                {
                    WpfBackend.HwOrProgram?.SetPl4UnitDouble(doubleUnit);
                    Pl4Slider.Value = Math.Clamp(watts, (int)Pl4Slider.Minimum, (int)Pl4Slider.Maximum);
                    Pl4Text.Text = ((int)Math.Round(Pl4Slider.Value)).ToString();
                }
                finally { _syncingPowerWalls = false; }
                Pl4UnitStatus.Text = prefix + Pl4StatusText(doubleUnit, raw) + " · PL4回读=" + watts + "W";
            }
            catch { }
        }

        /// <summary>本机 PL4 默认倍率的 AppConfig 键（按主板型号区分）。</summary>
        private static string Pl4DefaultKey()
        {
            // The board name has invalid file-name characters replaced by '_', e.g. board "A/B"
            // gives "pl4_unit_default_A_B"; a blank board gives "pl4_unit_default_unknown".
            var board = WpfBackend.BoardProduct();
            foreach (var ch in System.IO.Path.GetInvalidFileNameChars()) board = board.Replace(ch, '_');
            return "pl4_unit_default_" + (string.IsNullOrWhiteSpace(board) ? "unknown" : board.Trim());
        }

        /// <summary>
        /// Shows which unit was saved as desired for auto-apply, or hides the hint when none is
        /// saved.
        /// </summary>
        private void UpdatePl4SavedHint()
        {
            if (Pl4UnitSavedHint is null) return;
            if (Services.Pl4UnitAutoApply.TryGetDesired(out var savedDouble))
            {
                Pl4UnitSavedHint.Text = savedDouble ? "已设置双倍" : "已设置单倍";
                Pl4UnitSavedHint.Visibility = Visibility.Visible;
                return;
            }
            Pl4UnitSavedHint.Text = "";
            Pl4UnitSavedHint.Visibility = Visibility.Collapsed;
        }

        private static string Pl4StatusText(bool doubleUnit, byte raw)
        {
            var cur = doubleUnit ? "双倍" : "单倍";
            return $"本机默认为{cur} PL4 上限 · 开关开解锁双倍上限 PL4 · 开关关关闭双倍 PL4 · EC地址 0x{raw:X2}";
        }

        /// <summary>
        /// Only the first call per board writes the key; later calls return early, so the first
        /// observed EC unit is kept as the default.
        /// </summary>
        private void RecordPl4Default(bool defaultDouble)
        {
            var key = Pl4DefaultKey();
            if (AppConfig.Exists(key)) return;
            AppConfig.Set(key, defaultDouble ? 1 : 0);
            AppConfig.Flush();
            Pl4UnitStatus.Text += " · 已记录默认=" + (defaultDouble ? "2W/LSB" : "1W/LSB");
        }

        /// <summary>
        /// Prefers the recorded per-board default; without one it falls back to a live EC read, and
        /// a failed read counts as single.
        /// </summary>
        private bool ReadPl4Default()
        {
            var key = Pl4DefaultKey();
            if (AppConfig.Exists(key)) return AppConfig.Get(key, 0) != 0;
            return WpfBackend.EcPl4TryRead(out var d) && d;
        }

        /// <summary>
        /// Persists the panel state. Closing resets the auto-apply preference and clears the
        /// backend override; opening reads the EC as on load, syncs the switch quietly, records the
        /// default once and refreshes the readback.
        /// </summary>
        private void Pl4EditSwitch_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingUi || _syncingPl4Unit || Pl4UnitControls is null) return;
            var open = Pl4EditSwitch.IsChecked == true;
            Pl4UnitControls.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            AppConfig.Set("pl4_edit_open", open ? 1 : 0);
            AppConfig.Flush();
            if (!open)
            {
                Services.Pl4UnitAutoApply.Reset();
                UpdatePl4SavedHint();
                WpfBackend.ClearPl4UnitOverride();
                return;
            }
            if (WpfBackend.EcPl4TryRead(out var d0, out var raw0))
            {
                _syncingPl4Unit = true;
                try
                {
                    Pl4UnitSwitch.IsChecked = d0;
                    Pl4UnitSwitch.IsEnabled = true;
                }
                finally { _syncingPl4Unit = false; }
                _pl4Unit = d0 ? 2 : 1;
                WpfBackend.HwOrProgram?.SetPl4UnitDouble(d0);
                RecordPl4Default(d0);
                Pl4UnitStatus.Text = Pl4StatusText(d0, raw0);
                RefreshPl4Readback("");
            }
            else
            {
                Pl4UnitStatus.Text = "本机 EC 地址 0x0727 读取失败（口径按后端回报显示）";
            }
        }

        /// <summary>
        /// The switch is set quietly and the handler then called once by hand, so the EC write
        /// happens once; the restoring flag keeps it from being recorded, and Reset clears any
        /// saved preference so nothing is applied automatically later.
        /// </summary>
        private void Pl4UnitDefault_Click(object sender, RoutedEventArgs e)
        {
            var def = ReadPl4Default();
            _pl4DefaultRestoring = true;
            try
            {
                _syncingPl4Unit = true;
                try { Pl4UnitSwitch.IsChecked = def; }
                finally { _syncingPl4Unit = false; }
                Pl4UnitSwitch_Changed(Pl4UnitSwitch, new RoutedEventArgs());
            }
            finally { _pl4DefaultRestoring = false; }
            Services.Pl4UnitAutoApply.Reset();
            UpdatePl4SavedHint();
            Pl4UnitStatus.Text = "已恢复本机默认（" + (def ? "双倍" : "单倍") + " PL4 上限） · 之后不再自动下发";
        }

        /// <summary>
        /// Three outcomes. An unsupported EC reverts the switch to the read value in preview only.
        /// A failed write reverts it and shows the status. A successful write rescales the slider,
        /// updates the backend, reads back and records the unit unless a default restore is
        /// running.
        /// </summary>
        private void Pl4UnitSwitch_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingPl4Unit || _loadingUi || Pl4UnitSwitch is null) return;
            var doubleUnit = Pl4UnitSwitch.IsChecked == true;
            if (!WpfBackend.EcPl4Supported())
            {
                _syncingPl4Unit = true;
                try
                {
                    if (WpfBackend.EcPl4TryRead(out var d1, out var raw1))
                    {
                        Pl4UnitSwitch.IsChecked = d1;
                        Pl4UnitStatus.Text = Pl4StatusText(d1, raw1) + " · 本机不可写，仅显示";
                        RefreshPl4Readback("仅预览 · ");
                    }
                }
                finally { _syncingPl4Unit = false; }
                return;
            }
            if (!WpfBackend.EcPl4TrySetDouble(doubleUnit, out var status))
            {
                _syncingPl4Unit = true;
                try
                {
                    if (WpfBackend.EcPl4TryRead(out var d2, out var raw2))
                    {
                        Pl4UnitSwitch.IsChecked = d2;
                        Pl4UnitStatus.Text = Pl4StatusText(d2, raw2);
                    }
                }
                finally { _syncingPl4Unit = false; }
                Pl4UnitStatus.Text = status;
                return;
            }
            Pl4UnitStatus.Text = status;
            // 倍率变化：滑块上限与当前值按倍率同比例换算
            var newUnit = doubleUnit ? 2 : 1;
            if (newUnit != _pl4Unit)
            {
                var newCapEc = 255 * newUnit;
                var usableCap = newCapEc;
                if (WpfBackend.TryReadTurboPl4(out var turboPl4))
                {
                    var softwareCap = turboPl4 * newUnit;
                    if (softwareCap > 0) usableCap = Math.Min(softwareCap + 50, newCapEc);
                }
                // The slider value scales with the unit ratio, e.g. 120 at unit 1 becomes 240 at
                // unit 2 (then clamped to the usable cap), and 240 at unit 2 becomes 120 at unit
                // 1.
                var ratio = (double)newUnit / _pl4Unit;
                Pl4Slider.Maximum = usableCap;
                Pl4Slider.Value = Math.Clamp(Pl4Slider.Value * ratio, 5, usableCap);
                _pl4Unit = newUnit;
            }
            WpfBackend.HwOrProgram?.SetPl4UnitDouble(doubleUnit);
            RefreshPl4Readback(status + " · ");
            // Records the user's unit so Pl4UnitAutoApply can re-apply it later; the flush then
            // persists it.
            if (!_pl4DefaultRestoring) Services.Pl4UnitAutoApply.Record(doubleUnit);
            CalleVel.AppConfig.Flush();
            UpdatePl4SavedHint();
        }

        /// <summary>
        /// PL4 下限随 PL2：下限 = PL2 + 20W（不超过 PL4 滑块上限），低于下限时抬高 PL4。
        /// </summary>
        /// <returns>实际使用的下限瓦数（滑块缺失时为 0）。</returns>
        private int ApplyPl4Floor()
        {
            // The floor is PL2 + 20, capped at the PL4 maximum, e.g. PL2 65 gives 85, while PL2
            // 250 with a maximum of 255 gives 255. PL4 is only ever raised, never lowered, and 0
            // is returned when a slider is missing.
            if (Pl2Slider is null || Pl4Slider is null) return 0;
            var pl2 = (int)Math.Round(Pl2Slider.Value);
            var floor = Math.Min((int)Pl4Slider.Maximum, pl2 + 20);
            if (floor > (int)Pl4Slider.Maximum) floor = (int)Pl4Slider.Maximum;
            if ((int)Math.Round(Pl4Slider.Value) < floor) Pl4Slider.Value = floor;
            return floor;
        }

        /// <summary>
        /// For "fppt", a PL4 below PL2 + 20 pulls PL2 down to PL4 − 20 (not below PL2's minimum)
        /// and PL1 with it. E.g. PL1 60, PL2 65 and PL4 lowered to 70 give PL2 50, PL1 50 and floor
        /// 70. Other sources cap PL1 at PL2 and raise PL4 to the floor.
        /// </summary>
        private void SyncPowerWalls(string source)
        {
            if (_loadingUi || _syncingPowerWalls || Pl1Slider is null || Pl2Slider is null || Pl4Slider is null) return;
            _syncingPowerWalls = true;
            try
            {
                var pl1 = (int)Math.Round(Pl1Slider.Value);
                var pl2 = (int)Math.Round(Pl2Slider.Value);
                if (pl1 > pl2)
                {
                    pl1 = pl2;
                    Pl1Slider.Value = pl1;
                    if (Pl1Text is not null) Pl1Text.Text = pl1.ToString();
                }
                var pl4 = (int)Math.Round(Pl4Slider.Value);
                if (source == "fppt" && pl4 < pl2 + 20)
                {
                    var pl2Floor = Math.Max((int)Math.Round(Pl2Slider.Minimum), pl4 - 20);
                    if (pl2Floor < pl2)
                    {
                        pl2 = pl2Floor;
                        Pl2Slider.Value = pl2;
                        if (pl1 > pl2)
                        {
                            pl1 = pl2;
                            Pl1Slider.Value = pl1;
                        }
                    }
                }
                var floor = ApplyPl4Floor();
                if (pl4 < floor) pl4 = floor;
                if ((int)Math.Round(Pl4Slider.Value) != pl4) Pl4Slider.Value = pl4;
                if (Pl1Text is not null) Pl1Text.Text = pl1.ToString();
                if (Pl2Text is not null) Pl2Text.Text = pl2.ToString();
                if (Pl4Text is not null) Pl4Text.Text = pl4.ToString();
            }
            finally { _syncingPowerWalls = false; }
        }

        /// <summary>
        /// The value box mirrors the slider with truncation, matching the (int) casts
        /// EditedSettings uses for these fields.
        /// </summary>
        private void Tcc_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (TccText is not null) TccText.Text = ((int)e.NewValue).ToString(); }
        private void Db_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (DbText is not null) DbText.Text = ((int)e.NewValue).ToString(); }
        private void GpuTgp_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (GpuTgpText is not null) GpuTgpText.Text = ((int)e.NewValue).ToString(); }
        private void StapmTime_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (StapmTimeText is not null) StapmTimeText.Text = ((int)e.NewValue).ToString(); }
        private void SmuSlowLimit_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (SmuSlowLimitText is not null) SmuSlowLimitText.Text = ((int)e.NewValue).ToString(); }
        private void SmuSlowTime_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (SmuSlowTimeText is not null) SmuSlowTimeText.Text = ((int)e.NewValue).ToString(); }
        private void SmuFastTime_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) { if (SmuFastTimeText is not null) SmuFastTimeText.Text = ((int)e.NewValue).ToString(); }

        // 动态加速开关切换时同步启禁滑块
        private void DbSwitch_Changed(object sender, RoutedEventArgs e)
        {
            if (DbSlider is not null && DbSwitch is not null)
            {
                // The slider's enabled state follows the switch so dynamic boost can only be set
                // while it is on.
                DbSlider.IsEnabled = DbSwitch.IsChecked == true;
                // 禁用时同时关闭命中测试并降低透明度
                DbSlider.IsHitTestVisible = DbSlider.IsEnabled;
                DbSlider.Opacity = DbSlider.IsEnabled ? 1 : 0.45;
            }
        }
        // CPU 温度墙开关
        private void TccSwitch_Changed(object sender, RoutedEventArgs e)
        {
            // Disabling the TCC slider does not change its stored value; EditedSettings still
            // saves TccTarget, and the direct route sends no temperature wall while the switch is
            // off.
            if (TccSlider is not null && TccSwitch is not null)
                TccSlider.IsEnabled = TccSwitch.IsChecked == true;
            MarkDirty();
        }

        // GPU 超频开关切换时同步启禁滑块
        private void GpuOcSwitch_Changed(object sender, RoutedEventArgs e)
        {
            // Both offset sliders follow the switch; their values are kept while it is off and are
            // only written when overclocking is on.
            var on = GpuOcSwitch?.IsChecked == true;
            if (CoreOffsetSlider is not null) CoreOffsetSlider.IsEnabled = on;
            if (MemoryOffsetSlider is not null) MemoryOffsetSlider.IsEnabled = on;
            MarkDirty();
        }

        private void GpuPowerLimit_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (GpuPowerLimitText is not null) GpuPowerLimitText.Text = ((int)e.NewValue).ToString();
        }

        private void FanDelay_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (FanDelayText is not null) FanDelayText.Text = ((int)e.NewValue).ToString();
        }

        // 风扇灵敏度开关联动风扇延迟滑块与输入框
        private void FanSensitivitySwitch_Changed(object sender, RoutedEventArgs e)
        {
            // Disables both slider and box and dims them to 0.4 while fan sensitivity is off; also
            // called directly after loads.
            if (FanDelaySlider is null || FanSensitivitySwitch is null) return;
            var on = FanSensitivitySwitch.IsChecked == true;
            FanDelaySlider.IsEnabled = on;
            FanDelaySlider.IsHitTestVisible = on;
            FanDelaySlider.Opacity = on ? 1.0 : 0.4;
            if (FanDelayText is not null)
            {
                FanDelayText.IsEnabled = on;
                FanDelayText.Opacity = on ? 1.0 : 0.4;
            }
        }

        private void CoreOffset_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CoreOffsetText is not null) CoreOffsetText.Text = ((int)e.NewValue).ToString();
            UpdateGpuOcWarnings();
        }

        private void MemoryOffset_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MemoryOffsetText is not null) MemoryOffsetText.Text = ((int)e.NewValue).ToString();
            UpdateGpuOcWarnings();
        }

        /// <summary>
        /// Thresholds are 150 MHz core and 1000 MHz memory, or 300 and 2000 when DgpuGeneration is
        /// Gen50. A value at or above its threshold turns red with a tooltip; below it the
        /// foreground is rebound to the TextBrush resource.
        /// </summary>
        private void UpdateGpuOcWarnings()
        {
            if (CoreOffsetText is null || MemoryOffsetText is null) return;
            var isBlackwell = WpfBackend.HwOrProgram?.DgpuGeneration == CalleVel.Gpu.DgpuGenerationKind.Gen50;
            var core = (int)Math.Round(CoreOffsetSlider.Value);
            var mem = (int)Math.Round(MemoryOffsetSlider.Value);
            var coreLimit = isBlackwell ? 300 : 150;
            var memLimit = isBlackwell ? 2000 : 1000;
            var coreDanger = core >= coreLimit;
            var memDanger = mem >= memLimit;
            CoreOffsetText.Foreground = coreDanger ? System.Windows.Media.Brushes.Red : null;
            if (!coreDanger) CoreOffsetText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextBrush");
            MemoryOffsetText.Foreground = memDanger ? System.Windows.Media.Brushes.Red : null;
            if (!memDanger) MemoryOffsetText.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextBrush");
            CoreOffsetText.ToolTip = coreDanger ? $"核心偏移 {core} MHz 已超过安全提示线 {coreLimit} MHz，可能损坏硬件" : null;
            MemoryOffsetText.ToolTip = memDanger ? $"显存偏移 {mem} MHz 已超过安全提示线 {memLimit} MHz，可能损坏硬件" : null;
        }

        /// <summary>
        /// 本机直写路线：保存设置后下发 CPU 功耗墙、GPU 功耗、GPU 超频与风扇设置。
        /// </summary>
        private async Task ApplyEcExperimentalCustomAsync()
        {
            // Direct route: saves the edited settings, halves PL4 if the EC uses doubled units,
            // opens the custom-mode gate, writes the CPU limits, sets GCU mode 3, and writes GPU
            // power, GPU overclock and fan settings whose controls are visible. The status line
            // reports each part.
            ApplyButton.IsEnabled = false;
            try
            {
                var fppt = (int)Math.Round(Pl4Slider.Value);
                var sppt = (int)Math.Round(Pl2Slider.Value);
                var spl = (int)Math.Round(Pl1Slider.Value);
                // Null means the temperature wall is off; otherwise the TCC slider value is sent.
                var tccOn = TccSwitch.IsChecked == true ? (int?)(int)TccSlider.Value : null;
                var settings = EditedSettings();
                // 超频开启但偏移为 0 时使用 105/500 默认值
                if (settings.GpuOverclockOn == true)
                {
                    if (settings.GpuCoreOffset == 0) { settings = settings with { GpuCoreOffset = 105 }; CoreOffsetSlider.Value = 105; }
                    if (settings.GpuMemoryOffset == 0) { settings = settings with { GpuMemoryOffset = 500 }; MemoryOffsetSlider.Value = 500; }
                }
                if (_current?.Id is not null)
                    ModeSettings.Save(_current.Id, settings);
                // EC 为双倍 PL4 倍率时按半值下发
                var cpuFppt = fppt;
                // Integer halving, e.g. 181 W becomes 90; PowerWallRestore still stores the
                // undivided slider value.
                if (WpfBackend.EcPl4TryRead(out var pl4Double) && pl4Double)
                    cpuFppt = Math.Max(0, fppt / 2);
                // 先设置自定义模式闸门，再下发 CPU 功耗墙
                WpfBackend.TrySetCustomModeGate();
                var cpuOk = NucPerfApplyService.ApplyCpuCustom(spl, sppt, cpuFppt, tccOn, out var cpuDetail);
                if (cpuOk) Services.PowerWallRestore.Save(spl, sppt, fppt);
                WpfBackend.GcuTryApplyMode(3, out var gcuStatus);
                cpuDetail = cpuDetail + " · " + gcuStatus;
                var gpuPowerOk = true;
                var gpuPowerNote = "未显示（未下发）";
                // GPU power is written only when the TGP row is visible and TGP is positive;
                // dynamic boost defaults to 25 W.
                if (GpuTgpRow.IsVisible && WpfBackend.HwOrProgram is not null && settings.GpuTgp is > 0 and var gpuWatts)
                    gpuPowerOk = WpfBackend.EcGpuPowerTryApply(gpuWatts, settings.GpuDynamicBoost ?? 25, settings.GpuDynamicBoostOn == true, out gpuPowerNote);
                var gpuOk = true;
                // Overclocking is skipped entirely when neither offset control is visible;
                // otherwise a failed direct-overclock setup counts as a failure.
                if (!CoreOffsetSlider.IsVisible && !GpuOcSwitch.IsVisible)
                {
                    cpuDetail += " · GPU超频=未显示";
                }
                else
                {
                    var hwGpu = WpfBackend.HwOrProgram;
                    if (hwGpu is null)
                    {
                        gpuOk = false;
                    }
                    else if (!hwGpu.EnsureDirectGpuOverclock())
                    {
                        gpuOk = false;
                        cpuDetail += " · GPU超频直写初始化失败";
                    }
                    else if (settings.GpuOverclockOn == true)
                    {
                        // Offsets are written before the switch, and gpuOk reflects only the
                        // switch write.
                        hwGpu.TrySetDirectGpuOverclockField("GpuCoreClockOffsetOC", settings.GpuCoreOffset ?? 0);
                        hwGpu.TrySetDirectGpuOverclockField("GpuMemoryClockOffsetOC", settings.GpuMemoryOffset ?? 0);
                        gpuOk = hwGpu.TrySetDirectGpuOverclockField("OverClockingSwitch", 1);
                    }
                    else
                    {
                        gpuOk = hwGpu.TrySetDirectGpuOverclockField("OverClockingSwitch", 0);
                    }
                }
                var fanOk = true;
                var fanNote = "未启用曲线";
                var fan1Ok = true; var fanRampNote = "";
                if (FanDelaySlider.IsVisible)
                {
                    fan1Ok = NucPerfApplyService.ApplyFanRamp(settings.FanSwitchSpeedOn == true, settings.FanSwitchSpeedMs ?? 300, out fanRampNote);
                    fanOk &= fan1Ok; fanNote += " · " + fanRampNote;
                }
                // The curve is written only with exactly 16 duty points per fan, a visible curve
                // button and FanCurveOn not false, so null counts as on.
                if (FanCurveButton.IsVisible && settings.FanCurveOn != false && settings.CpuFanDuty is { Length: 16 } cpuDuty && settings.GpuFanDuty is { Length: 16 } gpuDuty)
                {
                    fanOk &= NucPerfApplyService.ApplyFanCurve(cpuDuty, gpuDuty, out var cpuNote, out var gpuFanNote);
                    fanNote += $" · 曲线={cpuNote} · {gpuFanNote}";
                }
                _settings = settings;
                _dirty = false;
                ApplyButton.Content = WpfStrings.CpuTuningWindow_xaml_Content;
                var boostNote = (settings.GpuDynamicBoostOn == true ? $"动态加速 {settings.GpuDynamicBoost ?? 0} W · " : "")
                                + (settings.GpuOverclockOn == true ? $"核心 +{settings.GpuCoreOffset ?? 0} MHz · 显存 +{settings.GpuMemoryOffset ?? 0} MHz" : "超频关闭");
                var gpuDetail = "显卡 " + boostNote + " · " + (gpuOk ? "已应用（未验证）" : "未应用");
                // Any failed part changes the prefix to partial; each missing part adds its own
                // note.
                StatusText.Text = (cpuOk && gpuOk && gpuPowerOk && fanOk ? "已应用：" : "部分未应用：") + cpuDetail + " · " + gpuDetail + (gpuPowerOk ? "" : " · 显卡功耗未下发") + (fanOk ? "" : " · 风扇曲线未写入");
                Logger.WriteError("[gcu-ec] 自定义应用 cpu=" + cpuOk + " gpu=" + gpuOk + " fan=" + fanOk + " gpuPower=" + gpuPowerOk + " " + cpuDetail + " · " + gpuPowerNote + " · " + fanNote);
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                StatusText.Text = "EC 自定义应用失败：" + ex.GetType().Name + " " + ex.Message;
            }
            finally
            {
                ApplyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Route order: the direct EC route for qualifying machines; otherwise wait up to 8 s for
        /// activation to go idle, then either save a firmware profile, apply through
        /// NucPerfApplyService, write MSR values on Xingyao Intel custom modes, or update the mode
        /// through the service.
        /// </summary>
        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_current is null) return;

            // 本机直写机型：自定义模式/固件档走直写路线
            if (WpfBackend.HwOrProgram is not null
                && (WpfBackend.MachineIsWujieSmuApu
                    || WpfBackend.MachineIsSmuCustomApu
                    || WpfBackend.MachineIsObtaza
                    || (WpfBackend.IsIntelCpu() && !WpfBackend.MachineIsNucUmiFamily && WpfBackend.IsXingyaoPlatform))
                && WpfBackend.LocalPowerConfig()
                && !WpfBackend.MachineGcuConnected
                && (_firmwareMode || _current?.IsCustom == true))
            {
                await ApplyEcExperimentalCustomAsync();
                return;
            }

            WpfBackend.EnsurePerfModeService();
            var service = PerfModeService.Instance;
            if (service is null)
            {
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_12;
                return;
            }
            ApplyButton.IsEnabled = false;
            try
            {
                // 取消待执行的自动切换
                _modeActivationDebounceCts?.Cancel();
                // Bumping the sequence makes any in-flight debounced activation stale, so it
                // cannot overwrite this apply.
                _modeSwitchSeq++;
                // 等待正在进行的切换结束，避免和本次手动应用同时改固件。
                if (!await service.WaitForActivationIdleAsync(TimeSpan.FromSeconds(8)).ConfigureAwait(true))
                {
                    StatusText.Text = WpfStrings.L("配置仍在切换，请稍后再试", "Mode switch still in progress; please retry");
                    return;
                }

                var edited = EditedSettings();

                if (!_firmwareMode)
                {
                    // 内置模式只保存系统项（电源模式/电源计划/睿频/刷新率）。
                    var isCurrentCustom = _current?.IsCustom == true;
                    if (!isCurrentCustom)
                    {
                        // Built-in modes keep their stored tuning and take only the four system
                        // items from the form.
                        edited = _settings with
                        {
                            WindowsPowerMode = edited.WindowsPowerMode,
                            PowerPlanGuid = edited.PowerPlanGuid,
                            CpuBoost = edited.CpuBoost,
                            RefreshHz = edited.RefreshHz
                        };
                    }
                }

                if (_firmwareMode)
                {
                    // Only saved; the status says it takes effect after switching to that mode,
                    // and no hardware is written here.
                    ModeSettings.SaveFirmwareProfile(_firmwareVisualMode, _firmwareProfileIndex, edited);
                    _settings = edited;
                    _dirty = false;
                    ApplyButton.Content = WpfStrings.CpuTuningWindow_xaml_Content;
                    StatusText.Text = WpfStrings.L("配置已保存：模式 ", "Configuration saved: mode ") + _firmwareVisualMode
                                      + WpfStrings.L(" · 配置 ", " · profile ") + (_firmwareProfileIndex + 1)
                                      + WpfStrings.L("（切到该模式后生效）", " (applies after switching to this mode)");
                    return;
                }

                // NUC GPU 模式机型：保存后直接下发自定义功耗
                if (WpfBackend.NucGpuModeSupported(WpfBackend.HwOrProgram))
                {
                    if (_current?.Id is not null)
                        ModeSettings.Save(_current.Id, edited);
                    // The stored settings are reloaded after applying, so _settings reflects
                    // whatever was saved.
                    var (ok, detail) = NucPerfApplyService.ApplyCustom(
                        WpfBackend.HwOrProgram, edited);
                    _settings = ModeSettings.Load(_current.Id);
                    StatusText.Text = ok
                        ? WpfStrings.L("自定义功耗墙已应用：", "Custom power limits applied: ") + detail
                        : WpfStrings.L("自定义功耗墙应用失败：", "Failed to apply custom power limits: ") + detail;
                    // 只在成功下发后清除未保存状态。
                    if (ok)
                    {
                        _dirty = false;
                        ApplyButton.Content = WpfStrings.CpuTuningWindow_xaml_Content;
                    }
                    return;
                }

                // 兴耀平台 Intel 机型的自定义模式：通过服务按 MSR 下发 PL1/PL2/温度墙
                if (WpfBackend.HwOrProgram is not null
                    && WpfBackend.IsIntelCpu() && !WpfBackend.MachineIsNucUmiFamily && WpfBackend.IsXingyaoPlatform
                    && _current?.IsCustom is true
                    && WpfBackend.Service is { } svcMsr)
                {
                    // Keys PL1, PL2 and CpuTccOffset are sent only for non-null values; an empty
                    // dictionary counts as success without calling the service.
                    var dict = new Dictionary<string, string>();
                    if (edited.Pl1 is not null) dict["PL1"] = ((int)edited.Pl1).ToString();
                    if (edited.Pl2 is not null) dict["PL2"] = ((int)edited.Pl2).ToString();
                    if (edited.TccTarget is not null) dict["CpuTccOffset"] = ((int)edited.TccTarget).ToString();
                    ModeSettings.Save(_current.Id, edited);
                    var ok = dict.Count == 0 || await svcMsr.SetCustomDetail(dict).ConfigureAwait(true);
                    _settings = ModeSettings.Load(_current.Id);
                    StatusText.Text = ok
                        ? WpfStrings.L("自定义功耗墙已应用（本机 MSR）：", "Custom power limits applied (local MSR): ") + string.Join(" ", dict.Select(kv => kv.Key + "=" + kv.Value))
                        : WpfStrings.L("自定义功耗墙应用失败（本机 MSR）：", "Failed to apply custom power limits (local MSR): ") + string.Join(" ", dict.Select(kv => kv.Key + "=" + kv.Value));
                    if (ok)
                    {
                        _dirty = false;
                        ApplyButton.Content = WpfStrings.CpuTuningWindow_xaml_Content;
                    }
                    Logger.WriteError($"[xingyao-msr] 自定义应用 {(ok ? "成功" : "失败")}：" + string.Join(",", dict.Select(kv => kv.Key + "=" + kv.Value)));
                    return;
                }

                // 其他情况走服务 UpdateAsync；失败时等待空闲重试，再回退到激活
                var outcome = await service.UpdateAsync(_current.Id, _ => edited, "wpf-editor", true).ConfigureAwait(true);
                // Retries the update once, only after waiting up to 5 s for activation to go idle;
                // if it still yields nothing, ActivateAsync runs for the mode id.
                if (outcome is null && await service.WaitForActivationIdleAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(true))
                    outcome = await service.UpdateAsync(_current.Id, _ => edited, "wpf-editor", true).ConfigureAwait(true);
                if (outcome is null)
                    outcome = await service.ActivateAsync(_current.Id, "wpf-editor", true).ConfigureAwait(true);
                if (outcome is not null)
                {
                    // 回读保存后的设置
                    _settings = ModeSettings.Load(_current.Id);
                    // The AMD-fields flag decides how failed items are named in the status line.
                    var amdFields = WpfBackend.HwOrProgram?.UsesAmdPowerFields ?? false;
                    var summary = PerfModeText.Summary(outcome);
                    var failed = outcome.AnyFailed
                        ? WpfStrings.CustomFailedSuffix + PerfModeText.FailedItems(outcome, amdFields)
                        : "";
                    var stale = PerfModeText.StaleNote(outcome);
                    StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_14 + ModeName(_current) + " · " + summary + failed + stale;
                    // Dirty state clears only when no item failed, so a partial apply still shows
                    // unapplied changes.
                    if (!outcome.AnyFailed)
                    {
                        _dirty = false;
                        ApplyButton.Content = WpfStrings.CpuTuningWindow_xaml_Content;
                    }
                }
                else
                {
                    // 未能下发时不标记为已应用
                    StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_13;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
            }
            finally
            {
                // 应用后重新拍取 UI 快照，下次切换不会再弹窗
                ApplyButton.IsEnabled = true;
                // The snapshot is refreshed only when the form is clean, so edits that remain
                // unapplied still show up in the next compare.
                if (!_dirty) _cleanUiSignature = BuildUiSignature();
            }
        }

        /// <summary>
        /// After confirmation, resets the stored settings and reloads the form; nothing is
        /// activated or written to hardware.
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (_current is null) return;
            if (ShowDialogMessage(WpfStrings.CustomModeWindow_xaml_MessageBoxShowthis, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            ModeSettings.Reset(_current.Id);
            _settings = ModeSettings.Load(_current.Id);
            LoadSettingsToUi(_settings);
            StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_15 + ModeName(_current);
        }

        /// <summary>
        /// Creates a custom mode through the service when one exists, else ModeSettings. Except on
        /// Obtaza and SMU APU machines, it seeds defaults and default fan curves, then selects the
        /// mode and activates it through the service.
        /// </summary>
        private async void New_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string? name = null;
                var service = PerfModeService.Instance;
                var mode = service?.AddCustom(name) ?? ModeSettings.AddCustom(name);
                if (mode is null)
                {
                    StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_16;
                    return;
                }

                var nucController = WpfBackend.HwOrProgram;
                if (nucController is not null
                    && !(WpfBackend.MachineIsObtaza || WpfBackend.MachineIsSmuCustomApu))
                {
                    ModeSettings.Save(mode.Id, new PerfModeSettings
                    {
                        Pl1 = 65, Pl2 = 65, Pl4 = 100,
                        TccOn = false, TccTarget = 95,
                        GpuTgp = 115, GpuDynamicBoostOn = true, GpuDynamicBoost = 25,
                        FanSwitchSpeedOn = false, FanSwitchSpeedMs = 300,
                        GpuOverclockOn = false, GpuCoreOffset = 0, GpuMemoryOffset = 0,
                        CpuFanDuty = FanCurveDefaultView.CpuDuties.ToArray(),
                        GpuFanDuty = FanCurveDefaultView.GpuDuties.ToArray()
                    });
                }

                LoadModes(mode.Id);
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_17 + ModeName(mode);
                // 激活新建的模式
                if (service is not null)
                    await service.ActivateAsync(mode.Id, "wpf-editor-new", true).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_18 + ex.Message;
            }
        }

        // 弹窗挂在可见的 Owner 上，避免盖住隐藏的主窗
        private Window? DialogOwner()
        {
            // Prefers this window when visible, then the first other visible window, else null, in
            // which case the message box has no owner.
            if (IsVisible) return this;
            if (Application.Current is not null)
                foreach (Window w in Application.Current.Windows)
                    if (w != this && w.IsVisible) return w;
            return null;
        }

        /// <summary>
        /// Every prompt goes through here so it attaches to a visible window.
        /// </summary>
        private MessageBoxResult ShowDialogMessage(string text, MessageBoxButton buttons, MessageBoxImage image)
        {
            var owner = DialogOwner();
            return owner is not null
                ? MessageBox.Show(owner, text, "L-Welvolin", buttons, image)
                : MessageBox.Show(text, "L-Welvolin", buttons, image);
        }

        /// <summary>
        /// Blank input is ignored; the trimmed name is saved and LoadModes rebuilds the combo to
        /// show it.
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (_current is null) return;
            var dialog = new TextPromptWindow(WpfStrings.CustomRenameTitle, WpfStrings.CustomRenamePrompt, ModeName(_current));
            var owner = DialogOwner();
            if (owner is not null) dialog.Owner = owner;
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.Value))
            {
                ModeSettings.SaveName(_current.Id, dialog.Value.Trim());
                LoadModes(_current.Id);
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_19;
            }
        }

        /// <summary>
        /// Only custom modes can be deleted. The neighbour is chosen before removal: the previous
        /// custom mode, or the next if the first was deleted, e.g. [A, B, C] deleting A selects B
        /// and deleting B selects A. Otherwise the first remaining custom mode is used, or
        /// LoadModes(null) picks its default target.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_current is null || !_current.IsCustom)
            {
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_20;
                return;
            }
            if (ShowDialogMessage(WpfStrings.CustomModeWindow_xaml_MessageBoxShowthis_2 + ModeName(_current) + WpfStrings.CustomDeleteConfirmSuffix, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var deletedId = _current.Id;
            var customOrder = ModeSettings.Modes.Where(m => m.IsCustom).ToList();
            var deletedIndex = customOrder.FindIndex(m => string.Equals(m.Id, deletedId, StringComparison.Ordinal));
            var previousId = deletedIndex > 0
                ? customOrder[deletedIndex - 1].Id
                : deletedIndex >= 0 && deletedIndex + 1 < customOrder.Count
                    ? customOrder[deletedIndex + 1].Id
                    : null;
            if (ModeSettings.RemoveCustom(deletedId))
            {
                if (previousId is not null
                    && ModeSettings.Modes.Any(m => string.Equals(m.Id, previousId, StringComparison.Ordinal)))
                {
                    LoadModes(previousId);
                }
                else
                {
                    var first = ModeSettings.Modes.FirstOrDefault(m => m.IsCustom);
                    LoadModes(first?.Id);
                }
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_21;
            }
            else
                StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_22;
        }

        /// <summary>
        /// The curve editor opens modeless for the firmware profile key "fw{mode}p{index}" or the
        /// current mode id, with "balanced" when no mode is loaded.
        /// </summary>
        private void FanCurve_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (WpfBackend.HwOrProgram is null)
                {
                    StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_23;
                    return;
                }
                string configId;
                if (_firmwareMode)
                {
                    configId = $"fw{_firmwareVisualMode}p{_firmwareProfileIndex}";
                }
                else
                {
                    configId = _current?.Id ?? "balanced";
                }
                var wnd = new FanCurveWindow(configId, true, true);
                var owner = ResolveDialogOwner();
                if (owner is not null) wnd.Owner = owner;
                wnd.Show();
            }
            catch (Exception ex) { StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_24 + ex.Message; }
        }

        /// <summary>弹窗的 Owner 必须是可见的 WPF 窗口；主窗隐藏时不能作为 owner。</summary>
        private Window? ResolveDialogOwner()
        {
            // Unlike DialogOwner, this requires the window to be shown with a PresentationSource,
            // and otherwise considers only a visible MainWindow that is not this window.
            if (IsVisible && PresentationSource.FromVisual(this) is not null)
                return this;
            var main = Application.Current?.MainWindow;
            if (main is null || !main.IsVisible || ReferenceEquals(main, this)) return null;
            return main;
        }

        /// <summary>
        /// Opens the CPU tuning window modeless; any exception while creating it is shown in the
        /// status line.
        /// </summary>
        private void CpuTuning_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var wnd = new CpuTuningWindow();
                var owner = ResolveDialogOwner();
                if (owner is not null) wnd.Owner = owner;
                wnd.Show();
            }
            catch (Exception ex) { StatusText.Text = WpfStrings.CustomModeWindow_xaml_Text_25 + ex.Message; }
        }
    }

}
