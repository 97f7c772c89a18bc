/*
 * Keeps the wide-screen liquid-cooling card in step with the owner window's state and sends curve
 * changes back to it. RefreshLiquidCooling reads visibility, support, pump and fan levels, curve
 * points, pump thresholds and light options from the owner. It pushes these into the card's
 * controls, raising _liquidSyncing or _liquidLightSyncing while it changes selections.
 * ApplyWideLiquidCurveAsync sends the canvas points and slider thresholds back through the owner.
 * SelectLiquidCombo maps a numeric level onto a combo item by its string tag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace L_Welvolin.WpfP0;

/// <summary>
/// WpfP0 风扇页：宽屏水冷卡（泵/风扇档位、曲线画布、水冷灯效）。
/// </summary>
public partial class MainWindow
{
    internal void RefreshLiquidCooling()
    {
        // Nothing is refreshed before the card exists or when there is no owner, and a hidden card
        // skips every later step.
        if (_liquidCard == null || _owner is null) return;
        bool wideVisible = _owner.WideLiquidVisible;
        _liquidCard.Visibility = wideVisible ? Visibility.Visible : Visibility.Collapsed;
        if (!wideVisible) return;
        bool supported = _owner.WideLiquidSupported;

        // When the cooler is supported, the status shows connected or disconnected; otherwise it
        // shows the owner's own status text.
        if (_liquidStatusButton != null)
            _liquidStatusButton.Content = supported
                ? (_owner.WideLiquidConnected ? WpfP0.Resources.WpfStrings.LiquidConnected : WpfP0.Resources.WpfStrings.LiquidDisconnected)
                : _owner.WideLiquidStatus;
        if (_liquidPumpCombo != null) _liquidPumpCombo.IsEnabled = supported;
        if (_liquidFanCombo != null) _liquidFanCombo.IsEnabled = supported;

        // Selections are set with the flag raised so code that checks it can tell these
        // programmatic changes from user choices.
        _liquidSyncing = true;
        SelectLiquidCombo(_liquidPumpCombo, _owner.WideLiquidPump);
        SelectLiquidCombo(_liquidFanCombo, _owner.WideLiquidFan);
        _liquidSyncing = false;

        if (_liquidCurveCanvas != null)
        {
            bool curveSupported = _owner.WideLiquidCurveSupported;
            // The curve controls stay visible regardless of support; only the apply button and the
            // threshold sliders are disabled when the curve is unsupported.
            _liquidCurveCanvas.Visibility = Visibility.Visible;
            _liquidCurveCanvas.Load(_owner.WideLiquidCurvePoints);
            if (_liquidCurveCanvas.Tag is Grid lCurveGrid) lCurveGrid.Visibility = Visibility.Visible;
            if (_liquidCurveApplyButton != null) _liquidCurveApplyButton.IsEnabled = curveSupported;
            if (_liquidPumpStartSlider != null)
                if (_liquidPumpStartSlider.Tag is Grid startGrid)
                {
                    startGrid.Visibility = Visibility.Visible;
                    _liquidPumpStartSlider.IsEnabled = curveSupported;
                }
            if (_liquidPumpTurboSlider != null) _liquidPumpTurboSlider.IsEnabled = curveSupported;
            // Slider values are reloaded from the shared WaterCoolerCurve thresholds on every
            // refresh.
            if (_liquidPumpStartSlider != null) _liquidPumpStartSlider.Value = Services.WaterCoolerCurve.PumpStartTemp;
            if (_liquidPumpTurboSlider != null) _liquidPumpTurboSlider.Value = Services.WaterCoolerCurve.PumpTurboTemp;
        }

        bool lightSupported = _owner.WideLiquidLightSupported;
        if (_liquidLightRow != null) _liquidLightRow.Visibility = Visibility.Visible;              // 永远显示：用户可见性与能力解耦
        // Without light support the combo holds a single disabled placeholder with an empty tag,
        // and the color button is disabled. The finally block clears the sync flag even if this
        // throws.
        if (!lightSupported)
        {
            _liquidLightSyncing = true;
            try
            {
                if (_liquidLightCombo != null)
                {
                    _liquidLightCombo.Items.Clear();
                    _liquidLightCombo.Items.Add(new ComboBoxItem { Content = "未连接/不支持", Tag = "" });
                    _liquidLightCombo.SelectedIndex = 0;
                    _liquidLightCombo.IsEnabled = false;
                }
                if (_liquidLightColorButton != null) _liquidLightColorButton.IsEnabled = false;
                if (_liquidLightStatus != null) _liquidLightStatus.Text = "水冷未连接";
            }
            finally { _liquidLightSyncing = false; }
        }
        if (lightSupported)
        {
            var options = _owner.WideLiquidLightOptions;
            string current = _owner.WideLiquidLightProfile;
            int selected = 0;
            _liquidLightSyncing = true;
            try
            {
                if (_liquidLightCombo != null)
                {
                    _liquidLightCombo.Items.Clear();
                    // The selected index is that of the last option whose profile exactly equals
                    // the saved one; with no match it stays at 0.
                    for (int i = 0; i < options.Count; i++)
                    {
                        Services.LiquidLightOption opt = options[i];
                        _liquidLightCombo.Items.Add(new ComboBoxItem { Content = opt.Label, Tag = opt.Profile });
                        if (string.Equals(opt.Profile, current, StringComparison.Ordinal)) selected = i;
                    }
                    _liquidLightCombo.SelectedIndex = selected;
                    _liquidLightCombo.IsEnabled = true;
                }
                if (_liquidLightColorButton != null)
                {
                    var bg = _owner.WideLiquidLightColor;
                    // The owner's color is rebuilt as a WPF color channel by channel, alpha
                    // included.
                    _liquidLightColorButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(bg.A, bg.R, bg.G, bg.B));
                    _liquidLightColorButton.IsEnabled = true;
                }
                if (_liquidLightStatus != null)
                    _liquidLightStatus.Text = string.IsNullOrWhiteSpace(current) ? "" : WpfP0.Resources.WpfStrings.L("已保存：", "Saved: ") + current;
            }
            finally { _liquidLightSyncing = false; }
        }
    }

    private async Task ApplyWideLiquidCurveAsync()
    {
        if (_owner is null || _liquidCurveCanvas == null) return;
        // Slider values are rounded to whole degrees, so 62.6 becomes 63. A missing slider falls
        // back to 55 for start and 90 for turbo.
        int start = (int)Math.Round(_liquidPumpStartSlider?.Value ?? 55);
        int turbo = (int)Math.Round(_liquidPumpTurboSlider?.Value ?? 90);
        bool ok = await _owner.WideSetLiquidCurveAsync(_liquidCurveCanvas.Points, start, turbo);
        // The success text notes that the result was not verified, and the failure text points to
        // the BLE cooler connection.
        StatusText.Text = ok ? "水冷曲线已应用（未验证）" : "水冷曲线应用失败：请确认 BLE 水冷已连接";
    }

    /// <summary>
    /// Selects the first item whose string tag parses to the given value, for example tag "2" for
    /// value 2, and skips items with non-numeric or non-string tags. With no match it falls back to
    /// the first item, and an empty combo is left unchanged.
    /// </summary>
    private static void SelectLiquidCombo(ComboBox? combo, int value)
    {
        if (combo == null) return;
        for (int i = 0; i < combo.Items.Count; i++)
            if (combo.Items[i] is ComboBoxItem item && int.TryParse(item.Tag as string, out int tag) && tag == value)
            { combo.SelectedIndex = i; return; }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }
}
