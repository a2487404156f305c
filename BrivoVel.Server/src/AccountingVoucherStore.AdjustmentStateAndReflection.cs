/*
 * Reads and writes one company's accounting adjustment data inside serializable transactions kept
 * in the shared transaction field. AdjustmentRead builds a locked snapshot of accounts, reflection
 * definitions, visible movements, tracking and evaluation rows, plus a version value computed from
 * them. AdjustmentState returns that snapshot. ReflectionSave reads it again inside its own
 * transaction and writes only if the caller's version still matches. AdjustmentVoucher inserts
 * voucher headers and lines through AdjustmentWrite, and PrintRows shapes one voucher's lines for
 * printing.
 */
namespace BrivoVel.Server {
using System.Data;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.AspNetCore.RateLimiting;
using ExcelDataReader;
using System.Threading.RateLimiting;
using ImageMagick;

sealed partial class AccountingVoucherStore {
 internal async Task<AdjustmentState> AdjustmentState(CancellationToken ct) {
  // If a caller already set the transaction field, the read joins that transaction and leaves
  // commit and cleanup to the caller.
  if (transaction != null) return await AdjustmentRead(ct);
  var owned=(SqlTransaction) await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // The field is cleared in finally so later calls don't reuse a disposed transaction; disposing
  // an uncommitted SqlTransaction rolls it back.
  try {transaction=owned;var state=await AdjustmentRead(ct);await owned.CommitAsync(ct);return state;}
  finally {transaction=null;owned.Dispose();}
 }
 async Task<AdjustmentState> AdjustmentRead(CancellationToken ct) {
  // HOLDLOCK keeps range locks until the surrounding serializable transaction ends, so rows read
  // here cannot change before a write in the same transaction.
  var accounts=await Rows("SELECT * FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Kod,Id",ct,("@company",context.Company));
  var definitions=await Rows("SELECT * FROM dbo.MuhasebeYansitmaTanimlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",ct,("@company",context.Company));
  // One row beyond the limit is fetched only to detect overflow: 200001 rows means the limit was
  // exceeded, and the whole read fails instead of summing a partial set.
  var all=await Rows("SELECT TOP(200001) d.*,f.BolumKodu HeaderDepartment,f.GizliBelge HeaderHidden\nFROM dbo.MuhasebeFisDetaylari d WITH(HOLDLOCK)\nJOIN dbo.MuhasebeFisleri f WITH(HOLDLOCK) ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu\nWHERE d.SirketKodu=@company ORDER BY d.Id",ct,("@company",context.Company));
  if(all.Count>200000) throw new CardRuleException("200.000 hareket işlem sınırı aşıldı; kısmi hesaplama yapılmadı.",409);
  // A movement is kept only if both the header and line departments pass context.Department and
  // neither the line nor its header is flagged hidden.
  var movements=all.Where(r=>context.Department(r.GetValueOrDefault("HeaderDepartment"))&&context.Department(r.GetValueOrDefault("BolumKodu"))&&!(r.GetValueOrDefault("GizliBelge") is true)&&!(r.GetValueOrDefault("HeaderHidden") is true)).ToList();
  var tracking=await Rows("SELECT t.* FROM dbo.MuhasebeEnflasyonDuzeltmeTakibi t WITH(HOLDLOCK) WHERE t.SirketKodu=@company ORDER BY t.Id",ct,("@company",context.Company));
  var evaluation=await Rows("SELECT * FROM dbo.EnflasyonYiUfeTablosu WITH(HOLDLOCK) ORDER BY Id",ct);
  // A lookup yields an empty group for an account with no movements, so its debit and credit sums
  // below come out as 0.
  var byAccount=movements.ToLookup(m=>I(m,"HesapId"));
  // Each account carries its visible debit and credit totals and the latest tracking Tarih for it,
  // or null when no tracking row exists; a null HesapTuru stays null.
  return new(
   accounts.Select(r=>new AdjustmentAccount(I(r,"Id"),S(r,"Kod"),S(r,"Adi"),S(r,"AnaHesap"),r.GetValueOrDefault("Aktif") is true,r.GetValueOrDefault("HesapTuru")==null?null:I(r,"HesapTuru"),r.GetValueOrDefault("ParasalOlmayanHesap") is true,S(r,"EnflasyonDuzeltmeFarkHesabi"),S(r,"Aciklama"),byAccount[I(r,"Id")].Sum(m=>N(m,"Borc")),byAccount[I(r,"Id")].Sum(m=>N(m,"Alacak")),tracking.Where(t=>I(t,"HesapId")==I(r,"Id")).Max(t=>t.GetValueOrDefault("Tarih") as DateTime?))).ToArray(),
   definitions.Select(r=>new ReflectionDefinition(I(r,"Id"),I(r,"Turu"),S(r,"GiderBaslangicKodu"),S(r,"GiderBitisKodu"),S(r,"YansitmaHesapKodu1"),S(r,"YansitmaHesapKodu2"),N(r,"Oran1"),N(r,"Oran2"))).ToArray(),
   movements,tracking,evaluation,Version(new {context.Scope,context.Access,accounts,definitions,all,tracking,evaluation}));
 }
 async Task<int> AdjustmentWrite(string table,int id,Dictionary<string,object?> values,CancellationToken ct){
  var columns=await SqlRecordSchema.Read(connection,transaction,table,timeout,ct);
  // Keys are copied to an array first so reassigning values doesn't disturb the enumeration; each
  // decimal is fitted to its column's schema before the write.
  foreach(var key in values.Keys.ToArray()) if(values[key] is decimal d) values[key]=SqlErpDecimalConversion.Column(columns,key,d);
  return await Write(table,id,values,ct);
 }
 internal async Task<object> ReflectionSave(ReflectionBatch input,CancellationToken ct){
  // Duplicate positive Ids are rejected, while any number of Id 0 rows is allowed, since each of
  // those is written as a new row.
  if(input.Items==null||input.Items.Length>10000||input.Items.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1)) throw new ArgumentException("Yansıtma listesi geçersiz.");
  var tx=(SqlTransaction) await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // The version check runs under the same locks as the writes, so a concurrent change between the
  // client's read and this save results in 409 rather than an overwrite.
  try {transaction=tx;var state=await AdjustmentRead(ct);if(input.Version!=state.Version)throw new CardRuleException("Kayıtlar değişti. Listeyi yenileyin.",409);
   foreach(var row in input.Items){
    if(row.Id<0|| row.Turu is < 0 or > 2|| new[]{row.GiderBaslangicKodu,row.GiderBitisKodu,row.YansitmaHesapKodu1,row.YansitmaHesapKodu2}.Any(s=>s==null)) throw new ArgumentException("Yansıtma satırı geçersiz.");
    // An existing Id must belong to this company's definitions read above; otherwise access is
    // denied instead of updating a foreign row.
    if(row.Id>0&&!state.Definitions.Any(r=>r.Id==row.Id)) throw new ErpAccessDeniedException();
    var id=await AdjustmentWrite("MuhasebeYansitmaTanimlari",row.Id,new(){["SirketKodu"]=context.Company,["Turu"]=row.Turu,["GiderBaslangicKodu"]=row.GiderBaslangicKodu,["GiderBitisKodu"]=row.GiderBitisKodu,["YansitmaHesapKodu1"]=row.YansitmaHesapKodu1,["YansitmaHesapKodu2"]=row.YansitmaHesapKodu2,["Oran1"]=row.Oran1,["Oran2"]=row.Oran2},ct);
    // row.Id==0 tells the log whether the row was inserted or updated.
    await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,13,6,id,"Yansıtma tanımı",row.Id==0,ct);
   }await tx.CommitAsync(ct);return new {Saved = input.Items.Length};}finally{transaction=null;tx.Dispose();}
 }
 /// <summary>
 /// Opens no transaction of its own; it runs on whatever the transaction field currently holds,
 /// including for numbering and logging.
 /// </summary>
 async Task<int> AdjustmentVoucher(DateTime date,string description,AdjustmentLine[] lines,string department,int? reflectionType,CancellationToken ct){
  await GuardDate(date,ct);
  // Totals may differ by at most 0.05: debits of 100.03 against credits of 100.00 pass, while
  // 100.10 against 100.00 fails.
  if(Math.Abs(lines.Sum(l=>l.Debit-l.Credit))>0.05m||lines.Any(l=>l.Account<=0||l.Opposite<=0||l.Debit<0||l.Credit<0)) throw new ArgumentException("Fiş hesapları veya borç/alacak dengesi geçersiz.");
  var scope=new ErpNumberScope(context.Company,context.UserId,department,11,1);
  // The first numbering entry with a non-empty preview supplies the voucher number, which is then
  // consumed so it isn't handed out again.
  var number=(await ErpNumbering.Read(connection,transaction,scope,ct,true)).FirstOrDefault(n=>n.Preview!="")??throw new CardRuleException("Muhasebe fişi numara şablonu tanımlayın.",409);
  await ErpNumbering.Consume(connection,transaction,scope,number.Mode,number.Id,number.Preview,ct,false);
  var now=DateTime.Now;var actor=context.UserName+" · Web App";
  description=description.Substring(0,Math.Min(500,description.Length));
  var header=new Dictionary<string,object?>{["No"]=number.Preview,["SirketKodu"]=context.Company,["BolumKodu"]=department,["Tarih"]=date,["Turu"]=1,["Durumu"]=0,["KaynakTuru"]=11,["Aciklama"]=description,["Aciklama2"]="",["Aciklama3"]="",["Aciklama4"]="",["Aciklama5"]="",["Tutar"]=lines.Sum(l=>l.Debit),["FormBaBs"]=false,["GizliBelge"]=false,["Kaydeden"]=actor,["KayitTarihi"]=now,["EkleyenKullaniciId"]=context.UserId,["EkleyenKullaniciAdiSoyadi"]=actor,["EklemeZamani"]=now,["BelgeNo"]="",["Ozelkod"]="",["DefterCekildi"]=false,["YevmiyeNo"]=-1,["EdefterBelgeNo"]=number.Preview,["EdefterBelgeTarihi"]=date,["EDefterBelgeTuru"]=1,["EDefterBelgeTuruYazi"]="Diğer",["EdefterBelgeYok"]=true,["EdefterOdemeKaydiDegil"]=true,["EdefterOdemeTuru"]=0,["EdefterOdemeTuruYazi"]=""};
  // With a reflection type, 0 sets Yansitma1 and any other value sets Yansitma2; without one, the
  // header is rewritten with the Enflasyon flags and e-ledger fields instead.
  if(reflectionType.HasValue){header["Yansitma1"]=reflectionType==0;header["Yansitma2"]=reflectionType!=0;}
  else{header["Aciklama2"]="Enflasyon";header["FormBaBs"]=true;header["EnflasyonDuzeltmeFisi"]=true;header["EDefterBelgeTuru"]=0;header["EDefterBelgeTuruYazi"]="";header["BelgeNo"]=number.Preview;header["KaynakTuru"]=0;}
  var id=await AdjustmentWrite("MuhasebeFisleri",0,header,ct);
  // GirisCikisKodu is -1 for debit lines and 1 otherwise, and lines refer back to the header id
  // only for reflection vouchers.
  foreach(var line in lines)
   await AdjustmentWrite("MuhasebeFisDetaylari",0,new(){["FisId"]=id,["SirketKodu"]=context.Company,["BolumKodu"]=department,["Tarih"]=date,["Turu"]=1,["Durumu"]=0,["HesapId"]=line.Account,["KarsiHesap"]=line.Opposite,["Borc"]=line.Debit,["Alacak"]=line.Credit,["Tutar"]=line.Debit+line.Credit,["Aciklama"]=description,["GizliBelge"]=false,["GirisCikisKodu"]=line.Debit>0?-1:1,["KayitTarihi"]=now,["KayıtEden"]=actor,["KaynakBelgeTuru"]=reflectionType.HasValue?11:0,["KaynakBelgeReferans"]=reflectionType.HasValue?id:0,["MasrafMerkeziId"]=0,["ProjeKoduId"]=0,["DovizTuru"]=1,["DovizKuru"]=reflectionType.HasValue?1m:0m,["DovizTutari"]=line.Debit+line.Credit},ct);
  await ErpBusinessLog.Write(connection,transaction,timeout,context.Company,context.UserId,context.UserName,11,1,id,description,true,ct);
  return id;
 }
 internal async Task<List<Dictionary<string,object?>>> PrintRows(int id,CancellationToken ct){
  // verifySource runs before the transaction opens, so it fails without any transaction being
  // started.
  verifySource();var tx=(SqlTransaction) await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  try{transaction=tx;var header=await Header(id,ct);var details=await Details(id,ct);var result=new List<Dictionary<string,object?>>();
   // SingleOrDefault fails if an account or project id matches several rows, and a missing match
   // raises 409; a project is looked up only when ProjeKoduId is positive.
   foreach(var d in details){var accs=await Rows("SELECT AnaHesap,NameEnglish FROM dbo.MuhasebeHesapPlani WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(d,"HesapId")),("@company",context.Company));var acc=accs.SingleOrDefault()??throw new CardRuleException("Fiş baskısında hesap bulunamadı.",409);var project="";if(I(d,"ProjeKoduId")>0){var ps=await Rows("SELECT Adi FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(d,"ProjeKoduId")),("@company",context.Company));project=S(ps.SingleOrDefault()??throw new CardRuleException("Fiş baskısında proje bulunamadı.",409),"Adi");}
    // Credit lines get a three-space prefix on code and name, which indents them in the printout.
    var spaces=N(d,"Alacak")>0?"   ":"";
    // A Turu of 90 gets a fixed label, 99 gets none, and any other value is looked up in
    // AccountingVoucherRules.Types, falling back to an empty string.
    result.Add(new(){["No"]=header["No"],["Tarih"]=d["Tarih"],["Aciklama1"]=header["Aciklama"],["Aciklama2"]=header["Aciklama2"],["Aciklama3"]=header["Aciklama3"],["HesapKodu"]=spaces+S(d,"HesapKodu"),["HesapAdi"]=spaces+S(d,"HesapAdi"),["Borc"]=d["Borc"],["Alacak"]=d["Alacak"],["SatirAciklama"]=d["Aciklama"],["AnaHesap"]=acc["AnaHesap"],["Tutar"]=d["Tutar"],["KayitTarihi"]=header["KayitTarihi"],["Kaydeden"]=header["Kaydeden"],["DegistirmeTarihi"]=header["DegistirmeTarihi"],["Degistiren"]=header["Degistiren"],["FisTuru"]=I(d,"Turu")==90?"Devir (Açılış) Fişi":I(d,"Turu")==99?"":BrivoVel.Application.AccountingVoucherRules.Types.GetValueOrDefault(I(d,"Turu"),""),["MasrafMerkezi"]=d["MasrafMerkeziAdi"],["ProjeKodu"]=project,["HesapAdiIngilizce"]=acc["NameEnglish"],["GizliBelge"]=d["GizliBelge"]});
   }await tx.CommitAsync(ct);return result;}finally{transaction=null;tx.Dispose();}
 }
}
}
