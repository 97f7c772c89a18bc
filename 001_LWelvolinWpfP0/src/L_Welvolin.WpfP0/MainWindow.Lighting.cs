/*
 * Builds the wide-screen lighting page. It decides which lighting channels to show, creates a card
 * for each one, and wires the global idle and battery controls to the owner window.
 * BuildLightingCards is the rebuild entry point, reached on the UI thread through
 * ApplyWideUiVisibilityFromOwner. It first tears down the previous cards' apply timers and inline
 * editors, so those lists describe only the cards currently on screen. Channel availability
 * combines hardware capability flags, backend feature state, owner overrides and per-channel
 * config modes. Inline editor cards borrow the content of a LightEditorWindow and keep that window
 * in _inlineLightEditors so a later rebuild can close it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalleVel.Hardware;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>
/// WpfP0 灯光页：各灯光通道卡片与内联编辑（复用 LightEditorWindow 的 Content）。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Reads a config mode for a channel's UI. "show" forces it visible and "hide" forces it
    /// hidden, both case-insensitive. A missing key or any other value, such as "auto", falls back
    /// to the capability flag; for example "HIDE" with supported true yields false.
    /// </summary>
    private static bool ResolveWideLightVisible(string key, bool supported)
    {
        string mode = CalleVel.AppConfig.GetString(key, null) ?? "auto";
        if (string.Equals(mode, "show", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(mode, "hide", StringComparison.OrdinalIgnoreCase)) return false;
        return supported;
    }
    /// <summary>
    /// Rebinds the inline custom-mode editor and both fan-curve editors to the owner's custom mode
    /// id, or to the globally active mode id when there is no owner. It does nothing when the
    /// custom-mode editor is not a CustomModeWindow or the id is blank, and any exception is
    /// swallowed so the page keeps working.
    /// </summary>
    internal void RefreshCustomModeEditor()
    {
        if (_customModeInlineWindow is not CustomModeWindow customEditor) return;
        try
        {
            string modeId = _owner?.WideCustomModeId ?? CalleVel.Mode.ModeSettings.ActiveModeId;
            if (string.IsNullOrWhiteSpace(modeId)) return;
            customEditor.BindMode(modeId);
            if (_cpuFanInlineWindow is FanCurveWindow cpuFan) cpuFan.SetModeId(modeId, false);
            if (_gpuFanInlineWindow is FanCurveWindow gpuFan) gpuFan.SetModeId(modeId, false);
        }
        catch
        {
            // 刷新失败不影响页面
        }
    }
    private void ApplyWideUiVisibilityFromOwner()
    {
        // Card building touches UI elements, so calls from other threads are queued to the
        // dispatcher asynchronously, while calls on the UI thread run immediately.
        if (Dispatcher.CheckAccess())
        {
            BuildLightingCards();
            RefreshIgpuSaving();
        }
        else Dispatcher.BeginInvoke(() =>
        {
            BuildLightingCards();
            RefreshIgpuSaving();
        });
    }
    private void BuildLightingCards()
    {
        if (LightingCardsGrid == null) return;
        // Pending apply timers from the previous build are stopped before their cards are
        // discarded, so none fire against an editor that is about to be closed.
        foreach (var timer in _lightCardApplyTimers)
            timer.Stop();
        _lightCardApplyTimers.Clear();
        foreach (var editor in _inlineLightEditors)
            editor.Close();
        _inlineLightEditors.Clear();
        // The grid is cleared only after the timers and editors are released, which keeps the
        // lists and the visible cards in step; the global controls are rebuilt on every pass.
        LightingCardsGrid.Children.Clear();
        BuildLightingGlobalControls();
        var hw = WpfBackend.HwOrProgram;
        // Capability detection failures are logged and treated as unsupported rather than assumed.
        // If the effect table cannot be read, or there is no owner, the keyboard effect list is
        // empty and the keyboard card is skipped below.
        bool keyboardHid=false,keyboardWhite=false;try{keyboardHid=WideIsHidKeyboard();keyboardWhite=WideIsWhiteBacklightKeyboard();}catch(Exception ex){Logger.WriteError("[wide-light] 键盘能力判定异常（按不支持处理，⛔ 不伪造能力）："+ex);}LogKeyboardCapabilityDecision(keyboardHid,keyboardWhite);(string Effect,string Title)[] keyboardEffects;try{keyboardEffects=_owner?.WideKeyboardEffects()??Array.Empty<(string,string)>();}catch(Exception ex){Logger.WriteError("[wide-light] 读取键盘效果表失败（本次不建键盘卡，⛔ 不伪造能力）："+ex);keyboardEffects=Array.Empty<(string,string)>();}
        // When MachineIsObtaza holds, the keyboard offers only Single and Rainbow. This applies
        // only when some effects were reported, so an empty table still suppresses the card.
        if(WpfBackend.MachineIsObtaza&&keyboardEffects.Length>0){
        keyboardEffects=new[]{("Single",CalleVel.Properties.Strings.EffectSingle),("Rainbow",CalleVel.Properties.Strings.EffectRainbow)};
        }
        var cards = new[]
        {
            ("Keyboard/Ctrl", WpfP0.Resources.WpfStrings.LightingKeyboard, keyboardEffects),
            ("HidLightbar/Ctrl", WpfP0.Resources.WpfStrings.LightingStrip,
                WpfBackend.MachineIsIntelNuc
                    ? new[] { ("Single", CalleVel.Properties.Strings.EffectSingle), ("Rainbow", CalleVel.Properties.Strings.EffectRainbow) }
                    : LightingCatalog.LightbarEffects),
            ("HidLightbar_Logo/Ctrl", WpfP0.Resources.WpfStrings.LightingLogo, LightingCatalog.CurrentLogoEffects()),
            ("HidLightbar_Hinge/Ctrl", WpfP0.Resources.WpfStrings.LightingHinge, LightingCatalog.HingeEffects),
            ("HidLightbar_Sync/Ctrl", WpfP0.Resources.WpfStrings.LightingSync, LightingCatalog.SyncEffects)
        };
        // Keyboard availability is layered: feature state 1 comes first. When
        // MachineIsNucUmiFamily holds, a connected RGB device or a NUC-only single-zone keyboard
        // also counts. An active EC keyboard then replaces everything with its controllable state,
        // and finally the owner may override. For example, feature state 0 with an RGB device
        // connected gives true, unless the EC keyboard is active and not controllable.
        bool keyboard = WpfBackend.FeatureState("KeyboardLight") == 1;
        if (WpfBackend.MachineIsNucUmiFamily) keyboard=keyboard||WpfBackend.rgb?.IsConnected==true||(hw?.IsNucOnly==true&&WpfBackend.IsNucSingleZoneKeyboard());
        // EC 键盘启用时以其可控状态为准。
        if (WpfBackend.EcKeyboardActiveNow) keyboard = WpfBackend.EcKeyboardControllableNow;
        keyboard = _owner?.ResolveLightChannelForMini("Keyboard/Ctrl", keyboard) ?? keyboard;
        // Each light channel is present when either the hardware profile or the local backend
        // reports it, and the owner can then override it per channel; sync relies on the hardware
        // flag alone.
        bool hasStrip = hw?.SupportsLightbar == true || WpfBackend.LocalLightbarSupported;
        bool strip = _owner?.ResolveLightChannelForMini("HidLightbar/Ctrl", hasStrip) ?? hasStrip;
        bool hasLogo = hw?.SupportsLogoLight == true || WpfBackend.LocalLogoSupported;
        bool logo = _owner?.ResolveLightChannelForMini("HidLightbar_Logo/Ctrl", hasLogo) ?? hasLogo;
        // Strip and logo also pass through a config mode that can force them shown or hidden,
        // while keyboard, hinge and sync use their resolved flags directly.
        bool logoUi = ResolveWideLightVisible("light_logo_ui", logo);
        bool hasHinge = hw?.SupportsHingeLight == true || WpfBackend.LocalHingeSupported;
        bool hasSync = hw?.SupportsSyncLight == true;
        bool hinge = hasHinge, sync = hasSync;
        hinge = _owner?.ResolveLightChannelForMini("HidLightbar_Hinge/Ctrl", hinge) ?? hinge;
        sync = _owner?.ResolveLightChannelForMini("HidLightbar_Sync/Ctrl", sync) ?? sync;
        foreach (var (subKey, title, effects) in cards)
        {
            bool available = subKey == "Keyboard/Ctrl" ? keyboard :
                subKey == "HidLightbar/Ctrl" ? ResolveWideLightVisible("light_strip_ui", strip) :
                subKey == "HidLightbar_Logo/Ctrl" ? logoUi :
                subKey == "HidLightbar_Hinge/Ctrl" ? hinge : sync;
            // A card is built only when its channel has at least one effect and is available.
            if (effects.Length == 0 || !available) continue;
            // The HID and white-backlight flags are passed only for the keyboard card; every other
            // channel gets false for both.
            bool whiteBacklightOnly = string.Equals(subKey, "Keyboard/Ctrl", StringComparison.Ordinal);
            LightingCardsGrid.Children.Add(BuildLightCard(subKey, title, effects,
                whiteBacklightOnly && keyboardHid, whiteBacklightOnly && keyboardWhite));
        }
        // The welcome-effect card is added whenever the keyboard is not detected as
        // white-backlight, even if no keyboard card was built.
        if (!keyboardWhite)
        {
            LightingCardsGrid.Children.Add(BuildWelcomeLightCard());
        }
    }
    private Border BuildWelcomeLightCard()
    {
        var button=new Button{Content="触发迎宾灯效",Style=(Style)FindResource("FlatButton"),HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,10,0,0)};
        // Without an owner the button only reports that the effect is unavailable; otherwise the
        // status text updates after the trigger task finishes.
        button.Click+=async(_,_)=>
        {
            if(_owner==null){StatusText.Text="迎宾灯效不可用";return;}
            await _owner.TriggerWelcomeEffectAsync("宽屏灯光页");
            StatusText.Text="迎宾灯效已触发";
        };
        var stack=new StackPanel();
        stack.Children.Add(new TextBlock{Text="迎宾灯效",Style=(Style)FindResource("CardTitle")});
        stack.Children.Add(new TextBlock{Text="触发一次 GCU 键盘迎宾效果；EC 单分区/白键盘不支持。",Style=(Style)FindResource("MutedText"),Margin=new Thickness(0,6,0,0),TextWrapping=TextWrapping.Wrap});
        stack.Children.Add(button);
        return new Border{Style=(Style)FindResource("Card"),Margin=new Thickness(0,0,0,10),Child=stack};
    }
    private void BuildLightingGlobalControls()
    {
        // Rebuilds the idle-timeout segment buttons from the owner's options, and does nothing
        // when there is no owner or no panel.
        if (_owner is null || LightingIdlePanel is null) return;
        LightingIdlePanel.Children.Clear();
        _lightingIdleButtons.Clear();
        // The button whose seconds equal the current setting starts checked; if no option matches,
        // no button is checked.
        int current = _owner.WideLightIdleSeconds();
        foreach (var option in _owner.WideLightIdleOptions())
        {
            string label = option.Label;
            int target = option.Seconds;
            var button = new ToggleButton
            {
                Content = label,
                Style = (Style)FindResource("SegmentButton"),
                IsChecked = target == current,
                Margin = new Thickness(0, 0, 8, 8)
            };
            // Each button captures its own target. Clicking saves that target through the owner,
            // then unchecks every other button so the group behaves as a single choice.
            button.Click += (_, _) =>
            {
                _owner.WideSetLightIdleSeconds(target);
                foreach (var candidate in _lightingIdleButtons)
                    candidate.IsChecked = ReferenceEquals(candidate, button);
            };
            _lightingIdleButtons.Add(button);
            LightingIdlePanel.Children.Add(button);
        }
        LightingOffBatteryToggle.IsChecked = _owner.WideLightOffOnBattery;
    }
    /// <summary>
    /// Sends the toggle's checked state to the owner, with an indeterminate state counted as off.
    /// </summary>
    private void LightingOffBatteryToggle_Click(object sender, RoutedEventArgs e)
        => _owner?.WideSetLightOffOnBattery(LightingOffBatteryToggle.IsChecked == true);
    private Border BuildInlineEditorCard(string topic, string title, (string Effect, string Title)[] effects,
        bool whiteBacklightOnly)
    {
        // 灯光总开关放在标题行右侧，与窄屏 LightEditorWindow 一样每卡一个总开关。
        var editor = new LightEditorWindow(topic, title, effects, whiteBacklightOnly, ApplyWideLightIntentAsync);
        // The editor window is prepared for inline use and its content is detached so it can be
        // parented inside this card. The window itself stays alive in _inlineLightEditors until
        // the next rebuild closes it.
        editor.PrepareWideInline();
        var preview = editor.Content as UIElement;
        editor.Content = null;          // 摘下来嵌进卡片
        var power = new ToggleButton
        {
            Content = WpfP0.Resources.WpfStrings.PowerOn,
            Style = (Style)FindResource("SegmentButton"),
            IsChecked = editor.PowerOn,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The card's power toggle starts from editor.PowerOn and forwards every click to the
        // editor.
        power.Click += (_, _) => editor.SetPower(power.IsChecked == true);
        var left = new StackPanel();
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titleRow.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("CardTitle"), VerticalAlignment = VerticalAlignment.Center });
        titleRow.Children.Add(power);
        left.Children.Add(titleRow);
        left.Children.Add(new TextBlock
        {
            Text = whiteBacklightOnly
                ? "\u952E\u76D8\u7C7B\u578B\uFF1A\u767D\u5149"
                : WpfP0.Resources.WpfStrings.LightEditorWindow_xaml_Text,
            Style = (Style)FindResource("MutedText"),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        // The grid has three columns: a fixed 280-pixel label column, an auto-sized column left
        // empty here, and the preview taking the remaining width.
        var inlineGrid = new Grid();
        inlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        inlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inlineGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0);
        inlineGrid.Children.Add(left);
        // If the editor had no UIElement content, the card shows only the title side.
        if (preview is not null)
        {
            Grid.SetColumn(preview, 2);
            inlineGrid.Children.Add(preview);
        }
        _inlineLightEditors.Add(editor);
        return new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 10),
            Child = inlineGrid
        };
    }
}
