/*
 * Confirms, inside the caller's transaction, that a station shift income row really points at the
 * expected receipt before any financial record is changed. Each method runs one locked query
 * joining the income row, its shift, the StationShiftOwnership fragments and the receipt table.
 * When the link cannot be confirmed, it throws a 409 CardRuleException. UPDLOCK and HOLDLOCK keep
 * the matched rows locked until that transaction ends.
 */
namespace BrivoVel.Server;

internal static class StationReceiptRelations
{
    internal static async Task Pos(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx, string company, int collection, int receipt, int timeout, CancellationToken ct)
    {
        // Card income is type 2, or type 3 labelled as card payment. Its receipt must be a type 2
        // account receipt for the same account and company, backed by a type 22 bank movement with
        // the same POS and account.
        var rows = await SqlRowReader.Read(c, tx, "SELECT g.Id FROM dbo.IstasyonVardiyaGelirleri g WITH(UPDLOCK,HOLDLOCK) JOIN dbo.IstasyonVardiya v WITH(UPDLOCK,HOLDLOCK) ON v.Id=g.VardiyaId" + StationShiftOwnership.Joins +
            " JOIN dbo.CariHareketFisleri h WITH(UPDLOCK,HOLDLOCK) ON h.ID=g.KartCariFisId AND h.Turu=2 AND h.CariId=g.CariId AND h.SirketKodu=@company WHERE g.Id=@collection AND h.ID=@receipt AND (g.Tur=2 OR g.Tur=3 AND g.TurYazi=N'Kart Ödemesi') AND EXISTS(SELECT 1 FROM dbo.BankaHareketleri b WITH(UPDLOCK,HOLDLOCK) WHERE b.HareketModul=2 AND b.HareketBelgeId=h.ID AND b.SirketKodu=@company AND b.Turu=22 AND b.VisaPosId=g.VisaPosId AND b.CariId=g.CariId) AND " + StationShiftOwnership.Company, timeout, ct, ("@company", company), ("@collection", collection), ("@receipt", receipt));
        if (rows.Count != 1) throw new BrivoVel.Application.CardRuleException("Vardiyanın gerçek POS fişi ilişkisi doğrulanamadı. Mali kayıt değiştirilmedi.", 409);
    }

    internal static async Task<Dictionary<string, object>> Cash(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction tx, string company, int collection, int cash, int receipt, int timeout, CancellationToken ct)
    {
        // The receipt type follows the income type: Tur 1 needs a type 1 cash receipt, and type 3
        // labelled as cash payment needs type 2. The locked row is returned for the caller's use.
        var rows = await SqlRowReader.Read(c, tx, "SELECT g.* FROM dbo.IstasyonVardiyaGelirleri g WITH(UPDLOCK,HOLDLOCK) JOIN dbo.IstasyonVardiya v WITH(UPDLOCK,HOLDLOCK) ON v.Id=g.VardiyaId" + StationShiftOwnership.Joins +
            " JOIN dbo.KasaFisleri h WITH(UPDLOCK,HOLDLOCK) ON h.ID=g.KasaFisId AND h.KasaId=g.KasaId AND h.CariId=g.CariId AND h.SirketKodu=@company AND h.Turu=CASE WHEN g.Tur=1 THEN 1 ELSE 2 END WHERE g.Id=@collection AND g.KasaFisId=@receipt AND g.KasaId=@cash AND (g.Tur=1 OR g.Tur=3 AND g.TurYazi=N'Nakit Ödeme') AND " + StationShiftOwnership.Company, timeout, ct, ("@company", company), ("@collection", collection), ("@receipt", receipt), ("@cash", cash));
        var row = rows.SingleOrDefault();
        return row ?? throw new BrivoVel.Application.CardRuleException("Vardiyanın gerçek kasa fişi ilişkisi doğrulanamadı. Mali kayıt değiştirilmedi.", 409);
    }
}
