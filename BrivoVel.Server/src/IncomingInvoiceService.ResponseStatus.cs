/*
 * Reports one incoming invoice's response status by combining the locally queued response record
 * with a status read from the current integrator. After authorization it opens a company
 * connection, loads the invoice row and reads any queued response. For the "postbox" provider it
 * reads the newest matching delivery row from a separate database; otherwise it sends a "status"
 * operation through Transport.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class IncomingInvoiceService
{
    internal async Task<object> ResponseStatus(int id, CancellationToken ct)
    {
        await Authorize(ct);
        using var c = companyContext.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await Row(c, null, id, ct);
        using var x = new SqlCommand("SELECT OBJECT_ID('dbo.WebIncomingInvoiceResponse','U')", c);
        Dictionary<string, object>? q = null;
        // The OBJECT_ID check lets this run on databases without the response table; q then stays
        // null.
        if (await x.ExecuteScalarAsync(ct) is not (null or DBNull))
            q = (await SqlRowReader.Read(c, null, "SELECT ID,State,ResponseCode,Explanation,Provider,InvoiceUuid,EnvelopeUuid,DeliveryHash,CreatedAt,UpdatedAt FROM dbo.WebIncomingInvoiceResponse WHERE SirketKodu=@company AND GelenFaturaId=@id", settings.CommandTimeoutSeconds, ct, ("@company", companyContext.SirketNo), ("@id", id))).SingleOrDefault();
        var o = await Provider(ct);
        // A queued response whose invoice UUID or provider differs from the current ones is
        // rejected with 409 rather than reported against a changed context.
        if (q is not null && (Convert.ToString(q["InvoiceUuid"]) != Convert.ToString(row["UUID"]) || Convert.ToString(q["Provider"]) != o.Provider))
            throw new CardRuleException("Fatura veya entegratör bağlamı yanıt kuyruğundan sonra değişmiş; işlem geçmişini kontrol edin.", 409, null);
        // For a non-postbox provider, "gib" is queried by envelope UUID (queued value first, then
        // the invoice row's), and the others by invoice UUID.
        object? remote = null;
        if (o.Provider == "postbox")
        {
            // Without a queued envelope UUID there is no postbox lookup, and remote stays null.
            if (Convert.ToString(q?.GetValueOrDefault("EnvelopeUuid")) is { } envelope && !string.IsNullOrWhiteSpace(envelope))
            {
                using var pc = new SqlConnection(await PostboxConnection(ct, null));
                await pc.OpenAsync(ct);
                // The match uses the envelope UUID plus ".zip" as the file name and the stored
                // delivery hash, and ORDER BY ID DESC picks the newest row.
                remote = await SqlRowReader.Read(pc, null, "SELECT TOP(1) RESPONSE_CODE,RESPONSE_DESCRIPTION,RESPCODE,STATUS FROM dbo.POSTBOX WHERE OPTYPE=1 AND FILENAME=@file AND HASH=@hash ORDER BY ID DESC", settings.CommandTimeoutSeconds, ct, ("@file", envelope + ".zip"), ("@hash", q!["DeliveryHash"]));
            }
        }
        else remote = await Transport.Execute(o with { Operation = "status", Uuid = o.Provider == "gib" ? Convert.ToString(q?.GetValueOrDefault("EnvelopeUuid") ?? row.GetValueOrDefault("EnvelopeUUID")) ?? "" : Convert.ToString(row["UUID"]), Number = Convert.ToString(row["FaturaNo"]) }, ct);
        // Only selected fields of the queued record are returned, with null when none exists.
        return new { response = q == null ? null : new { id = q["ID"], state = q["State"], responseCode = q["ResponseCode"], createdAt = q["CreatedAt"], updatedAt = q["UpdatedAt"] }, remote, responseType = row.GetValueOrDefault("YanitTuru"), exchangeStatus = "Durum sorgusu yeniden gönderim yapmaz. Belirsiz sonuçta ERP/entegratör mutabakatı yapılmadan tekrar gönderilmez." };
    }
}
