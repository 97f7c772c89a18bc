namespace L_Welvolin.WpfP0;

/// <summary>核显省电面板的一次显示依据：显卡模式、是否支持热切、是否待重启、省电档（0 开 / 1 关 / 3 自动）、是否可切。</summary>
internal readonly record struct IgpuVisualSnapshot(int GpuMode, bool HotSwap, bool PendingRestart, int SaveMode, bool SwitchSupported);
