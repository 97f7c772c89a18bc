/*
 * Default fan-curve tables for standard and Wujie machines. Each temperature array pairs index by
 * index with its matching duty array, and all eight arrays hold 16 entries.
 */
using System;
using System.Linq;

namespace CalleVel.Hardware.FanCurve;

/// <summary>
/// 风扇曲线默认值。
/// </summary>
internal static class FanCurveDefaults
{
    internal static readonly byte[] CpuTemperatures =
    {
        30, 40, 45, 50, 55, 60, 64, 68, 72, 75, 78, 81, 85, 90, 95, 100
    };

    internal static readonly int[] CpuDuties =
    {
        25, 26, 30, 34, 40, 46, 52, 58, 65, 72, 78, 82, 86, 90, 95, 100
    };

    /// <summary>
    /// Converts each duty to a byte clamped to 0..100 and allocates a new array on every read. A
    /// stored 100 stays 100, while a value of 120 would become 100.
    /// </summary>
    internal static byte[] CpuDutyBytes =>
        CpuDuties.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray();

    internal static readonly byte[] GpuTemperatures =
    {
        30, 40, 45, 50, 54, 58, 62, 66, 70, 74, 78, 82, 87,
        255, 255, 255
    };

    internal static readonly int[] GpuDuties =
    {
        25, 26, 30, 34, 40, 46, 52, 58, 64, 72, 80, 84, 88, 88, 88, 88
    };

    internal static byte[] GpuDutyBytes =>
        GpuDuties.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray();

    /// <summary>
    /// The Wujie tables start at 45 and end in repeated 255 entries, while their duty arrays repeat
    /// the last duty so both still hold 16 entries.
    /// </summary>
    internal static readonly byte[] WujieCpuTemperatures =
    {
        45, 50, 55, 60, 64, 68, 72, 75, 78, 81, 85, 90, 95, 100,
        255, 255
    };

    internal static readonly int[] WujieCpuDuties =
    {
        30, 34, 40, 46, 52, 58, 65, 72, 78, 82, 86, 90, 95, 100, 100, 100
    };

    internal static byte[] WujieCpuDutyBytes =>
        WujieCpuDuties.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray();

    internal static readonly byte[] WujieGpuTemperatures =
    {
        45, 50, 54, 58, 62, 66, 70, 74, 78, 82, 87,
        255, 255, 255, 255, 255
    };

    internal static readonly int[] WujieGpuDuties =
    {
        30, 34, 40, 46, 52, 58, 64, 72, 80, 84, 88, 88, 88, 88, 88, 88
    };

    internal static byte[] WujieGpuDutyBytes =>
        WujieGpuDuties.Select(v => (byte)Math.Clamp(v, 0, 100)).ToArray();
}
