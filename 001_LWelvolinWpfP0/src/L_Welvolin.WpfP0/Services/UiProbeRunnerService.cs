/*
 * Handles the UI probe mode in two passes over the same arguments. TryHandleHeadless runs first:
 * it prints help or rejects unknown values and returns true so the caller can exit with exitCode,
 * and for a valid preview it returns false. TryApplyPreview then re-parses the same value and
 * attaches a WelvolinHw built from synthetic capabilities to WpfBackend. Both passes get the value
 * through ResolveProbeValue, split it with Parse into profile and form, and check the parts
 * against KnownProfiles and KnownForms case-insensitively. BuildCapabilities maps the profile name
 * to a capabilities object purely from boolean flags, and WriteBoth sends help and error text to
 * both the console and Logger.
 */
using System;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// WPF 壳形态的 UI 探针（L-Welvolin.exe --ui-probe …）。
///
/// 目的：用不写硬件的合成能力位检查 UI 布局。
/// 边界：
/// - 不连真机、不发送控制命令；
/// - 通过 WpfBackend.Attach（仅挂带合成能力位的 WelvolinHw）让页面按合成能力位显示。
/// 用法：
/// --ui-probe                        = 帮助
/// --ui-probe list                   = 帮助
/// --ui-probe &lt;能力档&gt;:&lt;页面&gt;      = 预览；页面 settings/custommode/fancurve
/// 无参数时读环境变量 LWELVOLIN_UI_PROBE；有 CLI 参数时以 CLI 为准。
/// 能力档：all 全开 · nuc · wujie 无界类 · obtaza 宝龙达类 · gen50 50 系 GCU 类 · minimal 极简。
/// 页面另收中文老名：主界面/自定义模式/风扇曲线。
/// 输出同时写控制台与 Logger。
/// </summary>
internal static class UiProbeRunnerService
{
    internal const string CliArgument = "--ui-probe";
    internal const string EnvironmentVariable = "LWELVOLIN_UI_PROBE";

    /// <summary>
    /// Each name here is matched by a flag in BuildCapabilities; a name added here without a flag
    /// there would get the MINIMAL ids and model text as fallback.
    /// </summary>
    private static readonly string[] KnownProfiles = { "all", "nuc", "wujie", "obtaza", "gen50", "minimal" };

    // settings/custommode/fancurve 为页面真名；中文老名兼容。
    private static readonly string[] KnownForms = { "settings", "custommode", "fancurve", "主界面", "自定义模式", "风扇曲线" };

    /// <summary>是否以 UI 探针方式调用（CLI 优先；无 CLI 时退到环境变量）。帮助或参数错误时返回 true。</summary>
    internal static bool TryHandleHeadless(string[] args, out int exitCode)
    {
        // exitCode stays 0 for help output and for every false return; only an unknown profile or
        // form sets it to 2.
        exitCode = 0;
        var probeValue = ResolveProbeValue(args);
        // null means this is not a probe run: either other CLI arguments are present, or the
        // environment variable is empty or unset.
        if (probeValue is null)
        {
            return false;
        }

        // The empty case covers both a bare "--ui-probe" and a whitespace-only second argument,
        // since ResolveProbeValue trims the value.
        if (probeValue.Length == 0 || probeValue.Equals("list", StringComparison.OrdinalIgnoreCase) || probeValue == "?")
        {
            PrintHelp();
            return true;
        }

        Parse(probeValue, out var profileName, out var formName);
        if (!IsKnownProfile(profileName))
        {
            WriteBoth("未知能力档：" + profileName);
            PrintHelp();
            exitCode = 2;
            return true;
        }
        // Form names are only validated; nothing in this class branches on which form was chosen,
        // and it appears only in the log message.
        if (!IsKnownForm(formName))
        {
            WriteBoth($"未知窗体：{formName}");
            PrintHelp();
            exitCode = 2;
            return true;
        }

        // 有效预览：返回 false 让调用方照常建主窗口，由 TryApplyPreview 完成预览。
        return false;
    }

