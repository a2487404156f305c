/*
 * Finds which document line owns a lot movement by walking consignment dispatch links upward from
 * a line, and rejects a movement that other lines share outside that chain. Owner checks each hop
 * against the parent line and the dispatch header, then caches every result. HasAliases runs Owner
 * for each other line that points at the movement.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Rows and headers are cached by ID, including null when no row was found. Owners are keyed by
/// line and movement.
/// </summary>
internal sealed class LotConsignmentLinks(SqlConnection connection,SqlTransaction transaction,string company,int timeout){private readonly Dictionary<int,Dictionary<string,object?>> lines=new(),headers=new();private readonly Dictionary<(int,int),int> owners=new();
static int I(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);static string S(Dictionary<string,object?> r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(connection,transaction,sql,timeout,ct,args);
/// <summary>
/// Type 20 and above uses module 1, whose TUR must equal GirisCikisKodu. Lower types use module 3
/// and DocumentLotRules.Direction.
/// </summary>
static bool Owns(Dictionary<string,object?> line,Dictionary<string,object?> move){int type=I(line,"Turu"),module=type>=20?1:3;return I(line,"ID")==I(move,"BelgeDetayId")&&I(line,"BelgeId")==I(move,"IlgiliFisId")&&I(line,"LotId")==I(move,"LOTURUNYERIID")&&I(line,"LotHareketId")==I(move,"ID")&&I(move,"Modul")==module&&I(move,"TUR")==(module==1?I(line,"GirisCikisKodu"):DocumentLotRules.Direction(type));}
/// <summary>
/// The path set stops cycles. On a cache hit, TryGetValue fills owner; every other break leaves
/// owner at 0.
/// </summary>
internal async Task<int> Owner(Dictionary<string,object?> line,Dictionary<string,object?> move,CancellationToken ct){int movement=I(move,"ID");var path=new HashSet<int>();var current=line;int owner=0;while(path.Add(I(current,"ID"))){ct.ThrowIfCancellationRequested();if(S(current,"SirketKodu")!=company||I(current,"LotHareketId")!=movement||I(current,"LotId")!=I(move,"LOTURUNYERIID")||owners.TryGetValue((I(current,"ID"),movement),out owner))break;
 if(Owns(current,move)){owner=I(current,"ID");break;}int parent=I(current,"EmanetSevkId");if(parent<=0)break;
 // The parent must be a consignment line with the same company, material, account, lot and
 // movement. The child's type must be the dispatch type of the parent's type.
 if(!lines.TryGetValue(parent,out var source))lines[parent]=source=(await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",ct,("@id",parent))).SingleOrDefault();if(source is null||S(source,"SirketKodu")!=company||source.GetValueOrDefault("Emanet") is not true||I(source,"MalzemeId")!=I(current,"MalzemeId")||I(source,"CariHesapId")!=I(current,"CariHesapId")||I(source,"LotId")!=I(current,"LotId")||I(source,"LotHareketId")!=movement||I(current,"Turu")!=ConsignmentDispatchRules.DispatchType(I(source,"Turu")))break;
 int dispatch=I(current,"IrsaliyeId");if(dispatch<=0||I(current,"BelgeId")!=dispatch)break;
 if(!headers.TryGetValue(dispatch,out var header))headers[dispatch]=header=(await Rows("SELECT Id,SirketKodu,Turu,EmanetSevki FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",ct,("@id",dispatch))).SingleOrDefault();
 if(header is null||S(header,"SirketKodu")!=company||header.GetValueOrDefault("EmanetSevki") is not true||I(header,"Turu")!=I(current,"Turu"))break;current=source;source=null;}
// Every visited line stores the same result, even 0, so later walks stop at the first cached line.
foreach(int c in path)owners[(c,movement)]=owner;return owner;}
/// <summary>
/// Returns true if other lines share the movement. Throws a 409 error if any of them resolves to a
/// different owner.
/// </summary>
internal async Task<bool> HasAliases(Dictionary<string,object?> source,Dictionary<string,object?> movement,CancellationToken ct){var refs=await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE LotHareketId=@move AND ID<>@source ORDER BY ID",ct,("@move",I(movement,"ID")),("@source",I(source,"ID")));foreach(var row in refs)if(await Owner(row,movement,ct)!=I(source,"ID"))throw new CardRuleException("Lot hareketi doğrulanmış emanet zinciri dışında başka bir belge kalemine bağlı. Lot hareketi değiştirilmedi.",409);return refs.Count>0;}}
