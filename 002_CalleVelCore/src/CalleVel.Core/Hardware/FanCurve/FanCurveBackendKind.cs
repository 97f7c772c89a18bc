namespace CalleVel.Hardware.FanCurve;

/// <summary>风扇曲线后端；取值与界面侧 FanCurveMold 一一对应。</summary>
internal enum FanCurveBackendKind
{
    None = 0,
    Gcu = 1,
    Obtaza = 2,
    NucUmi = 3,
    Wujie = 4,
    Ec = 5,
}
