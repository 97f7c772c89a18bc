using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalleVel.Display;

/// <summary>
/// Virtual-display blackout: turns the embedded laptop panel fully dark by
/// taking the whole desktop off it.
///
/// Sequence:
///   1. Install (first run only) the bundled usbmmidd v2 virtual display
///      driver and create one virtual monitor on it.
///   2. After a short delay, switch to /external ("Second screen only"), so
///      the internal panel is deactivated.
///   3. Exit monitoring: mouse movement / max 30 min watchdog / explicit restore.
///   4. Restore: displayswitch back to the user's pre-blank topology, then
///      remove the virtual monitor(s).
/// </summary>
internal static class VirtualDisplayBlank
{
    // Mouse-only watchdog tuning.
    internal const int PollIntervalMs = 100;
    /// <summary>
    /// Per-axis distance between two consecutive samples, 100 ms apart.
    /// </summary>
    internal const int MouseMoveThresholdPx = 20;
    internal static readonly TimeSpan MaxBlankDuration = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Cursor motion during the first 1.5 s of the blank is never sampled.
    /// </summary>
    internal const int InputGraceMs = 1500;

    // Time to let a freshly enabled virtual display register as an active
    // output before displayswitch /external drops the internal path.
    internal const int TopologySwitchDelayMs = 300;

    // Delay after a restoring display-layout switch before the virtual
    // monitor is removed.
    internal const int PostRestoreDelayMs = 500;

    // ---- SetThreadExecutionState flags.
    private const uint ES_CONTINUOUS = 0x80000000u;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001u;
    private const uint BlankExecutionState = ES_CONTINUOUS | ES_SYSTEM_REQUIRED; // 0x80000001

    private static readonly object Gate = new();
    // _restoring = RestoreCore has claimed the restore and its work has not
    // finished yet.
    private static bool _active;
    private static bool _restoring;
    // Stamped when the restore is claimed; default = not restoring.
    private static DateTime _restoreStartedUtc;
    // Stamped when a blanking session starts; used for the watchdog and the
    // stale-session check in Start().
    private static DateTime _blankStartedUtc;
    // Whether a virtual monitor may currently be live.
    private static bool _virtualDisplayOn;
    // Whether this blanking session has issued the /external switch, so the
    // restore only switches back when a switch actually happened.
    private static bool _topologySwitched;
    // User's topology before this blank; restored with displayswitch at teardown.
    private static DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID _topologyBeforeBlank;
    // Upper bound on how many virtual monitors a teardown tries to remove.
    internal const int MaxVirtualMonitors = 4;
    // Serializes TeardownVirtualDisplay across its callers (blank worker,
    // immediate/suspend restore, stale reset, startup cleanup).
    private static readonly object TeardownGate = new();

    // ---- SetThreadExecutionState / display enumeration ----
    // Keep the machine awake (no sleep) while a blank session is running.
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", SetLastError = true)]
    private static extern uint SetThreadExecutionState(uint esFlags);

    // EnumDisplayDevices (user32) — the device list includes the usbmmidd
    // virtual display, so it is used to count live virtual monitors.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevices", CharSet = CharSet.Unicode)]
    internal static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll", EntryPoint = "GetCursorPos")] private static extern bool GetCursorPos(out POINT lpPoint);

    internal static bool IsActive { get { lock (Gate) return _active; } }

    // ========================= Public API =========================

