/*
 * Chooses which hardware backend the app drives by running an ordered rule table over machine
 * facts from MachineIdentity, plus optional runtime availability, and then checking the chosen
 * backend's capability declaration. The table lives in _table. It is seeded from BuiltInRules
 * through BackendRuleStore and swapped whole when ReloadRulesIfChanged sees the rules file change,
 * and readers take one Volatile snapshot of it. Decide walks the rules in order, and Matches
 * requires each condition's fact, as computed by Evaluate, to equal its Expected value. The first
 * hit whose declaration accepts the machine wins; otherwise the table's fallback is used.
 * DecideAndLog is the runtime entry that reloads, collects identity, decides, stores LastDecision
 * and logs, while Explain and the Describe methods render the same logic as text and RunSelfTest
 * exercises it against the built-in rules.
 */
using System.IO;
using System.Text.Json;

namespace CalleVel.Hardware;

internal static class BackendRouter
{
  /// <summary>
  /// Last published decision, written by DecideAndLog or SetPreviewDecision and read through
  /// LastDecision. It stays null until one of those runs, which DescribeDecision renders as a
  /// placeholder.
  /// </summary>
  private static BackendRouteDecision? _lastDecision;

  /// <summary>
  /// Ordered routing rules: Decide takes the first rule whose conditions all hold, so order is the
  /// priority. Rule 3 is rule 4 plus a GPU generation check, and both pick Gcu, so a supported
  /// generation reports #3 and any other generation reports #4. Rule 6 sits before rule 8 so that a
  /// Tongfang machine with GCU unreachable and EC mode set goes to TongfangEc instead of the
  /// catch-all Tongfang rule.
  /// </summary>
  private static readonly RuleSpec[] BuiltInRules =
  [
    new(1, "board in Obtaza whitelist -> Obtaza",WelvolinBackendKind.Obtaza,[new RuleCondition(RouteFact.ObtazaWhitelisted), new RuleCondition(RouteFact.ObtazaEnabled)]
    ),
    new(2, "Xingyao family -> XingyaoPmc",WelvolinBackendKind.XingyaoPmc,[new RuleCondition(RouteFact.Xingyao14Family)]
    ),
    new(3, "gpu gen 30/40/50 && GCU service installed && payload present && GCU reachable -> Gcu",WelvolinBackendKind.Gcu,[new RuleCondition(RouteFact.GcuServiceInstalled), new RuleCondition(RouteFact.GcuPayloadPresent), new RuleCondition(RouteFact.GcuGenerationSupported), new RuleCondition(RouteFact.GcuReachable)]
    ),
    new(4, "GCU service installed && payload present && GCU reachable -> Gcu",WelvolinBackendKind.Gcu,[new RuleCondition(RouteFact.GcuServiceInstalled), new RuleCondition(RouteFact.GcuPayloadPresent), new RuleCondition(RouteFact.GcuReachable)]
    ),
    new(5, "NUC/UMI local ready -> NucUmiLocal",WelvolinBackendKind.NucUmiLocal,[new RuleCondition(RouteFact.NucLocalReady)]
    ),
    new(6, "Tongfang family && GCU unreachable && EC mode selected -> TongfangEc",WelvolinBackendKind.TongfangEc,[new RuleCondition(RouteFact.TongfangFamily), new RuleCondition(RouteFact.GcuReachable,Expected: false), new RuleCondition(RouteFact.EcLocalAvailable)]
    ),
    new(7, "MICommonInterface(legacy GUID) && no GCU service -> LegacyMifs",WelvolinBackendKind.LegacyMifs,[new RuleCondition(RouteFact.MifsLegacyCompatible), new RuleCondition(RouteFact.GcuServiceInstalled,Expected: false)]
    ),
    new(8, "Tongfang family -> Gcu（无 GCU 时由本地 EC 接管）",WelvolinBackendKind.Gcu,[new RuleCondition(RouteFact.TongfangFamily)]
    )
  ];

