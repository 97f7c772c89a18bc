using CalleVel;
using CalleVel.Contracts;
using CalleVel.Hardware;
using CalleVel.Mode;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Choices that follow the machine: performance modes offered in the mode editor, logo effects by dGPU generation.</summary>
public class GenerationChoicesTests
{
    [Theory]
    [InlineData(PerfModeKind.Silent, FeatureAvailability.Available, false, null, true)]
    [InlineData(PerfModeKind.Silent, FeatureAvailability.Unknown, false, null, false)]   // 静音要厂商确认
    [InlineData(PerfModeKind.Turbo, FeatureAvailability.Unknown, true, null, true)]
    [InlineData(PerfModeKind.Turbo, FeatureAvailability.Unknown, false, null, false)]
    [InlineData(PerfModeKind.Balanced, FeatureAvailability.Unknown, false, null, true)]
    [InlineData(PerfModeKind.Turbo, FeatureAvailability.Unknown, true, "RTX 4070", false)]  // 40 系只给节能
    [InlineData(PerfModeKind.Silent, FeatureAvailability.Available, false, "Gen50", true)]
    public void ModeOffered_FollowsCapabilitiesAndGeneration(object kind, object silent, bool turbo, string? generation, bool offered)
    {
        // The generation is read from the dgpu_generation config key, not from the hardware.
        SetGeneration(generation);
        var hw = new WelvolinHw(caps: new WelvolinDeviceCapabilities { SilentTurboAvailability = (FeatureAvailability)silent, TurboMode = turbo });
        var mode = new PerfModeDefinition(PerfModeDefinition.BuiltInId((PerfModeKind)kind), (PerfModeKind)kind, null, PerfModeSettings.Default);
        Assert.Equal(offered, L_Welvolin.WpfP0.Services.PerfModeCapabilities.IsOffered(mode, hw));
        SetGeneration(null);
    }

    [Theory]
    [InlineData(null, "Mix")]
    [InlineData("Gen40", "ColorMarquee")]
    public void LogoEffects_WithoutBackendFollowConfiguredGeneration(string? generation, string distinct)
    {
        SetGeneration(generation);
        // With no backend, the effect list follows the configured generation: "Mix" by default and
        // "ColorMarquee" for Gen40.
        Assert.Contains(LightingCatalog.CurrentLogoEffects(), e => e.Value == distinct);
        SetGeneration(null);
    }

    private static void SetGeneration(string? generation)
    {
        // Null removes the key rather than storing an empty value.
        if (generation == null) AppConfig.Remove("dgpu_generation");
        else AppConfig.Set("dgpu_generation", generation);
    }
}