    /// <summary>
    /// 有效预览参数时挂好合成能力位并返回 true；否则返回 false。
    /// </summary>
    internal static bool TryApplyPreview(string[] args)
    {
        var probeValue = ResolveProbeValue(args);
        // Repeats the help and validation checks of TryHandleHeadless, so a help or invalid value
        // attaches nothing here.
        if (probeValue is null || probeValue.Length == 0 || probeValue.Equals("list", StringComparison.OrdinalIgnoreCase) || probeValue == "?")
        {
            return false;
        }
        Parse(probeValue, out var profileName, out var formName);
        if (!IsKnownProfile(profileName) || !IsKnownForm(formName))
        {
            return false;
        }

        try
        {
            // Example: "wujie:fancurve" parses to profile "wujie", and BuildCapabilities then
            // turns on Keyboard, FanBoost, FanSettings and AmdPlatform, among others.
            var caps = BuildCapabilities(profileName);
            // nuc 档额外设置 BackendRouter 预览判定
            if (string.Equals(profileName, "nuc", StringComparison.OrdinalIgnoreCase))
            {
                // Only the nuc profile also sets a preview decision on BackendRouter; the other
                // profiles leave it untouched.
                CalleVel.Hardware.BackendRouter.SetPreviewDecision(new CalleVel.Hardware.MachineIdentity(
                    "LAPKC71E", "ui-probe", false, "Gen30", false, "NUC X15 (probe)", "ui-probe",
                    "", false, false, "LAPKC71E", "ui-probe", "", "", false, "", "NUC X15 (probe)"));
            }
            // The hw object is built only from caps, and null is passed as the second argument to
            // Attach.
            WpfBackend.Attach(new CalleVel.Hardware.WelvolinHw(caps: caps), null);
            // Set only after Attach succeeds; if Attach throws, this is skipped and the method
            // returns false.
            CalleVel.Program.UiAuditMode = true;
            WriteBoth($"[ui-probe] WPF UI 预览：profile={profileName} form={formName}（合成能力位、无服务连接、仅显示；form 在 WPF 中映射为页面：settings→首页 / custommode→自定义页 / fancurve→自定义页风扇曲线）");
            Logger.WriteLine($"[ui-probe] 合成能力位已挂到 WpfBackend；后续 BackendHost 真实连接会替换为真机能力位（预览仅用于样式检查）");
            return true;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as false, so normal startup continues without a
            // preview.
            Logger.WriteLine($"[ui-probe] 应用预览失败（不影响正常启动）：{ex.GetType().Name} {ex.Message}");
            return false;
        }
    }

