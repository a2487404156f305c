/*
 * Reads and writes the mobile field-sales records of one company over a single SQL Server
 * connection: order approvals, collection receipts, customer-product bans, report queries, reports
 * and salesperson routes. Each row comes back as a column-to-value dictionary from Rows, and read
 * scopes are built from the CustomerAccess passed in. Every save runs in its own serializable
 * transaction and first re-reads the target with UPDLOCK/HOLDLOCK. It then compares a version
 * token from CardRecordValues.Version with the one the client received, writes, logs through
 * ErpBusinessLog and commits. A changed token raises CardRuleException with 409; a row that is
 * missing or outside scope raises ErpAccessDeniedException.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Each instance wraps one connection. A SqlConnection allows only one transaction at a time, so
/// calls that begin one must not overlap on the same instance.
/// </summary>
internal sealed class MobileFieldStore
{
 readonly SqlConnection cn; readonly string firm, donem; readonly int timeout; readonly CustomerAccess access;
 /// <summary>
 /// The connection must already be open, because the write methods call BeginTransactionAsync on it
 /// directly.
 /// </summary>
 public MobileFieldStore(SqlConnection connection,string company,string department,int timeout,CustomerAccess access){cn=connection;firm=company;donem=department;this.timeout=timeout;this.access=access;}
 /// <summary>
 /// Only Approvals and ApprovalRow read this Turu filter. ControlCandidates and ControlOrder always
 /// use Turu=2, whatever value is set here.
 /// </summary>
 internal int ApprovalType{get;set;}=2;
 internal static string WarningSummary(IEnumerable<string> details)=>OrderControlStore.WarningSummary(details);
 /// <summary>
 /// Adds an order-department filter to the customer scope for restricted callers. With no
 /// departments it emits IN(NULL), which matches no row, so such a caller sees no orders at all.
 /// Quotes are doubled inside each literal, so department O'K becomes N'O''K'.
 /// </summary>
 internal string OrderScope()=>CustomerScope("c")+(access.Unrestricted?"":" AND b.BolumKodu IN("+(access.Departments.Count==0?"NULL":string.Join(',',access.Departments.Select(s=>"N'"+s.Replace("'","''")+"'")))+")");
 /// <summary>
 /// Lists open orders (Durumu=0) of the configured Turu, ordered by SiparisId, optionally
 /// recomputing volume and weight and blanking money columns.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Approvals(bool pending,bool allRequired,bool hidePrices,CancellationToken ct,bool recalculate=false)
 {
  // With @pending=0 every scoped open order is returned. Otherwise an order must have Onaylandi
  // null or 0, and also meet one of these: allRequired is set, OnayGerekli=1, or it is a Turu 2
  // order with MobilSiparis=1. The EXISTS clause drops orders whose BolumKodu has no Bolumler row.
  var rows=await Rows("SELECT b.SiparisId,b.Tarih,b.No,b.CariId,b.BelgeNo,b.Brut,b.Durumu,b.Durumu DurumKodu,b.EkKdv,b.GenelToplam,b.Isk,b.Kdv,b.Masraf,b.Net,b.Ozelkod,b.Turu,b.SirketKodu,b.BolumKodu,b.DovizKuru,b.DovizTuru,b.DovizGenelToplam,b.IstenilenTeslimTarihi,b.GerceklesmeDurumu,b.YazdirlimaSayisi,b.MobilSistemeGelisTarihi,b.OnayGerekli,b.Onaylandi,b.MobilSiparis,b.Onaylayan,b.YazdirmaZamani,b.MiktarHacimDs,b.MiktarBrutKg,c.Kodu CariKodu,c.Adi CariAdi,c.Il,c.Ilce,p.Adi PlasiyerAdi,(SELECT TOP(1) Adi FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu) Bolum,(SELECT TOP(1) Adi FROM dbo.CariSube sb WHERE sb.SirketKodu=b.SirketKodu AND sb.CariSubeId=b.CariSubeId) Sube,(SELECT TOP(1) MerkezBankasıKodu FROM dbo.Dovizturleri dv WHERE dv.DovizTuru=b.DovizTuru) DovizTuruYazi FROM dbo.Siparisler b JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=b.PlasiyerId AND p.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.Turu=@approvalType AND b.Durumu=0 AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu) AND "+OrderScope()+" AND (@pending=0 OR (ISNULL(b.Onaylandi,0)=0 AND (@all=1 OR b.OnayGerekli=1 OR (b.Turu=2 AND b.MobilSiparis=1)))) ORDER BY b.SiparisId",null,ct,("@company",firm),("@approvalType",ApprovalType),("@pending",pending),("@all",allRequired));
  // Runs one detail query per order and sums the tuple from MobileFieldSales.Measure (Item1 into
  // MiktarHacimDs, Item2 into MiktarBrutKg), replacing the stored values. The local D turns a DB
  // null into a null decimal instead of letting Convert throw.
  if(recalculate)foreach(var row in rows){var details=await Rows("SELECT d.AnaMiktari,m.OlcuBrm,m.Brm1Hacim,m.Yukseklik,m.En,m.Boy,m.Brm2Carpan,m.Brm1BrutKg,m.Brm2BrutKg FROM dbo.SiparisDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.SiparisId=@id",null,ct,("@id",row["SiparisId"]),("@company",firm));decimal hacim=0,kg=0;foreach(var detail in details){decimal? D(string field)=>detail[field]==null?null:Convert.ToDecimal(detail[field]);var measure=MobileFieldSales.Measure(new(D("AnaMiktari"),Convert.ToString(detail["OlcuBrm"]),D("Brm1Hacim"),D("Yukseklik"),D("En"),D("Boy"),D("Brm2Carpan"),D("Brm1BrutKg"),D("Brm2BrutKg")));hacim+=measure.Item1;kg+=measure.Item2;}row["MiktarHacimDs"]=hacim;row["MiktarBrutKg"]=kg;}
  // Masking happens after recalculation, and it sets keys to null without removing them, so the
  // client still receives the same set of columns.
  if(hidePrices)foreach(var row in rows)foreach(var k in new[]{"GenelToplam","Brut","Net","Isk","Kdv","EkKdv","Masraf","DovizKuru","DovizGenelToplam"})row[k]=null;
  return rows;
 }
 /// <summary>
 /// Loads one approvable order header. Inside a transaction it takes UPDLOCK,HOLDLOCK, so the row
 /// stays locked until commit. A row that does not exist, is out of scope, is no longer open or has
 /// another Turu all fail the same way, with ErpAccessDeniedException.
 /// </summary>
 internal async Task<Dictionary<string,object?>> ApprovalRow(int id,SqlTransaction? t,CancellationToken ct)=>(await Rows("SELECT b.* FROM dbo.Siparisler b "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.SiparisId=@id AND b.Turu=@approvalType AND b.Durumu=0 AND "+OrderScope(),t,ct,("@company",firm),("@approvalType",ApprovalType),("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
 internal Task<List<Dictionary<string,object?>>> Warnings(int id,SqlTransaction? t,CancellationToken ct)=>Rows("SELECT * FROM dbo.SiparisUyarilari WHERE SiparisId=@id ORDER BY Id",t,ct,("@id",id));
 /// <summary>
 /// Builds one token over the whole order: the header columns, plus a "warning:Id" and a "line:ID"
 /// entry holding each child's own version. A client token therefore goes stale when the header,
 /// any warning or any line is compared differently.
 /// </summary>
 internal async Task<string> ApprovalVersion(int id,SqlTransaction? t,CancellationToken ct){var row=await ApprovalRow(id,t,ct);var graph=new Dictionary<string,object?>(row);foreach(var warning in await Warnings(id,t,ct))graph["warning:"+warning["Id"]]=CardRecordValues.Version(warning);foreach(var detail in await Rows("SELECT * FROM dbo.SiparisDetaylari WHERE SiparisId=@id ORDER BY ID",t,ct,("@id",id)))graph["line:"+detail["ID"]]=CardRecordValues.Version(detail);return CardRecordValues.Version(graph);}
 /// <summary>
 /// Header, details and version are read in one serializable transaction, so they describe the same
 /// state. The version comes from ApprovalVersion re-reading the database, so masking prices never
 /// affects the token. The total object holds every header column whose name contains "Onay" in any
 /// case. With hidePrices set, warnings come back as an empty list.
 /// </summary>
 internal async Task<object> Approval(int id,bool hidePrices,CancellationToken ct){var t=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var h=await ApprovalRow(id,t,ct);if(hidePrices)foreach(var k in new[]{"GenelToplam","Brut","Net","Isk","Kdv","EkKdv","Masraf","DovizKuru","DovizGenelToplam"})h[k]=null;var details=await Rows(
@"SELECT d.ID,d.MalzemeId,d.SiparisId,d.Aciklama,d.Miktar,d.AnaMiktari,d.Brm,d.Isk1,d.Isk2,d.Isk3,d.Isk4,d.Isk5,d.Isk6,d.Isk7,d.KdvOran,d.Kdv,d.Masraf,d.BrmFiyati,d.Brut,d.Net,d.No,d.IskTutari,d.Tarih,d.Turu,d.SirketKodu,d.BolumKodu,d.DovizKuru,d.DovizTuru,d.GenelTutar,m.Kodu,m.Adi,d.BrmFiyati*(1+d.KdvOran/100) BrmFiyatiKdvli,d.Net/CASE WHEN d.AnaMiktari>0 THEN d.AnaMiktari ELSE 1 END NetAnaBrmFiyat,d.GenelTutar/CASE WHEN d.AnaMiktari>0 THEN d.AnaMiktari ELSE 1 END NetAnaBrmFiyatKdvli,(SELECT TOP(1) OdemeKodu FROM dbo.OdemeTipleri o WHERE o.ID=d.OdemeId) Vade FROM dbo.SiparisDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.SiparisId=@id ORDER BY d.ID",t,ct,("@company",firm),("@id",id));if(hidePrices)foreach(var d in details)foreach(var k in new[]{"BrmFiyati","BrmFiyatiKdvli","NetAnaBrmFiyat","NetAnaBrmFiyatKdvli","Isk1","Isk2","Isk3","Isk4","Isk5","Isk6","Isk7","IskTutari","KdvOran","Masraf","Brut","EkKdv","DovizKuru","DovizBirimFiyat","Net","Kdv","GenelTutar"})d[k]=null;var version=await ApprovalVersion(id,t,ct);var r=new{id,version,header=h,details,warnings=hidePrices?new List<Dictionary<string,object?>>():await Warnings(id,t,ct),total=h.Where(p=>p.Key.Contains("Onay",StringComparison.OrdinalIgnoreCase)).ToDictionary(p=>p.Key,p=>p.Value)};
// Disposing an uncommitted SqlTransaction rolls it back, so any exception before this commit
// leaves nothing written.
await t.CommitAsync(ct);return r;}finally{t.Dispose();}}
 /// <summary>
 /// Approves either one warning (WarningId&gt;0) or the whole order. The optional authorize
 /// callback runs at the start and again after all writes and the log, right before commit, so a
 /// failed second check still rolls everything back. A stale Version gives 409. On the warning path
 /// the open warnings are re-read after the update, and their UyariDetay texts are summarised into
 /// SonSiparisSevkEngeli, or null when none remain. The order path also stamps every open warning,
 /// and with UpdateDate it moves Tarih on the header and all lines to the same now.
 /// </summary>
 internal async Task Approve(MobileApprovalInput input,int user,string name,CancellationToken ct,Func<SqlTransaction,Task>? authorize=null)
 {var t=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{if(authorize!=null)await authorize(t);var current=await ApprovalVersion(input.Id,t,ct);if(current!=input.Version)throw new CardRuleException("Sipariş veya uyarıları değişti. Yeniden açın.",409);var now=DateTime.Now;var stamp=name+" · Web App";if(input.WarningId>0){var warning=(await Warnings(input.Id,t,ct)).SingleOrDefault(w=>Convert.ToInt32(w["Id"])==input.WarningId)??throw new ErpAccessDeniedException();if(warning.GetValueOrDefault("UyariOnaylandi") is true)throw new CardRuleException("Bu uyarı zaten onaylı.",409);await Rows("UPDATE dbo.SiparisUyarilari SET UyariOnaylandi=1,UyariOnaylayan=@name,UyariOnayZamani=@now WHERE Id=@warning AND SiparisId=@id",t,ct,("@name",stamp),("@now",now),("@warning",input.WarningId),("@id",input.Id));var active=(await Warnings(input.Id,t,ct)).Where(w=>w.GetValueOrDefault("UyariOnaylandi") is not true).Select(w=>Convert.ToString(w.GetValueOrDefault("UyariDetay"))).ToArray();await Rows("UPDATE dbo.Siparisler SET SonSiparisSevkEngeli=@message WHERE SiparisId=@id",t,ct,("@id",input.Id),("@message",active.Length==0?null:WarningSummary(active)));}else{await Rows("UPDATE dbo.Siparisler SET Onaylandi=1,Onaylayan=@name,OnayTarihi=@now,SonSiparisSevkEngeli=NULL WHERE SiparisId=@id; UPDATE dbo.SiparisUyarilari SET UyariOnaylandi=1,UyariOnaylayan=@name,UyariOnayZamani=@now WHERE SiparisId=@id AND ISNULL(UyariOnaylandi,0)=0",t,ct,("@id",input.Id),("@name",stamp),("@now",now));if(input.UpdateDate)await Rows("UPDATE dbo.Siparisler SET Tarih=@now WHERE SiparisId=@id; UPDATE dbo.SiparisDetaylari SET Tarih=@now WHERE SiparisId=@id",t,ct,("@id",input.Id),("@now",now));}await Log(t,user,name,input.Id,input.WarningId>0?"Mobil sipariş uyarısı onaylandı":"Mobil sipariş onaylandı",false,ct);if(authorize!=null)await authorize(t);await t.CommitAsync(ct);}finally{t.Dispose();}}
 /// <summary>
 /// Rejects From before year 1900, To in year 9999, From after To, both transfer flags off, or a
 /// Salesperson longer than 100 characters. Date bounds compare against the Date parts and include
 /// both ends. An empty salesperson matches all; otherwise it goes through LIKE, so wildcards in it
 /// apply. Cancelled=1 includes every DURUMU, and setting both transfer flags returns transferred
 /// and untransferred rows together. The totals query sums TUTAR per TURKOD for DURUMU=1 in the
 /// date range and scope only, without the salesperson and transfer filters.
 /// </summary>
 internal async Task<object> Collections(MobileCollectionFilter filter,CancellationToken ct)
 {if(filter.From.Year<1900||filter.To.Year>=9999||filter.From>filter.To||(!filter.Untransferred&&!filter.Transferred)||filter.Salesperson?.Length>100)throw new ArgumentException("Tarih aralığını ve aktarım durumu seçimini kontrol edin.");var rows=await Rows($"SELECT f.ID,f.TARIH,f.FISNO,f.STKOD,c.CariId,c.Adi CariAdi,f.CARIKOD,f.TOPLAM,f.ACIKLAMA,f.MOBILKAYITZAMAN,f.AKTARIMZAMAN,f.DURUMU,f.NETSISFISNO,f.SUBEKODU,f.MAKBUZNO,f.GIZLIBELGE,f.PROJEKODU,f.NETSISAKTARIM FROM dbo.ST_TABLO_TAHSILATFIS f JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE {MobileCollectionCompany.Predicate("f","@company","dbo.")} AND {CustomerScope("c")} AND f.TARIH>=@from AND f.TARIH<=@to AND (@salesperson=N'' OR f.STKOD LIKE @salesperson) AND (@cancelled=1 OR f.DURUMU=1) AND ((@untransferred=1 AND f.NETSISAKTARIM IS NULL) OR (@transferred=1 AND f.NETSISAKTARIM IS NOT NULL)) ORDER BY f.TARIH,f.ID",null,ct,("@company",firm),("@from",filter.From.Date),("@to",filter.To.Date),("@salesperson",filter.Salesperson??""),("@cancelled",filter.Cancelled),("@untransferred",filter.Untransferred),("@transferred",filter.Transferred));var totals=await Rows($"SELECT d.TURKOD,SUM(d.TUTAR) Total FROM dbo.ST_TABLO_TAHSILATDETAY d JOIN dbo.ST_TABLO_TAHSILATFIS f ON f.ID=d.FISID JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE {MobileCollectionCompany.Predicate("f","@company","dbo.")} AND f.DURUMU=1 AND f.TARIH>=@from AND f.TARIH<=@to AND {CustomerScope("c")} GROUP BY d.TURKOD",null,ct,("@company",firm),("@from",filter.From.Date),("@to",filter.To.Date));return new{rows,totals};}
 /// <summary>
 /// Resolves a receipt only if its CARIKOD matches a customer of this company inside the customer
 /// scope, so out-of-scope receipts fail as access denied.
 /// </summary>
 internal async Task<Dictionary<string,object?>> CollectionRow(int id,SqlTransaction? t,CancellationToken ct)=>(await Rows($"SELECT f.* FROM dbo.ST_TABLO_TAHSILATFIS f {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE f.ID=@id AND {MobileCollectionCompany.Predicate("f","@company","dbo.")} AND {CustomerScope("c")}",t,ct,("@id",id),("@company",firm))).SingleOrDefault()??throw new ErpAccessDeniedException();
 /// <summary>
 /// The version here covers only the header columns, which is what CollectionStatus later checks.
 /// </summary>
 internal async Task<object> Collection(int id,CancellationToken ct){var header=await CollectionRow(id,null,ct);var version=CardRecordValues.Version(header);var lines=await Rows("SELECT ID,TUR,TURKOD,VADE,TUTAR,ODEMEYER,BANKA,BANKAKOD,HESAPNO,SERINO,NETSISFISNO,NETSISAKTARIMZAMAN,SENEDEIST,SENETNO,VISAONAYKODU FROM dbo.ST_TABLO_TAHSILATDETAY WHERE FISID=@id ORDER BY ID",null,ct,("@id",id));return new{id,version,header,lines};}
 /// <summary>
 /// restore sets DURUMU to 1, otherwise to 0. Asking for the state it already has gives 409. A null
 /// DURUMU counts as -1, so both directions go through for it.
 /// </summary>
 internal async Task CollectionStatus(MobileSave input,bool restore,int user,string name,CancellationToken ct)
 {var t=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var header=await CollectionRow(input.Id,t,ct);CheckVersion(header,input.Version);var current=Convert.ToInt32(header.GetValueOrDefault("DURUMU")??-1);if(restore&&current==1||!restore&&current==0)throw new CardRuleException("Tahsilat zaten bu durumda. Yeniden listeleyin.",409);await Rows("UPDATE dbo.ST_TABLO_TAHSILATFIS SET DURUMU=@status WHERE ID=@id",t,ct,("@id",input.Id),("@status",restore?1:0));await Log(t,user,name,input.Id,restore?"Mobil tahsilat iptalden geri alındı":"Mobil tahsilat iptal edildi",false,ct);await t.CommitAsync(ct);}finally{t.Dispose();}}
 /// <summary>
 /// Every query in this class passes through here, with the instance timeout, the optional
 /// transaction and the named (name, value) parameters.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> Rows(string sql,SqlTransaction? t,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(cn,t,sql,timeout,ct,args);
 internal Task<List<Dictionary<string,object?>>> Bans(CancellationToken ct)=>Rows("SELECT * FROM dbo.ST_TABLO_CARIURUNYASAK WHERE FIRMANR=@company ORDER BY ID",null,ct,("@company",firm));
 /// <summary>
 /// Looked up by ID and FIRMANR together. That is why the delete in SaveBan can filter on ID alone.
 /// </summary>
 internal async Task<Dictionary<string,object?>> Ban(int id,SqlTransaction? t,CancellationToken ct)=>(await Rows("SELECT * FROM dbo.ST_TABLO_CARIURUNYASAK "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE ID=@id AND FIRMANR=@company",t,ct,("@id",id),("@company",firm))).SingleOrDefault()??throw new ErpAccessDeniedException();
 /// <summary>
 /// Id 0 inserts, and Id&gt;0 updates or deletes after a version check on the locked row. Deleting
 /// with Id 0 is rejected. MobileFieldSales.BanValues builds the columns from the input and the
 /// previous row, then firm, period and editor stamps overwrite whatever it put there. The values
 /// are checked against the table schema read inside the transaction, with insert rules when Id is
 /// 0. The log entry records insert/delete flags and the ID that was written or removed.
 /// </summary>
 internal async Task<int> SaveBan(MobileSave input,int user,string name,CancellationToken ct,bool delete=false)
 {var t=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{Dictionary<string,object?>? before=null;if(input.Id>0){before=await Ban(input.Id,t,ct);CheckVersion(before,input.Version);}else if(delete)throw new ArgumentException("Silinecek yasak seçin.");var id=input.Id;if(delete)await Rows("DELETE dbo.ST_TABLO_CARIURUNYASAK WHERE ID=@id",t,ct,("@id",id));else{var values=MobileFieldSales.BanValues(input,before);values["FIRMANR"]=firm;values["DONEMNR"]=donem;values["DUZENLEYEN"]=name+" · Web App";values["DUZENLEMEZAMANI"]=DateTime.Now;SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,t,"ST_TABLO_CARIURUNYASAK",timeout,ct),values,input.Id==0);id=await SqlRecordWriter.Write(cn,t,"ST_TABLO_CARIURUNYASAK","ID",input.Id,values,timeout,ct);}await Log(t,user,name,id,"Mobil cari ürün yasağı"+(delete?" silindi":" kaydedildi"),input.Id==0,ct,delete);await t.CommitAsync(ct);return id;}finally{t.Dispose();}}
 /// <summary>
 /// Shared optimistic check: recomputes the token from the locked row and throws 409 on any
 /// difference from the client's token.
 /// </summary>
 internal static void CheckVersion(IReadOnlyDictionary<string,object?> row,string version){if(CardRecordValues.Version(row)!=version)throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.",409);}
 /// <summary>
 /// Every entry is written inside the caller's transaction, so it commits or rolls back together
 /// with the change it describes.
 /// </summary>
 internal Task Log(SqlTransaction t,int user,string name,int id,string text,bool added,CancellationToken ct,bool deleted=false)=>ErpBusinessLog.Write(cn,t,timeout,firm,user,name,2,1,id,text,added,ct,deleted);
 /// <summary>
 /// Returns "1=1" for unrestricted callers. Otherwise a row passes when its YetkiKodu and BolumKodu
 /// are each null, empty or in the allowed list, and its Turu is null or not hidden. For Codes {A}
 /// and no departments it yields "(c.YetkiKodu IS NULL OR c.YetkiKodu=N'' OR c.YetkiKodu IN(N'A'))
 /// AND (c.BolumKodu IS NULL OR c.BolumKodu=N'')".
 /// </summary>
 internal string CustomerScope(string alias)
 {string Literal(string v)=>"N'"+v.Replace("'","''")+"'";if(access.Unrestricted)return "1=1";var codes=string.Join(',',access.Codes.Select(Literal));var departments=string.Join(',',access.Departments.Select(Literal));return $"({alias}.YetkiKodu IS NULL OR {alias}.YetkiKodu=N''{(codes.Length>0?$" OR {alias}.YetkiKodu IN({codes})":"")}) AND ({alias}.BolumKodu IS NULL OR {alias}.BolumKodu=N''{(departments.Length>0?$" OR {alias}.BolumKodu IN({departments})":"")}){(access.HiddenTypes.Count>0?$" AND ({alias}.Turu IS NULL OR {alias}.Turu NOT IN({string.Join(',',access.HiddenTypes)}))":"")}";}
 /// <summary>
 /// Maps target and type to a table, code column and name column. For stock, types 0 to 3 choose
 /// Malzemeler, MalzemeGruplari, MalzemeKategorileri or MalzemeAltKategoriler, and types 4 to 6 use
 /// Ozelkod1 to Ozelkod3 of Malzemeler as both code and name. For customer, types 1 to 5 use
 /// Ozelkod1 to Ozelkod5 the same way, 6 and 13 choose the group tables, and 7 to 12 are rejected.
 /// Only Cariler gets the customer scope, and mobile-users has no company filter.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Lookup(string target,int type,string? search,CancellationToken ct)
 {if(search?.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");string table,code,name=MobileFieldSales.ReadName,scope="SirketKodu=@company";switch(target){case "salespersons":table="Plasiyer";code="Kodu";break;case "mobile-users":table="ST_TABLO_KULLANICI";code="KODU";name="AD";scope="1=1";break;case "stock":if(type<0||type>6)throw new ArgumentException("Stok tanımlama türü geçersiz.");table=type switch{1=>"MalzemeGruplari",2=>"MalzemeKategorileri",3=>"MalzemeAltKategoriler",_=>"Malzemeler"};code=type<4?(type==1?"GrupKodu":type==2?"Kategorikodu":type==3?"AltKategorikodu":"Kodu"):"Ozelkod"+(type-3);if(type>=4)name=code;break;case "customer":if(type is <0 or >13 or >=7 and <=12)throw new ArgumentException("Bu cari türü serbest metin kullanır.");table=type switch{6=>"CariGruplari",13=>"CariAltGruplari",_=>"Cariler"};code=type>0?(type>5?(type==6?"GrupKodu":type==13?"AltGrupKodu":"Kodu"):"Ozelkod"+type):"Kodu";if(type is>=1 and <=5)name=code;if(table=="Cariler")scope+=" AND "+CustomerScope("s");break;default:throw new ArgumentException("Seçim türü geçersiz.");}
  // The bracketed identifiers come only from the fixed strings picked in the switch, so no caller
  // text reaches them. The search is a substring test on "code name", with nulls read as empty.
  // DISTINCT TOP(101) returns at most 101 pairs.
  if(!string.IsNullOrWhiteSpace(search))scope+=$" AND CHARINDEX(@search,COALESCE(s.[{code}],N'')+N' '+COALESCE(s.[{name}],N''))>0";return await Rows($"SELECT DISTINCT TOP(101) s.[{code}] code,s.[{name}] name FROM dbo.[{table}] s WHERE {scope} AND s.[{code}] IS NOT NULL ORDER BY code,name",null,ct,("@company",firm),("@search",search??""));
 }
 /// <summary>
 /// Lists open, unrealised Turu 2 orders in scope, oldest ID first, as plain integers.
 /// </summary>
 internal async Task<int[]> ControlCandidates(CancellationToken ct)=>(await Rows("SELECT b.SiparisId FROM dbo.Siparisler b JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.Turu=2 AND ISNULL(b.Durumu,0)=0 AND b.GerceklesmeDurumu=0 AND "+OrderScope()+" ORDER BY b.SiparisId",null,ct,("@company",firm))).Select(r=>MobileOrderValues.Integer(r,"SiparisId")).ToArray();
 /// <summary>
 /// Builds a fresh OrderControlStore for each call. It passes a scope function that ignores its
 /// argument, and a loader that locks and re-reads the order in whatever transaction the control
 /// store opens. An order that has left scope or is no longer open then fails with access denied.
 /// </summary>
 internal Task<int> ControlOrder(int id,Dictionary<string,object?> options,int user,string name,CancellationToken ct,Func<Task>? reauthorize=null)=>new OrderControlStore(cn,firm,timeout,access,2,1,_=>CustomerScope("c")).ControlOrder(id,options,user,name,ct,async t=>(await Rows("SELECT b.* FROM dbo.Siparisler b WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.SiparisId=@id AND b.Turu=2 AND ISNULL(b.Durumu,0)=0 AND "+OrderScope(),t,ct,("@company",firm),("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException(),reauthorize);
 internal async Task<Dictionary<string,object?>> QueryRow(int id,SqlTransaction? t,CancellationToken ct)=>(await Rows("SELECT * FROM dbo.MobilRaporSorgu "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE Id=@id AND SirketKodu=@company",t,ct,("@id",id),("@company",firm))).SingleOrDefault()??throw new ErpAccessDeniedException();
 /// <summary>
 /// Same token scheme as ApprovalVersion: header columns plus "p:Id" and "f:Id" entries holding
 /// each parameter's and function's own version.
 /// </summary>
 internal async Task<Dictionary<string,object?>> QueryAggregate(int id,SqlTransaction? t,CancellationToken ct)
 {var row=await QueryRow(id,t,ct);var aggregate=new Dictionary<string,object?>(row);
  foreach(var child in await Rows("SELECT * FROM dbo.MobilRaporSorguParametre WHERE SorguRaporId=@id ORDER BY Id",t,ct,("@id",id)))aggregate["p:"+child["Id"]]=CardRecordValues.Version(child);
  foreach(var child in await Rows("SELECT * FROM dbo.MobilRaporSorguOzelFonksiyon WHERE SorguId=@id ORDER BY Id",t,ct,("@id",id)))aggregate["f:"+child["Id"]]=CardRecordValues.Version(child);
  return aggregate;
 }
 /// <summary>
 /// The token comes from QueryAggregate in a separate read, outside any transaction. The sql field
 /// carries SorguAdi, and query, query2 and query3 carry the three text columns.
 /// </summary>
 internal async Task<object> Query(int id,CancellationToken ct)
 {var row=await QueryRow(id,null,ct);var version=CardRecordValues.Version(await QueryAggregate(id,null,ct));var sql=row["SorguAdi"];var query=row["Sorgu"];var query2=row["Sorgu2"];var query3=row["Sorgu3"];var type=row["ReportTuru"];var member=row["DataMember"];
  var parameters=await Rows("SELECT Name,Caption,Type,Deger Value FROM dbo.MobilRaporSorguParametre WHERE SorguRaporId=@id ORDER BY Id",null,ct,("@id",id));var functions=await Rows("SELECT Name,Kullanilacak Used,Param1,Param2,Param3,Param4,Param5,SirketKodu Company FROM dbo.MobilRaporSorguOzelFonksiyon WHERE SorguId=@id ORDER BY Id",null,ct,("@id",id));return new{id,version,sql,query,query2,query3,type,member,parameters,functions};}
 /// <summary>
 /// Null child arrays, more than 500 parameters or functions, or any query text over 2,000,000
 /// characters are rejected before a transaction opens. ReportType must be 0 or 1, unless it equals
 /// the ReportTuru already stored, so an existing row keeps its current value. Insert stamps go
 /// into the Ekleyen columns and update stamps into the Duzenleyen columns.
 /// </summary>
 internal async Task<int> SaveQuery(MobileQuerySave input,int user,string name,CancellationToken ct)
 {if(input.Parameters==null||input.Functions==null)throw new ArgumentException("Rapor sorgusu parametre/fonksiyon alanları eksik.");if(input.Parameters.Length>500||input.Functions.Length>500||new[]{input.Query,input.Query2,input.Query3}.Any(s=>s?.Length>2000000))throw new ArgumentException("Rapor sorgusu boyutu geçersiz.");var t=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{Dictionary<string,object?>? before=null;if(input.Id>0){before=await QueryAggregate(input.Id,t,ct);CheckVersion(before,input.Version);}if(input.ReportType is not (0 or 1)&&(before==null||!Equals(before.GetValueOrDefault("ReportTuru"),input.ReportType)))throw new ArgumentException("Rapor türü geçersiz.");var values=new Dictionary<string,object?>{{"SirketKodu",firm},{"SorguAdi",input.Name},{"Sorgu",input.Query},{"Sorgu2",input.Query2},{"Sorgu3",input.Query3},{"ReportTuru",input.ReportType},{"DataMember",input.DataMember}};if(input.Id==0){values["Ekleyen"]=name+" · Web App";values["EklemeTarihi"]=DateTime.Now;}else{values["Duzenleyen"]=name+" · Web App";values["DuzenlemeTarihi"]=DateTime.Now;}
 // Child rows are not merged. All parameters and functions are deleted, then re-inserted from the
 // input, skipping entries with an empty Name. The schema is re-read and validated for every
 // inserted child.
 SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,t,"MobilRaporSorgu",timeout,ct),values,input.Id==0);var id=await SqlRecordWriter.Write(cn,t,"MobilRaporSorgu","Id",input.Id,values,timeout,ct);await Rows("DELETE dbo.MobilRaporSorguParametre WHERE SorguRaporId=@id; DELETE dbo.MobilRaporSorguOzelFonksiyon WHERE SorguId=@id",t,ct,("@id",id));foreach(var p in input.Parameters.Where(p=>!string.IsNullOrEmpty(p.Name))){values=new Dictionary<string,object?>{{"SorguRaporId",id},{"Name",p.Name},{"Caption",p.Caption},{"Type",p.Type},{"Deger",p.Value}};SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,t,"MobilRaporSorguParametre",timeout,ct),values,true);await SqlRecordWriter.Write(cn,t,"MobilRaporSorguParametre","Id",0,values,timeout,ct);}foreach(var f in input.Functions.Where(f=>!string.IsNullOrEmpty(f.Name))){values=new Dictionary<string,object?>{{"SorguId",id},{"Name",f.Name},{"Kullanilacak",f.Used},{"Param1",f.Param1},{"Param2",f.Param2},{"Param3",f.Param3},{"Param4",f.Param4},{"Param5",f.Param5},{"SirketKodu",f.Company}};SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,t,"MobilRaporSorguOzelFonksiyon",timeout,ct),values,true);await SqlRecordWriter.Write(cn,t,"MobilRaporSorguOzelFonksiyon","Id",0,values,timeout,ct);}await Log(t,user,name,id,"Mobil rapor sorgusu kaydedildi",input.Id==0,ct);await t.CommitAsync(ct);return id;}finally{t.Dispose();}}
 /// <summary>
 /// Chooses the encoding by byte-order mark: FF FE means UTF-16 little-endian, FE FF means UTF-16
 /// big-endian, and anything else is UTF-8. GetString keeps the mark, so a leading U+FEFF is
 /// trimmed, along with trailing NULs. The bytes FF FE 41 00 give "A".
 /// </summary>
 internal static string HtmlText(byte[] bytes){var encoding=bytes.Length>=2&&bytes[0]==0xff&&bytes[1]==0xfe?System.Text.Encoding.Unicode:bytes.Length>=2&&bytes[0]==0xfe&&bytes[1]==0xff?System.Text.Encoding.BigEndianUnicode:System.Text.Encoding.UTF8;return encoding.GetString(bytes).TrimStart('\uFEFF').TrimEnd('\0');}
 internal Task<List<Dictionary<string,object?>>> Reports(CancellationToken ct)=>Rows("SELECT Id,RaporAdi,RaporAciklamasi,Tanimlayan,TanimlamaZamani,SonCalismaZaman,SonLog,CariRapor,SorguId,HazırlanmaGerekli FROM dbo.MobilRaporlar WHERE SirketKodu=@company ORDER BY Id",null,ct,("@company",firm));
 internal Task<List<Dictionary<string,object?>>> Queries(CancellationToken ct)=>Rows("SELECT Id,SorguAdi,Aciklama,ReportTuru,DataMember FROM dbo.MobilRaporSorgu WHERE SirketKodu=@company ORDER BY SorguAdi,Id",null,ct,("@company",firm));
 /// <summary>
 /// Inside a transaction the report row is locked until commit; a report of another company is not
 /// found.
 /// </summary>
 internal async Task<Dictionary<string,object?>> ReportRow(int id,SqlTransaction? t,CancellationToken ct)=>(await Rows("SELECT * FROM dbo.MobilRaporlar "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE Id=@id AND SirketKodu=@company",t,ct,("@id",id),("@company",firm))).SingleOrDefault()??throw new ErpAccessDeniedException();
 /// <summary>
 /// Token covers the header plus a "param:Id" and a "grant:Id" entry for each child version.
 /// </summary>
 internal async Task<Dictionary<string,object?>> ReportAggregate(int id,SqlTransaction? t,CancellationToken ct)
 {var row=await ReportRow(id,t,ct);var parameters=await Rows("SELECT * FROM dbo.MobilRaporParametre WHERE MobilRaporId=@id ORDER BY Id",t,ct,("@id",id));var grants=await Rows("SELECT * FROM dbo.MobilRaporYetkileri WHERE MobilRaporId=@id ORDER BY Id",t,ct,("@id",id));var aggregate=new Dictionary<string,object?>(row);foreach(var child in parameters)aggregate["param:"+child["Id"]]=CardRecordValues.Version(child);foreach(var child in grants)aggregate["grant:"+child["Id"]]=CardRecordValues.Version(child);return aggregate;}
 /// <summary>
 /// The token and the returned rows come from separate reads, outside any transaction.
 /// </summary>
 internal async Task<object> Report(int id,CancellationToken ct)
 {var row=await ReportRow(id,null,ct);var version=CardRecordValues.Version(await ReportAggregate(id,null,ct));
  var parameters=await Rows("SELECT Name,Caption,Type,Deger Value FROM dbo.MobilRaporParametre WHERE MobilRaporId=@id ORDER BY Id",null,ct,("@id",id));
  var grants=await Rows("SELECT g.PlasiyerKodu Code,g.YetkisiVar Allowed FROM dbo.MobilRaporYetkileri g WHERE g.MobilRaporId=@id ORDER BY g.Id",null,ct,("@id",id));
  // Stored HTML is bytes; a missing value is returned as an empty string.
  var html=row.GetValueOrDefault("YazisiHtml") as byte[];
  return new{id,version,name=row["RaporAdi"],description=row["RaporAciklamasi"],queryId=row["SorguId"],html=html==null?"":HtmlText(html),prepare=row["HazırlanmaGerekli"],customerReport=row["CariRapor"],parameters,grants};
 }
 /// <summary>
 /// Size limits are 500 parameters, 10,000 grants and 2,000,000 HTML characters. A save must point
 /// at a query of this company; HOLDLOCK keeps that query row from being deleted before commit. If
 /// the stored bytes decode to the same text as the new HTML, the old bytes are kept, so an
 /// unchanged UTF-16 body is not re-encoded as UTF-8. Tanimlayan stamps are set only on insert.
 /// </summary>
 internal async Task<int> SaveReport(MobileReportSave input,int user,string name,CancellationToken ct,bool delete=false)
 {if(input.Parameters==null||input.Grants==null)throw new ArgumentException("Mobil rapor parametre/yetki alanları eksik.");if(input.Parameters.Length>500||input.Grants.Length>10000||input.Html?.Length>2000000)throw new ArgumentException("Mobil rapor veri boyutu geçersiz.");var t=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var id=input.Id;Dictionary<string,object?>? before=null;if(id>0){before=await ReportAggregate(id,t,ct);CheckVersion(before,input.Version);}else if(delete)throw new ArgumentException("Silinecek raporu seçin.");if(!delete){if(input.QueryId<=0||(await Rows("SELECT Id FROM dbo.MobilRaporSorgu WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",t,ct,("@id",input.QueryId),("@company",firm))).Count!=1)throw new ArgumentException("Rapor verisi seçilmemiş veya bu şirkete ait değil.");var values=new Dictionary<string,object?>{{"RaporAdi",input.Name},{"RaporAciklamasi",input.Description},{"SorguId",input.QueryId},{"YazisiHtml",System.Text.Encoding.UTF8.GetBytes(input.Html??"")},{"HazırlanmaGerekli",input.Prepare},{"CariRapor",input.CustomerReport},{"SirketKodu",firm}};if(before?.GetValueOrDefault("YazisiHtml") is byte[] oldHtml&&HtmlText(oldHtml)==(input.Html??""))values["YazisiHtml"]=oldHtml;if(id==0){values["Tanimlayan"]=name+" · Web App";values["TanimlamaZamani"]=DateTime.Now;}SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,t,"MobilRaporlar",timeout,ct),values,id==0);id=await SqlRecordWriter.Write(cn,t,"MobilRaporlar","Id",id,values,timeout,ct);}
  // Existing grant codes are read before the delete, since the check below needs them. Parameters
  // and grants are always replaced as a whole, and with delete the report row itself goes too,
  // filtered by company. Each new parameter row also records the chosen QueryId.
  var previousGrants=input.Id>0?await Rows("SELECT PlasiyerKodu FROM dbo.MobilRaporYetkileri WHERE MobilRaporId=@id",t,ct,("@id",id)):new List<Dictionary<string,object?>>();await Rows("DELETE dbo.MobilRaporParametre WHERE MobilRaporId=@id; DELETE dbo.MobilRaporYetkileri WHERE MobilRaporId=@id;",t,ct,("@id",id));if(delete)await Rows("DELETE dbo.MobilRaporlar WHERE Id=@id AND SirketKodu=@company",t,ct,("@id",id),("@company",firm));else{foreach(var p in input.Parameters.Where(p=>!string.IsNullOrEmpty(p.Name))){var values=new Dictionary<string,object?>{{"MobilRaporId",id},{"MobilRaporSorguId",input.QueryId},{"Name",p.Name},{"Caption",p.Caption},{"Type",p.Type},{"Deger",p.Value}};SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,t,"MobilRaporParametre",timeout,ct),values,true);await SqlRecordWriter.Write(cn,t,"MobilRaporParametre","Id",0,values,timeout,ct);}
    // A grant code needs a ST_TABLO_KULLANICI row only if the report did not already have it. A
    // code kept from before passes even if its user row is gone.
    foreach(var grant in input.Grants)if(!previousGrants.Any(g=>Equals(g["PlasiyerKodu"],grant.Code))&&(await Rows("SELECT TOP(1) ID FROM dbo.ST_TABLO_KULLANICI WHERE KODU=@code",t,ct,("@code",grant.Code))).Count==0)throw new ArgumentException("Mobil kullanıcı yetki kaydı bulunamadı.");
    // Grants are written one row per input entry, in input order, without the schema check used
    // for parameters.
    foreach(var grant in input.Grants) await SqlRecordWriter.Write(cn,t,"MobilRaporYetkileri","Id",0,new Dictionary<string,object?>{{"MobilRaporId",id},{"PlasiyerKodu",grant.Code},{"YetkisiVar",grant.Allowed}},timeout,ct);}
  // On delete the logged ID is the removed report's ID, and the method returns it.
  await Log(t,user,name,id,delete?"Mobil rapor silindi":"Mobil rapor kaydedildi",input.Id==0,ct,delete);await t.CommitAsync(ct);return id;}finally{t.Dispose();}}
    /// <summary>
    /// Set only by RouteCustomers, to the number of matches before its 100-row cut, so it describes
    /// the last call on this instance.
    /// </summary>
    internal int RouteEligibleCount{get;private set;}
    /// <summary>
    /// Route rows of one salesperson in this company, restricted to in-scope customers and ordered
    /// by day number then ID. Inside a transaction the rows are locked for the rest of it.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Routes(string salesperson,SqlTransaction? t,CancellationToken ct)
        =>Rows($"SELECT r.*,c.CariId,c.Adi,c.Adres,c.Ilce,c.Il,p.Kodu CariPlasiyerKodu FROM dbo.ST_TABLO_RUT r {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} JOIN dbo.Cariler c ON c.Kodu=r.CARIKOD AND c.SirketKodu=r.FIRMNR LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu WHERE r.FIRMNR=@company AND r.STKOD=@salesperson AND {CustomerScope("c")} ORDER BY r.GUNNO,r.ID",t,ct,("@company",firm),("@salesperson",salesperson));
    internal async Task<List<Dictionary<string,object?>>> RouteCustomers(string search,CancellationToken ct)
    {if(search?.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // A row passes when the search is blank, or when any listed field contains the trimmed
        // search, ignoring case. Null fields never match.
        bool V(IReadOnlyDictionary<string,object?>row,params string[] fields)=>string.IsNullOrWhiteSpace(search)||fields.Any(f=>Convert.ToString(row.GetValueOrDefault(f))?.Contains(search.Trim(),StringComparison.OrdinalIgnoreCase)==true);
        // The SQL filter only narrows the candidates, using the untrimmed search over customer
        // fields, Ozelkod1 and active branches. The C# pass below decides what is returned. Bakiye
        // is the sum of Borc minus Alacak, and is null for a customer with no movements.
        var rows=await Rows("SELECT c.CariId,c.Kodu,c.Adi,c.Adres,c.Ilce,c.Il,c.GrupKodu,c.MahalleAdi,p.Kodu CariPlasiyerKodu,\r\n (SELECT SUM(h.Borc-h.Alacak) FROM dbo.CariHareketleri h WHERE h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu) Bakiye\r\nFROM dbo.Cariler c LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu\r\nWHERE c.SirketKodu=@company AND c.Aktif=1 AND c.Turu<>3 AND "+CustomerScope("c")+"\r\nAND (@search=N'' OR CHARINDEX(@search,CONCAT(c.Kodu,N' ',c.Adi,N' ',c.Adres,N' ',c.Ilce,N' ',c.Il,N' ',c.GrupKodu,N' ',c.MahalleAdi,N' ',c.Ozelkod1))>0\r\n OR EXISTS(SELECT 1 FROM dbo.CariSube s WHERE s.CariId=c.CariId AND s.SirketKodu=c.SirketKodu AND ISNULL(s.Aktif,1)=1 AND CHARINDEX(@search,CONCAT(s.Kodu,N' ',s.Adi,N' ',s.Adres,N' ',s.Ilce,N' ',s.Il))>0)) ORDER BY c.Kodu,c.CariId",null,ct,("@company",firm),("@search",search??""));
        // All active branches of the scoped customers are loaded once and matched to customers in
        // memory by CariId.
        var branches=await Rows("SELECT s.CariId,s.CariSubeId,s.Kodu,s.Adi,s.Adres,s.Ilce,s.Il FROM dbo.CariSube s JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company AND ISNULL(s.Aktif,1)=1 AND c.Aktif=1 AND c.Turu<>3 AND "+CustomerScope("c")+" ORDER BY s.Adi,s.CariSubeId",null,ct,("@company",firm));var result=new List<Dictionary<string,object?>>();
        // Each customer yields a "Merkez" entry with key "CariId:" and an empty BranchCode, but
        // only when its own fields match. Each branch yields a "Şube" entry when the customer or
        // the branch matches, and its address fields overwrite the customer's. The branch code is
        // MobileFieldSales.Branch of Kodu, with CariSubeId as fallback, cut to 50 characters:
        // CariId 7 with fallback 31 gets key "7:31".
        foreach(var row in rows){var list=branches.Where(b=>Equals(b["CariId"],row["CariId"])).ToArray();bool customerMatch=V(row,"Kodu","Adi","Adres","Ilce","Il","GrupKodu","MahalleAdi");var main=new Dictionary<string,object?>(row){["CustomerCode"]=row["Kodu"],["BranchCode"]="",["Tur"]="Merkez",["SevkAdresi"]="Merkez Ana Kayıt",["key"]=row["CariId"]+":"};if(customerMatch)result.Add(main);foreach(var branch in list)if(customerMatch||V(branch,"Kodu","Adi","Adres","Ilce","Il")){var code=MobileFieldSales.Branch(Convert.ToString(branch["Kodu"])!);if(code.Length==0)code=Convert.ToString(branch["CariSubeId"])!;if(code.Length>50)code=code[..50];result.Add(new Dictionary<string,object?>(row){["key"]=row["CariId"]+":"+code,["BranchCode"]=code,["CustomerCode"]=row["Kodu"],["Tur"]="Şube",["SevkAdresi"]=branch["Adi"],["Adres"]=branch["Adres"],["Ilce"]=branch["Ilce"],["Il"]=branch["Il"]});}}
        // An unfiltered list longer than 100 comes back empty, while the count is kept: 250
        // matches with a blank search return an empty list and set RouteEligibleCount to 250.
        RouteEligibleCount=result.Count;return string.IsNullOrWhiteSpace(search)&&result.Count>100?new():result;}
    /// <summary>
    /// The whole batch runs in one serializable transaction, so any denied point rolls back every
    /// add or remove before it. The salesperson code must match exactly one Plasiyer row of this
    /// company.
    /// </summary>
    internal async Task<object> ChangeRoute(MobileRouteChange input,int user,string name,CancellationToken ct,bool remove)
    {MobileFieldSales.ValidateRoute(input,remove);var t=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var p=await Rows("SELECT PlasiyerId FROM dbo.Plasiyer WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company",t,ct,("@code",input.Salesperson),("@company",firm));if(p.Count!=1)throw new ErpAccessDeniedException();var current=await Routes(input.Salesperson,t,ct);int added=0,skipped=0,removed=0;
            // Removal checks a token built as route ID to per-row version over the salesperson's
            // current in-scope list, so any change to that list gives 409. Each distinct ID must
            // belong to that list, and the delete is also bound to company and salesperson, with
            // one log entry per row.
            if(remove){var version=CardRecordValues.Version(current.ToDictionary(r=>Convert.ToString(r["ID"])!,r=>(object?)CardRecordValues.Version(r)));if(version!=input.Version)throw new CardRuleException("Rut listesi değişti. Yeniden listeleyin.",409);foreach(var id in input.Ids.Distinct()){if(!current.Any(r=>Convert.ToInt32(r["ID"])==id))throw new ErpAccessDeniedException();await Rows("DELETE dbo.ST_TABLO_RUT WHERE ID=@id AND FIRMNR=@company AND STKOD=@code",t,ct,("@id",id),("@company",firm),("@code",input.Salesperson));await Log(t,user,name,id,"Mobil rut kaydı çıkarıldı",false,ct,true);removed++;}}
            else foreach(var point in input.Points.DistinctBy(p=>(p.CustomerCode,MobileFieldSales.Branch(p.BranchCode)))){var c=await Rows("SELECT c.CariId FROM dbo.Cariler c WITH(HOLDLOCK) WHERE c.Kodu=@code AND c.SirketKodu=@company AND c.Aktif=1 AND c.Turu<>3 AND "+CustomerScope("c"),t,ct,("@code",point.CustomerCode),("@company",firm));var customer=c.SingleOrDefault()??throw new ErpAccessDeniedException();var branch=MobileFieldSales.Branch(point.BranchCode);if(branch.Length>0&&(await Rows("SELECT CariSubeId FROM dbo.CariSube WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1 AND (LTRIM(RTRIM(Kodu))=@branch OR CONVERT(varchar(50),CariSubeId)=@branch)",t,ct,("@id",customer["CariId"]),("@company",firm),("@branch",branch))).Count==0)throw new ErpAccessDeniedException();var exists=await Rows("SELECT ID FROM dbo.ST_TABLO_RUT WITH(UPDLOCK,HOLDLOCK) WHERE FIRMNR=@company AND STKOD=@salesperson AND CARIKOD=@customer AND GUNNO=@day AND LTRIM(RTRIM(ISNULL(CariSubeKodu,'')))=@branch",t,ct,("@company",firm),("@salesperson",input.Salesperson),("@customer",point.CustomerCode),("@day",input.Day),("@branch",branch));if(exists.Count>0)skipped++;else{var values=new Dictionary<string,object?>{{"FIRMNR",firm},{"STKOD",input.Salesperson},{"CARIKOD",point.CustomerCode},{"CariSubeKodu",branch.Length==0?null:branch},{"GUNNO",input.Day},{"TUMHAFTA",input.Weeks.All(w=>w)},{"ACIKBAKIYEFATURAKILIT",1}};for(int i=0;i<4;i++)values["HAFTA"+(i+1)]=input.Weeks[i];SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn,t,"ST_TABLO_RUT",timeout,ct),values,true);var id=await SqlRecordWriter.Write(cn,t,"ST_TABLO_RUT","ID",0,values,timeout,ct);await Log(t,user,name,id,"Mobil rut kaydı eklendi",true,ct);added++;}}
            // The add path keeps one point per customer code and normalised branch. The customer
            // must be active, in scope and not Turu 3. A non-empty branch must match an active
            // branch by trimmed Kodu or by CariSubeId as text, the same fallback RouteCustomers
            // uses for keys. An existing row for the same salesperson, customer, day and branch is
            // counted as skipped. Weeks[0] to Weeks[3] fill HAFTA1 to HAFTA4, and TUMHAFTA is true
            // only when every week flag is set.
            await t.CommitAsync(ct);return new{added,skipped,removed};}finally{t.Dispose();}}
    /// <summary>
    /// Builds a new OrderAnalysisStore for each call with this instance's connection, company,
    /// timeout and access.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> AnalysisWarehouses(CancellationToken ct)
        =>new OrderAnalysisStore(cn,firm,timeout,access).AnalysisWarehouses(ct);
    /// <summary>
    /// Copies From, To, Warehouses and MaterialType into the analysis store's own input and passes
    /// hidePrices through unchanged.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> StockAnalysis(MobileStockAnalysis input,bool hidePrices,CancellationToken ct)
        =>new OrderAnalysisStore(cn,firm,timeout,access).StockAnalysis(new(input.From,input.To,input.Warehouses,input.MaterialType),hidePrices,ct);
}
