using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CalleVel.Helpers;

internal enum RadioSwitchKind
{
    Wifi,
    WiFi = Wifi,
    Bluetooth,
}

/// <summary>
/// 系统无线开关：Wi-Fi 状态读 wlanapi（软 / 硬开关都开才算开），蓝牙读 bthprops（有可连接的无线电 = 开）；
/// 开关走 Windows.Devices.Radios（经 PowerShell 调 WinRT）。<see cref="Start"/> 之后每 3 秒轮询，变化时发 <see cref="StateChanged"/>。
/// </summary>
internal static class RadioSwitch
{
    internal static event Action<RadioSwitchKind, bool>? StateChanged;

    private static int _started;

    internal static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            var last = new Dictionary<RadioSwitchKind, bool>();
            while (true)
            {
                foreach (var kind in new[] { RadioSwitchKind.Wifi, RadioSwitchKind.Bluetooth })
                {
                    if (!Available(kind) || !TryGet(kind, out var on, out _)) continue;
                    if (last.TryGetValue(kind, out var was) && was == on) continue;
                    last[kind] = on;
                    try { StateChanged?.Invoke(kind, on); }
                    catch (Exception ex) { Logger.WriteLine("[radio] 状态回调异常：" + ex.Message); }
                }
                await Task.Delay(3000).ConfigureAwait(false);
            }
        });
    }

    internal static bool Available(RadioSwitchKind kind)
    {
        try
        {
            if (kind == RadioSwitchKind.Bluetooth) return WithBluetoothRadio(_ => true);
            return WithWlan((handle, ifaces) => ifaces.Count > 0);
        }
        catch { return false; }
    }

    internal static bool TryGet(RadioSwitchKind kind, out bool on, out string error)
    {
        on = false;
        error = "";
        try
        {
            if (kind == RadioSwitchKind.Bluetooth)
            {
                on = WithBluetoothRadio(BluetoothIsConnectable);
                return true;
            }
            bool any = false;
            bool ok = WithWlan((handle, ifaces) =>
            {
                foreach (var id in ifaces) any |= WlanRadioOn(handle, id);
                return ifaces.Count > 0;
            });
            on = any;
            if (!ok) error = "没有无线网卡";
            return ok;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    internal static async Task<bool> SetAsync(RadioSwitchKind kind, bool on)
    {
        string radio = kind == RadioSwitchKind.Bluetooth ? "Bluetooth" : "WiFi";
        string script =
            "Add-Type -AssemblyName System.Runtime.WindowsRuntime;" +
            "$m=[System.WindowsRuntimeSystemExtensions].GetMethods()|?{$_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'}|select -First 1;" +
            "function W($o,$t){$x=$m.MakeGenericMethod($t).Invoke($null,@($o));$x.Wait(-1)|Out-Null;$x.Result};" +
            "[Windows.Devices.Radios.Radio,Windows.System.Devices,ContentType=WindowsRuntime]|Out-Null;" +
            "$r=W ([Windows.Devices.Radios.Radio]::GetRadiosAsync()) ([System.Collections.Generic.IReadOnlyList[Windows.Devices.Radios.Radio]]);" +
            $"$r|?{{$_.Kind -eq '{radio}'}}|%{{W ($_.SetStateAsync('{(on ? "On" : "Off")}')) ([Windows.Devices.Radios.RadioAccessStatus])}}";
        try
        {
            using var p = Process.Start(new ProcessStartInfo("powershell.exe", $"-NoProfile -NonInteractive -Command \"{script}\"")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            })!;
            string output = await p.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            await p.WaitForExitAsync().ConfigureAwait(false);
            bool ok = p.ExitCode == 0 && output.Contains("Allowed", StringComparison.OrdinalIgnoreCase);
            Logger.WriteLine($"[radio] {radio}={(on ? "开" : "关")} ⇒ {(ok ? "OK" : "失败")} {output.Trim()}");
            return ok;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[radio] {radio} 切换失败：{ex.Message}");
            return false;
        }
    }

    // ---- wlanapi ----
    private const int WlanInterfaceInfoSize = 532;
    private const int OpcodeRadioState = 4;

    [DllImport("wlanapi.dll")] private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiated, out IntPtr handle);
    [DllImport("wlanapi.dll")] private static extern int WlanCloseHandle(IntPtr handle, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern int WlanEnumInterfaces(IntPtr handle, IntPtr reserved, out IntPtr list);
    [DllImport("wlanapi.dll")] private static extern int WlanQueryInterface(IntPtr handle, ref Guid iface, int opcode, IntPtr reserved, out int size, out IntPtr data, IntPtr valueType);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(IntPtr memory);

    private static bool WithWlan(Func<IntPtr, List<Guid>, bool> body)
    {
        if (WlanOpenHandle(2, IntPtr.Zero, out _, out var handle) != 0) return false;
        try
        {
            if (WlanEnumInterfaces(handle, IntPtr.Zero, out var list) != 0) return false;
            var ifaces = new List<Guid>();
            for (int i = 0, n = Marshal.ReadInt32(list); i < n; i++)
                ifaces.Add(Marshal.PtrToStructure<Guid>(list + 8 + i * WlanInterfaceInfoSize));
            WlanFreeMemory(list);
            return body(handle, ifaces);
        }
        finally { WlanCloseHandle(handle, IntPtr.Zero); }
    }

    /// <summary>WLAN_RADIO_STATE：任一 PHY 的软开关与硬开关都为 on(1) 即算开。</summary>
    private static bool WlanRadioOn(IntPtr handle, Guid iface)
    {
        if (WlanQueryInterface(handle, ref iface, OpcodeRadioState, IntPtr.Zero, out _, out var data, IntPtr.Zero) != 0) return false;
        try
        {
            for (int i = 0, n = Marshal.ReadInt32(data); i < n; i++)
                if (Marshal.ReadInt32(data, 8 + i * 12) == 1 && Marshal.ReadInt32(data, 12 + i * 12) == 1) return true;
            return false;
        }
        finally { WlanFreeMemory(data); }
    }

    // ---- bthprops ----
    [DllImport("bthprops.cpl")] private static extern IntPtr BluetoothFindFirstRadio(ref int findParams, out IntPtr radio);
    [DllImport("bthprops.cpl")] private static extern bool BluetoothFindRadioClose(IntPtr find);
    [DllImport("bthprops.cpl")] private static extern bool BluetoothIsConnectable(IntPtr radio);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    private static bool WithBluetoothRadio(Func<IntPtr, bool> body)
    {
        int size = 4;
        var find = BluetoothFindFirstRadio(ref size, out var radio);
        if (find == IntPtr.Zero) return false;
        try { return body(radio); }
        finally { CloseHandle(radio); BluetoothFindRadioClose(find); }
    }
}
