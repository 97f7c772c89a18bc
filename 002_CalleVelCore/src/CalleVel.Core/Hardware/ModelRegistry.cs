namespace CalleVel.Hardware;

/// <summary>
/// 本机型登记：BIOS 项目码取厂商控制中心登记在注册表的 BIOS_PROJECT_ID（GamingCenter/ControlCenter ItemSupport）；
/// EC 项目码（0x740）经调用方给的 EC 只读通道读出，一并记日志便于对表。
/// </summary>
internal static class ModelRegistry
{
    private const int EcProjectAddress = 0x0740;

    internal sealed record Entry(string? BiosProjectId);

    internal static Entry Read(WelvolinService.EcReadTransport readEc)
    {
        var bios = MachineIdentity.ReadProjectId(out var source);
        var ec = readEc(EcProjectAddress, out byte code) ? code.ToString() : "?";
        Logger.WriteLineIfChanged("model-registry", $"[model] BIOS 项目码={(bios.Length == 0 ? "?" : bios)}（{source}）· EC 项目码={ec}");
        return new Entry(bios.Length == 0 ? null : bios);
    }
}
