using System.Reflection;
using PawnIO;

namespace CalleVel.Hardware;

/// <summary>SMU 邮箱 RSP 寄存器的返回码。</summary>
internal enum SmuStatus : uint
{
    OK = 0x01,
    Failed = 0xFF,
    UnknownCmd = 0xFE,
    CmdRejectedPrereq = 0xFD,
    CmdRejectedBusy = 0xFC,
}

/// <summary>AMD CPU 代号（CPUID family/model 判定）；Unsupported = 无 SMU 调校路线。</summary>
internal enum CpuCodeName
{
    Unsupported,
    Mendocino,
    Rembrandt,
    Phoenix,
    Phoenix2,
    HawkPoint,
    StrixPoint,
    StrixHalo,
    KrackanPoint,
    KrackanPoint2,
    Raphael,
    DragonRange,
    GraniteRidge,
    Genoa,
    StormPeak,
    Bergamo,
    Turin,
    TurinD,
    ShimadaPeak,
}

/// <summary>
///   AMD SMU 邮箱：经 PawnIO（LWelvolin.RyzenSMU.bin 的 SMN 读写）按 MP1 / PSMU(RSMU) 邮箱协议下发命令。
///   协议：等 RSP≠0 → 清 RSP → 写 6 个参数 → 写 MSG → 等 RSP≠0 → 读参数。命令表按代号区分。
/// </summary>
internal sealed class RyzenSmuService : IDisposable
{
    internal readonly record struct SmuCommand(bool PsmuMessage, uint Id);
    internal readonly record struct FMaxCommand(FMaxCapability Capability, uint GetCommand, uint SetCommand, uint ReadArgument, uint MailboxCommand);

    private readonly record struct Mailbox(uint Msg, uint Rsp, uint Arg);
    private sealed record Route(Mailbox Mp1, Mailbox Psmu, uint CoMask, SmuCommand? CoAll, SmuCommand? CoPerCore, SmuCommand? CoRead,
        SmuCommand? CoGfx, SmuCommand? EnableOc, SmuCommand? OcClock, SmuCommand? DisableOc, int MaxClock, uint FMaxGet, uint FMaxSet,
        SmuCommand? Thm = null);

    private const string ModuleResourceName = "LWelvolin.RyzenSMU.bin";
    private const uint GetSmuVersion = 0x02;
    private const int ArgCount = 6;
    private const int WaitAttempts = 8192;

    // APU（RyzenAdj / G-Helper）：MP1 0x4C 全核 CO、0x4B 每核 CO，PSMU 0xB7 核显 CO，MP1 0x19 温度墙
    private static readonly Route Apu = new(new(0x3B10528, 0x3B10578, 0x3B10998), new(0x3B10A20, 0x3B10A80, 0x3B10A88), 0xFFFFF,
        new(false, 0x4C), new(false, 0x4B), null, new(true, 0xB7), null, null, null, 0, 0, 0, new(false, 0x19));
    private static readonly Route Strix = Apu with { Mp1 = new(0x3B10928, 0x3B10978, 0x3B10998) };
    // 桌面 / HX / 服务器（ZenStates-Core Zen4+）：RSMU 0x7 全核、0x6 每核、0xD5 读每核，OC 模式 0x5D/0x5F/0x5E，FMax 0x6E/0x70
    private static readonly Route Desktop = new(new(0x3B10530, 0x3B1057C, 0x3B109C4), new(0x3B10524, 0x3B10570, 0x3B10A40), 0xFFFF,
        new(true, 0x07), new(true, 0x06), new(true, 0xD5), null, new(true, 0x5D), new(true, 0x5F), new(true, 0x5E), 6_000, 0x6E, 0x70);

    private static readonly object PciGate = new();
    private readonly PawnIOWrapper _io = new();
    private Route? _route;

    internal bool IsInitialized { get; private set; }
    internal CpuCodeName CpuCodeName { get; private set; }
    internal uint SmuVersion { get; private set; }

