using CalleVel.Display;
using Xunit;

namespace LWelvolin.Tests.Display;

[Collection("roaming")]
public class IccHelperTests
{
    /// <summary>
    /// The profile is 2048 zero bytes. Valid ones get the ICC "acsp" signature at offset 36, which
    /// is what import checks for.
    /// </summary>
    private static string MakeProfile(string name, bool valid = true)
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("icc-src").FullName, name);
        var bytes = new byte[2048];
        if (valid)
        {
            "acsp"u8.CopyTo(bytes.AsSpan(36));
        }

        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// The level comes from the name suffix: sRGB 2, DCI-P3 or P3 3, AdobeRGB 4, anything else 0.
    /// </summary>
    [Theory]
    [InlineData("BOE0AA6_sRGB.icm", 2)]
    [InlineData("BOE0AA6_DCI-P3.icm", 3)]
    [InlineData("BOE0AA6_P3.icc", 3)]
    [InlineData("BOE0AA6_AdobeRGB.icm", 4)]
    [InlineData("BOE0AA6_Default.icm", 0)]
    [InlineData("CSOP3A1_Native.icm", 0)]
    public void StandardLevelFor(string file, int level)
        => Assert.Equal(level, IccHelper.StandardLevelFor(file));

    [Fact]
    public void OfficialSet_BindsFactoryProfileAndTiers()
    {
        // Clearing the set first keeps earlier imports in the shared directory from changing the
        // levels.
        IccHelper.ReplaceOfficialIccSet([]);
        foreach (string name in new[] { "BOE0AA6_sRGB.icm", "BOE0AA6_DCI-P3.icm", "BOE0AA6_Panel.icm" })
        {
            Assert.Equal(name, IccHelper.ImportOfficialIcc(MakeProfile(name)));
        }

        // An invalid profile yields "" instead of throwing and does not join the set.
        Assert.Equal("", IccHelper.ImportOfficialIcc(MakeProfile("broken.icm", valid: false)));
        Assert.Equal(3, IccHelper.HighestStandardLevel());
        Assert.Equal("BOE0AA6_DCI-P3.icm", IccHelper.FindStandardIcc(3));
        Assert.Null(IccHelper.FindStandardIcc(4));
        Assert.Equal("BOE0AA6_Panel.icm", IccHelper.EnsureFactoryIccBound());
        Assert.True(IccHelper.IsFactoryIcc("BOE0AA6_sRGB.icm"));

        // Replacing the set with one name drops the others, and the default resolves to it.
        IccHelper.ReplaceOfficialIccSet(["BOE0AA6_sRGB.icm"]);
        Assert.Equal(["BOE0AA6_sRGB.icm"], IccHelper.ListOfficialIccFiles());
        Assert.Equal("BOE0AA6_sRGB.icm", IccHelper.ResolveDefaultIccFile());
    }

    [Fact]
    public void CustomProfile_ImportThenDelete()
    {
        string name = IccHelper.ImportIcc(MakeProfile("my-panel.icc"));
        Assert.Contains(name, IccHelper.ListCustomIccFiles());
        Assert.True(IccHelper.DeleteIcc(name));
        Assert.DoesNotContain(name, IccHelper.ListCustomIccFiles());
        // Deleting an already removed profile returns false.
        Assert.False(IccHelper.DeleteIcc(name));
    }

    [Fact]
    public void ApplyIcc_FailsWithoutProfileOrColourManagement()
    {
        Assert.False(IccHelper.ApplyIcc(Path.Combine(IccHelper.CustomIccDir, "missing.icm")));
        // Even a valid profile fails to apply where colour management is unavailable.
        Assert.False(IccHelper.ApplyIcc(MakeProfile("panel.icm")));
    }
}
