/*
 * Builds a CPU tuning window from whatever `CpuTuningService.Probe()` reports. Each reported
 * option gets a slider row. An FMax input row appears when FMax can be read. A per-core Curve
 * Optimizer grid of text boxes stays in two-way sync with the all-core "amd-co" slider. Every
 * write goes through the service on a background task, and the result's Detail text lands in
 * StatusText. `LoadProbe` tears down and rebuilds all generated controls and their tracking
 * fields, which is why reset and snapshot loading call it again afterwards. The snapshot buttons
 * save the current inputs, or replay saved per-core and FMax values to hardware.
 */
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace L_Welvolin.WpfP0;

public partial class CpuTuningWindow : Window
{
    /// <summary>
    /// One entry per slider row made by AddOptionRow, pairing the option with its slider and value
    /// label; LoadProbe empties it before rebuilding.
    /// </summary>
    private readonly List<(CpuTuningOption Option, Slider Slider, TextBlock ValueText)> _rows = [];
    /// <summary>
    /// Per-core CO boxes in the order AddPerCoreSection creates them; apply and snapshot save read
    /// their Text in this list order, so it must be cleared on every rebuild.
    /// </summary>
    private readonly List<TextBox> _perCoreInputs = [];
    /// <summary>
    /// The FMax input box, or null when no FMax row was drawn; SaveSnapshot_Click checks it before
    /// saving.
    /// </summary>
    private TextBox? _fmaxBox;
    /// <summary>
    /// Slider of the option row whose Id is "amd-co"; the per-core boxes and this slider drive each
    /// other.
    /// </summary>
    private Slider? _allCoreCoSlider;
    /// <summary>
    /// Reentrancy guard for the two-way sync: while one side writes the other, the resulting change
    /// event sees this flag and returns instead of writing back.
    /// </summary>
    private bool _syncingPerCore;

    public CpuTuningWindow()
    {
        InitializeComponent();
        // 恢复上次的「开机/唤醒后重新应用」开关（方案探索 #D）
        AutoApplyCheck.IsChecked = CpuTuningService.PerCoreAutoApplyEnabled;
        // On a CPU that PawnIO.CpuInfo does not report as AMD, the auto-apply switch, both
        // snapshot buttons and reset are collapsed.
        if (!PawnIO.CpuInfo.IsAMD)
        {
            AutoApplyCheck.Visibility = Visibility.Collapsed;
            SaveSnapshotButton.Visibility = Visibility.Collapsed;
            LoadSnapshotButton.Visibility = Visibility.Collapsed;
            ResetButton.Visibility = Visibility.Collapsed;
        }
        // Runs after InitializeComponent because it fills the named panels and text blocks from
        // the XAML.
        LoadProbe();
    }

    /// <summary>
    /// Falls back to the key itself when the resource is missing or the lookup throws, so a row
    /// still gets a visible label.
    /// </summary>
    private static string Localized(string key)
    {
        try { return CalleVel.Properties.Strings.ResourceManager.GetString(key) ?? key; }
        catch { return key; }
    }

    /// <summary>状态 key 的缩写，详细原因挂到控件 ToolTip。</summary>
    private static string ShortStatus(string key) => key switch
    {
        "CpuTuneSmuReady" => "可调",
        "CpuTuneSmuPartial" => "部分选项受硬件限制",
        "CpuTuneUnsupported" => "本机暂不支持",
        "CpuTuneDriverMissing" => "缺少 PawnIO 驱动",
        "CpuTuneDisabled" => "Intel 调节已屏蔽（XTU 独占 MSR）",
        _ => "检测完成"
    };

