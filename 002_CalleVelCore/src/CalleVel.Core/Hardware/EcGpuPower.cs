/*
 * Works out how many watts the discrete GPU may draw, then writes the chosen split between a base
 * level and an extra DB level into EC bytes. TryGetCapabilities takes its limits from the first
 * source that gives a positive maximum: NVML first, then nvidia-smi, then the WelvolinHw TGP
 * properties. TryApply calls it again on every write, so no limits are kept between calls.
 * TryApply clamps the request into those limits and writes a handshake byte through AcpiDriverEc.
 * It then writes the control, offset and watts bytes, and reports success only if all three read
 * back exactly as written.
 */
using System.Diagnostics;
using System.Globalization;

namespace CalleVel.Hardware
{
    /// <summary>
    /// 独显（GPU）功耗写入通道，落点在 EC：
    ///
    /// <code>
    /// DB 上限 = 物理上限 &gt; 115W ? 25 : 15
    /// 余量    = 物理上限 − 默认功耗
    /// 基础档  = clamp(请求值, FloorWatts, BaseMaxWatts)
    ///
    ///   0x745 = 0xFF                      ── 握手
    ///   ctrl  = DB 开 ? 7 : 5             ── 第 1859 字节
    ///   偏移  = 固定基频 ? 0 : clamp(基础档 − FloorWatts, 0, 100)   ── 第 1860 字节
    ///   附加功耗（W）                     ── 第 1862 字节
    /// </code>
    ///
    /// 写完逐字节回读，对不上即报失败。
    /// </summary>
    internal static class EcGpuPower
    {
        /// <summary>
        /// EC byte addresses used by TryApply. AddrDbFlag (1861, 0x745) only ever receives the 0xFF
        /// handshake and is never read back; the other three are checked after writing.
        /// </summary>
        private const int AddrDbCtrl   = 1859;
        private const int AddrTgpOffset = 1860;
        private const int AddrDbFlag   = 1861;
        private const int AddrDbWatts  = 1862;

        /// <summary>
        /// Limits built by TryGetCapabilities and used by TryApply. Base requests are clamped to
        /// FloorWatts..BaseMaxWatts and DB requests to at most DbMaxWatts. Every branch that builds
        /// one keeps FloorWatts no greater than BaseMaxWatts, so those clamps cannot throw.
        /// </summary>
        internal readonly struct Capabilities
        {
            internal int FloorWatts { get; init; }
            internal int BaseMaxWatts { get; init; }
            internal int DbMaxWatts { get; init; }
            /// <summary>
            /// 基础档不可调（基础上限 = 下限），只剩 DB 档还能动。
            /// </summary>
            internal bool FullPower { get; init; }
        }

        /// <summary>
        /// Same lookup without the WMI fallback, so it fails when neither NVML nor nvidia-smi
        /// reports a maximum.
        /// </summary>
        internal static bool TryGetCapabilities(out Capabilities caps, out string detail)
            => TryGetCapabilities(null, out caps, out detail);

