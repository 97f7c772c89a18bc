using System.Management;

namespace CalleVel.Hardware;

/// <summary>
/// 经 WMI root\WMI:AcpiTest_MULong.GetSetULong 把充电上限抄进存储区 0x087F（重启后固件仍按此值限充）。
/// 参数按字节排：[0..1]=地址（低位在前）、[2]=数据、[5]=1 表示读；读时返回值低字节为数据。
/// </summary>
internal static class WmiStoredLimitProbe
{
    private const int StoredLimitRegister = EcChargeLimit.StoredLimitRegister;

    internal static bool TryWriteStoredLimit(int percent, out string detail)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM AcpiTest_MULong");
            using var instance = searcher.Get().OfType<ManagementObject>().FirstOrDefault();
            if (instance == null)
            {
                detail = "AcpiTest_MULong 没有实例";
                return false;
            }
            ulong address = (ulong)StoredLimitRegister;
            GetSetULong(instance, address | ((ulong)(byte)percent << 16));
            int back = (int)(GetSetULong(instance, address | (1UL << 40)) & 0xFF);
            detail = $"0x{StoredLimitRegister:X3} 写 {percent}，回读 {back}";
            return back == percent;
        }
        catch (Exception ex)
        {
            detail = "WMI 调用失败：" + ex.Message;
            return false;
        }
    }

    private static ulong GetSetULong(ManagementObject instance, ulong data)
    {
        using var inParams = instance.GetMethodParameters("GetSetULong");
        inParams["Data"] = data;
        using var outParams = instance.InvokeMethod("GetSetULong", inParams, null);
        return Convert.ToUInt64(outParams?["Return"] ?? 0UL);
    }
}
