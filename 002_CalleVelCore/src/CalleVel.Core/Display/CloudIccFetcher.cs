/*
 * Finds and installs ICC colour profiles for the machine's display panels. Panel IDs come from
 * WMI, plus the BIOS serial and the network-adapter MACs. These are turned into candidate file
 * names (panel_serial, panel_MAC, or a bare panel or friendly name), and each name is requested
 * from a fixed list of servers. The first response that yields a profile is saved through
 * IccHelper.ImportOfficialIcc. If no server has one, it falls back to local files: the official
 * directory first, then the program's GCU folders, then the Windows colour directory. One
 * HttpClient and one host-to-IPv4 cache are shared by every call.
 */
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Runtime.Versioning;

namespace CalleVel.Display;

/// <summary>
/// Windows-only because panel, BIOS and network data come from WMI through System.Management.
/// </summary>
[SupportedOSPlatform("windows")]
public static class CloudIccFetcher
{
    /// <summary>
    /// Base URLs end with a slash because TryFetchAsync appends the escaped candidate name
    /// directly.
    /// </summary>
    private const string AistoneServer =
        "http://iccprofile.aistoneglobal.com:8001/api/iccprofile/";
    /// <summary>
    /// TryFetchAsync matches this server by string comparison and sends it only unsuffixed names.
    /// </summary>
    private const string AistoneServerAlt =
        "http://iccprofile1.aistoneglobal.com:3081/api/iccprofile/";
    private const string UniwillServer =
        "http://iccprofile.uniwill.com.tw/api/iccprofile/";

    // Windows 自带颜色管理目录——厂商预装校色文件的落点。
    private const string SpoolColorDir =
        @"C:\Windows\System32\spool\drivers\color";

    /// <summary>整条获取链路的结果。</summary>
    /// <param name="Ok">成功与否。</param>
    /// <param name="FileName">首选 ICC 文件名。</param>
    /// <param name="Detail">失败时的原因 / 用的哪个服务器。</param>
    /// <param name="FileNames">已保存的 ICC 文件名全集。</param>
    /// <param name="FromLocal">云端未命中、转用本机已有校色文件。</param>
    public sealed record Result(bool Ok, string? FileName, string Detail,
                                IReadOnlyList<string>? FileNames = null,
                                bool FromLocal = false);

    // 整条链路的共享客户端，避免每次调用都新建 HttpClient。
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    // 各链路候选服务器。
    private static readonly string[] ServersSerialFirst = {
        AistoneServer,
        AistoneServerAlt,
        UniwillServer,
    };

    /// <summary>
    /// Gen50 order for the MAC chain: the alternate server comes first.
    /// </summary>
    private static readonly string[] ServersMacFirstGen50 = {
        AistoneServerAlt,
        AistoneServer,
        UniwillServer,
    };

    /// <summary>非 Gen50 显卡的 MAC 链顺序。</summary>
    private static readonly string[] ServersMacFirstLegacy = {
        UniwillServer,
        AistoneServerAlt,
        AistoneServer,
    };

    /// <summary>兜底候选的服务器顺序。</summary>
    private static readonly string[] ServersFallback = {
        AistoneServer,
        AistoneServerAlt,
        UniwillServer,
    };

    /// <summary>候选文件名后缀。</summary>
    private static readonly string[] AllSuffixes = { "", ".zip", ".icm" };

    /// <summary>备用服务器只尝试不带后缀的文件名。</summary>
    private static readonly string[] PlainSuffixOnly = { "" };

    /// <summary>域名 → IPv4 解析缓存（首次解析后复用；避免每个源重复解析）。</summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        ResolvedHosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>虚拟网卡关键字（命中的网卡 MAC 排在最后）。</summary>
    private static readonly string[] VirtualNicKeywords = {
        "Virtual", "VMware", "Hyper-V", "TAP", "Loopback",
        "Pseudo", "Bluetooth", "Wi-Fi Direct", "WAN Miniport", "Npcap", "VPN",
    };

