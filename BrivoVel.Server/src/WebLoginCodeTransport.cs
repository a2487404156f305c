using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Delivers a login code with the company's own e-mail or Netgsm settings (dbo.TopluMesajParametreleri).
/// </summary>
internal sealed class WebLoginCodeTransport(SqlCompanyCatalog companies, ErpDatabaseSettings settings, IBulkMessageTransport transport) : IWebLoginCodeTransport
{
    public async Task Send(int company, string channel, string recipient, string code, CancellationToken ct)
    {
        // The company's own database is opened, so mail and SMS settings come from that company
        // rather than from the system database.
        var (connectionString, _) = await companies.ResolveAsync(company, ct);
        await using var c = new SqlConnection(connectionString);
        await c.OpenAsync(ct);
        var text = $"Giriş kodunuz: {code}. Kod 5 dakika geçerlidir.";
        BulkTransportResult result;
        if (channel == "email")
            result = await transport.SendEmail(await ErpMailSettings.Read(c, settings.CommandTimeoutSeconds, ct), recipient, "Giriş kodu", text, ct);
        else
        {
            // Only the first parameter row by Id is read; no row at all is a 409.
            var node = (await SqlRowReader.Read(c, null, "SELECT TOP(1) SmsEntegrasyonTuru,SmsMutluCellUserName,SmsMutluCellParola,SmsOrganizatorBaslik FROM dbo.TopluMesajParametreleri ORDER BY Id", settings.CommandTimeoutSeconds, ct)).SingleOrDefault()
                ?? throw new CardRuleException("ERP Netgsm ayarları tanımlanmamış.", 409);
            var sms = new BulkSmsSettings(Convert.ToString(node["SmsMutluCellUserName"]) ?? "", Convert.ToString(node["SmsMutluCellParola"]) ?? "", Convert.ToString(node["SmsOrganizatorBaslik"]) ?? "");
            // Any integration type other than 1, or a blank user, password or header, is rejected
            // with 409 before anything is sent.
            if (Convert.ToInt32(node["SmsEntegrasyonTuru"] ?? -1) != 1 || new[] { sms.User, sms.Password, sms.Header }.Any(string.IsNullOrWhiteSpace))
                throw new CardRuleException("Email Ve Sms Servisi Ayarları ekranından Netgsm bağlantısını ve gönderici başlığını tanımlayın.", 409);
            result = await transport.SendSms(sms, recipient, text, ct);
        }
        // Any status other than "accepted" is thrown, so callers treat it as a failed delivery.
        if (result.Status != "accepted") throw new HttpRequestException(result.Detail);
    }
}