    /// Start blacking out the screen via the virtual-display hot-switch.
    /// Returns the failure reason (for the UI) or null on success.
    internal static string? Start()
    {
        bool staleReset = false;
        lock (Gate)
        {
            if (_active || _restoring)
            {
                // A session or a restore is still running: the click is
                // refused unless that session looks stuck, in which case the
                // flags are reset, whatever is live is torn down and a fresh
                // blank is started.
                var now = DateTime.UtcNow;
                // A session counts as stuck after 120 s active or 30 s restoring. Example: active
                // for 300 s makes the click reset the state and start a new blank instead of being
                // refused.
                double blankAgeSec = _active ? (now - _blankStartedUtc).TotalSeconds : 0.0;
                double restoreAgeSec = _restoring ? (now - _restoreStartedUtc).TotalSeconds : 0.0;
                double worstAgeSec = Math.Max(blankAgeSec, restoreAgeSec);
                bool stuckActive = _active && blankAgeSec > 120;
                bool stuckRestoring = _restoring && restoreAgeSec > 30;
                if (!(stuckActive || stuckRestoring))
                    return global::CalleVel.Properties.Strings.ScreenBlankBusyRestoring;
                Logger.WriteError("[blank] 检测到残留息屏会话（active=" + _active + " restoring=" + _restoring + " age=" + worstAgeSec.ToString("F0") + "s）⇒ 强制复位");
                // _topologySwitched stays set until after the teardown, because
                // TeardownVirtualDisplay only switches back while it is still true.
                bool liveDisplay = _virtualDisplayOn || _topologySwitched || _active;
                _active = false;
                _restoring = false;
                _restoreStartedUtc = default;
                _virtualDisplayOn = false;
                if (liveDisplay)
                {
                    // Runs while holding Gate. The teardown takes only TeardownGate.
                    try { TeardownVirtualDisplay("stale-reset", restoreTopology: true); }
                    catch (Exception ex)
                    {
                        Logger.WriteError("[blank] 残留复位失败 ⇒ " + ex.Message);
                        return global::CalleVel.Properties.Strings.ScreenBlankStaleFailed;
                    }
                }
                _topologySwitched = false;
                Logger.WriteError("[blank] 残留复位完成 ⇒ 重试 Start()");
                staleReset = true;
            }
            // Checked after any stale reset but before _active is set, so a missing driver leaves
            // every flag idle.
            if (!VerifyDriverFiles(GetDriverDir(), out var missing))
                return global::CalleVel.Properties.Strings.ScreenBlankDriverMissing + missing;
            _active = true;
            _blankStartedUtc = DateTime.UtcNow;
            _restoreStartedUtc = default;
            // Captured before this blank's own switch, so RestoreTopology returns to the user's
            // layout.
            _topologyBeforeBlank = ReadCurrentTopology();
        }

        if (staleReset)
            Logger.WriteLine("[blank] 残留复位后重新开始息屏序列（本次点击不再要求用户重试）");
        // On failure RestoreCore tears down whatever the sequence had already set up.
        _ = Task.Run(() =>
        {
            try { RunBlackoutSequence(); }
            catch (Exception ex)
            {
                Logger.WriteLine("VirtualDisplayBlank sequence failed: " + ex.Message);
                RestoreCore("sequence-failure");
            }
        });
        return null;
    }

    /// User-requested immediate restore.
    internal static void RestoreImmediate() => RestoreCore("immediate");

    /// Machine is being suspended: abort any in-flight blackout.
    internal static void AbortOnSuspend() => RestoreCore("suspend");

