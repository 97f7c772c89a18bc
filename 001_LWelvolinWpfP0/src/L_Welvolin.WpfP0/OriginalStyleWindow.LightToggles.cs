/*
 * Keeps the lighting and display-effect hardware in step with the window's switches and combo
 * boxes. Restores after the window is shown or the system resumes share one generation counter, so
 * the latest request cancels the pending attempts of any earlier one. A switch click goes through
 * the service layer (_services) when one exists and otherwise through the backend probe. In both
 * paths an effect is applied only after the light's power-on succeeds.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using L_Welvolin.WpfP0.Services;
using System.Windows.Threading;
using System.Web;
using L_Welvolin.WpfP0.Infrastructure;
using Microsoft.Win32;
using System.Text.Json;
using CalleVel;
using L_Welvolin.WpfP0.Resources;
using Forms = System.Windows.Forms;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBlock = System.Windows.Controls.TextBlock;
using MenuItem = System.Windows.Controls.MenuItem;
using Image = System.Windows.Controls.Image;
using Screen = System.Windows.Forms.Screen;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Color = System.Windows.Media.Color;
using ListViewItem = System.Windows.Controls.ListViewItem;

namespace L_Welvolin.WpfP0;

public partial class OriginalStyleWindow : Window
{
    #region Lighting reassert on show / resume

    /// <summary>
    /// Incremented by every show or resume reassert on the UI thread. Each pending attempt keeps
    /// the value current when it was scheduled and gives up once the field has moved on, so a
    /// resume cancels a show's pending restores and the reverse.
    /// </summary>
    private int _lightingReassertGeneration;

    /// <summary>
    /// Re-apply the current lighting setting a few times after the window is shown.
    /// A newer reassert request cancels the pending restores of an older one.
    /// </summary>
    private void ReassertLightingOnShow()
    {
        int generation = ++_lightingReassertGeneration;
        _ = Task.Run(async () =>
        {
            // The delays run one after another, so restores fire about 20 s and 65 s after the
            // call.
            foreach (int delaySeconds in new[] { 20, 45 })
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));

                // BeginInvoke only queues the restore on the UI thread and returns, so the next
                // delay starts without waiting for the restore to finish.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // Compared on the UI thread, where the counter is written, so a newer request
                    // made in the meantime is always seen.
                    if (generation != _lightingReassertGeneration)
                    {
                        return;
                    }

                    await RestoreLightingOnStartupAsync();
                }));
            }
        });
    }

    /// <summary>
    /// Re-apply the persisted lighting state after the system wakes, with
    /// increasing delays between the attempts.
    /// </summary>
    private async void OnSystemResumed(object? sender, EventArgs e)
    {
        // Delays of 6, 15 and 30 s accumulate, so attempts fire roughly 6 s, 21 s and 51 s after
        // resume.
        int generation = ++_lightingReassertGeneration;
        foreach (int delaySeconds in new[] { 6, 15, 30 })
        {
            await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            // Unlike the show path, a stale resume loop stops entirely instead of skipping single
            // attempts.
            if (generation != _lightingReassertGeneration)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // The restore task is discarded, so the loop moves on to its next delay without
                // awaiting it.
                _ = RestoreLightingOnStartupAsync();
            });
        }
    }

    #endregion

    #region Display effect

    /// <summary>
    /// Has two paths. With _services present it sends the mode and the switch state and reports
    /// status only when enabling. Otherwise it saves the mode and then applies the profile only
    /// when the switch is on. In that path, turning the switch off sends nothing to the backend.
    /// </summary>
    private async Task ToggleDisplayEffectAsync()
    {
        // Checked before the service path, so a null _backendProbe makes the method do nothing
        // even when _services exists.
        if (_backendProbe is null) return;

        string mode = SelectedDisplayEffectMode();

        if (_services is not null)
        {
            bool enabled = DisplayEffectSwitch.IsChecked == true;
            var result = await _services.Display.SetDisplayEffectModeAsync(mode, enabled);
            if (enabled)
            {
                StatusText.Text = result.Ok
                    ? WpfStrings.OriginalStyleWindow_xaml_Text_62 + ((DisplayEffectCombo.SelectedItem as ComboBoxItem)?.Content)
                    : WpfStrings.OriginalStyleWindow_xaml_Text_63;
            }

            return;
        }

        // A blank mode is not written over the stored setting. A non-blank one is saved and
        // flushed whether the switch is on or off.
        if (!string.IsNullOrWhiteSpace(mode))
        {
            AppConfig.Set("display_effect_mode", mode);
            AppConfig.Flush();
        }

        if (DisplayEffectSwitch.IsChecked == true)
        {
            if (await _backendProbe.ApplyDisplayEffectProfileAsync(mode))
            {
                // Status is requested only after the profile reports success.
                await _backendProbe.RequestDisplayEffectStatusAsync();
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_62 + ((DisplayEffectCombo.SelectedItem as ComboBoxItem)?.Content);
            }
            else
            {
                StatusText.Text = WpfStrings.OriginalStyleWindow_xaml_Text_63;
            }
        }
    }

    #endregion

    #region Light switches

    /// <summary>
    /// Returns true only if power succeeded and, when requested, the effect also succeeded. A
    /// failed power-on skips the effect. A missing selection or a non-string Tag falls back to
    /// "Single".
    /// </summary>
    private async Task<bool> ToggleLightHingeAsync(bool restoreEffect)
    {
        if (_backendProbe is null) return false;

        string effect = (LightHingeEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Single";

        if (LightHingeSwitch.IsChecked == true)
        {
            bool on = await SetLightPowerServiceAsync("HidLightbar_Hinge/Ctrl", true);
            if (on && restoreEffect)
            {
                on = await SetHingeEffectServiceAsync(effect);
            }

            return on;
        }

        // Turning off sends only the power command and leaves the effect as it is.
        return await SetLightPowerServiceAsync("HidLightbar_Hinge/Ctrl", false);
    }

    /// <summary>
    /// Same sequence as the hinge, on the "HidLightbar/Ctrl" path with the lightbar effect call.
    /// </summary>
    private async Task<bool> ToggleLightStripAsync(bool restoreEffect)
    {
        if (_backendProbe is null) return false;

        string effect = (LightStripEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Single";

        if (LightStripSwitch.IsChecked == true)
        {
            bool on = await SetLightPowerServiceAsync("HidLightbar/Ctrl", true);
            if (on && restoreEffect)
            {
                on = await SetLightbarEffectServiceAsync(effect);
            }

            return on;
        }

        return await SetLightPowerServiceAsync("HidLightbar/Ctrl", false);
    }

    /// <summary>
    /// Same sequence as the hinge, on the "HidLightbar_Sync/Ctrl" path with the sync effect call.
    /// </summary>
    private async Task<bool> ToggleLightSyncAsync(bool restoreEffect)
    {
        if (_backendProbe is null) return false;

        string effect = (LightSyncEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Single";

        if (LightSyncSwitch.IsChecked == true)
        {
            bool on = await SetLightPowerServiceAsync("HidLightbar_Sync/Ctrl", true);
            if (on && restoreEffect)
            {
                on = await SetSyncEffectServiceAsync(effect);
            }

            return on;
        }

        return await SetLightPowerServiceAsync("HidLightbar_Sync/Ctrl", false);
    }

    #endregion

    #region Toggle switches

    /// <summary>
    /// Chooses the action by the sender's element Name. Any other name, or a sender that is not a
    /// FrameworkElement, does nothing.
    /// </summary>
    private async void ToggleSwitch_Click(object sender, RoutedEventArgs e)
    {
        switch ((sender as FrameworkElement)?.Name)
        {
            case "LightHingeSwitch":
                if (_services is not null)
                {
                    bool on = LightHingeSwitch.IsChecked == true;
                    // The service path uses the device name without the "/Ctrl" suffix that the
                    // probe path uses.
                    ServiceResult r = await _services.Lighting.SetLightPowerAsync("HidLightbar_Hinge", on);
                    // The effect plays only when turning on and the power call succeeded. Its own
                    // result is ignored.
                    if (r.Ok && on)
                    {
                        string effect = (LightHingeEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Single";
                        await _services.Lighting.PlayLightEffectAsync(effect);
                    }
                    break;
                }

                // Probe path. Its success flag is ignored here, so a failure does not change the
                // switch or the status text.
                await ToggleLightHingeAsync(restoreEffect: true);
                break;
            case "LightStripSwitch":
                if (_services is not null)
                {
                    bool on = LightStripSwitch.IsChecked == true;
                    ServiceResult r = await _services.Lighting.SetLightPowerAsync("HidLightbar", on);
                    if (r.Ok && on)
                    {
                        string effect = (LightStripEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Single";
                        await _services.Lighting.PlayLightEffectAsync(effect);
                    }
                    break;
                }

                await ToggleLightStripAsync(restoreEffect: true);
                break;
            case "LightSyncSwitch":
                if (_services is not null)
                {
                    bool on = LightSyncSwitch.IsChecked == true;
                    ServiceResult r = await _services.Lighting.SetLightPowerAsync("HidLightbar_Sync", on);
                    if (r.Ok && on)
                    {
                        string effect = (LightSyncEffectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Single";
                        await _services.Lighting.PlayLightEffectAsync(effect);
                    }
                    break;
                }

                await ToggleLightSyncAsync(restoreEffect: true);
                break;
            case "DisplayEffectSwitch":
                await ToggleDisplayEffectAsync();
                break;
        }
    }

    #endregion
}
