/*
 * Serves the retail incoming screen's endpoints under /api/retail-incoming, turning each request
 * into a permission-checked call on a RetailIncomingStore. Every operation except the demo branch
 * of Open goes through Use. Use builds a caller context with Access, reads the active company's
 * row with Company, hashes both into a stamp and opens a company connection for the store.
 * Command, Save and Transfer also hand the store a callback that rebuilds the context and company
 * row and throws if the hash has changed. Map registers the routes, and Result turns
 * missing-column or missing-table SQL errors into a rule error.
 */
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class RetailIncomingService
{
    /// <summary>
    /// Program is the program code passed to every CustomersAsync and CustomerPermission call in
    /// this class.
    /// </summary>
    private readonly FormMenu formMenu; private readonly ErpIdentityService identityService; private readonly ErpDatabaseSettings databaseSettings; private readonly Microsoft.Extensions.Configuration.IConfiguration config; const string Program = "10-2-12-01";
    public RetailIncomingService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration) { formMenu = menu; identityService = identities; databaseSettings = settings; config = configuration; }
	    /// <summary>
	    /// True when no database is configured or Platform:ForceDemo is set. In that case Access
	    /// refuses all work and Open returns an empty payload.
	    /// </summary>
	    bool Demo => !databaseSettings.Configured || config.GetValue<bool>("Platform:ForceDemo");
	    /// <summary>
	    /// "Oku" skips the per-operation permission check but still loads the customer access list;
	    /// any other operation name must pass CustomerPermission, or ErpAccessDeniedException is
	    /// thrown. The user must have exactly one dbo.Kullanicilar row: SingleOrDefault gives null
	    /// for none, which is denied, and throws for more than one.
	    /// </summary>
	    async Task<RetailIncomingContext> Access(string operation, CancellationToken ct) {
	        if (Demo) throw new CardRuleException("Örnek ortamda perakende kayıt işlemleri kapalıdır.");
		        await formMenu.YukleAsync(ct); var user = formMenu.AktifKullanici ?? throw new ErpAccessDeniedException();
		        var access = await identityService.CustomersAsync(user, formMenu.SirketNo, ct, Program);
	        if (operation != "Oku" && !await identityService.CustomerPermission(user, operation, ct, Program)) throw new ErpAccessDeniedException();
	        using var sys = formMenu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
	        var rows = await SqlRowReader.Read(sys, null, "SELECT PerakendeOdemeDuzeltmeYetkisi,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", databaseSettings.CommandTimeoutSeconds, ct, ("@id", user.Id));
	        var card = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
		        // Admins get the payment and hidden flags. For other users only a column value
		        // that is a boxed bool true counts, so null, DBNull or any other type gives false.
		        // A null BolumNo becomes an empty department.
		        return new(formMenu.SirketNo,formMenu.AktifSirket.Id,user.Id,user.DisplayName,formMenu.BolumNo ?? "",access,user.Admin,user.Admin || card.GetValueOrDefault("PerakendeOdemeDuzeltmeYetkisi") is true,user.Admin || card.GetValueOrDefault("GizliBelgeKullanimi") is true);
	    }
	    /// <summary>
	    /// Returns every column of the active company's row. Single throws when the row is missing,
	    /// so callers never receive an empty dictionary.
	    /// </summary>
	    async Task<Dictionary<string,object?>> Company(CancellationToken ct) {
	        using var sys=formMenu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct);
	        var rows=await SqlRowReader.Read(sys,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",databaseSettings.CommandTimeoutSeconds,ct,("@id",formMenu.AktifSirket.Id)); return rows.Single();
	    }
	    async Task<object> Use(string operation,Func<RetailIncomingStore,RetailIncomingContext,Func<CancellationToken,Task>,Task<object>> action,CancellationToken ct) {
	        // The stamp covers the context and the whole company row. Any change to permissions,
	        // user, company settings or department between now and the callback makes the callback
	        // fail.
	        var context=await Access(operation,ct); var options=await Company(ct); var stamp=RetailIncomingStore.Hash(new{context,options});
	        using var db=formMenu.SirketBaglantisiOlustur(); await db.OpenAsync(ct);
	        // The third argument is the revalidation callback, which reruns Access and Company
	        // with its own token and compares hashes. The store is built on db, which is disposed
	        // once the action's task completes.
	        return await action(new RetailIncomingStore(db,context,options,databaseSettings.CommandTimeoutSeconds),context,async token=>{ var later=await Access(operation,token); var latestOptions=await Company(token); if(RetailIncomingStore.Hash(new{context=later,options=latestOptions})!=stamp) throw new CardRuleException("Yetki, kullanıcı, şirket veya işlem bölümü değişti. Ekranı yeniden açın."); });
	    }
	    /// <summary>
	    /// In demo mode this returns fixed empty lists and all access flags false, without opening
	    /// any connection.
	    /// </summary>
	    internal async Task<object> Open(CancellationToken ct) { if(Demo) return new{status="demo",ready=true,warehouses=Array.Empty<object>(),currencies=Array.Empty<object>(),numbers=Array.Empty<object>(),access=new{add=false,edit=false,remove=false,payment=false,hidden=false}};
	        // Numbering is read on a second company connection, not the store's. The default
	        // currency is the company row's DovizTuru, or 1 when GetValueOrDefault yields null.
	        // Add, edit and remove each cost a separate CustomerPermission call; payment and
	        // hidden come from the context.
	        return await Use("Oku",async(store,context,_)=>{ var warehouses=await store.Rows("SELECT ID,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",null,ct,("@company",context.Company)); var currencies=await store.Rows("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri ORDER BY DovizTuru",null,ct); using var setting=formMenu.SirketBaglantisiOlustur(); await setting.OpenAsync(ct); return new{ scope=context.Scope,demo=false,warehouses,currencies,currency=(await Company(ct)).GetValueOrDefault("DovizTuru") ?? 1,numbers=await ErpNumbering.Read(setting,null,new ErpNumberScope(context.Company,context.UserId,context.Department,3,7),ct),access=new{ add=await identityService.CustomerPermission(formMenu.AktifKullanici,"Ekle",ct,Program),edit=await identityService.CustomerPermission(formMenu.AktifKullanici,"Duzenle",ct,Program),remove=await identityService.CustomerPermission(formMenu.AktifKullanici,"Cikar",ct,Program),payment=context.CanPayment,hidden=context.CanHidden } }; },ct);
	    }
	    /// <summary>
	    /// These read-only endpoints use "Oku", so they need only the access list and a user row,
	    /// not a per-operation permission, and they ignore the callback.
	    /// </summary>
	    internal Task<object> List(RetailIncomingFilter filter,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.List(filter,ct),ct);
	    internal Task<object> Detail(int id,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.Detail(id,ct),ct);
	    /// <summary>
	    /// The action picks the permission: "delete" or "line-delete" needs "Cikar", "return" needs
	    /// "Ekle", and anything else, including unknown actions, needs "Duzenle". A lone `_` lambda
	    /// parameter is a real parameter, not a discard, so this forwards the revalidation callback
	    /// to the store.
	    /// </summary>
	    internal Task<object> Command(RetailIncomingCommand input,CancellationToken ct)=>Use(input.Action is "delete" or "line-delete" ? "Cikar" : input.Action=="return" ? "Ekle" : "Duzenle",(s,c,_)=>s.Command(input,_,ct),ct);
	    /// <summary>
	    /// Save always requires "Ekle", whatever the input contains.
	    /// </summary>
	    internal Task<object> Save(RetailIncomingSave input,CancellationToken ct)=>Use("Ekle",(s,c,_)=>s.Save(input,_,ct),ct);
	    internal Task<object> Calculate(RetailIncomingSave input,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.Calculate(input,ct),ct);
	    internal Task<object> Lookup(string kind,string search,int offset,int limit,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.Lookup(kind,search,offset,limit,ct),ct);
	    internal Task<object> ReturnLines(RetailIncomingFilter filter,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.ReturnLines(filter,ct),ct);
	    internal Task<object> Dayends(RetailIncomingFilter filter,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.Dayends(filter,ct),ct);
	    internal Task<object> PaymentEditor(string warehouse,int id,DateTime date,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.PaymentEditor(warehouse,id,date,ct),ct);
	    internal Task<object> Preview(RetailIncomingFilter filter,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.TransferPreview(filter,ct),ct);
	    internal Task<object> Report(string kind,RetailIncomingFilter filter,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.Report(kind,filter,ct),ct);
	    internal Task<object> Quote(int material,int customer,string warehouse,int currency,DateTime date,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.Quote(material,customer,warehouse,currency,date,ct),ct);
	    internal Task<object> Currency(int currency,DateTime date,CancellationToken ct)=>Use("Oku",(s,c,_)=>s.Currency(currency,date,ct),ct);
	    /// <summary>
	    /// The cash write context is read on a system connection. In the voucher context only the
	    /// hidden flag comes from the caller; every other argument is a fixed value. Both contexts
	    /// go to the store together with the callback.
	    /// </summary>
	    internal Task<object> Transfer(RetailIncomingTransfer input,CancellationToken ct)=>Use("Ekle",async(s,c,_)=>{ using var sys=formMenu.SistemBaglantisiOlustur(); await sys.OpenAsync(ct); var cash=await CashWriteContextReader.Read(sys,c.Company,c.CompanyId,c.UserId,c.UserName,c.Admin,c.Access,databaseSettings.CommandTimeoutSeconds,ct); var bank=new BankContext(c.Company,c.CompanyId,c.UserId,c.UserName,c.Access); var ctx=new CustomerVoucherContext(bank,c.CanHidden,false,false,false,false,false,false,false,"","",false,0,"","",0.1m,false,false,false); return await s.Transfer(input,cash,ctx,_,ct); },ct);
    /// <summary>
    /// Each route resolves RetailIncomingService per request and wraps the call in Result.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        var group=app.MapGroup("/api/retail-incoming");
        group.MapGet("/",(RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Open(ct)));
        group.MapPost("/list",(RetailIncomingFilter i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.List(i,ct)));
        group.MapGet("/{id:int}",(int id,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Detail(id,ct)));
        group.MapPost("/command",(RetailIncomingCommand i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Command(i,ct))); group.MapPost("/save",(RetailIncomingSave i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Save(i,ct)));
        // Missing lookup query values default, so /lookup/{kind} with no query calls Lookup(kind,
        // "", 0, 100).
        group.MapPost("/calculate",(RetailIncomingSave i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Calculate(i,ct))); group.MapGet("/lookup/{kind}",(string kind,string? search,int? offset,int? limit,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Lookup(kind,search??"",offset??0,limit??100,ct)));
        // A missing payments id becomes 0 before PaymentEditor is called.
        group.MapPost("/return-lines",(RetailIncomingFilter i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.ReturnLines(i,ct))); group.MapGet("/payments",(string warehouse,int? id,DateTime date,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.PaymentEditor(warehouse,id??0,date,ct)));
        // A missing customer becomes 0. Material, warehouse, currency and date are required by the
        // route binding.
        group.MapGet("/quote",(int material,int? customer,string warehouse,int currency,DateTime date,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Quote(material,customer??0,warehouse,currency,date,ct)));
        group.MapGet("/currency",(int currency,DateTime date,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Currency(currency,date,ct)));
        group.MapPost("/dayends",(RetailIncomingFilter i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Dayends(i,ct)));
        group.MapPost("/preview",(RetailIncomingFilter i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Preview(i,ct)));
        group.MapPost("/report/{kind}",(string kind,RetailIncomingFilter i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Report(kind,i,ct)));
        group.MapPost("/transfer",(RetailIncomingTransfer i,RetailIncomingService s,CancellationToken ct)=>Result(()=>s.Transfer(i,ct)));
    }
    /// <summary>
    /// SQL Server errors 207 (invalid column name) and 208 (invalid object name) are rethrown as a
    /// CardRuleException asking for the database update to be run. All other exceptions reach
    /// RetailAgentService.Result unchanged.
    /// </summary>
    static Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)=>RetailAgentService.Result(async()=>{ try{return await action();} catch(SqlException ex) when (ex.Number is 207 or 208) { throw new CardRuleException("Veritabanı güncelleme çalıştırınız."); } });
}
