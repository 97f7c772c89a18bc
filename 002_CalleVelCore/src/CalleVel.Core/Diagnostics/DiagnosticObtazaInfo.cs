/*
 * Builds one text block of board identification and vendor hardware probe results and returns it
 * as a string from Build. Build calls each section in a fixed order, and every section appends to
 * the same StringBuilder: a heading, the raw values it read, then a verdict line. The sections use
 * separate routes: registry and WMI for the board name and class presence, the ACPIDriver H2RAM
 * window, EC port I/O in both its two-byte XRAM mailbox form and its single-byte standard form,
 * the LPC SuperIO window on two slots, and the vendor WMI function calls. Most sections catch
 * their own exceptions, so a failing probe usually shortens only its own section.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Management;
using System.Diagnostics;
using CalleVel.Hardware;
using System.IO;

namespace CalleVel.Diagnostics
{
    /// <summary>
    /// 宝龙达（蛟龙 16 Pro / 蛟龙 17 ...）识别与功能实测段。
    /// ⭐ 纯只读探测：**全程不下发任何命令**（只枚举 / 试读）。
    /// ⭐ 目标：把**板号为 `MRID6` / `MRID6-23` / `MRID6-*` 变体**这条识别链（及其边界证据）拉全，
    ///    用来判断「是官方 / 厂商新方案下、设备从「宝龙达」定义变成「同方模具」」这件事 ⚠
    /// ⭐ 旧区块 ① 易误读的地方：「root \ WMI:MICommonInterface 是否存在」只说明「当前系统是否按宝龙达识别」，
    ///    ⛔ 不能单独证明「机型是同方模具」—— 判据是【板号是什么】。
    /// </summary>
    static class DiagnosticObtazaInfo
    {
        /// <summary>
        /// Returns the whole block. It starts with a blank line and a banner so it can be
        /// concatenated after other diagnostic text.
        /// </summary>
        internal static string Build()
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("════════════════════════════════════════════════════════");
            sb.AppendLine("⭐ 宝龙达（蛟龙16Pro 等）诊断段（⭐ 临时 · ⭐ 全程只读 ⛔ 不下发任何命令）");
            sb.AppendLine("════════════════════════════════════════════════════════");

            // A single try wraps every call. An exception that escapes one section skips all later
            // sections, and the text gathered so far is still returned with the error line added.
            // The order here is the order of the report; ②c does not appear in this list because
            // AppendEcVersionProbe emits it at its own end.
            try
            {
                AppendWhitelist(sb);
                AppendWmiClassProbe(sb);
                AppendDriverProbe(sb);
                AppendEcVersionProbe(sb);
                AppendEcPortIoProbe(sb);
                AppendEcStandardSpaceProbe(sb);
                AppendEcLpcIoProbe(sb);
                AppendFunctionProbe(sb);
                AppendHidNote(sb);
                AppendFanEcState(sb);
            }
            catch (Exception ex) { sb.AppendLine($"⚠\uFE0F 宝龙达诊断段异常（已吞掉，不影响诊断包其余部分）：{ex.Message}"); }

            return sb.ToString();
        }
        /// <summary>
        /// Formats board evidence and the whitelist verdict. The match itself is decided by
        /// BoardWhitelist.Matches from the chosen product string alone; this method only reports
        /// what was read and how it was judged.
        /// </summary>
        private static void AppendWhitelist(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ① 机型白名单（⭐ 判宝龙达**只看板号** ⛔ 不看是不是蛟龙、⛔ 不看 30/40 系）──");
            // ⭐ 先把「板号从哪一枚字段读出来」钉下来：registry / WMI 各自原始值当场落日志
            BoardWhitelist.BoardProductEvidence evidence = BoardWhitelist.GetBoardProductEvidence();
            string product = evidence.Product;
            // ⭐ MRID6 系全覆盖：命中 `MRID6`（蛟龙16 · 2026-10-17 真机）/ `MRID6-23` / `MRID6-*` 全部返回 true
            bool inWhitelist = BoardWhitelist.Matches(product);
            // The same evidence and verdict also go to the runtime log, so the log and this report
            // describe the same decision.
            BoardWhitelist.LogEvidence(evidence, inWhitelist);
            sb.AppendLine($"板号取证：reg.BaseBoardProduct={EvidenceShown(evidence.RegBaseBoard)}" +
                          $" · wmi.BaseBoard.Product={EvidenceShown(evidence.WmiBaseBoard)}" +
                          $" · SystemProductName={EvidenceShown(evidence.RegSystemProduct)}" +
                          $" · Model={EvidenceShown(evidence.WmiModel)}");
            // An empty product or source is printed as a placeholder instead of a blank, so that
            // field still shows up in the report.
            sb.AppendLine($"最终采用板号 = {(product.Length == 0 ? "（读不到）" : product)}" +
                          $" · 命中来源 = {(evidence.Source.Length == 0 ? "(无)" : evidence.Source)}");
            // The explanation line repeats the product and source in both outcomes. A non-matching
            // board is labelled as handled by the non-whitelisted path.
            string source = inWhitelist
                ? $"板号「{product}」⭐ 命中宝龙达白名单 ✅（来源={evidence.Source}）"
                : $"板号「{product}」（来源={evidence.Source}）⛔ 不在宝龙达白名单 ⇒ 按同方/GCU 处理 ✅";
            sb.AppendLine($"白名单判定 = {(inWhitelist ? "✅ 命中 ⇒ 本机可认作宝龙达" : "⛔ 未命中 ⇒ 本机按同方/GCU 处理")}");
            sb.AppendLine($"判定说明 = {source}");
            sb.AppendLine("⭐ 判据依据：⭐ 宝龙达板号为 `MRID6`（⭐ 裸板号 · 2026-10-17 真机：蛟龙16 · 6800H＋3070Ti）、`MRID6-23`（⭐ 40 系 · 蛟龙16Pro · 真机证实）、`MRID6-*`（⭐ 后续变体）；⛔ 同方机型实测板号为 GM5HG0A / GM6IX8B / KUANGSHI-* / YAOSHI-* / Standard ⇒ ⭐ 均**不命中** ✅");
            sb.AppendLine("⚠\uFE0F 历史踩坑（⭐ 2026-10-17）：⭐ 旧判据只认「精确 `MRID6-23`」＋「前缀 `MRID6-`」⇒ ⭐ **裸 `MRID6` 两条都不命中** ❌ ⇒ ⭐ 整台机退回 legacy 后端 ⇒ ⭐ 一堆功能「点了没反应」⚠\uFE0F（⭐ 现已修复：⭐ 裸 `MRID6` 精确命中 ✅）");
            sb.AppendLine("⚠\uFE0F 仍待逐台证实的：⭐ `MRID6-*` 里**除 `MRID6` / `MRID6-23` 之外**的变体（⭐ 这两个已真机证实 ✅）⇒ ⭐ 若某个变体其实是同方模具，⭐ 届时把它加进排除表 ✅");
        }

        /// <summary>⭐ 诊断口径：空串显示为「（空）」，避免被误读成「没采集」。</summary>
        private static string EvidenceShown(string value) => value.Length == 0 ? "（空）" : value;

        /// <summary>
        /// ⭐ 注册表 `HARDWARE\DESCRIPTION\System\BIOS\BaseBoardProduct` —— 系统与 Windows 诊断主口径 ✅
        /// ⭐ 纯只读（只打开只读句柄）✅
        /// </summary>
        private static string ReadBaseBoardProduct()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS", writable: false);
                return ((k?.GetValue("BaseBoardProduct") as string) ?? string.Empty).Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// ① b `root\WMI:MICommonInterface` —— ⭐ 宝龙达识别链的**第一步** ⚠
        /// ⭐ 必须在能否采集到判断链（板号白名单 ⇒ 能力探测 ⇒ WMI 后端启动）之前就落地，
        ///    否则出问题的用户送来的诊断包里，根本分不清是「类没了」还是「别的环节挂了」 ⚠
        /// ⛔ 枚举类是元数据操作：不调用任何方法（⛔ 不向 EC / WMI 下发指令）✅
        /// </summary>
        private static void AppendWmiClassProbe(StringBuilder sb)
        {
            // The section heading is written before the probe, so the heading is present even when
            // the probe throws.
            sb.AppendLine();
            sb.AppendLine("── ①b `root\\WMI:MICommonInterface`（⭐ 宝龙达识别链的**第一步** ⚠\uFE0F）──");
            sb.AppendLine("⭐ 用途：⭐ 这个类**在不在**，直接决定我们能否认出宝龙达 ✅");
            sb.AppendLine("⚠\uFE0F 已知成因：⭐ 群里反馈 **卸载官方控制台（JiaoLong Control）后可能消失** ⚠\uFE0F（⭐ 新增本段就是为了证实/证伪它 ✅）");
            try
            {
                // Calling Get on a ManagementClass forces WMI to bind the class definition. Only
                // InvalidClass and NotFound count as "class absent". Any other ManagementException
                // or error falls to the outer catch and is reported as a probe exception instead.
                using (var mi = new ManagementClass("root\\WMI:MICommonInterface"))
                {
                    try { mi.Get(); }
                    // ⭐ 0x80041010 = WBEM_E_INVALID_CLASS · 0x80041002 = WBEM_E_NOT_FOUND（不同版本都可能出现）
                    catch (ManagementException mex) when (mex.ErrorCode == ManagementStatus.InvalidClass || mex.ErrorCode == ManagementStatus.NotFound)
                    {
                        sb.AppendLine("类存在性 = ⛔ **不存在** ❌ ⇒ ⭐ ⭐ **这就是认不出宝龙达的原因** ✅");
                        sb.AppendLine("   ⇒ ⭐ 运行时也会有一条【默认级别可见】的日志（⭐ 仅板号为 `MRID6-*` 候选时打 ✅）");
                        AppendSideEvidence(sb);
                        // This path appends the side evidence itself and then returns early.
                        // Together with the call after the outer try, the side evidence appears
                        // once on every path.
                        return;
                    }
                    sb.AppendLine("类存在性 = ✅ 存在 ⇒ ⭐ 第一步通过 ✅");
                    // ⭐ GUID 限定符
                    try
                    {
                        // Reads the Guid qualifier from the class definition. A missing qualifier
                        // or a failed read becomes its own line and does not stop instance
                        // enumeration.
                        object guid = mi.Qualifiers["Guid"]?.Value;
                        sb.AppendLine($"类 GUID = {guid?.ToString() ?? "（⚠\uFE0F 无 GUID 限定符）"}");
                    }
                    catch { sb.AppendLine("类 GUID = （读取失败）"); }

                    // ⭐ 实例枚举 —— 类在但**没有任何实例**时，WMI 方法调用同样会失败
                    try
                    {
                        int count = 0;
                        // Lists each instance with a running index and its relative path; an
                        // instance without a path prints a placeholder. A count of zero is flagged
                        // separately, because method calls need an instance even when the class
                        // exists.
                        using (ManagementObjectCollection instances = mi.GetInstances())
                        {
                            foreach (ManagementBaseObject inst in instances)
                            {
                                string relative = (inst as ManagementObject)?.Path?.RelativePath;
                                sb.AppendLine($"  实例[{count}] = {(string.IsNullOrEmpty(relative) ? "（无路径）" : relative)}");
                                count++;
                            }
                            sb.AppendLine($"实例个数 = {count}" + (count == 0 ? " ⚠\uFE0F ⇒ 类在但**没有任何实例**（⭐ 识别同样会失败 ⚠\uFE0F）" : " ✅"));
                        }
                    }
                    catch (Exception ex) { sb.AppendLine($"实例枚举失败 = {ex.Message}"); }
                }
            }
            catch (Exception ex) { sb.AppendLine($"类探测异常 = {ex.Message}"); }

            // Reached after the success path or after the outer catch, so the side evidence is
            // written whether the class probe worked or threw.
            AppendSideEvidence(sb);
        }

        /// <summary>
        /// ⭐ 「卸载官方控制台后消失」要落脚到的旁证 ⚠
        ///    ① 官方控制台（JiaoLong Control）的目录与驱动文件在不在
        ///    ② WmiAcpi.sys 在不在（⭐ ACPI MOF ⇒ WMI 类 的提供者）
        ///    ③ ACPI-WMI 映射设备（PNP0C14）在不在
        /// ⛔ 全部只读枚举 ✅
        /// </summary>
        private static void AppendSideEvidence(StringBuilder sb)
        {
            // The side-evidence checks only test for existence; a failure in the file checks does
            // not prevent the device query below.
            try
            {
                string[] files =
                {
                    @"C:\Program Files\JiaoLongControl",
                    @"C:\Program Files\JiaoLongControl\JiaoLongDriver64.sys",
                    @"C:\Windows\System32\drivers\WmiAcpi.sys",
                };
                // Both the label and the kind of check depend on the array index. Index 0 is a
                // directory and uses Directory.Exists; indexes 1 and 2 are files. Reordering the
                // array means updating both ternaries.
                for (int i = 0; i < files.Length; i++)
                {
                    string label = i == 0 ? "官方控制台目录" : i == 1 ? "官方控制台驱动" : "WmiAcpi.sys（⭐ ACPI MOF ⇒ WMI 类 的提供者 ✅）";
                    bool exists = i == 0 ? Directory.Exists(files[i]) : File.Exists(files[i]);
                    sb.AppendLine($"旁证·{label} = {(exists ? "✅ 在" : "⛔ 不在")}");
                }
            }
            catch (Exception ex) { sb.AppendLine($"旁证探测异常 = {ex.Message}"); }

            try
            {
                int count = 0;
                // The C# literal puts two backslashes into the WQL text, and WQL string parsing
                // turns them into one. LIKE therefore matches DeviceIDs that begin with
                // ACPI\PNP0C14. Each match is printed with its DeviceID and Status.
                using (var s = new ManagementObjectSearcher("root\\CIMV2", "SELECT DeviceID,Status FROM Win32_PnPEntity WHERE DeviceID LIKE 'ACPI\\\\PNP0C14%'"))
                using (ManagementObjectCollection devs = s.Get())
                {
                    foreach (ManagementBaseObject d in devs)
                    {
                        sb.AppendLine($"旁证·PNP0C14 设备[{count}] = {d["DeviceID"]} · 状态={d["Status"]}");
                        count++;
                    }
                    // When at least one device exists, the note makes clear that this still does
                    // not show the MICommonInterface class exists.
                    sb.AppendLine($"旁证·PNP0C14 设备个数 = {count}" + (count == 0 ? " ⚠\uFE0F ⇒ 连 ACPI-WMI 映射设备都没有（⭐ 少见 ⚠\uFE0F）" : " ✅（⭐ 注意：⭐ 有设备**不代表**有 `MICommonInterface` 类 ⚠\uFE0F —— ⭐ 类由**该机 BIOS 的 ACPI MOF** 定义 ✅）"));
                }
            }
            catch (Exception ex) { sb.AppendLine($"旁证·PNP0C14 设备查询失败 = {ex.Message}"); }
        }

        /// <summary>
        /// ② 限充 / 机型码读取用的 `\\.\ACPIDriver` 设备对象（UWACPIDriver）是否在位 ⚠
        /// ⛔ 这里只做文件存在性的**只读探测** ✅
        /// </summary>
        private static void AppendDriverProbe(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ② `\\.\\ACPIDriver`（⭐ UWACPIDriver）只读探测 ──");
            sb.AppendLine("⭐ 用途：⭐ 限充（EC 通道）与机型码读取都靠它 ✅");
            // There are three candidates: a device object path under GLOBALROOT, then two driver
            // file locations. Each is checked with File.Exists in its own try, so an exception
            // counts as "not present" and the remaining paths are still checked.
            string[] cand = { @"\\?\GLOBALROOT\Device\ACPIDriver", @"C:\Windows\System32\drivers\UWACPIDriver.sys", @"C:\Program Files\L-Welvolin\UWACPIDriver\UWACPIDriver.sys" };
            foreach (string p in cand)
            {
                bool exists = false;
                try { exists = File.Exists(p); } catch { }
                sb.AppendLine($"  {(exists ? "✅ 在" : "⚠\uFE0F 不在")} ： {p}");
            }
            // Device object paths are not regular files, so a "not present" on the first line is
            // expected here. Actual usability is judged outside this section.
            sb.AppendLine("⭐ 说明：⭐ 设备对象那条路径用 `File.Exists` 查不到是**正常**的 ✅（⭐ 它要走 `CreateFile` 打开 ✅）⇒ ⭐ 限充到底可不可用，⭐ 以设置页「限充」那一项**能不能点**、⭐ 以及运行日志里 `EcChargeLimit` 的探测行为为准 ✅");
        }

        /// <summary>
        /// ② b EC 版本（XRAM 0x8410~0x8413）—— ⭐ **纯只读** ✅
        /// 背景：限充可行性调研确认「蛟龙上能做限充」，但**只核对过 EC 00.28.00.00 这一个版本** ⚠
        ///       → 那个项目的原理文档指出 XRAM 地址会随固件重构变化 → 做限充前必须先核对版本 ✅
        /// 本节做的事：把 0x8410~0x8413 这四个字节的**原始读值**落到诊断包里，供核实版本号 ✅
        /// ⭐ 地址空间：0x8410 属 **XRAM**，而我们的 `\\.\ACPIDriver` 通道按文档**只覆盖 H2RAM 0x700–0x7FF** ⚠
        ///    ⇒ 本节顺带实测「该通道到底够不到 XRAM 没有」⛔ 只读 · ⛔ 不写任何寄存器 ✅
        /// 随后接 ②c `AcpiTest_MULong` 的实例枚举 ✅
        /// </summary>
        private static void AppendEcVersionProbe(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ②b EC 版本（XRAM 0x8410~0x8413）只读试读 ──");
            sb.AppendLine("⭐ 用途：限充可行性调研确认「蛟龙上能做限充」，但**只核对过 EC 00.28.00.00 这一个版本** ⚠\uFE0F");
            sb.AppendLine("   ⇒ 那个项目的原理文档指出 XRAM 地址会随固件重构变化 ⇒ 做限充前必须先核对版本 ✅");
            sb.AppendLine("⚠\uFE0F 地址空间说明：0x8410 属 **XRAM**，而我们的 `\\.\\ACPIDriver` 通道按文档只覆盖 **H2RAM 0x700–0x7FF** ⚠\uFE0F");
            sb.AppendLine("   ⇒ 本节**实测该地址到底读不读得到**（⛔ 只读 · ⛔ 不写任何寄存器）✅");

            // ⭐ 先用一个**已知属 H2RAM** 的地址（GateRegister）做对照 ⚠
            //    目的：把「通道不通」与「地址不可达」分开。
            //    ⛔ 否则两种失败长得一模一样，定位程序会白跑 ⚠
            sb.AppendLine();
            try
            {
                // The control read at GateRegister is the reference point. If it succeeds while
                // every XRAM read fails, the channel works and the address is out of reach. If it
                // also fails, the channel itself is down. The two branches near the end of this
                // method depend on this result.
                bool ctrlOk = EcChargeLimit.TryReadByteAt(EcChargeLimit.GateRegister, out int ctrl);
                sb.AppendLine($"对照读（H2RAM 已知可读 · 0x{EcChargeLimit.GateRegister:X3}）= {(ctrlOk ? $"✅ 可读，值 = {ChargeLimitEcProbe.FormatRaw(ctrl)}" : "⛔ 读不到")}");
                sb.AppendLine($"   （⭐ 对照读的作用：把「通道不通」与「地址不可达」分开 —— ⛔ 否则两种失败长得一样 ⚠\uFE0F）");

                // got holds each byte, or -1 for a failed read, so later checks can tell "not
                // read" apart from a real 0xFF.
                int[] got = new int[4];
                int okCount = 0;
                for (int i = 0; i < 4; i++)
                {
                    // The four version bytes 0x8410 to 0x8413 are read in order, one call each. A
                    // failure does not stop the loop.
                    int addr = 0x8410 + i;
                    bool ok = EcChargeLimit.TryReadByteAt(addr, out int value);
                    got[i] = ok ? value : -1;
                    if (ok) okCount++;
                    sb.AppendLine($"试读 XRAM 0x{addr:X4} = {(ok ? $"✅ 可读，原始字节 = {ChargeLimitEcProbe.FormatRaw(value)}" : "⛔ 读不到")}");
                }
                sb.AppendLine();
                // ⭐ 统计读到 0xFF 的字节数 —— 两份实机包里版本字节都读到了，但全是 0xFF
                //    ⚠\uFE0F 这是「通道工作、但地址未映射 / 读到了填充值」，不能当成版本号 ⚠
                int ffCount = 0;
                // Counts only real 0xFF bytes; -1 entries for failed reads never match.
                for (int i = 0; i < got.Length; i++) if (got[i] == 0xFF) ffCount++;
                // ⭐ 判据 = 「4 字节全读到且全不是 0xFF」
                //    ⚠\uFE0F 原判据只看读没读到，把「读到了 FF」也当成功 ⇒ 给出假阳性结论 ⚠
                bool looksLikeFill = okCount == got.Length && ffCount == got.Length;
                // Branches are checked in this order: all four read and not all fill, then all
                // fill, then partial, then none read with a working control read, then nothing at
                // all. Example: got = {0x00,0x28,0x00,0x00} gives okCount 4 and ffCount 0, so the
                // version prints as 00.28.00.00.
                if (okCount == got.Length && !looksLikeFill)
                {
                    var sb2 = new StringBuilder();
                    // Joins the four bytes as two-digit upper-case hex separated by dots, with no
                    // BCD or decimal conversion. Every entry is a real byte here, because this
                    // branch needs all four reads to have succeeded.
                    for (int i = 0; i < got.Length; i++) { if (i > 0) sb2.Append('.'); sb2.Append(got[i].ToString("X2")); }
                    sb.AppendLine($"结论 = ✅ **EC 版本可读** ⇒ EC 版本 = {sb2}");
                    if (ffCount > 0)
                        sb.AppendLine($"   ⚠\uFE0F **但其中有 {ffCount} 个字节是 0xFF** ⇒ 疑似填充值混入，请以**原始字节**为准、⛔ 别直接当版本号用 ⚠\uFE0F");
                    sb.AppendLine("   ⚠\uFE0F 解析口径：按 4 字节【十六进制】逐字节拼（如 00.28.00.00）—— ⛔ 不做 BCD/十进制猜测 ✅");
                }
                else if (looksLikeFill)
                {
                    sb.AppendLine("结论 = ⚠\uFE0F **读到了、但四个字节全是 0xFF ⇒ 疑似「未映射填充值」，⛔ 不能当成 EC 版本** ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ 关键结论：**IOCTL 返回成功并不代表地址可达** —— 本通道对窗口外的地址");
                    sb.AppendLine("      不报错、而是回 0xFF ✅（与既有 0x0770 / 0x087F 的 0xFF 是同一个签名 ⚠\uFE0F）");
                    sb.AppendLine("   ⇒ ⚠\uFE0F 两种可能、**本通道分不开**：");
                    sb.AppendLine("      ① 该地址在本机**未映射**（⚠\uFE0F 本机是同方翼龙15Pro，EC 未必是蛟龙的 IT5570）；");
                    sb.AppendLine("      ② 该地址真实值就是 0xFF（⚠\uFE0F 四个字节全 FF 不像版本号）。");
                    sb.AppendLine("   ⇒ ⭐ 因此本通道**无法回答「EC 版本是多少」**；要拿到真值需要：");
                    sb.AppendLine("      ① ⭐ 在**蛟龙（宝龙达）真机**上跑本节（那才是该地址的目标机型 ✅）；");
                    sb.AppendLine("      ② ⭐ 或改用**端口 I/O** 通道（0x62/0x66 · 需 PawnIO 自建模块）⚠\uFE0F");
                    sb.AppendLine("         ⛔ 不要为此引入 WinRing0 / inpoutx64（合规不允许）· 宝龙达用内嵌厂商驱动 ⚠\uFE0F");
                }
                else if (okCount > 0)
                {
                    // Partial reads give only a count, for example 2/4; the raw bytes were already
                    // listed line by line above.
                    sb.AppendLine($"结论 = ⚠\uFE0F **部分可读（{okCount}/4 字节）** ⇒ 版本号无法可靠解析，请以上面的原始字节为准 ⚠\uFE0F");
                }
                else if (ctrlOk)
                {
                    // ⭐ 对照读成功、而 0x8410 全失败 —— 这才是「地址不可达」的确证 ⇒ 不是「通道坏」也不是「机型不支持」⚠
                    sb.AppendLine("结论 = ⛔ **地址不可达** —— 对照读成功而 0x8410 全失败 ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ 说明现有 `\\.\\ACPIDriver`（H2RAM 0x700–0x7FF）通道**到不了 XRAM 0x8410** ✅");
                    sb.AppendLine("   ⇒ ⭐ 要读它需要【另一条通路】：EC 端口 I/O（0x62/0x66 · 需 PawnIO 自建模块）");
                    sb.AppendLine("      ⛔ 不是我们现在这条 —— 也 ⛔ 不要为此引入 WinRing0/inpoutx64（合规不允许）⚠\uFE0F");
                }
                else
                {
                    sb.AppendLine("结论 = ⛔ **通道不可用** —— `\\.\\ACPIDriver` 打不开、或 IOCTL 读全线失败 ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ 这与地址无关：先解决驱动（`UWACPIDriver.sys` 未装/未加载，或权限不足）✅");
                    sb.AppendLine("   ⇒ ⚠\uFE0F 蛟龙（宝龙达）真机**预期就是这一条**（`CreateFile` 返回 `Win32 error 2`）✅");
                }
            }
            catch (Exception ex) { sb.AppendLine($"EC 版本试读异常 = {ex.Message}"); }

            // This call is outside the try, so ②c is written right after ②b even when ②b threw.
            AppendAcpiTestMuLongProbe(sb);
        }

        /// <summary>
        /// ② d EC 端口 I/O（PawnIO `LpcACPIEC` 模块）—— ⭐ 先读交叉校验（SOC 0x847C / 模式 0x83C0），
        ///    再读 XRAM 0x8410~0x8413 的 EC 版本 ✅
        /// ⛔ 全程只读：只发 0x92 读命令 · ⛔ 绝不发 0x93 写 ✅
        /// </summary>
        private static void AppendEcPortIoProbe(StringBuilder sb)
        {
            // Local formatter shared by every read in this section. On failure it prints only
            // "读不到" and never the out value.
            static string DescribeRead(bool ok, int value) => ok ? $"✅ 读得 {ChargeLimitEcProbe.FormatRaw(value)}" : "⛔ 读不到";

            sb.AppendLine();
            sb.AppendLine("── ②d EC 端口 I/O（PawnIO LpcACPIEC 模块 · 只读）──");
            sb.AppendLine("⭐ 与 ②b 的关系：②b 已实测证明既有 `\\.\\ACPIDriver`（H2RAM 0x700–0x7FF）**到不了 XRAM** ⚠\uFE0F");
            sb.AppendLine("   ⇒ 本节走**第二条通路**：PawnIO `LpcACPIEC` 模块的 **ACPI EC 端口 I/O**");
            sb.AppendLine("     （0x62 数据 · 0x66 状态/命令 · 命令 0x92 读）—— ⭐ 开源限充项目与厂商控制台用的就是这类通道 ✅");
            sb.AppendLine("⚠\uFE0F 合规：PawnIO 模块 LGPL-2.1-or-later（**可分发** · 已内嵌 ＋ NOTICE ＋ LICENSES\\LGPL-2.1.txt）");
            sb.AppendLine("   ⛔ 不引入 WinRing0（签名已过期 ＋ 微软易受攻击驱动列表）· ⛔ 不引入 inpoutx64（不属于宝龙达通道）✅");
            sb.AppendLine("   ⭐ 模块本身**只放行端口 0x62/0x66**，超出即拒绝 ✅");
            sb.AppendLine("⛔ 全程只读：只发 0x92 读命令 · ⛔ 绝不发 0x93 写 · ⛔ 不改任何寄存器 ✅");
            sb.AppendLine();
            sb.AppendLine("⭐⭐ **读取顺序（2026-10-16 修正）**：⭐ **先读交叉校验（SOC / 模式）、再读版本号** ⚠\uFE0F");
            sb.AppendLine("   理由：⭐ 版本号可能是任意数据，而 **SOC 必须落在 0~100、模式必须是 0/2/0x48** ——");
            sb.AppendLine("   这两个才是「**是不是真的在跟一颗 IT5570 对话**」的判据 ⇒ ⭐ 最有价值、必须最先拿到 ✅");
            sb.AppendLine("   ⚠\uFE0F 原顺序把版本号放前面：实测第 4 个版本字节超时后，两条交叉校验**全部丢失** —— 已修正 ✅");
            sb.AppendLine("⭐⭐ **中毒条件（2026-10-16 修正）**：⭐ 读的软失败**只标记该地址、继续读后面的** ✅");
            sb.AppendLine("   （⭐ 连续读失败达 3 次才升级为全局中毒 ⇒ ⭐ 未达上限说明只是**个别地址**不响应，⛔ 不是通道坏了 ✅）");
            sb.AppendLine("   ⚠\uFE0F 写路径 / 白名单违规 / 异常 ⇒ **仍立即中毒**（保守，护栏不动）✅");
            sb.AppendLine("⭐⭐ **第 4 字节「间歇超时」的排查结论（2026-10-16 A/B 实测）**：");
            sb.AppendLine("   ⚠\uFE0F 曾怀疑「背靠背连发导致命令被丢弃」（ACPI 规范确有事务间隔要求）⇒ ⭐ 于是做了 A/B：");
            sb.AppendLine("      · 加 5ms 间隔：4 字节全读到 ✅（1 次）");
            sb.AppendLine("      · 不加间隔：4 字节全读到 ✅（2 次）· 第 4 字节超时 ⛔（1 次）");
            sb.AppendLine($"   ⇒ ⭐ **加不加都会间歇性超时** ⇒ ⭐ 延迟**不是**成因、也**不是**有效缓解");
            sb.AppendLine("      ⇒ ⛔ **未采用**该缓解（当前事务间隔 = 0ms ⇒ 即**不做额外等待**）");
            sb.AppendLine("   ⭐ 决定性旁证：**超时那一刻 `0x66` 的状态字节 = `0x00`（OBF=0 且 IBF=0）**");
            sb.AppendLine("      ⇒ ⭐ **EC 已取走我们写入的字节（IBF 已清），只是没给出数据字节（OBF 从未置位）**");
            sb.AppendLine("      ⇒ ⭐ 这是「**EC 未在 250ms 内应答**」的签名，⛔ 不是「命令被丢弃」的签名 ⚠\uFE0F");
            sb.AppendLine("   ⇒ ⭐ 故**不改**超时逻辑；⭐ 真正的保障是上面的**分级中毒**：");
            sb.AppendLine("      即使某地址超时，⭐ 交叉校验也已先拿到、且**不会作废整节** ✅");
            sb.AppendLine("   ⚠\uFE0F 若在蛟龙真机上仍复现 ⇒ ⭐ 候选方向是**放长超时**（250→500ms）或该地址未实现；");
            sb.AppendLine("      ⚠\uFE0F 两者都要**真机再加证据**，⛔ 不在这里猜 ⚠\uFE0F");
            sb.AppendLine();
            try
            {
                sb.AppendLine($"PawnIO 驱动 = {EcPortIo.DescribePawnInstalled()}");
                sb.AppendLine();

                // ── ① 交叉校验（⭐ 先读：它才是「地址映射对不对」的判据 ✅）──
                sb.AppendLine("① **交叉校验**（⭐ 先读：它才是「地址映射对不对」的判据 ✅）");
                // SOC is read first and mode second, before any version byte, so both cross-checks
                // are already in hand if a later read times out. After a failed read,
                // EcPortIo.LastReadFailure is fetched right away, so the reason printed belongs to
                // that read.
                bool socOk = EcPortIo.TryReadByte(0x847C, out int soc);
                sb.AppendLine($"   0x847C（SOC，合理区间 0~100）= {DescribeRead(socOk, soc)}"
                            + (socOk ? (soc >= 0 && soc <= 100 ? " ⇒ ✅ **在合理区间**" : " ⇒ ⚠\uFE0F **超出合理区间**（地址映射可疑）")
                                     : $"　（原因：{EcPortIo.LastReadFailure}）"));
                bool modeOk = EcPortIo.TryReadByte(0x83C0, out int mode);
                sb.AppendLine($"   0x83C0（模式，合理值 0/2/0x48）= {DescribeRead(modeOk, mode)}"
                            + (modeOk ? (mode == 0 || mode == 2 || mode == 0x48 ? " ⇒ ✅ **命中合理值**" : " ⇒ ⚠\uFE0F **未命中合理值**（地址映射可疑）")
                                      : $"　（原因：{EcPortIo.LastReadFailure}）"));
                // ⭐ 「地址映射已确认」= SOC 与模式都落在合理值内
                bool mapConfirmed = (socOk && soc >= 0 && soc <= 100)
                                 && (modeOk && (mode == 0 || mode == 2 || mode == 0x48));
                sb.AppendLine($"   ⇒ **地址映射判据** = {(mapConfirmed ? "✅ **已确认**（SOC 与模式双双落在合理值内 ⇒ ⭐ 确实在与 EC 对话 ✅）" : "⚠\uFE0F **未确认** ⇒ ⭐ 下面即使读到「看似合理」的版本号，也**不能当真** ⚠\uFE0F")}");
                sb.AppendLine();

                // ── ② EC 版本 ──
                sb.AppendLine("② **EC 版本**（XRAM 0x8410~0x8413）");
                // Same layout as ②b: -1 marks a failed read. ffCount is raised only inside the
                // success branch, so failures never count as fill.
                int[] got = new int[4];
                int okCount = 0, ffCount = 0;
                for (int i = 0; i < 4; i++)
                {
                    int addr = 0x8410 + i;
                    bool ok = EcPortIo.TryReadByte(addr, out int v);
                    got[i] = ok ? v : -1;
                    if (ok) { okCount++; if (v == 0xFF) ffCount++; }
                    sb.AppendLine($"   0x{addr:X4} = {DescribeRead(ok, v)}" + (ok ? "" : $"　（原因：{EcPortIo.LastReadFailure}）"));
                }
                sb.AppendLine();

                sb.AppendLine($"通道 = {EcPortIo.DescribeChannel()}");
                // A negative LastStatusSeen means no status byte was recorded, and the status
                // lines are left out. Otherwise bit0 is OBF and bit1 is IBF. For example, 0x00
                // means the EC took the written byte but never offered a data byte.
                int ls = EcPortIo.LastStatusSeen;
                if (ls >= 0)
                {
                    sb.AppendLine($"   最近一次 0x66 状态字节 = {ChargeLimitEcProbe.FormatRaw(ls)}（bit0=OBF「EC 已给出可读字节」· bit1=IBF「EC 未取走我们写入的字节」）");
                    sb.AppendLine("   ⭐ 用途：把「EC 根本不响应」与「EC 卡住不取走」分开 ✅");
                }
                sb.AppendLine();

                // ⭐ 裁决
                bool allRead = okCount == 4;
                bool allFF = allRead && ffCount == 4;
                // mapConfirmed is tested first. An unconfirmed map overrides the verdict even when
                // all four version bytes were read, because plausible-looking bytes prove nothing
                // without the cross-check. Example: a confirmed map with bytes 00,21,00,00 reaches
                // the next branch and prints 00.21.00.00.
                if (!mapConfirmed)
                {
                    sb.AppendLine("结论 = ⚠\uFE0F **地址映射未确认** ⇒ ⭐ 本节的版本号**不足以判定 EC 版本** ⚠\uFE0F");
                    sb.AppendLine("   ⇒ 判据是**值本身合理**（SOC 0~100 · 模式 0/2/0x48），⛔ 不是「调用没报错」");
                    sb.AppendLine("      —— ⭐ 这正是 ②b 那条「全 0xFF 填充值」教训的延伸 ✅");
                    // These three extra lines appear only when at least one version byte was read;
                    // they separate "mechanism works" from "layout differs".
                    if (okCount > 0) sb.AppendLine($"   ⇒ ⚠\uFE0F 但版本字节读到了 {okCount}/4（值见上）⇒ ⭐ **端口通道机制是工作的** ✅；");
                    if (okCount > 0) sb.AppendLine("      只是**该机的 XRAM 布局与本节的假设不一致** ⚠\uFE0F");
                    if (okCount > 0) sb.AppendLine("      （⭐ 本机是同方翼龙15Pro · EC 未必是蛟龙的 IT5570 ⇒ ⭐ 对本机而言这可能是**正常**结果 ✅）");
                    sb.AppendLine("   ⇒ ⭐ **请以蛟龙（宝龙达）真机的结果为准** ✅");
                }
                else if (allRead && !allFF)
                {
                    var sb2 = new StringBuilder();
                    for (int i = 0; i < got.Length; i++) { if (i > 0) sb2.Append('.'); sb2.Append(got[i].ToString("X2")); }
                    sb.AppendLine($"结论 = ✅ **地址映射已确认 ＋ EC 版本可读（端口通道）** ⇒ EC 版本 = {sb2}");
                    if (ffCount > 0) sb.AppendLine($"   ⚠\uFE0F 但其中有 {ffCount} 个字节是 0xFF ⇒ ⭐ 请以**原始字节**为准 ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ 这正是 ②b 那条 H2RAM 通道**读不到**的东西 ⇒ ⭐ **端口通道是有效通路** ✅");
                    sb.AppendLine("   ⚠\uFE0F 版本号口径提醒：⭐ 以**真机读数**为准 —— 那个开源项目实测记 `00.21`、");
                    sb.AppendLine("      README 却写 `00.28`、脚本支持列表里连 `00.21` 都没有 ⇒ ⛔ 别只认某一个版本 ⚠\uFE0F");
                }
                else if (allRead && allFF)
                {
                    sb.AppendLine("结论 = ⚠\uFE0F **地址映射已确认、但四个版本字节全是 0xFF** ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ 说明**端口读写机制与地址映射都是工作的**（SOC/模式已落在合理值内）✅");
                    sb.AppendLine("   ⇒ 但 0x8410~0x8413 在该机**读不到真实版本**（该固件未实现该处、或值本就是 FF）");
                    sb.AppendLine("   ⇒ ⭐ 请以**蛟龙（宝龙达）真机**的结果为准 ✅");
                }
                else if (okCount > 0)
                {
                    sb.AppendLine($"结论 = ⚠\uFE0F **部分可读（{okCount}/4 字节）** ⇒ 版本号无法可靠解析，请以上面原始字节为准 ⚠\uFE0F");
                    sb.AppendLine("   ⭐ 未读到的字节见上面的「原因：」—— ⭐ 它**不影响**已读到的字节、也**不影响**交叉校验 ✅");
                    sb.AppendLine("      （⭐ 这正是本次修正的目的：⛔ 不再让一个地址超时就作废整节 ⚠\uFE0F）");
                }
                else
                {
                    sb.AppendLine("结论 = ⛔ **端口通道不通** —— 4 个字节一个都没读到 ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ 与 ②b 的失败**不同**：端口通道有超时与中毒机制，");
                    sb.AppendLine("     ⭐ 具体卡在哪看上面「通道 =」那一行（驱动未装 / 模块未装载 / 已中毒）✅");
                    sb.AppendLine("   ⇒ ⭐ 若「PawnIO 驱动 = ⛔ 未安装」⇒ ⭐ 需用户**显式点击**安装（见 Install-PawnIO.ps1）");
                    sb.AppendLine("     ⛔ 我们**不分发** PawnIO 驱动本体（GPL-2.0），只分发 LGPL 的**模块** ✅");
                }
                sb.AppendLine("⭐ 如实说明：本节**只读**（只发 0x92）· ⛔ 未发 0x93 写 · ⛔ 未改任何寄存器 ✅");
            }
            catch (Exception ex) { sb.AppendLine($"EC 端口 I/O 试读异常 = {ex.Message}"); }
        }

        /// <summary>
        /// ⭐ 当场真机读出的 H2RAM 0x740 / 0x741 / 0x766 / 0x767（用于对照实验）
        /// </summary>
        private static string DescribeH2RamSample()
        {
            (int addr, string label)[] pairs =
            {
                (0x740, "ProjectID"),
                (0x741, ""),
                (0x766, "键盘灯判据"),
                (0x767, "触发锁存"),
            };
            // Reads the four H2RAM bytes through the ACPIDriver channel. They match the
            // standard-space addresses 0x40, 0x41, 0x66 and 0x67 offset by 0x700, which the ②e
            // probe reads for comparison. Each entry looks like `0x740`(ProjectID)=**0xNN**. An
            // empty label leaves out the parentheses, and a failed read prints a marker instead of
            // a value.
            var sb = new StringBuilder();
            foreach (var p in pairs)
            {
                string head = $"`0x{p.addr:X3}`" + (p.label.Length == 0 ? string.Empty : $"({p.label})");
                if (AcpiDriverEc.TryReadByte(p.addr, out byte v)) sb.Append($"{head}=**0x{v:X2}** ");
                else sb.Append($"{head}=**读不到** ");
            }
            // Every entry ends with a space, so the trailing one is trimmed before returning.
            return sb.ToString().TrimEnd();
        }

        // ─────────────────────────────────────────────────────────────
        // ②e EC ACPI 标准空间（0x00~0xFF · 单字节）· 只读
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// ②e EC 标准 ACPI 9-bit 协议实测位置 —— 2026-10-16（真机）
        /// <para>⭐ 它回答的问题：EC 的地址空间【不止一套】⚠</para>
        /// <para>· 0x92/0x93 这条路 = 厂商 XRAM mailbox，用的是【双字节地址】（0x8150 / 0x8410 / 0x847C）⇒ ②d 那节</para>
        /// <para>· 0x80/0x81 这条路 = 【标准 ACPI EC 协议】，用的是【单字节地址】（0x9A 键盘背光 / 0xE4 散热模式）⇒ ⭐ 本节</para>
        /// <para>之前所有失败实验都是往 XRAM 那条路怼 0x9A —— ⭐ 地址空间不同 = 本来就不可能读对。</para>
        /// <para>⚠ 本机 EC 型号**未必**与开发样本机相同 ⇒ 标准空间里有没有 `0x9A`，⛔ **不能断言**，要以本节实测为准。</para>
        /// </summary>
        private static void AppendEcStandardSpaceProbe(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ②e EC **ACPI 标准空间**（0x00~0xFF · 命令 0x80 · 单字节）只读试读 ──");
            sb.AppendLine("⭐ 为什么要单独一节：EC 的地址空间【不止一套】⚠\uFE0F");
            sb.AppendLine("   · 0x92/0x93 → 厂商 **XRAM mailbox**，用【双字节】地址（0x8150 / 0x8410 / 0x847C）← ②d 那节");
            sb.AppendLine("   · 0x80/0x81 → **ACPI 标准空间**，用【单字节】地址（0x9A 键盘背光 / 0xE4 散热模式）← 本节");
            sb.AppendLine("⭐⭐ 依据：标准 ACPI EC 读协议 ✅");
            sb.AppendLine("   `0x66←0x80(RD_EC)` → `0x62←(byte)reg` → 读 `0x62`（⭐ 单字节地址 ✅）");
            sb.AppendLine("   EC 物理窗口 256 字节 ⇒ 映射的正是这 256 字节标准空间 ✅");
            sb.AppendLine("   ⇒ ⭐ 这解释了此前用 0x92 读键盘背光**为何怎么都不对**：⭐ **地址空间不同** ✅");
            sb.AppendLine("⛔ 全程只读：只发 0x80 · ⛔ 绝不发 0x81（写）· ⛔ 不改任何寄存器 ✅");
            sb.AppendLine();
            sb.AppendLine("⭐⭐ **对照实验（用来判定两套地址空间的关系）**：");
            // The H2RAM sample is taken here, through a different channel and before the
            // standard-space reads below. The two sets of values are therefore read moments apart,
            // not at the same instant.
            sb.AppendLine($"   本机 H2RAM 现读：{DescribeH2RamSample()}");
            sb.AppendLine("   ⇒ ⭐ 若本节 `0x40`/`0x41`/`0x66`/`0x67` 读出**同样的值**，即说明");
            sb.AppendLine("      **H2RAM 窗口 ≡ 标准空间 ＋ 0x700** ✅；⛔ 若不同，则两套确为**互相独立**的地址空间 ⚠\uFE0F");
            sb.AppendLine();
            try
            {
                sb.AppendLine($"PawnIO 驱动 = {EcPortIo.DescribePawnInstalled()}");
                sb.AppendLine();

                // ① 键盘背光等级 0x9A（⚠\uFE0F 本机 EC ≠ IT5570 ⇒ 本机读到的值**不能**当蛟龙的真值）
                //    ⭐ 合理值 0~3 · 0=关灯
                var probes = new (int addr, string label)[]
                {
                    (0x9A, "键盘背光等级（合理值 0~3 · ⭐ 0 = 关灯）"),
                    (0xE4, "散热模式（合理值 0~3）"),
                    (0x9B, "CPU 风扇转速 高字节"),
                    (0x9C, "CPU 风扇转速 低字节"),
                    (0x40, "⭐对照：H2RAM 0x740（ProjectID）"),
                    (0x41, "⭐对照：H2RAM 0x741"),
                    (0x66, "⭐对照：H2RAM 0x766（键盘灯判据）"),
                    (0x67, "⭐对照：H2RAM 0x767（触发锁存）"),
                };
                // Each of the eight single-byte addresses is read with the standard-space read.
                // The first four are the targets; the last four are the H2RAM comparison addresses
                // minus 0x700. A failed read prints the channel's last failure reason right away.
                int okCount = 0;
                foreach (var p in probes)
                {
                    bool ok = EcPortIo.TryReadByteAcpi(p.addr, out int v);
                    if (ok) okCount++;
                    sb.AppendLine($"   0x{p.addr:X2} {p.label} = {(ok ? $"✅ {ChargeLimitEcProbe.FormatRaw(v)}" : "⛔ 读不到")}" + (ok ? "" : $"　（原因：{EcPortIo.LastReadFailure}）"));
                }
                sb.AppendLine();
                sb.AppendLine($"通道 = {EcPortIo.DescribeChannel()}");
                sb.AppendLine();
                // One success is enough for the "channel usable" verdict. For example, one byte
                // out of eight prints 1/8. No value is checked for plausibility here.
                if (okCount == 0)
                {
                    sb.AppendLine("结论 = ⛔ **标准空间一个字节都没读到** ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ 具体卡在哪看上面「通道 =」那一行（驱动未装 / 模块未装载 / 已中毒）✅");
                }
                else
                {
                    sb.AppendLine($"结论 = ✅ 读到了 {okCount}/{probes.Length} 个字节 ⇒ ⭐ **ACPI 标准空间通道（命令 0x80 · 单字节地址）可用** ✅");
                    sb.AppendLine("   ⭐ 这**才是**键盘背光 `0x9A` 所在的那套地址空间 ⚠\uFE0F（②d 那套 XRAM **够不到**它）");
                    sb.AppendLine("   ⚠\uFE0F 但本机 EC 型号**未必**与开发样本机相同");
                    sb.AppendLine("      ⇒ ⭐ `0x9A` 在**本机**是否等于「键盘背光等级」**尚不能断言** ⚠\uFE0F");
                    sb.AppendLine("      ⇒ ⭐ 请以**该机型真机**读数为准；真机上还应做「改亮度前后各读一次」的对比 ✅");
                }
                sb.AppendLine("⭐ 如实说明：本节**只读**（只发 0x80）· ⛔ 未发 0x81 写 · ⛔ 未改任何寄存器 ✅");
            }
            catch (Exception ex) { sb.AppendLine($"EC 标准空间试读异常 = {ex.Message}"); }
        }

        // ─────────────────────────────────────────────────────────────
        // ②f EC LPC/SuperIO 寄存器窗口（0x4E/0x4F · slot 1）· 只读
        // ─────────────────────────────────────────────────────────────

        /// <summary>
        /// ②f 读一个槽位的一个单字节 EC 地址、压成一格文本 —— 供 slot0/slot1 对照表使用
        /// <para>守护异常（ArgumentException / InvalidOperationException / TimeoutException）
        /// 落到「读不到」格里，⛔ 绝不让诊断包本身崩掉 ✅</para>
        /// </summary>
        private static string ReadOneSlotForCompare(ulong slot, int address)
        {
            // Any exception becomes a cell that names the exception type, so one bad slot or
            // address does not abort the comparison table. A successful read prints ✅ followed by
            // the byte as two hex digits.
            try
            {
                if (EcLpcIo.TryReadByteOnSlot(slot, address, out int v))
                    return $"✅ 0x{v:X2}";
                return "⛔ 读不到";
            }
            catch (Exception ex)
            {
                return $"⛔ 异常({ex.GetType().Name})";
            }
        }

        /// <summary>按**显示宽度**补空格 —— CJK 与符号计 2 格（⚠\uFE0F C# 里 1 个 CJK 字符也只有 1 个 .Length ⇒ 不补宽就全歪）</summary>
        private static string PadTo(string text, int width)
        {
            // Display width is counted per UTF-16 char. Chars in the listed CJK, fullwidth and
            // symbol ranges count as 2 columns, all others as 1. Characters outside the BMP are
            // two surrogate chars and count as 1 each. Example: "风扇 2" is 2+2+1+1 = 6, so padding
            // to 28 adds 22 spaces. Text at or beyond the width is returned unchanged, which
            // shifts the later columns right. Null is treated as empty.
            string s = text ?? string.Empty;
            int w = 0;
            foreach (char c in s)
                w += (c >= 0x1100 && c <= 0x115F) || (c >= 0x2600 && c <= 0x27BF) || (c >= 0x2B00 && c <= 0x2BFF)
                  || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
                  || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE6F) || (c >= 0xFF00 && c <= 0xFF60)
                  || (c >= 0xFFE0 && c <= 0xFFE6) ? 2 : 1;
            return w >= width ? s : s + new string(' ', width - w);
        }

        private static void AppendSlotCompareRow(StringBuilder sb, int address, string what)
        {
            string a = ReadOneSlotForCompare(0, address);   // ⭐ slot 0 = 0x2E/0x2F（厂商控制台走的口径）
            string b = ReadOneSlotForCompare(1, address);   // ⭐ slot 1 = 0x4E/0x4F（蛟龙开源控制台走的口径）
            // The address is printed as four hex digits. The label is padded to 28 columns and the
            // slot 0 cell to 19, to line up under the header rows. The slot 1 cell is last and is
            // not padded.
            sb.AppendLine($"   0x{address:X4}    {PadTo(what, 28)}  {PadTo(a, 19)}  {b}");
        }

        /// <summary>
        /// Probes the LPC window in stages: the unlock-related ID and lock registers, then the
        /// version and fan bytes, then a slot 0 versus slot 1 table that reads several of the same
        /// addresses again on each slot. The stages before the table call TryReadByte without a
        /// slot argument; the heading names slot 1 for them.
        /// </summary>
        private static void AppendEcLpcIoProbe(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ②f EC **LPC/SuperIO 寄存器窗口**（slot 1 = 0x4E/0x4F · 只读）──");
            sb.AppendLine("⭐ 与 ②d/②e 的关系：**第三条独立通道**，地址空间与它们都不同 ⚠\uFE0F");
            sb.AppendLine("   端口对 0x4E/0x4F（SuperIO 索引/数据）＋ 子寄存器 0x11 地址高 · 0x10 地址低 · 0x12 数据");
            sb.AppendLine("   ⭐ 口径来源：JiaolongControl（蛟龙开源控制台，MIT）的 ECMemoryTable ——");
            sb.AppendLine("      EC_ADDR_PORT = 0x4E / EC_DATA_PORT = 0x4F ⇒ ⭐ 正是上游 LpcIO.p 所说的 slot 1 ✅");
            sb.AppendLine("   ⭐ 与厂商控制台 7.3 的关系：厂商走 **slot 0（0x2E/0x2F）**、**同一套子寄存器语义** ✅");
            sb.AppendLine("     ⇒ ⭐ 两条只是**端口基址不同**，协议同一套（已逐字对照确认）✅");
            sb.AppendLine("⚠\uFE0F 合规：PawnIO `LpcIO` 模块 LGPL-2.1-or-later（**可分发** · 已内嵌 ＋ NOTICE ＋ LICENSES\\LGPL-2.1.txt）");
            sb.AppendLine("   ✅ 宝龙达厂商驱动（Bitland 签名）已内嵌：运行时释放到 ProgramData 再加载，走 0x2E/0x2F 间接窗口 · ⛔ 仍不引入 WinRing0 / inpoutx64");
            sb.AppendLine("⛔ 全程只读：⛔ 不写 EC 数据（不写子寄存器 0x12）· ⛔ 不发 0x93/0x81 · ⛔ 不改任何寄存器 ✅");
            sb.AppendLine("⚠\uFE0F 诚实边界：本节为**寻址**而写子寄存器 0x11/0x10（窗口寄存器，**不是** EC 数据）✅");
            sb.AppendLine();
            try
            {
                sb.AppendLine($"PawnIO 驱动 = {EcLpcIo.DescribePawnInstalled()}");
                sb.AppendLine();

                // ⭐ ⓪ 解锁前置探测 ——「先探测是否需要解锁」（⚠\uFE0F 上游在访问 XRAM 前**必须先解锁** ✅）
                //    依据：JiaolongControl `EC_init()` ＝ 读 0x2000 芯片 ID；若 == 0x55 ⇒ 再读 0x1060、置 bit7、写回 ✅
                //          （⭐ 厂商控制台 7.3 的 Write_EC_Init() 与之**同构**：0x2000 / 0x2001 都是 0x55、0x1060 置 1）
                //    ⛔ 本节**只读**：⛔ 绝不写 0x1060（解锁**确实需要写操作** ⇒ 本轮不做）✅
                sb.AppendLine("⓪ **解锁前置探测（只读）** —— ⭐ 上游在访问 XRAM 前**必须先解锁** ⚠\uFE0F");
                sb.AppendLine("   依据（两处独立一致 ✅）：");
                sb.AppendLine("     · JiaolongControl `EC_init()`：读 0x2000 芯片 ID；若 == 0x55 ⇒ 再读 0x1060、置 bit7、**写回**");
                sb.AppendLine("     · 厂商控制台 7.3 `Write_EC_Init()`：读 0x2000/0x2001；若 == 0x55 ⇒ 0x1060 置 bit7");
                sb.AppendLine("   ⛔ 本节**只读**：⛔ **不执行解锁写**（0x1060 的写是写操作，须先拍板）✅");
                // Reads the chip ID first. A value of 0x55 is the case in which reads could return
                // fill until unlocked. A failed read prints the channel's failure reason in place
                // of the value.
                bool okId0 = EcLpcIo.TryReadByte(0x2000, out int id0);
                sb.AppendLine($"   0x2000（芯片 ID）= {(okId0 ? $"✅ 读得 {ChargeLimitEcProbe.FormatRaw(id0)}"
                                                         + (id0 == 0x55 ? " ⇒ ⭐ **命中 0x55** ⇒ 该 EC 需要解锁才能读 XRAM ⚠\uFE0F"
                                                             : " ⇒ ⚠\uFE0F 非 0x55 ⇒ 本机 EC 不是上游那一款（或未进入配置态）") : $"⛔ 读不到（原因：{EcLpcIo.LastReadFailure}）")}");
                bool okId1 = EcLpcIo.TryReadByte(0x2001, out int id1);
                sb.AppendLine($"   0x2001（芯片 ID 2）= {(okId1 ? $"✅ 读得 {ChargeLimitEcProbe.FormatRaw(id1)}" : "⛔ 读不到")}");
                // bit7 is tested with the mask 0x80. For example, 0x80 and 0xFF both test as set,
                // and 0x7F does not. Because 0xFF also matches unmapped fill, the set case carries
                // a caveat, and the text ties its meaning to the chip ID.
                bool okLock = EcLpcIo.TryReadByte(0x1060, out int lockReg);
                sb.AppendLine($"   0x1060（解锁寄存器现值）= {(okLock ? $"✅ 读得 {ChargeLimitEcProbe.FormatRaw(lockReg)}"
                                                         + ((lockReg & 0x80) != 0 ? " ⇒ ⚠\uFE0F bit7 **字面**置位 —— ⚠\uFE0F 但 0xFF 与「未映射填充值」**无法区分** ⇒ ⭐ 只有 0x2000 == 0x55 时该结论才可信"
                                                             : " ⇒ ⚠\uFE0F bit7 **未置位**（未解锁）") : "⛔ 读不到")}");
                sb.AppendLine("   ⇒ ⭐ **若 0x2000 == 0x55 且 bit7 未置位 ⇒ 下面读到的 0xFF 可能是「未解锁」所致** ⚠\uFE0F");
                sb.AppendLine("      ⇒ ⚠\uFE0F 那就**不能**据 0xFF 断定该地址不存在 ⚠\uFE0F —— 解锁需写 0x1060，⛔ 本轮不做（只读）✅");
                sb.AppendLine();

                // ⭐ ① EC 版本（蛟龙控制台口径：单字节）
                sb.AppendLine("① **EC 版本（蛟龙控制台口径 · 单字节）** 0xC411");
                // A single byte at 0xC411; a failure reason goes on its own indented line so the
                // value line keeps one layout.
                bool ok1 = EcLpcIo.TryReadByte(0xC411, out int v1);
                sb.AppendLine($"   0xC411 = {(ok1 ? $"✅ 读得 {ChargeLimitEcProbe.FormatRaw(v1)}" : "⛔ 读不到")}");
                if (!ok1) sb.AppendLine($"      （原因：{EcLpcIo.LastReadFailure}）");
                sb.AppendLine("   ⚠\uFE0F 判据提醒：**读到 ≠ 合理**（②b 的教训：IOCTL 成功也可能回填充值）");
                sb.AppendLine("      ⇒ ⭐ 本机 EC 不是 IT5570 ⇒ 本行的值**不能当蛟龙的真值**，只能证明「通道 ＋ 时序」是否工作 ⚠\uFE0F");
                sb.AppendLine();

                // ⭐ ② 风扇转速（蛟龙控制台口径：单字节）· ⚠\uFE0F 单字节装不下 RPM，只报原始字节
                sb.AppendLine("② **风扇转速（蛟龙控制台口径 · 单字节）** 0xC834 / 0xC835");
                // Both fan bytes are reported raw. No scaling is applied here, because one byte
                // cannot hold a real RPM value.
                bool ok2 = EcLpcIo.TryReadByte(0xC834, out int fan1);
                sb.AppendLine($"   0xC834（上游 Fan1_RPM）= {(ok2 ? $"✅ 读得 {ChargeLimitEcProbe.FormatRaw(fan1)}" : "⛔ 读不到")}");
                bool ok3 = EcLpcIo.TryReadByte(0xC835, out int fan2);
                sb.AppendLine($"   0xC835（上游 Fan2_RPM）= {(ok3 ? $"✅ 读得 {ChargeLimitEcProbe.FormatRaw(fan2)}" : "⛔ 读不到")}");
                sb.AppendLine("   ⚠\uFE0F 语义未定：上游把这两个标为 RPM，但**单字节**装不下真实转速（几千 rpm）");
                sb.AppendLine("      ⇒ ⭐ 可能是「等级 / RPM÷100 / 高字节」之一 —— ⛔ 未真机确认前**不下结论**，只报原始字节 ⚠\uFE0F");
                sb.AppendLine();

                // ⭐ ③ 并列对照 —— 判定「0x8410 系列读不到」到底说明什么
                sb.AppendLine("③ **与 ②d（XRAM 口径）的并列对照** —— ⭐ 本节的意义就在这一行 ⚠\uFE0F");
                sb.AppendLine("   · ②d 的 EC 版本取 0x8410~0x8413（**四字节**，限充项目口径）");
                sb.AppendLine("   · 本节的 EC 版本取 0xC411（**单字节**，蛟龙控制台口径）");
                sb.AppendLine("   ⭐ 若两者**都能读到合理值** ⇒ ⭐ 说明它们确属**两套地址空间**（同一台 EC 上并存）✅");
                sb.AppendLine("   ⚠\uFE0F 若本节读到的是 0xFF / 0x00 这类**恒定填充值** ⇒ ⭐ 说明该地址在本机根本不存在");
                sb.AppendLine("      ⇒ ⚠\uFE0F 那就**不能**据此否定蛟龙上的存在性（⭐ 本机 EC 型号不同）⚠\uFE0F");
                sb.AppendLine();

                // ⭐ ④ slot 0 vs slot 1 并列对照 —— 判定「0xC411/0x2000/0x1060 读不到」到底是哪种原因
                //    ⭐ 厂商控制台 7.3 固定走 slot 0（0x2E/0x2F）· 蛟龙开源项目走 slot 1（0x4E/0x4F）
                //    ⇒ 两者都自称在读同一个 0x2000/0x1060/0xC411 ⇒ ⭐ 同一片空间、两个槽位
                //    ⇒ ⚠\uFE0F 两者都读不到 ⇒「本机读不到」**不能**据此推出「不存在」—— 几种可能分不开 ⚠
                sb.AppendLine("④ ⭐ **slot 0（0x2E/0x2F）vs slot 1（0x4E/0x4F）并列对照** —— ⭐ 本节的**判定核心** ⚠\uFE0F");
                sb.AppendLine("   ⭐ 为什么要对照：两个槽位是**同一套 SuperIO 协议**的两个端口基址、指向**同一片 XRAM**");
                sb.AppendLine("      （上游 LpcIO.p：\"Slot 0 is at 0x2e/0x2f, slot 1 at 0x4e/0x4f\"）");
                sb.AppendLine("      ⇒ ⚠\uFE0F 单读一个槽位时，「**槽位不对**」与「**本机读不到**」长得**一模一样** ⚠\uFE0F");
                sb.AppendLine("         · 若 **slot 0 能读到 0x55（芯片 ID）** ⇒ ⭐ 证明**通道与协议都对、只是槽位因模具而异** ✅");
                sb.AppendLine("         · 若 **两个槽位都读不到 / 全 0xFF** ⇒ ⭐ 只能说**本机读不到** ⚠\uFE0F");
                sb.AppendLine("           ⛔ 不得据此说「不存在」—— 本探针**分不开**这三种可能：");
                sb.AppendLine("              ① 本机没有该 SuperIO 设备 · ② 未进入 SuperIO 配置态 · ③ 该地址本就不存在 ⚠\uFE0F");
                sb.AppendLine("   ⚠\uFE0F 已知：厂商控制台 7.3 走 **slot 0**、蛟龙开源控制台走 **slot 1**；");
                sb.AppendLine("      而两者都自称在读同一个 0x2000 / 0x1060 / 0xC411 ⇒ ⭐ 更说明是**同一片空间的两个入口** ✅");
                sb.AppendLine();
                sb.AppendLine("   地址      含义                          slot 0 (0x2E/0x2F)   slot 1 (0x4E/0x4F)");
                sb.AppendLine("   ────────  ────────────────────────────  ───────────────────  ───────────────────");
                // Each row reads the address on slot 0 first, then on slot 1. The first three
                // addresses repeat the reads from step ⓪ on both slots, so the table can be
                // compared on its own.
                AppendSlotCompareRow(sb, 0x2000, "芯片 ID 1（期望 0x55）");
                AppendSlotCompareRow(sb, 0x2001, "芯片 ID 2");
                AppendSlotCompareRow(sb, 0x1060, "解锁寄存器（bit7=已解锁）");
                AppendSlotCompareRow(sb, 0xC411, "EC 版本（控制台口径）");
                AppendSlotCompareRow(sb, 0xC834, "风扇 1（上游 Fan1_RPM）");
                AppendSlotCompareRow(sb, 0xC835, "风扇 2（上游 Fan2_RPM）");
                sb.AppendLine();
                sb.AppendLine("   ⚠\uFE0F 判据提醒：**读到 ≠ 合理**（②b 的教训：IOCTL 成功也可能回填充值）");
                sb.AppendLine("      ⇒ ⭐ 本表**只报原始字节**，不下语义结论 ⚠\uFE0F");
                sb.AppendLine("   ⚠\uFE0F 且本机 EC **不是 IT5570** ⇒ 本机读数**不能当蛟龙的真值**，只能验「通道 ＋ 时序 ＋ 槽位」✅");
                sb.AppendLine();

                // Channel status is printed after every read in this section, so it shows the
                // channel state after all of them.
                sb.AppendLine($"⑤ **通道状态** = {EcLpcIo.DescribeChannel()}");
                sb.AppendLine("⛔ 本节只读：只读子寄存器 0x12 · 只写窗口寄存器 0x11/0x10（寻址）· ⛔ 未写任何 EC 数据 ✅");
            }
            catch (Exception ex) { sb.AppendLine($"⚠\uFE0F ②f 诊断异常（已吞掉，不影响本节其余部分）：{ex.GetType().Name} · {ex.Message}"); }
        }

        /// <summary>②c 枚举 root\WMI:AcpiTest_MULong 的实例数 —— ⛔ 只枚举，不调用任何方法 ✅</summary>
        private static void AppendAcpiTestMuLongProbe(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ②c `AcpiTest_MULong`（⭐ 架构表里「Legacy Tongfang Mulong」那条免驱 WMI）──");
            sb.AppendLine("⭐ 待答问题：⭐ 它能不能用来读写 EC 寄存器（⭐ 若能 ⇒ ⭐ 是一条比端口 I/O 干净的第三条路 ✅）");
            try
            {
                // Counts instances of AcpiTest_MULong with a WQL query by enumerating the
                // collection, without reading properties or calling methods. Zero and non-zero
                // counts get different verdicts. Any exception, including a missing class, lands
                // in the catch.
                int count = 0;
                using (var s = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM AcpiTest_MULong"))
                using (ManagementObjectCollection col = s.Get())
                    foreach (ManagementBaseObject _ in col) count++;
                sb.AppendLine($"实例数 = {count}");
                if (count == 0)
                {
                    sb.AppendLine("结论 = ⛔ **不可用**：类定义在、但**实例数为 0** ⚠\uFE0F");
                    sb.AppendLine("   ⇒ ⭐ WMI 方法调用**必须有实例** ⇒ ⭐ 无法调用它 ⇒ ⭐ **不构成可用的 EC 通路** ✅");
                }
                else
                {
                    sb.AppendLine("结论 = ⚠\uFE0F **有实例**，但**仍不建议**用它读 EC ⚠\uFE0F：");
                    sb.AppendLine("   ⇒ 它的方法签名（GetULong/SetULong/FireULong/GetSetULong/GetButton）**没有「地址＋值」结构** ⇒");
                    sb.AppendLine("     ⭐ 那是 ACPI **通用测试钩子**、⛔ 不是 EC 读写接口 ✅");
                    sb.AppendLine("   ⇒ ⚠\uFE0F 其中 `FireULong(Hack)` 是**有副作用**的钩子 ⇒ ⛔ 绝不能调用 ⚠\uFE0F");
                }
                sb.AppendLine("⭐ 如实说明：⭐ 本项**只枚举实例数**（元数据），⛔ **没有调用任何方法** ✅（⭐ 避免副作用）");
            }
            catch (Exception ex)
            {
                sb.AppendLine($"AcpiTest_MULong 实例查询失败 = {ex.Message}");
                sb.AppendLine("   （⭐ 类不存在也会走到这里 ⇒ ⭐ 那同样说明本机没有这条通路 ✅）");
            }
        }

        /// <summary>
        /// ③ 功能号 8~23：逐个试读 ⚠
        /// ⛔ 纯只读：只发 `Get`（=250）✅ · ⛔ 绝不 `Set` · ⛔ 绝不 `SetWithAC`
        /// ⭐ 每一条都记录「读没读到 / 读到了什么」—— 用来把 JiaolongControl 的
        ///    `support_Information.csv` 改写成这台机真实的支持矩阵 ✅
        /// </summary>
        private static void AppendFunctionProbe(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ③ 功能号 8~23 逐个试读（⭐ 只发 Get=250 ✅ · ⭐ 带 `OutData[3]` 回显校验 ✅）──");

            // When no vendor WMI interface is held, the section prints an explanation and returns
            // early. The ③b conclusion list below is then left out as well.
            CalleVel.Hardware.ObtazaWmi wmi = ResolveWmi();
            if (wmi == null)
            {
                sb.AppendLine("⚠\uFE0F 当前**没有可用的宝龙达接口**（⭐ 本机不是宝龙达，⭐ 或后端没接上 ✅）");
                sb.AppendLine("   ⇒ ⭐ 本节无数据 ✅（⭐ 这是**正常**结果，⛔ 不是错误 ✅）");
                return;
            }
            sb.AppendLine($"接口实例 = {wmi.InstancePath}");
            sb.AppendLine($"风扇数 = {wmi.FanCount} · 模式档数 = {wmi.ModeCount}");
            // An empty liveness string is shown as a placeholder that explains takeover still
            // depends on the board whitelist.
            sb.AppendLine($"探测活体证据 = {(string.IsNullOrEmpty(wmi.LivenessEvidence) ? "⚠\uFE0F 无（⭐ 板号白名单命中时仍会接管 ✅；⭐ 板号未命中则不接管 ⛔）" : wmi.LivenessEvidence)}");
            // When function 22 is not available, the text says so instead of showing a zero
            // temperature.
            sb.AppendLine($"CPU 温度（功能号 22）= {(wmi.CpuTempAvailable ? $"✅ 可读（{wmi.CpuTempCelsius}℃）" : "⚠\uFE0F **不可用**（⭐ 30 系宝龙达的已知现象；⭐ 温度改由 LM 自带 LHM 兜底，⛔ 不会显示成 0℃）")}");
            sb.AppendLine();

            // Rows follow the function numbers 8 to 23. Numbers that need special decoding (9, 13,
            // 17, 20, 21) go through dedicated helpers; the rest use the single-byte AppendOne.
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.SystemPerMode, "8", "系统性能模式");
            AppendGpuMode(sb, wmi);
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.RgbKeyboardStatus, "10", "键盘灯状态");
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.FnLock, "11", "Fn 锁");
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.TPLock, "12", "触摸板锁");
            AppendFans(sb, wmi);
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.AmbientLight, "15", "LOGO 灯");
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.RgbKeyboardMode, "16", "键盘灯模式");
            AppendColor(sb, wmi);
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.RgbKeyboardBrightness, "18", "键盘灯亮度");
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.SystemAcType, "19", "交流类型");
            AppendFanManualSwitch(sb, wmi);
            AppendFanManualSpeedSetpoint(sb, wmi); // ⭐ 功能号21 ⇒ 风扇手动转速设定值（⛔ 旧命名「最大风扇」已证伪）
            // ⭐ 功能号 21 原始 4 字节 —— 回答「为什么读出来是 100」，并顺手验证「只取第 0 字节」对不对
            try
            {
                // Reads four bytes of function 21 with the echo check and needs a non-null array
                // of at least four bytes. Example: raw = {100,0,0,0} prints single byte 100 (10000
                // RPM), little-endian (raw[1]<<8)+raw[0] = 100, and big-endian (raw[0]<<8)+raw[1]
                // = 25600.
                if (wmi.TryReadBytesChecked(CalleVel.Hardware.ObtazaWmi.Function.MaxFanSpeed, 4, out byte[] raw)
                    && raw != null && raw.Length >= 4)
                    // ⭐ 原厂口径：功能号 21 是手动转速设定（×100 RPM），⛔ **不是**最大转速
                    sb.AppendLine($"     · 功能号 21 原始 4 字节 = {raw[0]},{raw[1]},{raw[2]},{raw[3]} ⇒ 单字节={raw[0]}（= 手动设定 {raw[0] * 100} RPM）"
                                  + $" · 小端16位={((raw[1] << 8) + raw[0])} · 大端16位={((raw[0] << 8) + raw[1])}"
                                  + " · ⭐ 原厂口径：⛔ 不是最大转速 ⇒ 已经不拿它当百分比分母 ✅");
                else
                    sb.AppendLine("     · 功能号 21 只读到 1 字节或读不到 ⇒ ⚠\uFE0F 这只影响\"手动设定值\"的显示；⭐ 百分比分母按代际（40 系 6000 / 30 系 4900）、与本项无关 ✅");
            }
            catch (Exception ex) { sb.AppendLine($"     · 功能号 21 原始字节试读异常：{ex.Message}"); }
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.CpuThermometer, "22", "CPU 温度");
            AppendOne(sb, wmi, CalleVel.Hardware.ObtazaWmi.Function.CpuPower, "23", "功耗墙自定义开关");

            // ⭐ 结论清单 —— 直接改写 JiaolongControl 的 support_Information.csv 所需的就是这些
            sb.AppendLine();
            sb.AppendLine("── ③b 结论清单（⭐ 哪些功能号通 ✅）──");
            try
            {
                // The snapshot is taken from the same interface in its own try. If it fails, one
                // line is added and the per-function rows above stay in place.
                CalleVel.Hardware.ObtazaStateSnapshot snap = CalleVel.Hardware.ObtazaStateSnapshot.Capture(wmi);
                foreach (string line in snap.DescribeSupportList()) sb.AppendLine($"  {line}");
                sb.AppendLine("  ── 摘要 ──");
                sb.AppendLine($"  {snap.Describe()}");
            }
            catch (Exception ex) { sb.AppendLine($"  ⚠\uFE0F 快照采集失败：{ex.Message}"); }
        }

        /// <summary>⭐ 取后端当前持有的宝龙达接口；取不到返回 null ✅</summary>
        private static CalleVel.Hardware.ObtazaWmi ResolveWmi()
        {
            // Returns null when Program.hw is null or when reading it throws. Callers treat null
            // as "no vendor interface" rather than as an error.
            try
            {
                return Program.hw?.ObtazaWmi;
            }
            catch { return null; }
        }

        /// <summary>读一个功能号：成功（且通过回显校验）= 这条接口**通**</summary>
        private static void AppendOne(StringBuilder sb, CalleVel.Hardware.ObtazaWmi wmi,
            CalleVel.Hardware.ObtazaWmi.Function function, string number, string name)
        {
            string desc;
            try
            {
                // A false result covers both "no reply" and "echo mismatch", so the row cannot
                // tell them apart. Either way, a rejected value is never printed.
                if (wmi.TryReadByteChecked(function, out byte v)) desc = $"✅ 可读，值 = {v}";
                else desc = "⚠\uFE0F 读不到（⭐ 或回显不符 ⇒ 已作废 ✅）";
            }
            catch (Exception ex) { desc = $"⚠\uFE0F 异常：{ex.Message}"; }
            // The number is padded left to two characters and the name right to 18 characters.
            // PadRight counts chars, not display columns.
            sb.AppendLine($"  功能号 {number.PadLeft(2)} · {name.PadRight(18)} · {desc}");
        }

        private static void AppendGpuMode(StringBuilder sb, CalleVel.Hardware.ObtazaWmi wmi)
        {
            string desc;
            try
            {
                // A value of 0 is labelled hybrid, and any other value that comes back is labelled
                // discrete-direct.
                if (wmi.TryReadGpuMode(out int v)) desc = $"✅ 可读，值 = {v}（{(v == 0 ? "混合" : "独显直连")}）";
                else desc = "⚠\uFE0F 读不到（⭐ 或值不是 0/1 ⇒ 已作废 ✅）";
            }
            catch (Exception ex) { desc = $"⚠\uFE0F 异常：{ex.Message}"; }
            sb.AppendLine($"  功能号 {"9".PadLeft(2)} · {"显卡模式".PadRight(18)} · {desc}");
        }

        private static void AppendColor(StringBuilder sb, CalleVel.Hardware.ObtazaWmi wmi)
        {
            string desc;
            try
            {
                // The three returned bytes are printed in R, G, B order, indexed 0, 1 and 2.
                if (wmi.TryReadBytesChecked(CalleVel.Hardware.ObtazaWmi.Function.RgbKeyboardColor, 3, out byte[] b))
                    desc = $"✅ 可读，R={b[0]} G={b[1]} B={b[2]}";
                else desc = "⚠\uFE0F 读不到（⭐ 或回显不符 ⇒ 已作废 ✅）";
            }
            catch (Exception ex) { desc = $"⚠\uFE0F 异常：{ex.Message}"; }
            sb.AppendLine($"  功能号 {"17".PadLeft(2)} · {"键盘灯颜色(RGB)".PadRight(18)} · {desc}");
        }

        private static void AppendFans(StringBuilder sb, CalleVel.Hardware.ObtazaWmi wmi)
        {
            string desc;
            try
            {
                // First and Second are printed as protocol channel order; their mapping to CPU or
                // GPU is left open in the text.
                if (wmi.TryReadFanSpeeds(out CalleVel.Hardware.ObtazaWmi.FanSpeeds f))
                    desc = $"✅ 可读，第一通道 = {f.First} RPM · 第二通道 = {f.Second} RPM（⚠\uFE0F 哪个是 CPU/GPU **归属待 `--fan-watch` 确认** ⚠\uFE0F）";
                else desc = "⚠\uFE0F 读不到";
            }
            catch (Exception ex) { desc = $"⚠\uFE0F 异常：{ex.Message}"; }
            sb.AppendLine($"  功能号 {"13".PadLeft(2)} · {"风扇转速".PadRight(18)} · {desc}");
        }

        /// <summary>⭐ 修正点：旧版**只写一个字节** —— 原厂后两个字节 = 风扇通道（`[type, on]`）⇒ 手动风扇从未真正开启 ⚠</summary>
        private static void AppendFanManualSwitch(StringBuilder sb, CalleVel.Hardware.ObtazaWmi wmi)
        {
            string desc;
            try
            {
                // ⭐ 「按通道」读 —— 回读校验位置指向目标通道、不误判 ✅
                bool ch0 = wmi.TryReadFanManualSwitch(0, out bool v0), ch1 = wmi.TryReadFanManualSwitch(1, out bool v1);
                if (ch0 || ch1) desc = $"✅ 按通道可读：通道0={(ch0 ? (v0 ? "1（开）" : "0（关）") : "读不到")} · 通道1={(ch1 ? (v1 ? "1（开）" : "0（关）") : "读不到")}（⚠\uFE0F 写是两字节 [fanType,0/1] —— ⭐ 旧版只写一字节 ⇒ 手动接管从未真正开启）";
                else desc = "⚠\uFE0F 读不到（⭐ 或回显不符 ⇒ 已作废 ✅）";
            }
            catch (Exception ex) { desc = $"⚠\uFE0F 异常：{ex.Message}"; }
            sb.AppendLine($"  功能号 {"20".PadLeft(2)} · {"风扇手动开关(按通道)".PadRight(18)} · {desc}");
        }

        /// <summary>
        /// ⭐ 功能号 21 —— **风扇手动转速设定值**，按通道（0 / 1）读 ✅
        /// <para>旧名「最大风扇速度」已证伪：值 ×100 = 手动目标 RPM ✅</para>
        /// </summary>
        private static void AppendFanManualSpeedSetpoint(StringBuilder sb, CalleVel.Hardware.ObtazaWmi wmi)
        {
            string desc;
            try
            {
                // Each channel value is multiplied by 100 to give a target RPM. For example, 45
                // prints as 4500 RPM. A channel that fails to read shows "读不到" while the other
                // still prints.
                bool ch0 = wmi.TryReadMaxFanSpeed(0, out byte m0), ch1 = wmi.TryReadMaxFanSpeed(1, out byte m1);
                if (ch0 | ch1)
                    desc = $"✅ 按通道可读（⭐ 值 = 上次写入的手动目标）：通道0={(ch0 ? $"{m0}（{m0 * 100} RPM）" : "读不到")} · 通道1={(ch1 ? $"{m1}（{m1 * 100} RPM）" : "读不到")}";
                else desc = "⚠\uFE0F 读不到";
            }
            catch (Exception ex) { desc = $"⚠\uFE0F 异常：{ex.Message}"; }
            sb.AppendLine($"  功能号 {"21".PadLeft(2)} · {"风扇手动转速设定值".PadRight(18)} · {desc}");
        }

        // ─────────────────────────────────────────────────────────
        // ⑤ 风扇 / EC 实况 —— 30/40 系都要输出
        //    目的：把「EC 实际写了什么」「曲线状态」「强冷状态」落进诊断包，
        //          供无真机的那一方据实分析 ⚠
        //    ⛔ 纯只读：只走 `TryReadByte`，**不发写命令** ✅
        // ─────────────────────────────────────────────────────────
        private static void AppendFanEcState(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("── ⑤ 风扇 / EC 实况（⭐ 30/40 系都输出 · 全程只读 ⛔ 不写任何字节）──");

            // The stopwatch starts before the try. The elapsed time is printed only on the success
            // path, after every read and lookup in this section.
            var sw = Stopwatch.StartNew();
            try
            {
                // A null backend adds one line, and the section goes on. The EC reads below do not
                // depend on hw; only the platform, curve and WMI lines do.
                CalleVel.Hardware.WelvolinHw hw = Program.hw;
                if (hw == null) sb.AppendLine("⚠\uFE0F 后端未创建（Program.hw = null）⇒ 平台判据/曲线/强冷状态不可读");
                else
                {
                    // The property pattern binds bp only to a non-null, non-empty board string.
                    // Anything else prints the placeholder.
                    sb.AppendLine($"平台判据：UsesObtaza = {hw.UsesObtaza} · IsObtaza30Series = {hw.IsObtaza30Series} · DgpuGeneration = {hw.DgpuGeneration} · 板号 = {(CalleVel.Hardware.BoardWhitelist.ReadBoardProduct() is { Length: > 0 } bp ? bp : "（读不到）")}");
                    sb.AppendLine($"闸门：FanCurveVerified = {hw.FanCurveVerified} · PreferredChannel = {CalleVel.Hardware.FanWriter.ChannelName(CalleVel.Hardware.FanWriter.PreferredChannel)}");
                }

                // ── EC 实读（⭐ 固定 8 个地址以内 · TryReadByte 单次受通道超时保护）
                sb.AppendLine();
                sb.AppendLine("EC 实读（⭐ 只读 · 8 个地址以内；⭐ 来源=ACPI-EC / LPC；读不到给原因）：");
                // Eight fixed addresses, each read through TryReadEcForDiag. The lambda formats
                // the value only when the read succeeded. For example, 45 at 0xC83C prints 45（4500
                // RPM）.
                AppendEcValue(sb, 0xC83C, "Fan1 目标档（x100RPM）", v => $"{v}（{v * 100} RPM）");
                AppendEcValue(sb, 0xC83D, "Fan2 目标档（x100RPM）", v => $"{v}（{v * 100} RPM）");
                // Bits 1 and 3 of the takeover mask are shown separately. For example, 0x0A prints
                // bit1=1 and bit3=1, and 0x02 prints bit1=1 and bit3=0.
                AppendEcValue(sb, 0x0B20, "接管掩码", v => $"0x{v:X2}（bit1={((v & 0x02) != 0 ? "1" : "0")} · bit3={((v & 0x08) != 0 ? "1" : "0")}）");
                AppendEcValue(sb, 0xC834, "Fan1 转速字节", v => $"0x{v:X2}（≈{v * 100} RPM）");
                AppendEcValue(sb, 0xC835, "Fan2 转速字节", v => $"0x{v:X2}（≈{v * 100} RPM）");
                AppendEcValue(sb, 0x2000, "芯片 ID（期望 0x55）", v => $"0x{v:X2}{(v == 0x55 ? " ✅" : " ⚠\uFE0F")}");
                AppendEcValue(sb, 0xC411, "EC 版本", v => $"0x{v:X2}");
                // Only bit7 of 0x1060 is interpreted, with the mask 0x80; the value is recorded
                // but never written.
                AppendEcValue(sb, 0x1060, "解锁位（仅记录）", v => $"0x{v:X2}（bit7={((v & 0x80) != 0 ? "1=已解锁" : "0=未解锁")}，⛔ 诊断不写）");

                // ── WMI 功能号 13 —— 风扇转速（⚠ 与上面 EC 读值对照，观察 WMI 是否与 EC 一致）
                sb.AppendLine();
                // WMI function 13 is read through the backend so it can be compared with the EC
                // fan bytes 0xC834 and 0xC835 above. A null hw short-circuits straight to the
                // "读不到" line.
                if (hw != null && hw.TryReadFanSpeedsViaBackend(out int w1, out int w2))
                    sb.AppendLine($"WMI 功能号 13（只读对照）：First={w1} RPM · Second={w2} RPM（协议通道 First/Second，含义待定）");
                else sb.AppendLine("WMI 功能号 13（只读对照）：读不到（接口不存在 / 后端未连接）");

                // ── 曲线状态 —— 读 LoadObtazaFanCurve 的真实设置与当前档位
                if (hw != null)
                {
                    try
                    {
                        // The curve is loaded from the backend's stored settings. The point counts
                        // come from the channel 0 arrays, and an unreadable archive shows its
                        // status note instead of "可读".
                        CalleVel.Hardware.ObtazaFanCurveSettings c = hw.LoadObtazaFanCurve();
                        sb.AppendLine($"曲线状态：档位={CalleVel.Hardware.WelvolinHw.CurrentFanCurveModeId} · Enabled={c.Enabled} · SyncEnabled={c.SyncEnabled} · 温度点数={c.Channel0Temperatures.Length} · RPM 点数={c.Channel0Rpms.Length} · MinRpm={c.MinRpm} · MaxRpm={c.MaxRpm} · 存档{(c.IsUnreadableArchive ? "⚠\uFE0F 读不懂（" + c.StatusNote + "）" : "可读")}");
                    }
                    catch (Exception ex) { sb.AppendLine($"曲线状态：读不到（{ex.GetType().Name}）"); }
                }

                // ── 厂商 EC 通道是否已就绪（⭐ 只回答「在不在」—— 绝不为了诊断去创建服务）
                sb.AppendLine($"厂商 EC 通道：{(ObtazaVendorEc.IsReady ? "已就绪（0x2E/0x2F）" : "未加载（只读，不在此处创建服务）")}");

                // ── 强冷状态 —— ⚠\uFE0F 当前实现把上次确认的结果放在**内存静态变量**，不持久化
                //    ⇒ 如实标注这一点，⛔ 不冒充持久状态
                sb.AppendLine($"强冷状态：FanBoostActive = {CalleVel.Hardware.WelvolinHw.FanBoostActive}（⚠\uFE0F 上次确认结果未持久化 ⇒ 本节只报 Active）");

                // Stopped before the timing line, so the time covers all reads and lookups in this
                // section.
                sw.Stop();
                // ⭐ 写明固定读数 ⇒ 不让它变成阻塞入口（固定 8 个地址、单次受通道超时保护）✅
                sb.AppendLine($"本节耗时 = {sw.ElapsedMilliseconds} ms（⭐ 固定 8 个 EC 地址，单次读有通道超时保护）");
            }
            catch (Exception ex)
            {
                // ⛔ 守护：诊断是附属功能，**绝不让它把诊断包本身崩掉** ✅
                sb.AppendLine($"风扇 / EC 实况异常（已吞掉，不影响其余诊断段）：{ex.GetType().Name} · {ex.Message}");
            }
        }

        /// <summary>读一个 EC 地址并压成一行（⭐ 读取走 `TryReadEcForDiag`）</summary>
        private static void AppendEcValue(StringBuilder sb, int address, string label, Func<int, string> interpret)
        {
            // On success, the interpreted value is printed with its source. On failure, the source
            // string already holds both failure reasons, and it is printed instead.
            bool ok = TryReadEcForDiag(address, out int v, out string source);
            sb.AppendLine($"  0x{address:X4} {label} = {(ok ? interpret(v) + $" · 来源={source}" : source)}");
        }

        /// <summary>
        /// ⭐ 按「ACPI-EC 首选 → LPC SuperIO 窗口」的顺序读一个地址 ✅
        /// ⭐ `source` 回填真实在用的来源；两路都读不到时回填两路各自的失败原因 ✅
        /// </summary>
        private static bool TryReadEcForDiag(int address, out int value, out string source)
        {
            // value is -1 on failure. The port I/O channel is tried first and the LPC window
            // second. The port I/O failure reason is saved before the LPC attempt, so the combined
            // message names both reasons. An exception from either call returns false with the
            // exception type.
            value = -1; source = "";
            try
            {
                if (EcPortIo.TryReadByte(address, out int v0)) { value = v0; source = "ACPI-EC"; return true; }
                string reason = EcPortIo.LastReadFailure;
                if (EcLpcIo.TryReadByte(address, out int v1)) { value = v1; source = "LPC"; return true; }
                source = $"读不到（ACPI-EC: {reason} · LPC: {EcLpcIo.LastReadFailure}）";
                return false;
            }
            catch (Exception ex) { source = $"读不到（异常：{ex.GetType().Name}）"; return false; }
        }

        /// <summary>
        /// Writes fixed text only. No HID device is opened or read here.
        /// </summary>
        private static void AppendHidNote(StringBuilder sb)
        {
            // ⭐ 如实说明 HID 事件未实现 ⚠
            sb.AppendLine();
            sb.AppendLine("── ④ HID 事件（⭐ 如实说明：⭐ **未实现** ⚠\uFE0F）──");
            sb.AppendLine("⭐ 参考实现（JiaolongControl）里有一张 `EventName` HID 事件表（⭐ 4~33），⭐ 用于**设备主动上报**状态变化（⭐ Fn 锁 / ⭐ 触摸板 / ⭐ 键盘灯亮度 / ⭐ 性能档 … ✅）");
            sb.AppendLine("⚠\uFE0F 但我们**收不到**这类事件 ⚠\uFE0F —— ⭐ 原因已查实：");
            sb.AppendLine("   我们的 HID 封装 `HidDeviceWin` **只有** `HidD_SetFeature` / `WriteFile` / `CreateFile`，⛔ **没有 `ReadFile`** ⇒ ⭐ **没有读输入报告的能力** ❌");
            sb.AppendLine("   且 ⭐ 现有 HID 用途**只有键盘灯下发**（⭐ 纯输出通道 ✅）");
            sb.AppendLine("⇒ ⭐ 所以本版**用周期性 WMI Get 回读**做保底 ✅（⭐ 已挂宝龙达的 3 秒定时器 ✅）");
            sb.AppendLine("⭐ 要做 HID 事件需要：⭐ ① 给 `HidDeviceWin` 加 `ReadFile`（⭐ 或走 RawInput ⚠\uFE0F）· ⭐ ② ⚠\uFE0F **在真机上确定「哪个设备 / 哪个 collection 会发事件」** ⚠\uFE0F（⭐ 这一条只能真机才能定 ✅）");
            sb.AppendLine("⚠\uFE0F 在真机数据到手之前，⭐ 本项**保持「暂不支持」的如实状态** ✅（⛔ 不写「已支持」 ✅）");
        }
    }
}
