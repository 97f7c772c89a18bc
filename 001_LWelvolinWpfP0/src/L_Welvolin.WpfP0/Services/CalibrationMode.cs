using System.IO;
using CalleVel;
using CalleVel.Display;

namespace L_Welvolin.WpfP0.Services
{
    internal static class CalibrationMode
    {
        /// <summary>标准校色档（sRGB/P3/AdobeRGB 或厂商默认档）；其余 ICC 才算自定义。</summary>
        internal static bool IsStandardIccFile(string file)
            => IccHelper.StandardLevelFor(file) > 0 || IccHelper.IsDefaultIccName(file);

        /// <summary>本机应用校色档：999 = 自定义档（calib_custom_icc），≤1 = 原厂默认档，其余 = 官方目录的标准档；默认档没有文件时清除 ICC。</summary>
        internal static bool ApplyLocal(int mode)
        {
            string file = mode == 999 ? AppConfig.GetString("calib_custom_icc", string.Empty) ?? string.Empty
                : mode <= 1 ? IccHelper.ResolveDefaultIccFile() : IccHelper.FindStandardIcc(mode) ?? string.Empty;
            string path = string.IsNullOrWhiteSpace(file) ? string.Empty : Path.Combine(mode == 999 ? IccHelper.CustomIccDir : IccHelper.OfficialIccDir, file);
            Logger.WriteLine("[calib] 本机校色 档位=" + mode + " 文件=" + (path.Length == 0 ? "无" : file));
            if (path.Length > 0 && File.Exists(path))
                return IccHelper.ApplyIcc(path);
            if (mode > 1)
                return false;
            IccHelper.ClearAllIcc();
            return true;
        }

        /// <summary>启动恢复：「启动时应用校色」与校色开关都开时，按记忆档位（calib_mode）在本机应用一次。</summary>
        internal static void ApplyOnStartup()
        {
            if (!AppConfig.Is("calib_apply_on_startup") || !AppConfig.Is("calib_enabled"))
                return;
            int mode = AppConfig.Get("calib_mode", 1);
            Logger.WriteLine("[calib] 启动应用校色 档位=" + mode + " ⇒ " + (ApplyLocal(mode) ? "成功" : "失败"));
        }
    }
}
