/*
 * Serves the dynamic sales and purchase pivot reports. It refuses demo or unconfigured
 * installations and reads the user's amount-visibility flags, then hands report queries to
 * DynamicSalesStore and renders charts and Excel exports through IReportRenderer. Web layouts are
 * stored in the system database through WebPivotLayoutStore. Layouts in the company database's
 * ReportsPivotLayout table can be listed, deleted under a version check, or converted from their
 * XML into a PivotLayout. Each internal async method awaits Demand before any database or renderer
 * work, and those taking a scope must receive the user:company string that Options or Layouts
 * returned.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The constructor arguments are copied into fields so that For can build a twin instance with the
/// same dependencies.
/// </summary>
internal sealed class DynamicSalesService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment, IReportRenderer renderer)
{
    private readonly FormMenu _menu = menu;
    private readonly ErpIdentityService _identities = identities;
    private readonly ErpDatabaseSettings _settings = settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config = config;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _environment = environment;
    private readonly IReportRenderer _renderer = renderer;
    /// <summary>
    /// False selects sales and true selects purchases; it drives Program, ReportKey, LegacyType and
    /// the Excel file name.
    /// </summary>
    private bool purchases;

    /// <summary>
    /// Returns a new instance instead of changing this one, so an existing service never changes
    /// mode under a caller.
    /// </summary>
    internal DynamicSalesService For(bool purchaseMode) => new(_menu, _identities, _settings, _config, _environment, _renderer) { purchases = purchaseMode };
    /// <summary>
    /// Menu code passed to CustomersAsync, so customer access is resolved for the report type in
    /// use.
    /// </summary>
    private string Program => purchases ? "3-3-1" : "2-3-1";
    private string ReportKey => purchases ? "dynamic-purchases" : "dynamic-sales";
    /// <summary>
    /// Value matched against the Tur column whenever ReportsPivotLayout rows are read or deleted: 1
    /// in sales mode, 2 in purchase mode.
    /// </summary>
    private int LegacyType => purchases ? 2 : 1;

    /// <summary>
    /// Field names treated as amounts, which are dropped from field lists and allowed sets when
    /// amounts are hidden. Any name starting with IskOran also counts, e.g. IskOran1 or IskOran5.
    /// </summary>
    internal static bool Monetary(string f) => f is "Net" or "Brut" or "KdvTutar" or "IskTutar" or "GenelTutar" or "RdNetTutar" or "BrimFiyat" or "DovizKuru"
        or "AnaBrimFiyat" or "DovizGenelTutar" or "DovizNetTutar" || f.StartsWith("IskOran", StringComparison.Ordinal);

    /// <summary>
    /// Reads and parses the manifest from Configuration/dynamic-sales.json or
    /// dynamic-purchases.json on every call. Callers dispose the document, so any element they
    /// return is cloned first.
    /// </summary>
    private JsonDocument Manifest() => JsonDocument.Parse(File.ReadAllText(Path.Combine(_environment.ContentRootPath, "Configuration", ReportKey + ".json")));

    /// <summary>
    /// Gate for the entry points: it rejects unconfigured or forced-demo setups with 409, loads the
    /// menu session and resolves customer access. It then reads the two permission flags from the
    /// user's row in the system database.
    /// </summary>
    private async Task<(CustomerAccess Customers, bool DenyAmount, bool AllowNoCost)> Demand(CancellationToken ct)
    {
        if (!_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Dinamik rapor gerçek şirket bağlantısı gerektirir.", 409);
        await _menu.YukleAsync(ct);
        CustomerAccess cust = await _identities.CustomersAsync(_menu.AktifKullanici, _menu.SirketNo, ct, Program);
        using SqlConnection c = _menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        List<Dictionary<string, object?>> rows = await SqlRowReader.Read(c, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden,GizliBelgeKullanimi canHidden FROM dbo.Kullanicilar WHERE ID=@id",
            _settings.CommandTimeoutSeconds, ct, ("@id", _menu.AktifKullanici.Id));
        // A missing or duplicated user row denies access instead of falling back to default flags.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // Admins always see amounts. For others, only a true hidden value hides them; null or
        // non-bool leaves them visible.
        bool denyAmount = !_menu.AktifKullanici.Admin && rows[0]["hidden"] is bool hidden && hidden;
        // Admins may always include uncosted lines, while others need a true canHidden value. Only
        // Report passes this on.
        bool allowNoCost = _menu.AktifKullanici.Admin || rows[0]["canHidden"] is bool value && value;
        return (cust, denyAmount, allowNoCost);
    }

    /// <summary>
    /// Ties requests to the user and company the page was loaded for, e.g. user 7 in company 3
    /// gives "7:3". After a company switch, a page still sending the old scope is refused.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}";

    /// <summary>
    /// Builds the page setup: the visible fields, chart types, option lists from DynamicSalesStore,
    /// a default date range, the scope and the denyAmount flag.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        var (customers, denyAmount, _) = await Demand(ct);
        using JsonDocument doc = Manifest();
        JsonElement[] fields = doc.RootElement.GetProperty("fields").EnumerateArray()
            .Where(f => !denyAmount || !Monetary(f.GetProperty("field").GetString()!)).Select(f => f.Clone()).ToArray();
        // The default range is the current month in Turkey time. In a 30-day month, from is day 1
        // and to is day 30, both at midnight.
        DateTime today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time").Date;
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new
        {
            fields,
            chartTypes = doc.RootElement.GetProperty("chartTypes").Clone(),
            options = await new DynamicSalesStore(c, _menu.SirketNo, _settings.CommandTimeoutSeconds, customers).Options(doc.RootElement, ct),
            from = new DateTime(today.Year, today.Month, 1), to = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)),
            scope = Scope,
            denyAmount
        };
    }

    internal async Task<object> Report(DynamicSalesFilter f, CancellationToken ct)
    {
        // The filter is validated before the permission gate, so malformed input fails before any
        // database work.
        DynamicSalesStore.Validate(f);
        var (customers, denyAmount, allowNoCost) = await Demand(ct);
        if (f.Scope != Scope) throw new ErpAccessDeniedException();
        using JsonDocument doc = Manifest();
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await new DynamicSalesStore(c, _menu.SirketNo, _settings.CommandTimeoutSeconds, customers).Report(doc.RootElement, f, denyAmount, ct, allowNoCost);
    }

    internal async Task<object> Chart(PivotChartRequest input, CancellationToken ct)
    {
        await Demand(ct);
        // Limits are a known chart type, a title of at most 200 characters and at most 2000
        // points. Every point needs non-null series and argument texts of at most 1000 characters
        // each.
        if (!PivotLayoutRules.ChartTypes.Contains(input.Type) || input.Title?.Length > 200 || input.Points == null || input.Points.Length > 2000 ||
            input.Points.Any(p => p.Series == null || p.Argument == null || p.Series.Length > 1000 || p.Argument.Length > 1000))
            throw new ArgumentException("Grafik türü veya verisi geçersiz.");
        return Results.File(await _renderer.PivotChart(input, ct), "image/png");
    }

    internal async Task<object> Workbook(PivotWorkbookRequest input, CancellationToken ct)
    {
        await Demand(ct);
        // Caps the uploaded size, then opens the upload as a zip before the renderer expands it.
        // For example, a small upload that would unpack to more than 100,000,000 bytes, or that
        // holds over 1000 entries, is refused.
        if (input.Workbook == null || input.Workbook.Length > 16_000_000) throw new ArgumentException("Excel çıktısı çok büyük.");
        using (var stream = new MemoryStream(input.Workbook))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            if (zip.Entries.Count > 1000 || zip.Entries.Sum(e => e.Length) > 100_000_000) throw new ArgumentException("Excel çalışma kitabı çok büyük.");
        byte[] workbook = await _renderer.ConvertWorkbook(input.Workbook, ct);
        // The file name follows the mode: dinamik-alim.xls for purchases, dinamik-satis.xls for
        // sales.
        return Results.File(workbook, "application/vnd.ms-excel", purchases ? "dinamik-alim.xls" : "dinamik-satis.xls");
    }

    /// <summary>
    /// Deletes one ERP layout row, but only if its version still matches the one the client listed.
    /// </summary>
    internal async Task<object> DeleteLegacy(DynamicLegacyCommand input, CancellationToken ct)
    {
        await Demand(ct);
        if (input.Scope != Scope || input.Id <= 0) throw new ErpAccessDeniedException();
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction tx = c.BeginTransaction(IsolationLevel.Serializable);
        Dictionary<string, object?> row = (await SqlRowReader.Read(c, tx,
            "SELECT ID Id,Adi Name,KayitTarihi Created,DuzenlemeTarihi Updated,Desing FROM dbo.ReportsPivotLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=3 AND Tur=@type",
            _settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@type", LegacyType))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        // The version is derived from the row in the same way Layouts computes it, so a change
        // since listing returns 409.
        if (CardRecordValues.Version(row) != input.Version)
            throw new CardRuleException("ERP rapor düzeni değişti. Listeyi yenileyin.", 409);
        await SqlRowReader.Read(c, tx, "DELETE dbo.ReportsPivotLayout WHERE ID=@id AND Modul=3 AND Tur=@type",
            _settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@type", LegacyType));
        // The log entry is written in the same transaction, so the delete and its log record
        // commit together. If an exception occurs first, the transaction is never committed and is
        // rolled back when disposed.
        await ErpBusinessLog.Write(c, tx, _settings.CommandTimeoutSeconds, _menu.SirketNo,
            _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, 3, 3, input.Id, "Dinamik ERP rapor düzeni silindi", false, ct, true, null,
            ErpBusinessLog.Card(input.Id, row["Name"]));
        await tx.CommitAsync(ct);
        return new { ok = true };
    }

    /// <summary>
    /// Shared by Save and ParseXml, so imported and saved layouts pass the same checks.
    /// </summary>
    internal static void ValidateLayout(PivotLayout l, ISet<string> fields) => PivotLayoutRules.Validate(l, fields);

    /// <summary>
    /// Combines web layouts from the system database with the ERP layouts from the company
    /// database.
    /// </summary>
    internal async Task<object> Layouts(string scope, CancellationToken ct)
    {
        await Demand(ct);
        if (scope != Scope) throw new ErpAccessDeniedException();
        using SqlConnection c = _menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        List<Dictionary<string, object?>> items;
        string? notice = null;
        try
        {
            items = await Store(c).List(ct);
        }
        catch (SqlException ex) when (ex.Number == 208)
        {
            items = [];
            notice = "Web düzenlerini kaydetmek için SystemDb 015-WebPivotLayout.sql kurulumu gerekli. ERP düzenleri okunabilir.";
        }
        using SqlConnection erp = _menu.SirketBaglantisiOlustur();
        await erp.OpenAsync(ct);
        var erpRows = await SqlRowReader.Read(erp, null,
            "SELECT ID Id,Adi Name,KayitTarihi Created,DuzenlemeTarihi Updated,Desing FROM ReportsPivotLayout WHERE Modul=3 AND Tur=" + LegacyType + " ORDER BY Adi",
            _settings.CommandTimeoutSeconds, ct);
        foreach (Dictionary<string, object?> row in erpRows)
        {
            // Version is computed while the row is still complete; then the Desing blob is
            // dropped, so clients get only the identifiers needed for DeleteLegacy.
            row["Version"] = CardRecordValues.Version(row);
            row.Remove("Desing");
        }
        return new { items, erp = erpRows, scope = Scope, notice };
    }

    internal async Task<object> Save(PivotLayoutSave f, CancellationToken ct)
    {
        var (customers, denyAmount, _) = await Demand(ct);
        if (f.Scope != Scope) throw new ErpAccessDeniedException();
        using JsonDocument doc = Manifest();
        // The allowed set follows the same amount rule as Options, so a user with hidden amounts
        // cannot save a layout that uses a monetary field.
        ValidateLayout(f.Layout, doc.RootElement.GetProperty("fields").EnumerateArray()
            .Where(x => !denyAmount || !Monetary(x.GetProperty("field").GetString()!)).Select(x => x.GetProperty("field").GetString()!)
            .ToHashSet(StringComparer.Ordinal));
        // Id and revision of zero pass here. The store's Save returns the stored id and revision.
        if (string.IsNullOrWhiteSpace(f.Name) || f.Name.Length > 200 || f.Id < 0 || f.Revision < 0)
            throw new ArgumentException("Rapor adı veya sürümü geçersiz.");
        using SqlConnection c = _menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        (int id, long revision) = await Store(c).Save(f, ct);
        return new { id, revision };
    }

    internal async Task<object> Delete(PivotLayoutDelete f, CancellationToken ct)
    {
        await Demand(ct);
        if (f.Scope != Scope) throw new ErpAccessDeniedException();
        // Unlike Save, deleting needs a positive id and a revision of at least 1.
        if (f.Id <= 0 || f.Revision < 1) throw new ArgumentException("Silinecek raporu seçin.");
        using SqlConnection c = _menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c).Delete(f, ct);
        return new { ok = true };
    }

    /// <summary>
    /// Each store is created with the current user id, company id, display name and ReportKey.
    /// </summary>
    private WebPivotLayoutStore Store(SqlConnection c) => new(c, _settings.CommandTimeoutSeconds,
        _menu.AktifKullanici.Id, _menu.AktifSirket.Id, _menu.AktifKullanici.DisplayName, ReportKey);

    /// <summary>
    /// Loads an ERP layout's XML and passes it through Import, which repeats Demand and applies the
    /// current field rules.
    /// </summary>
    internal async Task<object> Legacy(int id, string scope, CancellationToken ct)
    {
        await Demand(ct);
        if (scope != Scope) throw new ErpAccessDeniedException();
        using SqlConnection c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        List<Dictionary<string, object?>> rows = await SqlRowReader.Read(c, null,
            "SELECT Desing FROM ReportsPivotLayout WHERE ID=@id AND Modul=3 AND Tur=" + LegacyType,
            _settings.CommandTimeoutSeconds, ct, ("@id", id));
        // A missing row, a non-binary value and a blob over 2,000,000 bytes are all rejected with
        // the same message.
        if (rows.Count != 1 || rows[0]["Desing"] is not byte[] bytes || bytes.Length > 2_000_000)
            throw new ArgumentException("ERP pivot düzeni bulunamadı veya çok büyük.");
        using var stream = new MemoryStream(bytes);
        // The encoding comes from a byte order mark when present; otherwise the reader uses UTF-8.
        using var reader = new StreamReader(stream, true);
        return await Import(new PivotXmlImport(await reader.ReadToEndAsync(ct)), ct);
    }

    internal async Task<object> Import(PivotXmlImport f, CancellationToken ct)
    {
        var (_, denyAmount, _) = await Demand(ct);
        using JsonDocument doc = Manifest();
        // The allowed set is the manifest fields minus monetary ones when amounts are hidden.
        HashSet<string> fields = doc.RootElement.GetProperty("fields").EnumerateArray()
            .Where(x => !denyAmount || !Monetary(x.GetProperty("field").GetString()!)).Select(x => x.GetProperty("field").GetString()!)
            .ToHashSet(StringComparer.Ordinal);
        return ParseXml(f.Xml, fields);
    }

    /// <summary>
    /// Turns ERP pivot XML into a PivotLayout. Fields outside the allowed set only produce
    /// warnings, while settings that would alter totals or prefilters abort the import.
    /// </summary>
    internal static object ParseXml(string xml, ISet<string> fields)
    {
        if (xml == null || xml.Length > 2_000_000) throw new ArgumentException("Pivot XML dosyası çok büyük.");
        XDocument doc;
        try
        {
            using var text = new StringReader(xml);
            // With DTDs prohibited and no resolver, entity declarations and external references
            // cause a load error rather than being expanded. The character cap matches the string
            // limit above.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2_000_000L };
            using XmlReader reader = XmlReader.Create(text, settings);
            doc = XDocument.Load(reader);
        }
        catch (System.Xml.XmlException) { throw new ArgumentException("Geçerli bir ERP pivot XML dosyası seçin."); }

        var mapped = new List<(string Field, string Area, int Index)>();
        // For example, mapped entries (A,RowArea,2), (B,RowArea,0) and (A,RowArea,1) give [B, A].
        // Entries are ordered by index, and Distinct keeps each field's first occurrence.
        // FilterArea fields appear in no area array.
        string[] Area(string area) => [.. mapped.Where(x => x.Area == area).OrderBy(x => x.Index).Select(x => x.Field).Distinct(StringComparer.Ordinal)];
        var unknown = new HashSet<string>();
        var included = new Dictionary<string, string[]>();
        var excluded = new Dictionary<string, string[]>();
        var sorts = new Dictionary<string, bool>();
        // A field is any element, at any depth, that has a property child named FieldName.
        foreach (XElement f in doc.Descendants().Where(e => Prop(e, "FieldName") != null))
        {
            string? field = Prop(f, "FieldName");
            // Hidden monetary fields are also missing from the allowed set, so for such users they
            // end up as warnings too.
            if (!fields.Contains(field!)) { unknown.Add(field!); continue; }
            string area = Prop(f, "Area") ?? "FilterArea";
            // Hidden fields are kept only as filters.
            if (Prop(f, "Visible") is "false" or "False") area = "FilterArea";
            // A missing or non-numeric AreaIndex sorts as 0.
            mapped.Add((field!, area, int.TryParse(Prop(f, "AreaIndex"), out int i) ? i : 0));
            // Only descending order is recorded. If a field appears again, the sort stays true
            // once set.
            if (Prop(f, "SortOrder") == "Descending") sorts[field!] = true;
            XElement? values = f.Elements().FirstOrDefault(x => x.Attribute("name")?.Value == "FilterValues");
            if (values != null)
            {
                // A null value becomes an empty string and booleans are lowercased, e.g. "True" to
                // "true". Dates are re-serialized through JSON in round-trip form, and an
                // unparseable date aborts the import.
                string[] items = [.. values.Descendants().Where(x => x.Attribute("name")?.Value == "Value")
                    .Select(x => x.Attribute("isnull")?.Value == "true" ? "" : x.Attribute("type")?.Value switch
                    {
                        "System.Boolean" => Text(x).ToLowerInvariant(),
                        "System.DateTime" => DateTime.TryParse(Text(x), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d)
                            ? JsonSerializer.SerializeToElement(d).GetString()!
                            : throw new ArgumentException("ERP pivot tarih filtresi geçersiz."),
                        _ => Text(x)
                    })];
                // An Included list is kept even when empty, while any other list is kept only with
                // items. A repeated field overwrites its earlier list.
                if (Prop(values, "FilterType") == "Included") included[field!] = items;
                else if (items.Length > 0) excluded[field!] = items;
            }
            // Only Sum, Custom, Default or an empty value pass. For example, a SummaryType of
            // Average aborts the import so the pivot never shows different totals.
            foreach (XElement p in f.Descendants().Where(x => x.Attribute("name")?.Value is "SummaryType" or "GroupInterval" or "UnboundExpression"))
            {
                string value = Text(p);
                if (value is not ("Sum" or "Custom" or "Default" or ""))
                    throw new ArgumentException("ERP pivot düzeninin " + p.Attribute("name")!.Value + " özelliği aktarılmadı (" + field + "). Yanlış toplam üretmemek için düzen açılmadı.");
            }
        }
        if (mapped.Count == 0) throw new ArgumentException("Dosyada tanınan pivot alanı bulunamadı.");
        // A non-blank CriteriaString anywhere in the document aborts the import, since that
        // prefilter is not carried over.
        if (doc.Descendants().Any(x => x.Attribute("name")?.Value == "CriteriaString" && !string.IsNullOrWhiteSpace(Text(x))))
            throw new ArgumentException("ERP pivot gelişmiş ön filtresi henüz aktarılmadı; düzen açılmadı.");
        // Apart from the areas, filters, exclusions and sorts, every layout setting takes a fixed
        // value, including the Bar chart type.
        var layout = new PivotLayout(Area("RowArea"), Area("ColumnArea"), Area("DataArea"), included, sorts, [],
            "Bar", false, true, true, true, excluded, false);
        ValidateLayout(layout, fields);
        return new { layout, warnings = unknown.Select(s => "Aktarılmayan ERP düzen özelliği: " + s).ToArray() };
    }

    /// <summary>
    /// A property's value comes from its value attribute when present, else from the element's
    /// text.
    /// </summary>
    internal static string Text(XElement e) => e.Attribute("value")?.Value ?? e.Value;
    /// <summary>
    /// Only direct children are searched, so a property nested deeper is read as belonging to that
    /// deeper element.
    /// </summary>
    internal static string? Prop(XElement e, string name) => e.Elements().FirstOrDefault(x => x.Attribute("name")?.Value == name) is XElement x ? Text(x) : null;
}
