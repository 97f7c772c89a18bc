using CalleVel.Properties;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>The first-run guide window shows its title, intro, steps and buttons from the core Strings.</summary>
public class FirstRunGuideTests
{
    [Fact]
    public void EveryStringTheGuideReads_HasText()
    {
        // Listed through nameof, so a renamed resource breaks the build instead of passing
        // unchecked.
        string[] keys =
        [
            nameof(Strings.FirstRun), nameof(Strings.FirstRunWelcome), nameof(Strings.FirstRunIntro),
            nameof(Strings.FirstRunStep1Title), nameof(Strings.FirstRunStep2Title), nameof(Strings.FirstRunStep3Title),
            nameof(Strings.FirstRunStep4Title), nameof(Strings.FirstRunStep5Title),
            nameof(Strings.FirstRunStep1Body), nameof(Strings.FirstRunStep2Body), nameof(Strings.FirstRunStep3Body),
            nameof(Strings.FirstRunStep4Body), nameof(Strings.FirstRunStep5Body), nameof(Strings.FirstRunStep4BodyShort),
            nameof(Strings.FirstRunStep4Yes), nameof(Strings.FirstRunStep4No), nameof(Strings.FirstRunStep4Unknown),
            nameof(Strings.GoToSystemPage), nameof(Strings.Later), nameof(Strings.Ok),
            nameof(Strings.IgpuOnlyGuideTitle), nameof(Strings.IgpuOnlyGuideIntro),
            nameof(Strings.UsageTelemetryToggle), nameof(Strings.UsageTelemetryTip),
        ];
        // The key is passed as the message so a failure names the empty string.
        Assert.All(keys, key => Assert.False(string.IsNullOrWhiteSpace(Strings.ResourceManager.GetString(key)), key));
    }
}
