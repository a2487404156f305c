/*
 * Reads call records for one switchboard over a date range from the sanal.link CDR API, page by
 * page, and turns each usable JSON row into a ContactSwitchboardCall. Read keeps requesting pages
 * until one comes back empty, then returns everything gathered. Any HTTP failure, malformed
 * response or bad date/duration throws a CardRuleException before anything is returned, so a
 * caller never receives a partial list. ContactSwitchboardRequest carries the date range and
 * options a caller supplies for such a read.
 */
namespace BrivoVel.Server;

using System.Globalization;
using System.Text.Json;
using BrivoVel.Application;

internal sealed record ContactSwitchboardRequest(DateOnly From, DateOnly To, bool AddContacts, string Scope);
internal sealed record ContactSwitchboardCall(int SourceId, string Caller, string Target, string RealSource, string UniqueId, DateTime Date, int Duration, string Status);

internal static class ContactSwitchboardClient
{
    /// <summary>
    /// Pages are numbered from 0; rows from all pages go into one list in the order received.
    /// </summary>
    internal static async Task<List<ContactSwitchboardCall>> Read(HttpClient client, string key, string switchboard, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Both the API key and switchboard id are required; a blank value fails with 409 before
        // any HTTP request is made.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(switchboard)) throw new CardRuleException("ERP toplu mesaj parametrelerinde sanal santral bağlantısı tanımlı değil.", 409);
        var rows = new List<ContactSwitchboardCall>();
        // Caps the read at 100 requests (pages 0 to 99) so a source that never returns an empty
        // page cannot loop forever.
        for (var page = 0; page < 100; page++)
        {
            // Each key and value is URI-escaped, and dates use the invariant yyyy-MM-dd form, so
            // the query does not depend on server culture. The start time is fixed at midnight and
            // no end time is sent.
            var query = string.Join('&', new Dictionary<string, string>
            {
                ["api_key"] = key, ["santral_id"] = switchboard, ["baslangic_tarih"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["baslangic_saat"] = "00:00:00", ["bitis_tarih"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ["sayfa"] = page.ToString(CultureInfo.InvariantCulture)
            }.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value)}"));
            using var response = await client.GetAsync("https://api.sanal.link/api/cdr?" + query, ct);
            if (!response.IsSuccessStatusCode) throw new CardRuleException("Sanal santral yanıt vermedi. Hiçbir yerel kayıt değiştirilmedi.", 502);
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            if (!document.RootElement.TryGetProperty("sonuclar", out var result) || result.ValueKind != JsonValueKind.Array) throw new CardRuleException("Sanal santral yanıtı okunamadı. Hiçbir yerel kayıt değiştirilmedi.", 502);
            // An empty "sonuclar" array marks the end of data and is the only normal exit.
            if (result.GetArrayLength() == 0) return rows;
            foreach (var row in result.EnumerateArray())
            {
                static string text(string name, in JsonElement row) => row.TryGetProperty(name, out var value) ? value.ToString() : "";
                // Rows whose unique_id is missing, not an integer, or zero or negative are skipped
                // silently rather than failing the read.
                if (!int.TryParse(text("unique_id", row), out var sourceId) || sourceId <= 0) continue;
                // A row with an unparseable time, a year before 1753, or a non-integer duration
                // aborts the whole read with 502.
                if (!DateTime.TryParse(text("zaman", row), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date.Year < 1753 || !int.TryParse(text("sure", row), out var duration)) throw new CardRuleException("Sanal santral tarih/süre bilgisi geçersiz. Hiçbir yerel kayıt değiştirilmedi.", 502);
                rows.Add(new ContactSwitchboardCall(sourceId, text("kaynak", in row), text("hedef", in row), text("realsrc", in row), text("uniqueid", in row), date, duration, text("durum", in row)));
            }
        }
        // Reached only when all 100 pages returned rows; the message asks for a shorter date
        // range.
        throw new CardRuleException("Sanal santral 100 sayfa sınırında bitiş bildirmedi. Yerel kayıtlar değiştirilmedi; daha kısa tarih aralığı seçin.", 409);
    }
}
