using CalleVel.Contracts;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

/// <summary>单个灯光通道的开机重放结果。PowerOn=null 表示没有保存过开关或下发失败（界面不动）。</summary>
internal sealed record LightChannelRestoreResult(string Topic, bool? PowerOn, bool NeedsRainbowResume, string? HexColor,
    bool SingleZoneColor, string EffectCode);

/// <summary>开机灯光重放的汇总：各通道结果（灯条、Logo、铰链、同步灯顺序）与宿主侧的点亮/未知状态。</summary>
internal sealed record LightStartupOutcome(LightChannelRestoreResult[] Results, bool? GcuLit, bool NeedsObtazaRainbowResume,
    bool SawUnknownTopic);

/// <summary>灯带类通道（非键盘）的组合动作：开关 + 恢复保存灯效、开机重放、统一换灯效。全部经灯效服务的门禁入口下发。</summary>
internal static class LightingChannelRestore
{
    /// <summary>
    /// Order matters here. Index 1 (Logo) is skipped when it shares the physical lightbar, and
    /// startup results follow this order.
    /// </summary>
    private static readonly string[] Topics =
        ["HidLightbar/Ctrl", "HidLightbar_Logo/Ctrl", "HidLightbar_Hinge/Ctrl", "HidLightbar_Sync/Ctrl"];

    /// <summary>
    /// 通道开关：灯光临时挂起（空闲关灯）期间只当作已记录（Frozen=true），不碰硬件；
    /// 否则先下发开关，开灯且 restoreEffect 时再按保存的灯效重放。Apply=null 表示开关下发失败。
    /// </summary>
    internal static async Task<(bool? Apply, bool Frozen)> ApplyLightChannelWithFreezeAsync(this ILightingService lighting,
        string topic, BackendProbe probe, bool on, bool restoreEffect, SetLightPowerIntent intent)
    {
        // While lighting is suspended nothing is sent, and Apply stays null.
        if (WpfBackend.IsLightingTemporarilySuspended) return (null, true);
        var power = await lighting.ApplyLightPowerIntentAsync(intent with { Topic = topic, On = on }).ConfigureAwait(true);
        if (!power.Ok) return (null, false);
        // A channel that was never saved only gets the power write, with no effect replay.
        if (!on || !restoreEffect || probe.Hw == null || !lighting.TryLoadChannel(topic, out var saved)) return (true, false);
        var effect = await lighting.ApplyLightIntentAsync(IntentOf(topic, saved, saved.Effect)).ConfigureAwait(true);
        return (effect.Ok, false);
    }

    /// <summary>开机重放灯带类通道：只动保存过开关的通道；同一实体灯条时 Logo 跟随灯条，不单独重放；
    /// 灯光临时挂起或离电自动关灯生效中整体不重放。</summary>
    internal static async Task<LightStartupOutcome> RestoreChannelsOnStartAsync(this ILightingService lighting, bool samePhysicalLightbar)
    {
        var hw = WpfBackend.HwOrProgram;
        var results = new LightChannelRestoreResult[Topics.Length];
        bool sawUnknown = false;
        bool holdOff = WpfBackend.IsLightingTemporarilySuspended || LightingStartupRestore.IsLightOffOnBatteryNow();
        for (int i = 0; i < Topics.Length; i++)
        {
            var topic = Topics[i];
            bool? powerOn = null;
            string? hex = null;
            bool singleZone = false;
            var effect = "";
            // Only channels with an explicitly saved power state are touched.
            if (!holdOff && !(samePhysicalLightbar && i == 1) && lighting.TryLoadChannel(topic, out var saved) && saved.PowerExplicit)
            {
                effect = saved.Effect;
                // powerOn stays null when the power write fails.
                if ((await lighting.ApplyLightPowerIntentAsync(new SetLightPowerIntent(topic, saved.PowerOn)).ConfigureAwait(true)).Ok)
                {
                    powerOn = saved.PowerOn;
                    if (saved.PowerOn)
                    {
                        // The effect result is not checked here; powerOn reflects the power write
                        // only.
                        await lighting.ApplyLightIntentAsync(IntentOf(topic, saved, saved.Effect)).ConfigureAwait(true);
                        bool single = KeyboardFirmwareEffects.IsSingleColorEffect(saved.Effect);
                        // This takes the low 24 bits as six hex digits, so 0xFF00FF80 gives
                        // "00FF80". A zero colour gives no hex and sets singleZone instead.
                        hex = single && saved.ColorArgb != 0 ? (saved.ColorArgb & 0xFFFFFF).ToString("X6") : null;
                        singleZone = single && hex == null;
                    }
                }
                // Only channels that attempted a restore can set this.
                sawUnknown |= hw != null && hw.StatusCount(WelvolinHw.StatusTopicOf(topic)) == 0;
            }
            // "Rainbow" is compared case-sensitively here, unlike ChannelEffectIs.
            results[i] = new(topic, powerOn, powerOn == true && effect == "Rainbow", hex, singleZone, effect);
        }
        bool? gcuLit = hw == null ? null : Topics.Any(t => hw.LightPower(WelvolinHw.StatusTopicOf(t)));
        return new(results, gcuLit, hw?.UsesObtaza == true && lighting.ChannelEffectIs("Keyboard/Ctrl", "Rainbow"), sawUnknown);
    }

    /// <summary>在所有保存为开着的灯带类通道上换成同一灯效（其余参数沿用各通道保存值）。</summary>
    internal static async Task PlayLightEffectAsync(this ILightingService lighting, string effectId)
    {
        foreach (var topic in Topics)
        {
            // Channels that are off or were never saved are skipped.
            if (!lighting.TryLoadChannel(topic, out var saved) || !saved.PowerOn) continue;
            // The new effect is saved only for channels that accepted it; a failure leaves that
            // channel's saved effect unchanged.
            if ((await lighting.ApplyLightIntentAsync(IntentOf(topic, saved, effectId)).ConfigureAwait(true)).Ok)
                lighting.SaveChannelEffect(topic, effectId);
        }
    }

    private static SetLightIntent IntentOf(string topic, LightChannelSettings saved, string effect)
        => new(topic, effect, saved.Light, saved.Speed, saved.ColorArgb, true);
}
