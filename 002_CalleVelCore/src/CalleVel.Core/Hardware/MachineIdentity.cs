/*
 * Collects a read-only snapshot of machine identity and capability evidence on Windows and packs
 * it into an immutable record for capability gating. Collect runs most probes inside their own
 * try/catch, so a failing probe keeps its default value instead of aborting. The probes cover
 * board and model, GPU generation, GCU service and payload, the MIFS WMI class, the registry
 * project ID and GCU variant, and APU and family checks. The gathered values feed
 * ProbeTongfangFamily and BuildSummary. The record carries raw values with their source labels,
 * derived family flags and one summary line for logs. ForTest builds the same record from
 * arguments without probing.
 */
using System;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;


namespace CalleVel.Hardware;

/// <summary>
/// 机器/能力身份。
///
/// 设计要点：
/// <list type="bullet">
///   <item>产品身份解析结果的统一入口；纯读，不写注册表/服务/固件。</item>
///   <item>MIFS 探测读取 <c>root\WMI:MICommonInterface</c> 类的 <c>Guid</c> 限定符；类不存在时记为 absent。</item>
///   <item>各项探测都包 try/catch，失败静默退化为 Unknown，不影响启动。仅 Windows。</item>
/// </list>
/// 结果供上层能力门控使用。
/// </summary>
internal sealed record MachineIdentity(
    string Board, string BoardSource, bool ObtazaWhitelisted,
    string GpuGeneration, bool GcuServiceInstalled,
    string Model, string ModelSource,
    string MifsClass, bool MifsClassPresent, bool MifsLegacyCompatible,
    string ProjectId, string ProjectIdSource,
    string GcuVariant, string GcuVariantFamily,
    bool WujieApu, string WujieApuSource,
    string Summary)
{
    // ---- MIFS ----
    private const string MifsWmiClass = @"root\WMI:MICommonInterface";
    /// <summary>
    /// Upper bound, in milliseconds, that ProbeMifsClass waits for the background WMI query. Past
    /// it the text becomes Unknown(...) and both flags stay false.
    /// </summary>
    const int MifsProbeTimeoutMs = 2000;

    /// <summary>板型（LAPKC20F 等）；空串=探测失败。</summary>
    public string Board { get; init; } = Board;
    /// <summary><c>board</c> 字段的来源，便于探针日志记录。</summary>
    public string BoardSource { get; init; } = BoardSource;
    /// <summary><c>board</c> 在 <see cref="BoardWhitelist"/> 名单里。</summary>
    public bool ObtazaWhitelisted { get; init; } = ObtazaWhitelisted;

    /// <summary>dGPU 代际文本；探测失败为 <c>Unknown</c>。</summary>
    public string GpuGeneration { get; init; } = GpuGeneration;
    /// <summary>
    /// Copied from WelvolinHw.IsGcuServiceInstalled by Collect, and false if that read throws. It
    /// also gates the payload probe and counts as evidence in ProbeTongfangFamily.
    /// </summary>
    public bool GcuServiceInstalled { get; init; } = GcuServiceInstalled;
    /// <summary>WMI <c>Win32_ComputerSystem.Model</c>；为空时取注册表 <c>SystemProductName</c>。</summary>
    public string Model { get; init; } = Model;
    /// <summary><c>model</c> 字段的来源（<c>wmi.ComputerSystem.Model</c> / <c>reg.SystemProductName</c> / <c>unknown</c>）。</summary>
    public string ModelSource { get; init; } = ModelSource;
    /// <summary>MIFS 探测结果文案：present(...) / absent / Unknown(...)。</summary>
    public string MifsClass { get; init; } = MifsClass;
    /// <summary><c>MICommonInterface</c> 类存在。</summary>
    public bool MifsClassPresent { get; init; } = MifsClassPresent;
    /// <summary>类的 <c>Guid</c> 限定符等于 legacy GUID。</summary>
    public bool MifsLegacyCompatible { get; init; } = MifsLegacyCompatible;

    /// <summary>从 GamingCenter / ControlCenter 注册表读到的 BIOS 项目号；只读不写。</summary>
    public string ProjectId { get; init; } = ProjectId;
    /// <summary><see cref="ProjectId"/> 的来源（注册表路径 + 值名，或 <c>unknown</c>）。</summary>
    public string ProjectIdSource { get; init; } = ProjectIdSource;
    /// <summary>GCU 变种字面值的注册表键。</summary>
    private const string GcuRegistryKey = @"SOFTWARE\L-Welvolin";

    /// <summary><c>GcuVariant</c> 注册表值；空串=没有/找不到/读不到。</summary>
    public string GcuVariant { get; init; } = GcuVariant;
    /// <summary><c>GcuVariant</c> 归属的家族；未识别为空串。</summary>
    public string GcuVariantFamily { get; init; } = GcuVariantFamily;
    /// <summary>
    /// Set by ProbeWujieApu. It is true only with a model keyword hit, CpuVendor.IsAmd and no
    /// IsNvidia adapter, and false when that probe throws.
    /// </summary>
    public bool WujieApu { get; init; } = WujieApu;
    /// <summary><see cref="WujieApu"/> 的证据来源（<c>AMD ∧ 非NVIDIA ∧ 无界命中</c>）。</summary>
    public string WujieApuSource { get; init; } = WujieApuSource;

    /// <summary>
    /// The positional argument is passed as empty, and the object initializers in Collect and
    /// ForTest replace it with BuildSummary text.
    /// </summary>
    public string Summary { get; init; } = Summary;

    /// <summary>同方家族判定结果。</summary>
    internal bool TongfangFamily { get; init; }

    /// <summary><see cref="TongfangFamily"/> 的判定理由（报告日志）。</summary>
    internal string TongfangFamilySource { get; init; } = "";

    /// <summary>星耀14 家族。</summary>
    internal bool Xingyao14Family { get; init; }

    /// <summary>星耀15 家族（型号含 星耀15 / XINGYAO15）。</summary>
    internal bool Xingyao15Family { get; init; }

    /// <summary>无界 Intel 机型（型号含 无界 / WUJIE，非无界 APU，Intel CPU）。</summary>
    internal bool WujieLnlFamily { get; init; }

    /// <summary>无界板型分类。</summary>
    internal WujieBoardKind WujieBoard { get; init; }

    /// <summary><see cref="WujieBoard"/> == <see cref="WujieBoardKind.XSeries"/>。</summary>
    internal bool WujieXSeries => WujieBoard == WujieBoardKind.XSeries;
    /// <summary><see cref="WujieBoard"/> == <see cref="WujieBoardKind.Ip3"/>。</summary>
    internal bool WujieIp3 => WujieBoard == WujieBoardKind.Ip3;
    /// <summary><see cref="WujieBoard"/> == <see cref="WujieBoardKind.Bld"/>。</summary>
    internal bool WujieBld => WujieBoard == WujieBoardKind.Bld;

    /// <summary>GCU 负载存在；未探测或探测失败时为 true。</summary>
    internal bool GcuPayloadPresent { get; init; } = true;

    /// <summary>GCU 负载探测的来源说明。</summary>
    internal string GcuPayloadSource { get; init; } = "";

    // ======================================================================
    //  辅助属性
    // ======================================================================
    public bool IsUmi => (Model ?? "").Contains("Umi", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True if the model contains NUC or X15, the board starts with LAPKC, or IsUmi holds. For
    /// example, board LAPKC20F with an empty model gives true. A null Model or Board is read as
    /// empty.
    /// </summary>
    public bool IsIntelNuc => (Model ?? "").Contains("NUC", StringComparison.OrdinalIgnoreCase)
                           || (Model ?? "").Contains("X15", StringComparison.OrdinalIgnoreCase)
                           || (Board ?? "").StartsWith("LAPKC", StringComparison.OrdinalIgnoreCase)
                           || IsUmi;
    // ======================================================================
    //  探测
    // ======================================================================

    internal static MachineIdentity Collect()
    {
        // Defaults kept if the board evidence read throws: empty board and model, both sources
        // unknown, and not whitelisted.
        string board = string.Empty;
        string boardSource = "unknown";
        bool whitelisted = false;
        string model = string.Empty;
        string modelSource = "unknown";

        try
        {
            var evidence = BoardWhitelist.GetBoardProductEvidence();
            board = evidence.Product ?? string.Empty;
            // An empty or null Source is logged as unknown, so the summary shows unknown rather
            // than empty parentheses.
            boardSource = string.IsNullOrEmpty(evidence.Source) ? "unknown" : evidence.Source;
            // Matching runs on the possibly empty board string that was just stored.
            whitelisted = BoardWhitelist.Matches(board);

            // Model：优先 WMI Win32_ComputerSystem.Model，否则退到注册表 SystemProductName。
            model = evidence.WmiModel ?? string.Empty;
            modelSource = "wmi.ComputerSystem.Model";
            // Fallback order is WMI model, then registry product name. For example, WmiModel null
            // and RegSystemProduct "X" give model "X" with source reg.SystemProductName. If both
            // are empty, the next check resets the source to unknown.
            if (model.Length == 0)
            {
                model = evidence.RegSystemProduct ?? string.Empty;
                modelSource = "reg.SystemProductName";
            }
            if (model.Length == 0) modelSource = "unknown";
        }
        catch { }

        // Stays the text Unknown when the provider throws; otherwise it is the detected
        // generation's ToString.
        string gen = "Unknown";
        try
        {
            var detected = Gpu.GpuGenerationProvider.Current().Generation;
            gen = detected.ToString();
        }
        catch { }

        bool gcuSvc = false;
        try { gcuSvc = WelvolinHw.IsGcuServiceInstalled; } catch { }

        // 只在服务在位时探测负载；不抛异常
        bool gcuPayloadPresent = true;
        // Payload presence defaults to true and is probed only when the GCU service is installed.
        // A throwing probe resets it to true, so false appears only when TryDetect completes with
        // its out value false.
        string gcuPayloadSource = "";
        if (gcuSvc)
        {
            try { GcuPayloadProbe.TryDetect(out gcuPayloadPresent, out gcuPayloadSource); } catch { gcuPayloadPresent = true; }
        }

        // ProbeMifsClass already turns its own failures into Unknown(...) text. This catch covers
        // anything that still escapes, forcing both flags false.
        bool hasMifs;
        bool mifsLegacyCompatible;
        string mifsClassText;
        try { mifsClassText = ProbeMifsClass(out hasMifs, out mifsLegacyCompatible); }
        catch { mifsClassText = "Unknown(collect exception)"; hasMifs = false; mifsLegacyCompatible = false; }

        string projectId, projectIdSource;
        // ReadProjectId swallows per-path errors itself. This catch resets to empty with source
        // unknown for anything else.
        try { projectId = ReadProjectId(out projectIdSource); }
        catch { projectId = string.Empty; projectIdSource = "unknown"; }
        string variant = string.Empty, variantFamily = string.Empty;
        // The family is resolved only for a non-empty variant, so an empty or unreadable variant
        // leaves both strings empty.
        try { variant = ReadGcuVariant(); if (variant.Length > 0) variantFamily = CalleVel.Hardware.GcuVariantFamily.Resolve(variant); } catch { }
        bool wujie = false;
        string wujieSource = "unknown";
        try
        {
            // Receives the model and board found above, which are empty if the board evidence read
            // failed.
            wujie = ProbeWujieApu(model, board, out wujieSource);
        }
        catch { }

        bool savedMuxVar = false;
        // This value is later passed to ProbeTongfangFamily in its hasTongfangNvram slot.
        try { savedMuxVar = UefiGpuMux.HasMuxVariable; } catch { }
        bool hasNvidiaDgpu = false;
        try {
            var preAR = Gpu.GpuRouteProbe.ReadPresence();
            // Present and Disabled both count as having the discrete GPU. Any other presence
            // value, or an exception, leaves false.
            hasNvidiaDgpu = preAR == Gpu.DgpuPresence.Present || preAR == Gpu.DgpuPresence.Disabled;
        }
        catch { }

        bool hasTongfangEc = false;
        try { hasTongfangEc = TongfangEcEvidence.IsPresent; } catch { }
        var hasUwacpiService = false;
        try
        {
            // Only the existence of the service key is tested. OpenSubKey with just a name opens
            // it read-only, and the using disposes it at once.
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\UWACPIDriver");
            hasUwacpiService = k != null;
        }
        catch { }
        bool hasTurboSubMode = false;
        // Passed to ProbeTongfangFamily in its hasFunctionalMulong slot.
        try { hasTurboSubMode = TurboSubModeWmi.IsSupported(); } catch { }
        var modelXingyao = model ?? "";
        bool hasXingyaoPmc = XingyaoPmc2.IsXingyaoPlatform();
        // True when the model contains the Xingyao keyword in Chinese or Latin form but
        // XingyaoPmc2.IsXingyaoPlatform is false. It removes such machines from Xingyao14Family
        // and is printed as the 星耀15 summary field.
        bool hasPowerCloud = (modelXingyao.Contains("星耀", StringComparison.OrdinalIgnoreCase)
                           || modelXingyao.Contains("XINGYAO", StringComparison.OrdinalIgnoreCase))
                           && !hasXingyaoPmc;
        // The five trailing flags map by position to hasTongfangNvram, hasNvidiaDgpu,
        // hasUwacpiService, hasFunctionalMulong and hasEcEvidence, so reordering them changes
        // which source label wins.
        bool tongfangFamily = ProbeTongfangFamily(board, model, gen, gcuSvc, whitelisted, savedMuxVar, hasNvidiaDgpu, hasUwacpiService, hasTurboSubMode, hasTongfangEc, out string tongfangFamilySrc);

        // The summary tail appended after BuildSummary recomputes WujieBoardProbe.Classify and the
        // Wujie LNL test from the same locals instead of reading the initialized properties. Edits
        // to one must be mirrored in the other.
        var id = new MachineIdentity(board, boardSource, whitelisted, gen, gcuSvc, model, modelSource,
                                     mifsClassText, hasMifs, mifsLegacyCompatible, projectId, projectIdSource,
                                     variant, variantFamily, wujie, wujieSource, string.Empty)
        {
            TongfangFamily = tongfangFamily,
            Xingyao15Family = (model ?? "").Contains("星耀15", StringComparison.OrdinalIgnoreCase)
                           || (model ?? "").Contains("XINGYAO15", StringComparison.OrdinalIgnoreCase),
            Xingyao14Family = XingyaoPmc2.IsXingyaoPlatform() && !hasPowerCloud,
            WujieBoard = WujieBoardProbe.Classify(board, model),
            WujieLnlFamily = ((model ?? "").Contains("无界", StringComparison.OrdinalIgnoreCase)
                           || (model ?? "").Contains("WUJIE", StringComparison.OrdinalIgnoreCase))
                           && !wujie && CpuVendor.IsIntel,
            GcuPayloadPresent = gcuPayloadPresent,
            GcuPayloadSource = gcuPayloadSource,
            TongfangFamilySource = tongfangFamilySrc,
            Summary = BuildSummary(board, boardSource, whitelisted, gen, gcuSvc, model, modelSource, mifsClassText, projectId, projectIdSource, variant, variantFamily, wujie, wujieSource, gcuPayloadPresent, gcuPayloadSource) + " · tongfang=" + tongfangFamily + "(" + tongfangFamilySrc + ") · 无界板=" + WujieBoardProbe.Classify(board, model) + " · 星耀14=" + (hasXingyaoPmc && !hasPowerCloud) + " 星耀15=" + hasPowerCloud + " 无界LNL=" + ((( model ?? "").Contains("无界", StringComparison.OrdinalIgnoreCase) || (model ?? "").Contains("WUJIE", StringComparison.OrdinalIgnoreCase)) && !wujie && CpuVendor.IsIntel),
        };

        return id;
    }

    /// <summary>测试用：不做任何探测，按参数构造身份。</summary>
    internal static MachineIdentity ForTest(string board = "", bool obtaza = false, string generation = "Unknown",
                                            bool gcuInstalled = false, bool mifsLegacy = false, string model = "",
                                            string projectId = "", string gcuVariant = "", bool wujieApu = false,
                                            bool gcuPayloadPresent = true)
    {
        // The single mifsLegacy argument drives the MIFS text, MifsClassPresent and
        // MifsLegacyCompatible together. A test therefore cannot build a present but non-legacy
        // class.
        bool whitelisted = obtaza, mifsClass = mifsLegacy, gcuPayload = gcuPayloadPresent;
        string b = board ?? string.Empty;
        // A null or empty generation becomes Unknown, matching what Collect stores when the GPU
        // probe fails.
        string gen = string.IsNullOrEmpty(generation) ? "Unknown" : generation;
        string m = model ?? string.Empty;
        string pid = projectId ?? string.Empty;
        string variant = gcuVariant ?? string.Empty;
        string family = variant.Length == 0 ? string.Empty : CalleVel.Hardware.GcuVariantFamily.Resolve(variant);
        string mifs = mifsClass ? "present(guid=legacy)" : "absent";
        // Source labels are "test" for supplied values and "unknown" for empty ones, following
        // Collect's convention for empty results.
        string boardSource = b.Length == 0 ? "unknown" : "test";
        string modelSource = m.Length == 0 ? "unknown" : "test";
        string pidSource = pid.Length == 0 ? "unknown" : "test";
        // Uses the short overload, so only the whitelist, board, model and gcuInstalled can affect
        // the family result here.
        bool tongfang = ProbeTongfangFamily(b, m, gen, gcuInstalled, whitelisted, out string tongfangSource);

        // WujieBoard, the Xingyao flags and WujieLnlFamily are not set here and keep their default
        // values. The APU source is fixed to "test".
        return new MachineIdentity(b, boardSource, whitelisted, gen, gcuInstalled, m, modelSource,
                                   mifs, mifsClass, mifsClass, pid, pidSource,
                                   variant, family, wujieApu, "test", string.Empty)
        {
            TongfangFamily = tongfang,
            GcuPayloadPresent = gcuPayload,
            TongfangFamilySource = tongfangSource,
            Summary = BuildSummary(b, boardSource, whitelisted, gen, gcuInstalled, m, modelSource, mifs, pid, pidSource, variant, family, wujieApu, "test", gcuPayload, ""),
        };
    }

    /// <summary>
    /// Supplies false for all five extra evidence flags of the full overload.
    /// </summary>
    static bool ProbeTongfangFamily(string board, string model, string generation,
                                    bool gcuInstalled, bool whitelisted, out string source)
        => ProbeTongfangFamily(board, model, generation, gcuInstalled, whitelisted,
                false, false, false, false, false, out source);

    /// <summary>
    /// Rules run in fixed priority, and the first hit sets the source and returns. The whitelist
    /// check comes first and yields false; name patterns follow, then evidence flags, then the GCU
    /// service, then name and board prefixes. For example, board " gm7xyz " becomes GM7XYZ and,
    /// with no earlier hit, returns true with source tongfang-board:GM7XYZ.
    /// </summary>
    static bool ProbeTongfangFamily(string board, string model, string generation,
                                    bool gcuInstalled, bool whitelisted,
                                    bool hasTongfangNvram, bool hasNvidiaDgpu,
                                    bool hasUwacpiService, bool hasFunctionalMulong,
                                    bool hasEcEvidence,
                                    out string source)
    {
        source = "";
        // A whitelisted board is reported as outside the family even when other evidence would
        // match.
        if (whitelisted) { source = "obtaza-whitelist"; return false; }

        // The board is uppercased, so the ordinal prefix checks below ignore case. The model keeps
        // its case and is compared with OrdinalIgnoreCase.
        var b = (board ?? "").Trim().ToUpperInvariant();
        var m = (model ?? "").Trim();

        // 无界 X 系列
        if (m.Contains("无界14X", StringComparison.OrdinalIgnoreCase)
            || m.Contains("无界15X", StringComparison.OrdinalIgnoreCase)
            || m.Contains("WUJIE14X", StringComparison.OrdinalIgnoreCase)
            || m.Contains("WUJIE15X", StringComparison.OrdinalIgnoreCase)
            || b.StartsWith("WJ", StringComparison.Ordinal))
        { source = "wujie-x"; return true; }

        if (b.StartsWith("YAOSHI", StringComparison.OrdinalIgnoreCase)) { source = "yaoshi"; return true; }

        // 型号含 Umi 或板型为 LAPKC*
        if (m.Contains("Umi", StringComparison.OrdinalIgnoreCase) || b.StartsWith("LAPKC", StringComparison.Ordinal))
        { source = "umi"; return true; }

        // With several flags true, the first in this order decides the source label.
        if (hasTongfangNvram)    { source = "tongfang-nvram";    return true; }
        if (hasEcEvidence)       { source = "tongfang-ec";       return true; }
        if (hasNvidiaDgpu)       { source = "nvidia-dgpu";       return true; }
        if (hasUwacpiService)    { source = "uwacpi-service";    return true; }
        if (hasFunctionalMulong) { source = "mulong";            return true; }
        if (gcuInstalled)        { source = "gcu-service";       return true; }

        // 型号名含 CODE 01
        if (m.Contains("CODE 01", StringComparison.OrdinalIgnoreCase) || m.Contains("CODE01", StringComparison.OrdinalIgnoreCase))
        { source = "code-01-name"; return true; }
        // 同方板型代号：GM* / NP* / NH*
        if (b.StartsWith("GM", StringComparison.Ordinal) ||
            b.StartsWith("NP", StringComparison.Ordinal) ||
            b.StartsWith("NH", StringComparison.Ordinal))
        { source = "tongfang-board:" + b; return true; }

        // No rule matched, so the source stays empty and Collect's summary tail shows empty
        // parentheses.
        return false;
    }


    /// <summary>
    /// Board, model, project ID and variant print as ? when empty. The family and payload source
    /// parts are omitted when empty. These strings are read through Length, so they must not be
    /// null.
    /// </summary>
    static string BuildSummary(string board, string boardSource, bool whitelisted, string generation,
                                bool gcuInstalled, string model, string modelSource, string mifs, string projectId, string projectIdSource,
                                string gcuVariant, string gcuVariantFamily, bool wujieApu, string wujieApuSource,
                                bool gcuPayloadPresent, string gcuPayloadSource)
        => "board=" + (board.Length == 0 ? "?" : board) + "(" + boardSource + ") · whitelist=" + whitelisted + " · gen=" + generation + " · gcuInstalled=" + gcuInstalled +
           " · model=" + (model.Length == 0 ? "?" : model) + "(" + modelSource + ") · mifs=" + mifs + " · projectId=" + (projectId.Length == 0 ? "?" : projectId) + "(" + projectIdSource + ")" +
           " · gcuVariant=" + (gcuVariant.Length == 0 ? "?" : gcuVariant) + (gcuVariantFamily.Length == 0 ? "" : "(family=" + gcuVariantFamily + ")") + " · wujieApu=" + wujieApu + "(" + wujieApuSource + ")" +
           " · payload=" + gcuPayloadPresent + (gcuPayloadSource.Length == 0 ? "" : "(" + gcuPayloadSource + ")");

    /// <summary>带超时探测 MIFS 类。Present 仅表示接口存在。</summary>
    static string ProbeMifsClass(out bool present, out bool legacyCompatible)
    {
        // Flags start false so the timeout and exception returns report the class as not present.
        present = false; legacyCompatible = false;
        try
        {
            // The WMI query runs on a thread-pool task so a slow provider blocks the caller for at
            // most MifsProbeTimeoutMs. On timeout the task is not cancelled and its later result
            // is ignored.
            Task<MifsProbeResult> probe = Task.Run(ProbeMifsClassCore);
            if (!probe.Wait(MifsProbeTimeoutMs))
                return "Unknown(探测超时 " + MifsProbeTimeoutMs + "ms)";
            MifsProbeResult result = probe.Result;
            present = result.Present;
            legacyCompatible = result.LegacyCompatible;
            return result.Text;
        }
        catch (AggregateException ex)
        {
            // Task failures surface wrapped in AggregateException, so the inner exception's type
            // name is reported when there is one.
            Exception inner = ex.InnerException ?? ex;
            return "Unknown(" + inner.GetType().Name + ")";
        }
        catch (Exception ex)
        {
            return "Unknown(" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// The class exists only if binding and Get succeed. Its Guid qualifier is then trimmed and
    /// stripped of braces, so "{ABC}" becomes ABC before the case-insensitive comparison with the
    /// fixed legacy GUID.
    /// </summary>
    static MifsProbeResult ProbeMifsClassCore()
    {
        try
        {
            using var cls = new ManagementClass(MifsWmiClass);
            cls.Get();
            // A missing qualifier or null value becomes empty text, which is reported as
            // present(guid=无).
            string guid = (cls.Qualifiers["Guid"]?.Value?.ToString() ?? string.Empty).Trim().Trim('{', '}');
            bool legacy = string.Equals(guid, "B60BFB48-3E5B-49E4-A0E9-8CFFE1B3434B", StringComparison.OrdinalIgnoreCase);
            string text = guid.Length == 0 ? "present(guid=无)" : "present(guid=" + guid + (legacy ? "=legacy" : "") + ")";
            return new MifsProbeResult(true, legacy, text);
        }
        catch (ManagementException ex) when ((int)ex.ErrorCode == unchecked((int)0x80041010)
                                           || (int)ex.ErrorCode == unchecked((int)0x80041002))
        {
            // These two WMI error codes are treated as the class not existing. Any other exception
            // becomes Unknown with its type name.
            return new MifsProbeResult(false, false, "absent");
        }
        catch (Exception ex)
        {
            return new MifsProbeResult(false, false, "Unknown(" + ex.GetType().Name + ")");
        }
    }

    readonly record struct MifsProbeResult(bool Present, bool LegacyCompatible, string Text);

    /// <summary>HKLM 下查找项目号的注册表路径，按顺序尝试。</summary>
    static readonly string[] ProjectRegistryPaths = new[] {
        @"SOFTWARE\OEM\GamingCenter2\ItemSupport",
        @"SOFTWARE\OEM\GamingCenter\ItemSupport",
        @"SOFTWARE\OEM\ControlCenter\ItemSupport",
        @"SOFTWARE\OEM\GamingCenter2\MySetting\GpuConfig",
        @"SOFTWARE\OEM\GamingCenter\MySetting\GpuConfig",
        @"SOFTWARE\OEM\ControlCenter\MySetting\GpuConfig"
    };
    /// <summary>
    /// Value names tried, in this order, under each registry path.
    /// </summary>
    static readonly string[] ProjectValueNames = new[] { "BIOS_PROJECT_ID", "BIOSProjectID", "BIOSProjectId", "ProjectID", "ProjectId" };
    /// <summary>
    /// Paths are tried in array order, and within each path the value names in order. The first
    /// non-empty trimmed string wins, and its path plus value name form the source, for example
    /// registry.SOFTWARE\OEM\GamingCenter\ItemSupport.ProjectID. Non-string values fail the as cast
    /// and are skipped, as is a path whose read throws.
    /// </summary>
    internal static string ReadProjectId(out string source)
    {
        for (int i = 0; i < ProjectRegistryPaths.Length; i++)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(ProjectRegistryPaths[i], writable: false);
                if (key == null) continue;
                for (int n = 0; n < ProjectValueNames.Length; n++)
                {
                    string value = (key.GetValue(ProjectValueNames[n]) as string ?? string.Empty).Trim();
                    if (value.Length > 0) { source = "registry." + ProjectRegistryPaths[i] + "." + ProjectValueNames[n]; return value; }
                }
            }
            catch { }
        }
        // Reached only when no path holds a non-empty string value.
        source = "unknown";
        return string.Empty;
    }

    /// <summary>读取 <see cref="GcuRegistryKey"/> 下的 <c>GcuVariant</c> 值；读不到返回空串。</summary>
    internal static string ReadGcuVariant()
    {
        // A missing key gives null through ?., and an absent or non-string value becomes empty
        // text. The result is trimmed.
        try { using var key = Registry.LocalMachine.OpenSubKey(GcuRegistryKey, writable: false); return ((key?.GetValue("GcuVariant") as string) ?? string.Empty).Trim(); }
        catch { return string.Empty; }
    }

    /// <summary>无界 APU 判定：型号关键字命中（<see cref="WujieSmuGate.IsWujieMachine"/>）∧ CPU 为 AMD ∧ 无 NVIDIA 独显。</summary>
    static bool ProbeWujieApu(string model, string board, out string source)
    {
        source = "unknown";
        try
        {
            // Only model and board are given to the keyword matcher; the other two inputs are
            // empty. The token and arg it reports are echoed into the source text.
            bool model_token = WujieSmuGate.IsWujieMachine(model, string.Empty, string.Empty, board, out var token, out var arg);
            bool amd = CpuVendor.IsAmd;
            bool anyNvidia;
            // If the adapters cannot be read, an IsNvidia adapter is assumed, which forces the
            // result to false.
            try { anyNvidia = Gpu.GpuAdapterReader.ReadFromRegistry(out _).Any(a => a.IsNvidia); }
            catch { anyNvidia = true; }  // 读不到时按有 NVIDIA 处理
            // All three conditions must hold. For example, a keyword hit with CpuVendor.IsAmd true
            // but any IsNvidia adapter in the list gives false.
            bool wujie = model_token && amd && !anyNvidia;
            // The source records each condition's outcome, including an unmatched keyword as
            // (未命中), for the summary log.
            source = "关键字" + (token.Length == 0 ? "(未命中)" : "(" + token + "=" + arg + ")")
                   + "+CPU厂商(AMD=" + amd + ")+无NVIDIA独显=" + (!anyNvidia)
                   + "（不含 family/SKU 与 SMU 可用性）";
            return wujie;
        }
        catch { source = "Unknown"; return false; }
    }
}
