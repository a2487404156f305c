/*
 * Serves a customer visit map over HTTP. Three GET endpoints call a service that checks the ERP
 * session, the edition and the customer permissions, and then a store reads visits, orders and an
 * optional customer card from the company database. Each service call first runs Access. Access
 * returns a CustomerAccess, and the store passes it with its command to
 * CustomerMapStore.CardScope, which gives the predicate used to filter every card query. Read and
 * Image also compare the caller's scope string with the one Options handed out, so a map opened
 * under another user or company gets 409. One wrapper turns known exceptions into problem
 * responses.
 */
using System.Data; using System.Text.Json; using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient; using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class CustomerVisitMapService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, IErpEditionLicense edition)
{
    /// <summary>
    /// The value combines user id and company id: user 12 in company 3 gives
    /// "12:3:customer-visit-map". Read and Image reject any other value.
    /// </summary>
    internal string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:customer-visit-map";
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        // This check runs before menu.YukleAsync, so an unconfigured database or a forced demo
        // fails with 409 without touching the ERP.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Ziyaret haritası için ERP oturumu ve şirket seçimi gerekir.", 409);
        await menu.YukleAsync(ct); if (!edition.Professional()) throw new CardRuleException("Cari Hesap Ziyaret Haritası Professional sürüm gerektirir.", 403);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "4-2-17");
        // The customer list is fetched before this read permission check, and a refusal becomes
        // 403 in the endpoint wrapper.
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "4-1-1")) throw new ErpAccessDeniedException();
        // Each list is capped separately. 501 customer codes are refused with 403 even when there
        // are no departments.
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new CardRuleException("Harita yetki kapsamı sınırı aşıldı.", 403);
        return access;
    }
    internal async Task<object> Options(CancellationToken ct, string frameOrigin = "", Func<string>? resolveFrame = null)
    {
        await Access(ct); using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var people = await SqlRowReader.Read(connection, null, "SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        // The default range is the week around the current local time, returned as yyyy-MM-dd
        // strings.
        var week = CustomerVisitMapRules.Week(DateTime.Now);
        var key = await ErpMapCompanySettings.Read(menu, settings, ct);
        // Without a map key the origin is always empty. With a key, the resolver's result is used,
        // falling back to the passed origin when there is no resolver or it returns null.
        frameOrigin = key.Length > 0 ? resolveFrame?.Invoke() ?? frameOrigin : "";
        return new { scope = Scope, people, from = week.From.ToString("yyyy-MM-dd"), to = week.To.ToString("yyyy-MM-dd"), frameOrigin, googleWebApiKey = key, canMap = key.Length > 0, note = key.Length > 0 ? "Google Haritalar · Adres araması Google'a gönderilir." : "Şirketin Google Harita Web Anahtarı tanımlanmamış. Ziyaret verileri ve analiz kullanılabilir." };
    }
    internal async Task<object> Read(CustomerVisitMapQuery input, string scope, CancellationToken ct)
    {
        // The query range is checked before Access and before the scope comparison. The store
        // checks the range again to get the bounds it uses.
        CustomerVisitMapRules.Range(input); var access = await Access(ct); if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Haritayı yeniden açın.", 409);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var flags = await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifKullanici.Id));
        // Amounts are shown only when exactly one user row exists and the user is admin or the
        // hidden flag is not true. A null flag counts as visible. A missing user row hides amounts
        // even for an admin.
        var money = flags.Count == 1 && (menu.AktifKullanici.Admin || !(flags[0].GetValueOrDefault("hidden") is bool h && h)); using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await new CustomerVisitMapStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds).Read(input, access, money, ct);
    }
    internal async Task<IResult> Image(int id, string scope, CancellationToken ct)
    {
        var access = await Access(ct); if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var bytes = await new CustomerVisitMapStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds).Image(id, access, ct);
        // A null image or one shorter than 4 bytes gives 404 before the type is checked.
        if (bytes == null || bytes.Length < 4) return Results.NotFound();
        // The content type comes from the first two bytes only. An unmatched pair leaves type
        // null, which gives 422 below.
        var type = bytes[0] == 0x89 && bytes[1] == 0x50 ? "image/png" : bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg" : bytes[0] == 0x47 && bytes[1] == 0x49 ? "image/gif" : bytes[0] == 0x42 && bytes[1] == 0x4D ? "image/bmp" : null;
        return type == null ? Results.Problem("Ziyaret resmi desteklenen bir görüntü biçiminde değil.", statusCode: StatusCodes.Status422UnprocessableEntity) : Results.File(bytes, type);
    }
}
internal static class CustomerVisitMapEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The frame resolver is passed as a lambda, so frames.ForRequest runs only when Options
        // finds a map key.
        app.MapGet("/api/customer-visit-map/options", async (HttpContext http, CustomerVisitMapService s, WebMapFrameHost frames, CancellationToken ct) => await Result(async () => Results.Ok(await s.Options(ct, resolveFrame: () => frames.ForRequest(http.Request))))); 
        // A missing id becomes 0, which every store query treats as no filter.
        app.MapGet("/api/customer-visit-map", async (DateTime from,DateTime to,int? customerId,int? salespersonId,int? analysisSalespersonId,string scope,CustomerVisitMapService s,CancellationToken ct) => await Result(async () => Results.Ok(await s.Read(new(from,to,customerId??0,salespersonId??0,analysisSalespersonId??0),scope,ct))));
        // The no-store header is set before the call, so it is also present on error responses.
        app.MapGet("/api/customer-visit-map/image/{id:int}", async (int id,string scope,HttpContext http,CustomerVisitMapService s,CancellationToken ct) => { http.Response.Headers.CacheControl = "no-store"; return await Result(()=>s.Image(id,scope,ct)); });
    }
    /// <summary>
    /// ArgumentException gives 400, CardRuleException its own status, access denial 403, no company
    /// 409, and SQL errors 503 with the SQL error number. Any other exception propagates unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<IResult>> action) { try { return await action(); } catch(ArgumentException e){return Results.Problem(e.Message,statusCode:StatusCodes.Status400BadRequest);} catch(CardRuleException e){return Results.Problem(e.Message,statusCode:e.Status);} catch(ErpAccessDeniedException){return Results.Problem("Ziyaret haritasına veya seçili kayda erişim yetkiniz bulunmuyor.",statusCode:StatusCodes.Status403Forbidden);} catch(CompanySelectionRequiredException){return Results.Problem("Önce şirket seçin.",statusCode:StatusCodes.Status409Conflict);} catch(SqlException e){return Results.Problem("Ziyaret haritası okunamadı (SQL "+e.Number+"). Yeniden deneyin.",statusCode:StatusCodes.Status503ServiceUnavailable);} }
}
/// <summary>
/// Expects an already opened connection. Read and Image build their commands on it.
/// </summary>
internal sealed class CustomerVisitMapStore(SqlConnection connection, string company, int timeout)
{
    internal async Task<object> Read(CustomerVisitMapQuery input, CustomerAccess access, bool money, CancellationToken ct)
    {
        var (from,to) = CustomerVisitMapRules.Range(input);
        // All queries run in one serializable transaction, so visits, orders and people come from
        // the same data. An exception disposes the transaction without committing.
        using var tx = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var q = new SqlCommand { Connection = connection, Transaction = (SqlTransaction)tx, CommandTimeout = timeout };
        // A customer filter clears the salesperson filter. Customer 7 with salesperson 4 returns
        // all of customer 7's visits and orders, whoever recorded them.
        q.Parameters.AddWithValue("@company", company); q.Parameters.Add("@from",SqlDbType.DateTime2).Value=from; q.Parameters.Add("@to",SqlDbType.DateTime2).Value=to; q.Parameters.AddWithValue("@customer",input.CustomerId); q.Parameters.AddWithValue("@person",input.CustomerId>0?0:input.SalespersonId); q.Parameters.AddWithValue("@analysis",input.AnalysisSalespersonId);
        // CardScope receives q, and its predicate string is inserted into every card query below.
        var scope = CustomerMapStore.CardScope(q,access); var people = await Many("SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY Kodu,PlasiyerId");
        // A requested salesperson or analysis salesperson that is not in this company's list is
        // treated as access denied, not as an empty result.
        foreach (var id in new[]{input.SalespersonId,input.AnalysisSalespersonId}.Where(x=>x>0)) if (!people.Any(p=>Convert.ToInt32(p["id"])==id)) throw new ErpAccessDeniedException();
        // The customer card must pass the same scope predicate. No matching row raises access
        // denied.
        Dictionary<string,object?>? identity = null; if (input.CustomerId>0) { var cards = await Many("SELECT CAR.CariId id,CAR.Kodu code,CAR.Adi name,CAR.KonumLatitude latitude,CAR.KonumLongitude longitude FROM dbo.Cariler CAR WHERE CAR.SirketKodu=@company AND CAR.CariId=@customer AND ("+scope+")"); identity=cards.SingleOrDefault() ?? throw new ErpAccessDeniedException(); }
        // Without money the total columns are still selected as typed nulls, so rows keep the same
        // shape for Prepare.
        var join="v.SirketKodu=@company AND CAR.SirketKodu=@company AND ("+scope+") AND v.Baslangic>=@from AND v.Bitis<=@to"; var total = money ? "(SELECT SUM(o.GenelToplam) FROM dbo.Siparisler o WHERE o.SirketKodu=@company AND o.CariId=v.CariId AND o.CariZiyaretId=v.Id) orderTotal,(SELECT SUM(t.TOPLAM) FROM dbo.ST_TABLO_TAHSILATFIS t WHERE "+MobileCollectionCompany.Predicate("t","@company","dbo.")+" AND t.CariZiyaretId=v.Id AND t.CARIKOD=CAR.Kodu) collectionTotal" : "CAST(NULL AS decimal(18,2)) orderTotal,CAST(NULL AS decimal(18,2)) collectionTotal";
        // TOP(20001) lets Many detect more than 20000 rows. A visit counts only if it both starts
        // and ends inside the range. OUTER APPLY takes the branch of the visit's lowest-numbered
        // order to supply fallback coordinates.
        var baseVisit="SELECT TOP(20001) v.Id id,v.CariId customerId,v.PlasiyerId salespersonId,CAR.Kodu code,CAR.Adi name,p.Adi salesperson,v.Baslangic start,v.Bitis finish,v.EklemeZamani created,v.Konu subject,v.TuruYazi type,v.GorusmeNotlari notes,v.SiparisAlamamaNedeni noOrderReason,v.TahsilatAlamamaNedeni noCollectionReason,v.GorusulenKisi contact,v.ToplamDk minutes,v.Latide rawLatitude,v.Longutude rawLongitude,s.KonumLatitude branchLatitude,s.KonumLongitude branchLongitude,s.Latide legacyLatitude,s.Longutude legacyLongitude,"+total+",CASE WHEN EXISTS(SELECT 1 FROM dbo.CariHesapGaleriResimleri g WHERE g.ID=v.CariResimId AND g.CariId=v.CariId AND g.SirketKodu=@company AND g.img1 IS NOT NULL) THEN 1 ELSE 0 END hasImage FROM dbo.CariGorusmeToplantiZiyaretler v JOIN dbo.Cariler CAR ON CAR.CariId=v.CariId LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=v.PlasiyerId AND p.SirketKodu=@company OUTER APPLY(SELECT TOP(1) b.* FROM dbo.Siparisler o JOIN dbo.CariSube b ON b.CariSubeId=o.CariSubeId AND b.CariId=o.CariId AND b.SirketKodu=o.SirketKodu WHERE o.CariZiyaretId=v.Id AND o.CariId=v.CariId AND o.SirketKodu=@company ORDER BY o.SiparisId) s WHERE "+join;
        var items = await Many(baseVisit+" AND (@customer=0 OR v.CariId=@customer) AND (@person=0 OR v.PlasiyerId=@person) ORDER BY v.Baslangic,v.Id");
        // The timeline ignores the customer and salesperson filters and keeps only the analysis
        // salesperson's visits in the range.
        var timeline = input.AnalysisSalespersonId>0 ? await Many(baseVisit+" AND v.PlasiyerId=@analysis ORDER BY v.Baslangic,v.Id") : [];
        foreach (var row in items.Concat(timeline)) Prepare(row,money,"visit");
        // Only orders with Durumu 0 are read. Their branch comes from the order's own branch id
        // rather than through a visit.
        var rows = await Many("SELECT TOP(20001) o.SiparisId id,o.CariId customerId,CAR.Kodu code,CAR.Adi name,o.No number,o.Tarih start,o.Aciklama notes,p.Adi salesperson,"+(money?"o.GenelToplam":"CAST(NULL AS decimal(18,2))")+" orderTotal,o.Latide rawLatitude,o.Longutude rawLongitude,s.KonumLatitude branchLatitude,s.KonumLongitude branchLongitude,s.Latide legacyLatitude,s.Longutude legacyLongitude FROM dbo.Siparisler o JOIN dbo.Cariler CAR ON CAR.CariId=o.CariId AND CAR.SirketKodu=o.SirketKodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=o.PlasiyerId AND p.SirketKodu=@company LEFT JOIN dbo.CariSube s ON s.CariSubeId=o.CariSubeId AND s.CariId=o.CariId AND s.SirketKodu=@company WHERE o.SirketKodu=@company AND ("+scope+") AND o.Durumu=0 AND o.Tarih>=@from AND o.Tarih<=@to AND (@customer=0 OR o.CariId=@customer) AND (@person=0 OR o.PlasiyerId=@person) ORDER BY o.Tarih,o.SiparisId");
        foreach (var row in rows) Prepare(row,money,"order");
        // Orders also need a latitude above zero. Timeline visits are never added as points.
        var points=items.Where(Located).Concat(rows.Where(r=>Convert.ToDecimal(r["latitude"])>0 && Located(r))).ToList();
        // The card id is rewritten as "customer-7" so it cannot clash with "visit-" or "order-"
        // ids on the map.
        if (identity!=null) { identity["id"]="customer-"+input.CustomerId; identity["kind"]="customer"; if (Located(identity)) points.Add(identity); }
        // The commit happens only after every query and transformation has succeeded.
        await tx.CommitAsync(ct); return new { items, timeline, points, identity, people, money };
        // Every call reuses q and replaces its CommandText. The reader is disposed before the next
        // call. More than 20000 rows throws 409, so no partial result is returned.
        async Task<List<Dictionary<string,object?>>> Many(string sql){q.CommandText=sql;var rows=new List<Dictionary<string,object?>>();using var reader=await q.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct)){var d=new Dictionary<string,object?>();for(var i=0;i<reader.FieldCount;i++)d[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);rows.Add(d);}if(rows.Count>20000)throw new CardRuleException("Ziyaret haritası 20.000 kayıt sınırını aşıyor. Tarih aralığını daraltın; kısmi sonuç gösterilmedi.",409);return rows;}
    }
    /// <summary>
    /// A missing coordinate is read as 0 before the Located check.
    /// </summary>
    private static bool Located(Dictionary<string,object?> row)=>CustomerVisitMapRules.Located(Convert.ToDecimal(row.GetValueOrDefault("latitude")??0),Convert.ToDecimal(row.GetValueOrDefault("longitude")??0));
    /// <summary>
    /// Visit 15 becomes id "visit-15" with recordId 15. The chosen position replaces the six raw
    /// coordinate columns, which are removed. Orders have no collectionTotal, so their status uses
    /// 0 for it.
    /// </summary>
    private static void Prepare(Dictionary<string,object?> row,bool money,string kind) { var c = CustomerVisitMapRules.Position(row["rawLatitude"],row["rawLongitude"],row["branchLatitude"],row["branchLongitude"],row["legacyLatitude"],row["legacyLongitude"]); row["latitude"]=c.Latitude; row["longitude"]=c.Longitude; row["recordId"]=row["id"]; row["id"]=kind+"-"+row["id"]; row["kind"]=kind; row["status"]=money?CustomerVisitMapRules.Status(Convert.ToDecimal(row.GetValueOrDefault("orderTotal")??0),Convert.ToDecimal(row.GetValueOrDefault("collectionTotal")??0)):"visit"; foreach(var raw in new[]{"rawLatitude","rawLongitude","branchLatitude","branchLongitude","legacyLatitude","legacyLongitude"})row.Remove(raw); }
    /// <summary>
    /// This runs without a transaction. The image must belong to the visit's own card and company,
    /// and that card must pass the scope predicate. A result that is not a byte array is returned
    /// as null.
    /// </summary>
    internal async Task<byte[]?> Image(int id,CustomerAccess access,CancellationToken ct){using var q=new SqlCommand{Connection=connection,CommandTimeout=timeout};q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@id",id);var scope=CustomerMapStore.CardScope(q,access);q.CommandText="SELECT g.img1 FROM dbo.CariGorusmeToplantiZiyaretler v JOIN dbo.Cariler CAR ON CAR.CariId=v.CariId AND CAR.SirketKodu=v.SirketKodu JOIN dbo.CariHesapGaleriResimleri g ON g.ID=v.CariResimId AND g.CariId=v.CariId AND g.SirketKodu=v.SirketKodu WHERE v.SirketKodu=@company AND v.Id=@id AND ("+scope+")";return await q.ExecuteScalarAsync(ct) is byte[] b?b:null;}
}
