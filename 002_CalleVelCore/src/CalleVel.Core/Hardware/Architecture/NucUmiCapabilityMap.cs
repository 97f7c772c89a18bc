/*
 * Turns hardware flags into one flat set of boolean facts and answers, for each NUC/Umi operation,
 * whether it is Supported or Unknown. From copies the flags and builds composite flags as ORs, and
 * Resolve reads those facts in a switch. The hardware overloads just feed From into Resolve.
 * Resolve never returns anything but Supported or Unknown, so anything it cannot confirm comes
 * back as Unknown. RunSelfTest passes fixed fact sets through Resolve and reports counts of passes
 * and failures.
 */
using System.Runtime.CompilerServices;
namespace CalleVel.Hardware.Architecture;

/// <summary>
/// All fifteen flags are positional and the self-test builds them by position, so reordering
/// parameters silently changes what each test means.
/// </summary>
internal sealed record NucUmiFacts(bool NucOnly, bool Umi, bool Wujie, bool EcOnly, bool Obtaza, bool GcuConnected, bool Keyboard, bool Lightbar, bool Logo, bool Hinge, bool FanTable, bool GpuMode, bool NucCharge, bool NucPerformance, bool NucPower)
{
    internal bool Family => NucOnly || Umi;
}

internal static class NucUmiCapabilityMap
{
    internal static NucUmiFacts From(WelvolinHw? hw)
    {
        // Null hardware gives all-false facts, so every operation except DisplayEffect then
        // resolves to Unknown.
        if (hw == null) return new NucUmiFacts(false, false, false, false, false, false, false, false, false, false, false, false, false, false, false);
        // This is true only when the experimental switch is on and no GCU is actually connected,
        // and it fills the EcOnly slot.
        bool experimentalGcu = GcuEcExperimental.Enabled && !hw.IsGcuConnected;
        // The last three flags widen in turn: a Wujie APU alone gives performance and power but
        // not charge, and Obtaza or a connected GCU alone gives only power. FanCurveSeen fills
        // FanTable and IsNucUmiFamily fills GpuMode.
        return new NucUmiFacts(
            hw.IsNucOnly,
            hw.IsUmiMachine,
            hw.WujieSmuApu,
            experimentalGcu,
            hw.UsesObtaza,
            hw.IsGcuConnected,
            hw.SupportsKeyboard,
            hw.SupportsLightbar,
            hw.SupportsLogoLight,
            hw.SupportsHingeLight,
            hw.FanCurveSeen,
            hw.IsNucUmiFamily,
            hw.IsNucUmiFamily || experimentalGcu,
            hw.IsNucUmiFamily || hw.WujieSmuApu || experimentalGcu,
            hw.IsNucUmiFamily || hw.WujieSmuApu || experimentalGcu || hw.UsesObtaza || hw.IsGcuConnected);
    }

    internal static NucUmiOperationSupport Resolve(WelvolinHw? hw, NucUmiOperation operation)
        => Resolve(From(hw), operation);

    internal static bool IsSupported(WelvolinHw? hw, NucUmiOperation operation)
        => Resolve(hw, operation) == NucUmiOperationSupport.Supported;

    internal static NucUmiOperationSupport Resolve(NucUmiFacts? facts, NucUmiOperation operation)
    {
        // Null facts give Unknown for every operation, DisplayEffect included.
        if (facts == null) return NucUmiOperationSupport.Unknown;
        // For example, Wujie alone makes FanCurve and FanBoost Supported, while EcOnly alone makes
        // FanCurve Supported but leaves FanBoost Unknown. DisplayEffect is Supported for any
        // non-null facts.
        return operation switch
        {
            NucUmiOperation.FanCurve => facts.Family || facts.Wujie || facts.EcOnly ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.FanBoost => facts.Family || facts.Wujie ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.ChargeLimit => facts.NucCharge ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.PerformanceMode => facts.NucPerformance ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.KeyboardLight => facts.Keyboard || facts.Family ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.Lightbar => facts.Lightbar || facts.Umi ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.LogoLight => facts.Logo ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.HingeLight => facts.Hinge ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.DisplayEffect => NucUmiOperationSupport.Supported,
            NucUmiOperation.GpuMode => facts.GpuMode ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            NucUmiOperation.PowerLimit => facts.NucPower ? NucUmiOperationSupport.Supported : NucUmiOperationSupport.Unknown,
            _ => NucUmiOperationSupport.Unknown
        };
    }

