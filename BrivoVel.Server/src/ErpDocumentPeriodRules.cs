/*
 * Runs the same locked-period check as ErpDocumentDateLock.Demand, but the transaction is
 * optional. An out-of-range date becomes a 409 CardRuleException instead of an ArgumentException.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ErpDocumentPeriodRules
{
    internal static async Task DemandDate(SqlConnection connection, SqlTransaction? transaction, string company, int module, DateTime date, int timeout, CancellationToken ct)
    {
        if (date < new DateTime(1753, 1, 1) || date.Year >= 9999) throw new CardRuleException("Kayıt tarihi doğrulanamadı.", 409, null);
        // A period that starts or ends on the date still blocks it, because both comparisons are
        // inclusive.
        var locked = await SqlRowReader.Read(connection, transaction,
            "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date",
            timeout, ct, ("@company", company), ("@module", module), ("@date", date));
        if (locked.Count > 0) throw new CardRuleException("İlgili tarih kilitlenmiş; işlem yapılamaz.", 409, null);
    }
}
