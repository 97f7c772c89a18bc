using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CalleVel.Contracts;
using HidSharp;
using L_Welvolin.WpfP0;
using L_Welvolin.WpfP0.Services;

namespace CalleVel.Hardware;

/// <summary>
/// 逐键 RGB 引擎（ITE 逐键键盘，USB HID 048D:6000~600B，接口按 <see cref="HidKeyboardScoring"/> 挑）：
/// 软件按帧渲染灯效（模式号同 <see cref="HidStreamerEffects"/> 的本地模式），逐行经 HID 下发。
///   特性报告 9 字节：{0x08, 0x02, 0x33, 0, 亮度 0–50} 进入逐键自定义模式；{0x08, 0x01} 关灯；
///                    {0x09, 0x02, 亮度 0–50} 设亮度；{0x16, 0, 行号} 选行。
///   输出报告 65 字节：选行后写该行 21 键，[2..] 蓝、[23..] 绿、[44..] 红。
/// 设置存 %AppData%\CalleVel\rgb.cfg（每行「属性名=值」，颜色为 AARRGGBB）。
/// </summary>
internal sealed class KeyboardRgb
{
    internal const int Rows = 6, Cols = 21;
    private const int VendorId = 0x048D;

    // 各行按列排的虚拟键码（按键响应用）；Shift/Ctrl/Alt 左右同码，0 = Fn 等无键码的键。
    private static readonly byte[][] KeyMap =
    [
        [0x1B, 0x70, 0x71, 0x72, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7A, 0x7B, 0x2C, 0x2D, 0x2E, 0x24, 0x23, 0x21, 0x22],
        [0xC0, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x30, 0xBD, 0xBB, 0x08, 0x90, 0x6F, 0x6A, 0x6D],
        [0x09, 0x51, 0x57, 0x45, 0x52, 0x54, 0x59, 0x55, 0x49, 0x4F, 0x50, 0xDB, 0xDD, 0xDC, 0x67, 0x68, 0x69, 0x6B],
        [0x14, 0x41, 0x53, 0x44, 0x46, 0x47, 0x48, 0x4A, 0x4B, 0x4C, 0xBA, 0xDE, 0x0D, 0x64, 0x65, 0x66],
        [0x10, 0x5A, 0x58, 0x43, 0x56, 0x42, 0x4E, 0x4D, 0xBC, 0xBE, 0xBF, 0x10, 0x26, 0x61, 0x62, 0x63],
        [0x11, 0x00, 0x5B, 0x12, 0x20, 0x12, 0x11, 0x25, 0x28, 0x27, 0x60, 0x6E],
    ];

    private static readonly PropertyInfo[] Saved = typeof(KeyboardRgb)
        .GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
        .Where(p => p.PropertyType == typeof(Color[]) || p.SetMethod is { IsPrivate: false }
                    && (p.PropertyType == typeof(int) || p.PropertyType == typeof(bool) || p.PropertyType == typeof(Color)))
        .ToArray();

    private readonly object _io = new();
    private readonly Random _rng = new();
    private readonly double[] _level = new double[Rows * Cols];
    private readonly double[] _heat = new double[Rows * Cols];
    private readonly Color[] _tint = new Color[Rows * Cols];
    private readonly List<(int Col, double Y, Color Color)> _drops = new();
    private HidStream? _stream;
    private Color[]? _written;
    private bool _customReady;
    private CancellationTokenSource? _loop;
    private Timer? _saveTimer;
    private double _lastT, _flameAcc;
    private bool _power = true;

    internal static string ConfigPath => Path.Combine(SettingsBackup.RoamingDirectory, "rgb.cfg");

    internal FeatureAvailability ControllerAvailability { get; private set; } = FeatureAvailability.Unknown;
    internal bool IsConnected => _stream != null;
    internal string LastError { get; private set; } = "";
    /// <summary>正在渲染的模式；没有为 -1。</summary>
    internal int ActiveMode { get; private set; } = -1;

