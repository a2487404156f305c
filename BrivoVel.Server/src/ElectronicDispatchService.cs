/*
 * Serves three electronic dispatch grids (incoming, outgoing and to-send), archive file downloads
 * and the loading of incoming records for import. Mode turns the kind string into a form, a
 * warehouse code, a table and the grid columns. Authorize loads the menu and checks the user, and
 * FiscalYear adds an optional year limit. Read and File call these two in that order before they
 * open the company connection, because FiscalYear reads the active company from the loaded menu.
 * RenderArchive checks that the archived UBL's UUID matches the row, and IncomingRow and
 * ImportDocument load and validate an incoming row inside a caller's transaction.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;

namespace BrivoVel.Server;

internal sealed class ElectronicDispatchService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is set. Read then
    /// returns an empty payload and File answers 404 without touching SQL.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Read, File and Authorize call this first, so an unknown kind fails with ArgumentException
    /// before any database work.
    /// </summary>
    internal static (string Form, string Warehouse, string Table, ScreenColumn[] Columns) Mode(string kind) => kind switch
    {
        "incoming" => ("FormGelenEirsaliyeler", "16-6-1", "EIrsaliyelerGelen", ElectronicDispatchScreen.Incoming),
        "outgoing" => ("FormGidenEirsaliye", "16-6-2", "EIrsaliyeler", ElectronicDispatchScreen.Outgoing),
        "send" => ("FormEirsaliyeGonder", "16-6-3", "MalzemeFisleri", ElectronicDispatchScreen.Send),
        _ => throw new ArgumentException("E-irsaliye modu geçersiz.")
    };
    /// <summary>
    /// Returns the user's customer access limited to the mode's warehouse code. Non-admin users are
    /// refused when their user row is missing or duplicated, or when it has the price and amount
    /// fields flag set.
    /// </summary>
    internal async Task<CustomerAccess> Authorize(string kind, CancellationToken ct)
    {
        var mode = Mode(kind);
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, mode.Warehouse);
        if (!menu.AktifKullanici.Admin)
        {
            using var c = menu.SistemBaglantisiOlustur();
            await c.OpenAsync(ct);
            var rows = await SqlRowReader.Read(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user", settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
            if (rows.Count != 1 || rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        }
        return access;
    }
    private async Task<int?> FiscalYear(string kind, CancellationToken ct)
    {
        if (kind != "incoming") return null;
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT GelenEfaturaSadeceMaliYilKayitlariGorunsun FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        return rows[0].GetValueOrDefault("GelenEfaturaSadeceMaliYilKayitlariGorunsun") is true ? menu.AktifSirket.Year : null;
    }
    internal async Task<object> Read(string kind, ElectronicDispatchRequest input, CancellationToken ct)
    {
        var mode = Mode(kind);
        // Gives each grid field a filter type: number columns are "number" and everything else is
        // "text". It also serves as the sort whitelist, and "id" is added so the grid can sort by
        // it.
        var fields = mode.Columns.ToDictionary(f => f.Field, hc => hc.Format == "number" ? "number" : "text"); fields["id"] = "number";
        // Sort is pasted into ORDER BY, so it must be a known field. To equal to MaxValue is
        // refused because AddDays(1) would overflow later. The unread and unsaved statuses exist
        // only for incoming, errors only for outgoing, the send kind allows only "all", and
        // IncludeSent is valid only for send.
        if (input.Page is < 1 or > 100000 || input.PageSize is < 1 or > 100 || !fields.ContainsKey(input.Sort) || input.Search?.Length > 100 || input.From > input.To || input.To == DateOnly.MaxValue || input.Status is not ("all" or "unread" or "unprinted" or "unsaved" or "errors") || (kind != "incoming" && input.Status is ("unread" or "unsaved")) || (kind != "outgoing" && input.Status == "errors") || (kind == "send" && input.Status != "all") || kind != "send" && input.IncludeSent)
            throw new ArgumentException("E-irsaliye sorgusu geçersiz.");
        var filters = GridFilters.Parse(input.Filters, fields);
        // Date-column filters other than empty, notEmpty and dateRanges must use eq or neq with a
        // yyyy-MM-dd value.
        foreach (var f in filters.Where(f => mode.Columns.Any(c => c.Field == f.Field && c.Format == "date"))) if (f.Operator is not ("empty" or "notEmpty" or "dateRanges") && (!DateOnly.TryParseExact(f.Value, "yyyy-MM-dd", out _) || f.Operator is not ("eq" or "neq"))) throw new ArgumentException("E-irsaliye tarih filtresi geçersiz.");
        // Demo mode answers after validation but before authorization, so bad input still fails in
        // demo.
        if (Demo) return new { items = Array.Empty<object>(), total = 0, columns = mode.Columns, form = mode.Form, demo = true, layoutOwner = "demo", sent = false, year = false };
        var access = await Authorize(kind, ct);
        var year = await FiscalYear(kind, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Reads the real column names of the mode's table, ignoring case, so Column can replace
        // any grid field the table lacks with NULL.
        var available = (await SqlRowReader.Read(c, null, "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@table)", settings.CommandTimeoutSeconds, ct, ("@table", "dbo." + mode.Table))).Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!available.Contains("Id") || !available.Contains("SirketKodu")) throw new CardRuleException("E-irsaliye ERP tablosu bulunamadı.");
        var expressions = new Dictionary<string, string>();
        // For the send kind, some grid fields are computed from the joined accounts c and rc or
        // from lookup subqueries, instead of being read straight from b.
        if (kind == "send")
        {
            expressions["CariKodu"] = "c.Kodu";
            // Shows the official account's name only when ResmiFarkli=1 and ResmiCariId is
            // positive; otherwise it shows the regular account's name.
            expressions["CariAdi"] = "CASE WHEN b.ResmiFarkli=1 AND ISNULL(b.ResmiCariId,0)>0 THEN rc.Adi ELSE c.Adi END";
            expressions["TurAdi"] = "CASE b.Turu WHEN 18 THEN N'Toptan Satış İrsaliyesi' WHEN 17 THEN N'Konsinye Satış İrsaliyesi' WHEN 15 THEN N'Konsinye Alım İade İrsaliyesi' WHEN 16 THEN N'Alım İade İrsaliyesi' WHEN 20 THEN N'Ambar Depolar Arası Transfer Fişi' END";
            expressions["DurumuYazi"] = "N'Geçerli'";
            expressions["DurumKodu"] = Column("Durumu");
            expressions["DovizTuruYazi"] = "(SELECT TOP(1) d.[MerkezBankasıKodu] FROM dbo.Dovizturleri d WHERE d.DovizTuru=b.DovizTuru)";
            expressions["PlasiyerAdi"] = "(SELECT TOP(1) p.Adi FROM dbo.Plasiyer p WHERE p.PlasiyerId=b.PlasiyerId AND p.SirketKodu=b.SirketKodu)";
            // Department names live in the system database. Its catalog name is bracketed with "]"
            // doubled so it can be used as a three-part name prefix.
            var system = "[" + new SqlConnectionStringBuilder(settings.SystemConnectionString).InitialCatalog.Replace("]", "]]") + "]";
            expressions["Bolum"] = "(SELECT TOP(1) d.Adi FROM " + system + ".dbo.Bolumler d WHERE d.BolumKodu=b.BolumKodu AND d.SirketKodu=b.SirketKodu)";
            expressions["Sube"] = "(SELECT TOP(1) s.Adi FROM dbo.CariSube s WHERE s.CariSubeId=b.CariSubeId AND s.SirketKodu=b.SirketKodu)";
        }
        using var q = new SqlCommand("", c) { CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@search", input.Search ?? "");
        q.Parameters.AddWithValue("@from", input.From is { } fromDate ? fromDate.ToDateTime(TimeOnly.MinValue) : DBNull.Value);
        // The upper bound is exclusive and set to midnight of the day after To, so the query's
        // "<@until" still includes all of To's day.
        q.Parameters.AddWithValue("@until", input.To is { } t ? t.AddDays(1).ToDateTime(TimeOnly.MinValue) : DBNull.Value);
        q.Parameters.AddWithValue("@year", year is { } y ? y : DBNull.Value);
        // The outgoing grid lists only rows already sent (GibeGonderildi=1).
        var where = "b.SirketKodu=@company" + (kind == "outgoing" ? " AND b.GibeGonderildi=1" : "");
        if (kind == "send")
        {
            var system = "[" + new SqlConnectionStringBuilder(settings.SystemConnectionString).InitialCatalog.Replace("]", "]]") + "]";
            where += " AND b.Turu IN(15,16,17,18,20) AND b.Durumu=0 AND b.Eirsaliye=1 AND ISNULL(b.GizliBelge,0)=0 AND EXISTS(SELECT 1 FROM " + system + ".dbo.Bolumler department WHERE department.BolumKodu=b.BolumKodu AND department.SirketKodu=b.SirketKodu)";
            if (!input.IncludeSent) where += " AND ISNULL(b.GibeGonderildi,0)=0";
            // A restricted user's departments become @dep0, @dep1 and so on. An empty list adds
            // "1=0", so that user sees nothing.
            if (!access.Unrestricted) { var d = access.Departments.Select((value, i) => { var p = "@dep" + i; q.Parameters.AddWithValue(p, value); return p; }).ToArray(); where += d.Length == 0 ? " AND 1=0" : " AND b.BolumKodu IN(" + string.Join(',', d) + ")"; }
            where += " AND (ISNULL(b.CariId,0)=0 OR c.CariId IS NOT NULL) AND (ISNULL(b.ResmiFarkli,0)=0 OR ISNULL(b.ResmiCariId,0)=0 OR rc.CariId IS NOT NULL)";
        }
        // String uses the send-mode expression when there is one and Column otherwise. Column
        // emits b.[field] only for columns that exist, else NULL, so a missing column yields an
        // empty grid cell instead of a SQL error.
        string String(string field) => (expressions.GetValueOrDefault(field) ?? Column(field)) + " AS [" + field + "]";
        string Column(string field) => available.Contains(field) ? "b.[" + field + "]" : "NULL";
        var fieldsOut = "b.Id AS id," + string.Join(',', mode.Columns.Select(col => String(col.Field)));
        var extra = kind == "send" ? " LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu LEFT JOIN dbo.Cariler rc ON rc.CariId=b.ResmiCariId AND rc.SirketKodu=b.SirketKodu" : "";
        var date = kind == "send" ? "Tarih" : "TarihSaat";
        var stateFilter = input.Status switch { "unread" => "ISNULL(Okundu,0)=0", "unprinted" => "ISNULL(Yazdirildi,0)=0", "unsaved" => "ISNULL(Kaydedildi,0)=0", "errors" => "HataAldi=1", _ => "1=1" };
        if (kind == "outgoing") fieldsOut += "," + Column("Yazdirildi") + " AS Yazdirildi";
        // Search works on the projected names inside the data CTE, so CariAdi here is the computed
        // name for send rows.
        var searchable = kind == "send" ? "CHARINDEX(@search,No)>0 OR CHARINDEX(@search,CariAdi)>0 OR CHARINDEX(@search,CariKodu)>0" : "CHARINDEX(@search,IrsaliyeNo)>0 OR CHARINDEX(@search,AliciUnvani)>0" + (kind == "incoming" ? " OR CHARINDEX(@search,GonderenUnvani)>0 OR CHARINDEX(@search,GonderenVkno)>0" : "");
        // Builds the grid-filter condition, adding its parameters to q, for use in the data CTE's
        // WHERE.
        var dateColumns = GridSqlFilters.DateColumns(GridSqlFilters.Build(input.Filters, q, fields), mode.Columns.Where(column => column.Format == "date").Select(column => column.Field));
        // The scope CTE projects the rows and limits them by company and kind. The data CTE then
        // applies status, date range, incoming fiscal year, search and grid filters. The count and
        // the page reuse this same text, so total matches the rows being paged.
        var sql = "WITH scope AS(SELECT " + fieldsOut + " FROM dbo.[" + mode.Table + "] b" + extra + " WHERE " + where + "),data AS(SELECT * FROM scope WHERE " + stateFilter + " AND (@from IS NULL OR [" + date + "]>=@from) AND (@until IS NULL OR [" + date + "]<@until)" + (kind == "incoming" ? " AND (@year IS NULL OR YEAR(IssueDate)=@year)" : "") + " AND (@search=N'' OR " + searchable + ") AND " + dateColumns + ") ";
        q.CommandText = sql + "SELECT COUNT(*) FROM data";
        var total = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        // Added after the count has run, which does not need them. For example, page 3 with size
        // 50 gives @skip=100.
        q.Parameters.AddWithValue("@skip", (input.Page - 1) * input.PageSize); q.Parameters.AddWithValue("@size", input.PageSize);
        // Adding id as a second sort key keeps paging stable when the sorted values are equal.
        q.CommandText = sql + "SELECT * FROM data ORDER BY [" + input.Sort + "] " + (input.Descending ? "DESC" : "ASC") + (input.Sort == "id" ? "" : ",id") + " OFFSET @skip ROWS FETCH NEXT @size ROWS ONLY";
        var items = new List<Dictionary<string, object?>>(); using var reader = await q.ExecuteReaderAsync(ct);
        // DBNull becomes null so the serialized row carries a null value.
        while (await reader.ReadAsync(ct)) { var row = new Dictionary<string, object?>(); for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); items.Add(row); }
        // layoutOwner ties the saved grid layout to the user and company ids as "user:company".
        return new { items, total, columns = mode.Columns, form = mode.Form, demo = false, layoutOwner = (string?)$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", sent = kind == "send", year = kind == "incoming" };
    }
    internal async Task<(byte[] Content, string Name)> File(string kind, int id, string format, CancellationToken ct)
    {
        var mode = Mode(kind);
        // The send kind reads material slips, which have no archive, so it is refused here
        // together with bad ids and formats.
        if (kind == "send" || id <= 0 || format is not ("xml" or "pdf")) throw new ArgumentException("Belge seçimi geçersiz.");
        if (Demo) throw new CardRuleException("Örnek ortamda e-irsaliye arşivi yok.", StatusCodes.Status404NotFound);
        await Authorize(kind, ct);
        var year = await FiscalYear(kind, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var column = format == "xml" ? "XmlUbl" : "Pdf";
        // The content column is picked from two fixed names. XmlUbl is always read as well so
        // RenderArchive can check the UUID. The same company, year and sent-only limits as the
        // grid apply.
        var rows = await SqlRowReader.Read(c, null, "SELECT IrsaliyeNo,UUID,XmlUbl,[" + column + "] AS Content FROM dbo.[" + mode.Table + "] WHERE Id=@id AND SirketKodu=@company AND (@year IS NULL OR YEAR(IssueDate)=@year)" + (kind == "outgoing" ? " AND GibeGonderildi=1" : ""), settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo), ("@year", year is { } y ? y : DBNull.Value));
        if (rows.Count != 1) throw new CardRuleException("E-irsaliye bulunamadı veya bu kapsama ait değil.", StatusCodes.Status404NotFound);
        var row = rows[0]; var name = Convert.ToString(row["IrsaliyeNo"])!;
        // Called only to check the archive: it throws when the UBL is missing or its UUID differs
        // from the row's. The HTML it returns is discarded.
        RenderArchive(row);
        // An empty or missing PDF or XML column gives a CardRuleException.
        if (row["Content"] is not byte[] content || content.Length == 0) throw new CardRuleException("İstenen belge dosyası arşivde yok.");
        return (content, name);
    }
    internal static string RenderArchive(Dictionary<string, object?> row)
    {
        var name = Convert.ToString(row["IrsaliyeNo"])!;
        if (row["XmlUbl"] is not byte[] xml || xml.Length == 0) throw new CardRuleException("UBL arşivi bulunamadı; önce dosyalar alınmalıdır.");
        var html = DispatchElectronicViewer.Render(xml, name);
        var document = IncomingInvoiceUbl.Load(xml);
        // Single throws unless the document holds exactly one DespatchAdvice element. A missing
        // UUID element yields null, which the next check rejects.
        var uuid = document.Descendants(IncomingDispatchUbl.Namespace + "DespatchAdvice").Single().Element(IncomingInvoiceUbl.Cbc + "UUID")?.Value;
        if (string.IsNullOrEmpty(uuid) || uuid != Convert.ToString(row["UUID"])) throw new CardRuleException("Arşiv ETTN bilgisi kayıtla uyuşmuyor.");
        return html;
    }
    /// <summary>
    /// Hashes the row after sorting its keys ordinally, so key order does not affect the result but
    /// any change in a value does. The result is an uppercase hex SHA-256 string.
    /// </summary>
    internal static string Version(Dictionary<string, object?> row) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row.OrderBy(p => p.Key, StringComparer.Ordinal))));
    /// <summary>
    /// Runs in the caller's transaction. HOLDLOCK keeps the matching range locked until the
    /// transaction ends, and writing adds UPDLOCK so two writers cannot both read the row and then
    /// update it. Scope matches the grid: company plus the optional fiscal year.
    /// </summary>
    internal async Task<Dictionary<string, object?>> IncomingRow(SqlConnection c, SqlTransaction t, int id, CancellationToken ct, bool writing = false)
    {
        if (id <= 0) throw new ArgumentException("Gelen e-irsaliye seçin.");
        var year = await FiscalYear("incoming", ct);
        var rows = await SqlRowReader.Read(c, t, "SELECT * FROM dbo.EIrsaliyelerGelen WITH(" + (writing ? "UPDLOCK,HOLDLOCK" : "HOLDLOCK") + ") WHERE Id=@id AND SirketKodu=@company AND (@year IS NULL OR YEAR(IssueDate)=@year)", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo), ("@year", year is { } y ? y : DBNull.Value));
        // More than one match throws from SingleOrDefault, and no match gives 404.
        return rows.SingleOrDefault() ?? throw new CardRuleException("Gelen e-irsaliye bulunamadı veya kapsamınız dışında.", StatusCodes.Status404NotFound);
    }
    internal static IncomingDispatchDocument ImportDocument(Dictionary<string, object?> row)
    {
        // Refuses rows already saved, rows cancelled outside the system, and rows whose response
        // type, trimmed and upper-cased, is RED or RET.
        if ((row.GetValueOrDefault("Kaydedildi") is true) || (row.GetValueOrDefault("HariciYollaIptalEdildi") is true) || (Convert.ToString(row.GetValueOrDefault("YanitTuru"))?.Trim().ToUpperInvariant() is "RED" or "RET")) throw new CardRuleException("Kaydedilmiş, reddedilmiş veya iptal edilmiş irsaliye içeri alınamaz.");
        if (row.GetValueOrDefault("XmlUbl") is not byte[] xml || xml.Length == 0) throw new CardRuleException("UBL arşivi eksik; önce dosyalar alınmalıdır.");
        var parsed = IncomingDispatchUbl.Parse(xml, Convert.ToString(row["IrsaliyeNo"])!, Convert.ToString(row["UUID"])!);
        // The supplier tax id parsed from the UBL must equal the row's trimmed GonderenVkno. An
        // empty parsed id is also refused.
        if (string.IsNullOrWhiteSpace(parsed.SupplierTaxId) || parsed.SupplierTaxId != Convert.ToString(row.GetValueOrDefault("GonderenVkno"))?.Trim()) throw new CardRuleException("UBL gönderen VKN/TCKN bilgisi arşiv başlığıyla uyuşmuyor.");
        // Documents with more than 500 lines are refused, so a single import stays within 500
        // lines.
        if (parsed.Lines.Length > 500) throw new CardRuleException("Tek kayıt en fazla 500 kalem içerebilir.");
        return parsed;
    }
}
