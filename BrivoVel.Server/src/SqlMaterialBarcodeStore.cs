/*
 * Reads, checks and writes barcode rows of dbo.MalzemeBarkodlari, with every query limited to one
 * company code. The instance methods take the company and command timeout from the constructor,
 * while the static lookups take them as arguments. Read and Duplicates hold update and range
 * locks, so within the caller's transaction the rows they see stay fixed until Save or Delete
 * runs. Save checks the live column schema before writing, and Delete fails unless exactly one row
 * was removed.
 */
using System.Data; using System.Data.Common; using System.Globalization; using System.Text.Json; using Microsoft.Data.SqlClient; using BrivoVel.Application;
namespace BrivoVel.Server;
sealed class SqlMaterialBarcodeStore(ErpDatabaseSettings settings,string company)
{
 internal Task<Dictionary<string,object?>?> Resolve(SqlConnection c,string barcode,CancellationToken ct)=>Resolve(c,company,barcode,settings.CommandTimeoutSeconds,ct);
 /// <summary>
 /// Returns the first match after trimming the barcode, with a null priority counting as 1 and ties
 /// broken by ID; returns null when no row matches.
 /// </summary>
 internal static async Task<Dictionary<string,object?>?> Resolve(SqlConnection c,string company,string barcode,int timeout,CancellationToken ct){List<Dictionary<string,object?>> rs=await SqlRowReader.Read(c,null,"SELECT TOP(1) ID,MalzemeId,BirimSira FROM dbo.MalzemeBarkodlari WHERE SirketKodu=@company AND Barkod=@barcode ORDER BY ISNULL(Oncelik,1),ID",timeout,ct,("@company",company),("@barcode",barcode.Trim()));return rs.FirstOrDefault();}
 internal static async Task<List<Dictionary<string,object?>>> Candidates(SqlConnection c,SqlTransaction? t,string company,CustomerAccess access,string barcode,int timeout,CancellationToken ct){string expression=await new SqlFinancialReportScope(c,t,access,timeout).Where("Malzemeler","m",ct);return await SqlRowReader.Read(c,t,"SELECT b.ID id,m.MalzemeId materialId,m.Kodu code,m.Adi name,b.BirimSira sequence FROM dbo.MalzemeBarkodlari b JOIN dbo.Malzemeler m ON m.MalzemeId=b.MalzemeId AND m.SirketKodu=@company WHERE b.SirketKodu=@company AND b.Barkod=@barcode AND ("+expression+") AND ISNULL(m.Aktif,1)=1 AND ISNULL(m.Turu,0)<>5 ORDER BY ISNULL(b.Oncelik,1),b.ID",timeout,ct,("@company",company),("@barcode",barcode.Trim()),("@codes",JsonSerializer.Serialize(access.Codes)),("@departments",JsonSerializer.Serialize(access.Departments)),("@types",JsonSerializer.Serialize(access.HiddenTypes)));}
 /// <summary>
 /// These locks last only as long as a transaction; with a null transaction they end when the
 /// statement ends.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> Read(SqlConnection c,SqlTransaction? t,int material,CancellationToken ct)=>SqlRowReader.Read(c,t,"SELECT ID,Barkod,BirimSira,Fiyat,Oncelik FROM dbo.MalzemeBarkodlari WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company ORDER BY ID",settings.CommandTimeoutSeconds,ct,("@id",material),("@company",company));
 /// <summary>
 /// Finds rows on other materials in the same company that use this exact barcode, without trimming
 /// it.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> Duplicates(SqlConnection c,SqlTransaction? t,int material,string barcode,CancellationToken ct)=>SqlRowReader.Read(c,t,"SELECT ID,MalzemeId FROM dbo.MalzemeBarkodlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Barkod=@barcode AND MalzemeId<>@material ORDER BY ID",settings.CommandTimeoutSeconds,ct,("@company",company),("@barcode",barcode),("@material",material));
 /// <summary>
 /// max_length is in bytes and is -1 for MAX columns. For example, nvarchar(50) reports 100, giving
 /// a limit of 50; a MAX column is capped at 4000.
 /// </summary>
 internal async Task Save(SqlConnection c,SqlTransaction t,int material,MaterialBarcodeSave input,CancellationToken ct){var schema=await SqlRowReader.Read(c,t,"SELECT name,TYPE_NAME(system_type_id) AS type,max_length,scale FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.MalzemeBarkodlari') AND name IN(N'Barkod',N'Fiyat')",settings.CommandTimeoutSeconds,ct);var b=schema.SingleOrDefault(r=>Equals(r["name"],"Barkod"));var pr=schema.SingleOrDefault(r=>Equals(r["name"],"Fiyat"));if(b is null||pr is null||Convert.ToString(pr["type"]) is not ("decimal" or "numeric" or "money" or "smallmoney"))throw new CardRuleException("ERP barkod şeması desteklenmiyor.",409);int max=Convert.ToInt32(b["max_length"]);int limit=max<0?4000:max/(Convert.ToString(b["type"])!.StartsWith('n')?2:1);if(input.Barcode.Length>limit)throw new CardRuleException($"Barkod en fazla {limit} karakter olabilir.",400);
 // Material and company come from the store, not from the input, so a save cannot move a row to
 // another material or company.
 await SqlRecordWriter.Write(c,t,"MalzemeBarkodlari","ID",input.Id,new(){["MalzemeId"]=material,["SirketKodu"]=company,["Barkod"]=input.Barcode,["BirimSira"]=input.Unit,["Fiyat"]=input.Price,["Oncelik"]=input.Priority},settings.CommandTimeoutSeconds,ct);}
 /// <summary>
 /// Because ID, material and company must all match, a stale or foreign ID affects zero rows and
 /// raises a 409.
 /// </summary>
 internal async Task Delete(SqlConnection c,SqlTransaction t,int material,int id,CancellationToken ct){using var cmd=new SqlCommand("DELETE dbo.MalzemeBarkodlari WHERE ID=@id AND MalzemeId=@material AND SirketKodu=@company",c,t){CommandTimeout=settings.CommandTimeoutSeconds};cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@material",material);cmd.Parameters.AddWithValue("@company",company);if(await cmd.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Barkod değişti; işlem geri alındı.",409);}
}
