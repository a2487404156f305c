/*
 * Sends one campaign message at a time, SMS through the Netgsm REST API and email through the
 * report SMTP transport. Each outcome is reduced to a status of accepted, failed or unknown plus a
 * user-facing detail. An SMS is a Basic-auth JSON POST for a single recipient, and the reply's
 * code field decides the result. A non-success HTTP status or a reply without a string code
 * becomes unknown rather than failed.
 */
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record BulkTransportResult(string Status, string Detail);
internal sealed record BulkSmsSettings(string User, string Password, string Header)
{
    /// <summary>
    /// Without this override, the record's generated ToString would print User and Password
    /// whenever the settings are logged or formatted.
    /// </summary>
    public override string ToString() => "ERP Netgsm settings (credentials hidden)";
}

internal sealed class BulkMessageTransport(IHttpClientFactory clients) : IBulkMessageTransport
{
    public async Task<BulkTransportResult> SendSms(BulkSmsSettings settings, string address, string text, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.netgsm.com.tr/sms/rest/v2/send");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.User}:{settings.Password}")));
        request.Content = JsonContent.Create(new { msgheader = settings.Header, messages = new[] { new { msg = text, no = address } }, iysfilter = "TR", partnercode = "0" });
        using var client = clients.CreateClient();
        // CreateClient returns a new client instance, so this 90-second timeout covers only this
        // send.
        client.Timeout = TimeSpan.FromSeconds(90);
        using var response = await client.SendAsync(request, ct);
        // For example, a 503 reply yields unknown with "503" in the detail.
        if (!response.IsSuccessStatusCode) return new BulkTransportResult("unknown", $"Netgsm HTTP yanıtı: {(int)response.StatusCode}. Gönderim sonucunu kontrol edin.");
        // A reply body that is not valid JSON makes Parse throw out of this method.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("code", out var codeElement) || codeElement.ValueKind != JsonValueKind.String) return new BulkTransportResult("unknown", "Netgsm yanıtı doğrulanamadı.");
        var code = codeElement.GetString() ?? "";
        if (code == "00")
        {
            var jobID = doc.RootElement.TryGetProperty("jobid", out var job) && job.ValueKind == JsonValueKind.String ? job.GetString() : "";
            // The job ID is appended only when it has 1 to 100 ASCII letters, digits or hyphens.
            // For example, "ab-12" adds "· Görev: ab-12"; any other value is dropped.
            return new BulkTransportResult("accepted", "Netgsm kabul etti" + (string.IsNullOrWhiteSpace(jobID) || jobID.Length > 100 || !jobID.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? "" : $" · Görev: {jobID}"));
        }
        // Listed codes get specific messages, and any other code, such as "99", gets the generic
        // rejection.
        var detail = code switch { "20" => "Netgsm: mesaj metni veya boyutu geçersiz.", "30" => "Netgsm: kullanıcı, parola veya API erişim izni geçersiz.", "40" or "41" => "Netgsm: gönderici başlığı geçersiz.", "50" or "51" => "Netgsm: İYS tanımlarını kontrol edin.", "70" => "Netgsm: gönderim parametrelerini kontrol edin.", "80" or "85" => "Netgsm: gönderim sınırı aşıldı.", _ => "Netgsm gönderimi reddetti." };
        return new BulkTransportResult("failed", detail);
    }

    public async Task<BulkTransportResult> SendEmail(ReportSmtpSettings settings, string address, string subject, string text, CancellationToken ct)
    {
        // Exceptions from SendText propagate, so reaching the return means the SMTP send
        // completed.
        await new ReportMailTransport(null, null).SendText(settings, address, subject, text, ct);
        return new BulkTransportResult("accepted", "SMTP sunucusu kabul etti.");
    }
}