    /// <summary>用户设定的开关；设为关即记为「明确关灯」。</summary>
    internal bool KbPowerOn { get => _power; set { _power = value; KbPowerExplicitOff = !value; } }
    internal bool KbPowerExplicitOff { get; set; }
    internal bool UseGlobalInput { get; set; }
    internal int Brightness { get; set; } = 50;
    internal int KbHidMode { get; set; } = 1;
    internal int TargetFps { get; set; } = 30;
    /// <summary>无输入多少分钟后熄灭键盘（0 = 不熄）。</summary>
    internal int CloseTimerMinutes { get; set; }
    internal int WaveAngle { get; set; }
    internal int WaveSpeed { get; set; } = 5;
    internal Color BreathColor { get; set; } = Color.FromArgb(0, 120, 255);
    internal int BreathSpeed { get; set; } = 3;
    internal int BreathSmooth { get; set; } = 50;
    internal int SparkleDensity { get; set; } = 5;
    internal int SparkleSpeed { get; set; } = 5;
    internal bool WheelReverse { get; set; }
    internal int WheelSpeed { get; set; } = 5;
    internal int LightningWidth { get; set; } = 1;
    internal int LightningSpeed { get; set; } = 5;
    internal int LightningSmooth { get; set; } = 10;
    internal int LightningConcurrent { get; set; } = 1;
    internal int FlameSpeed { get; set; } = 5;
    internal int FlameSmooth { get; set; } = 10;
    internal int RainDensity { get; set; } = 2;
    internal int RainSpeed { get; set; } = 5;
    internal int RainColorCount { get; set; } = 3;
    internal Color[] RainColors { get; } =
        [Color.FromArgb(0, 120, 255), Color.FromArgb(0, 255, 255), Color.FromArgb(140, 0, 255), Color.FromArgb(255, 255, 255), Color.FromArgb(0, 255, 120)];
    internal int MatrixDensity { get; set; } = 2;
    internal int MatrixSpeed { get; set; } = 5;
    /// <summary>0 白色头向下、1 彩色头向下、2 白色头向上、3 彩色头向上。</summary>
    internal int MatrixStyle { get; set; }
    internal int MatrixColorCount { get; set; } = 1;
    internal Color[] MatrixColors { get; } = [Color.FromArgb(0, 255, 70), Color.FromArgb(0, 200, 255), Color.FromArgb(255, 255, 255)];
    internal Color ReactiveColor { get; set; } = Color.FromArgb(255, 255, 255);
    /// <summary>按键余晖时长（0.1 秒）。</summary>
    internal int ReactiveDuration { get; set; } = 20;
    internal bool ReactiveRandom { get; set; }
    internal Color StaticColor { get; set; } = Color.FromArgb(0, 120, 255);
    internal Color[] StaticColors { get; } =
    [
        Color.FromArgb(255, 0, 0), Color.FromArgb(255, 128, 0), Color.FromArgb(255, 255, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 255, 255),
        Color.FromArgb(0, 0, 255), Color.FromArgb(128, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(255, 255, 255), Color.FromArgb(255, 96, 160),
    ];
    /// <summary>多色分区方向：0 按列、1 按行。</summary>
    internal int StaticLayout { get; set; }
    internal int StaticZones { get; set; } = 1;

    // ───────────── 设备 ─────────────

    /// <summary>挑分数最高的灯效接口并打开；找不到逐键键盘记为不支持。</summary>
    internal bool Connect()
    {
        lock (_io)
        {
            Close();
            try
            {
                var best = DeviceList.Local.GetHidDevices(VendorId)
                    .Select(d => (Device: d, Score: Score(d))).Where(x => x.Score > 0)
                    .OrderByDescending(x => x.Score).FirstOrDefault();
                if (best.Device == null)
                {
                    ControllerAvailability = FeatureAvailability.Unsupported;
                    LastError = "未找到逐键 RGB 键盘（048D:6000~600B）";
                    Logger.WriteLineIfChanged("hid-fx-connect", "[hid-fx] " + LastError);
                    return false;
                }
                ControllerAvailability = FeatureAvailability.Supported;
                if (!best.Device.TryOpen(out HidStream stream))
                {
                    LastError = "HID 设备打开失败：" + best.Device.DevicePath;
                    Logger.WriteLine("[hid-fx] " + LastError);
                    return false;
                }
                _stream = stream;
                LastError = "";
                Logger.WriteLine($"[hid-fx] 已连接 {best.Device.DevicePath}（PID {best.Device.ProductID:X4} · 分 {best.Score}）");
                return true;
            }
            catch (Exception ex)
            {
                LastError = "HID 枚举失败：" + ex.Message;
                Logger.WriteLine("[hid-fx] " + LastError);
                return false;
            }
        }
    }

    /// <summary>键盘刚上电/唤醒时 HID 可能晚到：最多重试约 3 秒；确认没有设备即停。</summary>
    internal async Task<bool> EnsureHidReadyAsync()
    {
        for (int i = 0; i < 6 && !IsConnected; i++)
        {
            if (await Task.Run(Connect).ConfigureAwait(false)
                || ControllerAvailability == FeatureAvailability.Unsupported)
                break;
            await Task.Delay(500).ConfigureAwait(false);
        }
        return IsConnected;
    }

    private static int Score(HidDevice d)
    {
        ushort page = 0;
        try { page = (ushort)(d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).FirstOrDefault() >> 16); }
        catch (Exception) { }
        var mi = Regex.Match(d.DevicePath, @"mi_(\d+)", RegexOptions.IgnoreCase);
        return HidKeyboardScoring.Score((ushort)d.ProductID, page, mi.Success ? int.Parse(mi.Groups[1].Value) : -1,
            (ushort)d.GetMaxOutputReportLength(), (ushort)d.GetMaxFeatureReportLength());
    }

