using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalleVel;
using L_Welvolin.WpfP0.Pages;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 宽屏页面宿主：首页随窗口创建，其余页首次打开时创建，闲置一段时间后由 _pageEvictionTimer 回收；
/// 页面 XAML 不挂事件，这里把 MainWindow 的处理器接上，并把页内控件按原名暴露给其它分部文件。
/// </summary>
public partial class MainWindow
{
    private const long PageIdleMs = 60_000;

    private OriginalStyleWindow? _owner;
    private HomePageView? _homeView;
    private CustomPageView? _customView;
    private LightingPageView? _lightingView;
    private ScreenPageView? _screenView;
    private SwitchesPageView? _switchesView;

    // 首页卡片里由代码创建的控件
    private ToggleButton? HomePerf静音狂暴;
    private ToggleButton? HomePerf极致;
    private TextBlock? _batteryInfoText, _chargeLimitText, _chargeStatus, _chargeSliderText, _displayBrightnessText;
    private TextBlock? _cpuDutyText, _gpuDutyText, _igpuSavingState, _miniledLabel, _overdriveLabel;
    private StackPanel? _batteryModePanel, _displayToggleRow;
    private CheckBox? _chargeExperiment, _chargeGatePin, _chargeLimitSwitch, _miniledSwitch, _overdriveSwitch;
    private TextBox? _chargeLow, _chargeHigh;
    private Slider? _chargeSlider, _displayBrightness;
    private Border? _liquidCard;
    private Grid? _liquidLightRow;
    private Button? _liquidStatusButton, _liquidCurveApplyButton, _liquidLightColorButton;
    private ComboBox? _liquidPumpCombo, _liquidFanCombo, _liquidLightCombo;
    private WaterCoolerCurveCanvas? _liquidCurveCanvas;
    private Slider? _liquidPumpStartSlider, _liquidPumpTurboSlider;
    private TextBlock? _liquidPumpStartValue, _liquidPumpTurboValue, _liquidLightStatus;

    // 首页
    private ScrollViewer HomePage => _homeView.HomePage;
    private UniformGrid SensorBlocksGrid => _homeView.SensorBlocksGrid;
    private ColumnDefinition HomeMidColumn => _homeView.HomeMidColumn;
    private ColumnDefinition HomeGpuColumn => _homeView.HomeGpuColumn;
    private ColumnDefinition HomeDisplayColumn => _homeView.HomeDisplayColumn;
    private ColumnDefinition HomeDisplayGap => _homeView.HomeDisplayGap;
    private Border HomePerfCard => _homeView.HomePerfCard;
    private Border HomeGpuCard => _homeView.HomeGpuCard;
    private Border HomeDisplayCard => _homeView.HomeDisplayCard;
    private CheckBox HomeGpuOcToggle => _homeView.HomeGpuOcToggle;
    private TextBlock PerfCurrentText => _homeView.PerfCurrentText;
    private TextBlock GpuCurrentText => _homeView.GpuCurrentText;
    private ToggleButton HomePerf静音 => _homeView.HomePerf静音;
    private ToggleButton HomePerf平衡 => _homeView.HomePerf平衡;
    private ToggleButton HomePerf狂暴 => _homeView.HomePerf狂暴;
    private ToggleButton HomePerf自定义 => _homeView.HomePerf自定义;
    private ToggleButton HomeGpu集显 => _homeView.HomeGpu集显;
    private ToggleButton HomeGpu混合 => _homeView.HomeGpu混合;
    private ToggleButton HomeGpu独显 => _homeView.HomeGpu独显;
    private StackPanel HomeIgpuSavingPanel => _homeView.HomeIgpuSavingPanel;
    private Grid DisplayInfoRow => _homeView.DisplayInfoRow;
    private TextBlock DisplayInfoText => _homeView.DisplayInfoText;
    private WrapPanel DisplayRefreshPanel => _homeView.DisplayRefreshPanel;
    private StackPanel DisplayDetailsPanel => _homeView.DisplayDetailsPanel;
    private ContentControl BatteryCardHost => _homeView.BatteryCardHost;

    // 灯光 / 屏幕 / 开关页：未创建时为 null，调用方已按 null 判断
    private ToggleButton? LightingOffBatteryToggle => _lightingView?.LightingOffBatteryToggle;
    private WrapPanel? LightingIdlePanel => _lightingView?.LightingIdlePanel;
    private StackPanel? LightingCardsGrid => _lightingView?.LightingCardsGrid;
    private Border? ScreenCalibrationCard => _screenView?.ScreenCalibrationCard;
    private ToggleButton? ScreenCalibrationToggle => _screenView?.ScreenCalibrationToggle;
    private WrapPanel? ScreenCalibrationOptionsPanel => _screenView?.ScreenCalibrationOptionsPanel;
    private Button? ScreenCalibrationSettingsButton => _screenView?.ScreenCalibrationSettingsButton;
    private StackPanel? ScreenCalibrationSettingsPanel => _screenView?.ScreenCalibrationSettingsPanel;
    private CheckBox? CalibrationStartupSwitch => _screenView?.CalibrationStartupSwitch;
    private CheckBox? CalibrationCustomSwitch => _screenView?.CalibrationCustomSwitch;
    private ComboBox? CalibrationIccCombo => _screenView?.CalibrationIccCombo;
    private Border? ScreenFeaturesCard => _screenView?.ScreenFeaturesCard;
    private StackPanel? ScreenFeaturesPanel => _screenView?.ScreenFeaturesPanel;
    private Border? ScreenEffectCard => _screenView?.ScreenEffectCard;
    private ToggleButton? ScreenEffectToggle => _screenView?.ScreenEffectToggle;
    private WrapPanel? ScreenEffectOptionsPanel => _screenView?.ScreenEffectOptionsPanel;
    private Button? ScreenEffectEditButton => _screenView?.ScreenEffectEditButton;
    private StackPanel? ScreenEffectEditorPanel => _screenView?.ScreenEffectEditorPanel;
    private StackPanel? ScreenEffectSliderPanel => _screenView?.ScreenEffectSliderPanel;
    private StackPanel? MoreSwitchGrid => _switchesView?.MoreSwitchGrid;

