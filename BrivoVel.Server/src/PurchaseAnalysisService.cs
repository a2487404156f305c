/*
 * Backs a purchase analysis screen with HTTP endpoints that load filter options, run the report,
 * recalculate or suggest values, transfer prices, and turn analysed lines into a purchase order.
 * Every operation except Options in demo mode first obtains access for menu code "3-4-1", and the
 * stateful ones compare the client's scope string with the current user and company so a stale
 * screen gets a 409. Database work uses a per-request company connection and a
 * PurchaseAnalysisStore carrying the caller's customer access. Order runs in one serializable
 * transaction: replay check, line resolution, save through the order editor, then analysis prices
 * stamped onto the saved rows.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Scope joins the active user id, active company id and a fixed suffix, so user 12 in company 3
/// gives "12:3:purchase-analysis"; Options and Report hand it to the client and Check compares it
/// on later calls.
/// </summary>
sealed class PurchaseAnalysisService(FormMenu menu, AccountingAuditService authorization, ErpIdentityService identities, ErpDatabaseSettings settings, OrderEditorService orders, IWebHostEnvironment environment) { const string Code = "3-4-1"; string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:purchase-analysis";
/// <summary>
/// Store builds a store bound to the given connection, company number, timeout and customer access;
/// Access keeps only the first element of the tuple the audit service returns.
/// </summary>
PurchaseAnalysisStore Store(SqlConnection c,CustomerAccess a)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds,a); async Task<BankContext> Access(CancellationToken ct)=>(await authorization.Access(Code,ct,true)).Item1;
/// <summary>
/// A mismatch means the user or company changed since the screen was opened, so the request is
/// refused with 409.
/// </summary>
void Check(string scope){if(scope!=Scope)throw new CardRuleException("Kullanıcı/şirket değişti. Analizi yeniden açın.",409);}
/// <summary>
/// In demo mode both the access check and all queries are skipped, leaving the four lists empty.
/// The connection is assigned inside the using statement so the local function Q below can reach
/// it.
/// </summary>
internal async Task<object> Options(CancellationToken ct){var demo=authorization.Demo;if(!demo)await Access(ct);using var doc=JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath,"Configuration","purchase-analysis.json"),ct));SqlConnection c=null!;List<Dictionary<string,object?>> warehouses=[],categories=[],subcategories=[],companies=[];if(!demo){using(c=menu.SirketBaglantisiOlustur()){await c.OpenAsync(ct);warehouses=await Q("SELECT ID id,AmbarKodu value,Adi label FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu");categories=await Q("SELECT Kategorikodu value,Adi label FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Kategorikodu");subcategories=await Q("SELECT AltKategorikodu value,Adi label FROM dbo.MalzemeAltKategoriler WHERE SirketKodu=@company ORDER BY AltKategorikodu");
companies=await Q("SELECT GrupKodu value,Adi label FROM dbo.MalzemeGruplari WHERE SirketKodu=@company ORDER BY GrupKodu");}}
// Clone detaches the columns element from the JsonDocument, which is disposed when the method
// returns. The default range runs from the first day of the current year to today.
return new{demo,scope=demo?"demo":Scope,columns=doc.RootElement.GetProperty("columns").Clone(),warehouses,categories,subcategories,companies,from=new DateOnly(DateTime.Today.Year,1,1),to=DateOnly.FromDateTime(DateTime.Today)};
// Each lookup runs without a transaction and binds only the company number.
async Task<List<Dictionary<string,object?>>>Q(string sql){return await SqlRowReader.Read(c,null,sql,settings.CommandTimeoutSeconds,ct,[("@company",menu.SirketNo)]);}}
/// <summary>
/// The filter is validated before access is obtained, and the scope is checked only after access
/// succeeds.
/// </summary>
internal async Task<object> Report(PurchaseAnalysisFilter input,CancellationToken ct){PurchaseAnalysisRules.Validate(input);var access=await Access(ct);Check(input.Scope);using var c=menu.SirketBaglantisiOlustur();
await c.OpenAsync(ct);await Warehouses(c,input.Warehouses,ct);return new{rows=await Store(c,access.Access).Report(input,ct),scope=Scope};}
/// <summary>
/// Loads every warehouse code of the company into a set; any selected code outside it raises access
/// denied (403). An empty selection passes here.
/// </summary>
async Task Warehouses(SqlConnection c,string[] selected,CancellationToken ct){var codes=(await SqlRowReader.Read(c,null,"SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company",settings.CommandTimeoutSeconds,ct,[("@company",menu.SirketNo)])).Select(r=>Convert.ToString(r["AmbarKodu"])).ToHashSet();if(selected.Any(w=>!codes.Contains(w)))throw new ErpAccessDeniedException();}
/// <summary>
/// Only the material's Kdv value is taken from the store, with null treated as 0, before
/// recalculating. No scope check is made.
/// </summary>
internal async Task<object> Calculate(PurchaseAnalysisEdit input,CancellationToken ct){var access=await Access(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var m=await Store(c,access.Access).Material(input.Id,null,ct);return PurchaseAnalysisRules.Recalculate(input,Convert.ToDecimal(m["Kdv"]??0));}
internal async Task<object> Suggest(PurchaseAnalysisSuggestion input,CancellationToken ct){await Access(ct);return new{value=PurchaseAnalysisRules.Suggest(input.Latest,input.Production,input.Margin)};}
internal async Task<object> Transfer(bool sales,PurchaseAnalysisChange input,CancellationToken ct){PurchaseAnalysisRules.Validate(input.Filter);var access=await Access(ct);Check(input.Scope);Check(input.Filter.Scope);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
// Department is resolved before the store call. The delegate re-verifies the caller's scope
// through ErpScopeRefresh; when it runs is up to the store.
return new{count=await Store(c,access.Access).Transfer(input,sales,access.UserId,menu.AktifKullanici.DisplayName,await Department(c,access.Access,ct),settings,ct,()=>ErpScopeRefresh.Verify(identities,access.UserId,access.Company,Code,"Oku",access.Access,ct))};}
/// <summary>
/// Reads the user's active department from the system database; Single throws if the user row is
/// missing.
/// </summary>
async Task<string>Department(SqlConnection c,CustomerAccess a,CancellationToken ct){using var sys=menu.SistemBaglantisiOlustur();await sys.OpenAsync(ct);var user=(await SqlRowReader.Read(sys,null,"SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,[("@id",menu.AktifKullanici.Id)])).Single();
// Keeps the company's departments that the access allows: all of them when unrestricted, otherwise
// only listed ones, in code order.
var allowed=(await SqlRowReader.Read(c,null,"SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",settings.CommandTimeoutSeconds,ct,[("@company",menu.SirketNo)])).Select(r=>Convert.ToString(r["BolumKodu"])).Where(d=>a.Unrestricted||a.Departments.Contains(d)).ToArray();
// Prefers the user's active department if allowed, else the first allowed code, else 403. With
// allowed ["A","B"] and active "C", the result is "A".
return allowed.FirstOrDefault(d=>d==Convert.ToString(user["AktifBolum"]))??allowed.FirstOrDefault()??throw new ErpAccessDeniedException();}
internal async Task<object> Customers(string search,CancellationToken ct){var access=await Access(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
return new{customers=await CustomerLookupReader.ReadCards(c,menu.SirketNo,access.Access,search,settings.CommandTimeoutSeconds,ct)};}
/// <summary>
/// Id 0 means no supplier and yields null; negative ids give 400. Inside a transaction HOLDLOCK
/// keeps the row locked until commit. A missing row or one CrmCustomerScope rejects gives 403.
/// </summary>
async Task<Dictionary<string,object?>?> Customer(SqlConnection c,SqlTransaction? tx,int id,CustomerAccess access,CancellationToken ct){if(id<0)throw new ArgumentException("Tedarikçi seçimi geçersiz.");if(id==0)return null;var row=(await SqlRowReader.Read(c,tx,"SELECT * FROM dbo.Cariler "+(tx==null?"":"WITH(HOLDLOCK)")+" WHERE CariId=@id AND SirketKodu=@company",settings.CommandTimeoutSeconds,ct,[("@id",id),("@company",menu.SirketNo)])).SingleOrDefault()??throw new ErpAccessDeniedException();if(!CrmCustomerScope.Allows(row,access))throw new ErpAccessDeniedException();return row;}
/// <summary>
/// Reads the active company's row from the system database; Single throws when it is absent.
/// </summary>
async Task<Dictionary<string,object?>> Company(CancellationToken ct){using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);return (await SqlRowReader.Read(c,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,[("@id",menu.AktifSirket.Id)])).Single();}
/// <summary>
/// Turns one analysis line into an order line, together with the material row used for it.
/// </summary>
async Task<(OrderLineInput Line,Dictionary<string,object?> Material)> Resolve(SqlConnection c,SqlTransaction? tx,CustomerAccess access,PurchaseAnalysisFilter filter,PurchaseAnalysisEdit line,Dictionary<string,object?>? customer,Dictionary<string,object?> company,int scale,CancellationToken ct){var store=Store(c,access);var material=await store.Material(line.Id,tx,ct);
// The version is derived from the material row and its prices and must equal the one the client
// read, otherwise the line is stale and 409 is returned.
var old=PurchaseAnalysisStore.Version(material,await store.Prices(line.Id,tx,ct));
if(old!=line.Version)throw new CardRuleException("Malzeme veya fiyatları değişti. Analizi yenileyin.",409);
// The line's own unit sequence wins over the filter's. If that sequence is missing, the first unit
// is used only when the line named none; with filter unit 2, a material holding only sequence 1,
// and no line sequence, the result is units[0].
var units=InvoiceUnits.Read(material);var sequence=line.UnitSequence??filter.Unit;var unit=units.SingleOrDefault(u=>u.Sequence==sequence)??(line.UnitSequence==null?units[0]:throw new CardRuleException("Malzemenin birim tanımı değişti.",400));
// A named unit is resolved through a synthetic invoice line carrying the chosen unit's sequence
// and factor.
if(line.UnitName!=null)unit=InvoiceUnits.Resolve(material,new InvoiceLineInput(0,line.Id,line.UnitName,line.Quantity,line.Purchase,line.Vat??0,[],"",unit.Sequence,unit.Factor));
// A non-positive purchase price is replaced by a last-purchase quote for today, scaled by the unit
// factor and rounded to the given scale.
var price=line.Purchase;if(price<=0)price=(await new ErpPricingService(c,menu.SirketNo,settings.CommandTimeoutSeconds,tx).Quote(material,customer,company,"purchases",DateTime.Today,unit.Factor,scale,ct,ErpPricePurpose.LastPurchase)).Price;
// Client discounts win; otherwise the purchase order conditions for today are read. Exactly six
// rates are required, none above 100.
var discounts=line.Discounts??await new ErpOrderConditions(c,menu.SirketNo,settings.CommandTimeoutSeconds,tx).Read("purchases",DateTime.Today,material,customer,ct);if(discounts.Length!=6||discounts.Any(d=>d>100))throw new CardRuleException("Altı koşul iskonto oranını kontrol edin; oran 100’den büyük olamaz.",400);
// VAT falls back to the material's Kdv, and 0 when that is null.
return(new(line.Id,unit.Name,unit.Sequence,unit.Factor,line.Quantity,price,line.Vat??Convert.ToDecimal(material["Kdv"]??0),discounts,"",0,0,"",0,0,0,"",false,OrderSaveStore.MaterialVersion(material),0,null,null,"local"),material);}
/// <summary>
/// Resolves a single line outside any transaction so the client can preview price, unit, VAT and
/// discounts before ordering.
/// </summary>
internal async Task<object> Prepare(PurchaseAnalysisPrepare input,CancellationToken ct){PurchaseAnalysisRules.Validate(input.Filter);var access=await Access(ct);Check(input.Scope);Check(input.Filter.Scope);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
var customer=await Customer(c,null,input.CustomerId,access.Access,ct);var company=await Company(ct);var r=await Resolve(c,null,access.Access,input.Filter,input.Line,customer,company,await ErpPricePrecision.Read(c,"SiparisDetaylari",ct),ct);
return new{price=r.Line.Price,quantity=r.Line.Quantity,sales=input.Line.Sales,r.Line.Unit,r.Line.UnitSequence,r.Line.UnitFactor,r.Line.Vat,r.Line.Discounts,unitOptions=InvoiceUnits.Read(r.Material),accountCode=r.Material["Kodu"],accountTitle=r.Material["Adi"]};
}
/// <summary>
/// Requires a non-empty request id and at most 99999 lines with distinct material ids; two lines
/// with Id 7 give 400. Distinct ids matter because saved rows are later matched to lines by
/// position and material id.
/// </summary>
internal async Task<object> Order(PurchaseAnalysisOrder input,CancellationToken ct){PurchaseAnalysisRules.Validate(input.Filter);var access=await Access(ct);Check(input.Scope);Check(input.Filter.Scope);if(input.RequestId==Guid.Empty||input.Lines==null||input.Lines.Length>99999||input.Lines.Select(l=>l.Id).Distinct().Count()!=input.Lines.Length)throw new ArgumentException("Sipariş satırları geçersiz.");
// The order editor's "Ekle" open result is serialized and reparsed to read its default department
// and warehouse list; a null department gives 403.
using var prepared=JsonDocument.Parse(JsonSerializer.Serialize(await orders.Open("purchases",ct,"Ekle"))); var header=prepared.RootElement.GetProperty("header");var department=header.GetProperty("BolumKodu").GetString()??throw new ErpAccessDeniedException();
// The first selected warehouse becomes the order's warehouse and must appear in the editor's list;
// a default JsonElement (Undefined) means it does not, giving 403.
if(input.Filter.Warehouses.Length==0)throw new CardRuleException("Ambar Seçimi Yapılmamış",400);var warehouse=prepared.RootElement.GetProperty("warehouses").EnumerateArray().FirstOrDefault(w=>w.GetProperty("code").GetString()==input.Filter.Warehouses[0]);if(warehouse.ValueKind==JsonValueKind.Undefined)throw new ErpAccessDeniedException();
// The company row is read on a separate system connection before the serializable transaction
// starts.
using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Warehouses(c,input.Filter.Warehouses,ct);var store=Store(c,access.Access);var company=await Company(ct);using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
var customer=await Customer(c,tx,input.CustomerId,access.Access,ct);
// When a replay result exists for this request, the transaction is committed and that result
// returned, so a retried request does not create a second order.
var replay=await PurchaseAnalysisOrderReplay.Read(c,tx,settings.CommandTimeoutSeconds,access,input,ct);if(replay!=null){await tx.CommitAsync(ct);return replay;}
// Zero-quantity lines are dropped; sourceLines and lines keep the same order, so index i pairs
// them below.
var lines=new List<OrderLineInput>();var sourceLines=input.Lines.Where(l=>l.Quantity!=0).ToArray();var scale=await ErpPricePrecision.Read(c,"SiparisDetaylari",ct,tx);
foreach(var line in sourceLines){var by=await Resolve(c,tx,access.Access,input.Filter,line,customer,company,scale,ct);
// Materials whose Turu is 5 are rejected as order items.
if(Convert.ToInt32(by.Material["Turu"])==5)throw new CardRuleException("Malzeme sınıfı sipariş kalemi olamaz.",400);lines.Add(by.Line);}
// Only the "standard" numbering template is used; without one the order is refused with 409.
if(lines.Count==0)throw new CardRuleException("Sipariş miktarı girilmiş kalem bulunmuyor.",400);var numbers=(await ErpNumbering.Read(c,tx,new(menu.SirketNo,access.UserId,department,5,1),ct,true))
.FirstOrDefault(n=>n.Mode=="standard")??throw new CardRuleException("ERP verilen sipariş numara şablonu bulunamadı.",409);var now=DateTime.Now;
// Both order dates are the current time and the description defaults to an empty string.
var save=new OrderSaveInput(input.RequestId,$"{access.UserId}:{access.CompanyId}","purchases",numbers.Preview,now,now,input.CustomerId,department,warehouse.GetProperty("id").GetInt32(),0,"","Analizden Sipariş","",input.Description??"","",false,[.. lines],false,numbers.Mode,numbers.Id,0,false,Currency:new InvoiceCurrency(1,1));
// Runs inside SaveCore with the new order id: saved detail rows, ordered by ID, must match
// sourceLines in count and material per position, else the exception leaves the transaction
// uncommitted. Margin is sales/price*100-100, so price 80 and sales 100 give 25; price 0 gives 0.
var receipt=await orders.SaveCore(save,ct,c,tx,async(t,id)=>{var saved=await SqlRowReader.Read(c,t,"SELECT ID,MalzemeId FROM dbo.SiparisDetaylari WHERE SiparisId=@id AND SirketKodu=@company ORDER BY ID",settings.CommandTimeoutSeconds,ct,[("@id",id),("@company",menu.SirketNo)]);if(saved.Count!=sourceLines.Length)throw new CardRuleException("Analiz sipariş kalemleri eşleştirilemedi; kayıt geri alındı.",400);for(int i=0;i<saved.Count;i++){if(Convert.ToInt32(saved[i]["MalzemeId"])!=sourceLines[i].Id)throw new CardRuleException("Analiz sipariş kalem sırası değişti; kayıt geri alındı.",400);var s=sourceLines[i];await SqlRecordWriter.Write(c,t,"SiparisDetaylari","ID",Convert.ToInt32(saved[i]["ID"]),new(){["AnalizAlisfiyati"]=lines[i].Price,["AnalizSatisfiyati"]=s.Sales,["AnalizKzOran"]=lines[i].Price==0?0:s.Sales/lines[i].Price*100-100},settings.CommandTimeoutSeconds,ct);}
// The replay record is written in the same transaction, so it commits only with the order.
await PurchaseAnalysisOrderReplay.Record(c,t,settings.CommandTimeoutSeconds,access,input,id,ct);});
// Scope is re-verified last; if it throws, the commit is never reached.
await ErpScopeRefresh.Verify(identities,access.UserId,access.Company,Code,"Oku",access.Access,ct);await tx.CommitAsync(ct);return receipt;}
internal static void Map(WebApplication app) { app.MapGet("/api/purchase-analysis/options",(PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Options(ct)));
app.MapGet("/api/purchase-analysis/customers",(string? search,PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Customers(search??"",ct)));
app.MapPost("/api/purchase-analysis/report",(PurchaseAnalysisFilter input,PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Report(input,ct)));
app.MapPost("/api/purchase-analysis/calculate",(PurchaseAnalysisEdit input,PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Calculate(input,ct)));
app.MapPost("/api/purchase-analysis/prepare",(PurchaseAnalysisPrepare input,PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Prepare(input,ct)));
app.MapPost("/api/purchase-analysis/suggest",(PurchaseAnalysisSuggestion input,PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Suggest(input,ct)));
// Registers both price-transfer routes in one loop; each lambda captures its own iteration's sales
// value.
foreach(var sales in new[]{false,true}) app.MapPost(sales?"/api/purchase-analysis/sales-prices":"/api/purchase-analysis/purchase-prices",(PurchaseAnalysisChange input,PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Transfer(sales,input,ct)));
app.MapPost("/api/purchase-analysis/order",(PurchaseAnalysisOrder input,PurchaseAnalysisService s,CancellationToken ct)=>Result(()=>s.Order(input,ct))); }
/// <summary>
/// Serializes results with ErpDecimalJson.Api and maps known exceptions to problem responses: 403,
/// 409, the rule's own status, 400, and 503 carrying the SQL error number. Other exceptions
/// propagate.
/// </summary>
static async Task<IResult> Result(Func<Task<object>> run){try{return Results.Json(await run(),ErpDecimalJson.Api);}catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"Satınalma analizi veya bağlı işlem için yetkiniz bulunmuyor.");}catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}catch(CardRuleException e){return Results.Problem(statusCode:e.Status,detail:e.Message);}catch(ArgumentException e){return Results.Problem(statusCode:400,detail:e.Message);}catch(SqlException e){return Results.Problem(statusCode:503,detail:$"Web App · Satınalma analizi işlemi tamamlanamadı (SQL {e.Number}); kayıt hatasında işlem geri alındı.");}}}
