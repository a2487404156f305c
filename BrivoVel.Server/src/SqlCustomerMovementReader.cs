/*
 * Reads a customer's account movements, or those of all permitted customers, from the company
 * database as one paged, filtered and sorted grid, with totals and grouped summaries. Read checks
 * the request, confirms access through the customer reader, the permission loads and the identity
 * service, reads company switches from the system database, then builds and runs one batch that
 * fills #base, narrows it to #filtered and returns a count, the page and four summary sets. In
 * single-customer mode ReadExtras then adds pending jobs and, when enabled, unbilled dispatch
 * documents. Preview reuses Read to locate one movement and lists the detail lines of its linked
 * document.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// Holds only collaborators set once in the constructor, so calls share no per-request state and
/// each query opens its own connection.
/// </summary>
internal sealed class SqlCustomerMovementReader {
    private FormMenu menu; SqlCustomerReader customers; ErpDatabaseSettings settings; IConfiguration configuration; ErpIdentityService identities;
    public SqlCustomerMovementReader(FormMenu menu, SqlCustomerReader customers, ErpDatabaseSettings settings, IConfiguration configuration, ErpIdentityService identities) { this.menu = menu; this.customers = customers; this.settings = settings; this.configuration = configuration; this.identities = identities; }
    /// <summary>
    /// Returns detail lines only for movements whose HareketModul is 3 and whose HareketBelgeId is
    /// an integer; any other movement gets an empty list with modulesAvailable false, not an error.
    /// </summary>
    internal async Task<object> Preview(int customerId, int movementId, CancellationToken ct) {
        if (movementId <= 0) throw new ArgumentException("Hareket seçin.");
        // Going through Read with an id filter, page 1 and size 1 applies the same scope,
        // department and permission checks as the grid, so a movement the user cannot see yields
        // no row.
        object data = await Read(new(customerId, 1, 1, "Tarih", false, null, JsonSerializer.Serialize(new[] { new { field="id", @operator="eq", value=movementId.ToString() } }), null, null, "all", false), ct);
        // Read returns an anonymous object, so it is serialized and parsed back to reach "items"
        // and the row's properties by name.
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(data));
        var items = json.RootElement.GetProperty("items");
        // Zero rows means the movement is outside the caller's visible scope, so this is reported
        // as denied and not as not-found.
        if (items.GetArrayLength() != 1) throw new ErpAccessDeniedException(); var row = items[0];
        if (!row.TryGetProperty("HareketModul", out var module) || module.ValueKind == JsonValueKind.Null || module.GetInt32() != 3) return new { available = Array.Empty<object>(), modulesAvailable = false };
        if (!row.TryGetProperty("HareketBelgeId", out var documentId) || documentId.ValueKind != JsonValueKind.Number || !documentId.TryGetInt32(out int document)) return new { available = Array.Empty<object>(), modulesAvailable = false };
        await using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // Fetching 5001 rows lets the check below spot an oversized document without a separate
        // count: 5001 rows read means more than 5000 exist.
        await using var command = new SqlCommand("SELECT TOP(5001) m.Kodu code,m.Adi name,d.Miktar quantity,d.Brm unit,d.BrmFiyati price,d.Net net,d.Brut gross,d.Kdv tax,d.GenelTutar total,d.Aciklama description FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId WHERE d.BelgeId=@document AND d.Turu<10 ORDER BY d.ID", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@document", document); var items2 = new List<Dictionary<string, object?>>(); await using var reader = await command.ExecuteReaderAsync(ct);
        // Each row becomes a dictionary keyed by the SQL aliases, with DBNull mapped to null so it
        // serializes as JSON null.
        while (await reader.ReadAsync(ct)) { var output = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) output[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); items2.Add(output); }
        if (items2.Count > 5000) throw new ArgumentException("Belge önizlemesi 5.000 satırı aşıyor.");
        return new { available = items2, modulesAvailable = true };
    }
    internal async Task<object> Read(MovementRequest request, CancellationToken ct) {
        // Filterable columns map to "number" when formatted as number or balance and to "text"
        // otherwise; this map also limits which names may be sorted on.
        var columns = CustomerMovementScreen.Definition.Columns; var fields = columns.Where(c => c.Filterable).ToDictionary(c => c.Field, c => c.Format is "number" or "balance" ? "number" : "text");
        // All-customers requests must carry CustomerId 0 and single-customer ones a positive id;
        // page runs 1 to 100000, page size 1 to 100, search up to 100 characters, From must not
        // follow To, and To cannot be DateOnly.MaxValue because a day is added to it later.
        if (((request.AllCustomers ? request.CustomerId != 0 : request.CustomerId <= 0) || request.Page is < 1 or > 100000 || request.PageSize is < 1 or > 100 || request.Search?.Length > 100 || request.From > request.To || request.To == DateOnly.MaxValue) || !new[] { "all", "normal", "hidden" }.Contains(request.Visibility) || !fields.ContainsKey(request.Sort)) throw new ArgumentException("Hareket sorgusu geçersiz.");
        // Runs against the filterable field map before any database work.
        GridFilters.Parse(request.Filters, fields);
        // With no database configured or the demo flag on, an empty result with zero totals comes
        // back in the same shape as a real one.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) { if (!request.AllCustomers) DemoCustomerCards.Read(request.CustomerId); return new { items = Array.Empty<object>(), total = 0, balanceAvailable = true, totals = new { debit = 0m, credit = 0m, balance = 0m }, unavailableColumns = Array.Empty<string>() }; }
        // Single-customer mode asks the customer reader for exactly that id; anything other than
        // one visible row is denied, and the row's Balance later becomes the response's limit.
        var allowed = request.AllCustomers ? null : await customers.ReadAsync(new(null, 1, 1, "all", "all", null, null, "code", false, null, null, null, JsonSerializer.Serialize(new[] { new { field="id", @operator="eq", value=request.CustomerId.ToString() } }), null, null), ct); if (allowed is not null && allowed.Items.Count != 1) throw new ErpAccessDeniedException();
        var access = await menu.CariYetkileriniYukleAsync(ct);
        // Checked after the permission load and before any connection is opened, so a user without
        // movement rights never reaches the query.
        if (!await identities.CanReadCustomerMovementsAsync(menu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        // Scope filters raw CariHareketleri rows and so feeds #base; later grid filters work on
        // the computed columns of #base instead.
        string scope = request.AllCustomers ? "h.SirketKodu=@company" : "h.CariId=@customer AND h.SirketKodu=@company";
        // @customer is added in both modes but only referenced by the single-customer scope.
        command.Parameters.AddWithValue("@customer", request.CustomerId); command.Parameters.AddWithValue("@company", menu.SirketNo);
        // Passes null for unrestricted users so no department condition is added; otherwise the
        // permitted departments restrict the rows.
        scope += CustomerFinancialReader.DepartmentScope(command, access.Unrestricted ? null : access.Departments);
        if (request.AllCustomers) scope += CustomerMovementScope.AllCustomers(command, access);
        bool skipCardInvoiceAccounting = false, blockedEnabled = false, addUnbilled = false;
        // A missing company row is treated as denied. Setting 0 hides rows with GirisCikisKodu 0;
        // addUnbilled is true only when setting 3 is false or null and setting 4 is true.
        await using (var system = menu.SistemBaglantisiOlustur()) { await system.OpenAsync(ct); await using var company = new SqlCommand("SELECT IptalHareketlerGorunmesin,KapalıFaturadaKrediKartıOtomatikMuhasebelesmesin,AlisFaturaUyusmazlikAktif,SatisIrsaliyelerCariyeIslensin,CariHareketToplamlarindaFaturalanmamisIrsaliyeGoster FROM dbo.Sirketler WHERE ID=@id", system); company.Parameters.AddWithValue("@id", menu.AktifSirket.Id); await using var settingsReader = await company.ExecuteReaderAsync(ct); if (!await settingsReader.ReadAsync(ct)) throw new ErpAccessDeniedException(); if (!settingsReader.IsDBNull(0) && settingsReader.GetBoolean(0)) scope += " AND h.GirisCikisKodu<>0"; skipCardInvoiceAccounting = !settingsReader.IsDBNull(1) && settingsReader.GetBoolean(1); blockedEnabled = !settingsReader.IsDBNull(2) && settingsReader.GetBoolean(2); addUnbilled = (settingsReader.IsDBNull(3) || !settingsReader.GetBoolean(3)) && !settingsReader.IsDBNull(4) && settingsReader.GetBoolean(4); }
        if (request.Visibility == "normal") scope += " AND (h.GizliBelge IS NULL OR h.GizliBelge<>1)";
        if (request.Visibility == "hidden") scope += " AND (h.GizliBelge IS NULL OR h.GizliBelge<>0)";
        // Actual column names of dbo.CariHareketleri are read so a grid column with no explicit
        // expression is selected only if it exists in this database.
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase); await using (var column = new SqlCommand("SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.CariHareketleri')", connection)) { await using var reader = await column.ExecuteReaderAsync(ct); while (await reader.ReadAsync(ct)) known.Add(reader.GetString(0)); }
        const string debit = "COALESCE(h.Borc,0)", credit = "COALESCE(h.Alacak,0)";
        // Computed columns keyed by source field; these win over a raw h.[column] of the same name
        // when the select list is built.
        var expressions = new Dictionary<string, string> {
            ["CKodu"] = "c.Kodu", ["CAdi"] = "c.Adi", ["PKodu"] = "p.Kodu", ["PAdi"] = "p.Adi", ["ProjeKodu"] = "pr.Kodu", ["ProjeAdi"] = "pr.Adi", ["DovizTuruYazi"] = "COALESCE(d.[MerkezBankasıKodu],N'TRY')", ["DovizTuruYaziRapor"] = "COALESCE(dr.[MerkezBankasıKodu],N'TRY')",
            ["TuruSozel"] = "CASE h.Turu WHEN 1 THEN N'Nakit Tahsilat' WHEN 2 THEN N'Kredi Kartı Tahsilatı' WHEN 5 THEN N'Yemek Çeki Tahsilatı' WHEN 6 THEN N'Cari Alacak Fişi' WHEN 10 THEN N'Nakit Cari Hesap Ödemesi' WHEN 11 THEN N'Kredi Kartı İle Ödeme' WHEN 12 THEN N'Çek İle Ödeme' WHEN 16 THEN N'Cari Borç Fişi' WHEN 21 THEN N'Alım Faturası' WHEN 22 THEN N'Müstahsil Makbuzu' WHEN 23 THEN N'Toptan Satış İade Faturası' WHEN 24 THEN N'Alınan Hizmet Faturası' WHEN 25 THEN N'Alınan Serbest Meslek Makbuzu' WHEN 26 THEN N'Alım İade faturası' WHEN 27 THEN N'Perakande Satış Fişi' WHEN 28 THEN N'Toptan Satış Faturası' WHEN 29 THEN N'Verilen Hizmet Faturası' WHEN 30 THEN N'Kesilen Serbest Meslek Makbuzu' WHEN 38 THEN N'Dekont Fişi' WHEN 39 THEN N'Kooperatif Tahsilatı' WHEN 40 THEN N'İstasyon Veresiye Fişi' WHEN 41 THEN N'Demirbaş Alım Belgesi' WHEN 45 THEN N'Demirbaş Satış Belgesi' WHEN 48 THEN N'Satış İrsaliyesi Ödemeli' WHEN 49 THEN N'Veresiye Fişi Ödemeli' WHEN 61 THEN N'Çek Giriş Bordrosu (Müşteri Çeki)' WHEN 62 THEN N'Çek Çıkış Bordrosu (Borç Çeki)' WHEN 63 THEN N'Çek İade Bordrosu Müşteri Çeki İşlem' WHEN 64 THEN N'Çek İade Bordrosu Borç Çeki İşlem' WHEN 65 THEN N'Senet Giriş Bordrosu (Müşteri Senedi)' WHEN 66 THEN N'Senet Çıkış Bordrosu (Borç Senedi)' WHEN 67 THEN N'Senet İade Bordrosu Müşteri Senedi İşlem' WHEN 68 THEN N'Senet İade Bordrosu Borç Senedi İşlem' WHEN 69 THEN N'Çek İade Bordrosu Ciro Çeki İşlem' WHEN 70 THEN N'' WHEN 71 THEN N'Gelen Havale' WHEN 72 THEN N'Gelen Eft' WHEN 73 THEN N'Gönderilen Havale' WHEN 74 THEN N'Gönderilen Eft' WHEN 75 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı)' WHEN 76 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi)' WHEN 77 THEN N'Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..' WHEN 78 THEN N'Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..' WHEN 44 THEN N'Akreditif Ödemesi' WHEN 80 THEN N'' WHEN 81 THEN N'' WHEN 85 THEN N'Kur Farkı Fişi' WHEN 90 THEN N'Devirden Giriş Fişi' WHEN 91 THEN N'Virman Fişi' WHEN 92 THEN N'Planlanan Ödeme Fişi' WHEN 261 THEN N'Sözleşme Kaydı' WHEN 262 THEN N'Sözleşme Diğer Alacaklar' WHEN 318 THEN N'Dental Tedavi Fişi' WHEN 3 THEN N'' WHEN 4 THEN N'' WHEN 7 THEN N'' WHEN 8 THEN N'' WHEN 9 THEN N'' WHEN 13 THEN N'' WHEN 14 THEN N'' WHEN 15 THEN N'' WHEN 17 THEN N'' WHEN 18 THEN N'' WHEN 19 THEN N'' WHEN 20 THEN N'' WHEN 46 THEN N'' WHEN 47 THEN N'' WHEN 50 THEN N'' ELSE N'' END",
            ["DovizKuruRapor"] = "h.RaporlamaDovizKuru", ["DovizTutar"] = "CASE WHEN h.DovizTuru IS NULL OR h.DovizTuru=1 THEN h.Tutar ELSE h.DovizTutar END",
            ["Bakiye"] = request.AllCustomers ? "CAST(NULL AS decimal(38,8))" : $"SUM({debit}-{credit}) OVER(ORDER BY h.Tarih,h.ID ROWS UNBOUNDED PRECEDING)", ["DovizBorc"] = Foreign("Borc", "DovizTuru", "DovizTutar"), ["DovizAlacak"] = Foreign("Alacak", "DovizTuru", "DovizTutar"), ["DovizBorcRapor"] = Foreign("Borc", "RaporlamaDovizTuru", "RaporlamaDovizTutar"), ["DovizAlacakRapor"] = Foreign("Alacak", "RaporlamaDovizTuru", "RaporlamaDovizTutar"),
            ["HareketModulSozel"] = "CASE h.HareketModul WHEN 1 THEN N'Malzemeler' WHEN 2 THEN N'Cariler' WHEN 3 THEN N'Faturalar' WHEN 4 THEN N'Kasa' WHEN 5 THEN N'Sipariş' WHEN 6 THEN N'Çek Senet' WHEN 7 THEN N'Banka' WHEN 8 THEN N'Kredi Kartı' WHEN 9 THEN N'Üretim' WHEN 10 THEN N'Demirbaş' WHEN 15 THEN N'Mobil Satış' WHEN 16 THEN N'Web Satış' WHEN 26 THEN N'CRM' WHEN 31 THEN N'Dental Klinik' WHEN 38 THEN N'Dekont' ELSE N'' END",
            ["BankaHesabi"] = "CASE WHEN h.HareketModul=7 THEN (SELECT TOP(1) a.HesapAdi FROM dbo.BankaHareketleri bh JOIN dbo.BankaHesaplari a ON a.ID=bh.BankaId WHERE bh.ID=h.HareketBelgeId) END",
            ["SubeKodu"] = "CASE WHEN h.HareketModul=3 THEN (SELECT TOP(1) s.Kodu FROM dbo.Belgeler b JOIN dbo.CariSube s ON s.CariSubeId=b.CariSubeId WHERE b.BelgeId=h.HareketBelgeId) END",
            ["SubeAdi"] = "CASE WHEN h.HareketModul=3 THEN (SELECT TOP(1) s.Adi FROM dbo.Belgeler b JOIN dbo.CariSube s ON s.CariSubeId=b.CariSubeId WHERE b.BelgeId=h.HareketBelgeId) END"
        };
        // The latest mismatch row by Id decides the status; without that feature the column stays
        // as empty text so the select list keeps the same columns.
        if (blockedEnabled) expressions["BlokeDurumu"] = "CASE WHEN h.HareketModul=3 AND h.HareketBelgeId>0 AND h.Turu BETWEEN 21 AND 24 THEN COALESCE((SELECT TOP(1) CASE WHEN u.OdemeBloklu=1 OR u.Durum=1 THEN N'Bloke' WHEN u.Durum=2 THEN N'Serbest' ELSE N'Kontrol Edildi' END FROM dbo.AlisFaturaUyusmazlik u WHERE u.SirketKodu=h.SirketKodu AND u.BelgeId=h.HareketBelgeId ORDER BY u.Id DESC),N'Kontrol Edilmedi') ELSE N'' END";
        else expressions["BlokeDurumu"] = "N''";
        // Sent as a parameter and not inlined, so the module 8 branch below reads the company
        // switch at run time.
        command.Parameters.AddWithValue("@skipCardInvoiceAccounting", skipCardInvoiceAccounting);
        // Each HareketModul value looks up Muhasebelesti in its own source table by
        // HareketBelgeId; unlisted modules give false.
        expressions["MuhasebeLesti"] = "CASE h.HareketModul WHEN 2 THEN (SELECT TOP(1) Muhasebelesti FROM dbo.CariHareketFisleri WHERE ID=h.HareketBelgeId) WHEN 3 THEN (SELECT TOP(1) Muhasebelesti FROM dbo.Belgeler WHERE BelgeId=h.HareketBelgeId) WHEN 4 THEN (SELECT TOP(1) Muhasebelesti FROM dbo.KasaFisleri WHERE ID=h.HareketBelgeId) WHEN 6 THEN (SELECT TOP(1) Muhasebelesti FROM dbo.CekSenetBordrolari WHERE ID=h.HareketBelgeId) WHEN 7 THEN (SELECT TOP(1) bf.Muhasebelesti FROM dbo.BankaHareketleri bh JOIN dbo.BankaFisleri bf ON bf.ID=bh.BankaFisId WHERE bh.ID=h.HareketBelgeId) WHEN 8 THEN CASE WHEN @skipCardInvoiceAccounting=0 AND EXISTS(SELECT 1 FROM dbo.Belgeler WHERE PesinKartHarcamaId=h.HareketBelgeId) THEN (SELECT TOP(1) Muhasebelesti FROM dbo.Belgeler WHERE PesinKartHarcamaId=h.HareketBelgeId) ELSE (SELECT TOP(1) CASE WHEN d.Id IS NOT NULL THEN d.Muhasebelesti ELSE kh.Muhasebelesti END FROM dbo.KrediKartHarcama kh LEFT JOIN dbo.BankaHareketleri bh ON bh.HareketModul=38 AND (bh.ID=kh.BankaHareketId OR bh.KrediKartiHarcamaFisId=kh.HarcamaId) LEFT JOIN dbo.DekontFisleri d ON d.Id=bh.HareketBelgeId WHERE kh.HarcamaId=h.HareketBelgeId) END WHEN 38 THEN (SELECT TOP(1) Muhasebelesti FROM dbo.DekontFisleri WHERE Id=h.HareketBelgeId) ELSE CAST(0 AS bit) END";
        // Partitioned by currency so each currency keeps its own running total; a null DovizTuru
        // is grouped with 1.
        expressions["DovizliBakiye"] = request.AllCustomers ? "CAST(NULL AS decimal(38,8))" : $"SUM(({expressions["DovizBorc"]})-({expressions["DovizAlacak"]})) OVER(PARTITION BY COALESCE(h.DovizTuru,1) ORDER BY h.Tarih,h.ID ROWS UNBOUNDED PRECEDING)";
        expressions["DovizliBakiyeRapor"] = request.AllCustomers ? "CAST(NULL AS decimal(38,8))" : $"SUM(({expressions["DovizBorcRapor"]})-({expressions["DovizAlacakRapor"]})) OVER(PARTITION BY COALESCE(h.RaporlamaDovizTuru,1) ORDER BY h.Tarih,h.ID ROWS UNBOUNDED PRECEDING)";
        // Each grid column uses its explicit expression, else the raw column if it exists, else a
        // NULL placeholder whose field is listed in unavailable. Boolean columns become N'Evet',
        // N'Hayır' or empty text. DinamikYuruyenBakiye is left out because the final query
        // computes it.
        var unavailable = new List<string>(); var selected = columns.Where(c => c.Field != "DinamikYuruyenBakiye").Select(c => { string expression = expressions.GetValueOrDefault(c.SourceField) ?? (known.Contains(c.SourceField) ? "h.[" + c.SourceField + "]" : null!); if (expression is null) { expression = "CAST(NULL AS nvarchar(100))"; unavailable.Add(c.Field); } if (c.Format == "boolean") expression = $"CASE WHEN {expression}=1 THEN N'Evet' WHEN {expression}=0 THEN N'Hayır' ELSE N'' END"; return expression + " AS [" + c.Field + "]"; }).ToArray();
        // Filter SQL is built against #filtered's field names and its values are added as
        // parameters on the same command.
        string where = GridSqlFilters.Build(request.Filters, command, fields);
        // To is made exclusive by adding one day, so every time on the last chosen day still
        // matches Tarih<@to.
        if (request.From is not null) { where += " AND Tarih>=@from"; command.Parameters.Add("@from", SqlDbType.Date).Value = request.From.Value.ToDateTime(TimeOnly.MinValue); } if (request.To is not null) { where += " AND Tarih<@to"; command.Parameters.Add("@to", SqlDbType.Date).Value = request.To.Value.ToDateTime(TimeOnly.MinValue).AddDays(1); }
        // The trimmed term is matched as a substring in any of eight columns, each converted to
        // text with null treated as empty.
        if (!string.IsNullOrWhiteSpace(request.Search)) { command.Parameters.Add("@search", SqlDbType.NVarChar, 100).Value = request.Search.Trim(); where += " AND (" + string.Join(" OR ", new[] { "No", "BelgeNo", "Aciklama", "TuruSozel", "CAdi", "CKodu", "PAdi", "ProjeAdi" }.Select(f => "CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),[" + f + "]),N''))>0")) + ")"; }
        // Sort names are limited to the validated field map; id is added as a tiebreaker so paging
        // stays stable when sort values repeat.
        string order = "[" + request.Sort + "] " + (request.Descending ? "DESC" : "ASC") + (request.Sort == "id" ? "" : ",id " + (request.Descending ? "DESC" : "ASC"));
        // Page 3 with PageSize 50 gives @skip 100 and @take 50, i.e. rows 101 to 150.
        command.Parameters.AddWithValue("@skip", (request.Page - 1) * request.PageSize); command.Parameters.AddWithValue("@take", request.PageSize);
        // Staging through #base lets filters and search refer to computed aliases such as
        // TuruSozel. The count and totals cover every filtered row, while DinamikYuruyenBakiye
        // follows the requested sort over the filtered set, not the page alone.
        command.CommandText = $"SELECT {string.Join(',', selected)} INTO #base FROM dbo.CariHareketleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId LEFT JOIN dbo.ProjeKodlari pr ON pr.Id=h.ProjeId LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru LEFT JOIN dbo.Dovizturleri dr ON dr.DovizTuru=h.RaporlamaDovizTuru WHERE {scope}; SELECT * INTO #filtered FROM #base WHERE {where}; SELECT COUNT(*),COALESCE(SUM(Borc),0),COALESCE(SUM(Alacak),0) FROM #filtered; SELECT *,SUM(COALESCE(Borc,0)-COALESCE(Alacak,0)) OVER(ORDER BY {order} ROWS UNBOUNDED PRECEDING) DinamikYuruyenBakiye FROM #filtered ORDER BY {order} OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
        // GizliBelge is compared with N'Evet' because boolean-format columns were already turned
        // into text in the select list.
        command.CommandText += " SELECT DovizTuruYazi currency,SUM(COALESCE(DovizBorc,0)) debit,SUM(COALESCE(DovizAlacak,0)) credit,SUM(COALESCE(DovizBorc,0)-COALESCE(DovizAlacak,0)) balance,SUM(COALESCE(Borc,0)) localDebit,SUM(COALESCE(Alacak,0)) localCredit,SUM(COALESCE(Borc,0)-COALESCE(Alacak,0)) localBalance,SUM(CASE WHEN GizliBelge<>N'Evet' THEN COALESCE(Borc,0)-COALESCE(Alacak,0) ELSE 0 END) normalBalance,SUM(CASE WHEN GizliBelge=N'Evet' THEN COALESCE(Borc,0)-COALESCE(Alacak,0) ELSE 0 END) hiddenBalance FROM #filtered GROUP BY DovizTuruYazi ORDER BY currency;";
        // Currency amounts divide by DovizKuru only when it exceeds 1: Borc 500 at rate 25 gives
        // 20, while a rate of 0.5 leaves 500 unchanged.
        command.CommandText += " SELECT COALESCE(NULLIF(ProjeAdi,N''),N'Projesiz') name,ProjeKodu code,SUM(COALESCE(Borc,0)/CASE WHEN DovizKuru>1 THEN DovizKuru ELSE 1 END) currencyDebit,SUM(COALESCE(Alacak,0)/CASE WHEN DovizKuru>1 THEN DovizKuru ELSE 1 END) currencyCredit,SUM((COALESCE(Borc,0)-COALESCE(Alacak,0))/CASE WHEN DovizKuru>1 THEN DovizKuru ELSE 1 END) currencyBalance,SUM(COALESCE(Borc,0)) debit,SUM(COALESCE(Alacak,0)) credit,SUM(COALESCE(Borc,0)-COALESCE(Alacak,0)) balance FROM #filtered GROUP BY ProjeAdi,ProjeKodu ORDER BY name;";
        command.CommandText += " SELECT Turu code,TuruSozel name,COUNT(*) count,SUM(COALESCE(Borc,0)+COALESCE(Alacak,0)) totalLocal,SUM(COALESCE(DovizTutar,0)) totalCurrency,SUM(COALESCE(Borc,0)) debit,SUM(COALESCE(Alacak,0)) credit,SUM(COALESCE(Borc,0)-COALESCE(Alacak,0)) balance FROM #filtered GROUP BY Turu,TuruSozel ORDER BY name;";
        command.CommandText += " SELECT DovizTuruYaziRapor currency,SUM(COALESCE(DovizBorcRapor,0)) debit,SUM(COALESCE(DovizAlacakRapor,0)) credit,SUM(COALESCE(DovizBorcRapor,0)-COALESCE(DovizAlacakRapor,0)) balance,SUM(COALESCE(Borc,0)) localDebit,SUM(COALESCE(Alacak,0)) localCredit,SUM(COALESCE(Borc,0)-COALESCE(Alacak,0)) localBalance,SUM(CASE WHEN GizliBelge<>N'Evet' THEN COALESCE(Borc,0)-COALESCE(Alacak,0) ELSE 0 END) normalBalance,SUM(CASE WHEN GizliBelge=N'Evet' THEN COALESCE(Borc,0)-COALESCE(Alacak,0) ELSE 0 END) hiddenBalance FROM #filtered GROUP BY DovizTuruYaziRapor ORDER BY currency;";
        // The first result set is an aggregate, so it always has exactly one row, even when
        // nothing matched.
        await using var result = await command.ExecuteReaderAsync(ct); await result.ReadAsync(ct); int total = result.GetInt32(0); decimal totalDebit = result.GetDecimal(1), totalCredit = result.GetDecimal(2); await result.NextResultAsync(ct);
        // Each page row also gets "balance", copied from the Bakiye column.
        var items = new List<Dictionary<string, object?>>(); while (await result.ReadAsync(ct)) { var output = new Dictionary<string, object?>(); for (int i = 0; i < result.FieldCount; i++) output[result.GetName(i)] = result.IsDBNull(i) ? null : result.GetValue(i); output["balance"] = output["Bakiye"]; items.Add(output); }
        // Moves to the next result set and reads it; if there is none it returns an empty list.
        // The call order must follow the SELECT order in the batch.
        async Task<List<Dictionary<string, object?>>> ReadSection() { var output = new List<Dictionary<string, object?>>(); if (await result.NextResultAsync(ct)) while (await result.ReadAsync(ct)) { var row = new Dictionary<string, object?>(); for (int i = 0; i < result.FieldCount; i++) row[result.GetName(i)] = result.IsDBNull(i) ? null : result.GetValue(i); output.Add(row); } return output; }
        // The reader is closed before ReadExtras opens its own connection.
        var currencies = await ReadSection(); var projects = await ReadSection(); var types = await ReadSection(); var reportCurrencies = await ReadSection(); await result.DisposeAsync();
        // Extras exist only per customer; all-customers mode gets zeros, dispatch marked as not
        // included and empty lists.
        var extras = request.AllCustomers ? new MovementExtras(0, 0, false, Array.Empty<Dictionary<string, object?>>(), Array.Empty<Dictionary<string, object?>>()) : await ReadExtras(request, access, addUnbilled, ct);
        // Unbilled dispatches are grouped by type and added to the currency summary as extra rows
        // marked kind "dispatch", with the same debit, credit and balance fields as real currency
        // rows.
        foreach (var group in extras.Dispatches.GroupBy(row => row["type"])) {
            // Gross is the summed debit and net the summed credit of the group, so the row's
            // balance is gross minus net.
            var first = group.First(); decimal gross = group.Sum(row => Convert.ToDecimal(row["debit"])), net = group.Sum(row => Convert.ToDecimal(row["credit"]));
            currencies.Add(new() {
                ["currency"] = first["name"], ["debit"] = gross, ["credit"] = net, ["balance"] = gross - net,
                ["localDebit"] = gross, ["localCredit"] = net, ["localBalance"] = gross - net,
                ["normalBalance"] = group.Where(row => row["hidden"] is not true).Sum(row => Convert.ToDecimal(row["balance"])),
                ["hiddenBalance"] = group.Where(row => row["hidden"] is true).Sum(row => Convert.ToDecimal(row["balance"])),
                ["kind"] = "dispatch"
            });
        }
        // The running balance is only reported as available in single-customer mode; limit is null
        // when no customer row was fetched.
        return new { items, total, balanceAvailable = !request.AllCustomers, totals = new { debit = totalDebit, credit = totalCredit, balance = totalDebit - totalCredit }, limit = allowed?.Items[0].Balance, block = new { enabled = blockedEnabled }, extras, summaries=new{currencies,projects,types,reportCurrencies}, unavailableColumns=unavailable };
    }
    /// <summary>
    /// Gives a customer's approved, unbilled jobs and, when includeDispatch is set, unbilled
    /// dispatch documents, both limited to the permitted departments.
    /// </summary>
    private async Task<MovementExtras> ReadExtras(MovementRequest request, CustomerAccess access, bool includeDispatch, CancellationToken ct) {
        await using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        await using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", menu.SirketNo); command.Parameters.AddWithValue("@customer", request.CustomerId);
        // One parameter per department is always added, even when unrestricted, so the IN lists
        // below can refer to @dep0, @dep1 and so on.
        for (int i = 0; i < access.Departments.Count; i++) command.Parameters.AddWithValue("@dep" + i, access.Departments[i]);
        // Unrestricted adds no condition, an empty department list adds 1=0 so no rows match, and
        // otherwise the alias's BolumKodu must be one of the department parameters.
        string Department(string alias) => access.Unrestricted ? "" : access.Departments.Count == 0 ? " AND 1=0" : " AND " + alias + ".BolumKodu IN (" + string.Join(',', access.Departments.Select((_, i) => "@dep" + i)) + ")";
        // Each job's amount sums its detail lines; jobs not billed yet (Faturalandi null or not 1)
        // and approved are included.
        command.CommandText = "SELECT f.Id id,f.Kodu code,f.Adi name,f.BaslamaTarihi date,COALESCE(SUM(d.Tutar),0) amount FROM dbo.IsTanimlari f JOIN dbo.IsTanimDetaylari d ON d.IsTanimId=f.Id WHERE f.SirketKodu=@company AND f.CariHesapId=@customer AND (f.Faturalandi<>1 OR f.Faturalandi IS NULL) AND f.Onaylandi=1" + Department("f") + " GROUP BY f.Id,f.Kodu,f.Adi,f.BaslamaTarihi ORDER BY f.Id;";
        var jobs = new List<Dictionary<string, object?>>(); await using (var reader = await command.ExecuteReaderAsync(ct)) {
            while (await reader.ReadAsync(ct)) { var output = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) output[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); jobs.Add(output); }
        }
        var dispatches = new List<Dictionary<string, object?>>();
        // Visibility is applied with the same conditions Read uses on movements, so the dispatch
        // list matches the grid's hidden filter.
        if (includeDispatch) { string hidden = request.Visibility == "normal" ? " AND (f.GizliBelge IS NULL OR f.GizliBelge<>1)" : request.Visibility == "hidden" ? " AND (f.GizliBelge IS NULL OR f.GizliBelge<>0)" : "";
            // Types 18 and 16 count as debit and 11 and 13 as credit with a negative balance: a
            // type 13 document of 200 gives debit 0, credit 200, balance -200. Only documents with
            // Durumu 0 and no FaturaId are read.
            command.CommandText = "SELECT f.Id id,f.Tarih date,f.No code,f.BelgeNo documentNo,f.Turu type,CASE f.Turu WHEN 18 THEN N'Satış İrsaliyeleri TRY' WHEN 13 THEN N'Toptan Satış İade İrsaliyeleri TRY' WHEN 11 THEN N'Alım İrsaliyeleri TRY' WHEN 16 THEN N'Alım İade İrsaliyeleri TRY' END name,CASE WHEN f.Turu IN(18,16) THEN COALESCE(f.GenelToplam,0) ELSE 0 END debit,CASE WHEN f.Turu IN(11,13) THEN COALESCE(f.GenelToplam,0) ELSE 0 END credit,COALESCE(f.GenelToplam,0)*CASE WHEN f.Turu IN(11,13) THEN -1 ELSE 1 END balance,f.GizliBelge hidden FROM dbo.MalzemeFisleri f WHERE f.SirketKodu=@company AND f.CariId=@customer AND f.Durumu=0 AND (f.FaturaId=0 OR f.FaturaId IS NULL) AND f.Turu IN(11,13,16,18)" + Department("f") + hidden + " ORDER BY f.Tarih,f.Id";
            // The command is reused with new text; the jobs reader was closed by its using block
            // before this runs.
            await using var reader2 = await command.ExecuteReaderAsync(ct); while (await reader2.ReadAsync(ct)) { var output = new Dictionary<string, object?>(); for (int i = 0; i < reader2.FieldCount; i++) output[reader2.GetName(i)] = reader2.IsDBNull(i) ? null : reader2.GetValue(i); dispatches.Add(output); }
        }
        // PendingWork is the sum of job amounts and PendingDispatch the sum of the signed dispatch
        // balances; both are 0 when a list is empty.
        return new MovementExtras(jobs.Sum(row => Convert.ToDecimal(row["amount"])), dispatches.Sum(row => Convert.ToDecimal(row["balance"])), includeDispatch, jobs, dispatches);
    }
    /// <summary>
    /// Returned as extras in Read's response; Jobs and Dispatches hold rows keyed by SQL alias.
    /// </summary>
    internal sealed record MovementExtras(decimal PendingWork, decimal PendingDispatch, bool DispatchIncluded, IReadOnlyList<Dictionary<string, object?>> Jobs, IReadOnlyList<Dictionary<string, object?>> Dispatches);
    /// <summary>
    /// Gives the foreign-currency debit or credit expression used for DovizBorc, DovizAlacak and
    /// their reporting versions.
    /// </summary>
    internal static string Foreign(string side, string currency, string amount) => CustomerMovementSqlPresentation.Foreign(side, currency, amount);
}
