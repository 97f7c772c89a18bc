using System.Windows;

namespace L_Welvolin.WpfP0;

/// <summary>切换显卡前独显被占用时用户的选择。</summary>
internal enum AlternativeAppAction
{
    Cancel,
    ForceSwitch,
    WaitAndRetry,
    LaunchAlternatives
}

/// <summary>独显被占用且装有替代软件时，问用户怎么处理。</summary>
public partial class AlternativeAppWindow : Window
{
    private AlternativeAppAction _choice = AlternativeAppAction.Cancel;

    private AlternativeAppWindow(IEnumerable<string> names)
    {
        InitializeComponent();
        NamesText.Text = string.Join("、", names);
    }

    internal static AlternativeAppAction Ask(Window? owner, IEnumerable<string> names)
    {
        var dialog = new AlternativeAppWindow(names);
        if (owner is { IsVisible: true }) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        return dialog._choice;
    }

    private void Choice_Click(object sender, RoutedEventArgs e)
    {
        _choice = Enum.Parse<AlternativeAppAction>((string)((FrameworkElement)sender).Tag);
        Close();
    }
}
