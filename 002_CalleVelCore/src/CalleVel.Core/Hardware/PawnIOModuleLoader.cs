namespace CalleVel.Hardware;

/// <summary>
/// 打开内嵌的 PawnIO 签名模块（LWelvolin.*.bin）。模块作为嵌入资源随程序集发布；
/// 资源缺失时返回 null 并记一次日志，由调用方报告“模块缺失”。
/// </summary>
internal static class PawnIOModuleLoader
{
    internal static Stream? Open(string moduleName)
    {
        var assembly = typeof(PawnIOModuleLoader).Assembly;
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n == moduleName || n.EndsWith("." + moduleName, StringComparison.OrdinalIgnoreCase));
        if (resource != null) return assembly.GetManifestResourceStream(resource);
        Logger.WriteLineIfChanged("pawnio-module-" + moduleName, "[pawnio] 内嵌模块缺失：" + moduleName + "（签名模块未随本构建打包）");
        return null;
    }
}