    private void Close()
    {
        _stream?.Dispose();
        _stream = null;
        _customReady = false;
        _written = null;
    }

    private byte DeviceBrightness => (byte)(Math.Clamp(Brightness, 0, 100) / 2);

    private bool Feature(params byte[] command)
    {
        var report = new byte[9];
        command.CopyTo(report, 1);
        return Send(report, true);
    }

    private bool Send(byte[] report, bool feature)
    {
        var stream = _stream;
        if (stream == null) return false;
        try
        {
            if (feature) stream.SetFeature(report);
            else stream.Write(report);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or ObjectDisposedException or UnauthorizedAccessException)
        {
            LastError = "HID 写入失败：" + ex.Message;
            Logger.WriteLine("[hid-fx] " + LastError + " ⇒ 断开");
            Close();
            return false;
        }
    }

    /// <summary>重新让控制器进入逐键自定义模式（别的程序改过键盘灯后需要）。</summary>
    internal void ReInitCustomMode()
    {
        lock (_io)
        {
            _customReady = Feature(0x08, 0x02, 0x33, 0x00, DeviceBrightness, 0x00, 0x00, 0x00);
            _written = null;
        }
    }

    internal bool ApplyBrightnessToDevice()
    {
        lock (_io) return Feature(0x09, 0x02, DeviceBrightness);
    }

    /// <summary>只写与上一帧不同的行。</summary>
    private void WriteFrame(Color[] frame)
    {
        for (int r = 0; r < Rows; r++)
        {
            if (_written != null && frame.AsSpan(r * Cols, Cols).SequenceEqual(_written.AsSpan(r * Cols, Cols))) continue;
            var row = new byte[65];
            for (int c = 0; c < Cols; c++)
            {
                var k = frame[r * Cols + c];
                (row[2 + c], row[23 + c], row[44 + c]) = (k.B, k.G, k.R);
            }
            if (!Feature(0x16, 0x00, (byte)r) || !Send(row, false)) return;
        }
        _written = frame;
    }

    // ───────────── 模式 ─────────────

    internal void StartMode(int mode) => Start(mode, false);

    /// <summary>同一模式也重新开始（亮度等改了之后重放）。</summary>
    internal void StartModeForced(int mode) => Start(mode, true);

    private void Start(int mode, bool force)
    {
        if (!KbPowerOn) { Logger.WriteLine($"[hid-fx] 键盘灯为关 ⇒ 不启动模式 {mode}"); return; }
        if (!IsConnected) { LastError = "HID 键盘未连接"; return; }
        if (!force && mode == ActiveMode && _loop != null) return;
        StopLoop();
        lock (_io)
        {
            if (!_customReady) ReInitCustomMode();
            Array.Clear(_level);
            Array.Clear(_heat);
            _drops.Clear();
            _lastT = 0;
        }
        ActiveMode = mode;
        var cts = _loop = new CancellationTokenSource();
        _ = Task.Run(() => RunAsync(mode, cts.Token));
        Logger.WriteLine($"[hid-fx] 模式 {mode} · {TargetFps} fps · 亮度 {Brightness}%");
    }

