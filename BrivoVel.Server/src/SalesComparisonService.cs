/*
 * Builds a read-only sales comparison report. It places rows from the active company's period
 * beside rows from a second, authorized company's earlier period, and reads both over a single SQL
 * connection. SalesComparisonEndpoints exposes an options route and a report route, and turns the
 * service's exceptions into HTTP results. SalesComparisonService checks permission for each
 * company, requires both databases to live on the same SQL server, and runs two
 * SalesComparisonStore reads inside one serializable transaction. The store filters lines by the
 * caller's CustomerAccess and reshapes every row so that current and previous figures land in
 * separate columns.
 */
using System.Data;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;
using BrivoVel.Server;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class SalesComparisonService
{
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings database;
    private readonly IConfiguration configuration;
    private readonly SqlCompanyCatalog companies;
    public SalesComparisonService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, SqlCompanyCatalog companies)
    {
        this.menu = menu; this.identities = identities; database = settings; this.configuration = configuration; this.companies = companies;
    }
    /// <summary>
    /// Demo mode applies when the database is not configured or when Platform:ForceDemo is true; in
    /// that case Access refuses with a 409 before touching any data.
    /// </summary>
    private bool Demo => !database.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Returns the customer access for the given company, or for the menu's current company when
    /// null. It also rejects the caller unless exactly one user row exists for the active user id,
    /// and a non-admin is rejected when that row's DigerYetkiFiyatTutarsalAlanlarKapali value is
    /// true.
    /// </summary>
    private async Task<CustomerAccess> Access(string? company, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek satış mukayesesi üretilmez.", 409, null);
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, company ?? menu.SirketNo, ct, "24-2-4");
        await using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        var user = await SqlRowReader.Read(connection, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", database.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        if (user.Count != 1 || (!menu.AktifKullanici.Admin && user[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)) throw new ErpAccessDeniedException();
        return access;
    }
    internal async Task<object> Options(CancellationToken ct)
    {
        await Access(null, ct); var target = await menu.YetkiliSirketlerAsync(ct);
        return new { companies = target, selected = menu.AktifSirket, version = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", note = "Salt okunur · Tutarlar TL · Nokta sayısı ERP'deki cari adı bazlı farklı değer hesabını kullanır." };
    }
    internal async Task<object> Report(SalesComparisonFilter filter, CancellationToken ct)
    {
        SalesComparisonRules.Validate(filter);
        var currentAccess = await Access(null, ct);
        // The target must be one of the companies the user is authorized for, matched by Id; an
        // unknown Id is reported as access denied rather than not found.
        var target = (await menu.YetkiliSirketlerAsync(ct)).SingleOrDefault(c => c.Id == filter.CompanyId) ?? throw new ErpAccessDeniedException();
        // Access is checked a second time for the target company's code, so the previous period's
        // rows get their own CustomerAccess filters.
        var previousAccess = await Access(target.Code, ct);
        var resolved = await companies.ResolveAsync(target.Id, ct);
        await using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var current = new SqlConnectionStringBuilder(connection.ConnectionString);
        var previous = new SqlConnectionStringBuilder(resolved.Item1);
        // Both reads run on this one connection and reach the other database through a bracketed
        // three-part name, which only works when both catalogs sit on the same server; server
        // names are compared case-insensitively.
        if (!string.Equals(current.DataSource, previous.DataSource, StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Karşılaştırma şirketi aynı ERP SQL sunucusunda bulunmalıdır.", 409, null);
        // Serializable isolation wraps both reads so the two periods are taken from one consistent
        // view; the transaction is committed only after both reads succeed.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var items = await SalesComparisonStore.Read(connection, transaction, current.InitialCatalog, menu.SirketNo, currentAccess, filter.From, filter.To, filter.SaleType, false, database.CommandTimeoutSeconds, ct);
        // Current rows come first, then previous rows with previous set to true; the split amount
        // columns keep the two sets apart when they are aggregated together.
        items.AddRange(await SalesComparisonStore.Read(connection, transaction, previous.InitialCatalog, target.Code, previousAccess, filter.PreviousFrom, filter.PreviousTo, filter.SaleType, true, database.CommandTimeoutSeconds, ct));
        await transaction.CommitAsync(ct);
        // The version string is the active user id and company id joined by a colon.
        return new { items, filter, version = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}", target, generatedAt = DateTimeOffset.UtcNow };
    }
}
internal static class SalesComparisonEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sales-comparison/options", (SalesComparisonService s, CancellationToken ct) => Result(() => s.Options(ct)));
        app.MapPost("/api/sales-comparison", (SalesComparisonFilter f, SalesComparisonService s, CancellationToken ct) => Result(() => s.Report(f, ct)));
    }
    /// <summary>
    /// Maps failures to HTTP results: ArgumentException, such as an unknown sale type, becomes 400;
    /// CardRuleException uses its own status; access denial becomes 403; missing company selection
    /// becomes 409; SQL errors become 503. Errors 207 and 208 (invalid column or object name) are
    /// reported as a database update being needed.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Satış mukayesesi, şirket veya tutarsal alanları okuma yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: ex.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : $"Satış mukayesesi okunamadı (SQL {ex.Number.ToString()}). Kısmi rapor üretilmedi.", statusCode: 503); }
    }
}
internal static class SalesComparisonStore
{
    /// <summary>
    /// The query fetches RowLimit + 1 rows, so exceeding the limit is detectable without reading
    /// the whole result.
    /// </summary>
    internal const int RowLimit = 250000;
    /// <summary>
    /// Wraps a database name in brackets and doubles any closing bracket so the name cannot end the
    /// identifier early; for example, a]b becomes [a]]b].
    /// </summary>
    internal static string Database(string name) => $"[{name.Replace("]", "]]")}]";
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction transaction, string database, string company, CustomerAccess access, DateOnly from, DateOnly to, string saleType, bool previous, int timeout, CancellationToken ct)
    {
        var source = Database(database) + ".dbo.";
        await using var query = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = timeout };
        // @until is the day after the end date at midnight, and the query uses b.Tarih < @until,
        // so the whole last day is included.
        query.Parameters.AddWithValue("@company", company); query.Parameters.AddWithValue("@from", from.ToDateTime(TimeOnly.MinValue)); query.Parameters.AddWithValue("@until", to.AddDays(1).ToDateTime(TimeOnly.MinValue));
        query.Parameters.AddWithValue("@codes", JsonSerializer.Serialize(access.Codes)); query.Parameters.AddWithValue("@departments", JsonSerializer.Serialize(access.Departments)); query.Parameters.AddWithValue("@hiddenTypes", JsonSerializer.Serialize(access.HiddenTypes));
        // Each sale type maps to a fixed list of h.Turu values that is placed directly into the
        // SQL; any other value throws before the query runs.
        var types = saleType switch { "materials" => "8,3,7", "services" => "9", "all" => "8,3,7,9", _ => throw new ArgumentException("Satış türü geçersiz.") };
        // Amounts are multiplied by GirisCikisKodu * -1, so a line whose GirisCikisKodu is -1 with
        // Net 100 yields 100, and one whose code is 1 yields -100. When access is unrestricted,
        // the whole permission clause is omitted.
        query.CommandText = $"""
SELECT TOP(250001) c.Kodu CariKodu,c.Adi CariAdi,c.Il,c.Ilce,
    (SELECT TOP(1) g.Adi FROM {source}CariGruplari g WHERE g.GrupKodu=c.GrupKodu AND g.SirketKodu=@company) CariGrup,
    (SELECT TOP(1) g.Adi FROM {source}CariAltGruplari g WHERE g.AltGrupKodu=c.AltGrupKodu AND g.SirketKodu=@company) CariAltGrup,
    cp.Adi CariPlasiyer,p.Adi BelgePlasiyer,CONVERT(date,b.Tarih) Tarih,
    DATEPART(month,b.Tarih) AyNo,DATEPART(quarter,b.Tarih) QuarterNo,DATEPART(year,b.Tarih) Yil,
    s.Ilce CariSubeIlce,s.Il CariSubeIl,s.Ilgili CariSubeIlgili,s.Adres CariSubeAdres,
    b.GizliBelge,m.Adi MalzemeAdi,m.Kodu MalzemeKodu,
    m.Ozelkod1 MalzemeOzelKodu1,m.Ozelkod2 MalzemeOzelKodu2,m.Ozelkod3 MalzemeOzelKodu3,m.Ozelkod4 MalzemeOzelKodu4,m.Ozelkod5 MalzemeOzelKodu5,
    (SELECT TOP(1) k.Adi FROM {source}MalzemeKategorileri k WHERE k.Kategorikodu=m.Kategorikodu AND k.SirketKodu=@company) Kategori,
    (SELECT TOP(1) k.Adi FROM {source}MalzemeAltKategoriler k WHERE k.AltKategorikodu=m.AltKategorikodu AND k.SirketKodu=@company) AlKategori,
    h.AnaMiktari*h.GirisCikisKodu*-1 AnaMiktar,h.Net*h.GirisCikisKodu*-1 Net,h.Brut*h.GirisCikisKodu*-1 Brut,
    h.Kdv*h.GirisCikisKodu*-1 KdvTutar,h.GenelTutar*h.GirisCikisKodu*-1 GenelTutar,h.IskTutari*h.GirisCikisKodu*-1 IskTutar,
    c.VergiNo,c.VergiDaire,c.TckNo,h.AmbarKodu,
    (SELECT TOP(1) a.Adi FROM {source}MalzemeAmbarlari a WHERE a.AmbarKodu=h.AmbarKodu AND a.SirketKodu=@company) AmbarAdi,
    (SELECT TOP(1) d.[MerkezBankasıKodu] FROM {source}Dovizturleri d WHERE d.DovizTuru=h.DovizTuru) DovizTuru,
    h.DovizKuru,h.DovizGenelTutar,
    CASE WHEN h.DovizKuru>0 AND h.Net>0 THEN h.Net/h.DovizKuru ELSE h.Net END DovizNetTutar
FROM {source}BelgeDetaylari h
JOIN {source}Belgeler b ON b.BelgeId=h.BelgeId AND b.SirketKodu=h.SirketKodu
JOIN {source}Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
LEFT JOIN {source}Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu
LEFT JOIN {source}Plasiyer p ON p.PlasiyerId=b.PlasiyerId AND p.SirketKodu=b.SirketKodu
LEFT JOIN {source}Plasiyer cp ON cp.PlasiyerId=c.PlasiyerId AND cp.SirketKodu=c.SirketKodu
LEFT JOIN {source}CariSube s ON s.CariSubeId=b.CariSubeId AND s.SirketKodu=b.SirketKodu
WHERE h.SirketKodu=@company AND h.Turu IN({types}) AND b.Durumu=0
    AND ISNULL(m.RaporlardaGizle,0)=0 AND b.Tarih>=@from AND b.Tarih<@until
    {(access.Unrestricted ? "" : $"AND ({partials("m")}) AND ({partials("c")}) AND c.Turu NOT IN(SELECT CONVERT(smallint,value) FROM OPENJSON(@hiddenTypes)) AND b.BolumKodu IN(SELECT value FROM OPENJSON(@departments)) AND h.BolumKodu IN(SELECT value FROM OPENJSON(@departments)) AND (b.YetkiKodu IS NULL OR b.YetkiKodu=N'' OR b.YetkiKodu IN(SELECT value FROM OPENJSON(@codes)))")}
""";
        // The parameters are copied off the command as name/value pairs and handed to SqlRowReader
        // together with the command text.
        var rows = await SqlRowReader.Read(connection, transaction, query.CommandText, timeout, ct, query.Parameters.Cast<SqlParameter>().Select(p => (p.ParameterName, p.Value)).ToArray());
        // The whole report fails instead of returning a truncated set.
        if (rows.Count > RowLimit) throw new CardRuleException("Karşılaştırma dönemi 250.000 satırı aşıyor. Tarih aralığını daraltın; kısmi rapor üretilmedi.", 409, null);
        foreach (var row in rows)
        {
            // Decimal values are converted to invariant-culture strings, so 1234.50 becomes
            // "1234.50" regardless of server culture.
            foreach (var key in row.Keys.ToArray()) if (row[key] is decimal decimalValue) row[key] = decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Each amount moves into a BuYil or GecenYil column for its period, and the other
            // period's column gets "0"; this way rows from both periods share one column set.
            foreach (var key in new[] { "AnaMiktar", "Net", "Brut", "KdvTutar", "GenelTutar", "IskTutar" })
            { var value = row[key]; row.Remove(key); row["BuYil" + key] = previous ? "0" : value; row["GecenYil" + key] = previous ? value : "0"; }
            // The customer name is copied into the current or previous Nokta column, and the other
            // is left empty, so distinct names can be counted per period.
            row["BuYilNokta"] = previous ? "" : row["CariAdi"]; row["GecenYilNokta"] = previous ? row["CariAdi"] : "";
            row["Tarih"] = row["Tarih"] is DateTime date ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null;
            // Month numbers become two-digit labels with the Turkish month name, so month 3 gives
            // "03-" followed by that month's name.
            var month = Convert.ToInt32(row["AyNo"]); row.Remove("AyNo"); row["Ay"] = month.ToString("00") + "-" + System.Globalization.CultureInfo.GetCultureInfo("tr-TR").DateTimeFormat.GetMonthName(month);
            row["Quarter"] = Convert.ToString(row["QuarterNo"]) + ".Quarter"; row.Remove("QuarterNo");
        }
        return rows;
    }
    internal static string partials(string a) => $"({a}.YetkiKodu IS NULL OR {a}.YetkiKodu=N'' OR {a}.YetkiKodu IN(SELECT value FROM OPENJSON(@codes))) AND ({a}.BolumKodu IS NULL OR {a}.BolumKodu=N'' OR {a}.BolumKodu IN(SELECT value FROM OPENJSON(@departments)))";
}
