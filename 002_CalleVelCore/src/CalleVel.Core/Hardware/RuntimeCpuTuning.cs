/*
 * Detects which CPU tuning controls this machine offers, writes curve-optimizer (CO) margins, a
 * fixed clock and a boost-limit frequency (FMax) through a PawnIO connection to an SMU service or
 * an OC mailbox, and undoes those writes on restore or reset. A single Instance, guarded by the
 * static SyncRoot lock, holds the driver connection, the last probe result, the FMax capability
 * and the sets of changed and firmware-rejected option ids. Probe has to run first, because the
 * apply, restore and reset paths read the options and capability it stores. Saved per-core values,
 * the saved FMax and the auto-apply switch live in AppConfig. They are written back once per
 * process at startup, behind a shutdown guard, and after resume, once the connection has been
 * rebuilt and the CPU probed again. Write paths report firmware acceptance and read-back
 * confirmation (or reset completeness) as separate flags in a CpuTuningResult.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using CalleVel.Contracts;
using CalleVel.Helpers;
using PawnIO;

namespace CalleVel.Hardware;

/// <summary>
/// Process-wide tuning state reached through Instance. Dispose releases the OC mailbox, the SMU
/// service and the PawnIO wrapper under the same lock that every public operation takes.
/// </summary>
internal sealed class RuntimeCpuTuning : IDisposable
{
    /// <summary>
    /// Static lock shared by all instance operations and the static startup path. ResetAll calls
    /// ResetAllCores and ApplyFMax, and the resume path calls Probe and ApplyPerCore, all while
    /// already holding it; this works because C# lock (Monitor) is re-entrant on the same thread.
    /// </summary>
    internal static readonly object SyncRoot = new();
    /// <summary>
    /// Eagerly created singleton. The static entry points ApplySavedOnStartup and
    /// ReapplyAfterResume go through it, so startup, resume and UI calls share one driver
    /// connection and one set of _changed and _denied ids.
    /// </summary>
    internal static RuntimeCpuTuning Instance { get; } = new();

    // ==================== 调试后门 ====================
    //
    // 仅供开发机本地验证：开启后只让 CPU Tuning 入口重新显示（EntryVisible），探测与写入逻辑不变。
    // 是否启用由运行时环境变量 LWELVOLIN_FORCE_CPU_TUNING 决定（1 / true / yes / on），不做编译隔离。
    internal const string ForceEntryEnvironmentVariable = "LWELVOLIN_FORCE_CPU_TUNING";
    internal const bool IntelCpuTuningDisabled = true;

    private static bool? _forceEntry;
    /// <summary>
    /// Read from the environment on first access and cached for the life of the process. Changing
    /// the variable afterwards has no effect until restart.
    /// </summary>
    internal static bool ForceEntry => _forceEntry ??= ReadForceEntry();

    /// <summary>
    /// Trims the value, then accepts "1" exactly, or "true", "yes" or "on" in any letter case. For
    /// example " On " becomes "On" and yields true. "0", "2", an empty value or an absent value
    /// yield false. Any exception while reading the environment also yields false, so this property
    /// never throws.
    /// </summary>
    private static bool ReadForceEntry()
    {
        try
        {
            var value = Environment.GetEnvironmentVariable(ForceEntryEnvironmentVariable)?.Trim();
            if (string.IsNullOrEmpty(value)) return false;
            if (value == "1") return true;
            return value.Equals("true", StringComparison.OrdinalIgnoreCase)
                || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || value.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    // ==================== 调试后门 结束 ====================

    internal const string FMaxBaselineKey = "cpu_fmax_baseline";
    /// <summary>
    /// AppConfig key for the FMax value the user chose to keep. It is machine-scoped and read at
    /// startup and on resume.
    /// </summary>
    internal const string FMaxSavedKey = "cpu_fmax_saved";
    /// <summary>
    /// Inclusive FMax range in MHz, checked by SaveFMax, CaptureFMaxBaselineIfMissing and
    /// ApplyFMax. The checks compare a decimal against an int or decimal, so 10000 passes and 10001
    /// is refused.
    /// </summary>
    internal const decimal FMaxMinimum = 0m;
    internal const decimal FMaxMaximum = 10_000m;
    /// <summary>
    /// Auto-apply switch, stored as 1 or 0 by SetAutoApply and tested with AppConfig.Is. The
    /// startup guard turns it off after an unclean shutdown.
    /// </summary>
    internal const string PerCoreAutoApplyKey = "cpu_co_auto_apply";
    internal const string PerCoreAllCoreKey = "cpu_co_all";
    /// <summary>
    /// Caps both the per-core keys that SaveSettings writes and the margin count that ApplyPerCore
    /// accepts, so core indexes above 63 are never saved or written.
    /// </summary>
    private const int MaximumSavedCores = 64;
    /// <summary>
    /// Stores a CO floor learned from read-back. Only CoRange reads it, and only ApplyPerCore
    /// writes it.
    /// </summary>
    private const string LearnedMinimumKey = "cpu_co_min_learned";
    /// <summary>
    /// Resume re-apply makes at most two passes, with one 15000 ms wait between them.
    /// </summary>
    private const int ResumeReapplyAttempts = 2;
    private const int ResumeReapplyRetryDelayMs = 15000;
    /// <summary>
    /// 0 until ApplySavedOnStartup claims it with Interlocked.CompareExchange, then 1 for the rest
    /// of the process.
    /// </summary>
    private static int _autoApplyRan;
    /// <summary>
    /// Both bounds are computed once, at type initialization. A floor learned later in the same
    /// process does not move MinimumPerCoreMargin until restart, whereas each new CoRange call (and
    /// so each new probe option) picks it up at once.
    /// </summary>
    private static readonly int MinimumPerCoreMargin = CoRange().Min;
    private static readonly int MaximumPerCoreMargin = CoRange().Max;

    /// <summary>
    /// Not readonly because ResetDeviceConnection swaps in a fresh wrapper before a resume
    /// re-apply. The wrapper stays unconnected until the next Probe calls Connect.
    /// </summary>
    private PawnIOWrapper _io = new();
    /// <summary>
    /// Created or re-created only by Probe on the AMD path. Null after ResetDeviceConnection until
    /// the next probe.
    /// </summary>
    private RyzenSmuService? _smu;
    /// <summary>
    /// Opened once by Probe on the Intel path after the signed module loads. It is reset to null
    /// with the connection, so the module is loaded again on the next probe.
    /// </summary>
    private IntelOcMailbox? _intel;
    /// <summary>
    /// Last stored probe result. Apply and EnsurePerCoreWrite look up option ids in it, so without
    /// a probe every write is refused as "option absent".
    /// </summary>
    private CpuTuningProbe? _probe;
    /// <summary>
    /// FMax capability and current reading from the last AMD probe. Probe clears it at the start of
    /// each non-Intel probe, so a failed probe leaves no stale capability for ApplyFMax to trust.
    /// </summary>
    private CpuFMaxProbe? _fmax;
    /// <summary>
    /// Set when the firmware accepts an FMax write (verified or not). Cleared when ResetAll
    /// confirms the baseline is back.
    /// </summary>
    private bool _fmaxApplied;
    /// <summary>
    /// Option ids written in this session that Restore and ResetAll still have to undo. An id is
    /// removed only after its undo succeeds, so a failed undo can be retried.
    /// </summary>
    private readonly HashSet<string> _changed = [];
    /// <summary>
    /// Ids the firmware rejected in this session. On the Intel path they turn CanWrite off in the
    /// next probe. On the AMD path they only appear in the probe detail text.
    /// </summary>
    private readonly HashSet<string> _denied = [];

    /// <summary>
    /// True once an all-core or accepted per-core CO write has been issued. Cleared only when a CO
    /// zeroing path reports success.
    /// </summary>
    internal static bool OwnsCurve { get; private set; }

    /// <summary>
    /// Decides only whether the tuning entry is shown. It checks the environment override first,
    /// then requires x86 CPUID support, then any CpuInfo support flag, and finally falls back to
    /// the CPUID vendor check.
    /// </summary>
    internal static bool EntryVisible
    {
        get
        {
            // 调试后门开启时绕过全部运行时判定；这个判定只决定是否显示入口。
            if (ForceEntry) return true;
            if (!X86Base.IsSupported) return false;
            if (CpuInfo.IsSupportedUV() || CpuInfo.IsSupportedUViGPU() || CpuInfo.IsSupportedClock()) return true;
            return IsIntel();
        }
    }

    /// <summary>
    /// True while any write still has to be undone. Read under the lock because the apply and reset
    /// paths mutate the set.
    /// </summary>
    internal bool HasChanges
    {
        get { lock (SyncRoot) return _changed.Count > 0; }
    }

    internal CpuFMaxProbe? FMaxProbe
    {
        get { lock (SyncRoot) return _fmax; }
    }

    /// <summary>
    /// Connects the driver and builds the option list for the detected vendor. The result is
    /// recorded through Store, so callers and later writes see the same snapshot. Each outcome,
    /// including thrown exceptions, ends in a status key plus a detail string rather than an
    /// exception.
    /// </summary>
    internal CpuTuningProbe Probe()
    {
        lock (SyncRoot)
        {
            var options = new List<CpuTuningOption>();
            var details = new List<string>();
            // Returns before touching the driver or resetting _fmax, so no connection is opened on
            // these machines and any earlier FMax capability is carried into the stored probe.
            if (CpuVendor.IsIntel)
                return Store("CpuTuneDisabled", "Intel CPU tuning is temporarily disabled: LM does not load IntelMSR or send any Intel MSR/OC command, so Intel XTU can own MSR 0x150.", options);
            _fmax = null;
            try
            {
                if (!X86Base.IsSupported)
                    return Store("CpuTuneUnsupported", "x64 required", options);
                // Case order matters. NotInstalled is handled first, then an OK connection on AMD,
                // then an OK connection on any other CPU, and the catch-all pattern case takes
                // every remaining result such as AccessDenied.
                switch (_io.Connect())
                {
                    case PawnIOWrapper.ConnectResult.NotInstalled:
                        return Store("CpuTuneDriverMissing", PawnIOWrapper.ConnectResult.NotInstalled.ToString(), options);
                    case PawnIOWrapper.ConnectResult.OK when CpuInfo.IsAMD:
                        // An already-initialized SMU service is reused across probes. Otherwise
                        // the old instance is disposed before a new one is created, so only one
                        // service is ever held.
                        if (_smu is not { IsInitialized: true })
                        {
                            _smu?.Dispose();
                            _smu = new RyzenSmuService();
                        }
                        if (!_smu.Initialize(Assembly.GetExecutingAssembly()))
                            return Store("CpuTuneProbeFailed", "RyzenSMU initialization rejected", options);
                        // A non-null value is the SKU rejection text. It feeds only the option
                        // Note and the detail string; whether the CO option is writable is decided
                        // below from the available commands.
                        var sku = CpuInfo.SkuTuningRejection(_smu.CpuCodeName);
                        // True when the codename has an all-core curve command. Only then is the
                        // amd-co option and its read-back attempted.
                        var voltage = RyzenSmuService.CurveCommand(_smu.CpuCodeName) is not null;
                        var detail = $"{_smu.CpuCodeName}; SMU 0x{_smu.SmuVersion:X}";
                        if (voltage)
                        {
                            // 读回每核当前 CO（SMU 本次开机的状态，只读）；任一核读回失败
                            // 就不给出每核值，只在 detail 里说明失败的核与状态码。
                            List<int>? coreMargins = null;
                            // Reads each physical core in order and stops at the first failure. A
                            // partial list is discarded, so the UI never mixes real margins with
                            // guesses.
                            if (RyzenSmuService.SupportsCurveRead(_smu.CpuCodeName))
                            {
                                var coreCount = CpuInfo.PhysicalCoreCount;
                                var margins = new List<int>(coreCount);
                                var failed = false;
                                for (var i = 0; i < coreCount; i++)
                                {
                                    var r = _smu.ReadCurveMargin(i, out var response);
                                    // response[0] is decoded only when the status is OK. A non-OK
                                    // status, or a value DecodeCurveMargin cannot decode, counts
                                    // as a failed core.
                                    int? margin = r == SmuStatus.OK ? RyzenSmuService.DecodeCurveMargin(response[0]) : null;
                                    if (margin is null)
                                    {
                                        failed = true;
                                        detail += $"; CO readback failed at core {i} (SMU: {r} (0x{(uint)r:X2}), resp 0x{response[0]:X8})";
                                        break;
                                    }
                                    margins.Add(margin.Value);
                                }
                                // A zero core count also leaves coreMargins null. The single-value
                                // box that follows shows a value only when every core agrees:
                                // [-10, -10, -10] shows -10, while [-10, -5, -10] shows nothing.
                                if (!failed && margins.Count > 0)
                                {
                                    coreMargins = margins;
                                    detail += $"; CO readback per core [{string.Join(", ", margins)}] (SMU current state, this boot only)";
                                }
                            }
                            else
                                detail += "; CO readback: no read command for this codename";
                            // 单值 CO 输入框允许每个核写同一个值；核心之间不同是真实状态，
                            // 不能显示成一个看似中性的 0。
                            decimal? voltageValue =
                                coreMargins is not null && coreMargins.All(v => v == coreMargins[0])
                                ? coreMargins[0]
                                : null;
                            // A non-null command means per-core writes can be sent. PsmuMessage
                            // selects which mailbox the detail text names, and the core index is
                            // packed into arg0 as described in the message.
                            var perCoreWrite = RyzenSmuService.CurvePerCoreCommand(_smu.CpuCodeName);
                            var coWritable = perCoreWrite is not null;
                            var reason = sku is null ? null : "当前 SKU 不支持电压调节功能";
                            var perCoreReadback = RyzenSmuService.SupportsPerCoreReadback(_smu.CpuCodeName);
                            if (coWritable)
                                detail += $"; per-core CO write: {(perCoreWrite!.Value.PsmuMessage ? "PSMU" : "MP1")} 0x{perCoreWrite.Value.Id:X2} per core (arg0 = core << 20) available"
                                        + (perCoreReadback ? "; per-core readback available -> writes are verified per core" : "; no per-core read command for this codename -> writes cannot be read back")
                                        + "; all-core CO input box removed, use the per-core matrix";
                            else if (perCoreWrite is not null)
                                detail += "; per-core CO write: available (the current SKU does not declare voltage tuning support; writes are still sent)";
                            else
                                detail += "; per-core CO write: this codename has no per-core write command in the SMU reference" + (voltage ? " (all-core CO write only)" : " (no CO write path at all)");
                            // The option is writable when either the all-core command or the
                            // per-core command exists. PerCoreWrite separately records whether the
                            // per-core path is open, which EnsurePerCoreWrite later requires.
                            var writable = voltage || coWritable;
                            // Fresh range for this probe. It includes any learned floor, so it can
                            // be narrower than the static bounds held in MinimumPerCoreMargin and
                            // MaximumPerCoreMargin.
                            var (min, max) = CoRange();
                            options.Add(new CpuTuningOption("amd-co", "CpuTuneCurve", min, max, "CO", voltageValue, writable, coreMargins, PerCoreWrite: coWritable, Note: reason));
                        }
                        // The clock option runs from 1000 MHz to the codename's maximum. It
                        // carries no current value, because no clock read-back exists, and is
                        // always marked writable when offered.
                        var clock = RyzenSmuService.SupportsClock(_smu.CpuCodeName);
                        if (clock)
                            options.Add(new CpuTuningOption("amd-clock", "CpuTuneClock", 1_000, RyzenSmuService.MaximumClock(_smu.CpuCodeName), "MHz", null, true, ReadbackNoteKey: "CpuTuneClockNoReadback"));
                        if ((voltage || RyzenSmuService.SupportsPerCoreCurve(_smu.CpuCodeName)) && sku is not null)
                        {
                            detail += $"; amd-co unavailable: {sku}";
                            if (clock)
                                detail += "; fixed/limited clock is still available for this SKU";
                        }
                        if (options.Count == 0)
                            detail += "; no SMU curve/clock command for this codename";
                        if (_denied.Count > 0)
                            detail += "; firmware rejected in this session: " + string.Join(", ", _denied) + " (option disabled for this session, restart to retry)";
                        // Reads FMax once without writing. The result also goes into every later
                        // Store call through _fmax.
                        _fmax = ProbeFMax(_smu);
                        detail += "; FMax: " + _fmax.Detail;
                        // If any option is writable the status is Ready, or Partial when some
                        // other option is not. If none is writable it is Unsupported. For example
                        // a writable amd-co alone gives Ready, while a writable clock beside a
                        // non-writable amd-co gives Partial.
                        var status = options.Any(o => o.CanWrite)
                            ? (options.Any(o => !o.CanWrite) ? "CpuTuneSmuPartial" : "CpuTuneSmuReady")
                            : "CpuTuneUnsupported";
                        return Store(status, detail, options);
                    // Reached when the connection is OK and CpuInfo.IsAMD is false. IsIntel reads
                    // the CPUID vendor string directly rather than using CpuVendor.IsIntel.
                    case PawnIOWrapper.ConnectResult.OK:
                        if (!IsIntel())
                            return Store("CpuTuneUnsupported", "Unknown CPU vendor", options);
                        // The signed module is embedded and loaded only once per connection. A
                        // missing resource throws IOException, which the outer catch turns into
                        // CpuTuneProbeFailed.
                        if (_intel is null)
                        {
                            using var stream = PawnIOModuleLoader.Open("LWelvolin.IntelMSR.bin")
                                ?? throw new IOException("IntelMSR.bin missing");
                            using var bytes = new MemoryStream();
                            stream.CopyTo(bytes);
                            if (!_io.LoadModule(bytes.ToArray()))
                                return Store("CpuTuneProbeFailed", "Signed IntelMSR module rejected", options);
                            _intel = new IntelOcMailbox(_io.Execute);
                        }
                        // Domain 0 is treated as the core domain and 2 as the cache domain, the
                        // same mapping Apply and Restore use. An exception in one domain is
                        // recorded in the details and does not stop probing the other.
                        foreach (var domain in new[] { 0, 2 })
                        {
                            var prefix = domain == 0 ? "intel-core" : "intel-cache";
                            try
                            {
                                var read = _intel.Probe(domain);
                                options.Add(new CpuTuningOption(prefix, domain == 0 ? "CpuTuneCore" : "CpuTuneCache",
                                    -150, 0, "mV", read.OffsetMv, read.VoltageSupported && !_denied.Contains(prefix)));
                                // The ratio option comes only from the core domain and only on
                                // non-hybrid CPUs, with range 8 up to the reported maximum ratio.
                                if (domain == 0 && !IsHybrid() && read.RatioSupported)
                                    options.Add(new CpuTuningOption("intel-ratio", "CpuTuneRatio", 8, read.MaximumRatio, "x",
                                        read.Ratio, !_denied.Contains("intel-ratio")));
                                details.Add($"domain {domain}: capabilities=0x{read.Capabilities:X}, ratio={read.Ratio}/{read.MaximumRatio}, offset={read.OffsetMv:F3} mV, voltageSupported={read.VoltageSupported}, ratioSupported={read.RatioSupported}");
                            }
                            catch (Exception ex) { details.Add($"domain {domain}: {ex.Message}"); }
                        }
                        details.Add($"hybrid architecture: {IsHybrid()} (ratio option is offered only when false)");
                        if (_denied.Count > 0)
                            details.Add("Firmware rejected in this session: " + string.Join(", ", _denied));
                        return Store(options.Any(o => o.CanWrite) ? "CpuTuneIntelReady" : "CpuTuneUnsupported", string.Join(Environment.NewLine, details), options);
                    case var result:
                        // AccessDenied maps to the admin-required key. Any other connect result
                        // maps to a probe failure, with the enum name as the detail.
                        return Store(result == PawnIOWrapper.ConnectResult.AccessDenied ? "CpuTuneAdminRequired" : "CpuTuneProbeFailed", result.ToString(), options);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the probe is logged and stored as a failed probe, so callers
                // always receive a CpuTuningProbe.
                Logger.WriteLine("CPU tuning probe: " + ex);
                return Store("CpuTuneProbeFailed", ex.Message, options);
            }
        }
    }

    /// <summary>
    /// Records the probe as the current snapshot and attaches whatever _fmax holds at that moment.
    /// That is null on early failures, because Probe cleared it beforehand.
    /// </summary>
    private CpuTuningProbe Store(string key, string detail, List<CpuTuningOption> options)
        => _probe = new CpuTuningProbe(CpuInfo.Name, key, detail, options, _fmax);

    /// <summary>
    /// Classifies FMax as unsupported, write-only, read failed or read OK. Only the last case
    /// yields a Current value and can capture the machine's baseline.
    /// </summary>
    private CpuFMaxProbe ProbeFMax(RyzenSmuService smu)
    {
        // 解析 FMax 能力；有读命令时读一次当前值，不向 SMU 写值。
        var resolved = RyzenSmuService.ResolveFMax(smu.CpuCodeName);
        if (resolved is null)
            return new CpuFMaxProbe(FMaxCapability.None, null, 0,
                $"not supported on {smu.CpuCodeName} (no FMax mailbox command; read or write); no command sent");
        var fmax = resolved.Value;
        var capability = fmax.Capability;
        // A zero Get command means the codename has no read command. Capability still reflects the
        // write path, so ApplyFMax can write but cannot verify.
        if (fmax.GetCommand == 0)
            return new CpuFMaxProbe(capability, null, 0,
                $"write-only on {smu.CpuCodeName} (Set 0x{fmax.SetCommand:X2}); no read command -> read-back verification unavailable");

        var timer = Stopwatch.StartNew();
        var status = smu.GetBoostLimitFrequency(out var response);
        timer.Stop();
        var raw = response[0];
        // On a failed read the raw response is kept for diagnosis, but Current stays null.
        // FMaxRestorePending and the reset comparison therefore treat the current value as
        // unknown.
        if (status != SmuStatus.OK)
        {
            var failure = $"read failed on {smu.CpuCodeName} (Get 0x{fmax.GetCommand:X2}, arg0=0x{fmax.ReadArgument:X8}): " +
                          $"{DescribeFMaxStatus(status)}, response[0] 0x{raw:X8}, {timer.ElapsedMilliseconds} ms";
            Logger.WriteLine($"[cpu-fmax] {failure}");
            return new CpuFMaxProbe(capability, null, raw, failure);
        }

        // 只取 0xFFFFF 掩码后的频率值。
        var value = (raw & 0xFFFFF);
        var current = (decimal)value;
        // Records the baseline only when none exists yet, so later probes, after the user has
        // changed FMax, never replace the original value.
        CaptureFMaxBaselineIfMissing((int)value, "first successful read");
        var detail = $"read OK on {smu.CpuCodeName} (Get 0x{fmax.GetCommand:X2}, arg0=0x{fmax.ReadArgument:X8}): " +
                     $"response[0] 0x{raw:X8} -> 0xFFFFF mask = {current}; capability {capability}, {timer.ElapsedMilliseconds} ms" +
                     $"; baseline {FMaxBaselineValue?.ToString() ?? "none"} MHz (cpu_fmax_baseline, restored by Reset)";
        Logger.WriteLine($"[cpu-fmax] {detail}");
        return new CpuFMaxProbe(capability, current, raw, detail);
    }

    /// <summary>
    /// Pairs the status name and its numeric value with a short meaning. Statuses outside the five
    /// listed fall back to the generic text.
    /// </summary>
    private static string DescribeFMaxStatus(SmuStatus status)
    {
        var meaning = status switch
        {
            SmuStatus.OK => "OK",
            SmuStatus.CmdRejectedBusy => "rejected: busy (retry later)",
            SmuStatus.CmdRejectedPrereq => "rejected: prerequisite not met",
            SmuStatus.UnknownCmd => "rejected: unknown command (no such mailbox command on this firmware)",
            SmuStatus.Failed => "failed",
            _ => "unrecognized firmware status"
        };
        return $"{status} (0x{(uint)status:X2}, {meaning})";
    }

    // FMax 基线：首次成功读取或首次写入前记录一次，之后绝不覆盖；Reset 还原到这个值。
    internal static int? FMaxBaselineValue => AppConfig.Exists(FMaxBaselineKey) ? AppConfig.Get(FMaxBaselineKey, -1) : null;

    // 机器范围保存的 FMax 值，启动自动应用与唤醒重放时写回。
    internal static int? LoadSavedFMax() => AppConfig.Exists(FMaxSavedKey) ? AppConfig.Get(FMaxSavedKey, -1) : null;

    /// <summary>
    /// Persists and flushes immediately only values inside the FMax range. For example 10001 is
    /// refused with a log line and leaves the saved key unchanged.
    /// </summary>
    internal static bool SaveFMax(int mhz)
    {
        if (mhz < FMaxMinimum || mhz > FMaxMaximum)
        {
            Logger.WriteLine($"[cpu-fmax] save refused: {mhz} MHz is outside {FMaxMinimum}..{FMaxMaximum}");
            return false;
        }
        AppConfig.Set(FMaxSavedKey, mhz);
        AppConfig.Flush();
        Logger.WriteLine($"[cpu-fmax] saved: {mhz} MHz -> {FMaxSavedKey} (machine-scoped)");
        return true;
    }

    /// <summary>
    /// The first caller wins. If the key already exists this returns at once. A value outside the
    /// range is logged but not stored, so a later in-range read can still capture it.
    /// </summary>
    private static void CaptureFMaxBaselineIfMissing(int mhz, string source)
    {
        if (AppConfig.Exists(FMaxBaselineKey)) return;
        if (mhz < FMaxMinimum || mhz > FMaxMaximum)
        {
            Logger.WriteLine($"[cpu-fmax] baseline NOT captured ({source}): {mhz} MHz is outside {FMaxMinimum}..{FMaxMaximum}; Reset will report it as unknown");
            return;
        }
        AppConfig.Set(FMaxBaselineKey, mhz);
        AppConfig.Flush();
        Logger.WriteLine($"[cpu-fmax] baseline captured ({source}): {mhz} MHz -> {FMaxBaselineKey} (machine-scoped); this is the value Reset restores");
    }

    internal bool FMaxWritableCapability => _fmax is not null && IsFMaxWritable(_fmax.Capability);

    /// <summary>
    /// ReadWrite and WriteNoReadback have a write path. None and ReadOnly do not.
    /// </summary>
    private static bool IsFMaxWritable(FMaxCapability capability)
        => capability is FMaxCapability.ReadWrite or FMaxCapability.WriteNoReadback;

    internal bool FMaxAppliedThisSession => _fmaxApplied;

    /// <summary>
    /// True when FMax was written this session, or when the probe's current reading differs from
    /// the recorded baseline. For example, with baseline 5000 and Current 4800 it returns true. It
    /// returns false if either value is unknown.
    /// </summary>
    internal bool FMaxRestorePending
    {
        get
        {
            var fmax = _fmax;
            if (fmax is null || !IsFMaxWritable(fmax.Capability)) return false;
            if (_fmaxApplied) return true;
            var baseline = FMaxBaselineValue;
            return baseline is not null && fmax.Current is { } current && (int)current != baseline.Value;
        }
    }

    /// <summary>
    /// Writes one absolute MHz value to all cores after checks against the last probe's capability,
    /// the value range and the re-resolved command. It captures the baseline first if none exists,
    /// then reads back when a Get command is available.
    /// </summary>
    internal CpuTuningResult ApplyFMax(decimal mhz)
    {
        // 依赖 Detect 留下的能力结果——拿不到就 fail-closed，
        // 绝不当成"没有 FMax 可还原"而静默放行
        lock (SyncRoot)
        {
            if (CpuVendor.IsIntel)
                return new CpuTuningResult(false, false,
                    "Intel CPU tuning is disabled (XTU owns MSR 0x150); no command sent.");

            // Uses the capability from the last probe. After ResetDeviceConnection it is null
            // until the next probe, so writes are refused rather than assumed possible.
            var fmax = _fmax;
            if (fmax is null)
                return new CpuTuningResult(false, false, "FMax: no capability result yet (run Detect first); no command sent.");
            if (fmax.Capability == FMaxCapability.None)
                return new CpuTuningResult(false, false,
                    "FMax: not supported on this CPU (no PBO mailbox command for this codename); no command sent.");
            if (fmax.Capability == FMaxCapability.ReadOnly)
                return new CpuTuningResult(false, false,
                    "FMax: read-only on this CPU (no FMax write command for this codename); no command sent.");
            // Rejects fractional values as well as out-of-range ones. 4800.5 is refused, while 0
            // and 10000 pass this check.
            if (mhz < FMaxMinimum || mhz > FMaxMaximum || mhz != decimal.Truncate(mhz))
                return new CpuTuningResult(false, false,
                    $"FMax value {mhz} is outside the permitted range {FMaxMinimum}..{FMaxMaximum} MHz; no command sent.");
            if (_smu is not { IsInitialized: true })
                return new CpuTuningResult(false, false, "FMax: the SMU service is not initialized; no command sent.");
            // 写入时按当前 SMU 代号重新解析命令；解析不到就拒绝，绝不写入未知命令
            var resolvedFMax = RyzenSmuService.ResolveFMax(_smu.CpuCodeName);
            // Re-resolving at write time guards against the SMU codename having changed since the
            // probe. A zero Set command counts as no write path.
            if (resolvedFMax is null or { SetCommand: 0 })
                return new CpuTuningResult(false, false, $"FMax: no write command for {_smu.CpuCodeName}; no command sent.");

            // 本机首次写 FMax 前补记基线；已有基线绝不覆盖。
            if (!AppConfig.Exists(FMaxBaselineKey) && resolvedFMax.Value.GetCommand != 0)
            {
                // Reads the value just before the first write so the baseline reflects the state
                // before this tool changed anything. The same 20-bit mask applies as in ProbeFMax.
                var preRead = _smu.GetBoostLimitFrequency(out var preResponse);
                if (preRead == SmuStatus.OK)
                    CaptureFMaxBaselineIfMissing((int)preResponse[0] & 0xFFFFF, "pre-write read");
                else
                    Logger.WriteLine("[cpu-fmax] pre-write baseline read failed: " + DescribeFMaxStatus(preRead) + "; no baseline recorded for this machine, Reset will report it as unknown (no value guessed)");
            }

            // The encoded arg is used only in the log and the result text. The SMU call receives
            // the plain MHz value.
            var arg = RyzenSmuService.EncodeFMaxArg((uint)mhz);
            var timer = Stopwatch.StartNew();
            var writeStatus = _smu.SetBoostLimitFrequencyAllCores((uint)mhz);
            Logger.WriteLine($"[cpu-fmax] write {mhz} MHz -> {_smu.CpuCodeName} Set 0x{resolvedFMax.Value.SetCommand:X2} " +
                             $"(mailbox 0x{resolvedFMax.Value.MailboxCommand:X}) arg0=0x{arg:X8}: {DescribeFMaxStatus(writeStatus)}");
            // A rejected write leaves _fmaxApplied unchanged, so FMaxRestorePending still reflects
            // only accepted writes.
            if (writeStatus != SmuStatus.OK)
            {
                timer.Stop();
                return new CpuTuningResult(false, false,
                    $"FMax write rejected by the firmware: {DescribeFMaxStatus(writeStatus)}; " +
                    $"Set 0x{resolvedFMax.Value.SetCommand:X2}, arg0=0x{arg:X8} ({mhz} MHz), {timer.ElapsedMilliseconds} ms");
            }

            // Without a read command the write counts as successful but never as verified, so
            // reset paths that require Verified report the reset as incomplete.
            if (resolvedFMax.Value.GetCommand == 0)
            {
                // 没有读命令的代号：如实报告，绝不把写入当作读回验证通过
                timer.Stop();
                _fmaxApplied = true;
                Logger.WriteLine($"[cpu-fmax] write accepted, read-back unavailable ({_smu.CpuCodeName} has no FMax read command)");
                return new CpuTuningResult(true, false,
                    $"FMax write accepted: {DescribeFMaxStatus(writeStatus)}, arg0=0x{arg:X8} ({mhz} MHz). " +
                    $"Read-back verification is unavailable: {_smu.CpuCodeName} has no FMax read command. " +
                    $"Semantics of this parameter is unconfirmed (absolute MHz vs offset), {timer.ElapsedMilliseconds} ms");
            }

            var readStatus = _smu.GetBoostLimitFrequency(out var response);
            timer.Stop();
            var readback = response[0];
            var encodedReadback = RyzenSmuService.EncodeFMaxArg(readback);
            var readOk = readStatus == SmuStatus.OK;
            // 读回编码后的值必须与写入值一致才算验证通过
            var verified = readOk && encodedReadback == (uint)mhz;
            var detail = $"FMax: wrote {mhz} MHz (Set 0x{resolvedFMax.Value.SetCommand:X2}, arg0=0x{arg:X8}) -> " +
                         $"{DescribeFMaxStatus(writeStatus)}; " +
                         $"read back (Get 0x{resolvedFMax.Value.GetCommand:X2}) -> {DescribeFMaxStatus(readStatus)}, " +
                         $"response[0]=0x{readback:X8} (0xFFFFF mask = {encodedReadback}) " +
                         $"-> {(verified ? "match" : readOk ? "MISMATCH" : "readback unavailable")}, {timer.ElapsedMilliseconds} ms";
            Logger.WriteLine("[cpu-fmax] " + detail);
            _fmaxApplied = true;
            return new CpuTuningResult(true, verified, detail);
        }
    }

    /// <summary>
    /// Writes one value for a single probed option id: the all-core CO, the fixed clock, or an
    /// intel-prefixed voltage or ratio. The value is truncated and clamped to the option's range
    /// first, and the id is tracked in _changed so Restore can undo it.
    /// </summary>
    internal CpuTuningResult Apply(string id, decimal value)
    {
        lock (SyncRoot)
        {
            if (CpuVendor.IsIntel)
                return new CpuTuningResult(false, false,
                    "Intel CPU tuning is disabled (XTU owns MSR 0x150); no command sent.");
            // Looks the option up in the last stored probe, so this fails until Probe has run. The
            // option's CanWrite already includes the session's _denied set on the Intel path.
            var option = _probe?.Options.FirstOrDefault(o => o.Id == id);
            if (option is null)
                return new CpuTuningResult(false, false,
                    "本机没有这一项（未探测到 SMU 能力，或当前代号不支持）。");
            if (!option.CanWrite)
                return new CpuTuningResult(false, false,
                    "本机不支持写入这一项（" + id + "）：该 SKU 被锁或没有可用的写入命令。");
            // 压回边界：到这里 option 一定可写；取整后压进该项的 Minimum..Maximum。
            var original = value;
            // Truncates toward zero, then clamps. For example, with a range of -30..0 a value of
            // -42.7 becomes -42 and then -30, and the note with the original value is logged and
            // appended to an AMD result.
            var clamped = decimal.Truncate(value);
            if (clamped < option.Minimum) clamped = option.Minimum;
            if (clamped > option.Maximum) clamped = option.Maximum;
            var clampNote = clamped == original
                ? string.Empty
                : $"取值 {original} 超出本机可写范围（{option.Minimum} ~ {option.Maximum}）⇒ 已压回 {clamped}";
            if (clampNote.Length != 0) Logger.WriteLine($"[cpu-tune] {id} {clampNote}");
            value = clamped;
            // Remembers whether the id was already tracked, so a failed first write can be
            // untracked without forgetting an earlier successful one.
            var wasContained = _changed.Contains(id);
            try
            {
                // The id is tracked before the write, so a write that throws partway still leaves
                // it eligible for Restore. The exception flag below is the only thing that
                // untracks it.
                _changed.Add(id);
                if (id.StartsWith("intel-", StringComparison.Ordinal))
                {
                    // 没有已打开的 Intel OC 邮箱就直接拒绝
                    if (_intel is null)
                        return new CpuTuningResult(false, false, "Intel OC mailbox is not open; run Detect first.");
                    // The ratio goes to domain 0 with no voltage value. The voltage ids go to
                    // domain 0 (core) or 2 (cache). The returned read-back fills the result, which
                    // is always reported as verified.
                    var read = id == "intel-ratio"
                        ? _intel.Apply(0, null, (int)value)
                        : _intel.Apply(id == "intel-core" ? 0 : 2, value);
                    return new CpuTuningResult(true, true, $"{(id == "intel-ratio" ? $"{read.Ratio}x" : $"{read.OffsetMv:F3} mV")} (domain {read.Id}, readback 0x{read.Value:X8})");
                }
                // Ownership is claimed before the SMU call, so a rejected all-core write still
                // leaves OwnsCurve true until a reset succeeds.
                if (id == "amd-co") OwnsCurve = true;
                // Any non-intel id other than amd-co is sent as a fixed clock. SMU results are
                // never reported as verified, because no read-back happens here.
                var status = id == "amd-co" ? _smu!.SetCoAll((int)value) : _smu!.SetOcClock((int)value);
                return new CpuTuningResult(status == SmuStatus.OK, false, $"SMU: {status} (0x{(uint)status:X2})" + (clampNote.Length == 0 ? string.Empty : " · " + clampNote));
            }
            catch (Exception ex)
            {
                // Exceptions can carry markers in Data. MailboxWriteRejected disables the option
                // for the rest of the session through _denied, and PreviousValueUnchanged undoes
                // the tracking added above when this call was the first to add it.
                if (ex.Data.Contains("MailboxWriteRejected"))
                    _denied.Add(id);
                if (!wasContained && ex.Data.Contains("PreviousValueUnchanged"))
                    _changed.Remove(id);
                Logger.WriteLine("CPU tuning apply: " + ex);
                return new CpuTuningResult(false, false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Undoes every tracked id in turn and collects per-id failures instead of stopping. The second
    /// result flag is true only when every undone id was on the intel path, because AMD ids are
    /// undone without verification.
    /// </summary>
    internal CpuTuningResult Restore()
    {
        lock (SyncRoot)
        {
            // Intel 调节已停用：Intel 机型直接拒绝，不发送任何命令
            if (CpuVendor.IsIntel)
                return new CpuTuningResult(false, false,
                    "Intel CPU tuning is disabled (XTU owns MSR 0x150); no command sent.");
            var failures = new List<string>();
            var written = new HashSet<string>();
            var completeReset = true;
            // Iterates over a copy because successful undos remove ids from _changed during the
            // loop.
            foreach (var id in _changed.ToArray())
            {
                try
                {
                    if (id.StartsWith("intel-", StringComparison.Ordinal))
                    {
                        // 没有已打开的 Intel OC 邮箱就无基线可恢复
                        if (_intel is null)
                            throw new InvalidOperationException("Intel OC mailbox is not open; the captured baseline is unavailable.");
                        var domain = id == "intel-cache" ? "cache" : "core";
                        // Restores each domain at most once. intel-core and intel-ratio both map
                        // to the core domain, so the second of them is only untracked.
                        if (written.Add(domain)) _intel.Restore(domain == "cache" ? 2 : 0);
                        _changed.Remove(id); continue;
                    }
                    completeReset = false;
                    // CO 还原为 0：先逐核写 0，再全核写 0。
                    if (id == "amd-co")
                    {
                        // The per-core zero pass is best effort and its result is ignored. Success
                        // is decided by the all-core zero write that follows.
                        WriteAllCoresZero("restore", out _);
                        var write = _smu!.SetCoAll(0);
                        if (write != SmuStatus.OK)
                        {
                            throw new InvalidOperationException($"{id}: {write}");
                        }
                        OwnsCurve = false;
                    }
                    else
                    {
                        // 退出锁频，交还自动调节
                        var result = _smu!.DisableOc();
                        if (result != SmuStatus.OK) throw new InvalidOperationException($"{id}: {result}");
                    }
                    _changed.Remove(id);
                }
                catch (Exception ex)
                {
                    failures.Add(ex.Message);
                    Logger.WriteLine("CPU tuning restore: " + ex);
                }
            }
            return new CpuTuningResult(failures.Count == 0, completeReset,
                string.Join(Environment.NewLine, failures));
        }
    }

    // CO 合法范围按机型代号取（CpuCoRange）；下限可被本机学到的实际生效下限收窄（cpu_co_min_learned）。
    internal static (int Min, int Max) CoRange()
    {
        // Starts from the static range for the detected codename. A learned floor can only raise
        // the minimum: with a base of -30..30, a learned -25 gives -25..30, while a learned -40 or
        // 35 is ignored.
        var (min, max) = CpuCoRange.ForCode(CpuInfo.DetectedAmdCodeName);
        try
        {
            // 只接受比原下限更高、且不超过上限的学到值
            if (AppConfig.Exists(LearnedMinimumKey))
            {
                var learned = AppConfig.Get(LearnedMinimumKey, min);
                if (learned > min && learned <= max) min = learned;
            }
        }
        catch { }
        return (min, max);
    }

    // 上次关机是否干净的判决（CpuCoAutoApplyGuard）；唤醒重放不查此判决。
    // Abnormal 时启动自动应用跳过写入、关掉开关并通知一次。
    internal static CpuCoShutdownVerdict GuardVerdict => CpuCoAutoApplyGuard.LastVerdict;
    /// <summary>
    /// Set only by the startup path when the guard blocks auto-apply. Resume re-apply never sets or
    /// reads it.
    /// </summary>
    internal static bool SkippedByGuard { get; private set; }

    // 每核保存值键名为 cpu_co_core{n}，最多保存 64 个核。
    internal static string PerCoreValueKey(int coreIndex) => "cpu_co_core" + coreIndex;
    /// <summary>
    /// At least 1 and at most 64. For example 96 physical cores give 64, and a reported count of 0
    /// gives 1.
    /// </summary>
    internal static int PerCoreCapacity => Math.Clamp(CpuInfo.PhysicalCoreCount, 1, MaximumSavedCores);
    internal static bool PerCoreAutoApplyEnabled => AppConfig.Is(PerCoreAutoApplyKey);

    /// <summary>
    /// Returns one entry per requested core, with null for a missing key. For example, with only
    /// cpu_co_core0 = -10 saved, a count of 3 gives [-10, null, null].
    /// </summary>
    internal static IReadOnlyList<int?> LoadSavedPerCore(int coreCount)
    {
        var values = new List<int?>(coreCount);
        for (var i = 0; i < coreCount; i++)
            values.Add(AppConfig.Exists(PerCoreValueKey(i)) ? AppConfig.Get(PerCoreValueKey(i), 0) : (int?)null);
        return values;
    }

    internal static int? LoadSavedAllCore()
        => AppConfig.Exists(PerCoreAllCoreKey) ? AppConfig.Get(PerCoreAllCoreKey, 0) : null;

    /// <summary>
    /// Writes at most 64 entries plus the all-core value and flushes once. Keys for indexes beyond
    /// perCore.Count keep whatever they held before.
    /// </summary>
    internal static void SaveSettings(IReadOnlyList<int> perCore, int allCore)
    {
        for (var i = 0; i < perCore.Count && i < MaximumSavedCores; i++)
            AppConfig.Set(PerCoreValueKey(i), perCore[i]);
        AppConfig.Set(PerCoreAllCoreKey, allCore);
        AppConfig.Flush();
        Logger.WriteLine($"[cpu-co] saved: per-core [{string.Join(", ", perCore)}], all-core {allCore}, auto-apply {(AppConfig.Is(PerCoreAutoApplyKey) ? "ON" : "OFF")}");
    }

    internal static void SetAutoApply(bool enabled)
    {
        AppConfig.Set(PerCoreAutoApplyKey, enabled ? 1 : 0);
        AppConfig.Flush();
        Logger.WriteLine("[cpu-co] auto-apply switch -> " + (enabled ? "ON" : "OFF") + " (cpu_co_auto_apply)");
    }

    // 逐物理核显式写 0（还原/重置用）。前置条件不满足时返回 false 且不下发任何命令；
    // failedCores 收集被固件拒绝的核。
    private bool WriteAllCoresZero(string reason, out List<int> failedCores)
    {
        // The list is created before any check, so callers can read it even when nothing was sent.
        failedCores = new List<int>();
        if (!EnsurePerCoreWrite(out var option, out var messageError))
        {
            Logger.WriteLine($"[cpu-co] per-core zero ({reason}) skipped: {messageError}; no command sent");
            return false;
        }
        // Covers PerCoreCapacity cores rather than a count from the probe, and keeps going after a
        // rejected core so every core gets the zero write.
        var capacity = PerCoreCapacity;
        for (var core = 0; core < capacity; core++)
        {
            var status = _smu!.SetCoPerCore(core, 0);
            Logger.WriteLine($"[cpu-co] per-core zero ({reason}) core{core} = 0 CO -> {status} (0x{(uint)status:X2}) arg0=0x{RyzenSmuService.EncodePerCoreCurveArg(core, 0):X8}");
            if (status != SmuStatus.OK) failedCores.Add(core);
        }
        return true;
    }

    // 每核 CO 写入的前置条件：上次探测有 amd-co、SMU 已初始化、该项可写且支持每核写入。
    private bool EnsurePerCoreWrite(out CpuTuningOption option, out string message)
    {
        // On the first failure option is null. From the second check on, it already holds the
        // amd-co option even when the method returns false.
        option = null!;
        var candidate = _probe?.Options.FirstOrDefault(o => o.Id == "amd-co");
        if (candidate is null)
        {
            message = "the amd-co option is absent from the last probe (no CO route for this codename)";
            return false;
        }
        var smu = _smu;
        option = candidate;
        if (smu is not { IsInitialized: true })
        {
            message = "the SMU service is not initialized";
            return false;
        }
        if (!candidate.CanWrite)
        {
            message = "amd-co is not writable (SKU tier / probe rejection)";
            return false;
        }
        if (!candidate.PerCoreWrite)
        {
            // Separates a codename that has no per-core command from one whose probe did not
            // enable the per-core flag.
            message = RyzenSmuService.SupportsPerCoreCurve(smu.CpuCodeName)
                ? "amd-co per-core write is not enabled for this probe (SKU tier rejected it, or the probe did not pass the per-core flag)"
                : "this codename has no per-core CO write command in the SMU reference";
            return false;
        }
        message = "";
        return true;
    }

    /// <summary>
    /// Sends a read for every core even on codenames without per-core read-back. Callers check
    /// SupportsPerCoreReadback themselves; failed reads become null entries.
    /// </summary>
    private List<int?> ReadPerCore(int coreCount)
    {
        var values = new List<int?>(coreCount);
        for (var i = 0; i < coreCount; i++)
        {
            var status = _smu!.ReadCurveMargin(i, out var response);
                values.Add(status == SmuStatus.OK ? RyzenSmuService.DecodeCurveMargin(response[0]) : null);
        }
        return values;
    }

    /// <summary>
    /// Formats unknown entries as "?", for example [-10, ?, 0].
    /// </summary>
    private static string Describe(List<int?> values) =>
        "[" + string.Join(", ", values.Select(v => v is null ? "?" : v.ToString())) + "]";

    /// <summary>
    /// Writes one margin per core, then uses read-back to decide whether to keep the result or roll
    /// every core back to its pre-write state. The rollback needs a complete pre-write read to
    /// proceed. Both startup auto-apply and resume re-apply go through this method.
    /// </summary>
    internal CpuTuningResult ApplyPerCore(IReadOnlyList<int> margins)
    {
        lock (SyncRoot)
        {
            if (CpuVendor.IsIntel)
                return new CpuTuningResult(false, false,
                    "Intel CPU tuning is disabled (XTU owns MSR 0x150); no command sent.");
            if (!EnsurePerCoreWrite(out var option, out var reason))
                return new CpuTuningResult(false, false, "per-core CO write refused: " + reason);
            // The count may differ from the physical core count. Only 1..64 entries are accepted,
            // and entry i is always sent to core i.
            if (margins.Count == 0 || margins.Count > MaximumSavedCores)
                return new CpuTuningResult(false, false, $"per-core count out of range (1..{MaximumSavedCores}).");

            // 把每核值压进本机可写范围（探测范围与静态 CO 范围取交集），被压回的核数写进日志。
            var min = Math.Max((int)option.Minimum, MinimumPerCoreMargin);
            var max = Math.Min((int)option.Maximum, MaximumPerCoreMargin);
            var clamped = new List<int>(margins.Count);
            var clampedCount = 0;
            foreach (var value in margins)
            {
                var v = Math.Clamp(value, min, max);
                if (v != value) clampedCount++;
                clamped.Add(v);
            }
            if (clampedCount != 0)
                Logger.WriteLine($"[cpu-co] {clampedCount} 个核超出可写范围 ⇒ 已压回（{min} ~ {max}）");
            margins = clamped;
            var smu = _smu!;
            var supportsReadback = RyzenSmuService.SupportsPerCoreReadback(smu.CpuCodeName);
            var count = margins.Count;
            // 先读回写入前的状态，供回滚用
            var before = ReadPerCore(count);
            // A single unreadable core makes the baseline incomplete. That blocks rollback, floor
            // learning and a matching result.
            var baselineComplete = before.All(v => v is not null);
            var timer = Stopwatch.StartNew();
            var accepted = new List<int>();
            var rejected = new List<int>();
            for (var i = 0; i < count; i++)
            {
                var status = smu.SetCoPerCore(i, margins[i]);
                Logger.WriteLine($"[cpu-co] per-core write core{i} = {margins[i]} CO -> {status} (0x{(uint)status:X2}) arg0=0x{RyzenSmuService.EncodePerCoreCurveArg(i, margins[i]):X8}");
                // A non-OK status gets exactly one immediate retry on the same core. The retry's
                // status then decides whether the core is accepted or rejected.
                if (status != SmuStatus.OK)
                {
                    // SMU 偶发返回非 OK 时，对同一核立即重写一次
                    var retry = smu.SetCoPerCore(i, margins[i]);
                    Logger.WriteLine($"[cpu-co] per-core write core{i} retry (once) -> {retry} (0x{(uint)retry:X2})");
                    status = retry;
                }
                if (status == SmuStatus.OK)
                {
                    accepted.Add(i);
                }
                else
                {
                    rejected.Add(i);
                }
            }
            timer.Stop();
            // Tracked even when every core was rejected, so Restore and ResetAll still send the
            // zero writes.
            _changed.Add("amd-co");
            // 只要固件接受过任一核，就标记 CO 由本工具持有，以便还原。
            if (accepted.Count > 0)
                OwnsCurve = true;

            // 写入后读回核实
            var after = ReadPerCore(count);
            var readable = supportsReadback && after.All(v => v is not null);
            // Floor learning needs complete read-back before and after and no rejected cores, so
            // that a read-back above the request can be attributed to SMU clamping.
            if (readable && baselineComplete && rejected.Count == 0)
            {
                // 读回高于请求值时记下 SMU 实际生效的下限，后续 CoRange 据此收窄
                if (CpuCoRange.DetectClampedMinimum(margins, after.Select(v => v!.Value).ToList(), MinimumPerCoreMargin) is { } learned)
                {
                    AppConfig.Set(LearnedMinimumKey, learned);
                    AppConfig.Flush();
                    Logger.WriteLine("[cpu-co] learned effective floor: " + learned + " (requested lower than accepted; SMU clamped it)");
                }
            }
            var matchesRequested = false;
            string readbackState;
            // Without per-core read-back or a complete baseline, matchesRequested stays false. The
            // result then never reports success, and the rollback branch below is entered.
            if (supportsReadback && baselineComplete)
            {
                matchesRequested = after.All(v => v is not null);
                if (matchesRequested)
                {
                    for (var i = 0; i < count; i++)
                    {
                        if (after[i]!.Value != margins[i]) { matchesRequested = false; break; }
                    }
                }
                readbackState = matchesRequested
                    ? "readback matches the requested values on every core"
                    : "readback does not match the requested values";
            }
            else
                readbackState = "read-back verification unavailable on " + smu.CpuCodeName + " (no per-core read command), so the write cannot be confirmed";
            // 若写入未能通过读回证明，逐核恢复到写前状态；写前状态不完整时不回滚。
            var rolledBack = false;
            var rollbackVerified = false;
            var rollbackSkipped = false;
            // Rollback runs when the read-back mismatched, when verification was unavailable, or
            // when any core was rejected. The first two cases are detected from the state text
            // chosen above.
            if ((readbackState.StartsWith("readback does not match", StringComparison.Ordinal) ||
                 readbackState.StartsWith("read-back verification unavailable", StringComparison.Ordinal) ||
                 rejected.Count > 0))
            {
                if (!baselineComplete)
                {
                    rollbackSkipped = true;
                    Logger.WriteLine("[cpu-co] rollback skipped: the pre-write baseline could not be read on every core (baseline " + Describe(before) + "); no value guessed");
                }
                else
                {
                    rolledBack = true;
                    // Starts confirmed and drops to false on any failed write (after its one
                    // retry) or any read-back that differs from the baseline.
                    rollbackVerified = true;
                    for (var i = 0; i < count; i++)
                    {
                        int value = before[i]!.Value;
                        var status = smu.SetCoPerCore(i, value);
                        if (status != SmuStatus.OK)
                        {
                            var retry = smu.SetCoPerCore(i, value);
                            Logger.WriteLine($"[cpu-co] rollback core{i} -> {value} CO retry (once) -> {retry} (0x{(uint)retry:X2})");
                            status = retry;
                        }
                        Logger.WriteLine($"[cpu-co] rollback core{i} -> {value} CO (pre-write baseline): {status} (0x{(uint)status:X2})");
                        if (status != SmuStatus.OK) rollbackVerified = false;
                    }
                    if (supportsReadback)
                    {
                        var rolledBackState = ReadPerCore(count);
                        for (var i = 0; i < count; i++)
                        {
                            // Compares the nullable values directly, so a core that reads back
                            // null or a different margin fails the confirmation.
                            if (rolledBackState[i] is null || rolledBackState[i] != before[i]) { rollbackVerified = false; break; }
                        }
                        Logger.WriteLine($"[cpu-co] rollback readback {Describe(rolledBackState)} (baseline {Describe(before)})");
                    }
                }
            }
            var summary = new[]
            {
                $"per-core CO: requested {Describe([.. margins.Select(v => v)])}, " +
                $"pre-write baseline {Describe(before)}, readback {Describe(after)}, " +
                $"SMU accepted {accepted.Count}/{count}",
                rejected.Count == 0 ? "" : ", rejected cores [" + string.Join(", ", rejected) + "]",
                "; ",
                readbackState,
                rollbackSkipped ? "; NOT rolled back: the pre-write baseline is incomplete (no value guessed) - the CPU may keep a partial change" :
                    rolledBack ? "; rolled back every core to the pre-write baseline: " + (rollbackVerified ? "confirmed" : "NOT confirmed (a write or a readback failed)") : "",
                $", {timer.ElapsedMilliseconds} ms"
            };
            var detail = string.Concat(summary);
            Logger.WriteLine("[cpu-co] " + detail);
            // After a rejection or a rollback, amd-co is listed as rejected for the session. On
            // the AMD path this shows only in the probe detail and does not disable the option.
            if (rejected.Count > 0 || rolledBack) _denied.Add("amd-co");
            // Success needs every core accepted and the read-back to match. Verified is the match
            // alone, which is false on codenames without per-core read-back.
            return new CpuTuningResult(rejected.Count == 0 && matchesRequested, matchesRequested, detail);
        }
    }

    /// <summary>
    /// Zeroes every core one at a time, then sends an all-core zero as a fallback. Only when both
    /// are accepted does it clear ownership, untrack amd-co and zero the saved values.
    /// </summary>
    internal CpuTuningResult ResetAllCores()
    {
        lock (SyncRoot)
        {
            if (!EnsurePerCoreWrite(out _, out var writeReason))
                return new CpuTuningResult(false, false, "reset refused: " + writeReason);
            var timer = Stopwatch.StartNew();
            // The pre-reset read is taken only for the detail text. Nothing is rolled back from
            // it.
            var pre = ReadPerCore(PerCoreCapacity);
            WriteAllCoresZero("reset", out var rejected);
            var all = _smu!.SetCoAll(0);
            Logger.WriteLine($"[cpu-co] reset all-core fallback SetCoAll(0) -> {all} (0x{(uint)all:X2})");
            var post = ReadPerCore(PerCoreCapacity);
            var capacity = PerCoreCapacity;
            var supportsReadback = RyzenSmuService.SupportsPerCoreReadback(_smu!.CpuCodeName);
            // A null read-back fails the equality test, so an unreadable core prevents
            // verification even on codenames that declare read-back.
            var verified = supportsReadback && post.TrueForAll(v => v == 0);
            var success = rejected.Count == 0 && all == SmuStatus.OK;
            if (success)
            {
                OwnsCurve = false;
                _changed.Remove("amd-co");
            }
            // 重置成功 ⇒ 清持久化的每核/全核保存值，
            // 使下次启动不会静默复挂用户刚撤回的值
            if (success)
            {
                // The saved values are set to 0 rather than removed. Later auto-apply and resume
                // passes still find saved values and write zeros instead of skipping.
                for (var i = 0; i < capacity; i++)
                    AppConfig.Set(PerCoreValueKey(i), 0);
                AppConfig.Set(PerCoreAllCoreKey, 0);
                AppConfig.Flush();
            }
            timer.Stop();
            var rejectedNote = rejected.Count == 0 ? "" : ", rejected cores [" + string.Join(", ", rejected) + "]";
            var detail = string.Concat($"reset: per-core 0 written ({capacity - rejected.Count}/{capacity} accepted{rejectedNote}), " +
                                       $"all-core SetCoAll(0) -> {all}, pre-write baseline {Describe(pre)}, readback {Describe(post)}",
                                       supportsReadback ? "" : " (no per-core read command -> cannot verify)",
                                       success ? ", saved per-core values cleared" : ", saved per-core values KEPT (reset did not complete)",
                                       $", {timer.ElapsedMilliseconds} ms");
            Logger.WriteLine("[cpu-co] " + detail);
            return new CpuTuningResult(success, verified, detail);
        }
    }

    /// <summary>
    /// Resets CO, the fixed clock, intel domains and FMax in that order, combining each outcome
    /// into one success flag and one completeness flag. It runs regardless of whether anything was
    /// tracked.
    /// </summary>
    internal CpuTuningResult ResetAll()
    {
        lock (SyncRoot)
        {
            // 整个重置计时，耗时写入日志
            var timer = Stopwatch.StartNew();
            var details = new List<string>();
            var success = true;
            var completeReset = true;
            if (EnsurePerCoreWrite(out _, out var perCoreReason))
            {
                // Re-enters the lock through ResetAllCores, which repeats the per-core
                // precondition check itself.
                var perCore = ResetAllCores();
                success = perCore.Success;
                completeReset = perCore.Verified;
                details.Add(perCore.Detail);
            }
            else
            {
                completeReset = false;
                // Without the per-core path, an all-core zero is sent only if this session wrote
                // CO. Completeness stays false either way, because nothing is read back.
                if (_changed.Contains("amd-co") && _smu is not null)
                {
                    var result = _smu.SetCoAll(0);
                    Logger.WriteLine($"[cpu-co] reset all-core SetCoAll(0) -> {result} (0x{(uint)result:X2})" +
                                     $" (per-core write path unavailable: {perCoreReason})");
                    completeReset = false;
                    if (result == SmuStatus.OK) { OwnsCurve = false; _changed.Remove("amd-co"); }
                    else success = false;
                    details.Add($"all-core SetCoAll(0) -> {result} (per-core write unavailable: {perCoreReason})");
                }
                else
                {
                    completeReset = false;
                    details.Add("CO untouched in this window: no CO command sent" +
                                $" (per-core write unavailable: {perCoreReason})");
                }
            }
            // Sent only when the fixed clock was written in this session. A failed exit keeps the
            // id tracked and marks the reset unsuccessful.
            if (_changed.Contains("amd-clock") && _smu is not null)
            {
                var result = _smu.DisableOc();
                Logger.WriteLine($"[cpu-co] reset DisableOc() -> {result} (0x{(uint)result:X2})");
                if (result == SmuStatus.OK) _changed.Remove("amd-clock"); else success = false;
                details.Add($"fixed/limited clock exited (DisableOc -> {result})");
            }
            // A copy is taken before the loop because restored ids are removed from _changed
            // inside it.
            var intelIds = _changed.Where(id => id.StartsWith("intel-", StringComparison.Ordinal)).ToArray();
            if (intelIds.Length != 0)
            {
                if (_intel is null)
                {
                    success = false;
                    completeReset = false;
                    details.Add("Intel tuning reset failed: the OC mailbox is not open, so the captured baseline is unavailable (no command sent)");
                }
                else
                {
                    var restored = new HashSet<string>();
                    foreach (var id in intelIds)
                    {
                        var domain = id == "intel-cache" ? "cache" : "core";
                        try
                        {
                            // Each domain is restored once. An id whose domain was already
                            // restored earlier in the loop is just untracked and reported.
                            if (restored.Add(domain))
                            {
                                _intel.Restore(domain == "cache" ? 2 : 0);
                                Logger.WriteLine($"[cpu-intel] reset: domain {(domain == "cache" ? 2 : 0)} ({domain}) restored to the captured baseline (read-back verified)");
                            }
                            _changed.Remove(id);
                            details.Add($"Intel {id} -> restored to the captured baseline (domain {domain}, read-back verified)");
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            completeReset = false;
                            details.Add("Intel " + id + " restore failed: " + ex.Message);
                            Logger.WriteLine($"[cpu-intel] reset failed for {id}: {ex}");
                        }
                    }
                }
            }
            // FMax is reset against the stored baseline, never against a default. For example,
            // with baseline 4900 and Current 4900 no command is sent, while with Current 5100
            // ApplyFMax(4900) runs.
            var fmax = _fmax;
            if (fmax is not null && IsFMaxWritable(fmax.Capability))
            {
                var baseline = FMaxBaselineValue;
                if (baseline is null)
                {
                    // 没有基线就不写任何值，不猜默认
                    completeReset = false;
                    details.Add("FMax left unchanged: no baseline recorded (cpu_fmax_baseline is absent); " +
                                "no value guessed and no command sent (the FMax row shows the baseline as unknown)");
                }
                else if (fmax.Current is { } current && (int)current == baseline.Value)
                {
                    _fmaxApplied = false;
                    details.Add($"FMax already at the recorded baseline {baseline.Value} MHz; no command sent");
                }
                else
                {
                    // Re-enters the lock through ApplyFMax. Completeness here requires the write
                    // to be verified, so write-only codenames never give a complete reset.
                    var fromBaseline = ApplyFMax(baseline.Value);
                    success = success && fromBaseline.Success;
                    completeReset = completeReset && fromBaseline.Verified;
                    if (fromBaseline.Success) _fmaxApplied = false;
                    details.Add($"FMax restored to the recorded baseline {baseline.Value} MHz -> " +
                                $"success={fromBaseline.Success} verified={fromBaseline.Verified}: {fromBaseline.Detail}");
                }
            }
            else
            {
                // Also reached when _fmax is null, as before any probe or after
                // ResetDeviceConnection.
                details.Add("FMax untouched: this codename has no FMax write path (read-only or unsupported)");
            }
            timer.Stop();
            var detail = "reset: " + string.Join("; ", details) + $", {timer.ElapsedMilliseconds} ms";
            Logger.WriteLine("[cpu-co] " + detail);
            return new CpuTuningResult(success, completeReset, detail);
        }
    }

    // 唤醒后重放已保存的每核 CO 与 FMax；cpu_co_auto_apply 关闭时不下发。
    // 与启动自动应用共用同一条 SMU 写入路径；结果只写日志，不弹窗。
    internal static CpuTuningResult ReapplyAfterResume() => Instance.ReapplySavedAfterResume();

    // 唤醒重放前重建 PawnIO 句柄与 SMU 会话。
    internal void ResetDeviceConnection()
    {
        lock (SyncRoot)
        {
            try
            {
                // Disposal errors are swallowed so the replacement objects are always installed.
                _smu?.Dispose();
            }
            catch
            {
            }
            _smu = null;
            try
            {
                _io.Dispose();
            }
            catch
            {
            }
            // The new wrapper is not connected. The next Probe connects it and rebuilds the SMU
            // service, mailbox and FMax state, while _probe, _changed and _denied are kept.
            _io = new PawnIOWrapper();
            _intel = null;
            _fmax = null;
            Logger.WriteLine("[cpu-co] 驱动连接已重置（唤醒重放前重建 PawnIO 句柄与 SMU 会话）");
        }
    }

    /// <summary>
    /// Runs the single-pass re-apply up to twice. For example, if pass 1 sends writes and fails, it
    /// logs, sleeps 15 s on the calling thread outside the lock, and returns the result of pass 2
    /// whatever it is.
    /// </summary>
    private CpuTuningResult ReapplySavedAfterResume()
    {
        var result = new CpuTuningResult(false, false,
            "resume re-apply did not run.");
        for (var attempt = 1; attempt <= ResumeReapplyAttempts; attempt++)
        {
            result = ReapplySavedAfterResumeOnce(out var attempted);
            // 成功、本轮没有下发任何写入、或已是最后一次尝试，都直接返回；否则等待后重连再试
            if (result.Success || !attempted || attempt >= ResumeReapplyAttempts) return result;
            Logger.WriteError($"[cpu-co] 唤醒重放第 {attempt} 次未成功，{ResumeReapplyRetryDelayMs} ms 后重连再试：{result.Detail}");
            Thread.Sleep(ResumeReapplyRetryDelayMs);
        }
        return result;
    }

    /// <summary>
    /// Rebuilds the connection and probes again before writing, because the SMU state read before
    /// sleep may no longer hold. The out flag tells the retry loop whether any write actually
    /// reached the SMU.
    /// </summary>
    private CpuTuningResult ReapplySavedAfterResumeOnce(out bool attempted)
    {
        attempted = false;
        lock (SyncRoot)
        {
            // Checked before touching the driver, so with the switch off resume sends nothing.
            // Unlike startup, no shutdown guard is consulted here.
            if (!AppConfig.Is(PerCoreAutoApplyKey))
            {
                Logger.WriteLine("[cpu-co] 唤醒重放：cpu_co_auto_apply=关 ⇒ 不下发（尊重用户关闭）");
                return new CpuTuningResult(false, false, "resume re-apply is off (cpu_co_auto_apply).");
            }
            if (CpuVendor.IsIntel)
            {
                Logger.WriteLine("[cpu-co] 唤醒重放：Intel 机型无对应项 ⇒ 跳过");
                return new CpuTuningResult(false, false, "Intel CPU: resume re-apply not applicable.");
            }
            var timer = Stopwatch.StartNew();
            try
            {
                ResetDeviceConnection();
                Probe();
                var capacity = PerCoreCapacity;
                var saved = LoadSavedPerCore(capacity);
                var margins = new List<int>(capacity);
                var hasSaved = false;
                // Missing entries become 0, and any single saved entry counts as saved. For
                // example [-10, null, -5] is written as [-10, 0, -5].
                foreach (var value in saved)
                {
                    margins.Add(value ?? 0);
                    hasSaved |= value is not null;
                }
                var detail = "";
                var written = false;       // 本轮唤醒重放是否向 SMU 下发过写入命令
                var success = true;
                var verified = true;

                // 每核 CO 重放
                if (!hasSaved)
                {
                    Logger.WriteLine("[cpu-co] 唤醒重放：没有保存过每核值 ⇒ 不下发");
                }
                else if (!EnsurePerCoreWrite(out _, out var reason))
                {
                    Logger.WriteLine("[cpu-co] 唤醒重放跳过每核 CO：" + reason);
                    detail = "per-core CO skipped: " + reason;
                }
                else
                {
                    Logger.WriteLine("[cpu-co] 唤醒重放：写回每核 CO [" + string.Join(", ", margins) + "]");
                    var result = ApplyPerCore(margins);
                    Logger.WriteLine($"[cpu-co] 唤醒重放：每核 CO -> success={result.Success} verified={result.Verified} detail={result.Detail}");
                    written = true;        // 每核 CO 已下发（无论是否验证到位）
                    success &= result.Success;
                    verified &= result.Verified;
                    detail = result.Detail;
                }

                // 每机保存的 FMax。写入代号的未验证结果保持显式，不会被读回成功掩盖。
                var savedFMax = LoadSavedFMax();
                if (savedFMax is not null)
                {
                    // Passes false for simulate and a resume label for the log. The FMax result
                    // counts toward success only when a write was actually sent.
                    var fmaxResult = AutoApplyFMax(savedFMax.Value, false, timer, out var fmaxDetail, out var fmaxAttempted, "唤醒重放");
                    written |= fmaxAttempted;
                    if (fmaxAttempted)
                    {
                        success &= fmaxResult.Success;
                        verified &= fmaxResult.Verified;
                    }
                    // Joins the CO and FMax details with " || ", and marks an FMax step that sent
                    // nothing.
                    detail = (detail.Length == 0 ? "" : detail + " || ") + fmaxDetail + (fmaxAttempted ? "" : " (未下发)");
                }

                timer.Stop();
                attempted = written;
                // 只有 SMU 确实收到写入命令才算唤醒重放成功。
                if (!written)
                {
                    success = false;
                    verified = false;
                }
                Logger.WriteLine($"[cpu-co] 唤醒重放完成：success={success} verified={verified} written={written} elapsed={timer.ElapsedMilliseconds} ms detail={detail}");
                return new CpuTuningResult(success, verified, detail.Length == 0 ? "resume re-apply: nothing to write." : detail);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("[cpu-co] 唤醒重放失败：" + ex.Message);
                return new CpuTuningResult(false, false, "resume re-apply failed: " + ex.Message);
            }
        }
    }

    // 启动自动应用：登录后把已保存的每核 CO 与 FMax 写回 SMU，每个进程只运行一次；
    // 写入前先探测能力，simulate 时只做能力检查、不下发写入命令。
    internal static string LastAutoApplyDetail { get; private set; } = "";

    /// <summary>
    /// The flag is claimed before any work, so a simulated run or a failed run still blocks later
    /// calls in the same process.
    /// </summary>
    internal static CpuTuningResult ApplySavedOnStartup(bool simulate = false)
    {
        if (Interlocked.CompareExchange(ref _autoApplyRan, 1, 0) != 0)
            return new CpuTuningResult(false, false, "auto-apply already ran in this process.");
        return Instance.AutoApplySaved(simulate);
    }

    /// <summary>
    /// Order of gates: shutdown guard, then the switch, then vendor. Only after all three pass does
    /// it probe and write the saved CO and FMax values.
    /// </summary>
    private CpuTuningResult AutoApplySaved(bool simulate)
    {
        lock (SyncRoot)
        {
            // 上次关机不干净（Abnormal）且开关打开时：本次不写 CO 与 FMax，
            // 关掉自动应用开关以免反复重启，并通知一次。
            var verdict = CpuCoAutoApplyGuard.EvaluateForThisBoot();
            var switchWasOn = AppConfig.Is(PerCoreAutoApplyKey);
            Logger.WriteLine($"[cpu-co] startup auto-apply: shutdown guard = {CpuCoAutoApplyGuard.Name(verdict)} ({CpuCoAutoApplyGuard.Describe(verdict)})");
            // After an unclean shutdown with the switch on, nothing is written this boot. The
            // switch is turned off and flushed, and a single notice is shown. With the switch
            // already off, it only logs.
            if (verdict == CpuCoShutdownVerdict.Abnormal)
            {
                if (!switchWasOn)
                {
                    LastAutoApplyDetail = "auto-apply is off (unclean last shutdown noted, nothing would have been written anyway)";
                    Logger.WriteLine("[cpu-co] startup auto-apply: OFF (cpu_co_auto_apply); nothing written (unclean shutdown noted, no action needed)");
                    return new CpuTuningResult(false, false, "auto-apply is off.");
                }
                SkippedByGuard = true;
                AppConfig.Set(PerCoreAutoApplyKey, 0);
                AppConfig.Flush();
                LastAutoApplyDetail = "auto-apply skipped by the shutdown guard and the switch was disabled: the clean-exit marker was missing (last shutdown was not clean)";
                Logger.WriteError("[cpu-co] startup auto-apply SKIPPED: previous shutdown was not clean (crash / power loss / forced kill); the saved per-core CO values and the saved FMax were NOT written this boot, so a possibly unstable setting is not re-applied; cpu_co_auto_apply was turned OFF to prevent a reboot loop.");
                NotifyGuardSkip();
                return new CpuTuningResult(false, false, "auto-apply skipped: previous shutdown was not clean (no write command sent).");
            }
            // Clean / Unverifiable 按正常路径继续
            if (!switchWasOn)
            {
                LastAutoApplyDetail = "auto-apply is off (cpu_co_auto_apply)";
                Logger.WriteLine("[cpu-co] startup auto-apply: OFF (cpu_co_auto_apply); nothing written");
                return new CpuTuningResult(false, false, "auto-apply is off.");
            }
            // Checked after the guard and the switch, and before Probe, so the driver module is
            // never loaded for auto-apply on these machines.
            if (CpuVendor.IsIntel)
            {
                LastAutoApplyDetail = "Intel CPU: per-core CO/FMax auto-apply is AMD-only; skipped before opening PawnIO/IntelMSR.";
                Logger.WriteLine("[cpu-co] startup auto-apply: Intel CPU ⇒ 跳过（不加载 PawnIO IntelMSR，避免与 Intel XTU 冲突）");
                return new CpuTuningResult(false, false, "Intel CPU: auto-apply not applicable; PawnIO/IntelMSR not opened.");
            }

            var timer = Stopwatch.StartNew();
            Logger.WriteLine("[cpu-co] startup auto-apply: ON" + (simulate ? " (SIMULATE, --yes not given)" : "") + "; checking capability before touching the SMU");
            Logger.WriteLine("[cpu-co] startup auto-apply: clean startup, proceeding with the normal capability check");
            var capacity = PerCoreCapacity;
            var savedFMax = LoadSavedFMax();
            try
            {
                // Probe fills _probe and _fmax, which both AutoApplyPerCoreCo and AutoApplyFMax
                // require.
                Probe();
                var perCore = AutoApplyPerCoreCo(simulate, capacity, timer, out var summary, out var coAttempted);
                if (savedFMax is null)
                {
                    LastAutoApplyDetail = summary;
                    Logger.WriteLine($"[cpu-co] startup auto-apply finished: success={perCore.Success} verified={perCore.Verified} elapsed={timer.ElapsedMilliseconds} ms detail={perCore.Detail}");
                    return perCore;
                }
                var fmaxResult = AutoApplyFMax(savedFMax.Value, simulate, timer, out var fmaxSummary, out var fmaxAttempted);
                timer.Stop();
                var attempted = coAttempted || fmaxAttempted;
                // Only the steps that sent writes count, and at least one must have. For example,
                // a successful CO write with FMax already at the saved value gives success =
                // perCore.Success, while a simulated run gives false.
                var success = attempted && (!coAttempted || perCore.Success) && (!fmaxAttempted || fmaxResult.Success);
                var verified = attempted && (!coAttempted || perCore.Verified) && (!fmaxAttempted || fmaxResult.Verified);
                LastAutoApplyDetail = summary + "; " + fmaxSummary;
                var detail = perCore.Detail + " || " + fmaxResult.Detail;
                Logger.WriteLine($"[cpu-co] startup auto-apply finished: success={success} verified={verified} elapsed={timer.ElapsedMilliseconds} ms detail={detail}");
                return new CpuTuningResult(success, verified, detail);
            }
            catch (Exception ex)
            {
                timer.Stop();
                LastAutoApplyDetail = "auto-apply failed: " + ex.Message;
                Logger.WriteLine($"[cpu-co] startup auto-apply failed after {timer.ElapsedMilliseconds} ms: {ex}");
                return new CpuTuningResult(false, false, ex.Message);
            }
        }
    }

    /// <summary>
    /// Applies saved per-core margins after the precondition check. Simulation returns before any
    /// write, and coAttempted is set only when ApplyPerCore is actually called.
    /// </summary>
    private CpuTuningResult AutoApplyPerCoreCo(bool simulate, int coreCount,
        Stopwatch stopwatch, out string summary, out bool coAttempted)
    {
        coAttempted = false;
        if (!EnsurePerCoreWrite(out _, out var reason))
        {
            summary = "auto-apply skipped: " + reason;
            Logger.WriteLine($"[cpu-co] startup auto-apply skipped: {reason}; no write command sent ({stopwatch.ElapsedMilliseconds} ms)");
            return new CpuTuningResult(false, false, "auto-apply skipped: " + reason);
        }

        var saved = LoadSavedPerCore(coreCount);
        var margins = new List<int>(coreCount);
        foreach (var value in saved)
            margins.Add(value ?? 0);
        // Skips only when every core's key is absent. Any present key causes the missing ones to
        // be written as 0.
        if (saved.All(v => v is null))
        {
            summary = "auto-apply skipped: no saved per-core values";
            Logger.WriteLine($"[cpu-co] startup auto-apply skipped: no saved per-core values (cpu_co_core0.." + (coreCount - 1) + " are absent); nothing written");
            return new CpuTuningResult(false, false, "auto-apply skipped: no saved per-core values.");
        }
        if (simulate)
        {
            summary = "simulate: capability OK; would write per-core CO [" + string.Join(", ", margins) + "]; nothing written";
            Logger.WriteLine($"[cpu-co] auto-apply SIMULATE: capability OK; would write per-core CO [{string.Join(", ", margins)}]; nothing written ({stopwatch.ElapsedMilliseconds} ms)");
            return new CpuTuningResult(false, false, summary);
        }

        Logger.WriteLine("[cpu-co] startup auto-apply writing per-core CO (missing entries treated as 0): [" + string.Join(", ", margins) + "]");
        coAttempted = true;
        var result = ApplyPerCore(margins);
        summary = $"applied per-core CO [{string.Join(", ", margins)}]: success={result.Success} verified={result.Verified}";
        Logger.WriteLine($"[cpu-co] startup auto-apply: per-core CO -> success={result.Success} verified={result.Verified} detail={result.Detail}");
        return result;
    }

    /// <summary>
    /// Writes the saved FMax only when the last probe gave a writable capability and the current
    /// reading differs from the saved value. Simulation stops before the write.
    /// </summary>
    private CpuTuningResult AutoApplyFMax(int savedFMax, bool simulate, Stopwatch stopwatch,
        out string summary, out bool fmaxAttempted, string phase = "startup auto-apply")
    {
        fmaxAttempted = false;
        var fmax = _fmax;
        if (fmax is null)
        {
            summary = "FMax skipped: no FMax capability result (probe did not reach the SMU)";
            Logger.WriteLine($"[cpu-fmax] {phase} skipped: no FMax capability result; no command sent");
            return new CpuTuningResult(false, false, "FMax auto-apply skipped: no capability result.");
        }
        if (!IsFMaxWritable(fmax.Capability))
        {
            summary = $"FMax skipped: capability {fmax.Capability} has no write path (read-only or unsupported)";
            Logger.WriteLine($"[cpu-fmax] {phase} skipped: capability {fmax.Capability} on this codename; no write command sent");
            return new CpuTuningResult(false, false, $"FMax auto-apply skipped: capability {fmax.Capability}.");
        }
        // Compares against the probe's read, not the baseline. A match sends nothing and leaves
        // fmaxAttempted false, so this step does not count against success.
        if (fmax.Current is { } current && (int)current == savedFMax)
        {
            // 硬件已是保存值，不下发命令
            Logger.WriteLine($"[cpu-fmax] {phase}: saved FMax {savedFMax} MHz already matches the read-back; no command sent");
            summary = $"FMax already at the saved value {savedFMax} MHz; no command sent";
            return new CpuTuningResult(false, false, summary);
        }

        if (simulate)
        {
            // 模拟：只报告能力结论，不发送写入命令
            summary = $"simulate: FMax capability {fmax.Capability} OK; would write FMax {savedFMax} MHz; nothing written";
            Logger.WriteLine($"[cpu-fmax] auto-apply SIMULATE: capability {fmax.Capability} OK; would write FMax {savedFMax} MHz; nothing written ({stopwatch.ElapsedMilliseconds} ms)");
            return new CpuTuningResult(false, false, summary);
        }

        Logger.WriteLine($"[cpu-fmax] {phase} writing FMax {savedFMax} MHz (saved value, cpu_fmax_saved)");
        fmaxAttempted = true;
        var result = ApplyFMax(savedFMax);
        summary = $"applied FMax {savedFMax} MHz: success={result.Success} verified={result.Verified}";
        Logger.WriteLine($"[cpu-fmax] {phase}: FMax -> success={result.Success} verified={result.Verified} detail={result.Detail}");
        return result;
    }

    // 通知文案取自资源字符串
    private static void NotifyGuardSkip()
    {
        // A failing notice is only logged, so the guard path still returns its result.
        try
        {
            ToastForm.ShowNotice(Properties.Strings.CpuTuneGuardSkipToast);
        }
        catch (Exception ex) { Logger.WriteLine("[cpu-co] shutdown-guard notice failed: " + ex.Message); }
    }

    // CPUID leaf 0 的厂商串按 EBX、EDX、ECX 的顺序拼成 12 字节，与 "GenuineIntel" 比较。
    internal static unsafe bool IsIntel()
    {
        if (!X86Base.IsSupported) return false;
        // CpuId returns the registers in eax, ebx, ecx, edx order. Leaf 0 puts the 12-byte vendor
        // string in EBX, EDX, ECX.
        var (_, ebx, ecx, edx) = X86Base.CpuId(0, 0);
        Span<byte> vendor = stackalloc byte[12];
        {
            // Each register is written in machine byte order, which is little-endian on x86, so
            // the bytes land in the order the vendor string is spelled.
            MemoryMarshal.Write(vendor[..4], ebx);
            MemoryMarshal.Write(vendor.Slice(4, 4), edx);
            MemoryMarshal.Write(vendor.Slice(8, 4), ecx);
        }
        return "GenuineIntel"u8.SequenceEqual(vendor);
    }

    // 混合架构探测：CPUID.7.0.EDX[15] = Hybrid。混合架构上不提供倍频项。
    internal static bool IsHybrid()
    {
        if (!X86Base.IsSupported) return false;
        var (_, _, _, edx) = X86Base.CpuId(7, 0);
        // Tests bit 15 of EDX, the mask 0x8000.
        return (edx & (1 << 15)) != 0;
    }

    /// <summary>
    /// Releases the mailbox and the SMU service before the PawnIO wrapper they were opened through,
    /// all under the shared lock so no operation is running meanwhile.
    /// </summary>
    public void Dispose()
    {
        lock (SyncRoot)
        {
            _intel?.Dispose();
            _smu?.Dispose();
            _io.Dispose();
        }
    }
}