    internal static string RunSelfTest()
    {
        var sb = new System.Text.StringBuilder();
        int pass = 0, fail = 0;
        // The first seven cases spell out all fifteen flags by position; the rest build facts
        // through F.
        Check(sb, "nuc-only-fan", new(true, false, false, false, false, false, false, false, false, false, true, true, true, true, true), NucUmiOperation.FanCurve, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "umi-lightbar", new(false, true, false, false, false, false, false, false, false, false, false, false, false, false, false), NucUmiOperation.Lightbar, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "nuc-only-gpu", new(true, false, false, false, false, false, false, false, false, false, false, true, false, false, false), NucUmiOperation.GpuMode, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "ec-charge", new(false, false, false, true, false, false, false, false, false, false, false, false, true, true, true), NucUmiOperation.ChargeLimit, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "ec-power", new(false, false, false, true, false, false, false, false, false, false, false, false, false, true, true), NucUmiOperation.PowerLimit, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "gcu-display", new(false, false, false, false, false, true, false, false, false, false, false, false, false, false, false), NucUmiOperation.DisplayEffect, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "unknown-logo", new(false, false, false, false, false, false, false, false, false, false, false, false, false, false, false), NucUmiOperation.LogoLight, NucUmiOperationSupport.Unknown, ref pass, ref fail);
        Check(sb, "nuc-fanboost", F(nuc: true), NucUmiOperation.FanBoost, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "nuc-charge", F(nuc: true), NucUmiOperation.ChargeLimit, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "nuc-perf", F(nuc: true), NucUmiOperation.PerformanceMode, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "nuc-keyboard", F(nuc: true), NucUmiOperation.KeyboardLight, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "nuc-power", F(nuc: true), NucUmiOperation.PowerLimit, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "umi-fan", F(umi: true), NucUmiOperation.FanCurve, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "wujie-fan", F(wujie: true), NucUmiOperation.FanCurve, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "wujie-power", F(wujie: true), NucUmiOperation.PowerLimit, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "ec-perf", F(ec: true), NucUmiOperation.PerformanceMode, NucUmiOperationSupport.Supported, ref pass, ref fail);
        // F(gcu: true) sets only NucPower among the composite flags, so PowerLimit is Supported
        // here while FanCurve would be Unknown.
        Check(sb, "gcu-power", F(gcu: true), NucUmiOperation.PowerLimit, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "umi-power", F(umi: true), NucUmiOperation.PowerLimit, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "nuc-logo", F(nuc: true, logo: true), NucUmiOperation.LogoLight, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "nuc-hinge", F(nuc: true, hinge: true), NucUmiOperation.HingeLight, NucUmiOperationSupport.Supported, ref pass, ref fail);
        Check(sb, "unknown-power", F(), NucUmiOperation.PowerLimit, NucUmiOperationSupport.Unknown, ref pass, ref fail);
        Check(sb, "unknown-fan", F(), NucUmiOperation.FanCurve, NucUmiOperationSupport.Unknown, ref pass, ref fail);
        // The header goes in at index 0 after all checks have run, so its counts are final, and
        // TrimEnd drops the last line break.
        sb.Insert(0, "[nuc-umi 能力矩阵] PASS=" + pass + " FAIL=" + fail + Environment.NewLine);
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Builds the composite flags with the same OR rules as From, using nuc or umi in place of
    /// IsNucUmiFamily and ec in place of the experimental GCU flag. Obtaza, Keyboard, Lightbar and
    /// FanTable are always false.
    /// </summary>
    static NucUmiFacts F(bool nuc = false, bool umi = false, bool wujie = false, bool ec = false, bool gcu = false, bool logo = false, bool hinge = false) => new(nuc, umi, wujie, ec, false, gcu, false, false, logo, hinge, false, nuc || umi, nuc || umi || ec, nuc || umi || wujie || ec, nuc || umi || wujie || ec || gcu);

    static void Check(System.Text.StringBuilder sb, string scenario, NucUmiFacts facts, NucUmiOperation operation, NucUmiOperationSupport expected, ref int pass, ref int fail)
    {
        // Resolves through the facts overload, so no hardware object is needed.
        var actual = Resolve(facts, operation);
        bool ok = actual == expected;
        if (ok) pass++; else fail++;
        // Each scenario adds one line with a check or cross mark, the actual result and the
        // expected result.
        sb.AppendLine((ok ? "  ✓ " : "  ✗ ") + scenario + " ⇒ " + actual + "（期望 " + expected + "）");
    }
}
