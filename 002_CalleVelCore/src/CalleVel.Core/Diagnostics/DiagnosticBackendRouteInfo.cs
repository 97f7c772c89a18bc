/*
 * Builds a read-only text block on backend routing for the diagnostics report. Build first
 * compares the machine facts captured when routing ran with a fresh sample. It then recomputes the
 * routing decision from the same facts to check that it can be reproduced, and reports the probed
 * backend against the declared one. After that it appends rule sources, feature-gate channels,
 * Logo evidence (including a direct EC byte probe) and the output of several self-tests. An
 * exception part-way stops the remaining sections but keeps the lines already written.
 */
using System;
using System.Text;
using CalleVel.Hardware;
using CalleVel.Hardware.Architecture;

namespace CalleVel.Diagnostics
{
    /// <summary>诊断报告用的只读分流块：机型事实 / 后端声明 / 实际后端 / 声明 vs 实际。</summary>
    internal static class DiagnosticBackendRouteInfo
    {
        // ── EC Logo 外围地址（只读）──
        // EC 外围地址与 ITE/EC 寄存器并非同一坐标系，不可混用。
        private const int ProjectIdAddress = 0x0740;        // ECProject：估算型号（25/26 = NUC/UMI 型）
        private const int KeyboardSupportAddress = 0x0766;  // bit2=1 单区键盘（无独立 A 面 Logo）
        private const int BacklightWhiteAddress = 0x078C;   // bit0=1 单色白背光 ⇒ Logo 不做成可寻址灯
        private const int ModeIndexAddress = 0x07AB;        // bit0=EC Logo 能力位；5..7=亮度档 0..7

        /// <summary>
        /// 只读探测 EC 外围地址 0x740/0x766/0x78C/0x7AB，格式化成一行诊断文本。
        /// 不调 TryWriteByte；任何返回 false 退化为"读取失败"，不抛出。
        /// </summary>
        private static string DescribeEcLogoProbe()
        {
            // All four reads run even after an earlier one fails, so partial results still get
            // printed. The whole probe is reported as failed only when every read fails.
            bool okProject = AcpiDriverEc.TryReadByte(ProjectIdAddress, out byte projectId);
            bool okKeyboard = AcpiDriverEc.TryReadByte(KeyboardSupportAddress, out byte kbSupport);
            bool okBacklight = AcpiDriverEc.TryReadByte(BacklightWhiteAddress, out byte blWhite);
            bool okMode = AcpiDriverEc.TryReadByte(ModeIndexAddress, out byte modeIndex);
            if (!okProject && !okKeyboard && !okBacklight && !okMode)
                return "读取失败（EC 通道不可用）";

            bool kbNotPerZone = (kbSupport & 0x04) != 0;   // bit2 set ⇒ 单区键盘
            bool blNotPerZone = (blWhite & 0x01) != 0;     // bit0 set ⇒ 单色白背光
            bool projLogoHardwired = projectId is 25 or 26; // 项目码 25/26 ⇒ NUC/UMI 型
            bool modeBit0 = (modeIndex & 0x01) != 0;
            // Example: modeIndex 0xA5 (1010 0101) shifted right by 5 is 0b101, so the tier is 5,
            // and bit0 is set.
            int brightnessTier = (modeIndex >> 5) & 0x07;   // bit5..7 ⇒ 0..7 档

            var sb = new StringBuilder();
            sb.Append($"0x740={(okProject ? projectId.ToString("X2") : "??")}(项目码={(okProject ? projectId.ToString() : "?")})");
            // A flag shows yes or set only when its read succeeded. A failed read prints its hex
            // as ?? and its flags as no or cleared, whatever the out byte holds.
            sb.Append($" · 0x766={(okKeyboard ? kbSupport.ToString("X2") : "??")}(bit2 单区键盘={((kbSupport & 0x04) != 0 && okKeyboard ? "是" : "否")})");
            sb.Append($" · 0x78C={(okBacklight ? blWhite.ToString("X2") : "??")}(bit0 单色白={((blWhite & 0x01) != 0 && okBacklight ? "是" : "否")} bit1 电源轨={((blWhite & 0x02) != 0 && okBacklight ? "置位" : "清零")} bit4 提交={((blWhite & 0x10) != 0 && okBacklight ? "置位" : "清零")})");
            sb.Append($" · 0x7AB={(okMode ? modeIndex.ToString("X2") : "??")}(bit0 EC Logo 能力={((modeIndex & 0x01) != 0 && okMode ? "有" : "无")} · 亮度档={(okMode ? brightnessTier.ToString() : "?")})");

            string verdict;
            // Order matters. Missing 0x766 or 0x78C bytes block any verdict. Single-zone or
            // single-colour hardware then wins over the project code, and the 0x7AB bit is
            // reported only when nothing earlier decided. Example: 0x766=00 and 0x78C=13 set bit0
            // of the backlight byte, so the verdict is no separate Logo.
            if (!okKeyboard || !okBacklight)
                verdict = "判据不全（0x766/0x78C 读取失败）";
            else if (kbNotPerZone || blNotPerZone)
                verdict = "无独立 A 面 Logo（单区或单色键盘）";
            else if (projLogoHardwired)
                verdict = "项目码落在 25/26，需实机确认";
            else
                // 0x7AB bit0 语义未定论 ⇒ 不构成 Logo 是否存在的判据，只如实报告实测值
                verdict = $"0x7AB bit0={(modeBit0 ? "1" : "0")}（语义未定论，仅供参考）";
            sb.Append($" ⇒ {verdict}");
            return sb.ToString();
        }