  /// <summary>
  /// Capability declaration per backend. Routing here reads only Kind and Supports, while
  /// RequiresFacts and Note are only printed by DescribeDeclarations. A backend without an entry
  /// counts as supporting every machine. Obtaza accepts only whitelisted boards and Gcu rejects
  /// them, so a whitelisted board that reaches a Gcu rule (for example when Obtaza is disabled by
  /// the environment) is refused and also fails the Gcu fallback's declaration.
  /// </summary>
  private static readonly BackendDeclaration[] Declarations =
  [
    new(WelvolinBackendKind.Obtaza,DisplayName: "ObtaZa",RequiresFacts: ["board(product)", "boardWhitelist"],Supports: identity => identity.ObtazaWhitelisted,Note: "仅限板号白名单机型（MRID6 / MRID6-*）；无 GCU，走宝龙达 WMI"
    ),
    new(WelvolinBackendKind.Gcu,DisplayName: "GCU",RequiresFacts: ["gcuServiceInstalled", "gpuGeneration"],Supports: identity => !identity.ObtazaWhitelisted,Note: "同方机型；宝龙达白名单机型不走 GCU。未识别任何机型时也落到这里（未连接则如实提示）"
    ),
    new(WelvolinBackendKind.LegacyMifs,DisplayName: "LegacyMifs",RequiresFacts: ["mifsClass"],Supports: identity =>
          !identity.ObtazaWhitelisted
          && identity.MifsLegacyCompatible
          && !identity.GcuServiceInstalled,Note: "老同方 MICommonInterface（GUID 与 LegacyMifsWmi 一致）且未装 GCU 服务；内置性能档、不走 MQTT"
    ),
    new(WelvolinBackendKind.NucUmiLocal,DisplayName: "NucUmiLocal",RequiresFacts: ["nucLocalReady"],Supports: _ => true,Note: "NUC / UMI（Intel 30 系）：本地 ACPI/EC + HID；需要运行期探测就绪才走这条"
    ),
    new(WelvolinBackendKind.XingyaoPmc,DisplayName: "XingyaoPmc",RequiresFacts: ["xingyaoLocalReady"],Supports: _ => true,Note: "星耀：本地 WMAA（ACPI WMI）；不是同方模具，不走同方 EC 地址"
    ),
    new(WelvolinBackendKind.TongfangEc,DisplayName: "TongfangEc",RequiresFacts: ["tongfangFamily", "ecMode"],Supports: identity => identity.TongfangFamily && !identity.ObtazaWhitelisted,Note: "同方家族 + GCU 不可达 + 已选 EC 直连：由本地 ACPI/EC 接管"
    )
  ];

  /// <summary>
  /// Serializes reloads only; readers never take this lock and go through Table instead.
  /// </summary>
  private static readonly object _reloadGate = new();
  /// <summary>
  /// Initial table, built once at type initialization from the built-in rules with Gcu passed as
  /// the fallback backend. ReloadRulesIfChanged replaces it as a whole object and never edits it in
  /// place.
  /// </summary>
  private static BackendRuleStore.RuleTable _table = BackendRuleStore.Load(BuiltInRules, WelvolinBackendKind.Gcu);

  /// <summary>
  /// Volatile read so a table swapped in by another thread is seen whole. Callers that need several
  /// fields, such as Decide and Explain, read it once into a local so the rules and the fallback
  /// come from the same table.
  /// </summary>
  private static BackendRuleStore.RuleTable Table => Volatile.Read(ref _table);
  private static RuleSpec[] Rules => Table.Rules;
  internal static string RuleSource => Table.Source;
  internal static string RulePath => Table.Path;
  internal static string RuleLoadError => Table.Error;
  internal static int RuleCount => Table.Rules.Length;
  /// <summary>
  /// Whether BackendRuleStore considers the currently loaded table out of date; the check itself
  /// lives in BackendRuleStore.
  /// </summary>
  internal static bool RulesFileChanged => BackendRuleStore.HasChanged(Table);

  /// <summary>
  /// Double-checked reload: a cheap check without the lock, then a second check under _reloadGate,
  /// so concurrent callers load the file only once. Returns true only when a new table was
  /// published.
  /// </summary>
  internal static bool ReloadRulesIfChanged()
  {
    if (!RulesFileChanged) return false;
    lock (_reloadGate)
    {
      // Re-checked against the current table because another thread may have reloaded between the
      // first check and taking the lock.
      if (!BackendRuleStore.HasChanged(Table)) return false;
      var fresh = BackendRuleStore.Load(BuiltInRules, WelvolinBackendKind.Gcu);
      // Published with Volatile.Write, pairing with the Volatile.Read in Table.
      Volatile.Write(ref _table, fresh);
      // The message carries source, rule count, any load error, and the file path or a placeholder
      // when there is no path.
      Logger.WriteLineIfChanged(
        "route-rules-reload",
        $"[route] 规则已重载：来源={fresh.Source} · 条数={fresh.Rules.Length}"
        + (string.IsNullOrEmpty(fresh.Error) ? "" : $" · 错误={fresh.Error}")
        + $" · 文件={(string.IsNullOrEmpty(fresh.Path) ? "(无)" : fresh.Path)}");
      return true;
    }
  }
  /// <summary>
  /// Fallback of the current table; every Load and Parse call in this class passes Gcu as the
  /// fallback argument.
  /// </summary>
  private static WelvolinBackendKind Fallback => Table.Fallback;
  internal static BackendRouteDecision? LastDecision => Volatile.Read(ref _lastDecision);

