/*
 * Logs the stored model_config_scope marker and the current model name once per process, on the
 * first call, and changes no configuration.
 */
using CalleVel;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>记录机型范围配置标记与当前机型（只读，不做迁移）。</summary>
    internal static class ModelScopeDiagnosticsService
    {
        private static bool _logged;

        /// <summary>
        /// Reads the existing marker and logs it once. No migration is performed.
        /// </summary>
        internal static void LogStatus()
        {
            if (_logged) return;
            _logged = true;

            // Each read has its own fallback text, so the line is always complete: no marker gives
            // "(unset)", a blank model "(unknown)", and an exception "(read-failed)".
            string marker;
            try
            {
                marker = AppConfig.GetString("model_config_scope", null) ?? "(unset)";
            }
            catch
            {
                marker = "(read-failed)";
            }

            string model;
            try
            {
                model = AppConfig.GetModel();
                if (string.IsNullOrWhiteSpace(model)) model = "(unknown)";
            }
            catch
            {
                model = "(read-failed)";
            }

            Logger.WriteLine(
                $"[model-scope] marker model_config_scope={marker} | current model={model} | " +
                "基线 6faf99b^ 中 MigrateToModelScope 调用点=0，当前 Core 无迁移实现 ⇒ 本次不迁移（无重复迁移风险）");
        }
    }
}