    private async Task RunAsync(int mode, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        bool idle = false;
        while (!token.IsCancellationRequested)
        {
            bool nowIdle = CloseTimerMinutes > 0 && NativeMethods.GetIdleTime().TotalMinutes >= CloseTimerMinutes;
            if (nowIdle != idle)
                Logger.WriteLine((idle = nowIdle) ? "[hid-fx] 空闲超时 ⇒ 键盘熄灭" : "[hid-fx] 有输入 ⇒ 键盘恢复");
            lock (_io)
            {
                if (token.IsCancellationRequested) break;
                WriteFrame(idle ? new Color[Rows * Cols] : RenderFrame(mode, clock.Elapsed.TotalSeconds));
            }
            try { await Task.Delay(mode == 9 ? 200 : 1000 / Math.Clamp(TargetFps, 15, 60), token).ConfigureAwait(false); }
            catch (TaskCanceledException) { break; }
        }
    }

    private void StopLoop()
    {
        _loop?.Cancel();
        _loop = null;
    }

    /// <summary>停掉灯效并关灯。</summary>
    internal void StopCurrentEffect()
    {
        StopLoop();
        ActiveMode = -1;
        lock (_io)
        {
            Feature(0x08, 0x01);
            _customReady = false;
            _written = null;
        }
        Logger.WriteLine("[hid-fx] 灯效已停 · 键盘关灯");
    }

    /// <summary>退出前停在静态色，免得键盘定格在动画的某一帧；关着的灯不点亮。</summary>
    internal void ParkOnStaticBeforeExit()
    {
        StopLoop();
        ActiveMode = -1;
        if (!IsConnected || !KbPowerOn) return;
        lock (_io)
        {
            if (!_customReady) ReInitCustomMode();
            WriteFrame(RenderFrame(9, 0));
        }
        Logger.WriteLine("[hid-fx] 退出 ⇒ 停在静态色");
    }

    /// <summary>硬件已处于该开关状态（合盖、睡眠、统一关灯）：只同步镜像，不算用户明确操作。</summary>
    internal void KbPowerSyncFromHardware(bool on) => _power = on;

    /// <summary>效果码（GCU/Streamer 的 ModeId）⇒ 固件灯效名；认不出的返回 fallback。</summary>
    internal string ConsumptionNameFromEffectCode(long code, string fallback)
        => code is < 0 or > int.MaxValue ? fallback : HidStreamerEffects.ToLocalMode((int)code) switch
        {
            0 => "Breathing", 1 => "Wave", 2 => "Spark", 3 => "Reactive", 4 => "Rainbow", 7 => "Raindrop", 9 => "Single",
            _ => fallback,
        };

    // ───────────── 帧 ─────────────

