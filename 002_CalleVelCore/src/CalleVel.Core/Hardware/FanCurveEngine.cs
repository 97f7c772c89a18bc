/*
 * Turns a list of (temperature, RPM) points into a target fan RPM and decides, reading by reading,
 * whether that target should be sent. BuildPoints filters and sorts the points. ResolveRpm clamps
 * them into the caller's range and the 6800 RPM ceiling and interpolates linearly between
 * neighbouring points. FanCurveDecider keeps the last accepted RPM and temperature between calls:
 * a rise passes at once, while a drop waits until the temperature has fallen by the hysteresis
 * since the last accepted reading.
 */
using System;
using System.Collections.Generic;

namespace CalleVel.Hardware;

/// <summary>
/// 风扇自定义曲线 — RPM 插值与升速即刻降速滞回（不碰 EC）。
///
/// 语义：输入「传感器温度」与「最低/最高转速」，输出一个目标 RPM（不超过
/// <see cref="ProtocolMaxRpm"/>）。
/// </summary>
internal static class FanCurveEngine {
    /// <summary>默认滞回温差（°C）。</summary>
    internal const int DefaultHysteresisC = 3;

    /// <summary>EC 协议上限 = 6800 RPM / 100。</summary>
    internal const int ProtocolMaxUnits100Rpm = 68;
    /// <summary>= <see cref="ProtocolMaxUnits100Rpm"/> * 100。</summary>
    internal const int ProtocolMaxRpm = 6800;

    /// <summary>把（温度，转速）列表整理成按温度升序的曲线点序列。</summary>
    /// <remarks>
    /// 非法输入（长度不匹配 / 含非正温度 / 负转速）直接跳过，不抛异常（设置页输入可能中途）。
    /// </remarks>
    internal static FanCurvePoint[] BuildPoints(int[] temperatures, int[] rpms) {
        // A length mismatch rejects the whole input rather than pairing up a prefix.
        if (temperatures == null || rpms == null || temperatures.Length != rpms.Length || temperatures.Length == 0)
            return Array.Empty<FanCurvePoint>();

        var points = new List<FanCurvePoint>(temperatures.Length);
        for (int i = 0; i < temperatures.Length; i++) {
            // Bad pairs are dropped one by one, e.g. temps {0,50,70} with rpms {1000,2000,-1}
            // leave only (50,2000).
            if (temperatures[i] <= 0 || rpms[i] < 0) continue;
            points.Add(new FanCurvePoint(temperatures[i], rpms[i]));
        }
        if (points.Count == 0)
            return Array.Empty<FanCurvePoint>();

        // List.Sort is not stable, so points with the same temperature may come out in either
        // order.
        points.Sort((a, b) => a.TempC.CompareTo(b.TempC));
        return points.ToArray();
    }

    /// <summary>传感器温度 → 目标 RPM（已强制落回 <see cref="ProtocolMaxRpm"/>，不给上层留「转速超限」的可能）。</summary>
    /// <param name="points">曲线点，应已按温度升序（见 <see cref="BuildPoints"/>）。</param>
    /// <param name="tempC">传感器温度。</param>
    /// <param name="minRpm">曲线下界（夹紧用）。</param>
    /// <param name="maxRpm">曲线上界（夹紧用）。</param>
    internal static int ResolveRpm(FanCurvePoint[] points, int tempC, int minRpm, int maxRpm) {
        // minRpm and maxRpm may be given in either order.
        int lo = Math.Min(minRpm, maxRpm);
        int hi = Math.Max(minRpm, maxRpm);
        if (points == null || points.Length == 0) {
            // With no points, the lower bound is the output, e.g. min 1500 and max 800 give 800.
            return ClampToProtocol(Math.Clamp(lo, 0, ProtocolMaxRpm));
        }

        // 单点：常量输出。
        if (points.Length == 1) {
            return ClampToProtocol(Math.Clamp(points[0].Rpm, lo, hi));
        }

        // 第一点温度及以下：常量第一点转速。
        if (tempC <= points[0].TempC) {
            return ClampToProtocol(Math.Clamp(points[0].Rpm, lo, hi));
        }

        // 末点温度及以上：常量末点转速。
        int last = points.Length - 1;
        if (tempC >= points[last].TempC) {
            return ClampToProtocol(Math.Clamp(points[last].Rpm, lo, hi));
        }

        for (int i = 0; i + 1 < points.Length; i++) {
            FanCurvePoint a = points[i];
            FanCurvePoint b = points[i + 1];
            // The edge checks above ensure that, for ascending points, some pair brackets tempC.
            if (tempC < a.TempC || tempC > b.TempC) continue;

            if (b.TempC == a.TempC) {
                // 同温两点：取后一点转速，不除以 0。
                return ClampToProtocol(Math.Clamp(b.Rpm, lo, hi));
            }

            // 两端先夹到 lo..hi，再在两者之间线性插值。
            int current = Math.Clamp(a.Rpm, lo, hi);
            int next    = Math.Clamp(b.Rpm, lo, hi);
            // Example: points (40,1000) and (60,3000) at 45°C give round(5*2000/20)=500, so the
            // result is 1500. Math.Round rounds midpoints to even.
            int ratio   = (int)Math.Round((double)(tempC - a.TempC) * (next - current) / (double)(b.TempC - a.TempC));
            return ClampToProtocol(Math.Clamp(current + ratio, lo, hi));
        }

        // 兜底：取末点转速。
        return ClampToProtocol(Math.Clamp(points[last].Rpm, lo, hi));
    }