  /// <summary>
  /// Linear search over Declarations that returns the first entry for kind, or null when the
  /// backend has none; callers treat null as supported.
  /// </summary>
  internal static BackendDeclaration? DeclarationFor(WelvolinBackendKind kind)
  {
    for (var i = 0; i < Declarations.Length; i++)
    {
      if (Declarations[i].Kind == kind) return Declarations[i];
    }
    return null;
  }

  /// <summary>
  /// One line per declaration listing required facts and note, with the final newline trimmed.
  /// </summary>
  internal static string DescribeDeclarations()
  {
    var sb = new System.Text.StringBuilder();
    for (var i = 0; i < Declarations.Length; i++)
    {
      var declaration = Declarations[i];
      sb.AppendLine($"  - {declaration.DisplayName}：需要[{string.Join(", ", declaration.RequiresFacts)}] · {declaration.Note}");
    }
    return sb.ToString().TrimEnd();
  }

  /// <summary>
  /// Single-line summary of a decision; the decl part shows the declaration name with pass or fail,
  /// or a placeholder when the backend has no declaration.
  /// </summary>
  internal static string DescribeDecision(BackendRouteDecision? decision)
  {
    if (decision == null) return "(未运行路由)";
    var declaration = DeclarationFor(decision.Backend);
    return $"backend={decision.Backend} | machine={decision.Identity.Summary} | rule=#{decision.RuleIndex} {decision.Rule} | decl={(declaration == null ? "(无)" : $"{declaration.DisplayName}{(decision.DeclarationPassed ? "=pass" : "=fail")}")}";
  }

  /// <summary>
  /// Lists the current rules with conditions joined by &amp;&amp;, prefixing a fact with ! when the
  /// rule expects it false; built-in rule 6 prints as TongfangFamily &amp;&amp; !GcuReachable
  /// &amp;&amp; EcLocalAvailable.
  /// </summary>
  internal static string DescribeRules()
  {
    var sb = new System.Text.StringBuilder();
    for (var i = 0; i < Rules.Length; i++)
    {
      var rule = Rules[i];
      var conditions = string.Join(" && ", Array.ConvertAll(rule.Conditions, c => (c.Expected ? "" : "!") + c.Fact));
      sb.AppendLine($"  #{rule.Index} {rule.Backend} ← {conditions} · {rule.Description}");
    }
    return sb.ToString().TrimEnd();
  }

  /// <summary>
  /// Passes RouteAvailability.None, so every runtime fact is false, GcuReachable included, and
  /// rules 3 and 4 cannot match through this overload.
  /// </summary>
  internal static BackendRouteDecision Decide(MachineIdentity identity)
  {
    var snapshot = Table;
    return Decide(identity, snapshot.Rules, snapshot.Fallback, RouteAvailability.None);
  }

  /// <summary>
  /// A null availability also becomes None here. This differs from the private overload and
  /// Evaluate, where null makes GcuReachable count as true.
  /// </summary>
  internal static BackendRouteDecision Decide(MachineIdentity identity, RouteAvailability? availability)
  {
    var snapshot = Table;
    return Decide(identity, snapshot.Rules, snapshot.Fallback, availability ?? RouteAvailability.None);
  }

  /// <summary>
  /// Core routing over an explicit rule array and fallback, so the self-test can run the built-in
  /// rules whatever table is loaded. Throws on a null identity. The first matching rule ends the
  /// search: if its declaration accepts the machine it is returned, otherwise the loop stops and
  /// the fallback is used instead of trying later rules.
  /// </summary>
  private static BackendRouteDecision Decide(MachineIdentity identity, RuleSpec[] rules, WelvolinBackendKind fallback, RouteAvailability? availability)
  {
    if (identity == null) throw new ArgumentNullException(nameof(identity));

    foreach (var rule in rules)
    {
      if (!Matches(identity, rule, availability)) continue;

      var declaration = DeclarationFor(rule.Backend);
      // A missing declaration counts as supported.
      if (declaration?.Supports(identity) ?? true)
      {
        return new BackendRouteDecision(rule.Index, rule.Description, rule.Backend, identity, DeclarationPassed: true);
      }

      // 规则命中而能力声明拒绝：不继续向下抢后端，退回兜底并如实留痕。
      Logger.WriteLine($"[强化机型分流] 规则 #{rule.Index} 命中 {rule.Backend}，但该后端声明不支持当前机型 ⇒ 落兜底规则");
      break;
    }
    // The fallback index is one past the rule count, so with the eight built-in rules it is 9.
    // DeclarationPassed reflects whether the fallback's own declaration accepts the machine and
    // can be false.
    return new BackendRouteDecision(rules.Length + 1, $"fallback -> GCU（未识别机型；未连接则如实提示）", fallback, identity, DeclarationPassed: DeclarationFor(fallback)?.Supports(identity) ?? true);
  }

