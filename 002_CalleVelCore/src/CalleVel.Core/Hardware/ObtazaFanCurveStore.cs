/*
 * Persists fan-curve settings as a UTF-8 key=value text file, either the shared default file or
 * one file per mode id in the same configuration directory. Save builds the full text, writes it
 * to a temporary file and moves it over the target. Load parses the file strictly and accepts
 * formats 2, 3 and 4, resampling older curves onto the current default axes. Whenever a file
 * cannot be interpreted, Load returns a disabled fallback flagged as unreadable. The mode-aware
 * methods reuse Load and Save by setting a per-thread path override for the duration of the call.
 * Load, Save, Clear, DeleteForMode and the existence checks catch exceptions and report failure
 * through their return value or the log.
 */
using System.Globalization;

namespace CalleVel.Hardware;

/// <summary>
/// 宝龙达风扇曲线的本地配置：按上次应用的 RPM 曲线保存。
/// </summary>
internal static class ObtazaFanCurveStore
{
    /// <summary>
    /// Set only inside LoadForMode and SaveForMode and reset in their finally blocks; GetPath
    /// prefers it, so plain Load and Save target the mode file during that window. ThreadStatic
    /// keeps calls on other threads on the default path meanwhile.
    /// </summary>
    [ThreadStatic]
    private static string? _pathOverride;
    /// <summary>
    /// A non-blank value of this environment variable replaces the application-data folder as the
    /// configuration directory, used as given; Save creates it if needed.
    /// </summary>
    internal const string ConfigDirectoryOverrideVariable = "LWELVOLIN_LIGHT_CFG_DIR";
    private const string FileName = "fan_curve_bd.cfg";
    private const string ModeFileNamePrefix = "obtaza_fancurve_";

    internal static bool IsDefaultModeId(string? modeId)
    {
        // Null, empty, whitespace and "default" in any casing all select the shared file.
        return string.IsNullOrWhiteSpace(modeId) || string.Equals(modeId, "default", StringComparison.OrdinalIgnoreCase);
    }

    internal static string SanitizeModeId(string? modeId)
    {
        if (IsDefaultModeId(modeId))
        {
            return "default";
        }

        // Every character other than a letter, digit, underscore or hyphen becomes an underscore,
        // so "Turbo Mode!" maps to "Turbo_Mode_". Ids that differ only in such characters
        // therefore share one file. char.IsLetterOrDigit is Unicode-aware, so non-Latin letters
        // are kept.
        var builder = new System.Text.StringBuilder(modeId!.Length);
        foreach (char ch in modeId)
        {
            builder.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_');
        }

        return builder.Length == 0 ? "default" : builder.ToString();
    }

    internal static string GetModePath(string? modeId)
    {
        if (IsDefaultModeId(modeId))
        {
            return GetPath();
        }

        // Example: mode "Quiet" resolves to obtaza_fancurve_Quiet.cfg in the same directory as the
        // default file.
        return Path.Combine(GetConfigDirectory(), ModeFileNamePrefix + SanitizeModeId(modeId) + ".cfg");
    }

    internal static ObtazaFanCurveSettings LoadForMode(string? modeId, int fullRpm, out bool fromModeFile)
    {
        fromModeFile = false;
        if (IsDefaultModeId(modeId))
        {
            return Load(fullRpm);
        }

        string path = GetModePath(modeId);
        // A mode with no file of its own gets the default file's settings, and fromModeFile stays
        // false so the caller can tell the difference.
        if (!File.Exists(path))
        {
            return Load(fullRpm);
        }

        // Load reads through GetPath, so the override redirects it. fromModeFile is set after Load
        // returns, so it is true even when that mode file was judged unreadable.
        _pathOverride = path;
        try
        {
            ObtazaFanCurveSettings settings = Load(fullRpm);
            fromModeFile = true;
            return settings;
        }
        finally
        {
            _pathOverride = null;
        }
    }

    internal static bool SaveForMode(string? modeId, ObtazaFanCurveSettings settings, out string path)
    {
        if (IsDefaultModeId(modeId))
        {
            path = GetPath();
            return Save(settings);
        }

        // path reports the mode file even when Save fails; Save resolves its target through
        // GetPath, hence the override.
        path = GetModePath(modeId);
        _pathOverride = path;
        try
        {
            return Save(settings);
        }
        finally
        {
            _pathOverride = null;
        }
    }

