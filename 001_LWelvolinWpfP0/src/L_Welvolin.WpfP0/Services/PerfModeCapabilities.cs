/*
 * Decides whether a performance mode is shown to the user, from the hardware record and a config
 * override. IsOffered lets every mode through in UI audit mode or when there is no hardware
 * record. On 40+ machines, as judged by IsGen40Plus, it keeps only the Fanless kind. After that,
 * Silent and Turbo depend on reported capabilities. IsGen40Plus checks the config string, then the
 * hardware record, then a live probe, and treats any exception as not 40+.
 */
using System.Text.RegularExpressions;
using CalleVel;
using CalleVel.Gpu;
using CalleVel.Hardware;
using CalleVel.Mode;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>按机型与采集到的硬件能力决定性能模式是否提供。</summary>
    internal static class PerfModeCapabilities
    {
        /// <summary>该性能模式是否应被呈现给用户。</summary>
        internal static bool IsOffered(PerfModeDefinition mode, WelvolinHw hw)
        {
            // 界面审查模式或没有硬件信息时，所有模式无条件提供
            if (WpfBackend.UiAuditMode || hw is null) return true;

            // 40+ 系只呈现「节能」模式
            if (IsGen40Plus(hw)
                && mode.Kind != PerfModeKind.Fanless)
            {
                return false;
            }

            // Reached only when the 40+ check did not reject the mode. Turbo is also offered
            // without the TurboMode flag when a fan status has been seen and the GPU generation is
            // anything but Unknown.
            return mode.Kind switch
            {
                // 静音模式只在厂商确认静音 Turbo 可用时提供
                PerfModeKind.Silent => hw.Capabilities.SilentTurboAvailability == FeatureAvailability.Available,
                // Turbo 模式在支持 Turbo，或已见到风扇状态且显卡代际不是 Maxsun 时提供
                PerfModeKind.Turbo => hw.Capabilities.TurboMode
                                      || (hw.FanStatusSeen
                                          && hw.DgpuGeneration != DgpuGenerationKind.Unknown),
                // 其余模式不单独按能力裁剪
                _ => true,
            };
        }

        /// <summary>
        /// 40+ 系判定：配置 [gpu] dgpu_generation 含 40 以上的代号，或硬件代际为 40 / 50，
        /// 否则按 GpuGenerationProvider.Current() 探测到的代际判定。
        /// 探测失败按非 40+ 处理。
        /// </summary>
        internal static bool IsGen40Plus(WelvolinHw hw)
        {
            try
            {
                string dgpuGeneration = AppConfig.GetString("dgpu_generation", null);
                if (!string.IsNullOrWhiteSpace(dgpuGeneration))
                {
                    // Only the first run of two digits counts. For example, "RTX4060" yields 40
                    // and qualifies, while "3080" yields 30 and falls through.
                    Match m = Regex.Match(dgpuGeneration, @"(\d{2})", RegexOptions.IgnoreCase);
                    if (m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int n)
                        && n >= 40)
                    {
                        return true;
                    }
                }

                // The config can only raise the result to 40+. A lower config value still lets the
                // hardware and probe checks run.
                if (hw is not null
                    && (hw.DgpuGeneration == DgpuGenerationKind.Gen40
                        || hw.DgpuGeneration == DgpuGenerationKind.Gen50))
                {
                    return true;
                }

                // A fresh probe runs only when neither the config nor the hardware record settled
                // the answer.
                DgpuGenerationKind detected = GpuGenerationProvider.Current().Generation;
                return detected == DgpuGenerationKind.Gen40
                       || detected == DgpuGenerationKind.Gen50;
            }
            catch (System.Exception ex)
            {
                Logger.WriteLine($"GPU generation detection failed: {ex.Message}");
            }

            return false;
        }
    }
}
