namespace CalleVel.Hardware.Architecture;

/// <summary>NUC/UMI 能力矩阵里的目标操作。</summary>
internal enum NucUmiOperation { FanCurve, FanBoost, ChargeLimit, PerformanceMode, PowerLimit, KeyboardLight, Lightbar, LogoLight, HingeLight, DisplayEffect, GpuMode }

internal enum NucUmiOperationSupport { Unknown, Supported }
