using CalleVel.Hardware;
using Xunit;

namespace LWelvolin.Tests.Cpu;

public class IntelOcMailboxTests
{
    /// <summary>MSR 0x150 的固件端：按请求里的域/命令应答，写 V/F 时可按设定状态拒绝。</summary>
    private sealed class FakeMsr
    {
        public const uint Capabilities = 0x530; // 倍频上限 0x30，bit8 倍频，bit10 电压偏移
        public readonly Dictionary<int, uint> Vf = new() { [0] = 0x28, [2] = 0x28 };
        public readonly List<ulong> Requests = [];
        public byte RejectStatus;
        private ulong _register;

        public bool Execute(string function, ulong[] input, ulong[]? output)
        {
            // A read returns the response left by the last request. Requests arrive in input[1].
            if (function == "ioctl_read_msr") { output![0] = _register; return true; }
            var request = input[1];
            Requests.Add(request);
            // As this fake decodes it, the domain is bits 40–42, the command bits 32–39, and the
            // data the low 32 bits.
            var (domain, command, data) = ((int)(request >> 40) & 7, (byte)(request >> 32), (uint)request);
            byte status = 0;
            uint result = command switch { 0x01 => Capabilities, 0x10 => Vf[domain], _ => 0 };
            // A write to V/F is stored only when status is 0, so a set RejectStatus leaves Vf
            // unchanged.
            if (command == 0x11 && (status = RejectStatus) == 0) Vf[domain] = data;
            // The response carries status above bit 32 and the result in the low 32 bits.
            _register = ((ulong)status << 32) | result;
            return true;
        }
    }

    [Theory]
    [InlineData(0, -100, 0x80000011F3400028ul, -99.609)]
    [InlineData(2, -50, 0x80000211F9A00028ul, -49.805)]
    public void OffsetIsWrittenVerifiedAndRestored(int domain, int mv, ulong request, double readMv)
    {
        var msr = new FakeMsr();
        var mailbox = new IntelOcMailbox(msr.Execute);
        var probe = mailbox.Probe(domain);
        Assert.True(probe.VoltageSupported && probe.RatioSupported);
        Assert.Equal(0x30, probe.MaximumRatio);

        var read = mailbox.Apply(domain, mv);
        // 0x80000011F3400028 is command 0x11 to domain 0 with data 0xF3400028. The low byte 0x28
        // is the existing ratio, kept.
        Assert.Contains(request, msr.Requests);
        // The decoded readback is asserted, not the requested millivolts (-100 reads back as
        // -99.609).
        Assert.Equal((decimal)readMv, Math.Round(read.OffsetMv, 3));
        Assert.Equal(0x28, read.Ratio);

        mailbox.Restore(domain);
        // Restore writes back the V/F value held before Apply.
        Assert.Equal(0x28u, msr.Vf[domain]);
    }

    [Fact]
    public void RatioKeepsTheOffset()
    {
        // This initializer sets index 0 on the existing dictionary rather than replacing it.
        var msr = new FakeMsr { Vf = { [0] = 0xF3400028 } };
        var read = new IntelOcMailbox(msr.Execute).Apply(0, null, 45);
        // Ratio 45 (0x2D) replaces only the low byte: 0xF3400028 becomes 0xF340002D, so the offset
        // bits stay.
        Assert.Equal(0xF340002Du, msr.Vf[0]);
        Assert.Equal(45, read.Ratio);
    }

    [Fact]
    public void RejectedWriteIsMarkedAndLeavesTheValue()
    {
        var msr = new FakeMsr { RejectStatus = 0x01 };
        var mailbox = new IntelOcMailbox(msr.Execute);
        var ex = Assert.Throws<IOException>(() => mailbox.Apply(0, -50m));
        Assert.True(ex.Data.Contains("MailboxWriteRejected"));
        Assert.True(ex.Data.Contains("PreviousValueUnchanged"));
        Assert.Equal(0x28u, msr.Vf[0]);
        // Domain 2 was never written, so there is nothing to restore and the call throws.
        Assert.Throws<InvalidOperationException>(() => mailbox.Restore(2));
    }
}
