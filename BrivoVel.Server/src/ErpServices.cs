/*
 * Provides ERP helpers for three jobs: turning amounts into words through a library loaded by
 * reflection, issuing automatic document numbers, and writing business audit rows to the ERP Log
 * table. Numbering and logging run on the caller's connection and transaction, so number
 * consumption and log inserts commit or roll back with the caller's work. The log helpers build
 * readable field text that callers pass into Write as details.
 */
using System.Data;
using System.Reflection;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed class ErpAmountWords(IConfiguration configuration)
{readonly Type type = Assembly.LoadFrom(configuration?["Erp:LegacyLibraryPath"] ?? Path.Combine(AppContext.BaseDirectory,"Configuration","ElectronicBridge","Kutuphanem.dll")).GetType("Kutuphanem.stringislem",true);
/// <summary>
/// The method is found by name plus a single decimal parameter and invoked as static (null target).
/// </summary>
internal string Invoke(string method,decimal value)=>(string)(type.GetMethod(method,[typeof(decimal)])??throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı.")).Invoke(null,[value]);
internal string Turkish(decimal value)=>Invoke("YaziyaCevirYeni",value);
/// <summary>
/// This needs its own lookup because the signature adds a string currency parameter.
/// </summary>
internal string Foreign(decimal value,string currency)=>(string)(type.GetMethod("YaziyaCevirYeniVirguldenOnceEngls",[typeof(decimal),typeof(string)])??throw new InvalidOperationException("ERP döviz tutar yazı dönüşümü bulunamadı.")).Invoke(null,[value,currency]);}
internal static class ErpAutomaticNumbering
{internal static async Task<string> Next(SqlConnection connection,SqlTransaction tx,ErpNumberScope scope,int timeout,CancellationToken ct)
{var options=await ErpNumbering.Read(connection,tx,scope,ct,true);
// When no option has mode "standard", an empty string is returned and nothing is consumed.
var template=options.FirstOrDefault(row=>row.Mode=="standard");if(template is null)return string.Empty;
// The previewed number is consumed in the same transaction before it is returned, so a rollback
// also undoes the consumption.
await ErpNumbering.Consume(connection,tx,scope,"standard",template.Id,template.Preview,ct,true);return template.Preview;}}
internal static class ErpBusinessLog
{internal static string Fields(params (string Label,object Value)[] fields)=>BrivoVel.Application.BusinessAuditText.Fields(fields);
internal static string RecordName(object code,object name)=>BrivoVel.Application.BusinessAuditText.RecordName(code,name);
internal static string Card(object code,object name,object description=null)=>Fields(("Kod",code),("Ad",name),("Açıklama",description));
internal static string Document(object date,object number,object type,decimal? amount,string customer=null,string cash=null,string bank=null,object description=null,string amountLabel="Tutar")
=>Fields(("Fiş Tarihi",date),("Fiş No",number),("Fiş Türü",type),(amountLabel,amount),("Cari",customer),("Kasa",cash),("Banka Hesabı",bank),("Açıklama",description));

internal static async Task<string> BankAccountNames(SqlConnection connection,SqlTransaction transaction,int timeout,string company,
 IEnumerable<int> ids,Func<object,bool> canCode,Func<object,bool> canDepartment,CancellationToken ct)
{var names=new List<string>();
 // Non-positive ids are skipped and duplicates are queried once; for example, [3,0,3,5] reads 3
 // and 5.
 foreach(var id in ids.Where(id=>id>0).Distinct())
 {var row=(await SqlRowReader.Read(connection,transaction,"SELECT HesapKodu,HesapAdi,BolumKodu,YetkiKodu FROM dbo.BankaHesaplari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",company))).SingleOrDefault();
  // Rows that fail either permission callback are left out without error.
  if(row is not null&&canCode(row["YetkiKodu"])&&canDepartment(row["BolumKodu"]))names.Add(RecordName(row["HesapKodu"],row["HesapAdi"]));}
 // Returns null instead of an empty string when no account is visible.
 return names.Count==0?null:string.Join(", ",names);
}
internal static async Task Write(SqlConnection connection,SqlTransaction transaction,int timeout,string company,int userId,string userName,int module,int program,
int recordId,string description,bool added,CancellationToken ct,bool deleted=false,byte[] previousHtml=null,string details=null,string logDatabase=null,string card=null)
{details??=card;var table=logDatabase is null?"dbo.Log":"["+logDatabase.Replace("]","]]")+"].dbo.Log";
using var cmd=new SqlCommand("INSERT "+table+"(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme)"
+" VALUES(@date,@header,@details,@user,@name,@module,@program,@id,@company,@add,@edit,@delete)",connection,transaction){CommandTimeout=timeout};
if(previousHtml is not null)
{if(previousHtml.Length>16777216)throw new ArgumentException("Önceki kayıt görünümü 16 MB sınırını aşıyor.");
 // The column check uses the local schema, or sys.columns in the named log database.
 var columns=logDatabase is null?await SqlRecordSchema.Read(connection,transaction,"Log",timeout,ct):await SqlRowReader.Read(connection,transaction,"SELECT name FROM ["+logDatabase.Replace("]","]]")+"].sys.columns WHERE object_id=OBJECT_ID(@table)",timeout,ct,("@table",table));
 if(!columns.Any(c=>Convert.ToString(c["name"])=="OncekiHaliHtml"))throw new ArgumentException("ERP Log.OncekiHaliHtml alanı bulunamadı; kayıt geçmişi şemasını kontrol edin.");
 // The SQL text is rewritten to add the snapshot column and its parameter.
 cmd.CommandText=cmd.CommandText.Replace("Silme) VALUES","Silme,OncekiHaliHtml) VALUES").Replace("@delete)","@delete,@previous)");
 cmd.Parameters.Add("@previous",SqlDbType.VarBinary,-1).Value=previousHtml;}
foreach(var p in new (string,object)[]{("@date",DateTime.Now),("@header","Web App · "+description),("@details","Web App · "+description+(string.IsNullOrWhiteSpace(details)?"":" · "+details)+" · ID: "+recordId),("@user",userId),
("@name",userName+" · Web App"),("@module",module),("@program",program),("@id",recordId),("@company",company),("@add",added),("@edit",!added)})cmd.Parameters.AddWithValue(p.Item1,p.Item2);
// This overrides the edit flag: it is true only when the row is neither added nor deleted, so a
// deletion logs Ekleme 0, Degistirme 0, Silme 1.
cmd.Parameters["@edit"].Value=!added&&!deleted;
cmd.Parameters.AddWithValue("@delete",deleted);
await cmd.ExecuteNonQueryAsync(ct);}}
