/*
 * An immutable snapshot of six EC charge-limit register values, plus whether the channel was
 * opened and a note. Each register value is either a raw byte or Unreadable. The helpers only
 * format the values: FormatRaw gives hex or an unreadable text, DescribeEffect tests EffectBitMask
 * on the effect register, and DescribeAll lists all six registers with the upper register split
 * into bit7 and its percent.
 */
namespace CalleVel.Hardware;

/// <summary>
///   EC 层充电上限状态的多字节快照（只读）。
///   读不到的寄存器记为 Unreadable；ChannelOpened / ChannelNote 区分「通道未开」与「通道开了但读到的值」，
///   避免把通道未开误判成没有限充。
/// </summary>
internal readonly struct ChargeLimitEcProbe
{
    /// <summary>探不到时的容器（不是寄存器值）；UI 层统一显示 `?`。</summary>
    internal const int Unreadable = -1;

    internal ChargeLimitEcProbe(int upper, int lower, int gate, int effect, int storedLimit, int romId, bool channelOpened, string channelNote)
    {
        Upper = upper;
        Lower = lower;
        Gate = gate;
        Effect = effect;
        StoredLimit = storedLimit;
        RomId = romId;
        ChannelOpened = channelOpened;
        ChannelNote = channelNote;
    }

    internal int Upper {get; }
    internal int Lower {get; }
    internal int Gate {get; }
    internal int Effect {get; }
    internal int StoredLimit {get; }
    internal int RomId {get; }

    internal bool ChannelOpened {get; }
    internal string ChannelNote {get; }

    /// <summary>一屏判定：0x0742 bit2 置位（true=限充生效 / false=未生效 / null=0x0742 读不到）。</summary>
    internal bool? EffectBitSet => Effect < 0 ? null : (Effect & EcChargeLimit.EffectBitMask) != 0;

    /// <summary>
    /// Any negative value counts as unreadable. X2 sets a minimum width, so 5 gives "0x05" and
    /// 0x1A3 gives "0x1A3".
    /// </summary>
    internal static string FormatRaw(int raw) => raw < 0 ? "不可读" : "0x" + raw.ToString("X2");

    /// <summary>人可读的一行：限充是否生效。</summary>
    internal string DescribeEffect()
    {
        // Any negative value counts as unreadable here, not just -1.
        if (Effect < 0) return "无法判定（0x0742 读不到）";
        bool on = (Effect & EcChargeLimit.EffectBitMask) != 0;
        return on ? $"生效（0x0742=0x{Effect:X2}，bit2=1）" : $"未生效（0x0742=0x{Effect:X2}，bit2=0）";
    }

    internal string DescribeAll()
    {
        // The upper register is decoded only when readable. For example, 0xD0 shows bit7=1 and low
        // seven bits 0x50, followed by whatever EcChargeLimit.PercentFor returns.
        string upperExtra = Upper >= 0
            ? $"（bit7={(((Upper & EcChargeLimit.EnabledFlagMask)) != 0 ? "1=已启用限充" : "0")}，低 7 位=0x{(Upper & EcChargeLimit.PercentMask):X2}={EcChargeLimit.PercentFor(Upper)}%）"
            : string.Empty;
        // The output order is upper, lower, gate, effect, ROM id, stored limit, which differs from
        // the constructor's argument order.
        return $"0x{EcChargeLimit.UpperRegister:X3}={FormatRaw(Upper)}{upperExtra}、0x{EcChargeLimit.LowerRegister:X3}={FormatRaw(Lower)}、"
               + $"0x{EcChargeLimit.GateRegister:X3}={FormatRaw(Gate)}、0x{EcChargeLimit.EffectRegister:X3}={FormatRaw(Effect)}、"
               + $"0x{EcChargeLimit.RomIdRegister:X3}={FormatRaw(RomId)}、0x{EcChargeLimit.StoredLimitRegister:X3}={FormatRaw(StoredLimit)}";
    }

    /// <summary>
    /// channelOpened is false, so an unprobed snapshot can be told apart from an opened channel
    /// whose registers were unreadable.
    /// </summary>
    internal static readonly ChargeLimitEcProbe Empty = new (Unreadable, Unreadable, Unreadable, Unreadable, Unreadable, Unreadable, false, "未探测");
}
