using System.Collections.Concurrent;
using System.Globalization;
using CalleVel;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Color = System.Drawing.Color;

namespace L_Welvolin.WpfP0.Services;

/// <summary>系统蓝牙里看到的水冷连接（只展示，不控制）。</summary>
internal sealed record SystemBluetoothConnectionObservation(bool IsConnected, ulong Address, string Name);

/// <summary>
/// BLE 水冷（水冷魔盒）：扫描广播、绑定并连接、按档位写泵 / 风扇 / 灯。
/// 传输走 Nordic UART 服务的写特征，每条命令一帧 8 字节：FE 命令 数据×5 EF。
/// 绑定的地址 / 名字存 AppConfig，绑定后只连该设备；未绑定时连 GCU 报的水冷 MAC，首次连上即自动绑定。
/// </summary>
internal sealed class WaterCoolerBle : IDisposable
{
    /// <summary>
    /// These are the Nordic UART service and its RX characteristic, which is the one the host
    /// writes to.
    /// </summary>
    private static readonly Guid ServiceUuid = new("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
    private static readonly Guid WriteUuid = new("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
    /// <summary>
    /// The command byte always goes in byte 1 of the 8-byte frame.
    /// </summary>
    internal const byte CmdFan = 0x1B, CmdPump = 0x1C, CmdLight = 0x1E, CmdFanLight = 0x1F;
    private const string AddressKey = "lc_ble_address", NameKey = "lc_ble_name";
    private const string PumpKey = "lc_ble_pump_profile", FanKey = "lc_ble_fan_profile";
    /// <summary>
    /// -2 marks "never saved". It stays distinct from -1, which callers use for pump off or
    /// automatic fan.
    /// </summary>
    private const int NotSaved = -2;

    private readonly ConcurrentDictionary<ulong, (string Name, ulong Address, short Rssi)> _devices = new();
    private readonly SemaphoreSlim _io = new(1, 1);
    private BluetoothLEAdvertisementWatcher? _watcher;
    private BluetoothLEDevice? _device;
    private GattSession? _session;
    private GattCharacteristic? _tx;
    private SystemBluetoothConnectionObservation? _observation;
    /// <summary>
    /// This list is filled only by ProbeSystemConnectionAsync. Until then an unbound
    /// AutoConnectAsync has no addresses to try.
    /// </summary>
    private ulong[] _candidates = Array.Empty<ulong>();

    /// <summary>链路断开 / 恢复（参数 = 已连接）。</summary>
    internal event Action<bool>? ConnectionChanged;

    /// <summary>
    /// Both parts are needed. _tx is set only after a successful connect, and the link status can
    /// drop afterwards.
    /// </summary>
    internal bool IsConnected => _tx != null && _device?.ConnectionStatus == BluetoothConnectionStatus.Connected;

    /// <summary>
    /// The address is stored as 12 hex digits by Bind. A missing or unparsable value gives 0, which
    /// means unbound.
    /// </summary>
    internal ulong BoundAddress =>
        ulong.TryParse(AppConfig.GetString(AddressKey), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var a) ? a : 0;

    internal string BoundDeviceName => AppConfig.GetString(NameKey, "") ?? "";

    internal bool HasSavedDevice => BoundAddress != 0;

    internal bool HasBoundDevice => HasSavedDevice;

    /// <summary>风扇灯帧发给所有已连的水冷；不带风扇灯的机型忽略该帧。</summary>
    internal bool SupportsFanLed => IsConnected;

    internal int SavedPumpProfile => AppConfig.Get(PumpKey, NotSaved);

    internal int SavedFanProfile => AppConfig.Get(FanKey, NotSaved);

    internal string SavedLightProfile => LiquidCoolingLightService.SavedProfile;

    internal Color SavedLightColor => LiquidCoolingLightService.SavedColor;

    /// <summary>扫描到的广播（地址 → 名字 / 信号）。</summary>
    internal ICollection<(string Name, ulong Address, short Rssi)> Devices => _devices.Values;

    internal void ClearDevices() => _devices.Clear();

    internal void StartScan()
    {
        if (_watcher == null)
        {
            _watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            // Keyed by address, so repeated packets overwrite the entry with the latest RSSI. A
            // packet without LocalName keeps the name already seen.
            _watcher.Received += (_, e) =>
            {
                string name = e.Advertisement.LocalName;
                if (string.IsNullOrEmpty(name) && _devices.TryGetValue(e.BluetoothAddress, out var known)) name = known.Name;
                _devices[e.BluetoothAddress] = (name ?? "", e.BluetoothAddress, e.RawSignalStrengthInDBm);
            };
        }
        // Start is called only when the watcher is not already running.
        if (_watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started) _watcher.Start();
    }

    internal void StopScan()
    {
        try { if (_watcher?.Status == BluetoothLEAdvertisementWatcherStatus.Started) _watcher.Stop(); }
        catch (Exception ex) { Logger.WriteLine("[water-ble] 停止扫描失败：" + ex.Message); }
    }

    /// <summary>
    /// 看系统蓝牙里 GCU 报的水冷 MAC（和已绑定的地址）是否已连接；refresh=false 时复用上次结果。
    /// 这些 MAC 也是未绑定时自动连接的候选。
    /// </summary>
    internal async Task<SystemBluetoothConnectionObservation> ProbeSystemConnectionAsync(string[]? macs, bool refresh)
    {
        // The cached result also keeps the old candidate list. Only refresh=true or a first call
        // re-reads macs.
        if (!refresh && _observation != null) return _observation;
        _candidates = ParseMacs(macs);
        var observation = new SystemBluetoothConnectionObservation(false, 0, "");
        // The bound address is checked first. Zeros and duplicates are dropped, and the first
        // connected address wins.
        foreach (ulong address in _candidates.Prepend(BoundAddress).Where(a => a != 0).Distinct())
        {
            // Each probed device is disposed right away; only the observation is kept.
            using var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            if (device?.ConnectionStatus != BluetoothConnectionStatus.Connected) continue;
            observation = new SystemBluetoothConnectionObservation(true, address, device.Name ?? "");
            break;
        }
        Logger.WriteLineIfChanged("water-ble-probe", $"[water-ble] 系统蓝牙：候选 {_candidates.Length} 个，已连接={observation.IsConnected} {observation.Name}");
        return _observation = observation;
    }

    /// <summary>"AA:BB:CC:DD:EE:FF" / "AABBCCDDEEFF" → 48 位地址；解析不了的丢掉。</summary>
    internal static ulong[] ParseMacs(IEnumerable<string>? macs) =>
        (macs ?? Array.Empty<string>())
            .Select(m => ulong.TryParse(m?.Replace(":", "").Replace("-", "").Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var a) ? a : 0)
            .Where(a => a != 0)
            .ToArray();

    /// <summary>
    /// The binding is saved only after the connect succeeds, so a failed attempt leaves the old
    /// binding in place.
    /// </summary>
    internal async Task<bool> BindDeviceAsync(ulong address, string name)
    {
        if (!await ConnectAsync(address).ConfigureAwait(false)) return false;
        Bind(address, name);
        return true;
    }

    /// <summary>连已绑定的水冷；未绑定时依次试 GCU 报的水冷 MAC，首次连上即绑定。</summary>
    internal async Task<bool> AutoConnectAsync()
    {
        if (IsConnected) return true;
        ulong bound = BoundAddress;
        // Once bound, the candidates are never tried, even when the bound device is out of reach.
        foreach (ulong address in bound != 0 ? new[] { bound } : _candidates)
        {
            if (!await ConnectAsync(address).ConfigureAwait(false)) continue;
            // The name saved with the binding comes from the device just connected, and is empty
            // if the device has none.
            if (bound == 0) Bind(address, _device?.Name ?? "");
            return true;
        }
        return false;
    }

    /// <summary>
    /// The config is cleared and flushed before disconnecting, so ConnectionChanged handlers
    /// already see the unbound state.
    /// </summary>
    internal void UnbindDevice()
    {
        AppConfig.Remove(AddressKey);
        AppConfig.Remove(NameKey);
        AppConfig.Flush();
        Logger.WriteLine("[water-ble] 已解除绑定");
        Disconnect();
    }

    internal void Disconnect()
    {
        // The event fires only if a link was actually up.
        if (Close()) ConnectionChanged?.Invoke(false);
    }

    public void Dispose()
    {
        StopScan();
        // Dispose drops the link without raising ConnectionChanged.
        Close();
    }

    /// <summary>泵档 → (占空比 %, 电压码)：0 静音，1 平衡，2 极速（越界按最近一档）。</summary>
    internal static (int Duty, int Voltage) PumpSetting(int profile) =>
        WaterCoolerStateMap.Pump[Math.Clamp(profile, 0, WaterCoolerStateMap.Pump.Length - 1)];

    /// <summary>风扇档 → 占空比：0..3 固定档；其余（-1 自动）按当前温度走默认曲线。</summary>
    internal static int FanDuty(int profile, int temperatureC) =>
        profile >= 0 && profile < WaterCoolerStateMap.FanDuties.Length
            ? WaterCoolerStateMap.FanDuties[profile]
            : WaterCoolerCurve.Evaluate(WaterCoolerCurve.DefaultPoints, temperatureC);

    internal Task<bool> WriteFan(int duty) => WriteAsync(FanFrame(duty));

    /// <summary>写泵：占空比 0 = 关泵。</summary>
    internal Task<bool> WritePump(int duty, int voltage) => WriteAsync(PumpFrame(duty, voltage));

    /// <summary>泵档：-1 = 关（0, 0），0/1/2 见 <see cref="PumpSetting"/>；persist 时记下档位。</summary>
    internal async Task<bool> ApplyPumpProfileAsync(int profile, int temperature, bool persist)
    {
        // A negative profile means pump off, so PumpSetting never receives a negative here.
        var (duty, voltage) = profile < 0 ? (0, 0) : PumpSetting(profile);
        bool ok = await WritePump(duty, voltage).ConfigureAwait(false);
        Logger.WriteLine($"[water-ble] 泵档={profile}（{duty}%，v={voltage}）温度={temperature}°C ⇒ {ok}");
        // The profile is saved only after a successful write, so a failed write keeps the
        // previously saved profile.
        if (ok && persist) Save(PumpKey, profile);
        return ok;
    }

    internal async Task<bool> ApplyFanProfileAsync(int profile, int temperature, bool persist)
    {
        int duty = FanDuty(profile, temperature);
        bool ok = await WriteFan(duty).ConfigureAwait(false);
        Logger.WriteLine($"[water-ble] 风扇档={profile}（{duty}%）温度={temperature}°C ⇒ {ok}");
        if (ok && persist) Save(FanKey, profile);
        return ok;
    }

    internal async Task<bool> ApplyLightProfileAsync(string profile, Color color, bool persist)
    {
        // An unknown light profile writes nothing, saves nothing and returns false.
        var frames = LightFrames(profile, color);
        if (frames == null) return false;
        bool ok = await WriteAsync(frames).ConfigureAwait(false);
        Logger.WriteLine($"[water-ble] 灯效={profile} #{color.R:X2}{color.G:X2}{color.B:X2} ⇒ {ok}");
        if (ok && persist)
        {
            AppConfig.Set(LiquidCoolingLightService.ProfileKey, profile);
            LiquidCoolingLightService.SaveColor(color);
            AppConfig.Flush();
        }
        return ok;
    }

    /// <summary>
    /// Layout is FE, command, 5 data bytes zero-padded, EF. Passing more than 5 data bytes makes
    /// CopyTo throw. For example FanFrame(70) gives FE 1B 01 46 00 00 00 EF.
    /// </summary>
    internal static byte[] Frame(byte command, params byte[] data)
    {
        var frame = new byte[8];
        frame[0] = 0xFE;
        frame[1] = command;
        data.CopyTo(frame, 2);
        frame[7] = 0xEF;
        return frame;
    }

    internal static byte[] FanFrame(int duty)
    {
        // Duty is clamped to 0..100. Byte 2 is the on flag, set only when duty is above 0.
        byte d = (byte)Math.Clamp(duty, 0, 100);
        return Frame(CmdFan, d > 0 ? (byte)1 : (byte)0, d);
    }

    internal static byte[] PumpFrame(int duty, int voltage)
    {
        byte d = (byte)Math.Clamp(duty, 0, 100);
        // Voltage is cast straight to a byte using the codes in WaterCoolerStateMap. For example
        // PumpFrame(60, 3) gives FE 1C 01 3C 03 00 00 EF.
        return Frame(CmdPump, d > 0 ? (byte)1 : (byte)0, d, (byte)voltage);
    }

    /// <summary>灯效 → 帧：头部灯模式 0 常亮 / 1 呼吸 / 2 七彩 / 3 七彩呼吸 / 5 旋转光斑；风扇灯 1 旋转 / 2 彩虹；未知灯效为 null。</summary>
    internal static byte[][]? LightFrames(string profile, Color color)
    {
        // The cyan profiles ignore the color argument.
        var cyan = Color.FromArgb(0, 0xFF, 0xFF);
        // Head sends 1 (on), then R, G, B, then the mode; alpha is dropped.
        byte[] Head(Color c, byte mode) => Frame(CmdLight, 1, c.R, c.G, c.B, mode);
        return profile switch
        {
            "cyan_static" => new[] { Head(cyan, 0) },
            "cyan_breath" => new[] { Head(cyan, 1) },
            "colorful" => new[] { Head(color, 2) },
            "colorful_breath" => new[] { Head(color, 3) },
            "custom_static" => new[] { Head(color, 0) },
            "custom_breath" => new[] { Head(color, 1) },
            "rotate" => new[] { Head(color, 5) },
            "fan_rotate" => new[] { Frame(CmdFanLight, 1) },
            "fan_rainbow" => new[] { Frame(CmdFanLight, 2) },
            "off" => new[] { Frame(CmdLight, 0), Frame(CmdFanLight, 0) },
            _ => null,
        };
    }

    private static void Save(string key, int profile)
    {
        AppConfig.Set(key, profile);
        AppConfig.Flush();
    }

    private static void Bind(ulong address, string name)
    {
        AppConfig.Set(AddressKey, address.ToString("X12", CultureInfo.InvariantCulture));
        AppConfig.Set(NameKey, name);
        AppConfig.Flush();
        Logger.WriteLine($"[water-ble] 已绑定 {name} {address:X12}");
    }

    private async Task<bool> ConnectAsync(ulong address)
    {
        // Any previous link is dropped first without raising ConnectionChanged, even when this
        // connect then fails.
        Close();
        BluetoothLEDevice? device = null;
        try
        {
            device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            if (device == null)
            {
                Logger.WriteLine($"[water-ble] 找不到设备 {address:X12}");
                return false;
            }
            // Uncached makes the lookup go to the device instead of the system's GATT cache.
            var services = await device.GetGattServicesForUuidAsync(ServiceUuid, BluetoothCacheMode.Uncached);
            var service = services.Status == GattCommunicationStatus.Success ? services.Services.FirstOrDefault() : null;
            var chars = service == null ? null : await service.GetCharacteristicsForUuidAsync(WriteUuid, BluetoothCacheMode.Uncached);
            var tx = chars?.Status == GattCommunicationStatus.Success ? chars.Characteristics.FirstOrDefault() : null;
            if (tx == null)
            {
                Logger.WriteLine($"[water-ble] {device.Name} {address:X12} 没有水冷写特征（{services.Status}）");
                device.Dispose();
                return false;
            }
            _session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId);
            // MaintainConnection asks Windows to keep the link up while the session is held.
            _session.MaintainConnection = true;
            _device = device;
            _tx = tx;
            // The handler is subscribed only after _device is set, so the ReferenceEquals check in
            // the handler matches.
            device.ConnectionStatusChanged += OnConnectionStatusChanged;
            Logger.WriteLine($"[water-ble] 已连接 {device.Name} {address:X12}");
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"[water-ble] 连接 {address:X12} 失败：" + ex.Message);
            // The device is disposed here only if it was never adopted into _device; once adopted,
            // Close disposes it.
            if (_device == null) device?.Dispose();
            return false;
        }
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        // Events from a device that has already been replaced or closed are ignored.
        if (!ReferenceEquals(sender, _device)) return;
        bool connected = sender.ConnectionStatus == BluetoothConnectionStatus.Connected;
        Logger.WriteLine("[water-ble] 链路" + (connected ? "恢复" : "断开"));
        ConnectionChanged?.Invoke(connected);
    }

