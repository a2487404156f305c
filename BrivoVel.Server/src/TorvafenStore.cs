/*
 * Imports mobile sales invoices and collections from the Torvafen integration into ERP tables, and
 * edits the per-company Torvafen connection settings. Both flows use an optimistic check. The open
 * or preview call hashes the rows it read together with the user scope, and returns that hash
 * sealed by the data protector. The save or execute call opens a serializable transaction,
 * re-reads the same rows under update locks, recomputes the hash and rejects the request if
 * anything differs. State resolves a document's customer, salesperson, project, warehouse,
 * materials and any earlier import, checking access on each row it looks up by code.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
internal sealed class TorvafenStore(SqlConnection db, BankContext context, int timeout, IDataProtector protector) {
 /// <summary>
 /// Binds protected tokens to one user, company id and company code. A ticket issued under scope
 /// "7:2:A" is rejected when the caller's scope is "7:3:B".
 /// </summary>
 internal string Scope => $"{context.UserId}:{context.CompanyId}:{context.Company}";
 Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction? tx, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(db, tx, sql, timeout, ct, args);
 /// <summary>
 /// Returns "" for a null row or a missing key, and formats values with the invariant culture so
 /// decimals always use a dot.
 /// </summary>
 internal static string S(Dictionary<string, object?>? row, string key) => Convert.ToString(row?.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
 /// <summary>
 /// Yields 0 when the row is null or the key is absent or null. For example, N(null, "Id") is 0,
 /// which is what SaveParameters passes as the id when the company has no row yet.
 /// </summary>
 static decimal N(Dictionary<string, object?>? row, string key) => row?.GetValueOrDefault(key) is null ? 0 : Convert.ToDecimal(row[key]);
 /// <summary>
 /// Serializes to JSON and returns the uppercase hex SHA-256 of its UTF-8 bytes. Any changed column
 /// value, or a different property order, changes the result.
 /// </summary>
 static string Hash(object? value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
 void Demand(Dictionary<string, object?>? row, bool customer = false) {
  if (row == null || context.Access.Unrestricted) return;
  // Empty BolumKodu or YetkiKodu values pass. Non-empty ones must appear in the user's department
  // and authority lists. The hidden-type test on Turu applies only to customer rows.
  if ((S(row, "BolumKodu") != "" && !context.Access.Departments.Contains(S(row, "BolumKodu"))) || (S(row, "YetkiKodu") != "" && !context.Access.Codes.Contains(S(row, "YetkiKodu"))) || (customer && context.Access.HiddenTypes.Contains((short)N(row, "Turu")))) throw new ErpAccessDeniedException();
 }
 /// <summary>
 /// Returns null for zero rows and fails on two or more, so an ambiguous mapping is never settled
 /// by taking the first match.
 /// </summary>
 async Task<Dictionary<string, object?>?> One(string sql, SqlTransaction? tx, CancellationToken ct, params (string, object?)[] args) { var r = await Rows(sql, tx, ct, args); if (r.Count > 1) throw new CardRuleException("Torvafen eşlemesi birden fazla ERP kaydıyla eşleşiyor."); return r.SingleOrDefault(); }
 /// <summary>
 /// An empty code returns null without a query. Table and field names are interpolated into the
 /// SQL, so callers pass only literals. UPDLOCK,HOLDLOCK keeps the read rows locked until the
 /// transaction ends, so the state hashed here cannot change before the write.
 /// </summary>
 async Task<Dictionary<string, object?>?> Code(string table, string field, string code, SqlTransaction tx, CancellationToken ct) { if (code == "") return null; var r = await One($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code", tx, ct, ("@company", context.Company), ("@code", code)); Demand(r, table == "Cariler"); return r; }
 internal Task<Dictionary<string, object?>?> Parameters(SqlTransaction? tx, CancellationToken ct) => One("SELECT * FROM dbo.EntegrasyonTorvafenParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company", tx, ct, ("@company", context.Company));
 internal async Task<object> OpenParameters(bool admin, CancellationToken ct) {
  var row = await Parameters(null, ct);
  // Admins also receive the settings rows whose company code is null or empty, which
  // SaveParameters can copy through CopyLegacyId.
  var shared = admin ? await Rows("SELECT Id,ProjeKodu,OndegerAmbarKodu FROM dbo.EntegrasyonTorvafenParametre WHERE NULLIF(SirketKodu,N'') IS NULL ORDER BY Id", null, ct) : [];
  // The version hashes the whole row, ApiKey included, so a key change also invalidates an open
  // form. Only whether a key exists is returned, never the key itself.
  return new { version = protector.Protect(Hash(new { scope = Scope, row })), address = S(row, "ServisAdresi"), project = S(row, "ProjeKodu"), prefix = S(row, "MuhasebeKoduOnEki"), depot = S(row, "OndegerAmbarKodu"), key = S(row, "ApiKey") != "", shared };
 }
 internal async Task<object> SaveParameters(TorvafenParameterSave input, bool admin, Func<CancellationToken, Task> reauthorize, CancellationToken ct) {
  // Every text field except ApiKey must be non-null; empty strings are accepted.
  if (input is null || input.Version == null || input.Address == null || input.Project == null || input.Prefix == null || input.Depot == null) throw new ArgumentException("Torvafen bağlantı alanları geçersiz.");
  await using var tx = db.BeginTransaction(IsolationLevel.Serializable);
  var row = await Parameters(tx, ct);
  string expected;
  // A token that was tampered with or sealed under another key fails Unprotect, and the user is
  // asked to reopen the form.
  try { expected = protector.Unprotect(input.Version); } catch (CryptographicException) { throw new CardRuleException("Bağlantı tanımını yeniden açın."); }
  // Rejects the save if another user saved, created or deleted the row after this form was opened.
  if (expected != Hash(new { scope = Scope, row })) throw new CardRuleException("Torvafen bağlantı tanımı değişti. Yeniden açın.");
  var values = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["ServisAdresi"] = input.Address, ["ProjeKodu"] = input.Project, ["MuhasebeKoduOnEki"] = input.Prefix, ["OndegerAmbarKodu"] = input.Depot };
  if (input.CopyLegacyId > 0) {
   // Copying is allowed only for admins, and only while the company has no settings row of its
   // own.
   if (!admin || row != null) throw new ErpAccessDeniedException();
   var source = await One("SELECT * FROM dbo.EntegrasyonTorvafenParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND NULLIF(SirketKodu,N'') IS NULL", tx, ct, ("@id", input.CopyLegacyId)) ?? throw new ArgumentException("Eski ortak tanım bulunamadı.");
   // The copied values overwrite the submitted ones, including ApiKey. Null legacy columns become
   // "".
   foreach (var field in new[] { "ServisAdresi", "ApiKey", "ProjeKodu", "MuhasebeKoduOnEki", "OndegerAmbarKodu" }) values[field] = S(source, field);
  } else {
   // TorvafenClient.Address is called only for a changed, non-empty address.
   if (input.Address!=S(row,"ServisAdresi")&&input.Address!="")TorvafenClient.Address(input.Address);
   // ClearKey empties the key and a non-empty new key replaces it. Otherwise an existing key is
   // kept by leaving ApiKey out of values, and a new row gets "".
   if (input.ClearKey) values["ApiKey"] = "";
   else if (!string.IsNullOrEmpty(input.ApiKey)) values["ApiKey"] = input.ApiKey;
   else if (row == null) values["ApiKey"] = "";
  }
  // The last argument tells the validator whether the record is being created.
  var meta = await SqlRecordSchema.Read(db, tx, "EntegrasyonTorvafenParametre", timeout, ct);SqlRecordSchema.Validate(meta, values, row==null);
  var id = await SqlRecordWriter.Write(db, tx, "EntegrasyonTorvafenParametre", "Id", (int)N(row, "Id"), values, timeout, ct);
  await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName, 0, 0, id, "Torvafen bağlantı tanımı", row == null, ct);
  // Reauthorization runs before commit. If it throws, the transaction is disposed without
  // committing.
  await reauthorize(ct);
  await tx.CommitAsync(ct);return new { id };
 }
 /// <summary>
 /// Materials stays index-aligned with d.Lines because a null is added for each unmatched line.
 /// Execute relies on this alignment.
 /// </summary>
 internal async Task<TorvafenState> State(TorvafenDocument d, TorvafenOptions o, SqlTransaction tx, CancellationToken ct) {
  var customer = await Code("Cariler", "Kodu", d.Customer, tx, ct); var sourceCustomer = customer;
  // When a non-collection document names an existing Z001 customer, the invoice is booked to the
  // EFES card. sourceCustomer keeps the Z001 row, and Execute prefers that row's ProjeId.
  if (customer != null && !d.Collection && d.Customer == "Z001") customer = await Code("Cariler", "Kodu", "EFES", tx, ct);
  var sales = d.Collection ? null : await Code("Plasiyer", "Kodu", d.Salesperson, tx, ct);
  var project = await Code("ProjeKodlari", "Kodu", o.Project, tx, ct);
  Dictionary<string, object?>? warehouse = null; var materials = new List<Dictionary<string, object?>?>();
  if (!d.Collection) {
   var requested = S(sales, "MobilFaturaDepoKodu");
   // The salesperson's mobile invoice depot wins over the options depot after trimming, so "  D2 "
   // becomes "D2". A blank or whitespace-only value falls back to o.Depot.
   var depot = string.IsNullOrWhiteSpace(requested) ? o.Depot : requested.Trim();
   // Tries the warehouse code first, then the integration code.
   warehouse = await Code("MalzemeAmbarlari", "AmbarKodu", depot, tx, ct) ?? await Code("MalzemeAmbarlari", "EntegrasyonKodu", depot, tx, ct);
   // Tries the producer code first, then the stock code.
   foreach (var line in d.Lines) materials.Add(await Code("Malzemeler", "UreticiKodu", line.Code, tx, ct) ?? await Code("Malzemeler", "Kodu", line.Code, tx, ct));
  }
  // A collection is matched by reference under the company predicate. An invoice is matched by
  // customer plus No, or by BelgeNo when the number is empty. TOP(1) ORDER BY BelgeId keeps the
  // lowest id, so One never sees duplicates here.
  var existing = d.Collection ? await One("SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND " + MobileCollectionCompany.Predicate("f", "@company", "dbo."), tx, ct, ("@company", context.Company), ("@reference", d.Reference)) : customer == null ? null : await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ((@number<>N'' AND No=@number) OR (@number=N'' AND BelgeNo=@reference)) AND CariId=@customer ORDER BY BelgeId", tx, ct, ("@company", context.Company), ("@number", d.Number), ("@reference", d.Reference), ("@customer", (int)N(customer, "CariId")));
  // Refuses the import when a company-less receipt with the same reference belongs to another
  // company's customer code, because it cannot be told whether the document was already imported
  // here.
  if (d.Collection && (await Rows("SELECT f.ID FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND NULLIF(f.SirketKodu,N'') IS NULL AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.Kodu=f.CARIKOD AND c.SirketKodu<>@company)", tx, ct, ("@reference", d.Reference), ("@company", context.Company))).Count > 0) throw new CardRuleException("Eski Torvafen tahsilatının şirketi kesinleştirilemiyor.");
  if (!d.Collection) Demand(existing);
  if (d.Collection && existing != null) {
   // An existing receipt's customer must resolve in this company and pass the customer access
   // check; otherwise access is denied.
   var cyOwner = await Code("Cariler", "Kodu", S(existing, "CARIKOD"), tx, ct) ?? throw new ErpAccessDeniedException();
  }
  return new(customer, sales, warehouse, project, existing, materials, sourceCustomer);
 }
 /// <summary>
 /// Including the user's access means a permission change between preview and execute invalidates
 /// the ticket.
 /// </summary>
 string StateHash(TorvafenState state, Dictionary<string, object?>? parameters) => Hash(new { state, parameters, access = context.Access });
 internal async Task<object> Preview(TorvafenDocument d, TorvafenOptions options, CancellationToken ct) {
  // Only reads take place, and committing releases the locks taken by State.
  await using var tx = db.BeginTransaction(IsolationLevel.Serializable); var state=await State(d,options,tx,ct);
  var parameters=await Parameters(tx,ct);
  // The ticket carries the document, options, state hash, scope and an expiry two hours ahead in
  // Unix seconds. Execute imports the sealed document, not fresh client input.
  var ticket=protector.Protect(JsonSerializer.Serialize(new TorvafenSnapshot(d,options,StateHash(state,parameters),Scope,DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds())));
  await tx.CommitAsync(ct);
  // ErpTotal is 0 when nothing is saved yet. Type 3 is named as a return invoice.
  return new{d.Id,d.Number,d.DocumentNumber,d.Reference,d.Date,d.Due,d.Customer,CustomerName=state.Customer==null?d.CustomerName:S(state.Customer,"Adi"),CustomerFound=state.Customer!=null,d.Salesperson,SalespersonName=state.Sales==null?d.SalespersonName:S(state.Sales,"Adi"),WarehouseCode=S(state.Warehouse,"AmbarKodu"),d.Description,Total=d.Total,ErpTotal=N(state.Existing,d.Collection?"TOPLAM":"GenelToplam"),AlreadySaved=state.Existing!=null,ErpType=d.Collection?TorvafenImport.PaymentName(d.Type):(d.Type==3?"Toptan Satış İade Faturası":"Toptan Satış Faturası"),d.Status,d.TransactionType,d.Currency,d.Bank,d.Account,d.Check,d.Order,d.InvoiceType,d.Modified,Lines=d.Lines.Select(l=>new{l.Code,l.Name,l.Unit,l.Quantity,l.Price,l.Vat,Discount=TorvafenImport.Discount(l),l.Net,l.VatAmount}),handoff=ticket};
 }
 internal async Task<object> Execute(TorvafenExecute input, InvoiceEditorService invoices, Func<CancellationToken, Task> reauthorize, CancellationToken ct) {
  if (!input.Confirmed || string.IsNullOrWhiteSpace(input.Ticket)) throw new ArgumentException("Torvafen aktarım onayı ve liste kaydı gereklidir.");
  TorvafenSnapshot? snapshot;
  try { snapshot=JsonSerializer.Deserialize<TorvafenSnapshot>(protector.Unprotect(input.Ticket)); } catch (Exception e) when (e is CryptographicException or JsonException) { throw new CardRuleException("Torvafen listesini yeniden açın."); }
  // Rejects a ticket issued for another scope or past its expiry.
  if (snapshot == null || snapshot.Scope!=Scope || snapshot.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new CardRuleException("Torvafen listesi geçersiz veya süresi dolmuş.");
  var d=snapshot.Document;var o=snapshot.Options;
  await using var tx = db.BeginTransaction(IsolationLevel.Serializable);
  var state=await State(d,o,tx,ct);var parameters=await Parameters(tx,ct);
  // Any change in mappings, settings, access or existing records since the preview forces a new
  // listing.
  if (snapshot.State!=StateHash(state,parameters)) throw new CardRuleException("Torvafen belgesi, ERP eşlemeleri veya ayarlar değişti. Yeniden listeleyin.");
  // An already imported document is reported as success and nothing is written.
  if (state.Existing != null) return new{imported=true,alreadySaved=true,message=d.Number+" · Zaten kayıtlı; tekrar aktarılmadı."};
  if (state.Customer == null) throw new CardRuleException("Cari bulunamadı: " + d.Customer);
  if (d.Collection) {
   var id = await SaveCollection(d,o,state.Customer,tx,ct);
   await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,15,0,id,"Torvafen aktarımı",true,ct);
   await reauthorize(ct); await tx.CommitAsync(ct);return new { imported = true, id, message = d.Number+" · Aktarıldı." };
  }
  if (state.Sales == null) throw new CardRuleException("Satış Tems(Plasiyer) Kodu bulunamadı: " + d.Salesperson);
  if (state.Warehouse == null) throw new CardRuleException("Ambar kodu/entegrasyon kodu bulunamadı.");
  if (o.Project != "" && state.Project == null) throw new CardRuleException("Proje kodu bulunamadı.");
  // Uses the source customer's ProjeId when set, otherwise the project row's Id. The result is 0
  // when neither exists.
  var projectId=state.SourceCustomer?.GetValueOrDefault("ProjeId")!=null?(int)N(state.SourceCustomer,"ProjeId"):(int)N(state.Project,"Id");
  var lines = new List<InvoiceLineInput>();
  for (var i = 0; i < d.Lines.Length; i++) {
   // Takes the material's unit with Sequence 1; Single throws if there is none or more than one.
   var l = d.Lines[i]; var m = state.Materials[i] ?? throw new CardRuleException("Malzeme bulunamadı: " + l.Code); var u = InvoiceUnits.Read(m).Single(u => u.Sequence == 1);
   // The Torvafen discount fills the first of six discount slots.
   lines.Add(new InvoiceLineInput(0,(int)N(m,"MalzemeId"),u.Name,l.Quantity,l.Price,l.Vat,[TorvafenImport.Discount(l),0,0,0,0,0],l.Name,1,1,new InvoiceLineExtra(projectId,0,0,"",0,0,"","","","","","","", "",0,null,false,null),null,null,0,null,null,null,null,0,null,null,null));
  }
  // Missing confirmations default to all false.
  var confirmations = o.Confirmations ?? new GeneratedSalesConfirmations(false, false, false, false, false);
  var invoiceInput = new InvoiceEditInput("sales",0,"",d.Type,d.Number,d.Date,(int)N(state.Customer,"CariId"),o.Department,(int)N(state.Warehouse,"ID"),(int)N(state.Sales,"PlasiyerId"),d.Due,d.DocumentNumber+"\n"+d.Description,"",d.Reference,"Aktarım","",0,false,lines.ToArray(),context.UserId+":"+context.CompanyId,"manual",0,confirmations.WithholdingBelowLimit,false,confirmations.BelowCost,null,confirmations.RiskLimit,null,confirmations.StockWarning,confirmations.ZeroPrice,null,null,null,null,null,null,null,null,true,null,null,null,null,null);
  var saved = await invoices.SaveIntegrationInvoice(invoiceInput,db,tx,"98-014-11",ct);
  await ErpBusinessLog.Write(db,tx,timeout,context.Company,context.UserId,context.UserName,3,0,saved.id,"Torvafen aktarımı",true,ct);
  await reauthorize(ct); await tx.CommitAsync(ct);return new { imported = true, id = saved.id, message = d.Number+" · Aktarıldı." };
 }
 async Task<int> SaveCollection(TorvafenDocument d,TorvafenOptions o,Dictionary<string,object?> customer,SqlTransaction tx,CancellationToken ct) {
  // Only an empty status or "Approved", compared case-insensitively, may be imported.
  if(!string.IsNullOrWhiteSpace(d.Status)&&!d.Status.Equals("Approved",StringComparison.OrdinalIgnoreCase))throw new CardRuleException("Onaylı olmayan tahsilat aktarılamaz: "+d.Status);
  // Only these five payment types are accepted; the TURKOD mapping below covers each of them.
  if(!(d.Type is 0 or 2 or 4 or 6 or 13))throw new CardRuleException("Ödeme yöntemi aktarılamıyor.");
  // Checks the date lock for each listed code before anything is written, so a locked period
  // aborts the import.
  foreach(var day in new[]{15,4,6,8,7})await ErpDocumentDateLock.Demand(db,tx,context.Company,day,d.Date,"Torvafen tahsilatı",timeout,ct);
  // FISNO falls back to the Torvafen Id when the number is blank. Texts are cut to 49 or 499
  // characters, and AKTARIMZAMAN uses local time.
  var header = new Dictionary<string, object?>{["SirketKodu"]=context.Company,["TARIH"]=d.Date.Date,["STKOD"]="",["SUBEKODU"]=0,["CARIKOD"]=S(customer,"Kodu"),["CariZiyaretId"]=0,["KONUMLONG"]=0m,["MAKBUZNO"]=Cut(d.Number,49),["DURUMU"]=1,["ACIKLAMA"]=Cut(d.Description+" "+S(customer,"Adi"),499),["FISNO"]=Cut(string.IsNullOrWhiteSpace(d.Number)?d.Id:d.Number,49),["DigerReferansKodu"]=d.Reference,["TOPLAM"]=d.Total,["PROJEKODU"]=o.Project,["AKTARIMZAMAN"]=DateTime.Now};
  var meta=await SqlRecordSchema.Read(db,tx,"ST_TABLO_TAHSILATFIS",timeout,ct);SqlRecordSchema.Validate(meta,header,true);
  var id=await SqlRecordWriter.Write(db,tx,"ST_TABLO_TAHSILATFIS","ID",0,header,timeout,ct);
  // Maps type 0 to "1", 6 to "2", 2 to "3", 4 to "4" and 13 to "7". FISID links the detail to the
  // header id, so the header must be written first.
  var detail = new Dictionary<string, object?>{["ODEMEYER"]="",["TURKOD"]=d.Type==0?"1":d.Type==6?"2":d.Type==2?"3":d.Type==4?"4":d.Type==13?"7":"-1",["NETSISFISNO"]=d.Reference,["SERINO"]=Cut(d.Check,49),["BANKA"]=Cut(d.Bank,49),["FISID"]=id,["TUTAR"]=d.Total,["TUR"]=TorvafenImport.PaymentName(d.Type),["SENEDEIST"]=0,["VADE"]=d.Due,["SENETNO"]=Cut(d.Check,49),["HESAPNO"]=Cut(d.Account,49),["VISAONAYKODU"]="",["BANKAKOD"]=""};SqlRecordSchema.Validate(await SqlRecordSchema.Read(db,tx,"ST_TABLO_TAHSILATDETAY",timeout,ct),detail,true);
  await SqlRecordWriter.Write(db,tx,"ST_TABLO_TAHSILATDETAY","ID",0,detail,timeout,ct);return id;
 }
 /// <summary>
 /// Truncates to at most n characters, so Cut("ABCDEF", 4) returns "ABCD". Shorter strings are
 /// returned unchanged.
 /// </summary>
 internal static string Cut(string s, int n) => s.Length <= n ? s : s[..n];
}
