using System.Windows;
using System.Windows.Controls;
using CalleVel;
using L_Welvolin.WpfP0.Services;
using WpfMessageBox = System.Windows.MessageBox;

namespace L_Welvolin.WpfP0;

/// <summary>设置：外观、悬浮窗、托盘、性能模式键改绑与设置备份；改动即时写入 AppConfig 并交给主窗生效。</summary>
public partial class SettingsWindow : Window
{
    private readonly OriginalStyleWindow _owner;
    private readonly ITrayMenuService _trayMenu;
    private bool _loading = true;

    internal SettingsWindow(OriginalStyleWindow owner)
    {
        InitializeComponent();
        _owner = owner;
        _trayMenu = owner.Services?.TrayMenu ?? new TrayMenuService();
        DarkThemeCheck.IsChecked = AppTheme.IsDark;
        FollowSystemCheck.IsChecked = AppConfig.Is("ui_theme_follow_system");
        BackgroundCheck.IsChecked = owner.IsBackgroundEnabled;
        BackgroundImageText.Text = AppConfig.GetString("ui_bg_image") ?? "内置背景图";
        BackgroundOpacitySlider.Value = AppConfig.Get("ui_bg_opacity", 65);
        BackgroundScrimSlider.Value = AppConfig.Get("ui_bg_scrim", 50);
        BackgroundBlurSlider.Value = AppConfig.Get("ui_bg_blur", 12);
        CardOpacitySlider.Value = AppConfig.Get("ui_card_opacity", 100);
        DockOpacitySlider.Value = AppConfig.Get("ui_dock_opacity", 70);
        Select(LanguageCombo, AppConfig.GetString("language") ?? "zh-CN");

        OverlayVisibleCheck.IsChecked = AppConfig.Is("overlay_wpf_visible");
        OverlayLockCheck.IsChecked = owner.WideOverlayLocked;
        var (opacity, mode, intervalMs) = OverlayWindow.ReadSavedAppearance();
        OverlayOpacitySlider.Value = opacity * 100;
        OverlayModeCombo.SelectedIndex = mode;
        Select(OverlayIntervalCombo, intervalMs.ToString());

        TraySensorCheck.IsChecked = owner.WideTraySensorEnabled;
        TrayExpandCustomCheck.IsChecked = TrayMenuConfig.ExpandCustom;
        var enabled = _trayMenu.LoadEnabled();
        foreach (var item in _trayMenu.Catalog)
        {
            var box = new CheckBox { Content = item.Label, Tag = item.Key, IsChecked = enabled.Contains(item.Key), Margin = new Thickness(0, 8, 14, 0) };
            box.Click += TrayMenu_Click;
            TrayMenuPanel.Children.Add(box);
        }

        foreach (var item in QuickSwitchService.CustomButtonQuickItems())
            PerfKeyQuickCombo.Items.Add(new ComboBoxItem { Content = QuickSwitchService.DisplayLabel(item.Key), Tag = item.Key });
        Select(PerfKeyActionCombo, AppConfig.GetString("perf_key_action") ?? "mode");
        Select(PerfKeyQuickCombo, AppConfig.GetString("perf_key_quick") ?? "fanboost");
        PerfKeyAppText.Text = AppConfig.GetString(AppLauncherService.ConfigKey) ?? "未选择应用";
        _loading = false;
    }

