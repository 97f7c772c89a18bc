/*
 * Maps a temperature to a fan duty of 0..100 by piecewise linear interpolation over points sorted
 * by temperature, and keeps the points, an enabled flag and two pump thresholds in AppConfig. Load
 * parses "temp:duty" pairs joined by ';', clamping temperatures to 30..100 and duties to 0..100.
 * It returns the default curve for empty text, any malformed pair or fewer than two points. Save
 * writes the same format sorted by temperature, so Load reads back what Save wrote. Every setter
 * flushes the config immediately.
 */
using System.Globalization;
using CalleVel;

namespace L_Welvolin.WpfP0.Services
{
    internal sealed record WaterCoolerCurvePoint(int Temp, int FanDuty);

    /// <summary>
    /// 水冷用户曲线：温度 → 风扇占空比（FanDuty，0..100）的分段线性插值。
    /// 点持久化到 AppConfig。
    /// </summary>
    internal static class WaterCoolerCurve
    {
        // ---- 配置键 ----
        internal const string PointsKey = "lc_curve_points";          // 点列表 "45:0;55:35;65:50;80:60;90:75;95:100"
        internal const string EnabledKey = "lc_curve_enabled";        // 是否启用
        // ---- 水泵温度阈值，均从 AppConfig 读，便于不同机型独立调 ----
        internal const string PumpStartKey = "lc_curve_pump_start";   // 默认 55
        internal const string PumpTurboKey = "lc_curve_pump_turbo";   // 默认 90

        /// <summary>水泵起始温度阈值（30..95）。</summary>
        internal static int PumpStartTemp
        {
            // Stored values are clamped on read as well, so an out-of-range config entry such as
            // 20 reads back as 30.
            get => Math.Clamp(AppConfig.Get(PumpStartKey, 55), 30, 95);
            set { AppConfig.Set(PumpStartKey, Math.Clamp(value, 30, 95)); AppConfig.Flush(); }
        }

        /// <summary>水泵 Turbo 温度阈值（35..100）。</summary>
        internal static int PumpTurboTemp
        {
            get => Math.Clamp(AppConfig.Get(PumpTurboKey, 90), 35, 100);
            set { AppConfig.Set(PumpTurboKey, Math.Clamp(value, 35, 100)); AppConfig.Flush(); }
        }

        // 默认曲线：偏静音，温度越高越狠。
        internal static readonly int[] DefaultTemps = new[] { 45, 55, 65, 80, 90, 95 };
        /// <summary>
        /// Must hold at least as many entries as DefaultTemps, because DefaultPoints pairs the two
        /// arrays by index.
        /// </summary>
        internal static readonly int[] DefaultDuties = new[] { 0, 35, 50, 60, 75, 100 };

        /// <summary>
        /// Each access builds a new array, so a caller that gets the defaults does not share one
        /// instance with other callers.
        /// </summary>
        internal static IReadOnlyList<WaterCoolerCurvePoint> DefaultPoints =>
            DefaultTemps.Select((t, i) => new WaterCoolerCurvePoint(t, DefaultDuties[i])).ToArray();

