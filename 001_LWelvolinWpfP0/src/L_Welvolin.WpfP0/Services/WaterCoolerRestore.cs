/*
 * Remembers the last pump and fan profiles in AppConfig and replays them once at startup through
 * WaterCoolerRoutingService. Save writes only arguments of -1 or more, so the default -2 leaves
 * that key untouched and pump and fan can be saved separately. If neither the GCU route nor the
 * BLE route is up, RunOnce waits for RouteChanged and retries. Config and route failures are
 * logged and not thrown.
 */
using System.Threading.Tasks;
using CalleVel;

namespace L_Welvolin.WpfP0.Services
{
    /// <summary>
    /// 记忆最后生效的水冷档位，下次启动自动重放。
    /// 写键/重放逻辑收口在此，避免多处拼装不一致。
    /// -1 = 未设置。
    /// </summary>
    internal static class WaterCoolerRestore
    {
        internal const string PumpKey = "water_pump_profile";
        internal const string FanKey = "water_fan_profile";

        /// <summary>
        /// Set only once a route is available, so a skipped attempt can still replay later.
        /// </summary>
        private static bool _ran;

        internal static void Save(int pump = -2, int fanProfile = -2)
        {
            try
            {
                if (pump >= -1) AppConfig.Set(PumpKey, pump);
                if (fanProfile >= -1) AppConfig.Set(FanKey, fanProfile);
                AppConfig.Flush();
                Logger.WriteLine($"[water-cooler] saved: pump={pump} fan={fanProfile}");
            }
            catch (Exception ex)
            {
                Logger.WriteError("[water-cooler] 保存档位失败：" + ex.Message);
            }
        }

        internal static bool HasSaved()
        {
            try
            {
                return AppConfig.Exists(PumpKey) || AppConfig.Exists(FanKey);
            }
            catch
            {
                return false;
            }
        }

        internal static async Task RunOnce(WaterCoolerRoutingService routing)
        {
            if (_ran || routing == null || !HasSaved()) return;
            if (!routing.IsGcuRoute && !routing.IsBleRoute)
            {
                Logger.WriteLine("[water-cooler] 启动重放跳过：水冷路由不可用");
                // 已保存的蓝牙水冷在后台连接：路由可用后再重放一次
                void OnRouteChanged()
                {
                    // The handler removes itself before retrying, so each subscription triggers at
                    // most one retry.
                    if (!routing.IsGcuRoute && !routing.IsBleRoute) return;
                    routing.RouteChanged -= OnRouteChanged;
                    _ = RunOnce(routing);
                }
                routing.RouteChanged += OnRouteChanged;
                return;
            }
            // Set before the first await, so a retry raised while this replay is still running
            // returns at the check above.
            _ran = true;

            int pump = ReadSaved(PumpKey);
            int fan = ReadSaved(FanKey);

            // Only a stored value below -1 skips the call. A missing key reads as -1 and is still
            // passed on. The fan step starts only after the pump step completes.
            bool pumpOk = pump < -1 || await SafeRun(() => routing.SetPumpAsync(pump)).ConfigureAwait(false);
            bool fanOk = fan < -1 || await SafeRun(() => routing.SetFanAsync(fan)).ConfigureAwait(false);

            Logger.WriteLine($"[water-cooler] startup restore: pump={pump} ok={pumpOk} · fan={fan} ok={fanOk}");
        }

        private static int ReadSaved(string key)
        {
            try
            {
                // A missing key or a read error both give -1.
                return AppConfig.Exists(key) ? AppConfig.Get(key, -1) : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Turns an exception into false, so a failing pump step does not stop the fan step.
        /// </summary>
        private static async Task<bool> SafeRun(Func<Task<bool>> action)
        {
            try
            {
                return await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.WriteError("[water-cooler] 启动重放失败：" + ex.Message);
                return false;
            }
        }
    }
}