    private static void RestoreCore(string reason)
    {
        bool hadSession;
        // _restoring is claimed in the same locked block that decides whether
        // there is a session to restore, and stays true through the whole
        // teardown so Start() can refuse clicks meanwhile.
        lock (Gate)
        {
            if (_restoring)
                // A restore is already running; drop this request.
                return;
            _restoring = true;
            _restoreStartedUtc = DateTime.UtcNow;
            // Counts as a session if any part may still be live, even after RunBlackoutSequence
            // has cleared _active.
            hadSession = _active || _virtualDisplayOn || _topologySwitched;
            // Clearing _active is what stops the worker's IsActive checks and the
            // WaitForExitCondition loop.
            _active = false;
        }
        try
        {
            if (hadSession)
                TeardownVirtualDisplay($"restore/{reason}", restoreTopology: true);
            Logger.WriteLine($"VirtualDisplayBlank: restored ({reason}).");
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"VirtualDisplayBlank restore failed ({reason}): {ex.Message}");
        }
        finally
        {
            lock (Gate) { _restoring = false; _restoreStartedUtc = default; }
            ApplyExecutionState(ES_CONTINUOUS); // clear sleep blockers
        }
    }

    private static void RunBlackoutSequence()
    {
        // Set on this worker thread and cleared in the finally block on the same thread.
        ApplyExecutionState(BlankExecutionState);
        try
        {
            var driverDir = GetDriverDir();
            EnsureDriverInstalled(driverDir);
            if (!IsActive) return; // canceled during install: nothing was created
            // Set before creation, so a restore that races with EnableVirtualDisplay still removes
            // the monitor.
            lock (Gate) { _virtualDisplayOn = true; }
            EnableVirtualDisplay(driverDir);
            // An exit can land while the virtual display is being created:
            // the topology was never switched, so only the virtual monitor
            // needs to go.
            if (!IsActive)
            {
                Logger.WriteLine("Screen blank: restored before topology switch; tearing the virtual display down.");
                TeardownVirtualDisplay("race-after-enable", restoreTopology: false);
                return;
            }
            // Set before the delay and the switch, so a restore that lands in between still
            // switches back.
            lock (Gate) { _topologySwitched = true; }
            Thread.Sleep(TopologySwitchDelayMs);
            SwitchTopology(external: true);
            Logger.WriteLine("Screen blank: virtual-display blackout active (mouse move to exit).");
            WaitForExitCondition();
            TeardownVirtualDisplay("input-or-watchdog", restoreTopology: true);
            Logger.WriteLine("Screen blank: restored via virtual-display switch.");
        }
        finally
        {
            lock (Gate) { _active = false; }
            ApplyExecutionState(ES_CONTINUOUS);
        }
    }

    /// <summary>
    /// App-startup cleanup: if a previous session ended while a usbmmidd
    /// virtual display was still live, remove it so the user is not left with
    /// an extra display.
    /// </summary>
    internal static void CleanupResidualOnStartup()
    {
        try
        {
            var driverDir = GetDriverDir();
            if (!Directory.Exists(driverDir))
                return;
            var liveCount = CountVirtualDisplays();
            if (liveCount == 0)
                return;
            Logger.WriteLine($"VirtualDisplayBlank: residual virtual display(s) found at startup (count={liveCount}); cleaning up.");
            TeardownVirtualDisplay("startup-residue", restoreTopology: false);
        }
        catch (Exception ex)
        {
            Logger.WriteLine($"VirtualDisplayBlank: startup residual cleanup failed: {ex.Message}");
        }
    }

    // ========================= Restore / teardown =========================

    private static void TeardownVirtualDisplay(string reason, bool restoreTopology)
    {
        lock (TeardownGate)
        {
            try
            {
                // Cleared before switching, so the next teardown queued on TeardownGate does not
                // switch the topology a second time.
                if (restoreTopology && _topologySwitched)
                {
                    Volatile.Write(ref _topologySwitched, false);
                    RestoreTopology();
                    Thread.Sleep(PostRestoreDelayMs);
                }
                var driverDir = GetDriverDir();
                if (!Directory.Exists(driverDir)) { Logger.WriteLine($"VirtualDisplayBlank: teardown ({reason}) skipped: driver component missing ({driverDir})."); return; }
                var before = CountVirtualDisplays();
                // If enumeration failed (-1), it tries MaxVirtualMonitors times. Otherwise the
                // count is clamped to 1..4: 0 gives 1, 2 gives 2, 7 gives 4. At least one removal
                // always runs.
                var attempts = before < 0 ? MaxVirtualMonitors : Math.Min(Math.Max(before, 1), MaxVirtualMonitors);
                var exe = Path.Combine(driverDir, "deviceinstaller64.exe");
                var exit = 0;
                for (int i = 0; i < attempts; i++)
                    exit = RunHidden(exe, "enableidd 0", workingDir: driverDir);
                var after = CountVirtualDisplays();
                // Also runs when the count after removal is -1 (enumeration failed).
                if (after != 0)
                {
                    var disableExit = RunHidden(exe, "disable usbmmidd", workingDir: driverDir);
                    Logger.WriteLine($"VirtualDisplayBlank: 'enableidd 0' left {after} virtual display(s); fell back to 'disable usbmmidd' exit={disableExit}.");
                    exit = disableExit;
                    after = CountVirtualDisplays();
                }
                // Stays true when displays remain or counting failed, so a later restore or
                // startup tries again.
                Volatile.Write(ref _virtualDisplayOn, after != 0);
                if (after > 0)
                    Logger.WriteLine($"VirtualDisplayBlank: WARN teardown ({reason}) left {after} virtual display(s) (lastExit={exit}); will retry on the next restore/startup.");
                else
                    Logger.WriteLine($"VirtualDisplayBlank: teardown ({reason}) done: before={before} attempts={attempts} after={after} lastExit={exit}.");
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"VirtualDisplayBlank: teardown ({reason}) failed: {ex.Message}");
            }
        }
    }

    // ========================= Watchdog =========================

    // Counts live usbmmidd virtual displays; -1 if the enumeration failed.
    private static int CountVirtualDisplays()
    {
        try
        {
            int containers = 0;
            var device = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            // Walks adapter indices from 0 until the call fails. A device matches on either its
            // DeviceID or its DeviceString text.
            for (uint i = 0; EnumDisplayDevices(null, i, ref device, 0u); i++)
            {
                if ((device.DeviceID ?? "").IndexOf("usbmmidd", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (device.DeviceString ?? "").IndexOf("USB Mobile Monitor", StringComparison.OrdinalIgnoreCase) >= 0) containers++;
                device.cb = Marshal.SizeOf<DISPLAY_DEVICE>(); // reset cb for the next call (in/out param)
            }
            return containers;
        }
        catch (Exception ex)
        {
            Logger.WriteLineThrottled("vblank", $"virtual-display enumeration failed: {ex.Message}", 60000);
            return -1;
        }
    }

    /// <summary>
    /// Ends on two consecutive moved samples, the 30 min watchdog, or _active cleared by a restore.
    /// Each sample is compared with the previous one, so slow drift under 20 px per 100 ms never
    /// ends it. A single 25 px jump followed by stillness resets the count to 0.
    /// </summary>
    private static void WaitForExitCondition()
    {
        Thread.Sleep(InputGraceMs);
        GetCursorPos(out var initial);

        int mouseConsecutive = 0;

        while (true)
        {
            Thread.Sleep(PollIntervalMs);

            GetCursorPos(out var pos);
            if (Math.Abs(pos.X - initial.X) > MouseMoveThresholdPx || Math.Abs(pos.Y - initial.Y) > MouseMoveThresholdPx)
            {
                mouseConsecutive++;
                if (mouseConsecutive >= 2) { Logger.WriteLine("Screen blank: mouse movement detected, restoring display."); break; }
            }
            else mouseConsecutive = 0;

            initial = pos;

            if (DateTime.UtcNow - _blankStartedUtc > MaxBlankDuration)
            {
                Logger.WriteLine($"Screen blank: watchdog reached ({MaxBlankDuration.TotalMinutes}min), forcing restore.");
                break;
            }
            lock (Gate) { if (!_active) break; }
        }
    }

    // ========================= Driver / display helpers =========================

    private static string GetDriverDir() => Path.Combine(AppContext.BaseDirectory, "usbmmidd_v2");

    /// <summary>
    /// missing lists absent file names separated by "; ". When the directory itself is absent, it
    /// holds the directory path.
    /// </summary>
    private static bool VerifyDriverFiles(string driverDir, out string missing)
    {
        missing = "";
        if (!Directory.Exists(driverDir)) { missing = driverDir; return false; }
        foreach (var name in new[] { "deviceinstaller64.exe", "usbmmidd.inf" })
        {
            if (!File.Exists(Path.Combine(driverDir, name)))
                missing += (missing.Length > 0 ? "; " : "") + name;
        }
        return missing.Length == 0;
    }

    /// <summary>
    /// true only if pnputil shows a device whose name contains "usb mobile monitor".
    /// </summary>
    private static bool IsDriverInstalled()
    {
        try
        {
            // Matched on output text only. Any failure counts as "not installed", which leads to
            // an install attempt.
            var output = RunHiddenCapture("pnputil", "/enum-devices /deviceid usbmmidd", workingDir: null);
            return output.IndexOf("usb mobile monitor", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch (Exception ex)
        {
            Logger.WriteLineThrottled("vblank", $"usbmmidd driver check failed: {ex.Message}", 60000);
            return false;
        }
    }

    /// <summary>
    /// Installs the bundled driver only when it isn't already present.
    /// </summary>
    private static void EnsureDriverInstalled(string driverDir)
    {
        if (IsDriverInstalled()) return;
        Logger.WriteLine("VirtualDisplayBlank: injecting usbmmidd virtual-display driver (first run).");
        RunHidden(Path.Combine(driverDir, "deviceinstaller64.exe"), "install usbmmidd.inf usbmmidd", workingDir: driverDir);
    }

    /// <summary>Create one virtual monitor (enable the device, then add a monitor).</summary>
    private static void EnableVirtualDisplay(string driverDir)
    {
        var exe = Path.Combine(driverDir, "deviceinstaller64.exe");
        var exit = RunHidden(exe, "enable usbmmidd", workingDir: driverDir);
        if (exit != 0)
            Logger.WriteLine($"VirtualDisplayBlank: 'enable usbmmidd' exit={exit} (continuing).");
        RunHidden(exe, "enableidd 1", workingDir: driverDir);
    }

    /// Query the current display topology from DisplayConfig so we can restore
    /// exactly what the user had (internal / clone / extend / external).
    private static DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID ReadCurrentTopology()
    {
        try
        {
            var rc = DisplayNative.GetDisplayConfigBufferSizes(DisplayNative.QUERY_DEVICE_CONFIG_FLAGS.QDC_DATABASE_CURRENT, out uint pathCount, out uint modeCount);
            // Any failure, including an exception, falls back to INTERNAL, so the restore then
            // runs displayswitch /internal.
            if (rc != 0) return DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL;
            pathCount = Math.Max(1u, pathCount);
            modeCount = Math.Max(1u, modeCount);
            var paths = new DisplayNative.DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new DisplayNative.DISPLAYCONFIG_MODE_INFO[modeCount];
            var rc2 = DisplayNative.QueryDisplayConfig(DisplayNative.QUERY_DEVICE_CONFIG_FLAGS.QDC_DATABASE_CURRENT, ref pathCount, paths, ref modeCount, modes, out var topology);
            return rc2 != 0 ? DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL : topology;
        }
        catch { return DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_INTERNAL; }
    }

    /// Restore the exact topology the user had before blank was enabled.
    private static void RestoreTopology()
    {
        // Any topology value not listed maps to /internal.
        var flag = _topologyBeforeBlank switch
        {
            DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_CLONE => "/clone",
            DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTEND => "/extend",
            DisplayNative.DISPLAYCONFIG_TOPOLOGY_ID.DISPLAYCONFIG_TOPOLOGY_EXTERNAL => "/external",
            _ => "/internal",
        };
        Logger.WriteLine($"VirtualDisplayBlank: restore topology by pre-blank kind={_topologyBeforeBlank} => displayswitch {flag}.");
        var exit = RunHidden(Path.Combine(Environment.SystemDirectory, "displayswitch.exe"), flag, workingDir: null);
        if (exit != 0)
            Logger.WriteLine($"VirtualDisplayBlank: displayswitch {flag} exit={exit}.");
    }

    private static void SwitchTopology(bool external)
    {
        var exit = RunHidden(
            Path.Combine(Environment.SystemDirectory, "displayswitch.exe"),
            external ? "/external" : "/internal",
            workingDir: null);
        if (exit != 0)
            Logger.WriteLine($"VirtualDisplayBlank: displayswitch " + (external ? "/external" : "/internal") + $" exit={exit}.");
    }

    /// <summary>
    /// Returns the exit code. Returns -1 when the process cannot start, throws, or runs past 15 s,
    /// in which case it is killed.
    /// </summary>
    private static int RunHidden(string fileName, string args, string? workingDir)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, args)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            };
            if (!string.IsNullOrEmpty(workingDir)) psi.WorkingDirectory = workingDir;
            using var proc = Process.Start(psi);
            if (proc == null) return -1;
            if (!proc.WaitForExit(15000))
            {
                try { proc.Kill(); } catch { }
                return -1;
            }
            return proc.ExitCode;
        }
        catch (Exception ex)
        {
            Logger.WriteLineThrottled("vblank", $"external command failed ({Path.GetFileName(fileName)} {args}): {ex.Message}", 60000);
            return -1;
        }
    }

    /// <summary>
    /// Reads all of stdout before waiting, so a full output pipe cannot block the child. Exceptions
    /// reach the caller.
    /// </summary>
    private static string RunHiddenCapture(string fileName, string args, string? workingDir)
    {
        var psi = new ProcessStartInfo(fileName, args)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        if (!string.IsNullOrEmpty(workingDir)) psi.WorkingDirectory = workingDir;
        using var proc = Process.Start(psi);
        if (proc == null) return "";
        var output = proc.StandardOutput.ReadToEnd();
        if (!proc.WaitForExit(15000)) { try { proc.Kill(); } catch { } }
        return output;
    }

    private static void ApplyExecutionState(uint flags) => SetThreadExecutionState(flags);
}
