/*
 * Decides whether this machine may set a battery charge limit by writing embedded-controller
 * registers directly, and performs that write through a kernel device opened by path plus two
 * DeviceIoControl codes. The availability checks sit in front of TrySet: a config override,
 * hidden-model tests, the declaration table, a stepped-level alternative, a GPU-presence check and
 * a cached device-open probe. TrySet holds Gate while it opens the gate register if needed, writes
 * the upper limit, reads it back and sets the lower recharge bound. Background tasks later restore
 * the gate and observe the lower register. Every register read and write opens its own handle
 * while holding Gate, except the process-exit restore.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CalleVel.Hardware
{
    internal static class EcChargeLimit
    {
        /// <summary>
        /// The lower recharge bound sits this many points below the upper limit, so an 80% limit
        /// gives 75.
        /// </summary>
        public const int RechargeHysteresis = 5;

        /// <summary>
        /// Together with MaximumPercent this gives the inclusive range IsSupportedLimit accepts;
        /// 100 means no limit and is written as 0.
        /// </summary>
        public const int MinimumPercent = 40;

        public const int MaximumPercent = 100;

        /// <summary>
        /// Byte written to open the gate register; TrySet also treats a read of 5, in either the
        /// gate or the ROM-id register, as already open.
        /// </summary>
        public const int GateOpenValue = 4;

        /// <summary>
        /// Delay used both by the background gate restore and by the lower-bound observation.
        /// </summary>
        public const int GatePersistDelayMs = 2500;

        public const int EffectBitMask = 4;

        public const int EffectCheckDelayMs = 7000;

        /// <summary>
        /// Read only for diagnostics before a write and for ProbeRegisters; TrySet never makes a
        /// write depend on its contents.
        /// </summary>
        public const int StoredLimitRegister = 0x087F;

        /// <summary>
        /// Serializes device-handle use across TrySet, its background tasks, ReadPercent,
        /// ProbeRegisters and the raw byte accessors.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Holds the most recent gate-restore task; it starts completed, so awaiting it before any
        /// write returns at once.
        /// </summary>
        private static System.Threading.Tasks.Task _gateRestoreCompleted = System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Original gate byte still waiting to be restored, or int.MinValue when none is
        /// outstanding; set when the gate is opened temporarily, cleared after a confirmed restore
        /// or by the exit hook.
        /// </summary>
        private static int _gateOutstandingOriginal = int.MinValue;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr handle, uint code,
            IntPtr inBuffer, int inSize, IntPtr outBuffer, int outSize,
            out int returned, IntPtr overlapped);

        private const uint IoctlEcRead  = 0x9C40A488;
        private const uint IoctlEcWrite = 0x9C40A48C;
        /// <summary>
        /// Every hardware access opens this path with read/write access, shared read/write and
        /// open-existing disposition, then closes the handle in a finally.
        /// </summary>
        private const string DevicePath = @"\\.\ACPIDriver";

        /// <summary>
        /// Register addresses are resolved through the declaration table on every access; the
        /// literal is the fallback that RegisterAddress receives.
        /// </summary>
        public static int UpperRegister
        {
            get { return DeclarationRuntime.RegisterAddress("chargeLimit", "upper", 0x7B9); }
        }

        public static int LowerRegister
        {
            get { return DeclarationRuntime.RegisterAddress("chargeLimit", "lower", 0x7D0); }
        }

        /// <summary>
        /// When true, availability, TrySet and ReadPercent delegate to EcChargeLimitBitPair instead
        /// of the single-register path below.
        /// </summary>
        internal static bool UsesSteppedLevels
        {
            get { return EcChargeLimitBitPair.InUse; }
        }

        public static int GateRegister
        {
            get { return DeclarationRuntime.RegisterAddress("chargeLimit", "gate", 0x7C3); }
        }

        public static int EffectRegister
        {
            get { return DeclarationRuntime.RegisterAddress("chargeLimit", "effect", 0x742); }
        }

        public static int RomIdRegister
        {
            get { return DeclarationRuntime.RegisterAddress("chargeLimit", "romId", 0x770); }
        }

        public const int EnabledFlagMask = 0x80;

        /// <summary>
        /// PercentFor masks with this and ignores the high bit, and TrySet compares readbacks on
        /// these seven bits only.
        /// </summary>
        public const int PercentMask = 0x7F;

        internal const string VerdictKey = "ec_charge_limit_verdict";
        internal const int XramEcVersionRegister = 0x8410;

        /// <summary>
        /// Test hook: when set, TrySet returns its result right after the range check and touches
        /// no hardware.
        /// </summary>
        internal static Func<int, (bool, int)> TrySetOverride { get; set; }

        /// <summary>
        /// Test hook: when set, ReadPercent returns its value without touching hardware.
        /// </summary>
        internal static Func<int> ReadPercentOverride { get; set; }

        /// <summary>
        /// Encodes a percent for the upper register: 100 or more becomes 0 (no limit), anything
        /// else is written as is, e.g. 80 → 80.
        /// </summary>
        internal static int ValueFor(int percent)
        {
            return percent >= MaximumPercent ? 0 : percent;
        }

        /// <summary>
        /// Recharge bound for a limit: 80 → 75, 100 → 0; Math.Max keeps the result non-negative for
        /// small inputs.
        /// </summary>
        internal static int LowerValueFor(int percent)
        {
            return percent >= MaximumPercent ? 0 : Math.Max(0, percent - RechargeHysteresis);
        }

        /// <summary>
        /// Decodes a register byte: 0 or a failed read (-1) means 100; otherwise the low seven bits
        /// are clamped into 40..100, so 0x9E gives 30 and then 40, and 0x80 gives raw 0 and then
        /// 100.
        /// </summary>
        internal static int PercentFor(int registerValue)
        {
            if (registerValue <= 0)
            {
                return MaximumPercent;
            }
            int raw = registerValue & PercentMask;
            return raw > 0 ? Math.Clamp(raw, MinimumPercent, MaximumPercent) : MaximumPercent;
        }

        public static ChargeLimitVerdict Verdict
        {
            get
            {
                // Any stored value other than the two known strings, including a missing key,
                // yields Pending.
                string value = AppConfig.GetString(VerdictKey);
                if (value == "verified")
                {
                    return ChargeLimitVerdict.Verified;
                }
                if (value == "ineffective")
                {
                    return ChargeLimitVerdict.Ineffective;
                }
                return ChargeLimitVerdict.Pending;
            }
        }

        public static string PendingNotice
        {
            get { return Properties.Strings.ChargeLimitPending; }
        }

        public static string VerifiedNotice
        {
            get { return Properties.Strings.ChargeLimitVerified; }
        }

        public static string IneffectiveNotice
        {
            get { return Properties.Strings.ChargeLimitIneffective; }
        }

        /// <summary>
        /// Any verdict other than Verified or Ineffective stores an empty value, which Verdict
        /// reads back as Pending; Flush writes the setting out at once.
        /// </summary>
        public static void RecordVerdict(ChargeLimitVerdict verdict)
        {
            string value;
            switch (verdict)
            {
                case ChargeLimitVerdict.Verified:   value = "verified";   break;
                case ChargeLimitVerdict.Ineffective: value = "ineffective"; break;
                default:                             value = "";            break;
            }
            AppConfig.Set(VerdictKey, value);
            AppConfig.Flush();
        }

        public static bool IsSupportedLimit(int percent)
        {
            return percent >= MinimumPercent && percent <= MaximumPercent;
        }

        public static bool IsSupportedMachine(SupportDecision support, FeatureMatrix matrix)
        {
            // The matrix is only null-checked; the config override "1" wins before the support
            // decision is consulted.
            if (support == null) throw new ArgumentNullException(nameof(support));
            if (matrix == null) throw new ArgumentNullException(nameof(matrix));
            if (AppConfig.GetString("ec_charge_limit") == "1")
            {
                return true;
            }
            return support.IsSupported;
        }

        internal static bool ProbeChannelAvailable()
        {
            // Caches whether the device opens for ChannelProbeTtl (60 s); cache -1 means not
            // probed yet, and the handle is closed at once without any register access.
            lock (AvailabilityGate)
            {
                if (_channelProbeCache >= 0
                    && (DateTime.UtcNow - _channelProbeAtUtc) < ChannelProbeTtl)
                {
                    return _channelProbeCache == 1;
                }
                bool result = false;
                IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                if (handle != new IntPtr(-1))
                {
                    result = true;
                    CloseHandle(handle);
                }
                _channelProbeCache = result ? 1 : 0;
                _channelProbeAtUtc = DateTime.UtcNow;
                Logger.WriteLine($"限充能力探测（只读）：\\\\.\\ACPIDriver {(result ? "可打开 ⇒ 判定支持" : "打不开 ⇒ 判定不支持")}（结果缓存 {ChannelProbeTtl.TotalSeconds:0}s；⛔ 未写任何寄存器）");
                return result;
            }
        }

        /// <summary>
        /// Forces the next ProbeChannelAvailable call to reopen the device instead of using the
        /// cached answer.
        /// </summary>
        internal static void InvalidateChannelProbe()
        {
            lock (AvailabilityGate)
            {
                _channelProbeCache = -1;
                _channelProbeAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first decisive one wins: config override, hidden
        /// models, UI audit mode, declaration table, stepped levels, the alternate ACPI path,
        /// support decision, then the device probe. Hidden models therefore report unavailable even
        /// in UI audit mode.
        /// </summary>
        public static bool IsAvailableOnThisMachine()
        {
            if (AppConfig.GetString("ec_charge_limit") == "1")
            {
                return true;
            }
            string hiddenReason;
            if (IsTemporarilyHiddenModel(out hiddenReason))
            {
                Logger.WriteLineIfChanged("charge-limit-hidden-model",
                    "限充可用性：暂时隐藏（" + hiddenReason + "）⇒ 判定不可用（未写任何 EC）");
                return false;
            }
            if (Program.UiAuditMode)
            {
                return true;
            }

            var declChargeLimit = DeclarationRuntime.Decide("chargeLimit", "ec");
            if (declChargeLimit.Blocks)
            {
                Logger.WriteLineIfChanged("charge-limit-declaration",
                    "限充可用性：声明表判定不可用（" + declChargeLimit.ToString() + "）⇒ 判定不可用（未写任何 EC）");
                return false;
            }

            if (EcChargeLimitBitPair.InUse)
            {
                return EcChargeLimitBitPair.IsSupported();
            }

            // A null hw is treated as false, so the method falls through to the support decision.
            if (Program.hw?.UsesObtaza == true)
            {
                bool hasAcpi = EcPortIo.TryReadEcIdentityAcpi(out _, out _, out string acpiState);
                Logger.WriteLineIfChanged("charge-limit-obtaza", "限充可用性：本机是宝龙达模具 ⇒ 经 PawnIO ACPI-EC 通道探测 ⇒ " +
                    (hasAcpi ? "可用（不再依赖 UWACPIDriver）" : "不可用：" + acpiState));
                return hasAcpi;
            }
            if (IsSupportedMachine(RuntimeModelSupport.Current(), FeatureMatrix.Current()))
            {
                return true;
            }
            return ProbeChannelAvailable();
        }

        /// <summary>
        /// Two independent tests, each swallowing its own exceptions: a CPU-name pattern, then
        /// CPUID leaf 1.
        /// </summary>
        private static bool IsLunarLakeCpu()
        {
            try
            {
                // Matches a name that contains "Ultra" and a whole-word three-digit number
                // followed by V, for example "Ultra 7 258V".
                string cpuName = PawnIO.CpuInfo.Name ?? string.Empty;
                if (cpuName.IndexOf("Ultra", StringComparison.OrdinalIgnoreCase) >= 0
                    && System.Text.RegularExpressions.Regex.IsMatch(cpuName, @"\b\d{3}V\b"))
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                if (System.Runtime.Intrinsics.X86.X86Base.IsSupported)
                {
                    int family = (System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0).Eax >> 8) & 0x0F;
                    int model = (System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0).Eax >> 4) & 0x0F;
                    int extendedModel = (System.Runtime.Intrinsics.X86.X86Base.CpuId(1, 0).Eax >> 16) & 0x0F;
                    // For family 6, the extended-model bits become the high nibble, so a model
                    // field of 0xD with extended model 0xB yields 0xBD.
                    if (family == 6 && extendedModel != 0)
                    {
                        model |= extendedModel << 4;
                    }
                    if (family == 6 && model == 0xBD)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static bool IsTemporarilyHiddenModel(out string reason)
        {
            // Any exception from the identity or board lookups is swallowed and the model counts
            // as not hidden, with an empty reason.
            reason = string.Empty;
            try
            {
                const string xingyaoVariant = "WJ";
                if (string.Equals(GcuIdentity.Variant, xingyaoVariant, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(GcuIdentity.Variant, "WJXY", StringComparison.OrdinalIgnoreCase))
                {
                    reason = "星耀机型（GCU 载荷 WJ）暂未验证 EC 限充地址";
                    return true;
                }
                try
                {
                    BoardWhitelist.BoardProductEvidence p = BoardWhitelist.GetBoardProductEvidence();
                    // Registry product and WMI model are joined so that one substring test covers
                    // both sources.
                    string model = ((p.RegSystemProduct ?? string.Empty) + " " + (p.WmiModel ?? string.Empty)).Trim();
                    bool looksWujie = model.IndexOf("无界", StringComparison.OrdinalIgnoreCase) >= 0
                        || model.IndexOf("WUJIE", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (XingyaoPmc2.IsXingyaoPlatform())
                    {
                        reason = "星耀14（P916F）暂未验证 EC 限充地址（model=" + model + "）";
                        return true;
                    }
                    if (looksWujie && IsLunarLakeCpu())
                    {
                        reason = "无界 Intel（LNL）机型暂未验证 EC 限充地址（model=" + model + "）";
                        return true;
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// With stepped levels only the declaration block matters; otherwise the machine must be
        /// available and must pass neither the legacy-generation block nor the no-dGPU block.
        /// </summary>
        internal static bool IsEcDirectWriteAllowed()
        {
            if (EcChargeLimitBitPair.InUse)
            {
                return !DeclarationRuntime.FeatureBlocked("chargeLimit", "ec");
            }
            return IsAvailableOnThisMachine() && !IsLegacyGenerationBlocked() && !IsNoDgpuConservativeBlock();
        }

        internal static bool IsLegacyGenerationBlocked()
        {
            // The answer is computed once per process and never expires, unlike the 60 s channel
            // probe.
            lock (LegacyGenerationGate)
            {
                if (_legacyGenerationCache >= 0)
                {
                    return _legacyGenerationCache == 1;
                }
                string variant = null;
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\L-Welvolin"))
                    {
                        variant = key?.GetValue("GcuVariant") as string;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("限充代系门控：读 GcuVariant 失败（按「不阻断」处理，零回归）：" + ex.Message);
                }
                string family = GcuVariantFamily.Resolve(variant);
                // Blocks only when the variant resolves to family "1020".
                bool block = family == "1020";
                _legacyGenerationCache = block ? 1 : 0;
                if (block)
                {
                    Logger.WriteLine("限充代系门控：GcuVariant=" + family + " 属 10/16/20 系 ⇒ EC 直写方式判为不可用（规则 B：可能损坏硬件，只保留 GCU 路；⛔ 未写任何寄存器/注册表）");
                }
                return block;
            }
        }

        /// <summary>
        /// Blocks only when the GPU probe reports Absent; the config override or the declaration
        /// flag allowNoDgpu bypasses it, and a probe exception counts as not blocked.
        /// </summary>
        internal static bool IsNoDgpuConservativeBlock()
        {
            if (AppConfig.GetString("ec_charge_limit") == "1")
            {
                return false;
            }
            if (DeclarationRuntime.Flag("chargeLimit", "allowNoDgpu"))
            {
                return false;
            }
            try
            {
                return CalleVel.Gpu.GpuRouteProbe.ReadPresence() == CalleVel.Gpu.DgpuPresence.Absent;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Convenience overload that discards refusedByFirmware.
        /// </summary>
        public static bool TrySet(int percent, out int appliedPercent)
        {
            return TrySet(percent, out appliedPercent, out _);
        }

        internal static bool IsFirmwareLimitSupported()
        {
            return true;
        }

        /// <summary>
        /// Returns true only when the upper register reads back the written value. appliedPercent
        /// stays -1 on any failure before that readback. refusedByFirmware is set by the
        /// declaration block, the no-dGPU block and possibly the stepped-level path, but never by
        /// the range check or the legacy-generation block.
        /// </summary>
        public static bool TrySet(int percent, out int appliedPercent, out bool refusedByFirmware)
        {
            appliedPercent = -1;
            refusedByFirmware = false;
            if (!IsSupportedLimit(percent))
            {
                return false;
            }
            // The hook is copied into a local so that a concurrent reset cannot null it between
            // the check and the call.
            var hook = TrySetOverride;
            if (hook != null)
            {
                var (ok, applied) = hook(percent);
                appliedPercent = ok ? applied : -1;
                return ok;
            }
            if (IsLegacyGenerationBlocked())
            {
                Logger.WriteLine($"限充写入被拒绝：本机 GcuVariant 属 10/16/20/30 系 ⇒ EC 直写方式整体禁用（可能损坏硬件，只保留 GCU 路）；请求 {percent}% 未下发，⛔ 未写任何寄存器");
                return false;
            }

            var declChargeLimit = DeclarationRuntime.Decide("chargeLimit", "ec");
            if (declChargeLimit.Blocks)
            {
                refusedByFirmware = true;
                Logger.WriteLine($"限充写入被拒绝：声明表判定本机无此功能（{declChargeLimit}）⇒ 请求 {percent}% 未下发，⛔ 未写任何寄存器");
                return false;
            }

            if (EcChargeLimitBitPair.InUse)
            {
                return EcChargeLimitBitPair.TrySet(percent, out appliedPercent, out refusedByFirmware);
            }

            if (IsNoDgpuConservativeBlock())
            {
                refusedByFirmware = true;
                Logger.WriteLine($"限充写入被拒绝：本机没有在线独显（设备列表里查不到 NVIDIA 显示设备）⇒ 走保守分支，请求 {percent}% 未下发，⛔ 未写任何寄存器" +
                    "；需要限充请安装 GCU 走 MQTT，或用 ec_charge_limit=1 强制放行");
                return false;
            }

            // Everything from opening the device to closing it runs under Gate; the background
            // tasks scheduled here take Gate again later with their own handles.
            lock (Gate)
            {
                IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1))
                {
                    return false;
                }
                try
                {
                    // When lifting the limit, a gate pin this process holds is released and its
                    // keep-alive stopped before the gate is read.
                    if (percent >= MaximumPercent && ChargeGatePin.IsPinnedByUs)
                    {
                        ChargeGateKeepAlive.Stop();
                        ChargeGatePin.TryReleaseNow();
                    }

                    int currentGate = Read(handle, GateRegister);
                    int currentRom = Read(handle, RomIdRegister);
                    // The gate counts as open when either register reads 4 or 5; a failed read
                    // (-1) counts as closed.
                    bool gateOpen = currentGate == GateOpenValue || currentGate == 5
                        || currentRom == GateOpenValue || currentRom == 5;
                    string gateSource = currentGate == GateOpenValue || currentGate == 5 ? "0x7C3"
                        : (currentRom == GateOpenValue || currentRom == 5 ? "0x770(ROMID)" : "无");
                    // These pre-reads only feed the diagnostic log below and never stop the write.
                    int preReadRom = Read(handle, RomIdRegister);
                    int preReadStored = Read(handle, StoredLimitRegister);
                    string gateOpenSummary = gateOpen ? "已开（来源=" + gateSource + "）" : "未开（由本方法按上游口径临时开闸）";
                    string romSummary = (preReadRom == GateOpenValue || preReadRom == 5) ? "为 4/5（正面证据）"
                        : "非 4/5（含 0xFF，按未映射处理、不作否定证据）";
                    string storedSummary = (preReadStored >= 0 && preReadStored != 0xFF) ? "有内容" : "无内容/不可读（0x87F 由固件在一次成功写入后才抄写 ⇒ ⛔ 不作为写入前条件）";
                    string diagKey = currentGate + "|" + preReadRom + "|" + preReadStored;
                    // Logs only when the gate/ROM/stored triple differs from the last logged one,
                    // so repeated writes stay quiet.
                    if (Logger.TryMarkChanged("charge-limit-precheck", diagKey))
                    {
                        Logger.WriteError($"限充写入前预读（⭐ 只读 · ⭐ 仅作诊断 · ⛔ 不再据此拒绝）：" +
                            $"0x{GateRegister:X3}={ChargeLimitEcProbe.FormatRaw(currentGate)}、" +
                            $"0x{RomIdRegister:X3}={ChargeLimitEcProbe.FormatRaw(preReadRom)}、" +
                            $"0x{StoredLimitRegister:X3}={ChargeLimitEcProbe.FormatRaw(preReadStored)}；" +
                            $"门控 {gateOpenSummary}、0x{RomIdRegister:X3} {romSummary}、存储区 {storedSummary}；" +
                            $"⭐ 按上游口径继续尝试写入 0x{UpperRegister:X3}");
                    }

                    bool writeGateThisTime = false;
                    bool gateWriteOk = false;
                    // The gate is written only when it was readable and closed. If the limit is
                    // below 100 and pinning is enabled, the gate stays open under keep-alive.
                    // Otherwise its original byte is recorded for the exit hook, and the finally
                    // block restores it later.
                    if (currentGate >= 0 && !gateOpen)
                    {
                        gateWriteOk = Write(handle, GateRegister, (byte)GateOpenValue);
                        if (gateWriteOk && ChargeGatePin.Enabled && percent < MaximumPercent)
                        {
                            writeGateThisTime = true;
                            ChargeGateKeepAlive.Start(percent);
                            ChargeGatePin.MarkPinned(currentGate, percent);
                            Logger.WriteLine($"限充门控钉住：0x{GateRegister:X3} 原值 0x{currentGate:X2} → 保持 {GateOpenValue}（配置 charge_gate_pin=1；关掉该开关后下次写入会还原）");
                        }
                        else if (gateWriteOk)
                        {
                            Volatile.Write(ref _gateOutstandingOriginal, currentGate);
                            EnsureGateExitHook();
                            Logger.WriteLine($"限充门控持久化：0x{GateRegister:X3} 原值 0x{currentGate:X2} → 临时置 {GateOpenValue}（等待固件抄上限进存储区）");
                        }
                    }
                    else if (!ChargeGatePin.Enabled && ChargeGatePin.IsPinnedByUs)
                    {
                        int original = ChargeGatePin.PinnedOriginal;
                        if (Write(handle, GateRegister, (byte)original))
                        {
                            ChargeGatePin.ClearPinned();
                            Logger.WriteLine($"限充门控：钉住已关闭，0x{GateRegister:X3} 还原为 0x{original:X2}");
                        }
                    }

                    bool valueWriteOk = false;
                    try
                    {
                        int value = ValueFor(percent);
                        // Returns false if the write call fails; the finally blocks still run, so
                        // a temporarily opened gate is still restored and the handle is still
                        // closed.
                        if (!Write(handle, UpperRegister, (byte)value))
                        {
                            return false;
                        }
                        int read = Read(handle, UpperRegister);
                        // Only the low seven bits are compared, so firmware setting the top bit on
                        // readback still counts as a match.
                        if (read < 0 || (read & PercentMask) != (value & PercentMask))
                        {
                            return false;
                        }
                        valueWriteOk = true;
                        // appliedPercent comes from the readback and is set before the lower-bound
                        // step, which cannot undo it.
                        appliedPercent = PercentFor(read);
                        // The lower bound is handled only when a real limit is set, and it is
                        // written only if it differs; its result is logged and never changes the
                        // return value.
                        if (percent < MaximumPercent)
                        {
                            int expectedLower = LowerValueFor(percent);
                            int originalLower = Read(handle, LowerRegister);
                            if (originalLower != expectedLower)
                            {
                                bool lowerOk = Write(handle, LowerRegister, (byte)expectedLower);
                                int lowerReadback = Read(handle, LowerRegister);
                                Logger.WriteLine("[charge-limit] 复充下限 0x" + LowerRegister.ToString("X3") + " 原=" + (originalLower < 0 ? "不可读" : originalLower.ToString())
                                    + " → " + expectedLower + " 写=" + lowerOk + " 回读=" + (lowerReadback < 0 ? "不可读" : lowerReadback.ToString())
                                    + "（best-effort，不影响上限成败）");
                            }
                        }
                        // Compares the decoded readback with the decoded written value: writing 80
                        // and reading 0xD0 gives 0xD0 & 0x7F = 80 on both sides, so it matches.
                        // Persisting to the stored-limit area is attempted only on a match, and
                        // its failure does not change the result.
                        bool stateMatches = appliedPercent == PercentFor(value);
                        string storedMsg;
                        if (stateMatches && WmiStoredLimitProbe.TryWriteStoredLimit(percent, out storedMsg))
                        {
                            Logger.WriteError("[charge-limit] 已将上限写入存储区 0x087F（持久化）：" + storedMsg);
                        }
                        return stateMatches;
                    }
                    finally
                    {
                        // Runs on every exit path, including early returns, so a temporarily
                        // opened gate is always scheduled for restore; the task reopens the device
                        // because the outer handle is closed by then.
                        if (gateWriteOk && !writeGateThisTime)
                        {
                            int original = currentGate;
                            var persistTask = Task.Run(async () =>
                            {
                                await Task.Delay(GatePersistDelayMs);
                                lock (Gate)
                                {
                                    IntPtr h2 = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                                    if (h2 == new IntPtr(-1))
                                    {
                                        Logger.WriteError($"限充门控持久化：还原时打不开 ACPIDriver，0x{GateRegister:X3} 保持临时值 {GateOpenValue}（可能不充电；重启后固件回默认值自愈）");
                                        return;
                                    }
                                    try
                                    {
                                        bool restoreOk = Write(h2, GateRegister, (byte)original);
                                        int readback = Read(h2, GateRegister);
                                        // A mismatched readback gets exactly one more write and
                                        // readback before the outcome is judged.
                                        if (readback != original)
                                        {
                                            bool retryOk = Write(h2, GateRegister, (byte)original);
                                            int retryReadback = Read(h2, GateRegister);
                                            Logger.WriteLine($"限充门控持久化：还原后回读 0x{GateRegister:X3}={(readback < 0 ? "不可读" : "0x" + readback.ToString("X2"))} ≠ 原值 0x{original:X2}，重试一次 → 写{(retryOk ? "已下发" : "下发失败")}、回读 0x{(retryReadback < 0 ? "不可读" : retryReadback.ToString("X2"))}");
                                            restoreOk = retryOk;
                                            readback = retryReadback;
                                        }
                                        // The outstanding original is cleared only on a confirmed
                                        // readback, so after a failed restore the exit hook still
                                        // tries.
                                        if (readback == original)
                                        {
                                            Volatile.Write(ref _gateOutstandingOriginal, int.MinValue);
                                            Logger.WriteLine($"限充门控持久化：等待 {GatePersistDelayMs}ms 后还原并回读确认 0x{GateRegister:X3}=0x{original:X2}（成功）");
                                        }
                                        else
                                        {
                                            Logger.WriteError($"⚠️⚠️ 充电上限门控未还原，可能导致不充电：0x{GateRegister:X3} 期望 0x{original:X2}，回读 0x{(readback < 0 ? "不可读" : readback.ToString("X2"))}（写返回 {restoreOk}）。请关闭充电上限开关再打开，或重启一次让固件恢复默认值。");
                                        }
                                    }
                                    finally
                                    {
                                        CloseHandle(h2);
                                    }
                                }
                            });
                            // Published so that GateRestoreCompleted callers can await this
                            // restore; only the latest task is kept.
                            Volatile.Write(ref _gateRestoreCompleted, persistTask);
                        }
                        // The lower-bound observation is scheduled only after the upper write and
                        // its readback succeeded.
                        if (valueWriteOk)
                        {
                            ScheduleLowerBoundObservation(percent);
                        }
                    }
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: after the same delay, takes Gate, opens a fresh handle and logs the
        /// lower register; any exception is caught and logged.
        /// </summary>
        private static void ScheduleLowerBoundObservation(int percent)
        {
            int expectedLower = LowerValueFor(percent);
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(GatePersistDelayMs);
                    lock (Gate)
                    {
                        IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                        if (handle == new IntPtr(-1))
                        {
                            Logger.WriteLine($"复充下限 0x{LowerRegister:X3}（上游不写、交由固件推导）只读观察：打不开 ACPIDriver，未取到值");
                            return;
                        }
                        try
                        {
                            ObserveLowerBound(handle, expectedLower);
                        }
                        finally
                        {
                            CloseHandle(handle);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine("复充下限只读观察失败（不影响限充本身）：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Only reads and compares against the expected bound (limit minus RechargeHysteresis) and
        /// writes a log line; it never changes the register.
        /// </summary>
        private static void ObserveLowerBound(IntPtr handle, int expectedLower)
        {
            int lowerNow = Read(handle, LowerRegister);
            if (lowerNow < 0)
            {
                Logger.WriteLine($"复充下限 0x{LowerRegister:X3}（上游不写、交由固件推导）只读观察：不可读");
            }
            else if (lowerNow == expectedLower)
            {
                Logger.WriteLine($"复充下限 0x{LowerRegister:X3}=0x{lowerNow:X2}（{lowerNow}）== 上限 − {RechargeHysteresis} = {expectedLower} ⇒ 固件自己推的（已按上游停写 0x{LowerRegister:X3}，只读观察）");
            }
            else
            {
                Logger.WriteLine($"⚠️ 复充下限 0x{LowerRegister:X3}=0x{lowerNow:X2}（{lowerNow}）≠ 上限 − {RechargeHysteresis} = {expectedLower}（期望值，仅比对）⇒ 本机固件可能不推导下限、0x{LowerRegister:X3} 仍是旧值：只影响回充时机，**不影响充电上限**（上限只由 0x{UpperRegister:X3} 决定）；已按上游口径停写，若回充表现异常请反馈");
            }
        }

        public static int ReadPercent()
        {
            // Order: test hook, then stepped levels, then the device; the result is -1 when the
            // device will not open or the read fails, otherwise the decoded percent (0 becomes
            // 100).
            var hook = ReadPercentOverride;
            if (hook != null)
            {
                return hook();
            }
            if (EcChargeLimitBitPair.InUse)
            {
                return EcChargeLimitBitPair.ReadPercent();
            }
            lock (Gate)
            {
                IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1))
                {
                    return -1;
                }
                try
                {
                    int value = Read(handle, UpperRegister);
                    return value < 0 ? -1 : PercentFor(value);
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }

        internal static System.Threading.Tasks.Task GateRestoreCompleted
        {
            get { return Volatile.Read(ref _gateRestoreCompleted); }
        }

        /// <summary>
        /// Snapshot of six registers, each -1 if its read fails; when the device will not open,
        /// every value is -1 and the flag is false.
        /// </summary>
        internal static ChargeLimitEcProbe ProbeRegisters()
        {
            lock (Gate)
            {
                IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1))
                {
                    return new ChargeLimitEcProbe(-1, -1, -1, -1, -1, -1, false,
                        "不可读（\\\\.\\ACPIDriver 打不开：UWACPIDriver.sys 未装/未加载，或权限不足）");
                }
                try
                {
                    return new ChargeLimitEcProbe(
                        Read(handle, UpperRegister),
                        Read(handle, LowerRegister),
                        Read(handle, GateRegister),
                        Read(handle, EffectRegister),
                        Read(handle, StoredLimitRegister),
                        Read(handle, RomIdRegister),
                        true,
                        @"\\.\ACPIDriver（UWACPIDriver.sys · H2RAM 0x700–0x7FF）");
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// Raw byte access at any non-negative address; false for a negative address, a device-open
        /// failure or a failed read, with value left at -1.
        /// </summary>
        internal static bool TryReadByteAt(int address, out int value)
        {
            value = -1;
            if (address < 0)
            {
                return false;
            }
            lock (Gate)
            {
                IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1))
                {
                    return false;
                }
                try
                {
                    value = Read(handle, address);
                    return value >= 0;
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// Rejects a negative address and any value outside 0..255 before opening the device; there
        /// is no readback here.
        /// </summary>
        internal static bool TryWriteByteAt(int address, int value)
        {
            if (address < 0)
            {
                return false;
            }
            if (value < 0 || value > 255)
            {
                return false;
            }
            lock (Gate)
            {
                IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1))
                {
                    return false;
                }
                try
                {
                    return Write(handle, address, (byte)value);
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }

        /// <summary>
        /// 0/1 flag; Interlocked.Exchange lets only the first caller register the ProcessExit
        /// handler.
        /// </summary>
        private static int _gateExitHookRegistered;

        private static void EnsureGateExitHook()
        {
            if (Interlocked.Exchange(ref _gateExitHookRegistered, 1) != 0)
            {
                return;
            }
            try
            {
                AppDomain.CurrentDomain.ProcessExit += (s, e) => RestoreGateOnExit();
            }
            catch (Exception ex)
            {
                Logger.WriteLine("限充门控持久化：注册进程退出兜底失败（门控残留只能靠重启自愈）：" + ex.Message);
            }
        }

        /// <summary>
        /// Clears the outstanding original before writing, so a second call returns at once; it
        /// opens its own handle without taking Gate.
        /// </summary>
        private static void RestoreGateOnExit()
        {
            int original = Volatile.Read(ref _gateOutstandingOriginal);
            if (original == int.MinValue)
            {
                return;
            }
            Volatile.Write(ref _gateOutstandingOriginal, int.MinValue);
            try
            {
                IntPtr handle = CreateFile(DevicePath, 0xC0000000, 0x3, IntPtr.Zero, 0x3, 0, IntPtr.Zero);
                if (handle == new IntPtr(-1))
                {
                    Logger.WriteError($"⚠️⚠️ 充电上限门控未还原，可能导致不充电：进程退出时打不开 ACPIDriver，0x{GateRegister:X3} 可能仍是临时值 {GateOpenValue}（重启后固件回默认值自愈）");
                    return;
                }
                try
                {
                    bool ok = Write(handle, GateRegister, (byte)original);
                    int back = Read(handle, GateRegister);
                    if (back == original)
                    {
                        Logger.WriteLine($"限充门控持久化：进程退出兜底已完成还原并回读确认 0x{GateRegister:X3}=0x{original:X2}");
                    }
                    else
                    {
                        Logger.WriteError($"⚠️⚠️ 充电上限门控未还原，可能导致不充电：进程退出兜底写回 0x{GateRegister:X3}=0x{original:X2}（下发{(ok ? "成功" : "失败")}）后回读 0x{(back < 0 ? "不可读" : back.ToString("X2"))}，重启一次让固件恢复默认值。");
                    }
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("⚠️⚠️ 充电上限门控未还原，可能导致不充电：进程退出兜底异常 " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the address as a 32-bit int and returns the first output byte (0..255), or -1 when
        /// the call fails or returns no bytes; both buffers are freed in the finally.
        /// </summary>
        private static int Read(IntPtr handle, int address)
        {
            IntPtr inBuf = Marshal.AllocHGlobal(4);
            IntPtr outBuf = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.WriteInt32(inBuf, 0, address);
                int returned;
                if (!DeviceIoControl(handle, IoctlEcRead, inBuf, 4, outBuf, 16, out returned, IntPtr.Zero) || returned <= 0)
                {
                    return -1;
                }
                return Marshal.ReadByte(outBuf);
            }
            finally
            {
                Marshal.FreeHGlobal(inBuf);
                Marshal.FreeHGlobal(outBuf);
            }
        }

        private static bool Write(IntPtr handle, int address, byte value)
        {
            // The 5-byte input is the 32-bit address followed by the value at offset 4; success is
            // just DeviceIoControl's return, so callers that need certainty read the register
            // back.
            IntPtr inBuf = Marshal.AllocHGlobal(8);
            IntPtr outBuf = Marshal.AllocHGlobal(16);
            try
            {
                Marshal.WriteInt32(inBuf, 0, address);
                Marshal.WriteByte(inBuf, 4, value);
                int returned;
                return DeviceIoControl(handle, IoctlEcWrite, inBuf, 5, outBuf, 16, out returned, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(inBuf);
                Marshal.FreeHGlobal(outBuf);
            }
        }

        /// <summary>
        /// A separate lock for the probe cache, so availability checks do not wait behind register
        /// traffic on Gate.
        /// </summary>
        private static readonly object AvailabilityGate = new object();
        private static readonly TimeSpan ChannelProbeTtl = TimeSpan.FromSeconds(60);
        private static int _channelProbeCache = -1;      // -1=未探 0=不可用 1=可用
        private static DateTime _channelProbeAtUtc = DateTime.MinValue;

        /// <summary>
        /// -1 means not resolved yet, 0 allowed, 1 blocked; it is set once under
        /// LegacyGenerationGate and never reset.
        /// </summary>
        private static int _legacyGenerationCache = -1;
        private static readonly object LegacyGenerationGate = new object();
    }
}