    /// <summary>断开当前设备，不发事件；返回断开前是否已连接。</summary>
    private bool Close()
    {
        bool was = IsConnected;
        // Unsubscribe before disposing so the old device raises no more status events.
        if (_device != null) _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
        _tx = null;
        _session?.Dispose();
        _session = null;
        _device?.Dispose();
        _device = null;
        return was;
    }

    private async Task<bool> WriteAsync(params byte[][] frames)
    {
        // A local copy keeps a concurrent Close, which nulls _tx, from changing the characteristic
        // mid-write.
        var tx = _tx;
        if (tx == null) return false;
        // The semaphore serialises writes so multi-frame sequences from different callers never
        // interleave.
        await _io.WaitAsync().ConfigureAwait(false);
        try
        {
            // Write-without-response is preferred whenever the characteristic supports it.
            var option = tx.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse)
                ? GattWriteOption.WriteWithoutResponse
                : GattWriteOption.WriteWithResponse;
            foreach (var frame in frames)
            {
                var result = await tx.WriteValueWithResultAsync(CryptographicBuffer.CreateFromByteArray(frame), option);
                // Writing stops at the first failed frame; frames before it have already been
                // sent.
                if (result.Status == GattCommunicationStatus.Success) continue;
                Logger.WriteLine($"[water-ble] 写入 {Convert.ToHexString(frame)} 失败：{result.Status}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("[water-ble] 写入异常：" + ex.Message);
            return false;
        }
        finally
        {
            _io.Release();
        }
    }
}
