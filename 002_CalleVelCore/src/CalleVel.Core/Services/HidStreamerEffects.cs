/*
 * Maps lighting effect selections to a USB local mode index. Selections of 100 and up are the
 * Streamer entries listed in Extra, and lower numbers are keyboard local modes. The resulting mode
 * index then decides whether the color and speed controls apply.
 */
namespace CalleVel.Contracts
{
    internal static class HidStreamerEffects
    {
        // 100+ 为 Streamer，dev<100 为键盘本地模式选择
        internal static readonly (int, string)[] Extra =
        {
            (100, "呼吸 Streamer"), (101, "波浪 Streamer"), (102, "涟漪 Streamer"),
            (103, "流沙 Streamer"), (104, "电流 Streamer"), (105, "色轮 Streamer"),
            (106, "彩虹 Streamer"), (107, "矩阵 Streamer"), (108, "闪电 Streamer"),
            (109, "火焰 Streamer"), (110, "雨滴 Streamer"), (111, "星光 Streamer"),
            (112, "双向电流 Streamer"), (113, "单色常亮 Streamer"),
        };

        /// <summary>
        /// Values below 100 come back unchanged here, so the low-number remapping in ToLocalMode
        /// applies only when it is called directly. For example, 3 stays 3 here but becomes 1 in
        /// ToLocalMode. Several Streamer ids share one mode: 101 and 103 both give 1. Ids not in
        /// the table pass through unchanged.
        /// </summary>
        internal static int ToLocalModeFromSelection(int effect) => effect < 100 ? effect : ToLocalMode(effect);

        // Streamer ModeId -> USB 本地模式下标
        internal static int ToLocalMode(int effect) => effect switch
        {
            100 => 0, // 呼吸
            101 => 1, // 波浪
            102 => 3, // 涟漪
            103 => 1, // 流沙
            104 => 3, // 电流
            105 => 4, // 色轮
            106 => 4, // 彩虹
            107 => 8, // 矩阵
            108 => 5, // 闪电
            109 => 6, // 火焰
            110 => 7, // 雨滴
            111 => 2, // 星光
            112 => 3, // 双向电流
            113 => 9, // 单色常亮
            1 => 9,
            2 => 0,
            3 => 1,
            4 => 3,
            5 => 4,
            6 => 3,
            7 => 2,
            9 => 1,
            10 => 7,
            12 => 3,
            13 => 4,
            14 => 1,
            17 => 2,
            20 => 4,
            21 => 3,
            _ => effect,
        };

        /// <summary>
        /// Color applies only to modes 0, 3 and 9. For example, Streamer 104 maps to 3 and so takes
        /// a color.
        /// </summary>
        internal static bool HasColor(int localMode) => localMode is 0 or 3 or 9;
        /// <summary>
        /// Speed covers modes 0–2 and 4–8. Mode 0 has both controls, modes 3 and 9 have color only,
        /// and negative modes or modes of 10 and above have neither.
        /// </summary>
        internal static bool HasSpeed(int localMode) => localMode is >= 0 and <= 2 or >= 4 and <= 8;
    }
}
