/*
 * Moves rows staged in the dealer tables (BayiCarileri, BayiCarileriSevkAdresleri, BayiStoklari,
 * BayiBelgeDetaylari) into the ERP customer, branch, material, opening-balance and invoice tables,
 * all inside the transaction given to the constructor. Transfer is the entry point. It loads the
 * company's first department and a salesperson lookup, then walks the requested types, sending
 * each snapshot row to Customer, Branch, Material or Sale, and calling Balances for "balance".
 * Each handler locks and reads the matching ERP record, checks program and record access, inserts
 * or updates through Save, marks the source rows with Ack, and writes a business log entry. The
 * counters, messages and invoice receipts live on the instance and are never reset, and Transfer
 * returns them.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class DealerTransferStore
{
    private readonly SqlConnection c; private readonly SqlTransaction tx; private readonly string company,systemDatabase;
    private readonly ErpIdentity actor; private readonly int timeout; private readonly DealerCatalog catalog;
    private readonly InvoiceEditorService invoices; private readonly string scope; private readonly CustomerAccess access;
    private readonly List<string> messages=[];
    private readonly List<InvoiceSaveReceipt> savedInvoices=[];
    /// <summary>
    /// The added, matched and skipped counters feed the summary that Transfer returns. Transfer
    /// fills department from the first Bolumler row, and it stays "" when the company has none.
    /// </summary>
    private int added,matched,skipped; private readonly string username; private string department="";
    /// <summary>
    /// Transfer assigns this before any handler runs, and Sale reads InvoiceConfirmations from it.
    /// </summary>
    private DealerTransferInput transferInput=null!;
    /// <summary>
    /// Keys are salesperson names and codes, compared with the DealerTransferRules.Codes comparer.
    /// Transfer fills the map before any row is handled.
    /// </summary>
    private readonly Dictionary<string,int> salespeople=new(DealerTransferRules.Codes);
    /// <summary>
    /// The username built here ("DisplayName · Web App") is written into the audit fields and the
    /// balance movement rows.
    /// </summary>
    public DealerTransferStore(SqlConnection c,SqlTransaction tx,string company,string systemDatabase,ErpIdentity actor,int timeout,
        DealerCatalog catalog,InvoiceEditorService invoices,string scope,CustomerAccess access)
    {(this.c,this.tx,this.company,this.systemDatabase,this.actor,this.timeout,this.catalog,this.invoices,this.scope,this.access)=
        (c,tx,company,systemDatabase,actor,timeout,catalog,invoices,scope,access);username=$"{actor.DisplayName} · Web App";}

/// <summary>
/// Returns each result row as a column-name dictionary. Every query runs on the shared transaction
/// with the configured timeout.
/// </summary>
Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params(string,object?)[] p)=>SqlRowReader.Read(c,tx,sql,timeout,ct,p);
Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct)=>
    SqlRecordWriter.Write(c,tx,table,key,id,values,timeout,ct);
/// <summary>
/// Validates the values against the table's schema read at call time, passing id==0 so an insert is
/// checked as a new record, and only then writes. The int that Write returns is used as the record
/// id by the callers.
/// </summary>
async Task<int> Save(string table,string key,int id,Dictionary<string,object?> values,CancellationToken ct){
 SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,tx,table,timeout,ct),values,id==0);
 return await Write(table,key,id,values,ct);
}
/// <summary>
/// Every entry is tagged with the OutsideConnection program and List process type and prefixed
/// "Bayi Erp Entegrasyonu · ". The add flag separates inserts from updates.
/// </summary>
Task Log(int id,string description,bool add,CancellationToken ct)=>ErpBusinessLog.Write(
    c,tx,timeout,company,actor.Id,actor.DisplayName,(byte)BusinessProgram.OutsideConnection,LogProcessType.List,
    id,$"Bayi Erp Entegrasyonu · {description}",add,ct);
/// <summary>
/// Checks the actor's right to a program code and an action field such as "Ekle" or "Duzenle"
/// through the system database. Handlers call it before writing.
/// </summary>
Task Demand(string program,string field,CancellationToken ct)=>ErpProgramAuthorization.Demand(
    c,tx,systemDatabase,actor.Id,company,program,field,timeout,ct);
/// <summary>
/// Looks up the row's Plasiyer text. Only non-empty names and codes are ever added as keys, so a
/// blank or unknown value yields null.
/// </summary>
int? Salesperson(Dictionary<string,object?> r)=>salespeople.TryGetValue(DealerTransferRules.Text(r,"Plasiyer"),out var id)?id:null;
/// <summary>
/// Record-level access check. An empty BolumKodu or YetkiKodu passes, and a non-empty one must be
/// in the access sets. With customer=true, a Turu listed in HiddenTypes is also refused.
/// Unrestricted access skips all of it.
/// </summary>
void DemandRecord(Dictionary<string,object?> row,bool customer=false)
{
 if(access.Unrestricted)return;
 var department=DealerTransferRules.Text(row,"BolumKodu");
 if(department!=""&&!access.Departments.Contains(department))throw new ErpAccessDeniedException();
 var code=DealerTransferRules.Text(row,"YetkiKodu");
 if(code!=""&&!access.Codes.Contains(code))throw new ErpAccessDeniedException();
 if(customer&&access.HiddenTypes.Contains((short)DealerTransferRules.Number(row,"Turu")))throw new ErpAccessDeniedException();
}
/// <summary>
/// Starts from the catalog defaults for the kind and overlays the given values, so explicit values
/// win. For example, defaults {Brm1:"Adet"} with values {Brm1:"Kg"} gives Brm1 "Kg".
/// </summary>
Dictionary<string,object?> Defaults(string kind,Dictionary<string,object?> values)
{var full=catalog.Defaults(kind);foreach(var pair in values)full[pair.Key]=pair.Value;return full;}
/// <summary>
/// Sets the creator columns on insert or the editor columns on update, using local server time.
/// </summary>
void Audit(Dictionary<string,object?> values,bool add)
{
 values[add?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=actor.Id;
 values[add?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=username;
 values[add?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;
}
/// <summary>
/// Marks every source row matching the caller's WHERE clause as transferred and clears HataMesaji.
/// Null parameter values are sent as DBNull.
/// </summary>
async Task Ack(string table,string where,CancellationToken ct,params(string,object?)[] p)
{using var cmd=new SqlCommand($"UPDATE dbo.[{table}] SET Aktarildi=1,AktarimTarihi=GETDATE(),HataMesaji=NULL WHERE {where}",c,tx){CommandTimeout=timeout};
 foreach(var (n,v)in p)cmd.Parameters.AddWithValue(n,v??DBNull.Value);await cmd.ExecuteNonQueryAsync(ct);}
/// <summary>
/// Writes a message onto one source row by Id and leaves Aktarildi alone. Ack clears HataMesaji, so
/// the duplicate paths call this after Ack for the message to survive.
/// </summary>
async Task PoolMessage(string table,long id,string message,CancellationToken ct)
{
 using var cmd=new SqlCommand($"UPDATE dbo.[{table}] SET HataMesaji=@message WHERE Id=@id",c,tx){CommandTimeout=timeout};
 cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@message",message);
 await cmd.ExecuteNonQueryAsync(ct);
}

internal async Task<object> Transfer(DealerTransferInput input,Dictionary<string,List<Dictionary<string,object?>>> snapshot,CancellationToken ct)
{
 transferInput=input;
 // Takes the alphabetically first department of the company. The database name has its ']'
 // characters doubled because it is placed inside brackets.
 var departments=await Rows("SELECT TOP(1) BolumKodu FROM ["+systemDatabase.Replace("]","]]")+"].dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",
     ct,("@company",company));
 department=departments.Count>0?DealerTransferRules.Text(departments[0],"BolumKodu"):"";
 // Each salesperson is registered under both name and code. TryAdd keeps the first id on a
 // collision, and rows come in PlasiyerId order, so the lowest id wins.
 foreach(var row in await Rows("SELECT PlasiyerId,Kodu,Adi FROM dbo.Plasiyer WHERE SirketKodu=@company ORDER BY PlasiyerId",ct,("@company",company)))
  foreach(var code in new[]{DealerTransferRules.Text(row,"Adi"),DealerTransferRules.Text(row,"Kodu")})
   if(code!="")salespeople.TryAdd(code,(int)DealerTransferRules.Number(row,"PlasiyerId"));
 // A row holding only BolumKodu means only the department rule applies. This fails the whole run
 // before any write if the chosen department is outside the user's access.
 DemandRecord(new(){["BolumKodu"]=department});
 // "balance" reads its own data instead of the snapshot. A type that none of the switch cases
 // names is iterated but nothing is done for its rows.
 foreach(var type in DealerTransferRules.Types(input))
 {
  if(type=="balance"){await Balances(input,ct);continue;}
  // A fresh duplicate set per type, so the same code may appear once in customers and once in
  // materials.
  var seen=new HashSet<string>(DealerTransferRules.Codes);
  foreach(var row in snapshot[type])
  {
   ct.ThrowIfCancellationRequested();
   // Only a boolean true in the snapshot counts as already transferred; those rows are counted as
   // skipped without being re-read.
   if(row.GetValueOrDefault("Aktarildi") is bool done&&done)skipped++;
   else switch(type){case"customer":await Customer(row,input.FillEmpty,seen,ct);break;case"branch":
    await Branch(row,input.FillEmpty,seen,ct);break;case"material":await Material(row,input.FillEmpty,seen,ct);break;
    case"sale":await Sale(row,seen,ct);break;}
  }
 }
 // Summary entry with record id 0 and add=false, written after all types finish.
 await Log(0,$"Aktarım · Yeni: {added} · Eşleşen/güncellenen: {matched} · Atlanan: {skipped}",false,ct);
 return new{added,matched,skipped,messages,savedInvoices};
}

/// <summary>
/// Re-reads the source row under UPDLOCK/HOLDLOCK so the current database values are used, not the
/// preview snapshot. A vanished row raises status 409 asking for a new preview.
/// </summary>
async Task<Dictionary<string,object?>> Source(string table,long id,CancellationToken ct)
{
 var rows=await Rows($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",ct,("@id",id));
 return rows.SingleOrDefault()??throw new CardRuleException("Bayi kaynak kaydı bulunamadı. Yeniden önizleyin.",409);
}

async Task Customer(Dictionary<string,object?> row,bool fill,HashSet<string> seen,CancellationToken ct)
{
 var source=await Source("BayiCarileri",(long)DealerTransferRules.Number(row,"Id"),ct);
 var values=DealerTransferRules.Customer(source,company,department,Salesperson(source));
 var code=DealerTransferRules.Text(values,"Kodu");if(code=="")throw new CardRuleException("Cari kodu boş; aktarım geri alındı.");
 // A code already handled in this run is acknowledged and annotated but not applied again.
 if(seen.Contains(code)){
  await Ack("BayiCarileri","Id=@id",ct,("@id",row["Id"]));
  await PoolMessage("BayiCarileri",(long)DealerTransferRules.Number(row,"Id"),"Bu aktarımda aynı kod zaten işlendi.",ct);
  skipped++;return;}
 // The lookup is locked until the transaction ends. TOP(1) ordered by CariId picks the lowest id
 // if a code repeats.
 var rows=await Rows("SELECT TOP(1) * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariId",ct,("@company",company),("@code",code));
 var old=rows.SingleOrDefault();
 // Record access is checked only against an existing card, before any edit.
 if(old!=null)DemandRecord(old,true);
 // A card already bound to another dealer is left untouched. For example, BayiClientId 5 against
 // row BayiId 7 is counted as skipped and annotated, and since Ack is not called the row stays
 // pending.
 if(old!=null&&old["BayiClientId"]!=null&&DealerTransferRules.Number(old,"BayiClientId")!=DealerTransferRules.Number(row,"BayiId")){skipped++;
  var message="Cari kodu başka bayiye bağlı: "+code;messages.Add(message);
  await PoolMessage("BayiCarileri",(long)DealerTransferRules.Number(row,"Id"),message,ct);return;}
 int id;
 // The new card gets catalog defaults plus creator audit columns.
 if(old==null){await Demand("4-1-1","Ekle",ct);values=Defaults("customer",values);Audit(values,true);id=await Save("Cariler","CariId",0,values,ct);added++;}
 else
 {await Demand("4-1-1","Duzenle",ct);id=(int)DealerTransferRules.Number(old,"CariId");
  // Without fill, the update starts empty and only the dealer binding below can be written.
  var fields=fill?DealerTransferRules.EmptyFields(old,values,["Adi","Adres","Il","Ilce","VergiNo","VergiDaire","TckNo","Not1","Risklimit","PlasiyerId"]):[];
  // An unbound card is claimed for this dealer even when fill is off.
  if(old["BayiClientId"]==null)fields["BayiClientId"]=row["BayiId"];
  // With fill on, Audit adds three editor fields, so a save always happens. With fill off, a
  // binding-only save carries no editor stamp.
  if(fill)Audit(fields,false);if(fields.Count>0)await Save("Cariler","CariId",id,fields,ct);matched++;}
 // The code enters seen only after success, so a row skipped for a dealer conflict does not block
 // a later row with the same code.
 seen.Add(code);await Ack("BayiCarileri","Id=@id",ct,("@id",row["Id"]));
 await Log(id,$"Cari · {code}",old==null,ct);
}

async Task Branch(Dictionary<string,object?> row,bool fill,HashSet<string> seen,CancellationToken ct)
{
 var source=await Source("BayiCarileriSevkAdresleri",(long)DealerTransferRules.Number(row,"Id"),ct);
 // The branch code falls back to the branch name when SubeKodu is blank.
 var code=DealerTransferRules.First([DealerTransferRules.Text(row,"SubeKodu"),DealerTransferRules.Text(row,"SubeAdi")]);
 var parents=await Rows("SELECT TOP(1) * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariId",ct,("@company",company),("@code",DealerTransferRules.Text(row,"CariKodu")));
 // The parent card must already exist in Cariler; otherwise the row throws.
 var parent=parents.SingleOrDefault()??throw new CardRuleException("Ana cari bulunamadı: "+DealerTransferRules.Text(row,"CariKodu"));
 if(code=="")throw new CardRuleException("Şube kodu boş.");
 var parentId=(int)DealerTransferRules.Number(parent,"CariId");
 // The duplicate key pairs the parent id and the branch code, for example "42|A", so equal codes
 // under different parents are both processed.
 if(!seen.Add(parentId+"|"+code)){
  await Ack("BayiCarileriSevkAdresleri","Id=@id",ct,("@id",row["Id"]));
  await PoolMessage("BayiCarileriSevkAdresleri",(long)DealerTransferRules.Number(row,"Id"),"Bu aktarımda aynı şube zaten işlendi.",ct);
  skipped++;return;}
 // Branch inserts and updates both require the customer edit right, not the add right.
 await Demand("4-1-1","Duzenle",ct);
 var rows=await Rows("SELECT TOP(1) * FROM dbo.CariSube WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@parent AND Kodu=@code ORDER BY CariSubeId",
     ct,("@company",company),("@parent",parentId),("@code",code));
 var old=rows.SingleOrDefault();
 // Adi falls back to the source CariAdi and then to the code itself.
 var values=new Dictionary<string,object?>
 {
  ["SirketKodu"]=company,["CariId"]=parentId,["Kodu"]=code,
  ["Adi"]=DealerTransferRules.First([DealerTransferRules.Text(source,"Adi"),DealerTransferRules.Text(source,"CariAdi"),code]),
  ["Adres"]=DealerTransferRules.Text(source,"Adres"),["Il"]=DealerTransferRules.Text(source,"Il"),
  ["Ilce"]=DealerTransferRules.Text(source,"Ilce"),["Not1"]=DealerTransferRules.Text(source,"Aciklama"),
  ["PlasiyerId"]=Salesperson(source)
 };
 // Access is judged on the parent card, because branch rows carry no department or authorization
 // code of their own.
 DemandRecord(parent,true);
 int id;
 // Branch inserts get catalog defaults but no audit columns. Updates happen only when fill is on.
 if(old==null){id=await Save("CariSube","CariSubeId",0,Defaults("branch",values),ct);added++;}
 else{id=(int)DealerTransferRules.Number(old,"CariSubeId");
  if(fill){var fields=DealerTransferRules.EmptyFields(old,values,["Kodu","Adi","Adres","Il","Ilce","Not1","PlasiyerId"]);
   if(fields.Count>0)await Save("CariSube","CariSubeId",id,fields,ct);}
  matched++;}
 await Ack("BayiCarileriSevkAdresleri","Id=@id",ct,("@id",row["Id"]));
 await Log(id,$"Cari şubesi · {DealerTransferRules.Text(row,"CariKodu")} / {code}",old==null,ct);
}

/// <summary>
/// Materials use the snapshot row directly with no Source re-read. Ack matches on code and dealer,
/// so every staged row with that pair is marked.
/// </summary>
async Task Material(Dictionary<string,object?> row,bool fill,HashSet<string> seen,CancellationToken ct)
{
 var code=DealerTransferRules.Text(row,"MalzemeKodu");if(code=="")throw new CardRuleException("Malzeme kodu boş.");
 // A repeated code is acknowledged and skipped without a message.
 if(!seen.Add(code)){
  await Ack("BayiStoklari","MalzemeKodu=@code AND BayiId=@dealer",ct,("@code",code),("@dealer",row["BayiId"]));
  skipped++;return;}
 var rows=await Rows("SELECT TOP(1) * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY MalzemeId",ct,("@company",company),("@code",code));
 var old=rows.SingleOrDefault();
 if(old!=null)DemandRecord(old);
 // Adi defaults to the code and Brm1 to "Adet" when the dealer left them blank.
 var values=new Dictionary<string,object?>
 {
  ["Kodu"]=code,["Adi"]=DealerTransferRules.First([DealerTransferRules.Text(row,"MalzemeAdi"),code]),["SirketKodu"]=company,
  ["Brm1"]=DealerTransferRules.First([DealerTransferRules.Text(row,"Birim"),"Adet"]),
  ["Ozelkod1"]=DealerTransferRules.Text(row,"UreticiKodu"),["BayiClientId"]=row["BayiId"]
 };
 int id;
 if(old==null){await Demand("1-1-1","Ekle",ct);values=Defaults("material",values);Audit(values,true);id=await Save("Malzemeler","MalzemeId",0,values,ct);added++;}
 else
 {await Demand("1-1-1","Duzenle",ct);id=(int)DealerTransferRules.Number(old,"MalzemeId");
  // Mirrors the customer update: fill-limited fields plus a dealer binding for unbound materials.
  // Here the editor stamp is added only when something will be saved.
  var fields=fill?DealerTransferRules.EmptyFields(old,values,["Adi","Brm1","Ozelkod1"]):[];
  if(old["BayiClientId"]==null)fields["BayiClientId"]=row["BayiId"];
  if(fields.Count>0){Audit(fields,false);await Save("Malzemeler","MalzemeId",id,fields,ct);}matched++;}
 await Ack("BayiStoklari","MalzemeKodu=@code AND BayiId=@dealer",ct,("@code",code),("@dealer",row["BayiId"]));
 await Log(id,$"Malzeme · {code}",old==null,ct);
}

/// <summary>
/// Keeps one opening voucher per company per year (Turu 90, No "BayiEntegrasyon", dated 1 January
/// of the current year) with one movement line per customer.
/// </summary>
async Task Balances(DealerTransferInput input,CancellationToken ct)
{
 var start=new DateTime(DateTime.Today.Year,1,1);
 // Checks the document date lock for module 2 at the voucher date before anything is written.
 await ErpDocumentDateLock.Demand(c,tx,company,2,start,"Bayi devir fişi",timeout,ct);
 // Reads every dealer customer row, transferred or not. An empty Dealers list means all dealers.
 var rows=await Rows("SELECT * FROM dbo.BayiCarileri WITH(UPDLOCK,HOLDLOCK) ORDER BY Id",ct);
 if(input.Dealers.Length>0)rows=[.. rows.Where(r=>input.Dealers.Contains((int)DealerTransferRules.Number(r,"BayiId")))];
 // Groups rows by CariKodu, falling back to Kodu, with the shared comparer. Rows with neither are
 // dropped.
 var groups=rows.GroupBy(r=>DealerTransferRules.First([DealerTransferRules.Text(r,"CariKodu"),DealerTransferRules.Text(r,"Kodu")]),
     DealerTransferRules.Codes).Where(g=>g.Key!="").ToList();
 if(groups.Count==0)return;
 // Finds this year's voucher in the half-open range [start, start+1 year).
 var existing=await Rows("SELECT TOP(1) * FROM dbo.CariHareketFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=90 AND No=N'BayiEntegrasyon' AND Tarih>=@start AND Tarih<@end ORDER BY ID",
     ct,("@company",company),("@start",start),("@end",start.AddYears(1)));
 var old=existing.SingleOrDefault();
 await Demand("4-2-1",old==null?"Ekle":"Duzenle",ct);if(old!=null)DemandRecord(old);
 var values=new Dictionary<string,object?>{["SirketKodu"]=company,["BolumKodu"]=department,["Turu"]=90,["No"]="BayiEntegrasyon",
  ["BelgeNo"]="BayiEntegrasyon",["Tarih"]=start,["Aciklama"]=$"{start:dd.MM.yyyy} Bayi Erp Entegrasyonu bakiye devir fişi",["AcilisKaydi"]=true};
 // A new voucher gets full defaults. An existing one only has its date, document number and
 // opening flag rewritten, and a posted one is still updated but produces a warning message.
 if(old==null)values=Defaults("balance",values);
 else
 {values=new()
  {
   ["Tarih"]=start,["BelgeNo"]="BayiEntegrasyon",["AcilisKaydi"]=true
  };
  if(old.GetValueOrDefault("Muhasebelesti") is bool posted&&posted)
   messages.Add("BayiEntegrasyon devir fişi muhasebeleşmiş. Kaynak gibi satırları güncellendi; muhasebe fişini kontrol edin.");
 }
 Audit(values,old==null);
 var id=await Save("CariHareketFisleri","ID",old==null?0:(int)DealerTransferRules.Number(old,"ID"),values,ct);
 // Existing lines are loaded and locked once, then matched to customers by CariId.
 var existingLines=await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketBelgeId=@id AND HareketModul=2 AND Turu=90 ORDER BY ID",ct,("@id",id));

 foreach(var group in groups)
 {
  var customers=await Rows("SELECT TOP(1) * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariId",ct,("@company",company),("@code",group.Key));
  var customer=customers.SingleOrDefault();
  if(customer==null){skipped++;messages.Add("Bakiye için cari bulunamadı: "+group.Key);continue;}
  DemandRecord(customer,true);
  // Prefers the row from the dealer the card is bound to, then the largest absolute balance. For
  // example, balances -50 (dealer 3) and 200 (dealer 4) on a card bound to dealer 3 pick -50.
  var source=group.OrderByDescending(r=>customer["BayiClientId"]!=null&&DealerTransferRules.Number(r,"BayiId")==DealerTransferRules.Number(customer,"BayiClientId"))
   .ThenByDescending(r=>Math.Abs(DealerTransferRules.Number(r,r.GetValueOrDefault("Bakiyesi")==null?"Bakiye":"Bakiyesi"))).First();
  // Uses Bakiyesi when that column holds a value, otherwise Bakiye.
  var balance=DealerTransferRules.Number(source,source.GetValueOrDefault("Bakiyesi")==null?"Bakiye":"Bakiyesi");
  var net=DealerTransferRules.Balance(balance);var customerId=(int)DealerTransferRules.Number(customer,"CariId");
  var movement=existingLines.FirstOrDefault(r=>DealerTransferRules.Number(r,"CariId")==customerId);
  // A zero balance with no existing line creates nothing and counts as skipped.
  if(movement==null&&net.Borc+net.Alacak==0){skipped++;continue;}
  // An existing line whose net equals the new net is left alone and not counted.
  if(movement!=null&&DealerTransferRules.Balance(DealerTransferRules.Number(movement,"Borc")-DealerTransferRules.Number(movement,"Alacak"))==net)continue;
  // Tutar, AcikTutar and DovizTutar all equal Borc+Alacak with a rate of 1.
  var row=new Dictionary<string,object?>{["Borc"]=net.Borc,["Alacak"]=net.Alacak,["Tutar"]=net.Borc+net.Alacak,
   ["AcikTutar"]=net.Borc+net.Alacak,["DovizTutar"]=net.Borc+net.Alacak,["DovizKuru"]=1m,["Tarih"]=start,
   ["No"]="BayiEntegrasyon",["GirisCikisKodu"]=net.Code};
  if(movement==null)
  {
   row=Defaults("movement",row);row["Turu"]=90;row["AmbarId"]=-1;row["BelgeNo"]="BayiEntegrasyon";row["CariId"]=customerId;
   row["HareketBelgeId"]=id;row["SirketKodu"]=company;
   // New lines take the voucher's department, falling back to the transfer department when that is
   // blank.
   row["BolumKodu"]=DealerTransferRules.First([old==null?department:DealerTransferRules.Text(old,"BolumKodu"),department]);
   row["BelgeOzelKodu"]="BayiAktarım";row["Vade"]=start;row["KayitTarihi"]=DateTime.Now;row["KaydedenKullanici"]=username;
   row["PlasiyerId"]=DealerTransferRules.Number(customer,"PlasiyerId");
   // A DovizTuru of zero or less on the card becomes 1.
   row["DovizTuru"]=DealerTransferRules.Number(customer,"DovizTuru")>0?DealerTransferRules.Number(customer,"DovizTuru"):1;
   row["Aciklama"]="Bayi bakiyesi (BayiEntegrasyon)";
  }
  else{row["DegistirmeTarihi"]=DateTime.Now;row["DegistirenKullanici"]=username;}
  await Save("CariHareketleri","ID",movement==null?0:(int)DealerTransferRules.Number(movement,"ID"),row,ct);
  if(movement==null)added++;else matched++;
 }
 // Totals are recomputed from the lines as now stored. Only the first line per customer is summed,
 // and the result is rounded to two places away from zero, so 100.005 becomes 100.01.
 var lines=await Rows("SELECT * FROM dbo.CariHareketleri WHERE HareketBelgeId=@id AND HareketModul=2 AND Turu=90 ORDER BY ID",ct,("@id",id));
 var amount=Math.Round(lines.Where(r=>r["CariId"]!=null).GroupBy(r=>DealerTransferRules.Number(r,"CariId"))
  .Sum(g=>DealerTransferRules.Number(g.First(),"Borc")+DealerTransferRules.Number(g.First(),"Alacak")),2,MidpointRounding.AwayFromZero);
 await Save("CariHareketFisleri","ID",id,new(){["Tutar"]=amount},ct);
 // The amount is formatted with Turkish number grouping in the log.
 await Log(id,$"Devir fişi · BayiEntegrasyon · {start:dd.MM.yyyy} · {amount.ToString("N2",System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))} TL",old==null,ct);
}

async Task Sale(Dictionary<string,object?> row,HashSet<string> seen,CancellationToken ct)
{
 var number=DealerTransferRules.Text(row,"No");var customerCode=DealerTransferRules.Text(row,"CariKodu");
 // A missing Tarih becomes today, and the time part is dropped.
 var date=Convert.ToDateTime(row["Tarih"]??DateTime.Today).Date;var dealer=(int)DealerTransferRules.Number(row,"BayiId");
 var type=DealerTransferRules.DocumentType((int)DealerTransferRules.Number(row,"Turu"),DealerTransferRules.Text(row,"TurYazi"));
 var customers=await Rows("SELECT TOP(1) * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY CariId",ct,("@company",company),("@code",customerCode));
 // The customer must already exist, so customer transfer has to have run first.
 var customer=customers.SingleOrDefault()??throw new CardRuleException($"Cari bulunamadı: {customerCode}. Önce cari aktarımını çalıştırın.");
 // The key identifies the document within this run. invoiceKey adds the yyyy-MM-dd date and is
 // looked up in InvoiceConfirmations, where a missing entry means nothing is confirmed.
 var key=$"{dealer}|{type}|{number}|{customerCode}";
 var invoiceKey=$"{key}|{date:yyyy-MM-dd}";
 var confirmation=transferInput.InvoiceConfirmations?.GetValueOrDefault(invoiceKey)??new(false,false,false,false);
 DemandRecord(customer,true);
 // An existing document matches on type and number plus either this customer or, when dealer>0,
 // this dealer's binding.
 var documents=await Rows("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND BelgeNo=@no AND (CariId=@customer OR (@dealer>0 AND BayiClientId=@dealer)) ORDER BY BelgeId",
     ct,("@company",company),("@type",type),("@no",number),("@customer",customer["CariId"]),("@dealer",dealer));
 var old= documents.SingleOrDefault();
 // Duplicates and already existing documents are acknowledged and skipped. An existing unbound
 // document is first bound to the dealer.
 if(!seen.Add(key)||old!=null)
 {
  if(old!=null&&old["BayiClientId"]==null&&dealer>0){await Demand("2-2-1","Duzenle",ct);
   await Save("Belgeler","BelgeId",(int)DealerTransferRules.Number(old,"BelgeId"),new(){["BayiClientId"]=dealer},ct);}
  await AckSale(row,ct);skipped++;return;
 }
 // Detail lines are matched by number, customer code, the whole day and, unless dealer is 0, the
 // dealer. No lines aborts the run.
 var details=await Rows("SELECT * FROM dbo.BayiBelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE No=@no AND CariKodu=@customer AND Tarih>=@date AND Tarih<@end AND (@dealer=0 OR BayiId=@dealer) ORDER BY Id",
     ct,("@no",number),("@customer",customerCode),("@date",date),("@end",date.AddDays(1)),("@dealer",dealer));
 if(details.Count==0)throw new CardRuleException("Satış belgesinde kalem bulunamadı.");
 var lines=new List<InvoiceLineInput>();
 var lineWarehouses=new List<int>();
 var warehouses=await Rows("SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY ID",ct,("@company",company));
 var dealerDefinition=await Rows("SELECT ErpAmbarKodu FROM dbo.BayiClientTanimlari WHERE Id=@id",ct,("@id",dealer));
 var warehouseId=0;
 foreach(var detail in details)
 {
  var items=await Rows("SELECT TOP(1) * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code ORDER BY MalzemeId",ct,("@company",company),("@code",DealerTransferRules.Text(detail,"MalzemeKodu")));
  var item=items.SingleOrDefault()??throw new CardRuleException("Malzeme bulunamadı: "+DealerTransferRules.Text(detail,"MalzemeKodu"));
  // Warehouse choice order is the detail's AmbarKodu, then the dealer's ErpAmbarKodu, then the
  // RehberSira 1 warehouse (only when the dealer names an ErpAmbarKodu), then the first warehouse.
  // With none at all, it throws.
  var warehouse=warehouses.FirstOrDefault(w=>DealerTransferRules.Text(detail,"AmbarKodu")!=""&&DealerTransferRules.Text(w,"AmbarKodu")==DealerTransferRules.Text(detail,"AmbarKodu"))
   ?? warehouses.FirstOrDefault(w=>dealerDefinition.Count>0&&DealerTransferRules.Text(dealerDefinition[0],"ErpAmbarKodu")!=""&&DealerTransferRules.Text(w,"AmbarKodu")==DealerTransferRules.Text(dealerDefinition[0],"ErpAmbarKodu"))
   ?? (dealerDefinition.Count > 0 && DealerTransferRules.Text(dealerDefinition[0], "ErpAmbarKodu") != ""
       ? warehouses.FirstOrDefault(w => DealerTransferRules.Number(w, "RehberSira") == 1) : null)
   ?? warehouses.FirstOrDefault()??throw new CardRuleException("ERP ambarı bulunamadı.");
  // warehouseId ends as the last line's warehouse. Per-line choices go separately in
  // lineWarehouses.
  warehouseId=(int)DealerTransferRules.Number(warehouse,"ID");
  lineWarehouses.Add(warehouseId);
  var unit=DealerTransferRules.Text(detail,"Birim");
  // The unit level is 3 or 2 when the unit matches Brm3 or Brm2, otherwise 1. For example, "Koli"
  // equal to Brm2 with Brm2Carpan 12 gives level 2 and factor 12. Level 1, or a null multiplier,
  // gives factor 1.
  var level=unit!=""&&unit==DealerTransferRules.Text(item,"Brm3")?3:unit!=""&&unit==DealerTransferRules.Text(item,"Brm2")?2:1;
  var factor=level==1||item.GetValueOrDefault("Brm"+level+"Carpan")==null?1m:DealerTransferRules.Number(item,"Brm"+level+"Carpan");
  var stockUnit=level==1?DealerTransferRules.First([DealerTransferRules.Text(item,"Brm1"),unit,"Adet"]):unit;
  // KdvOran falls back to the item's Kdv, and discounts come from Isk1 through Isk6.
  lines.Add(new(0,(int)DealerTransferRules.Number(item,"MalzemeId"),stockUnit,DealerTransferRules.Number(detail,"Miktar"),
   DealerTransferRules.Number(detail,"BrmFiyat"),detail["KdvOran"]==null?DealerTransferRules.Number(item,"Kdv"):DealerTransferRules.Number(detail,"KdvOran"),
   Enumerable.Range(1,6).Select(i=>DealerTransferRules.Number(detail,"Isk"+i)).ToArray(),DealerTransferRules.Text(detail,"SatirAciklama"),
   level,factor));
 }
 var group=InvoiceDocumentTypes.Sales(type)?"sales":"purchases";
 // For types 3 and 6, company settings decide the group. Type 3 goes to purchases when
 // SatisIadeIslemleriAlimIcındeGorunsun is true. Type 6 goes to purchases unless
 // AlimIadeIslemleriSatisIcındeGorunsun is true. A missing company row is refused.
 if(type is 3 or 6)
 {
  var settings=await Rows("SELECT SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun FROM ["+systemDatabase.Replace("]","]]")+"].dbo.Sirketler WHERE SirketKodu=@company",ct,("@company",company));
  var options=settings.FirstOrDefault()??throw new ErpAccessDeniedException();
  var purchases=type==3
   ?options.GetValueOrDefault("SatisIadeIslemleriAlimIcındeGorunsun") is bool visible&&visible
   :!(options.GetValueOrDefault("AlimIadeIslemleriSatisIcındeGorunsun") is bool shown&&shown);
  group=purchases?"purchases":"sales";
 }
 var input=new InvoiceEditInput(group,0,"",type,number,date,(int)DealerTransferRules.Number(customer,"CariId"),department,
  warehouseId,(int)DealerTransferRules.Number(customer,"PlasiyerId"),date,
  "Bayi Erp Entegrasyonu"+(DealerTransferRules.Text(row,"BayiAdi")==""?"":" - "+DealerTransferRules.Text(row,"BayiAdi")),
  "",number,"","",0,false,[.. lines],scope,"manual",0,false,false,false,null,false,null,false,false,null,null,null,null,null,null,null,null,true,
  null,null,null,null,null);
 // Copies the caller's per-invoice confirmations onto the input.
 input=input with
 {
  StockWarningConfirmed=confirmation.StockWarningConfirmed,ZeroPriceConfirmed=confirmation.ZeroPriceConfirmed,
  RiskLimitConfirmed=confirmation.RiskLimitConfirmed,BelowCostConfirmed=confirmation.BelowCostConfirmed
 };
 object receipt;
 // The invoice is saved on the same connection and transaction. Rule failures are rethrown
 // carrying invoiceKey, the same key used to look up InvoiceConfirmations.
 try{receipt=await invoices.Save(input,ct,batchConnection:c,batchTransaction:tx,importedWarehouses:[.. lineWarehouses]);}
 catch(CardRuleException ex){throw new DealerInvoiceWarningException(invoiceKey,ex.Message,ex.Status);}
 savedInvoices.Add((InvoiceSaveReceipt)receipt);
 // The new document is bound to the dealer after the invoice service has created it.
 await Save("Belgeler","BelgeId",((InvoiceSaveReceipt)receipt).id,new(){["BayiClientId"]=dealer},ct);
 await AckSale(row,ct);await Log(((InvoiceSaveReceipt)receipt).id,$"Satış · {number} · {customerCode}",true,ct);added++;
}
/// <summary>
/// Marks every detail row of the document's day as transferred. ISNULL lets rows with a null No or
/// CariKodu match an empty text value.
/// </summary>
Task AckSale(Dictionary<string,object?> row,CancellationToken ct)
{
 var date=Convert.ToDateTime(row["Tarih"]??DateTime.Today).Date;
 return Ack("BayiBelgeDetaylari","ISNULL(No,'')=@no AND ISNULL(CariKodu,'')=@customer AND Tarih>=@date AND Tarih<@end AND (@dealer=0 OR BayiId=@dealer)",ct,
     ("@no",DealerTransferRules.Text(row,"No")),("@customer",DealerTransferRules.Text(row,"CariKodu")),("@date",date),("@end",date.AddDays(1)),
     ("@dealer",DealerTransferRules.Number(row,"BayiId")));
}
}
