namespace CalleVel.Gpu;

/// <summary>
/// 一组 GPU 显示模式编码值（直连 / 混合 / 核显）及其平台与来源。
/// </summary>
public sealed record OemDisplayModeEncoding(string Platform, int Direct, int Hybrid, int Igpu, string Source);