    /// <summary>
    /// 整条云端获取链路。所有网络 IO 均用带取消与超时的异步 API。
    /// </summary>
    /// <remarks>
    /// 总超时为 90 秒；程序目录或 Windows 颜色目录里已有可用的本机 ICC 时改为 15 秒。
    /// 云端未命中时依次改用官方目录、程序目录、Windows 颜色目录里的校色文件。
    /// </remarks>
    public static async Task<Result> FetchAsync(CancellationToken ct = default)
    {
        // Every exception is turned into a failed Result, so callers never see an exception from
        // this method.
        try
        {
            // Each reader swallows its own errors and returns empty data, so a WMI failure only
            // shortens the candidate lists.
            string biosSerial = ReadBiosSerial();
            var monitors = ReadMonitorIds();
            var macs = ReadMacAddresses();
            // A panel ID is required because every candidate list and every local match is keyed
            // on it.
            if (monitors.Count == 0)
                return new Result(false, null, "云端获取校色失败：未读到面板 ID");
            // The panel and MAC counts are logged through WriteError, as every log line in this
            // class is.
            Logger.WriteError($"[icc-cloud] monitors={monitors.Count} macs={macs.Count}");

            // If Program.hw is null the comparison is false, so the non-Gen50 order is used.
            bool gen50 = Program.hw?.DgpuGeneration
                         == CalleVel.Gpu.DgpuGenerationKind.Gen50;

            // Gen50：先序列号链，再 MAC 链；其他显卡：先 MAC 链，再序列号链；最后都走兜底候选。
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // 本机已有可用 ICC 时只给联网 15 秒。
            bool hasLocalIcc = CollectGcuIccFiles(monitors, macs).Count > 0
                               || CollectSpoolPanelIccFiles(monitors, macs).Count > 0;
            // A single deadline covers all three chains together, not each request. The 15-second
            // limit only considers the GCU and Windows folders, not the official directory.
            deadline.CancelAfter(TimeSpan.FromSeconds(hasLocalIcc ? 15 : 90));
            // The same linked token reaches every request, so a caller cancel or the deadline
            // stops the remaining loops.
            var link = deadline.Token;

            // Null means nothing has matched yet; each later chain runs only while it is still
            // null.
            Hit? hit;
            if (gen50)
            {
                // For Gen50 the panel_serial names go first.
                hit = await TryFetchAsync(BuildSerialCandidates(monitors, biosSerial),
                    ServersSerialFirst, link).ConfigureAwait(false);
                if (hit is null)
                    hit = await TryFetchAsync(BuildMacCandidates(monitors, macs),
                        ServersMacFirstGen50, link).ConfigureAwait(false);
            }
            else
            {
                // For other GPUs the panel_MAC names go first, starting with the third server.
                hit = await TryFetchAsync(BuildMacCandidates(monitors, macs),
                    ServersMacFirstLegacy, link).ConfigureAwait(false);
                if (hit is null)
                    hit = await TryFetchAsync(BuildSerialCandidates(monitors, biosSerial),
                        ServersSerialFirst, link).ConfigureAwait(false);
            }
            // If both chains miss, the bare panel or friendly name is tried on every server.
            if (hit is null)
                hit = await TryFetchAsync(BuildFallbackCandidates(monitors),
                    ServersFallback, link).ConfigureAwait(false);

            if (hit is not null)
            {
                // Among the cloud files a default-named profile is preferred. For example, with a
                // panel file and a default-named file, the default one becomes primary. The local
                // branches use PickPrimary, which prefers the opposite.
                string primary = hit.FileNames.FirstOrDefault(IccHelper.IsDefaultIccName)
                                 ?? hit.FileNames.FirstOrDefault() ?? "";
                Logger.WriteError($"[icc-cloud] 命中 {hit.Url} files={hit.FileNames.Count}");
                return new Result(true, primary,
                    $"已从云端获取 {hit.FileNames.Count} 个 ICC：{hit.Url}（{hit.Bytes} 字节）",
                    hit.FileNames, FromLocal: false);
            }

            // 云端未命中时依次尝试本机来源：
            // ① 官方 ICC 目录里已有的文件；
            // ② 程序目录 GCU\ICCProfile\ 里认得出属于本机面板的文件；
            // ③ Windows 颜色管理目录里与当前面板匹配的文件。
            Logger.WriteError($"[icc-cloud] 未命中，尝试本机来源（monitors={monitors.Count} macs={macs.Count}）");

            // ① 本地官方 ICC
            var preferLocal = IccHelper.ListOfficialIccFiles()
                .Where(f => File.Exists(Path.Combine(
                    IccHelper.OfficialIccDir, Path.GetFileName(f))))
                .OrderBy(f => IccRank(f, monitors, macs))
                .ThenBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // These files are already in the official directory, so nothing is imported. The order
            // comes from IccRank and then the path.
            if (preferLocal.Count > 0)
            {
                Logger.WriteError("[icc-cloud] 改用官方目录里已有的 ICC " +
                    string.Join(",", preferLocal));
                return new Result(true, PickPrimary(preferLocal),
                    $"云端未命中，已使用本机官方目录里已有的校色文件（未联网）。",
                    preferLocal, FromLocal: true);
            }
            // ② 程序目录自带（GCU）
            var gcuFiles = ImportLocalFiles(CollectGcuIccFiles(monitors, macs));
            // ImportLocalFiles copies the GCU matches into the official directory and reports the
            // names that result.
            if (gcuFiles.Count > 0)
            {
                Logger.WriteError("[icc-cloud] 改用程序目录自带的官方 ICC " +
                    string.Join(",", gcuFiles));
                string primary = PickPrimary(gcuFiles);
                return new Result(true, primary,
                    $"云端未命中，已改用程序目录里自带的官方 ICC（未联网）。",
                    gcuFiles, FromLocal: true);
            }
            // ③ Windows 颜色管理目录
            var spoolFiles = ImportLocalFiles(CollectSpoolPanelIccFiles(monitors, macs));
            // The Windows colour directory is tried last and never accepts standard profiles.
            if (spoolFiles.Count > 0)
            {
                Logger.WriteError("[icc-cloud] 改用 Windows 颜色目录里的厂校色 " +
                    string.Join(",", spoolFiles));
                string primary = PickPrimary(spoolFiles);
                return new Result(true, primary,
                    $"云端未命中，已改用 Windows 颜色目录里与当前面板匹配的厂校色文件（未联网）。",
                    spoolFiles, FromLocal: true);
            }
            Logger.WriteError("[icc-cloud] 云端与本机都未命中");
            // The failure message is returned only when the cloud and all three local sources have
            // missed.
            return new Result(false, null,
                "云端获取校色失败：未找到匹配当前面板的 ICC（云端、程序目录、Windows 颜色目录都没命中）");
        }
        catch (OperationCanceledException)
        {
            // If the caller's token is set, the run was cancelled. Otherwise the linked
            // 15/90-second deadline fired.
            return new Result(false, null,
                ct.IsCancellationRequested ? "云端获取校色失败：已取消" : "云端获取校色失败：服务器响应超时");
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the message.
            return new Result(false, null, $"云端获取校色失败：{ex.GetType().Name}");
        }
    }

