using System.Globalization;

namespace L_Welvolin.WpfP0.Resources {
    public partial class WpfStrings {
        // 按界面语言（App.OnStartup 按 language 设置 zh-CN / en-US）取中文或英文文案。
        public static string L(string zh, string en)
            => (resourceCulture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "en" ? en : zh;

        /// <summary>
        /// resourceCulture overrides the process culture when set. Note that L checks the UI
        /// culture while Format uses the formatting culture.
        /// </summary>
        public static string Format(string format, params object[] args)
            => string.Format(resourceCulture ?? CultureInfo.CurrentCulture, format, args);

        public static string ScreenLightGoFirst(string topic)
            => Format(ResourceManager.GetString("ScreenLightGoFirst", resourceCulture), topic);
    }
}
