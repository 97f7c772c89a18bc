// Stand-in for PawnIO's managed wrapper, which no package registry serves. It calls the native
// PawnIOLib.dll that the PawnIO driver installer puts in %ProgramFiles%\PawnIO; without the driver,
// Connect() reports NotInstalled. Only the members this project calls.
using System.Runtime.InteropServices;

namespace PawnIO;

public sealed class PawnIOWrapper : IDisposable
{
    public enum ConnectResult { OK, NotInstalled, AccessDenied, Failed }

    private const string Library = "PawnIOLib.dll";
    private IntPtr _handle;

    static PawnIOWrapper()
    {
        NativeLibrary.SetDllImportResolver(typeof(PawnIOWrapper).Assembly, (name, assembly, path) =>
        {
            if (name != Library) return IntPtr.Zero;
            var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO", Library);
            return NativeLibrary.TryLoad(installed, out var handle) ? handle : IntPtr.Zero;
        });
    }

    /// <summary>Win32 error of the last failed call (0 after a success).</summary>
    public int LastError { get; private set; }

    public bool IsModuleLoaded { get; private set; }

    public ConnectResult Connect()
    {
        if (_handle != IntPtr.Zero) return ConnectResult.OK;
        try
        {
            if (Check(pawnio_open(out _handle))) return ConnectResult.OK;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            LastError = 2;
        }
        _handle = IntPtr.Zero;
        return LastError switch
        {
            2 or 3 => ConnectResult.NotInstalled,
            5 => ConnectResult.AccessDenied,
            _ => ConnectResult.Failed,
        };
    }

    /// <summary>Loads a signed module blob into the open PawnIO handle.</summary>
    public bool LoadModule(byte[] blob)
    {
        if (_handle == IntPtr.Zero) { LastError = 6; return false; }
        IsModuleLoaded = Check(pawnio_load(_handle, blob, (UIntPtr)blob.Length));
        return IsModuleLoaded;
    }

    /// <summary>Runs a function of the loaded module; output receives as many values as it has room for.</summary>
    public bool Execute(string function, ulong[] input, ulong[]? output)
    {
        if (_handle == IntPtr.Zero) { LastError = 6; return false; }
        var result = output ?? Array.Empty<ulong>();
        return Check(pawnio_execute(_handle, function, input, (UIntPtr)input.Length, result, (UIntPtr)result.Length, out _));
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        try { pawnio_close(_handle); } catch (DllNotFoundException) { }
        _handle = IntPtr.Zero;
        IsModuleLoaded = false;
    }

    private bool Check(int hresult)
    {
        LastError = hresult >= 0 ? 0 : hresult & 0xFFFF;
        return hresult >= 0;
    }

    [DllImport(Library)]
    private static extern int pawnio_open(out IntPtr handle);

    [DllImport(Library)]
    private static extern int pawnio_load(IntPtr handle, byte[] blob, UIntPtr size);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    private static extern int pawnio_execute(IntPtr handle, string name, ulong[] input, UIntPtr inputCount,
        [Out] ulong[] output, UIntPtr outputCount, out UIntPtr returned);

    [DllImport(Library)]
    private static extern int pawnio_close(IntPtr handle);
}