    private static Route? RouteFor(CpuCodeName codeName) => codeName switch
    {
        CpuCodeName.Mendocino or CpuCodeName.Rembrandt or CpuCodeName.Phoenix or CpuCodeName.Phoenix2 or CpuCodeName.HawkPoint => Apu,
        CpuCodeName.StrixPoint or CpuCodeName.StrixHalo or CpuCodeName.KrackanPoint or CpuCodeName.KrackanPoint2 => Strix,
        CpuCodeName.Unsupported => null,
        _ => Desktop,
    };

    /// <summary>连上 PawnIO、装载 SMN 模块并读 SMU 版本；代号无路线或任一步失败返回 false。</summary>
    internal bool Initialize(Assembly assembly)
    {
        CpuCodeName = CpuInfo.DetectedAmdCodeName;
        _route = RouteFor(CpuCodeName);
        if (_route is null)
        {
            Logger.WriteLine($"[smu] {CpuInfo.Name}: 代号 {CpuCodeName} 没有 SMU 路线");
            return false;
        }
        try
        {
            if (_io.Connect() != PawnIOWrapper.ConnectResult.OK) return false;
            using var stream = assembly.GetManifestResourceStream(ModuleResourceName) ?? PawnIOModuleLoader.Open(ModuleResourceName);
            if (stream is null)
            {
                Logger.WriteLine("[smu] 内嵌资源缺失（" + ModuleResourceName + "）");
                return false;
            }
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            if (!_io.LoadModule(bytes.ToArray()))
            {
                Logger.WriteLine("[smu] RyzenSMU 模块装载被拒：" + _io.LastError);
                return false;
            }
            var status = Send(new SmuCommand(false, GetSmuVersion), 0, out var response);
            Logger.WriteLine($"[smu] {CpuCodeName} GetSmuVersion -> {status}, 0x{response[0]:X8}");
            if (status != SmuStatus.OK) return false;
            SmuVersion = response[0];
            return IsInitialized = true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[smu] 初始化失败：" + ex.Message);
            return false;
        }
    }

    internal static SmuCommand? CurveCommand(CpuCodeName codeName) => RouteFor(codeName)?.CoAll;
    internal static SmuCommand? CurvePerCoreCommand(CpuCodeName codeName) => RouteFor(codeName)?.CoPerCore;
    internal static bool SupportsPerCoreCurve(CpuCodeName codeName) => CurvePerCoreCommand(codeName) is not null;
    internal static bool SupportsCurveRead(CpuCodeName codeName) => RouteFor(codeName)?.CoRead is not null;
    internal static bool SupportsPerCoreReadback(CpuCodeName codeName) => SupportsPerCoreCurve(codeName) && SupportsCurveRead(codeName);
    internal static bool SupportsGfxCurve(CpuCodeName codeName) => RouteFor(codeName)?.CoGfx is not null;
    internal static bool SupportsClock(CpuCodeName codeName) => RouteFor(codeName)?.OcClock is not null;
    internal static int MaximumClock(CpuCodeName codeName) => RouteFor(codeName)?.MaxClock ?? 0;

    /// <summary>FMax 命令解析：两者皆无 ⇒ null；能力按有无 Get/Set 给出。</summary>
    internal static FMaxCommand? ResolveFMax(CpuCodeName codeName)
    {
        if (RouteFor(codeName) is not { } route || (route.FMaxGet | route.FMaxSet) == 0) return null;
        var capability = route.FMaxSet == 0 ? FMaxCapability.ReadOnly
            : route.FMaxGet == 0 ? FMaxCapability.WriteNoReadback : FMaxCapability.ReadWrite;
        return new FMaxCommand(capability, route.FMaxGet, route.FMaxSet, 0, route.Psmu.Msg);
    }

    /// <summary>每核 CO 参数：核号 0..7 在 bit20..22、第二组 8 核在 bit28，低 16 位为补码偏移。</summary>
    internal static uint EncodePerCoreCurveArg(int core, int margin)
        => ((uint)((core & 8) << 5 | core & 7) << 20) | ((uint)margin & 0xFFFF);