    private void EnsureHomeView()
    {
        if (_homeView != null) return;
        _homeView = new HomePageView();
        foreach (var button in new[] { HomePerf静音, HomePerf平衡, HomePerf狂暴, HomePerf自定义 })
            button.Click += Mode_Click;
        foreach (var button in new[] { HomeGpu集显, HomeGpu混合, HomeGpu独显 })
            button.Click += Gpu_Click;
        HomeGpuOcToggle.Click += HomeGpuOcToggle_Click;
        _pageEvictionTimer.Tick += (_, _) => EvictIdlePages();
        _pageEvictionTimer.Start();
    }

    private void ApplyPage(string page)
    {
        _activePage = page;
        _pageLastAccess[page] = Environment.TickCount64;
        PageHost.Content = PageView(page);
        foreach (var nav in NavPanel.Children.OfType<ToggleButton>())
            nav.IsChecked = Equals(nav.Tag, page);
    }

    private UserControl PageView(string page)
    {
        switch (page)
        {
            case "custom":
                if (_customView == null)
                {
                    _customView = new CustomPageView();
                    MountCustomEditors();
                }
                return _customView;
            case "lighting":
                if (_lightingView == null)
                {
                    _lightingView = new LightingPageView();
                    _lightingView.LightingOffBatteryToggle.Click += LightingOffBatteryToggle_Click;
                    BuildLightingCards();
                }
                return _lightingView;
            case "screen":
                if (_screenView == null)
                {
                    var view = _screenView = new ScreenPageView();
                    view.ScreenCalibrationToggle.Click += ScreenCalibrationToggle_Click;
                    view.ScreenCalibrationSettingsButton.Click += ScreenCalibrationSettingsButton_Click;
                    view.CalibrationStartupSwitch.Click += CalibrationStartupSwitch_Click;
                    view.CalibrationCustomSwitch.Click += CalibrationCustomSwitch_Click;
                    view.CalibrationIccCombo.SelectionChanged += CalibrationIccCombo_SelectionChanged;
                    view.CalibrationIccActionButton.Click += CalibrationImportIcc_Click;
                    view.ScreenEffectToggle.Click += ScreenEffectToggle_Click;
                    view.ScreenEffectEditButton.Click += ScreenEffectEditButton_Click;
                    view.ScreenEffectEditorActionButton.Click += ScreenEffectReset_Click;
                    // 新建的页要重新套一次后端门控
                    _screenBackendConnected = !IsWideBackendConnected;
                    BuildScreenControls();
                }
                return _screenView;
            case "switches":
                if (_switchesView == null)
                {
                    _switchesView = new SwitchesPageView();
                    BuildMoreSwitchTiles();
                }
                return _switchesView;
            default:
                return _homeView;
        }
    }

    /// <summary>自定义页：性能档编辑器与 CPU/GPU 风扇曲线以内嵌方式挂进页面。</summary>
    private void MountCustomEditors()
    {
        var editor = new CustomModeWindow();
        editor.PrepareInline();
        editor.PrepareWideInline();
        _customModeInlineWindow = editor;
        _customView.CustomModeHost.Content = TakeContent(editor);
        if (WpfBackend.FanCurveSupported())
        {
            string modeId = CalleVel.Mode.ModeSettings.ActiveModeId;
            var cpu = new FanCurveWindow(modeId, true, false);
            var gpu = new FanCurveWindow(modeId, false, true);
            cpu.PrepareInline();
            gpu.PrepareInline();
            _cpuFanInlineWindow = cpu;
            _gpuFanInlineWindow = gpu;
            _customView.CpuFanCurveHost.Content = TakeContent(cpu);
            _customView.GpuFanCurveHost.Content = TakeContent(gpu);
        }
        RefreshCustomModeEditor();
    }

    private static object TakeContent(Window window)
    {
        var content = window.Content;
        window.Content = null;
        return content;
    }

    /// <summary>回收闲置页；自定义页可能有未应用的编辑，不回收。</summary>
    private void EvictIdlePages()
    {
        var now = Environment.TickCount64;
        foreach (var (page, last) in _pageLastAccess.ToArray())
        {
            if (page is "home" or "custom" || page == _activePage || now - last < PageIdleMs) continue;
            _pageLastAccess.Remove(page);
            if (page == "screen") _screenView = null;
            else if (page == "switches") _switchesView = null;
            else if (page == "lighting")
            {
                _lightingView = null;
                foreach (var editor in _inlineLightEditors) editor.Close();
                _inlineLightEditors.Clear();
                CloseInlineLightEditor();
            }
            Logger.WriteLine("[wide-mem] 回收闲置页面：" + page);
        }
    }

    private void Nav_Click(object sender, RoutedEventArgs e) => ApplyPage((string)((FrameworkElement)sender).Tag);

    private void ThemeButton_Click(object sender, RoutedEventArgs e) => _owner?.ApplyThemeFromSettings(!_dark);

    private void CompactButton_Click(object sender, RoutedEventArgs e)
    {
        AppConfig.Set("last_window_mode", "mini");
        AppConfig.Flush();
        _switchingToMini = true;
        Hide();
        _owner?.ShowCompactWindow();
        _owner?.ScheduleWideWindowRelease();
    }
}
