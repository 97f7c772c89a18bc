using System.Reflection;
using L_Welvolin.WpfP0.Services;
using Xunit;

namespace LWelvolin.Tests.App;

/// <summary>Performance key: which ACPI ULong codes switch the mode, and the 350 ms debounce.</summary>
public class PerformanceKeyTests
{
    /// <summary>
    /// HandleCode is non-public and reached by reflection, so renaming it breaks this test at run
    /// time.
    /// </summary>
    private static readonly MethodInfo HandleCode = typeof(PerformanceKeyService).GetMethod("HandleCode", BindingFlags.NonPublic | BindingFlags.Instance)!;

    [Theory]
    [InlineData(new[] { 176 }, 1)]
    [InlineData(new[] { 192 }, 1)]
    [InlineData(new[] { 201 }, 1)]
    [InlineData(new[] { 175, 0 }, 0)]
    [InlineData(new[] { 176, 201, 176 }, 1)]  // 350 ms 内的重复事件只切一次
    public void AcpiCode_PressesOnlyForPerformanceKey(int[] codes, int presses)
    {
        using var key = new PerformanceKeyService();
        int pressed = 0, raw = 0;
        key.Pressed += () => pressed++;
        key.AcpiCode += _ => raw++;
        // Codes arrive back to back, well inside 350 ms, so 176, 201, 176 switch once. AcpiCode
        // still fires for every code, including 175 and 0.
        foreach (var code in codes) HandleCode.Invoke(key, [code]);
        Assert.Equal((presses, codes.Length), (pressed, raw));
    }
}
