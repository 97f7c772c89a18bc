using System.Windows;
using System.Windows.Controls;

namespace L_Welvolin.WpfP0;

/// <summary>快捷磁贴候选项：Selected 表示当前已在磁贴栏里。</summary>
internal sealed record QuickChoice(string Key, string Label, string Glyph, bool Selected);

/// <summary>勾选要显示的快捷磁贴，最多 max 个，按列表顺序返回。</summary>
public partial class QuickTilePickerWindow : Window
{
    private readonly List<(QuickChoice Choice, CheckBox Box)> _boxes = new();
    private readonly int _max;

    internal IReadOnlyList<QuickChoice> SelectedChoices { get; private set; } = Array.Empty<QuickChoice>();

    internal QuickTilePickerWindow(List<QuickChoice> choices, int max)
    {
        InitializeComponent();
        _max = max;
        HintText.Text = $"最多选择 {max} 个，按列表顺序显示；拖动磁贴可调整顺序。";
        foreach (var choice in choices)
        {
            var box = new CheckBox
            {
                Content = choice.Label,
                IsChecked = choice.Selected,
                Style = (Style)FindResource("HeaderSwitch"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            box.Click += (_, _) => UpdateLimit();
            _boxes.Add((choice, box));
            ChoicesPanel.Children.Add(box);
        }
        UpdateLimit();
    }

    private void UpdateLimit()
    {
        bool full = _boxes.Count(b => b.Box.IsChecked == true) >= _max;
        foreach (var (_, box) in _boxes)
            box.IsEnabled = box.IsChecked == true || !full;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedChoices = _boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Choice).ToList();
        DialogResult = true;
    }
}
