namespace CalleVel.Hardware;

/// <summary>强化机型的控制后端种类（路由声明与实际探测共用）。</summary>
internal enum WelvolinBackendKind
{
    Unknown = 0,
    None,
    Gcu,
    WelvolinGcuMqtt,
    Obtaza,
    LegacyMifs,
    NucUmiLocal,
    XingyaoPmc,
    TongfangEc,
    Nb,
    Em,
}
