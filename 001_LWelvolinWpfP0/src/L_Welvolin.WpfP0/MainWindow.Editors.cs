/*
 * Works out which keyboard-lighting editor the window offers, shows light editors and other
 * windows inside the main window, handles the dock buttons, and keeps a maximized window inside
 * the monitor's work area. The capability checks read shared static state from WpfBackend and pick
 * the first rule that matches, in a fixed order. Each inline editor is built as a Window whose
 * content is lifted out and hosted in LightingCardsGrid or the overlay. The source window is kept
 * in a field, so it can be closed when it is replaced or dismissed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfThickness = System.Windows.Thickness;
using WpfVisibility = System.Windows.Visibility;

namespace L_Welvolin.WpfP0;

public partial class MainWindow : Window
{
    /// <summary>
    /// Attribute id for the immersive dark title bar, passed to DwmSetWindowAttribute by
    /// ApplyDarkTitleBar.
    /// </summary>
    private const int DwmUseImmersiveDarkMode = 20;
    /// <summary>
    /// MonitorFromWindow flag that falls back to the nearest monitor, so WideWndProc still gets a
    /// handle when the window is off every screen.
    /// </summary>
    private const uint MonitorDefaultToNearest = 2u;

    /// <summary>
    /// Keys compare case-insensitively with ordinal rules, so "OK" and "ok" map to one brush.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> StatusBrushes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rules apply in order. An active EC keyboard decides alone. A missing hw, Obtaza, Wujie SMU
    /// APU or a GCU zone keyboard type gives false. The NUC/Umi family follows the rgb connection.
    /// A GCU fallback from the policy gives false. Anything else is HID, and any exception counts
    /// as not HID.
    /// </summary>
    private static bool WideIsHidKeyboard()
    {
        CalleVel.Hardware.WelvolinHw? hw = WpfBackend.HwOrProgram;
        try
        {
            // Checked before hw is used, so EC state is honoured even while hw is still null.
            if (WpfBackend.EcKeyboardActiveNow)
                return WpfBackend.EcKeyboardIsHidNow;

            if (hw == null
                || WpfBackend.MachineIsObtaza
                || WpfBackend.MachineIsWujieSmuApu
                || CalleVel.Contracts.KeyboardFirmwareEffects.IsGcuZoneKeyboardPath(hw.Capabilities.KeyboardType))
                return false;

            if (WpfBackend.MachineIsNucUmiFamily)
                return WpfBackend.rgb?.IsConnected ?? false;

            CalleVel.Hardware.KeyboardRgb? rgb = WpfBackend.rgb;
            if (rgb != null
                && CalleVel.Contracts.KeyboardLightPathPolicy.ShouldUseGcuKeyboardFallback(
                    rgb.ControllerAvailability,
                    rgb.IsConnected,
                    WpfBackend.Service != null && WpfBackend.MachineConnected,
                    true))
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Outside the EC path this returns false whenever WideIsHidKeyboard is true, so a keyboard is
    /// never both HID and white there. A keyboard with no visible firmware effects (Visible returns
    /// an empty array, Length 0) is treated as white-backlight only.
    /// </summary>
    private static bool WideIsWhiteBacklightKeyboard()
    {
        CalleVel.Hardware.WelvolinHw? hw = WpfBackend.HwOrProgram;
        try
        {
            if (WpfBackend.EcKeyboardActiveNow)
                return WpfBackend.EcKeyboardIsWhiteNow;

            if (hw == null || !hw.SupportsKeyboard || WideIsHidKeyboard() || WpfBackend.MachineIsObtaza)
                return false;

            if (WpfBackend.MachineIsNucUmiFamily)
                return false;

            if (WpfBackend.MachineIsWujieSmuApu)
                return true;

            return CalleVel.Contracts.KeyboardFirmwareEffects.Visible(hw.Capabilities.KeyboardType).Length == 0;
        }
        catch
        {
            return false;
        }
    }

    private void LogKeyboardCapabilityDecision(bool hidKeyboard, bool whiteKeyboard)
    {
        CalleVel.Hardware.WelvolinHw? hw = WpfBackend.HwOrProgram;
        try
        {
            // -1 and the empty solution stay in the log line when hw is null.
            int keyboardType = -1;
            int firmwareVisible = -1;
            string solution = "";
            bool supportsKeyboard = false;
            bool usesObtaza = false;
            bool wujieSmuApu = false;
            bool gcuZonePath = false;
            if (hw != null)
            {
                keyboardType = hw.Capabilities.KeyboardType;
                solution = hw.KeyboardSolution;
                supportsKeyboard = hw.SupportsKeyboard;
                usesObtaza = WpfBackend.MachineIsObtaza;
                wujieSmuApu = WpfBackend.MachineIsWujieSmuApu;
                gcuZonePath = CalleVel.Contracts.KeyboardFirmwareEffects.IsGcuZoneKeyboardPath(keyboardType);
                firmwareVisible = CalleVel.Contracts.KeyboardFirmwareEffects.Visible(keyboardType).Length;
            }

            // The first matching condition wins. A present hw with SupportsKeyboard false reports
            // that reason even when hidKeyboard is true.
            string reason = hw == null ? "hw=null（后端尚未就绪）"
                : !supportsKeyboard ? "SupportsKeyboard=false（无键盘灯能力）"
                : usesObtaza ? "UsesObtaza=true（固件键盘，走单色/彩虹）"
                : wujieSmuApu ? "WujieSmuApu=true（白色背光：仅电源+亮度）"
                : gcuZonePath ? "IsGcuZoneKeyboardPath=true（固件/HID 回退路径）"
                : hidKeyboard ? "HID 可达（HID 键盘已连接且未回退）"
                : "非 HID 固件键盘";

            Logger.WriteLineIfChanged(
                "wide-light-keyboard-cap",
                $"[wide-light] 键盘能力判定：hid={hidKeyboard} white={whiteKeyboard} hw={(hw == null ? "null" : "ok")} connected={IsWideBackendConnected} KeyboardType={keyboardType} solution={solution} firmwareVisible={firmwareVisible} rgb={(WpfBackend.rgb == null ? "null" : "ok")} 原因={reason}");
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, and the exception is swallowed so logging
            // can't stop the lighting entry from opening.
            Logger.WriteError("[wide-light] 键盘能力判定日志失败（已吞掉，不影响入口）：" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Handed to LightEditorWindow as its apply callback. Without an owner it returns an
    /// already-completed false instead of throwing.
    /// </summary>
    private System.Threading.Tasks.Task<bool> ApplyWideLightIntentAsync(string topic, string effect, int light, int speed, int color, bool on)
    {
        if (_owner == null)
            return System.Threading.Tasks.Task.FromResult(false);

        return _owner.WideApplyLightAsync(topic, effect, light, speed, color, on, false);
    }

    private void OpenWideLightEditor(string topic, string title, (string, string)[] effects, bool whiteBacklightOnly = false)
    {
        try
        {
            Logger.WriteLine("[wide-light] 内联完整灯光编辑器：" + topic + " white=" + whiteBacklightOnly);
            // Attaches the probe's hardware and service first, so the new editor sees the current
            // backend.
            WpfBackend.Attach(_probe?.Hw, _probe?.Service);
            MountInlineLightEditor(new LightEditorWindow(topic, title, effects, whiteBacklightOnly, ApplyWideLightIntentAsync));
        }
        catch (Exception ex)
        {
            Logger.WriteError("[wide-light] 打开完整灯光编辑器失败：" + ex);
            StatusText.Text = string.Format(WpfStrings.StatusLightEditorOpenFailed, ex.Message);
        }
    }

    private void OpenWideHidKeyboardEditor(string title)
    {
        // Needs either a connected backend or an EC that reports a HID keyboard, plus a hardware
        // object from the probe or the backend.
        if ((!IsWideBackendConnected && !WpfBackend.EcKeyboardIsHidNow) || (_probe?.Hw ?? WpfBackend.Hw) == null)
        {
            StatusText.Text = WpfStrings.StatusHidEditorNeedsBackend;
            return;
        }

        try
        {
            WpfBackend.Attach(_probe?.Hw, _probe?.Service);
            // The per-key controller is created once, loaded from config and stored in the shared
            // WpfBackend.rgb, so later calls reuse it.
            if (WpfBackend.rgb == null)
            {
                CalleVel.Hardware.KeyboardRgb perKeyRgb = WpfBackend.CreatePerKeyRgb();
                perKeyRgb.LoadConfig();
                WpfBackend.rgb = perKeyRgb;
            }

            PerKeyRgbView? view = PerKeyRgbView.Attach();
            // A null view returns silently and leaves the status text unchanged.
            if (view == null)
                return;

            MountInlineLightEditor(new HidKeyboardWindow(view));
            Logger.WriteLineIfChanged("wide-light-hid-editor", "[wide-light] HID 键盘编辑器已内联：" + title);
        }
        catch (Exception ex)
        {
            Logger.WriteError("[wide-light] 打开 HID 键盘编辑器失败：" + ex);
            StatusText.Text = string.Format(WpfStrings.StatusHidEditorOpenFailed, ex.Message);
        }
    }

    /// <summary>
    /// Falls back to a modal dialog owned by this window when there is no card grid or the editor's
    /// content is not a UIElement. Otherwise it closes any previous inline editor and replaces the
    /// cards with a back button plus the editor's content. On any error it rebuilds the cards.
    /// </summary>
    private void MountInlineLightEditor(Window editor)
    {
        try
        {
            if (LightingCardsGrid == null || editor.Content is not UIElement editorContent)
            {
                editor.Owner = this;
                editor.ShowDialog();
                return;
            }

            _inlineLightEditorWindow?.Close();
            _inlineLightEditorWindow = editor;
            // A WPF element can have only one logical parent, so the content must be detached from
            // the editor window before it is added to the host panel.
            editor.Content = null;

            StackPanel host = new();
            WpfButton backButton = new()
            {
                Content = WpfStrings.LightInlineBack,
                Style = (Style)FindResource("GhostButton"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new WpfThickness(0, 0, 0, 10),
            };
            backButton.Click += (_, _) => CloseInlineLightEditor();
            host.Children.Add(backButton);
            host.Children.Add(editorContent);
            // Removes the lighting cards; CloseInlineLightEditor regenerates them through
            // RebuildLightingCards.
            LightingCardsGrid.Children.Clear();
            LightingCardsGrid.Children.Add(host);
        }
        catch (Exception ex)
        {
            Logger.WriteError("[wide-light] 内联灯光编辑器失败：" + ex);
            RebuildLightingCards();
        }
    }

    private void CloseInlineLightEditor()
    {
        // The hidden editor window is closed before the cards come back, so at most one inline
        // editor window stays alive.
        _inlineLightEditorWindow?.Close();
        _inlineLightEditorWindow = null;
        RebuildLightingCards();
    }

    private void RebuildLightingCards()
    {
        BuildLightingCards();
    }

    /// <summary>
    /// True only for the two HID lightbar topics, with hw present, not Obtaza, and a Gen3 dGPU. A
    /// null generation is compared as the enum's default value.
    /// </summary>
    private static bool IsGradeLightChannel(string topic)
    {
        CalleVel.Hardware.WelvolinHw? hw = WpfBackend.HwOrProgram;
        if (string.Equals(topic, "HidLightbar/Ctrl", StringComparison.Ordinal)
            || string.Equals(topic, "HidLightbar_Logo/Ctrl", StringComparison.Ordinal))
        {
            if (hw != null && !WpfBackend.MachineIsObtaza)
                return WpfBackend.DgpuGeneration.GetValueOrDefault() == CalleVel.Gpu.DgpuGenerationKind.Gen3;
        }

        return false;
    }

    private static bool EffectSupportsSpeed(string topic, string effect, bool hidKeyboard)
    {
        // HID keyboards and "hid:" effects never show a speed control.
        if (hidKeyboard || effect.StartsWith("hid:", StringComparison.Ordinal))
            return false;

        if (string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal))
            return string.Equals(effect, "Manual", StringComparison.Ordinal);

        // "Static", "Single", "Off" and "TurnedOff" have no speed. For a topic other than
        // Keyboard/Ctrl, an effect such as "Breath" has one.
        return !(effect is "Single" or "Static" or "Off" or "TurnedOff");
    }

    private static (int, int, string) EffectSpeedInfo(string topic, string effect)
    {
        // Keyboard Manual reuses the slider as a colour interval with the range 2 to 10. Every
        // other effect gets 0 to 4 labelled as speed.
        if (string.Equals(topic, "Keyboard/Ctrl", StringComparison.Ordinal)
            && string.Equals(effect, "Manual", StringComparison.Ordinal))
            return (2, 10, WpfStrings.L("色彩间隔", "Color interval"));

        return (0, 4, WpfStrings.Speed);
    }

    /// <summary>
    /// Picks the palette entry with the smallest squared RGB distance, ignoring alpha, and returns
    /// its 1-based position. If the third entry is closest, i is 2 and the result is 3. Strict
    /// less-than keeps the earlier entry on a tie, and an empty palette returns 1.
    /// </summary>
    private static int NearestManualPaletteIndex(System.Drawing.Color color)
    {
        int bestIndex = 1;
        int bestDistance = int.MaxValue;
        for (int i = 0; i < CalleVel.Contracts.LightChannelSettings.ManualPalette.Length; i++)
        {
            System.Drawing.Color candidate = System.Drawing.Color.FromArgb(CalleVel.Contracts.LightChannelSettings.ManualPalette[i]);
            int dr = candidate.R - color.R;
            int dg = candidate.G - color.G;
            int db = candidate.B - color.B;
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestIndex = i + 1;
            }
        }

        return bestIndex;
    }

    private async void WideDock_Click(object sender, RoutedEventArgs e)
    {
        // Buttons carry their action as a string Tag; unknown tags fall through the switch and do
        // nothing.
        if (sender is not WpfButton button || button.Tag is not string action)
            return;

        switch (action)
        {
            case "退出":
                System.Windows.Application.Current.Shutdown();
                return;
            case "设置":
                if (_owner != null)
                    new SettingsWindow(_owner) { Owner = this }.ShowDialog();
                return;
            case "赞助":
                ShowInlineWindow(new SponsorWindow(), "赞助");
                return;
            case "悬浮窗":
            case "诊断":
                // Started without awaiting; RunDockActionAsync updates the status text itself when
                // it finishes.
                _ = RunDockActionAsync(action);
                return;
            case "检查更新":
                if (_owner != null)
                {
                    StatusText.Text = WpfStrings.UpdateChecking;
                    // async void handler: the status shows the checking text until the await
                    // returns, and a toast appears only for a non-blank result.
                    string result = await _owner.WideCheckForUpdatesAsync();
                    StatusText.Text = result;
                    if (!string.IsNullOrWhiteSpace(result))
                        ToastService.Show(result, false);
                }
                return;
        }
    }

    private async System.Threading.Tasks.Task RunDockActionAsync(string name)
    {
        if (_owner == null)
            return;

        await _owner.WideDockActionAsync(name);
        // The executed message appears only after the owner's action completes; nothing is shown
        // when there is no owner.
        StatusText.Text = name + WpfStrings.L(" 已执行", " executed");
    }

    /// <summary>
    /// Moves the window's content into the overlay and keeps the window so InlineOverlayClose_Click
    /// can close it. A window with no UIElement content is closed straight away.
    /// </summary>
    private void ShowInlineWindow(Window window, string title)
    {
        if (window.Content is not UIElement content)
        {
            window.Close();
            return;
        }

        window.Content = null;
        InlineOverlayTitle.Text = title;
        InlineOverlayContent.Content = content;
        InlineOverlay.Visibility = WpfVisibility.Visible;
        _inlineWindow = window;
    }

    private void InlineOverlayClose_Click(object sender, RoutedEventArgs e)
    {
        InlineOverlay.Visibility = WpfVisibility.Collapsed;
        // The content is cleared from the overlay before the source window is closed.
        InlineOverlayContent.Content = null;
        if (_inlineWindow != null)
        {
            _inlineWindow.Close();
            _inlineWindow = null;
        }
    }

    private void CustomMode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            new CustomModeWindow(null) { Owner = this }.ShowDialog();
            // Set after ShowDialog returns, however the dialog was closed.
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_19;
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_20 + ex.Message;
        }
    }

    private void FanCurveCpu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The CPU handler passes true, false and the GPU handler passes false, true, with the
            // same "balanced" first argument.
            new FanCurveWindow("balanced", true, false) { Owner = this }.ShowDialog();
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_21;
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_22 + ex.Message;
        }
    }

    private void FanCurveGpu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            new FanCurveWindow("balanced", false, true) { Owner = this }.ShowDialog();
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_23;
        }
        catch (Exception ex)
        {
            StatusText.Text = WpfStrings.MainWindow_xaml_Text_24 + ex.Message;
        }
    }

    private void ApplyDarkTitleBar(bool dark)
    {
        try
        {
            // The handle is zero until the window's source is created; any failure leaves the
            // title bar as it is, and the DWM return value is ignored.
            nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int value = dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref value, sizeof(int));
        }
        catch
        {
        }
    }

    /// <summary>最大化时把窗口限制在当前显示器的工作区内。</summary>
    private static nint WideWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Any other message, or a null lParam, passes through unhandled.
        if (msg != WM_GETMINMAXINFO || lParam == nint.Zero)
            return nint.Zero;

        try
        {
            WideMinMaxInfo minMax = System.Runtime.InteropServices.Marshal.PtrToStructure<WideMinMaxInfo>(lParam);
            nint monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            WideMonitorInfo info = new() { Size = System.Runtime.InteropServices.Marshal.SizeOf<WideMonitorInfo>() };
            // The maximize position is relative to the monitor's origin. For a 40-pixel taskbar at
            // the top, Work.Top 40 minus Monitor.Top 0 gives MaxPosition.Y 40, and MaxSize.Y
            // becomes the work-area height.
            if (monitor != nint.Zero && GetMonitorInfo(monitor, ref info))
            {
                minMax.MaxPosition.X = info.Work.Left - info.Monitor.Left;
                minMax.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
                minMax.MaxSize.X = info.Work.Right - info.Work.Left;
                minMax.MaxSize.Y = info.Work.Bottom - info.Work.Top;
                // The edited struct must be written back into lParam for Windows to see it;
                // handled is set only after that succeeds.
                System.Runtime.InteropServices.Marshal.StructureToPtr(minMax, lParam, false);
                handled = true;
            }
        }
        catch
        {
        }

        return nint.Zero;
    }

    /// <summary>
    /// Rejects adapters with blank names, virtual display names, or a name containing "Microsoft
    /// Basic" in any case.
    /// </summary>
    internal static bool IsUsableGpuAdapter(CalleVel.Gpu.GpuAdapter adapter)
    {
        return !string.IsNullOrWhiteSpace(adapter.Name)
            && !IsVirtualDisplayName(adapter.Name)
            && !adapter.Name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase);
    }
}
