using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalleVel.Contracts;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>编辑一个屏幕色彩档位：厂家档位交给 GCU，本工具自己的档位走本地色彩配置。</summary>
public partial class DisplayEffectEditorWindow : Window
{
    private static readonly (string Label, int Min, int Max, Func<DisplayEffectProfile, int> Get, Action<DisplayEffectProfile, int> Set, Func<int, string> Text)[] Rows =
    {
        ("亮度", 0, 100, p => p.Brightness, (p, v) => p.Brightness = v, v => v + "%"),
        ("色温", 30, 100, p => p.ColorTemp / 100, (p, v) => p.ColorTemp = v * 100, v => v * 100 + "K"),
        ("饱和度", 5, 25, p => (int)Math.Round(p.VibrantValue * 10f), (p, v) => p.VibrantValue = v * 0.1f, v => (v * 0.1).ToString("0.0")),
        ("伽玛", 50, 200, p => (int)Math.Round(p.Gamma * 100f), (p, v) => p.Gamma = v * 0.01f, v => (v * 0.01).ToString("0.00")),
        ("红", 0, 255, p => (int)p.ColorR, (p, v) => p.ColorR = v, v => v.ToString()),
        ("绿", 0, 255, p => (int)p.ColorG, (p, v) => p.ColorG = v, v => v.ToString()),
        ("蓝", 0, 255, p => (int)p.ColorB, (p, v) => p.ColorB = v, v => v.ToString()),
        ("对比度", 5, 20, p => (int)Math.Round(p.Constrast * 10f), (p, v) => p.Constrast = v * 0.1f, v => (v * 0.1).ToString("0.0")),
    };

    private readonly string _mode;
    private readonly DispatcherTimer _commitTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private DisplayEffectProfile _profile = new();
    private bool _loading;

    internal DisplayEffectEditorWindow(string mode)
    {
        InitializeComponent();
        _mode = mode;
        ModeText.Text = mode;
        _commitTimer.Tick += async (_, _) =>
        {
            _commitTimer.Stop();
            await CommitAsync();
        };
        Closed += (_, _) => _commitTimer.Stop();
        LoadProfile();
    }

    private bool IsGcuProfile => WpfBackend.Service != null && WpfBackend.Hw?.DisplayEffectProfiles.ContainsKey(_mode) == true;

    private void LoadProfile()
    {
        _profile = (IsGcuProfile ? WpfBackend.Hw!.DisplayEffectProfiles[_mode] : WpfBackend.DefaultColorEffectProfile(_mode)).Clone();
        _profile.Name = _mode;
        _loading = true;
        SliderPanel.Children.Clear();
        foreach (var row in Rows)
        {
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            int value = Math.Clamp(row.Get(_profile), row.Min, row.Max);
            var valueText = new TextBlock { Text = row.Text(value), Style = (Style)FindResource("MutedText"), TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var slider = new Slider { Style = (Style)FindResource("RoundSlider"), Minimum = row.Min, Maximum = row.Max, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1, Margin = new Thickness(8, 0, 8, 0) };
            slider.ValueChanged += (_, e) =>
            {
                int v = (int)Math.Round(e.NewValue);
                valueText.Text = row.Text(v);
                row.Set(_profile, v);
                if (_loading) return;
                _commitTimer.Stop();
                _commitTimer.Start();
            };
            grid.Children.Add(new TextBlock { Text = row.Label, Style = (Style)FindResource("MutedText"), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(slider, 1);
            Grid.SetColumn(valueText, 2);
            grid.Children.Add(slider);
            grid.Children.Add(valueText);
            SliderPanel.Children.Add(grid);
        }
        _loading = false;
    }

    private async Task CommitAsync()
    {
        try
        {
            bool ok = true;
            if (IsGcuProfile)
                ok = await WpfBackend.Service!.ApplyDisplayEffectProfile(_profile);
            else
                WpfBackend.ApplyLocalColorProfile(_profile.Name, _profile.Brightness, _profile.ColorTemp,
                    _profile.ColorR, _profile.ColorG, _profile.ColorB, _profile.VibrantValue, _profile.Constrast, _profile.Gamma);
            StatusText.Text = ok ? "已应用" : "应用失败";
        }
        catch (Exception ex)
        {
            Logger.WriteError("[display-effect] 色彩编辑下发失败：" + ex.Message);
            StatusText.Text = "应用失败：" + ex.Message;
        }
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        _commitTimer.Stop();
        if (IsGcuProfile)
        {
            if (await WpfBackend.Service!.ResetDisplayEffectProfile(_mode))
            {
                await WpfBackend.Service.RequestDisplayEffectStatus();
                await Task.Delay(500);
            }
        }
        else
        {
            WpfBackend.ApplyLocalColorEffect(_mode);
        }
        LoadProfile();
        StatusText.Text = "已恢复默认";
    }
}
