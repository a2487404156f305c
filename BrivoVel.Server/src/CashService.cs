/*
 * Serves the cash-account side of an ERP session: cash cards, cash vouchers and batches, limit
 * checks, deletion, printing, record history, quick entry and paged grids, with fixed sample data
 * when the platform runs in demo mode. Nearly every entry point first resolves the signed-in user
 * and company through Access and Permission, directly or through WriteContext. It then opens a
 * fresh company connection (and a system connection when it needs company or user settings) and
 * hands the work to a store or reader. The shared state is the session menu and the Demo flag.
 * Access must run before Permission, because Access loads the menu that Permission reads the
 * active user from.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// The constructor captures the session menu (active user and company), the identity service used
/// for permission checks, the database settings (including the command timeout) and the app
/// configuration. No other state is kept between calls.
/// </summary>
internal sealed class CashService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config)
{
    /// <summary>
    /// Always false in demo mode, and the identity service is then never asked. Otherwise it checks
    /// the named operation against one of two permission keys: "4-2-2" when movement is true,
    /// "4-1-4" for card-side work.
    /// </summary>
    private async Task<bool> Permission(string operation,bool movement,CancellationToken ct)=>!Demo &&await identities.CustomerPermission(menu.AktifKullanici,operation,ct,movement?"4-2-2":"4-1-4");
    /// <summary>
    /// A row with no authorityCode key passes null to the scope rule. That includes the empty row
    /// used for a new card.
    /// </summary>
    private static bool InScope(CustomerAccess access,Dictionary<string,object?> row)=>CashAccountScope.Allows(access.Unrestricted,access.Codes,row.GetValueOrDefault("authorityCode"));
    /// <summary>
    /// Id 0 opens an empty card for creation and asks for the "Ekle" permission. A positive id
    /// loads the stored card and asks for "Duzenle". Negative ids are rejected before any lookup.
    /// </summary>
    internal async Task<object> OpenCard(int id,CancellationToken ct)
    {
        if(id<0) throw new ArgumentException("Kasa seçimi geçersiz.");
        if(Demo) throw new CardRuleException("Örnek ortamda kart kaydı kapalıdır.");
        // Access also loads the menu, so it has to come before Permission, which reads the active
        // user.
        var access=await Access(false,ct);
        if(!await Permission(id==0?"Ekle":"Duzenle",false,ct)) throw new ErpAccessDeniedException();
        await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var store=new CashCardStore(connection,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,settings.CommandTimeoutSeconds,menu.AktifSirket.Id);
        // For a new card the row is an empty dictionary, so the scope test below sees a null
        // authority code.
        var row=id==0?new():await store.Open(id,null,ct);
        if(!InScope(access,row)) throw new ErpAccessDeniedException();
        var currencies=await SqlRowReader.Read(connection,null,"SELECT DovizTuru id,[MerkezBankasıKodu] name FROM dbo.Dovizturleri ORDER BY DovizTuru",settings.CommandTimeoutSeconds,ct);
        var departments=await SqlRowReader.Read(connection,null,"SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        // The reply carries the card's version value and a scope string built as user id:company
        // number:company id. Restricted users see only their permitted departments. Unrestricted
        // users see every department row.
        return new{id,version=CashCardStore.Version(row),scope=$"{menu.AktifKullanici.Id}:{menu.SirketNo}:{menu.AktifSirket.Id}",row,currencies,departments=departments.Where(r=>access.Unrestricted||access.Departments.Contains(Convert.ToString(r["code"]))),accounts=access.Codes};
    }
    internal async Task<object> SaveCard(CashCardSave input,CancellationToken ct)
    {
        if(Demo) throw new CardRuleException("Örnek ortamda kart kaydı kapalıdır.");
        var access=await Access(false,ct);
        if(!await Permission(input.Id==0?"Ekle":"Duzenle",false,ct)) throw new ErpAccessDeniedException();
        // A restricted user must pick a permitted department. A non-empty authority code must also
        // be one of their codes. An empty or null authority code is accepted for any department
        // the user may use.
        if(!access.Unrestricted&&(!access.Departments.Contains(input.Department)||!string.IsNullOrEmpty(input.AuthorityCode)&&!access.Codes.Contains(input.AuthorityCode)))throw new ErpAccessDeniedException();
        await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var store=new CashCardStore(connection,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,settings.CommandTimeoutSeconds,menu.AktifSirket.Id);
        // The store receives the same scope test as a callback, so it can apply the user's account
        // scope itself.
        return new{id=await store.Save(input,row=>InScope(access,row),ct)};
    }
    /// <summary>
    /// GetValue returns false when the key is absent, so demo mode turns on only through missing
    /// database settings or an explicit true flag.
    /// </summary>
    internal bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The card-side lookup always runs first. When movements is true its result is replaced by the
    /// movement-side lookup, so callers get exactly one of the two access sets.
    /// </summary>
    private async Task<CustomerAccess> Access(bool movements,CancellationToken ct)
    {
        await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)) throw new ErpAccessDeniedException();
        var access=await identities.CustomersAsync(user,menu.SirketNo,ct,"4-1-4");
        if(movements) access=await identities.CustomersAsync(user,menu.SirketNo,ct,"4-2-2");
        return access;
    }
    /// <summary>
    /// A missing key or a null value counts as zero. For example, a row without "balance" yields
    /// 0m, and so a TRY balance of 0 in PagedCards.
    /// </summary>
    private static decimal Amount(Dictionary<string,object?> row,string key)=>row.GetValueOrDefault(key)is null?0m:Convert.ToDecimal(row[key]);
        /// <summary>
        /// Returns a single fixed sample card whose current rate is 1, so its TRY balance equals
        /// its balance.
        /// </summary>
        internal object DemoCards()=>new{demo=true,items=new[]{new{id=1,code="DEMO-001",name="Merkez Kasa · Örnek",currency="TRY",currencyId=1,active=true,opening=1250.50m,balance=1250.50m,currentRate=1m,currentTryBalance=1250.50m,department="01",authorityCode="",description=""}}};
    /// <summary>
    /// Simulates the movement grid for the one sample cash account, which holds a single movement
    /// dated 2026-01-01.
    /// </summary>
    internal object DemoMovements(int cashId,DateTime? start,DateTime? end)
    {
        // Id 1 is the only accepted cash id. The 1753 and 9999 bounds keep the dates inside the
        // SQL Server datetime range. Null dates skip these checks, because lifted comparisons with
        // null are false.
        if(cashId is not 1||start>end||start<new DateTime(1753,1,1)||end<new DateTime(1753,1,1)||end>=new DateTime(9999,1,1))throw new ArgumentException("Örnek kasa veya tarih aralığı geçersiz.");
        var date=new DateTime(2026,1,1);
        // before means the range starts after the sample movement, so the movement counts toward
        // the opening balance instead of the listed rows.
        var before=start is not null&&date<start.Value.Date;
        var through=end is null||date<=end.Value.Date;
        // Example: start 2026-02-01 with no end gives before=true and through=true, so
        // opening=1250.50 and inside=0 with no rows. An end of 2025-12-31 gives through=false, and
        // every total is 0.
        var opening=before&&through?1250.50m:0m;var inside=!before&&through?1250.50m:0m;
        return new{demo=true,opening,openingTry=opening,debit=inside,credit=0m,closing=opening+inside,closingTry=opening+inside,items=new[]{new{id=1,date="2026-01-01",document="DEMO-001",type=90,typeName="Kasa Devir Girişi",description="Örnek hareket · Gerçek ERP kaydı değildir",debit=1250.50m,credit=0m,balance=1250.50m,balanceTry=1250.50m,currency="TRY"}}.Where(_=>!before&&through)};
    }
    /// <summary>
    /// Checks whether a voucher date is acceptable for a department, using read permission on
    /// movements. It returns the ERP's own date feedback.
    /// </summary>
    internal async Task<object> DocumentDate(CashDocumentDateInput input,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);
        // The client's scope string must still match the current user, company and company id.
        // This catches a session that changed after the form was opened.
        if(input.Scope!=context.Scope||!context.CanDepartment(input.Department))throw new ErpAccessDeniedException();
        if(input.Id<0||input.Date.Year<1753||input.Department is null||input.Department.Length>100)throw new ArgumentException("Kasa fişi tarih bağlamı geçersiz.");
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Opening the voucher, or a blank new one when Id is 0, confirms the caller may reach that
        // cash account and voucher. The no-op callback skips source verification.
        await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,()=>{}).Open(input.CashId,input.Id,ct);
        await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        // Id 0 is reported as a new voucher. The check is made against the server's local clock.
        return await ErpDepartmentDateFeedback.Read(system,context.Company,context.CompanyId,context.UserId,input.Department,input.Date,input.Id==0,DateTime.Now,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// card defaults to false, so callers get movement-side access and permission unless they ask
    /// for the card side. The returned context is what all CashDocumentStore calls rely on for
    /// company, user, scope and access.
    /// </summary>
    private async Task<CashWriteContext> WriteContext(string permission,CancellationToken ct,bool card=false)
    {
        if(Demo)throw new CardRuleException("Örnek ortamda mali kayıt kapalı.");
        var access=await Access(!card,ct);
        if(!await Permission(permission,!card,ct))throw new ErpAccessDeniedException();
        // The system connection is disposed on return, after the awaited reader has finished with
        // it.
        await using var connection=menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await CashWriteContextReader.Read(connection,menu.SirketNo,menu.AktifSirket.Id,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,menu.AktifKullanici.Admin,access,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// Picks the permission by intent: inspect needs "Oku", a new id or a copy needs "Ekle", and
    /// anything else needs "Duzenle". For example, id 5 with copy=true asks for "Ekle".
    /// </summary>
    internal async Task<object> OpenDocument(int cashId,int id,CashSourceRules sources,CancellationToken ct,bool copy=false,bool inspect=false)
    {
        var context=await WriteContext(inspect?"Oku":id==0||copy?"Ekle":"Duzenle",ct);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store=new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify);
        if(id>0)
        {
            await store.Document(cashId,id,ct);
            // Looks for invoice documents that point at this cash voucher, limited to the context
            // company.
            var linked=await SqlRowReader.Read(connection,null,"SELECT BelgeId id,Turu type FROM dbo.Belgeler WHERE KasaHareketId=@id AND SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",context.Company));
            if(linked.Count>0)
            {
                if(copy)throw new CardRuleException("Faturaya bağlı kasa fişi fatura üzerinden kopyalanmalıdır.");
                if(linked.Count!=1)throw new CardRuleException("Kasa fişi birden çok faturaya bağlı.");
                return new{linkedDocument=linked[0]};
            }
        }
        // A copy returns the source voucher next to a fresh blank voucher for the same cash
        // account.
        if(copy)
        {
            var source=await store.Document(cashId,id,ct);
            return new{source,copy=await store.Open(cashId,0,ct)};
        }
        return await store.Open(cashId,id,ct);
    }
    /// <summary>
    /// Id 0 needs "Ekle" and any other id needs "Duzenle". Limits are checked on the single
    /// voucher, with the same false flag as batch saving, before it is written with its receipt.
    /// </summary>
    internal async Task<object> SaveDocument(CashDocumentSave input,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext(input.Id==0?"Ekle":"Duzenle",ct);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store=new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify);
        await store.CheckLimits(new[]{input},false,ct);
        return await store.SaveWithReceipt(input,ct);
    }
    /// <summary>
    /// Batch saving always asks for "Ekle". It checks limits across every item before any of them
    /// is saved.
    /// </summary>
    internal async Task<object> SaveCashBatch(CashBatchSave input,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Ekle",ct);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store=new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify);
        await store.CheckLimits(input.Items,false,ct);
        return new{ids=await store.SaveBatch(input,ct)};
    }
    /// <summary>
    /// Runs the limit check with the flag set to true and saves nothing. An empty or null list
    /// fails before any permission lookup. If any item already exists, the call needs "Duzenle"
    /// instead of "Ekle".
    /// </summary>
    internal async Task<object> CancelCashLimit(CashBatchSave input,CancellationToken ct)
    {
        if(input.Items is null||input.Items.Count==0)throw new ArgumentException("Fiş listesi boş.");
        var context=await WriteContext(input.Items.Any(r=>r.Id>0)?"Duzenle":"Ekle",ct);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,()=>{}).CheckLimits(input.Items,true,ct);
        return new{success=true};
    }
    /// <summary>
    /// card selects card-side access and permission, so deleting a cash card and deleting a voucher
    /// are authorised differently. Both need "Cikar".
    /// </summary>
    internal async Task<object> DeleteCashPreview(int cashId,int id,bool card,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Cikar",ct,card);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).DeletePreview(cashId,id,card,ct);
    }
    /// <summary>
    /// Deletion uses the same permission choice as the preview above. The reply only reports
    /// success, because the store does the work.
    /// </summary>
    internal async Task<object> DeleteCash(CashRecordCommand input,bool card,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Cikar",ct,card);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).Delete(input,card,ct);
        return new{success=true};
    }
    /// <summary>
    /// Only the "mark-accounting" action needs "Duzenle". Every other action string needs just
    /// "Oku", and the store decides what the action does.
    /// </summary>
    internal async Task<object> CashCommand(CashRecordCommand input,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext(input.Action=="mark-accounting"?"Duzenle":"Oku",ct);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).Command(input,ct);
        return new{success=true};
    }
    /// <summary>
    /// A read-only open of a voucher, or of a blank one when id is 0, under movement-side read
    /// permission.
    /// </summary>
    internal async Task<object> CashState(int cashId,int id,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);
        await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        return await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).Open(cashId,id,ct);
    }
    /// <summary>
    /// Builds the card store from the context's company and user instead of the menu, then requires
    /// the card's authority code to be permitted before it returns the document catalog.
    /// </summary>
    internal async Task<object> DocumentCatalog(int cashId,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);
        await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var card=await new CashCardStore(connection,context.Company,context.UserId,context.UserName,settings.CommandTimeoutSeconds,context.CompanyId).Open(cashId,null,ct);
        if(!context.CanCode(card["authorityCode"]))throw new ErpAccessDeniedException();
        return await CashDocumentCatalogReader.Read(connection,context,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// Returns the numbering options for a new voucher of the given type. An unknown type or a
    /// forbidden department is treated as an access denial, not a bad argument.
    /// </summary>
    internal async Task<object> CashNumbers(int cashId,int type,string? department,CancellationToken ct)
    {
        var context=await WriteContext("Ekle",ct);
        if(!CashDocumentRules.Types.Contains(type)||!context.CanDepartment(department))throw new ErpAccessDeniedException();
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var card=await new CashCardStore(connection,context.Company,context.UserId,context.UserName,settings.CommandTimeoutSeconds,context.CompanyId).Open(cashId,null,ct);
        if(!context.CanCode(card["authorityCode"]))throw new ErpAccessDeniedException();
        // The numbering scope combines company, user, department, the fixed value 4 and the
        // voucher type.
        return new{options=await ErpNumbering.Read(connection,null,new ErpNumberScope(context.Company,context.UserId,department,4,type),ct)};
    }
    /// <summary>
    /// Uses movement-side customer access. A null search becomes an empty string, and searches over
    /// 100 characters are rejected.
    /// </summary>
    internal async Task<object> CashCustomers(string? search,CancellationToken ct)
    {
        var access=await Access(true,ct);
        if((search?.Length??0)>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        return new{items=await CustomerLookupReader.Read(connection,menu.SirketNo,access,search??"",settings.CommandTimeoutSeconds,ct)};
    }
    /// <summary>
    /// The card must be in the user's scope before any rate is given.
    /// </summary>
    internal async Task<object> CashRate(int cashId,int currency,DateTime date,bool selling,CancellationToken ct)
    {
        var access=await Access(true,ct);await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var store=new CashCardStore(connection,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,settings.CommandTimeoutSeconds,menu.AktifSirket.Id);
        var card=await store.Open(cashId,null,ct);
        if(!InScope(access,card))throw new ErpAccessDeniedException();
        // Currency ids of 1 or less are answered with a rate of 1, dated at midnight of the
        // requested date, without a lookup.
        if(currency<=1)return new{rate=1m,sourceDate=date.Date};
        var value=await new ErpPricingService(connection,menu.SirketNo,settings.CommandTimeoutSeconds).Rate(currency,date,selling,ct);
        return new{rate=value.Rate,sourceDate=value.Date};
    }
    /// <summary>
    /// Loads the voucher through the store, which enforces access, and takes the card's name for
    /// the heading. It then renders the HTML to PDF and returns it as a file download named after
    /// the voucher id.
    /// </summary>
    internal async Task<object> PrintCashVoucher(int cashId,int id,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var store=new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify);
        var row=await store.Document(cashId,id,ct);
        var card=await new CashCardStore(connection,context.Company,context.UserId,context.UserName,settings.CommandTimeoutSeconds,context.CompanyId).Open(cashId,null,ct);
        var html=CashVoucherHtml.Render(menu.AktifSirket.Name,Convert.ToString(card["name"])??"Kasa",row);
        return Results.File(await HtmlPdfRenderer.Render(html,config,ct),"application/pdf","Kasa-Fisi-"+id+".pdf");
    }
    /// <summary>
    /// The voucher is loaded first, so access is enforced and the history reader gets the row. The
    /// constants 4 and 1 select the history category.
    /// </summary>
    internal async Task<object> RecordInfo(int cashId,int id,int page,string? search,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var row=await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).Document(cashId,id,ct);
        return await SqlDocumentHistory.Read(connection,context.Company,4,1,id,page,search,row,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// The voucher load only enforces access, and its result is discarded. The admin flag and the
    /// HTML link for the chosen log entry go to the history detail reader.
    /// </summary>
    internal async Task<InvoiceRecordDetail> RecordDetail(int cashId,int id,int logId,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).Document(cashId,id,ct);
        return await SqlDocumentHistory.Detail(connection,context.Company,4,1,id,logId,context.Admin,$"/api/cash/{cashId}/documents/{id}/record-info/{logId}/html",settings.CommandTimeoutSeconds,ct);
    }
    internal async Task<object> QuickClosing(int cashId,int customer,SpecialAccountClosingCommand? input,CashSourceRules sources,CancellationToken ct)
    {
        // Opening needs read permission on movements, executing needs add or edit permission, and
        // both use the movement-side customer access.
        var context=await WriteContext("Oku",ct);var access=await Access(true,ct);
        // When a closing is being executed, either add or edit permission on movements is enough.
        // The check stops at the first one that passes.
        if(input!=null&&!await Permission("Ekle",true,ct)&&!await Permission("Duzenle",true,ct))throw new ErpAccessDeniedException();
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Opening a blank voucher on this cash account confirms it is reachable under the context
        // before any closing data is read.
        await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).Open(cashId,0,ct);
        await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        // Single throws unless exactly one user row matches the context user id.
        var user=(await SqlRowReader.Read(system,null,"SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",context.UserId))).Single();
        // The test uses is true, so a null or false database value lets the user through. Admins
        // always pass.
        if(!context.Admin&&user["DigerYetkiFiyatTutarsalAlanlarKapali"] is true)
            throw new ErpAccessDeniedException();
        var bank=new BankContext(context.Company,context.CompanyId,context.UserId,context.UserName,access);
        // Hidden documents are allowed for admins or for users whose GizliBelgeKullanimi flag is
        // true.
        var store=new SpecialAccountClosingStore(connection,bank,context.Admin||user["GizliBelgeKullanimi"] is true,settings.CommandTimeoutSeconds,sources.Verify);
        // A null input only lists closing options for the customer. A non-null input executes the
        // closing and returns its id.
        return input is null?new{options=await store.Open(customer,ct),quick=true}:new{id=await store.Execute(input,ct)};
    }
    internal async Task<object> ReceiptReference(int cashId,int id,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        return await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,sources.Verify).ReceiptReference(cashId,id,ct);
    }
    /// <summary>
    /// DocumentCatalog runs WriteContext again and opens its own connection, so read permission is
    /// checked twice.
    /// </summary>
    internal async Task<object> QuickCatalog(int cashId,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Oku",ct);
        await using var read=menu.SirketBaglantisiOlustur();await read.OpenAsync(ct);
        var document=await new CashDocumentStore(read,context,settings.CommandTimeoutSeconds,sources.Verify).Open(cashId,0,ct);
        var catalog=await DocumentCatalog(cashId,ct);
        await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var projects=await SqlRowReader.Read(connection,null,"SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        // A null Aktif value counts as 1, so those rows are listed too.
        var deliveryPersonnel=await SqlRowReader.Read(connection,null,"SELECT PlasiyerId id,Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 ORDER BY Kodu",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        return new{document,catalog,projects,deliveryPersonnel};
    }
    /// <summary>
    /// Applies company preferences to a quick-entry voucher, then saves it through SaveDocument.
    /// </summary>
    internal async Task<object> SaveQuick(CashDocumentSave input,CashSourceRules sources,CancellationToken ct)
    {
        var context=await WriteContext("Ekle",ct);
        if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket/dönem değişti. Hızlı işlemi yeniden açın.");
        await using var connection=menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Single throws unless the company id matches exactly one company row.
        var system=await SqlRowReader.Read(connection,null,"SELECT NakitOzelHesapKapatmaAcilsin,GizliBelgeYapisiFiiliGercekSeklindeOlsun,YalnizcaSirketBolumTarihlerineKayitYapilsi FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",context.CompanyId));
        var preferences=system.Single();
        if(preferences["YalnizcaSirketBolumTarihlerineKayitYapilsi"] is true)
        {
            // The date window is enforced only when the department row exists and both of its
            // dates are set. A missing row or a null date skips the check. Example: a window of
            // 2025-01-01 to 2025-12-31 rejects a voucher dated 2026-01-05.
            var range=(await SqlRowReader.Read(connection,null,"SELECT BaslangicTarihi,BitisTarihi FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department",settings.CommandTimeoutSeconds,ct,("@company",context.Company),("@department",input.Department))).SingleOrDefault();
            if(range?["BaslangicTarihi"]is DateTime starts&&range["BitisTarihi"]is DateTime ends&&(input.Date.Date<starts||input.Date.Date>ends))
                throw new ArgumentException("Fiş tarihi bölümün geçerli tarihleri dışında.");
        }
        // Hidden becomes true if the user asked for it or the company setting forces it. Otherwise
        // it is null, not false.
        input=input with{Hidden=input.Hidden==true||preferences["GizliBelgeYapisiFiiliGercekSeklindeOlsun"] is true?true:null};
        var closeAccount=false;
        // The account-closing hint is computed only for types 1 and 2 when the company enables it.
        // It is true only when the customer row exists and its closing type is 1. A null type
        // counts as 0.
        if((input.Type==1||input.Type==2)&&preferences["NakitOzelHesapKapatmaAcilsin"] is true)
        {
            await using var account=menu.SirketBaglantisiOlustur();
            await account.OpenAsync(ct);
            var customer=(await SqlRowReader.Read(account,null,"SELECT HesapKapatmaTipi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@id",input.CustomerId),("@company",context.Company))).SingleOrDefault();
            closeAccount=customer is not null&&Convert.ToInt32(customer["HesapKapatmaTipi"]??0)==1;
        }
        // SaveDocument runs WriteContext again, so the add or edit permission is checked against
        // the voucher id as well. The id in the reply is the whole result object from
        // SaveDocument.
        var id=await SaveDocument(input with{QuickEntry=true},sources,ct);
        return new{id,closeAccount};
    }
    /// <summary>
    /// Demo mode returns the sample card before any session lookup. Otherwise it uses card-side
    /// read permission.
    /// </summary>
    internal async Task<object> PagedCards(CashGridRequest request,CancellationToken ct)
    {
        if(Demo)return DemoCards();
        var context=await WriteContext("Oku",ct,true);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var page=await new CashReadStore(connection,context,settings.CommandTimeoutSeconds).Cards(request,ct);
        var pricing=new ErpPricingService(connection,context.Company,settings.CommandTimeoutSeconds);
        // Rates are cached per currency for this page only, so ten rows in one currency cost a
        // single lookup.
        var rates=new Dictionary<int,decimal>();
        foreach(var row in page.Items)
        {
            // A null currency id is treated as 1, which needs no lookup and gets a rate of 1.
            var currency=Convert.ToInt32(row["currencyId"]??1);
            if(!rates.TryGetValue(currency,out var rate))
            {
                rate=1m;
                if(currency>1)
                {
                    // The non-selling rate is tried first, then the selling rate. If both throw
                    // ArgumentException, the rate falls back to 1, so a missing rate never fails
                    // the page.
                    try{rate=(await pricing.Rate(currency,DateTime.Today,false,ct)).Rate;}
                    catch(ArgumentException)
                    {
                        try{rate=(await pricing.Rate(currency,DateTime.Today,true,ct)).Rate;}
                        catch(ArgumentException){rate=1m;}
                    }
                }
                rates[currency]=rate;
            }
            row["currentRate"]=rate;
            // Example: a balance of 100 with a rate of 30 gives a currentTryBalance of 3000.
            row["currentTryBalance"]=Amount(row,"balance")*rate;
        }
        // The reported add, update and delete flags are the card-side permissions.
        return new{demo=false,items=page.Items,total=page.Total,page=request.Page,pageSize=request.PageSize,permissions=new{add=await Permission("Ekle",false,ct),update=await Permission("Duzenle",false,ct),delete=await Permission("Cikar",false,ct)}};
    }
    internal async Task<object> PagedMovements(int cashId,DateTime? start,DateTime? end,CashGridRequest request,CancellationToken ct)
    {
        if(Demo)return DemoMovements(cashId,start,end);
        var context=await WriteContext("Oku",ct);
        await using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var page=await new CashReadStore(connection,context,settings.CommandTimeoutSeconds).Movements(cashId,start,end,request,ct);
        // These permission flags are movement-side. @explicit is the C# escape for the keyword, so
        // the JSON property is named explicit. It is true for admins or when the context's
        // LockCash is set.
        return new{demo=false,items=page.Items,total=page.Total,page=request.Page,pageSize=request.PageSize,page.Opening,page.OpeningTry,page.Debit,page.Credit,page.Closing,page.ClosingTry,permissions=new{add=await Permission("Ekle",true,ct),update=await Permission("Duzenle",true,ct),delete=await Permission("Cikar",true,ct),authority=context.Admin,@explicit=context.Admin||context.LockCash}};
    }
    /// <summary>
    /// Builds a write context from access the caller supplies, with no permission check here. It
    /// refuses demo mode and any company or user that differs from the loaded session.
    /// </summary>
    internal async Task<CashWriteContext> ContractContext(CustomerAccess access,string company,int user,CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        if(Demo||menu.SirketNo!=company||menu.AktifKullanici?.Id!=user)throw new ErpAccessDeniedException();
        await using var connection=menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await CashWriteContextReader.Read(connection,company,menu.AktifSirket.Id,user,menu.AktifKullanici.DisplayName,menu.AktifKullanici.Admin,access,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// Runs inside the caller's open transaction. The connection and transaction are not disposed
    /// here and stay owned by the caller.
    /// </summary>
    internal async Task DeleteContractPayment(SqlConnection connection,SqlTransaction tx,int cashId,int id,string company,int user,CancellationToken ct)
    {
        // Needs movement-side "Cikar" permission. The resulting context must match the company and
        // user the caller claims, or the delete is refused.
        var context=await WriteContext("Cikar",ct);
        if(context.Company!=company||context.UserId!=user)throw new ErpAccessDeniedException();
        // The no-op callback skips source verification for this delete.
        await new CashDocumentStore(connection,context,settings.CommandTimeoutSeconds,()=>{}).DeleteInTransaction(cashId,id,tx,ct);
    }
}
