using System.Reflection;
using CalleVel.Hardware;

namespace L_Welvolin.WpfP0.Services;

/// <summary>进程内共用的 Ryzen SMU 通道：首次取用时初始化，失败返回 null（下次再试）。</summary>
internal static class ModeControl
{
    private static readonly object Gate = new();
    private static RyzenSmuService? _smu;

    internal static RyzenSmuService? SharedSmu
    {
        get
        {
            lock (Gate)
            {
                // Only an initialized instance is reused. A failed one is disposed and cleared, so
                // the next caller retries with a fresh instance.
                if (_smu is { IsInitialized: true }) return _smu;
                _smu ??= new RyzenSmuService();
                if (_smu.Initialize(Assembly.GetAssembly(typeof(RyzenSmuService))!)) return _smu;
                _smu.Dispose();
                _smu = null;
                return null;
            }
        }
    }
}
