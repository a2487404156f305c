/*
 * Serves the pre-accounting transaction summary over HTTP. Every operation starts with Access,
 * which requires a real configured ERP company, loads the active user, resolves customer access
 * and checks the user's amount and secret-document flags in the system database. Report validates
 * the filter, reads data through the store, computes the summary with Hesapla, and returns
 * flattened rows and totals. CashSource resolves the cash register behind a cash document. Result
 * translates known exceptions into HTTP responses.
 */
using BrivoVel.Application;
using BrivoVel.Application.TransactionSummary;

namespace BrivoVel.Server;

internal sealed class PreAccountingSummaryService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, PreAccountingSummaryStore store, ILogger<PreAccountingSummaryService> logger)
{
    internal async Task<(CustomerAccess Access,bool SecretReports,string Scope)> Access(CancellationToken ct)
    {
        // An unconfigured connection or forced demo mode is refused with status 409.
        if (!settings.Configured || config.GetValue("Platform:ForceDemo",false)) throw new BrivoVel.Application.CardRuleException("İşlem özeti için gerçek ERP şirket bağlantısı gereklidir.",409);
        await menu.YukleAsync(ct);
        // A missing active user is treated as an access denial.
        var user=menu.AktifKullanici??throw new ErpAccessDeniedException(); var access=await identities.CustomersAsync(user,menu.SirketNo,ct,"4-3-37");
        await using var cn=menu.SistemBaglantisiOlustur(); await cn.OpenAsync(ct);
        // The user's flags are read from the system connection, not the company connection.
        var rows=await SqlRowReader.Read(cn,null,"SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id));
        // Exactly one user row must match, and non-admins with amount fields closed are denied.
        if(rows.Count!=1 || (!user.Admin && rows[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is true)) throw new ErpAccessDeniedException();
        // Scope combines user id, company id and company number, for example "7:3:12".
        return(access,user.Admin || rows[0]["GizliBelgeKullanimi"] is true,$"{user.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}");
    }
    /// <summary>
    /// The default range runs from the first of the current month to today, taken in Turkey time.
    /// </summary>
    internal async Task<object> Open(CancellationToken ct)
    { var access=await Access(ct); var now=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time")); return new{From=new DateOnly(now.Year,now.Month,1),To=now,Secret=access.SecretReports,ReportScope=access.Scope}; }
    internal async Task<object> Report(SummaryFilter f,CancellationToken ct)
    {
        // The lower bound 1753 is the SQL Server datetime minimum; Hidden must be 0, 1 or 2.
        if(f.From.Year < 1753 || f.To.Year > 9998 || f.From>f.To || f.Hidden is < 0 or > 2) throw new ArgumentException("Tarih aralığı veya belge filtresi geçersiz.");
        // Hidden value 2 requires secret-report rights.
        var access=await Access(ct); if(f.Hidden==2 && !access.SecretReports) throw new ErpAccessDeniedException();
        // Cancellation is checked after reading and before the computation starts.
        var data=await store.Read(f,access.Access,access.SecretReports,ct); ct.ThrowIfCancellationRequested();
        var result=OnMuhasebeIslemOzetiServisi.Hesapla(data,f.From.ToDateTime(TimeOnly.MinValue),f.To.ToDateTime(TimeOnly.MinValue),f.Hidden,new(){DevirDahil=f.Carry,CariBelgelerDahil=f.Documents});
        // Each KASA detail row gets the CashId of the cash slip whose ID equals its KaynakId, or
        // null when no slip matches.
        var details=PreAccountingSummaryStore.Rows(result.Detay); foreach(var row in details.Cast<Dictionary<string,object>>().Where(r=>Convert.ToString(r["ModulKodu"])=="KASA")) row["CashId"]=data.KasaFisleri.FirstOrDefault(k=>k.ID==Convert.ToInt32(row["KaynakId"]))?.KasaId;
        // Totals pass through Amount, so 1234.5m is sent as "1234.5" whatever the server culture.
        return new{Scope=access.Scope,Filter=f,type=PreAccountingSummaryStore.Rows(result.FisTuruOzet),module=PreAccountingSummaryStore.Rows(result.ModulOzet),details,currency=PreAccountingSummaryStore.Rows(result.DovizOzet),Totals=new{cashIn=Amount(result.NakitGiren),cashOut=Amount(result.NakitCikan),cashNet=Amount(result.NakitNet),allIn=Amount(result.TumGiren),allOut=Amount(result.TumCikan),documents=result.BelgeSayisi}};
    }
    internal async Task<object> CashSource(int id,CancellationToken ct)
    {
        if(id<=0) throw new ArgumentException("Belge kimliği geçersiz.");
        // The lookup runs in a serializable transaction on the company connection.
        var access=await Access(ct); await using var cn=menu.SirketBaglantisiOlustur(); await cn.OpenAsync(ct); await using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await cn.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // Users without secret rights cannot see documents flagged GizliBelge.
        var rows=await new FinancialReportQuery(cn,tx,settings.CommandTimeoutSeconds,menu.SirketNo,access.Access,ct,("@id",id)).Read("SELECT KasaId FROM KasaFisleri WHERE ID=@id"+(access.SecretReports?"":" AND (GizliBelge IS NULL OR GizliBelge=0)"));
        // A missing or hidden document raises the same denial as lacking permission, so both
        // return 403.
        if(rows.Count!=1) throw new ErpAccessDeniedException(); await tx.CommitAsync(ct); return new{CashId=rows[0]["KasaId"],access.Scope};
    }
    internal async Task<IResult> Result(Func<Task<object>> action)
    {
        // SQL errors are logged with their number and ids and return 503; unlisted exceptions
        // propagate unchanged.
        try { return Results.Ok(await action()); }
        catch(ArgumentException e) { return Results.BadRequest(new{message=e.Message}); }
        catch(BrivoVel.Application.CardRuleException e) { return Results.Problem(title:e.Message,statusCode:e.Status); }
        catch(ErpAccessDeniedException) { return Results.Problem(title:"İşlem özeti, tutarsal alan veya belge kapsamı yetkiniz bulunmuyor.",statusCode:403); }
        catch(CompanySelectionRequiredException) { return Results.Problem(title:"Önce şirket seçin.",statusCode:409); }
        catch(OverflowException) { return Results.BadRequest(new{message="İşlem özeti tutar aralığı aşıldı."}); }
        catch(Microsoft.Data.SqlClient.SqlException e) { logger.LogWarning("Web App | Ön Muhasebe İşlem Özeti SQL {Number} | Kullanici {UserId} | Sirket {CompanyId}",e.Number,menu.AktifKullanici?.Id,menu.AktifSirket?.Id); return Results.Problem(title:"İşlem özeti kaynakları okunamadı; kısmi toplam gösterilmedi.",statusCode:503); }
    }
    internal static void Map(WebApplication app)
    {
        // The int route constraint rejects non-numeric ids before the handler runs.
        app.MapGet("/api/pre-accounting-summary/cash-source/{id:int}",(int id,PreAccountingSummaryService s,CancellationToken ct)=>s.Result(()=>s.CashSource(id,ct)));
        app.MapGet("/api/pre-accounting-summary",(PreAccountingSummaryService s,CancellationToken ct)=>s.Result(()=>s.Open(ct)));
        app.MapPost("/api/pre-accounting-summary/report",(SummaryFilter f,PreAccountingSummaryService s,CancellationToken ct)=>s.Result(()=>s.Report(f,ct)));
    }
    internal static string Amount(decimal n)=>n.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