        internal static string Build()
        {
            var sb = new StringBuilder();
            sb.AppendLine("[强化机型分流（只读）]");
            // Every section sits inside one try, so a failing collector or probe never escapes the
            // diagnostics. The header line is written before the try and always appears.
            try
            {
                var decision = BackendRouter.LastDecision;
                var identity = decision?.Identity;
                // Collected unconditionally, so the report can show current facts even when
                // routing never ran in this session.
                var freshIdentity = MachineIdentity.Collect();

                // 默认按本次运行期间真实采集的事实取证，不把诊断时重新采样的结果当成运行期证据。
                sb.AppendLine(
                    "  运行期机型事实：" +
                    (identity == null ? "(路由未运行，见下方重采)" : identity.Summary));
                sb.AppendLine("  诊断重采事实：" + freshIdentity.Summary);
                // Summaries are compared as exact ordinal strings, so any textual difference is
                // flagged, including one caused by a failed collection.
                if (identity != null &&
                    !string.Equals(identity.Summary, freshIdentity.Summary, StringComparison.Ordinal))
                {
                    sb.AppendLine("  ⚠️ 运行期事实与诊断重采**不一致**（机型事实在运行期间发生变化，或采集失败方向不同）：");
                    sb.AppendLine("       运行期：" + identity.Summary);
                    sb.AppendLine("       重  采：" + freshIdentity.Summary);
                }

                // ── 重采当前事实对应的声明（可复算）/ 本次运行真实探测结果 ──
                var recomputed = decision == null
                    ? BackendRouter.Decide(freshIdentity)
                    : BackendRouter.Decide(identity ?? freshIdentity);
                sb.AppendLine(decision == null
                    ? $"  路由声明：（本次运行未执行路由，以下为诊断实时计算）backend={recomputed.Backend} · rule=#{recomputed.RuleIndex} {recomputed.Rule} · 能力声明={(recomputed.DeclarationPassed ? "pass" : "fail")}"
                    : $"  路由声明（运行期）：backend={decision.Backend} · rule=#{decision.RuleIndex} {decision.Rule} · 能力声明={(decision.DeclarationPassed ? "pass" : "fail")}");
                if (decision != null)
                {
                    // Only the backend, rule index and declaration result are compared; the rule
                    // text is not.
                    bool consistent = recomputed.Backend == decision.Backend
                        && recomputed.RuleIndex == decision.RuleIndex
                        && recomputed.DeclarationPassed == decision.DeclarationPassed;
                    sb.AppendLine($"  路由重算（同一事实）：backend={recomputed.Backend} · rule=#{recomputed.RuleIndex} ⇒ {(consistent ? "与运行期一致 ✅（规则表纯函数）" : "⚠️ 与运行期不一致（规则表可能有副作用，请排查）")}");
                }

                // ── 实际后端（WelvolinBackendOrder 真实探测）──
                var actual = WelvolinBackendOrder.LastActualKind;
                bool hasDecision = decision != null;
                // EC-only 模式下未做探测时，实际由本地 EC 接管，单独给出显示名
                bool ecOnlyDisplay = GcuEcMode.IsEcMode && actual == WelvolinBackendKind.Unknown && !WelvolinBackendOrder.LastProbeAttempted;
                string backendDisplay = ecOnlyDisplay
                    ? "TongfangEc（EC-only 本地）"
                    : (hasDecision ? actual.ToString() : "(未探测)");
                sb.AppendLine("  实际后端（探测结果）：" + backendDisplay);
                // Fallback use is reported only when a routing decision exists.
                sb.AppendLine("  最近一次是否使用兜底：" + ((hasDecision && WelvolinBackendOrder.LastFallbackUsed) ? "是 ⚠️" : "否"));
                if (hasDecision)
                {
                    var declaredRoute = decision == null ? BackendRoute.None : BackendRouter.ToRoute(decision.Backend);
                    var actualRoute = BackendRouter.ToRoute(actual);
                    string agreement;
                    // The rule #5 case is special-cased as agreeing. Otherwise a GCU declaration
                    // served by the local EC would fall through to the route comparison.
                    if (ecOnlyDisplay && decision!.Backend == WelvolinBackendKind.Gcu && decision.RuleIndex == 5)
                        agreement = "一致 ✅（rule #5：无 GCU 时由本地 EC 接管）";
                    else
                        agreement = declaredRoute == actualRoute ? "一致 ✅"
                            : "⚠️ **不一致**（声明 " + declaredRoute + " · 实际 " + actualRoute + "）；已按实际后端运行，不静默换后端";
                    sb.AppendLine("  声明 vs 实际：" + agreement);
                }

                // ── 后端/路由规则来源 ──
                sb.AppendLine("  后端能力声明：");
                sb.AppendLine(BackendRouter.DescribeDeclarations());
                sb.AppendLine($"  规则来源：{BackendRouter.RuleSource} · 条数={BackendRouter.RuleCount} · 文件={BackendRouter.RulePath}{(string.IsNullOrEmpty(BackendRouter.RuleLoadError) ? "" : " · 错误=" + BackendRouter.RuleLoadError)}");
                sb.AppendLine("  生效规则：");
                sb.AppendLine(Indent(BackendRouter.DescribeRules(), "    "));
                // Called after the rule list was printed, so that list shows the rules before any
                // reload, while the explanation below is produced after it.
                BackendRouter.ReloadRulesIfChanged();
                sb.AppendLine("  规则命中解释（当前机型事实，只读）：");
                sb.AppendLine(BackendRouter.Explain(freshIdentity, null));

                // ── 功能门控（只读）──
                var hw = Program.hw;
                sb.AppendLine("  功能通道： 限充=" + FeatureGate.Get(FeatureId.ChargeLimit, hw).Channel
                                  + " · 强冷=" + FeatureGate.Get(FeatureId.FanBoost, hw).Channel
                                  + " · 风扇曲线=" + FeatureGate.Get(FeatureId.FanCurve, hw).Channel
                                  + " · Logo=" + FeatureGate.Get(FeatureId.LogoLight, hw).Channel);

                // ── Logo 灯判定 + ITE 能力字节 + EC 外围只读探测 ──
                var logoDecision = FeatureGate.Get(FeatureId.LogoLight, hw);
                // Evidence sources are appended only when the array is non-null and non-empty.
                sb.AppendLine($"  Logo 灯判定：{logoDecision.State} / {logoDecision.Channel} · {logoDecision.Reason}" +
                              (logoDecision.Sources != null && logoDecision.Sources.Length > 0 ? " · 证据=" + string.Join(",", logoDecision.Sources) : ""));

                // 先读一次能力属性以触发按需探测，再输出能力字节，
                // 确保诊断里的声明与探测结果一致
                if (hw != null)
                {
                    _ = hw.IteCapability;
                }
                // Without mounted hardware the capability byte is not queried at all, so no probe
                // is triggered here.
                sb.AppendLine("  ITE 能力字节：" + (hw == null ? "未查询（本次未挂载硬件）" : IteCapabilityProbe.Describe()));

                // Runs even when hw is null, because it reads the EC through AcpiDriverEc
                // directly.
                sb.AppendLine("  EC Logo 探测（只读）：" + DescribeEcLogoProbe());

                // ── GCU 预热窗口 + LightingSettings 快照 + 门控影子 ──
                sb.AppendLine("  GCU 预热窗口：" + (GcuWarmup.IsActive
                    ? $"进行中 · {GcuWarmup.Reason} · 剩余 {GcuWarmup.RemainingSeconds} 秒（期间不把 GCU 未就绪当故障）"
                    : "未激活"));
                sb.AppendLine("  灯光设置快照（只读）：" + LightingSettingsStore.DescribeForDiagnostics());
                sb.AppendLine("  门控影子对比（应用运行期，按调用点取最后一次）：" + FeatureGateShadow.Describe(hw));

                sb.AppendLine("  功能声明表（只读）：");
                // The per-feature table needs hardware, because FeatureGate.Get is evaluated
                // against hw for each feature.
                if (hw == null)
                {
                    sb.AppendLine("    (诊断进程未挂载硬件 ⇒ 仅应用运行期能给出真实声明)");
                }
                else
                {
                    foreach (FeatureId fid in Enum.GetValues<FeatureId>())
                    {
                        var d = FeatureGate.Get(fid, hw);
                        // Columns are padded to 18 and 12 characters. Longer values push the
                        // following columns right instead of being cut.
                        sb.AppendLine($"    {fid.ToString().PadRight(18)}{d.State.ToString().PadRight(12)}{d.Channel.ToString().PadRight(12)}{d.Reason}");
                    }
                }

                sb.AppendLine("  说明：路由只读机型事实、首条命中；不做“探测失败换后端”。");
                sb.AppendLine("  机型分流自测（纯函数矩阵，只读）：");
                // Each self-test result passes through Indent, so multi-line output stays nested
                // under its heading.
                sb.AppendLine(Indent(BackendRouter.RunSelfTest(), "    "));
                sb.AppendLine("  候选表自测（纯函数矩阵，只读）：");
                sb.AppendLine(Indent(WelvolinBackendOrder.RunProbeSelfTest(), "    "));
                sb.AppendLine("  功能门控自测（纯函数矩阵，只读）：");
                sb.AppendLine(Indent(FeatureGate.RunSelfTest(), "    "));
                sb.AppendLine("  NUC/UMI 目标能力矩阵（纯函数矩阵，只读）：");
                sb.AppendLine(Indent(NucUmiCapabilityMap.RunSelfTest(), "    "));
                sb.AppendLine("  后端声明一致性自测（纯函数，只读）：");
                sb.AppendLine(Indent(FeatureGate.RunDeclarationAudit(), "    "));
            }
            catch (Exception ex)
            {
                // Only the exception type and message are recorded. Lines appended before the
                // failure stay in the returned text.
                sb.AppendLine($"  (采集失败（已吞掉）：{ex.GetType().Name} · {ex.Message})");
            }
            return sb.ToString();
        }

        private static string Indent(string text, string prefix)
        {
            // Null or empty text becomes a single placeholder line.
            if (string.IsNullOrEmpty(text)) return prefix + "(空)";
            // CRLF is normalised first, so splitting on LF leaves no stray carriage returns.
            // Example: "a\r\nb" with "    " becomes "    a\n    b". A trailing newline produces a
            // final line holding only the prefix.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            return prefix + string.Join("\n" + prefix, lines);
        }
    }
}