    /// <summary>
    /// Rebuilds every generated control from a fresh probe; any exception from probing or building
    /// ends up as a message in StatusText.
    /// </summary>
    private void LoadProbe()
    {
        try
        {
            var probe = CpuTuningService.Probe();
            // 状态缩写进文字，能力状态 key 加 ToolTip 保留诊断信息
            CpuText.Text = $"{probe.Cpu} · {ShortStatus(probe.StatusKey)}";
            CpuText.ToolTip = string.IsNullOrWhiteSpace(probe.Detail) ? null : probe.Detail;
            StatusText.Text = "";
            // Clearing panel and tracking lists first keeps a second call from duplicating rows or
            // leaving stale boxes in _perCoreInputs.
            OptionsPanel.Children.Clear();
            _rows.Clear();
            _perCoreInputs.Clear();
            _fmaxBox = null;

            // With no options, only a placeholder is shown; the FMax row and per-core section are
            // skipped too.
            if (probe.Options.Count == 0)
            {
                OptionsPanel.Children.Add(new TextBlock
                {
                    Text = WpfStrings.CpuTuningWindow_xaml_Text,
                    Style = (Style)FindResource("MutedText")
                });
                return;
            }

            foreach (var option in probe.Options)
            {
                // AMD Curve Optimizer 由下方统一的 8 核心列表呈现（含回读 + 编辑 + 应用），
                // 单核行没有 _perCoreInputs 实例，再画一遍只会是只读的重复信息
                if (string.Equals(option.Id, "amd-clock", StringComparison.OrdinalIgnoreCase))
                    continue;
                AddOptionRow(option);
            }

            // The FMax row is drawn only for the Readback, ReadOnly and Writable capabilities; a
            // null FMax or any other capability draws nothing.
            if (probe.FMax is { } fmax && fmax.Capability is PawnIO.FMaxCapability.Readback or
                PawnIO.FMaxCapability.ReadOnly or PawnIO.FMaxCapability.Writable)
            {
                AddFMaxRow(fmax);
            }

            // Called after the option rows so _allCoreCoSlider is already set when the sync
            // handlers are wired.
            AddPerCoreSection(probe);
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_2 + ex.Message;
        }
    }