  /// <summary>
  /// Uses None, so GcuReachable and the other runtime facts evaluate false.
  /// </summary>
  internal static bool Evaluate(MachineIdentity identity, RouteFact fact)
    => Evaluate(identity, fact, RouteAvailability.None);

  /// <summary>
  /// Maps one fact to a boolean. Identity facts come from MachineIdentity, runtime facts from
  /// availability, and ObtazaEnabled from ObtazaBackend's environment switch; enum values not
  /// listed evaluate false.
  /// </summary>
  internal static bool Evaluate(MachineIdentity identity, RouteFact fact, RouteAvailability? availability)
  {
    // avail replaces a null availability with None for the runtime facts, but GcuReachable tests
    // the original argument. A null availability therefore counts as reachable while None counts
    // as unreachable, which is why the self-test, passing null, can reach the GCU rules.
    var avail = availability ?? RouteAvailability.None;
    return fact switch
    {
      RouteFact.ObtazaWhitelisted => identity.ObtazaWhitelisted,
      RouteFact.ObtazaEnabled => !ObtazaBackend.IsDisabledByEnv,
      RouteFact.GcuServiceInstalled => identity.GcuServiceInstalled,
      RouteFact.GcuPayloadPresent => identity.GcuPayloadPresent,
      RouteFact.GcuGenerationSupported => IsGcuGeneration(identity.GpuGeneration),
      RouteFact.MifsLegacyCompatible => identity.MifsLegacyCompatible,
      RouteFact.TongfangFamily => identity.TongfangFamily,
      RouteFact.GcuReachable => availability == null || avail.GcuReachable,
      RouteFact.NucLocalReady => avail.NucLocalReady,
      RouteFact.XingyaoLocalReady => avail.XingyaoLocalReady,
      RouteFact.Xingyao14Family => identity.Xingyao14Family,
      RouteFact.EcLocalAvailable => avail.EcLocalAvailable,
      _ => false
    };
  }

  /// <summary>
  /// True only when every condition's fact equals its Expected value; a rule with no conditions
  /// always matches.
  /// </summary>
  private static bool Matches(MachineIdentity identity, RuleSpec rule, RouteAvailability? availability)
  {
    foreach (var condition in rule.Conditions)
    {
      if (Evaluate(identity, condition.Fact, availability) != condition.Expected) return false;
    }
    return true;
  }

  /// <summary>
  /// Renders the table header and, for each rule, every condition with its evaluated value and a
  /// verdict. Availability defaults to null, so GcuReachable shows true unless a value is passed.
  /// The adopted marker goes to the first rule that both matches and passes its declaration. A
  /// matched but refused rule is labelled as falling back while the loop continues, and the
  /// fallback line is marked only when no rule was taken.
  /// </summary>
  internal static string Explain(MachineIdentity? identity, RouteAvailability? availability = null)
  {
    if (identity == null) return "  (无机型事实，无法解释规则命中)";
    var table = Table;

    var sb = new System.Text.StringBuilder();
    sb.AppendLine($"  规则表：来源={table.Source} · 条数={table.Rules.Length} · 文件={(string.IsNullOrEmpty(table.Path) ? "(无)" : table.Path)}{(string.IsNullOrEmpty(table.Error) ? "" : $" · 错误={table.Error}")}");
    var taken = false;
    foreach (var rule in table.Rules)
    {
      var hit = Matches(identity, rule, availability);
      var declOk = DeclarationFor(rule.Backend)?.Supports(identity) ?? true;
      var conditions = string.Join(" && ", Array.ConvertAll(rule.Conditions, c => (c.Expected ? "" : "!") + c.Fact + "=" + (Evaluate(identity, c.Fact, availability) ? "真" : "假")));
      // Verdict precedence: not hit, then declaration refused, then already taken by an earlier
      // rule, then adopted.
      var verdict = !hit ? "未命中" : !declOk ? "命中但声明不支持 ⇒ 落兜底" : taken ? "命中（已被更前面的规则抢先）" : "★ 采用";
      sb.AppendLine($"    #{rule.Index} {rule.Backend} ← {conditions} · {verdict}");
      // taken flips once, so at most one rule line carries the adopted marker.
      if (hit && declOk && !taken) taken = true;
    }
    sb.AppendLine($"    兜底 → {table.Fallback}{(taken ? "" : "（★ 采用）")}");
    return sb.ToString().TrimEnd();
  }

