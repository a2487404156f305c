/*
 * Calls a remote CRM payment API over HTTP to list payments and to create or update one. Every
 * request logs in first with the stored credentials and sends the returned token in an Auth
 * header. On a 401 it repeats the login and the request once. Responses deserialize into
 * CrmPaymentRemote, whose numeric fields may arrive as JSON strings.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>
/// Endpoint and login pair for one payment API, set once in the constructor and read by
/// CrmPaymentClient for every request.
/// </summary>
internal sealed class CrmPaymentCredentials
{
    public CrmPaymentCredentials(Uri endpoint, string user, string password)
    {
        Endpoint = endpoint;
        User = user;
        Password = password;
    }

    internal Uri Endpoint { get; }
    internal string User { get; }
    internal string Password { get; }
}

/// <summary>
/// AllowReadingFromString lets Id, Tutar and CariId parse from quoted numbers such as "12.50".
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed class CrmPaymentRemote
{
    public int Id { get; set; }
    public string? Anahtar { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public string? EkNot { get; set; }
    public bool? Yapildi { get; set; }
    public bool? Basarili { get; set; }
    public DateTime? BasariliZamani { get; set; }
    public string? Link { get; set; }
    public string? SirketNo { get; set; }
    public int? CariId { get; set; }
    public string? CariAdi { get; set; }
    public string? OdemeTipi { get; set; }
    public string? AuthNo { get; set; }
    public string? KartNo { get; set; }
    public string? KartSahibi { get; set; }
    public DateTime? LinkeTiklanmazamani { get; set; }
    public DateTime? LinkeTiklamaZamani { get; set; }
}

internal sealed class CrmPaymentClient
{
    /// <summary>
    /// Case-insensitive matching lets camelCase response names fill these PascalCase properties;
    /// the same options serialize request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private IHttpClientFactory _clients;

    public CrmPaymentClient(IHttpClientFactory clients)
    {
        _clients = clients;
    }

    private async Task<T> Request<T>(
        CrmPaymentCredentials credentials,
        string path,
        object? body,
        CancellationToken ct)
    {
        // The base address and the 30-second timeout are set on each created client and apply to
        // the login and the request separately.
        using var client = _clients.CreateClient("crm-payments");
        client.BaseAddress = credentials.Endpoint;
        client.Timeout = TimeSpan.FromSeconds(30);
        // At most two attempts, each with a fresh login, so a token rejected with 401 is replaced
        // once.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            using var login = await client.PostAsJsonAsync(
                "/api/erp/login",
                new { username = credentials.User, password = credentials.Password },
                Json,
                ct);
            if (!login.IsSuccessStatusCode)
                throw new HttpRequestException("CRM API girişi başarısız.");
            // The login body is the token itself, possibly as a JSON string. Trimming whitespace
            // and then quotes turns "abc" with a trailing newline into abc.
            string token = (await login.Content.ReadAsStringAsync(ct)).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(token))
                throw new HttpRequestException("CRM API girişi başarısız.");
            // A null body means GET; any body means a JSON POST.
            using var request = new HttpRequestMessage(
                body == null ? HttpMethod.Get : HttpMethod.Post,
                path);
            request.Headers.Add("Auth", token);
            if (body != null) request.Content = JsonContent.Create(body, options: Json);
            using var response = await client.SendAsync(request, ct);
            // Only the first attempt retries on 401; a second 401 falls into the general failure
            // below.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) continue;
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    "CRM ödeme servisi isteği tamamlanamadı. Yeniden denemeden önce senkronizasyon yapın.");
            // A literal null JSON response counts as missing and throws.
            return await response.Content.ReadFromJsonAsync<T>(Json, ct)
                ?? throw new InvalidDataException("CRM ödeme servisi yanıtı eksik.");
        }
        throw new HttpRequestException("CRM ödeme servisi kimlik doğrulaması başarısız.");
    }

    internal Task<List<CrmPaymentRemote>> List(CrmPaymentCredentials credentials, CancellationToken ct)
    {
        return Request<List<CrmPaymentRemote>>(credentials, "/api/odeme/Get", null, ct);
    }

    internal Task<CrmPaymentRemote> Create(
        CrmPaymentCredentials credentials,
        int? customer,
        decimal amount,
        string description,
        string note,
        string? key,
        CancellationToken ct)
    {
        // A null Id asks the remote side to create rather than update. The key is sent as Anahtar
        // and may be null.
        return Request<CrmPaymentRemote>(
            credentials,
            "/api/odeme/PostCreateOrUpdate",
            new { Id = (int?)null, Anahtar = key, CariId = customer, Tutar = amount, Aciklama = description, EkNot = note },
            ct);
    }
}
