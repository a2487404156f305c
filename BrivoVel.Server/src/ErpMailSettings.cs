/*
 * Loads SMTP settings from the first dbo.TopluMesajParametreleri row by Id and validates the host,
 * port and sender address. The first overload opens the company connection from the menu and
 * passes it to the second overload. The second overload works on an already opened connection.
 */
namespace BrivoVel.Server;

internal static class ErpMailSettings
{
    internal static async System.Threading.Tasks.Task<ReportSmtpSettings>
        Read(
            FormMenu menu,
            ErpDatabaseSettings settings,
            System.Threading.CancellationToken ct)
    {
        // The connection is disposed when this method returns, after the awaited read completes.
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Read(
            c,
            settings.CommandTimeoutSeconds,
            ct);
    }

    internal static async System.Threading.Tasks.Task<ReportSmtpSettings>
        Read(
            Microsoft.Data.SqlClient.SqlConnection c,
            int timeout,
            System.Threading.CancellationToken ct)
    {
        var rows=await SqlRowReader.Read(c,null,
            @"SELECT TOP(1) MailSunucu,MailPort,MailSsl,MailUseDefaultCredentials,MailKullaniciAdi,MailParola,MailAdresi,MailBccAdresi FROM dbo.TopluMesajParametreleri ORDER BY Id",
            timeout,ct);
        // Because of TOP(1), the only failing count is zero, meaning no parameter row exists.
        if(rows.Count!=1)
            throw new BrivoVel.Application.CardRuleException(
                "ERP e-posta parametreleri tanımlanmamış.",409,null);
        var row=rows[0];
        // Null or missing values turn into "" so the checks below can treat them as blank.
        string text(string key)=>System.Convert.ToString(
            row.GetValueOrDefault(key))?.Trim()??"";
        // A missing port column gives 0, which fails the 1–65535 range check.
        var port=System.Convert.ToInt32(
            row.GetValueOrDefault("MailPort")??0);
        if(string.IsNullOrWhiteSpace(text("MailSunucu"))||port<1||port>65535)
            throw new BrivoVel.Application.CardRuleException(
                "ERP e-posta sunucusu veya portu geçersiz.",409,null);
        var from=ReportMailTransport.Parse(text("MailAdresi"));
        if(from.Length!=1)
            throw new BrivoVel.Application.CardRuleException(
                "ERP gönderen e-posta adresi geçersiz.",409,null);
        // Bcc is parsed only to validate it; the result is discarded and Bcc keeps the raw text.
        if(!string.IsNullOrWhiteSpace(text("MailBccAdresi")))
            ReportMailTransport.Parse(text("MailBccAdresi"));
        return new(){
            Host=text("MailSunucu"),
            Port=port,
            Ssl=row["MailSsl"] is bool
                ssl&&ssl,
            DefaultCredentials=row["MailUseDefaultCredentials"]
                is bool defaults&&defaults,
            User=text("MailKullaniciAdi"),
            Password=text("MailParola"),
            From=from[0],
            Bcc=text("MailBccAdresi")
        };
    }
}