  /// <summary>
  /// Stores a placeholder decision with rule index 0 and backend Gcu, marked as passing its
  /// declaration, without evaluating any rule.
  /// </summary>
  internal static void SetPreviewDecision(MachineIdentity identity)
  {
    Volatile.Write(ref _lastDecision, new BackendRouteDecision(0, "ui-probe -> Gcu", WelvolinBackendKind.Gcu, identity, DeclarationPassed: true));
  }

  /// <summary>
  /// Runtime entry: reloads the rules if needed, collects the machine identity, and decides with no
  /// runtime availability, so GcuReachable is false. It then publishes the result as LastDecision
  /// and logs it.
  /// </summary>
  internal static BackendRouteDecision DecideAndLog()
  {
    ReloadRulesIfChanged();

    var decision = Decide(MachineIdentity.Collect());
    Volatile.Write(ref _lastDecision, decision);

    Logger.WriteLine($"[强化机型分流] 规则来源={RuleSource} · 条数={RuleCount}"
      + (string.IsNullOrEmpty(RuleLoadError) ? "" : $" · 错误={RuleLoadError}"));
    Logger.WriteLine($"[强化机型分流] {DescribeDecision(decision)}");

    // 同方机型走 Gcu 后端却没装 GCU 服务：日志留痕。
    if (decision.Backend == WelvolinBackendKind.Gcu
      && decision.Identity.TongfangFamily
      && !decision.Identity.GcuServiceInstalled
      && !GcuWarmup.IsActive)
    {
      // Logged only when Gcu was chosen for a Tongfang machine with no GCU service while GcuWarmup
      // is not active.
      Logger.WriteLine("[gcu-svc] GCU 后端机型但本机没装 GCU 服务 ⇒ 等用户在界面上选择导入或改用 EC");
    }
    return decision;
  }

  /// <summary>
  /// Maps a backend kind to a BackendRoute; NucUmiLocal, XingyaoPmc and any other kind map to None.
  /// </summary>
  internal static BackendRoute ToRoute(WelvolinBackendKind kind)
    => kind switch
    {
      WelvolinBackendKind.Gcu => BackendRoute.Gcu,
      WelvolinBackendKind.Obtaza => BackendRoute.Obtaza,
      WelvolinBackendKind.LegacyMifs => BackendRoute.LegacyMifs,
      WelvolinBackendKind.TongfangEc => BackendRoute.AcpiEc,
      _ => BackendRoute.None,
    };

  /// <summary>
  /// Exact ordinal match on Gen30, Gen40 or Gen50; other casing, Unknown or null give false.
  /// </summary>
  private static bool IsGcuGeneration(string generation)
    => string.Equals(generation, "Gen30", StringComparison.Ordinal)
    || string.Equals(generation, "Gen40", StringComparison.Ordinal)
    || string.Equals(generation, "Gen50", StringComparison.Ordinal);