    /// <summary>按模式算出第 t 秒的整帧（行优先，Rows×Cols）；有状态的效果按与上一帧的时间差推进。</summary>
    internal Color[] RenderFrame(int mode, double t)
    {
        double dt = Math.Clamp(t - _lastT, 0, 0.25);
        _lastT = t;
        var f = new Color[Rows * Cols];
        switch (mode)
        {
            case 0:
                double period = 12.0 / Math.Max(1, BreathSpeed), steps = Math.Max(2, BreathSmooth);
                double v = (1 - Math.Cos(2 * Math.PI * (t % period) / period)) / 2;
                Array.Fill(f, Scale(BreathColor, Math.Round(v * steps) / steps));
                break;
            case 1:
                double a = WaveAngle * Math.PI / 180;
                Each(f, (r, c) => Hue((c * Math.Cos(a) + r * Math.Sin(a)) * 360 / Cols - t * WaveSpeed * 36));
                break;
            case 2:
                Decay(dt * Math.Max(1, SparkleSpeed) * 0.4);
                for (double n = SparkleDensity * dt * 2 + _rng.NextDouble(); n >= 1; n--)
                    Light(_rng.Next(Rows * Cols), Hue(_rng.Next(360)));
                Tint(f);
                break;
            case 3:
                Decay(dt * 10 / Math.Max(1, ReactiveDuration));
                for (int r = 0; r < Rows; r++)
                    for (int c = 0; c < KeyMap[r].Length; c++)
                        if (IsKeyDown(KeyMap[r][c]))
                            Light(r * Cols + c, ReactiveRandom ? Hue(_rng.Next(360)) : ReactiveColor);
                Tint(f);
                break;
            case 4:
                double dir = WheelReverse ? -1 : 1;
                Each(f, (r, c) => Hue(Math.Atan2(r - (Rows - 1) / 2.0, c - (Cols - 1) / 2.0) * 180 / Math.PI + dir * t * WheelSpeed * 36));
                break;
            case 5:
                Decay(dt / (Math.Max(1, LightningSmooth) * 0.05));
                if (_rng.NextDouble() < dt * LightningSpeed * 0.25)
                    for (int b = 0; b < Math.Max(1, LightningConcurrent); b++) Bolt();
                Tint(f);
                break;
            case 6:
                Flame(dt, f);
                break;
            case 7:
                Drops(dt, RainDensity, RainSpeed, RainColors, RainColorCount, 3, false, false, f);
                break;
            case 8:
                Drops(dt, MatrixDensity, MatrixSpeed, MatrixColors, MatrixColorCount, 1.2, MatrixStyle is 0 or 2, MatrixStyle >= 2, f);
                break;
            default:
                int zones = Math.Clamp(StaticZones, 1, StaticColors.Length);
                Each(f, (r, c) => zones == 1 ? StaticColor : StaticColors[StaticLayout == 1 ? r * zones / Rows : c * zones / Cols]);
                break;
        }
        return f;
    }

    private static void Each(Color[] f, Func<int, int, Color> color)
    {
        for (int i = 0; i < f.Length; i++) f[i] = color(i / Cols, i % Cols);
    }

    private void Decay(double amount)
    {
        for (int i = 0; i < _level.Length; i++) _level[i] = Math.Max(0, _level[i] - amount);
    }

    private void Light(int i, Color color) => (_level[i], _tint[i]) = (1, color);

    private void Tint(Color[] f)
    {
        for (int i = 0; i < f.Length; i++) f[i] = Scale(_tint[i], _level[i]);
    }

    private void Bolt()
    {
        int c = _rng.Next(Cols), w = Math.Clamp(LightningWidth, 1, 4);
        for (int r = 0; r < Rows; r++, c = Math.Clamp(c + _rng.Next(-1, 2), 0, Cols - 1))
            for (int k = 0; k < w; k++) Light(r * Cols + Math.Min(c + k, Cols - 1), Color.FromArgb(200, 220, 255));
    }

    /// <summary>底行随机点火，逐行向上传热并冷却；平滑度越大颜色变化越慢。</summary>
    private void Flame(double dt, Color[] f)
    {
        for (_flameAcc += dt * Math.Max(1, FlameSpeed) * 3; _flameAcc >= 1; _flameAcc--)
        {
            for (int c = 0; c < Cols; c++) _heat[(Rows - 1) * Cols + c] = 0.6 + _rng.NextDouble() * 0.4;
            for (int r = Rows - 2; r >= 0; r--)
                for (int c = 0; c < Cols; c++)
                {
                    int below = (r + 1) * Cols;
                    double sum = _heat[below + Math.Max(c - 1, 0)] + _heat[below + c] + _heat[below + Math.Min(c + 1, Cols - 1)];
                    _heat[r * Cols + c] = sum / 3 * (0.75 + _rng.NextDouble() * 0.2);
                }
        }
        double follow = Math.Min(1, dt * 20 / Math.Max(1, FlameSmooth));
        for (int i = 0; i < f.Length; i++)
        {
            double h = _level[i] += (_heat[i] - _level[i]) * follow;
            f[i] = Color.FromArgb((int)(255 * Math.Clamp(h * 1.6, 0, 1)), (int)(200 * Math.Clamp(h * 1.6 - 0.6, 0, 1)), 0);
        }
    }

