using System;
using System.Linq;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>通道开关意图：Topic 为灯光通道，On 为开/关。</summary>
    internal sealed record SetLightPowerIntent(string Topic, bool On);

    /// <summary>非键盘灯光通道的下发路线。</summary>
    internal enum LightingChannelPlan { Unavailable, Service, LocalHid }

    internal static class LightingChannelRouting
    {
        /// <summary>本地 HID 通道可用（EC 模式下的 ITE 灯光控制器）优先走本地，否则有服务走服务，都没有为不可用。</summary>
        internal static LightingChannelPlan Decide(bool hasService, bool knownChannel, bool hasLocalGate)
            => knownChannel && hasLocalGate ? LightingChannelPlan.LocalHid
             : hasService ? LightingChannelPlan.Service
             : LightingChannelPlan.Unavailable;
    }

    /// <summary>自动关灯计时器同步的裁决。</summary>
    internal enum IdleTimerAction { Skip, Adopt, Push }

    internal static class LightingIdleTimerPolicy
    {
        /// <summary>档位表里的秒数（<see cref="LightingCatalog.LightingCloseTimerOptions"/>）。</summary>
        internal static bool IsKnown(int seconds)
            => LightingCatalog.LightingCloseTimerOptions.Any(o => o.Seconds == seconds);

        /// <summary>不在档位表里的秒数归到最近的档位；等距取较长的一档。</summary>
        internal static int Snap(int seconds)
            => LightingCatalog.LightingCloseTimerOptions.Select(o => o.Seconds)
                .OrderBy(s => Math.Abs(s - seconds)).ThenByDescending(s => s).First();

        /// <summary>后端分钟数与本地秒数一致：按下发时的折算（不足一分钟进一）比较。</summary>
        internal static bool Matches(int localSeconds, int estimatedMinutes)
            => estimatedMinutes >= 0 && estimatedMinutes == WelvolinService.CloseTimerMinutesOf(localSeconds);

        /// <summary>
        /// 用户改过 ⇒ 推送本地值；后端值未知或与本地相同 ⇒ 跳过；
        /// 本地更长 ⇒ 推送；后端更长 ⇒ 采用后端值（不缩小后端的关灯时间）。
        /// </summary>
        internal static IdleTimerAction Decide(int localSeconds, int estimatedMinutes, bool userChanged)
        {
            if (userChanged) return IdleTimerAction.Push;
            if (estimatedMinutes < 0) return IdleTimerAction.Skip;
            int backendSeconds = estimatedMinutes * 60;
            return Matches(localSeconds, estimatedMinutes) ? IdleTimerAction.Skip
                 : localSeconds > backendSeconds ? IdleTimerAction.Push
                 : IdleTimerAction.Adopt;
        }
    }

    internal static class LightingState
    {
        /// <summary>没有回读通道时的开关：用户明确设过按保存值，从没设过按亮。</summary>
        internal static bool ResolveSwitchWithoutReadback(bool powerExplicit, bool powerOn) => !powerExplicit || powerOn;
    }

    internal static class KeyboardLightingDecision
    {
        /// <summary>开关显示为开：机器已连接且回读为开（断开时的回读是旧值，不写开）。</summary>
        internal static bool ShouldWrite(bool connected, bool wire) => connected && wire;
    }

    /// <summary>本机 EC 键盘（GCU 不在场）的类型事实；EC 键盘路未接管时全为否。</summary>
    internal static class EcKeyboardFacts
    {
        internal static bool Active => GcuEcKeyboard.Active;
        internal static bool Hid => Active && GcuEcKeyboard.IsHid;
        internal static bool White => Is(GcuEcKeyboard.KeyboardKind.EcWhite);
        internal static bool SingleZone => Is(GcuEcKeyboard.KeyboardKind.EcSingleZone);
        internal static bool Controllable => Active && GcuEcKeyboard.Kind != GcuEcKeyboard.KeyboardKind.None;
        internal static string Kind => Active ? GcuEcKeyboard.Kind.ToString() : nameof(GcuEcKeyboard.KeyboardKind.None);

        private static bool Is(GcuEcKeyboard.KeyboardKind kind) => Active && GcuEcKeyboard.Kind == kind;
    }

    internal static class KeyboardChannelPolicy
    {
        /// <summary>
        /// 键盘灯走逐键 HID：EC 键盘路按其探测的类型；宝龙达、无界 APU、GCU 分区键盘不是；
        /// NUC 家族要 HID 已连上；其余机型除非 HID 已证实不可用而该回退 GCU。
        /// </summary>
        internal static bool IsHidKeyboard(WelvolinHw? hw)
        {
            if (EcKeyboardFacts.Active) return EcKeyboardFacts.Hid;
            if (hw == null || hw.UsesObtaza || hw.WujieSmuApu
                || KeyboardFirmwareEffects.IsGcuZoneKeyboardPath(hw.Capabilities.KeyboardType))
                return false;
            var rgb = WpfBackend.rgb;
            if (hw.IsNucUmiFamily) return rgb?.IsConnected == true;
            return rgb == null || !KeyboardLightPathPolicy.ShouldUseGcuKeyboardFallback(
                rgb.ControllerAvailability, rgb.IsConnected, WpfBackend.Service != null && WpfBackend.MachineConnected, true);
        }
    }

    /// <summary>Logo 灯形态：0x6305 静态单色 Logo；0x8A5 经灯带网关、与灯带同一路的整条 Logo。</summary>
    internal enum LogoLightKind { Unknown, StaticSingle_0x6305, ZipperFull_0x8A5Gateway }

    internal static class LogoLightDetector
    {
        /// <summary>按 GCU 上报的 Logo 能力位判定；没有结论为 Unknown（调用方再按独显代际挑效果表）。</summary>
        internal static LogoLightKind Detect(WelvolinHw? hw)
            => hw == null ? LogoLightKind.Unknown
             : hw.LightbarNewLogoSupport == true || hw.LightbarMbLogoSupport == true ? LogoLightKind.ZipperFull_0x8A5Gateway
             : hw.LightbarLogoSupport == true || hw.MbaLogoSupport == true ? LogoLightKind.StaticSingle_0x6305
             : LogoLightKind.Unknown;
    }
}
