/*
 * Shows the user an available update described by an UpdateInfo and lets them copy or open its
 * link, or download it and hand over to an updater or an installer. When the info offers both
 * kinds of package, two radio buttons set _useInstaller, and the Selected property turns that flag
 * into the package the other members act on. A DLL update package is downloaded, verified and
 * prepared against the app's base directory before the app shuts down. Otherwise the installer is
 * downloaded and verified, an optional external GCU archive is fetched and placed beside it, and
 * the installer is started. Any failed step writes its reason to StatusText and stops there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CalleVel.Update;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>更新弹窗：展示最新版本与更新说明，提供复制下载链接 / 打开下载页 / 下载并更新。</summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    /// <summary>
    /// Stays false, meaning the update package, unless the info offers an installer choice or the
    /// user picks the installer.
    /// </summary>
    private bool _useInstaller;

    internal UpdateWindow(UpdateInfo info)
    {
        InitializeComponent();
        _info = info;
        // When LatestVersion is null, the title shows the app's own ReleaseVersion.
        Title = WpfStrings.UpdateWindow_xaml_Title + (info.LatestVersion ?? WpfBackend.ReleaseVersion);
        VersionText.Text = WpfStrings.UpdateWindow_xaml_Text
            + (info.CurrentVersion ?? WpfBackend.ReleaseVersion)
            + "    " + WpfStrings.UpdateLatestVersionLabel + (info.LatestVersion ?? WpfStrings.CommonUnknown)
            + (string.IsNullOrWhiteSpace(info.Channel) ? "" : "    " + WpfStrings.UpdateChannelLabel + info.Channel);
        DateText.Text = string.IsNullOrWhiteSpace(info.ReleaseDate) ? "" : WpfStrings.UpdateReleaseDateLabel + info.ReleaseDate;
        NotesText.Text = string.IsNullOrWhiteSpace(info.Notes) ? WpfStrings.UpdateNoNotes : info.Notes;
        // 本地化安装包选项
        PackageChoiceLabel.Text = WpfStrings.L("下载内容：", "Download: ");
        UpdatePackageChoice.Content = WpfStrings.L("免安装更新包（推荐，就地替换文件）", "Portable update package (replace files in place)");
        InstallerPackageChoice.Content = WpfStrings.L("安装包（setup.exe）", "Installer (setup.exe)");
        // 有安装包可选时显示下载内容切换
        if (info.HasInstallerChoice)
        {
            // The default choice comes from UpdateInstaller.LooksLikeInstallerPackage, and both
            // radio buttons are set to match it.
            _useInstaller = UpdateInstaller.LooksLikeInstallerPackage(info);
            PackageChoicePanel.Visibility = Visibility.Visible;
            UpdatePackageChoice.IsChecked = !_useInstaller;
            InstallerPackageChoice.IsChecked = _useInstaller;
        }
    }

    /// <summary>
    /// The with expression builds a copy carrying the Setup* values, so _info keeps its own fields
    /// and switching back restores the update package.
    /// </summary>
    private UpdateInfo Selected => _useInstaller
        ? _info with { FileName = _info.SetupFileName, DownloadUrl = _info.SetupDownloadUrl, Size = _info.SetupSize, Sha256 = _info.SetupSha256 }
        : _info;

    private void PackageKind_Changed(object sender, RoutedEventArgs e)
    {
        // Returns without changing _useInstaller while InstallerPackageChoice is still null.
        if (InstallerPackageChoice is null) return;
        _useInstaller = InstallerPackageChoice.IsChecked == true;
    }

    /// <summary>
    /// Falls back to DownloadPage when the selected URL is blank. If both are missing, the result
    /// is "", and the copy and open handlers report that and stop.
    /// </summary>
    private string Link => string.IsNullOrWhiteSpace(Selected.DownloadUrl) ? _info.DownloadPage ?? "" : Selected.DownloadUrl!;

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        var link = Link;
        if (string.IsNullOrWhiteSpace(link)) { StatusText.Text = WpfStrings.UpdateWindow_xaml_Text_2; return; }
        try { Clipboard.SetText(link); StatusText.Text = WpfStrings.UpdateWindow_xaml_Text_3; }
        catch (Exception ex) { StatusText.Text = WpfStrings.FeedbackWindow_xaml_Text_4 + ex.Message; }
    }

    private void OpenLink_Click(object sender, RoutedEventArgs e)
    {
        var link = Link;
        if (string.IsNullOrWhiteSpace(link)) { StatusText.Text = WpfStrings.UpdateWindow_xaml_Text_4; return; }
        // UseShellExecute lets the shell open the URL in its registered handler.
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); StatusText.Text = WpfStrings.UpdateWindow_xaml_Text_5; }
        catch (Exception ex) { StatusText.Text = WpfStrings.FeedbackWindow_xaml_Text_9 + ex.Message; }
    }

    private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled across the awaits so the update cannot start twice, and the
        // finally block turns it back on.
        DownloadUpdateButton.IsEnabled = false;
        try
        {
            var pkg = Selected;
            if (UpdateInstaller.IsDllUpdatePackage(pkg))
            {
                StatusText.Text = WpfStrings.L("正在下载更新包…", "Downloading update package...");
                var progress = new Progress<int>(p => StatusText.Text = $"{WpfStrings.L("正在下载更新包 ", "Downloading update package ")}{p}%");
                // A blank Path in the result counts as a failed download, and Reason, or an
                // unknown-error text, is shown.
                CalleVel.Update.DownloadResult result = await UpdateInstaller.DownloadAsync(pkg, progress);
                if (string.IsNullOrWhiteSpace(result.Path))
                {
                    StatusText.Text = WpfStrings.L("下载失败：", "Download failed: ") + (result.Reason ?? WpfStrings.L("未知错误", "Unknown error"));
                    return;
                }
                if (!CalleVel.Update.UpdateInstaller.VerifyDllPackage(result.Path, out string failure)) { StatusText.Text = failure; return; }
                // The app shuts down only after both VerifyDllPackage and PrepareDllUpdater
                // succeed, and failure receives the message from whichever step failed.
                if (!CalleVel.Update.UpdateInstaller.PrepareDllUpdater(result.Path, AppContext.BaseDirectory, out failure)) { StatusText.Text = failure; return; }
                StatusText.Text = WpfStrings.L("更新器已启动，主程序即将退出", "Updater started; the app will exit");
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                StatusText.Text = WpfStrings.L("正在下载安装包…", "Downloading installer...");
                var progress = new Progress<int>(p => StatusText.Text = $"{WpfStrings.L("正在下载安装包 ", "Downloading installer ")}{p}%");
                DownloadResult result = await UpdateInstaller.DownloadAsync(pkg, progress);
                if (string.IsNullOrWhiteSpace(result.Path))
                {
                    StatusText.Text = WpfStrings.L("下载失败：", "Download failed: ") + (result.Reason ?? WpfStrings.L("未知错误", "Unknown error"));
                    return;
                }

                // 先校验下载的安装包，不通过则不继续。
                var verify = UpdateInstaller.Verify(result.Path, pkg);
                if (!verify.Ok) { StatusText.Text = verify.Reason; return; }

                if (!string.IsNullOrWhiteSpace(_info.ExternalGcuUrl))
                {
                    StatusText.Text = WpfStrings.L("正在下载外置 GCU 包…", "Downloading external GCU package...");
                    // Reuses the selected package record but points it at the GCU archive; the
                    // file name defaults to GCU.7z when ExternalGcuName is blank.
                    var gcuInfo = pkg with
                    {
                        FileName = string.IsNullOrWhiteSpace(_info.ExternalGcuName) ? "GCU.7z" : _info.ExternalGcuName,
                        Size = _info.ExternalGcuSize,
                        Sha256 = _info.ExternalGcuSha256,
                        DownloadUrl = _info.ExternalGcuUrl,
                    };
                    var gcuProgress = new Progress<int>(p => StatusText.Text = $"{WpfStrings.L("正在下载外置 GCU 包 ", "Downloading external GCU package ")}{p}%");
                    DownloadResult gcuResult = await UpdateInstaller.DownloadAsync(gcuInfo, gcuProgress);
                    if (string.IsNullOrWhiteSpace(gcuResult.Path))
                    {
                        StatusText.Text = WpfStrings.L("外置 GCU 包下载失败：", "External GCU package download failed: ") + (gcuResult.Reason ?? WpfStrings.L("未知错误", "Unknown error"));
                        return;
                    }
                    // pkg.ExternalGcu* equal _info's values, because Selected replaces only the
                    // file, URL, size and hash fields.
                    if (!CalleVel.Update.UpdateInstaller.VerifyExternalArchive(gcuResult.Path, pkg.ExternalGcuSha256, pkg.ExternalGcuSize, out string gcuFailure))
                    {
                        StatusText.Text = gcuFailure;
                        return;
                    }
                    var dir = Path.GetDirectoryName(result.Path) ?? "";
                    // The archive is always copied as GCU.7z into the installer's folder,
                    // overwriting any earlier copy, whatever name it was downloaded under.
                    if (!string.IsNullOrWhiteSpace(dir)) File.Copy(gcuResult.Path, Path.Combine(dir, "GCU.7z"), overwrite: true);
                }

                // 启动安装器。
                if (!UpdateInstaller.StartInstaller(result.Path)) { StatusText.Text = WpfStrings.L("安装器启动失败", "Failed to start installer"); return; }
                StatusText.Text = WpfStrings.L("安装器已启动，主程序即将退出", "Installer started; the app will exit");
                System.Windows.Application.Current.Shutdown();
            }
        }
        catch (Exception ex)
        {
            // Exceptions from any download, check, file copy or launch end up here as a status
            // message rather than escaping the async void handler.
            StatusText.Text = WpfStrings.L("更新失败：", "Update failed: ") + ex.Message;
        }
        finally
        {
            DownloadUpdateButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
