using System.Runtime.InteropServices;

namespace L_Welvolin.WpfP0.Services;

/// <summary>
/// root\WMI:AcpiTest_EventULong 的 COM 半同步订阅：WbemScripting.SWbemLocator → ExecNotificationQuery → NextEvent(超时)。
/// 在调用线程（MTA）上取事件；TryNext 超时返回 false，其它异常记到 <see cref="LastError"/> 并等满超时再返回 false。
/// </summary>
internal sealed class WmiAcpiComListener : IDisposable
{
    /// <summary>
    /// NextEvent throws this HRESULT when no event arrives within the timeout; it is treated as an
    /// ordinary empty poll.
    /// </summary>
    private const int WbemErrTimedOut = unchecked((int)0x80043001);
    private object? _locator;
    private object? _services;
    private object? _events;

    internal string LastError { get; private set; } = "";

    internal bool TryStart(out string method)
    {
        try
        {
            var type = Type.GetTypeFromProgID("WbemScripting.SWbemLocator", throwOnError: true)!;
            _locator = Activator.CreateInstance(type);
            _services = ((dynamic)_locator!).ConnectServer(".", @"root\WMI");
            _events = ((dynamic)_services!).ExecNotificationQuery("SELECT * FROM AcpiTest_EventULong");
            method = "SWbemServices.ExecNotificationQuery（COM 半同步）";
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            method = "SWbemLocator 失败：" + ex.Message;
            // Releases whatever was created before the failure, so a failed start leaves all three
            // fields null.
            Dispose();
            return false;
        }
    }

    internal bool TryNext(int timeoutMs, out int code)
    {
        code = 0;
        // Returns at once without waiting when not started.
        if (_events == null) return false;
        object? ev = null;
        long start = Environment.TickCount64;
        try
        {
            ev = ((dynamic)_events).NextEvent(timeoutMs);
            // The payload is the ULong property; a value outside int range makes Convert throw and
            // lands in the general catch.
            code = Convert.ToInt32(((dynamic)ev!).Properties_.Item("ULong").Value);
            return true;
        }
        catch (COMException ex) when (ex.HResult == WbemErrTimedOut)
        {
            return false;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // 连接断开等错误会立即返回：补足剩余的等待，调用方的循环才不会空转占满一个核。
            Thread.Sleep((int)Math.Max(0, timeoutMs - (Environment.TickCount64 - start)));
            return false;
        }
        finally
        {
            // Runs on every path, including timeouts, so each poll frees its event object.
            Release(ref ev);
        }
    }

    public void Dispose()
    {
        // Released in reverse creation order: the event source, then the services, then the
        // locator.
        Release(ref _events);
        Release(ref _services);
        Release(ref _locator);
    }

    private static void Release(ref object? com)
    {
        // Non-COM objects are just dropped; the field is nulled either way, so a second Dispose is
        // a no-op.
        if (com != null && Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
        com = null;
    }
}
