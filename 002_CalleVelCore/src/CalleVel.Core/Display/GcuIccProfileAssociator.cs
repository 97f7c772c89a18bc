/*
 * Associates a colour profile that appears in the system spool colour folder after calibration
 * with the laptop's internal screen, and undoes the change if it does not take hold. CaptureAsync
 * records the folder contents and the screen's current slot value before calibration.
 * ApplyAfterCalibrationOnDetached queues that snapshot, and a background drain runs
 * ApplyAfterCalibrationOnAsync. That method polls the folder for a new or rewritten profile, picks
 * the newest, writes it through IccHelper and confirms it by reading the per-user registry slot
 * back. A backup of the nine association slots, the DISPLAY key, the registered-profile entry and
 * the user colour-folder copy is taken before writing and restored on failure, while a
 * lock-guarded running flag and one pending slot keep associations from overlapping.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using CalleVel.Hardware;

namespace CalleVel.Display;

internal static class GcuIccProfileAssociator
{
	/// <summary>
	/// Size and UTC last-write ticks of one spool file; a changed Ticks value is what marks an
	/// existing profile as rewritten.
	/// </summary>
	internal sealed class FileStamp
	{
		internal long Length;

		internal long Ticks;
	}

	internal sealed class Snapshot
	{
		/// <summary>
		/// Keyed by bare file name, case-insensitively, so it can be matched directly against later
		/// SnapSpool results.
		/// </summary>
		internal Dictionary<string, FileStamp> Spool = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// First string of the slot's ICMProfile value before calibration, or null when the slot
		/// key or value is missing.
		/// </summary>
		internal string? SlotProfileBefore;

		internal string RegistryPath = "";

		/// <summary>
		/// False when the target screen could not be resolved; ApplyAfterCalibrationOnAsync gives
		/// up on any snapshot that is not Ready or lacks RegistryPath.
		/// </summary>
		internal bool Ready;

		internal string Reason = "";

		internal string Describe()
		{
			return "ICMProfile=[" + (SlotProfileBefore ?? "(无)") + "] 槽=" + RegistryPath + " 快照 spool=" + Spool.Count.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// State captured right before writing so RestoreAssociation can put each location back,
	/// including deleting values that did not exist. Slots maps slot names 0000 to 0008 to their
	/// ICMProfile strings, with null for a missing key or value; the Existed flags let restore tell
	/// an absent value from an empty one.
	/// </summary>
	internal sealed class AssociationBackup
	{
		internal Dictionary<string, string[]?> Slots = new Dictionary<string, string[]?>(StringComparer.OrdinalIgnoreCase);

		internal string? DisplayProfile;

		internal bool DisplayProfileExisted;

		internal string? RegisteredValue;

		internal bool RegisteredValueExisted;

		internal bool RegisteredSubKeyExisted;

		internal bool UserColorFileExisted;
	}

	/// <summary>
	/// Result returned by ApplyAfterCalibrationOnAsync; the string fields start as a placeholder so
	/// log lines stay readable when a step is never reached.
	/// </summary>
	internal sealed class Outcome
	{
		internal bool Applied;

		internal bool Skipped;

		internal bool RolledBack;

		internal string Chosen = "(无)";

		internal string Candidates = "(无)";

		internal string Before = "(无)";

		internal string After = "(无)";

		internal string Reason = "";
	}

	/// <summary>
	/// Latest queued request held in _assocPending; Before is the snapshot to diff against and Tag
	/// only labels log lines.
	/// </summary>
	private sealed class PendingAssociation
	{
		internal Snapshot Before;

		internal string Tag = "";
	}

	/// <summary>
	/// Managed mirror of the native display-device record; the fixed-length string fields are
	/// inlined character arrays so the marshalled size matches what EnumDisplayDevices expects in
	/// cb.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct DISPLAY_DEVICE
	{
		public int cb;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string DeviceName;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceString;

		public uint StateFlags;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceID;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string DeviceKey;
	}

	internal const string ConfigKey = "calib_assoc_gcu_icc";

	private const string SpoolColorDir = "C:\\Windows\\System32\\spool\\drivers\\color";

	/// <summary>
	/// Polling gives up after 6000 ms; with a 250 ms pause between scans that is about 24 polls at
	/// most.
	/// </summary>
	private const int PollTimeoutMs = 6000;

	private const int PollIntervalMs = 250;

	/// <summary>
	/// Per-user colour folder; RestoreAssociation deletes a copy here only when none existed before
	/// the write.
	/// </summary>
	private static readonly string UserColorDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows\\Color");

	private const string IcmRoot = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ICM";

	private const string DisplayClassGuid = "{4d36e96e-e325-11ce-bfc1-08002be10318}";

	private const string AssociationsDisplay = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ICM\\ProfileAssociations\\Display";

	private const string AssociationsClassKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ICM\\ProfileAssociations\\Display\\{4d36e96e-e325-11ce-bfc1-08002be10318}";

	private const string AssociationsDisplayKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ICM\\ProfileAssociations\\Display\\DISPLAY";

	private const string RegisteredProfilesKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ICM\\RegisteredProfiles";

	/// <summary>
	/// Number of numbered association slots, 0000 through 0008, that are backed up and restored.
	/// </summary>
	private const int AssociationSlots = 9;

	[DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern IntPtr CreateDC(string? driver, string device, string? port, IntPtr devMode);

	[DllImport("gdi32.dll", SetLastError = true)]
	private static extern bool DeleteDC(IntPtr hdc);

	[DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool GetICMProfile(IntPtr hdc, ref uint size, StringBuilder? name);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern bool EnumDisplayDevices(string? device, uint devNum, ref DISPLAY_DEVICE info, uint flags);

	/// <summary>
	/// AssocGate guards _assocRunning and _assocPending together: running is true while a drain
	/// loop is alive, and pending holds at most one request, a newer one overwriting an older one.
	/// </summary>
	private static readonly object AssocGate = new object();
	private static bool _assocRunning = false;
	private static PendingAssociation _assocPending;

	/// <summary>
	/// Feature switch read from app config with default 1, so the feature is on unless the value is
	/// set to 0.
	/// </summary>
	private static bool Enabled()
	{
		return AppConfig.Get("calib_assoc_gcu_icc", 1) != 0;
	}

	/// <summary>
	/// Maps file name to size and timestamp for each .icm or .icc file in the spool colour folder.
	/// A file whose attributes cannot be read is left out rather than failing the scan, a failure
	/// while listing returns whatever was gathered so far, and a missing folder yields an empty
	/// dictionary.
	/// </summary>
	private static Dictionary<string, FileStamp> SnapSpool()
	{
		Dictionary<string, FileStamp> dictionary = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
		try
		{
			if (!Directory.Exists(SpoolColorDir))
			{
				return dictionary;
			}
			foreach (string item in Directory.EnumerateFiles(SpoolColorDir))
			{
				string extension = Path.GetExtension(item);
				if (!extension.Equals(".icm", StringComparison.OrdinalIgnoreCase) && !extension.Equals(".icc", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				try
				{
					FileInfo fileInfo = new FileInfo(item);
					dictionary[Path.GetFileName(item)] = new FileStamp
					{
						Length = fileInfo.Length,
						Ticks = fileInfo.LastWriteTimeUtc.Ticks
					};
				}
				catch
				{
				}
			}
		}
		catch (Exception ex)
		{
			Logger.WriteLine("[icc-assoc] spool 快照未完成 dir=" + SpoolColorDir + " : " + ex.Message);
		}
		return dictionary;
	}

	/// <summary>
	/// Finds the internal screen's GDI device name, asks EnumDisplayDevices for its first monitor
	/// (index 0), and derives the per-user association slot from the last backslash segment of that
	/// monitor's DeviceKey. For example, a DeviceKey ending in \0001 gives the class key plus
	/// \0001. On failure the out strings stay empty and reason holds the cause; on success reason
	/// carries the detection basis and confidence for logging.
	/// </summary>
	private static bool TryResolveTarget(out string gdiDevice, out string slotRegistryPath, out string monitorDeviceId, out string reason)
	{
		gdiDevice = "";
		slotRegistryPath = "";
		monitorDeviceId = "";
		reason = "";
		string gdiDeviceName = ScreenNative.FindLaptopScreen(out var confidence, out var basis, false);
		if (string.IsNullOrEmpty(gdiDeviceName))
		{
			reason = "内屏未识别（FindLaptopScreen 返回空）";
			return false;
		}
		DISPLAY_DEVICE display = default(DISPLAY_DEVICE);
		// cb must be set to the struct size before the call.
		display.cb = Marshal.SizeOf<DISPLAY_DEVICE>();
		if (!EnumDisplayDevices(gdiDeviceName, 0u, ref display, 0u))
		{
			reason = "EnumDisplayDevices(" + gdiDeviceName + ",0) 失败 err=" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture);
			return false;
		}
		monitorDeviceId = display.DeviceID ?? "";
		string text = display.DeviceKey ?? "";
		int num = text.LastIndexOf('\\');
		// A key with no backslash, or one ending in a backslash, has no slot segment, so the slot
		// cannot be located.
		if (num < 0 || num + 1 >= text.Length)
		{
			reason = "监视器 DeviceKey 末段取不到（槽号未知）: " + text;
			return false;
		}
		string text2 = text.Substring(num + 1);
		if (text2.Length == 0)
		{
			reason = "监视器 DeviceKey 末段为空: " + text;
			return false;
		}
		gdiDevice = gdiDeviceName;
		slotRegistryPath = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ICM\\ProfileAssociations\\Display\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\" + text2;
		reason = "校色=" + basis + " 可信度=" + confidence.ToString() + " 监视器=" + monitorDeviceId + " 槽=" + text2;
		return true;
	}

	/// <summary>
	/// Asks GDI which profile is in effect for the device through a device context, using the
	/// two-call pattern: first with no buffer to learn the size, then with a buffer of that size.
	/// Returns only the file name, or a parenthesised message on any failure, so callers can log
	/// the result as is and compare it with a file name.
	/// </summary>
	private static string ReadBackIcmProfile(string gdiDevice)
	{
		IntPtr intPtr = CreateDC(null, gdiDevice, null, IntPtr.Zero);
		if (intPtr == IntPtr.Zero)
		{
			return "(CreateDC 未成功 err=" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")";
		}
		try
		{
			uint size = 0u;
			GetICMProfile(intPtr, ref size, null);
			if (size == 0)
			{
				return "(读回无返回 err=" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")";
			}
			StringBuilder stringBuilder = new StringBuilder((int)size);
			uint size2 = size;
			if (!GetICMProfile(intPtr, ref size2, stringBuilder))
			{
				return "(读回未被接受 err=" + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + ")";
			}
			return Path.GetFileName(stringBuilder.ToString());
		}
		catch (Exception ex)
		{
			return "(读回异常: " + ex.Message + ")";
		}
		finally
		{
			// The DC is released on every path after creation, including the early returns.
			DeleteDC(intPtr);
		}
	}

	/// <summary>
	/// A multi-string value yields its first entry (null if empty), a plain string is returned as
	/// is, and any other type or null gives null.
	/// </summary>
	private static string? FirstOf(object? value)
	{
		string[] value2 = value as string[];
		if (value2 != null)
		{
			if (value2.Length == 0)
			{
				return null;
			}
			return value2[0];
		}
		return value as string;
	}

	/// <summary>
	/// Normalises a registry value to an array so the backup can be written back as a multi-string:
	/// a single string becomes a one-element array, and other types give null.
	/// </summary>
	private static string[]? AsArray(object? value)
	{
		string[] value2 = value as string[];
		if (value2 != null)
		{
			return value2;
		}
		string text = value as string;
		if (text != null)
		{
			return new string[1] { text };
		}
		return null;
	}

	/// <summary>
	/// Structural check used only when describing candidates for the log: the file must be at least
	/// 128 bytes and bytes 36 to 39 must equal a fixed four-byte signature. Any I/O error counts as
	/// not valid; FileShare.ReadWrite lets the check open a file another process still holds.
	/// </summary>
	private static bool IsValidIccHeader(string path)
	{
		try
		{
			using FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			if (fileStream.Length < 128)
			{
				return false;
			}
			byte[] array = new byte[40];
			if (fileStream.Read(array, 0, 40) < 40)
			{
				return false;
			}
			if (array[36] == 97 && array[37] == 99 && array[38] == 115)
			{
				return array[39] == 112;
			}
			return false;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Reads every location the write may touch, for one profile file name. Errors are logged and
	/// the partial backup is still returned; fields not reached keep their defaults, so
	/// RestoreAssociation treats them as absent and deletes them.
	/// </summary>
	private static AssociationBackup CaptureAssociationBackup(string fileName)
	{
		AssociationBackup associationBackup = new AssociationBackup();
		try
		{
			using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(AssociationsClassKey))
			{
				for (int i = 0; i < 9; i++)
				{
					// Slot names are zero-padded to four digits: i = 3 gives 0003.
					string key = "000" + i.ToString(CultureInfo.InvariantCulture);
					string[] value = null;
					if (registryKey != null)
					{
						using RegistryKey registryKey2 = registryKey.OpenSubKey(key);
						if (registryKey2 != null)
						{
							value = AsArray(registryKey2.GetValue("ICMProfile"));
						}
					}
					// Recorded even when missing (null), so restore clears the value instead of
					// leaving what the write put there.
					associationBackup.Slots[key] = value;
				}
			}
			using (RegistryKey registryKey3 = Registry.CurrentUser.OpenSubKey(AssociationsDisplayKey))
			{
				if (registryKey3 != null)
				{
					object value2 = registryKey3.GetValue("ICMProfile");
					associationBackup.DisplayProfileExisted = value2 != null;
					associationBackup.DisplayProfile = FirstOf(value2);
				}
			}
			using (RegistryKey registryKey5 = Registry.CurrentUser.OpenSubKey(RegisteredProfilesKey))
			{
				if (registryKey5 != null)
				{
					// Both the named value and a same-named subkey are tracked, since restore
					// removes each separately if it was not there before.
					object value3 = registryKey5.GetValue(fileName);
					associationBackup.RegisteredValueExisted = value3 != null;
					associationBackup.RegisteredValue = value3 as string;
					using RegistryKey registryKey6 = registryKey5.OpenSubKey(fileName);
					associationBackup.RegisteredSubKeyExisted = registryKey6 != null;
				}
			}
			associationBackup.UserColorFileExisted = File.Exists(Path.Combine(UserColorDir, fileName));
		}
		catch (Exception ex)
		{
			Logger.WriteLine("[icc-assoc] 写前备份不完整（继续，回退可能不全）: " + ex.Message);
		}
		return associationBackup;
	}

	/// <summary>
	/// Returns the first ICMProfile string of the given per-user slot key, or null if the key or
	/// value is missing or the read fails.
	/// </summary>
	private static string? ReadSlotRegistry(string slotPath)
	{
		try
		{
			using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(slotPath))
			{
				if (registryKey != null)
				{
					return FirstOf(registryKey.GetValue("ICMProfile"));
				}
			}
		}
		catch (Exception ex)
		{
			Logger.WriteLine("[icc-assoc] 读关联槽未成功: " + ex.Message);
		}
		return null;
	}

	/// <summary>
	/// Returns true when the feature should be skipped: either the colour-calibration policy
	/// reports readback support for the detected dGPU generation, or the generation is Gen50 even
	/// without a reported mode. With no hardware object the generation is Unknown and the mode
	/// unseen, which then goes through the policy check.
	/// </summary>
	private static bool ReadbackBlocksFeature(out string reason)
	{
		WelvolinHw welvolinHw = Program.hw;
		CalleVel.Gpu.DgpuGenerationKind gpuKind = CalleVel.Gpu.DgpuGenerationKind.Unknown;
		bool colorModeSeen = false;
		if (welvolinHw != null)
		{
			gpuKind = welvolinHw.DgpuGeneration;
			colorModeSeen = welvolinHw.ColorCalibrationModeSeen;
		}
		if (ColorCalibrationSwitchPolicy.SupportsReadback(gpuKind, colorModeSeen))
		{
			reason = "有回读（代际=" + gpuKind.ToString() + " 档位已上报=" + colorModeSeen.ToString() + " SupportsReadback=true）";
			return true;
		}
		if (gpuKind == CalleVel.Gpu.DgpuGenerationKind.Gen50)
		{
			reason = "50 系（有回读族；本次 GCU 尚未上报档位字段 代际=Gen50 档位已上报=False SupportsReadback=false，按机主口径仍整体跳过）";
			return true;
		}
		reason = "无回读（代际=" + gpuKind.ToString() + " 档位已上报=" + colorModeSeen.ToString() + " SupportsReadback=false）";
		return false;
	}

	/// <summary>
	/// Takes the pre-calibration snapshot on the thread pool. Returns a null-result task when
	/// disabled or when ReadbackBlocksFeature says to skip; otherwise a snapshot is returned, with
	/// Ready false and the reason when the target cannot be resolved.
	/// </summary>
	internal static Task<Snapshot?> CaptureAsync(string tag = "入口")
	{
		if (!Enabled())
		{
			return Task.FromResult((Snapshot)null);
		}
		if (ReadbackBlocksFeature(out var reason))
		{
			Logger.WriteLine("[icc-assoc] tag=" + tag + " skip=有回读 —— 因该机有回读能力（" + reason + "），本次跳过 ICC 自动关联（本次不拍快照/不枚举 spool/不轮询/不写注册表）");
			return Task.FromResult((Snapshot)null);
		}
		return Task.Run(delegate
		{
			Snapshot snapshot = new Snapshot();
			if (!TryResolveTarget(out var _, out var slotRegistryPath, out var _, out var reason2))
			{
				snapshot.Ready = false;
				snapshot.Reason = reason2;
				Logger.WriteLine("[icc-assoc] 前置快照未建立 —— " + reason2);
				return snapshot;
			}
			snapshot.RegistryPath = slotRegistryPath;
			snapshot.SlotProfileBefore = ReadSlotRegistry(slotRegistryPath);
			// The spool listing taken here becomes the baseline that later polls diff against.
			snapshot.Spool = SnapSpool();
			snapshot.Ready = true;
			snapshot.Reason = reason2;
			Logger.WriteLine("[icc-assoc] 前置快照 taken=" + snapshot.Spool.Count.ToString(CultureInfo.InvariantCulture) + " dir=" + SpoolColorDir + " 槽=" + slotRegistryPath + " 槽内ICMProfile=" + (snapshot.SlotProfileBefore ?? "(无)"));
			return snapshot;
		});
	}

	/// <summary>
	/// Fire-and-forget entry after calibration. The request is stored as the single pending item
	/// under the lock; if a drain is already running it returns and that loop picks up the newest
	/// request, otherwise it marks running and starts DrainAssociations. The enable switch and
	/// readback gate are checked again here, so an earlier snapshot is dropped if either now
	/// blocks.
	/// </summary>
	internal static void ApplyAfterCalibrationOnDetached(Snapshot? before, string tag)
	{
		try
		{
			if (before == null || !Enabled())
			{
				return;
			}
			if (ReadbackBlocksFeature(out var reason))
			{
				Logger.WriteLine("[icc-assoc] tag=" + tag + " skip=有回读（调度前兜底） —— 因该机有回读能力（" + reason + "），本次跳过 ICC 自动关联");
				return;
			}
			object gate = AssocGate;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(gate, ref lockTaken);
				// Overwriting unconditionally means several requests arriving during one run
				// collapse into the last one.
				_assocPending = new PendingAssociation
				{
					Before = before,
					Tag = tag
				};
				if (_assocRunning)
				{
					Logger.WriteLine("[icc-assoc] 已有一次关联在执行 ⇒ 本次(" + tag + ")排队（只留最新一次：不并发、不重复触发）");
					return;
				}
				// Set inside the lock so a second caller racing here sees running and only queues.
				_assocRunning = true;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(gate);
				}
			}
			Logger.WriteLine("[icc-assoc] 关联转入后台（即发即忘，调用方不等待）tag=" + tag);
			_ = Task.Run(DrainAssociations);
		}
		catch (Exception ex)
		{
			// If scheduling threw, both fields are cleared so a later call can start a fresh drain
			// instead of finding running stuck true.
			object gate = AssocGate;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(gate, ref lockTaken);
				_assocRunning = false;
				_assocPending = null;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(gate);
				}
			}
			Logger.WriteLine("[icc-assoc] 后台关联未能启动(" + tag + "): " + ex.Message);
		}
	}

	/// <summary>
	/// Runs queued associations one after another until the pending slot is empty. Taking the
	/// request and clearing running happen under the same lock as the enqueue, so a request added
	/// after the final check finds running false and starts a new drain. Exceptions per request are
	/// logged and the loop continues.
	/// </summary>
	private static async Task DrainAssociations()
	{
		while (true)
		{
			PendingAssociation current;
			lock (AssocGate)
			{
				current = _assocPending;
				_assocPending = null;
				if (current == null)
				{
					_assocRunning = false;
					break;
				}
			}
			try
			{
				Outcome outcome = await ApplyAfterCalibrationOnAsync(current.Before).ConfigureAwait(continueOnCapturedContext: false);
				Logger.WriteLine("[icc-assoc] 关联结果(" + current.Tag + ") applied=" + outcome.Applied.ToString() + " 跳过=" + outcome.Skipped.ToString() + " 挑中=" + outcome.Chosen + " 回退=" + outcome.RolledBack.ToString() + " 原因=" + outcome.Reason);
			}
			catch (Exception ex)
			{
				Logger.WriteLine("[icc-assoc] 关联异常(" + current.Tag + ") " + ex.GetType().Name + ": " + ex.Message + " | " + ex.StackTrace);
			}
		}
	}

	/// <summary>
	/// Diffs the spool folder against the snapshot to find the calibration's profile, associates it
	/// and verifies it through the registry slot. New names win over rewritten existing files, and
	/// among candidates the latest local write time wins. Success requires both a true write result
	/// and the slot reading back the chosen name; otherwise the backup is restored and RolledBack
	/// is set. The GDI readback is logged but does not decide success.
	/// </summary>
	internal static async Task<Outcome> ApplyAfterCalibrationOnAsync(Snapshot? before)
	{
		Outcome outcome = new Outcome();
		if (!Enabled())
		{
			return outcome;
		}
		if (before == null || !before.Ready || string.IsNullOrEmpty(before.RegistryPath))
		{
			outcome.Reason = "前置快照不可用（无法回退，放弃）";
			Logger.WriteLine("[icc-assoc] 放弃 —— " + outcome.Reason);
			return outcome;
		}
		outcome.Before = before.Describe();
		List<string> newFiles = new List<string>();
		Dictionary<string, FileStamp> changed = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
		Dictionary<string, long> lastSize = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		int polls = 0;
		// TickCount64 gives a monotonic deadline unaffected by wall-clock changes.
		long deadline = Environment.TickCount64 + PollTimeoutMs;
		while (Environment.TickCount64 < deadline)
		{
			polls++;
			// Both collections are rebuilt on each poll, so candidates reflect only the latest
			// scan; lastSize persists across polls.
			newFiles.Clear();
			changed.Clear();
			foreach (KeyValuePair<string, FileStamp> item in SnapSpool())
			{
				// Zero-length files are ignored, so a file is never a candidate before it has
				// content.
				if (item.Value.Length <= 0)
				{
					continue;
				}
				// A new name only counts once two consecutive polls see the same size: poll 1 sees
				// new.icm at 1000 bytes and records it, and poll 2 sees 1000 again and adds it. If
				// poll 2 saw 2000 instead, the size is updated and the file waits another round.
				if (!before.Spool.TryGetValue(item.Key, out var value))
				{
					if (lastSize.TryGetValue(item.Key, out var value2) && value2 == item.Value.Length)
					{
						newFiles.Add(item.Key);
					}
					else
					{
						lastSize[item.Key] = item.Value.Length;
					}
				}
				else if (value.Ticks != item.Value.Ticks)
				{
					// An existing name whose write ticks differ from the snapshot counts as a
					// rewrite; its size is not compared.
					changed[item.Key] = item.Value;
				}
			}
			// Only new names end polling early; rewritten files are collected, but polling
			// continues to the deadline in case a new name still appears.
			if (newFiles.Count > 0)
			{
				break;
			}
			await Task.Delay(PollIntervalMs).ConfigureAwait(continueOnCapturedContext: false);
		}
		bool flag = false;
		List<string> list;
		// flag marks the fallback branch, where only rewritten existing files are candidates.
		if (newFiles.Count > 0)
		{
			list = new List<string>(newFiles);
		}
		else if (changed.Count > 0)
		{
			list = new List<string>(changed.Keys);
			flag = true;
		}
		else
		{
			list = new List<string>();
		}
		StringBuilder stringBuilder = new StringBuilder();
		foreach (string item2 in list)
		{
			stringBuilder.Append("[" + item2 + " " + DescribeFile(item2) + "] ");
		}
		outcome.Candidates = ((stringBuilder.Length == 0) ? "(无)" : stringBuilder.ToString().Trim());
		// No candidates after the deadline means nothing is written, so no rollback is needed.
		if (list.Count == 0)
		{
			Outcome outcome2 = outcome;
			outcome2.Reason = "轮询 " + polls.ToString(CultureInfo.InvariantCulture) + " 次（上限 " + PollTimeoutMs.ToString(CultureInfo.InvariantCulture) + "ms）内 spool 既无新增文件名、也无已有档 mtime 变化 ⇒ 本次不关联";
			Logger.WriteLine("[icc-assoc] 轮询结束 polls=" + polls.ToString(CultureInfo.InvariantCulture) + " new=[] changed=[] picked=(无) reason=" + outcome.Reason);
			Logger.WriteLine("[icc-assoc] 放弃 —— " + outcome.Reason);
			return outcome;
		}
		Logger.WriteLine("[icc-assoc] 轮询结束 polls=" + polls.ToString(CultureInfo.InvariantCulture) + " new=[" + string.Join(",", newFiles.ToArray()) + "] changed=[" + string.Join(",", new List<string>(changed.Keys).ToArray()) + "] picked=" + list.Count.ToString(CultureInfo.InvariantCulture) + " 个候选 branch=" + (flag ? "兜底:已有档 mtime 变化" : "主:新文件名") + " 候选=" + outcome.Candidates);
		if (flag)
		{
			Logger.WriteLine("[icc-assoc] 走兜底分支：本次没有新增文件名，改用已有档 mtime 变化者（防 GCU 改写同名档）");
		}
		string text = null;
		DateTime dateTime = DateTime.MinValue;
		// Picks the candidate with the latest local write time; a tie keeps the earlier one in
		// list order, and files that cannot be read are skipped.
		foreach (string item3 in list)
		{
			try
			{
				DateTime lastWriteTime = new FileInfo(Path.Combine(SpoolColorDir, item3)).LastWriteTime;
				if (text == null || lastWriteTime > dateTime)
				{
					text = item3;
					dateTime = lastWriteTime;
				}
			}
			catch
			{
			}
		}
		if (text == null)
		{
			outcome.Reason = "候选取最新者未成立";
			Logger.WriteLine("[icc-assoc] 放弃 —— " + outcome.Reason);
			return outcome;
		}
		outcome.Chosen = text;
		string path = Path.Combine(SpoolColorDir, text);
		// The target is resolved again here, and the slot read back after writing comes from this
		// resolution rather than from the snapshot.
		if (!TryResolveTarget(out var gdiDevice, out var slotRegistryPath, out var _, out var reason))
		{
			outcome.Reason = "后置解析目标未成立: " + reason;
			Logger.WriteLine("[icc-assoc] 放弃 —— " + outcome.Reason);
			return outcome;
		}
		// The backup is taken before WriteAssociation so the restore returns the state as it was
		// before this write.
		AssociationBackup assocBackup = CaptureAssociationBackup(text);
		bool ok = WriteAssociation(text, out var detail);
		if (!ok)
		{
			Logger.WriteLine("[icc-assoc] ApplyIcc 未成功: " + detail);
		}
		// Reads are skipped when the write failed, so flag3 is false and rollback follows.
		string text2 = (ok ? ReadSlotRegistry(slotRegistryPath) : null);
		string text3 = (ok ? ReadBackIcmProfile(gdiDevice) : "(未写入，未读)");
		bool flag2 = string.Equals(text2, text, StringComparison.OrdinalIgnoreCase);
		bool flag3 = ok && flag2;
		outcome.After = "槽ICMProfile=[" + (text2 ?? "(无)") + "] GetICMProfile=" + text3;
		Logger.WriteLine("[icc-assoc] ApplyIcc path=" + path + " rc=" + ok.ToString() + " 槽读回=" + (text2 ?? "(无)") + " GetICMProfile=" + text3 + " slotOk=" + flag2.ToString() + " readbackOk=" + string.Equals(text3, text, StringComparison.OrdinalIgnoreCase).ToString() + " ok=" + flag3.ToString());
		if (!flag3)
		{
			outcome.Reason = "写入未生效（rc=" + ok.ToString() + " 槽读回=" + (text2 ?? "(无)") + "）";
			RestoreAssociation(assocBackup, text, out var note);
			outcome.RolledBack = true;
			outcome.After = "槽ICMProfile=[" + (ReadSlotRegistry(slotRegistryPath) ?? "(无)") + "]";
			Logger.WriteLine("[icc-assoc] 已回退（" + note + "）reason=" + outcome.Reason);
			return outcome;
		}
		string text4 = text3;
		// A mismatch here is only logged; the registry slot is what decides success.
		if (!string.Equals(text4, text, StringComparison.OrdinalIgnoreCase))
		{
			Logger.WriteLine("[icc-assoc] GetICMProfile 未指向新档（本进程 GDI/mscms 进程级缓存：进程内首次读之后固定；注册表槽已确认写入 ⇒ 保留关联，新开进程/颜色管理页会显示新档）");
		}
		outcome.Applied = true;
		outcome.Reason = (string.Equals(text3, text, StringComparison.OrdinalIgnoreCase) ? "已关联，槽读回与 GetICMProfile 都指向新档" : "已关联，槽读回指向新档（GetICMProfile 为本进程缓存值）");
		Logger.WriteLine("[icc-assoc] 成功 file=" + text + " " + outcome.After + " 全部候选=" + outcome.Candidates);
		return outcome;
	}

	private static string DescribeFile(string name)
	{
		try
		{
			FileInfo fileInfo = new FileInfo(Path.Combine(SpoolColorDir, name));
			return fileInfo.Length.ToString(CultureInfo.InvariantCulture) + "B " + fileInfo.LastWriteTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " ICC结构=" + (IsValidIccHeader(fileInfo.FullName) ? "yes" : "no");
		}
		catch (Exception ex)
		{
			return "读属性未成功: " + ex.Message;
		}
	}

	/// <summary>
	/// Refuses names not present in the spool folder, then hands the association to
	/// IccHelper.ApplyIcc; error explains a false result.
	/// </summary>
	private static bool WriteAssociation(string fileName, out string error)
	{
		error = "";
		string text = Path.Combine(SpoolColorDir, fileName);
		if (!File.Exists(text))
		{
			error = "spool 里没有该档: " + text;
			return false;
		}
		if (!IccHelper.ApplyIcc(text))
		{
			error = "IccHelper.ApplyIcc 返回 false（详见其自身日志）";
			return false;
		}
		return true;
	}

	/// <summary>
	/// Writes the backup back over each location ApplyIcc may have changed for fileName.
	/// CreateSubKey recreates the class and slot keys if they are missing; a null or empty slot,
	/// missing display value or missing registered value is deleted instead of written. The
	/// RegisteredProfiles key is only opened, not created, and the user-folder copy is deleted only
	/// if it did not exist before, ignoring delete errors. Any registry error stops the restore and
	/// returns false with the message in note.
	/// </summary>
	private static bool RestoreAssociation(AssociationBackup? backup, string fileName, out string note)
	{
		note = "";
		if (backup == null)
		{
			note = "无备份，未回退";
			return false;
		}
		try
		{
			using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(AssociationsClassKey))
			{
				for (int i = 0; i < 9; i++)
				{
					string key = "000" + i.ToString(CultureInfo.InvariantCulture);
					string[] value = (backup.Slots.ContainsKey(key) ? backup.Slots[key] : null);
					using RegistryKey? registryKey2 = registryKey?.CreateSubKey(key);
					if (registryKey2 == null)
					{
						continue;
					}
					if (value == null || value.Length == 0)
					{
						registryKey2.DeleteValue("ICMProfile", throwOnMissingValue: false);
					}
					else
					{
						// Written back as a multi-string, matching the array form AsArray
						// captured.
						registryKey2.SetValue("ICMProfile", value, RegistryValueKind.MultiString);
					}
				}
			}
			using (RegistryKey registryKey3 = Registry.CurrentUser.CreateSubKey(AssociationsDisplayKey))
			{
				if (registryKey3 != null)
				{
					if (!backup.DisplayProfileExisted || string.IsNullOrEmpty(backup.DisplayProfile))
					{
						registryKey3.DeleteValue("ICMProfile", throwOnMissingValue: false);
					}
					else
					{
						registryKey3.SetValue("ICMProfile", backup.DisplayProfile, RegistryValueKind.String);
					}
				}
			}
			using (RegistryKey registryKey5 = Registry.CurrentUser.OpenSubKey(RegisteredProfilesKey, writable: true))
			{
				if (registryKey5 != null)
				{
					if (!backup.RegisteredValueExisted)
					{
						registryKey5.DeleteValue(fileName, throwOnMissingValue: false);
					}
					else
					{
						registryKey5.SetValue(fileName, backup.RegisteredValue ?? "", RegistryValueKind.String);
					}
				}
			}
			if (!backup.RegisteredSubKeyExisted)
			{
				Registry.CurrentUser.DeleteSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ICM\\RegisteredProfiles\\" + fileName, throwOnMissingSubKey: false);
			}
			if (!backup.UserColorFileExisted)
			{
				try
				{
					string path = Path.Combine(UserColorDir, fileName);
					if (File.Exists(path))
					{
						File.Delete(path);
					}
				}
				catch
				{
				}
			}
			note = "九槽 + DISPLAY + RegisteredProfiles + 用户颜色目录副本";
			return true;
		}
		catch (Exception ex)
		{
			note = "回退异常: " + ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Builds multi-line diagnostic text: the resolved device, monitor and slot with its current
	/// value, the enable state, and the spool folder's presence and profile count. It only reads
	/// and writes nothing.
	/// </summary>
	internal static string DescribeIdentification()
	{
		List<string> list = new List<string>();
		if (!TryResolveTarget(out var gdiDevice, out var slotRegistryPath, out var monitorDeviceId, out var reason))
		{
			list.Add("目标解析未成立: " + reason);
		}
		else
		{
			list.Add("设备=" + gdiDevice + " 监视器=" + monitorDeviceId + " 槽=" + slotRegistryPath);
			list.Add("槽内ICMProfile=" + (ReadSlotRegistry(slotRegistryPath) ?? "(无)"));
		}
		list.Add("启用=" + (Enabled() ? "是" : "否(calib_assoc_gcu_icc=0)"));
		list.Add("监视目录=" + SpoolColorDir + " 存在=" + Directory.Exists(SpoolColorDir).ToString() + " 文件数=" + SnapSpool().Count.ToString(CultureInfo.InvariantCulture));
		StringBuilder stringBuilder = new StringBuilder();
		foreach (string item in list)
		{
			stringBuilder.AppendLine(item);
		}
		return stringBuilder.ToString();
	}
}
