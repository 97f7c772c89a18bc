namespace CalleVel.Hardware;

/// <summary>风扇曲线保存 / 应用的结果。</summary>
internal enum FanCurveApplyStatus
{
    Pending,
    Applied,
    SavedOnly,
    SavedNotPushed,
    SavedInactiveProfile,
    Blocked,
    SaveFailed,
    WriteFailed,
    Failed,
}

/// <summary>恢复默认曲线走的是哪条路。</summary>
internal enum FanCurveRestoreKind
{
    None,
    Restored,
    GcuBuiltin,
    EcTable,
    NucTable,
    EcDefault,
    NucDefault,
    ObtazaDefault,
    DefaultCurve,
}
