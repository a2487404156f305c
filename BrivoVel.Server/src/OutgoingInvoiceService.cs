/*
 * Serves the outgoing e-invoice and e-archive screen for the active company: it lists eligible
 * sales and fixed-asset documents, opens one document with its stored UBL, previews a draft and
 * fills delivery input. Read and Load both run Authorize and then Projection. Projection writes a
 * UNION ALL query over Belgeler and DemirbasBelgeleri and adds its parameters to the caller's
 * SqlCommand, so that same command must run the returned SQL. List row ids carry an "A:" prefix
 * for asset documents and "B:" otherwise, and Load rebuilds the same key from its asset flag and
 * id. In Demo mode reads return empty results, while loads and sends throw.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OutgoingInvoiceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration,
    IOutgoingUblBuilder? ublBuilder = null, IErpElectronicTransport? transport = null, IErpUblSigner? signer = null, IErpElectronicSendLicense? sendLicense = null)
{
    private FormMenu menu = menu;
    private ErpIdentityService identities = identities;
    private ErpDatabaseSettings settings = settings;
    private IConfiguration configuration = configuration;
    /// <summary>
    /// These collaborators are optional. Transport falls back to a new ErpElectronicBridge when no
    /// transport is injected.
    /// </summary>
    private IOutgoingUblBuilder? ublBuilder = ublBuilder;
    private IErpElectronicTransport? transport = transport;
    private IErpUblSigner? signer = signer;
    private FormMenu db=>menu;private ErpDatabaseSettings opt=>settings;private FormMenu sirket=>menu;private ErpDatabaseSettings ayarlar=>settings;private IConfiguration oturum=>configuration;private IErpUblSigner? oturumImzalayici=>signer;

    /// <summary>
    /// Demo mode is on when the database settings are not configured or Platform:ForceDemo is true.
    /// A missing key reads as false, so a configured instance stays live unless the flag is set.
    /// </summary>
    internal bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Reads the company row on the system connection, where Single() throws unless exactly one row
    /// matches. The live-integration flag is true if either of the two company switches is on. Demo
    /// returns all-false flags with fixed options.
    /// </summary>
    private async Task<OutgoingCapabilities> Capabilities(CancellationToken ct)
    {
        if (Demo) return new(false, false, false, false, new(false, true, false, true, false, null, 1));
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var company = (await SqlRowReader.Read(c, null,
            "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
        // Admins may always send. Anyone else needs exactly one user row with
        // EBelgeGonderimYetkisi set, because the [var u] pattern fails on zero or several rows.
        var allowed = menu.AktifKullanici.Admin || ((await SqlRowReader.Read(c, null,
            "SELECT EBelgeGonderimYetkisi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifKullanici.Id))) is [var u] && B(u, "EBelgeGonderimYetkisi"));
        return new(allowed, menu.AktifKullanici.Admin,
            B(company, "EfaturaCanliEntegrasyon") || B(company, "EfaturaCanliEntegrasyonLbModulAktif"),
            N(company, "SirketSektor") == 7,
            new(B(company, "EfaturaEarsivGonderilirkenNumaralandirilsin"), true,
                B(company, "EfaturalardaBarkodGorunsun"), true, N(company, "SirketSektor") == 7, null, 1));
    }

    /// <summary>
    /// Loads the menu, then fetches the customer access scope for the menu code of this kind.
    /// Projection later turns that scope into SQL.
    /// </summary>
    private async Task<CustomerAccess> Authorize(string kind, CancellationToken ct)
    {
        var program = OutgoingInvoiceRules.MenuCode(kind);
        if (Demo) return new(true, [], [], []);
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, program);
        if (!menu.AktifKullanici.Admin)
        {
            using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
            var rows = await SqlRowReader.Read(c, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user",
                settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
            // A non-admin whose user row is missing or duplicated, or whose
            // DigerYetkiFiyatTutarsalAlanlarKapali is true, cannot open this screen at all.
            if (rows.Count != 1 || rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        }
        return access;
    }

    /// <summary>
    /// Builds the whitelist of sort and filter keys: number-format columns map to "number", and
    /// every other column, dates included, maps to "text". The synthetic id key is added as text.
    /// </summary>
    private static Dictionary<string, string> Fields() => OutgoingInvoiceScreen.Columns
        .ToDictionary(c => c.Field, c => c.Format == "number" ? "number" : "text").Concat([new("id", "text")]).ToDictionary(p => p.Key, p => p.Value);

    private static void Validate(OutgoingInvoiceRequest request)
    {
        var allowed = Fields();
        // Page must be 1–100000 and page size 1–100. Sort must be a whitelisted key because Read
        // interpolates it straight into ORDER BY. A null Search passes, since null?.Length > 100
        // is false.
        if (request.Page is < 1 or > 100000 || request.PageSize is < 1 or > 100 || !allowed.ContainsKey(request.Sort) || request.Search?.Length > 100)
            throw new ArgumentException("E-belge liste filtresi geçersiz.");
        foreach (var filter in GridFilters.Parse(request.Filters, allowed))
        {
            var column = OutgoingInvoiceScreen.Columns.FirstOrDefault(c => c.Field == filter.Field);
            // On date columns, empty, notEmpty and dateRanges pass unchecked. Any other filter
            // needs a yyyy-MM-dd value and the eq or neq operator, so an operator such as gt is
            // rejected.
            if (column?.Format == "date" && filter.Operator is not ("empty" or "notEmpty" or "dateRanges") &&
                (!DateOnly.TryParseExact(filter.Value, "yyyy-MM-dd", out _) || filter.Operator is not ("eq" or "neq")))
                throw new ArgumentException("Tarih filtresi geçersiz.");
        }
    }

    /// <summary>
    /// Validate runs before any database work, then access and capabilities are resolved, and Demo
    /// returns an empty page.
    /// </summary>
    internal async Task<object> Read(string kind, OutgoingInvoiceRequest request, CancellationToken ct)
    {
        Validate(request);
        var access = await Authorize(kind, ct);
        var capabilities = await Capabilities(ct);
        var columns = OutgoingInvoiceScreen.Columns;
        if (Demo) return new { rows = Array.Empty<object>(), total = 0, isDemo = true, columns, unavailableColumns = Array.Empty<string>(),
            totals = new { netAmount = 0m, taxAmount = 0m, totalAmount = 0m }, capabilities, canSend = false,
            caveat = "Örnek ortam · Gerçek belge gönderimi ve kayıt yapılamaz." };
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var q = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        var projection = await Projection(c, q, kind, request.IncludeSent, access, ct);
        var filter = GridSqlFilters.Build(request.Filters, q, Fields());
        // The empty-check rewrite must come before the general wrap. Once every [field] is wrapped
        // in CONVERT(date,...), the original "IS NULL OR =N''" pattern would no longer match.
        foreach (var date in columns.Where(d => d.Format == "date"))
            filter = filter.Replace($"([{date.Field}] IS NULL OR [{date.Field}]=N'')", $"([{date.Field}] IS NULL)")
                .Replace($"[{date.Field}]", $"CONVERT(date,[{date.Field}])");
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // COALESCE keeps one NULL field from turning the whole concatenation NULL. The five
            // fields are joined with spaces, so a term containing a space can match across two
            // adjacent fields.
            filter += " AND CHARINDEX(@search,COALESCE(No,N'')+N' '+COALESCE(BelgeNo,N'')+N' '+COALESCE(CariKodu,N'')+N' '+COALESCE(CariAdi,N'')+N' '+COALESCE(Aciklama,N''))>0";
            q.Parameters.AddWithValue("@search", request.Search);
        }
        // Example: page 3 with size 50 gives offset 100, which returns rows 101–150.
        q.Parameters.AddWithValue("@offset", (request.Page - 1) * request.PageSize);
        q.Parameters.AddWithValue("@size", request.PageSize);
        // Both SELECT INTO statements return no result set, so the count and sums come first and
        // cover all filtered rows, not just the page. Sorting by id after the chosen column keeps
        // paging stable when values tie.
        q.CommandText = $"SELECT * INTO #outgoing FROM ({projection.Unified}) d; SELECT * INTO #filtered FROM #outgoing WHERE {filter}; SELECT COUNT(*) count,COALESCE(SUM(Net),0) net,COALESCE(SUM(Kdv),0) tax,COALESCE(SUM(GenelToplam),0) total FROM #filtered; SELECT * FROM #filtered ORDER BY [{request.Sort}] {(request.Descending ? "DESC" : "ASC")},id OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY;";
        using var reader = await q.ExecuteReaderAsync(ct);
        // An aggregate without GROUP BY always yields exactly one row, so the first read needs no
        // check.
        await reader.ReadAsync(ct);
        int total = reader.GetInt32(0);
        var totals = new { netAmount = reader.GetDecimal(1), taxAmount = reader.GetDecimal(2), totalAmount = reader.GetDecimal(3) };
        await reader.NextResultAsync(ct);
        var rows = await Rows(reader, ct);
        return new { rows, total, isDemo = false, columns, unavailableColumns = projection.Unavailable, totals, capabilities, canSend = capabilities.CanSend,
            caveat = "Göndermeden önce seçili belgeleri kontrol edin. Belge değişiklikleri, mükerrer gönderim ve belirsiz sonuçlar sunucuda denetlenir." };
    }

    /// <summary>
    /// canSend is false once the ERP marks the document as sent, and a notice asks for
    /// reconciliation with the integrator first.
    /// </summary>
    internal async Task<object> Review(string kind, bool asset, int id, CancellationToken ct)
    {
        var (row, savedXml) = await Load(kind, asset, id, ct);
        var notices = new List<string>();
        if (row.GetValueOrDefault("GibeGonderildi") is true) notices.Add("ERP'de gönderilmiş işaretli. Tekrar gönderim öncesinde entegratör mutabakatı gerekir.");
        return new { row, hasSavedUbl = savedXml is not null, notices, canSend = row.GetValueOrDefault("GibeGonderildi") is not true,
            caveat = "Kayıtlı UBL eski belgeyi gösterebilir. Güncel içerik için Taslak Görüntüle komutunu kullanın." };
    }

    /// <summary>
    /// Access is checked before the Demo check, so unauthorized callers get a denial even in demo.
    /// includeSent is true, so documents already sent can still be opened.
    /// </summary>
    private async Task<(Dictionary<string, object?> Row, byte[]? Xml)> Load(string kind, bool asset, int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Bir fatura seçin.");
        var access = await Authorize(kind, ct);
        if (Demo) throw new CardRuleException("Örnek ortamda gönderilecek belge bulunmuyor.", 404);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var q = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        var projection = await Projection(c, q, kind, true, access, ct);
        q.Parameters.AddWithValue("@key", (asset ? "A:" : "B:") + id);
        q.CommandText = "SELECT * FROM (" + projection.Unified + ") d WHERE id=@key";
        Dictionary<string, object?> row;
        using (var reader = await q.ExecuteReaderAsync(ct))
        {
            var rows = await Rows(reader, ct);
            // A document outside the user's scope, or not eligible, yields no row and is reported
            // as access denied rather than not found.
            row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        }
        // Any kind other than "archive" is handled as an e-invoice, matching @archiveMode in
        // Projection.
        bool archive = kind == "archive";
        // Eligibility is checked again in C# on the fetched row, on top of the SQL filter in
        // Projection.
        if (!OutgoingInvoiceRules.Eligible(archive, Convert.ToInt32(row["Turu"]), asset, Convert.ToInt32(row["DurumKodu"]), false,
            row["Efatura"] is true, row["Earsivfatura"] is true, row["GibeGonderildi"] is true, true)) throw new ErpAccessDeniedException();
        var xml = await SavedXml(c, kind, asset, id, row, ct);
        return (row, xml);
    }

    internal async Task<byte[]> Xml(string kind, bool asset, int id, CancellationToken ct)
    {
        var (_, xml) = await Load(kind, asset, id, ct);
        // A null result means no stored UBL could be tied to this document alone, which becomes a
        // 409.
        return xml ?? throw new CardRuleException("Belgeyle tekil ilişkisi doğrulanmış kayıtlı UBL bulunamadı.", 409);
    }

    /// <summary>
    /// Returns stored UBL only when it maps to exactly one document. Any ambiguity or mismatch
    /// yields null instead of possibly wrong XML.
    /// </summary>
    private async Task<byte[]?> SavedXml(SqlConnection c, string kind, bool asset, int id, Dictionary<string, object?> row, CancellationToken ct)
    {
        // For sales documents, the number must be unique within the company. If two Belgeler rows
        // share it, the UBL cannot be attributed to either one.
        if (!asset && Convert.ToInt32((await SqlRowReader.Read(c, null, "SELECT COUNT(*) [count] FROM dbo.Belgeler WHERE SirketKodu=@company AND No=@number", settings.CommandTimeoutSeconds, ct,
            ("@company", menu.SirketNo), ("@number", Convert.ToString(row["No"]) ?? ""))).Single()["count"]) != 1) return null;
        // TOP(2) is enough to detect ambiguity. The profile filter is skipped for e-archive or a
        // blank scenario, and asset UBL must link through DemirbasBelgeId while sales UBL must
        // have no link.
        var rows = await SqlRowReader.Read(c, null, "SELECT TOP(2) Id,FaturaNo,UUID,XmlUbl FROM dbo.Efaturalar WHERE SirketKodu=@company AND FaturaNo=@number AND Earsiv=@archive AND ISNULL(Silindi,0)=0 AND (@archive=1 OR ISNULL(@profile,N'')=N'' OR ProfileID=@profile) AND ((@asset=1 AND DemirbasBelgeId=@id) OR (@asset=0 AND ISNULL(DemirbasBelgeId,0)=0)) ORDER BY Id DESC", settings.CommandTimeoutSeconds, ct,
            ("@company", menu.SirketNo), ("@number", Convert.ToString(row["No"]) ?? ""), ("@archive", kind == "archive"),
            ("@profile", Convert.ToString(row["EfaturaSenaryoText"]) ?? ""), ("@asset", asset), ("@id", id));
        if (rows.Count != 1 || rows[0]["XmlUbl"] is not byte[] xml || xml.Length == 0) return null;
        try
        {
            var decoded = IncomingInvoiceUbl.Decode(xml);
            var parsed = IncomingInvoiceUbl.Parse(decoded);
            // The decoded XML is returned only if its invoice number and UUID both match the
            // document and the Efaturalar row.
            return parsed.Number == Convert.ToString(row["No"]) && parsed.Uuid == Convert.ToString(rows[0]["UUID"]) ? decoded : null;
        }
        catch (Exception exception) when (exception is ArgumentException or System.Xml.XmlException or InvalidDataException) { return null; }
    }

    internal async Task<(string Unified, string[] Unavailable)> Projection(SqlConnection c, SqlCommand q,
        string kind, bool includeSent, CustomerAccess access, CancellationToken ct)
    {
        // Reads all column names in the dbo schema once, so each Source can tell which screen
        // fields its table actually has.
        var schema = await SqlRowReader.Read(c, null, "SELECT t.name [table],c.name [column] FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name=N'dbo'", settings.CommandTimeoutSeconds, ct);
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        q.Parameters.AddWithValue("@archiveMode", kind == "archive");
        var departments = Filter(access.Departments, "dep");
        var codes = Filter(access.Codes, "code");
        var unavailable = new HashSet<string>();
        // Filter runs before Source so the department and code parameters exist in q. The UNION
        // ALL lines up because both branches emit the same column list in
        // OutgoingInvoiceScreen.Columns order.
        var unified = Source("Belgeler", false) + " UNION ALL " + Source("DemirbasBelgeleri", true);
        return (unified, unavailable.ToArray());
        // Each value goes in as its own parameter; an empty list matches nothing.
        string Filter(IReadOnlyList<string> values, string prefix) { if (values.Count == 0) return "(NULL)"; for (int i = 0; i < values.Count; i++) q.Parameters.AddWithValue("@" + prefix + i, values[i]); return "(" + string.Join(",", values.Select((_, i) => "@" + prefix + i)) + ")"; }
        // One list row per eligible document (OutgoingInvoiceRules.Eligible written as SQL); a screen column the table lacks reads NULL and is reported unavailable.
        string Source(string table, bool asset)
        {
            // Column names are compared case-insensitively against the table's schema.
            var present = schema.Where(r => Equals(r["table"], table)).Select(r => Convert.ToString(r["column"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Customer fields come from the Cariler join, DurumKodu is renamed from Durumu, and
            // DemirbasBelge is a constant bit telling the two branches apart.
            string Column(string field) => field switch
            {
                "CariKodu" => "c.Kodu [CariKodu]", "CariAdi" => "c.Adi [CariAdi]", "TckNo" => "c.TckNo [TckNo]", "VergiNo" => "c.VergiNo [VergiNo]",
                "DurumKodu" => "b.Durumu [DurumKodu]", "DemirbasBelge" => $"CAST({(asset ? 1 : 0)} AS bit) [DemirbasBelge]",
                _ when present.Contains(field) => $"b.[{field}]",
                _ => $"NULL [{field}]"
            };
            // A field missing from either table is recorded once, since unavailable is a set
            // shared by both Source calls.
            foreach (var field in OutgoingInvoiceScreen.Columns.Select(col => col.Field).Where(f => Column(f).StartsWith("NULL"))) unavailable.Add(field);
            // Unrestricted access adds no clause. Otherwise the department must be in the allowed
            // list, and the authorization code must be blank or in the allowed codes.
            var scope = access.Unrestricted ? "" : $" AND b.BolumKodu IN {departments} AND (ISNULL(b.YetkiKodu,N'')=N'' OR b.YetkiKodu IN {codes})";
            // Asset documents use Turu=5 and sales documents Turu 6–9; only status 0 and rows that
            // are not hidden are listed. Archive mode selects on Earsivfatura, otherwise on
            // Efatura.
            return $"SELECT '{(asset ? "A:" : "B:")}'+CAST(b.BelgeId AS nvarchar(20)) id,{string.Join(",", OutgoingInvoiceScreen.Columns.Select(col => Column(col.Field)))},CAST(ISNULL(b.GibeGonderildi,0) AS bit) GibeGonderildi FROM dbo.[{table}] b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu "
                + $"WHERE b.SirketKodu=@company AND b.Turu{(asset ? "=5" : " IN(6,7,8,9)")} AND b.Durumu=0 AND ISNULL(b.GizliBelge,0)=0 AND ((@archiveMode=1 AND b.Earsivfatura=1) OR (@archiveMode=0 AND b.Efatura=1)){(includeSent ? "" : " AND ISNULL(b.GibeGonderildi,0)=0")}{scope}";
        }
    }

    /// <summary>
    /// Turns each reader row into a name-keyed dictionary with DBNull mapped to null. If two
    /// columns share a name, the later one wins.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> Rows(SqlDataReader r, CancellationToken ct)
    { var rows = new List<Dictionary<string, object?>>(); while (await r.ReadAsync(ct)) { var d = new Dictionary<string, object?>(); for (int i = 0; i < r.FieldCount; i++) d[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i); rows.Add(d); } return rows; }

    private IErpElectronicTransport Transport => transport ?? new ErpElectronicBridge(configuration);

    private string Actor => menu.AktifKullanici.DisplayName + " · Web App";

    /// <summary>
    /// Uses the same rule as the send flag in Capabilities. Demo fails with 409, admins pass, and
    /// others need exactly one user row with the send permission.
    /// </summary>
    private async Task AuthorizeSend(CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda e-belge gönderilmez.", 409);
        if (menu.AktifKullanici.Admin) return;
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var user = await SqlRowReader.Read(c, null, "SELECT EBelgeGonderimYetkisi FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        if (user.Count != 1 || !B(user[0], "EBelgeGonderimYetkisi")) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Prepare runs in its draft mode, and its XML is parsed again for display. Missing options
    /// fall back to the same defaults Capabilities reports.
    /// </summary>
    internal async Task<object> Preview(string kind, OutgoingDocumentInput input, CancellationToken ct)
    {
        var w = await Prepare(kind, input, ct, true);
        var doc = IncomingInvoiceUbl.Parse(w.Xml);
        return new { version = w.Version, no = w.Number, uuid = w.Uuid, scenario = w.Scenario, sender = w.Sender, receiver = w.Receiver,
            document = doc, xmlBase64 = Convert.ToBase64String(w.Xml), isDemo = false, canSend = !B(w.Header, "GibeGonderildi"),
            hasProviderSettings = B(w.Company, "EfaturaCanliEntegrasyon") || B(w.Company, "EfaturaCanliEntegrasyonLbModulAktif"),
            options = input.Options ?? new OutgoingOptions(false, true, false, true, false, null, 1) };
    }

    /// <summary>
    /// A nonzero SirketTuru selects VergiNo; zero selects TckNo.
    /// </summary>
    private static string TaxId(Work work) =>
        N(work.Customer, "SirketTuru") != 0 ? S(work.Customer, "VergiNo") : S(work.Customer, "TckNo");

    /// <summary>
    /// Copies the provider input and overrides the document fields. The cast on Tarih throws if the
    /// header date is null or not a DateTime.
    /// </summary>
    private ElectronicBridgeInput DeliveryInput(Work work, ElectronicBridgeInput provider, byte[] xml) => provider with
    {
        Uuid = work.Uuid,
        Number = work.Number,
        Date = ((DateTime)work.Header["Tarih"]!).ToString("yyyy-MM-dd"),
        Content = Convert.ToBase64String(xml),
        Sender = work.Sender,
        Receiver = work.Receiver,
        SenderTaxId = S(work.Company, "VNo"),
        ReceiverTaxId = IncomingInvoiceUbl.Parse(work.Xml).ReceiverTaxId,
        Archive = work.Kind == "archive",
        DeliveryType = S(work.Company, "EarsivGonderimSekli"),
        InternetInfo = B(work.Header, "EarsivInternetSatis")
            ? System.Text.Json.JsonSerializer.Serialize(new
            {
                paymentDate = work.Header.GetValueOrDefault("Vade") ?? work.Header["Tarih"],
                paymentMethod = S(work.Header, "EfaturaOdemeYazi"),
                paymentCode = S(work.Header, "EfaturaOdemeKodu"),
                webSite = S(work.Customer, "WebSite"),
                shipment = new
                {
                    date = work.Header["Tarih"],
                    carrier = new { name = S(work.Header, "TasiyiciAdi"), taxId = S(work.Header, "TasiyiciVkno") }
                }
            })
            : ""
    };
}