    /// <summary>
    /// 按服务器 × 候选名 × 后缀依次请求，第一个能导入出 ICC 的响应即为命中。
    /// </summary>
    private static async Task<Hit?> TryFetchAsync(
        IReadOnlyList<string> candidates, string[] servers, CancellationToken ct)
    {
        // The server loop is outermost, so one server gets every candidate before the next is
        // tried. For example, 2 candidates cost up to 6 requests on the primary, 2 on the
        // alternate and 6 on the third.
        foreach (string server in servers)
        foreach (string name in candidates)
        foreach (string suffix in string.Equals(server, AistoneServerAlt, StringComparison.OrdinalIgnoreCase)
                 ? PlainSuffixOnly
                 : AllSuffixes)
        {
            // Checked before each request so an expired deadline exits the nested loops
            // immediately.
            ct.ThrowIfCancellationRequested();

            // Escaping keeps a name containing spaces or slashes inside a single path segment.
            string url = server + Uri.EscapeDataString(name + suffix);
            try
            {
                byte[]? data = await TryGetBytesAsync(url, ct).ConfigureAwait(false);
                // A null result (HTTP error, timeout or unreachable host) moves on to the next
                // suffix.
                if (data is null) continue;

                var imported = await TryImportAsync(data, name + suffix, ct).ConfigureAwait(false);
                // A successful response that contains no ICC profile does not count as a hit.
                if (imported.Count > 0)
                    return new Hit(imported, url, data.Length);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this token propagates; any other failure just skips the
                // candidate.
                throw;
            }
            catch
            {
                // 换下一个候选。
            }
        }
        // Null tells FetchAsync to try its next chain.
        return null;
    }

