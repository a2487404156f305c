/*
 * Reads material vouchers for one company from SQL Server, limited to what the caller's access
 * allows. List validates the query, builds a scoped WHERE clause through Scope, stages matching
 * headers into temp tables, and returns one page of rows with a total count and amount. Open reads
 * one header and its detail lines inside a serializable transaction. Both methods call Scope
 * first, because it binds @company and the access parameters that later clauses reuse. When prices
 * are hidden, financial fields are dropped from the column list, the projection and the detail
 * query.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record MaterialVoucherUnitRequest(MaterialVoucherLine Line, int DocumentId, int UnitSequence);

/// <summary>
/// A Type of 0 means no voucher-type filter in List.
/// </summary>
internal sealed record MaterialVoucherQuery(int Page = 1, int PageSize = 50, string Sort = "Id", bool Descending = false, string? Search = null, string? Filters = null, int Type = 0);

internal sealed class MaterialVoucherReadStore
{
    /// <summary>
    /// Maps each mode's Type to its Title as an N'' literal, doubling single quotes so titles stay
    /// valid SQL, and is built once when the class loads.
    /// </summary>
    private static readonly string TypeLabel = "CASE h.Turu " + string.Join(' ',
        MaterialVoucherRules.Modes.Select(m => $"WHEN {m.Type} THEN N'{m.Title.Replace("'", "''")}'")) + " END";
    private readonly SqlConnection connection;
    private readonly string company;
    private readonly CustomerAccess access;
    private readonly int timeout;
    private readonly bool hidePrices;

    public MaterialVoucherReadStore(SqlConnection connection, string company, CustomerAccess access, int timeout, bool hidePrices)
    {
        this.connection = connection;
        this.company = company;
        this.access = access;
        this.timeout = timeout;
        this.hidePrices = hidePrices;
    }

    internal static bool Financial(string field) => field is "Tutar" or "BrmFiyati" or "Brut" or "Net" or "GenelTutar" or "DovizBirimFiyat" or "DovizGenelTutar";

    /// <summary>
    /// Drops financial fields when hidden, then inserts a text name column directly after AmbarId
    /// and HedefAmbarId with the same order. For example, [No, AmbarId] becomes [No, AmbarId,
    /// AmbarAdi].
    /// </summary>
    internal static MaterialVoucherColumn[] Columns(bool hidden) => MaterialVoucherCatalog.list.Where(c => !hidden || !Financial(c.field))
        .SelectMany(c => c.field switch {
            "AmbarId" => new[] { c, new MaterialVoucherColumn("AmbarAdi", "Çıkış Ambar Adı", 180, true, c.order, "text") },
            "HedefAmbarId" => new[] { c, new MaterialVoucherColumn("HedefAmbarAdi", "Giriş Ambar Adı", 180, true, c.order, "text") },
            _ => new[] { c }
        }).ToArray();

    internal static void Validate(MaterialVoucherQuery query, bool hidden)
    {
        // ToDictionary throws if two columns share a field name.
        var columns = Columns(hidden).ToDictionary(c => c.field, c => c.format == "number" ? "number" : "text");
        // Sort must be a known column, which is what lets List splice it into the ORDER BY inside
        // brackets.
        if (query.Page is < 1 or > 100000 || query.PageSize is < 1 or > 100 || query.Search?.Length > 100 || !columns.ContainsKey(query.Sort))
            throw new ArgumentException("Malzeme fişi sorgusu geçersiz.");
        // The result is discarded, so the call is made only for whatever checking Mode does on the
        // type.
        if (query.Type != 0) MaterialVoucherRules.Mode(query.Type);
        // Parsed here only so that malformed filters fail before any command is built.
        GridFilters.Parse(query.Filters, columns);
    }

    internal string Scope(SqlCommand command)
    {
        command.Parameters.AddWithValue("@company", company);
        var where = "h.SirketKodu=@company AND h.Turu IN(20,21,22,25,26,27,90)";
        if (access.Unrestricted) return where;
        // Each department gets its own parameter, @voucherDept0, @voucherDept1 and so on. An empty
        // list yields 1=0, so a restricted caller with no departments sees nothing.
        var departments = access.Departments.Select((d, i) => { var p = "@voucherDept" + i; command.Parameters.AddWithValue(p, d); return p; }).ToArray();
        where += departments.Length == 0 ? " AND 1=0" : " AND h.BolumKodu IN(" + string.Join(',', departments) + ")";
        // The material predicate is bound to alias m. The first NOT EXISTS rejects a voucher if
        // any of its lines belongs to another company, has no matching material, or fails the
        // predicate. Types 21 and 22 count each other's lines. The second NOT EXISTS rejects the
        // voucher if its production's material fails the same test.
        var material = MaterialService.Scope(command, access, "m");
        return where + " AND NOT EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.BelgeId=h.Id AND (d.Turu=h.Turu OR (h.Turu IN(21,22) AND d.Turu IN(21,22))) AND (d.SirketKodu IS NULL OR d.SirketKodu<>@company OR m.MalzemeId IS NULL OR NOT(" + material + ")))"
                         + " AND NOT EXISTS(SELECT 1 FROM dbo.Uretimler u JOIN dbo.Malzemeler m ON m.MalzemeId=u.MalzemeId WHERE u.UretimId=h.UretimId AND (m.SirketKodu<>@company OR NOT(" + material + ")))";
    }

    /// <summary>
    /// AmbarId and HedefAmbarId are returned as warehouse codes, not ids. MalzemeKodu and
    /// MalzemeAdi come from the line with the lowest ID.
    /// </summary>
    internal static string Projection() => @"h.Id,h.Tarih,h.No,h.BelgeNo,h.Ozelkod,h.Tutar,h.Aciklama,h.GizliAciklama,h.Turu,h.Durumu DurumKodu,h.GizliBelge,h.EklemeZamani,h.DuzeltmeZamani,h.EkleyenKullaniciAdiSoyadi,h.DuzeltenKullaniciAdiSoyadi,h.YazdirmaZamani,h.YazdirlimaSayisi,h.AntrepoTransferi," + TypeLabel + @" TurAdi,(SELECT TOP(1) m.Kodu FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE d.BelgeId=h.Id AND d.Turu=h.Turu ORDER BY d.ID) MalzemeKodu,
(SELECT TOP(1) m.Adi FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE d.BelgeId=h.Id AND d.Turu=h.Turu ORDER BY d.ID) MalzemeAdi,
(SELECT TOP(1) m.Kodu FROM dbo.Uretimler u JOIN dbo.Malzemeler m ON m.MalzemeId=u.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE u.UretimId=h.UretimId) UretimMalzemeKodu,
(SELECT TOP(1) m.Adi FROM dbo.Uretimler u JOIN dbo.Malzemeler m ON m.MalzemeId=u.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE u.UretimId=h.UretimId) UretimMalzemeAdi,CASE h.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END DurumuYazi,
CAST(CASE WHEN h.YazdirlimaSayisi>0 THEN 1 ELSE 0 END AS bit) Yazdirildi,
(SELECT TOP(1) a.AmbarKodu FROM dbo.MalzemeAmbarlari a WHERE a.ID=h.AmbarId AND a.SirketKodu=h.SirketKodu) AmbarId,
(SELECT TOP(1) a.Adi FROM dbo.MalzemeAmbarlari a WHERE a.ID=h.AmbarId AND a.SirketKodu=h.SirketKodu) AmbarAdi,
(SELECT TOP(1) a.AmbarKodu FROM dbo.MalzemeAmbarlari a WHERE a.ID=h.HedefAmbarId AND a.SirketKodu=h.SirketKodu) HedefAmbarId,
(SELECT TOP(1) a.Adi FROM dbo.MalzemeAmbarlari a WHERE a.ID=h.HedefAmbarId AND a.SirketKodu=h.SirketKodu) HedefAmbarAdi,
(SELECT TOP(1) p.Adi FROM dbo.Personel p WHERE p.PersonelId=h.PersonelId) PersonelAdi,
(SELECT TOP(1) m.Adi FROM dbo.Makineler m WHERE m.Id=h.MakineId) MakineAdi,
(SELECT TOP(1) a.No FROM dbo.AntrepoTransferTakipKodlari a WHERE a.Id=h.AntrepoTransferTakipId) AntrepoTransferNo,
bol.Adi Bolum";

    internal async Task<object> List(MaterialVoucherQuery query, CancellationToken ct)
    {
        Validate(query, hidePrices);
        using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        var where = Scope(command);
        if (query.Type != 0) { where += " AND h.Turu=@type"; command.Parameters.AddWithValue("@type", query.Type); }
        // Recomputed rather than shared with Validate, and it must match the #base column names
        // because filter and search refer to them.
        var columns = Columns(hidePrices).ToDictionary(c => c.field, c => c.format == "number" ? "number" : "text");
        var filter = GridSqlFilters.Build(query.Filters, command, columns);
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            command.Parameters.AddWithValue("@search", query.Search.Trim());
            // Searches every column by converting it to text, so a value matches if it appears
            // anywhere as a substring in any column.
            filter += " AND (" + string.Join(" OR ", columns.Keys.Select(f => "CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),[" + f + "]),N''))>0")) + ")";
        }
        // Only h.Tutar is financial in the projection, so removing it is enough to hide prices in
        // the list.
        var projection = Projection().Replace("h.Tutar,", hidePrices ? "" : "h.Tutar,");
        // Page 3 with size 50 gives @skip=100, returning rows 101 to 150.
        command.Parameters.AddWithValue("@skip", (query.Page - 1) * query.PageSize);
        command.Parameters.AddWithValue("@take", query.PageSize);
        // Returns two result sets: count and sum over all filtered rows, then the page. Non-Id
        // sorts add Id as a tiebreaker so paging stays stable.
        command.CommandText = $"SELECT {projection} INTO #base FROM dbo.MalzemeFisleri h JOIN dbo.Bolumler bol ON bol.BolumKodu=h.BolumKodu AND bol.SirketKodu=h.SirketKodu WHERE {where}; SELECT * INTO #filtered FROM #base WHERE {filter}; SELECT COUNT(*),{(hidePrices ? "CAST(0 AS decimal(28,8))" : "COALESCE(SUM(Tutar),0)")} FROM #filtered; SELECT * FROM #filtered ORDER BY [{query.Sort}] {(query.Descending ? "DESC" : "ASC")}{(query.Sort == "Id" ? "" : ",Id")} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
        await using var reader = await command.ExecuteReaderAsync(ct);
        // The aggregate set always has exactly one row, so the result of ReadAsync is not checked.
        await reader.ReadAsync(ct);
        var total = reader.GetInt32(0);
        decimal? amount = hidePrices ? null : Convert.ToDecimal(reader.GetValue(1));
        await reader.NextResultAsync(ct);
        var items = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = Row(reader);
            // Adds a lowercase id key alongside Id.
            row["id"] = row["Id"];
            items.Add(row);
        }
        return new { items, total, amount, amountVisible = !hidePrices, hiddenFinancialFields = false };
    }

    internal async Task<object> Open(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Bir malzeme fişi seçin.");
        // Serializable keeps the header and its lines consistent between the two queries.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var command = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = timeout };
        var scope = Scope(command);
        command.Parameters.AddWithValue("@id", id);
        command.CommandText = "SELECT h.Id,h.Turu,h.Tarih,h.No,h.BelgeNo,h.Ozelkod,h.Aciklama,h.GizliAciklama,h.BolumKodu,h.AmbarId,h.HedefAmbarId,h.Durumu,h.GizliBelge,h.CariId,h.PersonelId,h.MakineId,h.AntrepoTransferi,h.AntrepoTransferTakipId" + (hidePrices ? "" : ",h.Tutar") + ",h.MiktarBrutKg,h.MiktarNetKg,h.MiktarHacimDs FROM dbo.MalzemeFisleri h WHERE h.Id=@id AND " + scope;
        Dictionary<string, object?> header;
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            // A missing voucher and an out-of-scope voucher raise the same exception.
            if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
            header = Row(reader);
        }
        var type = Convert.ToInt32(header["Turu"]);
        // The command is reused, so @company, @id and the scope parameters stay bound for the line
        // query.
        command.Parameters.AddWithValue("@type", type);
        // The LEFT JOIN keeps lines whose material is missing, leaving MalzemeKodu and MalzemeAdi
        // null.
        command.CommandText = "SELECT d.ID,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,d.Miktar,d.Brm,d.AnaMiktari,d.Aciklama,d.AmbarKodu,d.GirisCikisKodu,d.Turu,d.BrmSira,d.BrmCarpani,d.ProjeId,d.IthalatFisiId,d.LotId,d.LotHareketId,d.LotYeniOlustu,d.DepoAdresUrunYeriId,d.DepoAdresUrunYeriIdKarsi,d.TeknikServisMalzemeId,d.SktTarihi,d.TedarikciLotNo,d.MalzemeSeriGuid,d.AmbarFisAltSatiri,d.AmbarFisiUstSatirId,d.DovizTuru,d.DovizKuru\r\n" +
                              (hidePrices ? "" : ",d.BrmFiyati,d.Brut,d.Net,d.GenelTutar,d.DovizBirimFiyat,d.DovizGenelTutar") + @"
FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
WHERE d.BelgeId=@id AND d.SirketKodu=@company AND (d.Turu=@type OR (@type IN(21,22) AND d.Turu IN(21,22))) ORDER BY d.ID";
        var items = new List<Dictionary<string, object?>>();
        await using (var reader = await command.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct)) items.Add(Row(reader));
        await transaction.CommitAsync(ct);
        return new { header, items, writable = true, priceVisible = !hidePrices };
    }

    private static Dictionary<string, object?> Row(SqlDataReader reader)
    {
        var row = new Dictionary<string, object?>(StringComparer.Ordinal);
        // DBNull becomes null. A repeated column name keeps the last value.
        for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        return row;
    }
}
