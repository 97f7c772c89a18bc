/*
 * Holds the EC register addresses and the state shared by the mode reader and writer, plus feature
 * gates and two read helpers. Enabled comes from GcuEcMode.IsEcMode, and the local-feature
 * properties build on it, while DirectMode checks the environment and config instead.
 */
namespace CalleVel.Hardware;

internal static partial class GcuEcExperimental
{
    private const int ModeIndexAddress = 0x07AB;
    private const int TriggerAddress = 0x0767;
    private const int TurboTriggerAddress = 0x045B;
    private const int FanBoostClampAddress = 0x0751;
    private const int QuietModeAddress = 0x07A5;
    private const int CustomModeFlagAddress = 0x0706;
    /// <summary>
    /// TickCount64 of the last verified mode switch, used by SelfWroteRecently.
    /// </summary>
    private static long _lastSelfWriteTicks;
    /// <summary>
    /// Set to 1 when the last verified switch selected custom mode 3. TryReadVisualMode clears it
    /// once the 60 s window lapses.
    /// </summary>
    private static int _selfCustomMode;
    private const int FanRampAddress = 0x0787;

    private static int _probeLogged;

    /// <summary>
    /// Returns true only when the declared "p1/p2" parses and both PL registers read back equal to
    /// it. For example, "35/45" needs 35 and 45. Any parse or read failure gives false.
    /// </summary>
    private static bool TierSlotsMatch(string key)
    {
        var pair = (DeclarationRuntime.Param("plCustom", key) ?? "").Split('/');
        return pair.Length == 2
            && int.TryParse(pair[0].Trim(), out int p1)
            && int.TryParse(pair[1].Trim(), out int p2)
            && AcpiDriverEc.TryReadByte(EcPlCustom.RegisterPl1, out byte v1)
            && AcpiDriverEc.TryReadByte(EcPlCustom.RegisterPl2, out byte v2)
            && v1 == p1 && v2 == p2;
    }

    /// <summary>
    /// Reads five consecutive bytes from 0x0743 as slash-joined hex, skipping failed reads, for
    /// example "20/28/30/38/40". It returns "-" when no byte is readable.
    /// </summary>
    private static string FanFivePoints()
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < 5; i++)
        {
            if (!AcpiDriverEc.TryReadByte(0x0743 + i, out byte value)) continue;
            if (sb.Length > 0) sb.Append('/');
            sb.Append(value.ToString("X2"));
        }
        return sb.Length > 0 ? sb.ToString() : "-";
    }

    internal static bool Enabled => GcuEcMode.IsEcMode;
    internal static bool LocalLightbar => Enabled && IteLightingLocal.HasLightbar;
    internal static bool LocalLogoLight =>
        Enabled && (IteLightingLocal.LogoChannelOverride != 0 || IteLightingLocal.HasLogoChannel);
    internal static bool LocalHingeLight => Enabled && IteLightingLocal.HasHinge;
    internal static bool LocalPowerConfig => Enabled;
    internal static bool LocalFanCurve => Enabled;
    internal static bool LocalQuickSwitch => Enabled;

    /// <summary>
    /// The environment variable must be exactly "1", or else any non-zero gcu_ec_direct config
    /// value turns this on.
    /// </summary>
    internal static bool DirectMode =>
        string.Equals(Environment.GetEnvironmentVariable("LM_GCU_EC_DIRECT"), "1", StringComparison.Ordinal)
        || AppConfig.Get("gcu_ec_direct", 0) != 0;

}
