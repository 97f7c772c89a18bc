namespace CalleVel.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("CalleVel.Properties.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static string AlertUltimateOff
        {
            get
            {
                return ResourceManager.GetString("AlertUltimateOff", resourceCulture);
            }
        }
        internal static string AlertUltimateOn
        {
            get
            {
                return ResourceManager.GetString("AlertUltimateOn", resourceCulture);
            }
        }
        internal static string AlertUltimateTitle
        {
            get
            {
                return ResourceManager.GetString("AlertUltimateTitle", resourceCulture);
            }
        }
        internal static string AmbientModeResources
        {
            get
            {
                return ResourceManager.GetString("AmbientModeResources", resourceCulture);
            }
        }
        internal static string Apply
        {
            get
            {
                return ResourceManager.GetString("Apply", resourceCulture);
            }
        }
        internal static string AuraRandomColor
        {
            get
            {
                return ResourceManager.GetString("AuraRandomColor", resourceCulture);
            }
        }
        internal static string AutoMode
        {
            get
            {
                return ResourceManager.GetString("AutoMode", resourceCulture);
            }
        }
        internal static string AutoRefreshTooltip
        {
            get
            {
                return ResourceManager.GetString("AutoRefreshTooltip", resourceCulture);
            }
        }
        internal static string BacklightDown
        {
            get
            {
                return ResourceManager.GetString("BacklightDown", resourceCulture);
            }
        }
        internal static string BatteryLimitFull
        {
            get
            {
                return ResourceManager.GetString("BatteryLimitFull", resourceCulture);
            }
        }
        internal static string BacklightUp
        {
            get
            {
                return ResourceManager.GetString("BacklightUp", resourceCulture);
            }
        }
        internal static string Balanced
        {
            get
            {
                return ResourceManager.GetString("Balanced", resourceCulture);
            }
        }
        internal static string Battery
        {
            get
            {
                return ResourceManager.GetString("Battery", resourceCulture);
            }
        }
        internal static string BatteryCharge
        {
            get
            {
                return ResourceManager.GetString("BatteryCharge", resourceCulture);
            }
        }
        internal static string BatteryChargeLimit
        {
            get
            {
                return ResourceManager.GetString("BatteryChargeLimit", resourceCulture);
            }
        }
        internal static string BatteryHealth
        {
            get
            {
                return ResourceManager.GetString("BatteryHealth", resourceCulture);
            }
        }
        internal static string StopGPUApps
        {
            get
            {
                return ResourceManager.GetString("StopGPUApps", resourceCulture);
            }
        }
        internal static string Boot
        {
            get
            {
                return ResourceManager.GetString("Boot", resourceCulture);
            }
        }
        internal static string Brightness
        {
            get
            {
                return ResourceManager.GetString("Brightness", resourceCulture);
            }
        }
        internal static string BrightnessUnsupported
        {
            get
            {
                return ResourceManager.GetString("BrightnessUnsupported", resourceCulture);
            }
        }
        internal static string BrightnessDown
        {
            get
            {
                return ResourceManager.GetString("BrightnessDown", resourceCulture);
            }
        }
        internal static string BrightnessUp
        {
            get
            {
                return ResourceManager.GetString("BrightnessUp", resourceCulture);
            }
        }
        internal static string Charging
        {
            get
            {
                return ResourceManager.GetString("Charging", resourceCulture);
            }
        }
        internal static string Color
        {
            get
            {
                return ResourceManager.GetString("Color", resourceCulture);
            }
        }

        internal static string CpuPl1
        {
            get {
                return ResourceManager.GetString("CpuPl1", resourceCulture);
            }
        }

        internal static string CpuPl1Hint
        {
            get {
                return ResourceManager.GetString("CpuPl1Hint", resourceCulture);
            }
        }

        internal static string CpuPl2
        {
            get {
                return ResourceManager.GetString("CpuPl2", resourceCulture);
            }
        }

        internal static string CpuPl2Hint
        {
            get {
                return ResourceManager.GetString("CpuPl2Hint", resourceCulture);
            }
        }

        internal static string CpuStapmTimeWindow
        {
            get {
                return ResourceManager.GetString("CpuStapmTimeWindow", resourceCulture);
            }
        }

        internal static string SmuSlowLimitLabel
        {
            get {
                return ResourceManager.GetString("SmuSlowLimitLabel", resourceCulture);
            }
        }

        internal static string SmuStapmLimitLabel
        {
            get {
                return ResourceManager.GetString("SmuStapmLimitLabel", resourceCulture);
            }
        }

        internal static string SmuFastLimitLabel
        {
            get {
                return ResourceManager.GetString("SmuFastLimitLabel", resourceCulture);
            }
        }

        internal static string SmuSlowTimeLabel
        {
            get {
                return ResourceManager.GetString("SmuSlowTimeLabel", resourceCulture);
            }
        }

        internal static string SmuFastTimeLabel
        {
            get {
                return ResourceManager.GetString("SmuFastTimeLabel", resourceCulture);
            }
        }

        internal static string CpuStapmTimeWindowHint
        {
            get {
                return ResourceManager.GetString("CpuStapmTimeWindowHint", resourceCulture);
            }
        }

        internal static string CpuTempWallHint
        {
            get {
                return ResourceManager.GetString("CpuTempWallHint", resourceCulture);
            }
        }
        
        internal static string Contrast
        {
            get
            {
                return ResourceManager.GetString("Contrast", resourceCulture);
            }
        }
        internal static string Controller
        {
            get
            {
                return ResourceManager.GetString("Controller", resourceCulture);
            }
        }
        internal static string Custom
        {
            get
            {
                return ResourceManager.GetString("Custom", resourceCulture);
            }
        }
        internal static string Default
        {
            get
            {
                return ResourceManager.GetString("Default", resourceCulture);
            }
        }
        internal static string DisableDynamicLighting
        {
            get
            {
                return ResourceManager.GetString("DisableDynamicLighting", resourceCulture);
            }
        }
        internal static string Discharging
        {
            get
            {
                return ResourceManager.GetString("Discharging", resourceCulture);
            }
        }
        internal static string Donate
        {
            get
            {
                return ResourceManager.GetString("Donate", resourceCulture);
            }
        }
        internal static string ThankYou
        {
            get
            {
                return ResourceManager.GetString("ThankYou", resourceCulture);
            }
        }
        internal static string EcoGPUTooltip
        {
            get
            {
                return ResourceManager.GetString("EcoGPUTooltip", resourceCulture);
            }
        }
        internal static string EcoMode
        {
            get
            {
                return ResourceManager.GetString("EcoMode", resourceCulture);
            }
        }
        internal static string Export
        {
            get
            {
                return ResourceManager.GetString("Export", resourceCulture);
            }
        }
        internal static string Extra
        {
            get
            {
                return ResourceManager.GetString("Extra", resourceCulture);
            }
        }
        internal static string ExtraSettings
        {
            get
            {
                return ResourceManager.GetString("ExtraSettings", resourceCulture);
            }
        }
        internal static string CpuPl4
        {
            get
            {
                return ResourceManager.GetString("CpuPl4", resourceCulture);
            }
        }

        internal static string FanSpeed
        {
            get
            {
                return ResourceManager.GetString("FanSpeed", resourceCulture);
            }
        }
        internal static string FnLock
        {
            get
            {
                return ResourceManager.GetString("FnLock", resourceCulture);
            }
        }
        internal static string GPUChanging
        {
            get
            {
                return ResourceManager.GetString("GPUChanging", resourceCulture);
            }
        }
        internal static string GPUMode
        {
            get
            {
                return ResourceManager.GetString("GPUMode", resourceCulture);
            }
        }
        internal static string Game
        {
            get
            {
                return ResourceManager.GetString("Game", resourceCulture);
            }
        }
        internal static string GPUModeEco
        {
            get
            {
                return ResourceManager.GetString("GPUModeEco", resourceCulture);
            }
        }
        internal static string GPUModeStandard
        {
            get
            {
                return ResourceManager.GetString("GPUModeStandard", resourceCulture);
            }
        }
        internal static string GPUModeUltimate
        {
            get
            {
                return ResourceManager.GetString("GPUModeUltimate", resourceCulture);
            }
        }
        internal static string High
        {
            get
            {
                return ResourceManager.GetString("High", resourceCulture);
            }
        }
        internal static string Keyboard
        {
            get
            {
                return ResourceManager.GetString("Keyboard", resourceCulture);
            }
        }
        internal static string Language
        {
            get
            {
                return ResourceManager.GetString("Language", resourceCulture);
            }
        }
        internal static string LanguageRestartPrompt
        {
            get
            {
                return ResourceManager.GetString("LanguageRestartPrompt", resourceCulture);
            }
        }
        internal static string LanguageRestartTitle
        {
            get
            {
                return ResourceManager.GetString("LanguageRestartTitle", resourceCulture);
            }
        }
        internal static string LaptopBacklight
        {
            get
            {
                return ResourceManager.GetString("LaptopBacklight", resourceCulture);
            }
        }
        internal static string LaptopKeyboard
        {
            get
            {
                return ResourceManager.GetString("LaptopKeyboard", resourceCulture);
            }
        }
        internal static string LaptopScreen
        {
            get
            {
                return ResourceManager.GetString("LaptopScreen", resourceCulture);
            }
        }
        internal static string Lid
        {
            get
            {
                return ResourceManager.GetString("Lid", resourceCulture);
            }
        }
        internal static string Lightbar
        {
            get
            {
                return ResourceManager.GetString("Lightbar", resourceCulture);
            }
        }
        internal static string LightChannelHinge
        {
            get
            {
                return ResourceManager.GetString("LightChannelHinge", resourceCulture);
            }
        }
        internal static string LightChannelSync
        {
            get
            {
                return ResourceManager.GetString("LightChannelSync", resourceCulture);
            }
        }
        internal static string LightHingeTitle
        {
            get
            {
                return ResourceManager.GetString("LightHingeTitle", resourceCulture);
            }
        }
        internal static string LightSyncTitle
        {
            get
            {
                return ResourceManager.GetString("LightSyncTitle", resourceCulture);
            }
        }
        internal static string Lighting
        {
            get
            {
                return ResourceManager.GetString("Lighting", resourceCulture);
            }
        }
        internal static string LogLevel
        {
            get
            {
                return ResourceManager.GetString("LogLevel", resourceCulture);
            }
        }
        internal static string LogLevelAll
        {
            get
            {
                return ResourceManager.GetString("LogLevelAll", resourceCulture);
            }
        }
        internal static string LogLevelClearOverrideButton
        {
            get
            {
                return ResourceManager.GetString("LogLevelClearOverrideButton", resourceCulture);
            }
        }
        internal static string LogLevelClearOverrideConfirm
        {
            get
            {
                return ResourceManager.GetString("LogLevelClearOverrideConfirm", resourceCulture);
            }
        }
        internal static string LogLevelClearOverrideDone
        {
            get
            {
                return ResourceManager.GetString("LogLevelClearOverrideDone", resourceCulture);
            }
        }
        internal static string LogLevelClearOverrideMachineOnly
        {
            get
            {
                return ResourceManager.GetString("LogLevelClearOverrideMachineOnly", resourceCulture);
            }
        }
        internal static string LogLevelEnvOverride
        {
            get
            {
                return ResourceManager.GetString("LogLevelEnvOverride", resourceCulture);
            }
        }
        internal static string LogLevelErrorOnly
        {
            get
            {
                return ResourceManager.GetString("LogLevelErrorOnly", resourceCulture);
            }
        }
        internal static string LogLevelOff
        {
            get
            {
                return ResourceManager.GetString("LogLevelOff", resourceCulture);
            }
        }
        internal static string LogLevelTip
        {
            get
            {
                return ResourceManager.GetString("LogLevelTip", resourceCulture);
            }
        }
        internal static string Logo
        {
            get
            {
                return ResourceManager.GetString("Logo", resourceCulture);
            }
        }
        internal static string Low
        {
            get
            {
                return ResourceManager.GetString("Low", resourceCulture);
            }
        }
        internal static string MaxRefreshTooltip
        {
            get
            {
                return ResourceManager.GetString("MaxRefreshTooltip", resourceCulture);
            }
        }
        internal static string MinRefreshTooltip
        {
            get
            {
                return ResourceManager.GetString("MinRefreshTooltip", resourceCulture);
            }
        }
        internal static string Minutes
        {
            get
            {
                return ResourceManager.GetString("Minutes", resourceCulture);
            }
        }
        internal static string Multizone
        {
            get
            {
                return ResourceManager.GetString("Multizone", resourceCulture);
            }
        }
        internal static string MultizoneStrong
        {
            get
            {
                return ResourceManager.GetString("MultizoneStrong", resourceCulture);
            }
        }
        internal static string Muted
        {
            get
            {
                return ResourceManager.GetString("Muted", resourceCulture);
            }
        }
        internal static string Off
        {
            get
            {
                return ResourceManager.GetString("Off", resourceCulture);
            }
        }
        internal static string On
        {
            get
            {
                return ResourceManager.GetString("On", resourceCulture);
            }
        }
        internal static string OneZone
        {
            get
            {
                return ResourceManager.GetString("OneZone", resourceCulture);
            }
        }
        internal static string Other
        {
            get
            {
                return ResourceManager.GetString("Other", resourceCulture);
            }
        }
        internal static string Overdrive
        {
            get
            {
                return ResourceManager.GetString("Overdrive", resourceCulture);
            }
        }
        internal static string PerformanceMode
        {
            get
            {
                return ResourceManager.GetString("PerformanceMode", resourceCulture);
            }
        }
        internal static string PowerLimits
        {
            get
            {
                return ResourceManager.GetString("PowerLimits", resourceCulture);
            }
        }
        internal static string PrintScreen
        {
            get
            {
                return ResourceManager.GetString("PrintScreen", resourceCulture);
            }
        }
        internal static string Profile
        {
            get
            {
                return ResourceManager.GetString("Profile", resourceCulture);
            }
        }
        internal static string Quit
        {
            get
            {
                return ResourceManager.GetString("Quit", resourceCulture);
            }
        }
        internal static string Overlay
        {
            get
            {
                return ResourceManager.GetString("Overlay", resourceCulture);
            }
        }
        internal static string Reset
        {
            get
            {
                return ResourceManager.GetString("Reset", resourceCulture);
            }
        }
        internal static string RestartingNVServices
        {
            get
            {
                return ResourceManager.GetString("RestartingNVServices", resourceCulture);
            }
        }
        internal static string RPM
        {
            get
            {
                return ResourceManager.GetString("RPM", resourceCulture);
            }
        }
        internal static string RunOnStartup
        {
            get
            {
                return ResourceManager.GetString("RunOnStartup", resourceCulture);
            }
        }
        internal static string Shutdown
        {
            get
            {
                return ResourceManager.GetString("Shutdown", resourceCulture);
            }
        }
        internal static string Silent
        {
            get
            {
                return ResourceManager.GetString("Silent", resourceCulture);
            }
        }
        internal static string Sleep
        {
            get
            {
                return ResourceManager.GetString("Sleep", resourceCulture);
            }
        }
        internal static string StandardGPUTooltip
        {
            get
            {
                return ResourceManager.GetString("StandardGPUTooltip", resourceCulture);
            }
        }
        internal static string StandardMode
        {
            get
            {
                return ResourceManager.GetString("StandardMode", resourceCulture);
            }
        }
        internal static string Start
        {
            get
            {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        internal static string Stop
        {
            get
            {
                return ResourceManager.GetString("Stop", resourceCulture);
            }
        }
        internal static string ToggleFnLock
        {
            get
            {
                return ResourceManager.GetString("ToggleFnLock", resourceCulture);
            }
        }
        internal static string Turbo
        {
            get
            {
                return ResourceManager.GetString("Turbo", resourceCulture);
            }
        }
        internal static string TurnedOff
        {
            get
            {
                return ResourceManager.GetString("TurnedOff", resourceCulture);
            }
        }
        internal static string UltimateGPUTooltip
        {
            get
            {
                return ResourceManager.GetString("UltimateGPUTooltip", resourceCulture);
            }
        }
        internal static string UltimateMode
        {
            get
            {
                return ResourceManager.GetString("UltimateMode", resourceCulture);
            }
        }
        internal static string Updates
        {
            get
            {
                return ResourceManager.GetString("Updates", resourceCulture);
            }
        }
        internal static string Zoom
        {
            get
            {
                return ResourceManager.GetString("Zoom", resourceCulture);
            }
        }
        internal static string TurboMode
        {
            get
            {
                return ResourceManager.GetString("TurboMode", resourceCulture);
            }
        }
        internal static string TurboHighEnergy
        {
            get
            {
                return ResourceManager.GetString("TurboHighEnergy", resourceCulture);
            }
        }
        internal static string SilentTurbo
        {
            get
            {
                return ResourceManager.GetString("SilentTurbo", resourceCulture);
            }
        }
        internal static string PerfSwitchFailed
        {
            get
            {
                return ResourceManager.GetString("PerfSwitchFailed", resourceCulture);
            }
        }
        internal static string PerfProfileIndexUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("PerfProfileIndexUnconfirmed", resourceCulture);
            }
        }
        internal static string StartupFailed
        {
            get
            {
                return ResourceManager.GetString("StartupFailed", resourceCulture);
            }
        }
        internal static string QuickSwitchFailed
        {
            get
            {
                return ResourceManager.GetString("QuickSwitchFailed", resourceCulture);
            }
        }
        internal static string AuraFailed
        {
            get
            {
                return ResourceManager.GetString("AuraFailed", resourceCulture);
            }
        }

        internal static string AutoRefresh
        {
            get {
                return ResourceManager.GetString("AutoRefresh", resourceCulture);
            }
        }

        internal static string HzManualWhileAutoOn
        {
            get {
                return ResourceManager.GetString("HzManualWhileAutoOn", resourceCulture);
            }
        }
        internal static string Screen
        {
            get
            {
                return ResourceManager.GetString("Screen", resourceCulture);
            }
        }
        internal static string ColorCalibration
        {
            get
            {
                return ResourceManager.GetString("ColorCalibration", resourceCulture);
            }
        }
        internal static string ColorCalibrationFailed
        {
            get
            {
                return ResourceManager.GetString("ColorCalibrationFailed", resourceCulture);
            }
        }
        internal static string CalibApplyOnStartup
        {
            get
            {
                return ResourceManager.GetString("CalibApplyOnStartup", resourceCulture);
            }
        }
        internal static string CalibApplyOnStartupHint
        {
            get
            {
                return ResourceManager.GetString("CalibApplyOnStartupHint", resourceCulture);
            }
        }
        internal static string CustomCalibration
        {
            get
            {
                return ResourceManager.GetString("CustomCalibration", resourceCulture);
            }
        }
        internal static string CustomCalibrationHint
        {
            get
            {
                return ResourceManager.GetString("CustomCalibrationHint", resourceCulture);
            }
        }
        internal static string Import
        {
            get
            {
                return ResourceManager.GetString("Import", resourceCulture);
            }
        }
        internal static string NotConnected
        {
            get
            {
                return ResourceManager.GetString("NotConnected", resourceCulture);
            }
        }
        internal static string AdminRequired
        {
            get
            {
                return ResourceManager.GetString("AdminRequired", resourceCulture);
            }
        }
        internal static string AlreadyDonated
        {
            get
            {
                return ResourceManager.GetString("AlreadyDonated", resourceCulture);
            }
        }
        internal static string Auto
        {
            get
            {
                return ResourceManager.GetString("Auto", resourceCulture);
            }
        }
        internal static string AutoModeTooltip
        {
            get
            {
                return ResourceManager.GetString("AutoModeTooltip", resourceCulture);
            }
        }
        internal static string AutoOffOnBattery
        {
            get
            {
                return ResourceManager.GetString("AutoOffOnBattery", resourceCulture);
            }
        }
        internal static string LightingAutoOffTime
        {
            get
            {
                return ResourceManager.GetString("LightingAutoOffTime", resourceCulture);
            }
        }
        internal static string BalancedMode
        {
            get
            {
                return ResourceManager.GetString("BalancedMode", resourceCulture);
            }
        }
        internal static string BatteryAbnormal
        {
            get
            {
                return ResourceManager.GetString("BatteryAbnormal", resourceCulture);
            }
        }
        internal static string BatteryCycles
        {
            get
            {
                return ResourceManager.GetString("BatteryCycles", resourceCulture);
            }
        }
        internal static string BleAwaitingTakeover
        {
            get
            {
                return ResourceManager.GetString("BleAwaitingTakeover", resourceCulture);
            }
        }
        internal static string BreathColor
        {
            get
            {
                return ResourceManager.GetString("BreathColor", resourceCulture);
            }
        }
        internal static string Cancel
        {
            get
            {
                return ResourceManager.GetString("Cancel", resourceCulture);
            }
        }
        internal static string ChargeLimitFailedRestored
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitFailedRestored", resourceCulture);
            }
        }
        internal static string ChargeLimitGcuDisconnected
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitGcuDisconnected", resourceCulture);
            }
        }
        internal static string ChargeLimitGcuUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitGcuUnconfirmed", resourceCulture);
            }
        }
        internal static string ChargeLimitOff
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitOff", resourceCulture);
            }
        }
        internal static string ChargeLimitShort
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitShort", resourceCulture);
            }
        }
        internal static string ChargeLimitSwitch
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitSwitch", resourceCulture);
            }
        }
        internal static string ChargeLimitEffectOk
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitEffectOk", resourceCulture);
            }
        }
        internal static string ChargeLimitEffectBad
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitEffectBad", resourceCulture);
            }
        }
        internal static string ChargeLimitEffectUnknown
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitEffectUnknown", resourceCulture);
            }
        }
        internal static string ChargeLimitFirmwareUnsupported
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitFirmwareUnsupported", resourceCulture);
            }
        }
        internal static string ChargeLimitBadge
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitBadge", resourceCulture);
            }
        }
        internal static string ChargeLimitSwitchDesc
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitSwitchDesc", resourceCulture);
            }
        }
        internal static string ChargeLimitSwitchTip
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitSwitchTip", resourceCulture);
            }
        }
        internal static string ChargeLimitSliderSwitch
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitSliderSwitch", resourceCulture);
            }
        }
        internal static string ChargeLimitSliderSwitchTip
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitSliderSwitchTip", resourceCulture);
            }
        }
        internal static string ChargeLimitSliderWarning
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitSliderWarning", resourceCulture);
            }
        }
        internal static string ChargeLimitStateLine
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitStateLine", resourceCulture);
            }
        }
        internal static string ChargeLimitWindowsNote
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitWindowsNote", resourceCulture);
            }
        }
        internal static string ChargeLimitUnavailable
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitUnavailable", resourceCulture);
            }
        }
        internal static string ChargeLimitUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitUnconfirmed", resourceCulture);
            }
        }
        internal static string ChargeLimitUnparsable
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitUnparsable", resourceCulture);
            }
        }
        internal static string ChargeLimitUnsupportedModel
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitUnsupportedModel", resourceCulture);
            }
        }
        internal static string ChargeLimitPending
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitPending", resourceCulture);
            }
        }
        internal static string ChargeLimitVerified
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitVerified", resourceCulture);
            }
        }
        internal static string ChargeLimitIneffective
        {
            get
            {
                return ResourceManager.GetString("ChargeLimitIneffective", resourceCulture);
            }
        }
        internal static string ForceWaterCoolingMenu
        {
            get
            {
                return ResourceManager.GetString("ForceWaterCoolingMenu", resourceCulture);
            }
        }
        internal static string ForceWaterCoolingMenuTip
        {
            get
            {
                return ResourceManager.GetString("ForceWaterCoolingMenuTip", resourceCulture);
            }
        }
        internal static string ChargeModeBalanced
        {
            get
            {
                return ResourceManager.GetString("ChargeModeBalanced", resourceCulture);
            }
        }
        internal static string ChargeModeLongevity
        {
            get
            {
                return ResourceManager.GetString("ChargeModeLongevity", resourceCulture);
            }
        }
        internal static string ChargeModeWorkstation
        {
            get
            {
                return ResourceManager.GetString("ChargeModeWorkstation", resourceCulture);
            }
        }
        internal static string ChargeModeTip
        {
            get
            {
                return ResourceManager.GetString("ChargeModeTip", resourceCulture);
            }
        }
        internal static string ChargeTaskLocationTitle
        {
            get
            {
                return ResourceManager.GetString("ChargeTaskLocationTitle", resourceCulture);
            }
        }
        internal static string ChargeTaskLocationBody
        {
            get
            {
                return ResourceManager.GetString("ChargeTaskLocationBody", resourceCulture);
            }
        }
        internal static string ChargeTaskLocationFixed
        {
            get
            {
                return ResourceManager.GetString("ChargeTaskLocationFixed", resourceCulture);
            }
        }
        internal static string ChargeTaskLocationFailed
        {
            get
            {
                return ResourceManager.GetString("ChargeTaskLocationFailed", resourceCulture);
            }
        }
        internal static string ModeConfigShort
        {
            get
            {
                return ResourceManager.GetString("ModeConfigShort", resourceCulture);
            }
        }
        internal static string ModeConfigTiny
        {
            get
            {
                return ResourceManager.GetString("ModeConfigTiny", resourceCulture);
            }
        }
        internal static string CheckUpdates
        {
            get
            {
                return ResourceManager.GetString("CheckUpdates", resourceCulture);
            }
        }
        internal static string CheckUpdatesDot
        {
            get
            {
                return ResourceManager.GetString("CheckUpdatesDot", resourceCulture);
            }
        }
        internal static string ColorCount
        {
            get
            {
                return ResourceManager.GetString("ColorCount", resourceCulture);
            }
        }
        internal static string ColorInterval
        {
            get
            {
                return ResourceManager.GetString("ColorInterval", resourceCulture);
            }
        }
        internal static string Concurrent
        {
            get
            {
                return ResourceManager.GetString("Concurrent", resourceCulture);
            }
        }
        internal static string ConfirmedAt
        {
            get
            {
                return ResourceManager.GetString("ConfirmedAt", resourceCulture);
            }
        }
        internal static string Connected
        {
            get
            {
                return ResourceManager.GetString("Connected", resourceCulture);
            }
        }
        internal static string ConnectFailedColon
        {
            get
            {
                return ResourceManager.GetString("ConnectFailedColon", resourceCulture);
            }
        }
        internal static string Connecting
        {
            get
            {
                return ResourceManager.GetString("Connecting", resourceCulture);
            }
        }
        internal static string ConnectingKeyboardRgb
        {
            get
            {
                return ResourceManager.GetString("ConnectingKeyboardRgb", resourceCulture);
            }
        }
        internal static string CoreClockOffset
        {
            get
            {
                return ResourceManager.GetString("CoreClockOffset", resourceCulture);
            }
        }
        internal static string CpuFppt
        {
            get
            {
                return ResourceManager.GetString("CpuFppt", resourceCulture);
            }
        }
        internal static string CpuTempWall
        {
            get
            {
                return ResourceManager.GetString("CpuTempWall", resourceCulture);
            }
        }
        internal static string Create
        {
            get
            {
                return ResourceManager.GetString("Create", resourceCulture);
            }
        }
        internal static string CustomMode
        {
            get
            {
                return ResourceManager.GetString("CustomMode", resourceCulture);
            }
        }
        internal static string CustomModeCurrent
        {
            get
            {
                return ResourceManager.GetString("CustomModeCurrent", resourceCulture);
            }
        }
        internal static string CustomModeRightClickTip
        {
            get
            {
                return ResourceManager.GetString("CustomModeRightClickTip", resourceCulture);
            }
        }
        internal static string CustomPerformanceMode
        {
            get
            {
                return ResourceManager.GetString("CustomPerformanceMode", resourceCulture);
            }
        }
        internal static string CustomProfileActivated
        {
            get
            {
                return ResourceManager.GetString("CustomProfileActivated", resourceCulture);
            }
        }
        internal static string CustomProfileActivatedPowerUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("CustomProfileActivatedPowerUnconfirmed", resourceCulture);
            }
        }
        internal static string CustomProfileN
        {
            get
            {
                return ResourceManager.GetString("CustomProfileN", resourceCulture);
            }
        }
        internal static string CustomProfilePowerPlanUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("CustomProfilePowerPlanUnconfirmed", resourceCulture);
            }
        }
        internal static string DarkTheme
        {
            get
            {
                return ResourceManager.GetString("DarkTheme", resourceCulture);
            }
        }
        internal static string DeepSleepOff
        {
            get
            {
                return ResourceManager.GetString("DeepSleepOff", resourceCulture);
            }
        }
        internal static string DeepSleepOn
        {
            get
            {
                return ResourceManager.GetString("DeepSleepOn", resourceCulture);
            }
        }
        internal static string Delete
        {
            get
            {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        internal static string Density
        {
            get
            {
                return ResourceManager.GetString("Density", resourceCulture);
            }
        }

        internal static string DgpuElevationPrompt
        {
            get
            {
                return ResourceManager.GetString("DgpuElevationPrompt", resourceCulture);
            }
        }

        internal static string DgpuInUsePrompt
        {
            get
            {
                return ResourceManager.GetString("DgpuInUsePrompt", resourceCulture);
            }
        }

        internal static string DgpuRecheckFailed
        {
            get
            {
                return ResourceManager.GetString("DgpuRecheckFailed", resourceCulture);
            }
        }

        internal static string DgpuRiskDgpuDrivesDisplay
        {
            get
            {
                return ResourceManager.GetString("DgpuRiskDgpuDrivesDisplay", resourceCulture);
            }
        }

        internal static string DgpuSnapshotUnavailable
        {
            get
            {
                return ResourceManager.GetString("DgpuSnapshotUnavailable", resourceCulture);
            }
        }

        internal static string DgpuStillInUsePrompt
        {
            get
            {
                return ResourceManager.GetString("DgpuStillInUsePrompt", resourceCulture);
            }
        }

        internal static string DgpuStuckCancelled
        {
            get
            {
                return ResourceManager.GetString("DgpuStuckCancelled", resourceCulture);
            }
        }

        internal static string Detecting
        {
            get
            {
                return ResourceManager.GetString("Detecting", resourceCulture);
            }
        }
        internal static string Diagnostics
        {
            get
            {
                return ResourceManager.GetString("Diagnostics", resourceCulture);
            }
        }
        internal static string DirectMode
        {
            get
            {
                return ResourceManager.GetString("DirectMode", resourceCulture);
            }
        }
        internal static string DirectModeTooltip
        {
            get
            {
                return ResourceManager.GetString("DirectModeTooltip", resourceCulture);
            }
        }
        internal static string DirectShort
        {
            get
            {
                return ResourceManager.GetString("DirectShort", resourceCulture);
            }
        }
        internal static string DisconnectBleWaterCooler
        {
            get
            {
                return ResourceManager.GetString("DisconnectBleWaterCooler", resourceCulture);
            }
        }
        internal static string Disconnected
        {
            get
            {
                return ResourceManager.GetString("Disconnected", resourceCulture);
            }
        }
        internal static string DisplaySection
        {
            get
            {
                return ResourceManager.GetString("DisplaySection", resourceCulture);
            }
        }
        internal static string DonateAttribution
        {
            get
            {
                return ResourceManager.GetString("DonateAttribution", resourceCulture);
            }
        }
        internal static string DonateQrMissing
        {
            get
            {
                return ResourceManager.GetString("DonateQrMissing", resourceCulture);
            }
        }
        internal static string DonateScanHint
        {
            get
            {
                return ResourceManager.GetString("DonateScanHint", resourceCulture);
            }
        }
        internal static string DonateSource
        {
            get
            {
                return ResourceManager.GetString("DonateSource", resourceCulture);
            }
        }
        internal static string DonateSourceMine
        {
            get
            {
                return ResourceManager.GetString("DonateSourceMine", resourceCulture);
            }
        }
        internal static string DonateThanks
        {
            get
            {
                return ResourceManager.GetString("DonateThanks", resourceCulture);
            }
        }
        internal static string DonateTitle
        {
            get
            {
                return ResourceManager.GetString("DonateTitle", resourceCulture);
            }
        }
        internal static string DontRemind
        {
            get
            {
                return ResourceManager.GetString("DontRemind", resourceCulture);
            }
        }
        internal static string DragCurveHint
        {
            get
            {
                return ResourceManager.GetString("DragCurveHint", resourceCulture);
            }
        }
        internal static string Duration
        {
            get
            {
                return ResourceManager.GetString("Duration", resourceCulture);
            }
        }
        internal static string DynamicBoostValue
        {
            get
            {
                return ResourceManager.GetString("DynamicBoostValue", resourceCulture);
            }
        }
        internal static string Edit
        {
            get
            {
                return ResourceManager.GetString("Edit", resourceCulture);
            }
        }
        internal static string EffectAurora
        {
            get
            {
                return ResourceManager.GetString("EffectAurora", resourceCulture);
            }
        }
        internal static string EffectBlink
        {
            get
            {
                return ResourceManager.GetString("EffectBlink", resourceCulture);
            }
        }
        internal static string EffectBreathing
        {
            get
            {
                return ResourceManager.GetString("EffectBreathing", resourceCulture);
            }
        }
        internal static string EffectFlame
        {
            get
            {
                return ResourceManager.GetString("EffectFlame", resourceCulture);
            }
        }
        internal static string EffectFlowRainbow
        {
            get
            {
                return ResourceManager.GetString("EffectFlowRainbow", resourceCulture);
            }
        }
        internal static string EffectGaming
        {
            get
            {
                return ResourceManager.GetString("EffectGaming", resourceCulture);
            }
        }
        internal static string EffectImpact
        {
            get
            {
                return ResourceManager.GetString("EffectImpact", resourceCulture);
            }
        }
        internal static string EffectLightning
        {
            get
            {
                return ResourceManager.GetString("EffectLightning", resourceCulture);
            }
        }
        internal static string EffectManual
        {
            get
            {
                return ResourceManager.GetString("EffectManual", resourceCulture);
            }
        }
        internal static string EffectMarquee
        {
            get
            {
                return ResourceManager.GetString("EffectMarquee", resourceCulture);
            }
        }
        internal static string EffectMatrix
        {
            get
            {
                return ResourceManager.GetString("EffectMatrix", resourceCulture);
            }
        }
        internal static string EffectMeteor
        {
            get
            {
                return ResourceManager.GetString("EffectMeteor", resourceCulture);
            }
        }
        internal static string EffectMix
        {
            get
            {
                return ResourceManager.GetString("EffectMix", resourceCulture);
            }
        }
        internal static string EffectColors
        {
            get
            {
                return ResourceManager.GetString("EffectColors", resourceCulture);
            }
        }
        internal static string EffectRainbow
        {
            get
            {
                return ResourceManager.GetString("EffectRainbow", resourceCulture);
            }
        }
        internal static string EffectRainbowWheel
        {
            get
            {
                return ResourceManager.GetString("EffectRainbowWheel", resourceCulture);
            }
        }
        internal static string EffectRaindrop
        {
            get
            {
                return ResourceManager.GetString("EffectRaindrop", resourceCulture);
            }
        }
        internal static string EffectReactive
        {
            get
            {
                return ResourceManager.GetString("EffectReactive", resourceCulture);
            }
        }
        internal static string EffectRipple
        {
            get
            {
                return ResourceManager.GetString("EffectRipple", resourceCulture);
            }
        }
        internal static string EffectSingle
        {
            get
            {
                return ResourceManager.GetString("EffectSingle", resourceCulture);
            }
        }
        internal static string EffectSpark
        {
            get
            {
                return ResourceManager.GetString("EffectSpark", resourceCulture);
            }
        }
        internal static string EffectStatic
        {
            get
            {
                return ResourceManager.GetString("EffectStatic", resourceCulture);
            }
        }
        internal static string EffectWave
        {
            get
            {
                return ResourceManager.GetString("EffectWave", resourceCulture);
            }
        }
        internal static string Enable
        {
            get
            {
                return ResourceManager.GetString("Enable", resourceCulture);
            }
        }
        internal static string EnablingFanIndep
        {
            get
            {
                return ResourceManager.GetString("EnablingFanIndep", resourceCulture);
            }
        }
        internal static string ExportDiagnostics
        {
            get
            {
                return ResourceManager.GetString("ExportDiagnostics", resourceCulture);
            }
        }
        internal static string Extreme
        {
            get
            {
                return ResourceManager.GetString("Extreme", resourceCulture);
            }
        }
        internal static string Fan
        {
            get
            {
                return ResourceManager.GetString("Fan", resourceCulture);
            }
        }
        internal static string FanBoostStrong
        {
            get
            {
                return ResourceManager.GetString("FanBoostStrong", resourceCulture);
            }
        }
        internal static string FanCurve
        {
            get
            {
                return ResourceManager.GetString("FanCurve", resourceCulture);
            }
        }
        internal static string FanCurveCurrentProfile
        {
            get
            {
                return ResourceManager.GetString("FanCurveCurrentProfile", resourceCulture);
            }
        }
        internal static string FanCurveTitleHint
        {
            get
            {
                return ResourceManager.GetString("FanCurveTitleHint", resourceCulture);
            }
        }
        internal static string FanIndepDefaultOn
        {
            get
            {
                return ResourceManager.GetString("FanIndepDefaultOn", resourceCulture);
            }
        }
        internal static string FanIndependentControl
        {
            get
            {
                return ResourceManager.GetString("FanIndependentControl", resourceCulture);
            }
        }
        internal static string FanIndepHelp
        {
            get
            {
                return ResourceManager.GetString("FanIndepHelp", resourceCulture);
            }
        }
        internal static string FanIndepUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("FanIndepUnconfirmed", resourceCulture);
            }
        }
        internal static string FanSwitchSensitivity
        {
            get
            {
                return ResourceManager.GetString("FanSwitchSensitivity", resourceCulture);
            }
        }
        internal static string FanTableNotReady
        {
            get
            {
                return ResourceManager.GetString("FanTableNotReady", resourceCulture);
            }
        }
        internal static string FanTablePrefix
        {
            get
            {
                return ResourceManager.GetString("FanTablePrefix", resourceCulture);
            }
        }
        internal static string FirstRun
        {
            get
            {
                return ResourceManager.GetString("FirstRun", resourceCulture);
            }
        }
        internal static string FirstRunIntro
        {
            get
            {
                return ResourceManager.GetString("FirstRunIntro", resourceCulture);
            }
        }
        internal static string FirstRunStep1Body
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep1Body", resourceCulture);
            }
        }
        internal static string FirstRunStep1Title
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep1Title", resourceCulture);
            }
        }
        internal static string FirstRunStep2Body
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep2Body", resourceCulture);
            }
        }
        internal static string FirstRunStep2Title
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep2Title", resourceCulture);
            }
        }
        internal static string FirstRunStep3Body
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep3Body", resourceCulture);
            }
        }
        internal static string FirstRunStep3Title
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep3Title", resourceCulture);
            }
        }
        internal static string FirstRunStep4Body
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep4Body", resourceCulture);
            }
        }
        internal static string FirstRunStep4BodyShort
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep4BodyShort", resourceCulture);
            }
        }
        internal static string FirstRunStep4No
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep4No", resourceCulture);
            }
        }
        internal static string FirstRunStep4Title
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep4Title", resourceCulture);
            }
        }
        internal static string FirstRunStep4Unknown
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep4Unknown", resourceCulture);
            }
        }
        internal static string FirstRunStep4Yes
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep4Yes", resourceCulture);
            }
        }
        internal static string FirstRunStep5Body
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep5Body", resourceCulture);
            }
        }
        internal static string FirstRunStep5Title
        {
            get
            {
                return ResourceManager.GetString("FirstRunStep5Title", resourceCulture);
            }
        }
        internal static string FirstRunWelcome
        {
            get
            {
                return ResourceManager.GetString("FirstRunWelcome", resourceCulture);
            }
        }
        internal static string FlowFault
        {
            get
            {
                return ResourceManager.GetString("FlowFault", resourceCulture);
            }
        }
        internal static string FollowSystem
        {
            get
            {
                return ResourceManager.GetString("FollowSystem", resourceCulture);
            }
        }
        internal static string FrameRate
        {
            get
            {
                return ResourceManager.GetString("FrameRate", resourceCulture);
            }
        }

        internal static string GcuConnectedText
        {
            get
            {
                return ResourceManager.GetString("GcuConnectedText", resourceCulture);
            }
        }

        internal static string GcuImportTitle
        {
            get
            {
                return ResourceManager.GetString("GcuImportTitle", resourceCulture);
            }
        }

        internal static string GcuImportAsk
        {
            get
            {
                return ResourceManager.GetString("GcuImportAsk", resourceCulture);
            }
        }

        internal static string GcuImportNoPackage
        {
            get
            {
                return ResourceManager.GetString("GcuImportNoPackage", resourceCulture);
            }
        }

        internal static string GcuImportDone
        {
            get
            {
                return ResourceManager.GetString("GcuImportDone", resourceCulture);
            }
        }

        internal static string GcuImportFailed
        {
            get
            {
                return ResourceManager.GetString("GcuImportFailed", resourceCulture);
            }
        }

        internal static string GcuConnectFailedTitle
        {
            get
            {
                return ResourceManager.GetString("GcuConnectFailedTitle", resourceCulture);
            }
        }

        internal static string GcuConnectFailedAsk
        {
            get
            {
                return ResourceManager.GetString("GcuConnectFailedAsk", resourceCulture);
            }
        }

        internal static string GcuConnectedTooltip
        {
            get {
                return ResourceManager.GetString("GcuConnectedTooltip", resourceCulture);
            }
        }
        internal static string GcuConnectingText
        {
            get
            {
                return ResourceManager.GetString("GcuConnectingText", resourceCulture);
            }
        }
        internal static string GcuConnectingTooltip
        {
            get
            {
                return ResourceManager.GetString("GcuConnectingTooltip", resourceCulture);
            }
        }
        internal static string GcuDisconnected
        {
            get
            {
                return ResourceManager.GetString("GcuDisconnected", resourceCulture);
            }
        }
        internal static string GcuDisconnectedText
        {
            get
            {
                return ResourceManager.GetString("GcuDisconnectedText", resourceCulture);
            }
        }
        internal static string GcuDisconnectedTooltip
        {
            get {
                return ResourceManager.GetString("GcuDisconnectedTooltip", resourceCulture);
            }
        }
        internal static string GcuServiceNotReady
        {
            get
            {
                return ResourceManager.GetString("GcuServiceNotReady", resourceCulture);
            }
        }
        internal static string GcuStatusUnknown
        {
            get
            {
                return ResourceManager.GetString("GcuStatusUnknown", resourceCulture);
            }
        }
        internal static string GcuUnknownText
        {
            get
            {
                return ResourceManager.GetString("GcuUnknownText", resourceCulture);
            }
        }
        internal static string GcuUnknownTooltip
        {
            get {
                return ResourceManager.GetString("GcuUnknownTooltip", resourceCulture);
            }
        }
        internal static string GearShiftDelay
        {
            get
            {
                return ResourceManager.GetString("GearShiftDelay", resourceCulture);
            }
        }
        internal static string GoToSystemPage
        {
            get
            {
                return ResourceManager.GetString("GoToSystemPage", resourceCulture);
            }
        }
        internal static string GpuCannotResolveSid
        {
            get
            {
                return ResourceManager.GetString("GpuCannotResolveSid", resourceCulture);
            }
        }
        internal static string GpuDynamicBoost
        {
            get
            {
                return ResourceManager.GetString("GpuDynamicBoost", resourceCulture);
            }
        }
        internal static string GpuElevationCancelledNoWrite
        {
            get
            {
                return ResourceManager.GetString("GpuElevationCancelledNoWrite", resourceCulture);
            }
        }

        internal static string GpuElevationPrompt2
        {
            get
            {
                return ResourceManager.GetString("GpuElevationPrompt2", resourceCulture);
            }
        }
        internal static string GpuInUseSwitchPrompt
        {
            get
            {
                return ResourceManager.GetString("GpuInUseSwitchPrompt", resourceCulture);
            }
        }
        internal static string GpuModeUnreadable
        {
            get
            {
                return ResourceManager.GetString("GpuModeUnreadable", resourceCulture);
            }
        }
        internal static string GpuModeUnsupported
        {
            get
            {
                return ResourceManager.GetString("GpuModeUnsupported", resourceCulture);
            }
        }
        internal static string GpuNvOverclockInterfaceMissing
        {
            get
            {
                return ResourceManager.GetString("GpuNvOverclockInterfaceMissing", resourceCulture);
            }
        }
        internal static string GpuNvRangeExceeded
        {
            get
            {
                return ResourceManager.GetString("GpuNvRangeExceeded", resourceCulture);
            }
        }
        internal static string GpuNvReadbackMismatch
        {
            get
            {
                return ResourceManager.GetString("GpuNvReadbackMismatch", resourceCulture);
            }
        }
        internal static string GpuOverclock
        {
            get
            {
                return ResourceManager.GetString("GpuOverclock", resourceCulture);
            }
        }
        internal static string GpuRestartManualPrompt
        {
            get
            {
                return ResourceManager.GetString("GpuRestartManualPrompt", resourceCulture);
            }
        }
        internal static string GpuRestartPrompt
        {
            get
            {
                return ResourceManager.GetString("GpuRestartPrompt", resourceCulture);
            }
        }
        internal static string GpuRestartRequestFailed
        {
            get
            {
                return ResourceManager.GetString("GpuRestartRequestFailed", resourceCulture);
            }
        }
        internal static string GpuRestartUnsupported
        {
            get
            {
                return ResourceManager.GetString("GpuRestartUnsupported", resourceCulture);
            }
        }
        internal static string GpuSomeUnclosable
        {
            get
            {
                return ResourceManager.GetString("GpuSomeUnclosable", resourceCulture);
            }
        }
        internal static string GpuStillOccupied
        {
            get
            {
                return ResourceManager.GetString("GpuStillOccupied", resourceCulture);
            }
        }
        internal static string GpuSwitchFailedRestored
        {
            get
            {
                return ResourceManager.GetString("GpuSwitchFailedRestored", resourceCulture);
            }
        }
        internal static string GpuTgpTarget
        {
            get
            {
                return ResourceManager.GetString("GpuTgpTarget", resourceCulture);
            }
        }
        internal static string GpuWriteHelperCannotLaunch
        {
            get
            {
                return ResourceManager.GetString("GpuWriteHelperCannotLaunch", resourceCulture);
            }
        }
        internal static string GpuWriteHelperLaunchFailed
        {
            get
            {
                return ResourceManager.GetString("GpuWriteHelperLaunchFailed", resourceCulture);
            }
        }
        internal static string GpuWriteHelperTimeout
        {
            get
            {
                return ResourceManager.GetString("GpuWriteHelperTimeout", resourceCulture);
            }
        }
        internal static string GpuWriteRequestEmpty
        {
            get
            {
                return ResourceManager.GetString("GpuWriteRequestEmpty", resourceCulture);
            }
        }
        internal static string GpuWriteRequestInvalid
        {
            get
            {
                return ResourceManager.GetString("GpuWriteRequestInvalid", resourceCulture);
            }
        }
        internal static string GpuWriteRequestValidationFailed
        {
            get
            {
                return ResourceManager.GetString("GpuWriteRequestValidationFailed", resourceCulture);
            }
        }
        internal static string Hex
        {
            get
            {
                return ResourceManager.GetString("Hex", resourceCulture);
            }
        }
        internal static string HorizontalZones
        {
            get
            {
                return ResourceManager.GetString("HorizontalZones", resourceCulture);
            }
        }
        internal static string HotSwitchTimeoutPrompt
        {
            get
            {
                return ResourceManager.GetString("HotSwitchTimeoutPrompt", resourceCulture);
            }
        }
        internal static string HybridMode
        {
            get
            {
                return ResourceManager.GetString("HybridMode", resourceCulture);
            }
        }
        internal static string HybridModeTooltip
        {
            get
            {
                return ResourceManager.GetString("HybridModeTooltip", resourceCulture);
            }
        }
        internal static string HybridShort
        {
            get
            {
                return ResourceManager.GetString("HybridShort", resourceCulture);
            }
        }
        internal static string IgpuMode
        {
            get
            {
                return ResourceManager.GetString("IgpuMode", resourceCulture);
            }
        }
        internal static string IgpuModeTooltip
        {
            get
            {
                return ResourceManager.GetString("IgpuModeTooltip", resourceCulture);
            }
        }
        internal static string IgpuOnNextRestart
        {
            get
            {
                return ResourceManager.GetString("IgpuOnNextRestart", resourceCulture);
            }
        }
        internal static string IgpuOnlyGuideIntro
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyGuideIntro", resourceCulture);
            }
        }
        internal static string IgpuOnlyGuideTitle
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyGuideTitle", resourceCulture);
            }
        }
        internal static string IgpuOnlyForceSecondConfirm
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyForceSecondConfirm", resourceCulture);
            }
        }
        internal static string IgpuOnlyModeAuto
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyModeAuto", resourceCulture);
            }
        }
        internal static string IgpuOnlyModeForceShowHint
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyModeForceShowHint", resourceCulture);
            }
        }
        internal static string IgpuOnlyModeHide
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyModeHide", resourceCulture);
            }
        }
        internal static string IgpuOnlyModeShow
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyModeShow", resourceCulture);
            }
        }
        internal static string IgpuOnlyModeTip
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyModeTip", resourceCulture);
            }
        }
        internal static string IgpuOnlyShowToggle
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyShowToggle", resourceCulture);
            }
        }
        internal static string IgpuOnlyShowToggleTip
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyShowToggleTip", resourceCulture);
            }
        }
        internal static string IgpuOnlyShowToggleUnavailableTip
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyShowToggleUnavailableTip", resourceCulture);
            }
        }
        internal static string IgpuOnlyUnverifiedHint
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyUnverifiedHint", resourceCulture);
            }
        }
        internal static string IgpuOnlyUnverifiedTip
        {
            get
            {
                return ResourceManager.GetString("IgpuOnlyUnverifiedTip", resourceCulture);
            }
        }
        internal static string IgpuShort
        {
            get
            {
                return ResourceManager.GetString("IgpuShort", resourceCulture);
            }
        }
        internal static string IgpuSaving
        {
            get
            {
                return ResourceManager.GetString("IgpuSaving", resourceCulture);
            }
        }
        internal static string IgpuSavingOff
        {
            get
            {
                return ResourceManager.GetString("IgpuSavingOff", resourceCulture);
            }
        }
        internal static string IgpuSavingOn
        {
            get
            {
                return ResourceManager.GetString("IgpuSavingOn", resourceCulture);
            }
        }
        internal static string IgpuSavingAuto
        {
            get
            {
                return ResourceManager.GetString("IgpuSavingAuto", resourceCulture);
            }
        }
        internal static string IsolateOfficialConsole
        {
            get
            {
                return ResourceManager.GetString("IsolateOfficialConsole", resourceCulture);
            }
        }
        internal static string IsolatePrompt
        {
            get
            {
                return ResourceManager.GetString("IsolatePrompt", resourceCulture);
            }
        }
        internal static string Isolating
        {
            get
            {
                return ResourceManager.GetString("Isolating", resourceCulture);
            }
        }
        internal static string KeyboardBrightnessRestored
        {
            get
            {
                return ResourceManager.GetString("KeyboardBrightnessRestored", resourceCulture);
            }
        }
        internal static string KeyboardChannelDisabled
        {
            get
            {
                return ResourceManager.GetString("KeyboardChannelDisabled", resourceCulture);
            }
        }
        internal static string KeyboardChannelNotReady
        {
            get
            {
                return ResourceManager.GetString("KeyboardChannelNotReady", resourceCulture);
            }
        }
        internal static string KeyboardControllerUnsupported
        {
            get
            {
                return ResourceManager.GetString("KeyboardControllerUnsupported", resourceCulture);
            }
        }
        internal static string KeyboardDeviceNotReady
        {
            get
            {
                return ResourceManager.GetString("KeyboardDeviceNotReady", resourceCulture);
            }
        }
        internal static string KeyboardLighting
        {
            get
            {
                return ResourceManager.GetString("KeyboardLighting", resourceCulture);
            }
        }
        internal static string KeyboardRgbNotConnected
        {
            get
            {
                return ResourceManager.GetString("KeyboardRgbNotConnected", resourceCulture);
            }
        }
        internal static string KillCannotLaunchElevated
        {
            get
            {
                return ResourceManager.GetString("KillCannotLaunchElevated", resourceCulture);
            }
        }
        internal static string KillCannotLaunchElevated2
        {
            get
            {
                return ResourceManager.GetString("KillCannotLaunchElevated2", resourceCulture);
            }
        }
        internal static string KillCannotReadIdentity
        {
            get
            {
                return ResourceManager.GetString("KillCannotReadIdentity", resourceCulture);
            }
        }
        internal static string KilledN
        {
            get
            {
                return ResourceManager.GetString("KilledN", resourceCulture);
            }
        }
        internal static string KillElevationCancelled
        {
            get
            {
                return ResourceManager.GetString("KillElevationCancelled", resourceCulture);
            }
        }
        internal static string KillInvalidResult
        {
            get
            {
                return ResourceManager.GetString("KillInvalidResult", resourceCulture);
            }
        }
        internal static string KillMissingStartTime
        {
            get
            {
                return ResourceManager.GetString("KillMissingStartTime", resourceCulture);
            }
        }
        internal static string KillNoResult
        {
            get
            {
                return ResourceManager.GetString("KillNoResult", resourceCulture);
            }
        }
        internal static string KillPidReusedName
        {
            get
            {
                return ResourceManager.GetString("KillPidReusedName", resourceCulture);
            }
        }
        internal static string KillPidReusedStartTime
        {
            get
            {
                return ResourceManager.GetString("KillPidReusedStartTime", resourceCulture);
            }
        }
        internal static string KillTargetProtected
        {
            get
            {
                return ResourceManager.GetString("KillTargetProtected", resourceCulture);
            }
        }
        internal static string Later
        {
            get
            {
                return ResourceManager.GetString("Later", resourceCulture);
            }
        }
        internal static string Layout
        {
            get
            {
                return ResourceManager.GetString("Layout", resourceCulture);
            }
        }
        internal static string LcAllOff
        {
            get
            {
                return ResourceManager.GetString("LcAllOff", resourceCulture);
            }
        }
        internal static string LcBleConnected
        {
            get
            {
                return ResourceManager.GetString("LcBleConnected", resourceCulture);
            }
        }
        internal static string LcBleDetectedNotControllable
        {
            get
            {
                return ResourceManager.GetString("LcBleDetectedNotControllable", resourceCulture);
            }
        }
        internal static string LcBleWaitingGcu
        {
            get
            {
                return ResourceManager.GetString("LcBleWaitingGcu", resourceCulture);
            }
        }
        internal static string LcColorful
        {
            get
            {
                return ResourceManager.GetString("LcColorful", resourceCulture);
            }
        }
        internal static string LcColorfulBreath
        {
            get
            {
                return ResourceManager.GetString("LcColorfulBreath", resourceCulture);
            }
        }
        internal static string LcConfirmingFlow
        {
            get
            {
                return ResourceManager.GetString("LcConfirmingFlow", resourceCulture);
            }
        }
        internal static string LcConnectFailedBusy
        {
            get
            {
                return ResourceManager.GetString("LcConnectFailedBusy", resourceCulture);
            }
        }
        internal static string LcConnectFailedRetry
        {
            get
            {
                return ResourceManager.GetString("LcConnectFailedRetry", resourceCulture);
            }
        }
        internal static string LcConnecting
        {
            get
            {
                return ResourceManager.GetString("LcConnecting", resourceCulture);
            }
        }
        internal static string LcConnectingBox
        {
            get
            {
                return ResourceManager.GetString("LcConnectingBox", resourceCulture);
            }
        }
        internal static string LcCustomBreath
        {
            get
            {
                return ResourceManager.GetString("LcCustomBreath", resourceCulture);
            }
        }
        internal static string LcCustomColorHeader
        {
            get
            {
                return ResourceManager.GetString("LcCustomColorHeader", resourceCulture);
            }
        }
        internal static string LcCustomStatic
        {
            get
            {
                return ResourceManager.GetString("LcCustomStatic", resourceCulture);
            }
        }
        internal static string LcCyanBreath
        {
            get
            {
                return ResourceManager.GetString("LcCyanBreath", resourceCulture);
            }
        }
        internal static string LcCyanStatic
        {
            get
            {
                return ResourceManager.GetString("LcCyanStatic", resourceCulture);
            }
        }
        internal static string LcDeviceIsReady
        {
            get
            {
                return ResourceManager.GetString("LcDeviceIsReady", resourceCulture);
            }
        }
        internal static string LcDeviceNotReady
        {
            get
            {
                return ResourceManager.GetString("LcDeviceNotReady", resourceCulture);
            }
        }
        internal static string LcDirectConnected
        {
            get
            {
                return ResourceManager.GetString("LcDirectConnected", resourceCulture);
            }
        }
        internal static string LcEffectApplied
        {
            get
            {
                return ResourceManager.GetString("LcEffectApplied", resourceCulture);
            }
        }
        internal static string LcEffectConfirmed
        {
            get
            {
                return ResourceManager.GetString("LcEffectConfirmed", resourceCulture);
            }
        }
        internal static string LcEffectNeedsFanLed
        {
            get
            {
                return ResourceManager.GetString("LcEffectNeedsFanLed", resourceCulture);
            }
        }
        internal static string LcEffectSent
        {
            get
            {
                return ResourceManager.GetString("LcEffectSent", resourceCulture);
            }
        }
        internal static string LcEffectWriteFailed
        {
            get
            {
                return ResourceManager.GetString("LcEffectWriteFailed", resourceCulture);
            }
        }
        internal static string LcFanConfirmed
        {
            get
            {
                return ResourceManager.GetString("LcFanConfirmed", resourceCulture);
            }
        }
        internal static string LcFanFallback
        {
            get
            {
                return ResourceManager.GetString("LcFanFallback", resourceCulture);
            }
        }
        internal static string LcFanLedHeader
        {
            get
            {
                return ResourceManager.GetString("LcFanLedHeader", resourceCulture);
            }
        }
        internal static string LcFanRainbow
        {
            get
            {
                return ResourceManager.GetString("LcFanRainbow", resourceCulture);
            }
        }
        internal static string LcFanRotate
        {
            get
            {
                return ResourceManager.GetString("LcFanRotate", resourceCulture);
            }
        }
        internal static string LcFanSent
        {
            get
            {
                return ResourceManager.GetString("LcFanSent", resourceCulture);
            }
        }
        internal static string LcFanWriteFailed
        {
            get
            {
                return ResourceManager.GetString("LcFanWriteFailed", resourceCulture);
            }
        }
        internal static string LcFlowFault
        {
            get
            {
                return ResourceManager.GetString("LcFlowFault", resourceCulture);
            }
        }
        internal static string LcGcuConnected
        {
            get
            {
                return ResourceManager.GetString("LcGcuConnected", resourceCulture);
            }
        }
        internal static string LcGcuConnecting
        {
            get
            {
                return ResourceManager.GetString("LcGcuConnecting", resourceCulture);
            }
        }
        internal static string LcGcuReportsFault
        {
            get
            {
                return ResourceManager.GetString("LcGcuReportsFault", resourceCulture);
            }
        }
        internal static string LcGcuWaterCoolingPrefix
        {
            get
            {
                return ResourceManager.GetString("LcGcuWaterCoolingPrefix", resourceCulture);
            }
        }
        internal static string LcHeadEffectHeader
        {
            get
            {
                return ResourceManager.GetString("LcHeadEffectHeader", resourceCulture);
            }
        }
        internal static string LcMeterFault
        {
            get
            {
                return ResourceManager.GetString("LcMeterFault", resourceCulture);
            }
        }
        internal static string LcNotConnectedClick
        {
            get
            {
                return ResourceManager.GetString("LcNotConnectedClick", resourceCulture);
            }
        }
        internal static string LcNotControllableYet
        {
            get
            {
                return ResourceManager.GetString("LcNotControllableYet", resourceCulture);
            }
        }
        internal static string LcNotFoundRetry
        {
            get
            {
                return ResourceManager.GetString("LcNotFoundRetry", resourceCulture);
            }
        }
        internal static string LcPumpConfirmed
        {
            get
            {
                return ResourceManager.GetString("LcPumpConfirmed", resourceCulture);
            }
        }
        internal static string LcPumpFallback
        {
            get
            {
                return ResourceManager.GetString("LcPumpFallback", resourceCulture);
            }
        }
        internal static string LcPumpSent
        {
            get
            {
                return ResourceManager.GetString("LcPumpSent", resourceCulture);
            }
        }
        internal static string LcPumpWriteFailed
        {
            get
            {
                return ResourceManager.GetString("LcPumpWriteFailed", resourceCulture);
            }
        }
        internal static string LcRefreshing
        {
            get
            {
                return ResourceManager.GetString("LcRefreshing", resourceCulture);
            }
        }
        internal static string LcScanning
        {
            get
            {
                return ResourceManager.GetString("LcScanning", resourceCulture);
            }
        }
        internal static string LcSetLightFirstConnect
        {
            get
            {
                return ResourceManager.GetString("LcSetLightFirstConnect", resourceCulture);
            }
        }
        internal static string LcSetLightWaitDone
        {
            get
            {
                return ResourceManager.GetString("LcSetLightWaitDone", resourceCulture);
            }
        }
        internal static string LcSetLightWaitGcu
        {
            get
            {
                return ResourceManager.GetString("LcSetLightWaitGcu", resourceCulture);
            }
        }
        internal static string LcSystemNotConnected
        {
            get
            {
                return ResourceManager.GetString("LcSystemNotConnected", resourceCulture);
            }
        }
        internal static string LcWaitConnectable
        {
            get
            {
                return ResourceManager.GetString("LcWaitConnectable", resourceCulture);
            }
        }
        internal static string LcWaitingStatus
        {
            get
            {
                return ResourceManager.GetString("LcWaitingStatus", resourceCulture);
            }
        }
        internal static string LightbarEffect
        {
            get
            {
                return ResourceManager.GetString("LightbarEffect", resourceCulture);
            }
        }
        internal static string LightChannelsOn
        {
            get
            {
                return ResourceManager.GetString("LightChannelsOn", resourceCulture);
            }
        }
        internal static string LightEffectDawn
        {
            get
            {
                return ResourceManager.GetString("LightEffectDawn", resourceCulture);
            }
        }
        internal static string LightEffectFlash
        {
            get
            {
                return ResourceManager.GetString("LightEffectFlash", resourceCulture);
            }
        }
        internal static string LightLogoUiHint
        {
            get
            {
                return ResourceManager.GetString("LightLogoUiHint", resourceCulture);
            }
        }
        internal static string LightLogoUiTip
        {
            get
            {
                return ResourceManager.GetString("LightLogoUiTip", resourceCulture);
            }
        }
        internal static string LightLogoUiTitle
        {
            get
            {
                return ResourceManager.GetString("LightLogoUiTitle", resourceCulture);
            }
        }
        internal static string LightingOff
        {
            get
            {
                return ResourceManager.GetString("LightingOff", resourceCulture);
            }
        }
        internal static string LightSettingFailed
        {
            get
            {
                return ResourceManager.GetString("LightSettingFailed", resourceCulture);
            }
        }
        internal static string LightStripUiHint
        {
            get
            {
                return ResourceManager.GetString("LightStripUiHint", resourceCulture);
            }
        }
        internal static string LightStripUiTip
        {
            get
            {
                return ResourceManager.GetString("LightStripUiTip", resourceCulture);
            }
        }
        internal static string LightStripUiTitle
        {
            get
            {
                return ResourceManager.GetString("LightStripUiTitle", resourceCulture);
            }
        }
        internal static string LightTheme
        {
            get
            {
                return ResourceManager.GetString("LightTheme", resourceCulture);
            }
        }
        internal static string LiquidCoolingShort
        {
            get
            {
                return ResourceManager.GetString("LiquidCoolingShort", resourceCulture);
            }
        }
        internal static string LiquidCoolingSystem
        {
            get
            {
                return ResourceManager.GetString("LiquidCoolingSystem", resourceCulture);
            }
        }
        internal static string LogoEffect
        {
            get
            {
                return ResourceManager.GetString("LogoEffect", resourceCulture);
            }
        }
        internal static string ManualModel
        {
            get
            {
                return ResourceManager.GetString("ManualModel", resourceCulture);
            }
        }
        internal static string MatrixFlow
        {
            get
            {
                return ResourceManager.GetString("MatrixFlow", resourceCulture);
            }
        }
        internal static string MatrixLaser
        {
            get
            {
                return ResourceManager.GetString("MatrixLaser", resourceCulture);
            }
        }
        internal static string MatrixRain
        {
            get
            {
                return ResourceManager.GetString("MatrixRain", resourceCulture);
            }
        }
        internal static string MatrixRipple
        {
            get
            {
                return ResourceManager.GetString("MatrixRipple", resourceCulture);
            }
        }
        internal static string MaxGear
        {
            get
            {
                return ResourceManager.GetString("MaxGear", resourceCulture);
            }
        }
        internal static string MemClockOffset
        {
            get
            {
                return ResourceManager.GetString("MemClockOffset", resourceCulture);
            }
        }
        internal static string ModelOverrideAuto
        {
            get
            {
                return ResourceManager.GetString("ModelOverrideAuto", resourceCulture);
            }
        }
        internal static string ModelOverrideInvalid
        {
            get
            {
                return ResourceManager.GetString("ModelOverrideInvalid", resourceCulture);
            }
        }
        internal static string ModelOverridePinned
        {
            get
            {
                return ResourceManager.GetString("ModelOverridePinned", resourceCulture);
            }
        }
        internal static string ModelUnparsable
        {
            get
            {
                return ResourceManager.GetString("ModelUnparsable", resourceCulture);
            }
        }
        internal static string ModelUnsupported
        {
            get
            {
                return ResourceManager.GetString("ModelUnsupported", resourceCulture);
            }
        }
        internal static string MoreApplications
        {
            get
            {
                return ResourceManager.GetString("MoreApplications", resourceCulture);
            }
        }
        internal static string MoreSwitches
        {
            get
            {
                return ResourceManager.GetString("MoreSwitches", resourceCulture);
            }
        }
        internal static string NoElevatedKillTargets
        {
            get
            {
                return ResourceManager.GetString("NoElevatedKillTargets", resourceCulture);
            }
        }
        internal static string NotConnectedNotSaved
        {
            get
            {
                return ResourceManager.GetString("NotConnectedNotSaved", resourceCulture);
            }
        }
        internal static string OffConsoleAlreadyIsolated
        {
            get
            {
                return ResourceManager.GetString("OffConsoleAlreadyIsolated", resourceCulture);
            }
        }
        internal static string OffConsoleCannotLaunchElevated
        {
            get
            {
                return ResourceManager.GetString("OffConsoleCannotLaunchElevated", resourceCulture);
            }
        }
        internal static string OffConsoleElevationCancelled
        {
            get
            {
                return ResourceManager.GetString("OffConsoleElevationCancelled", resourceCulture);
            }
        }
        internal static string OffConsoleElevationFailed
        {
            get
            {
                return ResourceManager.GetString("OffConsoleElevationFailed", resourceCulture);
            }
        }
        internal static string OffConsoleElevationIncomplete
        {
            get
            {
                return ResourceManager.GetString("OffConsoleElevationIncomplete", resourceCulture);
            }
        }
        internal static string OffConsoleIsolatedGcuOnly
        {
            get
            {
                return ResourceManager.GetString("OffConsoleIsolatedGcuOnly", resourceCulture);
            }
        }
        internal static string OffConsoleIsolatedWaiting
        {
            get
            {
                return ResourceManager.GetString("OffConsoleIsolatedWaiting", resourceCulture);
            }
        }
        internal static string OffConsoleIsolationError
        {
            get
            {
                return ResourceManager.GetString("OffConsoleIsolationError", resourceCulture);
            }
        }
        internal static string OffConsoleIsolationFailedRestored
        {
            get
            {
                return ResourceManager.GetString("OffConsoleIsolationFailedRestored", resourceCulture);
            }
        }
        internal static string OffConsoleIsolationFailedRollback
        {
            get
            {
                return ResourceManager.GetString("OffConsoleIsolationFailedRollback", resourceCulture);
            }
        }
        internal static string OffConsoleNotDetected
        {
            get
            {
                return ResourceManager.GetString("OffConsoleNotDetected", resourceCulture);
            }
        }
        internal static string OffConsoleNothingRestored
        {
            get
            {
                return ResourceManager.GetString("OffConsoleNothingRestored", resourceCulture);
            }
        }
        internal static string OffConsoleNothingToRestore
        {
            get
            {
                return ResourceManager.GetString("OffConsoleNothingToRestore", resourceCulture);
            }
        }
        internal static string OffConsoleNoUninstall
        {
            get
            {
                return ResourceManager.GetString("OffConsoleNoUninstall", resourceCulture);
            }
        }
        internal static string OffConsolePartialRestoreFailed
        {
            get
            {
                return ResourceManager.GetString("OffConsolePartialRestoreFailed", resourceCulture);
            }
        }
        internal static string OffConsoleRestoreComplete
        {
            get
            {
                return ResourceManager.GetString("OffConsoleRestoreComplete", resourceCulture);
            }
        }
        internal static string OffConsoleRestoreFailed
        {
            get
            {
                return ResourceManager.GetString("OffConsoleRestoreFailed", resourceCulture);
            }
        }
        internal static string OffConsoleRestoreUnreadable
        {
            get
            {
                return ResourceManager.GetString("OffConsoleRestoreUnreadable", resourceCulture);
            }
        }
        internal static string OffConsoleSnapshotUnreadable
        {
            get
            {
                return ResourceManager.GetString("OffConsoleSnapshotUnreadable", resourceCulture);
            }
        }
        internal static string Office
        {
            get
            {
                return ResourceManager.GetString("Office", resourceCulture);
            }
        }
        internal static string OfficialConsole
        {
            get
            {
                return ResourceManager.GetString("OfficialConsole", resourceCulture);
            }
        }
        internal static string Ok
        {
            get
            {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        internal static string OpenMainUi
        {
            get
            {
                return ResourceManager.GetString("OpenMainUi", resourceCulture);
            }
        }
        internal static string OverclockNeedsAdmin
        {
            get
            {
                return ResourceManager.GetString("OverclockNeedsAdmin", resourceCulture);
            }
        }
        internal static string OverlayMonitor
        {
            get
            {
                return ResourceManager.GetString("OverlayMonitor", resourceCulture);
            }
        }
        internal static string ParamsConfirmed
        {
            get
            {
                return ResourceManager.GetString("ParamsConfirmed", resourceCulture);
            }
        }
        internal static string ParamsReverted
        {
            get
            {
                return ResourceManager.GetString("ParamsReverted", resourceCulture);
            }
        }
        internal static string ParamsSavedToProfile
        {
            get
            {
                return ResourceManager.GetString("ParamsSavedToProfile", resourceCulture);
            }
        }
        internal static string ParamsSaveFailed
        {
            get
            {
                return ResourceManager.GetString("ParamsSaveFailed", resourceCulture);
            }
        }
        internal static string PowerPlan
        {
            get
            {
                return ResourceManager.GetString("PowerPlan", resourceCulture);
            }
        }
        internal static string PowerPlanBalanced
        {
            get
            {
                return ResourceManager.GetString("PowerPlanBalanced", resourceCulture);
            }
        }
        internal static string PowerPlanConfirmedTurboUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("PowerPlanConfirmedTurboUnconfirmed", resourceCulture);
            }
        }
        internal static string PowerPlanEnergySave
        {
            get
            {
                return ResourceManager.GetString("PowerPlanEnergySave", resourceCulture);
            }
        }
        internal static string PowerPlanHighPerf
        {
            get
            {
                return ResourceManager.GetString("PowerPlanHighPerf", resourceCulture);
            }
        }
        internal static string PowerPlanN
        {
            get
            {
                return ResourceManager.GetString("PowerPlanN", resourceCulture);
            }
        }
        internal static string PowerPlanTurboConfirmed
        {
            get
            {
                return ResourceManager.GetString("PowerPlanTurboConfirmed", resourceCulture);
            }
        }
        internal static string PowerPlanUltimate
        {
            get
            {
                return ResourceManager.GetString("PowerPlanUltimate", resourceCulture);
            }
        }
        internal static string PowerPlanUnavailable
        {
            get
            {
                return ResourceManager.GetString("PowerPlanUnavailable", resourceCulture);
            }
        }
        internal static string PowerPlanUnconfirmedNotSaved
        {
            get
            {
                return ResourceManager.GetString("PowerPlanUnconfirmedNotSaved", resourceCulture);
            }
        }
        internal static string ProcessExited
        {
            get
            {
                return ResourceManager.GetString("ProcessExited", resourceCulture);
            }
        }
        internal static string Pump
        {
            get
            {
                return ResourceManager.GetString("Pump", resourceCulture);
            }
        }
        internal static string PumpSpeed
        {
            get
            {
                return ResourceManager.GetString("PumpSpeed", resourceCulture);
            }
        }
        internal static string QuickSwitchesOn
        {
            get
            {
                return ResourceManager.GetString("QuickSwitchesOn", resourceCulture);
            }
        }
        internal static string RandomColor
        {
            get
            {
                return ResourceManager.GetString("RandomColor", resourceCulture);
            }
        }
        internal static string ReadOnlySuffix
        {
            get
            {
                return ResourceManager.GetString("ReadOnlySuffix", resourceCulture);
            }
        }
        internal static string RestartAsAdmin
        {
            get
            {
                return ResourceManager.GetString("RestartAsAdmin", resourceCulture);
            }
        }
        internal static string RestartIn5sForIgpu
        {
            get
            {
                return ResourceManager.GetString("RestartIn5sForIgpu", resourceCulture);
            }
        }
        internal static string RestartToApply
        {
            get
            {
                return ResourceManager.GetString("RestartToApply", resourceCulture);
            }
        }
        internal static string RestoreCurrentDefaults
        {
            get
            {
                return ResourceManager.GetString("RestoreCurrentDefaults", resourceCulture);
            }
        }
        internal static string RestoreDefaultsPrompt
        {
            get
            {
                return ResourceManager.GetString("RestoreDefaultsPrompt", resourceCulture);
            }
        }
        internal static string RestoredPreviousMode
        {
            get
            {
                return ResourceManager.GetString("RestoredPreviousMode", resourceCulture);
            }
        }
        internal static string RestoreOfficialConsole
        {
            get
            {
                return ResourceManager.GetString("RestoreOfficialConsole", resourceCulture);
            }
        }
        internal static string RestorePrompt
        {
            get
            {
                return ResourceManager.GetString("RestorePrompt", resourceCulture);
            }
        }
        internal static string RestoreSent
        {
            get
            {
                return ResourceManager.GetString("RestoreSent", resourceCulture);
            }
        }
        internal static string Restoring
        {
            get
            {
                return ResourceManager.GetString("Restoring", resourceCulture);
            }
        }
        internal static string ReverseRotation
        {
            get
            {
                return ResourceManager.GetString("ReverseRotation", resourceCulture);
            }
        }
        internal static string Save
        {
            get
            {
                return ResourceManager.GetString("Save", resourceCulture);
            }
        }
        internal static string SaveFailed
        {
            get
            {
                return ResourceManager.GetString("SaveFailed", resourceCulture);
            }
        }
        internal static string SaveUnconfirmedRetry
        {
            get
            {
                return ResourceManager.GetString("SaveUnconfirmedRetry", resourceCulture);
            }
        }
        internal static string ScreenBlankDriverMissing
        {
            get
            {
                return ResourceManager.GetString("ScreenBlankDriverMissing", resourceCulture);
            }
        }
        internal static string ScreenBlankBusyRestoring
        {
            get {
                return ResourceManager.GetString("ScreenBlankBusyRestoring", resourceCulture);
            }
        }
        internal static string ScreenBlankStaleFailed
        {
            get
            {
                return ResourceManager.GetString("ScreenBlankStaleFailed", resourceCulture);
            }
        }
        internal static string ScreenBlankFailed
        {
            get
            {
                return ResourceManager.GetString("ScreenBlankFailed", resourceCulture);
            }
        }
        internal static string SelectColor
        {
            get
            {
                return ResourceManager.GetString("SelectColor", resourceCulture);
            }
        }
        internal static string SelectCustomProfile
        {
            get
            {
                return ResourceManager.GetString("SelectCustomProfile", resourceCulture);
            }
        }
        internal static string ServiceNotConnected
        {
            get
            {
                return ResourceManager.GetString("ServiceNotConnected", resourceCulture);
            }
        }
        internal static string Settings
        {
            get
            {
                return ResourceManager.GetString("Settings", resourceCulture);
            }
        }
        internal static string SilentMode
        {
            get
            {
                return ResourceManager.GetString("SilentMode", resourceCulture);
            }
        }
        internal static string SingleColor
        {
            get
            {
                return ResourceManager.GetString("SingleColor", resourceCulture);
            }
        }
        internal static string PresetColor
        {
            get
            {
                return ResourceManager.GetString("PresetColor", resourceCulture);
            }
        }
        internal static string SleepSavedRetryOnReconnect
        {
            get
            {
                return ResourceManager.GetString("SleepSavedRetryOnReconnect", resourceCulture);
            }
        }
        internal static string Smooth
        {
            get
            {
                return ResourceManager.GetString("Smooth", resourceCulture);
            }
        }
        internal static string SomeKillFailed
        {
            get
            {
                return ResourceManager.GetString("SomeKillFailed", resourceCulture);
            }
        }
        internal static string Speed
        {
            get
            {
                return ResourceManager.GetString("Speed", resourceCulture);
            }
        }
        internal static string SpeedFast
        {
            get
            {
                return ResourceManager.GetString("SpeedFast", resourceCulture);
            }
        }
        internal static string SpeedMedium
        {
            get
            {
                return ResourceManager.GetString("SpeedMedium", resourceCulture);
            }
        }
        internal static string SpeedSlow
        {
            get
            {
                return ResourceManager.GetString("SpeedSlow", resourceCulture);
            }
        }
        internal static string StartupTaskFailed
        {
            get
            {
                return ResourceManager.GetString("StartupTaskFailed", resourceCulture);
            }
        }
        internal static string Style
        {
            get
            {
                return ResourceManager.GetString("Style", resourceCulture);
            }
        }
        internal static string SwitchColor
        {
            get
            {
                return ResourceManager.GetString("SwitchColor", resourceCulture);
            }
        }
        internal static string SwitchPending
        {
            get
            {
                return ResourceManager.GetString("SwitchPending", resourceCulture);
            }
        }
        internal static string SwitchToIgpuMode
        {
            get
            {
                return ResourceManager.GetString("SwitchToIgpuMode", resourceCulture);
            }
        }
        internal static string SwitchUnconfirmed
        {
            get
            {
                return ResourceManager.GetString("SwitchUnconfirmed", resourceCulture);
            }
        }
        internal static string SystemSection
        {
            get
            {
                return ResourceManager.GetString("SystemSection", resourceCulture);
            }
        }
        internal static string TempWallValue
        {
            get
            {
                return ResourceManager.GetString("TempWallValue", resourceCulture);
            }
        }
        internal static string TestFeedback
        {
            get
            {
                return ResourceManager.GetString("TestFeedback", resourceCulture);
            }
        }
        internal static string TrayActionFailed
        {
            get
            {
                return ResourceManager.GetString("TrayActionFailed", resourceCulture);
            }
        }
        internal static string TurboBoostConfirmed
        {
            get
            {
                return ResourceManager.GetString("TurboBoostConfirmed", resourceCulture);
            }
        }
        internal static string TurboBoostMode
        {
            get
            {
                return ResourceManager.GetString("TurboBoostMode", resourceCulture);
            }
        }
        internal static string TurboBoostUnconfirmedNotSaved
        {
            get
            {
                return ResourceManager.GetString("TurboBoostUnconfirmedNotSaved", resourceCulture);
            }
        }
        internal static string TurboMode0
        {
            get
            {
                return ResourceManager.GetString("TurboMode0", resourceCulture);
            }
        }
        internal static string TurboMode1
        {
            get
            {
                return ResourceManager.GetString("TurboMode1", resourceCulture);
            }
        }
        internal static string TurboMode2
        {
            get
            {
                return ResourceManager.GetString("TurboMode2", resourceCulture);
            }
        }
        internal static string TurboMode3
        {
            get
            {
                return ResourceManager.GetString("TurboMode3", resourceCulture);
            }
        }
        internal static string TurboMode4
        {
            get
            {
                return ResourceManager.GetString("TurboMode4", resourceCulture);
            }
        }
        internal static string TurboMode5
        {
            get
            {
                return ResourceManager.GetString("TurboMode5", resourceCulture);
            }
        }
        internal static string TurboMode6
        {
            get
            {
                return ResourceManager.GetString("TurboMode6", resourceCulture);
            }
        }
        internal static string UiAppearance
        {
            get
            {
                return ResourceManager.GetString("UiAppearance", resourceCulture);
            }
        }
        internal static string UiSection
        {
            get
            {
                return ResourceManager.GetString("UiSection", resourceCulture);
            }
        }
        internal static string Unknown
        {
            get
            {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        internal static string UnknownReason
        {
            get
            {
                return ResourceManager.GetString("UnknownReason", resourceCulture);
            }
        }
        internal static string UnnamedDevice
        {
            get
            {
                return ResourceManager.GetString("UnnamedDevice", resourceCulture);
            }
        }
        internal static string Unreadable
        {
            get
            {
                return ResourceManager.GetString("Unreadable", resourceCulture);
            }
        }
        internal static string Update
        {
            get
            {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        internal static string UpdateAvailableTooltip
        {
            get
            {
                return ResourceManager.GetString("UpdateAvailableTooltip", resourceCulture);
            }
        }
        internal static string VerticalZones
        {
            get
            {
                return ResourceManager.GetString("VerticalZones", resourceCulture);
            }
        }
        internal static string WaterCoolerBox
        {
            get
            {
                return ResourceManager.GetString("WaterCoolerBox", resourceCulture);
            }
        }
        internal static string WaterCoolingLighting
        {
            get
            {
                return ResourceManager.GetString("WaterCoolingLighting", resourceCulture);
            }
        }
        internal static string WaveAngle
        {
            get
            {
                return ResourceManager.GetString("WaveAngle", resourceCulture);
            }
        }
        internal static string Width
        {
            get
            {
                return ResourceManager.GetString("Width", resourceCulture);
            }
        }
        internal static string ZoneColors
        {
            get
            {
                return ResourceManager.GetString("ZoneColors", resourceCulture);
            }
        }
        internal static string ZoneCount
        {
            get
            {
                return ResourceManager.GetString("ZoneCount", resourceCulture);
            }
        }
        
        internal static string DeepSleepResult(bool enabled) {
            return ResourceManager.GetString((enabled ? "DeepSleepOn" : "DeepSleepOff"), resourceCulture);
        }
        
        internal static string AccessibleColorCalibration {
            get {
                return ResourceManager.GetString("AccessibleColorCalibration", resourceCulture);
            }
        }
        
        internal static string IdleOff10Min {
            get {
                return ResourceManager.GetString("IdleOff10Min", resourceCulture);
            }
        }
        
        internal static string IdleOff10Sec {
            get {
                return ResourceManager.GetString("IdleOff10Sec", resourceCulture);
            }
        }
        
        internal static string IdleOff15Min {
            get {
                return ResourceManager.GetString("IdleOff15Min", resourceCulture);
            }
        }
        
        internal static string IdleOff1Hour {
            get {
                return ResourceManager.GetString("IdleOff1Hour", resourceCulture);
            }
        }
        
        internal static string IdleOff20Min {
            get {
                return ResourceManager.GetString("IdleOff20Min", resourceCulture);
            }
        }
        
        internal static string IdleOff2Hour {
            get {
                return ResourceManager.GetString("IdleOff2Hour", resourceCulture);
            }
        }
        
        internal static string IdleOff30Min {
            get {
                return ResourceManager.GetString("IdleOff30Min", resourceCulture);
            }
        }
        
        internal static string IdleOff45Min {
            get {
                return ResourceManager.GetString("IdleOff45Min", resourceCulture);
            }
        }
        
        internal static string IdleOff5Min {
            get {
                return ResourceManager.GetString("IdleOff5Min", resourceCulture);
            }
        }
        
        internal static string IdleOff15Sec {
            get {
                return ResourceManager.GetString("IdleOff15Sec", resourceCulture);
            }
        }
        
        internal static string IdleOff20Sec {
            get {
                return ResourceManager.GetString("IdleOff20Sec", resourceCulture);
            }
        }
        
        internal static string IdleOff30Sec {
            get {
                return ResourceManager.GetString("IdleOff30Sec", resourceCulture);
            }
        }
        
        internal static string IdleOff45Sec {
            get {
                return ResourceManager.GetString("IdleOff45Sec", resourceCulture);
            }
        }
        
        internal static string IdleOff1Min {
            get {
                return ResourceManager.GetString("IdleOff1Min", resourceCulture);
            }
        }
        
        internal static string IdleOff2Min {
            get {
                return ResourceManager.GetString("IdleOff2Min", resourceCulture);
            }
        }
        
        internal static string IdleOff3Hour {
            get {
                return ResourceManager.GetString("IdleOff3Hour", resourceCulture);
            }
        }
        
        internal static string ThemeAccentColor {
            get {
                return ResourceManager.GetString("ThemeAccentColor", resourceCulture);
            }
        }
        
        internal static string ThemeBackgroundColor {
            get {
                return ResourceManager.GetString("ThemeBackgroundColor", resourceCulture);
            }
        }
        
        internal static string ThemeBackgroundImage {
            get {
                return ResourceManager.GetString("ThemeBackgroundImage", resourceCulture);
            }
        }
        
        internal static string ThemeImageOpacity {
            get {
                return ResourceManager.GetString("ThemeImageOpacity", resourceCulture);
            }
        }
        
        internal static string ThemeChoose {
            get {
                return ResourceManager.GetString("ThemeChoose", resourceCulture);
            }
        }
        
        internal static string ThemeClear {
            get {
                return ResourceManager.GetString("ThemeClear", resourceCulture);
            }
        }
        
        internal static string ThemeDefault {
            get {
                return ResourceManager.GetString("ThemeDefault", resourceCulture);
            }
        }
        
        internal static string ThemeRestartToApply {
            get {
                return ResourceManager.GetString("ThemeRestartToApply", resourceCulture);
            }
        }
        
        internal static string ThemePresetColors {
            get {
                return ResourceManager.GetString("ThemePresetColors", resourceCulture);
            }
        }
        
        internal static string ThemeImageScrim {
            get {
                return ResourceManager.GetString("ThemeImageScrim", resourceCulture);
            }
        }
        
        internal static string ThemeContentTransparent {
            get {
                return ResourceManager.GetString("ThemeContentTransparent", resourceCulture);
            }
        }
        
        internal static string QuickAcRecovery {
            get {
                return ResourceManager.GetString("QuickAcRecovery", resourceCulture);
            }
        }
        
        internal static string QuickBluetooth {
            get {
                return ResourceManager.GetString("QuickBluetooth", resourceCulture);
            }
        }
        
        internal static string QuickCamera {
            get {
                return ResourceManager.GetString("QuickCamera", resourceCulture);
            }
        }
        
        internal static string QuickCameraPrivacy {
            get {
                return ResourceManager.GetString("QuickCameraPrivacy", resourceCulture);
            }
        }
        
        internal static string FanCurveObtazaEnable {
            get {
                return ResourceManager.GetString("FanCurveObtazaEnable", resourceCulture);
            }
        }
        
        internal static string FanCurveSavedAndEnabled {
            get {
                return ResourceManager.GetString("FanCurveSavedAndEnabled", resourceCulture);
            }
        }
        
        internal static string FanCurveSavedNotEnabled {
            get {
                return ResourceManager.GetString("FanCurveSavedNotEnabled", resourceCulture);
            }
        }
        
        internal static string FanSyncSharedHeatPipe {
            get {
                return ResourceManager.GetString("FanSyncSharedHeatPipe", resourceCulture);
            }
        }
        
        internal static string FanSyncSharedHeatPipeTip {
            get {
                return ResourceManager.GetString("FanSyncSharedHeatPipeTip", resourceCulture);
            }
        }
        
        internal static string QuickCopilot {
            get {
                return ResourceManager.GetString("QuickCopilot", resourceCulture);
            }
        }
        
        internal static string QuickCpuAdvPerf {
            get {
                return ResourceManager.GetString("QuickCpuAdvPerf", resourceCulture);
            }
        }
        
        internal static string QuickCpuAdvPerfTip {
            get {
                return ResourceManager.GetString("QuickCpuAdvPerfTip", resourceCulture);
            }
        }
        
        internal static string QuickDarkTheme {
            get {
                return ResourceManager.GetString("QuickDarkTheme", resourceCulture);
            }
        }
        
        internal static string QuickDeepSleep {
            get {
                return ResourceManager.GetString("QuickDeepSleep", resourceCulture);
            }
        }
        
        internal static string QuickFnkey {
            get {
                return ResourceManager.GetString("QuickFnkey", resourceCulture);
            }
        }
        
        internal static string QuickGameWhitelist {
            get {
                return ResourceManager.GetString("QuickGameWhitelist", resourceCulture);
            }
        }
        
        internal static string QuickGroupInput {
            get {
                return ResourceManager.GetString("QuickGroupInput", resourceCulture);
            }
        }
        
        internal static string QuickGroupKeyboard {
            get {
                return ResourceManager.GetString("QuickGroupKeyboard", resourceCulture);
            }
        }
        
        internal static string QuickGroupPower {
            get {
                return ResourceManager.GetString("QuickGroupPower", resourceCulture);
            }
        }
        
        internal static string QuickGroupSleep {
            get {
                return ResourceManager.GetString("QuickGroupSleep", resourceCulture);
            }
        }
        
        internal static string QuickHighPerf {
            get {
                return ResourceManager.GetString("QuickHighPerf", resourceCulture);
            }
        }
        
        internal static string QuickMicMute {
            get {
                return ResourceManager.GetString("QuickMicMute", resourceCulture);
            }
        }
        
        internal static string QuickMicMuteTip {
            get {
                return ResourceManager.GetString("QuickMicMuteTip", resourceCulture);
            }
        }
        
        internal static string QuickMicMuteUnavailable {
            get {
                return ResourceManager.GetString("QuickMicMuteUnavailable", resourceCulture);
            }
        }
        
        internal static string QuickMonitorOff {
            get {
                return ResourceManager.GetString("QuickMonitorOff", resourceCulture);
            }
        }
        
        internal static string QuickWindowsUpdate {
            get {
                return ResourceManager.GetString("QuickWindowsUpdate", resourceCulture);
            }
        }
        
        internal static string QuickNumpad {
            get {
                return ResourceManager.GetString("QuickNumpad", resourceCulture);
            }
        }
        
        internal static string QuickOsd {
            get {
                return ResourceManager.GetString("QuickOsd", resourceCulture);
            }
        }
        
        internal static string QuickStartup {
            get {
                return ResourceManager.GetString("QuickStartup", resourceCulture);
            }
        }
        
        internal static string QuickSleepAway {
            get {
                return ResourceManager.GetString("QuickSleepAway", resourceCulture);
            }
        }
        
        internal static string QuickSleepDeep {
            get {
                return ResourceManager.GetString("QuickSleepDeep", resourceCulture);
            }
        }
        
        internal static string QuickSleepHibernate {
            get {
                return ResourceManager.GetString("QuickSleepHibernate", resourceCulture);
            }
        }
        
        internal static string QuickSleepNetOff {
            get {
                return ResourceManager.GetString("QuickSleepNetOff", resourceCulture);
            }
        }
        
        internal static string QuickSleepRtcWake {
            get {
                return ResourceManager.GetString("QuickSleepRtcWake", resourceCulture);
            }
        }
        
        internal static string QuickSleepSysReq {
            get {
                return ResourceManager.GetString("QuickSleepSysReq", resourceCulture);
            }
        }
        
        internal static string QuickTaskbarAutohide {
            get {
                return ResourceManager.GetString("QuickTaskbarAutohide", resourceCulture);
            }
        }
        
        internal static string QuickTileAdd {
            get {
                return ResourceManager.GetString("QuickTileAdd", resourceCulture);
            }
        }
        
        internal static string QuickTileMicrophone {
            get {
                return ResourceManager.GetString("QuickTileMicrophone", resourceCulture);
            }
        }
        
        internal static string QuickTilePickerEmpty {
            get {
                return ResourceManager.GetString("QuickTilePickerEmpty", resourceCulture);
            }
        }
        
        internal static string QuickTilePickerFull {
            get {
                return ResourceManager.GetString("QuickTilePickerFull", resourceCulture);
            }
        }
        
        internal static string QuickTilePickerHint {
            get {
                return ResourceManager.GetString("QuickTilePickerHint", resourceCulture);
            }
        }
        
        internal static string QuickTilePickerMoveDown {
            get {
                return ResourceManager.GetString("QuickTilePickerMoveDown", resourceCulture);
            }
        }
        
        internal static string QuickTilePickerMoveUp {
            get {
                return ResourceManager.GetString("QuickTilePickerMoveUp", resourceCulture);
            }
        }
        
        internal static string QuickTilePickerTitle {
            get {
                return ResourceManager.GetString("QuickTilePickerTitle", resourceCulture);
            }
        }
        
        internal static string QuickTileRowTitle {
            get {
                return ResourceManager.GetString("QuickTileRowTitle", resourceCulture);
            }
        }
        
        internal static string QuickTileScreenOff {
            get {
                return ResourceManager.GetString("QuickTileScreenOff", resourceCulture);
            }
        }
        
        internal static string QuickTileSwitchMissing {
            get {
                return ResourceManager.GetString("QuickTileSwitchMissing", resourceCulture);
            }
        }
        
        internal static string QuickTouchpad {
            get {
                return ResourceManager.GetString("QuickTouchpad", resourceCulture);
            }
        }
        
        internal static string QuickTouchpadToggle {
            get {
                return ResourceManager.GetString("QuickTouchpadToggle", resourceCulture);
            }
        }
        
        internal static string QuickTransparency {
            get {
                return ResourceManager.GetString("QuickTransparency", resourceCulture);
            }
        }
        
        internal static string QuickUsb {
            get {
                return ResourceManager.GetString("QuickUsb", resourceCulture);
            }
        }
        
        internal static string QuickWinkey {
            get {
                return ResourceManager.GetString("QuickWinkey", resourceCulture);
            }
        }
        
        internal static string UpdateAlreadyLatest {
            get {
                return ResourceManager.GetString("UpdateAlreadyLatest", resourceCulture);
            }
        }
        
        internal static string UpdateCannotAutoInstall {
            get {
                return ResourceManager.GetString("UpdateCannotAutoInstall", resourceCulture);
            }
        }
        
        internal static string UpdateCannotLaunchInstaller {
            get {
                return ResourceManager.GetString("UpdateCannotLaunchInstaller", resourceCulture);
            }
        }
        
        internal static string UpdateCannotLaunchUpdater {
            get {
                return ResourceManager.GetString("UpdateCannotLaunchUpdater", resourceCulture);
            }
        }
        
        internal static string UpdateChecking {
            get {
                return ResourceManager.GetString("UpdateChecking", resourceCulture);
            }
        }
        
        internal static string UpdateConfirmInstaller {
            get {
                return ResourceManager.GetString("UpdateConfirmInstaller", resourceCulture);
            }
        }
        
        internal static string UpdateConfirmSelf {
            get {
                return ResourceManager.GetString("UpdateConfirmSelf", resourceCulture);
            }
        }
        
        internal static string UpdateDownloadFailedManual {
            get {
                return ResourceManager.GetString("UpdateDownloadFailedManual", resourceCulture);
            }
        }
        
        internal static string UpdateDownloadInstall {
            get {
                return ResourceManager.GetString("UpdateDownloadInstall", resourceCulture);
            }
        }
        
        internal static string UpdateExtractFailed {
            get {
                return ResourceManager.GetString("UpdateExtractFailed", resourceCulture);
            }
        }
        
        internal static string UpdateFailed {
            get {
                return ResourceManager.GetString("UpdateFailed", resourceCulture);
            }
        }
        
        internal static string UpdateFeedback {
            get {
                return ResourceManager.GetString("UpdateFeedback", resourceCulture);
            }
        }

        internal static string UpdateFoundNew {
            get {
                return ResourceManager.GetString("UpdateFoundNew", resourceCulture);
            }
        }
        
        internal static string UpdateInstallerLaunched {
            get {
                return ResourceManager.GetString("UpdateInstallerLaunched", resourceCulture);
            }
        }
        
        internal static string UpdateInstallFailed {
            get {
                return ResourceManager.GetString("UpdateInstallFailed", resourceCulture);
            }
        }
        
        internal static string UpdateInstallTitle {
            get {
                return ResourceManager.GetString("UpdateInstallTitle", resourceCulture);
            }
        }
        
        internal static string UpdateLatestSuffix {
            get {
                return ResourceManager.GetString("UpdateLatestSuffix", resourceCulture);
            }
        }
        
        internal static string UpdateNetdiskManual {
            get {
                return ResourceManager.GetString("UpdateNetdiskManual", resourceCulture);
            }
        }
        
        internal static string UpdateNetworkError {
            get {
                return ResourceManager.GetString("UpdateNetworkError", resourceCulture);
            }
        }
        
        internal static string UpdateNoNotes {
            get {
                return ResourceManager.GetString("UpdateNoNotes", resourceCulture);
            }
        }
        
        internal static string UpdateOpenDownloadPage {
            get {
                return ResourceManager.GetString("UpdateOpenDownloadPage", resourceCulture);
            }
        }
        
        internal static string UpdateReleaseSuffix {
            get {
                return ResourceManager.GetString("UpdateReleaseSuffix", resourceCulture);
            }
        }
        
        internal static string UpdateSha256Auto {
            get {
                return ResourceManager.GetString("UpdateSha256Auto", resourceCulture);
            }
        }
        
        internal static string UpdateSha256Verify {
            get {
                return ResourceManager.GetString("UpdateSha256Verify", resourceCulture);
            }
        }
        
        internal static string UpdateUpdaterLaunched {
            get {
                return ResourceManager.GetString("UpdateUpdaterLaunched", resourceCulture);
            }
        }
        
        internal static string UpdateVerifyFailed {
            get {
                return ResourceManager.GetString("UpdateVerifyFailed", resourceCulture);
            }
        }
        
        internal static string UpdateVersionInfo {
            get {
                return ResourceManager.GetString("UpdateVersionInfo", resourceCulture);
            }
        }
        
        internal static string UpdateWillOpenDownloadPage {
            get {
                return ResourceManager.GetString("UpdateWillOpenDownloadPage", resourceCulture);
            }
        }
        
        internal static string DisplayEffect {
            get {
                return ResourceManager.GetString("DisplayEffect", resourceCulture);
            }
        }
        
        internal static string DisplayEffectCinemaMode {
            get {
                return ResourceManager.GetString("DisplayEffectCinemaMode", resourceCulture);
            }
        }
        
        internal static string DisplayEffectInternetMode {
            get {
                return ResourceManager.GetString("DisplayEffectInternetMode", resourceCulture);
            }
        }
        
        internal static string DisplayEffectLowBlueMode {
            get {
                return ResourceManager.GetString("DisplayEffectLowBlueMode", resourceCulture);
            }
        }
        
        internal static string DisplayEffectPhotoMode {
            get {
                return ResourceManager.GetString("DisplayEffectPhotoMode", resourceCulture);
            }
        }
        
        internal static string DisplayEffectVideoMode {
            get {
                return ResourceManager.GetString("DisplayEffectVideoMode", resourceCulture);
            }
        }
        
        internal static string DisplayEffectVibrantMode {
            get {
                return ResourceManager.GetString("DisplayEffectVibrantMode", resourceCulture);
            }
        }
        
        internal static string SettingsZonePrivacy {
            get {
                return ResourceManager.GetString("SettingsZonePrivacy", resourceCulture);
            }
        }
        
        internal static string UsageTelemetryToggle {
            get {
                return ResourceManager.GetString("UsageTelemetryToggle", resourceCulture);
            }
        }
        
        internal static string UsageTelemetryTip {
            get {
                return ResourceManager.GetString("UsageTelemetryTip", resourceCulture);
            }
        }
        
        internal static string FeedbackOpen {
            get {
                return ResourceManager.GetString("FeedbackOpen", resourceCulture);
            }
        }
        
        internal static string FeedbackTitle {
            get {
                return ResourceManager.GetString("FeedbackTitle", resourceCulture);
            }
        }
        
        internal static string FeedbackLead {
            get {
                return ResourceManager.GetString("FeedbackLead", resourceCulture);
            }
        }
        
        internal static string FeedbackMessageLabel {
            get {
                return ResourceManager.GetString("FeedbackMessageLabel", resourceCulture);
            }
        }
        
        internal static string FeedbackMessagePlaceholder {
            get {
                return ResourceManager.GetString("FeedbackMessagePlaceholder", resourceCulture);
            }
        }
        
        internal static string FeedbackContactLabel {
            get {
                return ResourceManager.GetString("FeedbackContactLabel", resourceCulture);
            }
        }
        
        internal static string FeedbackContactPlaceholder {
            get {
                return ResourceManager.GetString("FeedbackContactPlaceholder", resourceCulture);
            }
        }
        
        internal static string FeedbackAttach {
            get {
                return ResourceManager.GetString("FeedbackAttach", resourceCulture);
            }
        }
        
        internal static string FeedbackAttachTip {
            get {
                return ResourceManager.GetString("FeedbackAttachTip", resourceCulture);
            }
        }
        
        internal static string FeedbackSend {
            get {
                return ResourceManager.GetString("FeedbackSend", resourceCulture);
            }
        }
        
        internal static string PowerSourceBattery {
            get {
                return ResourceManager.GetString("PowerSourceBattery", resourceCulture);
            }
        }
        
        internal static string PowerSourceBarrel {
            get {
                return ResourceManager.GetString("PowerSourceBarrel", resourceCulture);
            }
        }
        
        internal static string PowerSourceBarrelWatts {
            get {
                return ResourceManager.GetString("PowerSourceBarrelWatts", resourceCulture);
            }
        }
        
        internal static string PowerSourceTypeC {
            get {
                return ResourceManager.GetString("PowerSourceTypeC", resourceCulture);
            }
        }
        
        internal static string PowerSourceTypeCWatts {
            get {
                return ResourceManager.GetString("PowerSourceTypeCWatts", resourceCulture);
            }
        }
        
        internal static string PowerSourceBarrelAndTypeC {
            get {
                return ResourceManager.GetString("PowerSourceBarrelAndTypeC", resourceCulture);
            }
        }
        
        internal static string PowerSourceExternal {
            get {
                return ResourceManager.GetString("PowerSourceExternal", resourceCulture);
            }
        }

        internal static string BatteryStateCharging {
            get {
                return ResourceManager.GetString("BatteryStateCharging", resourceCulture);
            }
        }

        internal static string BatteryStateChargingNoRate {
            get {
                return ResourceManager.GetString("BatteryStateChargingNoRate", resourceCulture);
            }
        }

        internal static string BatteryStateDischarging {
            get {
                return ResourceManager.GetString("BatteryStateDischarging", resourceCulture);
            }
        }

        internal static string BatteryStateDischargingNoRate {
            get {
                return ResourceManager.GetString("BatteryStateDischargingNoRate", resourceCulture);
            }
        }

        internal static string BatteryStateFull {
            get {
                return ResourceManager.GetString("BatteryStateFull", resourceCulture);
            }
        }

        internal static string BatteryStateHeldAtLimit {
            get {
                return ResourceManager.GetString("BatteryStateHeldAtLimit", resourceCulture);
            }
        }

        internal static string BatteryStateHeldAtObtazaLimit {
            get {
                return ResourceManager.GetString("BatteryStateHeldAtObtazaLimit", resourceCulture);
            }
        }

        internal static string BatteryLimitEnableCharge {
            get {
                return ResourceManager.GetString("BatteryLimitEnableCharge", resourceCulture);
            }
        }

        internal static string BatteryLimitEnableChargeTip {
            get {
                return ResourceManager.GetString("BatteryLimitEnableChargeTip", resourceCulture);
            }
        }

        internal static string BatteryLimitStartPercent {
            get {
                return ResourceManager.GetString("BatteryLimitStartPercent", resourceCulture);
            }
        }

        internal static string BatteryLimitStopPercent {
            get {
                return ResourceManager.GetString("BatteryLimitStopPercent", resourceCulture);
            }
        }

        internal static string BatteryLimitSaveThreshold {
            get {
                return ResourceManager.GetString("BatteryLimitSaveThreshold", resourceCulture);
            }
        }

        internal static string BatteryLimitSocReading {
            get {
                return ResourceManager.GetString("BatteryLimitSocReading", resourceCulture);
            }
        }

        internal static string BatteryLimitSocFormat {
            get {
                return ResourceManager.GetString("BatteryLimitSocFormat", resourceCulture);
            }
        }

        internal static string BatteryLimitSocUnreadable {
            get {
                return ResourceManager.GetString("BatteryLimitSocUnreadable", resourceCulture);
            }
        }

        internal static string BatteryLimitStatusReading {
            get {
                return ResourceManager.GetString("BatteryLimitStatusReading", resourceCulture);
            }
        }

        internal static string BatteryLimitStatusUnreadable {
            get {
                return ResourceManager.GetString("BatteryLimitStatusUnreadable", resourceCulture);
            }
        }

        internal static string BatteryLimitStatusActiveFormat {
            get {
                return ResourceManager.GetString("BatteryLimitStatusActiveFormat", resourceCulture);
            }
        }

        internal static string BatteryLimitStatusInactive {
            get {
                return ResourceManager.GetString("BatteryLimitStatusInactive", resourceCulture);
            }
        }

        internal static string BatteryLimitTitleActiveFormat {
            get {
                return ResourceManager.GetString("BatteryLimitTitleActiveFormat", resourceCulture);
            }
        }

        internal static string BatteryLimitTitleInactive {
            get {
                return ResourceManager.GetString("BatteryLimitTitleInactive", resourceCulture);
            }
        }

        internal static string BatteryLimitEnableFailed {
            get {
                return ResourceManager.GetString("BatteryLimitEnableFailed", resourceCulture);
            }
        }

        internal static string BatteryLimitDischargeAutoRestored {
            get {
                return ResourceManager.GetString("BatteryLimitDischargeAutoRestored", resourceCulture);
            }
        }

        internal static string BatteryLimitDischargeRestoreFailed {
            get {
                return ResourceManager.GetString("BatteryLimitDischargeRestoreFailed", resourceCulture);
            }
        }

        internal static string BatteryLimitDisableFailed {
            get {
                return ResourceManager.GetString("BatteryLimitDisableFailed", resourceCulture);
            }
        }

        internal static string BatteryLimitOperationFailed {
            get {
                return ResourceManager.GetString("BatteryLimitOperationFailed", resourceCulture);
            }
        }

        internal static string BatteryLimitSaveFailed {
            get {
                return ResourceManager.GetString("BatteryLimitSaveFailed", resourceCulture);
            }
        }

        internal static string BatteryLimitInvalidParams {
            get {
                return ResourceManager.GetString("BatteryLimitInvalidParams", resourceCulture);
            }
        }

        internal static string ChargeSliderOffResetFailed {
            get {
                return ResourceManager.GetString("ChargeSliderOffResetFailed", resourceCulture);
            }
        }
        
        internal static string PawnIODriver {
            get {
                return ResourceManager.GetString("PawnIODriver", resourceCulture);
            }
        }
        
        internal static string PawnIODriverInstalledFormat {
            get {
                return ResourceManager.GetString("PawnIODriverInstalledFormat", resourceCulture);
            }
        }

        internal static string PawnIODriverInstalled {
            get {
                return ResourceManager.GetString("PawnIODriverInstalled", resourceCulture);
            }
        }
        
        internal static string PawnIODriverNotInstalled {
            get {
                return ResourceManager.GetString("PawnIODriverNotInstalled", resourceCulture);
            }
        }
        
        internal static string PawnIODownloadInstall {
            get {
                return ResourceManager.GetString("PawnIODownloadInstall", resourceCulture);
            }
        }
        
        internal static string PawnIOReinstall {
            get {
                return ResourceManager.GetString("PawnIOReinstall", resourceCulture);
            }
        }
        
        internal static string PawnIOInstalling {
            get {
                return ResourceManager.GetString("PawnIOInstalling", resourceCulture);
            }
        }
        
        internal static string PawnIOInstallFailed {
            get {
                return ResourceManager.GetString("PawnIOInstallFailed", resourceCulture);
            }
        }
        
        internal static string PawnIODriverRestart {
            get {
                return ResourceManager.GetString("PawnIODriverRestart", resourceCulture);
            }
        }
        
        internal static string PawnIOObtazaDependency {
            get {
                return ResourceManager.GetString("PawnIOObtazaDependency", resourceCulture);
            }
        }
        
        internal static string FanBoostNeedsPawnIO {
            get {
                return ResourceManager.GetString("FanBoostNeedsPawnIO", resourceCulture);
            }
        }
        
        internal static string FanBoostNeedsPawnIOHint {
            get {
                return ResourceManager.GetString("FanBoostNeedsPawnIOHint", resourceCulture);
            }
        }

        internal static string BatteryLimitAllowInitialDischarge {
            get {
                return ResourceManager.GetString("BatteryLimitAllowInitialDischarge", resourceCulture);
            }
        }

        internal static string BatteryLimitAllowInitialDischargeTip {
            get {
                return ResourceManager.GetString("BatteryLimitAllowInitialDischargeTip", resourceCulture);
            }
        }

        internal static string BatteryLimitAboveSocBlockedFormat {
            get {
                return ResourceManager.GetString("BatteryLimitAboveSocBlockedFormat", resourceCulture);
            }
        }
        
        internal static string BatteryStateIdle {
            get {
                return ResourceManager.GetString("BatteryStateIdle", resourceCulture);
            }
        }
        
        internal static string BatteryAbnormalTag {
            get {
                return ResourceManager.GetString("BatteryAbnormalTag", resourceCulture);
            }
        }
        
        internal static string BatteryCycleCountLine {
            get {
                return ResourceManager.GetString("BatteryCycleCountLine", resourceCulture);
            }
        }
        
        internal static string BatteryCapacityLine {
            get {
                return ResourceManager.GetString("BatteryCapacityLine", resourceCulture);
            }
        }
        
        internal static string BatteryLevelLine {
            get {
                return ResourceManager.GetString("BatteryLevelLine", resourceCulture);
            }
        }
        
        internal static string BatteryVoltageLine {
            get {
                return ResourceManager.GetString("BatteryVoltageLine", resourceCulture);
            }
        }
        
        internal static string PowerTipSource {
            get {
                return ResourceManager.GetString("PowerTipSource", resourceCulture);
            }
        }
        
        internal static string PowerTipSourcePlain {
            get {
                return ResourceManager.GetString("PowerTipSourcePlain", resourceCulture);
            }
        }
        
        internal static string PowerTipSourceUnknown {
            get {
                return ResourceManager.GetString("PowerTipSourceUnknown", resourceCulture);
            }
        }
        
        internal static string PowerTipDualUnverified {
            get {
                return ResourceManager.GetString("PowerTipDualUnverified", resourceCulture);
            }
        }
        
        internal static string PowerTipAdapter {
            get {
                return ResourceManager.GetString("PowerTipAdapter", resourceCulture);
            }
        }
        
        internal static string PowerTipAdapterUnknown {
            get {
                return ResourceManager.GetString("PowerTipAdapterUnknown", resourceCulture);
            }
        }
        
        internal static string FeedbackCancel {
            get {
                return ResourceManager.GetString("FeedbackCancel", resourceCulture);
            }
        }
        
        internal static string FeedbackClose {
            get {
                return ResourceManager.GetString("FeedbackClose", resourceCulture);
            }
        }
        
        internal static string FeedbackSending {
            get {
                return ResourceManager.GetString("FeedbackSending", resourceCulture);
            }
        }
        
        internal static string FeedbackSent {
            get {
                return ResourceManager.GetString("FeedbackSent", resourceCulture);
            }
        }
        
        internal static string FeedbackFailed {
            get {
                return ResourceManager.GetString("FeedbackFailed", resourceCulture);
            }
        }
        
        internal static string FeedbackTooShort {
            get {
                return ResourceManager.GetString("FeedbackTooShort", resourceCulture);
            }
        }
        
        internal static string FeedbackRateLimited {
            get {
                return ResourceManager.GetString("FeedbackRateLimited", resourceCulture);
            }
        }
        
        internal static string FeedbackTooLarge {
            get {
                return ResourceManager.GetString("FeedbackTooLarge", resourceCulture);
            }
        }
        
        internal static string FeedbackTimedOut {
            get {
                return ResourceManager.GetString("FeedbackTimedOut", resourceCulture);
            }
        }

        internal static string BoostMode {
            get {
                return ResourceManager.GetString("BoostMode", resourceCulture);
            }
        }
        internal static string CoreOffset {
            get {
                return ResourceManager.GetString("CoreOffset", resourceCulture);
            }
        }
        internal static string FanSwitchDelay {
            get {
                return ResourceManager.GetString("FanSwitchDelay", resourceCulture);
            }
        }
        internal static string GpuTgp {
            get {
                return ResourceManager.GetString("GpuTgp", resourceCulture);
            }
        }
        internal static string GpuPowerLimit {
            get {
                return ResourceManager.GetString("GpuPowerLimit", resourceCulture);
            }
        }
        internal static string ApuAntiDegrade {
            get {
                return ResourceManager.GetString("ApuAntiDegrade", resourceCulture);
            }
        }
        internal static string MemoryOffset {
            get {
                return ResourceManager.GetString("MemoryOffset", resourceCulture);
            }
        }
        internal static string ModeTuneFanBoost {
            get {
                return ResourceManager.GetString("ModeTuneFanBoost", resourceCulture);
            }
        }
        internal static string ModeTunePowerMode {
            get {
                return ResourceManager.GetString("ModeTunePowerMode", resourceCulture);
            }
        }
        internal static string ModeTuneRefresh {
            get {
                return ResourceManager.GetString("ModeTuneRefresh", resourceCulture);
            }
        }
        internal static string PerfModeCustomized {
            get {
                return ResourceManager.GetString("PerfModeCustomized", resourceCulture);
            }
        }
        internal static string PerfModeOutcome {
            get {
                return ResourceManager.GetString("PerfModeOutcome", resourceCulture);
            }
        }
        internal static string PerfStepSwitch {
            get {
                return ResourceManager.GetString("PerfStepSwitch", resourceCulture);
            }
        }
        internal static string EnabledLabel {
            get {
                return ResourceManager.GetString("EnabledLabel", resourceCulture);
            }
        }
        internal static string GcuDisconnectedShort {
            get {
                return ResourceManager.GetString("GcuDisconnectedShort", resourceCulture);
            }
        }
        internal static string ModeTuneApplying {
            get {
                return ResourceManager.GetString("ModeTuneApplying", resourceCulture);
            }
        }
        internal static string ModeTuneOff {
            get {
                return ResourceManager.GetString("ModeTuneOff", resourceCulture);
            }
        }
        internal static string ModeTuneOn {
            get {
                return ResourceManager.GetString("ModeTuneOn", resourceCulture);
            }
        }
        internal static string ModeTunePowerBalanced {
            get {
                return ResourceManager.GetString("ModeTunePowerBalanced", resourceCulture);
            }
        }
        internal static string ModeTunePowerEfficiency {
            get {
                return ResourceManager.GetString("ModeTunePowerEfficiency", resourceCulture);
            }
        }
        internal static string ModeTunePowerPerformance {
            get {
                return ResourceManager.GetString("ModeTunePowerPerformance", resourceCulture);
            }
        }
        internal static string ModeTuneUnchanged {
            get {
                return ResourceManager.GetString("ModeTuneUnchanged", resourceCulture);
            }
        }
        internal static string OcNeedsAdmin {
            get {
                return ResourceManager.GetString("OcNeedsAdmin", resourceCulture);
            }
        }
        internal static string PerfEditorTitle {
            get {
                return ResourceManager.GetString("PerfEditorTitle", resourceCulture);
            }
        }
        internal static string PerfModeCreated {
            get {
                return ResourceManager.GetString("PerfModeCreated", resourceCulture);
            }
        }
        internal static string PerfModeDelete {
            get {
                return ResourceManager.GetString("PerfModeDelete", resourceCulture);
            }
        }
        internal static string PerfModeDeletePrompt {
            get {
                return ResourceManager.GetString("PerfModeDeletePrompt", resourceCulture);
            }
        }
        internal static string PerfModeDeleted {
            get {
                return ResourceManager.GetString("PerfModeDeleted", resourceCulture);
            }
        }
        internal static string PerfModeFanCurveNeedsSlot {
            get {
                return ResourceManager.GetString("PerfModeFanCurveNeedsSlot", resourceCulture);
            }
        }
        internal static string PerfModeHintCustom {
            get {
                return ResourceManager.GetString("PerfModeHintCustom", resourceCulture);
            }
        }
        internal static string PerfModeHintCustomUnassigned {
            get {
                return ResourceManager.GetString("PerfModeHintCustomUnassigned", resourceCulture);
            }
        }
        internal static string PerfModeHintEmulated {
            get {
                return ResourceManager.GetString("PerfModeHintEmulated", resourceCulture);
            }
        }
        internal static string PerfModeHintLocalApply {
            get {
                return ResourceManager.GetString("PerfModeHintLocalApply", resourceCulture);
            }
        }
        internal static string PerfModeHintVendor {
            get {
                return ResourceManager.GetString("PerfModeHintVendor", resourceCulture);
            }
        }
        internal static string PerfModeKeepOneCustom {
            get {
                return ResourceManager.GetString("PerfModeKeepOneCustom", resourceCulture);
            }
        }
        internal static string PerfModeLabel {
            get {
                return ResourceManager.GetString("PerfModeLabel", resourceCulture);
            }
        }
        internal static string PerfModeLimitReached {
            get {
                return ResourceManager.GetString("PerfModeLimitReached", resourceCulture);
            }
        }
        internal static string PerfModeNameCancel {
            get {
                return ResourceManager.GetString("PerfModeNameCancel", resourceCulture);
            }
        }
        internal static string PerfModeNameSave {
            get {
                return ResourceManager.GetString("PerfModeNameSave", resourceCulture);
            }
        }
        internal static string PerfModeNameTooLong {
            get {
                return ResourceManager.GetString("PerfModeNameTooLong", resourceCulture);
            }
        }
        internal static string PerfModeNew {
            get {
                return ResourceManager.GetString("PerfModeNew", resourceCulture);
            }
        }
        internal static string PerfModeNoSlotSeed {
            get {
                return ResourceManager.GetString("PerfModeNoSlotSeed", resourceCulture);
            }
        }
        internal static string PerfModeLocalProfileSwitched {
            get {
                return ResourceManager.GetString("PerfModeLocalProfileSwitched", resourceCulture);
            }
        }
        internal static string PerfModeOcArmed {
            get {
                return ResourceManager.GetString("PerfModeOcArmed", resourceCulture);
            }
        }
        internal static string PerfModeOutcomeFailedItems {
            get {
                return ResourceManager.GetString("PerfModeOutcomeFailedItems", resourceCulture);
            }
        }
        internal static string PerfModeOutcomeStale {
            get {
                return ResourceManager.GetString("PerfModeOutcomeStale", resourceCulture);
            }
        }
        internal static string PerfModeStaleDetail {
            get {
                return ResourceManager.GetString("PerfModeStaleDetail", resourceCulture);
            }
        }
        internal static string PerfModeRename {
            get {
                return ResourceManager.GetString("PerfModeRename", resourceCulture);
            }
        }
        internal static string PerfModeRestore {
            get {
                return ResourceManager.GetString("PerfModeRestore", resourceCulture);
            }
        }
        internal static string PerfModeRestoreDone {
            get {
                return ResourceManager.GetString("PerfModeRestoreDone", resourceCulture);
            }
        }
        internal static string PerfModeRestoreFailed {
            get {
                return ResourceManager.GetString("PerfModeRestoreFailed", resourceCulture);
            }
        }
        internal static string PerfModeRestorePrompt {
            get {
                return ResourceManager.GetString("PerfModeRestorePrompt", resourceCulture);
            }
        }
        internal static string PerfModeRestoreSmuVolatileNote {
            get {
                return ResourceManager.GetString("PerfModeRestoreSmuVolatileNote", resourceCulture);
            }
        }
        internal static string PerfModeSavedInactive {
            get {
                return ResourceManager.GetString("PerfModeSavedInactive", resourceCulture);
            }
        }
        internal static string PerfModeSwitchFailed {
            get {
                return ResourceManager.GetString("PerfModeSwitchFailed", resourceCulture);
            }
        }
        internal static string PerfModeSwitched {
            get {
                return ResourceManager.GetString("PerfModeSwitched", resourceCulture);
            }
        }
        internal static string PerfModeUnappliedChanges {
            get {
                return ResourceManager.GetString("PerfModeUnappliedChanges", resourceCulture);
            }
        }
        internal static string SpinStepHint {
            get {
                return ResourceManager.GetString("SpinStepHint", resourceCulture);
            }
        }
        internal static string ProfileNameLabel {
            get {
                return ResourceManager.GetString("ProfileNameLabel", resourceCulture);
            }
        }
        internal static string ProfileNameNotConfirmed {
            get {
                return ResourceManager.GetString("ProfileNameNotConfirmed", resourceCulture);
            }
        }
        internal static string ProfileNameSaved {
            get {
                return ResourceManager.GetString("ProfileNameSaved", resourceCulture);
            }
        }
        internal static string SleepAc {
            get {
                return ResourceManager.GetString("SleepAc", resourceCulture);
            }
        }
        internal static string SleepDc {
            get {
                return ResourceManager.GetString("SleepDc", resourceCulture);
            }
        }
        internal static string QuickSleepNetOffTip {
            get {
                return ResourceManager.GetString("QuickSleepNetOffTip", resourceCulture);
            }
        }
        internal static string QuickSleepAwayTip {
            get {
                return ResourceManager.GetString("QuickSleepAwayTip", resourceCulture);
            }
        }
        internal static string QuickSleepSysReqTip {
            get {
                return ResourceManager.GetString("QuickSleepSysReqTip", resourceCulture);
            }
        }
        internal static string QuickSleepRtcWakeTip {
            get {
                return ResourceManager.GetString("QuickSleepRtcWakeTip", resourceCulture);
            }
        }
        internal static string QuickSleepDeepTip {
            get {
                return ResourceManager.GetString("QuickSleepDeepTip", resourceCulture);
            }
        }
        internal static string QuickSleepHibernateTip {
            get {
                return ResourceManager.GetString("QuickSleepHibernateTip", resourceCulture);
            }
        }
        internal static string GpuRouteIgpu {
            get {
                return ResourceManager.GetString("GpuRouteIgpu", resourceCulture);
            }
        }
        internal static string GpuRouteDirect {
            get {
                return ResourceManager.GetString("GpuRouteDirect", resourceCulture);
            }
        }
        internal static string GpuRouteStandard {
            get {
                return ResourceManager.GetString("GpuRouteStandard", resourceCulture);
            }
        }
        internal static string GpuRouteUnknownTag {
            get {
                return ResourceManager.GetString("GpuRouteUnknownTag", resourceCulture);
            }
        }
        internal static string GpuRouteUnknown {
            get {
                return ResourceManager.GetString("GpuRouteUnknown", resourceCulture);
            }
        }
        internal static string GpuRestartPendingTag {
            get {
                return ResourceManager.GetString("GpuRestartPendingTag", resourceCulture);
            }
        }
        internal static string GpuIgpuNeedsStandard {
            get {
                return ResourceManager.GetString("GpuIgpuNeedsStandard", resourceCulture);
            }
        }
        internal static string GpuRouteIgpuTip {
            get {
                return ResourceManager.GetString("GpuRouteIgpuTip", resourceCulture);
            }
        }
        internal static string GpuRouteStandardTip {
            get {
                return ResourceManager.GetString("GpuRouteStandardTip", resourceCulture);
            }
        }
        internal static string GpuRouteDirectTip {
            get {
                return ResourceManager.GetString("GpuRouteDirectTip", resourceCulture);
            }
        }
        internal static string GpuPrefHighPerf {
            get {
                return ResourceManager.GetString("GpuPrefHighPerf", resourceCulture);
            }
        }
        internal static string GpuPrefAuto {
            get {
                return ResourceManager.GetString("GpuPrefAuto", resourceCulture);
            }
        }
        internal static string GpuPrefUnknown {
            get {
                return ResourceManager.GetString("GpuPrefUnknown", resourceCulture);
            }
        }
        internal static string GpuPrefTip {
            get {
                return ResourceManager.GetString("GpuPrefTip", resourceCulture);
            }
        }
        internal static string GpuRouteApplied {
            get {
                return ResourceManager.GetString("GpuRouteApplied", resourceCulture);
            }
        }
        internal static string GpuRouteNotApplied {
            get {
                return ResourceManager.GetString("GpuRouteNotApplied", resourceCulture);
            }
        }
        internal static string CpuTunePerCoreTitle {
            get {
                return ResourceManager.GetString("CpuTunePerCoreTitle", resourceCulture);
            }
        }
        internal static string CpuTuneCoreLabel {
            get {
                return ResourceManager.GetString("CpuTuneCoreLabel", resourceCulture);
            }
        }
        internal static string CpuTuneResetAllCores {
            get {
                return ResourceManager.GetString("CpuTuneResetAllCores", resourceCulture);
            }
        }
        internal static string CpuTuneAutoApply {
            get {
                return ResourceManager.GetString("CpuTuneAutoApply", resourceCulture);
            }
        }
        internal static string CpuTuneAutoApplyWarning {
            get {
                return ResourceManager.GetString("CpuTuneAutoApplyWarning", resourceCulture);
            }
        }
        internal static string CpuTuneAutoApplyConfirm {
            get {
                return ResourceManager.GetString("CpuTuneAutoApplyConfirm", resourceCulture);
            }
        }
        internal static string CpuTuneAutoApplyOn {
            get {
                return ResourceManager.GetString("CpuTuneAutoApplyOn", resourceCulture);
            }
        }
        internal static string CpuTuneAutoApplyOff {
            get {
                return ResourceManager.GetString("CpuTuneAutoApplyOff", resourceCulture);
            }
        }
        internal static string CpuTuneSaved {
            get {
                return ResourceManager.GetString("CpuTuneSaved", resourceCulture);
            }
        }
        internal static string CpuTuneResetConfirm {
            get {
                return ResourceManager.GetString("CpuTuneResetConfirm", resourceCulture);
            }
        }
        internal static string CpuTuneResetConfirmTitle {
            get {
                return ResourceManager.GetString("CpuTuneResetConfirmTitle", resourceCulture);
            }
        }
        internal static string CpuTuneResetDone {
            get {
                return ResourceManager.GetString("CpuTuneResetDone", resourceCulture);
            }
        }
        internal static string CpuTunePerCoreBlocked {
            get {
                return ResourceManager.GetString("CpuTunePerCoreBlocked", resourceCulture);
            }
        }
        internal static string CpuTunePerCoreCodenameOnly {
            get {
                return ResourceManager.GetString("CpuTunePerCoreCodenameOnly", resourceCulture);
            }
        }
        internal static string CpuTunePerCoreNotCurve {
            get {
                return ResourceManager.GetString("CpuTunePerCoreNotCurve", resourceCulture);
            }
        }
        internal static string CpuTunePerCoreBaseline {
            get {
                return ResourceManager.GetString("CpuTunePerCoreBaseline", resourceCulture);
            }
        }
        internal static string CpuTunePerCoreBaselineUnknown {
            get {
                return ResourceManager.GetString("CpuTunePerCoreBaselineUnknown", resourceCulture);
            }
        }
        internal static string CpuTuneAutoApplyWarningTip {
            get {
                return ResourceManager.GetString("CpuTuneAutoApplyWarningTip", resourceCulture);
            }
        }
        internal static string CpuTuneGuardSkipped {
            get {
                return ResourceManager.GetString("CpuTuneGuardSkipped", resourceCulture);
            }
        }
        internal static string CpuTuneGuardSkippedTip {
            get {
                return ResourceManager.GetString("CpuTuneGuardSkippedTip", resourceCulture);
            }
        }
        internal static string CpuTuneGuardSkipToast {
            get {
                return ResourceManager.GetString("CpuTuneGuardSkipToast", resourceCulture);
            }
        }
        internal static string GpuOcGuardOffToast {
            get {
                return ResourceManager.GetString("GpuOcGuardOffToast", resourceCulture);
            }
        }
        internal static string GpuCoreOffsetRisk {
            get {
                return ResourceManager.GetString("GpuCoreOffsetRisk", resourceCulture);
            }
        }
        internal static string GpuOcNvapiExperimentHint {
            get {
                return ResourceManager.GetString("GpuOcNvapiExperimentHint", resourceCulture);
            }
        }
        internal static string VramOffsetRisk {
            get {
                return ResourceManager.GetString("VramOffsetRisk", resourceCulture);
            }
        }
        internal static string ChargeTaskElevationNotice {
            get {
                return ResourceManager.GetString("ChargeTaskElevationNotice", resourceCulture);
            }
        }
        internal static string SettingsZoneBackup {
            get {
                return ResourceManager.GetString("SettingsZoneBackup", resourceCulture);
            }
        }
        internal static string SettingsBackupExportButton {
            get {
                return ResourceManager.GetString("SettingsBackupExportButton", resourceCulture);
            }
        }
        internal static string SettingsBackupImportButton {
            get {
                return ResourceManager.GetString("SettingsBackupImportButton", resourceCulture);
            }
        }
        internal static string SettingsBackupExportTip {
            get {
                return ResourceManager.GetString("SettingsBackupExportTip", resourceCulture);
            }
        }
        internal static string SettingsBackupImportTip {
            get {
                return ResourceManager.GetString("SettingsBackupImportTip", resourceCulture);
            }
        }
        internal static string SettingsBackupHint {
            get {
                return ResourceManager.GetString("SettingsBackupHint", resourceCulture);
            }
        }
        internal static string SettingsBackupExportDone {
            get {
                return ResourceManager.GetString("SettingsBackupExportDone", resourceCulture);
            }
        }
        internal static string SettingsBackupExportSkipped {
            get {
                return ResourceManager.GetString("SettingsBackupExportSkipped", resourceCulture);
            }
        }
        internal static string SettingsBackupExportFailed {
            get {
                return ResourceManager.GetString("SettingsBackupExportFailed", resourceCulture);
            }
        }
        internal static string SettingsBackupImportConfirm {
            get {
                return ResourceManager.GetString("SettingsBackupImportConfirm", resourceCulture);
            }
        }
        internal static string SettingsBackupImportDone {
            get {
                return ResourceManager.GetString("SettingsBackupImportDone", resourceCulture);
            }
        }
        internal static string SettingsBackupImportPartialFailed {
            get {
                return ResourceManager.GetString("SettingsBackupImportPartialFailed", resourceCulture);
            }
        }
        internal static string SettingsBackupImportInvalid {
            get {
                return ResourceManager.GetString("SettingsBackupImportInvalid", resourceCulture);
            }
        }
        internal static string SettingsBackupImportFailed {
            get {
                return ResourceManager.GetString("SettingsBackupImportFailed", resourceCulture);
            }
        }
        internal static string QuickSleepProtected {
            get {
                return ResourceManager.GetString("QuickSleepProtected", resourceCulture);
            }
        }
        internal static string QuickSleepVerifyFailed {
            get {
                return ResourceManager.GetString("QuickSleepVerifyFailed", resourceCulture);
            }
        }
        internal static string GcuWarmupRestartHint {
            get {
                return ResourceManager.GetString("GcuWarmupRestartHint", resourceCulture);
            }
        }
        internal static string GcuWarmupRestartHintTitle {
            get {
                return ResourceManager.GetString("GcuWarmupRestartHintTitle", resourceCulture);
            }
        }
        internal static string DuplicateInstanceTitle {
            get {
                return ResourceManager.GetString("DuplicateInstanceTitle", resourceCulture);
            }
        }
        internal static string DuplicateInstanceNotice {
            get {
                return ResourceManager.GetString("DuplicateInstanceNotice", resourceCulture);
            }
        }
        internal static string NetDesktopRuntimeNoticeTitle {
            get {
                return ResourceManager.GetString("NetDesktopRuntimeNoticeTitle", resourceCulture);
            }
        }
        internal static string NetDesktopRuntimeNotice {
            get {
                return ResourceManager.GetString("NetDesktopRuntimeNotice", resourceCulture);
            }
        }
        internal static string AboutLicensesTitle {
            get {
                return ResourceManager.GetString("AboutLicensesTitle", resourceCulture);
            }
        }
        internal static string AboutLicensesIntro {
            get {
                return ResourceManager.GetString("AboutLicensesIntro", resourceCulture);
            }
        }
        internal static string AboutLicensesCopyright {
            get {
                return ResourceManager.GetString("AboutLicensesCopyright", resourceCulture);
            }
        }
        internal static string AboutLicensesNoWarranty {
            get {
                return ResourceManager.GetString("AboutLicensesNoWarranty", resourceCulture);
            }
        }
        internal static string AboutLicensesDerivedHeading {
            get {
                return ResourceManager.GetString("AboutLicensesDerivedHeading", resourceCulture);
            }
        }
        internal static string AboutLicensesUseJiaolongControl {
            get {
                return ResourceManager.GetString("AboutLicensesUseJiaolongControl", resourceCulture);
            }
        }
        internal static string AboutLicensesUseDouzhanzhe {
            get {
                return ResourceManager.GetString("AboutLicensesUseDouzhanzhe", resourceCulture);
            }
        }
        internal static string AboutLicensesUseBatteryThreshold {
            get {
                return ResourceManager.GetString("AboutLicensesUseBatteryThreshold", resourceCulture);
            }
        }
        internal static string AboutThanksHeading {
            get {
                return ResourceManager.GetString("AboutThanksHeading", resourceCulture);
            }
        }
        internal static string AboutThanksBody {
            get {
                return ResourceManager.GetString("AboutThanksBody", resourceCulture);
            }
        }
        internal static string AboutLicensesOrigin {
            get {
                return ResourceManager.GetString("AboutLicensesOrigin", resourceCulture);
            }
        }
        internal static string AboutLicensesReferenceHeading {
            get {
                return ResourceManager.GetString("AboutLicensesReferenceHeading", resourceCulture);
            }
        }
        internal static string AboutLicensesShippedHeading {
            get {
                return ResourceManager.GetString("AboutLicensesShippedHeading", resourceCulture);
            }
        }
        internal static string AboutLicensesUseGHelper {
            get {
                return ResourceManager.GetString("AboutLicensesUseGHelper", resourceCulture);
            }
        }
        internal static string AboutLicensesUseGHelperSmu {
            get {
                return ResourceManager.GetString("AboutLicensesUseGHelperSmu", resourceCulture);
            }
        }
        internal static string AboutLicensesUseZenStatesCore {
            get {
                return ResourceManager.GetString("AboutLicensesUseZenStatesCore", resourceCulture);
            }
        }
        internal static string AboutLicensesUseSmudbg {
            get {
                return ResourceManager.GetString("AboutLicensesUseSmudbg", resourceCulture);
            }
        }
        internal static string AboutLicensesUseWelvolinChargeLimit {
            get {
                return ResourceManager.GetString("AboutLicensesUseWelvolinChargeLimit", resourceCulture);
            }
        }
        internal static string AboutLicensesUseNullSignal {
            get {
                return ResourceManager.GetString("AboutLicensesUseNullSignal", resourceCulture);
            }
        }
        internal static string AboutLicensesUseUsbmmidd {
            get {
                return ResourceManager.GetString("AboutLicensesUseUsbmmidd", resourceCulture);
            }
        }
        internal static string AboutLicensesUsePawnIOModules {
            get {
                return ResourceManager.GetString("AboutLicensesUsePawnIOModules", resourceCulture);
            }
        }
        internal static string AboutLicensesUsePawnIOIntelMsr {
            get {
                return ResourceManager.GetString("AboutLicensesUsePawnIOIntelMsr", resourceCulture);
            }
        }
        internal static string AboutLicensesUseRyzenSmu {
            get {
                return ResourceManager.GetString("AboutLicensesUseRyzenSmu", resourceCulture);
            }
        }
        internal static string AboutLicensesUseRyzenAdj {
            get {
                return ResourceManager.GetString("AboutLicensesUseRyzenAdj", resourceCulture);
            }
        }
        internal static string AboutLicensesUseUxtu {
            get {
                return ResourceManager.GetString("AboutLicensesUseUxtu", resourceCulture);
            }
        }
        internal static string AboutLicensesUseIntelUndervolt {
            get {
                return ResourceManager.GetString("AboutLicensesUseIntelUndervolt", resourceCulture);
            }
        }
        internal static string AboutLicensesUseWatercooler {
            get {
                return ResourceManager.GetString("AboutLicensesUseWatercooler", resourceCulture);
            }
        }
        internal static string AboutLicensesOpenFolder {
            get {
                return ResourceManager.GetString("AboutLicensesOpenFolder", resourceCulture);
            }
        }
        internal static string AboutLicensesFolderMissing {
            get {
                return ResourceManager.GetString("AboutLicensesFolderMissing", resourceCulture);
            }
        }
        internal static string AboutLicensesClose {
            get {
                return ResourceManager.GetString("AboutLicensesClose", resourceCulture);
            }
        }
        internal static string LegacyMifsConnected {
            get {
                return ResourceManager.GetString("LegacyMifsConnected", resourceCulture);
            }
        }
        internal static string LegacyMifsNotReady {
            get {
                return ResourceManager.GetString("LegacyMifsNotReady", resourceCulture);
            }
        }
        internal static string LegacyMifsDisconnected {
            get {
                return ResourceManager.GetString("LegacyMifsDisconnected", resourceCulture);
            }
        }
        internal static string LegacyMifsTip {
            get {
                return ResourceManager.GetString("LegacyMifsTip", resourceCulture);
            }
        }
    }
}
