/*
 * Builds and runs parameterized SQL Server queries for service, material and sales reports, and
 * returns each result as a table of named, typed columns with one dictionary per row. `Read` is
 * the entry point. Two mode numbers route to `Analysis` or `Representatives`. Every other mode is
 * assembled from SQL fragments chosen by the mode flags, the request filters and the caller's
 * access scope. All three paths share the constructor's connection, timeout, bank context and
 * `hidden` flag. They all honour `schemaOnly`, so a caller can get column metadata without reading
 * rows.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// The `hidden` flag controls hidden documents: when false, each query adds a predicate that drops
/// documents flagged `GizliBelge`. `context` supplies the company code and the `CustomerAccess`
/// scope.
/// </summary>
internal sealed class ServiceReportStore(SqlConnection connection, int timeout, BankContext context, bool hidden)
{
    /// <summary>
    /// Mode 20 and mode 13 return early and never touch the command built below. Every other mode
    /// ends in one SELECT over document headers and detail lines, ordered by date, document and
    /// line. The table is named "GenelRapor" plus the mode number.
    /// </summary>
    internal async Task<ReportDataTable> Read(ServiceReportMode mode, ServiceReportRequest input, CancellationToken ct, bool schemaOnly = false)
    {
        if (mode.ErpMode == 20) return await Analysis(input, ct, schemaOnly);
        if (mode.ErpMode == 13) return await Representatives(input, ct, schemaOnly);
        using SqlCommand command = connection.CreateCommand();
        command.CommandTimeout = timeout;
        CustomerAccess access = context.Access;
        var lists = new List<string>();
        // Sends each list as one XML parameter and records its name. The SQL below is written with
        // OPENJSON(name), and the loop after the command text rewrites those calls, so every list
        // the SQL reads must go through this helper before that loop runs.
        void List<T>(string name, IEnumerable<T> values) { command.Parameters.Add(name, SqlDbType.Xml).Value = SqlXmlList.Serialize(values).Xml; lists.Add(name); }
        // Adds its own parameters to the command and returns a predicate string that is spliced
        // into the WHERE clause.
        string accountScope = CustomerOpenAccountsStore.CardScope(command, access);
        using var materialParameters = new SqlCommand();
        // The material scope is built on a throwaway command. The same Replace chain renames @code
        // and @dept in both the predicate text and the copied parameter names, so the two stay
        // consistent. Changing one chain without the other leaves the SQL referring to parameters
        // that don't exist.
        string materialScope = MaterialService.Scope(materialParameters, access, "m").Replace("@code", "@materialCode").Replace("@dept", "@materialDept");
        foreach (SqlParameter p in materialParameters.Parameters) command.Parameters.AddWithValue(p.ParameterName.Replace("@code", "@materialCode").Replace("@dept", "@materialDept"), p.Value);
        command.Parameters.AddWithValue("@company", context.Company);
        // The range covers whole days: @from is midnight of From, and @to is 23:59:59 of To.
        command.Parameters.Add("@from", SqlDbType.DateTime2).Value = input.From.ToDateTime(TimeOnly.MinValue);
        command.Parameters.Add("@to", SqlDbType.DateTime2).Value = input.To.ToDateTime(new TimeOnly(23, 59, 59));
        List("@types", mode.Types);
        List("@departments", access.Departments);
        List("@usages", input.Usages ?? []);
        List("@sectors", input.Sectors ?? []);
        // A sign of -1 negates every quantity- and amount-based column below, because each one is
        // multiplied by this expression. For example, AnaMiktari 5 with GirisCikisKodu 1 becomes
        // -5.
        string quantity = mode.Sign == -1 ? "d.GirisCikisKodu * -1" : "d.GirisCikisKodu";
        // Return and material modes show only material code and name. Other modes also show
        // cost-centre and project columns. Those come from the joins that `badWarehouse` supplies
        // whenever the mode is not a return mode.
        string outputColumns = mode.Returns || mode.Materials
            ? "m.Kodu MalzemeKodu, m.Adi MalzemeAdi"
            : "m.Kodu HizmetKodu, m.Adi HizmetAdi, mc.Kodu MasrafMerkeziKodu, mc.Adi MasrafMerkeziAdi, p.Kodu ProjeKodu, p.Adi ProjeAdi";
        // Return mode splits quantities and amounts by document type and by whether the line's
        // warehouse is flagged as a damaged-goods warehouse. It relies on the `bad` alias, which
        // only the return-mode branch of `badWarehouse` defines.
        string extra = mode.Returns
            ? "CASE WHEN bad.AmbarKodu IS NULL THEN N'Sağlam' ELSE N'Bozuk Ürünler' END AmbarTuru,\r\nd.Net NetTutar, d.Net*d.GirisCikisKodu*-1 NetSatis,\r\nCASE WHEN d.Turu IN (7,8,9) THEN d.AnaMiktari ELSE 0 END SatisMiktari,\r\nCASE WHEN d.Turu IN (7,8,9) THEN d.Net ELSE 0 END SatisTutari,\r\nCASE WHEN d.Turu=3 THEN d.AnaMiktari ELSE 0 END IadeMiktari,\r\nCASE WHEN d.Turu=3 THEN d.Net ELSE 0 END IadeTutari,\r\nCASE WHEN d.Turu=3 AND bad.AmbarKodu IS NULL THEN d.AnaMiktari ELSE 0 END SaglamIadeMiktari,\r\nCASE WHEN d.Turu=3 AND bad.AmbarKodu IS NULL THEN d.Net ELSE 0 END SaglamIadeTutari,\r\nCASE WHEN d.Turu=3 AND bad.AmbarKodu IS NOT NULL THEN d.AnaMiktari ELSE 0 END BozukIadeMiktari,\r\nCASE WHEN d.Turu=3 AND bad.AmbarKodu IS NOT NULL THEN d.Net ELSE 0 END BozukIadeTutari"
            : $"d.Net*({quantity}) Net, d.BrmFiyati BrimFiyat, d.BrmFiyati/NULLIF(d.BrmCarpani,0) AnaBrimFiyat";
        string badWarehouse = mode.Returns ? "OUTER APPLY (SELECT TOP(1) w.AmbarKodu FROM dbo.MalzemeAmbarlari w WHERE w.SirketKodu=b.SirketKodu AND w.AmbarKodu=d.AmbarKodu AND w.BozukUrunAmbari=1) bad" : "LEFT JOIN dbo.MasrafMerkezleri mc ON mc.SirketKodu=b.SirketKodu AND mc.Id=d.MasrafMerkeziId\r\nLEFT JOIN dbo.ProjeKodlari p ON p.SirketKodu=b.SirketKodu AND p.Id=d.ProjeId";
        // Restricted users must match the allowed departments on both the header and the line.
        // Unrestricted users get no department predicate.
        string departmentFilter = access.Unrestricted ? "" : "AND b.BolumKodu IN (SELECT value FROM OPENJSON(@departments)) AND d.BolumKodu IN (SELECT value FROM OPENJSON(@departments))";
        string hiddenFilter = hidden ? "" : "AND ISNULL(b.GizliBelge,0)=0";
        string sourcePrefix = "dbo.Belgeler b", sourceCte = "", webColumns = "", webJoins = "", webPredicate = "";
        // Unified sales and modes 100/101 read headers from a CTE that stacks invoice headers and
        // material slip headers. WebDispatch is 0 for invoices and 1 for slips. Both branches must
        // keep the same column order, and the slip branch reuses Tarih for the due-date column.
        if (mode.UnifiedSales || mode.ErpMode is 100 or 101)
        {
            sourceCte = "WITH SalesHeaders AS(\r\n    SELECT BelgeId, SirketKodu,CariId,PlasiyerId,CariSubeId,Aciklama,Tarih,No,GizliBelge,BelgeNo,Ozelkod,Vade,Durumu,BolumKodu,YetkiKodu,0 WebDispatch FROM dbo.Belgeler\r\n    UNION ALL SELECT Id,SirketKodu,CariId,PlasiyerId,CariSubeId,Aciklama,Tarih,No,GizliBelge,BelgeNo,Ozelkod,Tarih,Durumu,BolumKodu,YetkiKodu,1 FROM dbo.MalzemeFisleri\r\n)";
            sourcePrefix = "SalesHeaders b";
        }
        if (mode.ErpMode is 100 or 101)
        {
            // The fragment ends with a comma because it is inserted between BelgeVade and the
            // output columns in the SELECT list. When it is empty, the comma already written after
            // BelgeVade keeps the list valid. The invoice number is blank for slip rows. Dispatch
            // number and date come from the slip itself, or from the slip linked through
            // IrsaliyeId for invoice lines.
            webColumns = "CASE WHEN b.WebDispatch=0 THEN b.No ELSE N'' END [Fatura No],\r\nCASE WHEN b.WebDispatch=1 THEN b.No ELSE dispatch.No END [Irsaliye No],\r\nCASE WHEN b.WebDispatch=1 THEN b.Tarih ELSE dispatch.Tarih END [Irsaliye Tarihi],\r\nm.UreticiKodu,barcode1.Barkod Barkod1,barcode2.Barkod Barkod2,\r\nISNULL(m.Brm1,N'') Brm1,ISNULL(m.Brm2,N'') Brm2,ISNULL(m.Brm3,N'') Brm3,ISNULL(m.Brm4,N'') Brm4,\r\nd.AmbarKodu,warehouse.Adi AmbarAdi,d.KdvOran KdvOrani,prices.TanimliSatisFiyati,prices.TanimliAlisFiyati,\r\nCAR.KullanimAdi CariKullanimTuru,CAR.SektorAdi CariSektor,CAR.VergiDaire VergiDairesi,\r\nd.Net/NULLIF(d.Miktar,0) BrimFiyatNet,d.Net/NULLIF(d.AnaMiktari,0) AnaBrimFiyatNet,d.GenelTutar/NULLIF(d.AnaMiktari,0) AnaBrimFiyatNetKdvli,\r\nd.Isk1Tutar IskTutar1,d.Isk2Tutar IskTutar2,d.Isk3Tutar IskTutar3,d.Isk4Tutar IskTutar4,d.Isk5Tutar IskTutar5,d.Isk6Tutar IskTutar6,";
            // Adds the linked dispatch slip, the first barcode for unit 1 and unit 2, the
            // warehouse name, and the active default sale and purchase prices. Each OUTER APPLY
            // keeps the line when nothing matches.
            webJoins = "LEFT JOIN dbo.MalzemeFisleri dispatch ON dispatch.Id=d.IrsaliyeId AND dispatch.SirketKodu=b.SirketKodu\r\nOUTER APPLY(SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=m.MalzemeId AND BirimSira=1) barcode1\r\nOUTER APPLY(SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=m.MalzemeId AND BirimSira=2) barcode2\r\nOUTER APPLY(SELECT TOP(1) Adi FROM dbo.MalzemeAmbarlari WHERE AmbarKodu=d.AmbarKodu AND SirketKodu=b.SirketKodu) warehouse\r\nOUTER APPLY(SELECT MAX(CASE WHEN Turu=0 THEN Fiyat END) TanimliSatisFiyati,MAX(CASE WHEN Turu=1 THEN Fiyat END) TanimliAlisFiyati FROM dbo.Fiyatlar WHERE MalzemeId=m.MalzemeId AND SirketKodu=b.SirketKodu AND Aktif=1 AND CariKodu='*' AND CariGrupKodu='*' AND CariAltGrupKodu='*' AND BaslangicTarihi<=GETDATE() AND BitisTarihi>=GETDATE()) prices";
            // A missing movement filter becomes all-null values with Hidden 0, which switches off
            // every predicate below.
            SalesMovementFilters movement = input.Movement ?? new(null, null, null, null, null, null, null, 0);
            // Null text filters are sent as empty strings, because the predicate treats '' as "no
            // filter". Only the From end of each material and customer range is tested for ''.
            foreach ((string name, object value) in new (string, object)[] { ("@materialFrom", movement.MaterialFrom ?? ""), ("@materialTo", movement.MaterialTo ?? ""), ("@category", movement.Category ?? ""), ("@customerFrom", movement.CustomerFrom ?? ""), ("@customerTo", movement.CustomerTo ?? ""), ("@customerSpecial", movement.CustomerSpecialCode ?? ""), ("@hiddenFilter", movement.Hidden) }) command.Parameters.AddWithValue(name, value);
            List("@groups", movement.Groups ?? []);
            // A slip row passes only for types 13 and 18. Ranges are inclusive, and a '*' in the
            // customer special code becomes a LIKE wildcard. @hiddenFilter 0 keeps all documents,
            // 1 keeps only hidden ones, and 2 keeps only non-hidden ones.
            webPredicate = "AND (b.WebDispatch=0 OR d.Turu IN(13,18))\r\nAND (@materialFrom='' OR m.Kodu BETWEEN @materialFrom AND @materialTo)\r\nAND (@category='' OR m.Kategorikodu=@category)\r\nAND (@customerFrom='' OR CAR.Kodu BETWEEN @customerFrom AND @customerTo)\r\nAND (NOT EXISTS(SELECT 1 FROM OPENJSON(@groups)) OR CAR.GrupKodu IN(SELECT value FROM OPENJSON(@groups)))\r\nAND (@customerSpecial='' OR CAR.Ozelkod1 LIKE REPLACE(@customerSpecial,'*','%'))\r\nAND (@hiddenFilter=0 OR @hiddenFilter=1 AND b.GizliBelge=1 OR @hiddenFilter=2 AND ISNULL(b.GizliBelge,0)=0)";
        }
        // Mode 101 reuses the mode-100 predicate with other slip types. The Replace depends on the
        // exact text "d.Turu IN(13,18)" above, so editing that text silently disables the swap.
        // Type 12 lines are then kept only when they come from a slip.
        if (mode.ErpMode == 101) webPredicate = webPredicate.Replace("d.Turu IN(13,18)", "d.Turu IN(11,12,16)") + " AND (b.WebDispatch=1 OR d.Turu<>12)";
        string authority = access.Unrestricted ? "" : "AND (ISNULL(b.YetkiKodu,N'')=N'' OR b.YetkiKodu IN(SELECT value FROM OPENJSON(@authorityCodes)))";
        // The list is registered even for unrestricted users. The rewrite loop then treats it like
        // every other list, even though the SQL text does not use it in that case.
        List("@authorityCodes", access.Codes);
        string batch = "";
        // Unified sales lets the shared sales source decide which lines are eligible. The
        // predicate built from it replaces the company, date, scope, hidden and type filters
        // entirely.
        if (mode.UnifiedSales)
        {
            // @until is midnight of the day after To, an exclusive upper bound for the shared
            // sales source.
            command.Parameters.Add("@until", SqlDbType.DateTime2).Value = input.To.ToDateTime(TimeOnly.MinValue).AddDays(1);
            string eligible = SalesReportSql.Source(command, access, hidden, "SELECT h.ID");
            // The eligible-lines CTE is merged into the existing WITH clause by cutting the
            // leading "WITH " from the header CTE. This only works because unified sales always
            // set that CTE on the branch above.
            sourceCte = $"WITH SalesEligibleLines AS ({eligible})," + sourceCte.Trim()["WITH ".Length..];
            batch = "EXISTS(SELECT 1 FROM SalesEligibleLines eligible WHERE eligible.ID=d.ID) AND ((b.WebDispatch=0 AND d.Turu IN(3,7,8,9)) OR (b.WebDispatch=1 AND d.Turu IN(13,18)))";
            if (input.ExcludeConsignmentShipments) batch += " AND ISNULL(d.EmanetSevkId,0)<=0";
        }
        // The non-unified filter keeps only the company's documents with status 0 and materials
        // not hidden from reports. It also requires the date range, the mode's type list and every
        // scope fragment. Empty fragments leave only extra spaces behind.
        string filter = mode.UnifiedSales ? batch : $"b.SirketKodu=@company AND b.Durumu=0 AND ISNULL(m.RaporlardaGizle,0)=0 AND b.Tarih>=@from AND b.Tarih<=@to AND d.Turu IN (SELECT value FROM OPENJSON(@types)) AND {accountScope} AND {materialScope} {departmentFilter} {hiddenFilter} {authority} {webPredicate}";
        // In unified mode, a line whose customer is missing is kept with null customer columns.
        // Otherwise the inner join drops it.
        string outputType = mode.UnifiedSales ? "LEFT JOIN" : "JOIN";
        // Unit columns divide the main quantity by each unit's multiplier, and a multiplier of 0
        // is treated as 1. For example, 12 main units with Brm2Carpan 6 give 2 in [2.Brm]. An
        // empty usages or sectors list disables that filter through the NOT EXISTS test. Lookup
        // names take the first row by name.
        command.CommandText = $@"{sourceCte}
SELECT CAR.Kodu CariKodu, CAR.Adi CariAdi, CAR.Il, CAR.Ilce,
    CAR.Ozelkod1 CariOzelkod1, CAR.Ozelkod2 CariOzelkod2, CAR.Ozelkod3 CariOzelkod3, CAR.Ozelkod4 CariOzelkod4, CAR.Ozelkod5 CariOzelkod5,
    CAR.GrupKodu CariGrupKodu, cg.Adi CariGrup, cs.Adi CariAltGrup, cb.Adi CariBolge, cab.Adi CariAltBolge,
    CAR.KullanimAdi [Cari Kullanım Türü], CAR.SektorAdi [Cari Sektör], cp.Adi CariPlasiyer, bp.Adi BelgePlasiyer,
    b.Aciklama, CAST(b.Tarih AS date) Tarih, YEAR(b.Tarih) Yil,
    CHOOSE(MONTH(b.Tarih), N'01-Ocak', N'02-Şubat', N'03-Mart', N'04-Nisan', N'05-Mayıs', N'06-Haziran', N'07-Temmuz', N'08-Ağustos', N'09-Eylül', N'10-Ekim', N'11-Kasım', N'12-Aralık') Ay,
    CONCAT(DATEPART(quarter,b.Tarih),'.Quarter') Quarter,
    sube.Adi CariSubeAdi, sube.Ilce CariSubeIlce, sube.Il CariSubeIl, sube.Ilgili CariSubeIlgili, sube.Adres CariSubeAdres,
    b.No FisNo, b.GizliBelge, b.BelgeNo, b.Ozelkod BelgeOzelkodu, b.Vade BelgeVade, {webColumns} {outputColumns},
    m.Ozelkod1 MalzemeOzelKodu1, m.Ozelkod2 MalzemeOzelKodu2, m.Ozelkod3 MalzemeOzelKodu3, m.Ozelkod4 MalzemeOzelKodu4, m.Ozelkod5 MalzemeOzelKodu5,
    k.Adi Kategori, ak.Adi AlKategori, mg.Adi Grup,
    CASE d.Turu WHEN 1 THEN N'Alım Faturası' WHEN 2 THEN N'Müstahsil Alım Faturası' WHEN 6 THEN N'Alım İade Faturası' WHEN 11 THEN N'Mal Alım İrsaliyesi' WHEN 12 THEN N'Konsinye Alım İrsaliyesi' WHEN 16 THEN N'Alım İade İrsaliyesi' WHEN 3 THEN N'Toptan Satış İade Faturası' WHEN 4 THEN N'Alınan Hizmet Faturası'
        WHEN 7 THEN N'Perakande Satış Fişi' WHEN 8 THEN N'Toptan Satış Faturası' WHEN 9 THEN N'Verilen Hizmet Faturası' WHEN 13 THEN N'Toptan Satış İade İrsaliyesi' WHEN 18 THEN N'Toptan Satış İrsaliyesi' END Turu,
    d.AnaMiktari*({quantity}) AnaMiktar,
    d.AnaMiktari*({quantity})/CASE WHEN m.Brm2Carpan=0 THEN 1 ELSE m.Brm2Carpan END [2.Brm],
    d.AnaMiktari*({quantity})/CASE WHEN m.Brm3Carpan=0 THEN 1 ELSE m.Brm3Carpan END [3.Brm],
    d.AnaMiktari*({quantity})/CASE WHEN m.Brm4Carpan=0 THEN 1 ELSE m.Brm4Carpan END [4.Brm],
    {extra}, d.Brut*({quantity}) Brut, d.Kdv*({quantity}) KdvTutar, d.GenelTutar*({quantity}) GenelTutar, d.IskTutari*({quantity}) IskTutar,
    d.Isk1 IskOran1, d.Isk2 IskOran2, d.Isk3 IskOran3, d.Isk4 IskOran4, d.Isk5 IskOran5, d.Isk6 IskOran6,
    CAR.VergiNo, CAR.VergiDaire, CAR.TckNo,
    d.AnaMiktari*({quantity})*m.Brm1NetKg NetKg, d.AnaMiktari*({quantity})*m.Brm1BrutKg BrutKg,
    d.AnaMiktari*({quantity})*m.Brm1Hacim Litre
FROM {sourcePrefix}
JOIN dbo.BelgeDetaylari d ON d.SirketKodu=b.SirketKodu AND d.BelgeId=b.BelgeId
JOIN dbo.Malzemeler m ON m.SirketKodu=b.SirketKodu AND m.MalzemeId=d.MalzemeId
{outputType} dbo.Cariler CAR ON CAR.SirketKodu=b.SirketKodu AND CAR.CariId=b.CariId
LEFT JOIN dbo.Plasiyer cp ON cp.SirketKodu=b.SirketKodu AND cp.PlasiyerId=CAR.PlasiyerId
LEFT JOIN dbo.Plasiyer bp ON bp.SirketKodu=b.SirketKodu AND bp.PlasiyerId=b.PlasiyerId
LEFT JOIN dbo.CariSube sube ON sube.CariSubeId=b.CariSubeId AND sube.CariId=CAR.CariId
OUTER APPLY (SELECT TOP(1) Adi FROM dbo.CariGruplari WHERE SirketKodu=b.SirketKodu AND GrupKodu=CAR.GrupKodu ORDER BY Adi) cg
OUTER APPLY (SELECT TOP(1) Adi FROM dbo.CariAltGruplari WHERE SirketKodu=b.SirketKodu AND AltGrupKodu=CAR.AltGrupKodu ORDER BY Adi) cs
OUTER APPLY (SELECT TOP(1) Adi FROM dbo.CariBolgeTanimlari WHERE SirketKodu=b.SirketKodu AND BolgeKodu=CAR.BolgeKodu ORDER BY Adi) cb
OUTER APPLY (SELECT TOP(1) Adi FROM dbo.CariAltBolgeTanimlari WHERE SirketKodu=b.SirketKodu AND AltBolgeKodu=CAR.AltBolgeKodu ORDER BY Adi) cab
OUTER APPLY (SELECT TOP(1) Adi FROM dbo.MalzemeKategorileri WHERE SirketKodu=b.SirketKodu AND Kategorikodu=m.Kategorikodu ORDER BY Adi) k
OUTER APPLY (SELECT TOP(1) Adi FROM dbo.MalzemeAltKategoriler WHERE SirketKodu=b.SirketKodu AND AltKategorikodu=m.AltKategorikodu ORDER BY Adi) ak
OUTER APPLY (SELECT TOP(1) Adi FROM dbo.MalzemeGruplari WHERE SirketKodu=b.SirketKodu AND GrupKodu=m.GrupKodu ORDER BY Adi) mg
{badWarehouse}
{webJoins}
WHERE {filter}
    AND (NOT EXISTS(SELECT 1 FROM OPENJSON(@usages)) OR CAR.KullanimTuru IN (SELECT value FROM OPENJSON(@usages)))
    AND (NOT EXISTS(SELECT 1 FROM OPENJSON(@sectors)) OR CAR.SektorKodu IN (SELECT value FROM OPENJSON(@sectors)))
ORDER BY b.Tarih,b.BelgeId,d.ID";
        // For each registered list, the output of Materialize is put in front of the whole text
        // and every OPENJSON(name) call is replaced with the matching row source. The match is
        // exact and ordinal, so the SQL must spell each call exactly as OPENJSON(@name).
        foreach (string listName in lists) command.CommandText = SqlXmlList.Materialize(listName) + command.CommandText.Replace($"OPENJSON({listName})", SqlXmlList.Rows(listName), StringComparison.Ordinal);
        using SqlDataReader reader = await command.ExecuteReaderAsync(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default, ct);
        // Column types are taken from the reader's CLR field types and mapped by the shared
        // converter.
        ReportDataColumn[] columns = [.. Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), CustomerGuideReportStore.SqlType(reader.GetFieldType(i))))];
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>(columns.Length);
            // DBNull becomes null. Dictionary.Add throws if two columns share a name, so every
            // alias in the SELECT must stay unique.
            for (int i = 0; i < columns.Length; i++) row.Add(columns[i].Name, reader.IsDBNull(i) ? null : reader.GetValue(i));
            rows.Add(row);
        }
        return new("GenelRapor" + mode.ErpMode, columns, rows);
    }
    /// <summary>
    /// Reads service lines (material type 4) straight from the detail table, with lookups done as
    /// scalar subqueries. The WHERE clause is left open at the end so callers can append further
    /// AND conditions before the text is rewritten. Amounts are signed by GirisCikisKodu, NetMutlak
    /// keeps the unsigned net, and BorcAlacak shows one label when GirisCikisKodu is 1 and the
    /// other label for every other value.
    /// </summary>
    internal const string AnalysisSql = """
SELECT CAR.Kodu CariKodu,CAR.Adi CariAdi,CAR.Il,CAR.Ilce,
  CAR.Ozelkod1 CariOzelkod1,CAR.Ozelkod2 CariOzelkod2,CAR.Ozelkod3 CariOzelkod3,
  CAR.Ozelkod4 CariOzelkod4,CAR.Ozelkod5 CariOzelkod5,
  CAR.GrupKodu CariGrupKodu,
  (SELECT TOP(1) Adi FROM dbo.CariGruplari WHERE SirketKodu=d.SirketKodu AND GrupKodu=CAR.GrupKodu) CariGrup,
  (SELECT TOP(1) Adi FROM dbo.CariAltGruplari WHERE SirketKodu=d.SirketKodu AND AltGrupKodu=CAR.AltGrupKodu) CariAltGrup,
  CAR.KullanimAdi [Cari Kullanım Türü],CAR.SektorAdi [Cari Sektör],
  (SELECT Adi FROM dbo.Plasiyer WHERE SirketKodu=d.SirketKodu AND PlasiyerId=CAR.PlasiyerId) CariPlasiyer,
  (SELECT Kodu FROM dbo.MasrafMerkezleri WHERE SirketKodu=d.SirketKodu AND Id=d.MasrafMerkeziId) MasrafMerkeziKodu,
  (SELECT Adi FROM dbo.MasrafMerkezleri WHERE SirketKodu=d.SirketKodu AND Id=d.MasrafMerkeziId) MasrafMerkeziAdi,
  (SELECT Adi FROM dbo.ProjeKodlari WHERE SirketKodu=d.SirketKodu AND Id=d.ProjeId) ProjeAdi,
  (SELECT Kodu FROM dbo.ProjeKodlari WHERE SirketKodu=d.SirketKodu AND Id=d.ProjeId) ProjeKodu,
  d.Aciklama,CAST(d.Tarih AS date) Tarih,
  CHOOSE(MONTH(d.Tarih),N'01-Ocak',N'02-Şubat',N'03-Mart',N'04-Nisan',N'05-Mayıs',N'06-Haziran',N'07-Temmuz',N'08-Ağustos',N'09-Eylül',N'10-Ekim',N'11-Kasım',N'12-Aralık') Ay,
  CONCAT(DATEPART(quarter,d.Tarih),'.Quarter') Quarter,YEAR(d.Tarih) Yil,d.No FisNo,d.GizliBelge,
  m.Adi HizmetAdi,m.Kodu HizmetKodu,
  m.Ozelkod1 MalzemeOzelKodu1,m.Ozelkod2 MalzemeOzelKodu2,m.Ozelkod3 MalzemeOzelKodu3,
  m.Ozelkod4 MalzemeOzelKodu4,m.Ozelkod5 MalzemeOzelKodu5,
  (SELECT TOP(1) Adi FROM dbo.MalzemeKategorileri WHERE SirketKodu=d.SirketKodu AND Kategorikodu=m.Kategorikodu) Kategori,
  (SELECT TOP(1) Adi FROM dbo.MalzemeAltKategoriler WHERE SirketKodu=d.SirketKodu AND AltKategorikodu=m.AltKategorikodu) AlKategori,
  (SELECT TOP(1) Adi FROM dbo.MalzemeGruplari WHERE SirketKodu=d.SirketKodu AND GrupKodu=m.GrupKodu) Grup,
  CASE d.Turu WHEN 9 THEN N'Verilen Hizmet Faturası' WHEN 1 THEN N'Alım Faturası' WHEN 4 THEN N'Alınan Hizmet Faturası' WHEN 38 THEN N'Dekont Fişi' ELSE N'' END Turu,
  d.AnaMiktari*d.GirisCikisKodu AnaMiktar,CASE WHEN d.GirisCikisKodu=1 THEN N'Alacak' ELSE N'Borç' END BorcAlacak,
  d.Net*d.GirisCikisKodu Net,d.Brut*d.GirisCikisKodu Brut,d.Net NetMutlak,
  d.BrmFiyati BrimFiyat,d.BrmFiyati/NULLIF(d.BrmCarpani,0) AnaBrimFiyat,
  d.Kdv*d.GirisCikisKodu KdvTutar,d.GenelTutar*d.GirisCikisKodu GenelTutar,d.IskTutari*d.GirisCikisKodu IskTutar,
  d.Isk1 IskOran1,d.Isk2 IskOran2,d.Isk3 IskOran3,d.Isk4 IskOran4,d.Isk5 IskOran5,d.Isk6 IskOran6,
  CAR.VergiNo,CAR.VergiDaire,CAR.TckNo
FROM dbo.BelgeDetaylari d
JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Cariler CAR ON CAR.CariId=d.CariHesapId AND CAR.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND m.Turu=4 AND ISNULL(m.RaporlardaGizle,0)=0 AND d.GirisCikisKodu<>0
  AND d.Tarih>=@from AND d.Tarih<=@to
""";
    /// <summary>
    /// Runs the analysis SQL inside a read-committed transaction. The same transaction is passed to
    /// the scope rewriter, so any queries it makes use the same connection state.
    /// </summary>
    private async Task<ReportDataTable> Analysis(ServiceReportRequest input, CancellationToken ct, bool schemaOnly)
    {
        await using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        using var cmd = new SqlCommand("", connection, tx) { CommandTimeout = timeout };
        string sql = AnalysisSql;
        // Each request list maps to the parameter prefix and customer column it filters. An empty
        // list adds no condition.
        var lists = new[] { ("usages", input.Usages ?? [], "KullanimTuru"), ("sectors", input.Sectors ?? [], "SektorKodu") };
        foreach ((string name, int[] values, string column) in lists)
            if (values.Length != 0)
            {
                // The Select is lazy, so the parameters are added only when string.Join enumerates
                // it, exactly once. Enumerating it a second time would try to add the same names
                // again. For example, usages [3,3,5] become @usages0 and @usages1, giving "AND
                // CAR.KullanimTuru IN (@usages0,@usages1)".
                IEnumerable<string> names = values.Distinct().Select((v, i) => {
                    string n = "@" + name + i;
                    cmd.Parameters.Add(n, SqlDbType.Int).Value = v;
                    return n;
                });
                sql += $" AND CAR.{column} IN ({string.Join(',', names)})";
            }
        // The rewriter receives the fully appended SQL text, so list conditions must be added
        // before this call. The parameters below are added afterwards and are supplied with the
        // rewritten text.
        cmd.CommandText = await new MobileReportQueryScope(connection, tx, context.Company, context.Access, timeout, null, null, hidden).Rewrite(sql, ct);
        cmd.Parameters.AddWithValue("@__mobileCompany", context.Company);
        cmd.Parameters.AddWithValue("@company", context.Company);
        cmd.Parameters.Add("@from", SqlDbType.DateTime2).Value = input.From.ToDateTime(TimeOnly.MinValue);
        cmd.Parameters.Add("@to", SqlDbType.DateTime2).Value = input.To.ToDateTime(new(23, 59, 59));
        var rows = new List<Dictionary<string, object?>>();
        using SqlDataReader reader = await cmd.ExecuteReaderAsync(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default, ct);
        ReportDataColumn[] columns = [.. Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), CustomerGuideReportStore.SqlType(reader.GetFieldType(i))))];
        while (await reader.ReadAsync(ct)) rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
        // The reader is closed before the commit so that the connection is free to commit. If
        // anything throws first, disposing the uncommitted transaction rolls it back.
        await reader.CloseAsync();
        await tx.CommitAsync(ct);
        return new("GenelRapor20", columns, rows);
    }
    /// <summary>
    /// Produces one row per salesperson of the company with sales, returns, net sales, purchased
    /// services, customer and product counts, and collection totals by payment type. Unlike mode
    /// 20, it runs with no explicit transaction.
    /// </summary>
    internal async Task<ReportDataTable> Representatives(ServiceReportRequest input, CancellationToken ct, bool schemaOnly = false)
    {
        using SqlCommand cmd = connection.CreateCommand();
        cmd.CommandTimeout = timeout;
        string accountScope = CustomerOpenAccountsStore.CardScope(cmd, context.Access);
        using var materialParameters = new SqlCommand();
        string materialScope = MaterialService.Scope(materialParameters, context.Access, "m").Replace("@code", "@materialCode").Replace("@dept", "@materialDept");
        foreach (SqlParameter p in materialParameters.Parameters) cmd.Parameters.AddWithValue(p.ParameterName.Replace("@code", "@materialCode").Replace("@dept", "@materialDept"), p.Value);
        cmd.Parameters.AddWithValue("@company", context.Company);
        cmd.Parameters.AddWithValue("@from", input.From.ToDateTime(TimeOnly.MinValue));
        // The upper bound here is 23:59:59.099 on day To, slightly later than the bound used in
        // Read.
        cmd.Parameters.AddWithValue("@to", input.To.ToDateTime(new TimeOnly(23, 59, 59, 99)));
        // Departments go in as a plain JSON array and OPENJSON reads them directly. This method
        // has no XML rewrite step.
        cmd.Parameters.AddWithValue("@departments", JsonSerializer.Serialize(context.Access.Departments));
        string d = context.Access.Unrestricted ? "" : "AND d.BolumKodu IN(SELECT value FROM OPENJSON(@departments))";
        string h = context.Access.Unrestricted ? "" : "AND h.BolumKodu IN(SELECT value FROM OPENJSON(@departments))";
        string hiddenDispatches = hidden ? "" : "AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler b WHERE b.SirketKodu=d.SirketKodu AND b.BelgeId=d.BelgeId AND b.GizliBelge=1)";
        string hiddenHeaders = hidden ? "" : "AND ISNULL(h.GizliBelge,0)=0";
        cmd.Parameters.AddWithValue("@until", input.To.ToDateTime(TimeOnly.MinValue).AddDays(1));
        // The shared sales source supplies amounts, signs and types. A salesperson id that doesn't
        // exist in the salesperson table becomes 0, so those sales land on the unassigned row.
        string salesSource = SalesReportSql.Source(cmd, context.Access, hidden, "SELECT h.Net,h.GirisCikisKodu,h.MalzemeId,h.EmanetSevkId,h.Turu,CASE WHEN EXISTS(SELECT 1 FROM dbo.Plasiyer salesperson WHERE salesperson.SirketKodu=b.SirketKodu AND salesperson.PlasiyerId=b.PlasiyerId) THEN b.PlasiyerId ELSE 0 END PlasiyerId,b.CariId CariHesapId");
        string salesPredicate = input.ExcludeConsignmentShipments ? "WHERE ISNULL(EmanetSevkId,0)<=0" : "";
        // The representatives CTE adds a synthetic id-0 row only when the company has no real id 0
        // and some sale has id 0. Each subquery returns NULL when nothing matches. Sales amounts
        // are negated, so outgoing sales show as positive. ToplamTahsilat sums the same movement
        // types as the individual collection columns. The lines CTE feeds only HizmetAlim.
        cmd.CommandText = $"WITH salesSource AS({salesSource}), sales AS(SELECT * FROM salesSource {salesPredicate}),\r\nrepresentatives AS(SELECT PlasiyerId,Kodu,Adi,Aktif FROM dbo.Plasiyer WHERE SirketKodu=@company\r\n    UNION ALL SELECT 0,N'',N'Atanmamış',CAST(1 AS bit) WHERE NOT EXISTS(SELECT 1 FROM dbo.Plasiyer WHERE SirketKodu=@company AND PlasiyerId=0) AND EXISTS(SELECT 1 FROM sales WHERE PlasiyerId=0)),\r\nlines AS(\r\n    SELECT d.* FROM dbo.BelgeDetaylari d\r\n    JOIN dbo.Cariler CAR ON CAR.CariId=d.CariHesapId AND CAR.SirketKodu=d.SirketKodu\r\n    JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu\r\n    WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<=@to\r\n    AND (d.GirisCikisKodu<>0 OR d.Emanet=1) AND ISNULL(d.EmanetSevkId,0)=0\r\n    AND {accountScope} AND {materialScope} {d} {hiddenDispatches}\r\n), movements AS(\r\n    SELECT h.* FROM dbo.CariHareketleri h JOIN dbo.Cariler CAR ON CAR.CariId=h.CariId AND CAR.SirketKodu=h.SirketKodu\r\n    WHERE h.SirketKodu=@company AND h.Tarih>=@from AND h.Tarih<=@to AND h.GirisCikisKodu<>0\r\n    AND {accountScope} {h} {hiddenHeaders}\r\n)\r\nSELECT p.Kodu,p.Adi,p.Aktif,\r\n    (SELECT SUM(Net*GirisCikisKodu*-1) FROM sales WHERE PlasiyerId=p.PlasiyerId AND Turu IN(8,7,9,18)) Satis,\r\n    (SELECT SUM(Net*GirisCikisKodu) FROM sales WHERE PlasiyerId=p.PlasiyerId AND Turu IN(3,13)) Iade,\r\n    (SELECT SUM(Net*GirisCikisKodu*-1) FROM sales WHERE PlasiyerId=p.PlasiyerId) NetSatis,\r\n    (SELECT SUM(Net) FROM lines WHERE PlasiyerId=p.PlasiyerId AND Turu=4) HizmetAlim,\r\n    (SELECT COUNT(DISTINCT CariHesapId) FROM sales WHERE PlasiyerId=p.PlasiyerId AND Turu IN(8,7,9,18)) Nokta,\r\n    (SELECT COUNT(DISTINCT MalzemeId) FROM sales WHERE PlasiyerId=p.PlasiyerId AND Turu IN(8,7,9,18)) [Ürün Sayisi],\r\n    (SELECT SUM(Tutar) FROM movements WHERE PlasiyerId=p.PlasiyerId AND Turu=1) [Nakit Tahsilat],\r\n    (SELECT SUM(Tutar) FROM movements WHERE PlasiyerId=p.PlasiyerId AND Turu=2) [Kredi Kartı],\r\n    (SELECT SUM(Tutar) FROM movements WHERE PlasiyerId=p.PlasiyerId AND Turu IN(71,72)) [Gelen Havale/Eft],\r\n    (SELECT SUM(Tutar) FROM movements WHERE PlasiyerId=p.PlasiyerId AND Turu=61) CekGirisi,\r\n    (SELECT SUM(Tutar) FROM movements WHERE PlasiyerId=p.PlasiyerId AND Turu=65) SenetGirisi,\r\n    (SELECT SUM(Tutar) FROM movements WHERE PlasiyerId=p.PlasiyerId AND Turu IN(65,61,71,72,2,1)) ToplamTahsilat,\r\n    (SELECT SUM(Net*GirisCikisKodu*-1) FROM sales WHERE PlasiyerId=p.PlasiyerId AND Turu=18) SatisIrsaliye\r\nFROM representatives p ORDER BY p.Kodu";
        using SqlDataReader reader = await cmd.ExecuteReaderAsync(schemaOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default, ct);
        ReportDataColumn[] columns = [.. Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), CustomerGuideReportStore.SqlType(reader.GetFieldType(i))))];
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            // Unlike Read, the indexer overwrites on a repeated column name instead of throwing.
            for (int i = 0; i < columns.Length; i++) row[columns[i].Name] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        // The table name is fixed to this mode's number, matching the name Read would have built.
        return new("GenelRapor13", columns, rows);
    }
}
