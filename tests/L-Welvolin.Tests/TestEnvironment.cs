using System.Runtime.CompilerServices;

namespace LWelvolin.Tests;

/// <summary>Points %AppData% (XDG_CONFIG_HOME on Linux) at a temp folder before any test touches AppConfig or the log.</summary>
internal static class TestEnvironment
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "lwelvolin-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}