        /// <summary>
        /// 功耗上下限先取 NVML，读不到退回 nvidia-smi，再退回 WMI 的 GPU TGP 上下限。
        /// </summary>
        internal static bool TryGetCapabilities(WelvolinHw? hw, out Capabilities caps, out string detail)
        {
            caps = default;
            detail = "";

            var defaultW = 0;
            var platformMaxW = 0;
            // NVML counts only when it also returns a positive maximum. Its default limit is
            // fetched separately and may stay 0; a 0 is filled in further down.
            var vendorMax = NvmlHelper.TryGetPowerLimitBounds(out var lo, out var hi, out _) && hi > 0;

            if (vendorMax) NvmlHelper.TryGetDefaultPowerLimitWatts(out defaultW);

            if (!vendorMax || hi <= 0)
            {
                // nvidia-smi gives a default and a maximum but no minimum, so the default also
                // serves as the lower bound lo.
                if (TryQuerySmiLimits(out var sDefault, out var sMax))
                {
                    vendorMax = true;
                    hi = sMax;
                    defaultW = sDefault;
                    lo = sDefault;
                }
            }
            // Last resort is the WelvolinHw TGP bounds, which come without a default; when hw is
            // null nothing changes here.
            if (!vendorMax || hi <= 0)
            {
                if (hw != null)
                {
                    hi = hw.GpuTgpMaximum;
                    lo = hw.GpuTgpMinimum;
                }
            }

            if (hi <= 0) { detail = "GPU 物理功耗上限不可用"; return false; }

            platformMaxW = hi;
            // The DB ceiling depends only on the maximum: a 140W maximum gives 25, a 115W maximum
            // gives 15.
            var dbLimit = platformMaxW > 115 ? 25 : 15;
            // With no reported default, the minimum stands in for it, or maximum minus DB ceiling
            // when there is no minimum, never below 5. WMI bounds 60..140 give 60; bounds 0..100
            // give 100 − 15 = 85.
            if (defaultW <= 0) defaultW = Math.Max(5, lo > 0 ? lo : platformMaxW - dbLimit);

            // 物理上限与默认功耗之间的余量
            var dbMax = platformMaxW - defaultW;
            // Worked case: maximum 140 and default 115 give headroom 25, so floor and base max are
            // both 115, DB max is min(25, 25) = 25, and FullPower is set.
            if (dbMax > 0 && dbMax <= 25)
            {
                // 余量不超过 25W：基础档锁在默认功耗，只调 DB。
                caps = new Capabilities
                {
                    FloorWatts = defaultW, BaseMaxWatts = defaultW,
                    DbMaxWatts = Math.Min(dbLimit, dbMax), FullPower = true
                };
            }
            else if (dbMax > 25)
            {
                // Large headroom: maximum 140 and default 80 give headroom 60. DB max is min(25,
                // 60) = 25 and base max is max(80, 140 − 25) = 115, so the base is adjustable from
                // 80 to 115.
                var dbCap  = Math.Min(dbLimit, dbMax);
                var effBase = Math.Max(defaultW, platformMaxW - dbCap);
                caps = new Capabilities
                {
                    FloorWatts = defaultW, BaseMaxWatts = effBase,
                    DbMaxWatts = dbCap, FullPower = false
                };
            }
            else
            {
                // 没有余量：基础档 = 物理上限 − DB 上限（至少 5W）。
                var dbCap = dbLimit;
                // Reached when the default is at or above the maximum. Maximum 100 and default 100
                // give DB limit 15, so floor and base max are both max(5, 85) = 85.
                var effBase = Math.Max(5, platformMaxW - dbCap);
                caps = new Capabilities
                {
                    FloorWatts = effBase, BaseMaxWatts = effBase, DbMaxWatts = dbCap, FullPower = true
                };
            }

            detail = $"default={defaultW} max={platformMaxW} floor={caps.FloorWatts} baseMax={caps.BaseMaxWatts} dbMax={caps.DbMaxWatts} full={caps.FullPower}";
            return true;
        }

