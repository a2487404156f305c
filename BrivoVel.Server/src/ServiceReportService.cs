/*
 * Serves the service-report screens: report options, report data and pivot layouts, each behind an
 * access check and a session-scope check. Options builds the default month range and, for ERP
 * modes 100 and 101, the list of customer group codes. Read and the layout methods compare the
 * scope sent by the client with the current access context and reject it when they differ. Saved
 * layouts live in the system database (WebPivotLayout). ERP layouts live in the company database
 * (ReportsPivotLayout), and their default and delete operations run in a serializable transaction
 * with a version check.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// Holds the menu that opens company and system connections, the access service that resolves the
/// user's context, and the settings that supply the SQL command timeout passed to every query.
/// </summary>
internal sealed class ServiceReportService(FormMenu menu, AccountingAuditService authorization, ErpDatabaseSettings settings) {
    private FormMenu menu = menu;
    private AccountingAuditService authorization = authorization;
    private ErpDatabaseSettings settings = settings;
    internal async Task<object> Options(string code, CancellationToken ct) {
        var mode = ServiceReportRules.Get(code);
        // Demo sessions get the fixed scope "demo" with no access lookup. Otherwise the scope
        // comes from the access context, and Read and the layout calls later compare against it.
        var scope = authorization.Demo ? "demo" : InvoiceTaxReportService.Scope((await authorization.Access(code, ct, true)).Context);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Defaults to the current calendar month. For example, today 2024-02-14 gives from
        // 2024-02-01 and to 2024-02-29, because the end date is one month later minus one day.
        var from = new DateOnly(today.Year, today.Month, 1);
        object? groupCards = null;
        // Group cards are loaded only for ERP modes 100 and 101 outside demo. In every other case
        // groupCards stays null in the result.
        if (mode.ErpMode is 100 or 101 && !authorization.Demo) {
            var owner = await authorization.Access(code, ct, true);
            await using var cc = menu.SirketBaglantisiOlustur();
            await cc.OpenAsync(ct);
            await using var command = cc.CreateCommand();
            // CardScope returns a SQL fragment that limits the customer cards to the caller's
            // access. It is spliced into the WHERE clause below and may add its own parameters to
            // this same command.
            var scopeSql = CustomerOpenAccountsStore.CardScope(command, owner.Context.Access);
            command.Parameters.AddWithValue("@company", owner.Context.Company);
            // OUTER APPLY takes one group name per code. Codes with no row in CariGruplari fall
            // back to the code itself as the label, and empty or null group codes are excluded.
            command.CommandText =
                @"SELECT DISTINCT CAR.GrupKodu value,ISNULL(g.Adi,CAR.GrupKodu) label FROM dbo.Cariler CAR OUTER APPLY(SELECT TOP(1) Adi FROM dbo.CariGruplari WHERE SirketKodu=CAR.SirketKodu AND GrupKodu=CAR.GrupKodu) g WHERE CAR.SirketKodu=@company AND " + scopeSql + " AND ISNULL(CAR.GrupKodu,'')<>'' ORDER BY CAR.GrupKodu";
            var groups = new List<object>();
            // The group list is returned together with owner.Hidden, so the client receives both
            // in one object.
            await using var reader=await command.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))groups.Add(new{value=reader.GetString(0),label=reader.GetString(1)});groupCards=new{groups,owner.Hidden};
        }
        // Grouping is offered for every mode except ErpMode 13. The reference options are those of
        // the customer card field keyed "KullanimTuru"; Single throws if that field is absent or
        // duplicated.
        return new { mode.Title, scope, demo = authorization.Demo, from, to = from.AddMonths(1).AddDays(-1), grouping = mode.ErpMode != 13, mode.ConsignmentFilter, groupCards, reference = CustomerCardFields.All.Single(f => f.Key == "KullanimTuru").Options, CustomerSectorOptions.All };
    }
    internal async Task<object> Read(ServiceReportRequest input, CancellationToken ct) {
        var mode = ServiceReportRules.Get(input.Code);
        ServiceReportRules.Validate(input);
        var (context, hidden) = await authorization.Access(mode.Code, ct, true);
        // A scope mismatch means the user or company changed after the report was opened. It is
        // reported as 409 so the client reopens the report instead of reading another session's
        // data.
        if (input.Scope != InvoiceTaxReportService.Scope(context)) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Raporu yeniden açın.", 409);
        await using var cc = menu.SirketBaglantisiOlustur();
        // Rows pass through AccountingAuditService.Wire before they are returned. The mode's row,
        // column, total and filter definitions go out as Layout so the client can build its pivot.
        await cc.OpenAsync(ct);var result=await new ServiceReportStore(cc,settings.CommandTimeoutSeconds,context,hidden).Read(mode,input,ct);return new{result.Columns,Rows=AccountingAuditService.Wire(result.Rows),Layout=new{mode.Rows,mode.Columns,mode.Totals,mode.Filters}};
    }
    /// <summary>
    /// Every endpoint is wrapped in AccountingAuditService.Result, which turns the task result or
    /// exception into the HTTP response.
    /// </summary>
    internal static void Map(WebApplication app) {
        app.MapGet("/api/service-reports/options", (string code, ServiceReportService service, CancellationToken ct) => AccountingAuditService.Result(() => service.Options(code, ct)));
        app.MapPost("/api/service-reports", (ServiceReportRequest input, ServiceReportService service, CancellationToken ct) => AccountingAuditService.Result(() => service.Read(input, ct)));
        app.MapGet("/api/service-reports/{code}/layouts",(string code,ServiceReportService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.Layouts(code,ct)));
        app.MapPost("/api/service-reports/{code}/layouts",(string code,PivotLayoutSave i,ServiceReportService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.SaveLayout(code,i,ct)));
        app.MapPost("/api/service-reports/{code}/layouts/delete",(string code,PivotLayoutDelete i,ServiceReportService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.DeleteLayout(code,i,ct)));
        app.MapGet("/api/service-reports/{code}/layouts/legacy/{id:int}",(string code,int id,string scope,ServiceReportService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.LegacyLayout(code,id,scope,ct)));
        app.MapPost("/api/service-reports/{code}/layouts/default",(string code,ServicePivotCommand i,ServiceReportService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.DefaultLayout(code,i,ct)));
        app.MapPost("/api/service-reports/{code}/layouts/legacy/delete",(string code,ServicePivotCommand i,ServiceReportService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.DeleteLegacyLayout(code,i,ct)));
    }
    /// <summary>
    /// The OBJECT_ID probe lets the report work before the WebPivotLayout table exists. In that
    /// case Saved is empty, Ready is false and a setup warning is returned, while ERP layouts are
    /// still listed.
    /// </summary>
    internal async Task<object> Layouts(string code,CancellationToken ct){var _=ServiceReportRules.Get(code);var owner=await authorization.Access(code,ct,true);await using var sc=menu.SistemBaglantisiOlustur();await sc.OpenAsync(ct);var exists=(await SqlRowReader.Read(sc,null,"SELECT OBJECT_ID('dbo.WebPivotLayout') Id",settings.CommandTimeoutSeconds,ct)).Single()["Id"]!=null;var saved=exists?await LayoutStore(sc,owner.Context,code).List(ct):new List<Dictionary<string,object?>>();return new{Scope=InvoiceTaxReportService.Scope(owner.Context),Saved=saved,Legacy=await LegacyLayouts(code,ct),Ready=exists,Warning=exists?null as string:"SystemDb 015-WebPivotLayout.sql kurulumu gerekir. Rapor çalışmaya devam eder."};}
    /// <summary>
    /// Saved layouts are keyed by user id, company id, user name and a "service-report-" prefix
    /// plus the report code, so each report code has its own set.
    /// </summary>
    private WebPivotLayoutStore LayoutStore(Microsoft.Data.SqlClient.SqlConnection c,BankContext a,string code)=>new(c,settings.CommandTimeoutSeconds,a.UserId,a.CompanyId,a.UserName,"service-report-"+code);
    /// <summary>
    /// The layout is checked against the real report columns, which come from a store read for
    /// today only with empty filters and the final flag set. Column names compare ordinally, so
    /// case must match. The layout is saved to the system database only after that check passes.
    /// </summary>
    internal async Task<object> SaveLayout(string code,PivotLayoutSave input,CancellationToken ct){var mode=ServiceReportRules.Get(code);var owner=await authorization.Access(code,ct,true);if(input.Scope!=InvoiceTaxReportService.Scope(owner.Context))throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Raporu yeniden açın.",409);if(input.Id<0||input.Revision<0||string.IsNullOrWhiteSpace(input.Name)||input.Name.Length>200)throw new ArgumentException("Pivot düzen adını ve sürümünü kontrol edin.");await using var go=menu.SirketBaglantisiOlustur();await go.OpenAsync(ct);var today=DateOnly.FromDateTime(DateTime.Today);var columns=(await new ServiceReportStore(go,settings.CommandTimeoutSeconds,owner.Context,owner.Hidden).Read(mode,new(code,today,today,[],[],input.Scope,null),ct,true)).Columns.Select(c=>c.Name).ToHashSet(StringComparer.Ordinal);DynamicSalesService.ValidateLayout(input.Layout,columns);await using var sc=menu.SistemBaglantisiOlustur();await sc.OpenAsync(ct);var result=await LayoutStore(sc,owner.Context,code).Save(input,ct);return new{Id=result.Id,Revision=result.Revision};}
    internal async Task<object> DeleteLayout(string code,PivotLayoutDelete input,CancellationToken ct){var _=ServiceReportRules.Get(code);var owner=await authorization.Access(code,ct,true);if(input.Scope!=InvoiceTaxReportService.Scope(owner.Context))throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Raporu yeniden açın.",409);await using var sc=menu.SistemBaglantisiOlustur();await sc.OpenAsync(ct);await LayoutStore(sc,owner.Context,code).Delete(input,ct);return new{Ok=true};}
    /// <summary>
    /// Maps the report's ERP mode to the ERP layout type: modes 1 to 12 and 20 give 99, 100 gives
    /// 4, 101 gives 5, and any other mode gives -1, meaning the mode has no ERP layouts.
    /// </summary>
    private static int LegacyType(string code)=>ServiceReportRules.Get(code).ErpMode switch{1 or 2 or 3 or 4 or 5 or 6 or 7 or 8 or 9 or 10 or 11 or 12 or 20=>99,100=>4,101=>5,_=>-1};
    /// <summary>
    /// Older ERP schemas without the Ondeger column report IsDefault as a constant 0. Desing is the
    /// stored layout blob.
    /// </summary>
    private static string LegacyColumns(bool hasDefault)=>"ID Id,Adi Name,KayitTarihi Created,DuzenlemeTarihi Updated,"+(hasDefault?"CAST(CASE WHEN Ondeger=1 THEN 1 ELSE 0 END AS bit)":"CAST(0 AS bit)")+" IsDefault,Desing";
    /// <summary>
    /// Version is computed while Desing is still in each row. Desing is then removed, so the list
    /// never returns layout blobs. The default layout sorts first.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> LegacyLayouts(string code,CancellationToken ct){int type=LegacyType(code);if(type<0)return[];await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var a=c;var hasDefault=await LegacyPivotSchema.HasDefault(c,null,settings.CommandTimeoutSeconds,ct);var rows=await SqlRowReader.Read(a,null,"SELECT "+LegacyColumns(hasDefault)+" FROM dbo.ReportsPivotLayout WHERE Modul=4 AND Tur=@type ORDER BY IsDefault DESC,Adi,ID",settings.CommandTimeoutSeconds,ct,("@type",type));foreach(var r in rows){r["Version"]=BrivoVel.Application.CardRecordValues.Version(r);r.Remove("Desing");}return rows;}
    /// <summary>
    /// An unknown id, an id from another type, or a stale scope all give the same access-denied
    /// error. The blob must be a byte array of at most 2,000,000 bytes. It is decoded with
    /// byte-order-mark detection and parsed as XML against the current report columns.
    /// </summary>
    internal async Task<object> LegacyLayout(string code,int id,string scope,CancellationToken ct){var owner=await authorization.Access(code,ct,true);if(scope!=InvoiceTaxReportService.Scope(owner.Context)||id<=0)throw new ErpAccessDeniedException();await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var a=c;var hasDefault=await LegacyPivotSchema.HasDefault(c,null,settings.CommandTimeoutSeconds,ct);var row=(await SqlRowReader.Read(a,null,"SELECT "+LegacyColumns(hasDefault)+" FROM dbo.ReportsPivotLayout WHERE ID=@id AND Modul=4 AND Tur=@type",settings.CommandTimeoutSeconds,ct,("@id",id),("@type",LegacyType(code)))).SingleOrDefault()??throw new ErpAccessDeniedException();var bytes=row["Desing"]as byte[]??throw new CardRuleException("ERP pivot düzeni okunamadı veya çok büyük.",400);if(bytes.Length>2_000_000)throw new CardRuleException("ERP pivot düzeni okunamadı veya çok büyük.",400);var today=DateOnly.FromDateTime(DateTime.Today);var schema=await new ServiceReportStore(c,settings.CommandTimeoutSeconds,owner.Context,owner.Hidden).Read(ServiceReportRules.Get(code),new(code,today,today,[],[],scope,null),ct,true);using var stream=new MemoryStream(bytes);using var reader=new StreamReader(stream,true);var xml=await reader.ReadToEndAsync(ct);return DynamicSalesService.ParseXml(xml,schema.Columns.Select(col=>col.Name).ToHashSet(StringComparer.Ordinal));}
    /// <summary>
    /// Non-ERP layouts set their default in the system store by revision. For ERP layouts,
    /// DemandDefault runs before the transaction. The row is then read under UPDLOCK and HOLDLOCK
    /// in a serializable transaction, its version is checked against the client's, and one UPDATE
    /// sets Ondeger to 1 for this id and 0 for every other layout of the same type. The change is
    /// logged in the same transaction before commit.
    /// </summary>
    internal async Task<object> DefaultLayout(string code,ServicePivotCommand input,CancellationToken ct){var owner=await authorization.Access(code,ct,true);if(input.Scope!=InvoiceTaxReportService.Scope(owner.Context)||input.Id<=0)throw new ErpAccessDeniedException();if(!input.Legacy){await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);await LayoutStore(system,owner.Context,code).SetDefault(new(input.Id,input.Revision,input.Scope),ct);return new{Ok=true};}await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await LegacyPivotSchema.DemandDefault(c,null,settings.CommandTimeoutSeconds,ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);var a=c;var hasDefault=await LegacyPivotSchema.HasDefault(c,tx,settings.CommandTimeoutSeconds,ct);var row=(await SqlRowReader.Read(a,tx,"SELECT "+LegacyColumns(hasDefault)+" FROM dbo.ReportsPivotLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=4 AND Tur=@type",settings.CommandTimeoutSeconds,ct,("@id",input.Id),("@type",LegacyType(code)))).SingleOrDefault()??throw new ErpAccessDeniedException();if(BrivoVel.Application.CardRecordValues.Version(row)!=input.Version)throw new CardRuleException("ERP pivot düzeni değişti. Listeyi yenileyin.",409);await SqlRowReader.Read(c,tx,"UPDATE dbo.ReportsPivotLayout SET Ondeger=CASE WHEN ID=@id THEN 1 ELSE 0 END WHERE Modul=4 AND Tur=@type",settings.CommandTimeoutSeconds,ct,("@id",input.Id),("@type",LegacyType(code)));await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,owner.Context.Company,owner.Context.UserId,owner.Context.UserName,3,3,input.Id,"ERP pivot öndeğeri ayarlandı",false,ct,card:ErpBusinessLog.Card(input.Id,row["Name"]));await tx.CommitAsync(ct);return new{Ok=true};}
    /// <summary>
    /// Uses the same locked read and version check as DefaultLayout, then deletes the row and
    /// writes a business log entry. If any step throws before CommitAsync, disposing the
    /// transaction rolls back both the delete and the log entry.
    /// </summary>
    internal async Task<object> DeleteLegacyLayout(string code,ServicePivotCommand input,CancellationToken ct){var owner=await authorization.Access(code,ct,true);if(input.Scope!=InvoiceTaxReportService.Scope(owner.Context)||input.Id<=0)throw new ErpAccessDeniedException();await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);var a=c;var hasDefault=await LegacyPivotSchema.HasDefault(c,tx,settings.CommandTimeoutSeconds,ct);var row=(await SqlRowReader.Read(a,tx,"SELECT "+LegacyColumns(hasDefault)+" FROM dbo.ReportsPivotLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=4 AND Tur=@type",settings.CommandTimeoutSeconds,ct,("@id",input.Id),("@type",LegacyType(code)))).SingleOrDefault()??throw new ErpAccessDeniedException();if(BrivoVel.Application.CardRecordValues.Version(row)!=input.Version)throw new CardRuleException("ERP pivot düzeni değişti. Listeyi yenileyin.",409);await SqlRowReader.Read(c,tx,"DELETE dbo.ReportsPivotLayout WHERE ID=@id AND Modul=4 AND Tur=@type",settings.CommandTimeoutSeconds,ct,("@id",input.Id),("@type",LegacyType(code)));await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,owner.Context.Company,owner.Context.UserId,owner.Context.UserName,3,3,input.Id,"ERP pivot düzeni silindi",false,ct,true,null,ErpBusinessLog.Card(input.Id,row["Name"]));await tx.CommitAsync(ct);return new{Ok=true};}
}