    /// <summary>
    /// rpm → 以 100 RPM 为单位的编码（向下取整，夹到 0..<see cref="ProtocolMaxUnits100Rpm"/>）。
    /// </summary>
    /// <param name="rpm">目标 RPM。</param>
    /// <returns>编码单位（0..68，rpm&lt;=0 → 0）。</returns>
    internal static int ToUnits100Rpm(int rpm) {
        if (rpm <= 0) return 0;
        // Integer division floors, e.g. 2550 becomes 25; anything from 6800 upward becomes 68.
        return Math.Clamp(rpm / 100, 0, ProtocolMaxUnits100Rpm);
    }

    private static int ClampToProtocol(int rpm) {
        return Math.Clamp(rpm, 0, ProtocolMaxRpm);
    }
}

/// <summary>「升速即刻、降速延迟 N 度」的滞回判决。</summary>
/// <remarks>
/// 判别（升 / 降）只看 RPM 差值：
///
/// - <b>升速</b>（差分 &gt; 0） ⇒ 新目标即刻直通；
/// - <b>降速</b>（差分 &lt; 0） ⇒ 仅当当前温度比上次落帧时下降了 ≥ hysteresisC
///   度才降速，否则维持上次目标；
/// - hysteresisC ≤ 0 ⇒ 降速也即刻直通。
/// </remarks>
internal sealed class FanCurveDecider {
    private bool _hasLast;
    private int _lastRpm;
    /// <summary>
    /// This is the temperature at the last accepted output, not at the latest call.
    /// </summary>
    private int _lastTempC;

    /// <summary>本 latch 是否已经记录过上一次油门（<see cref="Reset"/> 或构造之后为 false）。</summary>
    internal bool HasLast => _hasLast;

    /// <summary>
    /// After Reset both read zero.
    /// </summary>
    internal int LastRpm => _lastRpm;
    internal int LastTempC => _lastTempC;

    /// <summary>按当前温度解析并判决。返回 <b>null</b> = 无曲线或滞回压住，这一帧不写；否则为要落帧的 RPM。</summary>
    internal int? Decide(FanCurvePoint[] points, int tempC, int minRpm, int maxRpm, int hysteresisC) {
        if (points == null || points.Length == 0)
            return null;

        int target = FanCurveEngine.ResolveRpm(points, tempC, minRpm, maxRpm);

        // The first call after construction or Reset always passes the target through and latches
        // it.
        if (!_hasLast) {
            Accept(target, tempC);
            return target;
        }
        // A hold does not update the latch, so the drop threshold keeps counting from the last
        // accepted temperature.
        if (target == _lastRpm)
            return null;                               // 差分 == 0：不落帧（hold）
        if (target > _lastRpm) {
            Accept(target, tempC);                     // 升速即刻直通
            return target;
        }
        // 降速：滞回关 / 达阈值 → 落帧释放；未达阈值 → hold
        if (hysteresisC <= 0 || (_lastTempC - tempC) >= hysteresisC) {
            Accept(target, tempC);
            return target;
        }
        return null;
    }

    /// <summary>清空上次记录。</summary>
    internal void Reset() {
        _hasLast = false;
        _lastRpm = 0;
        _lastTempC = 0;
    }

    private void Accept(int rpm, int tempC) {
        _hasLast = true;
        _lastRpm = rpm;
        _lastTempC = tempC;
    }
}
