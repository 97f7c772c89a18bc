using System.Windows.Forms;

namespace L_Welvolin.WpfP0.Services;

/// <summary>Windows 报告的电池电量（GetSystemPowerStatus）。</summary>
internal static class WindowsBattery
{
    /// <summary>0–100；没有电池或系统给出「未知」时返回 -1。</summary>
    internal static int ReadPercent()
    {
        try
        {
            var status = SystemInformation.PowerStatus;
            float life = status.BatteryLifePercent;
            return status.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery) || life is < 0 or > 1
                ? -1
                : (int)Math.Round(life * 100);
        }
        catch
        {
            return -1;
        }
    }
}
