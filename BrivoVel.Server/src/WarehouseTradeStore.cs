/*
 * Keeps warehouse transfer tracking codes for one company, along with the service-invoice cost
 * that is spread over their linked transfer slip lines. Every query goes through Read, which adds
 * the company as @company. List and Preview read without locks. Save, Delete and Apply each run in
 * a Serializable transaction and first re-read the record with Snapshot under UPDLOCK/HOLDLOCK.
 * They compare its Version string with the one the caller got earlier, so a caller must take
 * Version from Preview before changing anything.
 */
using System.Collections;
using System.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// The connection is shared by every method, and each write opens its own transaction on it, so
/// calls on one instance have to be made one after another.
/// </summary>
sealed class WarehouseTradeStore(SqlConnection connection,string company,int timeout){
 Task<List<Dictionary<string,object?>>> Read(SqlTransaction? t,string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(connection,t,sql,timeout,ct,args.Prepend(("@company",company)).ToArray());
 /// <summary>
 /// Per record it counts linked transfer slips (Turu 20) and service invoices (Turu 4) and sums
 /// invoice detail Net as ToplamMasraf. It sums the reflected amount of slip sub-lines as
 /// YansitilanMasraf, and YansitmaVar is 1 when any sub-line holds a non-null reflected value.
 /// COALESCE turns an empty sum into 0.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> List(CancellationToken ct)=>Read(null,"""
 SELECT k.Id id,k.No,k.Tarih,k.Aciklama,k.DisTicaretBaglantiTuru,k.IhracatFisId,k.IthalatFisId,
 (SELECT COUNT(*) FROM dbo.MalzemeFisleri f WHERE f.SirketKodu=@company AND f.Turu=20 AND f.AntrepoTransferTakipId=k.Id) MalzemeFisiAdedi,
 (SELECT COUNT(*) FROM dbo.Belgeler b WHERE b.SirketKodu=@company AND b.Turu=4 AND b.AntrepoTransferTakipId=k.Id) HizmetFaturasiAdedi,
 COALESCE((SELECT SUM(d.Net) FROM dbo.Belgeler b JOIN dbo.BelgeDetaylari d ON d.BelgeId=b.BelgeId AND d.Turu=4 AND d.SirketKodu=@company WHERE b.SirketKodu=@company AND b.Turu=4 AND b.AntrepoTransferTakipId=k.Id),0) ToplamMasraf,
 COALESCE((SELECT SUM(d.YansiyanAntrepoMasraflariNet) FROM dbo.MalzemeFisleri f JOIN dbo.BelgeDetaylari d ON d.BelgeId=f.Id AND d.Turu=20 AND d.SirketKodu=@company AND d.AmbarFisAltSatiri=1 WHERE f.SirketKodu=@company AND f.Turu=20 AND f.AntrepoTransferTakipId=k.Id),0) YansitilanMasraf,
 CASE WHEN EXISTS(SELECT 1 FROM dbo.MalzemeFisleri f JOIN dbo.BelgeDetaylari d ON d.BelgeId=f.Id AND d.Turu=20 AND d.SirketKodu=@company AND d.AmbarFisAltSatiri=1 WHERE f.SirketKodu=@company AND f.Turu=20 AND f.AntrepoTransferTakipId=k.Id AND d.YansiyanAntrepoMasraflariNet IS NOT NULL) THEN 1 ELSE 0 END YansitmaVar
 FROM dbo.AntrepoTransferTakipKodlari k WHERE k.SirketKodu=@company ORDER BY k.Tarih,k.No,k.Id
 """,ct);
 /// <summary>
 /// Builds one flat list: the record row first (rows[0]), then its slips, its invoices, and the
 /// detail lines of both. If the record row is missing the call throws 404. The lock hints are
 /// added only when a transaction is given, so the rows stay locked until commit.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Snapshot(int id,SqlTransaction? t,CancellationToken ct){string hint=t==null?"":" WITH(UPDLOCK,HOLDLOCK)";var rows=await Read(t,$"SELECT * FROM dbo.AntrepoTransferTakipKodlari{hint} WHERE SirketKodu=@company AND Id=@id",ct,("@id",id));if(rows.Count!=1)throw new CardRuleException("Antrepo takip kaydı bulunamadı.",404);rows.AddRange(await Read(t,$"SELECT * FROM dbo.MalzemeFisleri{hint} WHERE SirketKodu=@company AND Turu=20 AND AntrepoTransferTakipId=@id ORDER BY Id",ct,("@id",id)));rows.AddRange(await Read(t,$"SELECT * FROM dbo.Belgeler{hint} WHERE SirketKodu=@company AND Turu=4 AND AntrepoTransferTakipId=@id ORDER BY BelgeId",ct,("@id",id)));rows.AddRange(await Read(t,$"SELECT d.* FROM dbo.BelgeDetaylari d{hint} WHERE d.SirketKodu=@company AND ((d.Turu=20 AND EXISTS(SELECT 1 FROM dbo.MalzemeFisleri f{hint} WHERE f.Id=d.BelgeId AND f.Turu=20 AND f.SirketKodu=@company AND f.AntrepoTransferTakipId=@id)) OR (d.Turu=4 AND EXISTS(SELECT 1 FROM dbo.Belgeler b{hint} WHERE b.BelgeId=d.BelgeId AND b.Turu=4 AND b.SirketKodu=@company AND b.AntrepoTransferTakipId=@id))) ORDER BY d.Turu,d.BelgeId,d.ID",ct,("@id",id)));return rows;}
 /// <summary>
 /// Hands all snapshot rows to ForeignTradeStore.Snapshot; the string it returns is what callers
 /// pass back as their version.
 /// </summary>
 internal static string Version(IEnumerable<Dictionary<string,object?>> rows)=>ForeignTradeStore.Snapshot(rows);
 async Task<(List<Dictionary<string,object?>> Lines,int Transfers,int Invoices,decimal Cost)> Costs(int id,SqlTransaction? t,CancellationToken ct){string hint=t==null?"":" WITH(UPDLOCK,HOLDLOCK)";var transfers=await Read(t,$"SELECT Id FROM dbo.MalzemeFisleri{hint} WHERE Turu=20 AND SirketKodu=@company AND AntrepoTransferTakipId=@id",ct,("@id",id));var lines=await Read(t,$"SELECT d.ID,d.Brut,d.AnaMiktari,d.Miktar,d.AmbarFisAltSatiri FROM dbo.BelgeDetaylari d{hint} JOIN dbo.MalzemeFisleri f{hint} ON f.Id=d.BelgeId AND f.Turu=20 AND f.SirketKodu=@company WHERE d.Turu=20 AND d.SirketKodu=@company AND f.AntrepoTransferTakipId=@id ORDER BY d.BelgeId,d.ID",ct,("@id",id));var invoices=await Read(t,$"SELECT b.BelgeId,d.Net FROM dbo.Belgeler b{hint} LEFT JOIN dbo.BelgeDetaylari d{hint} ON d.BelgeId=b.BelgeId AND d.Turu=4 AND d.SirketKodu=@company WHERE b.Turu=4 AND b.SirketKodu=@company AND b.AntrepoTransferTakipId=@id",ct,("@id",id));return(lines,transfers.Count,invoices.Select(r=>r["BelgeId"]).Distinct().Count(),invoices.Sum(r=>Number(r,"Net")??0));}
 /// <summary>
 /// Refuses with ArgumentException when there are no slips or no invoices. Only lines whose
 /// AmbarFisAltSatiri value is boolean true are passed to WarehouseCostRules.Allocate.
 /// </summary>
 static WarehouseCostShare[] Allocate((List<Dictionary<string,object?>> Lines,int Transfers,int Invoices,decimal Cost) costs){if(costs.Transfers==0)throw new ArgumentException("Ambar transfer fişi bulunamadı.");if(costs.Invoices==0)throw new ArgumentException("Alınan hizmet faturası yok.");return WarehouseCostRules.Allocate(costs.Cost,costs.Lines.Where(r=>r["AmbarFisAltSatiri"] is true).Select(r=>new WarehouseCostLine(Convert.ToInt32(r["ID"]),Number(r,"Brut"),Number(r,"AnaMiktari"),Number(r,"Miktar"))).ToArray());}
 /// <summary>
 /// Runs without a transaction or locks and calls Allocate only to learn whether it would throw.
 /// Its message becomes Message and Eligible is set to false. Allocated is the sum of sub-line Brut
 /// values, not of computed shares.
 /// </summary>
 internal async Task<object> Preview(int id,CancellationToken ct){var rows=await Snapshot(id,null,ct);var costs=await Costs(id,null,ct);string? error=null;try{Allocate(costs);}catch(ArgumentException x){error=x.Message;}var shares=costs.Lines.Where(r=>r["AmbarFisAltSatiri"] is true).ToArray();return new{Version=Version(rows),Card=rows[0],Eligible=error==null,Message=error,Amount=costs.Cost,Allocated=shares.Sum(r=>Number(r,"Brut")??0),TransferCount=costs.Transfers,LineCount=shares.Length};}
 /// <summary>
 /// Every entry is written with the fixed value 22 and the tracking id, and its text is given the
 /// "Antrepo · " prefix.
 /// </summary>
 Task Log(SqlTransaction? t,int id,int user,string name,string text,CancellationToken ct,bool added=false,bool deleted=false,int program=7)=>ErpBusinessLog.Write(connection,t,timeout,company,user,name,22,program,id,"Antrepo · "+text,added,ct,deleted);
 /// <summary>
 /// Id 0 inserts a new record and a positive Id updates one after its version is checked. The No
 /// must be unique among the company's other records, and any linked export or import slip must
 /// exist for the company. A LinkType outside 0–2 is rejected only when it is new or changed, so an
 /// existing odd value can be kept. SirketKodu is written only on insert. If anything throws before
 /// CommitAsync, disposing the transaction rolls it back.
 /// </summary>
 internal async Task<int> Save(WarehouseTradeWrite input,int user,string name,CancellationToken ct){if(input.Id<0||string.IsNullOrWhiteSpace(input.No)||input.No.Trim().Length>16)throw new ArgumentException("No alanı boş bırakılamaz ve en fazla 16 karakter olabilir.");await using var transaction=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var t=(SqlTransaction)transaction;Dictionary<string,object?>? old=null;if(input.Id>0){var rows=await Snapshot(input.Id,t,ct);if(Version(rows)!=input.Version)throw new CardRuleException("Kayıt veya bağlı kayıtlar değişti. Yeniden açın.",409);old=rows[0];}if((await Read(t,"SELECT Id FROM dbo.AntrepoTransferTakipKodlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND Id<>@id",ct,("@no",input.No.Trim()),("@id",input.Id))).Count>0)throw new CardRuleException("Bu No ile kayıt zaten mevcut!",409);foreach(var link in new[]{("DisTicaretIhracatFisleri",input.ExportId),("DisTicaretIthalatFisleri",input.ImportId)})if(link.Item2!=null&&(await Read(t,$"SELECT Id FROM dbo.[{link.Item1}] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",link.Item2))).Count!=1)throw new CardRuleException("Bağlı dış ticaret fişine erişilemiyor.",409);if(input.LinkType is<0 or>2&&(old==null||!Equals(old["DisTicaretBaglantiTuru"],input.LinkType)))throw new ArgumentException("Dış ticaret türü geçersiz. Desteklenen bir değer seçin.");var values=new Dictionary<string,object?>{["No"]=input.No.Trim(),["Tarih"]=input.Date,["Aciklama"]=input.Description?.Trim()??"",["DisTicaretBaglantiTuru"]=input.LinkType,["IhracatFisId"]=input.ExportId,["IthalatFisId"]=input.ImportId};if(input.Id==0)values["SirketKodu"]=company;var schema=await SqlRecordSchema.Read(connection,t,"AntrepoTransferTakipKodlari",timeout,ct);SqlRecordSchema.Validate(schema,values,input.Id==0);var id=await SqlRecordWriter.Write(connection,t,"AntrepoTransferTakipKodlari","Id",input.Id,values,timeout,ct);await Log(t,id,user,name,"Takip kodu kaydı",ct,input.Id==0);await t.CommitAsync(ct);return id;}
 /// <summary>
 /// Deletion is refused while any slip or document row refers to this id. The DELETE must affect
 /// exactly one row, otherwise it throws 409 and the transaction rolls back.
 /// </summary>
 internal async Task Delete(int id,string version,int user,string name,CancellationToken ct){await using var transaction=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var t=(SqlTransaction)transaction;var rows=await Snapshot(id,t,ct);if(Version(rows)!=version)throw new CardRuleException("Kayıt değişti. Yeniden açın.",409);if((await Read(t,"SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE AntrepoTransferTakipId=@id UNION ALL SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE AntrepoTransferTakipId=@id",ct,("@id",id))).Count>0)throw new CardRuleException("Antrepo takip koduna bağlı malzeme fişi veya belge var; silinemez.",409);await using var delete=new SqlCommand("DELETE dbo.AntrepoTransferTakipKodlari WHERE Id=@id AND SirketKodu=@company",connection,t){CommandTimeout=timeout};delete.Parameters.AddWithValue("@id",id);delete.Parameters.AddWithValue("@company",company);if(await delete.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Kayıt silinemedi.",409);await Log(t,id,user,name,"Takip kodu silme",ct,deleted:true);await t.CommitAsync(ct);}
 /// <summary>
 /// Writes a share onto every Turu 20 line of the linked slips. Lines without a share, including
 /// non-sub-lines and all lines when undo is set, get NULL. ToDictionary needs one share per line
 /// id. Each UPDATE must hit exactly one row, so a line deleted elsewhere aborts the whole run.
 /// Both values are sent as decimal(28,5).
 /// </summary>
 internal async Task Apply(int id,string version,bool undo,int user,string name,CancellationToken ct,int program=7){await using var transaction=await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var t=(SqlTransaction)transaction;var kart=await Snapshot(id,t,ct);if(Version(kart)!=version)throw new CardRuleException("Kayıt veya maliyet kaynakları değişti. Yeniden listeleyin.",409);var costs=await Costs(id,t,ct);var lines=costs.Lines;var shares=undo?Array.Empty<WarehouseCostShare>():Allocate(costs);var byId=shares.ToDictionary(s=>s.Id);foreach(var line in lines){int lineId=Convert.ToInt32(line["ID"]);byId.TryGetValue(lineId,out var share);await using var command=new SqlCommand("UPDATE dbo.BelgeDetaylari SET YansiyanAntrepoMasraflariNet=@net,YansiyanAntrepoMasraflariFiyat=@price WHERE ID=@id AND SirketKodu=@company AND Turu=20",connection,t);command.CommandTimeout=timeout;command.Parameters.AddWithValue("@id",lineId);command.Parameters.AddWithValue("@company",company);command.Parameters.Add("@net",System.Data.SqlDbType.Decimal).Value=(object?)share?.Net??DBNull.Value;command.Parameters["@net"].Precision=28;command.Parameters["@net"].Scale=5;command.Parameters.Add("@price",System.Data.SqlDbType.Decimal).Value=(object?)share?.Price??DBNull.Value;command.Parameters["@price"].Precision=28;command.Parameters["@price"].Scale=5;if(await command.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Maliyet satırı güncellenemedi.",409);}await Log(t,id,user,name,undo?"Masraf yansıtma geri al":"Masraf yansıtma",ct,program:program);await t.CommitAsync(ct);}
 /// <summary>
 /// A missing key or a null value gives null; any other value goes through Convert.ToDecimal and
 /// throws if it cannot be converted.
 /// </summary>
 static decimal? Number(Dictionary<string,object?> row,string key)=>row.GetValueOrDefault(key) is null?null:Convert.ToDecimal(row.GetValueOrDefault(key));
}
