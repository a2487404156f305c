/*
 * Previews and imports Elektra documents, grouped by their Group value, as sales orders (Mode 0)
 * or sales invoices (any other Mode) inside one serializable transaction. Resolve validates the
 * options and finds the department, service card, warehouse and a customer per group under range
 * locks. A preview returns a protected ticket holding a hash of the raw input and a stamp of the
 * input plus the resolved matches. An import of one group then requires that ticket. It returns
 * early when a log entry shows the group was already imported. After saving, it re-resolves and
 * returns a fresh ticket so the next group can be imported without a new preview.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Owns no connection lifetime; every query runs on the transaction that Run opens on the given
/// connection.
/// </summary>
internal sealed class ElektraStore(SqlConnection db,FourIntegrationContext context,int timeout,IDataProtector protector){
static string S(IReadOnlyDictionary<string,object?>?r,string key)=>MelratorStore.S(r,key);static int I(IReadOnlyDictionary<string,object?>?r,string key)=>Convert.ToInt32(r?.GetValueOrDefault(key)?? 0);bool Visible(IReadOnlyDictionary<string,object?>r)=>MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu"));Task<List<Dictionary<string,object?>>>Rows(SqlTransaction tx,string sql,CancellationToken ct,params(string,object?)[]args)=>SqlRowReader.Read(db,tx,sql,timeout,ct,args);
/// <summary>
/// Throws before any query when options are blank or too long, or when a restricted user names a
/// department outside their list.
/// </summary>
private async Task<(Dictionary<string,object?>,Dictionary<string,object?>,Dictionary<int,Dictionary<string,object?>?>)>Resolve(ElektraCommand input,ElektraRow[]rows,SqlTransaction tx,CancellationToken ct){var o=input.Options;if(string.IsNullOrWhiteSpace(o.Department)||o.Department.Length>100||o.AccountingCode==null||o.AccountingCode.Length>100||o.ExtraTaxCode==null||o.ExtraTaxCode.Length>50)throw new ArgumentException("Bölüm ve aktarım seçeneklerini kontrol edin.");if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(o.Department))throw new ErpAccessDeniedException();
var dep=await Rows(tx,"SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@c AND BolumKodu=@code",ct,("@c",context.Company),("@code",o.Department));if(dep.Count!=1)throw new ArgumentException("Bölüm bulunamadı.");
// Only active cards with Turu below 5 qualify; HOLDLOCK keeps the card stable until commit, so the
// stamp stays meaningful.
var material=(await Rows(tx,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@c AND MalzemeId=@id AND Aktif=1 AND Turu<5",ct,("@c",context.Company),("@id",o.MaterialId))).SingleOrDefault()??throw new ArgumentException("Hizmet kartı seçin.");if(!Visible(material))throw new ErpAccessDeniedException();
var warehouse=(await Rows(tx,"SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@c AND ID=@id",ct,("@c",context.Company),("@id",o.WarehouseId))).SingleOrDefault()??throw new ArgumentException("Ambar seçin.");if(!Visible(warehouse))throw new ErpAccessDeniedException();
// Each group is matched on its last row's TaxNumber, trying VergiNo, then Kodu, then Ozelkod1 when
// SpecialCodeMatch is set. The first column with a hit wins, and within it the lowest CariId wins.
// A customer that exists but is out of scope or of a hidden type throws rather than being treated
// as not found.
var customers=new Dictionary<int,Dictionary<string,object?>?>();foreach(var group in rows.GroupBy(r=>r.Group)){var last=group.Last();Dictionary<string,object?>? customer=null;foreach(var column in o.SpecialCodeMatch?new[]{"VergiNo","Kodu","Ozelkod1"}:new[]{"VergiNo","Kodu"}){var found=await Rows(tx,$"SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND Aktif=1 AND [{column}]=@code ORDER BY CariId",ct,("@c",context.Company),("@code",last.TaxNumber));customer=found.FirstOrDefault();if(customer!=null)break;}if(customer!=null&&(!Visible(customer)||!context.Access.Unrestricted&&context.Access.HiddenTypes.Contains(Convert.ToInt16(customer.GetValueOrDefault("Turu")??0))))throw new ErpAccessDeniedException();customers[group.Key]=customer;}
return(material,warehouse,customers);}
/// <summary>
/// Access is part of the hash, so a change in the user's rights also invalidates an earlier preview
/// ticket.
/// </summary>
string Stamp(ElektraCommand input,ElektraRow[]rows,object matches)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{company=context.Company,cid=context.CompanyId,uid=context.UserId,access=context.Access,input.Mode,input.Options,rows,matches})));
/// <summary>
/// Two hashes serve different checks: inputHash covers only the raw input and identity and detects
/// an edited request. The stamp also covers the resolved ERP rows and detects changed mappings.
/// </summary>
internal async Task<object>Run(ElektraCommand input,bool execute,InvoiceEditorService invoices,OrderEditorService orders,Func<string,string,CancellationToken,Task>permission,Func<CancellationToken,Task>reauthorize,CancellationToken ct){if(input.Scope!=$"{context.UserId}:{context.CompanyId}:{context.Company}")throw new ErpAccessDeniedException();var rows=ElektraImport.Parse(input.Rows,input.Mode);using var tx=db.BeginTransaction(System.Data.IsolationLevel.Serializable);var matches=await Resolve(input,rows,tx,ct);var stamp=Stamp(input,rows,new{matches.Item1,matches.Item2,matches.Item3});var inputHash=Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{company=context.Company,cid=context.CompanyId,uid=context.UserId,input.Mode,input.Options,rows=input.Rows})));
// Each group uses its last row for header values; preview lines are built exactly as the invoice
// import builds them.
if(!execute){var items=new List<object>();foreach(var g in rows.GroupBy(r=>r.Group)){var r=g.Last();var found=matches.Item3[g.Key];var lines=g.Select(r=>new InvoiceLineInput(0,input.Options.MaterialId,S(matches.Item1,"Brm1"),1,r.Net,Convert.ToDecimal(matches.Item1.GetValueOrDefault("Kdv")??0),new decimal[6],"",1,1,null,null,input.Options.ExtraTax?new InvoiceExtraTax(input.Options.ExtraTaxCode!,2,0,0,false):null,0,null,null,null,null,null,new ImportedManualAmounts(r.Net,r.Taxes-(r.Net/100*2),r.Total),null,null)).ToArray();
// For orders the total is computed directly. For example, Net 100 with Kdv 20 gives 100 × 1.2 =
// 120. Invoices go through ElektraImport.Calculate on the full invoice input.
var total=input.Mode==0?g.Sum(r=>r.Net*(1+Convert.ToDecimal(matches.Item1.GetValueOrDefault("Kdv")??0)/100)):ElektraImport.Calculate(Invoice(r,lines,I(found,"CariId"),input)).Total;
items.Add(new{group=g.Key,number=r.Number,date=r.Date,customer=found==null?r.CustomerName:S(found,"Adi"),customerId=I(found,"CariId"),total,status=found!=null?"Hazır":input.Options.CreateCustomers?"Yeni cari açılacak":"Cari bulunamadı",rows=g.ToArray()});}
// The ticket expires two hours after the preview. Committing here ends the read transaction and
// releases its locks.
await tx.CommitAsync(ct);return new{preview=items,version=protector.Protect(JsonSerializer.Serialize(new ElektraTicket(inputHash,stamp,DateTime.UtcNow.AddHours(2)))),warning="Elektra belgeleri kontrol edildi."};}
// Verification, duplicate marker check, creation and stamp rebuild happen inside the same serializable transaction.
ElektraTicket prior;try{prior=JsonSerializer.Deserialize<ElektraTicket>(protector.Unprotect(input.Version))??throw new JsonException();}catch(Exception x) when(x is System.Security.Cryptography.CryptographicException or JsonException){throw new CardRuleException("Önizlemeyi yenileyin.",409);}if(prior.Input!=inputHash||prior.Expires<DateTime.UtcNow)throw new CardRuleException("Önizleme girdisi veya süresi değişti. Yeniden hazırlayın.",409);
// A Group with no rows is rejected here, which also guarantees the customer lookup below finds its
// key.
var selected=rows.Where(r=>r.Group==input.Group).ToArray();if(selected.Length==0)throw new ArgumentException("Aktarılacak Elektra belgesini seçin.");var last=selected.Last();
// The token hashes company, mode, options and the selected rows, so the same group with the same
// options always yields the same token.
var customer=matches.Item3[input.Group];var token="Elektra:"+Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{company=context.Company,mode=input.Mode,options=input.Options,invoice=selected})))+":";
var replay=await Rows(tx,"SELECT KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@c AND CHARINDEX(@token,Details)>0",ct,("@c",context.Company),("@token",token));
// A replay returns the earlier record only if it still exists, is in scope, belongs to the same
// customer and is not a hidden document the user may not see. This runs before the stamp check
// because the import itself changes the matches.
if(replay.Count>0){var table=input.Mode==0?"Siparisler":"Belgeler";var pk=input.Mode==0?"SiparisId":"BelgeId";var document=(await Rows(tx,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{pk}]=@id AND SirketKodu=@c",ct,("@id",I(replay[0],"KayitId")),("@c",context.Company))).SingleOrDefault()??throw new CardRuleException("Önceki Elektra kaydı artık bulunmuyor.",409);if(!Visible(document)||I(document,"CariId")!=I(customer,"CariId")||document.GetValueOrDefault("GizliBelge") is bool h&&h&&!context.CanHidden)throw new ErpAccessDeniedException();await reauthorize(ct);await tx.CommitAsync(ct);return new{id=I(replay[0],"KayitId"),replay=true,warning="Bu Elektra belgesi önceki işlemde aktarıldı."};}
// Reached only for a first import; any change in ERP rows since the preview aborts with 409.
if(prior.State!=stamp)throw new CardRuleException("Kaynak veya ERP eşlemeleri değişti. Önizlemeyi yenileyin.",409);
// A new customer uses the tax number as code, tax number and special code 1; the returned id is
// merged into a copy of the inserted values.
if(customer==null){if(!input.Options.CreateCustomers)throw new CardRuleException("Cari bulunamadı.",409);await permission("98-014-06","Ekle",ct);var values=new Dictionary<string,object?>{
{"Kodu",last.TaxNumber},{"Adi",last.CustomerName},{"Ilgili",input.Mode==0?"Elektra Aktarım Siparişten Oto Eklenen":"Elektra Aktarım Oto Eklenen"},{"Aktif",true},{"VergiNo",last.TaxNumber},{"Adres",last.Address},{"VergiDaire",last.TaxOffice},{"Efatura",false},{"Ozelkod1",last.TaxNumber},{"MuhasebeKodu",input.Options.AccountingCode},{"CepTel",""},{"DevirId",0},{"GrupKodu",""},{"AltGrupKodu",""}};var id=await ErpImportedCardStore.Insert(db,tx,"Cariler","CariId",values,context.Company,context.UserId,context.UserName,timeout,ct);customer=new(values){["CariId"]=id};}
int record;
// Order lines take unit and VAT from the card and Net as the price.
if(input.Mode==0){var context2=await orders.ImportContext("98-014-06",ct,"Ekle");var lines=selected.Select(r=>new OrderLineInput(input.Options.MaterialId,S(matches.Item1,"Brm1"),1,1,1,r.Net,Convert.ToDecimal(matches.Item1.GetValueOrDefault("Kdv")??0),new decimal[6],"",0,0,"",0,0,0,"",false,OrderSaveStore.MaterialVersion(matches.Item1),0,null,null,"local",null,null,null,null,false,null,false,null,null,null,0,"")).ToArray();
// The 32 hex characters after the "Elektra:" prefix form the Guid, so repeats of the same group
// produce the same key.
var saved=await orders.SaveImported("98-014-06",new OrderSaveInput(Guid.ParseExact(token[8..40],"N"),context2.Scope,"sales",last.Number,last.Date,last.Date,Convert.ToInt32(customer["CariId"]),input.Options.Department,input.Options.WarehouseId,0,"","Elektra","","","",false,lines,false,"manual",0,0,false,null,0,"",0,"",null,0,null,false,null,null,null,null),context2,db,tx,(_,__)=>Task.CompletedTask,ct,true);record=saved.Id;
}else{var lines=selected.Select(r=>new InvoiceLineInput(0,input.Options.MaterialId,S(matches.Item1,"Brm1"),1,r.Net,Convert.ToDecimal(matches.Item1.GetValueOrDefault("Kdv")??0),new decimal[6],"",1,1,null,null,input.Options.ExtraTax?new InvoiceExtraTax(input.Options.ExtraTaxCode!,2,0,0,false):null,0,null,null,null,null,null,new ImportedManualAmounts(r.Net,r.Taxes-(r.Net/100*2),r.Total),null,null)).ToArray();
// ImportedManualAmounts passes Taxes minus 2% of Net; with Net 100 and Taxes 20 that is 18.
var saved=await invoices.SaveIntegrationInvoice(Invoice(last,lines,Convert.ToInt32(customer["CariId"]),input),db,tx,"98-014-06",ct);record=saved.id;}
// The token is handed to the log writer; the replay query matches it inside Details.
await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,input.Mode==0?2:3,input.Mode==0?2:8,record,"Elektra aktarımı",true,ct,false,null,token);await reauthorize(ct);
// Re-resolving after the save picks up a newly created customer, so the returned version matches
// the current state.
var (m,w,c)=await Resolve(input,rows,tx,ct);var nextVersion=protector.Protect(JsonSerializer.Serialize(new ElektraTicket(inputHash,Stamp(input,rows,new{Item1=m,Item2=w,Item3=c}),DateTime.UtcNow.AddHours(2))));await tx.CommitAsync(ct);return new{id=record,replay=false,version=nextVersion,warning=$"{last.Number} · Aktarıldı."};}
/// <summary>
/// Missing confirmations default to all false.
/// </summary>
InvoiceEditInput Invoice(ElektraRow last,InvoiceLineInput[]lines,int customer,ElektraCommand input)=>new("sales",0,"",8,last.Number,last.Date,customer,input.Options.Department,input.Options.WarehouseId,0,last.Date,"","","","Elektra","",0,false,lines,$"{context.UserId}:{context.CompanyId}","manual",0,(input.Confirmations??new GeneratedSalesConfirmations(false,false,false,false,false)).WithholdingBelowLimit,false,(input.Confirmations??new GeneratedSalesConfirmations(false,false,false,false,false)).BelowCost,null,(input.Confirmations??new GeneratedSalesConfirmations(false,false,false,false,false)).RiskLimit,null,(input.Confirmations??new GeneratedSalesConfirmations(false,false,false,false,false)).StockWarning,(input.Confirmations??new GeneratedSalesConfirmations(false,false,false,false,false)).ZeroPrice,null,null,null,null,null,null,null,null,true,null,null,null,null,null);}
