/*
 * Fetches invoices or collections from the Torvafen integration API and turns them into a list of
 * TorvafenDocument values. List normalizes the base address through Address, then walks the days
 * from start to end. For each day it pages through the endpoint, ten items per request. Each JSON
 * page must report success before its elements go to TorvafenImport.Parse, and parsed documents
 * are de-duplicated by Id. The records carry export, parameter-save and option data alongside the
 * client.
 */
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record NcrExportPrepared(RetailAgentFile[] Files, int Count, string[] Warnings, string Version, Dictionary<string,object?>[] Items);

internal sealed record TorvafenParameterSave(string Version, string Address, string Project, string Prefix, string Depot, string? ApiKey = null, bool ClearKey = false, int CopyLegacyId = 0);

internal sealed record TorvafenOptions(string Department, string Project, string Depot, GeneratedSalesConfirmations? Confirmations = null);

internal sealed class TorvafenClient(HttpClient http)
{
    internal static Uri Address(string address)
    {
        var value = address.Trim();
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo != "") throw new ArgumentException("Torvafen API adresi geçersiz.");
        return uri;
    }

    internal async Task<List<TorvafenDocument>> List(string address, string key, bool collection, DateTime start, DateTime end, CancellationToken ct)
    {
        if (start.Date > end.Date) throw new ArgumentException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        var baseUri = Address(address);
        var result = new List<TorvafenDocument>();
        // Ordinal set of Ids, shared across all days and pages, so a document returned by several
        // requests is added once.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        for (var at = start.Date; at <= end.Date; at = at.AddDays(1))
        {
            var page = 1;
            // Starts unbounded, so paging relies on hasNextPage until the server reports a
            // positive totalPages.
            var totalPages = int.MaxValue;
            bool hasNext;
            do
            {
                // Midnight of the day is taken at UTC+3 and converted to UTC, so it becomes 21:00
                // UTC of the previous day, written in round-trip "o" format.
                var modifiedSince = new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Unspecified), TimeSpan.FromHours(3)).UtcDateTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                // The path starts with "/", so it replaces any path given in the base address.
                var uri = new Uri(baseUri, $"/api/v1/integration/{(collection ? "collections" : "invoices")}?page={page}&pageSize=10&modifiedSince={Uri.EscapeDataString(modifiedSince)}");
                using var req = new HttpRequestMessage(HttpMethod.Get, uri);
                req.Headers.Accept.Add(new("text/plain"));
                req.Headers.Add("X-Integration-Key", key);
                // Headers-only completion lets the body be streamed straight into the JSON parser.
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode) throw new CardRuleException($"Torvafen servisi isteği tamamlamadı (HTTP {(int)resp.StatusCode}).", 502);
                var stream = await resp.Content.ReadAsStreamAsync(ct);
                JsonDocument document;
                try { document = await JsonDocument.ParseAsync(stream, cancellationToken: ct); }
                catch (JsonException) { throw new CardRuleException("Torvafen servisi geçersiz yanıt döndürdü.", 502); }
                using (document)
                {
                    var root = document.RootElement;
                    // A missing or non-true "success", or a "data" that isn't an array, is
                    // reported as a 502.
                    if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) throw new CardRuleException("Torvafen servisi başarısız yanıt döndürdü.", 502);
                    // Null elements are skipped, null results from Parse are dropped, and only the
                    // first document with a given Id is kept.
                    foreach (var element in data.EnumerateArray()) { if (element.ValueKind == JsonValueKind.Null) continue; var document2 = TorvafenImport.Parse(element, collection, start, end); if (document2 is not null && identities.Add(document2.Id)) result.Add(document2); }
                    // Without meta.pagination, paging for this day stops after the current page.
                    hasNext = false;
                    if (root.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty("pagination", out var pagination))
                    {
                        hasNext = pagination.TryGetProperty("hasNextPage", out var next) && next.ValueKind == JsonValueKind.True;
                        if (pagination.TryGetProperty("totalPages", out var total) && total.TryGetInt32(out var t) && t > 0) totalPages = t;
                    }
                }
                page++;
            } while (hasNext && page <= totalPages);
            // Collections are requested only for the start day; the date range is still passed to
            // Parse.
            if (collection) break;
        }
        return result;
    }
}
