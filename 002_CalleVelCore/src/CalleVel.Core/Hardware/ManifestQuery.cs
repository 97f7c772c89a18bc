namespace CalleVel.Hardware;

/// <summary>
/// 一台机器的"证据摘要"（判定阶梯的输入）。
/// 只用事实字段（WMI 板型/整机型号/平台码）+ 存在性哨兵，不依赖厂商/品牌文案。
///
/// 四个哨兵由 <c>HardwareChannelResolver.BuildQuery</c> 预探测：
///
/// * <see cref="LocalEcAvailable"/>   —— port 0x68 的 SuperIO EC 链（MiscF7Ec + Ec4E）读得到
/// * <see cref="TongfangFamily"/>     —— TF 机族事实（板型 / 平台码 AL·AG·A1·AM；整机型号承载板型缺省时的回落）
/// * <see cref="ObtazaWhitelisted"/> —— 宝龙达正式门控放行（<c>ObtazaBackend.IsObtazaModelWhitelisted</c>）
/// * <see cref="NonTongfangFamily"/>   —— 事实确定的**非同方**家族（板型 CH/NS；显卡 = NVIDIA 独显）：
///   这类机不兼容本 EC，故对 EcRegister 链判 <see cref="ChannelDecisionKind.UnsupportedMachine"/>。
///   **只有事实才能入这一行**：不含本机则为假，保持 <see cref="TongfangFamily"/>，绝不因"没找到"就排除同方族
///
/// 显示器 dXCode 不参与分流，因此不入其中。
/// </summary>
public readonly record struct ManifestQuery(
    string? Board,                 // WMI baseBoardProduct  = 机型承载板型（分流主键）
    string? Model,                 // WMI 整机型号（资格检查 / 品牌归族，不参与分流）
    string? PlatformCode)          // Model 去掉单字母档位前缀后的平台码（'AL07R1'→ 'L07R1'）
{
    /// <summary>
    /// The sentinels are init-only and default to false. They take part in record equality
    /// alongside the three positional fields.
    /// </summary>
    public bool LocalEcAvailable { get; init; }      // port 0x68 的 SuperIO EC 链（MiscF7Ec + Ec4E）读得到
    public bool TongfangFamily { get; init; }        // 平台码 AL·AG·A1·AM ∨ 整机型号合成回落（板型主果缺省时）
    public bool ObtazaWhitelisted { get; init; }  // 宝龙达正式门控放行
    /// <summary>
    /// Because false is the default, a sentinel that was never set reads the same as one proven
    /// false.
    /// </summary>
    public bool NonTongfangFamily { get; init; }     // 事实确定的非同方家族（板型 CH/NS；显卡 = NVIDIA 独显）
}
