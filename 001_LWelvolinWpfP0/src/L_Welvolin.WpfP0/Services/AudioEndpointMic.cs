using NAudio.CoreAudioApi;

namespace L_Welvolin.WpfP0.Services;

/// <summary>默认录音端点（麦克风）的静音：Core Audio IAudioEndpointVolume（NAudio.Wasapi）。没有录音设备时 Available=false。</summary>
internal static class AudioEndpointMic
{
    /// <summary>
    /// Each call opens a fresh enumerator and default capture device, so a change of default
    /// microphone is picked up without restarting.
    /// </summary>
    internal static bool Available => TryUse(_ => true, out _);

    /// <summary>
    /// Reports false when no capture device is available, the same as not muted.
    /// </summary>
    internal static bool IsMuted => TryUse(volume => volume.Mute, out bool muted) && muted;

    internal static bool TrySetMute(bool mute, out string detail)
    {
        bool ok = TryUse(volume =>
        {
            volume.Mute = mute;
            // Read back after writing, so a device that ignores the write is reported as a
            // failure.
            return volume.Mute == mute;
        }, out bool confirmed);
        detail = !ok ? "没有可用的录音设备" : confirmed ? "静音=" + mute : "写入后回读不一致";
        return ok && confirmed;
    }

    private static bool TryUse(Func<AudioEndpointVolume, bool> body, out bool result)
    {
        result = false;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            result = body(device.AudioEndpointVolume);
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLineIfChanged("mic-endpoint", "[mic] 录音端点不可用：" + ex.Message);
            return false;
        }
    }
}