        internal static IReadOnlyList<WaterCoolerCurvePoint> Load()
        {
            string joined = AppConfig.GetString(PointsKey);
            if (string.IsNullOrWhiteSpace(joined))
            {
                return DefaultPoints;
            }

            try
            {
                // RemoveEmptyEntries lets a trailing or doubled ';' pass without making an empty
                // pair.
                var pts = joined.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(part =>
                    {
                        var xy = part.Split(':');
                        // One bad pair throws, and the catch below then discards the whole string
                        // rather than keeping the valid pairs.
                        if (xy.Length != 2
                            || !int.TryParse(xy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int t)
                            || !int.TryParse(xy[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int d))
                        {
                            throw new FormatException(part);
                        }
                        // Points that share a temperature are both kept; only the order is fixed
                        // by the sort below.
                        return new WaterCoolerCurvePoint(Math.Clamp(t, 30, 100), Math.Clamp(d, 0, 100));
                    })
                    .OrderBy(p => p.Temp)
                    .ToList();
                // A single valid point cannot form a segment, so it falls back to the defaults.
                if (pts.Count < 2)
                {
                    return DefaultPoints;
                }
                return pts;
            }
            catch
            {
                return DefaultPoints;
            }
        }

        internal static void Save(IReadOnlyList<WaterCoolerCurvePoint> points)
        {
            string joined = string.Join(';', points.OrderBy(p => p.Temp)
                .Select(p => p.Temp.ToString(CultureInfo.InvariantCulture) + ":" + p.FanDuty.ToString(CultureInfo.InvariantCulture)));
            AppConfig.Set(PointsKey, joined);
            AppConfig.Flush();
        }

        internal static bool Enabled
        {
            get => AppConfig.Is(EnabledKey);
            set { AppConfig.Set(EnabledKey, value ? 1 : 0); AppConfig.Flush(); }
        }

        /// <summary>
        /// 用当前曲线 + 温度值算出 FanDuty(0..100)。算法：
        /// - 找到包含 temp 的两点区间，线性插值
        /// - 温度低于最低点 → 钳到第一点
        /// - 温度高于最高点 → 钳到最后一点
        /// </summary>
        internal static int Evaluate(IReadOnlyList<WaterCoolerCurvePoint> points, int temperatureC)
        {
            // With no points there is no curve, so the duty is 0.
            if (points == null || points.Count == 0) return 0;
            var pts = points.OrderBy(p => p.Temp).ToList();
            // Below the first point and above the last point, the duty is held flat at that end
            // point's value.
            if (temperatureC <= pts[0].Temp) return Math.Clamp(pts[0].FanDuty, 0, 100);
            if (temperatureC >= pts[^1].Temp) return Math.Clamp(pts[^1].FanDuty, 0, 100);
            for (int i = 1; i < pts.Count; i++)
            {
                var hi = pts[i];
                if (temperatureC <= hi.Temp)
                {
                    var lo = pts[i - 1];
                    // Here lo.Temp < temperatureC <= hi.Temp holds, so the gap is already at least
                    // 1; Max only guards the division.
                    int dy = Math.Max(1, hi.Temp - lo.Temp);
                    double t = (double)(temperatureC - lo.Temp) / dy;
                    // Example on the default curve at 60°C: lo=(55,35), hi=(65,50), t=0.5, so
                    // 35+15*0.5=42.5, which rounds away from zero to 43.
                    int duty = (int)Math.Round(lo.FanDuty + (hi.FanDuty - lo.FanDuty) * t, MidpointRounding.AwayFromZero);
                    return Math.Clamp(duty, 0, 100);
                }
            }
            return Math.Clamp(pts[^1].FanDuty, 0, 100);
        }

        // 预设
        internal static IReadOnlyList<WaterCoolerCurvePoint> Preset(string name)
        {
            // Any name other than these three, including null, returns the default curve.
            return name switch
            {
                "quiet" => new[]
                {
                    new WaterCoolerCurvePoint(45, 0),
                    new WaterCoolerCurvePoint(55, 20),
                    new WaterCoolerCurvePoint(65, 30),
                    new WaterCoolerCurvePoint(80, 45),
                    new WaterCoolerCurvePoint(90, 60),
                    new WaterCoolerCurvePoint(95, 80),
                },
                "aggressive" => new[]
                {
                    new WaterCoolerCurvePoint(45, 30),
                    new WaterCoolerCurvePoint(55, 55),
                    new WaterCoolerCurvePoint(65, 70),
                    new WaterCoolerCurvePoint(80, 85),
                    new WaterCoolerCurvePoint(90, 95),
                    new WaterCoolerCurvePoint(95, 100),
                },
                "linear" => new[]
                {
                    new WaterCoolerCurvePoint(45, 0),
                    new WaterCoolerCurvePoint(55, 20),
                    new WaterCoolerCurvePoint(65, 40),
                    new WaterCoolerCurvePoint(80, 60),
                    new WaterCoolerCurvePoint(90, 80),
                    new WaterCoolerCurvePoint(95, 100),
                },
                _ => DefaultPoints
            };
        }
    }
}
