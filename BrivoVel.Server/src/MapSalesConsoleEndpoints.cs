/*
 * Serves the map sales console through three HTTP endpoints: the options screen, a sales report
 * and a detail view for one customer and branch. Every service call first passes the access gate,
 * which checks the setup, the edition, the user's customer access and the hidden amount flag.
 * Report and Detail then validate the filter, open a company connection and have
 * MapSalesConsoleStore read sales lines, which MapSalesConsoleRules turns into the response. The
 * endpoint wrapper turns the known exceptions into HTTP status codes.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;

internal sealed record MapSalesDetailRequest(MapSalesFilter Filter,int CustomerId,int BranchId);
internal sealed class MapSalesConsoleService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration,IErpEditionLicense edition)
{
    /// <summary>
    /// Rejects demo or unconfigured setups before any database work. The menu is loaded before
    /// AktifKullanici and SirketNo are read. It returns the customer access that the store later
    /// uses to restrict rows.
    /// </summary>
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        if(!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda gerçek harita satış raporu üretilmez.",409);
        await menu.YukleAsync(ct);
        if(!edition.Professional()) throw new CardRuleException("Harita Satış Konsolu Professional sürüm gerektirir.",403);
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"2-3-19");
        await using var probe=menu.SistemBaglantisiOlustur();
        await probe.OpenAsync(ct);var rows=await SqlRowReader.Read(probe,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici.Id));
        // Exactly one user row must come back. A non-admin is denied only when the flag reads as a
        // bool true, so a null flag lets the caller through.
        if(rows.Count!=1||(!menu.AktifKullanici.Admin&&rows[0].GetValueOrDefault("hidden") is bool b&&b)) throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>
    /// The frame callback runs only when the company has a map key, so no frame HTML is built
    /// without one. Distinct works on code and name together, because anonymous types compare by
    /// value.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct,Func<string> frame)
    {
        await Access(ct);var key=await ErpMapCompanySettings.Read(menu,settings,ct);await using var con=menu.SirketBaglantisiOlustur();await con.OpenAsync(ct);
        const string sql="SELECT Kategorikodu code,COALESCE(NULLIF(Adi,N''),Kategorikodu) name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company AND NULLIF(LTRIM(RTRIM(Kategorikodu)),N'') IS NOT NULL ORDER BY Adi,Kategorikodu";
        var rows=await SqlRowReader.Read(con,null,sql,settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        return new{categories=rows.Select(r=>new{code=Convert.ToString(r["code"]),name=Convert.ToString(r["name"])}).Distinct(),sectors=CustomerSectorOptions.All,
            GoogleMapKey=key,GoogleMapHtml=key.Length>0?frame():"",GoogleMapAvailable=key.Length>0,Availability=key.Length>0
                ?"Salt okunur satış analizi · Tutarlar TL · Adres araması Google'a gönderilir."
                :"Şirketin Google Harita Web Anahtarı tanımlanmamış. Satış listesi, il haritası ve cari analizleri kullanılabilir."};
    }

    internal async Task<object> Report(MapSalesFilter f,CancellationToken ct)
    {
        // The validated filter replaces the input, and validation runs before the access gate.
        f=MapSalesConsoleRules.Validate(f);var access=await Access(ct);
        await using var con=menu.SirketBaglantisiOlustur();await con.OpenAsync(ct);
        var store=new MapSalesConsoleStore(con,menu.SirketNo,settings.CommandTimeoutSeconds);
        var allowHidden=await SalesReportSql.AllowHidden(menu,settings.CommandTimeoutSeconds,ct);
        var lines=await store.Read(f,access,ct,allowHidden:allowHidden);
        var points=MapSalesConsoleRules.Points(f,lines);
        // The totals are taken from the points, not the raw lines: located counts points with
        // coordinates, and net and gross are summed over all points.
        return new{points,provinces=MapSalesConsoleRules.Provinces(points),filter=f,
            totals=new{points=points.Length,located=points.Count(p=>p.Located),net=points.Sum(p=>p.Net),gross=points.Sum(p=>p.Gross)}};
    }
    internal async Task<object> Detail(MapSalesDetailRequest r,CancellationToken ct)
    {
        var f=MapSalesConsoleRules.Validate(r.Filter);
        // Negative ids are rejected here because the store reads customer -1 as "no customer
        // filter", which would turn a detail request into the full report.
        if(r.CustomerId<0||r.BranchId<0) throw new ArgumentException("Geçerli cari ve şube seçin.");
        var access=await Access(ct);await using var con=menu.SirketBaglantisiOlustur();await con.OpenAsync(ct);
        // A customer id of 0 skips the location lookup, because 0 selects the lines without a
        // customer in the store query.
        if(r.CustomerId>0) await new CustomerMapStore(con,menu.SirketNo,settings.CommandTimeoutSeconds).Location(r.CustomerId,r.BranchId,access,ct);
        var store=new MapSalesConsoleStore(con,menu.SirketNo,settings.CommandTimeoutSeconds);
        var allowHidden=await SalesReportSql.AllowHidden(menu,settings.CommandTimeoutSeconds,ct);
        var lines=await store.Read(f,access,ct,r.CustomerId,r.BranchId,allowHidden);
        return new{detail=MapSalesConsoleRules.Detail(f,lines,r.CustomerId,r.BranchId)};
    }
}

internal sealed class MapSalesConsoleStore(Microsoft.Data.SqlClient.SqlConnection connection,string company,int timeout)
{
    /// <summary>
    /// The default customer of -1 disables the customer and branch condition. Branch is compared
    /// only when a customer of 0 or more is given.
    /// </summary>
    internal async Task<List<MapSalesLine>> Read(MapSalesFilter input,CustomerAccess access,CancellationToken ct,
        int customer=-1,int branch=0,bool allowHidden=true)
    {
        var f=MapSalesConsoleRules.Validate(input);
        // The serializable transaction keeps the read consistent until the commit after the reader
        // is closed.
        await using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,ct);
        await using var q=new Microsoft.Data.SqlClient.SqlCommand{Connection=connection,Transaction=tx,CommandTimeout=timeout};
        q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@from",f.From.ToDateTime(TimeOnly.MinValue));
        // @until is midnight after the last day of the range, so the whole final day lies below
        // it.
        q.Parameters.AddWithValue("@until",f.To.ToDateTime(TimeOnly.MinValue).AddDays(1));
        q.Parameters.AddWithValue("@category",f.Category);q.Parameters.AddWithValue("@customer",customer);q.Parameters.AddWithValue("@branch",branch);
        // This check keeps the command under SQL Server's 2100-parameter limit with room for the
        // fixed parameters. For example, 1500 codes and 600 sectors make 2100, which is over 2000
        // and throws instead of returning a partial report.
        if(access.Codes.Count+access.Departments.Count+access.HiddenTypes.Count+(f.Sectors?.Length??0)>2000)
            throw new CardRuleException("Harita satış sorgusunun yetki/filtre parametre sınırı aşıldı. Kısmi rapor üretilmedi.",409);
        // Adds one parameter per value (@sector0, @sector1, …) and returns their names. An empty
        // list yields NULL, so the IN clause stays valid SQL.
        string In<T>(IEnumerable<T> values,string prefix){var names=values.Select((value,i)=>{var name="@"+prefix+i;
            q.Parameters.AddWithValue(name,value!);return name;}).ToArray();return names.Length==0?"NULL":string.Join(',',names);}
        // @allSectors is true when Sectors is null or empty, because a null length compared with >
        // 0 is false.
        var sectors=In(f.Sectors??[],"sector");q.Parameters.AddWithValue("@allSectors",!(f.Sectors?.Length>0));
        // Source receives the command itself, so it can add its own parameters next to the ones
        // set above.
        var source=SalesReportSql.Source(q,access,allowHidden,"SELECT h.*,b.CariId ReportCustomer,b.Tarih ReportDate");
        // TOP(250001) fetches one row past the limit so the loop can detect overflow. BranchId is
        // 0 for lines without a customer or without a branch, and customers with no sector compare
        // as -1.
        q.CommandText=$"""
WITH SalesReportLines AS ({source})
SELECT TOP(250001) COALESCE(c.CariId,0) CariId,CASE WHEN c.CariId>0 AND h.CariHesapSubeId>0 THEN h.CariHesapSubeId ELSE 0 END BranchId,
 c.Kodu,COALESCE(c.Adi,N'Carisiz Satışlar') Adi,c.Il,c.Ilce,c.KonumLatitude,c.KonumLongitude,c.SektorKodu,c.SektorAdi,
 s.Kodu BranchCode,s.Adi BranchName,s.Il BranchCity,s.Ilce BranchDistrict,s.KonumLatitude BranchLatitude,s.KonumLongitude BranchLongitude,
 m.Kategorikodu,COALESCE(NULLIF(k.Adi,N''),m.Kategorikodu,N'') CategoryName,h.ReportDate Tarih,h.Turu,h.GirisCikisKodu,h.Net,h.GenelTutar
FROM SalesReportLines h
LEFT JOIN dbo.Cariler c ON c.CariId=h.ReportCustomer AND c.SirketKodu=h.SirketKodu
LEFT JOIN dbo.CariSube s ON s.CariSubeId=h.CariHesapSubeId AND s.CariId=c.CariId AND s.SirketKodu=c.SirketKodu
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
OUTER APPLY(SELECT TOP(1) x.Adi FROM dbo.MalzemeKategorileri x WHERE x.SirketKodu=@company AND x.Kategorikodu=m.Kategorikodu ORDER BY x.Adi) k
WHERE h.SirketKodu=@company
 AND (@category=N'' OR m.Kategorikodu=@category)
 AND (@allSectors=1 OR COALESCE(c.SektorKodu,-1) IN({sectors}))
 AND (@customer<0 OR (COALESCE(c.CariId,0)=@customer AND CASE WHEN c.CariId>0 AND h.CariHesapSubeId>0 THEN h.CariHesapSubeId ELSE 0 END=@branch))
ORDER BY h.ReportDate,c.CariId,h.CariHesapSubeId
""";
        var result=new List<MapSalesLine>();await using var reader=await q.ExecuteReaderAsync(ct);
        while(await reader.ReadAsync(ct))
        {
            // Exactly 250000 rows are accepted. The throw happens only when a 250001st row
            // arrives.
            if(result.Count==250000)throw new CardRuleException("Harita satış konsolu 250.000 hareket sınırını aşıyor. Tarih aralığını daraltın; kısmi sonuç üretilmedi.",409);
            var branchId=I("BranchId");var sector=reader["SektorKodu"] is DBNull?-1:I("SektorKodu");
            // The label from the fixed sector options wins, and the stored SektorAdi is used only
            // when the code is not among them.
            var sectorName=CustomerSectorOptions.All.FirstOrDefault(s=>s.Value==sector.ToString())?.Label??S("SektorAdi");
            // For a branch line, code and name are joined with the branch's values. City and
            // district fall back to the customer's when blank, but coordinates come only from the
            // branch, and a null coordinate becomes 0.
            result.Add(new(I("CariId"),branchId,branchId>0?MapSalesConsoleStore.Combine(S("Kodu"),S("BranchCode")):S("Kodu"),
                branchId>0?Combine(S("Adi"),S("BranchName")):S("Adi"),branchId>0?Pick("BranchCity","Il"):S("Il"),
                branchId>0?Pick("BranchDistrict","Ilce"):S("Ilce"),Dec(branchId>0?"BranchLatitude":"KonumLatitude"),
                Dec(branchId>0?"BranchLongitude":"KonumLongitude"),sector,
                sectorName,S("Kategorikodu"),S("CategoryName"),Convert.ToDateTime(reader["Tarih"]),I("Turu"),I("GirisCikisKodu"),
                Dec("Net"),Dec("GenelTutar")));
        }
        // The reader is closed before the commit because the connection cannot run another command
        // while a reader is open.
        await reader.CloseAsync();await tx.CommitAsync(ct);return result;
        // These helpers turn database nulls into an empty string or 0 instead of throwing.
        string S(string k)=>reader[k] is DBNull?"":Convert.ToString(reader[k])??"";
        int I(string k)=>reader[k] is DBNull?0:Convert.ToInt32(reader[k]);decimal Dec(string k)=>reader[k] is DBNull?0:Convert.ToDecimal(reader[k]);
        string Pick(string field,string other)=>string.IsNullOrWhiteSpace(S(field))?S(other):S(field);
    }

    /// <summary>
    /// Joins the two parts, for example "C01" and "S1" become "C01 / S1". A blank part is dropped,
    /// so "C01" and "" give "C01".
    /// </summary>
    internal static string Combine(string main,string extra)=>string.IsNullOrWhiteSpace(extra)?main:
        string.IsNullOrWhiteSpace(main)?extra:main+" / "+extra;
}

internal static class MapSalesConsoleEndpoints
{
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/map-sales-console/options",async(HttpContext c,MapSalesConsoleService s,WebMapFrameHost frames,CancellationToken ct)=>
            await Result(()=>s.Options(ct,()=>frames.ForRequest(c.Request))));
        app.MapPost("/api/map-sales-console",async(MapSalesFilter f,MapSalesConsoleService s,CancellationToken ct)=>await Result(()=>s.Report(f,ct)));
        app.MapPost("/api/map-sales-console/detail",async(MapSalesDetailRequest r,MapSalesConsoleService s,CancellationToken ct)=>
            await Result(()=>s.Detail(r,ct)));
    }
    /// <summary>
    /// Only the listed exceptions are mapped, and anything else propagates. ArgumentException gives
    /// 400, CardRuleException uses its own status, access denial gives 403, a missing company gives
    /// 409, and SQL errors give 503, exposing only the error number.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try{return Results.Ok(await action());}
        catch(ArgumentException e){return Results.BadRequest(new{error=e.Message});}
        catch(CardRuleException e){return Results.Problem(e.Message,statusCode:e.Status);}
        catch(ErpAccessDeniedException){return Results.Problem("Harita satış konsolu, cari veya tutarsal alanları okuma yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Results.Problem("Önce şirket seçin.",statusCode:409);}
        catch(Microsoft.Data.SqlClient.SqlException e){return Results.Problem("Harita satış konsolu okunamadı (SQL "+e.Number+"). Kısmi rapor üretilmedi.",statusCode:503);}
    }
}
