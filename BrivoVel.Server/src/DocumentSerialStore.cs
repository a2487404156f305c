/*
 * Keeps the serial-number links of document detail lines in BelgeDetaySeriler, using one
 * connection and transaction and one company code, which Read adds to every query as @company.
 * Balance sums the direction codes of a serial's rows in a warehouse, and Choices and
 * ValidateImportAvailability use it to show and check stock. Load attaches stored serial ids and a
 * fingerprint to loaded lines. Validate checks a line's chosen ids, and Write replaces a line's
 * links through Remove, which first refuses to drop incoming links whose serial has already gone
 * out. Several reads take HOLDLOCK or UPDLOCK so that checked rows stay stable until the
 * transaction ends.
 */
namespace BrivoVel.Server;using BrivoVel.Application;using System.Text.Json;using Microsoft.Data.SqlClient;sealed class DocumentSerialStore(SqlConnection c,SqlTransaction t,int timeout,string company){
Task<List<Dictionary<string,object?>>>Read(string sql,CancellationToken ct,params(string,object?)[]args)=>SqlRowReader.Read(c,t,sql,timeout,ct,new (string,object?)[]{("@company",company)}.Concat(args).ToArray());
/// <summary>
/// Missing keys and nulls become 0 or "", so absent values compare equal to zero or empty values in
/// the checks below.
/// </summary>
static int I(Dictionary<string,object?>row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0);static string S(Dictionary<string,object?>row,string key)=>Convert.ToString(row.GetValueOrDefault(key))??"";
/// <summary>
/// Runs one Balance query per returned serial, so the cost grows with the number of choices.
/// </summary>
internal async Task<List<Dictionary<string,object?>>>Choices(int material,string warehouse,string? search,CancellationToken ct){var rows=await MaterialSpecialReferenceReader.Read(c,t,timeout,company,"serials",material,search,ct);foreach(var d in rows){d["balance"]=await Balance(I(d,"id"),warehouse,ct);}return rows;}
/// <summary>
/// Each row adds its own direction code, so rows coded 1, 1 and -1 give a balance of 1. A serial
/// with no rows gives 0 through ISNULL.
/// </summary>
internal async Task<decimal>Balance(int serial,string warehouse,CancellationToken ct){var row=(await Read("SELECT ISNULL(SUM(CONVERT(decimal(28,0),GirisCikisKodu)),0) balance FROM dbo.BelgeDetaySeriler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeSeriId=@serial AND AmbarKodu=@warehouse",ct,("@serial",serial),("@warehouse",warehouse))).Single();return Convert.ToDecimal(row["balance"]);}
/// <summary>
/// warehouses is indexed in step with input.Lines. Duplicate serials across lines are rejected
/// before the direction test, so incoming documents are checked for them too. Lines whose material
/// allows a negative serial level skip the stock check.
/// </summary>
internal async Task ValidateImportAvailability(InvoiceEditInput input,string[]warehouses,Dictionary<int,Dictionary<string,object?>>materials,CancellationToken ct){var ids=input.Lines.SelectMany(l=>l.SerialIds??[]).ToArray();if(ids.Length!=ids.Distinct().Count())throw new ArgumentException("Aynı seri aktarımda birden fazla kaleme seçilemez.");if(DocumentLotRules.Direction(input.Type)>0)return;for(var i=0;i<input.Lines.Length;i++){var line=input.Lines[i];if(materials[line.MaterialId].GetValueOrDefault("SeriNegatifSeviyeIzinli")is bool x&&x)continue;foreach(var id in line.SerialIds??[]){var balance=await Balance(id,warehouses[i],ct);if(balance<1)throw new CardRuleException("Seçilen serinin bu ambarda kullanılabilir stoğu yok. Seri seçimini yenileyin.",409);}}}
internal async Task Load(List<Dictionary<string,object?>>lines,CancellationToken ct){var ids=lines.Select(l=>I(l,"ID")).Where(id=>id>0).Distinct().ToArray();if(ids.Length==0)return;
var rows=await Read("SELECT * FROM dbo.BelgeDetaySeriler WHERE BelgeDetayId IN(SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@serialLines")+") ORDER BY Id",ct,("@serialLines",SqlXmlList.Serialize(ids)));
// Rows with a zero direction code are kept only when a line matches them on detail id, document
// id, type and guid.
rows=rows.Where(r=>I(r,"GirisCikisKodu")!=0||lines.Any(l=>I(l,"ID")==I(r,"BelgeDetayId")&&I(l,"BelgeId")==I(r,"BelgeId")&&I(l,"Turu")==I(r,"Turu")&&S(l,"MalzemeSeriGuid")==S(r,"GuidTemp"))).ToList();
// The SQL filters only by detail id, so rows of another company are caught here and the whole load
// fails.
if(rows.Any(r=>S(r,"SirketKodu")!=company))throw new ErpAccessDeniedException();
var grouped=rows.GroupBy(r=>I(r,"BelgeDetayId")).ToDictionary(g=>g.Key,g=>g.ToList());
// The group may not differ from its line in any compared column or repeat a serial. If the line
// names a single serial, that serial must appear among non-empty rows.
foreach(var line in lines){var group=grouped.GetValueOrDefault(I(line,"ID"))??new();if(group.Count==0&&I(line,"TeknikServisMalzemeId")==0&&string.IsNullOrEmpty(S(line,"MalzemeSeriGuid")))continue;if(group.Any(r=>I(r,"MalzemeSeriId")<=0||I(r,"BelgeId")!=I(line,"BelgeId")||I(r,"MalzemeId")!=I(line,"MalzemeId")||I(r,"Turu")!=I(line,"Turu")||I(r,"GirisCikisKodu")!=I(line,"GirisCikisKodu")||S(r,"AmbarKodu")!=S(line,"AmbarKodu")||S(r,"GuidTemp")!=S(line,"MalzemeSeriGuid"))||group.GroupBy(r=>I(r,"MalzemeSeriId")).Any(g=>g.Count()>1)||(I(line,"TeknikServisMalzemeId")>0&&group.Count>0&&!group.Any(r=>I(r,"MalzemeSeriId")==I(line,"TeknikServisMalzemeId"))))throw new CardRuleException("Faturanın seri bağlantısı kalem, malzeme, ambar veya stok yönüyle uyuşmuyor.",409);
// With no rows but a stored single serial, that serial is reported alone. The fingerprint hashes
// the serialized rows so that later changes can be detected.
line["WebSerialIds"]=group.Count==0&&I(line,"TeknikServisMalzemeId")>0?new[]{I(line,"TeknikServisMalzemeId")}:group.Select(r=>I(r,"MalzemeSeriId")).Distinct().ToArray();line["WebSerialFingerprint"]=CardRecordValues.Version(new Dictionary<string,object?>{["rows"]=JsonSerializer.Serialize(group)});}}
/// <summary>
/// Ids fall back to the previous line's WebSerialIds when none are sent. Materials without tracking
/// return an empty array even if ids were given.
/// </summary>
internal async Task<int[]>Validate(InvoiceLineInput line,Dictionary<string,object?>material,Dictionary<string,object?>?previous,CancellationToken ct,bool requireCount=true){var ids=line.SerialIds??previous?.GetValueOrDefault("WebSerialIds")as int[]??[];if(!(material.GetValueOrDefault("TeknikServisTakipli")is bool x&&x))return[];var required=line.Quantity*(line.UnitFactor??1);
// Rounding is to even, so a required 2.5 needs 2 serials and 3.5 needs 4. The int.MaxValue test
// runs before decimal.ToInt32 so that the conversion cannot overflow.
if(requireCount&&(ids.Length==0||required>int.MaxValue||ids.Length<decimal.ToInt32(decimal.Round(required,0,MidpointRounding.ToEven))))throw new CardRuleException("Seçilen seri sayısı ana miktardan az olamaz.",400);
if(ids.Any(id=>id<=0)||ids.Distinct().Count()!=ids.Length)throw new ArgumentException("Seri seçimi geçersiz veya yinelenmiş.");
// Each id must belong to this company and this line's material. Otherwise access is denied rather
// than reporting a rule error.
foreach(var id in ids){var r=await Read("SELECT Id FROM dbo.TeknikServisMalzemeler WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND MalzemeId=@material",ct,("@id",id),("@material",line.MaterialId));
if(r.Count!=1)throw new ErpAccessDeniedException();}return ids;}
internal async Task Remove(Dictionary<string,object?>previous,IEnumerable<int>keep,CancellationToken ct,string?destinationWarehouse=null,int?destinationDirection=null){var old=await Read("SELECT * FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeDetayId=@id AND SirketKodu=@company",ct,("@id",I(previous,"ID")));var retained=keep.ToHashSet();
// All of the detail's rows are deleted, kept serials included. Write inserts the kept ones again
// afterwards.
await CheckRemoval(old,retained,ct,destinationWarehouse,destinationDirection);using var command=new SqlCommand("DELETE dbo.BelgeDetaySeriler WHERE BelgeDetayId=@id AND SirketKodu=@company",c,t){CommandTimeout=timeout};command.Parameters.AddWithValue("@id",I(previous,"ID"));command.Parameters.AddWithValue("@company",company);await command.ExecuteNonQueryAsync(ct);}
/// <summary>
/// An empty retained set makes every incoming row subject to the outgoing check.
/// </summary>
internal async Task ValidateRemoval(Dictionary<string,object?>previous,CancellationToken ct){var old=await Read("SELECT * FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeDetayId=@id AND SirketKodu=@company",ct,("@id",I(previous,"ID")));await CheckRemoval(old,[],ct,null,null);}
async Task CheckRemoval(List<Dictionary<string,object?>>old,HashSet<int>retained,CancellationToken ct,string? destinationWarehouse,int? destinationDirection){
// Only incoming rows (code 1) are checked, and only when they are dropped, moved to another
// warehouse, or given another direction. A matching outgoing row (-1) for the same serial and
// warehouse blocks the change.
foreach(var row in old.Where(r=>I(r,"GirisCikisKodu")==1&&(!retained.Contains(I(r,"MalzemeSeriId"))||(destinationWarehouse!=null&&S(r,"AmbarKodu")!=destinationWarehouse)||(destinationDirection!=null&&I(r,"GirisCikisKodu")!=destinationDirection)))){if((await Read("SELECT TOP(1) Id FROM dbo.BelgeDetaySeriler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeSeriId=@serial AND GirisCikisKodu=-1 AND AmbarKodu=@warehouse",ct,("@serial",I(row,"MalzemeSeriId")),("@warehouse",S(row,"AmbarKodu")))).Count>0)throw new CardRuleException("Seri stok çıkışı bulunan giriş kaleminin seri bağlantısı kaldırılamaz.",409);}}
internal async Task Write(int[]ids,int detail,int document,int material,string warehouse,int type,int direction,int position,Dictionary<string,object?>?previous,CancellationToken ct){if(t==null)throw new InvalidOperationException("Seri kaydı transaction gerektirir.");
// Remove must run before the inserts, because it deletes every row of the detail. The guid is
// empty when there are no ids, reuses the previous guid when there is one, and is new otherwise.
if(previous!=null)await Remove(previous,ids,ct,warehouse,direction);var guid=ids.Length==0?"":previous!=null&&!string.IsNullOrEmpty(S(previous,"MalzemeSeriGuid"))?S(previous,"MalzemeSeriGuid"):Guid.NewGuid().ToString();
foreach(var serial in ids)await SqlRecordWriter.Write(c,t,"BelgeDetaySeriler","Id",0,new(){["SirketKodu"]=company,["BelgeId"]=document,["BelgeDetayId"]=detail,["MalzemeSeriId"]=serial,["MalzemeId"]=material,["AmbarKodu"]=warehouse,["KalemSira"]=position,["GuidTemp"]=guid,["GirisCikisKodu"]=direction,["Turu"]=type},timeout,ct);
// The detail row records the first serial, or 0 when there are none, together with the shared
// guid.
await SqlRecordWriter.Write(c,t,"BelgeDetaylari","ID",detail,new(){["TeknikServisMalzemeId"]=ids.FirstOrDefault(),["MalzemeSeriGuid"]=guid},timeout,ct);}}
/// <summary>
/// The export id takes precedence: with trade enabled, IhracatId 5 and IthalatId 7 yield export 5
/// and import 0. With trade disabled, both come out 0.
/// </summary>
static class DocumentTradeLink{internal static Dictionary<string,object?>Read(IReadOnlyDictionary<string,object?>source){var enabled=source.GetValueOrDefault("DisTicaret")is bool value&&value;var export=enabled?Convert.ToInt32(source.GetValueOrDefault("IhracatId")??0):0;var import=enabled&&export<=0?Convert.ToInt32(source.GetValueOrDefault("IthalatId")??0):0;return new(){["DisTicaret"]=enabled,["IhracatId"]=export,["IthalatId"]=import};}}
/// <summary>
/// A positional record, so instances compare by Id, Version and Scope.
/// </summary>
sealed record DynamicLegacyCommand(int Id,string Version,string Scope);