    private static void Select(ComboBox combo, string tag)
        => combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.OrdinalIgnoreCase));

    private static string? SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    private void DarkTheme_Click(object sender, RoutedEventArgs e)
    {
        AppConfig.Set("ui_theme_follow_system", 0);
        FollowSystemCheck.IsChecked = false;
        _owner.ApplyThemeFromSettings(DarkThemeCheck.IsChecked == true);
    }

    private void FollowSystem_Click(object sender, RoutedEventArgs e)
    {
        AppConfig.Set("ui_theme_follow_system", FollowSystemCheck.IsChecked == true ? 1 : 0);
        AppConfig.Flush();
    }

    private void Background_Click(object sender, RoutedEventArgs e) => _owner.SetBackgroundFromSettings(BackgroundCheck.IsChecked == true);

    private void BackgroundImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp" };
        if (dialog.ShowDialog(this) != true) return;
        AppConfig.Set("ui_bg_image", dialog.FileName);
        AppConfig.Flush();
        BackgroundImageText.Text = dialog.FileName;
        _owner.ReloadBackgroundImage();
        _owner.RefreshWideBackground();
    }

    private void BackgroundAppearance_Changed(object sender, RoutedEventArgs e)
    {
        if (!SaveSlider(sender)) return;
        _owner.ApplyBackgroundAppearance();
        _owner.RefreshWideBackground();
    }

    private void CardOpacity_Changed(object sender, RoutedEventArgs e)
    {
        if (SaveSlider(sender)) AppTheme.ApplyCardOpacity();
    }

    private void DockOpacity_Changed(object sender, RoutedEventArgs e)
    {
        if (SaveSlider(sender)) _owner.ApplyDockOpacity();
    }

    /// <summary>滑块的值按 Tag 里的键写入 AppConfig；加载中不写。</summary>
    private bool SaveSlider(object sender)
    {
        if (_loading || sender is not Slider { Tag: string key } slider) return false;
        AppConfig.Set(key, (int)Math.Round(slider.Value));
        return true;
    }

    private void Accent_Click(object sender, RoutedEventArgs e)
    {
        var current = (System.Windows.Media.Color)Application.Current.Resources["AccentColor"];
        var picker = new ColorPickerWindow(System.Drawing.Color.FromArgb(current.R, current.G, current.B)) { Owner = this };
        if (picker.ShowDialog() != true || picker.Result is not { } color) return;
        AppConfig.Set("ui_accent_color", $"#{color.R:X2}{color.G:X2}{color.B:X2}");
        AppConfig.Flush();
        OriginalStyleWindow.ApplySavedAccent();
    }

    private void Feedback_Click(object sender, RoutedEventArgs e) => new FeedbackWindow(_owner) { Owner = this }.ShowDialog();

    private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || SelectedTag(LanguageCombo) is not { } language) return;
        AppConfig.Set("language", language);
        AppConfig.Flush();
        _owner.SyncGcuLanguage(language);
        StatusText.Text = "语言已保存，重启程序后生效";
    }

    private void OverlayVisible_Click(object sender, RoutedEventArgs e)
    {
        _owner.ToggleOverlayFromSettings();
        OverlayVisibleCheck.IsChecked = AppConfig.Is("overlay_wpf_visible");
    }

    private void OverlayLock_Click(object sender, RoutedEventArgs e) => _owner.SetOverlayLockedFromSettings(OverlayLockCheck.IsChecked == true);

    private void OverlayAppearance_Changed(object sender, RoutedEventArgs e) => ApplyOverlayAppearance(false);

    private void OverlayReset_Click(object sender, RoutedEventArgs e) => ApplyOverlayAppearance(true);

    private void ApplyOverlayAppearance(bool resetPosition)
    {
        if (_loading) return;
        _owner.ApplyOverlayAppearance(OverlayOpacitySlider.Value / 100, Math.Max(0, OverlayModeCombo.SelectedIndex),
            int.TryParse(SelectedTag(OverlayIntervalCombo), out var ms) ? ms : 1000, resetPosition);
    }

    private void TraySensor_Click(object sender, RoutedEventArgs e) => _owner.WideSetTraySensorEnabled(TraySensorCheck.IsChecked == true);

    private void TrayExpandCustom_Click(object sender, RoutedEventArgs e)
    {
        TrayMenuConfig.SetExpandCustom(TrayExpandCustomCheck.IsChecked == true);
        _owner.WideRefreshTrayMenu();
    }

    private void TrayMenu_Click(object sender, RoutedEventArgs e)
    {
        var keys = TrayMenuPanel.Children.OfType<CheckBox>().Where(b => b.IsChecked == true).Select(b => (string)b.Tag);
        StatusText.Text = _trayMenu.SaveEnabled(keys).Detail;
        _owner.WideRefreshTrayMenu();
    }

    private void PerfKey_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        AppConfig.Set("perf_key_action", SelectedTag(PerfKeyActionCombo) ?? "mode");
        AppConfig.Set("perf_key_quick", SelectedTag(PerfKeyQuickCombo) ?? "fanboost");
        AppConfig.Flush();
    }

    private void PerfKeyApp_Click(object sender, RoutedEventArgs e)
    {
        if (AppLauncherService.PickAndRemember("请选择性能模式按键要启动的应用"))
            PerfKeyAppText.Text = AppConfig.GetString(AppLauncherService.ConfigKey) ?? "";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "设置备份|*.zip",
            FileName = SettingsBackup.BuildFileName(now),
            InitialDirectory = SettingsBackup.ResolveDefaultDirectory()
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            AppConfig.Flush();
            var result = SettingsBackup.Export(dialog.FileName, now);
            StatusText.Text = $"已导出 {result.Included.Count} 个文件：{result.ZipPath}";
        }
        catch (Exception ex)
        {
            Logger.WriteError("[settings] 导出设置失败：" + ex.Message);
            StatusText.Text = "导出失败：" + ex.Message;
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "设置备份|*.zip", InitialDirectory = SettingsBackup.ResolveDefaultDirectory() };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var result = SettingsBackup.Import(dialog.FileName, DateTime.Now);
            StatusText.Text = $"已恢复 {result.Restored.Count} 个文件，{result.Failed.Count} 个失败；原设置备份在 {result.BackupDirectory}";
            if (result.Restored.Count > 0 && WpfMessageBox.Show(this, "设置已导入，重启程序后生效。现在退出程序？", "L-Welvolin",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Logger.WriteError("[settings] 导入设置失败：" + ex.Message);
            StatusText.Text = "导入失败：" + ex.Message;
        }
    }
}