    private static string? ResolveProbeValue(string[] args)
    {
        // The probe flag is recognized only as the first argument, case-insensitively; arguments
        // after the second are ignored.
        if (args.Length > 0 && string.Equals(args[0], CliArgument, StringComparison.OrdinalIgnoreCase))
        {
            // A null second element becomes empty, which leads to the help output.
            return args.Length > 1 ? (args[1] ?? string.Empty).Trim() : string.Empty;
        }
        // Any other non-empty argument list turns off the environment-variable fallback, so the
        // CLI wins even when its arguments have nothing to do with the probe.
        if (args.Length != 0)
        {
            return null;
        }
        try
        {
            var v = (Environment.GetEnvironmentVariable(EnvironmentVariable) ?? string.Empty).Trim();
            // An empty or whitespace-only variable is treated as unset (null), unlike the CLI
            // case, where an empty value means help.
            return v.Length > 0 ? v : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>解析 "&lt;profile&gt;:&lt;form&gt;"；只有一段时 form 默认 settings。</summary>
    private static void Parse(string value, out string profile, out string form)
    {
        var text = (value ?? string.Empty).Trim();
        // Only the first colon splits: "all:a:b" gives profile "all" and form "a:b", which then
        // fails IsKnownForm.
        var colon = text.IndexOf(':');
        if (colon < 0)
        {
            profile = text;
            form = "settings";
            return;
        }
        profile = text[..colon].Trim();
        form = text[(colon + 1)..].Trim();
        if (form.Length == 0)
        {
            // Example: "gen50:" yields form "settings", the same as "gen50" on its own.
            form = "settings";
        }
    }

    private static bool IsKnownProfile(string profile) =>
        Array.Exists(KnownProfiles, p => string.Equals(p, profile, StringComparison.OrdinalIgnoreCase));

    private static bool IsKnownForm(string form) =>
        Array.Exists(KnownForms, f => string.Equals(f, form, StringComparison.OrdinalIgnoreCase));

    private static void PrintHelp()
    {
        string[] lines =
        {
            "UI 探针（WPF 版：合成能力位、仅显示、不触硬件）：",
            "  L-Welvolin.exe --ui-probe list",
            "  L-Welvolin.exe --ui-probe <能力档>:<窗体>",
            "  能力档：all（全开）· wujie（无界类）· obtaza（宝龙达类）· gen50（50 系 GCU 类）· minimal（极简）",
            "  窗体：settings（主界面）· custommode（自定义模式）· fancurve（风扇曲线）",
            "  例：--ui-probe wujie:settings；无参数时也读环境变量 LWELVOLIN_UI_PROBE",
            "  说明：合成能力位 + 无服务连接 = 只检查布局/显隐/文案，不代表真机能力。"
        };
        foreach (var line in lines)
        {
            WriteBoth(line);
        }
    }

    /// <summary>控制台 + Logger.WriteLine 双写。</summary>
    private static void WriteBoth(string message)
    {
        // Writing to the console can fail when there is none; each output is tried separately, so
        // one failing does not stop the other.
        try { Console.WriteLine(message); } catch { /* 无控制台 ⇒ 只落 Logger */ }
        try { Logger.WriteLine("[ui-probe] " + message); } catch { /* 忽略 */ }
    }

    /// <summary>
    /// 纯数据合成能力位，不初始化 HID/WMI、不发送命令。
    /// </summary>
    private static CalleVel.Contracts.WelvolinDeviceCapabilities BuildCapabilities(string name)
    {
        // Every field below is an OR of these flags, so a capability is on only for the profiles
        // named in its expression.
        var all = string.Equals(name, "all", StringComparison.OrdinalIgnoreCase);
        var wujie = string.Equals(name, "wujie", StringComparison.OrdinalIgnoreCase);
        var obtaza = string.Equals(name, "obtaza", StringComparison.OrdinalIgnoreCase);
        var gen50 = string.Equals(name, "gen50", StringComparison.OrdinalIgnoreCase);
        var mNuc = string.Equals(name, "nuc", StringComparison.OrdinalIgnoreCase);
        var minimal = string.Equals(name, "minimal", StringComparison.OrdinalIgnoreCase);
        // gcuPreview groups all, gen50 and nuc for Numpad, IgpuOnly and the level-4
        // ColorCalibrationLevel.
        var gcuPreview = all || gen50 || mNuc;
        // Example: for "obtaza", ColorCalibrationLevel is 2, AcRecoveryOn is false and
        // KeyboardType is 2. For "minimal", every capability flag except IsWelvolin is off,
        // AcRecoveryOn is null and KeyboardType is 0.
        var caps = new CalleVel.Contracts.WelvolinDeviceCapabilities
        {
            ProjectId = all ? "UI-PROBE" : mNuc ? "LAPKC71E" : (wujie ? "WUJIE" : (obtaza ? "OBTAZA" : (gen50 ? "GEN50" : "MINIMAL"))),
            Manufacturer = "WELVOLIN",
            Model = all ? "UI 探针（全开）" : mNuc ? "NUC X15（探针）" : (wujie ? "无界（探针）" : (obtaza ? "宝龙达（探针）" : (gen50 ? "50 系 GCU（探针）" : "极简（探针）"))),
            BaseboardProduct = all ? "UI-PROBE" : mNuc ? "LAPKC71E" : (wujie ? "WUJIE14XA" : (obtaza ? "MRID6" : (gen50 ? "JIAOLONG" : "MINIMAL"))),
            BiosVersion = "UI-PROBE",
            IsWelvolin = true,
            ProfileAvailable = !minimal,
            Keyboard = all || mNuc || wujie || obtaza,
            Lightbar = all || mNuc || obtaza,
            RgbLightbar = all || mNuc || obtaza,
            LogoLight = all || mNuc || obtaza,
            DisplayRefresh = all || mNuc || gen50 || obtaza,
            ColorCalibration = all || mNuc || gen50 || obtaza,
            ColorCalibrationLevel = gcuPreview ? 4 : (obtaza ? 2 : 0),
            DgpuDirect = all || obtaza || gen50,
            IgpuOnly = gcuPreview,
            FanBoost = all || mNuc || wujie || obtaza || gen50,
            FanSettings = all || mNuc || wujie || obtaza,
            OverclockSettings = all || obtaza || gen50,
            CpuPerformanceTuning = all || gen50 || obtaza,
            LiquidCooling = all || gen50,
            LiquidCoolingAutoMode = all || gen50,
            Numpad = gcuPreview,
            AcRecovery = all || obtaza || gen50,
            AcRecoveryOn = (all || gen50) ? true : (obtaza ? false : null),
            LcdOverdrive = all || gen50,
            LocalDimming = all || gen50,
            TurboMode = all || mNuc || gen50,
            TurboSubMode = all || mNuc || gen50,
            SmartBalance = all || gen50,
            RamFan15 = all || gen50,
            NvidiaGpu = all || obtaza || gen50,
            GpuHotSwap = all || obtaza,
            AmdPlatform = wujie || gen50,
            IsOldType = false,
            KeyboardType = gen50 ? 1 : (all ? 2 : (wujie ? 1 : (obtaza ? 2 : 0)))
        };
        return caps;
    }
}
