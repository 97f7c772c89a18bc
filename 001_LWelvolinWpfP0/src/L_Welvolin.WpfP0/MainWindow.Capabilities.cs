/*
 * Decides which home-page cards, navigation entries and screen cards are visible, and resizes grid
 * columns so that hidden cards leave no empty space. It reads capabilities from _probe and
 * combines them with WpfBackend feature checks and settings from _owner. It changes nothing when
 * _probe or its Capabilities is null. The GPU decision sets the width of the performance card, and
 * the display decision sets where the battery card sits and whether NavScreen is shown.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using L_Welvolin.WpfP0.Services;
using CalleVel.Display;
using CalleVel.Hardware;
using Microsoft.Win32;

namespace L_Welvolin.WpfP0;

public partial class MainWindow
{
    private void ApplyHomeCapabilities()
    {
        if (_probe?.Capabilities is null) return;
        // Attach runs only when the backend holds a different Hw instance (compared by reference),
        // so repeated calls skip it. It must come before the WpfBackend reads below.
        if (_probe?.Hw is not null && !ReferenceEquals(WpfBackend.Hw, _probe.Hw))
            WpfBackend.Attach(_probe.Hw, _probe.Service);

        bool isNuc = WpfBackend.MachineIsIntelNuc;
        bool ecActive = WpfBackend.EcModeActive;
        bool customVisible = CalleVel.Hardware.FeatureVisibility.CustomMode(_probe?.Hw, WpfBackend.EcModeActive, WpfBackend.MachineGcuConnected);

        HomePerf自定义.Visibility = customVisible ? Visibility.Visible : Visibility.Collapsed;
        bool hideGpuRow = _probe?.Hw?.GpuRowHiddenByGcuReports == true;
        bool hotSwap = WpfBackend.FeatureOrHardware("GpuHotSwap", WpfBackend.CapabilityFlag("GpuHotSwap"));
        bool dgpuDirect = WpfBackend.FeatureOrHardware("GpuModeSwitch", WpfBackend.SupportsDgpuDirectIfKnown ?? false);
        // If the hardware's CanOfferGpuModeSwitch is null, the fallback passed in is true when any
        // of the DgpuDirect, IgpuOnly or hot-swap flags is set.
        bool modeSwitch = WpfBackend.FeatureOrHardware("GpuModeSwitch", _probe?.Hw?.CanOfferGpuModeSwitch ?? (WpfBackend.CapabilityFlag("DgpuDirect") || WpfBackend.CapabilityFlag("IgpuOnly") || hotSwap));
        // The GPU card needs all three of these: the machine is not a NUC, the GCU reports do not
        // hide the row, and at least one GPU option is available.
        bool gpuCardVisible = !isNuc && !hideGpuRow && (modeSwitch || dgpuDirect || hotSwap);
        HomeGpuCard.Visibility = gpuCardVisible ? Visibility.Visible : Visibility.Collapsed;
        HomeGpu独显.Visibility = dgpuDirect ? Visibility.Visible : Visibility.Collapsed;
        HomeGpu集显.Visibility = WpfBackend.FeatureOrHardware("IgpuOnly", WpfBackend.CanOfferIgpuOnlyIfKnown ?? WpfBackend.CapabilityFlag("IgpuOnly")) ? Visibility.Visible : Visibility.Collapsed;
        HomeGpuOcToggle.Visibility = (_owner?.WideGpuOverclockVisible ?? false) ? Visibility.Visible : Visibility.Collapsed;
        // When the GPU card is hidden, its star column and the 12-unit gap both drop to zero
        // width. The performance card then spans columns 0 to 2 and fills the row.
        HomeGpuColumn.Width = gpuCardVisible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        HomeMidColumn.Width = gpuCardVisible ? new GridLength(12) : new GridLength(0);
        Grid.SetColumn(HomePerfCard, 0);
        Grid.SetColumnSpan(HomePerfCard, gpuCardVisible ? 1 : 3);

        {
            // ICC calibration counts as possible if a factory ICC file exists or at least one
            // custom ICC file is listed.
            bool iccCanShow = IccHelper.HasFactoryIccFile() || IccHelper.ListCustomIccFiles().Count > 0;
            bool canCalibrate2 = WpfBackend.SupportsFeature("ColorCalibration", (_owner?.SupportsOemCalibration ?? false) || iccCanShow);
            var platformFacts = DisplayPlatformFacts.Read();
            bool canRefresh = platformFacts.WindowsRefreshAvailable || platformFacts.WmiBrightnessAvailable;
            bool canRefresh2 = WpfBackend.SupportsFeature("RefreshRate", canRefresh || _probe?.Hw?.SupportsDisplayRefresh == true);
            // The display card and NavScreen appear if any one of these is available: refresh
            // rate, calibration, LCD overdrive or Mini-LED.
            bool hasExpert = canRefresh2 || canCalibrate2 || (_owner?.SupportsLcdOverdrive ?? false) || (_owner?.SupportsMiniled ?? false);
            HomeDisplayCard.Visibility = hasExpert ? Visibility.Visible : Visibility.Collapsed;
            HomeDisplayColumn.Width = hasExpert ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            HomeDisplayGap.Width    = hasExpert ? new GridLength(10) : new GridLength(0);
            // With the display card shown, the battery card takes column 2 next to it. Otherwise
            // it starts at column 0 and spans all three columns.
            Grid.SetColumn(BatteryCardHost, hasExpert ? 2 : 0);
            Grid.SetColumnSpan(BatteryCardHost, hasExpert ? 1 : 3);

            // Lighting appears if the KeyboardLight state equals 1, a lightbar or logo light is
            // supported, or, only while EC mode is active, an EC keyboard or an ITE lightbar, USB
            // logo or hinge light is present.
            bool showLighting = WpfBackend.FeatureState("KeyboardLight") == 1 ||
                WpfBackend.SupportsFeature("Lightbar", _probe?.Hw?.SupportsLightbar == true) ||
                WpfBackend.SupportsFeature("LogoLight", _probe?.Hw?.SupportsLogoLight == true) ||
                (ecActive && (WpfBackend.EcKeyboardActiveNow || WpfBackend.IteHasLightbar || WpfBackend.IteHasUsbLogo || WpfBackend.IteHasHinge));
            NavLighting.Visibility  = showLighting ? Visibility.Visible : Visibility.Collapsed;
            NavCustom.Visibility    = customVisible ? Visibility.Visible : Visibility.Collapsed;
            NavScreen.Visibility    = hasExpert ? Visibility.Visible : Visibility.Collapsed;
            // These screen cards may be null here, so each one is checked before it is used.
            if (ScreenCalibrationCard is not null) ScreenCalibrationCard.Visibility = canCalibrate2 ? Visibility.Visible : Visibility.Collapsed;
            if (ScreenEffectCard is not null) ScreenEffectCard.Visibility = (_owner?.WideDisplayEffectSupported ?? false) ? Visibility.Visible : Visibility.Collapsed;
            if (ScreenCalibrationCard is not null && ScreenEffectCard is not null && !hasExpert &&
                ScreenCalibrationCard.Visibility != Visibility.Visible &&
                ScreenEffectCard.Visibility != Visibility.Visible)
                NavScreen.Visibility = Visibility.Collapsed;
        }
    }
}