    /// <summary>雨滴/数字雨：按密度生成下落的点，走过的键留下渐暗的尾迹。</summary>
    private void Drops(double dt, int density, int speed, Color[] colors, int count, double decay, bool whiteHead, bool upward, Color[] f)
    {
        Decay(dt * decay);
        for (double n = density * dt * 2 + _rng.NextDouble(); n >= 1; n--)
            _drops.Add((_rng.Next(Cols), 0, colors[_rng.Next(Math.Clamp(count, 1, colors.Length))]));
        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            var d = _drops[i];
            d.Y += dt * Math.Max(1, speed) * 1.5;
            if (d.Y >= Rows) { _drops.RemoveAt(i); continue; }
            _drops[i] = d;
            Light((upward ? Rows - 1 - (int)d.Y : (int)d.Y) * Cols + d.Col, d.Color);
        }
        Tint(f);
        if (whiteHead)
            foreach (var d in _drops)
                f[(upward ? Rows - 1 - (int)d.Y : (int)d.Y) * Cols + d.Col] = Color.FromArgb(255, 255, 255);
    }

    private bool IsKeyDown(int vk)
    {
        if (vk == 0) return false;
        var builtIn = WpfBackend.PerKeyKeyDown;
        return UseGlobalInput || builtIn == null ? (GetAsyncKeyState(vk) & 0x8000) != 0 : builtIn(vk);
    }

    private static Color Scale(Color c, double v) => Color.FromArgb((int)(c.R * v), (int)(c.G * v), (int)(c.B * v));

    private static Color Hue(double degrees)
    {
        double h = (degrees % 360 + 360) % 360 / 60, x = 1 - Math.Abs(h % 2 - 1);
        var (r, g, b) = (int)h switch
        {
            0 => (1d, x, 0d), 1 => (x, 1d, 0d), 2 => (0d, 1d, x), 3 => (0d, x, 1d), 4 => (x, 0d, 1d), _ => (1d, 0d, x),
        };
        return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    // ───────────── rgb.cfg ─────────────

    internal void LoadConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in File.ReadAllLines(ConfigPath).Select(l => l.Split('=', 2)).Where(p => p.Length == 2))
                map[pair[0].Trim()] = pair[1].Trim();
            var bad = new List<string>();
            foreach (var p in Saved)
            {
                if (!map.TryGetValue(p.Name, out var text)) continue;
                try
                {
                    if (p.GetValue(this) is Color[] colors)
                    {
                        var parts = text.Split(',');
                        for (int i = 0; i < Math.Min(parts.Length, colors.Length); i++) colors[i] = ParseColor(parts[i]);
                    }
                    else
                        p.SetValue(this, p.PropertyType == typeof(int) ? int.Parse(text, CultureInfo.InvariantCulture)
                            : p.PropertyType == typeof(bool) ? text == "1" : ParseColor(text));
                }
                catch (Exception ex) when (ex is FormatException or OverflowException) { bad.Add(p.Name); }
            }
            Logger.WriteLine($"[hid-fx] 读入 rgb.cfg：模式 {KbHidMode} · 亮度 {Brightness}% · 开关 {KbPowerOn}"
                + (bad.Count > 0 ? " · 无法解析（保持默认）：" + string.Join("/", bad) : ""));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.WriteLine("[hid-fx] 读取 rgb.cfg 失败：" + ex.Message);
        }
    }

    internal void SaveConfig()
    {
        var sb = new StringBuilder();
        foreach (var p in Saved)
        {
            sb.Append(p.Name).Append('=').AppendLine(p.GetValue(this) switch
            {
                bool b => b ? "1" : "0",
                Color c => c.ToArgb().ToString("X8"),
                Color[] cs => string.Join(",", cs.Select(c => c.ToArgb().ToString("X8"))),
                var o => Convert.ToString(o, CultureInfo.InvariantCulture),
            });
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, sb.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.WriteLine("[hid-fx] 保存 rgb.cfg 失败：" + ex.Message);
        }
    }

    /// <summary>连续改动（切效果下拉）合并成一次保存。</summary>
    internal void QueueSaveConfig()
    {
        _saveTimer ??= new Timer(_ => SaveConfig());
        _saveTimer.Change(800, Timeout.Infinite);
    }

    private static Color ParseColor(string hex) => Color.FromArgb(int.Parse(hex.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
}
