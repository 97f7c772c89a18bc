namespace CalleVel.Hardware;

/// <summary>风扇曲线保存 / 应用的结果（同义名取同一值：窗口文案与各后端用的是不同叫法）。</summary>
internal enum FanCurveApplyStatus
{
    Pending,
    Applied,
    SavedOnly,
    SavedNotPushed = SavedOnly,
    SavedInactiveProfile,
    Blocked,
    SaveFailed,
    WriteFailed = SaveFailed,
    Failed = SaveFailed,
}

/// <summary>恢复默认曲线走的是哪条路（同义名取同一值）。</summary>
internal enum FanCurveRestoreKind
{
    None,
    Restored,
    GcuBuiltin,
    EcTable,
    NucTable,
    EcDefault = EcTable,
    NucDefault = NucTable,
    ObtazaDefault = Restored,
    DefaultCurve = GcuBuiltin,
}
