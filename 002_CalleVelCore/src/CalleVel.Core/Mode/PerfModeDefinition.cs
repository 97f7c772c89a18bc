namespace CalleVel.Mode;

/// <summary>性能模式种类；别名按各界面的叫法指向同一档。</summary>
internal enum PerfModeKind
{
    Balanced,
    Silent,
    Turbo,
    TurboSilent,
    Custom,
    Quiet = Silent,
    Fanless = Silent,
    Performance = Turbo,
    TurboHigh = Turbo,
}

/// <summary>一个性能模式：内置档（silent/balanced/turbo/silentturbo）或自定义档（customN）。</summary>
internal sealed record PerfModeDefinition(string Id, PerfModeKind Kind, string? UserName, PerfModeSettings Settings)
{
    internal static readonly string[] BuiltInIds = { "silent", "balanced", "turbo", "silentturbo" };

    public bool IsCustom => Kind == PerfModeKind.Custom;

    /// <summary>内置档但参数带固件槽字段 ⇒ 用一个自定义槽模拟。</summary>
    public bool IsEmulatedBuiltIn => !IsCustom && Settings.NeedsFirmwareSlot;

    /// <summary>下发路线（诊断用）。</summary>
    public string Route => IsCustom ? "固件槽" : IsEmulatedBuiltIn ? "固件槽模拟" : "厂商档";

    internal static string BuiltInId(PerfModeKind kind) => kind switch
    {
        PerfModeKind.Silent => "silent",
        PerfModeKind.Turbo => "turbo",
        PerfModeKind.TurboSilent => "silentturbo",
        _ => "balanced",
    };

    internal static bool IsBuiltInId(string? modeId) => Array.IndexOf(BuiltInIds, modeId) >= 0;

    internal static PerfModeKind KindOf(string modeId) => modeId switch
    {
        "silent" => PerfModeKind.Silent,
        "turbo" => PerfModeKind.Turbo,
        "silentturbo" => PerfModeKind.TurboSilent,
        "balanced" => PerfModeKind.Balanced,
        _ => PerfModeKind.Custom,
    };

    /// <summary>模式 id → 固件视觉档（0 平衡 / 1 狂暴 / 2 静音 / 3 自定义）；认不出返回 -1。</summary>
    internal static int VisualIndexFrom(string? modeId)
    {
        if (string.IsNullOrWhiteSpace(modeId)) return -1;
        if (modeId.StartsWith("custom", StringComparison.OrdinalIgnoreCase)) return 3;
        return IsBuiltInId(modeId) ? KindOf(modeId) switch
        {
            PerfModeKind.Silent => 2,
            PerfModeKind.Balanced => 0,
            _ => 1,
        } : -1;
    }
}

/// <summary>固件自定义槽的占用记录：哪个模式占着、写进去的签名、最近使用时刻（-1 = 未使用）。</summary>
internal sealed record FirmwareSlotState(int Index, string? OwnerModeId, string? Signature, long LastUsedTicks);
