using CalleVel.Display;

namespace L_Welvolin.WpfP0.Services
{
    internal static class CalibrationMode
    {
        /// <summary>标准校色档（sRGB/P3/AdobeRGB 或厂商默认档）；其余 ICC 才算自定义。</summary>
        internal static bool IsStandardIccFile(string file)
            => IccHelper.StandardLevelFor(file) > 0 || IccHelper.IsDefaultIccName(file);
    }
}
