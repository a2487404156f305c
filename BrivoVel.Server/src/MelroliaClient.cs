/*
 * Asks the Melrolia service for one day's sales, purchase or collection documents, selected by
 * mode, and turns the JSON reply into document objects through MelroliaImport.Parse. Address
 * checks the base URL and makes it end in a slash, so each suffix resolves beneath it. An HTTP
 * error or unreadable JSON becomes a CardRuleException with status 502.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Melrolia servisinden bir günün satış, alış ya da tahsilat belgelerini isteyen istemci.
/// </summary>
internal sealed class MelroliaClient(HttpClient http)
{
    /// <summary>
    /// Melrolia servisinin adresini doğrular; yalnızca kullanıcı bilgisi, sorgu ve parça
    /// içermeyen mutlak http/https adresleri kabul edilir.
    /// </summary>
    internal static Uri Address(string value) =>
        Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https") && uri.UserInfo == "" && uri.Query == "" && uri.Fragment == ""
            ? uri
            : throw new ArgumentException("Melrolia servis adresi geçersiz.");

    internal async Task<List<MelroliaDocument>> ListDay(string address, string key, string user, string password, int mode, DateTime day, bool renew, CancellationToken ct)
    {
        if (mode < 0 || mode > 2)
            throw new ArgumentException("Melrolia aktarım türü geçersiz.");
        // Both date bounds get the same invariant-culture date, so the request covers exactly one
        // day.
        var date = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Mode 0 gives "satis", 1 "alis" and 2 "tahsilat".
        var suffix = new[] { "satis", "alis", "tahsilat" }[mode];
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Address(address), suffix));
        // An empty user sends no Authorization header.
        if (user != "")
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{user}:{password}")));
        // A null naming policy keeps the snake_case property names as written, and ids goes out as
        // the string "[]", not an array.
        request.Content = JsonContent.Create(new
        {
            before_date = date, after_date = date, proj_code = key, ids = "[]",
            get_probatory = renew ? "true" : "false"
        }, null, new JsonSerializerOptions { PropertyNamingPolicy = null });
        // Only the headers are awaited here, so the status can be checked before the body is read.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new CardRuleException($"Melrolia servisi isteği tamamlamadı (HTTP {(int)response.StatusCode}).", 502);
        try
        {
            using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
            return MelroliaImport.Parse(json.RootElement, mode, date);
        }
        catch (JsonException)
        {
            throw new CardRuleException("Melrolia servisi geçersiz JSON yanıtı döndürdü.", 502);
        }
    }
}