    /// <summary>
    /// 带取消的 GET；HttpClient 自身设有 20 秒超时。
    /// </summary>
    /// <remarks>
    /// 外部取消原样抛出；内部超时直接返回 null；其他失败时改用自行解析的 IPv4 直连重试一次。
    /// </remarks>
    private static async Task<byte[]?> TryGetBytesAsync(string url, CancellationToken ct)
    {
        // Records that HttpClient's own 20-second timeout fired, so the direct-IP retry can be
        // skipped.
        var timedOut = false;
        try
        {
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            // Non-success status codes return null without retrying.
            return response.IsSuccessStatusCode
                ? await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller or the deadline propagates unchanged.
            throw;
        }
        catch (OperationCanceledException)
        {
            // A cancellation while the token is still unset comes from the HttpClient timeout.
            // Retrying would add another 20 seconds, so the method gives up.
            timedOut = true;
        }
        catch
        {
            // DNS/连接失败：尝试自行解析，直连主机 IPv4。
        }

        // Only a timeout skips the retry; other failures continue to the direct-IP path.
        if (timedOut)
            return null;

        // 直连 IP 并带原 Host 头。
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        // The lookup uses the shared cache first, so after one success the same host is never
        // resolved again.
        var ip = await ResolveHostAsync(uri.Host, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(ip)) return null;

        try
        {
            // Only the host is replaced. Scheme, port, path and escaped name stay the same.
            var ub = new UriBuilder(uri) { Host = ip };
            using var req = new HttpRequestMessage(HttpMethod.Get, ub.Uri);
            // 必须用原始主机名作 Host 头，否则服务器站点路由会失败。
            req.Headers.Host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
            using var response = await Http.SendAsync(req, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Inside the retry, cancellation propagates and everything else becomes null.
            throw;
        }
        catch { return null; }
    }

    /// <summary>解析主机为 IPv4（缓存；先系统 DNS，失败再用备用解析）。</summary>
    private static async Task<string?> ResolveHostAsync(string host, CancellationToken ct)
    {
        // Only successful lookups are cached, so a failed host is looked up again on every
        // request.
        if (ResolvedHosts.TryGetValue(host, out var cached)) return cached;

        try
        {
            // The first IPv4 address wins. A host with only IPv6 addresses falls through to the
            // backup resolver.
            var addrs = await System.Net.Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            foreach (var a in addrs)
                if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                { ResolvedHosts[host] = a.ToString(); return a.ToString(); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            // 系统 DNS 不可用 —— 转用备用解析。
        }

        // The backup is DohResolver. A non-null address is cached in its string form.
        var ip = await CalleVel.Helpers.DohResolver.ResolveAsync(host, ct).ConfigureAwait(false);
        if (ip is not null)
        {
            var ipStr = ip.ToString();
            Logger.WriteError($"[icc-cloud] 系统域名解析失败，改用备用 DNS 解析 {host}={ipStr}");
            ResolvedHosts[host] = ipStr;
            return ipStr;
        }
        // Null makes TryGetBytesAsync give up on this URL.
        return null;
    }

    /// <summary>
    /// 把下载到的数据交给 <see cref="IccHelper.ImportOfficialIcc"/> 落盘。
    /// 压缩包内的 .icm/.icc 条目按完整路径排序后逐个导入；否则按单个 ICC 导入。
    /// </summary>
    private static async Task<IReadOnlyList<string>> TryImportAsync(byte[] data, string safeName, CancellationToken ct)
    {
        // The list is filled in import order, and names are compared case-insensitively.
        var imported = new List<string>();
        // ZIP detection uses the two-byte PK signature.
        if (IsZip(data))
        {
            try
            {
                using var zipStream = new MemoryStream(data);
                using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
                // Only .icm/.icc entries are taken, ordered by full path, so repeated runs import
                // in the same order.
                foreach (var entry in archive.Entries
                    .Where(e => e.Name.EndsWith(".icm", StringComparison.OrdinalIgnoreCase) ||
                                e.Name.EndsWith(".icc", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();
                    byte[] icc;
                    // Each entry is copied into memory because IsIcc and ImportAsync work on byte
                    // arrays.
                    await using (var stream = entry.Open())
                    using (var copy = new MemoryStream())
                    {
                        await stream.CopyToAsync(copy, ct).ConfigureAwait(false);
                        icc = copy.ToArray();
                    }
                    // Entries whose header lacks the ICC signature are skipped.
                    if (!IsIcc(icc)) continue;

                    // The entry's stem plus .icm is used, so an entry named x.icc is saved as
                    // x.icm.
                    string? name = await ImportAsync(icc,
                        Path.GetFileNameWithoutExtension(entry.Name) + ".icm", ct).ConfigureAwait(false);
                    // Two entries with the same file name in different folders produce one name,
                    // kept once.
                    if (!string.IsNullOrWhiteSpace(name) &&
                        !imported.Contains(name, StringComparer.OrdinalIgnoreCase))
                        imported.Add(name);
                }
                return imported;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates so the deadline still applies inside a large archive.
                throw;
            }
            catch
            {
                // A corrupt archive returns whatever was imported before the failure, which may be
                // an empty list.
                return imported;
            }
        }

        // Data that is not a ZIP must carry the ICC signature, or nothing is imported.
        if (!IsIcc(data)) return imported;
        // The request name's extension is replaced: "A_1.zip" becomes "A_1.icm" and "A_1" becomes
        // "A_1.icm". A name containing a dot loses everything after its last dot.
        string? single = await ImportAsync(data,
            Path.GetFileNameWithoutExtension(safeName) + ".icm", ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(single)) imported.Add(single);
        return imported;
    }

    /// <summary>
    /// Writes the bytes to a temporary file so IccHelper.ImportOfficialIcc can import it from a
    /// path, then removes the file.
    /// </summary>
    private static async Task<string?> ImportAsync(byte[] data, string fileName, CancellationToken ct)
    {
        // GetFileName drops any directory part, so the temp file stays inside tempDir.
        string safeName = Path.GetFileName(fileName ?? "");
        // An empty name falls back to cloud.icm.
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "cloud.icm";
        // Any other extension gets .icm appended, so "x.bin" becomes "x.bin.icm".
        if (!safeName.EndsWith(".icm", StringComparison.OrdinalIgnoreCase) &&
            !safeName.EndsWith(".icc", StringComparison.OrdinalIgnoreCase))
            safeName += ".icm";

        // A new GUID folder per call keeps the chosen file name without colliding with other
        // imports.
        string tempDir = Path.Combine(Path.GetTempPath(), "lm-icc-" + Guid.NewGuid().ToString("N"));
        string temp = Path.Combine(tempDir, safeName);
        try
        {
            Directory.CreateDirectory(tempDir);
            await File.WriteAllBytesAsync(temp, data, ct).ConfigureAwait(false);
            // The returned name may be null or blank; callers filter these out.
            return IccHelper.ImportOfficialIcc(temp);
        }
        finally
        {
            // Cleanup errors are ignored so they cannot hide the import result.
            try { Directory.Delete(tempDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// The ICC header carries its signature at bytes 36–39, so at least 40 bytes are needed.
    /// </summary>
    internal static bool IsIcc(byte[] data) =>
        data.Length >= 40 && data[36] == 'a' && data[37] == 'c' && data[38] == 's' && data[39] == 'p';

    /// <summary>ZIP 文件头 <c>PK</c>。</summary>
    private static bool IsZip(byte[] data) =>
        data.Length >= 4 && data[0] == 'P' && data[1] == 'K';

    // ---- 候选文件名构造 ----
    private static List<string> BuildSerialCandidates(
        IReadOnlyList<MonitorId> monitors, string biosSerial)
    {
        // A case-insensitive set means several panels or matching serials produce each name only
        // once.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in monitors)
        {
            // Panels without a panel ID add nothing to this chain.
            if (string.IsNullOrWhiteSpace(m.Pnp)) continue;
            // For example, panel "ABC1234" with EDID serial "S1" and BIOS serial "B9" yields
            // "ABC1234_S1" and "ABC1234_B9".
            if (!string.IsNullOrWhiteSpace(m.Serial)) candidates.Add(m.Pnp + "_" + m.Serial);
            // BIOS 序列号不一定等于面板 EDID 序列号，作为补充候选。
            if (!string.IsNullOrWhiteSpace(biosSerial)) candidates.Add(m.Pnp + "_" + biosSerial);
        }
        return candidates.ToList();
    }

    /// <summary>PNP_MAC 候选。</summary>
    private static List<string> BuildMacCandidates(
        IReadOnlyList<MonitorId> monitors, IReadOnlyList<string> macs)
    {
        // Every panel is paired with every MAC, so 2 panels and 2 MACs give up to 4 names.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in monitors)
        {
            if (string.IsNullOrWhiteSpace(m.Pnp)) continue;
            foreach (var mac in macs)
                if (!string.IsNullOrWhiteSpace(mac)) candidates.Add(m.Pnp + "_" + mac);
        }
        return candidates.ToList();
    }

    /// <summary>兜底候选：PNP + FriendlyName。</summary>
    private static List<string> BuildFallbackCandidates(IReadOnlyList<MonitorId> monitors)
    {
        // Panels with only a friendly name still contribute here, unlike in the other two chains.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in monitors)
        {
            if (!string.IsNullOrWhiteSpace(m.Pnp))      candidates.Add(m.Pnp);
            if (!string.IsNullOrWhiteSpace(m.Friendly)) candidates.Add(m.Friendly);
        }
        return candidates.ToList();
    }

    /// <summary>
    /// Returns the first non-blank serial. An empty string on any failure suppresses the BIOS-based
    /// candidates.
    /// </summary>
    private static string ReadBiosSerial()
    {
        try
        {
            // The WMI query selects only SerialNumber from Win32_BIOS.
            using var searcher = new ManagementObjectSearcher(
                "SELECT SerialNumber FROM Win32_BIOS");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                var raw = obj["SerialNumber"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(raw)) return raw;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// 收集程序目录 GCU 下各 ICCProfile 子目录里认得出属于本机面板的 ICC。
    /// </summary>
    private static List<string> CollectGcuIccFiles(
        IReadOnlyList<MonitorId> monitors, IReadOnlyList<string> macs)
    {
        // The folder list stays empty when GCU is missing or enumeration fails; the next call
        // still runs on that empty list.
        var dirs = new List<string>();
        // Resolved from the application's base directory, not the working directory.
        var gcu = Path.Combine(AppContext.BaseDirectory, "GCU");
        try
        {
            // 只取名为 ICCProfile 的子目录。
            if (Directory.Exists(gcu))
                foreach (var iccRoot in Directory.EnumerateDirectories(
                    gcu, "ICCProfile", SearchOption.AllDirectories))
                    dirs.Add(iccRoot);
        }
        catch { }
        // Standard profiles are allowed here, unlike in the Windows colour directory.
        return CollectRecognizedIccFiles(dirs, monitors, macs, allowStandard: true);
    }

    /// <summary>
    /// 收集 Windows 颜色管理目录里认得出属于本机面板的 ICC。
    /// </summary>
    private static List<string> CollectSpoolPanelIccFiles(
        IReadOnlyList<MonitorId> monitors, IReadOnlyList<string> macs)
    {
        // A missing directory yields an empty list without attempting enumeration.
        if (!Directory.Exists(SpoolColorDir)) return new List<string>();
        return CollectRecognizedIccFiles(new[] { SpoolColorDir }, monitors, macs, allowStandard: false);
    }

    /// <summary>
    /// 在给定目录（不递归）里挑出像本机面板校色的 ICC，并按 <see cref="IccRank"/> 排序。
    /// </summary>
    private static List<string> CollectRecognizedIccFiles(
        IReadOnlyList<string> dirs, IReadOnlyList<MonitorId> monitors, IReadOnlyList<string> macs, bool allowStandard)
    {
        var found = new List<string>();
        foreach (var dir in dirs)
        {
            List<string> files;
            try
            {
                // "*.ic*" covers .icm and .icc. An unreadable directory is skipped rather than
                // aborting the scan.
                files = Directory.EnumerateFiles(dir, "*.ic*", SearchOption.TopDirectoryOnly).ToList();
            }
            catch { continue; }

            foreach (string file in files)
            {
                // Matching uses the stem, so "ABC1234_S1.icm" is checked as "ABC1234_S1".
                string name = Path.GetFileNameWithoutExtension(file);
                // 标准档名、默认名或以本机面板 PNP 开头的文件。
                bool looksLikeIcc = allowStandard && IccHelper.StandardLevelFor(file) > 0;
                if (!looksLikeIcc)
                    looksLikeIcc = IccHelper.IsDefaultIccName(file);
                if (!looksLikeIcc)
                    looksLikeIcc = monitors.Any(
                        m => !string.IsNullOrWhiteSpace(m.Pnp) &&
                             name.StartsWith(m.Pnp, StringComparison.OrdinalIgnoreCase));
                if (!looksLikeIcc) continue;

                // 大小合理 + ICC 文件头 acsp 签名。
                try
                {
                    // Files under 1 KB are rejected before any read.
                    if (new FileInfo(file).Length < 1024) continue;
                    var head = new byte[40];
                    using (var fs = File.OpenRead(file))
                        if (fs.Read(head, 0, 40) < 40) continue;
                    // The same signature bytes as IsIcc, read directly from the file.
                    if (head[36] != 'a' || head[37] != 'c' || head[38] != 's' || head[39] != 'p')
                        continue;
                }
                catch { continue; }

                // The list is deduplicated by path, so overlapping ICCProfile folders add a file
                // only once.
                if (!found.Contains(file, StringComparer.OrdinalIgnoreCase))
                    found.Add(file);
            }
        }

        // Sorted by rank, then by path, so equal ranks come out in a stable order.
        return found.OrderBy(file => IccRank(file, monitors, macs))
            .ThenBy(file => file, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// 排序（越小越先）：0 = 本机面板且带本机 MAC；1 = 本机面板；2 = 默认名；3 = 其他。
    /// </summary>
    private static int IccRank(string file, IReadOnlyList<MonitorId> monitors, IReadOnlyList<string> macs)
    {
        // Ranks are computed from the stem, so the extension never matters.
        string stem = Path.GetFileNameWithoutExtension(file);
        if (monitors.Any(m => !string.IsNullOrWhiteSpace(m.Pnp) &&
                              stem.StartsWith(m.Pnp, StringComparison.OrdinalIgnoreCase)))
        {
            // "ABC1234_00AABBCCDDEE" ranks 0 when that MAC was read; "ABC1234_S1" ranks 1.
            return macs.Any(mac => !string.IsNullOrWhiteSpace(mac) &&
                                   stem.EndsWith("_" + mac, StringComparison.OrdinalIgnoreCase))
                ? 0 : 1;
        }
        // Files that do not match a panel are ranked only by whether they carry a default name.
        return IccHelper.IsDefaultIccName(file) ? 2 : 3;
    }

    /// <summary>
    /// 挑首选文件：先取非默认名且非标准档的文件，其次默认名，最后第一个。
    /// </summary>
    internal static string PickPrimary(IReadOnlyList<string> files)
    {
        // The first file that is neither default-named nor standard wins. Callers pass ranked
        // lists, so this is usually the best-ranked panel file.
        string? primary = files.FirstOrDefault(
            file => !IccHelper.IsDefaultIccName(file) && IccHelper.StandardLevelFor(file) == 0);
        // Otherwise the first default-named file, otherwise the first file, otherwise "" for an
        // empty list.
        if (primary is null)
            primary = files.FirstOrDefault(IccHelper.IsDefaultIccName) ?? files.FirstOrDefault() ?? "";
        return primary;
    }

    /// <summary>把本地已有的官方 ICC 导入官方目录，返回导入后的文件名。</summary>
    private static List<string> ImportLocalFiles(IEnumerable<string> files)
    {
        // The list holds the names returned by ImportOfficialIcc, not the source paths.
        var imported = new List<string>();
        foreach (var file in files)
        {
            // A blank result (failed import) is dropped, and duplicate names are kept once.
            var name = IccHelper.ImportOfficialIcc(file);
            if (!string.IsNullOrWhiteSpace(name) && !imported.Contains(name, StringComparer.OrdinalIgnoreCase))
                imported.Add(name);
        }
        return imported;
    }

    // ---- 参数来源 ----
    private static List<MonitorId> ReadMonitorIds()
    {
        // One entry is added per WMI monitor; duplicates are removed at the end.
        var list = new List<MonitorId>();
        try
        {
            // 用 WmiMonitorID 的 InstanceName（例如 DISPLAY\BOE0AA6\...）取 PNP。
            using var searcher = new ManagementObjectSearcher(
                @"root\wmi",
                "SELECT InstanceName, UserFriendlyName, ManufacturerName, ProductCodeID, SerialNumberID FROM WmiMonitorID");
            // Each WmiMonitorID instance is one connected display.
            foreach (ManagementObject obj in searcher.Get())
            {
                string instance = obj["InstanceName"]?.ToString() ?? "";
                string pnp = "";

                // 从 "DISPLAY\BOE0AA6\5&xxxx..." 首段取出面板 ID。
                int idx = instance.IndexOf(@"DISPLAY\", StringComparison.OrdinalIgnoreCase);
                // Without "DISPLAY\" in the instance name, the ID comes from the EDID fields
                // instead.
                if (idx >= 0)
                {
                    // The text after "DISPLAY\" holds the panel ID followed by a backslash and the
                    // instance suffix.
                    string tail = instance.Substring(idx + @"DISPLAY\".Length);
                    int slash = tail.IndexOf('\\');
                    // A slash at position 0 or no slash at all leaves the ID empty.
                    if (slash > 0) pnp = tail.Substring(0, slash);
                }

                // 解析失败时退回 EDID 的 ManufacturerName + ProductCodeID。
                if (string.IsNullOrWhiteSpace(pnp))
                {
                    // For example, "ABC" plus "1234" gives "ABC1234".
                    string m = DecodeMonitorString(obj["ManufacturerName"]);
                    string p = DecodeMonitorString(obj["ProductCodeID"]);
                    pnp = (m + p).Trim();
                }

                string friendly = DecodeMonitorString(obj["UserFriendlyName"]);
                string serial = DecodeMonitorString(obj["SerialNumberID"]);
                // A serial of "0" is treated as none, so no "PNP_0" candidate is built.
                if (string.Equals(serial, "0", StringComparison.OrdinalIgnoreCase)) serial = "";

                // A monitor with neither an ID nor a friendly name cannot form any candidate and
                // is dropped.
                if (!string.IsNullOrWhiteSpace(pnp) || !string.IsNullOrWhiteSpace(friendly))
                    list.Add(new MonitorId(pnp, friendly, serial));
            }
        }
        catch { }

        // Entries with the same ID, name and serial collapse to the first one seen.
        return list
            .GroupBy(m => m.Pnp + "|" + m.Friendly + "|" + m.Serial, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToList();
    }

    /// <summary>WmiMonitorID 用 ushort[] 编码字符串（0 为终止符）。</summary>
    private static string DecodeMonitorString(object? raw)
    {
        // Unknown types and decode errors both return an empty string.
        try
        {
            // Every zero value is dropped, not only a trailing terminator.
            if (raw is ushort[] arr)
                return new string(arr.Where(v => v > 0).Select(v => (char)v).ToArray()).Trim('\0', ' ');
            // 有些系统会回成字节数组。
            if (raw is byte[] bytes)
                return System.Text.Encoding.ASCII.GetString(bytes).Trim('\0', ' ');
        }
        catch { }
        // Callers treat an empty string as a missing field.
        return "";
    }

    /// <summary>
    /// 收集本机以太网 / Wi-Fi 网卡的 MAC（大写十六进制）。
    /// 顺序：以太网 &gt; Wi-Fi &gt; 名称命中虚拟网卡关键字的网卡。
    /// </summary>
    private static List<string> ReadMacAddresses()
    {
        var eth = new List<string>();   // 以太网卡
        var wifi = new List<string>();  // Wi-Fi 卡
        var other = new List<string>(); // 名称命中虚拟网卡关键字的网卡

        try
        {
            // Only Ethernet and Wi-Fi adapters are read. Adapters of either type that match a
            // virtual keyword go to the last bucket.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
                    ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                    continue;

                // PhysicalAddress.ToString gives hex digits with no separators, the form used in
                // panel_MAC names.
                string rawMac = ni.GetPhysicalAddress().ToString();
                if (string.IsNullOrWhiteSpace(rawMac)) continue;
                rawMac = rawMac.ToUpperInvariant();

                string name = ni.Name + " " + ni.Description;
                // The keyword check covers the adapter's name and its description, ignoring case.
                var bucket = VirtualNicKeywords.Any(k => name.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    ? other
                    : (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ? eth : wifi);

                // Duplicates are only removed within a bucket, so a MAC can appear in both the
                // Ethernet and virtual buckets.
                if (!bucket.Contains(rawMac, StringComparer.OrdinalIgnoreCase))
                    bucket.Add(rawMac);
            }
        }
        catch { }

        // Ethernet MACs come first, then Wi-Fi, then virtual-keyword MACs.
        return eth.Concat(wifi).Concat(other).ToList();
    }

    /// <summary>
    /// 一次候选请求的命中结果：实际保存下来的文件名、URL 与下载字节数。
    /// </summary>
    private sealed record Hit(IReadOnlyList<string> FileNames, string Url, int Bytes);

    /// <summary>参与候选构造的一项面板标识。</summary>
    private sealed record MonitorId(string Pnp, string Friendly, string Serial);
}
