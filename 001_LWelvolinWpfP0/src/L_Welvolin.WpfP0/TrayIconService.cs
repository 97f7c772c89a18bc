/*
 * Shows a notification-area icon whose context menu is rebuilt from a host-supplied state snapshot
 * whenever it opens, and turns menu clicks into events the host subscribes to. TrayIconService
 * owns the NotifyIcon and its ContextMenuStrip. TrayMenuConfig decides which sections appear,
 * while StateProvider supplies visibility flags and check marks. Every item's click passes through
 * one shared 1200 ms throttle before its action runs. TrayMenuRenderer paints the menu flat in the
 * owner's colours, draws its own check glyph because the image margin is off, and hands out cached
 * fonts from a font family loaded once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using L_Welvolin.WpfP0.Resources;

namespace L_Welvolin.WpfP0;

/// <summary>WPF 版托盘入口：保留旧 UWP 托盘菜单的动态勾选和关闭行为。</summary>
internal sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// Re-entry guard: while RebuildMenu is clearing and adding items, a nested Opening or
    /// RefreshMenu call returns at once instead of rebuilding the half-built list.
    /// </summary>
    private bool _rebuilding;
    /// <summary>
    /// Time of the last accepted click, in Environment.TickCount64 milliseconds, shared by every
    /// item so the throttle spans the whole menu.
    /// </summary>
    private long _lastTrayActionTick;
    /// <summary>
    /// Set once by Dispose; RebuildMenu and SetTooltip check it so they never touch released
    /// controls.
    /// </summary>
    private bool _disposed;

    internal TrayIconService()
    {
        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "L-Welvolin",
            Visible = true,
            ContextMenuStrip = _menu
        };
        // Both a double click and a left single click open the main window; right click is left to
        // ContextMenuStrip.
        _icon.DoubleClick += (_, _) => ShowRequested?.Invoke();
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowRequested?.Invoke();
        };
        // Rebuilding on Opening makes check marks reflect the state at the moment the menu is
        // shown, not at startup.
        _menu.Opening += (_, _) => RebuildMenu();
        // 必须在拦截渲染器之前关闭原生 image margin；这一步会重建 dropdown layout。
        _menu.ShowCheckMargin = true;
        _menu.ShowImageMargin = false;
        _menu.ImageScalingSize = new Size(16, 16);
        _menu.Padding = new Padding(5, 5, 5, 5);
        _menu.DropShadowEnabled = true;
        _menu.Renderer = new TrayMenuRenderer();
        // SetTheme replaces the renderer assigned just above and applies the dark palette and menu
        // font before the first build.
        SetTheme(dark: true);
        // Builds an initial item list so the strip is populated even before the first Opening.
        RebuildMenu();
    }

    /// <summary>
    /// Queried on every rebuild; if it is null or throws, state is null, only items that need no
    /// state are added, and mode -1 checks no performance item.
    /// </summary>
    internal Func<TrayMenuState>? StateProvider { get; set; }
    internal event Action? ShowRequested;
    internal event Action? SettingsRequested;
    internal event Action? OverlayRequested;
    internal event Action? OverlayLockRequested;
    internal event Action? ExitRequested;
    internal event Action? KeyboardLightingRequested;
    internal event Action? DiagnosticsRequested;
    internal event Action? FanBoostRequested;
    internal event Action<int>? ModeRequested;
    /// <summary>
    /// Raised instead of ModeRequested for the turbo item when the silent-turbo option is shown,
    /// passing false as the second argument.
    /// </summary>
    internal event Action<int, bool?>? ModeRequestedEx;
    internal event Action<int>? GpuModeRequested;
    internal event Action<string>? CustomModeRequested;
    internal event Action? SilentTurboRequested;

    /// <summary>主窗口可见性变化后，只有右键菜单展开期间需要即时改勾选状态。</summary>
    internal void RefreshMenu() => RebuildMenu();

    /// <summary>
    /// Blank text falls back to the app name; an 80-character string keeps only its first 63
    /// characters; the Text setter is skipped when the value is unchanged, and any exception is
    /// swallowed.
    /// </summary>
    internal void SetTooltip(string text)
    {
        if (_disposed || _icon is null) return;
        try
        {
            // 托盘提示文本有长度上限；这里按 63 个 UTF-16 字符安全裁剪，避免赋值失败。
            string tooltip = string.IsNullOrWhiteSpace(text) ? "L-Welvolin" : text;
            if (tooltip.Length > 63) tooltip = tooltip[..63];
            if (!string.Equals(_icon.Text, tooltip, StringComparison.Ordinal)) _icon.Text = tooltip;
        }
        catch { }
    }

    /// <summary>
    /// Dark and light differ only in back and fore colours; a fresh renderer is attached so the new
    /// colours are read on the next paint, while the font comes from the shared cache.
    /// </summary>
    internal void SetTheme(bool dark)
    {
        try
        {
            _menu.BackColor = dark ? Color.FromArgb(22, 27, 35) : Color.FromArgb(248, 249, 251);
            _menu.ForeColor = dark ? Color.FromArgb(243, 245, 248) : Color.FromArgb(28, 32, 38);
            _menu.Font = TrayMenuRenderer.MenuFont(9f);
            _menu.Renderer = new TrayMenuRenderer();
        }
        catch { }
    }

    /// <summary>
    /// Top-level order is performance, custom, fan boost, GPU, keyboard, overlay, main window,
    /// diagnostics, exit; each section except fan boost is gated by TrayMenuConfig.
    /// </summary>
    private void RebuildMenu()
    {
        if (_rebuilding || _disposed) return;
        _rebuilding = true;
        try
        {
            _menu.Items.Clear();
            TrayMenuState? state = null;
            try
            {
                state = StateProvider?.Invoke();
            }
            catch { state = null; }
            // Mode 2 checks the silent item, 0 the balanced item and 1 a turbo item; any other
            // value checks none.
            int mode = state?.CurrentMode ?? -1;

            if (TrayMenuConfig.IsEnabled("performance"))
            {
                _menu.Items.Add(new ToolStripSeparator());
                _menu.Items.Add(DisabledTitle(WpfStrings.TrayPerformance));
                _menu.Items.Add(MenuItem(WpfStrings.TraySilent, mode == 2, () => ModeRequested?.Invoke(2)));
                _menu.Items.Add(MenuItem(WpfStrings.TrayBalanced, mode == 0, () => ModeRequested?.Invoke(0)));
                // With mode 1 and SilentTurboOn true, this item is checked and the turbo item
                // below is not; with SilentTurboOn false, the reverse.
                if (state?.SilentTurboVisible == true) _menu.Items.Add(MenuItem(WpfStrings.TraySilentTurbo, mode == 1 && state.SilentTurboOn, () => SilentTurboRequested?.Invoke()));
                if (state?.TurboVisible == true)
                    _menu.Items.Add(MenuItem(state?.SilentTurboVisible == true ? WpfStrings.TurboHighEnergy : WpfStrings.TrayTurbo,
                        mode == 1 && state?.SilentTurboOn != true,
                        () =>
                        {
                            // When silent turbo is shown, the turbo item is labelled as
                            // high-energy and raises ModeRequestedEx(1, false); otherwise it
                            // raises ModeRequested(1).
                            if (state?.SilentTurboVisible == true) ModeRequestedEx?.Invoke(1, false);
                            else ModeRequested?.Invoke(1);
                        }));
            }

            if (TrayMenuConfig.IsEnabled("custom"))
            {
                // When ExpandCustom is set and items exist, they are listed flat under a disabled
                // title; otherwise they go into one submenu.
                IReadOnlyList<TrayCustomItem>? customItems = TrayMenuConfig.ExpandCustom ? state?.CustomItems : null;
                if (customItems is not null && customItems.Count > 0)
                {
                    _menu.Items.Add(new ToolStripSeparator());
                    _menu.Items.Add(DisabledTitle(WpfStrings.TrayCustom));
                    foreach (TrayCustomItem item in state!.CustomItems)
                    {
                        var copy = item;
                        _menu.Items.Add(MenuItem(copy.Label, copy.Checked, () => CustomModeRequested?.Invoke(copy.Id)));
                    }
                }
                else
                {
                    // The submenu root is checked when any of its children is checked, so the
                    // active custom mode shows even when the submenu is collapsed.
                    var custom = new ToolStripMenuItem(state?.CustomRootText ?? WpfStrings.TrayCustom) { Checked = state?.CustomItems?.Any(i => i.Checked) == true };
                    if (state?.CustomItems is not null)
                        foreach (TrayCustomItem item in state.CustomItems)
                        {
                            var copy = item;
                            custom.DropDownItems.Add(MenuItem(copy.Label, copy.Checked, () => CustomModeRequested?.Invoke(copy.Id)));
                        }
                    // An empty submenu gets a disabled placeholder rather than opening with no
                    // items.
                    if (custom.DropDownItems.Count == 0) custom.DropDownItems.Add(new ToolStripMenuItem(WpfStrings.TrayNoCustom) { Enabled = false });
                    _menu.Items.Add(custom);
                }
            }
            // Not gated by TrayMenuConfig: it appears whenever the state marks it visible.
            if (state?.FanBoostVisible == true) _menu.Items.Add(MenuItem(WpfStrings.TrayFanBoost, state.FanBoostOn, () => FanBoostRequested?.Invoke()));

            if (TrayMenuConfig.IsEnabled("gpu"))
            {
                var gpuVisible = state?.GpuVisible == true;
                if (gpuVisible)
                {
                    _menu.Items.Add(new ToolStripSeparator());
                    var gpu = new ToolStripMenuItem(WpfStrings.TrayGpu);
                    // The hybrid entry (mode 1) is always present in the GPU submenu; integrated
                    // (0) and direct (2) appear only when their flags are set.
                    if (state!.GpuEcoVisible) gpu.DropDownItems.Add(MenuItem(WpfStrings.TrayGpuIntegrated, state.GpuMode == 0, () => GpuModeRequested?.Invoke(0)));
                    gpu.DropDownItems.Add(MenuItem(WpfStrings.TrayGpuHybrid, state.GpuMode == 1, () => GpuModeRequested?.Invoke(1)));
                    if (state.GpuDirectVisible) gpu.DropDownItems.Add(MenuItem(WpfStrings.TrayGpuDirect, state.GpuMode == 2, () => GpuModeRequested?.Invoke(2)));
                    // 旧 UWP 先显示 GPU 切换，再显示键盘灯入口；这里保持同一顶层顺序。
                    _menu.Items.Add(gpu);
                }
            }

            if (TrayMenuConfig.IsEnabled("keyboard"))
            {
                if (state?.KeyboardLightVisible == true)
                {
                    // Opens the keyboard-lighting page and is never checked.
                    _menu.Items.Add(MenuItem(WpfStrings.TrayKeyboard, false, () => KeyboardLightingRequested?.Invoke()));
                }
            }

            if (TrayMenuConfig.IsEnabled("overlay"))
            {
                // Overlay and overlay lock are added whenever the section is enabled, even with no
                // state; they are then unchecked.
                _menu.Items.Add(MenuItem(WpfStrings.TrayOverlay, state?.OverlayOn == true, () => OverlayRequested?.Invoke()));
                _menu.Items.Add(MenuItem(WpfStrings.TrayOverlayLock, state?.OverlayLocked == true, () => OverlayLockRequested?.Invoke()));
            }

            if (TrayMenuConfig.IsEnabled("main")) _menu.Items.Add(MenuItem(WpfStrings.TrayMain, false, () => ShowRequested?.Invoke()));
            if (TrayMenuConfig.IsEnabled("diagnostics")) _menu.Items.Add(MenuItem(WpfStrings.TrayDiagnostics, false, () => DiagnosticsRequested?.Invoke()));
            if (TrayMenuConfig.IsEnabled("exit"))
            {
                _menu.Items.Add(new ToolStripSeparator());
                _menu.Items.Add(MenuItem(WpfStrings.TrayExit, false, () => ExitRequested?.Invoke()));
            }
        }
        finally { _rebuilding = false; }
    }

    /// <summary>
    /// Throttle example: a click at tick 10,000 runs; one at 10,800 is dropped without moving the
    /// stored tick; one at 11,300 runs. A failing action is logged and not rethrown, so the menu
    /// stays usable.
    /// </summary>
    private ToolStripMenuItem MenuItem(string text, bool isChecked, Action action)
    {
        var item = new ToolStripMenuItem(text) { Checked = isChecked };
        item.Click += (_, _) =>
        {
            long now = Environment.TickCount64;
            if (now - _lastTrayActionTick < 1200) return;
            _lastTrayActionTick = now;
            try { action(); }
            catch (Exception ex) { Logger.WriteLine($"[tray] 动作失败：{ex.Message}"); }
        };
        return item;
    }

    /// <summary>
    /// Section header: disabled, so it can't be clicked and is drawn dimmed by OnRenderItemText.
    /// </summary>
    private static ToolStripMenuItem DisabledTitle(string text) => new(text) { Enabled = false };

    /// <summary>
    /// Uses the icon associated with the running executable, falling back to the stock application
    /// icon when the path is empty, extraction returns null or anything throws.
    /// </summary>
    private static Icon LoadIcon()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path))
            {
                var icon = Icon.ExtractAssociatedIcon(path);
                if (icon is not null) return icon;
            }
        }
        catch { }
        return SystemIcons.Application;
    }

    /// <summary>
    /// Safe to call twice; hiding the icon before disposing it removes it from the notification
    /// area at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            _icon.Visible = false;
            _icon.Dispose();
            _menu.Dispose();
        }
        catch { }
    }
}

internal sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
{
    private static readonly object FontCacheLock = new();
    /// <summary>
    /// Keyed by tenths of a point, style and unit; nothing here removes or disposes entries, so a
    /// returned Font is shared and must not be disposed by callers.
    /// </summary>
    private static readonly Dictionary<(int size, FontStyle style, GraphicsUnit unit), Font> FontCache = new();
    /// <summary>
    /// Kept static because families taken from it are only usable while the collection lives.
    /// </summary>
    private static readonly System.Drawing.Text.PrivateFontCollection EmbeddedFonts = new();
    /// <summary>
    /// ExecutionAndPublication ensures the font files are loaded only once even if several threads
    /// ask for a font at the same time.
    /// </summary>
    private static readonly Lazy<FontFamily> DefaultFontFamily =
        new(LoadFontFamily, LazyThreadSafetyMode.ExecutionAndPublication);

    internal TrayMenuRenderer() : base(new ProfessionalColorTable())
    {
    }

    internal static Font MenuFont(float size, FontStyle style = FontStyle.Regular)
    {
        // Size is rounded to tenths, so 9.04 becomes key 90 and shares the cached 9.0 pt font.
        int key = (int)Math.Round(size * 10);
        var fontKey = (key, style, GraphicsUnit.Point);
        lock (FontCacheLock)
        {
            if (FontCache.TryGetValue(fontKey, out var cachedFont)) return cachedFont;
            var font = new Font(DefaultFontFamily.Value, key / 10f, style, GraphicsUnit.Point);
            FontCache[fontKey] = font;
            return font;
        }
    }

    /// <summary>
    /// Adds whichever of the two bundled files exist under the app's Fonts folder and uses a
    /// matching family; otherwise it asks for the installed family by name, falling back to
    /// Microsoft YaHei UI when that constructor throws.
    /// </summary>
    private static FontFamily LoadFontFamily()
    {
        try
        {
            string fontFolder = Path.Combine(AppContext.BaseDirectory, "Fonts");
            foreach (string fileName in new[] { "HarmonyOS_Sans_SC_Regular.ttf", "HarmonyOS_Sans_SC_Bold.ttf" })
            {
                string fontPath = Path.Combine(fontFolder, fileName);
                if (File.Exists(fontPath)) EmbeddedFonts.AddFontFile(fontPath);
            }

            var embedded = EmbeddedFonts.Families.FirstOrDefault(family => family.Name.Contains("HarmonyOS Sans SC", StringComparison.Ordinal));
            if (embedded is not null) return embedded;
        }
        catch { }

        // 优先使用 HarmonyOS Sans SC；两个文件均不存在时才回退系统字体。
        try { return new FontFamily("HarmonyOS Sans SC"); }
        catch { return new FontFamily("Microsoft YaHei UI"); }
    }

    private static Pen CreateOutlinePen(Graphics graphics, Color color, float logicalWidth, float minDevicePx, bool inset)
    {
        // DPI below 96 is treated as 96, so lines never scale thinner than the logical width.
        float pixelWidth = Math.Max(96f, graphics.DpiX);
        // Example: a 1-unit line at 144 DPI gives 1.5, rounded away from zero to 2 px; at 96 DPI
        // it stays 1 px.
        float width = Math.Max(minDevicePx, (float)Math.Round(logicalWidth * pixelWidth / 96f, MidpointRounding.AwayFromZero));
        var pen = new Pen(color, width);
        // 对细线按设备像素内缩，避免 100%/125% 下半像素被抗锯齿成灰模糊底边。
        if (inset && width > 1) pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
        return pen;
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var rect = new Rectangle(0, 0, e.Item.Width, e.Item.Height);
        Color menuBackground = e.Item.Owner?.BackColor ?? SystemColors.Menu;
        // A selected but disabled item, such as a section title, keeps the menu background so
        // headers never highlight.
        if (e.Item.Selected && e.Item.Enabled)
        {
            using var highlight = new SolidBrush(SystemColors.Highlight);
            e.Graphics.FillRectangle(highlight, rect);
        }
        else
        {
            using var normal = new SolidBrush(menuBackground);
            e.Graphics.FillRectangle(normal, rect);
        }
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        if (e.Item is ToolStripMenuItem item && item.Checked)
        {
            // 托盘菜单关闭原生 image margin 后，默认 checked+no image 的绘制路径不会稳定出现勾选。
            // 在旧左侧勾选区直接画 Segoe 勾号；Margin.Left=0，菜单列宽不变，标题与项文本保持旧左右边界。
            Color check = e.Item.Selected
                ? SystemColors.HighlightText
                : e.Item.Owner?.ForeColor ?? SystemColors.MenuText;
            // Width is the image rectangle's right edge plus its left offset, so the glyph is
            // centred on that rectangle with equal space on each side.
            var bounds = new Rectangle(0, 0, e.ImageRectangle.Right + e.ImageRectangle.X, e.Item.Height);
            TextRenderer.DrawText(e.Graphics, "✓", e.Item.Font, bounds, check,
                TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Alpha 130 over the owner's fore colour keeps disabled text dim yet readable on either
        // theme.
        if (!e.Item.Enabled)
            // 昏暗背景上 SystemColors.GrayText 对比不够，改为半透明 MenuText（disabled 项仍保持暗淡感但可读）。
            e.TextColor = Color.FromArgb(130, e.Item.Owner?.ForeColor ?? SystemColors.MenuText);
        else if (e.Item.Selected)
            e.TextColor = SystemColors.HighlightText;
        else
            e.TextColor = e.Item.Owner?.ForeColor ?? SystemColors.MenuText;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        // Drawn across the full item width at its vertical midpoint, in the fore colour at alpha
        // 50.
        int y = e.Item.Height / 2;
        Color graphite = e.ToolStrip?.ForeColor ?? SystemColors.MenuText;
        using var pen = CreateOutlinePen(e.Graphics, Color.FromArgb(50, graphite), logicalWidth: 1f, minDevicePx: 1f, inset: false);
        e.Graphics.DrawLine(pen, 0, y, e.Item.Width, y);
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // Fills the affected area with the strip's own BackColor so SetTheme's palette replaces
        // the professional renderer's gradient.
        using var brush = new SolidBrush(e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        // 菜单已关闭 image margin；保留本 override 作为防御，避免任何 Windows 渲染路径把旧控件栏画成白底。
        using var brush = new SolidBrush(e.ToolStrip.BackColor);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // 托盘菜单在昏暗背景下，默认突出蓝色 focus/hover 边框会显得刺眼；
        // 保留选中态背景色与小型抬升阴影，移除工具栏边框绘制。
    }
}
