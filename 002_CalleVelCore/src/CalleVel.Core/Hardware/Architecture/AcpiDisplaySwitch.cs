namespace CalleVel.Hardware.Architecture;

/// <summary>EC 模式下面板开关（分区背光 / LCD Overdrive）走 ACPI 通道的支持缓存：由本地探测写入，未探测为 null。</summary>
internal static class AcpiDisplaySwitch
{
    internal static bool? LocalDimmingSupportCached { get; set; }
    internal static bool? LcdOverdriveSupportCached { get; set; }
}
