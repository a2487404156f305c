/*
 * Loads one pallet voucher for read-only viewing: header, lines with pallet card code and name,
 * and customer. All three are read in one serializable transaction with HOLDLOCK, each filtered by
 * the context's company.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class PalletVoucherReadStore(SqlConnection connection, BankContext context, int timeout)
{
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        if (id <= 0) throw new CardRuleException("İncelenecek palet fişini seçin.");
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // A missing row and a row of another company both end as access denied, so the two can't
        // be told apart; SingleOrDefault also throws if several rows match.
        var header = (await SqlRowReader.Read(connection, transaction, "SELECT FisId id,No,BelgeNo,Ozelkod,BolumKodu,CariId,Tarih,Turu,Durumu,Tutar,Aciklama,TeslimAlanImage FROM dbo.PaletFisleri WITH(HOLDLOCK) WHERE FisId=@id AND SirketKodu=@company", timeout, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Restricted users may only open vouchers whose BolumKodu is in their department list.
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(Convert.ToString(header["BolumKodu"]))) throw new ErpAccessDeniedException();
        var lines = await SqlRowReader.Read(connection, transaction, @"SELECT h.Id id,h.SirketKodu,h.Turu,h.PaletId,h.Aciklama,h.Miktar,h.BrmFiyati,h.Brut,p.Kodu,p.Adi FROM dbo.PaletHareket h WITH(HOLDLOCK) LEFT JOIN dbo.PaletKartlari p ON p.PaletId=h.PaletId AND p.SirketKodu=@company WHERE h.FisId=@id ORDER BY h.Id", timeout, ct, ("@id", id), ("@company", context.Company));
        // Any line whose company or type differs from the header aborts the read; the transaction
        // is disposed uncommitted.
        if (lines.Any(r => Convert.ToString(r["SirketKodu"]) != context.Company || Convert.ToInt32(r["Turu"]) != Convert.ToInt32(header["Turu"])))
            throw new CardRuleException("Palet fişi kalemlerinin tür/şirket bağlantısı uyuşmuyor. Fiş kısmen açılmadı.", 409);
        // customer stays null when no row matches; that is not an error.
        var customer = (await SqlRowReader.Read(connection, transaction, "SELECT Kodu,Adi FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", timeout, ct, ("@id", header["CariId"]), ("@company", context.Company))).SingleOrDefault();
        await transaction.CommitAsync(ct);
        return new { Title = PalletReports.TypeName(Convert.ToInt32(header["Turu"])) + " ( " + header["No"] + " ) · İnceleme", header = PalletReportStore.Wire(header), lines = lines.Select(PalletReportStore.Wire), customer, readOnly = true };
    }
}
