/*
 * Reads invoice lists, line items, stored e-documents and audit records for a company. When the
 * platform is unconfigured or forced to demo, it serves demo data instead. `Read` is the central
 * step. It validates the request, loads company options and the user's price-hiding flag from the
 * system database, and probes the company database schema so missing columns become typed NULLs.
 * It then runs one SQL batch that returns counts, totals, one page of rows, currency groups and
 * monthly counts. `Details`, `ElectronicXml` and `RecordInfo` first call `Read` with an
 * id-equality filter to reuse its scoping and price checks, and `RecordDetail` goes through
 * `RecordInfo`. `Schema` and `Rows` are shared helpers.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

/// <summary>
/// Every company-database path goes through `Read` first, and `Read` calls `menu.YukleAsync`. That
/// load has to happen before `menu.AktifKullanici`, `SirketNo` or the connection factories are
/// used.
/// </summary>
internal sealed class SqlInvoiceReader(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Source field names treated as price data, compared case-insensitively. When the user's price
    /// flag is set, these columns come back as NULL, sorting or filtering on them is refused, and
    /// totals and currency sums are withheld.
    /// </summary>
    internal static readonly HashSet<string> Sensitive = new(StringComparer.OrdinalIgnoreCase)
    {
        "Pesin","Brut","Isk","Net","Masraf","Kdv","EkKdv","GenelToplam","DovizKuru",
        "DovizGenelToplam","GenelIsk1","GenelIskTutar1","DovizliNavlunTutari",
        "DovizliSigortaTutari","Maliyet","KarZarar","YuvarlamaTutari","BrmFiyati",
        "GenelTutar","Isk1","Isk2","Isk3","Isk4","Isk5","Isk6"
    };

    /// <summary>
    /// Builds the `Turu` code list for a kind; any kind other than "sales" gets the purchase list.
    /// With both flags false, sales gives [7,8,9,3] and purchases give [1,2,4,6]. With
    /// `salesReturnsInPurchases` true, sales gives [7,8,9] and purchases give [1,2,4,3,6]. For
    /// every flag combination, code 3 and code 6 each land in exactly one of the two lists.
    /// </summary>
    internal static int[] Types(string kind, bool salesReturnsInPurchases, bool purchaseReturnsInSales)
        => kind == "sales"
            ? [7, 8, 9, .. !salesReturnsInPurchases ? new[] { 3 } : [], .. purchaseReturnsInSales ? new[] { 6 } : []]
            : [.. new[] { 1, 2, 4 }, .. salesReturnsInPurchases ? new[] { 3 } : [], .. !purchaseReturnsInSales ? new[] { 6 } : []];
    /// <summary>
    /// When true, `Read` and `Details` answer from `DemoInvoices` without opening a connection,
    /// `ElectronicXml` refuses, and `RecordInfo` returns a fixed placeholder.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// SQL CASE giving a display label for each `Turu` code used in `Types`; any other code yields
    /// an empty string. Used as the `TurAdi` expression.
    /// </summary>
    private static string TypeCase =>
        "CASE b.Turu WHEN 1 THEN N'Alım Faturası' WHEN 2 THEN N'Müstahsil Alım Faturası' " +
        "WHEN 3 THEN N'Toptan Satış İade Faturası' WHEN 4 THEN N'Alınan Hizmet Faturası' " +
        "WHEN 6 THEN N'Alım İade Faturası' WHEN 7 THEN N'Perakende Satış Fişi' " +
        "WHEN 8 THEN N'Toptan Satış Faturası' WHEN 9 THEN N'Verilen Hizmet Faturası' ELSE N'' END";

    /// <summary>
    /// Returns one page plus summaries. The page size is 1 to 100 rows, and a request outside the
    /// validated ranges throws `ArgumentException` before any database work.
    /// </summary>
    internal async Task<InvoicePage> Read(string kind, InvoiceRequest request, CancellationToken ct)
    {
        var columns = InvoiceScreen.Get(kind).Columns;
        // Maps each grid field to the value type `GridFilters` and `GridSqlFilters` expect. "id"
        // is added so the id-equality filter used by `Details`, `ElectronicXml` and `RecordInfo`
        // passes validation.
        var fields = columns.ToDictionary(c => c.Field, c => c.Format == "number" ? "number" : "text");
        fields["id"] = "number";
        // `Sort` must be a known field because it is inserted into ORDER BY as a bracketed name.
        // `To` may not be `DateOnly.MaxValue` because the date clause below adds one day to it.
        // `Type` 0 means no single-type filter.
        if (request.Page is < 1 or > 100000 || request.PageSize is < 1 or > 100
            || request.Search?.Length > 100 || !fields.ContainsKey(request.Sort)
            || (request.From is { } from && request.To is { } to && from > to)
            || request.To == DateOnly.MaxValue || request.Status is not ("all" or "pending" or "delivery" or "control" or "archive")
            || request.Visibility is not ("all" or "normal" or "hidden") || request.Type is < 0 or > 9)
            throw new ArgumentException("Fatura sorgusu geçersiz.");
        // Date columns accept only empty, notEmpty and dateRanges, or eq/neq with a value in
        // yyyy-MM-dd form. Any other operator, such as "gt", is rejected.
        var filters = GridFilters.Parse(request.Filters, fields);
        foreach (var gridFilter in filters)
        {
            var column = columns.FirstOrDefault(c => c.Field == gridFilter.Field);
            if (column?.Format == "date" && gridFilter.Operator is not ("empty" or "notEmpty" or "dateRanges")
                && (!DateOnly.TryParseExact(gridFilter.Value, "yyyy-MM-dd", out _) || gridFilter.Operator is not ("eq" or "neq")))
                throw new ArgumentException("Tarih filtresi geçersiz.");
        }
        // Demo mode returns only after validation, so demo requests are held to the same input
        // rules.
        if (Demo) return DemoInvoices.Read(kind, request, columns);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici;
        // The permission code depends on the kind; the result decides department and
        // authorization-code scoping below.
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, kind == "sales" ? "2-2-1" : "3-2-1");
        // Admins never query the price flag, so for them `hidePrices` stays false.
        var salesReturns = false; var purchaseReturns = false; var hidePrices = false; var blocked = false;
        await using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            // Company options live in the system database's `Sirketler` row for the active
            // company, not in the company database.
            await using (var options = new SqlCommand("SELECT SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun,AlisFaturaUyusmazlikAktif FROM dbo.Sirketler WHERE ID=@id", system) { CommandTimeout = settings.CommandTimeoutSeconds })
            {
                options.Parameters.AddWithValue("@id", menu.AktifSirket.Id);
                await using (var r = await options.ExecuteReaderAsync(ct))
                {
                    // No `Sirketler` row for the active company means access is refused.
                    if (!await r.ReadAsync(ct)) throw new ErpAccessDeniedException();
                    // A NULL option column is read as false.
                    salesReturns = !r.IsDBNull(0) && r.GetBoolean(0);
                    purchaseReturns = !r.IsDBNull(1) && r.GetBoolean(1);
                    blocked = !r.IsDBNull(2) && r.GetBoolean(2);
                }
                if (!user.Admin)
                {
                    // Reuses the same command and its `@id` parameter, swapping the text and
                    // setting the value to the user id. A NULL or DBNull result counts as prices
                    // visible.
                    options.CommandText = "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id";
                    options.Parameters["@id"].Value = user.Id;
                    hidePrices = await options.ExecuteScalarAsync(ct) is var value && value is not null and not DBNull && Convert.ToBoolean(value);
                }
            }
        }
        // With prices hidden, a request that sorts or filters on a sensitive column is refused
        // rather than run.
        if (hidePrices && (columns.Any(c => c.Field == request.Sort && Sensitive.Contains(c.SourceField))
            || filters.Any(f => columns.Any(c => c.Field == f.Field && Sensitive.Contains(c.SourceField))))) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Only the listed tables are probed. The helpers below emit the literal "NULL" when a
        // table or column is absent, and that text is later detected to mark fields unavailable.
        var schema = await Schema(connection, ct, InvoiceSchemaTables);
        string H(string field) => schema.TryGetValue("Belgeler", out var c) && c.Contains(field) ? "b.[" + field + "]" : "NULL";
        string C(string field) => schema.TryGetValue("Cariler", out var c) && c.Contains(field) ? "c.[" + field + "]" : "NULL";
        // Builds a correlated TOP(1) lookup. For example,
        // `V("Plasiyer","PlasiyerId","PlasiyerId","Adi")` gives `(SELECT TOP(1) l.[Adi] FROM
        // dbo.[Plasiyer] l WHERE l.[PlasiyerId]=b.[PlasiyerId])`. `company` adds a `SirketKodu`
        // match only when the lookup table has that column. If the table, key, value or foreign
        // column is missing, it yields "NULL".
        string V(string table, string key, string foreign, string value, bool company = false)
            => schema.TryGetValue(table, out var c) && c.Contains(key) && c.Contains(value) && schema.TryGetValue("Belgeler", out var b) && b.Contains(foreign)
                ? $"(SELECT TOP(1) l.[{value}] FROM dbo.[{table}] l WHERE l.[{key}]=b.[{foreign}]{(company && c.Contains("SirketKodu") ? " AND l.SirketKodu=b.SirketKodu" : "")})" : "NULL";
        // Expressions for source fields that are not plain `Belgeler` columns; other fields fall
        // back to `H`. `BlokeDurumu` is computed only when the company option is on and the
        // dispute table has `BelgeId`; the newest dispute row by Id decides the label, with a
        // fixed fallback when there is none. `ResmiCariAdi` takes the alternate customer's name
        // only when both header columns allow it.
        var map = new Dictionary<string, string>
        {
            ["CariKodu"] = C("Kodu"), ["CariAdi"] = C("Adi"), ["CariAdi2"] = C("Adi2"), ["CariYetkiKodu"] = C("YetkiKodu"),
            ["VergiNo"] = C("VergiNo"), ["TckNo"] = C("TckNo"), ["VergiDaire"] = C("VergiDaire"),
            ["DurumKodu"] = H("Durumu"), ["DurumuYazi"] = "CASE b.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END",
            ["TurAdi"] = TypeCase, ["DovizTuruYazi"] = V("Dovizturleri", "DovizTuru", "DovizTuru", "MerkezBankasıKodu"),
            ["Sube"] = V("CariSube", "CariSubeId", "CariSubeId", "Adi"), ["PlasiyerAdi"] = V("Plasiyer", "PlasiyerId", "PlasiyerId", "Adi"),
            ["IlkProjeKodu"] = V("ProjeKodlari", "Id", "IlkProjeId", "Kodu"), ["IlkProjeAdi"] = V("ProjeKodlari", "Id", "IlkProjeId", "Adi"),
            ["PersonelKodu"] = V("Personel", "PersonelId", "PersonelId", "Kodu"), ["PersonelAdi"] = V("Personel", "PersonelId", "PersonelId", "Adi"),
            ["BankaKodu"] = V("BankaHesaplari", "ID", "BankaId", "HesapKodu"), ["BankaAdi"] = V("BankaHesaplari", "ID", "BankaId", "HesapAdi"),
            ["Bolum"] = V("Bolumler", "BolumKodu", "BolumKodu", "Adi", true), ["AmbarKodu"] = V("MalzemeAmbarlari", "ID", "AmbarId", "AmbarKodu"), ["AmbarAdi"] = V("MalzemeAmbarlari", "ID", "AmbarId", "Adi"),
            ["LeasingAlanCari"] = V("Cariler", "CariId", "LeasingAlanCariId", "Adi", true), ["BayiAdi"] = V("BayiClientTanimlari", "Id", "BayiClientId", "Adi"), ["IhracatNo"] = V("DisTicaretIhracatFisleri", "Id", "IhracatId", "No"),
            ["IthalatNo"] = V("DisTicaretIthalatFisleri", "Id", "IthalatId", "No"), ["YuklemeEmriNo"] = V("YuklemeEmirleri", "Id", "YuklemeemirId", "No"), ["YuklemeEmriAdi"] = V("YuklemeEmirleri", "Id", "YuklemeemirId", "Aciklama"),
            ["Yazdirildi"] = "CASE WHEN b.YazdirlimaSayisi>0 THEN 1 ELSE 0 END",
            ["BlokeDurumu"] = blocked && schema.TryGetValue("AlisFaturaUyusmazlik", out var dispute) && dispute.Contains("BelgeId")
                ? "COALESCE((SELECT TOP(1) CASE WHEN u.OdemeBloklu=1 OR u.Durum=1 THEN N'Bloke' WHEN u.Durum=2 THEN N'Serbest' ELSE N'Kontrol Edildi' END FROM dbo.AlisFaturaUyusmazlik u WHERE u.SirketKodu=b.SirketKodu AND u.BelgeId=b.BelgeId ORDER BY u.Id DESC),N'Kontrol Edilmedi')" : "N''",
            ["ResmiCariAdi"] = $"CASE WHEN {H("ResmiFaturaFarkli")}=1 AND {H("ResmiFaturaCariId")}>0 THEN {V("Cariler", "CariId", "ResmiFaturaCariId", "Adi", true)} ELSE {C("Adi")} END",
            ["DbsBaglantiBilgisi"] = schema.TryGetValue("BankaDbsKayitlari", out var dbs) && dbs.Contains("BelgeId")
                ? "CASE WHEN EXISTS(SELECT 1 FROM dbo.BankaDbsKayitlari dbs WHERE dbs.BelgeId=b.BelgeId AND dbs.TanimId IS NOT NULL) THEN N'Dbs Bağlantısı Var' ELSE N'Dbs Kayıtlı Değil' END" : "NULL"
        };
        // Loading-order fields read the newest matching `YuklemeemirBelgeleri` row (by Id when
        // that column exists) for `BelgeTuru` 0 in the same company. `YuklendiDurumu` needs the
        // `Yuklendi` column; the other two need their own column.
        foreach (var field in new[] { "YuklendiDurumu", "YukleyenAdiSoyadi", "YuklemeTarihi" })
        {
            var value = field == "YuklendiDurumu" ? "CASE WHEN l.Yuklendi=1 THEN N'Yüklendi' ELSE N'Bekliyor' END" : "l.[" + field + "]";
            map[field] = schema.TryGetValue("YuklemeemirBelgeleri", out var l)
                && l.Contains(field == "YuklendiDurumu" ? "Yuklendi" : field)
                ? $"(SELECT TOP(1) {value} FROM dbo.YuklemeemirBelgeleri l WHERE l.BelgeTuru=0 AND l.BelgeId=b.BelgeId AND l.SirketKodu=b.SirketKodu{(l.Contains("Id") ? " ORDER BY l.Id DESC" : "")})"
                : "NULL";
        }
        // Grid fields with no source column, returned to the caller so it can tell missing data
        // from empty data.
        var unavailable = new List<string>();
        // `id` is the paging tiebreaker and the target of id filters; `customerId` is always
        // returned alongside it.
        var select = new List<string> { "b.BelgeId AS id", "b.CariId AS customerId" };
        foreach (var column in columns)
        {
            var value = map.GetValueOrDefault(column.SourceField) ?? H(column.SourceField);
            // Recorded before any masking, so it reflects whether the source exists, not what the
            // user may see.
            if (value == "NULL") unavailable.Add(column.Field);
            // For non-admins, cost and profit show as zero whether or not the column exists. Once
            // this replaces a "NULL", the typed-NULL branch below no longer applies.
            if (!user.Admin && column.SourceField is "Maliyet" or "KarZarar") value = "CAST(0 AS decimal(28,6))";
            // Hidden prices take precedence and become a typed NULL. Otherwise a bare NULL is cast
            // to the column's format, so the `#invoices` column created by SELECT INTO gets a type
            // matching that format.
            if (hidePrices && Sensitive.Contains(column.SourceField)) value = "CAST(NULL AS decimal(28,6))";
                else if (value == "NULL") value = column.Format == "number" ? "CAST(NULL AS decimal(28,6))" : column.Format == "date" ? "CAST(NULL AS datetime2)" : "CAST(NULL AS nvarchar(500))";
            // Booleans become label text and text fields become nvarchar(max), so grid filters and
            // search compare strings.
            if (column.Format == "boolean") value = $"CASE WHEN {value}=1 THEN N'Evet' WHEN {value}=0 THEN N'Hayır' ELSE N'' END";
            else if (column.Format == "text") value = "CONVERT(nvarchar(max)," + value + ")";
            select.Add(value + " AS [" + column.Field + "]");
        }
        // One command carries the whole batch; `Q`, the filters and the paging all add their
        // parameters to it.
        await using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        // Turns a list into parameter names. For example, ["A","B"] with "dep" gives
        // "@dep0,@dep1". An empty list gives "", and more than 500 entries is refused.
        string Q(IReadOnlyList<string> list, string prefix)
        {
            if (list.Count > 500) throw new ErpAccessDeniedException();
            return string.Join(',', list.Select((value, i) =>
            {
                var name = "@" + prefix + i;
                command.Parameters.AddWithValue(name, value);
                return name;
            }));
        }
        command.Parameters.AddWithValue("@company", menu.SirketNo);
        var types = Types(kind, salesReturns, purchaseReturns);
        // The type codes come from `Types` as integers, so they are inlined. Each document must
        // also have a matching `Bolumler` row in the same company.
        var scope = $"b.SirketKodu=@company AND b.Turu IN ({string.Join(',', types)}) AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.BolumKodu=b.BolumKodu AND bo.SirketKodu=b.SirketKodu)";
        if (!access.Unrestricted)
        {
            var departments = Q(access.Departments, "dep");
            var codes = Q(access.Codes, "code");
            // A restricted user with no departments sees nothing (1=0). For each of the document
            // and customer authorization codes, NULL or empty is allowed; otherwise the code must
            // be in the user's list. With no codes, only the NULL-or-empty test remains.
            scope += " AND " + (departments.Length > 0 ? "b.BolumKodu IN (" + departments + ")" : "1=0");
            foreach (var field in new[] { "b.YetkiKodu", "c.YetkiKodu" })
                scope += $" AND ({field} IS NULL OR {field}=N''{(codes.Length > 0 ? $" OR {field} IN ({codes})" : "")})";
        }
        // Captured before the record, date, type, status and visibility clauses, so the monthly
        // counts cover the user's whole authorized set.
        var customerFilterScope = scope;
        // An id-equality filter is also pushed into the base query, so single-record lookups do
        // not fill `#invoices` with every row. The same filter still runs again through
        // `GridSqlFilters`.
        if (filters.FirstOrDefault(f => f.Field == "id" && f.Operator == "eq") is { } exact && int.TryParse(exact.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var recordId))
        { command.Parameters.Add("@recordId", SqlDbType.Int).Value = recordId; scope += " AND b.BelgeId=@recordId"; }
        if (request.From is not null) { scope += " AND b.Tarih>=@from"; command.Parameters.AddWithValue("@from", request.From.Value.ToDateTime(TimeOnly.MinValue)); }
        // The end date is exclusive of the next midnight. A `To` of day D gives `b.Tarih < D+1
        // 00:00`, which includes all of day D.
        if (request.To is not null) { scope += " AND b.Tarih<@to"; command.Parameters.AddWithValue("@to", request.To.Value.AddDays(1).ToDateTime(TimeOnly.MinValue)); }
        // A code that is not in the type list returns nothing, because both the list clause and
        // this clause must hold.
        if (request.Type != 0) { scope += " AND b.Turu=@type"; command.Parameters.AddWithValue("@type", request.Type); }
        scope += request.Status switch { "pending" => " AND (b.Arsivlendi IS NULL OR b.Arsivlendi=0)", "delivery" => " AND (b.EbelgeTamamlandi IS NULL OR b.EbelgeTamamlandi=0)", "control" => " AND (b.KontrolEdildi IS NULL OR b.KontrolEdildi=0)", "archive" => " AND b.Arsivlendi=1", _ => "" };
        // "normal" compares `GizliBelge` with 0 and "hidden" with 1; rows where it is NULL are
        // kept in both cases.
        if (request.Visibility != "all") scope += " AND (b.GizliBelge IS NULL OR b.GizliBelge=" + (request.Visibility == "hidden" ? 1 : 0) + ")";
        // The resulting text refers to `#invoices` column aliases (the grid field names), not to
        // base table columns.
        var filter = GridSqlFilters.Build(request.Filters, command, fields);
        // Order matters. The empty test is first rewritten to IS NULL, because a datetime column
        // cannot be compared with N''. Only then is every reference wrapped in CONVERT(date,...),
        // so eq and neq match whole days.
        foreach (var column in columns.Where(c => c.Format == "date"))
            filter = filter.Replace($"([{column.Field}] IS NULL OR [{column.Field}]=N'')", "([" + column.Field + "] IS NULL)")
                .Replace("[" + column.Field + "]", "CONVERT(date,[" + column.Field + "])");
        // Substring search over the grid columns `No`, `BelgeNo`, `CariKodu`, `CariAdi` and
        // `Aciklama`, which must therefore exist among the screen's fields.
        if (!string.IsNullOrWhiteSpace(request.Search)) { filter += " AND (CHARINDEX(@search,COALESCE(No,N'')+N' '+COALESCE(BelgeNo,N'')+N' '+COALESCE(CariKodu,N'')+N' '+COALESCE(CariAdi,N'')+N' '+COALESCE(Aciklama,N''))>0)"; command.Parameters.AddWithValue("@search", request.Search); }
        // For example, page 3 with size 50 skips 100 rows.
        command.Parameters.AddWithValue("@offset", (request.Page - 1) * request.PageSize);
        command.Parameters.AddWithValue("@size", request.PageSize);
        // The two SELECT INTO statements return no result set. The four result sets that follow
        // are the count and totals, the sorted page (tiebroken by id for stable paging), the
        // currency groups, and the monthly counts over `customerFilterScope`. The sums reference
        // the grid fields `Brut`, `Isk`, `Net`, `Kdv`, `GenelToplam`, `DovizGenelToplam` and
        // `DovizTuruYazi`.
        command.CommandText = $"SELECT {string.Join(',', select)} INTO #invoices FROM dbo.Belgeler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE {scope};SELECT * INTO #filtered FROM #invoices WHERE {filter}; SELECT COUNT(*),COALESCE(SUM(Brut),0),COALESCE(SUM(Isk),0),COALESCE(SUM(Net),0),COALESCE(SUM(Kdv),0),COALESCE(SUM(GenelToplam),0) FROM #filtered;SELECT * FROM #filtered ORDER BY [{request.Sort}] {(request.Descending ? "DESC" : "ASC")},id {(request.Descending ? "DESC" : "ASC")} OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY; SELECT DovizTuruYazi currency,COUNT(*) count,COALESCE(SUM(DovizGenelToplam),0) amount,COALESCE(SUM(GenelToplam),0) localAmount FROM #filtered GROUP BY DovizTuruYazi;SELECT YEAR(b.Tarih) [year],MONTH(b.Tarih) [month],COUNT(*) [count] FROM dbo.Belgeler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE {customerFilterScope} AND b.Tarih IS NOT NULL GROUP BY YEAR(b.Tarih),MONTH(b.Tarih);";
        await using var reader = await command.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY always returns exactly one row, even when no invoice
        // matches.
        await reader.ReadAsync(ct); var total = reader.GetInt32(0);
        object? totals = hidePrices ? null : new { brut = reader.GetDecimal(1), isk = reader.GetDecimal(2), net = reader.GetDecimal(3), kdv = reader.GetDecimal(4), amount = reader.GetDecimal(5) };
        // Each `NextResultAsync` call must follow the statement order of the batch above.
        await reader.NextResultAsync(ct); var items = await Rows(reader, ct);
        await reader.NextResultAsync(ct); var currencies = await Rows(reader, ct);
        if (hidePrices) currencies.Clear();
        await reader.NextResultAsync(ct); var customerTotals = await Rows(reader, ct);
        // Other methods read `pricesVisible` back out of this capabilities object through JSON, so
        // that property name is relied upon.
        return new(items, total, false, totals, currencies, unavailable, new
        {
            pricesVisible = !hidePrices,
            sensitiveFields = hidePrices ? columns.Where(c => Sensitive.Contains(c.SourceField)).Select(c => c.Field).ToArray() : Array.Empty<string>(),
            cost = user.Admin,
            returnTypes = types,
            checkedBlocked = blocked,
            overdue = false
        }, customerTotals);
    }

    /// <summary>
    /// Maps each table name to its column set, both case-insensitive. A null `tables` reads every
    /// dbo table, and an empty array reads none (1=0). Names are passed as parameters and resolved
    /// with `QUOTENAME` inside `OBJECT_ID`. Missing tables are simply absent from the dictionary.
    /// </summary>
    internal static async Task<Dictionary<string, HashSet<string>>> Schema(SqlConnection connection, CancellationToken ct, string[]? tables = null)
    {
        await using var command = new SqlCommand("SELECT t.name,c.name FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=N'dbo'", connection);
        if (tables is not null)
        {
            var names = tables.Select((table, i) => { var name = "@schemaTable" + i; command.Parameters.Add(name, SqlDbType.NVarChar, 128).Value = table; return name; }).ToArray();
            command.CommandText += names.Length == 0 ? " AND 1=0" : " AND t.object_id IN (" + string.Join(',', names.Select(name => "OBJECT_ID(N'dbo.'+QUOTENAME(" + name + "))")) + ")";
        }
        // The hint is appended last so it follows any table filter.
        command.CommandText += " OPTION(MAXDOP 1)";
        await using var r = await command.ExecuteReaderAsync(ct);
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        while (await r.ReadAsync(ct))
        {
            // The first time a table name is seen, its column set is created.
            if (!result.TryGetValue(r.GetString(0), out var columns)) result[r.GetString(0)] = columns = new(StringComparer.OrdinalIgnoreCase);
            columns.Add(r.GetString(1));
        }
        return result;
    }

    /// <summary>
    /// Tables probed by `Read` and `Details`; lookups against tables outside this list always
    /// resolve to NULL.
    /// </summary>
    private static readonly string[] InvoiceSchemaTables =
    [
        "AlisFaturaUyusmazlik", "BankaDbsKayitlari", "BankaHesaplari", "BayiClientTanimlari", "Belgeler",
        "BelgeDetaylari", "Bolumler", "Cariler", "CariSube", "DisTicaretIhracatFisleri", "DisTicaretIthalatFisleri",
        "Dovizturleri", "MalzemeAmbarlari",
        "Personel", "Plasiyer", "ProjeKodlari", "YuklemeemirBelgeleri", "YuklemeEmirleri"
    ];

    /// <summary>
    /// Reads only the remaining rows of the current result set, keyed by column name with DBNull
    /// turned into null. It does not advance to the next result set.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Rows(SqlDataReader reader, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    internal async Task<object> Details(string kind, int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Fatura seçin.");
        InvoiceScreen.Get(kind);
        if (Demo) return DemoInvoices.Details(kind, id);
        // A one-row `Read` filtered by id applies the same company, type, department,
        // authorization-code and price rules as the grid. Status "all", type 0 and visibility
        // "all" remove the optional narrowing.
        var page = await Read(kind, new(1, 1, "Tarih", false, null, JsonSerializer.Serialize(new[] { new { field = "id", @operator = "eq", value = id.ToString() } }), null, null, "all", 0, "all"), ct);
        // If the grid would not show the invoice, its lines are not shown either.
        if (page.Items.Count != 1) throw new ErpAccessDeniedException();
        var header = page.Items[0];
        var hidden = !JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var schema = await Schema(connection, ct, InvoiceSchemaTables);
        var cols = InvoiceScreen.Detail(kind).Columns;
        var unavailable = new List<string>();
        var select = new List<string> { "d.ID AS id" };
        foreach (var column in cols)
        {
            // Item code and name come from the joined `Malzemeler`; other fields come from
            // `BelgeDetaylari` when present, else NULL.
            var field = column.SourceField == "MalzemeKodu" ? "m.Kodu" : column.SourceField == "MalzemeAdi" ? "m.Adi" : schema.TryGetValue("BelgeDetaylari", out var c) && c.Contains(column.SourceField) ? "d.[" + column.SourceField + "]" : "NULL";
            if (field == "NULL") unavailable.Add(column.Field);
            if (hidden && Sensitive.Contains(column.SourceField)) field = "CAST(NULL AS decimal(28,6))";
            select.Add(field + " AS [" + column.Field + "]");
        }
        // Fetches one row beyond the 5000-line limit, so an overflow can be detected instead of
        // silently cut off.
        await using var command = new SqlCommand("SELECT TOP(5001) " + string.Join(',', select) + " FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId WHERE d.BelgeId=@id AND d.Turu<10 ORDER BY d.ID", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var items = await Rows(reader, ct);
        // Refuses rather than returning a partial list.
        if (items.Count > 5000) throw new ArgumentException("Fatura 5.000 kalemi aşıyor; kısmi önizleme gösterilmedi.");
        return new { header, items, columns = cols, unavailable, page.Capabilities };
    }

    internal async Task<byte[]> ElectronicPdf(string kind, int id, CancellationToken ct)
    {
        // The PDF is rendered from `ElectronicXml`'s result, so every check there applies to PDFs
        // as well.
        var pdf = await HtmlPdfRenderer.Render(IncomingInvoiceViewer.Render(await ElectronicXml(kind, id, ct), false), configuration, ct);
        return pdf;
    }

    internal async Task<byte[]> ElectronicXml(string kind, int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Fatura seçin.");
        if (Demo) throw new CardRuleException("Örnek ortamda kayıtlı e-belge bulunmuyor.", StatusCodes.Status409Conflict);
        // Enforce the currently saved invoice scope and price authorization again immediately
        // before reading a stored document. A user cannot export an invoice the grid hides.
        var @scoped = await Read(kind, new(1, 1, "Tarih", false, null, JsonSerializer.Serialize(new[] { new { field = "id", @operator = "eq", value = id.ToString() } }), null, null, "all", 0, "all"), ct);
        // Unlike `Details`, export also requires prices to be visible.
        if (@scoped.Items.Count != 1 || !JsonSerializer.SerializeToElement(@scoped.Capabilities).GetProperty("pricesVisible").GetBoolean())
            throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation with HOLDLOCK keeps the header, customer and department rows read
        // here locked until commit. Any exception disposes the transaction without committing.
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var rows = await SqlRowReader.Read(connection, tx, "SELECT b.No,b.Turu,b.CariId,b.BolumKodu,b.YetkiKodu,c.YetkiKodu CariYetkiKodu,c.VergiNo,c.TckNo FROM dbo.Belgeler b WITH(HOLDLOCK) LEFT JOIN dbo.Cariler c WITH(HOLDLOCK) ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.BelgeId=@id AND b.SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WITH(HOLDLOCK) WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu)", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo));
        // Re-check relation access at transactional document time. The grid capability was a
        // separate decision made earlier; UBL access is a separate authorization boundary.
        var header = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var number = Convert.ToString(header["No"]) ?? "";
        var type = Convert.ToInt32(header["Turu"]);
        // The number and type must match the grid row read moments earlier, which requires the
        // grid to expose fields named `No` and `Turu`; otherwise the caller is asked to refresh.
        if (number != Convert.ToString(@scoped.Items[0]["No"]) || type != Convert.ToInt32(@scoped.Items[0]["Turu"]))
            throw new CardRuleException("Fatura değişti. Listeyi yenileyin.", StatusCodes.Status409Conflict);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, kind == "sales" ? "2-2-1" : "3-2-1");
        if (!access.Unrestricted)
        {
            // Repeats the SQL scoping in code: the department must be in the list, and each
            // non-empty authorization code must be in the user's codes.
            if (!access.Departments.Contains(Convert.ToString(header["BolumKodu"]) ?? "")
                || new[] { "YetkiKodu", "CariYetkiKodu" }.Any(field => !string.IsNullOrEmpty(Convert.ToString(header[field])) && !access.Codes.Contains(Convert.ToString(header[field]))))
                throw new ErpAccessDeniedException();
        }
        // Type codes above 5 read the outgoing table, limited to rows flagged `GibeGonderildi`.
        // For example, 8 reads outgoing and 3 reads incoming.
        var outgoing = type > 5;
        var table = outgoing ? "Efaturalar" : "EfaturalarGelen";
        // TOP(101) is enough to detect more than 100 candidates.
        var candidates = await SqlRowReader.Read(connection, tx, "SELECT TOP(101) UUID,XmlUbl FROM dbo.[" + table + "] WITH(HOLDLOCK) WHERE SirketKodu=@company AND FaturaNo=@number" + (outgoing ? " AND GibeGonderildi=1" : ""), settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@number", number));
        if (candidates.Count > 100) throw new CardRuleException("E-belge numarası birden fazla kayıtla eşleşiyor. İlgili kayıtların doğrulanması gerekiyor.", StatusCodes.Status409Conflict);
        // The tax id falls back to `TckNo` when `VergiNo` is empty. If both are empty, no
        // candidate can match.
        var vendorTax = Convert.ToString(header["VergiNo"])?.Trim();
        if (string.IsNullOrEmpty(vendorTax)) vendorTax = Convert.ToString(header["TckNo"])?.Trim();
        var matches = new List<byte[]>();
        foreach (var row in candidates)
        {
            // Candidates without stored XML bytes are skipped.
            if (row["XmlUbl"] is not byte[] stored || stored.Length == 0) continue;
            try
            {
                var xml = IncomingInvoiceUbl.Decode(stored);
                var document = IncomingInvoiceUbl.Parse(xml);
                // Never export an artifact merely because it contains the list number. The stored UUID,
                // document number and cari vergi kimliği must agree.
                if (document.Number != number || !Guid.TryParse(document.Uuid, out var parsedUuid)
                    || !Guid.TryParse(Convert.ToString(row["UUID"]), out var activeUuid) || parsedUuid != activeUuid) continue;
                // Outgoing documents are matched on the receiver's tax id and incoming ones on the
                // supplier's.
                var documentVendorTax = outgoing ? document.ReceiverTaxId : document.SupplierTaxId;
                if (string.IsNullOrEmpty(vendorTax) || documentVendorTax.Trim() != vendorTax) continue;
                matches.Add(xml);
            }
            catch (Exception ex) when (ex is ArgumentException or System.Xml.XmlException or InvalidDataException) { }
        }
        // Exactly one verified match is required; none and several get different messages.
        if (matches.Count != 1) throw new CardRuleException(matches.Count == 0 ? "Fatura numarası, ETTN ve cari vergi kimliğiyle doğrulanmış kayıtlı e-belge bulunamadı." : "Birden fazla e-belge eşleşiyor. İlgili kayıtların doğrulanması gerekiyor.", StatusCodes.Status409Conflict);
        // The commit happens only after a single match is confirmed.
        await tx.CommitAsync(ct);
        return matches[0];
    }

    internal async Task<object> RecordInfo(string kind, int id, int page, string? search, CancellationToken ct)
    {
        // The log is paged 50 rows at a time, with the same page and search limits as `Read`.
        if (id <= 0 || page is < 1 or > 100000 || search?.Length > 100) throw new ArgumentException("Kayıt bilgisi sorgusu geçersiz.");
        // `DemoInvoices.Details` runs for its own id handling, and the placeholder is marked
        // restricted.
        if (Demo) { DemoInvoices.Details(kind, id); return new { createdBy = "Demo · Web App", createdAt = (DateTime?)null, modifiedBy = "", modifiedAt = (DateTime?)null, items = Array.Empty<object>(), total = 0, restricted = true }; }
        var page2 = await Read(kind, new(1, 1, "Tarih", false, null, JsonSerializer.Serialize(new[] { new { field = "id", @operator = "eq", value = id.ToString() } }), null, null, "all", 0, "all"), ct);
        // Audit data requires both grid visibility and visible prices.
        if (page2.Items.Count != 1 || !JsonSerializer.SerializeToElement(page2.Capabilities).GetProperty("pricesVisible").GetBoolean()) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var command = new SqlCommand("SELECT EkleyenKullaniciAdiSoyadi,EklemeZamani,DuzeltenKullaniciAdiSoyadi,DuzeltmeZamani FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", menu.SirketNo);
        object? createdBy, createdAt, modifiedBy, modifiedAt;
        await using (var r = await command.ExecuteReaderAsync(ct))
        {
            if (!await r.ReadAsync(ct)) throw new ErpAccessDeniedException();
            static object? Nice(int i, SqlDataReader r) => r.IsDBNull(i) ? null : r.GetValue(i);
            createdBy = Nice(0, r); createdAt = Nice(1, r); modifiedBy = Nice(2, r); modifiedAt = Nice(3, r);
        }
        // Shared by the count and page queries. An empty `@search` disables the text test, which
        // is why a null search is passed as "".
        var scope = " FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=3 AND ProgramNo=0 AND KayitId=@id AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)";
        command.Parameters.AddWithValue("@search", search ?? "");
        // The same command is reused, so `@id`, `@company` and `@search` carry over. `@offset` is
        // added only after the count. For example, page 2 gives offset 50.
        command.CommandText = "SELECT COUNT(*)" + scope; var total = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        command.Parameters.AddWithValue("@offset", (page - 1) * 50);
        command.CommandText = "SELECT Id id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user]" + scope + " ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY";
        await using var rl = await command.ExecuteReaderAsync(ct);
        var items = await Rows(rl, ct);
        return new { createdBy, createdAt, modifiedBy, modifiedAt, items, total, restricted = false };
    }

    internal async Task<InvoiceRecordDetail> RecordDetail(string kind, int id, int logId, CancellationToken ct)
    {
        if (logId <= 0) throw new ArgumentException("İşlem kaydı geçersiz.");
        // `RecordInfo` is called only for its authorization checks. In demo mode it returns
        // without throwing, so demo is refused explicitly afterwards.
        await RecordInfo(kind, id, 1, null, ct);
        if (Demo) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The log row must belong to this record, module, program and company, so a foreign log id
        // yields access denied.
        await using var command = new SqlCommand("SELECT Header,Details,OncekiHaliHtml FROM dbo.Log WHERE Id=@log AND KayitId=@id AND ModuleNo=3 AND ProgramNo=0 AND SirketKodu=@company", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@log", logId); command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", menu.SirketNo);
        await using var r = await command.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) throw new ErpAccessDeniedException();
        var before = r.IsDBNull(2) ? null : (byte[])r[2];
        // The limit is 16,777,216 bytes. Decoding happens only for non-empty content.
        if (before?.Length > 16 * 1024 * 1024) throw new ArgumentException("Arşiv 16 MB sınırını aşıyor; ilgili kayıtların doğrulanması gerekiyor.");
        var html = before is { Length: > 0 } ? RecordAuditHtml.Decode(before) : null;
        // The HTML link is returned only when an earlier-state HTML body exists.
        return new(r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
            html, html is null ? null : $"/api/invoices/{kind}/{id}/record-info/{logId}/html");
    }
}
