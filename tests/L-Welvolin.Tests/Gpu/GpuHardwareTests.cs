using CalleVel.Gpu;
using CalleVel.Gpu.NVidia;
using CalleVel.Hardware;
using Xunit;

namespace LWelvolin.Tests.Gpu;

public class GpuHardwareTests
{
    [Theory]
    [InlineData("NVIDIA GeForce RTX 3050 Laptop GPU", DgpuGenerationKind.Gen30)]
    [InlineData("NVIDIA GeForce RTX 4060 Laptop GPU", DgpuGenerationKind.Gen40)]
    [InlineData("NVIDIA GeForce RTX 5070 Ti Laptop GPU", DgpuGenerationKind.Gen50)]
    [InlineData("NVIDIA GeForce RTX 4090", DgpuGenerationKind.RtxXxxxDesktop)]
    [InlineData("NVIDIA GeForce GTX 1650", DgpuGenerationKind.Unknown)]
    [InlineData(null, DgpuGenerationKind.Unknown)]
    public void Classify(string? marketingName, DgpuGenerationKind expected)
        => Assert.Equal(expected, GpuGenerationProvider.Classify(marketingName));

    /// <summary>没有驱动 / 固件接口时：读不到就报读不到，不冒充"无占用""无独显"。</summary>
    [Fact]
    public void WithoutNvidiaDriverOrFirmware_ReportsUnreadable()
    {
        Assert.False(NvidiaGpuControl.TryGetActiveDgpuApplications(out var apps));
        Assert.Empty(apps);
        Assert.Null(NvidiaGpuControl.TryCreateOverclockControl());
        Assert.Equal(DgpuPresence.Unknown, GpuRouteProbe.ReadPresence());
        Assert.False(UefiGpuMux.TryRead(out _, out _, out _));
    }
}
