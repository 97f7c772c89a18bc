using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Shapes;

namespace L_Welvolin.WpfP0
{
    public partial class OriginalStyleWindow : Window, IComponentConnector
    {
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    BackgroundImage = (Image)target;
                    break;
                case 2:
                    BackgroundScrim = (Rectangle)target;
                    break;
                case 3:
                    TitleIconImage = (Image)target;
                    break;
                case 4:
                    TitleCloseButton = (Button)target;
                    TitleCloseButton.Click += TitleClose_Click;
                    break;
                case 5:
                    BackendStatus = (TextBlock)target;
                    BackendStatus.MouseLeftButtonUp += BackendStatus_MouseLeftButtonUp;
                    break;
                case 6:
                    WideButton = (Button)target;
                    WideButton.Click += WideButton_Click;
                    break;
                case 7:
                    ThemeButton = (Button)target;
                    ThemeButton.Click += ThemeButton_Click;
                    break;
                case 8:
                    BackgroundToggle = (CheckBox)target;
                    BackgroundToggle.Checked += BackgroundToggle_Changed;
                    BackgroundToggle.Unchecked += BackgroundToggle_Changed;
                    break;
                case 9:
                    MainScroll = (ScrollViewer)target;
                    break;
                case 10:
                    ContentPanel = (WrapPanel)target;
                    break;
                case 11:
                    PerfSection = (StackPanel)target;
                    break;
                case 12:
                    GpuOverclockSwitch = (CheckBox)target;
                    GpuOverclockSwitch.Click += GpuOverclock_Click;
                    break;
                case 13:
                    CurrentModeText = (TextBlock)target;
                    break;
                case 14:
                    CpuStat = (TextBlock)target;
                    break;
                case 15:
                    ModeGrid = (AdaptivePanel)target;
                    break;
                case 16:
                    SilentModeButton = (ToggleButton)target;
                    SilentModeButton.Click += ModeButton_Click;
                    break;
                case 17:
                    BalancedModeButton = (ToggleButton)target;
                    BalancedModeButton.Click += ModeButton_Click;
                    break;
                case 18:
                    TurboModeButton = (ToggleButton)target;
                    TurboModeButton.Click += ModeButton_Click;
                    break;
                case 19:
                    ExtremeModeButton = (ToggleButton)target;
                    ExtremeModeButton.Click += ModeButton_Click;
                    break;
                case 20:
                    CustomModeButton = (ToggleButton)target;
                    CustomModeButton.Click += ModeButton_Click;
                    CustomModeButton.MouseRightButtonUp += CustomModeButton_MouseRightButtonUp;
                    break;
                case 21:
                    FanSpeedRow = (StackPanel)target;
                    break;
                case 22:
                    FanSlowButton = (ToggleButton)target;
                    FanSlowButton.Click += FanSpeed_Click;
                    break;
                case 23:
                    FanMidButton = (ToggleButton)target;
                    FanMidButton.Click += FanSpeed_Click;
                    break;
                case 24:
                    FanFastButton = (ToggleButton)target;
                    FanFastButton.Click += FanSpeed_Click;
                    break;
                case 25:
                    PerfConfigPanel = (StackPanel)target;
                    break;
                case 26:
                    PerfConfigRow = (AdaptivePanel)target;
                    break;
                case 27:
                    PerfConfigSilentGroup = (StackPanel)target;
                    break;
                case 28:
                    PerfConfigSilentCombo = (ComboBox)target;
                    PerfConfigSilentCombo.SelectionChanged += PerfConfig_SelectionChanged;
                    break;
                case 29:
                    PerfConfigBalancedGroup = (StackPanel)target;
                    break;
                case 30:
                    PerfConfigBalancedCombo = (ComboBox)target;
                    PerfConfigBalancedCombo.SelectionChanged += PerfConfig_SelectionChanged;
                    break;
                case 31:
                    PerfConfigTurboGroup = (StackPanel)target;
                    break;
                case 32:
                    PerfConfigTurboCombo = (ComboBox)target;
                    PerfConfigTurboCombo.SelectionChanged += PerfConfig_SelectionChanged;
                    break;
                case 33:
                    PerfConfigEditButton = (Button)target;
                    PerfConfigEditButton.Click += PerfConfigEdit_Click;
                    break;
                case 34:
                    BackendLine = (TextBlock)target;
                    break;
                case 35:
                    QuickSection = (StackPanel)target;
                    break;
                case 36:
                    QuickTileGrid = (AdaptivePanel)target;
                    break;
                case 37:
                    FanTile = (ToggleButton)target;
                    FanTile.Click += QuickTile_Click;
                    break;
                case 38:
                    CameraTile = (ToggleButton)target;
                    CameraTile.Click += QuickTile_Click;
                    break;
                case 39:
                    MicTile = (ToggleButton)target;
                    MicTile.Click += QuickTile_Click;
                    break;
                case 40:
                    WinKeyTile = (ToggleButton)target;
                    WinKeyTile.Click += QuickTile_Click;
                    break;
                case 41:
                    ScreenOffTile = (ToggleButton)target;
                    ScreenOffTile.Click += QuickTile_Click;
                    break;
                case 42:
                    CustomTile = (ToggleButton)target;
                    CustomTile.Click += CustomTile_Click;
                    break;
                case 43:
                    CustomTileIcon = (TextBlock)target;
                    break;
                case 44:
                    CustomTileLabel = (TextBlock)target;
                    break;
                case 45:
                    GpuSection = (StackPanel)target;
                    break;
                case 46:
                    GpuSectionHeader = (TextBlock)target;
                    break;
                case 47:
                    GpuStat = (TextBlock)target;
                    break;
                case 48:
                    GpuModeRow = (Grid)target;
                    break;
                case 49:
                    GpuEcoColumn = (ColumnDefinition)target;
                    break;
                case 50:
                    GpuHybridColumn = (ColumnDefinition)target;
                    break;
                case 51:
                    GpuDirectColumn = (ColumnDefinition)target;
                    break;
                case 52:
                    GpuEcoButton = (ToggleButton)target;
                    GpuEcoButton.Click += GpuMode_Click;
                    break;
                case 53:
                    GpuHybridButton = (ToggleButton)target;
                    GpuHybridButton.Click += GpuMode_Click;
                    break;
                case 54:
                    GpuDirectButton = (ToggleButton)target;
                    GpuDirectButton.Click += GpuMode_Click;
                    break;
                case 55:
                    GpuPendingText = (TextBlock)target;
                    break;
                case 56:
                    IgpuSavingHost = (Grid)target;
                    break;
                case 57:
                    ScreenSection = (StackPanel)target;
                    break;
                case 58:
                    AutoRefreshSwitch = (CheckBox)target;
                    AutoRefreshSwitch.Click += AutoRefresh_Click;
                    break;
                case 59:
                    RefreshRatePanel = (AdaptivePanel)target;
                    break;
                case 60:
                    BrightnessSlider = (Slider)target;
                    BrightnessSlider.ValueChanged += Brightness_Changed;
                    break;
                case 61:
                    BrightnessText = (TextBlock)target;
                    break;
                case 62:
                    MiniledRow = (StackPanel)target;
                    break;
                case 63:
                    MiniledLabel = (TextBlock)target;
                    break;
                case 64:
                    MiniledSwitch = (CheckBox)target;
                    MiniledSwitch.Click += Miniled_Click;
                    break;
                case 65:
                    MiniledHint = (TextBlock)target;
                    break;
                case 66:
                    OverdriveLabel = (TextBlock)target;
                    break;
                case 67:
                    OverdriveSwitch = (CheckBox)target;
                    OverdriveSwitch.Click += Overdrive_Click;
                    break;
                case 68:
                    OverdriveHint = (TextBlock)target;
                    break;
                case 69:
                    CalibrationSwitch = (CheckBox)target;
                    CalibrationSwitch.Click += CalibrationSwitch_Click;
                    break;
                case 70:
                    CalibrationCombo = (ComboBox)target;
                    CalibrationCombo.SelectionChanged += CalibrationCombo_SelectionChanged;
                    break;
                case 71:
                    CalibrationSettingsButton = (Button)target;
                    CalibrationSettingsButton.Click += CalibrationSettings_Click;
                    break;
                case 72:
                    DisplayEffectSwitch = (CheckBox)target;
                    DisplayEffectSwitch.Click += DisplayEffectSwitch_Click;
                    break;
                case 73:
                    DisplayEffectCombo = (ComboBox)target;
                    DisplayEffectCombo.SelectionChanged += DisplayEffectCombo_SelectionChanged;
                    break;
                case 74:
                    DisplayEffectEditButton = (Button)target;
                    DisplayEffectEditButton.Click += DisplayEffectEdit_Click;
                    break;
                case 75:
                    BatterySection = (StackPanel)target;
                    break;
                case 76:
                    BatteryInfo = (TextBlock)target;
                    break;
                case 77:
                    BatteryModePanel = (AdaptivePanel)target;
                    break;
                case 78:
                    BatteryLongButton = (ToggleButton)target;
                    BatteryLongButton.Click += BatteryMode_Click;
                    break;
                case 79:
                    BatteryBalancedButton = (ToggleButton)target;
                    BatteryBalancedButton.Click += BatteryMode_Click;
                    break;
                case 80:
                    BatteryWorkButton = (ToggleButton)target;
                    BatteryWorkButton.Click += BatteryMode_Click;
                    break;
                case 81:
                    ChargeLimitRow = (Grid)target;
                    break;
                case 82:
                    ChargeLimitSwitch = (CheckBox)target;
                    ChargeLimitSwitch.Click += ChargeLimitSwitch_Click;
                    break;
                case 83:
                    ChargeLimitApplyButton = (Button)target;
                    ChargeLimitApplyButton.Click += ChargeLimitApply_Click;
                    break;
                case 84:
                    ChargeLimitRestoreButton = (Button)target;
                    ChargeLimitRestoreButton.Click += ChargeLimitRestore_Click;
                    break;
                case 85:
                    ChargeLimitInputRow = (StackPanel)target;
                    break;
                case 86:
                    ChargeLimitLowBox = (TextBox)target;
                    break;
                case 87:
                    ChargeLimitHighBox = (TextBox)target;
                    break;
                case 88:
                    ChargeLimitStatus = (TextBlock)target;
                    break;
                case 89:
                    ChargeSliderToggle = (CheckBox)target;
                    ChargeSliderToggle.Click += ChargeSliderToggle_Click;
                    break;
                case 90:
                    BatteryLimitSlider = (Slider)target;
                    BatteryLimitSlider.ValueChanged += BatteryLimitSlider_Changed;
                    break;
                case 91:
                    BatteryLimitSliderText = (TextBlock)target;
                    break;
                case 92:
                    ChargeGatePinToggle = (CheckBox)target;
                    ChargeGatePinToggle.Click += ChargeGatePinToggle_Click;
                    break;
                case 93:
                    XingyaoChargeRow = (Grid)target;
                    break;
                case 94:
                    XingyaoChargeEnable = (CheckBox)target;
                    break;
                case 95:
                    ((Button)target).Click += XingyaoChargeApply_Click;
                    break;
                case 96:
                    ((Button)target).Click += XingyaoChargeRestore_Click;
                    break;
                case 97:
                    XingyaoChargeButtonRow = (StackPanel)target;
                    break;
                case 98:
                    XingyaoChargeLowBox = (TextBox)target;
                    break;
                case 99:
                    XingyaoChargeHighBox = (TextBox)target;
                    break;
                case 100:
                    XingyaoChargeStatus = (TextBlock)target;
                    break;
                case 101:
                    LiquidSection = (StackPanel)target;
                    break;
                case 102:
                    LiquidHeader = (Grid)target;
                    LiquidHeader.MouseLeftButtonUp += LiquidHeader_MouseLeftButtonUp;
                    break;
                case 103:
                    LiquidArrow = (TextBlock)target;
                    break;
                case 104:
                    LiquidCurveButton = (Button)target;
                    LiquidCurveButton.Click += LiquidCurve_Click;
                    break;
                case 105:
                    LiquidPairButton = (Button)target;
                    LiquidPairButton.Click += LiquidPair_Click;
                    break;
                case 106:
                    LiquidStatusButton = (Button)target;
                    LiquidStatusButton.Click += LiquidStatus_Click;
                    break;
                case 107:
                    LiquidBody = (StackPanel)target;
                    break;
                case 108:
                    LiquidPumpCombo = (ComboBox)target;
                    LiquidPumpCombo.SelectionChanged += LiquidPump_SelectionChanged;
                    break;
                case 109:
                    LiquidFanCombo = (ComboBox)target;
                    LiquidFanCombo.SelectionChanged += LiquidFan_SelectionChanged;
                    break;
                case 110:
                    LightingSection = (StackPanel)target;
                    break;
                case 111:
                    LightingHeader = (Grid)target;
                    LightingHeader.MouseLeftButtonUp += LightingHeader_MouseLeftButtonUp;
                    break;
                case 112:
                    LightingArrow = (TextBlock)target;
                    break;
                case 113:
                    LightIdleCombo = (ComboBox)target;
                    LightIdleCombo.SelectionChanged += LightIdleCombo_SelectionChanged;
                    break;
                case 114:
                    LightingBody = (StackPanel)target;
                    break;
                case 115:
                    LightOffOnBatteryCheck = (CheckBox)target;
                    LightOffOnBatteryCheck.Click += LightOffOnBattery_Click;
                    break;
                case 116:
                    KeyboardLightRow = (Grid)target;
                    break;
                case 117:
                    KeyboardLightSwitch = (CheckBox)target;
                    KeyboardLightSwitch.Click += KeyboardLightSwitch_Click;
                    break;
                case 118:
                    KeyboardEffectCombo = (ComboBox)target;
                    KeyboardEffectCombo.SelectionChanged += KeyboardEffectCombo_SelectionChanged;
                    break;
                case 119:
                    KeyboardLightEditButton = (Button)target;
                    KeyboardLightEditButton.Click += KeyboardLightEdit_Click;
                    break;
                case 120:
                    LightStripRow = (Grid)target;
                    break;
                case 121:
                    LightStripSwitch = (CheckBox)target;
                    LightStripSwitch.Click += LightStripSwitch_Click;
                    break;
                case 122:
                    LightStripEffectCombo = (ComboBox)target;
                    LightStripEffectCombo.SelectionChanged += LightStripEffectCombo_SelectionChanged;
                    break;
                case 123:
                    LightStripEditButton = (Button)target;
                    LightStripEditButton.Click += LightStripEdit_Click;
                    break;
                case 124:
                    LogoLightRow = (Grid)target;
                    break;
                case 125:
                    LogoLightSwitch = (CheckBox)target;
                    LogoLightSwitch.Click += LogoLightSwitch_Click;
                    break;
                case 126:
                    LogoEffectCombo = (ComboBox)target;
                    LogoEffectCombo.SelectionChanged += LogoEffectCombo_SelectionChanged;
                    break;
                case 127:
                    LogoLightEditButton = (Button)target;
                    LogoLightEditButton.Click += LogoLightEdit_Click;
                    break;
                case 128:
                    LightHingeRow = (Grid)target;
                    break;
                case 129:
                    LightHingeSwitch = (CheckBox)target;
                    LightHingeSwitch.Click += LightHingeSwitch_Click;
                    break;
                case 130:
                    LightHingeEffectCombo = (ComboBox)target;
                    LightHingeEffectCombo.SelectionChanged += LightHingeEffectCombo_SelectionChanged;
                    break;
                case 131:
                    LightHingeEditButton = (Button)target;
                    LightHingeEditButton.Click += LightHingeEdit_Click;
                    break;
                case 132:
                    LightSyncRow = (Grid)target;
                    break;
                case 133:
                    LightSyncSwitch = (CheckBox)target;
                    LightSyncSwitch.Click += LightSyncSwitch_Click;
                    break;
                case 134:
                    LightSyncEffectCombo = (ComboBox)target;
                    LightSyncEffectCombo.SelectionChanged += LightSyncEffectCombo_SelectionChanged;
                    break;
                case 135:
                    LightSyncEditButton = (Button)target;
                    LightSyncEditButton.Click += LightSyncEdit_Click;
                    break;
                case 136:
                    MoreSection = (StackPanel)target;
                    break;
                case 137:
                    MoreHeader = (Grid)target;
                    MoreHeader.MouseLeftButtonUp += MoreHeader_MouseLeftButtonUp;
                    break;
                case 138:
                    MoreArrow = (TextBlock)target;
                    break;
                case 139:
                    MoreSwitchCount = (TextBlock)target;
                    break;
                case 140:
                    MoreGroupsPanel = (StackPanel)target;
                    break;
                case 141:
                    MainScrollBar = (ScrollBar)target;
                    MainScrollBar.ValueChanged += MainScrollBar_ValueChanged;
                    break;
                case 142:
                    StatusText = (TextBlock)target;
                    break;
                case 143:
                    DockOverlayButton = (Button)target;
                    DockOverlayButton.Click += DockButton_Click;
                    break;
                case 144:
                    ((Button)target).Click += DockButton_Click;
                    break;
                case 145:
                    ((Button)target).Click += DockButton_Click;
                    break;
                case 146:
                    ((Button)target).Click += DockButton_Click;
                    break;
                case 147:
                    ((Button)target).Click += DockButton_Click;
                    break;
                case 148:
                    ((Button)target).Click += DockButton_Click;
                    break;
                default:
                    _contentLoaded = true;
                    break;
            }
        }
    }
}
