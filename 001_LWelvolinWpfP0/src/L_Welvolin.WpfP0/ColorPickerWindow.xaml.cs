/*
 * Shows a modal colour picker with one swatch button for each entry of the shared manual palette,
 * plus a Windows colour dialog for custom colours. Picking either kind sets Result and closes the
 * window with DialogResult true, but PresetIndex is set only for swatch picks. Cancelling leaves
 * both properties null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Drawing.Color;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

/// <summary>拾色弹窗：预设调色板 + 当前颜色提示，点「自定义」弹出 Windows 调色板。</summary>
public partial class ColorPickerWindow : Window
{
    /// <summary>拾色结果（null=未选）。</summary>
    public Color? Result { get; private set; }

    /// <summary>调色板选中的档位编号（1-based）。null 表示是系统调色板或未选。</summary>
    public int? PresetIndex { get; private set; }

    public ColorPickerWindow(Color initial)
    {
        InitializeComponent();

        // Palette entries are ARGB integers converted to System.Drawing colours; their alpha is
        // carried into the WPF brush.
        var palette = new Color[CalleVel.Contracts.LightChannelSettings.ManualPalette.Length];
        for (int i = 0; i < palette.Length; i++)
        {
            palette[i] = Color.FromArgb(CalleVel.Contracts.LightChannelSettings.ManualPalette[i]);
            // Copied on each pass so each click lambda captures its own index.
            int idx = i;
            var btn = new Button
            {
                Height = 28, Margin = new Thickness(3), Padding = new Thickness(0),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(palette[i].A, palette[i].R, palette[i].G, palette[i].B)),
                ToolTip = $"#{palette[i].R:X2}{palette[i].G:X2}{palette[i].B:X2}",
            };
            // PresetIndex is 1-based: the first swatch gives 1, the fifth gives 5.
            btn.Click += (_, _) => { Result = palette[idx]; PresetIndex = idx + 1; DialogResult = true; };
            PresetGrid.Children.Add(btn);
        }

        // Shows the initial colour as #RRGGBB without alpha; it is not preselected.
        StatusText.Text = WpfStrings.L("当前 ", "Current ") + $"#{initial.R:X2}{initial.G:X2}{initial.B:X2}";
    }

    private void Custom_Click(object sender, RoutedEventArgs e)
    {
        using var dlg = new System.Windows.Forms.ColorDialog { FullOpen = true };
        // The dialog starts from the current Result, or white when nothing has been picked.
        dlg.Color = Result ?? Color.White;
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            Result = dlg.Color;
            PresetIndex = null;
            DialogResult = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
