/*
 * Runs the pallet report queries on a company connection, and every query is filtered by the
 * BankContext company number. Status loads pallet cards and all their movements, then computes
 * stock totals in memory through PalletReports.Totals. Movements and CustomerStock are each a
 * single SQL query with small per-row additions. Rows come back as column-name dictionaries, which
 * Wire prepares for JSON.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class PalletReportStore
{
    private readonly Microsoft.Data.SqlClient.SqlConnection _connection;
    private readonly BankContext _context;
    private readonly int _timeout;
    public PalletReportStore(Microsoft.Data.SqlClient.SqlConnection connection, BankContext context, int timeout) { _connection = connection; _context = context; _timeout = timeout; }
    private Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object)[] p) => SqlRowReader.Read(_connection, null, sql, _timeout, ct, p);
    /// <summary>
    /// For example, 1234.50m becomes "1234.50", so the scale stays exact in the response instead of
    /// being rounded as a JSON number.
    /// </summary>
    internal static object? Wire(Dictionary<string, object?> row) => row.ToDictionary(p => p.Key, p => p.Value is decimal n ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : p.Value);
    internal async Task<List<Dictionary<string, object?>>> Status(CancellationToken ct)
    {
        // Cards and movements come from two queries and are joined here by pallet id. A movement
        // with a null PaletId falls into group 0.
        var cards = await Read("SELECT PaletId id,Kodu,Adi,AlisFiyati FROM dbo.PaletKartlari WHERE SirketKodu=@company ORDER BY Kodu,PaletId", ct, ("@company", _context.Company));
        var rows = await Read("SELECT PaletId,Turu,GirisCikisKodu,Miktar FROM dbo.PaletHareket WHERE SirketKodu=@company", ct, ("@company", _context.Company));
        var movementsByPallet = rows.ToLookup(r => Convert.ToInt32(r["PaletId"] ?? 0));
        foreach (var card in cards)
        {
            // A card with no movements gets an empty sequence, which Totals receives as is.
            var movements = movementsByPallet[Convert.ToInt32(card["id"])]
                .Select(r => (Convert.ToInt32(r["Turu"] ?? 0), Convert.ToInt32(r["GirisCikisKodu"] ?? 0), Convert.ToDecimal(r["Miktar"] ?? 0)));
            // The purchase price is used only for the cost totals and is removed from the output
            // afterwards.
            var (stock, monthStock, stockCost, monthCost) = PalletReports.Totals(movements, Convert.ToDecimal(card["AlisFiyati"] ?? 0));
            _ = card.Remove("AlisFiyati");
            // A zero overall stock shows as null in both Stok and StokTL, while the monthly values
            // are kept even when they are zero.
            card["Stok"] = stock == 0 ? null : stock; card["StokTL"] = stock == 0 ? null : stockCost;
            card["MStok"] = monthStock; card["MStokTL"] = monthCost;
        }
        return cards;
    }
    internal async Task<List<Dictionary<string, object?>>> Movements(int palletId, CancellationToken ct)
    {
        // A palletId of 0 is allowed and selects every pallet through the @pallet=0 branch of the
        // query.
        if (palletId < 0) throw new CardRuleException("Palet seçimi geçersiz.", 400);
        // The direction code splits quantities into Giris (1) and Cikis (-1). The LEFT JOINs keep
        // movements whose card or customer row is missing and give them empty codes and names.
        var rows = await Read(@"SELECT h.Id id,h.Aciklama,h.BrmFiyati,h.Brut,h.CariId,h.FisId,h.GirisCikisKodu,h.Miktar,h.No,h.PaletId,h.Tarih,h.Turu,
CASE WHEN h.GirisCikisKodu=1 THEN h.Miktar ELSE 0 END Giris,CASE WHEN h.GirisCikisKodu=-1 THEN h.Miktar ELSE 0 END Cikis,
ISNULL(p.Kodu,'') PKodu,ISNULL(p.Adi,'') PAdi,ISNULL(c.Kodu,'') CKodu,ISNULL(c.Adi,'') CAdi
FROM dbo.PaletHareket h LEFT JOIN dbo.PaletKartlari p ON p.PaletId=h.PaletId AND p.SirketKodu=@company
LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company
WHERE h.SirketKodu=@company AND (@pallet=0 OR h.PaletId=@pallet) ORDER BY h.Tarih,h.Id", ct, ("@company", _context.Company), ("@pallet", palletId));
        foreach (var row in rows) row["TuruSozel"] = PalletReports.TypeName(Convert.ToInt32(row["Turu"] ?? 0));
        return rows;
    }
    internal Task<List<Dictionary<string, object?>>> CustomerStock(PalletReportFilter filter, CancellationToken ct)
    {
        // Validate must run first, because an enabled filter dereferences From and To without a
        // null check.
        PalletReports.Validate(filter);
        // Multiplying by GirisCikisKodu*-1 flips the sign, so an outgoing movement of 10 shows as
        // +10 and an incoming one as -10. Only vouchers with Durumu=0 are included, and the inner
        // joins drop movements that lack a voucher, a customer or a card.
        const string sql = @"SELECT h.Id id,c.Kodu CariKodu,c.Adi CariAdi,c.Il,c.Ilce,c.Ozelkod1 CariOzelkod1,c.Ozelkod2 CariOzelkod2,
c.Ozelkod3 CariOzelkod3,c.Ozelkod4 CariOzelkod4,c.Ozelkod5 CariOzelkod5,
(SELECT TOP(1) g.Adi FROM dbo.CariGruplari g WHERE g.GrupKodu=c.GrupKodu AND g.SirketKodu=@company) CariGrup,
(SELECT TOP(1) g.Adi FROM dbo.CariAltGruplari g WHERE g.AltGrupKodu=c.AltGrupKodu AND g.SirketKodu=@company) CariAltGrup,
f.Aciklama,CONVERT(date,f.Tarih) Tarih,MONTH(f.Tarih) AyNo,DATEPART(quarter,f.Tarih) CeyrekNo,
f.No FisNo,f.BelgeNo,p.Adi PaletAdi,p.Kodu PaletKodu,
CASE h.Turu WHEN 1 THEN N'Palet Alım Fişi' WHEN 3 THEN N'Palet Satıştan İade Fişi' WHEN 6 THEN N'Palet Alım İade Fişi' WHEN 8 THEN N'Palet Satış Fişi' ELSE '' END Turu,
h.Miktar*h.GirisCikisKodu*-1 AnaMiktar,h.Brut*h.GirisCikisKodu*-1 Brut
FROM dbo.PaletHareket h JOIN dbo.PaletFisleri f ON f.FisId=h.FisId AND f.SirketKodu=@company
JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company JOIN dbo.PaletKartlari p ON p.PaletId=h.PaletId AND p.SirketKodu=@company
WHERE h.SirketKodu=@company AND f.Durumu=0 AND (@filter=0 OR (h.Tarih>=@from AND h.Tarih<@until
AND (@search='' OR f.No LIKE @like OR p.Adi LIKE @like OR p.Kodu LIKE @like OR c.Kodu LIKE @like OR c.Adi LIKE @like OR c.Il LIKE @like OR c.Ilce LIKE @like OR c.Ozelkod1 LIKE @like)))
ORDER BY h.Id";
        // The end date becomes the start of the following day and is compared with "<", so the
        // whole To day is included. A disabled filter uses the SQL datetime range limits and an
        // empty search. @like is always built, but it only matters when @filter is 1.
        return Read(sql, ct, ("@company", _context.Company), ("@filter", filter.Enabled),
            ("@from", filter.Enabled ? filter.From!.Value.Date : new DateTime(1753,1,1)),
            ("@until", filter.Enabled ? filter.To!.Value.Date.AddDays(1) : new DateTime(9999,12,31)),
            ("@search", filter.Enabled ? filter.Search : ""), ("@like", "%" + filter.Search + "%"));
    }
}
