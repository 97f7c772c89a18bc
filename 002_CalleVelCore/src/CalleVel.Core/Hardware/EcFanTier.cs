namespace CalleVel.Hardware;

/// <summary>
/// 风扇档位 —— 0x751 bits[2:0]（0 = 自动，1..N = 固定档），bit6 强冷等其余位原样保留。
/// 档位号同界面按钮：0 = 低，1 = 中，2 = 高（写入 EC 为 档位号 + 1）；-1 = 自动。
/// 声明 fanBoost.tiers（固定档数）缺省时 <see cref="InUse"/> 为 false，不写任何寄存器。
/// 每个性能档记住最近一次选的档位（AppConfig ec_fan_tier_&lt;modeId&gt;）；没选过为自动。
/// </summary>
internal static class EcFanTier
{
    private const int TierMask = 0x07;
    private const string ConfigPrefix = "ec_fan_tier_";

    internal static int Register => DeclarationRuntime.RegisterAddress("fanBoost", "tierRegister", 0x751);

    internal static int MaxTier
        => int.TryParse(DeclarationRuntime.Param("fanBoost", "tiers")?.Trim(), out var n) ? Math.Clamp(n, 0, TierMask) : 0;

    internal static bool InUse => MaxTier > 0;

    internal static string TierName(int tier) => tier switch { < 0 => "自动", 0 => "低", 1 => "中", 2 => "高", _ => tier + 1 + " 档" };

    /// <summary>该性能档最近一次手动选过的档位；没有时为 -1（自动）。</summary>
    internal static int LastTierFor(string modeId)
        => Math.Clamp(AppConfig.Get(ConfigPrefix + Key(modeId), -1), -1, MaxTier - 1);

    /// <summary>界面显示用：读到 EC 就以 EC 为准，读不到退回记住的档位。</summary>
    internal static int ResolveForUi(string modeId)
        => AcpiDriverEc.TryReadByte(Register, out byte raw) ? Math.Min(raw & TierMask, MaxTier) - 1 : LastTierFor(modeId);

    /// <summary>写档位并回读确认；成功且非自动时记住。</summary>
    internal static bool TrySet(int tier, string modeId)
    {
        if (!InUse) return false;
        tier = Math.Clamp(tier, -1, MaxTier - 1);
        if (!AcpiDriverEc.TryReadByte(Register, out byte old))
        {
            Logger.WriteError($"[fan-tier] 读 0x{Register:X3} 失败，未写入");
            return false;
        }
        byte next = (byte)((old & ~TierMask) | (tier + 1));
        bool ok = AcpiDriverEc.TryWriteByte(Register, next)
                  && AcpiDriverEc.TryReadByte(Register, out byte back) && (back & TierMask) == tier + 1;
        Logger.WriteError($"[fan-tier] {TierName(tier)}：0x{Register:X3} 0x{old:X2} → 0x{next:X2} ⇒ {(ok ? "回读一致" : "未确认")}");
        if (ok && tier >= 0)
        {
            AppConfig.Set(ConfigPrefix + Key(modeId), tier);
            AppConfig.Flush();
        }
        return ok;
    }

    private static string Key(string modeId) => string.IsNullOrWhiteSpace(modeId) ? "active" : modeId;
}
