using System;
using System.Runtime.InteropServices;
using CalleVel.Contracts;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// 本地软件色彩增强（GCU 没有档位表或 NUC 机型）：按本工具保存的屏幕效果参数
    /// （<see cref="WpfBackend.DefaultColorEffectProfile"/>）生成 gamma 渐变表写入桌面 DC
    /// （亮度 50 为中性、对比度、伽玛、RGB 增益、色温 6500K 为中性），饱和度经放大镜全屏颜色矩阵套用。
    /// </summary>
    internal static class SoftwareColorEnhancement
    {
        private static bool _magReady;

        internal static bool Apply(string? mode)
        {
            if (string.IsNullOrWhiteSpace(mode)) return false;
            var profile = WpfBackend.DefaultColorEffectProfile(mode);
            bool ok = Write(BuildRamp(profile), profile.VibrantValue);
            Logger.WriteLine($"[color-fx] 软件色彩增强 {mode}：亮度={profile.Brightness} 色温={profile.ColorTemp} 饱和={profile.VibrantValue:0.##} 对比={profile.Constrast:0.##} 伽玛={profile.Gamma:0.##} ⇒ {ok}");
            return ok;
        }

        internal static bool Reset()
        {
            bool ok = Write(BuildRamp(null), 1f);
            Logger.WriteLine("[color-fx] 软件色彩增强恢复默认 ⇒ " + ok);
            return ok;
        }

        /// <summary>R、G、B 各 256 级的 16 位渐变表；null 为恒等表。</summary>
        internal static ushort[] BuildRamp(DisplayEffectProfile? p)
        {
            var ramp = new ushort[768];
            var white = p == null || p.ColorTemp <= 0 ? (1d, 1d, 1d) : Kelvin(p.ColorTemp);
            var neutral = Kelvin(6500);
            double[] gain = p == null
                ? new[] { 1d, 1d, 1d }
                : new[] { p.ColorR / 255 * white.Item1 / neutral.Item1, p.ColorG / 255 * white.Item2 / neutral.Item2, p.ColorB / 255 * white.Item3 / neutral.Item3 };
            for (int ch = 0; ch < 3; ch++)
                for (int i = 0; i < 256; i++)
                {
                    double x = i / 255.0;
                    if (p != null)
                    {
                        x = (x - 0.5) * (p.Constrast > 0 ? p.Constrast : 1) + 0.5 + (p.Brightness - 50) / 100.0;
                        x = Math.Pow(Math.Clamp(x, 0, 1), 1 / (p.Gamma > 0 ? p.Gamma : 1));
                    }
                    ramp[ch * 256 + i] = (ushort)Math.Round(Math.Clamp(x * gain[ch], 0, 1) * 65535);
                }
            return ramp;
        }

        /// <summary>色温（K）⇒ 白点的 RGB 比例（Tanner Helland 近似）。</summary>
        private static (double, double, double) Kelvin(int kelvin)
        {
            double t = Math.Clamp(kelvin, 1000, 40000) / 100.0;
            double r = t <= 66 ? 255 : 329.698727446 * Math.Pow(t - 60, -0.1332047592);
            double g = t <= 66 ? 99.4708025861 * Math.Log(t) - 161.1195681661 : 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
            double b = t >= 66 ? 255 : t <= 19 ? 0 : 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
            return (Math.Clamp(r, 1, 255) / 255, Math.Clamp(g, 1, 255) / 255, Math.Clamp(b, 1, 255) / 255);
        }

        private static bool Write(ushort[] ramp, float saturation)
        {
            try
            {
                nint dc = GetDC(0);
                bool ok = dc != 0 && SetDeviceGammaRamp(dc, ramp);
                if (dc != 0) ReleaseDC(0, dc);
                if (!_magReady) _magReady = MagInitialize();
                bool matrix = _magReady && MagSetFullscreenColorEffect(SaturationMatrix(saturation > 0 ? saturation : 1f));
                return ok && matrix;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Logger.WriteLine("[color-fx] Win32 色彩接口不可用：" + ex.Message);
                return false;
            }
        }

        /// <summary>5×5 行向量颜色矩阵：按亮度权重向灰度收拢（s&lt;1）或拉开（s&gt;1）。</summary>
        private static float[] SaturationMatrix(float s)
        {
            float[] lum = { 0.2126f, 0.7152f, 0.0722f };
            var m = new float[25];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i * 5 + j] = (1 - s) * lum[i] + (i == j ? s : 0);
            m[18] = m[24] = 1;
            return m;
        }

        [DllImport("user32.dll")]
        private static extern nint GetDC(nint hwnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(nint hwnd, nint dc);

        [DllImport("gdi32.dll")]
        private static extern bool SetDeviceGammaRamp(nint dc, ushort[] ramp);

        [DllImport("Magnification.dll")]
        private static extern bool MagInitialize();

        [DllImport("Magnification.dll")]
        private static extern bool MagSetFullscreenColorEffect(float[] effect);
    }
}
