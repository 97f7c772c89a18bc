/*
 * Backs a settings drawer where the user picks, imports, deletes or fetches ICC colour profiles
 * from the cloud, and switches between custom and default calibration. Each choice is saved
 * through AppConfig keys. calib_custom_on and calib_mode (999 for custom, 0, or 1 after the
 * default is reapplied) record the mode, and calib_custom_icc names the chosen file. LoadState and
 * RefreshIccList rebuild the controls from config and from IccHelper's file list. The _syncing
 * flag is raised while these, the cloud path or the import path set controls, so the click and
 * selection handlers ignore changes made by code. On first load, when custom mode is off and no
 * factory file exists, a cloud fetch runs once per process.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using Microsoft.Win32;
using CalleVel;
using CalleVel.Display;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

/// <summary>主界面「校色设置」抽屉。</summary>
public partial class CalibrationSettingsWindow : Window
{
    /// <summary>
    /// Native call used only by ApplyDarkTitleBar to set an attribute on this window's handle.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// True while code sets controls itself; StartupSwitch_Click, CustomSwitch_Click and
    /// IccCombo_SelectionChanged return early while it is set, so those changes are not written
    /// back to config.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Custom profile file names from IccHelper with factory profiles filtered out; refilled by
    /// RefreshIccList and used to enable the combo and the delete button.
    /// </summary>
    private List<string> _localIccProfiles = [];
    /// <summary>
    /// File used for the 「默认校色」 entry: the only profile if there is exactly one, otherwise the
    /// first with a default-style name, or empty.
    /// </summary>
    private string _defaultIccFile = "";
    /// <summary>
    /// Static, so the automatic cloud fetch on load happens at most once per process, even if the
    /// window is opened again.
    /// </summary>
    private static bool _cloudAutoAttempted;

    /// <summary>控件显示名 -> ICC 文件名（下拉只显示友好名）。</summary>
    private readonly Dictionary<string, string> _iccLabelToFile = new(StringComparer.OrdinalIgnoreCase);

    public CalibrationSettingsWindow()
    {
        InitializeComponent();
        // The native handle only exists once the source is initialized, so the title bar is styled
        // then rather than in the constructor.
        SourceInitialized += (_, _) => ApplyDarkTitleBar();
        LoadState();
        Loaded += async (_, _) =>
        {
            // Auto-fetch only when neither the custom flag nor mode 999 says custom calibration is
            // in use, no factory file is present, and no earlier attempt was made.
            if (!(AppConfig.Is("calib_custom_on") || AppConfig.Get("calib_mode", -1) == 999) && !IccHelper.HasFactoryIccFile() && !_cloudAutoAttempted)
            {
                // Set before awaiting, so a second window opened during the fetch does not start
                // another.
                _cloudAutoAttempted = true;
                CloudStatusText.Text = "本地没有官方校色文件，正在从云端获取…";
                await TryFetchMissingIccAsync();
            }
        };
        CloudButton.Visibility = Visibility.Visible; // 手动获取始终可用
    }

    private void LoadState()
    {
        // Raised for the whole reload, so setting IsChecked on the switches does not trigger
        // config writes from their handlers.
        _syncing = true;
        try
        {
            StartupSwitch.IsChecked = AppConfig.Is("calib_apply_on_startup");

            // 进设置页先补绑原厂档
            IccHelper.EnsureFactoryIccBound();
            RefreshIccList();

            // Counts only non-factory profiles, so a machine with just the factory file counts as
            // having none here.
            bool hasFile = _localIccProfiles.Count > 0;

            bool CalibOn = hasFile && AppConfig.Is("calib_custom_on");
            // If config still claims custom calibration but no custom file is left, it is reset to
            // mode 0 and the stored custom file name is dropped.
            if (!hasFile && (AppConfig.Is("calib_custom_on") || AppConfig.Get("calib_mode", -1) == 999))
            {
                AppConfig.Set("calib_custom_on", 0);
                AppConfig.Set("calib_mode", 0);
                AppConfig.Remove("calib_custom_icc");
                AppConfig.Flush();
            }
            CustomSwitch.IsChecked = CalibOn;
            CustomSwitch.Content = WpfStrings.CustomSwitch_Content;
            IccCombo.IsEnabled = CalibOn && hasFile;
            ImportButton.IsEnabled = true;
            if (DeleteButton != null)
                DeleteButton.IsEnabled = _localIccProfiles.Count > 0;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>打开校色页时：若本地没有官方校色文件，自动从云端拉一份 ICC 并应用。</summary>
    private async Task TryFetchMissingIccAsync()
    {
        // Repeats the Loaded handler's checks, so the method does nothing when custom calibration
        // is active or a factory file already exists.
        if (IccHelper.HasFactoryIccFile() || AppConfig.Is("calib_custom_on") || AppConfig.Get("calib_mode", -1) == 999)
            return;
        try
        {
            CloudButton.IsEnabled = false;
            var r = await CloudIccFetcher.FetchAsync();
            // A failed result, or one with no file name, shows the returned detail (or a fallback
            // message when that is blank) and leaves config untouched.
            if (!r.Ok || string.IsNullOrWhiteSpace(r.FileName))
            {
                if (CloudStatusText != null)
                    CloudStatusText.Text = string.IsNullOrWhiteSpace(r.Detail) ? "云端未找到本机校色文件。" : r.Detail;
                return;
            }

            // The returned name is resolved inside the official ICC directory; config changes only
            // after that file is found there.
            string icc = Path.Combine(IccHelper.OfficialIccDir, r.FileName);
            if (!File.Exists(icc))
            {
                if (CloudStatusText != null)
                    CloudStatusText.Text = "云端返回了校色文件，但本地文件不存在：" + r.FileName;
                return;
            }

            AppConfig.Set("calib_factory_icc", r.FileName);
            // All returned names are stored joined with '|', falling back to the single main file
            // when the list is null.
            AppConfig.Set("calib_factory_files", string.Join("|", r.FileNames ?? [r.FileName]));
            AppConfig.Set("calib_icc_origin", "cloud");
            AppConfig.Set("calib_custom_on", 0);
            // 拉到档案后立即激活
            AppConfig.Set("calib_mode", 0);
            // calib_enabled set to 1 is what ReapplyDefaultCalibration checks before it reapplies
            // a default profile.
            AppConfig.Set("calib_enabled", 1);
            AppConfig.Flush();

            // Controls are reset under _syncing, so unchecking the switch does not run
            // CustomSwitch_Click, which would clear all ICC profiles.
            _syncing = true;
            try
            {
                CustomSwitch.IsChecked = false;
                RefreshIccList();
                IccCombo.IsEnabled = false;
                ImportButton.IsEnabled = false;
            }
            finally
            {
                _syncing = false;
            }

            // The profile is applied on a pool thread; the status text updates only after that
            // finishes.
            await System.Threading.Tasks.Task.Run(() => IccHelper.ApplyIcc(icc));

            if (CloudStatusText != null)
                CloudStatusText.Text = $"已从云端获取并应用：{r.FileName}";
        }
        catch
        {
            // 静默：手动「云端获取」才会弹错误框
        }
        finally
        {
            // Re-enabled on every exit path, including early returns and swallowed errors.
            CloudButton.IsEnabled = true;
        }
    }

    private void RefreshIccList()
    {
        IccCombo.Items.Clear();
        // Rebuilt from disk on each call, keeping only non-factory files.
        _localIccProfiles = IccHelper.ListCustomIccFiles().Where(file => !IccHelper.IsFactoryIcc(file)).ToList();
        string firstLocal = _localIccProfiles.FirstOrDefault() ?? "";
        // Example: ["a.icc"] gives "a.icc"; ["a.icc", "b.icc"] gives the first one
        // IsDefaultIccName accepts, or "" if it accepts neither.
        _defaultIccFile = _localIccProfiles.Count == 1
            ? firstLocal
            : _localIccProfiles.FirstOrDefault(IccHelper.IsDefaultIccName) ?? "";

        _iccLabelToFile.Clear();
        foreach (var file in _localIccProfiles)
        {
            // Labels are the file names themselves, so the map is identity here, but the selection
            // code still translates through it.
            _iccLabelToFile[file] = file;
            IccCombo.Items.Add(file);
        }

        // Reselects the stored custom file, comparing case-insensitively with both the mapped file
        // and the label; if nothing matches, the combo stays unselected.
        var current = AppConfig.GetString("calib_custom_icc") ?? "";
        if (!string.IsNullOrEmpty(current))
        {
            foreach (var item in IccCombo.Items.OfType<string>())
            {
                if (string.Equals(_iccLabelToFile.GetValueOrDefault(item), current, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item, current, StringComparison.OrdinalIgnoreCase))
                {
                    IccCombo.SelectedItem = item;
                    break;
                }
            }
        }

        if (DeleteButton != null)
            DeleteButton.IsEnabled = _localIccProfiles.Count > 0;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var sel = IccCombo.SelectedItem as string;
        // Translates the selected label to its file; an unmapped label is used as is, and a null
        // selection stays null.
        string file = sel is not null && _iccLabelToFile.TryGetValue(sel, out var u) ? u : sel;
        // With one profile or none, selecting that profile or the 「自定义校色」/「原厂校色」 labels is
        // redirected to the first profile; with none, file becomes null and the check below stops.
        if (_localIccProfiles.Count <= 1
            && (string.Equals(sel, "自定义校色", StringComparison.Ordinal)
                || string.Equals(sel, "原厂校色", StringComparison.Ordinal)
                || (sel is not null && _localIccProfiles.Contains(sel, StringComparer.OrdinalIgnoreCase))))
        {
            file = _localIccProfiles.FirstOrDefault();
        }
        // Deletion is limited to files in the current non-factory list, compared
        // case-insensitively.
        if (string.IsNullOrWhiteSpace(file) || !_localIccProfiles.Contains(file, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "请选择要删除的校色配置", "校色", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this, "删除校色配置 " + file + " ？", "校色", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // A failed delete is reported, but the state is still reloaded below.
        if (!IccHelper.DeleteIcc(file))
            MessageBox.Show(this, "删除失败：" + file, "校色", MessageBoxButton.OK, MessageBoxImage.Warning);

        // LoadState re-lists the files and, if the last custom profile is gone while custom mode
        // was on, resets the custom config keys.
        LoadState();
        (Owner as OriginalStyleWindow)?.NotifyCustomCalibrationChanged();
    }

    private void StartupSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        // Stored as 1 or 0; a null IsChecked counts as off.
        AppConfig.Set("calib_apply_on_startup", StartupSwitch.IsChecked == true ? 1 : 0);
        AppConfig.Flush();
    }

    private async void CustomSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        bool on = CustomSwitch.IsChecked == true;
        AppConfig.Set("calib_custom_on", on ? 1 : 0);

        // Turning custom mode on stores the selected file only if there is a selection; otherwise
        // the earlier calib_custom_icc stays.
        if (on && IccCombo.SelectedItem is string sel && _iccLabelToFile.TryGetValue(sel, out var file))
            AppConfig.Set("calib_custom_icc", file);

        // Off writes 0 here; ReapplyDefaultCalibration may raise it to 1.
        AppConfig.Set("calib_mode", on ? 999 : 0);

        AppConfig.Flush();
        IccCombo.IsEnabled = on && _localIccProfiles.Count > 0;
        ImportButton.IsEnabled = true;

        if (!on)
        {
            // Profiles are cleared on a pool thread and awaited, so the default is applied only
            // after the clear has finished.
            await System.Threading.Tasks.Task.Run(() => IccHelper.ClearAllIcc());
            ReapplyDefaultCalibration();
        }
        (Owner as OriginalStyleWindow)?.NotifyCustomCalibrationChanged();
    }

    /// <summary>关掉自定义校色后回到本机默认档（calib_enabled → ApplyIcc），成功后记为 calib_mode=1（官方校色）。</summary>
    private void ReapplyDefaultCalibration()
    {
        try
        {
            // Nothing is reapplied unless calib_enabled exists and is set, as the cloud fetch path
            // leaves it.
            if (!AppConfig.Exists("calib_enabled") || !AppConfig.Is("calib_enabled"))
                return;

            var def = IccHelper.ResolveDefaultIccFile();
            // Only the file name of the resolved default is kept and joined to the official
            // directory, so sub\x.icc becomes OfficialIccDir\x.icc.
            var path = string.IsNullOrWhiteSpace(def) ? "" : Path.Combine(IccHelper.OfficialIccDir, Path.GetFileName(def));
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                if (CloudStatusText != null)
                    CloudStatusText.Text = WpfStrings.L("没有可用的默认校色文件，已关闭自定义校色；请点「云端获取 ICC」补一份。", "No default profile available. Custom calibration is off; use \"Get ICC from cloud\" to fetch one.");
                return;
            }

            // calib_mode becomes 1 only when applying succeeds; on failure it stays 0 and no
            // message is shown.
            if (IccHelper.ApplyIcc(path))
            {
                AppConfig.Set("calib_mode", 1);   // 官方校色
                AppConfig.Flush();
                if (CloudStatusText != null)
                    CloudStatusText.Text = WpfStrings.L("已回到默认校色。", "Switched back to the default profile.");
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged; the custom switch stays off.
            Logger.WriteLine($"[calib] 回到默认校色失败：{ex.Message}");
        }
    }

    private void IccCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || IccCombo.SelectedItem is not string sel) return;
        string file = _iccLabelToFile.TryGetValue(sel, out var u) ? u : sel;
        // The 「默认校色」 entry turns custom mode on with _defaultIccFile, or, when no default file was
        // found, turns it off and clears profiles in the background.
        if (string.Equals(sel, "默认校色", StringComparison.Ordinal))
        {
            if (!string.IsNullOrWhiteSpace(_defaultIccFile))
            {
                AppConfig.Set("calib_custom_icc", _defaultIccFile);
                AppConfig.Set("calib_custom_on", 1);
                AppConfig.Set("calib_mode", 999);
                AppConfig.Flush();
            }
            else
            {
                AppConfig.Set("calib_custom_on", 0);
                AppConfig.Set("calib_mode", 0);
                AppConfig.Flush();
                // Not awaited: the handler returns without waiting for the clear.
                Task.Run(IccHelper.ClearAllIcc);
            }
            return;
        }

        // These labels overwrite the stored file only when exactly one profile exists; otherwise
        // the earlier calib_custom_icc is kept while custom mode is still switched on.
        if (string.Equals(sel, "自定义校色", StringComparison.Ordinal)
            || string.Equals(sel, "原厂校色", StringComparison.Ordinal))
        {
            if (_localIccProfiles.Count == 1)
                AppConfig.Set("calib_custom_icc", _localIccProfiles[0]);
        }
        else
        {
            AppConfig.Set("calib_custom_icc", file ?? sel);
        }
        // Choosing an item only writes config; no profile is applied here.
        AppConfig.Set("calib_custom_on", 1);
        AppConfig.Set("calib_mode", 999);
        AppConfig.Flush();
    }

    /// <summary>云端获取 ICC：成功则放入官方 ICC 目录并切换到官方校色。</summary>
    private async void CloudButton_Click(object sender, RoutedEventArgs e)
    {
        CloudButton.IsEnabled = false;
        try
        {
            var r = await CloudIccFetcher.FetchAsync();
            if (!r.Ok || string.IsNullOrWhiteSpace(r.FileName))
            {
                MessageBox.Show(this, r.Detail, WpfStrings.L("云端获取 ICC", "Get ICC from cloud"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Unlike the automatic path, this one passes the returned files to
            // ReplaceOfficialIccSet before recording them, and leaves calib_enabled unchanged.
            IccHelper.ReplaceOfficialIccSet(r.FileNames ?? [r.FileName]);
            AppConfig.Set("calib_factory_icc", r.FileName);
            AppConfig.Set("calib_factory_files", string.Join("|", r.FileNames ?? [r.FileName]));
            AppConfig.Set("calib_icc_origin", "cloud");
            AppConfig.Set("calib_custom_on", 0);
            AppConfig.Set("calib_mode", 0);
            AppConfig.Flush();

            _syncing = true;
            try
            {
                CustomSwitch.IsChecked = false;
                IccCombo.IsEnabled = false;
                ImportButton.IsEnabled = false;

                RefreshIccList();
            }
            finally
            {
                _syncing = false;
            }

            string detail;
            if (r.FromLocal)
            {
                // Counts the extra files beyond the one in use: three names give 2, and a null
                // list gives 0, which hides the extra sentence.
                int more = (r.FileNames?.Count ?? 1) - 1;
                detail = WpfStrings.L(
                    $"当前使用：{r.FileName}" + (more > 0
                        ? System.Environment.NewLine + $"同包另有 {more} 个备用档（sRGB／P3／AdobeRGB 等），只有选到对应档位时才会用到。"
                        : ""),
                    $"In use: {r.FileName}" + (more > 0
                        ? System.Environment.NewLine + $"{more} other file(s) in the package are only used when that tier is selected."
                        : ""));
            }
            else
            {
                // For a download, each returned name is listed on its own line, or the single file
                // name is used when the list is empty or null.
                detail = r.FileNames is { Count: > 0 } ? string.Join(System.Environment.NewLine, r.FileNames) : r.FileName;
            }

            // 询问是否打开校色文件所在位置。
            string title = r.FromLocal ? WpfStrings.L("校色文件", "Color profile") : WpfStrings.L("云端获取 ICC", "Get ICC from cloud");
            if (MessageBox.Show(this, r.Detail + Environment.NewLine + Environment.NewLine + detail + Environment.NewLine + Environment.NewLine + "是否打开校色文件所在位置？",
                    title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                try
                {
                    // Explorer gets the directory in quotes so paths with spaces open; any launch
                    // failure is ignored.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + IccHelper.OfficialIccDir + "\"",
                        UseShellExecute = true,
                    });
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            // Unlike the automatic fetch, failures here are shown to the user.
            MessageBox.Show(this, WpfStrings.L("云端获取 ICC 失败：", "Failed to get ICC from cloud: ") + ex.Message, WpfStrings.L("云端获取 ICC", "Get ICC from cloud"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            CloudButton.IsEnabled = true;
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = WpfStrings.L("ICC 配置文件|*.icc;*.icm|所有文件|*.*", "ICC profiles|*.icc;*.icm|All files|*.*"),
            CheckFileExists = true,
        };
        if (dlg.ShowDialog(this) != true)
            return;

        // ImportIcc returns the stored name, or blank on failure, which shows the warning and
        // changes nothing.
        var imported = IccHelper.ImportIcc(dlg.FileName);
        if (string.IsNullOrWhiteSpace(imported))
        {
            MessageBox.Show(
                this,
                WpfStrings.CalibrationSettingsWindow_xaml_MessageBoxShowthis,
                 WpfStrings.L("屏幕校色", "Display calibration"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        AppConfig.Set("calib_custom_icc", imported);
        AppConfig.Set("calib_icc_origin", "user");
        // Import marks the origin as user and drops the factory file entry.
        AppConfig.Remove("calib_factory_icc");
        AppConfig.Flush();

        // The new file is selected under _syncing, so the selection handler does not switch custom
        // mode on; the mode stays as it was.
        _syncing = true;
        try
        {
            RefreshIccList();
            // IndexOf depends on labels being file names; if the name is not listed, nothing is
            // selected.
            int idx = IccCombo.Items.IndexOf(imported);
            if (idx >= 0)
                IccCombo.SelectedIndex = idx;
        }
        finally
        {
            _syncing = false;
        }

        (Owner as OriginalStyleWindow)?.NotifyCustomCalibrationChanged();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void ApplyDarkTitleBar()
    {
        nint hwnd = new WindowInteropHelper(this).Handle;
        // Zero means there is no window handle yet, so nothing is set.
        if (hwnd == 0) return;
        int v = 1;
        // Sets attribute 20 to 1 on this window; the return code is not checked.
        DwmSetWindowAttribute(hwnd, 20, ref v, sizeof(int));
    }
}