  /// <summary>内建自测：规则判定、规则文件解析、板号探针与规则解释。</summary>
  internal static string RunSelfTest()
  {
    // Each check appends one line to pass or fail. The report is a PASS/FAIL count header followed
    // by all passes, then all failures.
    var pass = new List<string>();
    var fail = new List<string>();

    // 白名单机型即使装了 GCU 也不能去 Gcu
    Check("白名单机型（同时装了 GCU）⇒ Obtaza", WelvolinBackendKind.Obtaza, 1,
      MachineIdentity.ForTest("MRID6-23", obtaza: true, generation: "Gen40", gcuInstalled: true, mifsLegacy: true), pass, fail);

    Check("星耀家族 ⇒ XingyaoPmc（GCU 不参与）", WelvolinBackendKind.XingyaoPmc, 2,
      MachineIdentity.ForTest("P916F", obtaza: false, generation: "Gen50", gcuInstalled: true, mifsLegacy: false) with { Xingyao14Family = true }, pass, fail);

    Check("星耀15（暂挂 GCU）⇒ Gcu", WelvolinBackendKind.Gcu, 3,
      MachineIdentity.ForTest("GM6XY15", obtaza: false, generation: "Gen50", gcuInstalled: true, mifsLegacy: false) with { Model = "星耀15 Pro Series GM6XY15", Xingyao15Family = true }, pass, fail);

    Check("无界 LNL（暂挂 GCU）⇒ Gcu", WelvolinBackendKind.Gcu, 3,
      MachineIdentity.ForTest("GM6LNL", obtaza: false, generation: "Gen50", gcuInstalled: true, mifsLegacy: false) with { WujieLnlFamily = true }, pass, fail);

    Check("Gen40 + 已装 GCU ⇒ Gcu", WelvolinBackendKind.Gcu, 3,
      MachineIdentity.ForTest("GM5HG0A", obtaza: false, generation: "Gen40", gcuInstalled: true, mifsLegacy: false), pass, fail);

    // An Unknown generation fails rule 3's generation condition, so the Gcu pick falls through to
    // rule 4.
    Check("代际未知 + 已装 GCU ⇒ Gcu", WelvolinBackendKind.Gcu, 4,
      MachineIdentity.ForTest("GM5HG0A", obtaza: false, generation: "Unknown", gcuInstalled: true, mifsLegacy: false), pass, fail);

    Check("MICommonInterface + 未装 GCU ⇒ LegacyMifs", WelvolinBackendKind.LegacyMifs, 7,
      MachineIdentity.ForTest("GM6IX8B", obtaza: false, generation: "Gen30", gcuInstalled: false, mifsLegacy: true), pass, fail);

    // 老接口存在且同时装了 GCU ⇒ 仍是 Gcu
    Check("MICommonInterface + 已装 GCU ⇒ Gcu（老接口不得抢）", WelvolinBackendKind.Gcu, 4,
      MachineIdentity.ForTest("GM5HG0A", obtaza: false, generation: "Unknown", gcuInstalled: true, mifsLegacy: true), pass, fail);

    // GCU 装了但载荷缺失 ⇒ 规则 3/4 必须跳过
    Check("已装 GCU 但载荷缺失 ⇒ 不选 GCU 规则", WelvolinBackendKind.Gcu, 8,
      MachineIdentity.ForTest("GM7ZG8S", obtaza: false, generation: "Gen30", gcuInstalled: true, mifsLegacy: false, gcuPayloadPresent: false), pass, fail);
    Check("已装 GCU 且载荷在 ⇒ 仍选规则 3（不误降级）", WelvolinBackendKind.Gcu, 3,
      MachineIdentity.ForTest("GM7ZG8S", obtaza: false, generation: "Gen30", gcuInstalled: true, mifsLegacy: false, gcuPayloadPresent: true), pass, fail);

    // With no GCU service and no MIFS, rules 3, 4 and 7 cannot match, and rule 6 fails because
    // GcuReachable is true under a null availability; the expected outcome is the catch-all
    // Tongfang rule 8.
    Check("GM 板号 + 无 GCU/MIFS ⇒ 同方族 Gcu", WelvolinBackendKind.Gcu, 8,
      MachineIdentity.ForTest("GM5HG0A", obtaza: false, generation: "Gen40", gcuInstalled: false, mifsLegacy: false), pass, fail);

    // Expected rule index 9 is the fallback: eight built-in rules plus one.
    Check("无任何事实 ⇒ 兜底 Gcu", WelvolinBackendKind.Gcu, 9,
      MachineIdentity.ForTest("", obtaza: false, generation: "Unknown", gcuInstalled: false, mifsLegacy: false), pass, fail);

    // 白名单机型缺少 MIFS 时仍走 Obtaza
    Check("白名单 + MIFS 缺失 ⇒ 仍声明 Obtaza", WelvolinBackendKind.Obtaza, 1,
      MachineIdentity.ForTest("MRID6", obtaza: true, generation: "Gen30", gcuInstalled: false, mifsLegacy: false), pass, fail);

    // 能力声明都应与规则一致（这里抓"声明文档与分流分叉"）
    CheckDeclaration(MachineIdentity.ForTest("MRID6-23", obtaza: true, generation: "Unknown", gcuInstalled: false, mifsLegacy: true), pass, fail);
    // CheckDeclaration passes only when the chosen route's DeclarationPassed is true.
    CheckDeclaration(MachineIdentity.ForTest("GM5HG0A", obtaza: false, generation: "Gen40", gcuInstalled: true, mifsLegacy: false), pass, fail);
    CheckDeclaration(MachineIdentity.ForTest("GM6IX8B", obtaza: false, generation: "Gen30", gcuInstalled: false, mifsLegacy: true), pass, fail);

    // 规则化：合法文件可解析
    CheckRuleParse("规则文件：单条合法 ⇒ file", ValidRuleJson, expectFile: true, expectErrorFragment: null, expectRuleCount: 1, pass, fail);
    // 反向条件 expected=false 可解析（用它表达"未安装 GCU"）
    CheckRuleParse("规则文件：condition expected=false 可解析", NegatedRuleJson, expectFile: true, expectErrorFragment: null, expectRuleCount: 1, pass, fail);
    // 非法样本全部回退内置（不可执行的规则不得冒充运行规则）
    CheckRuleParse("规则文件：version=2 ⇒ 回退内置", "{\"version\":2,\"rules\":[]}", expectFile: false, expectErrorFragment: "version=", expectRuleCount: BuiltInRules.Length, pass, fail);
    CheckRuleParse("规则文件：fact 非法 ⇒ 回退内置", "{\"version\":1,\"rules\":[{\"index\":1,\"backend\":\"Gcu\",\"conditions\":[{\"fact\":\"NoSuchFact\"}]}]}", expectFile: false, expectErrorFragment: "fact 非法", expectRuleCount: BuiltInRules.Length, pass, fail);
    CheckRuleParse("规则文件：backend 非法 ⇒ 回退内置", "{\"version\":1,\"rules\":[{\"index\":1,\"backend\":\"Nope\",\"conditions\":[{\"fact\":\"TongfangFamily\"}]}]}", expectFile: false, expectErrorFragment: "backend 非法", expectRuleCount: BuiltInRules.Length, pass, fail);
    CheckRuleParse("规则文件：空 rules ⇒ 回退内置", "{\"version\":1,\"rules\":[]}", expectFile: false, expectErrorFragment: "rules 为空", expectRuleCount: BuiltInRules.Length, pass, fail);

    // 板号探针自测
    var probeResult = WujieBoardProbe.RunSelfTest();
    // The probe's report counts as passing only when it contains FAIL=0.
    if (probeResult.Contains("FAIL=0")) pass.Add(probeResult);
    else fail.Add(probeResult);

    // 规则解释：★ 采用 标记必须只有一处
    CheckExplain("规则解释：白名单机型", MachineIdentity.ForTest("MRID6-23", obtaza: true, generation: "Unknown", gcuInstalled: true, mifsLegacy: false), pass, fail);
    CheckExplain("规则解释：同方无 GCU", MachineIdentity.ForTest("GM5HG0A", obtaza: false, generation: "Gen40", gcuInstalled: false, mifsLegacy: false), pass, fail);
    CheckExplain("规则解释：无任何事实", MachineIdentity.ForTest("", obtaza: false, generation: "Unknown", gcuInstalled: false, mifsLegacy: false), pass, fail);

    var sb = new System.Text.StringBuilder();
    sb.AppendLine($"[机型分流自测] PASS={pass.Count} FAIL={fail.Count}");
    foreach (var line in pass) sb.AppendLine($"  ✓ {line}");
    foreach (var line in fail) sb.AppendLine($"  ✗ {line}");
    return sb.ToString().TrimEnd();
  }

