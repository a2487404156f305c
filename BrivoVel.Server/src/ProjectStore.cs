/*
 * Serves the web app's project screens from the company ERP database: a dashboard of totals and
 * chart series, a filterable list, the editable card with its stages, document lines and
 * attachments. Every query applies the same department rule, so users who are not admins see only
 * rows whose BolumKodu is in their allowed list. Card hands out a version token, a SHA-256 hash of
 * the project row, its stages and its attachment metadata. Save, Delete, FileChange and
 * DeleteStage recompute that token inside a serializable transaction and reject the call with 409
 * when it differs. Every write is logged in the same transaction before commit.
 */
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
/// <summary>
/// The menu supplies the company and system connections, the company number and the active user.
/// The departments list is sent as an XML parameter and used only when the user is not an admin.
/// </summary>
internal sealed class ProjectStore(FormMenu menu,ErpDatabaseSettings settings,IReadOnlyList<string> departments){
 /// <summary>
 /// Runs every query on one connection without a transaction. The optional at argument fixes the
 /// moment used for the daily bucket edge and for the chart calculation, and the stopwatch's
 /// elapsed time is returned as timingMilliseconds.
 /// </summary>
 internal async Task<object>Console(int id,CancellationToken ct,DateTime? at=null){var timer=System.Diagnostics.Stopwatch.StartNew();
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  // Row throws ErpAccessDeniedException for a missing or hidden project, so no aggregate query
  // runs for it.
  var project=await Row(c,null,id,ct,true);
  var now=at??DateTime.Now;
  // Groups lines by date, type and two flags that say whether the time of day falls at or before
  // each edge. Net and GenelTutar are already signed by GirisCikisKodu in SQL, and GirisCikisKodu
  // is then returned as constant 1 so later multiplication by it changes nothing. For example, a
  // line with Net 100 and code -1 arrives as Net -100, code 1.
  var movements=await Read(c,null,$@"SELECT CAST(d.Tarih AS date) Tarih,d.Turu,CASE WHEN CAST(d.Tarih AS time)<=@dailyEdge THEN 1 ELSE 0 END DailyEdge,CASE WHEN CAST(d.Tarih AS time)<=@monthEnd THEN 1 ELSE 0 END MonthlyEdge,SUM(COALESCE(d.Net,0)*COALESCE(d.GirisCikisKodu,0)) Net,CAST(1 AS int) GirisCikisKodu,SUM(COALESCE(d.GenelTutar,0)*COALESCE(d.GirisCikisKodu,0)) GenelTutar FROM dbo.BelgeDetaylari d WHERE d.ProjeId=@id AND d.SirketKodu=@company AND {Department("d")} GROUP BY CAST(d.Tarih AS date),d.Turu,CASE WHEN CAST(d.Tarih AS time)<=@dailyEdge THEN 1 ELSE 0 END,CASE WHEN CAST(d.Tarih AS time)<=@monthEnd THEN 1 ELSE 0 END",ct,[..Args(id),("@dailyEdge",Application.ProjectConsoleRules.DailyBucketEdge(now)),("@monthEnd",Application.ProjectConsoleRules.MonthEndTime)]);
  // Sums the chosen signed field over rows whose Turu is in types. A null amount or null Turu
  // counts as 0 through Amount and Kind.
  decimal Total(string field,int[]types)=>movements.Where(r=>types.Contains(Kind(r))).Sum(r=>Amount(r,field)*Amount(r,"GirisCikisKodu"));
  // The 1/0 edge flags become booleans, and the project's BaslamaTarihi is passed as the start of
  // the chart range.
  var charts=Application.ProjectConsoleRules.Calculate(movements.Select(r=>new Application.ProjectConsoleRules.Movement(r["Tarih"]as DateTime?,Kind(r),r["Net"]as decimal?,r["GirisCikisKodu"]==null?null:Convert.ToDecimal(r["GirisCikisKodu"]),Convert.ToInt32(r["DailyEdge"])==1,Convert.ToInt32(r["MonthlyEdge"])==1)),project["BaslamaTarihi"]as DateTime?,now);
  // Spending is types 1, 4 and 6: goods are 1 and 6, services are 4. Revenue is types 8, 7, 3 and
  // 9 with the signed sum negated. For example, a sales line of Net 250 with code -1 sums to -250
  // and is reported as 250.
  var financial=new Dictionary<string,object?>{["HarcamaButcesi"]=project["HarcamaButcesi"],["KazancButcesi"]=project["KazancButcesi"],["ToplamHarcama"]=Total("Net",[1,4,6]),["ToplamHarcamaKdvli"]=Total("GenelTutar",[1,4,6]),["MalAlim"]=Total("Net",[1,6]),["MalAlimKdvli"]=Total("GenelTutar",[1,6]),["HizmetHarcamasi"]=Total("Net",[4]),["HizmetHarcamasiKdvli"]=Total("GenelTutar",[4]),["ToplamCiro"]=-Total("Net",[8,7,3,9]),["ToplamCiroKdvli"]=-Total("GenelTutar",[8,7,3,9])};
  // Cash outflow is the Alacak of slips of type 5 or 80, or of type 2 with CariId 0. COALESCE
  // makes the query return one row even when nothing matches, so cash[0] exists.
  var cash=await Read(c,null,$@"SELECT COALESCE(SUM(k.Alacak),0) amount FROM dbo.KasaFisleri k WHERE k.ProjeId=@id AND k.SirketKodu=@company AND {Department("k")} AND (k.Turu IN(5,80) OR (k.Turu=2 AND k.CariId=0))",ct,Args(id));
  // A bank movement's Alacak counts when its type is 54 or its linked slip number starts with
  // "Gider". With the LEFT JOIN, a movement that has no slip counts only through type 54.
  financial["OdemeCikisKasa"]=cash[0]["amount"];var bank=await Read(c,null,$@"SELECT COALESCE(SUM(CASE WHEN h.Turu=54 OR b.BelgeNo LIKE N'Gider%' THEN h.Alacak ELSE 0 END),0) amount FROM dbo.BankaHareketleri h LEFT JOIN dbo.BankaFisleri b ON b.ID=h.BankaFisId WHERE h.ProjeId=@id AND h.SirketKodu=@company AND {Department("h")}",ct,Args(id));financial["OdemeCikisBanka"]=bank[0]["amount"];
  // Bakiye is Borc minus Alacak per row. DovizTutar falls back to Tutar for currency 1 or a null
  // currency, and the currency text defaults to TRY when no currency row matches. Rows are ordered
  // by date and then ID.
  var customer=await Read(c,null,$@"SELECT h.ID id,h.Aciklama,h.Alacak,h.BolumKodu,h.Borc,(h.Borc-h.Alacak) Bakiye,h.CariId,
h.DovizKuru,h.DovizTuru,CASE WHEN h.DovizTuru=1 OR h.DovizTuru IS NULL THEN h.Tutar ELSE h.DovizTutar END DovizTutar,
h.GirisCikisKodu,h.HareketBelgeId,h.HareketModul,h.KayitTarihi,h.No,h.PlasiyerId,h.SirketKodu,h.Tarih,h.Turu,h.Tutar,h.AcikTutar,
{CustomerMovementTypes.Sql}TuruSozel,{CustomerMovementSqlPresentation.Module}HareketModulSozel,
{CustomerMovementSqlPresentation.Foreign("Borc","DovizTuru","DovizTutar")} DovizBorc,{CustomerMovementSqlPresentation.Foreign("Alacak","DovizTuru","DovizTutar")} DovizAlacak,
h.OdemePlanlandi,h.OdemePlanlananTarih,c.Kodu CariKodu,c.Adi CariAdi,c.GrupKodu,
p.Kodu PKodu,p.Adi PAdi,COALESCE(d.[MerkezBankasıKodu],N'TRY') DovizTuruYazi
FROM dbo.CariHareketleri h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId
LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
WHERE h.ProjeId=@id AND h.SirketKodu=@company AND {Department("h")} ORDER BY h.Tarih,h.ID",ct,Args(id));
  // Nets Borc minus Alacak per CariId, then adds the positive balances as debts and the negative
  // balances, sign flipped, as receivables. Accounts A 300, B -120 and C 0 give 300 and 120. Wire
  // runs only after every financial value is set.
  var totals=customer.GroupBy(r=>r["CariId"]).Select(g=>g.Sum(r=>Amount(r,"Borc")-Amount(r,"Alacak"))).ToArray();financial["AcikHesapBorclar"]=totals.Where(v=>v>0).Sum();financial["AcikHesapAlacaklar"]=-totals.Where(v=>v<0).Sum();Wire(financial);foreach(var r in customer)Wire(r);
  // Chart amounts become invariant-culture strings. The month series reports PurchasesAndExpenses
  // under paymentMachines.
  return new{project=new{id,code=project["Kodu"],name=project["Adi"],note=project["DetayliTextNote"],image=project["MainImageId"]},financial,customer,charts=new{days=charts.Days.Select(d=>new{date=d.Date,sales=d.Sales.ToString(System.Globalization.CultureInfo.InvariantCulture),purchases=d.Purchases.ToString(System.Globalization.CultureInfo.InvariantCulture),expenses=d.Expenses.ToString(System.Globalization.CultureInfo.InvariantCulture)}),months=charts.Months.Select(m=>new{date=m.Date,sales=m.Sales.ToString(System.Globalization.CultureInfo.InvariantCulture),paymentMachines=m.PurchasesAndExpenses.ToString(System.Globalization.CultureInfo.InvariantCulture),purchases=m.Purchases.ToString(System.Globalization.CultureInfo.InvariantCulture),expenses=m.Expenses.ToString(System.Globalization.CultureInfo.InvariantCulture)})},timingMilliseconds=timer.ElapsedMilliseconds};}
 /// <summary>
 /// Every read uses the command timeout from settings.
 /// </summary>
 Task<List<Dictionary<string,object?>>>Read(SqlConnection c,SqlTransaction? t,string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(c,t,sql,settings.CommandTimeoutSeconds,ct,args);
 /// <summary>
 /// Hashes the JSON bytes of the value and returns them as uppercase hex. Two graphs give the same
 /// token only when their serialized JSON matches.
 /// </summary>
 internal static string Version(object value)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value)));
 /// <summary>
 /// Replaces each decimal with its invariant-culture string (1234.50m becomes "1234.50") and leaves
 /// other values as they are. The keys are copied to an array first, so the loop iterates the copy
 /// while writing into the dictionary.
 /// </summary>
 static void Wire(Dictionary<string,object?> row){foreach(var key in row.Keys.ToArray())if(row[key]is decimal d)row[key]=d.ToString(System.Globalization.CultureInfo.InvariantCulture);}
 string Department(string alias)=>menu.AktifKullanici.Admin?"1=1":$"EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@departments")} WHERE xmlValues.value={alias}.BolumKodu)";
 (string,object?)[]Args(int id=0)=>[("@company",menu.SirketNo),("@id",id),("@departments",SqlXmlList.Serialize(departments))];
 /// <summary>
 /// Returns every visible project with its spending and revenue totals, using the same type groups
 /// as the dashboard. The department rule is applied to both the document lines and the projects.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>>List(CancellationToken ct){
  // The LEFT JOIN keeps projects that have no lines, and COALESCE reports 0 for them. Decimals are
  // converted with Wire before returning.
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var rows=await Read(c,null,$@"SELECT p.Id id,p.Kodu,p.Adi,p.Ozelkod,p.BolumKodu,p.Durumu,p.DurumAciklamasi,
p.HarcamaButcesi,p.KazancButcesi,p.BaslamaTarihi,p.BitirmeTarihi,p.Turu,p.TurAdi,
p.InsaatAda,p.InsaatParsel,p.InsaatSehir,p.InsaatIlce,p.InsaatMahalle,p.InsaatSirket,p.InsaatUlke,
COALESCE(a.HarcamaTutar,0) HarcamaTutar,COALESCE(a.KazancTutari,0) KazancTutari
FROM dbo.ProjeKodlari p LEFT JOIN (
  SELECT d.ProjeId,SUM(CASE WHEN d.Turu IN(1,4,6) THEN d.Net*d.GirisCikisKodu ELSE 0 END) HarcamaTutar,
  SUM(CASE WHEN d.Turu IN(8,7,3,9) THEN -d.Net*d.GirisCikisKodu ELSE 0 END) KazancTutari
  FROM dbo.BelgeDetaylari d WHERE d.SirketKodu=@company AND {Department("d")} GROUP BY d.ProjeId
) a ON a.ProjeId=p.Id WHERE p.SirketKodu=@company AND {Department("p")} ORDER BY p.Id",ct,Args());foreach(var r in rows)Wire(r);return rows;}
 /// <summary>
 /// Reads from the system connection, not the company one, and applies the same department rule.
 /// Save uses the result to check the target department, and Details uses it for department names.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>>Departments(CancellationToken ct){using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);var rows=await Read(c,null,$@"SELECT b.ID id,b.BolumKodu code,b.Adi name FROM dbo.Bolumler b WHERE b.SirketKodu=@company AND {Department("b")} ORDER BY b.BolumKodu",ct,Args());return rows;}
 /// <summary>
 /// Single throws unless exactly one company row matches. A default range from today to three
 /// months later is added to the row.
 /// </summary>
 internal async Task<Dictionary<string,object?>>Company(CancellationToken ct){using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);var rows=await Read(c,null,"SELECT TicariUnvani title,SirketSektor sector FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company",ct,("@id",menu.AktifSirket.Id),("@company",menu.SirketNo));var row=rows.Single();row["start"]=DateTime.Today;row["end"]=DateTime.Today.AddMonths(3);return row;}
 /// <summary>
 /// With includeImage, reads a fixed column set plus the lowest-ID main image. Otherwise reads all
 /// columns, which is the shape every version token is built from. Inside a transaction, UPDLOCK
 /// and HOLDLOCK keep the row locked until commit, so the version check and the write see the same
 /// state. A missing project and a forbidden one both raise ErpAccessDeniedException.
 /// </summary>
 async Task<Dictionary<string,object?>>Row(SqlConnection c,SqlTransaction? t,int id,CancellationToken ct,bool includeImage=false){var rows=await Read(c,t,$"SELECT {(includeImage?"p.Id,p.Kodu,p.Adi,p.DetayliTextNote,p.HarcamaButcesi,p.KazancButcesi,p.BaslamaTarihi":"p.*")}{(includeImage?",(SELECT TOP(1) r.ID FROM dbo.ProjeResimleri r WHERE r.ProjeId=p.Id AND r.AnaResim=1 ORDER BY r.ID) MainImageId":"")} FROM dbo.ProjeKodlari p {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE p.Id=@id AND p.SirketKodu=@company AND {Department("p")}",ct,Args(id));return rows.SingleOrDefault()??throw new ErpAccessDeniedException();}
 /// <summary>
 /// Ordered by Id so the hash stays stable. There is no department filter here, and every caller
 /// runs Row for the project first.
 /// </summary>
 async Task<List<Dictionary<string,object?>>>Stages(SqlConnection c,SqlTransaction? t,int id,CancellationToken ct){var rows=await Read(c,t,$"SELECT * FROM dbo.ProjeAsamalari {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE ProjeId=@id ORDER BY Id",ct,("@id",id));return rows;}
 /// <summary>
 /// Reuses the stages passed in, or reads them, and hashes the row, stages, images and files
 /// together.
 /// </summary>
 async Task<string>GraphVersion(SqlConnection c,SqlTransaction? t,Dictionary<string,object?> row,int id,CancellationToken ct,List<Dictionary<string,object?>>? stages=null){stages??=await Stages(c,t,id,ct);var media=await FileMetadata(c,t,id,ct);return Version(new{row,stages,images=media.Item1,files=media.Item2});}
 /// <summary>
 /// RepeatableRead keeps the row, stages and attachment reads consistent. The version is computed
 /// before Wire and the RTF-to-HTML conversion change the row, which matches what Save recomputes
 /// from raw values.
 /// </summary>
 internal async Task<object>Card(int id,CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var t=await c.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct)as SqlTransaction;var row=await Row(c,t,id,ct);var stages=await Stages(c,t,id,ct);var version=await GraphVersion(c,t,row,id,ct,stages);await t!.CommitAsync(ct);Wire(row);if(row["DetayliHtmlNot"]is byte[] rtf)row["DetayliHtmlNot"]=Application.ProjectCards.Html(rtf);return new{row,stages,version};}
 /// <summary>
 /// Id 0 or below inserts a new project. Otherwise the stored row is updated after an optimistic
 /// version check.
 /// </summary>
 internal async Task<int>Save(Application.ProjectWrite input,CancellationToken ct){
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var t=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct)as SqlTransaction;
  Dictionary<string,object?>? old=input.Id>0?await Row(c,t,input.Id,ct):null;
  // A stale token means the project, its stages or its attachments changed since the card was
  // read.
  if(old!=null&&await GraphVersion(c,t,old,input.Id,ct)!=input.Version)throw new Application.CardRuleException("Proje veya aşamaları başka bir işlemde değişti. Yeniden açın.",409);
  // Validation runs on the stored row overlaid with the input, while only the input values are
  // written.
  var values=Application.ProjectCards.Values(input.Values,false);var merged=old==null?new():new Dictionary<string,object?>(old!);foreach(var pair in values)merged[pair.Key]=pair.Value;Application.ProjectCards.Validate(merged);
  // Departments opens its own connection outside this transaction. The merged department must be
  // one the user may see.
  var allowed=await Departments(ct);if(!allowed.Any(d=>Equals(d["code"],merged["BolumKodu"])))throw new ErpAccessDeniedException();
  // DurumAciklamasi is set from the state only on insert or when an integer state actually
  // changes.
  if(values.TryGetValue("Durumu",out var state)&&state is int i&&(old==null||!Equals(old!["Durumu"],state)))values["DurumAciklamasi"]=Application.ProjectCards.StateText(i);
  // The code is checked only on insert or when it changes. The range lock blocks a concurrent
  // insert of the same code until commit, and Id<>@id excludes the card itself (0 on insert).
  if(old==null||!Equals(old!["Kodu"],merged["Kodu"])){var same=await Read(c,t,"SELECT TOP(1) Id FROM dbo.ProjeKodlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id",ct,("@company",menu.SirketNo),("@code",merged["Kodu"]),("@id",input.Id));if(same.Count>0)throw new Application.CardRuleException("Proje kodu başka bir kartta kullanılmış. Kodunu değiştirin.",409);}
  if(old==null){values["Turu"]=1;values["TurAdi"]="Standart Proje";values["SirketKodu"]=menu.SirketNo;}
  // Ekleyen columns and EklemeZamani are set on insert, Duzelten columns and DuzeltmeZamani on
  // update. They are added after ProjectCards.Validate, so only the schema check sees them.
  var prefix=old==null?"Ekleyen":"Duzelten";values[prefix+"KullaniciId"]=menu.AktifKullanici.Id;values[prefix+"KullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App";values[old==null?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,t,"ProjeKodlari",settings.CommandTimeoutSeconds,ct),values,old==null);
  // Write returns the row id, which on insert is the new id that the stages and the log use.
  var id=await SqlRecordWriter.Write(c,t,"ProjeKodlari","Id",input.Id,values,settings.CommandTimeoutSeconds,ct);
  // A null Stages leaves stages untouched. Stages missing from the array are not deleted here;
  // DeleteStage removes them.
  if(input.Stages is not null)
  {
   // Rejects with 400 more than 10000 stages or the same positive id listed twice.
   var existing=await Stages(c,t,id,ct);var stageSchema=await SqlRecordSchema.Read(c,t,"ProjeAsamalari",settings.CommandTimeoutSeconds,ct);if(input.Stages.Length>10000||input.Stages.Where(s=>s.Id>0).GroupBy(s=>s.Id).Any(g=>g.Count()>1))throw new Application.CardRuleException("Proje aşamaları geçersiz.",400);
   // A negative id, or a positive id not belonging to this project, is denied. A new stage (id 0)
   // with empty Aciklama is skipped without error.
   foreach(var stage in input.Stages){if(stage.Id<0||(stage.Id>0&&!existing.Any(s=>Convert.ToInt32(s["Id"])==stage.Id)))throw new ErpAccessDeniedException();var stageValues=Application.ProjectCards.Values(stage.Values,true);if(stage.Id!=0||!string.IsNullOrEmpty(Application.ProjectCards.Text(stageValues,"Aciklama"))){
    if(stage.Id==0){stageValues["ProjeId"]=id;stageValues["EkleyenKullaniciId"]=menu.AktifKullanici.Id;stageValues["EklemeZamani"]=DateTime.Now;}
    // Missing dates on a new stage default to now for the start, and for the end to the project's
    // BitirmeTarihi or else 30 days ahead. Missing flags default to false.
    if(stage.Id==0){if(!stageValues.TryGetValue("PlanlananBaslangic",out var start)||start==null)stageValues["PlanlananBaslangic"]=DateTime.Now;if(!stageValues.TryGetValue("PlanlananBitis",out var end)||end==null)stageValues["PlanlananBitis"]=merged.GetValueOrDefault("BitirmeTarihi")??DateTime.Now.AddDays(30);if(!stageValues.ContainsKey("Tamamlandi"))stageValues["Tamamlandi"]=false;if(!stageValues.ContainsKey("Kapandi"))stageValues["Kapandi"]=false;}
    SqlRecordSchema.Validate(stageSchema,stageValues,stage.Id==0);
    await SqlRecordWriter.Write(c,t,"ProjeAsamalari","Id",stage.Id,stageValues,settings.CommandTimeoutSeconds,ct);
   }}
  }
  // The log row is written inside the transaction, so it commits or rolls back together with the
  // data.
  await Log(c,t,id,old==null,false,"Proje kaydı",ct);await t!.CommitAsync(ct);return id;}
 /// <summary>
 /// Ekleme marks an insert and Silme a delete. Degistirme is set only when neither is.
 /// </summary>
 Task<int>Log(SqlConnection c,SqlTransaction? t,int id,bool add,bool delete,string detail,CancellationToken ct)=>SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · Projeler",["Details"]="Web App · "+detail+" · ID: "+id,["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["SirketKodu"]=menu.SirketNo,["ModuleNo"]=21,["ProgramNo"]=1,["KayitId"]=id,["Ekleme"]=add,["Degistirme"]=!add&&!delete,["Silme"]=delete},settings.CommandTimeoutSeconds,ct);
 /// <summary>
 /// Reads the row under lock and rejects a stale token before any usage check.
 /// </summary>
 internal async Task<object>Delete(Application.ProjectCommand input,CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var t=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct)as SqlTransaction;var row=await Row(c,t,input.Id,ct);var version=await GraphVersion(c,t,row,input.Id,ct);if(version!=input.Version)throw new Application.CardRuleException("Proje değişti. Yeniden açın.",409);
  // The table name comes only from the fixed two-name array. Any line or account movement pointing
  // at the project blocks the delete with 409, and the lock holds that range until commit.
  foreach(var table in new[]{"BelgeDetaylari","CariHareketleri"})if((await Read(c,t,$"SELECT TOP(1) ID FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE ProjeId=@id",ct,("@id",input.Id))).Count>0)throw new Application.CardRuleException($"Proje {table} tablosunda hareket görmüş. Silinemez.",409);
  await SqlRecordReferenceGuard.DemandNone(c,t,settings.CommandTimeoutSeconds,"ProjeKodlari","Id",input.Id,[],(_,_,_)=>false,ct);
  // The delete is scoped to the company, and it is logged before commit.
  using var command=new SqlCommand("DELETE dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company",c,t){CommandTimeout=settings.CommandTimeoutSeconds};command.Parameters.AddWithValue("@id",input.Id);command.Parameters.AddWithValue("@company",menu.SirketNo);await command.ExecuteNonQueryAsync(ct);await Log(c,t,input.Id,false,true,"Proje silme",ct);await t!.CommitAsync(ct);return new{id=input.Id};}
 /// <summary>
 /// Row runs first as the access check, and its code and name are copied onto every line.
 /// </summary>
 internal async Task<object>Details(int id,CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var project=await Row(c,null,id,ct);var rows=await Read(c,null,$@"SELECT d.ID id,d.Aciklama,d.BolumKodu,d.Tarih,MONTH(d.Tarih) Ay,YEAR(d.Tarih) Yil,d.KayitTarihi,
d.MalzemeId,d.BelgeId,d.GirisCikisKodu,d.No,d.PlasiyerId,d.SirketKodu,d.Turu,d.Brut,d.Net NetTutar,
d.EkKdv,d.GenelTutar,d.BrmFiyati,d.Brm,d.AnaMiktari,d.Miktar,d.Isk1,d.Isk2,d.Isk3,d.Isk4,d.Isk5,d.Isk6,d.Isk7,d.AmbarKodu,
CASE WHEN d.GirisCikisKodu=1 THEN d.Miktar ELSE 0 END Giren,
CASE WHEN d.GirisCikisKodu=-1 THEN d.Miktar ELSE 0 END Cikan,
d.GirisCikisKodu*d.AnaMiktari AnaMiktariGC,
d.Net/CASE WHEN d.AnaMiktari=0 THEN 1 ELSE d.AnaMiktari END Fiyat,
d.Net/CASE WHEN d.Miktar=0 THEN 1 ELSE d.Miktar END NetBrmFiyat,
d.YansiyanDisTicaretMasraflari,d.YansiyanDisTicaretMasraflariFiyat,
d.YansiyanFiyatFarkiHizmetBedeliGelirleri,d.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,
b.GizliBelge,b.Ozelkod BelgeOzelKodu,f.Ozelkod IrsaliyeOzelKodu,
CASE WHEN d.Turu>10 THEN f.Aciklama ELSE b.Aciklama END FisGenelAciklama,
m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.Kategorikodu KategoriKodu,m.AltKategorikodu,m.GrupKodu Grubu,
p.Kodu PKodu,p.Adi PlasiyerAdi,a.Kodu CariKodu,a.Adi CariAdi,w.Adi AmbarAdi,
mm.Kodu MasmerKodu,mm.Adi MasmerAdi,mk.Kodu KarsiMasmerKodu,mk.Adi KarsiMasmerAdi,
l.LOTNO LotNo,l.URETIMPARTINO LotPartiNo
FROM dbo.BelgeDetaylari d
LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=d.PlasiyerId
LEFT JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId
LEFT JOIN dbo.MalzemeFisleri f ON f.Id=d.IrsaliyeId
LEFT JOIN dbo.Cariler a ON a.CariId=d.CariHesapId
LEFT JOIN dbo.MalzemeAmbarlari w ON w.AmbarKodu=d.AmbarKodu AND w.SirketKodu=@company
LEFT JOIN dbo.MasrafMerkezleri mm ON mm.Id=d.MasrafMerkeziId
LEFT JOIN dbo.MasrafMerkezleri mk ON mk.Id=d.MasrafMerkeziIdKarsi
LEFT JOIN dbo.TBL_DEPO_LOTURUNYERI l ON l.ID=d.LotId
WHERE d.ProjeId=@id AND d.SirketKodu=@company AND {Department("d")}
AND d.GirisCikisKodu<>0 AND ISNULL(d.AmbarFisAltSatiri,0)=0
ORDER BY d.Tarih,d.ID",ct,Args(id));
  // ToDictionary throws if two departments share a code.
  var sections=await Departments(ct);var names=sections.ToDictionary(d=>Convert.ToString(d["code"])!,d=>d["name"]);
  // A line whose department is not visible to the user gets a null Bolum.
  foreach(var r in rows){r["BelgeTuru"]=Application.ProjectConsoleRules.DocumentType(Convert.ToInt32(r["Turu"]));r["Bolum"]=names.GetValueOrDefault(Convert.ToString(r["BolumKodu"])??"");r["ProjeAdi"]=project["Adi"];r["ProjeKodu"]=project["Kodu"];Wire(r);}
  return new{rows};}
 Task<(List<Dictionary<string,object?>> Images,List<Dictionary<string,object?>> Files)>FileMetadata(SqlConnection c,SqlTransaction? t,int id,CancellationToken ct)=>new ErpCardAttachments(c,t,settings.CommandTimeoutSeconds,ErpCardAttachmentSchema.Project).Metadata(id,ct);
 /// <summary>
 /// Row is called only for its access check before the metadata is read.
 /// </summary>
 internal async Task<object>Files(int id,CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Row(c,null,id,ct);var(images,files)=await FileMetadata(c,null,id,ct);return new{images,files};}
 /// <summary>
 /// The same access check guards the download of the stored bytes.
 /// </summary>
 internal async Task<(byte[],string)>File(int id,int fileId,bool image,CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Row(c,null,id,ct);return await new ErpCardAttachments(c,null,settings.CommandTimeoutSeconds,ErpCardAttachmentSchema.Project).Read(id,fileId,image,ct);}
 /// <summary>
 /// An action ending in "-delete" is logged as a deletion, and an "image-" prefix selects images.
 /// The deleted file's description is read before the change so the log can still name it. Returns
 /// the file id reported by Change.
 /// </summary>
 internal async Task<object>FileChange(int id,int fileId,string action,string description,string group,string name,string mime,byte[] bytes,string version,CancellationToken ct){using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var t=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct)as SqlTransaction;var row=await Row(c,t,id,ct);if(await GraphVersion(c,t,row,id,ct)!=version)throw new Application.CardRuleException("Proje değişti. Yeniden açın.",409);var deleted=action.EndsWith("-delete",StringComparison.Ordinal);var details=deleted?await new ErpCardAttachments(c,t,settings.CommandTimeoutSeconds,ErpCardAttachmentSchema.Project).Describe(id,fileId,action.StartsWith("image-",StringComparison.Ordinal),ct):null;fileId=await new ErpCardAttachments(c,t,settings.CommandTimeoutSeconds,ErpCardAttachmentSchema.Project).Change(id,fileId,action,description,group,name,mime,bytes,menu.SirketNo,menu.AktifKullanici.Id,ct);await Log(c,t,id,false,deleted,action+" · "+ErpBusinessLog.Card(row.GetValueOrDefault("Kodu"),row.GetValueOrDefault("Adi"),row.GetValueOrDefault("DetayliTextNote"))+(details==null?"":" · "+details),ct);await t!.CommitAsync(ct);return new{id=fileId};}
 /// <summary>
 /// The delete matches both the stage and the project, so a stage of another project affects no row
 /// and raises access denied, as does a missing one.
 /// </summary>
 internal async Task<object>DeleteStage(int project,int stage,string version,CancellationToken ct)
 {using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var t=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct)as SqlTransaction;var row=await Row(c,t,project,ct);if(await GraphVersion(c,t,row,project,ct)!=version)throw new Application.CardRuleException("Proje veya aşamaları değişti. Yeniden açın.",409);using var command=new SqlCommand("DELETE dbo.ProjeAsamalari WHERE Id=@stage AND ProjeId=@project",c,t){CommandTimeout=settings.CommandTimeoutSeconds};command.Parameters.AddWithValue("@stage",stage);command.Parameters.AddWithValue("@project",project);var changed=await command.ExecuteNonQueryAsync(ct);if(changed!=1)throw new ErpAccessDeniedException();await Log(c,t,project,false,true,"Proje aşaması silme · "+stage,ct);await t!.CommitAsync(ct);return new{id=stage};}
 /// <summary>
 /// A null field counts as 0.
 /// </summary>
 internal static decimal Amount(Dictionary<string,object?>r,string field)=>r[field]==null?0m:Convert.ToDecimal(r[field]);
 /// <summary>
 /// A null Turu becomes 0, which matches none of the dashboard type groups.
 /// </summary>
 internal static int Kind(Dictionary<string,object?>r)=>r["Turu"]==null?0:Convert.ToInt32(r["Turu"]);
}
