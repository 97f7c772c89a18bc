/*
 * Handles the display-effect and lighting sections of the window. Toggle and combo handlers send
 * the user's choice either to the service layer or straight to the backend probe, then show the
 * result or roll the switch back. The fill methods choose an effect list for the detected machine
 * (EC keyboard, Obtaza, Intel NUC, HID per-key or firmware codes), fill the combo boxes and select
 * the stored or current effect. While code sets controls, the _syncingDisplayEffect and
 * _syncingLighting flags are raised so change handlers skip those updates. The sync methods read
 * hardware state back into the switches, keep a pending user choice until the device agrees, and
 * CheckLightingIdle turns every light off after input idleness and restores them on new input.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using L_Welvolin.WpfP0.Resources;
using L_Welvolin.WpfP0.Services;
using CalleVel;
using CalleVel.Hardware;
using CalleVel.Properties;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow
{
    async void DisplayEffectSwitch_Click(object sender, RoutedEventArgs e)
    {
        // The sync flag makes this handler skip changes that code makes to the switch. Without a
        // probe there is no backend to apply the effect to.
        if (_syncingDisplayEffect || _backendProbe is null) return;
        bool on = DisplayEffectSwitch.IsChecked == true;
        // The switch stays disabled across the await so a second toggle cannot start another apply
        // before this one returns. Both outcomes re-enable it at the end.
        DisplayEffectSwitch.IsEnabled = false;
        StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_60;
        bool ok;
        string detail;
        // The service layer returns its own detail text. Without it, the probe is called directly,
        // and this handler builds the message and persists display_effect itself, only after a
        // successful apply.
        if (_services != null)
        {
            var result = await _services.Display.ApplyDisplayEffectAsync(on, SelectedDisplayEffectMode());
            ok = result.Ok;
            detail = result.Detail;
        }
        else
        {
            ok = await _backendProbe.ApplyDisplayEffectAsync(on, SelectedDisplayEffectMode());
            detail = on ? WpfStrings.DisplayColorEnhancementOn : WpfStrings.DisplayColorEnhancementOff;
            if (ok)
            {
                AppConfig.Set("display_effect", on ? 1 : 0);
                AppConfig.Flush();
            }
        }
        if (ok)
        {
            StatusText.Text = detail;
        }
        else
        {
            // On failure the switch is put back to its previous state with the sync flag raised,
            // so the rollback is not handled as a new user request.
            _syncingDisplayEffect = true;
            DisplayEffectSwitch.IsChecked = !on;
            _syncingDisplayEffect = false;
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_61;
        }
        // The mode combo and edit button follow the switch's final state, which after a failure is
        // the rolled-back value.
        DisplayEffectCombo.IsEnabled = DisplayEffectSwitch.IsChecked == true;
        DisplayEffectEditButton.IsEnabled = DisplayEffectSwitch.IsChecked == true;
        DisplayEffectSwitch.IsEnabled = true;
    }

    async void DisplayEffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Filling or resetting the combo from code also raises SelectionChanged, and the sync flag
        // makes those calls return early.
        if (_syncingDisplayEffect || _backendProbe is null) return;
        await ApplySelectedDisplayEffectModeAsync();
    }

    void DisplayEffectEdit_Click(object sender, RoutedEventArgs e)
    {
        // The probe is copied once, so the null check and the status request use the same
        // instance.
        var probe = _backendProbe;
        if (probe?.Service == null)
        {
            StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_64;
            return;
        }
        var editor = new DisplayEffectEditorWindow(SelectedDisplayEffectMode()) { Owner = this };
        // ShowDialog blocks until the editor closes. The status is then requested again and the
        // controls are rebuilt so they show any change made in the dialog.
        editor.ShowDialog();
        probe.RequestDisplayEffectStatusAsync();
        InitScreenColorControls();
    }

    // 按机型显示 Logo 效果列表：Obtaza 只有服务方的灯光预设。
    static (string Code, string Name)[] CurrentLogoEffectsForBackend()
        => EffectsForCurrentBackend(LightingCatalog.CurrentLogoEffects());

    /// <summary>
    /// On Obtaza the given list is ignored and the result is always Single and Rainbow. For
    /// example, a five-entry Logo list becomes those two. Other machines get the input array
    /// unchanged.
    /// </summary>
    static (string Code, string Name)[] EffectsForCurrentBackend((string Code, string Name)[] effects)
        => WpfBackend.MachineIsObtaza
            ? new[]
            {
                ("Single", Strings.EffectSingle),
                ("Rainbow", Strings.EffectRainbow),
            }
            : effects;

    /// <summary>
    /// The order of checks sets precedence: EC keyboard first, then Obtaza, then Wujie SMU APU with
    /// Single only, and last the firmware list filtered by keyboard type, using type 0 when no
    /// hardware is known.
    /// </summary>
    static (string Code, string Name)[] KeyboardEffectsForCurrent()
    {
        var hw = WpfBackend.Hw;
        if (EcKeyboardActive) return EcKeyboardEffects();
        // An empty array is enough here because, on Obtaza, EffectsForCurrentBackend returns its
        // fixed pair whatever it is given.
        if (WpfBackend.MachineIsObtaza) return EffectsForCurrentBackend(Array.Empty<(string, string)>());
        if (WpfBackend.MachineIsWujieSmuApu) return new[] { ("Single", Strings.EffectSingle) };
        return LightingFacts.VisibleFirmwareKeyboardEffects(hw?.Capabilities.KeyboardType ?? 0).ToArray();
    }

    static (string Code, string Name)[] EcKeyboardEffects()
    {
        // Single-zone wins over white. A controller that is neither gets an empty list, so callers
        // must handle zero effects.
        if (EcKeyboardSingleZone) return LightingFacts.SingleZoneFirmwareKeyboardEffects.ToArray();
        if (EcKeyboardWhite) return new[] { ("Single", WpfStrings.LightSingleWhiteBacklight) };
        return Array.Empty<(string, string)>();
    }

    // 已存效果码不在可见列表内时，归一化只在属于最新一代 DGPU 的非 Obtaza 机器上生效。
    // 较旧机型必须保留自己的已存效果码。
    void FillEffects(ComboBox combo, (string Code, string Name)[] effects, string topic)
    {
        // effects[0] is read for the fallback code, so callers pass at least one effect.
        combo.Items.Clear();
        // Without a service, the current code is the first effect's code, so row 0 is selected.
        var current = _services?.Lighting.LoadChannelEffect(topic, effects[0].Code) ?? effects[0].Code;
        int select = 0;
        bool found = false;
        for (int i = 0; i < effects.Length; i++)
        {
            combo.Items.Add(new ComboBoxItem { Content = effects[i].Name, Tag = effects[i].Code });
            // Codes are compared ordinally and case-sensitively. The loop does not break, so with
            // duplicate codes the last match is selected.
            if (string.Equals(effects[i].Code, current, StringComparison.Ordinal))
            {
                select = i;
                found = true;
            }
        }
        // Example: stored "Wave" is not in [Single, Rainbow] on a non-Obtaza Awjx machine, so
        // config is rewritten to "Single". On other machines the stored code is left alone, and in
        // both cases row 0 is shown.
        if (!found && WpfBackend.Hw is { UsesObtaza: false }
            && WpfBackend.DgpuGeneration == CalleVel.Gpu.DgpuGenerationKind.Awjx)
        {
            try { SaveChannelEffect(topic, effects[0].Code); }
            catch
            {
                // The visible row is repaired even if config cannot be written.
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = select;
    }

    // 从已存配置读回通道电源状态。
    bool LoadChannelPower(string topic, string defaultEffect)
    {
        try
        {
            // A missing service, and any exception from the read, both show the channel as off.
            return _services?.Lighting.LoadChannelPower(topic).On ?? false;
        }
        catch
        {
            return false;
        }
    }
    // 灯带列表：Intel NUC 只列单色/彩虹，其余机型用默认列表。
    static (string Code, string Name)[] CurrentLightbarEffectsForBackend()
    {
        _ = WpfBackend.Hw; // 等后台能力探测
        if (WpfBackend.MachineIsIntelNuc)
            return new[]
            {
                ("Single", Strings.EffectSingle),
                ("Rainbow", Strings.EffectRainbow),
            };
        return LightingCatalog.LightbarEffects;
    }

    void FillLightChannelEffects()
    {
        // The flag stays raised while all four combos are filled and their visibility is set. The
        // finally block clears it even if a fill throws.
        _syncingLighting = true;
        try
        {
            // Each topic string is the config key that FillEffects reads the stored effect from
            // and may rewrite.
            FillEffects(LightStripEffectCombo, EffectsForCurrentBackend(CurrentLightbarEffectsForBackend()), "HidLightbar/Ctrl");
            FillEffects(LogoEffectCombo, CurrentLogoEffectsForBackend(), "HidLightbar_Logo/Ctrl");
            FillEffects(LightHingeEffectCombo, EffectsForCurrentBackend(LightingCatalog.HingeEffects), "HidLightbar_Hinge/Ctrl");
            FillEffects(LightSyncEffectCombo, EffectsForCurrentBackend(LightingCatalog.SyncEffects), "HidLightbar_Sync/Ctrl");
            ApplyLightChannelBackendVisibility();
        }
        finally
        {
            _syncingLighting = false;
        }
    }
    // —— EC 直接键盘灯：单区/单色白灯 ——
    static bool EcKeyboardActive => EcKeyboardFacts.Active;
    static bool EcKeyboardHid => EcKeyboardFacts.Hid;
    static bool EcKeyboardWhite => EcKeyboardFacts.White;
    static bool EcKeyboardSingleZone => EcKeyboardFacts.SingleZone;
    static bool EcKeyboardControllable => EcKeyboardFacts.Controllable;
    static string EcKeyboardKind => EcKeyboardFacts.Kind;

    /// <summary>
    /// These wrappers do nothing or return false when no service layer is attached.
    /// </summary>
    void EnsureEcKeyboardReady() => _services?.Lighting.EnsureEcKeyboardReady();

    // 直接下发 EC 键盘灯。
    bool ApplyEcKeyboard(string effect, bool on, int? light = null)
        => _services?.Lighting.ApplyEcKeyboard(effect, on, light) ?? false;

    bool ApplyEcWhiteKeyboard(int level)
        => _services?.Lighting.ApplyEcWhiteKeyboard(level) ?? false;

    bool ApplyEcHotkeyBrightness(int level) => _services?.Lighting.ApplyEcHotkeyBrightness(level) ?? false;
    // 开关显示跟随服务解析出的键盘灯状态。
    void SyncEcKeyboardSwitch()
    {
        // With no service, or when the service resolves no state, the switch keeps its current
        // value.
        if (_services?.Lighting.ResolveKeyboardSwitchState() is not { } on) return;
        _syncingLighting = true;
        try { KeyboardLightSwitch.IsChecked = on; }
        finally { _syncingLighting = false; }
    }

    // 当前键盘灯是否走 HID 通道，由 KeyboardChannelPolicy 按当前硬件判定。
    static bool IsHidKeyboard()
    {
        _ = WpfBackend.HwOrProgram;
        return KeyboardChannelPolicy.IsHidKeyboard(WpfBackend.HwOrProgram);
    }

    // 灯带/Logo/铰链/同步：Obtaza 机型收起效果下拉与编辑按钮。
    void ApplyLightChannelBackendVisibility()
    {
        // One visibility value is applied to all eight effect combos and edit buttons: collapsed
        // on Obtaza, visible elsewhere.
        var v = WpfBackend.MachineIsObtaza ? Visibility.Collapsed : Visibility.Visible;
        LightStripEffectCombo.Visibility = v;
        LightStripEditButton.Visibility = v;
        LogoEffectCombo.Visibility = v;
        LogoLightEditButton.Visibility = v;
        LightHingeEffectCombo.Visibility = v;
        LightHingeEditButton.Visibility = v;
        LightSyncEffectCombo.Visibility = v;
        LightSyncEditButton.Visibility = v;
    }

    void FillKeyboardEffects()
    {
        _syncingLighting = true;
        try
        {
            KeyboardEffectCombo.Items.Clear();
            var hw = WpfBackend.Hw;
            // In HID mode the Tag is "hid:" plus the numeric mode, which keeps HID entries
            // distinct from plain effect-code tags.
            if (IsHidKeyboard()) {
                // HID 键盘：列出可见的亮度模式，并选中固件当前的模式。
                WpfBackend.EnsurePerKeyRgbConfig();
                var effects = LightingCatalog.VisibleHidEffects(hw?.Capabilities.KeyboardType ?? 0);
                var rgb = WpfBackend.rgb;
                // Example: rgb is null and effects are [(3, …), (5, …)], so currentMode is 3 and
                // row 0 is selected. With an empty list the fallback mode is 1.
                int currentMode = (rgb != null) ? rgb.KbHidMode : (effects.Length != 0 ? effects[0].Item1 : 1);
                int selectIdx = 0;
                for (int i = 0; i < effects.Length; i++)
                {
                    var (mode, name) = effects[i];
                    KeyboardEffectCombo.Items.Add(new ComboBoxItem
                    {
                        Content = name,
                        Tag = "hid:" + mode.ToString(),
                    });
                    if (mode == currentMode) selectIdx = i;
                }
                if (KeyboardEffectCombo.Items.Count > 0)
                    KeyboardEffectCombo.SelectedIndex = selectIdx;
                // Returning from inside try still runs finally, so the sync flag is cleared on the
                // HID path too.
                return;
            }
            // 非 HID 机型：按效果码列出并选中已存效果。
            var effs = KeyboardEffectsForCurrent();
            // When the list is empty the fallback "Single" is still passed as the default for the
            // stored lookup. Unlike FillEffects, an unmatched code is not written back.
            var fb = effs.Length > 0 ? effs[0].Code : "Single";
            var current = _services?.Lighting.LoadChannelEffect("Keyboard/Ctrl", fb) ?? fb;
            int sel = 0;
            for (int i = 0; i < effs.Length; i++)
            {
                KeyboardEffectCombo.Items.Add(new ComboBoxItem
                {
                    Content = effs[i].Name,
                    Tag = effs[i].Code,
                });
                if (string.Equals(effs[i].Code, current, StringComparison.Ordinal)) sel = i;
            }
            if (KeyboardEffectCombo.Items.Count > 0)
                KeyboardEffectCombo.SelectedIndex = sel;
        }
        finally
        {
            _syncingLighting = false;
        }
    }

    void SyncLightSwitchesFromHardware()
    {
        var hw = _backendProbe?.Hw;
        // Nothing is synced without probed hardware or a connected machine, so switches keep their
        // last values.
        if (hw == null || !WpfBackend.MachineConnected) return;
        bool suspended = WpfBackend.IsLightingTemporarilySuspended;
        _syncingLighting = true;
        try
        {
            // HID keyboards prefer the per-key RGB power flag and fall back to the hardware
            // KeyboardPower when no RGB state exists.
            bool wire = IsHidKeyboard()
                ? WpfBackend.rgb?.KbPowerOn ?? hw.KeyboardPower
                : hw.KeyboardPower;
            // A pending user action locally supersedes the wire poll until the
            // device agrees.
            if (_pendingKeyboardPower is { } intended)
            {
                // While the device still differs, the intended value is shown. Once they match,
                // the pending value is cleared and the normal decision takes over.
                if (wire != intended)
                {
                    KeyboardLightSwitch.IsChecked = intended;
                }
                else
                {
                    _pendingKeyboardPower = null;
                    KeyboardLightSwitch.IsChecked = WpfBackend.LightSwitchOn(
                        KeyboardLightingDecision.ShouldWrite(WpfBackend.MachineConnected, wire),
                        suspended);
                }
            }
            else if (_services?.Lighting.ResolveKeyboardSwitchState() is { } controlState && IsHidKeyboard())
            {
                // Only on HID keyboards does the service's resolved state win over the wire value.
                // While lighting is suspended the switch shows off.
                KeyboardLightSwitch.IsChecked = controlState && !suspended;
            }
            else
            {
                // Obtaza shows the raw wire state. Other machines pass it through ShouldWrite
                // first.
                bool shouldWrite = WpfBackend.MachineIsObtaza
                    ? wire
                    : KeyboardLightingDecision.ShouldWrite(WpfBackend.MachineConnected, wire);
                KeyboardLightSwitch.IsChecked = WpfBackend.LightSwitchOn(shouldWrite, suspended);
            }
            // 灯带/Logo/铰链/同步的开态从 QuickSwitches 读回。
            SetSwitchFromQuick("lightbar", LightStripSwitch, suspended, 0);
            SetSwitchFromQuick("logolight", LogoLightSwitch, suspended, 1);
            SetSwitchFromQuick("hingelight", LightHingeSwitch, suspended, 2);
            SetSwitchFromQuick("synclight", LightSyncSwitch, suspended, 3);
        }
        finally
        {
            _syncingLighting = false;
        }
    }

    // 只读：从 QuickSwitches 映射更新开关。
    void SetSwitchFromQuick(string key, CheckBox target, bool suspended, int index)
    {
        var hw = WpfBackend.HwOrProgram;
        // A missing dictionary or key leaves the checkbox unchanged.
        if (hw.QuickSwitches == null || !hw.QuickSwitches.TryGetValue(key, out bool onOff)) return;
        // The suspension-adjusted value is what gets compared with the pending intent, so a
        // suspended channel reads as off.
        bool wire = WpfBackend.LightSwitchOn(onOff, suspended);
        // 保持本地待确认的开关态，直到硬件读回匹配。
        if (_pendingChannelPower[index] is { } intended)
        {
            if (wire != intended) return; // 硬件尚未收敛，保留本地意图
            _pendingChannelPower[index] = null; // 已收敛
        }
        target.IsChecked = wire;
    }

    void InitLightingControls()
    {
        // LWELVOLIN_DISABLE_KB_LIGHT=1：诊断开关，跳过灯光控件初始化。
        if (string.Equals(Environment.GetEnvironmentVariable("LWELVOLIN_DISABLE_KB_LIGHT"), "1", StringComparison.Ordinal)) return;
        LightOffOnBatteryCheck.IsChecked = AppConfig.Is("lighting_off_on_battery");
        FillKeyboardEffects();
        FillLightChannelEffects();
        try
        {
            // Any exception while reading hardware keyboard power shows the switch as off.
            KeyboardLightSwitch.IsChecked = _backendProbe?.Hw?.KeyboardPower ?? false;
        }
        catch
        {
            KeyboardLightSwitch.IsChecked = false;
        }
        // 灯带/Logo/铰链/同步：按已存电源状态显示。
        LightStripSwitch.IsChecked = LoadChannelPower("HidLightbar/Ctrl", LightingCatalog.LightbarEffects[0].Item1);
        LogoLightSwitch.IsChecked = LoadChannelPower("HidLightbar_Logo/Ctrl", CurrentLogoEffectsForBackend()[0].Code);
        LightHingeSwitch.IsChecked = LoadChannelPower("HidLightbar_Hinge/Ctrl", LightingCatalog.HingeEffects[0].Item1);
        LightSyncSwitch.IsChecked = LoadChannelPower("HidLightbar_Sync/Ctrl", LightingCatalog.SyncEffects[0].Item1);
        FillLightIdleOptions();
    }

    // ---------------------------------------------------------------
    // 空闲自动关闭键盘灯 + 电池关闭。
    // ---------------------------------------------------------------

    void FillLightIdleOptions()
    {
        _syncingLighting = true;
        try
        {
            LightIdleCombo.Items.Clear();
            // Example: with auto-off options of 0, 10, 30 and 60 seconds, a Xingyao keyboard lists
            // only 0 and 10.
            bool xy = XingyaoQuickApplicable();
            int current = _services?.Lighting.LightIdleSeconds ?? AppConfig.Get("lighting_idle_seconds", 0);
            foreach (var opt in LightingCatalog.KeyboardAutoOffOptions)
            {
                // 星耀键盘只有关/10 秒两档 ⇒ 其余档不列出。
                if (xy && opt.Seconds != 0 && opt.Seconds != 10) continue;
                LightIdleCombo.Items.Add(new ComboBoxItem { Content = opt.Label, Tag = opt.Seconds.ToString() });
            }
            // Row 0 is the default and is replaced by the row whose tag equals the stored seconds.
            // A stored 30 on Xingyao has no row, so row 0 stays.
            LightIdleCombo.SelectedIndex = 0;
            foreach (var o in LightIdleCombo.Items)
            {
                if (o is ComboBoxItem it && int.TryParse(it.Tag as string, out int v) && v == current)
                { LightIdleCombo.SelectedItem = it; break; }
            }
        }
        finally { _syncingLighting = false; }
    }

    void LightIdleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLighting || LightIdleCombo.SelectedItem is not ComboBoxItem it) return;
        if (!int.TryParse(it.Tag as string, out int seconds)) return;
        if (XingyaoQuickApplicable())
        {
            // 星耀：走 WMAA 键盘睡眠超时设置。
            bool keepOn = seconds <= 0;
            // If the WMAA call fails, the config is not saved and the error is shown.
            if (!WpfBackend.XingyaoSetKeyboardSleepTimeout(keepOn, out var err))
            {
                StatusText.Text = "星耀键盘睡眠设置失败：" + err;
                return;
            }
            AppConfig.Set("lighting_idle_seconds", seconds); AppConfig.Flush();
            StatusText.Text = keepOn ? "键盘灯：常亮（星耀 WMAA）" : "键盘灯：10 秒后关闭（星耀 WMAA）";
            Logger.WriteError("[xingyao-quick] " + err);
            return;
        }
        WideSetLightIdleSeconds(seconds);
        // From 60 seconds up, the status uses whole minutes by integer division, so 90 shows as 1
        // minute. Below that, seconds are shown as is.
        StatusText.Text = seconds <= 0 ? WpfStrings.LightAutoOffOff
            : WpfStrings.LightAutoOffPrefix + (seconds >= 60 ? (seconds / 60) + WpfStrings.UnitMinutesSuffix : seconds + WpfStrings.UnitSecondsSuffix);
    }

    void LightOffOnBattery_Click(object sender, RoutedEventArgs e)
    {
        bool on = LightOffOnBatteryCheck.IsChecked == true;
        // The checkbox value is persisted immediately. This handler only stores the flag and
        // changes no light.
        AppConfig.Set("lighting_off_on_battery", on ? 1 : 0); AppConfig.Flush();
        StatusText.Text = on ? WpfStrings.LightOffOnBatteryOn : WpfStrings.LightOffOnBatteryOff;
    }

    void KeyboardLightEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_backendProbe == null) { StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_65; return; }
        // The probe's hardware and service are attached to WpfBackend before any channel decision,
        // because the EC, HID and per-key checks below read backend state.
        WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
        var hw = _backendProbe.Hw;
        if (EcKeyboardActive && !EcKeyboardHid)
        {
            // EC 直接模式：单区/白灯用单色编辑器。
            if (!EcKeyboardControllable)
            {
                // An EC controller that cannot be driven only reports its kind in the status line
                // and opens no editor.
                StatusText.Text = WpfStrings.L("EC 模式暂不支持本机键盘灯（", "EC mode: keyboard light not supported (") + EcKeyboardKind + ")";
                return;
            }
            try
            {
                // Each apply from the single-colour editor is forwarded to WideApplyLightAsync
                // with the final argument false.
                var singleWindow = new LightEditorWindow("Keyboard/Ctrl",
                    WpfStrings.HidKeyboardWindow_Text_9, EcKeyboardEffects(), EcKeyboardWhite,
                    (applyTopic, applyEffect, applyLight, applySpeed, applyColor, applyOn) =>
                        WideApplyLightAsync(applyTopic, applyEffect, applyLight, applySpeed, applyColor, applyOn, false))
                { Owner = this };
                singleWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // A failure to open the editor is logged, and the keyboard switch is still
                // resynced afterwards.
                Logger.WriteError("[gcu-ec-kbd] 打开键盘灯编辑器失败：" + ex.Message);
            }
            SyncEcKeyboardSwitch();
            return;
        }
        // Known hardware that is not HID uses the effect-code editor. HID keyboards and the case
        // with no hardware fall through to the per-key editor.
        if (hw != null && !IsHidKeyboard())
        {
            // 非 HID 机型：按效果码编辑。
            OpenLightEditor("Keyboard/Ctrl", WpfStrings.HidKeyboardWindow_Text_9, EffectsForCurrentBackend(KeyboardEffectsForCurrent()));
            return;
        }
        // HID 机型：打开逐键 RGB 编辑器。
        var rgb = WpfBackend.EnsurePerKeyRgb();
        // The per-key path stops with a status message when no RGB state can be created.
        if (rgb == null) { StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_66; return; }
        var view = PerKeyRgbView.Attach();
        if (view != null)
        {
            var w = new HidKeyboardWindow(view) { Owner = this };
            w.ShowDialog();
        }
        FillKeyboardEffects();                         // 重填下拉
    }

    void LogoLightEdit_Click(object sender, RoutedEventArgs e)
    {
        if (_backendProbe == null) { StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_67; return; }
        // The backend is attached before the editor opens so the Logo editor uses the current
        // hardware and service.
        WpfBackend.Attach(_backendProbe.Hw, _backendProbe.Service);
        OpenLightEditor("HidLightbar_Logo/Ctrl", WpfStrings.LightTitleLogo, CurrentLogoEffectsForBackend());
    }

    // 空闲超过设定秒数 ⇒ 关闭全部灯光；检测到新输入 ⇒ 恢复。
    void CheckLightingIdle()
    {
        // Power reconciliation runs on every tick, even when no probe exists.
        ReconcileLightingPowerAsync();
        if (_backendProbe == null) return;
        int seconds = _services?.Lighting.LightIdleSeconds ?? AppConfig.Get("lighting_idle_seconds", 0);
        // A connected GCU outside EC mode uses its own idle timer. Any suspension started by this
        // path is lifted first so the two mechanisms do not overlap.
        if (seconds > 0 && WpfBackend.MachineGcuConnected && !GcuEcMode.IsEcMode)
        {
            if (_lightingIdleSuspended)
            {
                _lightingIdleSuspended = false;
                WpfBackend.LightingIdleSuspended = false;
                RestoreAllLightsAsync();
            }
            ReconcileGcuLightIdleTimer(seconds);
            return;
        }

        // Example: 30 seconds polls every 1 s, while 0 or 120 seconds polls every 2 s. The
        // interval is only reassigned when it changes.
        var wantInterval = seconds > 0 && seconds < 60 ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(2);
        if (_lightingIdleTimer.Interval != wantInterval) _lightingIdleTimer.Interval = wantInterval;
        if (seconds <= 0)
        {
            // 功能关闭：若处于空闲关灯状态则恢复灯光。
            if (_lightingIdleSuspended)
            {
                _lightingIdleSuspended = false;
                WpfBackend.LightingIdleSuspended = false;
                RestoreAllLightsAsync();
            }
            MaybeKeepAliveKeyboardLight();
            return;
        }
        // System-wide time since the last user input, not time inside this window.
        double idleSec = NativeMethods.GetIdleTime().TotalSeconds;

        if (!_lightingIdleSuspended && idleSec >= seconds)
        {
            _lightingIdleSuspended = true;
            WpfBackend.LightingIdleSuspended = true;
            // The five switch states are captured before the lights are turned off, so the on/off
            // state at the moment of suspension is kept.
            _lightingIdleSwitchSnapshot = new[]
            {
                KeyboardLightSwitch.IsChecked == true,
                LightStripSwitch.IsChecked == true,
                LogoLightSwitch.IsChecked == true,
                LightHingeSwitch.IsChecked == true,
                LightSyncSwitch.IsChecked == true,
            };
            Logger.WriteError($"[light] 空闲关灯：已空闲 {idleSec:0} 秒 ≥ {seconds} 秒 ⇒ 关闭全部灯光（键盘/灯带/Logo/铰链/同步）");
            TurnOffAllLightsAsync();
        }
        else if (_lightingIdleSuspended && idleSec < Math.Max(5, seconds / 2))
        {
            _lightingIdleSuspended = false;
            WpfBackend.LightingIdleSuspended = false;
            Logger.WriteError($"[light] 空闲关灯：检测到新输入（空闲 {idleSec:0} 秒）⇒ 恢复全部灯光");
            RestoreAllLightsAsync();
        }
    }
}
