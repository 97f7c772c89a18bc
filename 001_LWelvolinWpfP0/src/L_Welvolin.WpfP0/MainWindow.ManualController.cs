/*
 * Builds the liquid-cooling card in code and inserts it into the home page's "HomeStack" grid,
 * then wires each control to async methods on _owner. BuildLiquidCard runs once per window: it
 * stores the card and its interactive controls in fields so that RefreshLiquidCooling and the
 * handlers can update them later. Pump and fan combos, pairing, status, lighting and curve actions
 * each call an _owner method and then report the outcome in StatusText or the card's own status
 * text. The pump temperature sliders keep at least five degrees between them through their paired
 * ValueChanged handlers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

public partial class MainWindow
{
    /// <summary>
    /// Builds the card and adds it to the home layout; returns without changes if _owner or
    /// HomePage is missing, if the layout is not as expected, or if _liquidCard is already set, so
    /// repeated calls are harmless.
    /// </summary>
    private void BuildLiquidCard()
    {
        if (_owner == null || HomePage == null || _liquidCard != null) return;
        if (HomePage.Content is not Grid root) return;
        var rootLayout = root.Children.OfType<Grid>().FirstOrDefault(child => child.Name == "HomeStack");
        if (rootLayout == null) return;
        // Adds at most one auto-height row; with three existing rows this creates the fourth row
        // (index 3) that the card is placed in below.
        if (rootLayout.RowDefinitions.Count < 4)
            rootLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = _owner.WideLiquidVisible ? Visibility.Visible : Visibility.Collapsed,
        };
        Grid.SetRow(card, 3);
        var stack = new StackPanel();

        // Four header columns: title in 0, a star column that pushes the buttons right, the pair
        // button in 2 and the status button in 3.
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new Viewbox { Width = 18, Height = 18, Margin = new Thickness(0, 0, 8, 0) };
        icon.Child = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M8,1 C8,1 3,7 3,10.5 A5,5 0 0 0 13,10.5 C13,7 8,1 8,1 Z"),
            Fill = (System.Windows.Media.Brush)FindResource("MutedBrush"),
            Stretch = System.Windows.Media.Stretch.Uniform,
        };
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(icon);
        title.Children.Add(new TextBlock
        {
            Text = WpfStrings.LiquidSystem,
            Style = (Style)FindResource("CardTitle"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        _liquidStatusButton = new Button
        {
            Content = WpfStrings.NotConnected,
            Style = (Style)FindResource("FlatButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        // After the owner action finishes, the label is taken from WideLiquidConnected rather than
        // from the returned flag, and the field is checked again because it is read after the
        // await.
        _liquidStatusButton.Click += async (_, _) =>
        {
            var ok = await _owner.WideLiquidStatusActionAsync();
            if (_liquidStatusButton != null)
            {
                _liquidStatusButton.Content = _owner.WideLiquidConnected ? WpfStrings.LiquidConnected : WpfStrings.LiquidDisconnected;
            }
            StatusText.Text = ok
                ? WpfStrings.L("水冷状态已更新", "Liquid cooling status updated")
                : WpfStrings.L("刷新水冷状态失败", "Failed to refresh liquid cooling status");
        };

        var pairButton = new Button
        {
            Content = "配对",
            Style = (Style)FindResource("FlatButton"),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        };
        pairButton.Click += (_, _) => _owner?.WideOpenLiquidPairing();
        Grid.SetColumn(pairButton, 2);
        header.Children.Add(pairButton);

        Grid.SetColumn(_liquidStatusButton, 3);
        header.Children.Add(_liquidStatusButton);
        stack.Children.Add(header);

        var controls = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var pumpLabel = new TextBlock
        {
            Text = WpfStrings.Pump,
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        controls.Children.Add(pumpLabel);
        // Each item's Tag carries the value for the owner: "-1" for the auto option and "0" to "2"
        // as an index for the fixed pump levels.
        _liquidPumpCombo = CreateLiquidCombo((WpfStrings.AutoOption, "-1"), ("45%", "0"), ("60%", "1"), ("90%", "2"));
        // Passes true so SetLiquidComboAsync can tell a pump change apart from a fan change, which
        // passes false.
        _liquidPumpCombo.SelectionChanged += async (_, _) => await SetLiquidComboAsync(true);
        Grid.SetColumn(_liquidPumpCombo, 1);
        controls.Children.Add(_liquidPumpCombo);

        var fanLabel = new TextBlock
        {
            Text = WpfStrings.Fan,
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 8, 0),
        };
        Grid.SetColumn(fanLabel, 2);
        controls.Children.Add(fanLabel);
        // The fan combo has the auto option "-1", indexes "0" to "3", and a "curve" tag for the
        // custom curve entry.
        _liquidFanCombo = CreateLiquidCombo((WpfStrings.AutoOption, "-1"), ("40%", "0"), ("50%", "1"), ("60%", "2"), ("90%", "3"), ("自定义曲线", "curve"));
        _liquidFanCombo.SelectionChanged += async (_, _) => await SetLiquidComboAsync(false);
        Grid.SetColumn(_liquidFanCombo, 3);
        controls.Children.Add(_liquidFanCombo);
        stack.Children.Add(controls);

        // Collapsed at first; its Tag is set below to the action row so both can be reached
        // through this field.
        _liquidCurveCanvas = new WaterCoolerCurveCanvas
        {
            Height = 190,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(_liquidCurveCanvas);

        // Six columns for two label, slider and value groups; the star columns let both sliders
        // share the free width.
        var pumpTempGrid = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        pumpTempGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pumpTempGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pumpTempGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pumpTempGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pumpTempGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pumpTempGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var startLabel = new TextBlock
        {
            Text = "启泵",
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        pumpTempGrid.Children.Add(startLabel);
        // Snaps to whole degrees within 30 to 90. Because the turbo slider's range is 35 to 100,
        // any start value still leaves room for the five-degree gap.
        _liquidPumpStartSlider = new Slider
        {
            Style = (Style)FindResource("RoundSlider"),
            Minimum = 30,
            Maximum = 90,
            Value = 55,
            IsSnapToTickEnabled = true,
            TickFrequency = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_liquidPumpStartSlider, 1);
        pumpTempGrid.Children.Add(_liquidPumpStartSlider);
        // Set by hand because Value was set before the ValueChanged handler was attached, so the
        // handler has not run yet.
        _liquidPumpStartValue = new TextBlock
        {
            Text = "55°C",
            Width = 46,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        Grid.SetColumn(_liquidPumpStartValue, 2);
        pumpTempGrid.Children.Add(_liquidPumpStartValue);

        var turboLabel = new TextBlock
        {
            Text = "狂暴",
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 8, 0)
        };
        Grid.SetColumn(turboLabel, 3);
        pumpTempGrid.Children.Add(turboLabel);
        _liquidPumpTurboSlider = new Slider
        {
            Style = (Style)FindResource("RoundSlider"),
            Minimum = 35,
            Maximum = 100,
            Value = 90,
            IsSnapToTickEnabled = true,
            TickFrequency = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_liquidPumpTurboSlider, 4);
        pumpTempGrid.Children.Add(_liquidPumpTurboSlider);
        _liquidPumpTurboValue = new TextBlock
        {
            Text = "90°C",
            Width = 46,
            Margin = new Thickness(14, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        Grid.SetColumn(_liquidPumpTurboValue, 5);
        pumpTempGrid.Children.Add(_liquidPumpTurboValue);

        // Pushes the turbo slider up to keep it at least five degrees above start. Example: with
        // turbo at 90, dragging start to 88 sets turbo to 93. The turbo handler then sees 88 > 93
        // - 5 is false, so the two handlers do not loop.
        _liquidPumpStartSlider.ValueChanged += (_, _) =>
        {
            if (_liquidPumpStartValue != null)
                _liquidPumpStartValue.Text = $"{(int)Math.Round(_liquidPumpStartSlider.Value)}°C";
            if (_liquidPumpTurboSlider != null && _liquidPumpTurboSlider.Value < _liquidPumpStartSlider.Value + 5)
                _liquidPumpTurboSlider.Value = _liquidPumpStartSlider.Value + 5;
        };
        // Pushes start down to keep it at least five below turbo, clamped to start's minimum of
        // 30. Example: with start at 55, dropping turbo to 40 sets start to 35; with turbo at 35,
        // start becomes 30.
        _liquidPumpTurboSlider.ValueChanged += (_, _) =>
        {
            if (_liquidPumpTurboValue != null)
                _liquidPumpTurboValue.Text = $"{(int)Math.Round(_liquidPumpTurboSlider.Value)}°C";
            if (_liquidPumpStartSlider != null && _liquidPumpStartSlider.Value > _liquidPumpTurboSlider.Value - 5)
                _liquidPumpStartSlider.Value = Math.Max(30, _liquidPumpTurboSlider.Value - 5);
        };
        stack.Children.Add(pumpTempGrid);

        var actions = new Grid { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _liquidCurveApplyButton = new Button
        {
            Content = "应用曲线",
            Style = (Style)FindResource("FlatButton"),
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 0, 8, 0)
        };
        _liquidCurveApplyButton.Click += async (_, _) => await ApplyWideLiquidCurveAsync();
        Grid.SetColumn(_liquidCurveApplyButton, 1);
        actions.Children.Add(_liquidCurveApplyButton);

        var resetButton = new Button
        {
            Content = "恢复默认",
            Style = (Style)FindResource("FlatButton"),
            Padding = new Thickness(12, 4, 12, 4)
        };
        // Restores the default curve points and slider values. Setting start before turbo lets the
        // handlers fix any gap in between. For example, from 35 and 40, start 55 first lifts turbo
        // to 60, then turbo is set to 90.
        resetButton.Click += (_, _) =>
        {
            _liquidCurveCanvas?.Load(Services.WaterCoolerCurve.DefaultPoints);
            if (_liquidPumpStartSlider != null)
                _liquidPumpStartSlider.Value = 55;
            if (_liquidPumpTurboSlider != null)
                _liquidPumpTurboSlider.Value = 90;
        };
        Grid.SetColumn(resetButton, 2);
        actions.Children.Add(resetButton);
        stack.Children.Add(actions);
        // Tag links each collapsed row to a control that has a field: the action row to the curve
        // canvas, the slider row to the start slider.
        _liquidCurveCanvas.Tag = actions;
        _liquidPumpStartSlider.Tag = pumpTempGrid;

        var lightRow = new Grid { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
        lightRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        lightRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lightRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        lightRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lightRow.Children.Add(new TextBlock
        {
            Text = WpfStrings.L("灯光", "Lighting"),
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });
        // This method adds no items to the lighting combo; SetLiquidLightComboAsync skips any
        // selection whose Tag is empty or not a string.
        _liquidLightCombo = new ComboBox
        {
            Style = (Style)FindResource("RoundCombo"),
            Margin = new Thickness(0, 0, 12, 0),
        };
        _liquidLightCombo.SelectionChanged += async (_, _) => await SetLiquidLightComboAsync();
        Grid.SetColumn(_liquidLightCombo, 1);
        lightRow.Children.Add(_liquidLightCombo);
        _liquidLightColorButton = new Button
        {
            Content = WpfStrings.L("颜色", "Color"),
            Style = TryFindResource("MiniButton") as Style ?? (Style)FindResource("FlatButton"),
            MinWidth = 52,
            Margin = new Thickness(0, 0, 8, 0),
        };
        _liquidLightColorButton.Click += async (_, _) => await PickLiquidLightColorAsync();
        Grid.SetColumn(_liquidLightColorButton, 2);
        lightRow.Children.Add(_liquidLightColorButton);
        _liquidLightStatus = new TextBlock
        {
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(_liquidLightStatus, 3);
        lightRow.Children.Add(_liquidLightStatus);
        stack.Children.Add(lightRow);
        // Kept in a field because the lighting row starts collapsed and has to be shown from
        // elsewhere.
        _liquidLightRow = lightRow;

        card.Child = stack;
        rootLayout.Children.Add(card);
        // Set last, so the early-return guard treats the card as built only after it has been
        // attached to the layout.
        _liquidCard = card;
        // Fills the new controls from current owner state right after the build.
        RefreshLiquidCooling();
    }

    /// <summary>
    /// Static, so it reads the "RoundCombo" style from Application.Current instead of the window.
    /// Each (Text, Tag) pair becomes one ComboBoxItem. No item is selected, so SelectedIndex stays
    /// -1 until something selects one.
    /// </summary>
    private static ComboBox CreateLiquidCombo(params (string Text, string Tag)[] items)
    {
        var combo = new ComboBox
        {
            Style = (Style)Application.Current.FindResource("RoundCombo"),
            Width = 110
        };
        foreach (var (text, tag) in items)
        {
            combo.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        }
        return combo;
    }

    /// <summary>
    /// Sends the selected lighting profile with the owner's current color, then shows the result in
    /// both the row's status text and StatusText.
    /// </summary>
    private async Task SetLiquidLightComboAsync()
    {
        // While _liquidLightSyncing is set, selection changes send nothing to the owner.
        if (_liquidLightSyncing || _owner == null) return;
        if (_liquidLightCombo?.SelectedItem is not ComboBoxItem item) return;
        // A Tag that is not a string counts as empty and is ignored, the same as a blank tag.
        var tag = item.Tag as string ?? "";
        if (tag.Length == 0) return;
        var ok = await _owner.WideApplyLiquidLightAsync(tag, _owner.WideLiquidLightColor);
        if (_liquidLightStatus != null)
        {
            _liquidLightStatus.Text = ok
                ? WpfStrings.L("灯光已下发", "Lighting sent")
                : WpfStrings.L("灯光下发失败", "Failed to send lighting");
        }
        StatusText.Text = ok
            ? WpfStrings.L("水冷灯光已下发", "Liquid cooling lighting sent")
            : WpfStrings.L("水冷灯光下发失败", "Failed to send liquid cooling lighting");
    }

    /// <summary>
    /// Opens a modal color picker; if it is cancelled or gives no color, nothing is saved or sent.
    /// </summary>
    private async Task PickLiquidLightColorAsync()
    {
        if (_owner == null) return;
        var dialog = new ColorPickerWindow(_owner.WideLiquidLightColor);
        if (dialog.ShowDialog() != true || dialog.Result is not System.Drawing.Color color) return;
        // The color is saved before it is sent, so it is kept even if sending fails.
        Services.LiquidCoolingLightService.SaveColor(color);
        var profile = _owner.WideLiquidLightProfile;
        // A profile that LiquidCoolingLightService does not count as custom is replaced by
        // "custom_static" for this send, so the picked color goes out with a custom profile.
        if (!Services.LiquidCoolingLightService.IsCustom(profile)) profile = "custom_static";
        var ok = await _owner.WideApplyLiquidLightAsync(profile, color);
        if (_liquidLightStatus != null)
        {
            _liquidLightStatus.Text = ok
                ? WpfStrings.L("颜色已下发", "Color sent")
                : WpfStrings.L("颜色下发失败", "Failed to send color");
        }
        StatusText.Text = ok
            ? WpfStrings.L("水冷颜色已下发", "Liquid cooling color sent")
            : WpfStrings.L("水冷颜色下发失败", "Failed to send liquid cooling color");
        // The button shows the chosen color whether or not the send succeeded; the System.Drawing
        // color is copied channel by channel into a WPF color.
        if (_liquidLightColorButton != null)
        {
            _liquidLightColorButton.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
        }
    }

    /// <summary>
    /// Lets the owner refresh this window's home extras first and then the custom mode editor.
    /// </summary>
    internal void RefreshFromOwner()
    {
        RefreshHomeExtras();
        RefreshCustomModeEditor();
    }
}