  /// <summary>
  /// Runs the built-in rules with Gcu fallback and a null availability, so GcuReachable is true and
  /// the other runtime facts are false. Passes only when backend, rule index and declaration result
  /// all match.
  /// </summary>
  private static void Check(string scenario, WelvolinBackendKind expectedBackend, int expectedRule, MachineIdentity identity, List<string> pass, List<string> fail)
  {
    var decision = Decide(identity, BuiltInRules, WelvolinBackendKind.Gcu, null);
    var ok = decision.Backend == expectedBackend && decision.RuleIndex == expectedRule && decision.DeclarationPassed;
    var line = $"{scenario} ⇒ 实际 {decision.Backend}(rule=#{decision.RuleIndex}, decl={(decision.DeclarationPassed ? "pass" : "fail")})";
    if (ok)
    {
      pass.Add($"{line} · 期望 {expectedBackend}(rule=#{expectedRule})");
    }
    else
    {
      fail.Add($"{line} · 期望 {expectedBackend}(rule=#{expectedRule})");
    }
  }

  private static void CheckDeclaration(MachineIdentity identity, List<string> pass, List<string> fail)
  {
    var decision = Decide(identity, BuiltInRules, WelvolinBackendKind.Gcu, null);
    if (decision.DeclarationPassed)
    {
      pass.Add($"能力声明 pass：{decision.Backend} rule=#{decision.RuleIndex}");
    }
    else
    {
      fail.Add($"能力声明 fail：{decision.Backend} rule=#{decision.RuleIndex} machine={identity.Summary}");
    }
  }

  // 规则化校验：非法规则文件必须回退内置，不可执行规则不得冒充运行规则。
  private static void CheckRuleParse(string scenario, string json, bool expectFile, string? expectErrorFragment, int expectRuleCount, List<string> pass, List<string> fail)
  {
    // Parses the given JSON with an empty path. Source is expected to be file for accepted input
    // and built-in when parsing fell back, and the rule count and, when given, an ordinal error
    // substring are checked as well.
    var table = BackendRuleStore.Parse(json, BuiltInRules, WelvolinBackendKind.Gcu, "");
    var expectSource = expectFile ? "file" : "built-in";
    var ok = string.Equals(table.Source, expectSource, StringComparison.Ordinal)
      && table.Rules.Length == expectRuleCount
      && (expectErrorFragment == null || (table.Error ?? "").Contains(expectErrorFragment, StringComparison.Ordinal));
    var line = $"{scenario} ⇒ 来源={table.Source} 条数={table.Rules.Length}{(string.IsNullOrEmpty(table.Error) ? "" : $" 错误={table.Error}")} · 期望 来源={expectSource} 条数={expectRuleCount}";
    if (ok) pass.Add(line);
    else fail.Add(line);
  }