        /// <summary>
        /// 把 (基础档, DB) 写进 EC：先 0x745 握手，再写 1859 控制字节、1860 偏移、1862 附加功耗，
        /// 最后回读三处校验。
        /// </summary>
        internal static bool TryApply(WelvolinHw hw, int baseTgp, int dbWatts, bool dbOn, out string detail)
        {
            detail = "";
            if (hw == null) { detail = "hw 为空"; return false; }

            if (!TryGetCapabilities(hw, out var caps, out var capDetail))
            {
                detail = capDetail;
                Logger.WriteError($"[gpu-power-ec] 跳过：base={baseTgp} db={dbWatts} on={dbOn} · {capDetail}");
                return false;
            }

            // Example with floor 80 and base max 115: a request of 100 stays 100 (offset 20), and
            // a request of 150 becomes 115 (offset 35). In FullPower mode floor equals base max,
            // so the clamp returns the fixed level.
            var reqBase = Math.Clamp(baseTgp, caps.FloorWatts, caps.BaseMaxWatts);

            int offsetPct;
            if (caps.FullPower)
                offsetPct = 0;
            else
                offsetPct = Math.Clamp(reqBase - caps.FloorWatts, 0, 100);
            // The lower bound is min(5, DbMaxWatts), so the clamp bounds never cross. With
            // DbMaxWatts 25, a request of 30 becomes 25 and a request of 2 becomes 5. When dbOn is
            // false the watts byte is written as 0.
            var reqDb  = dbOn ? Math.Clamp(dbWatts, Math.Min(5, caps.DbMaxWatts), caps.DbMaxWatts) : 0;

            // Control byte 7 needs DB both requested and still positive after clamping; a
            // DbMaxWatts of 0 turns it into 5.
            var ctrl = (dbOn && reqDb > 0) ? (byte)7 : (byte)5;
            // The handshake must succeed first; if it fails, no other byte is touched.
            if (!AcpiDriverEc.TryWriteByte(AddrDbFlag, 0xFF))
            {
                detail = "0x745 握手写入失败";
                return false;
            }
            // All three data writes run even if an earlier one fails. Their results are judged
            // together with the readback rather than stopping early.
            var okC = AcpiDriverEc.TryWriteByte(AddrDbCtrl, ctrl);
            var okO = AcpiDriverEc.TryWriteByte(AddrTgpOffset, offsetPct);
            var okW = AcpiDriverEc.TryWriteByte(AddrDbWatts, reqDb);

            var readOk = AcpiDriverEc.TryReadByte(AddrDbCtrl, out var rC);
            var readPct = AcpiDriverEc.TryReadByte(AddrTgpOffset, out var rP);
            var readDbW = AcpiDriverEc.TryReadByte(AddrDbWatts, out var rW);
            // Success needs every write and read to succeed and every readback to equal the
            // intended value. A byte the EC changes on its own therefore counts as failure.
            var ok = okC && okO && okW && readOk && readPct && readDbW
                     && rC == ctrl && rP == offsetPct && rW == reqDb;

            detail = $"GPU {(caps.FullPower ? "固定基频" : "可调基频")} 基础={reqBase}W（floor={caps.FloorWatts} offset={offsetPct}） DB={reqDb}W（max={caps.DbMaxWatts} on={dbOn}） ctrl=0x{ctrl:X2}/0x{rC:X2} read={rP}/{rW} ⇒ {(ok ? "OK" : "FAIL")}";
            // The outcome is logged through WriteError whether or not it succeeded.
            Logger.WriteError($"[gpu-power-ec] {detail}");
            return ok;
        }

        /// <summary>
        /// Asks nvidia-smi for the default and maximum power limit in watts. Any exception,
        /// timeout, non-zero exit, unparsable output or non-positive value gives false.
        /// </summary>
        private static bool TryQuerySmiLimits(out int defaultW, out int maxW)
        {
            defaultW = maxW = 0;
            try
            {
                var smiPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");
                // Falls back to the bare file name, which process start resolves through the
                // search path.
                if (!File.Exists(smiPath)) smiPath = "nvidia-smi.exe";
                var psi = new ProcessStartInfo(smiPath, "--query-gpu=power.default_limit,power.max_limit --format=csv,noheader,nounits")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
                };
                using var p = Process.Start(psi) ?? throw new InvalidOperationException("start failed");
                // Output is read to its end before waiting, so the 2500 ms limit only counts after
                // the process closes its output. A timeout or a non-zero exit kills the process
                // and fails.
                var outStr = p.StandardOutput.ReadToEnd();
                if (!p.WaitForExit(2500) || p.ExitCode != 0) { try { p.Kill(); } catch { } return false; }
                var parts = outStr.Split(',');
                // The output is split on commas and the first two fields are parsed with the
                // invariant culture, so the decimal separator is a period: "115.00, 140.00" gives
                // 115 and 140.
                if (parts.Length < 2 || !double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var defaultLimit)
                    || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var maxLimit)) return false;
                // Math.Round rounds half to even here, so 62.5 becomes 62.
                defaultW = (int)Math.Round(defaultLimit); maxW = (int)Math.Round(maxLimit);
                return defaultW > 0 && maxW > 0;
            }
            catch { return false; }
        }
    }
}
