using System.Linq;
using CalleVel.Hardware;
using CalleVel.Hardware.FanCurve;
using CalleVel.Mode;
using L_Welvolin.WpfP0.Services;

namespace L_Welvolin.WpfP0;

/// <summary>
/// 固件档位配置档的厂商默认值：固件此刻正跑着这个档位与配置档时，功耗墙 / 温度墙 / TGP 取 GCU 上报值，
/// 否则留空（按固件）；风扇曲线取内置默认曲线。
/// </summary>
internal static class VendorModeDefaults
{
    internal static PerfModeSettings ComposeProfile(PerfModeKind kind, WelvolinHw? hw, int profileIndex)
    {
        int visual = PerfModeDefinition.VisualIndexFrom(PerfModeDefinition.BuiltInId(kind));
        bool live = hw is { IsGcuConnected: true } && WpfBackend.Service?.CurrentMode == visual
                    && ModeProfileConfig.Get(visual) == profileIndex;
        return new PerfModeSettings
        {
            Pl1 = live && hw!.Pl1 > 0 ? hw.Pl1 : null,
            Pl2 = live && hw!.Pl2 > 0 ? hw.Pl2 : null,
            Pl4 = live && hw!.Pl4 > 0 ? hw.Pl4 : null,
            TccTarget = live && hw!.TccTarget > 0 ? hw.TccTarget : null,
            GpuTgp = live && hw!.GpuTgp > 0 ? hw.GpuTgp : null,
            CpuFanDuty = FanCurveDefaults.CpuDuties.ToArray(),
            GpuFanDuty = FanCurveDefaults.GpuDuties.ToArray(),
            CpuCurveTemps = FanCurveDefaults.CpuTemperatures.ToArray(),
            GpuCurveTemps = FanCurveDefaults.GpuTemperatures.ToArray(),
        };
    }
}
