using HidSharp;

namespace CalleVel.Hardware;

/// <summary>
/// 本地 ITE 灯光控制器（USB HID 048D:7001）：灯带 / Logo / 铰链灯三个分区，经 8 字节特性报告控制。
///   读能力行：{0x80, 行号}，回读报告 [2] = 该行的值（0xA2 = 分区能力字节，见 <see cref="IteCapabilityProbe"/>）。
///   设颜色：  {0x14, 分区, 0x01, R, G, B}
///   设灯效：  {0x08, 0x02 开 / 0x01 关, 模式, 速度, 亮度 0–100, 分区, 0, 0x01 保存}
/// </summary>
internal static class IteLightingLocal
{
    private const int VendorId = 0x048D;
    private const int ProductId = 0x7001;
    private const byte CapabilityRow = 0xA2;
    private const byte ZoneLightbar = 1, ZoneLogo = 2, ZoneHinge = 3;

    private static readonly object Gate = new();
    private static bool _capabilityRead;
    private static byte? _capability;

    /// <summary>Logo 通道的用户指定（AppConfig logo_channel）：0 自动、1 USB、2 A 面 EC、3 EC 试运行（不写）。</summary>
    internal static int LogoChannelOverride => (AppConfig.GetString("logo_channel") ?? "").Trim().ToLowerInvariant() switch
    {
        "usb" => 1,
        "ec" => 2,
        "ec-dry" => 3,
        _ => 0,
    };

    private static IteLightingCapability? Capability => IteCapabilityProbe.Get(null);
    internal static bool HasLightbar => Capability?.Lightbar == true;
    internal static bool HasHinge => Capability?.Hinge == true;
    internal static bool HasLogoChannel => Capability?.AnyLogo == true;

    /// <summary>只看已解析的能力（不触发 HID 读）；未解析返 false。</summary>
    internal static bool TryGetLightbarCached(out bool hasLightbar)
    {
        var cap = IteCapabilityProbe.Current;
        hasLightbar = cap?.Lightbar == true;
        return cap != null;
    }

    /// <summary>读分区能力字节；没有 7001 设备或读不到返 null。结果缓存到 <see cref="ResetCapabilityCache"/>。</summary>
    internal static byte? ReadCapabilityByte()
    {
        lock (Gate)
        {
            if (_capabilityRead) return _capability;
            _capabilityRead = true;
            var buffer = Send(0x80, CapabilityRow);
            _capability = buffer is { Length: > 2 } ? buffer[2] : null;
            return _capability;
        }
    }

    internal static void ResetCapabilityCache()
    {
        lock (Gate) { _capabilityRead = false; _capability = null; }
    }

    /// <summary>重新从 HID 读能力并按机型表解析；返回是否解析出能力。</summary>
    internal static bool RefreshFromHid()
    {
        IteCapabilityProbe.Invalidate();
        return Capability != null;
    }

    internal static bool TryApplyLightbar(string effect, bool on, int light, int speed, int colorArgb, out string detail)
        => TryApply(ZoneLightbar, "灯带", effect, on, light, speed, colorArgb, out detail);

    internal static bool TryApplyLogo(string effect, bool on, int light, int speed, int colorArgb, out string detail)
        => TryApply(ZoneLogo, "Logo", effect, on, light, speed, colorArgb, out detail);

    internal static bool TryApplyHinge(string effect, bool on, int light, int speed, int colorArgb, out string detail)
        => TryApply(ZoneHinge, "铰链灯", effect, on, light, speed, colorArgb, out detail);

    private static bool TryApply(byte zone, string name, string effect, bool on, int light, int speed, int colorArgb, out string detail)
    {
        bool off = !on || light <= 0 || string.Equals(effect, "Off", StringComparison.OrdinalIgnoreCase);
        byte mode = effect switch
        {
            "Breathing" => 0x02,
            "Rainbow" or "Wave" or "Colorful" or "ColorfulMode" or "Welcome" or "Mix" => 0x03,
            "Flash" or "Spark" => 0x05,
            _ => 0x01,
        };
        lock (Gate)
        {
            bool ok = true;
            if (!off && colorArgb != -1)
            {
                var c = System.Drawing.Color.FromArgb(colorArgb);
                ok = Send(0x14, zone, 0x01, c.R, c.G, c.B) != null;
            }
            ok &= Send(0x08, off ? (byte)0x01 : (byte)0x02, mode, (byte)(Math.Clamp(speed, 0, 4) + 1),
                (byte)(Math.Clamp(light, 0, 4) * 25), zone, 0x00, 0x01) != null;
            detail = $"ITE {name} {(off ? "关" : effect)} 亮度 {light} ⇒ {(ok ? "已下发" : "失败（无 048D:7001 设备或写入被拒）")}";
            Logger.WriteLine("[ite] " + detail);
            return ok;
        }
    }

    /// <summary>发一条特性报告并读回应答；设备不在或读写失败返 null。</summary>
    private static byte[]? Send(params byte[] command)
    {
        try
        {
            var device = DeviceList.Local.GetHidDevices(VendorId, ProductId)
                .FirstOrDefault(d => d.GetMaxFeatureReportLength() > 0);
            if (device == null || !device.TryOpen(out HidStream stream)) return null;
            using (stream)
            {
                var buffer = new byte[Math.Max(9, device.GetMaxFeatureReportLength())];
                command.CopyTo(buffer, 1);
                stream.SetFeature(buffer);
                Array.Clear(buffer);
                stream.GetFeature(buffer);
                return buffer;
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[ite] HID 特性报告失败：{ex.GetType().Name} {ex.Message}");
            return null;
        }
    }
}
