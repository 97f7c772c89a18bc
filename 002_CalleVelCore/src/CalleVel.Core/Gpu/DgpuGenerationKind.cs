namespace CalleVel.Gpu;

/// <summary>独显代际。名称即写入诊断 / 机型身份的文本（BackendRouter 按 Gen30/Gen40/Gen50 判 GCU 代际）。</summary>
public enum DgpuGenerationKind
{
    Unknown,
    Gen3,
    Gen30,
    Gen40,
    Gen50,
    NvBlackwell,
    NucArl,
    RtxXxxxDesktop,
    Awjx,
}