    internal static int DecodeCurveMargin(uint raw) => (short)(raw & 0xFFFF);

    internal static uint EncodeFMaxArg(uint mhz) => mhz & 0xFFFFF;

    internal SmuStatus SetCoAll(int margin) => Send(_route?.CoAll, (uint)margin & (_route?.CoMask ?? 0), out _);
    internal SmuStatus SetCoPerCore(int core, int margin) => Send(_route?.CoPerCore, EncodePerCoreCurveArg(core, margin), out _);
    internal SmuStatus ReadCurveMargin(int core, out uint[] response) => Send(_route?.CoRead, EncodePerCoreCurveArg(core, 0), out response);

    /// <summary>进入 OC 模式后把全核锁到 mhz。</summary>
    internal SmuStatus SetOcClock(int mhz)
    {
        var status = Send(_route?.EnableOc, 0, out _);
        return status == SmuStatus.OK ? Send(_route?.OcClock, (uint)mhz, out _) : status;
    }

    /// <summary>CPU 温度墙（℃）。</summary>
    internal SmuStatus SetThm(int celsius) => Send(_route?.Thm, (uint)celsius, out _);

    internal SmuStatus DisableOc() => Send(_route?.DisableOc, 0, out _);

    internal SmuStatus GetBoostLimitFrequency(out uint[] response)
    {
        var fmax = ResolveFMax(CpuCodeName);
        return Send(fmax is { GetCommand: not 0 } f ? new SmuCommand(true, f.GetCommand) : null, fmax?.ReadArgument ?? 0, out response);
    }

    internal SmuStatus SetBoostLimitFrequencyAllCores(uint mhz)
    {
        var fmax = ResolveFMax(CpuCodeName);
        return Send(fmax is { SetCommand: not 0 } f ? new SmuCommand(true, f.SetCommand) : null, EncodeFMaxArg(mhz), out _);
    }

    private SmuStatus Send(SmuCommand? command, uint arg0, out uint[] response)
    {
        response = new uint[ArgCount];
        if (command is not { } cmd || _route is null) return SmuStatus.UnknownCmd;
        var box = cmd.PsmuMessage ? _route.Psmu : _route.Mp1;
        lock (PciGate)
        {
            using var mutex = new Mutex(false, @"Global\Access_PCI");
            var held = false;
            try
            {
                held = mutex.WaitOne(500);
                if (!WaitDone(box)) return SmuStatus.Failed;
                WriteSmn(box.Rsp, 0);
                for (var i = 0; i < ArgCount; i++)
                    WriteSmn(box.Arg + (uint)(i * 4), i == 0 ? arg0 : 0);
                WriteSmn(box.Msg, cmd.Id);
                if (!WaitDone(box)) return SmuStatus.Failed;
                var status = (SmuStatus)ReadSmn(box.Rsp);
                if (status == SmuStatus.OK)
                    for (var i = 0; i < ArgCount; i++)
                        response[i] = ReadSmn(box.Arg + (uint)(i * 4));
                return status;
            }
            catch (IOException ex)
            {
                Logger.WriteLine($"[smu] 0x{cmd.Id:X2} 邮箱访问失败：{ex.Message}");
                return SmuStatus.Failed;
            }
            finally
            {
                if (held) mutex.ReleaseMutex();
            }
        }
    }

    private bool WaitDone(Mailbox box)
    {
        for (var i = 0; i < WaitAttempts; i++)
            if (ReadSmn(box.Rsp) != 0) return true;
        return false;
    }

    private uint ReadSmn(uint address)
    {
        var output = new ulong[1];
        if (!_io.Execute("ioctl_read_smn", [address], output)) throw new IOException($"SMN 读 0x{address:X8} 失败");
        return (uint)output[0];
    }

    private void WriteSmn(uint address, uint value)
    {
        if (!_io.Execute("ioctl_write_smn", [address, value], null)) throw new IOException($"SMN 写 0x{address:X8} 失败");
    }

    public void Dispose()
    {
        IsInitialized = false;
        _io.Dispose();
    }
}
