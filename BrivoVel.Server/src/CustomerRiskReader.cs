/*
 * Computes a customer's risk figures for one company from ledger movements, checks, promissory
 * notes, uninvoiced dispatch slips, open orders, guarantees and DBS records. Each query is
 * parameterized by company code and customer id. PlannedPaymentRisk and OrderControl each return
 * one decimal built from SQL sums: the first in local or foreign currency, the second with open
 * orders added. Breakdown fetches all components in a single row, and Read converts that row to
 * decimals and passes ten of them to CustomerMapRules.Risk. Every read goes through SqlRowReader
 * with the caller's connection, optional transaction, timeout and cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class CustomerRiskReader
{
    internal static async Task<decimal> PlannedPaymentRisk(SqlConnection c, SqlTransaction? t, string company, int customer, int timeout, CancellationToken ct, bool foreign = false)
    {
        string fieldDebit = foreign ? "CASE WHEN Borc>0 THEN ISNULL(DovizTutar,0) ELSE 0 END" : "Borc";
        string fieldCredit = foreign ? "CASE WHEN Alacak>0 THEN ISNULL(DovizTutar,0) ELSE 0 END" : "Alacak";
        string instrumentAmount = foreign ? "DovizTutari" : "Tutar";
        string dispatchAmount = foreign ? "DovizGenelToplam" : "GenelToplam";
        var row = (await SqlRowReader.Read(c, t, $@"SELECT (SELECT COALESCE(SUM({fieldDebit}),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) debit,
(SELECT COALESCE(SUM({fieldCredit}),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) credit,
(SELECT COALESCE(SUM({instrumentAmount}),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5)) checks,
(SELECT COALESCE(SUM({instrumentAmount}),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5,6,7)) notes,
(SELECT COALESCE(SUM({dispatchAmount}),0) FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND ISNULL(FaturaId,0)=0 AND Turu IN(16,17,18)) dispatches", timeout, ct,
            ("@company", company), ("@id", customer))).Single();
        return Convert.ToDecimal(row["debit"]) - Convert.ToDecimal(row["credit"])
            + Convert.ToDecimal(row["checks"]) + Convert.ToDecimal(row["notes"])
            + Convert.ToDecimal(row["dispatches"]);
    }
    /// <summary>
    /// Uses the same local-currency components as PlannedPaymentRisk, plus open orders
    /// (GerceklesmeDurumu=0, Turu=2), all added together inside SQL into one risk column.
    /// </summary>
    internal static async Task<decimal> OrderControl(SqlConnection c, SqlTransaction? t, string company, int customer, int timeout, CancellationToken ct)
    {
        const string sql = @"SELECT (SELECT COALESCE(SUM(Borc),0)-COALESCE(SUM(Alacak),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id)
+(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5))
+(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Tur=1 AND Durumu IN(0,1,2,3,4,5,6,7))
+(SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND ISNULL(FaturaId,0)=0 AND Turu IN(16,17,18))
+(SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.Siparisler WHERE SirketKodu=@company AND CariId=@id AND GerceklesmeDurumu=0 AND Turu=2) risk";
        var row = (await SqlRowReader.Read(c, t, sql, timeout, ct, ("@company", company), ("@id", customer))).Single();
        return Convert.ToDecimal(row["risk"]);
    }

    /// <summary>
    /// Only ten of Breakdown's fields are passed to CustomerMapRules.Risk. movementCount,
    /// analysisAccount, checkCiro, noteCiro and turnover are fetched but not used here.
    /// </summary>
    internal static async Task<Dictionary<string, decimal>> Read(SqlConnection connection, SqlTransaction? tx, string company, int customer, int timeout, CancellationToken ct)
    {
        var row = await Breakdown(connection, tx, company, customer, timeout, ct);
        decimal j(string k) => Convert.ToDecimal(row[k]);
        return CustomerMapRules.Risk(j("account"), j("checks"), j("notes"), j("dispatches"), j("orders"), j("received"), j("given"), j("riskLimit"), j("dbsLimit"), j("dbsOpen"));
    }
    /// <summary>
    /// Returns one row of named aggregates. Check and note sums count Tur=1 as positive and all
    /// other types as negative, whereas the two methods above keep only Tur=1. A guarantee counts
    /// when the day falls between Baslangic and Bitis, both ends included. A null today makes SQL
    /// use the server's current date; passing a date fixes the day instead. analysisAccount has no
    /// COALESCE, so it is NULL for a customer without movements, while account is 0. riskLimit is
    /// NULL when no customer row matches.
    /// </summary>
    internal static async Task<Dictionary<string, object?>> Breakdown(
        SqlConnection connection,
        SqlTransaction? tx,
        string company,
        int customer,
        int timeout,
        CancellationToken ct,
        DateTime? today = null) => (await SqlRowReader.Read(connection, tx, @"SELECT
 (SELECT COUNT(*) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) movementCount,
 (SELECT SUM(Borc)-SUM(Alacak) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) analysisAccount,
 (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5) AND Ciro=1) checkCiro,
 (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7) AND Ciro=1) noteCiro,
 (SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.Belgeler WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND Turu IN(7,8,9)) turnover,
 (SELECT COALESCE(SUM(Borc),0)-COALESCE(SUM(Alacak),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) account,
 (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5)) checks,
 (SELECT COALESCE(SUM(CASE WHEN Tur=1 THEN Tutar ELSE -Tutar END),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7)) notes,
 (SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND COALESCE(FaturaId,0)=0 AND Turu IN(16,17,18)) dispatches,
 (SELECT COALESCE(SUM(GenelToplam),0) FROM dbo.Siparisler WHERE SirketKodu=@company AND CariId=@id AND GerceklesmeDurumu=0 AND Turu=2) orders,
 (SELECT COALESCE(SUM(Tutar),0) FROM dbo.Teminatlar WHERE SirketKodu=@company AND VerenCariId=@id AND TeminatSekli=1 AND Durumu=1 AND Baslangic<=COALESCE(@today,CONVERT(date,GETDATE())) AND Bitis>=COALESCE(@today,CONVERT(date,GETDATE()))) received,
 (SELECT COALESCE(SUM(Tutar),0) FROM dbo.Teminatlar WHERE SirketKodu=@company AND VerilenCariId=@id AND TeminatSekli=2 AND Durumu=1 AND Baslangic<=COALESCE(@today,CONVERT(date,GETDATE())) AND Bitis>=COALESCE(@today,CONVERT(date,GETDATE()))) given,
 (SELECT COALESCE(Risklimit,0) FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id) riskLimit,
 (SELECT COALESCE(SUM(LimitTutari),0) FROM dbo.BankaDbsTanimlari WHERE SirketKodu=@company AND CariId=@id AND Aktif=1) dbsLimit,
 (SELECT COALESCE(SUM(DovizTutar),0) FROM dbo.BankaDbsKayitlari WHERE SirketKodu=@company AND CariId=@id AND (Kapandi<>1 OR Kapandi IS NULL)) dbsOpen", timeout, ct,
            ("@company", company), ("@id", customer), ("@today", today))).Single();
}
