namespace L_Welvolin.WpfP0;

/// <summary>后台流程发提示用的出口：主窗口启动时挂上，失败走 FailureCallback，普通通知走 NoticeCallback。</summary>
internal static class ToastBridge
{
    internal static Action<string>? FailureCallback { get; set; }

    internal static Action<string>? NoticeCallback { get; set; }
}
