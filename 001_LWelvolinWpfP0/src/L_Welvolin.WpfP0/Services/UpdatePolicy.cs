namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// 内测临时开关：不删除检查更新和更新弹窗的既有代码，只短路用户可发现入口。
/// 后续需要重新启用更新流程时，将常量改为 false 即可恢复。
/// </summary>
internal static class UpdatePolicy
{
    /// <summary>
    /// As a const, its value is compiled into callers, so changing it needs a rebuild.
    /// </summary>
    internal const bool TemporarilyHidden = false;
}