  // 解释接口：只有实际采用的那条规则带 ★ 标记（防“命中了但没走”与“没命中却带 #n”）。
  private static void CheckExplain(string scenario, MachineIdentity identity, List<string> pass, List<string> fail)
  {
    // Explain reads the loaded table, not BuiltInRules, so this check follows whatever rules are
    // currently loaded.
    var text = Explain(identity);
    // Counts marker occurrences from how much the text shrinks when they are removed, divided by
    // the marker length: two occurrences of the four-character marker shorten the text by 8,
    // giving 2. The fallback line's marker is counted too.
    var marked = (text.Length - text.Replace("★ 采用", "").Length) / "★ 采用".Length;
    // Requires per-condition values in the output, checked through two facts that appear in rule
    // conditions.
    var hasDetails = text.Contains("ObtazaWhitelisted=", StringComparison.Ordinal)
      && text.Contains("GcuServiceInstalled=", StringComparison.Ordinal);
    var line = $"{scenario} ⇒ 采用标记={marked} 次 · 条件取值={(hasDetails ? "有" : "缺")} · 期望 采用标记=1 次 · 条件取值=有";
    if (marked == 1 && hasDetails) pass.Add(line);
    else fail.Add($"{line} · 实际文本={text.Replace("\r", "").Replace("\n", " / ")}");
  }

  /// <summary>
  /// Minimal accepted rule file: version 1 with one rule routing whitelisted boards to Obtaza.
  /// </summary>
  private const string ValidRuleJson =
    "{\"version\":1,\"rules\":[{\"index\":1,\"backend\":\"Obtaza\",\"description\":\"t\",\"conditions\":[{\"fact\":\"ObtazaWhitelisted\"}]}]}";
  /// <summary>
  /// A rule whose only condition sets expected to false, routing to Gcu when the GCU service is not
  /// installed.
  /// </summary>
  private const string NegatedRuleJson =
    "{\"version\":1,\"rules\":[{\"index\":1,\"backend\":\"Gcu\",\"conditions\":[{\"fact\":\"GcuServiceInstalled\",\"expected\":false}]}]}";

  /// <summary>
  /// Facts Evaluate can answer. GcuReachable, NucLocalReady, XingyaoLocalReady and EcLocalAvailable
  /// come from RouteAvailability, ObtazaEnabled from the environment switch, and the rest from
  /// MachineIdentity.
  /// </summary>
  internal enum RouteFact
  {
    ObtazaWhitelisted,
    ObtazaEnabled,
    GcuServiceInstalled,
    GcuPayloadPresent,
    GcuGenerationSupported,
    MifsLegacyCompatible,
    TongfangFamily,
    GcuReachable,
    NucLocalReady,
    XingyaoLocalReady,
    Xingyao14Family,
    EcLocalAvailable
  }

  /// <summary>
  /// Expected defaults to true; false makes the condition require the fact to be false.
  /// </summary>
  internal sealed record RuleCondition(RouteFact Fact, bool Expected = true);

  internal sealed record RouteAvailability(bool GcuReachable, bool NucLocalReady, bool XingyaoLocalReady, bool EcLocalAvailable)
  {
    /// <summary>
    /// A null hardware object gives None. EcLocalAvailable comes from the global
    /// GcuEcMode.IsEcMode, not from hw.
    /// </summary>
    internal static RouteAvailability From(WelvolinHw? hw)
    {
      if (hw == null) return None;
      return new RouteAvailability(
        GcuReachable: hw.IsGcuConnected,
        NucLocalReady: hw.NucLocalReady,
        XingyaoLocalReady: hw.XingyaoLocalReady,
        EcLocalAvailable: GcuEcMode.IsEcMode);
    }

    /// <summary>
    /// All-false availability used whenever none is supplied.
    /// </summary>
    internal static readonly RouteAvailability None = new(GcuReachable: false, NucLocalReady: false, XingyaoLocalReady: false, EcLocalAvailable: false);
  }

  /// <summary>
  /// Index is the number reported in decisions and logs; Decide takes it from the rule, not from
  /// its array position.
  /// </summary>
  internal sealed record RuleSpec(int Index, string Description, WelvolinBackendKind Backend, RuleCondition[] Conditions);
}
