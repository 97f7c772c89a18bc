using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace CalleVel.Helpers;

/// <summary>
///   备用 DNS：系统解析失败时经 DNS-over-HTTPS（JSON 接口，按 IP 直连，不依赖系统 DNS）取 A 记录。
/// </summary>
internal static class DohResolver
{
    private static readonly string[] Endpoints =
    [
        "https://223.5.5.5/resolve?type=1&name=",
        "https://1.1.1.1/dns-query?type=A&name=",
    ];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>依次问各端点，返回第一个 IPv4；都失败返回 null。</summary>
    internal static async Task<IPAddress?> ResolveAsync(string host, CancellationToken ct)
    {
        foreach (var endpoint in Endpoints)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint + Uri.EscapeDataString(host));
                request.Headers.Accept.ParseAdd("application/dns-json");
                using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var json = await JsonDocument.ParseAsync(body, cancellationToken: ct).ConfigureAwait(false);
                if (json.RootElement.TryGetProperty("Answer", out var answers))
                    foreach (var answer in answers.EnumerateArray())
                        if (answer.GetProperty("type").GetInt32() == 1 && IPAddress.TryParse(answer.GetProperty("data").GetString(), out var ip))
                            return ip;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.WriteLine($"[doh] {endpoint} 解析 {host} 失败：{ex.Message}");
            }
        }
        return null;
    }
}
