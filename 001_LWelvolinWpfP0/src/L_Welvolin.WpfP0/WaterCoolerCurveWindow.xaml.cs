/*
 * Dialog that edits the water-cooler fan curve and pump thresholds and sends them through an
 * optional routing service. The canvas starts from the saved curve, and preset or restore buttons
 * only replace what the canvas shows. Apply reads a snapshot of the canvas points and the rounded
 * slider values and awaits SetCurveAsync. When no routing service is given, the dialog can still
 * edit the curve but cannot apply it.
 */
using System;
using System.Linq;
using System.Windows;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

public partial class WaterCoolerCurveWindow : Window
{
    /// <summary>
    /// Null when the cooler is not reachable; each action checks it before use.
    /// </summary>
    private readonly WaterCoolerRoutingService? _routing;

    internal WaterCoolerCurveWindow(WaterCoolerRoutingService? routing)
    {
        InitializeComponent();
        _routing = routing;
        CurveCanvas.Load(WaterCoolerCurve.Load());
        PumpStartSlider.Value = WaterCoolerCurve.PumpStartTemp;
        PumpTurboSlider.Value = WaterCoolerCurve.PumpTurboTemp;
        PumpStartValue.Text = WaterCoolerCurve.PumpStartTemp + "°C";
        PumpTurboValue.Text = WaterCoolerCurve.PumpTurboTemp + "°C";
        // Status shows the bound device name, if any, and whether curve control or a fixed fan
        // level is active.
        StatusText.Text = routing == null
            ? "水冷未连接或不是 BLE 直连；曲线不可下发"
            : (routing.IsBoundDevice
                  ? "已绑定：" + routing.BoundDeviceName + " · "
                  : "")
              + (routing.CurveEnabled ? "曲线控制中" : "固定风扇档位");
    }

    /// <summary>
    /// Presets change only the canvas; nothing reaches the device until Apply.
    /// </summary>
    private void SetPreset(string name)
    {
        var points = WaterCoolerCurve.Preset(name);
        CurveCanvas.Load(points);
        StatusText.Text = "已载入模板，点“应用”后生效";
    }

    private void PresetStandard_Click(object sender, RoutedEventArgs e)
        => SetPreset("standard");

    private void PresetQuiet_Click(object sender, RoutedEventArgs e)
        => SetPreset("quiet");

    private void PresetAggressive_Click(object sender, RoutedEventArgs e)
        => SetPreset("aggressive");

    private void PresetLinear_Click(object sender, RoutedEventArgs e)
        => SetPreset("linear");

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        CurveCanvas.Load(WaterCoolerCurve.DefaultPoints);
        StatusText.Text = "已恢复默认曲线，点“应用”后生效";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Points returns copies, so later drags do not change the data being sent.
        var points = CurveCanvas.Points;
        try
        {
            if (_routing == null)
            {
                StatusText.Text = "水冷未连接或不是 BLE 直连";
                return;
            }
            // Slider values are doubles, so they are rounded to whole degrees before sending.
            bool ok = await _routing.SetCurveAsync(
                points,
                (int)Math.Round(PumpStartSlider.Value),
                (int)Math.Round(PumpTurboSlider.Value));
            StatusText.Text = ok
                ? "已应用（未验证）：曲线控制中"
                : "应用失败：当前水冷不是 BLE 直连或未连接";
        }
        catch (Exception ex)
        {
            // In an async void handler an unhandled exception cannot reach the caller, so failures
            // are shown in the status text instead.
            StatusText.Text = "应用失败：" + ex.Message;
        }
    }

    private void PumpStart_ValueChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns while the other named controls are still null, as they can be when the event
        // fires during InitializeComponent.
        if (PumpStartValue == null || PumpTurboSlider == null) return;
        int start = (int)Math.Round(e.NewValue);
        PumpStartValue.Text = start + "°C";
        // Keeps turbo at least 5 °C above start by raising the turbo slider; that nested turbo
        // event then finds the gap met and leaves start alone.
        int minTurbo = start + 5;
        if ((int)Math.Round(PumpTurboSlider.Value) < minTurbo)
            PumpTurboSlider.Value = minTurbo;
    }

    private void PumpTurbo_ValueChanged(object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        if (PumpTurboValue == null || PumpStartSlider == null) return;
        int turbo = (int)Math.Round(e.NewValue);
        PumpTurboValue.Text = turbo + "°C";
        // Lowers start when turbo comes within 5 °C of it, but not below 30.
        int maxStart = turbo - 5;
        if ((int)Math.Round(PumpStartSlider.Value) > maxStart)
            PumpStartSlider.Value = Math.Max(30, maxStart);
    }

    private void Unbind_Click(object sender, RoutedEventArgs e)
    {
        _routing?.UnbindDevice();
        StatusText.Text = "已解除绑定；重新连接后才会重新选择水冷";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
        => Close();
}
