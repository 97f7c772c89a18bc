namespace CalleVel.Hardware;

/// <summary>
///   Intel OC 邮箱（MSR 0x150），经 PawnIO IntelMSR 模块的 Execute 读写。
///   请求：bit63 = 忙/执行，bit42..40 = 电压域，bit39..32 = 命令，低 32 位 = 数据；
///   固件清 bit63 后 bit39..32 为状态（0 = 成功），低 32 位为结果。
///   V/F 数据：bit7..0 倍频上限，bit31..21 = 电压偏移（S11，1/1024 V）。
/// </summary>
internal sealed class IntelOcMailbox : IDisposable
{
    internal const uint Msr = 0x150;
    private const ulong Busy = 1UL << 63;
    private const byte ReadCapabilities = 0x01;
    private const byte ReadVf = 0x10;
    private const byte WriteVf = 0x11;
    private const int WaitAttempts = 1000;

    /// <summary>一个电压域的读数：Value 为 V/F 原始数据，Capabilities 为能力字。</summary>
    internal readonly record struct Reading(int Id, uint Value, uint Capabilities)
    {
        internal int Ratio => (int)(Value & 0xFF);
        internal decimal OffsetMv => ((int)Value >> 21) / 1.024m;
        internal int MaximumRatio => (int)(Capabilities & 0xFF);
        internal bool RatioSupported => (Capabilities & 0x100) != 0;
        internal bool VoltageSupported => (Capabilities & 0x400) != 0;
    }

    private readonly Func<string, ulong[], ulong[]?, bool> _execute;
    private readonly Dictionary<int, uint> _capabilities = [];
    private readonly Dictionary<int, uint> _baseline = [];
    private bool _disposed;

    internal IntelOcMailbox(Func<string, ulong[], ulong[]?, bool> execute) => _execute = execute;

    /// <summary>读能力与当前 V/F；首次读到的 V/F 记为该域基线（Restore 还原到它）。</summary>
    internal Reading Probe(int domain)
    {
        _capabilities[domain] = Command(domain, ReadCapabilities, 0);
        var value = Command(domain, ReadVf, 0);
        _baseline.TryAdd(domain, value);
        return new Reading(domain, value, _capabilities[domain]);
    }

    /// <summary>改写电压偏移（mV）或倍频，写后回读核实。</summary>
    internal Reading Apply(int domain, decimal? offsetMv, int? ratio = null)
    {
        if (!_capabilities.ContainsKey(domain)) Probe(domain);
        var before = Command(domain, ReadVf, 0);
        var wanted = before;
        if (offsetMv is { } mv) wanted = (wanted & 0x1FFFFF) | EncodeOffset(mv);
        if (ratio is { } r) wanted = (wanted & ~0xFFu) | ((uint)r & 0xFF);
        return Write(domain, wanted, before);
    }

    /// <summary>把该域写回 Probe 时记下的基线，回读核实；没有基线或失败时抛异常。</summary>
    internal void Restore(int domain)
    {
        if (!_baseline.TryGetValue(domain, out var baseline))
            throw new InvalidOperationException($"OC mailbox domain {domain}: no captured baseline");
        Write(domain, baseline, Command(domain, ReadVf, 0));
    }

    private static uint EncodeOffset(decimal mv) => ((uint)(int)Math.Round(mv * 1.024m) & 0x7FF) << 21;

    private Reading Write(int domain, uint wanted, uint before)
    {
        if (!TryCommand(domain, WriteVf, wanted, out _, out var status))
        {
            var ex = new IOException($"OC mailbox domain {domain}: write 0x{wanted:X8} rejected by the firmware (status 0x{status:X2})");
            ex.Data["MailboxWriteRejected"] = status;
            if (Command(domain, ReadVf, 0) == before) ex.Data["PreviousValueUnchanged"] = true;
            throw ex;
        }
        var read = Command(domain, ReadVf, 0);
        if (read != wanted)
            throw new IOException($"OC mailbox domain {domain}: wrote 0x{wanted:X8}, read back 0x{read:X8}");
        return new Reading(domain, read, _capabilities.GetValueOrDefault(domain));
    }

    private uint Command(int domain, byte command, uint data)
        => TryCommand(domain, command, data, out var result, out var status) ? result
            : throw new IOException($"OC mailbox domain {domain}: command 0x{command:X2} failed (status 0x{status:X2})");

    private bool TryCommand(int domain, byte command, uint data, out uint result, out byte status)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var request = Busy | ((ulong)(domain & 7) << 40) | ((ulong)command << 32) | data;
        if (!_execute("ioctl_write_msr", [Msr, request], null))
            throw new IOException($"MSR 0x{Msr:X} write failed");
        var output = new ulong[1];
        for (var i = 0; i < WaitAttempts; i++)
        {
            if (!_execute("ioctl_read_msr", [Msr], output))
                throw new IOException($"MSR 0x{Msr:X} read failed");
            if ((output[0] & Busy) != 0) continue;
            result = (uint)output[0];
            status = (byte)(output[0] >> 32);
            return status == 0;
        }
        throw new TimeoutException($"OC mailbox domain {domain}: command 0x{command:X2} still busy");
    }

    public void Dispose()
    {
        _disposed = true;
        _capabilities.Clear();
        _baseline.Clear();
    }
}
