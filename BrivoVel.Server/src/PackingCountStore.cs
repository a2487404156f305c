/*
 * Builds packing-count data for one company: it lists packages, warehouses and categories, works
 * out expected stock per material from package contents and dated balances, and saves corrections
 * as stock slips. Save runs Calculate again inside a serializable transaction and compares its
 * version token with the client's. It then applies the corrections to the recalculated rows and
 * writes at most two slips, one per direction, each with detail rows, a consumed ERP number and a
 * log entry. The connection and BankContext (company, user, access) are shared by every method.
 */
using System.Data;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;
internal sealed class PackingCountStore(SqlConnection c,BankContext context,ErpDatabaseSettings settings){int Timeout=>settings.CommandTimeoutSeconds;Task<List<Dictionary<string,object?>>>Read(SqlTransaction? t,string sql,CancellationToken ct,params(string,object?)[]args)=>SqlRowReader.Read(c,t,sql,Timeout,ct,args.Prepend(("@company",context.Company)).ToArray());SqlMaterialPackageStore Packages=>new(settings,context.Company);
/// <summary>
/// The version here is only the current local time with seven fractional digits. Categories are the
/// distinct non-empty category values of the visible materials, sorted.
/// </summary>
internal async Task<object> Definition(CancellationToken ct){var now=DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffff",System.Globalization.CultureInfo.InvariantCulture);var packages=await Packages.List(c,context.Access,ct);var warehouses=await Read(null,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",ct);var cards=(await Packages.Materials(c,null,context.Access,ct)).Select(r=>Convert.ToString(r["category"])!).Where(s=>!string.IsNullOrEmpty(s)).Distinct().OrderBy(s=>s);return new{version=now,packages,warehouses,categories=cards};}
/// <summary>
/// The warehouse must belong to the company, otherwise access is denied. Duplicate package ids are
/// read once. Balances are signed sums of AnaMiktari times GirisCikisKodu up to the filter date.
/// Lock hints are added only inside a transaction, so Save keeps these rows locked until commit.
/// Rows are then limited to permitted materials and departments and summed per material. Example:
/// material 5 has 10 in department A and -3 in B; with only A permitted, its balance is 10.
/// </summary>
internal async Task<(List<Dictionary<string,object?>>Rows,string Version)>Calculate(PackingCountFilter f,SqlTransaction?t,CancellationToken ct){PackingCounts.Validate(f);var warehouse=(await Read(t,"SELECT ID,AmbarKodu FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND ID=@id",ct,("@id",f.WarehouseId))).SingleOrDefault()??throw new ErpAccessDeniedException();var details=new List<Dictionary<string,object?>>();foreach(var id in f.Packages.Distinct()){var (_,packageRows,_)=await Packages.Read(c,t,context.Access,id,ct);details.AddRange(packageRows);}var cards=await Packages.Materials(c,t,context.Access,ct);var allowed=cards.Select(r=>Convert.ToInt32(r["id"])).ToHashSet();var balanceRows=await Read(t,"SELECT MalzemeId,BolumKodu,SUM(AnaMiktari*GirisCikisKodu) Amount FROM dbo.BelgeDetaylari "+(t is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE SirketKodu=@company AND Tarih<=@date AND (@warehouse='' OR AmbarKodu=@warehouse) GROUP BY MalzemeId,BolumKodu",ct,("@date",f.Date),("@warehouse",warehouse["AmbarKodu"]));var balances=balanceRows.Where(r=>allowed.Contains(Convert.ToInt32(r["MalzemeId"])) && (context.Access.Unrestricted||context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])))).GroupBy(r=>Convert.ToInt32(r["MalzemeId"])).ToDictionary(g=>g.Key,g=>g.Sum(r=>Convert.ToDecimal(r["Amount"]??0)));
var packageCards=cards.Select(r=>new PackingCountMaterial(Convert.ToInt32(r["id"]),Convert.ToString(r["code"])??"",Convert.ToString(r["name"])??"",Convert.ToString(r["unit"])??"",Convert.ToString(r["category"])??""));
// A missing or null BirimCarpan counts as 1, and a null Miktar counts as 0.
var packageDetails=details.Select(r=>new PackingCountDetail(Convert.ToInt32(r["PaketId"]),Convert.ToInt32(r["MalzemeId"]),Convert.ToDecimal(r["Miktar"]??0),Convert.ToDecimal(r.GetValueOrDefault("BirimCarpan")??1)));
// The version token comes from the computed rows, and Save compares it with the token the client
// received.
var rows=PackingCounts.Calculate(packageCards,packageDetails,balances,f);return(rows,SqlMaterialCreationStore.Version(rows));}
/// <summary>
/// This path runs without a transaction, so the balance query carries no lock hints.
/// </summary>
internal async Task<object> Calculate(PackingCountFilter f,CancellationToken ct){var (rows,version)=await Calculate(f,t:null,ct);return new{rows,version};}
/// <summary>
/// Values are checked against the table schema, read inside the same transaction, before they are
/// written with key value 0.
/// </summary>
async Task<int>Write(SqlTransaction t,string table,string key,Dictionary<string,object?>v,CancellationToken ct){SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,t,table,Timeout,ct),v,true);return await SqlRecordWriter.Write(c,t,table,key,0,v,Timeout,ct);}
/// <summary>
/// The department must be non-empty and permitted unless access is unrestricted. Corrections must
/// be present, number at most 10000, and name each material only once, so two corrections for
/// material 7 are rejected.
/// </summary>
internal async Task<object> Save(PackingCountSave i,string department,CancellationToken ct){if(string.IsNullOrEmpty(department)||!context.Access.Unrestricted && !context.Access.Departments.Contains(department))throw new ErpAccessDeniedException();if(i.Corrections is null||i.Corrections.Length>10000||i.Corrections.Select(r=>r.MaterialId).Distinct().Count()!=i.Corrections.Length)throw new CardRuleException("Sayım düzeltmeleri geçersiz.");
// Recalculating under the transaction locks the inputs, and a version mismatch returns 409. A
// correction for a material missing from the rows is treated as access denial. Corrected Sonuc and
// Fark values overwrite the row dictionaries that the slip loop reads later.
await using var x=await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)x;var calculated=await Calculate(i.Filter,t,ct);if(calculated.Version!=i.Version)throw new CardRuleException("Paket veya stok miktarları değişti. Listeyi yenileyin ve düzeltmeleri kontrol edin.",409);var rowMap=calculated.Rows.ToDictionary(r=>Convert.ToInt32(r["MalzemeId"]));foreach(var correction in i.Corrections){if(!rowMap.TryGetValue(correction.MaterialId,out var existing))throw new ErpAccessDeniedException();var(result,difference)=PackingCounts.Correct(Convert.ToDecimal(existing["SayimMiktari"]),Convert.ToDecimal(existing["Stok"]),correction.Value);existing["Sonuc"]=result;existing["Fark"]=difference;}
// A date with year before 1900 (such as a default DateTime) is written as today.
var writeDate=i.Filter.Date.Year<1900?DateTime.Today:i.Filter.Date.Date;var warehouse=(await Read(t,"SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company",ct,("@id",i.Filter.WarehouseId))).Single();var created=new List<object>();
// Type 22 collects negative differences and type 21 positive ones. Rows with zero Fark or a blank
// material code are left out. The first number template with a preview is used, and an existing
// slip with that number returns 409.
foreach(var type in new[]{22,21}){var rows=calculated.Rows.Where(r=>!string.IsNullOrWhiteSpace(Convert.ToString(r["MalzemeKodu"]))&&(type==21?Convert.ToDecimal(r["Fark"])>0:Convert.ToDecimal(r["Fark"])<0)).ToArray();if(rows.Length==0)continue;var numberScope=new ErpNumberScope(context.Company,context.UserId,department,1,type);var numbers=await ErpNumbering.Read(c,t,numberScope,ct,true);var number=numbers.FirstOrDefault(n=>n.Preview!="")??throw new CardRuleException("Sayım fişi için ERP numara şablonu bulunamadı.",409);var duplicate=await Read(t,"SELECT Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no",ct,("@type",type),("@no",number.Preview));if(duplicate.Count>0)throw new CardRuleException("Sayım fişi numarası kullanılmış. Numara şablonunu kontrol edin.",409);
// Amount and reference columns start at zero, and the description falls back to a fixed text when
// blank.
var slip=new Dictionary<string,object?>();foreach(var col in "Brut,CariId,CariSubeId,DovizGenelToplam,Durumu,EkKdv,FaturaId,GenelToplam,Isk,Kdv,Masraf,MiktarBrutKg,MiktarHacimDs,MiktarNetKg,Net,PlasiyerId,Tutar,UretimId,SayimFisId".Split(','))slip[col]=0;slip["No"]=number.Preview;slip["Turu"]=type;slip["Tarih"]=writeDate;slip["SirketKodu"]=context.Company;slip["BolumKodu"]=department;slip["AmbarId"]=i.Filter.WarehouseId;slip["BelgeNo"]="PaketlemedenSayim";slip["DisProgramAktaran"]="PaketlemedenSayim";slip["Ozelkod"]="PaketSayim";slip["Aciklama"]=string.IsNullOrWhiteSpace(i.Description)?"Paketlemeden Sayım Düzeltmesi":i.Description.Trim();slip["DovizKuru"]=1;slip["DovizTuru"]=1;slip["EklemeZamani"]=DateTime.Now;slip["EkleyenKullaniciAdiSoyadi"]=context.UserName+" · Web App";slip["EkleyenKullaniciId"]=context.UserId;slip["GizliBelge"]=false;slip["Muhasebelesti"]=false;
// The number is consumed only after the slip row exists, in the same transaction. Each detail uses
// the absolute difference with a sign code, so Fark -4 becomes quantity 4 with GirisCikisKodu -1,
// which the balance query later counts as -4.
var id=await Write(t,"MalzemeFisleri","Id",slip,ct);await ErpNumbering.Consume(c,t,numberScope,number.Mode,number.Id,number.Preview,ct);foreach(var r in rows){var qty=Math.Abs(Convert.ToDecimal(r["Fark"]));var detail=new Dictionary<string,object?>();foreach(var col in "BedenId,BrmFiyati,Brut,DovizBirimFiyat,DovizGenelTutar,EkKdv,GenelTutar,IrsaliyeId,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,Isk7,Isk8,Isk1Tutar,Isk2Tutar,Isk3Tutar,Isk4Tutar,Isk5Tutar,Isk6Tutar,Isk7Tutar,Isk8Tutar,IskTutari,Kdv,KdvOran,Masraf,MiktarBrutKg,MiktarHacimDs,MiktarNetKg,Net,OdemeId,PlasiyerId,RenkId,SiparisId,TeknikServisMalzemeId".Split(','))detail[col]=0;detail["GizliBelge"]=false;detail["AmbarFisAltSatiri"]=false;detail["AmbarKodu"]=warehouse["AmbarKodu"];detail["AnaMiktari"]=qty;detail["Miktar"]=qty;detail["BelgeId"]=id;detail["BolumKodu"]=department;detail["Brm"]=r["Birim"];detail["BrmCarpani"]=1;detail["BrmSira"]=1;detail["DetayAciklama"]="";detail["DovizKuru"]=1;detail["DovizTuru"]=1;detail["GirisCikisKodu"]=type==21?1:-1;detail["KayitTarihi"]=DateTime.Now;detail["MalzemeId"]=r["MalzemeId"];detail["No"]=number.Preview;detail["SirketKodu"]=context.Company;detail["Tarih"]=writeDate;detail["Turu"]=type;await Write(t,"BelgeDetaylari","ID",detail,ct);}
// Each slip gets a log row, which is written without the schema check.
await SqlRecordWriter.Write(c,t,"Log","ID",0,new(){["Tarih"]=DateTime.Now,["Header"]="Web App · Paketlemeden Sayım",["Details"]=$"Web App · No: {number.Preview} · Tür: {type} · Tarih: {i.Filter.Date:d} · Satır: {rows.Length} · Tutar: 0,00 TL",["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=context.UserName+" · Web App",["ModuleNo"]=19,["ProgramNo"]=10,["KayitId"]=id,["SirketKodu"]=context.Company,["Ekleme"]=true,["Degistirme"]=false,["Silme"]=false},Timeout,ct);created.Add(new{id,type,number=number.Preview});}
// With no slip written, the exception leaves the transaction uncommitted, and disposing it rolls
// everything back.
if(created.Count==0)throw new CardRuleException("Kayıt edilecek sayım farkı bulunamadı.");await t.CommitAsync(ct);return new{slips=created};}
}
