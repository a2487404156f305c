/*
 * Fetches slip lists from a Dalbera web API and wraps each entry in a DalberaDocument tagged with
 * the transfer mode. List checks its inputs and resolves the service address through Address. It
 * then takes the endpoint, the Types value and the JSON shape from the mode, and sends the
 * credentials as headers. A failed HTTP status or malformed JSON becomes a CardRuleException with
 * status 502.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed class DalberaClient
{
    private readonly HttpClient http;
    public DalberaClient(HttpClient http) => this.http = http;

    internal static Uri Address(string value)
    {
        value = value.Trim();
        if (!value.Contains("://")) value = "http://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var result) || result.Scheme is not ("http" or "https") || result.UserInfo != "" || result.Query != "" || result.Fragment != "") throw new ArgumentException("Dalbera servis adresi geçersiz.");
        return result;
    }

    internal async Task<List<DalberaDocument>> List(
        string address, string user, string password, int mode, DateTime start, DateTime end, CancellationToken ct)
    {
        // Mode must be 0 to 3, start may equal end, and years before 1753 or of 9999 are refused.
        if (mode is < 0 or > 3 || start > end || start.Year < 1753 || end.Year >= 9999)
            throw new ArgumentException("Dalbera aktarım türü veya tarih aralığı geçersiz.");
        if (string.IsNullOrWhiteSpace(user)) throw new ArgumentException("Kullanıcı adı boş olamaz.");
        // CR, LF and NUL are refused because both values go out as HTTP header values.
        if (user.Any(c => c is '\0' or '\n' or '\r') || password.Any(c => c is '\0' or '\n' or '\r')) throw new ArgumentException("Dalbera bağlantı kimlik bilgilerinde geçersiz HTTP başlık karakteri var.");
        var endpoint = mode == 1 ? "NSLinkProductSlips/GetProductSlipsByFilter" : mode == 2 ? "NSLinkCurrAccSlips/GetCurrAccSlipsByFilter" : mode == 3 ? "NSLinkSafeDepositTransactions/GetSafeDepositTransactionsByFilter" : "NSLinkOrderSlips/GetOrderSlipsByFilter";
        // Indexed by mode: 0 sends Types=110, 1 sends 10, 2 sends 2 and 3 sends 0.
        var type = new[] { 110, 10, 2, 0 }[mode];
        // The leading slash replaces any path in the configured address, and only the dates of
        // start and end are sent.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Address(address), $"/ASBA6WebApi/api/{endpoint}?StartDate={start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&EndDate={end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&Types={type}"));
        request.Headers.Add("reqUserName", user.Trim());
        request.Headers.Add("reqPassword", password);
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new CardRuleException($"Dalbera servisi isteği tamamlamadı (HTTP {(int)response.StatusCode}).", 502);
        try
        {
        var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        // Modes 0 and 1 share the order-slip shape; a null top-level array throws JsonException to
        // reach the same 502 error, and null entries are dropped.
        if (mode < 2)
            return (await JsonSerializer.DeserializeAsync<List<DalbeRaOrderSlip>>(stream, json, ct) ?? throw new JsonException()).Where(d => d is not null).Select(d => new DalberaDocument(mode, d, null, null)).ToList();
        if (mode == 2)
            return (await JsonSerializer.DeserializeAsync<List<DalbeRaCurrAccSlip>>(stream, json, ct) ?? throw new JsonException()).Where(d => d is not null).Select(d => new DalberaDocument(mode, null, d, null)).ToList();
        // Only safe-deposit entries whose IO is 1 are kept.
        return (await JsonSerializer.DeserializeAsync<List<DalbeRaSafeDepositSlip>>(stream, json, ct) ?? throw new JsonException()).Where(d => d is not null && d.IO == 1).Select(d => new DalberaDocument(mode, null, null, d)).ToList();
        }
        catch (JsonException) { throw new CardRuleException("Dalbera servisi geçersiz JSON yanıtı döndürdü.", 502); }
    }
}
