/*
 * Decides which lighting zones are present by reading one ITE capability byte and interpreting it
 * with a table chosen by the BIOS project code. Get runs the probe once under a lock: it reads the
 * byte first, then resolves the project family from the caller's code or from the EC. It caches
 * the resulting IteLightingCapability, or null, until Invalidate clears the cache.
 */
namespace CalleVel.Hardware;

/// <param name="Raw">7001H 行 0xA2 的原始字节。</param>
/// <param name="IsIdxFamily">按 BIOS 项目码归类：IDX/IDZ 为 true，IDA/IDB 为 false。</param>
internal readonly record struct IteLightingCapability(
    byte Raw,
    bool IsIdxFamily)
{
    // 同一个 0xA2 在不同 BIOS 上含义不同：
    // 所以不能只看位本身，必须先看机型表。

    internal bool Lightbar => IsIdxFamily ? Raw is 0x04 or 0x06
        : Raw is 0x01 or 0x03 or 0x04 or 0x05 or 0x07 or 0x09 or 0x0B;
    /// <summary>
    /// Example: Raw 0x05 means hinge, no lightbar and no logo on IDX/IDZ, but lightbar and a
    /// lettering logo with no hinge on IDA/IDB.
    /// </summary>
    internal bool Hinge => IsIdxFamily ? Raw is 0x00 or 0x01 or 0x04 or 0x05 or 0x06
        : Raw is 0x00 or 0x02 or 0x03 or 0x04 or 0x06 or 0x07 or 0x0A or 0x0B;
    /// <summary>图标 logo。</summary>
    internal bool Logo => IsIdxFamily ? Raw is 0x01 or 0x04
        : Raw is 0x04 or 0x06 or 0x07;
    /// <summary>字母形 logo（仅 IDA/IDB 表）。</summary>
    internal bool LetteringLogo => !IsIdxFamily && Raw is 0x05 or 0x08 or 0x09 or 0x0A or 0x0B;
    internal bool AnyLogo => Logo || LetteringLogo;

    internal string TableName => IsIdxFamily ? "IDX/IDZ" : "IDA/IDB";

    internal string Describe()
    {
        // The icon and lettering byte sets do not overlap on IDA/IDB, so at most one logo kind
        // applies.
        var logo = AnyLogo ? (LetteringLogo ? "字母形" : "图标形") : "无";
        return $"0xA2=0x{Raw:X2} · 表={TableName} ⇒ 灯带={(Lightbar ? "有" : "无")} · 铰链={(Hinge ? "有" : "无")} · Logo={logo}";
    }
}

/// <summary>ITE 灯光能力探测：读 0xA2 能力字节，再按 BIOS 项目码套表。</summary>
/// <remarks>仅 IDX/IDZ/IDA/IDB 项目码套表，其余一律返回 null。</remarks>
internal static class IteCapabilityProbe
{
    private static readonly object Gate = new();
    private static bool _resolved;
    private static IteLightingCapability? _cache;
    private static string _detail = "";

    /// <summary>当前缓存的能力；未解析返回 null。</summary>
    internal static IteLightingCapability? Current => _cache;

    internal static string Describe() => _detail.Length > 0 ? _detail : "未查询";

    /// <summary>解析能力位。返回 null = 无 ITE 设备 / 机型不在已知表内。</summary>
    internal static IteLightingCapability? Get(string? biosProjectName)
    {
        lock (Gate)
        {
            // Every outcome is cached, including null; a later call with a different project code
            // gets the first answer unless Invalidate runs.
            if (_resolved) return _cache;
            _resolved = true;

            // 先确认有 ITE 7001 设备再读 BIOS 码——否则公版(TongFang/Intel GMA)上白等 WMI 超时。
            var raw = IteLightingLocal.ReadCapabilityByte();
            if (raw is null)
            {
                _detail = "无 ITE 7001 设备（不查询）";
                return null;
            }

            var family = ResolveFamily(biosProjectName, out var rawProject);
            if (family is null)
            {
                _detail = rawProject is null
                    ? $"0xA2=0x{raw.Value:X2} · 无项目码（不套表）"
                    : $"0xA2=0x{raw.Value:X2} · 项目码={rawProject}（不在灯带能力表内，不套表）";
                return null;
            }

            // IDA and IDB share one table, as do IDX and IDZ.
            _cache = new IteLightingCapability(raw.Value, family is "IDX" or "IDZ");
            _detail = _cache.Value.Describe() + " · BIOS=" + family;
            Logger.WriteLine("[ite] 能力字节：" + _detail);
            return _cache;
        }
    }

    /// <summary>清掉旧查询结果，下次 Get 时重新解析。</summary>
    internal static void Invalidate()
    {
        lock (Gate)
        {
            _resolved = false;
            _cache = null;
            _detail = "";
            // Also clears the capability byte cached by IteLightingLocal, so the next Get reads
            // the device again.
            IteLightingLocal.ResetCapabilityCache();
        }
    }

    /// <summary>项目码归类：调用方带的码 → EC 读取的项目码。返回 null = 不被 BIOS 码支持。</summary>
    private static string? ResolveFamily(string? reported, out string? rawProject)
    {
        // The caller's code wins when it is one of the four known families; otherwise the code is
        // read from the EC.
        rawProject = Clean(reported);
        var normalized = Normalize(rawProject);
        if (normalized != null) return normalized;

        try
        {
            var transport = WelvolinService.EcReadTransportFactory?.Invoke();
            if (transport is not null)
            {
                // If the EC reports nothing usable, rawProject keeps the caller's cleaned value,
                // so the detail message can still show it.
                rawProject = Clean(ModelRegistry.Read(transport).BiosProjectId) ?? rawProject;
                var fresh = Normalize(rawProject);
                if (fresh != null) return fresh;
            }
        }
        catch (Exception ex)
        {
            // An EC read failure is only logged, and the family resolves to null.
            Logger.WriteLine($"[ite] BIOS 项目码读取失败：{ex.GetType().Name}");
        }
        return null;
    }

    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var cleaned = value.Trim().ToUpperInvariant();
        // Placeholder values such as "UNKNOWN", "NA" and "?" are treated the same as a missing
        // code.
        return cleaned is "UNKNOWN" or "NA" or "?" ? null : cleaned;
    }

    private static string? Normalize(string? value)
    {
        var cleaned = Clean(value);
        // Any cleaned code other than IDA, IDB, IDX or IDZ yields null, so no table is applied.
        return cleaned is "IDA" or "IDB" or "IDX" or "IDZ" ? cleaned : null;
    }
}