    internal static bool ExistsForMode(string? modeId)
    {
        try
        {
            // Any exception while resolving or probing the path is reported as false.
            return File.Exists(GetModePath(modeId));
        }
        catch
        {
            return false;
        }
    }

    internal static ObtazaFanCurveSettings Load(int fullRpm = 0)
    {
        // A non-positive full RPM means 6000, which is used for defaults, for the fallback MaxRpm
        // and for any unreadable result.
        int safeFullRpm = fullRpm > 0 ? fullRpm : ObtazaFanCurveSettings.FullRpm40Series;
        try
        {
            string path = GetPath();
            // A missing file is not an error: it yields disabled defaults with IsUnreadableArchive
            // false.
            if (!File.Exists(path))
            {
                return ObtazaFanCurveSettings.CreateDefault(safeFullRpm);
            }

            Dictionary<string, string> values = ReadMap(path);
            // 版本缺失、不是整数或不在 2/3/4 里 ⇒ 无法解释，标记为 Unreadable，不按默认值悄悄填充
            if (!values.TryGetValue("format", out string? formatText))
            {
                return Unreadable(ObtazaFanCurveSettings.LegacyDutyFormatVersion, "文件里没有 format 版本号 ⇒ 判定为旧的占空比格式（占空比无法换算成 RPM）", safeFullRpm);
            }
            int version = ObtazaFanCurveSettings.LegacyDutyFormatVersion;
            if (!int.TryParse(formatText, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
            {
                return Unreadable(ObtazaFanCurveSettings.LegacyDutyFormatVersion, "format=「" + formatText + "」不是整数", safeFullRpm);
            }
            // Example: format=5 gives an unreadable result carrying version 5, while a missing or
            // non-integer format carries version 1.
            if (version is not (ObtazaFanCurveSettings.CurrentFormatVersion or 3 or 2))
            {
                return Unreadable(version, $"format={version}（本程序只认 2/3/4）", safeFullRpm);
            }

            // Required point counts per channel: format 2 has 16 on both channels, format 3 has 10
            // on both, and format 4 has 16 on channel 1 and 13 on channel 0.
            int cpuPointCount = version == 2
                ? ObtazaFanCurveSettings.LegacyPointCount
                : version == 3
                    ? ObtazaFanCurveSettings.Legacy10PointCount
                    : ObtazaFanCurveSettings.CpuPointCount;
            int gpuPointCount = version == 2
                ? ObtazaFanCurveSettings.LegacyPointCount
                : version == 3
                    ? ObtazaFanCurveSettings.Legacy10PointCount
                    : ObtazaFanCurveSettings.GpuPointCount;
            // Every field is checked before deciding, so StatusNote lists all problems joined by
            // full-width semicolons rather than only the first. Missing scalar keys take defaults,
            // and maxrpm defaults to the full RPM.
            var problems = new List<string>();
            // 逐个字段解析：格式里有**解释不了的内容**（曲线键丢了 / 点数不对 / 不是整数）⇒ 标记无法解释，绝不悄悄按默认补
            if (!TryParseInt(values, "hysteresis", 3, out int hysteresisC, out string? hystErr)) problems.Add(hystErr!);
            if (!TryParseInt(values, "intervalms", ObtazaFanCurveSettings.DefaultIntervalMs, out int intervalMs, out string? intErr)) problems.Add(intErr!);
            if (!TryParseInt(values, "minrpm", ObtazaFanCurveSettings.DefaultMinRpm, out int minRpm, out string? minErr)) problems.Add(minErr!);
            if (!TryParseInt(values, "maxrpm", safeFullRpm, out int maxRpm, out string? maxErr)) problems.Add(maxErr!);
            // 旧存档没有 syncenabled ⇒ 按 1 处理，与旧版本行为一致
            if (!TryParseInt(values, "syncenabled", 1, out int syncEnabled, out string? syncErr)) problems.Add(syncErr!);
            if (!TryParseCurve(values, "ch0temp", gpuPointCount, out int[] gpuTemperatures, out string? gt0)) problems.Add(gt0!);
            if (!TryParseCurve(values, "ch0rpm", gpuPointCount, out int[] gpuRpms, out string? gr)) problems.Add(gr!);
            if (!TryParseCurve(values, "ch1temp", cpuPointCount, out int[] cpuTemperatures, out string? ct0)) problems.Add(ct0!);
            if (!TryParseCurve(values, "ch1rpm", cpuPointCount, out int[] cpuRpms, out string? cr)) problems.Add(cr!);
            if (problems.Count > 0)
            {
                return Unreadable(version, string.Join("；", problems), safeFullRpm);
            }
            // Format 2 and 3 curves are interpolated from their own stored temperatures onto the
            // default axes, so the returned arrays always have 13 and 16 points.
            if (version != ObtazaFanCurveSettings.CurrentFormatVersion)
            {
                int[] axisGpuTemps = ObtazaFanCurveSettings.DefaultGpuTemperatures();
                int[] axisCpuTemps = ObtazaFanCurveSettings.DefaultCpuTemperatures();
                gpuRpms = ResampleToAxis(gpuTemperatures, gpuRpms, axisGpuTemps);
                cpuRpms = ResampleToAxis(cpuTemperatures, cpuRpms, axisCpuTemps);
                gpuTemperatures = axisGpuTemps;
                cpuTemperatures = axisCpuTemps;
            }
            // Only the exact value "1" enables the curve; "true" reads as disabled. Migrated files
            // are reported as the current format. Parsed numbers are passed through as stored,
            // without range clamping.
            return new ObtazaFanCurveSettings
            {
                Enabled = values.TryGetValue("enabled", out string? enabledValue) && enabledValue == "1",
                FormatVersion = ObtazaFanCurveSettings.CurrentFormatVersion,
                SyncEnabled = syncEnabled != 0,
                HysteresisC = hysteresisC,
                IntervalMs = intervalMs,
                MinRpm = minRpm,
                MaxRpm = maxRpm,
                Channel0Temperatures = gpuTemperatures,
                Channel0Rpms = gpuRpms,
                Channel1Temperatures = cpuTemperatures,
                Channel1Rpms = cpuRpms
            };
        }
        catch (Exception ex)
        {
            // Any I/O or parse exception ends in the same disabled unreadable result, tagged as
            // version 1.
            Logger.WriteLine("宝龙达风扇曲线：读取异常 ⇒ 按读不懂处理：" + ex.Message);
            return Unreadable(ObtazaFanCurveSettings.LegacyDutyFormatVersion, "读取异常：" + ex.Message, safeFullRpm);
        }
    }

    internal static bool Save(ObtazaFanCurveSettings settings)
    {
        // A null argument returns false without touching the disk.
        if (settings == null)
        {
            return false;
        }

        string? tempPath = null;
        try
        {
            string path = GetPath();
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Only the setting values are written. IsUnreadableArchive, StatusNote and
            // settings.FormatVersion are not persisted, and format is always the current version.
            // Curves are comma-joined in invariant culture, which matches what TryParseCurve
            // expects on reload.
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("# 宝龙达软件风扇曲线（⭐ 由 L-Welvolin 自动生成，⭐ 手改请谨慎 ✅）");
            builder.AppendLine("# ⚠️ 数值是**我们软件记的**（⭐ 机器读不回来）—— 见 docs\\notes 里第 4 步说明 ✅");
            builder.AppendLine("# 单位是 RPM；通道 0 跟 GPU 温度（FanType 0）、通道 1 跟 CPU 温度（FanType 1）");
            builder.AppendLine("# syncenabled=1 ⇒ 双风扇 0.85 联动（共用热管）；旧版本存档没有该键 ⇒ 按 1 处理 ✅");
            builder.Append("format=").Append(ObtazaFanCurveSettings.CurrentFormatVersion).AppendLine();
            builder.Append("enabled=").Append(settings.Enabled ? "1" : "0").AppendLine();
            builder.Append("syncenabled=").Append(settings.SyncEnabled ? "1" : "0").AppendLine();
            builder.Append("hysteresis=").Append(settings.HysteresisC).AppendLine();
            builder.Append("intervalms=").Append(settings.IntervalMs).AppendLine();
            builder.Append("minrpm=").Append(settings.MinRpm).AppendLine();
            builder.Append("maxrpm=").Append(settings.MaxRpm).AppendLine();
            builder.Append("ch0temp=").AppendLine(Join(settings.Channel0Temperatures));
            builder.Append("ch0rpm=").AppendLine(Join(settings.Channel0Rpms));
            builder.Append("ch1temp=").AppendLine(Join(settings.Channel1Temperatures));
            builder.Append("ch1rpm=").AppendLine(Join(settings.Channel1Rpms));

            // The temp file sits beside the target with a unique suffix, so the final move stays
            // within one directory and concurrent saves never share a temp name. Flush(true)
            // pushes the bytes to disk before the move, so the target is replaced only by a fully
            // written file.
            tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true)))
            {
                writer.Write(builder.ToString());
                writer.Flush();
                stream.Flush(true);
            }
            File.Move(tempPath, path, true);
            Logger.WriteLine($"宝龙达风扇曲线：⭐ 已保存（⭐ format={ObtazaFanCurveSettings.CurrentFormatVersion} · ⭐ enabled={settings.Enabled} · ⭐ 双风扇联动={settings.SyncEnabled} · ⭐ ch0={Join(settings.Channel0Rpms)} · ⭐ ch1={Join(settings.Channel1Rpms)}）");
            return true;
        }
        catch (Exception ex)
        {
            // On failure, the partial temp file is deleted on a best-effort basis and the
            // exception is logged instead of thrown.
            if (tempPath != null)
            {
                try { File.Delete(tempPath); } catch { }
            }
            Logger.WriteLine("宝龙达风扇曲线：⭐ 保存失败：" + ex.Message);
            return false;
        }
    }

    /// <summary> 删除当前路径下的本地风扇曲线文件。 </summary>
    internal static void Clear()
    {
        try
        {
            // Deletes the file GetPath resolves to, normally the shared default file and not mode
            // files; a missing file is a silent no-op.
            string path = GetPath();
            if (File.Exists(path))
            {
                File.Delete(path);
                Logger.WriteLine("宝龙达风扇曲线：⭐ 已清除本地配置 ✅");
            }
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达风扇曲线：⭐ 清除失败：" + ex.Message);
        }
    }

    internal static bool DeleteForMode(string? modeId)
    {
        try
        {
            // A default-like mode id resolves to the shared file, so that file is the one deleted.
            // True is also returned when nothing existed, so it signals only the absence of
            // errors.
            string path = GetModePath(modeId);
            if (File.Exists(path))
            {
                File.Delete(path);
                Logger.WriteLine("宝龙达风扇曲线：已删除档位 " + modeId + " 的曲线文件");
            }
            return true;
        }
        catch (Exception ex)
        {
            Logger.WriteLine("宝龙达风扇曲线：删除档位曲线失败：" + ex.Message);
            return false;
        }
    }

    internal static bool Exists()
    {
        try
        {
            return File.Exists(GetPath());
        }
        catch
        {
            return false;
        }
    }

    private static ObtazaFanCurveSettings Unreadable(int detectedVersion, string reason, int fullRpm)
    {
        // The error is logged only when Logger.TryMarkChanged returns true for this key and
        // message. Any logging exception is swallowed, so the fallback is still returned.
        try
        {
            string message = "宝龙达风扇曲线：⚠️ 本地存档【无法解释】⇒ ⭐ 按「不启用」处理（⛔ 不猜、⛔ 不静默迁移）：" + reason
                + "；⭐ 曲线停在关闭状态，⛔ 不会下发任何转速 ✅（⭐ 要启用请重新设一次曲线 ✅）";
            if (Logger.TryMarkChanged("obtaza-fancurve-archive-unreadable", message))
            {
                Logger.WriteError(message);
            }
        }
        catch
        {
        }

        // The fallback is the default curve for this full RPM, forced disabled and flagged,
        // carrying the detected version and the reason for callers to display.
        ObtazaFanCurveSettings fallback = ObtazaFanCurveSettings.CreateDefault(fullRpm);
        return new ObtazaFanCurveSettings
        {
            Enabled = false,
            FormatVersion = detectedVersion,
            SyncEnabled = fallback.SyncEnabled,
            HysteresisC = fallback.HysteresisC,
            IntervalMs = fallback.IntervalMs,
            MinRpm = fallback.MinRpm,
            MaxRpm = fallback.MaxRpm,
            Channel0Temperatures = fallback.Channel0Temperatures,
            Channel0Rpms = fallback.Channel0Rpms,
            Channel1Temperatures = fallback.Channel1Temperatures,
            Channel1Rpms = fallback.Channel1Rpms,
            IsUnreadableArchive = true,
            StatusNote = reason
        };
    }

    private static Dictionary<string, string> ReadMap(string path)
    {
        // Keys compare case-insensitively, and a later duplicate key overwrites an earlier one.
        // Only lines whose very first character is '#' are comments. Lines with no '=' or starting
        // with '=' are skipped. The value is everything after the first '=', trimmed, so "ch0rpm =
        // 1,2" yields key ch0rpm and value "1,2".
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in File.ReadAllLines(path))
        {
            if (raw.Length == 0 || raw[0] == '#')
            {
                continue;
            }
            int separator = raw.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }
            values[raw[..separator].Trim()] = raw[(separator + 1)..].Trim();
        }
        return values;
    }

    /// <summary> 解析整数：键缺失 ⇒ 用默认值；存在但不是整数 ⇒ 返回 false。 </summary>
    private static bool TryParseInt(Dictionary<string, string> map, string key, int fallback, out int value, out string? error)
    {
        // A blank value also counts as missing. Example: hysteresis=abc returns false, resets
        // value to the fallback 3 and produces an error naming the key and text.
        value = fallback;
        error = null;
        if (!map.TryGetValue(key, out string? text) || string.IsNullOrWhiteSpace(text))
        {
            return true;   // 键不在⇒由调用方按需默认（不是本函数的职责；存在但烂掉才是）
        }
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            value = fallback;
            error = $"{key}=「{text}」不是整数";
            return false;
        }
        return true;
    }

    /// <summary> ⭐ 严格解析：键缺失 **或** 点数不对 **或** 有不是整数的内容 ⇒ 返回 false（⭐ 不再零填充·不再截断并默认 ✅） </summary>
    private static bool TryParseCurve(Dictionary<string, string> map, string key, int expectedPoints, out int[] values, out string? error)
    {
        values = null!;
        error = null;
        if (!map.TryGetValue(key, out string? text) || string.IsNullOrWhiteSpace(text))
        {
            error = $"缺少 {key}（或为空）";
            return false;
        }
        // Empty items are dropped and the rest trimmed before counting, so "1, 2,,3" counts as
        // three points and a trailing comma does not change the count.
        string[] parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != expectedPoints)
        {
            error = $"{key} 点数={parts.Length}（应为 {expectedPoints}）";
            return false;
        }
        var parsed = new int[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed[i]))
            {
                error = $"{key} 第 {i} 项「{parts[i]}」不是整数";
                return false;
            }
        }
        values = parsed;
        return true;
    }

    private static int[] ResampleToAxis(int[] temps, int[] values, int[] axis)
    {
        // Each axis point is taken from the stored curve. At or below the first stored temperature
        // it copies the first value, and past the last it copies the last. Otherwise it
        // interpolates between the first bracketing pair found scanning upward. Example: stored
        // temperatures 40,60,80 with RPMs 2000,3000,5000 give 2000 at 30 °C, 2500 at 50 °C, 4000
        // at 70 °C and 5000 at 90 °C.
        var result = new int[axis.Length];
        // Null or empty input yields an all-zero curve of axis length.
        if (temps == null || values == null || temps.Length == 0 || values.Length == 0)
        {
            return result;
        }

        // When the two arrays differ in length, only their paired prefix is used.
        int count = Math.Min(temps.Length, values.Length);
        for (int i = 0; i < axis.Length; i++)
        {
            int target = axis[i];
            if (target <= temps[0])
            {
                result[i] = values[0];
                continue;
            }

            int interpolated = values[count - 1];
            for (int j = 1; j < count; j++)
            {
                if (target <= temps[j])
                {
                    int span = temps[j] - temps[j - 1];
                    // Equal neighbouring temperatures would divide by zero, so the later point's
                    // value is taken instead.
                    if (span <= 0)
                    {
                        interpolated = values[j];
                        break;
                    }
                    // Math.Round here uses its default round-half-to-even rule, unlike the
                    // away-from-zero rounding in the settings builders.
                    interpolated = values[j - 1] + (int)Math.Round(
                        (values[j] - values[j - 1]) * (double)(target - temps[j - 1]) / span);
                    break;
                }
            }
            result[i] = interpolated;
        }
        return result;
    }

    private static string Join(int[] values)
    {
        // An empty or null array is written as an empty value, which Load later reports as a
        // missing curve.
        if (values == null || values.Length == 0)
        {
            return string.Empty;
        }
        var parts = new string[values.Length];
        for (int i = 0; i < values.Length; i++)
        {
            parts[i] = values[i].ToString(CultureInfo.InvariantCulture);
        }
        return string.Join(",", parts);
    }

    private static string GetPath()
    {
        return _pathOverride ?? Path.Combine(GetConfigDirectory(), FileName);
    }

    private static string GetConfigDirectory()
    {
        try
        {
            // Failures while reading the variable are swallowed, and the path falls through to a
            // CalleVel folder under the user's application-data folder.
            string? overrideDir = Environment.GetEnvironmentVariable(ConfigDirectoryOverrideVariable);
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                return overrideDir;
            }
        }
        catch
        {
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalleVel");
    }
}