    /// <summary>紧凑行布局：标签/滑块/当前值/操作。</summary>
    private void AddOptionRow(CpuTuningOption option)
    {
        // Columns are label 170, slider star, value 64, button auto; the note below uses a left
        // margin of 170 to line up under the slider.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock { Text = Localized(option.LabelKey), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        grid.Children.Add(label);

        var min = (double)option.Minimum;
        var max = (double)option.Maximum;
        // A missing current value falls back to Minimum, and the slider clamps it, so a readback
        // outside the option's range still yields a valid position.
        var value = (double)(option.Current ?? option.Minimum);
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Clamp(value, min, max),
            IsEnabled = option.CanWrite,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)FindResource("RoundSlider")
        };
        Grid.SetColumn(slider, 1);
        grid.Children.Add(slider);
        // 8 核心列表由所有核同步驱动它，记下这一个 CO 滑块以便同步
        if (string.Equals(option.Id, "amd-co", StringComparison.OrdinalIgnoreCase))
            _allCoreCoSlider = slider;

        var valueText = new TextBlock
        {
            Text = slider.Value.ToString("0") + option.Unit,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(valueText, 2);
        grid.Children.Add(valueText);
        // Casting to int truncates toward zero, e.g. 4.9 is shown as 4.
        slider.ValueChanged += (_, e) => valueText.Text = ((int)e.NewValue) + option.Unit;

        var apply = new Button
        {
            Content = WpfStrings.CpuTuningWindow_xaml_Content,
            IsEnabled = option.CanWrite,
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)FindResource("FlatButton")
        };
        Grid.SetColumn(apply, 3);
        // Sends the slider's value at click time, not the value the row was created with.
        apply.Click += async (_, _) => await ApplyOptionAsync(option, slider);
        grid.Children.Add(apply);

        OptionsPanel.Children.Add(grid);
        if (!string.IsNullOrWhiteSpace(option.Note))
        {
            OptionsPanel.Children.Add(new TextBlock
            {
                Text = option.Note,
                Style = (Style)FindResource("MutedText"),
                Margin = new Thickness(170, 2, 0, 6)
            });
        }

        _rows.Add((option, slider, valueText));
    }

    /// <summary>AMD 每核心 CO：8 个可编辑值一次应用，回读多行，统一保存。</summary>
    private void AddPerCoreSection(CpuTuningProbe probe)
    {
        // Prefers the option with Id "amd-co", else the first one flagged PerCoreWrite; with
        // neither, no per-core section is drawn.
        var owner = probe.Options.FirstOrDefault(o => o.Id == "amd-co")
                    ?? probe.Options.FirstOrDefault(o => o.PerCoreWrite);
        if (owner is null) return;
        // Box count is the larger of the service capacity and the readback count, e.g. capacity 8
        // with 6 readbacks gives 8 boxes.
        var cap = Math.Max(CpuTuningService.PerCoreCapacity, owner.CoreReadback?.Count ?? 0);
        if (cap <= 0) return;

        // Boxes and the apply button are enabled only when the option is writable and supports
        // per-core writes.
        var writable = owner.CanWrite && owner.PerCoreWrite;
        var (coLo, coHi) = CpuTuningService.CoRange();

        OptionsPanel.Children.Add(new TextBlock
        {
            Text = WpfStrings.CpuTuningWindow_xaml_Text_3,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 12, 0, 6)
        });
        OptionsPanel.Children.Add(new TextBlock
        {
            Text = WpfStrings.L($"范围 {coLo} ~ {coHi}（本机）：负值降压（超频），正值加压；改动后请自行确认稳定性",
                $"Range {coLo} ~ {coHi} (this CPU): negative undervolts, positive overvolts; verify stability yourself"),
            FontSize = 11,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });

        // 保存的设置优先（重放语义）：用户上次保存的值不被回读覆盖
        var saved = CpuTuningService.LoadSavedPerCore(cap);

        // 双列逐核布局：每行左 C0.. 右 C{n/2}..
        var boxes = _perCoreInputs;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        // half is cap/2 rounded up, at least 1: cap 8 gives 4 rows; cap 7 also gives 4 rows, and
        // the last right-hand slot is skipped.
        var half = Math.Max(1, (cap + 1) / 2);
        for (var row = 0; row < half; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var slot = 0; slot < 2; slot++)
            {
                // Left column shows core row, right column core row+half; since boxes are appended
                // row by row, for cap 8 the list holds cores 0,4,1,5,2,6,3,7.
                var idx = row + slot * half;
                if (idx >= cap) continue;
                // A non-null saved value wins over readback, and readback over 0, so a saved
                // setting is shown even when hardware reports something else.
                var readback = saved.Count > idx && saved[idx] is { } s ? s
                    : (owner.CoreReadback != null && owner.CoreReadback.Count > idx ? owner.CoreReadback[idx] : 0);
                var readbackValue = (decimal)readback;
                var label = new TextBlock
                {
                    Text = "Core " + idx,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(slot == 0 ? 0 : 12, 2, 6, 2)
                };
                var box = CreateValueBox(readbackValue.ToString("0"), writable);
                // 总 CO 联动演示值（不写硬件）——8 核心与总滑块双向联动，
                // 全部核心一致时把总滑块拨过去，Apply 总 CO 行即可一键全核应用
                box.TextChanged += (_, _) =>
                {
                    if (_syncingPerCore || _allCoreCoSlider is null) return;
                    // Unparsable text maps to int.MinValue, which blocks the sync; e.g. all boxes
                    // at "-10" moves the slider to -10, clamped to its range.
                    var parsed = boxes.Select(c => int.TryParse(c.Text, out var v) ? v : int.MinValue).ToArray();
                    if (parsed.Length > 0 && parsed.All(v => v == parsed[0]) && parsed[0] != int.MinValue)
                    {
                        // Setting the guard here makes the slider's ValueChanged handler, wired
                        // below, return instead of rewriting every box.
                        _syncingPerCore = true;
                        try
                        {
                            _allCoreCoSlider.Value = Math.Clamp(parsed[0], (int)_allCoreCoSlider.Minimum, (int)_allCoreCoSlider.Maximum);
                        }
                        finally { _syncingPerCore = false; }
                    }
                };
                boxes.Add(box);
                Grid.SetRow(label, row);
                Grid.SetColumn(label, slot == 0 ? 0 : 3);
                Grid.SetRow(box, row);
                Grid.SetColumn(box, slot == 0 ? 1 : 4);
                grid.Children.Add(label);
                grid.Children.Add(box);
            }
        }
        OptionsPanel.Children.Add(grid);

        // 总滑块驱动所有核心（双向联动）——拨总 CO 即同步全部 8 核的输入值
        if (_allCoreCoSlider != null)
        {
            // Rounds the slider value and writes it into every box; each write raises TextChanged,
            // which returns early because of the guard.
            _allCoreCoSlider.ValueChanged += (_, e) =>
            {
                if (_syncingPerCore) return;
                _syncingPerCore = true;
                try
                {
                    var txt = ((int)Math.Round(e.NewValue)).ToString();
                    foreach (var c in boxes) c.Text = txt;
                }
                finally { _syncingPerCore = false; }
            };
        }

        // Read-only notice; the values shown are still saved values or readbacks.
        if (!writable)
        {
            OptionsPanel.Children.Add(new TextBlock
            {
                Text = WpfStrings.L("当前 SKU 不支持电压调节功能，仅显示回读值。", "The current SKU does not support voltage tuning; readback only."),
                Style = (Style)FindResource("MutedText"),
                Margin = new Thickness(0, 4, 0, 4)
            });
        }

        var apply = new Button
        {
            Content = WpfStrings.CpuTuningWindow_xaml_Content_2,
            IsEnabled = writable,
            Style = (Style)FindResource("FlatButton"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 10)
        };
        apply.Click += async (_, _) =>
        {
            // Boxes that do not parse are sent as 0.
            var values = boxes.Select(i => int.TryParse(i.Text, out var v) ? v : 0).ToArray();
            try
            {
                // Runs the hardware write off the UI thread; the await resumes on the UI thread,
                // so StatusText can be set directly.
                var result = await Task.Run(() => CpuTuningService.ApplyPerCore(values));
                StatusText.Text = result.Detail;
                if (result.Success)
                {
                    // 保存（重放语义）：8 核心 + 总 CO（首个一致值）
                    var allCo = CpuTuningService.LoadSavedAllCore() ?? values.FirstOrDefault();
                    CpuTuningService.SaveSettings(values, allCo);
                }
            }
            catch (Exception ex) { StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_4 + ex.Message; }
        };
        OptionsPanel.Children.Add(apply);
    }

    /// <summary>数值输入框：Card 背景 + 描边，不用系统白底。</summary>
    private TextBox CreateValueBox(string text, bool enabled)
    {
        // Box for a numeric value, right-aligned and vertically centred; enabled decides whether
        // it can be edited.
        var box = new TextBox
        {
            Text = text,
            Width = 74,
            Height = 26,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 2),
            TextAlignment = TextAlignment.Right,
            IsEnabled = enabled,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 0, 4, 0)
        };
        // FindResource throws for a missing key; the empty catch keeps the default brushes instead
        // of failing the row.
        try
        {
            box.Background = (Brush)FindResource("ControlBrush");
            box.Foreground = (Brush)FindResource("TextBrush");
            box.BorderBrush = (Brush)FindResource("CardBorderBrush");
            box.BorderThickness = new Thickness(1);
        }
        catch { }
        return box;
    }

    private void AddFMaxRow(CpuFMaxProbe fmax)
    {
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = "FMax (MHz)", VerticalAlignment = VerticalAlignment.Center });
        // 界面显示回读真实值，无回读则用保存值
        decimal currentMhz;
        // Precedence is hardware readback, then the saved FMax, then 0.
        if (fmax.Current is { } fmaxCurrent) currentMhz = fmaxCurrent;
        else if (CpuTuningService.LoadSavedFMax() is { } saved) currentMhz = saved;
        else currentMhz = 0;
        // The decimal is truncated to whole MHz for display; editing depends on
        // FMaxWritableCapability.
        var box = CreateValueBox(((int)currentMhz).ToString(), CpuTuningService.FMaxWritableCapability);
        box.Width = 110;
        box.Margin = new Thickness(8, 0, 8, 0);
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        _fmaxBox = box;
        var apply = new Button
        {
            Content = WpfStrings.CpuTuningWindow_xaml_Content,
            IsEnabled = CpuTuningService.FMaxWritableCapability,
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)FindResource("FlatButton")
        };
        Grid.SetColumn(apply, 3);
        apply.Click += async (_, _) =>
        {
            // Non-integer input stops here with a message and nothing is sent.
            if (!int.TryParse(box.Text, out var mhz))
            {
                StatusText.Text = WpfStrings.L("FMax 必须是整数 MHz", "FMax must be an integer MHz");
                return;
            }
            // Out-of-range input is replaced by the nearest bound and written back into the box,
            // so it shows the value actually sent.
            mhz = Math.Clamp(mhz, (int)CpuTuningService.FMaxMinimum, (int)CpuTuningService.FMaxMaximum);
            box.Text = mhz.ToString();
            try
            {
                var result = await Task.Run(() => CpuTuningService.ApplyFMax(mhz));
                StatusText.Text = result.Detail;
            }
            catch (Exception ex)
            {
                StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_5 + ex.Message;
            }
        };
        grid.Children.Add(apply);
        OptionsPanel.Children.Add(grid);
    }

    private async Task ApplyOptionAsync(CpuTuningOption option, Slider slider)
    {
        try
        {
            // Reads the slider at click time; the write runs on a background task.
            var value = (decimal)slider.Value;
            var result = await Task.Run(() => CpuTuningService.Apply(option.Id, value));
            StatusText.Text = result.Detail;
            if (!result.Success) return;
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_6 + ex.Message;
        }
    }

    /// <summary>
    /// Asks for confirmation first; any answer other than Yes leaves everything untouched.
    /// </summary>
    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, WpfStrings.CpuTuningWindow_xaml_MessageBoxShowthis,
                "L-Welvolin", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // After the service reset, LoadProbe rebuilds the rows so they reflect the new
            // hardware state.
            var result = await Task.Run(CpuTuningService.ResetAll);
            StatusText.Text = result.Detail;
            LoadProbe();
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_7 + ex.Message;
        }
    }

    /// <summary>
    /// Saves the current inputs without writing hardware: per-core values only when boxes exist,
    /// unparsable ones as 0.
    /// </summary>
    private async void SaveSnapshot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same saving rule as the per-core apply button: the saved all-core value, else the
            // first box value.
            if (_perCoreInputs.Count > 0)
            {
                var values = _perCoreInputs.Select(b => int.TryParse(b.Text, out var v) ? v : 0).ToArray();
                var firstAllCo = CpuTuningService.LoadSavedAllCore() ?? values.FirstOrDefault();
                CpuTuningService.SaveSettings(values, firstAllCo);
            }
            // FMax 可写时一并保存输入值
            if (_fmaxBox != null && CpuTuningService.FMaxWritableCapability && int.TryParse(_fmaxBox.Text, out var mhz))
                CpuTuningService.SaveFMax(mhz);
            StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_8;
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_9 + ex.Message;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Replays saved settings to hardware: per-core values first, then FMax when one is saved and
    /// FMax is writable.
    /// </summary>
    private async void LoadSnapshot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var saved = CpuTuningService.LoadSavedPerCore(CpuTuningService.PerCoreCapacity);
            // Nothing to replay when no entry is saved or every entry is null.
            if (saved.Count == 0 || saved.All(v => v is null))
            {
                StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_10;
                return;
            }
            // Cores without a saved value are sent as 0.
            var values = saved.Select((v, i) => v ?? 0).ToArray();
            var result = await Task.Run(() => CpuTuningService.ApplyPerCore(values));
            var detail = result.Detail;
            var fmax = CpuTuningService.LoadSavedFMax();
            if (fmax is { } mhz && CpuTuningService.FMaxWritableCapability)
            {
                var fmaxResult = await Task.Run(() => CpuTuningService.ApplyFMax(mhz));
                // The FMax result is appended to the per-core detail so both outcomes appear in
                // one message.
                detail += WpfStrings.CpuFmaxPrefix + fmaxResult.Detail;
            }
            StatusText.Text = detail;
            // Rebuilds the window so the boxes and rows show the newly applied state.
            LoadProbe();
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.CpuTuningWindow_xaml_Text_11 + ex.Message;
        }
    }

    /// <summary>开机/唤醒后重新应用自动开关：开启前显示风险告知。</summary>
    private void AutoApply_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked already holds the new state when Click fires; turning the switch off needs no
        // confirmation.
        var on = AutoApplyCheck.IsChecked == true;
        if (on && MessageBox.Show(this, WpfStrings.CpuAutoApplyConfirm, "L-Welvolin",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            // If the warning is declined, the box is unchecked and the service setting is left as
            // it was.
            AutoApplyCheck.IsChecked = false;
            return;
        }
        CpuTuningService.SetAutoApply(on);
        StatusText.Text = on ? WpfStrings.CpuAutoApplyOn : WpfStrings.CpuAutoApplyOff;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
