/*
 * Records a batch of cooperative member receipts as separate movement rows and provides the
 * data-access and access-check helpers the store shares. SaveBulkReceipts parses one header,
 * copies it for each line, resolves the cash or bank account, checks the version and date lock of
 * edited lines, then writes, links and audits each row before consuming the header number.
 * Commands use Db and the transaction field, which Atomic sets while its work runs, so Raw and Ref
 * add UPDLOCK,HOLDLOCK only inside it. Loaded rows are limited to the current company and then
 * checked against the user's department, hidden-document and scope rights.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class CooperativeStore
{
 /// <summary>
 /// Only new batches are accepted. The result's Version holds the number of lines saved, not a
 /// hash.
 /// </summary>
 private async Task<object> SaveBulkReceipts(CooperativeSave input,CancellationToken ct)
 {
  if(input.Id!=0)throw new ArgumentException("Toplu giriş başlık kaydı kullanmaz.");
  var lines=input.Lines??throw new ArgumentException("Tahsilat kalemlerini girin.");
  if(lines.Length==0)throw new ArgumentException("Tahsilat kalemlerini girin.");
  var header=await Parse("SicilKartHareketleri",DocumentFields,input.Values,ct);
  var count=0;
  // The hidden flag defaults to true only when the user may see hidden documents and has that
  // default enabled.
  if(!header.ContainsKey("GizliBelge"))header["GizliBelge"]=Current.CanHidden&&Current.HiddenDefault;
  foreach(var line in lines)
  {
   if(line.Kind is not 0 and not 1 and not 3 and not 4)throw new ArgumentException("Nakit, Eft/Havale, Çek veya Senet seçin.");
   // Both bounds are exclusive and use server local time, so a date exactly ten years back is
   // rejected.
   if(line.Date<=DateTime.Now.AddYears(-10)||line.Date>=DateTime.Now.AddYears(5))throw new ArgumentException("Kalem tarihi kaynak ERP aralığı dışında.");
   // Each line gets its own copy of the header so values set for one line never carry into the
   // next.
   var movement=new Dictionary<string,object?>(header);
   movement["SirketKodu"]=Current.Company;movement["SicilId"]=line.SicilId;movement["Tarih"]=line.Date;
   movement["No"]=line.Number==""?S(header,"No"):line.Number;
   // Receipts are credit only: Alacak takes the amount and Borc stays zero.
   movement["Tutar"]=line.Amount;movement["Borc"]=0m;movement["Alacak"]=line.Amount;
   movement["FaizTutari"]=0m;movement["Durumu"]=0;movement["OdemeTipi"]=line.PaymentType;
   movement["OdemeSekliTuru"]=line.Kind;movement["Aciklama"]=line.Description;movement["EvrakNo"]=line.DocumentNumber;
   movement["EvrakAsilBorclu"]=line.Debtor;movement["Vade"]=line.Due??line.Date;movement["OdemeYeri"]=line.Place;
   // Cheque and note columns are both filled from the same line values, whatever the kind. A
   // missing due date falls back to the line date.
   movement["CekNo"]=line.DocumentNumber;movement["SenetNo"]=line.DocumentNumber;movement["CekBorclu"]=line.Debtor;
   movement["SenetBorclu"]=line.Debtor;movement["CekVade"]=line.Due??line.Date;movement["SenetVade"]=line.Due??line.Date;
   movement["CekOdemeYeri"]=line.Place;movement["SenetOdemeYeri"]=line.Place;
   movement["KalemKodu"]=line.Kind switch{3=>"Çek Girişi",4=>"Senet Girişi",_=>line.Code};
   movement["KalemAciklamasi"]=line.Description;movement["TopluOdemeFisId"]=-1;
   movement["TurAdi"]=line.Kind switch{0=>"Eft/Havale",1=>"Nakit",3=>"Çek",_=>"Senet"};
   await ValidateDocument(movement,ct);
   if(line.Kind is 0 or 1)
   {
    var table=line.Kind==0?"BankaHesaplari":"KasaKartlari";
    var key=line.Kind==0?"HesapKodu":"KasaKodu";
    // An empty code uses the header's account id through Ref. Otherwise the lowest ID with that
    // code in the company is taken. "??" binds tighter than "?:", so the throw applies only to the
    // code lookup.
    var account=line.Code==""&&I(header,line.Kind==0?"BankaHesapId":"KasaId")>0
     ?await Ref(table,"ID",I(header,line.Kind==0?"BankaHesapId":"KasaId"),ct)
     :(await Rows($"SELECT TOP(1) ID FROM dbo.[{table}] WHERE SirketKodu=@company AND [{key}]=@code ORDER BY ID",ct,
      ("@company",Current.Company),("@code",line.Code))).SingleOrDefault()
      ?? throw new ArgumentException("Kalemde geçerli kasa/banka kodu seçin.");
    // The row is re-read through Ref so the code-lookup branch also gets the lock and the scope
    // check.
    await Ref(table,"ID",I(account,"ID"),ct);
    movement[line.Kind==0?"BankaHesapId":"KasaId"]=I(account,"ID");
   }
   if(line.Id>0)
   {
    var snapshot=await Snapshot("movements",line.Id,ct);
    if(SnapshotVersion(snapshot)!=line.Version)throw new CardRuleException("Tahsilat kalemi değişmiş. Yeniden açın.",409);
    if(I(snapshot.Header,"TopluOdemeFisId")>0)
     throw new CardRuleException("Bordroya bağlı satırı kendi bordrosundan açın.",409);
    await GuardDate(D(snapshot.Header,"Tarih")??DateTime.MinValue,ct);await RemoveLinked(snapshot.Header,ct);
   }
   Stamp(movement,line.Id==0);var changed=await Write("SicilKartHareketleri",line.Id,movement,ct);
   // Id is set before CreateLinked and Audit so both see the saved row. Banka carries the
   // description only for cheques.
   movement["Id"]=changed;movement["Banka"]=line.Kind==3?line.Description:"";
   await CreateLinked(movement,ct);await Audit("movements",changed,movement,line.Id==0?"Ekle":"Düzenle",ct);
   count++;
  }
  // Runs once, after every line has succeeded. An exception in any line skips it.
  await Consume(3,S(header,"No"),ct);
  return new{Id=0,Version=count};
 }
 private readonly SqlConnection connection;private readonly CooperativeContext context;private readonly int timeout;private readonly Dictionary<string,object?> policy;
 public CooperativeStore(SqlConnection connection,CooperativeContext context,int timeout,
  Dictionary<string,object?> policy)
 {
  this.connection=connection;this.context=context;this.timeout=timeout;this.policy=policy;
 }
 /// <summary>
 /// Several modes share one table. An unknown mode throws.
 /// </summary>
 private static string Table(string mode)=>mode switch{"cards" or "list" or "balances"=>"SicilKartlari",
  "groups"=>"SicilKartGruplari","types"=>"KooperatifOdemeTipleri",
  "pivot" or "debt" or "receipt" or "movements"=>"SicilKartHareketleri","collections"=>"SicilKartTopluFisler",
  _=>throw new ArgumentException("Kooperatif kayıt modu geçersiz.")};
 /// <summary>
 /// Uppercase hex SHA-256 of the value's JSON under ErpDecimalJson.Report, so any change in a
 /// serialized field changes the token.
 /// </summary>
 internal static string Version(object value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value,ErpDecimalJson.Report)));
 private static decimal N(IReadOnlyDictionary<string,object?> r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0,CultureInfo.InvariantCulture);
 private static int I(IReadOnlyDictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0,CultureInfo.InvariantCulture);
 private static string S(IReadOnlyDictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k),CultureInfo.InvariantCulture)??"";
 private static bool B(IReadOnlyDictionary<string,object?> r,string k)=>r.GetValueOrDefault(k) is true;
 private static DateTime? D(IReadOnlyDictionary<string,object?> r,string k)=>r.GetValueOrDefault(k) is DateTime v?v:null;
 private Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params (string Name,object? Value)[] args)=>
  SqlRowReader.Read(Db,transaction,sql,timeout,ct,args);
 private async Task Execute(string sql,CancellationToken ct,params (string Name,object? Value)[] args)
 {
  await using SqlCommand command=new(sql,Db,transaction){CommandTimeout=timeout};
  // Null arguments are sent as DBNull so the parameter reaches SQL as NULL.
  foreach(var(name,value)in args)command.Parameters.AddWithValue(name,value??DBNull.Value);
  await command.ExecuteNonQueryAsync(ct);
 }
 /// <summary>
 /// The Serializable transaction is exposed through the field so every helper enlists. The finally
 /// block clears it even on failure. Disposing without commit rolls the work back.
 /// </summary>
 private async Task<object> Atomic(Func<Task<object>>work,CancellationToken ct)
 {
  await using SqlTransaction outer=(SqlTransaction)await Db.BeginTransactionAsync(
   System.Data.IsolationLevel.Serializable,ct);
  try{transaction=outer;var result=await work();await outer.CommitAsync(ct);return result;}
  finally{transaction=null;}
 }
 private async Task<int> Write(string table,int id,Dictionary<string,object?>values,CancellationToken ct,string key="Id")
 {
  // The schema is read on every write. id 0 is validated and written as an insert.
  var schema=await SqlRecordSchema.Read(Db,transaction,table,timeout,ct);
  SqlRecordSchema.Validate(schema,values,id==0);
  return await SqlRecordWriter.Write(Db,transaction,table,key,id,values,timeout,ct);
 }
 /// <summary>
 /// Department codes are compared ordinally, so case must match exactly.
 /// </summary>
 private bool Visible(Dictionary<string,object?>r)=>Current.Access.Unrestricted||
  Current.Access.Departments.Contains(S(r,"BolumKodu"),StringComparer.Ordinal);
 /// <summary>
 /// Only document rows are restricted. Hidden ones also require CanHidden.
 /// </summary>
 private bool Allowed(Dictionary<string,object?>r,bool document)=>!document||
  (Visible(r)&&(!B(r,"GizliBelge")||Current.CanHidden));
 private async Task<Dictionary<string,object?>> Raw(string mode,int id,CancellationToken ct)
 {
  // A missing row and a forbidden row both raise the same access-denied error, so callers cannot
  // tell them apart.
  var row=(await Rows($"SELECT * FROM dbo.[{Table(mode)}] {(transaction==null?"":"WITH(UPDLOCK,HOLDLOCK)")}"
   +" WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",Current.Company))).SingleOrDefault()
   ?? throw new ErpAccessDeniedException();
  if(!Allowed(row,mode is "movements" or "debt" or "receipt" or "collections"))
   throw new ErpAccessDeniedException();
  return row;
 }
 private async Task<Dictionary<string,object?>> Ref(string table,string key,int id,CancellationToken ct)
 {
  var row=(await Rows($"SELECT * FROM dbo.[{table}] {(transaction==null?"":"WITH(UPDLOCK,HOLDLOCK)")}"
   +$" WHERE [{key}]=@id AND SirketKodu=@company",ct,("@id",id),("@company",Current.Company))).SingleOrDefault()
   ?? throw new ErpAccessDeniedException();
  // Scope codes are checked only for these three account tables. Other tables are limited by
  // company alone.
  if(table is "KasaKartlari" or "BankaHesaplari" or "VisaPoslar"&&!MaterialCardRules.InScope(
    Current.Access.Unrestricted,Current.Access.Codes,Current.Access.Departments,S(row,"YetkiKodu"),S(row,"BolumKodu")))
   throw new ErpAccessDeniedException();
  return row;
 }
 private async Task GuardDate(DateTime date,CancellationToken ct)
 {  // SQL Server DATETIME alt sınırı 1753 altında API 500 olurdu.
  if(date.Year<1753||date.Year>=9999)
   throw new ArgumentException("Fiş tarihi geçersiz.");
  // Module 39 or -1 locks the date when it falls within Baslangic..Bitis, both bounds inclusive.
  var locked=await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company "
   +"AND KitlenenModul IN(39,-1) AND Baslangic<=@date AND Bitis>=@date",ct,
   ("@company",Current.Company),("@date",date));
  if(locked.Count>0)throw new CardRuleException("İlgili tarih işlem için kilitli.",409);
 }
 private void Stamp(Dictionary<string,object?>values,bool insert,bool header=false)
 {
  // Header rows record user name, user id and time in separate columns. Other rows get only name
  // and date.
  var user=Current.UserName+" · Web App";
  if(header){values[insert?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=user;
   values[insert?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=Current.UserId;
   values[insert?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;return;}
  values[insert?"Ekleyen":"Duzenleyen"]=user;values[insert?"EklemeTarihi":"DuzenlemeTarihi"]=DateTime.Now;
 }
 private async Task Audit(string mode,int id,Dictionary<string,object?>r,string action,CancellationToken ct)
 {
  // Document modes log date, number, amount and a label. A positive Borc marks a debt slip. Card
  // modes log the code column for their mode.
  var movement=mode is "debt" or "receipt" or "movements" or "collections";
  var detail=movement
   ?ErpBusinessLog.Document(D(r,"Tarih"),S(r,"No"),mode=="collections"?"Toplu Sicil Tahsilatı":N(r,"Borc")>0?"Sicil Borç Fişi":"Sicil Hareketi",N(r,"Tutar"),null,null,null,S(r,"Aciklama"),"Tutar (TL)")
   :ErpBusinessLog.Card(S(r,mode is "groups"?"GrupKodu":mode is "types"?"OdemeTuru":"Kodu"),
    mode is "types"?S(r,"OdemeTipiAciklamasi"):S(r,"Adi")+" "+S(r,"Soyadi"),S(r,"Aciklama"));
  // These lookups go through Raw and Ref, so a deleted or out-of-scope member or account aborts
  // the audit with access denied.
  if(movement&&I(r,"SicilId")>0)
  {var card=await Raw("cards",I(r,"SicilId"),ct);
   detail+=" · "+ErpBusinessLog.Fields(("Sicil",ErpBusinessLog.RecordName(S(card,"Kodu"),S(card,"Adi")+" "+S(card,"Soyadi"))));}
  foreach(var(field,table,key,code,name)in new[]{("KasaId","KasaKartlari","ID","KasaKodu","Adi"),
   ("BankaHesapId","BankaHesaplari","ID","HesapKodu","HesapAdi")})if(I(r,field)>0)
  {var account=await Ref(table,key,I(r,field),ct);
   detail+=" · "+ErpBusinessLog.Fields((field,ErpBusinessLog.RecordName(S(account,code),S(account,name))));}
  // Entries go under module 39, with type 1 for cards and 2 for the other modes.
  await ErpBusinessLog.Write(Db,transaction,timeout,Current.Company,Current.UserId,Current.UserName,39,
   mode=="cards"?1:2,id,"Kooperatif · "+action,action=="Ekle",ct,action=="Sil",details:detail);
 }
 private async Task<List<Dictionary<string,object?>>> Movements(CooperativeFilter f,CancellationToken ct)
 {
  // @id 0, an empty @grp and a null @to each disable their filter. @to includes its whole day: a
  // value at 15:30 still admits rows up to midnight. TuruSozel takes the payment type with the
  // lowest Id.
  var rows=await Rows("SELECT h.*,s.Kodu SKodu,CONCAT(s.Adi,' ',s.Soyadi) SAdi,s.GrupKodu,"
 +"CASE h.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal' ELSE N'' END DurumYazi,"
 +"(SELECT TOP(1) t.OdemeTipiAciklamasi FROM dbo.KooperatifOdemeTipleri t WHERE t.OdemeTuru=h.OdemeTipi AND t.SirketKodu=@company ORDER BY t.Id) TuruSozel "
 +"FROM dbo.SicilKartHareketleri h JOIN dbo.SicilKartlari s ON s.Id=h.SicilId AND s.SirketKodu=h.SirketKodu "
 +"WHERE h.SirketKodu=@company AND (@id=0 OR h.SicilId=@id) AND (@grp='' OR s.GrupKodu=@grp) "
 +"AND (@to IS NULL OR h.Tarih<DATEADD(day,1,CONVERT(date,@to))) ORDER BY h.Tarih,h.Id",ct,
   ("@company",Current.Company),("@id",f.SicilId),("@grp",f.Group),("@to",f.To));
  // Department and hidden-document checks run in memory after the query, so every matching row is
  // fetched first.
  return rows.Where(r=>Allowed(r,true)).ToList();
 }
}
