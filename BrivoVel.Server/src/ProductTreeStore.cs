/*
 * Serves product trees (UrunAgaclari) to the application, limited to the caller's company,
 * ownership and department scope. Trees are listed or opened, and material data is attached to
 * them. It also provides the material search and the option lists that the tree editor uses. Every
 * material that a tree points at goes through Material, which denies access to rows that are
 * missing or out of scope. Open reads inside one RepeatableRead transaction, while List, Lookup
 * and Options use no transaction. Write, Execute, Ref and Audit all take a caller's transaction,
 * so a save's checks, writes and log entry commit together.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.Server;
namespace BrivoVel.Server;
using System.Data;
using BrivoVel.Application;

internal sealed partial class ProductTreeStore(SqlConnection connection, ProductionRecipeContext context, int timeout) {
    /// <summary>
    /// Every query runs on this connection, so the reads in Options run one after another.
    /// </summary>
    private SqlConnection connection = connection;
    /// <summary>
    /// Supplies the company, login, access scope, price permission and policy that every query and
    /// filter below depends on.
    /// </summary>
    private ProductionRecipeContext context = context;
    private int timeout = timeout;
    private static int I(IReadOnlyDictionary<string, object?> r, string k) => ProductionRecipeStore.I(r, k);
    private static decimal N(IReadOnlyDictionary<string, object?> r, string k) => ProductionRecipeStore.N(r, k);
    private static string? S(IReadOnlyDictionary<string, object?> r, string k) => ProductionRecipeStore.S(r, k);
    /// <summary>
    /// A null transaction runs the query on its own, outside any caller's transaction.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(connection,t,sql,timeout,ct,args);
    /// <summary>
    /// All three tests must pass. With OwnOnly set, the creator must be the login itself or the
    /// login followed by " · Web App". An empty department code is visible to everyone.
    /// </summary>
    private bool Allowed(IReadOnlyDictionary<string,object?> h)=>S(h,"SirketKodu")==context.Company&&(!context.OwnOnly||S(h,"Ekleyen")==context.Login||S(h,"Ekleyen")==context.Login+" · Web App")&&(context.Access.Unrestricted||S(h,"BolumKodu")==""||context.Access.Departments.Contains(S(h,"BolumKodu")));
    /// <summary>
    /// HOLDLOCK keeps the row locked until the surrounding transaction ends. When no row matches
    /// the id for this company, the result is the same access-denied error as a scope failure.
    /// </summary>
    private async Task<Dictionary<string,object?>> Material(int id,SqlTransaction? t,CancellationToken ct){var r=await Rows(t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@c",ct,("@id",id),("@c",context.Company));var m=r.SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(m,"YetkiKodu"),S(m,"BolumKodu")))throw new ErpAccessDeniedException();return m;}
    /// <summary>
    /// Trees with no main material (id 0) are kept with null code and name and empty category
    /// fields.
    /// </summary>
    internal async Task<object> List(CancellationToken ct){var items=new List<Dictionary<string,object?>>();
        // When a header's main material is missing or out of scope, that tree is skipped instead
        // of failing the whole list.
        foreach(var h in (await Rows(null,"SELECT * FROM dbo.UrunAgaclari WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company))).Where(Allowed)){Dictionary<string,object?>? m=null;try{if(I(h,"AnaMalzemeId")>0)m=await Material(I(h,"AnaMalzemeId"),null,ct);}catch(ErpAccessDeniedException){continue;}h["MKodu"]=m?.GetValueOrDefault("Kodu");h["MAdi"]=m?.GetValueOrDefault("Adi");h["Kategori"]=m?.GetValueOrDefault("Kategorikodu")??"";h["AltKategori"]=m?.GetValueOrDefault("AltKategorikodu")??"";h["MalzemeSinifId"]=m?.GetValueOrDefault("MalzemeSinifId");if(!context.CanPrices)ProductionRecipeStore.HidePrices(h);items.Add(h);}return items;}
    /// <summary>
    /// RepeatableRead keeps the tree and its materials stable across these reads. The version is
    /// computed from the rows as read, before display fields are added or prices hidden. Any
    /// out-of-scope material denies the whole tree. A row with no material (id 0) keeps null code
    /// and name.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct){var t=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);try{var s=await Raw(id,t,ct);var version=SectoralDefinitionStore.Version(s);foreach(var r in s.Lines.Append(s.Header)){var mid=I(r,r==s.Header?"AnaMalzemeId":"MalzemeId");var m=mid>0?await Material(mid,t,ct):new();r["MKodu"]=m.GetValueOrDefault("Kodu");r["MAdi"]=m.GetValueOrDefault("Adi");r["units"]=InvoiceUnits.Read(m);if(!context.CanPrices)ProductionRecipeStore.HidePrices(r);}
        // The transaction is committed only after every material passed its scope check. If it is
        // disposed without a commit, it rolls back.
        await t.CommitAsync(ct);return new{tree=s,version,scope=context.Scope};}finally{await t.DisposeAsync();}}
    /// <summary>
    /// Inactive materials are allowed when kind is not "materials", or when the line id belongs to
    /// the given tree (&amp;&amp; binds before ||). Fetching 101 rows shows whether more exist. An
    /// empty search matches everything, and otherwise the text is searched as a substring of "code
    /// name".
    /// </summary>
    internal async Task<object> Lookup(string kind,string search,CancellationToken ct,int tree=0,int line=0){bool inactive=false;if(tree>0){var selected=await Raw(tree,null,ct);inactive=kind!="materials"||line>0&&selected.Lines.Any(r=>I(r,"Id")==line);}if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");await using var q=new SqlCommand("",connection){CommandTimeout=timeout};var s=MaterialService.Scope(q,context.Access,"m");var types=kind=="route-materials"?"NOT IN(4,5,6)":"IN("+string.Join(',',ProductTrees.MaterialTypes(kind))+")";q.CommandText=$"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka,m.Brm1,m.Brm2,m.Brm3,m.Brm4,m.Brm2Carpan,m.Brm3Carpan,m.Brm4Carpan FROM dbo.Malzemeler m WHERE m.SirketKodu=@c AND {s} AND (@inactive=1 OR m.Aktif=1) AND m.Turu {types} AND (@s='' OR CHARINDEX(@s,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu";
        q.Parameters.AddWithValue("@c",context.Company);q.Parameters.AddWithValue("@s",search);q.Parameters.AddWithValue("@inactive",inactive);
        // Only the first 100 rows are returned, and hasMore is true when a 101st came back.
        var rows=await MaterialService.Read(q,ct);foreach(var r in rows)r["units"]=InvoiceUnits.Read(r);return new{items=rows.Take(100),hasMore=rows.Count>100};}
    /// <summary>
    /// The value is true unless the policy holds a boolean false. A missing policy, a missing key
    /// or a string "false" all leave it on.
    /// </summary>
    internal bool ShowClassTree=>context.Policy?.GetValueOrDefault("TreeShowClasses") is not false;
    internal bool CategoryMode=>context.Policy?.GetValueOrDefault("TreeCategoryMode") is not false;
    /// <summary>
    /// Materials of type 5 serve as class nodes, and MalzemeSinifId gives each node's parent. The
    /// same material scope as Lookup is applied.
    /// </summary>
    private async Task<object> Classes(CancellationToken ct){await using var q=new SqlCommand("",connection){CommandTimeout=timeout};var s=MaterialService.Scope(q,context.Access,"m");
        q.CommandText="SELECT m.MalzemeId id,m.MalzemeSinifId parent,m.Kodu code,m.Adi name FROM dbo.Malzemeler m WHERE m.SirketKodu=@c AND m.Turu=5 AND "+s+" ORDER BY m.Kodu";
        q.Parameters.AddWithValue("@c",context.Company);return await MaterialService.Read(q,ct);}
    /// <summary>
    /// Operations and machines include shared rows whose company is NULL. Stations keep inactive
    /// rows and return their Aktif flag.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct){var classes=await Classes(ct);
        var warehouses=await Rows(null,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu",ct,("@c",context.Company));
        var stations=await Rows(null,"SELECT Id id,Kod code,Adi name,Aktif FROM dbo.IsIstasyonlari WHERE SirketKodu=@c ORDER BY Kod",ct,("@c",context.Company));
        var operations=await Rows(null,"SELECT Id id,No code,Adi name FROM dbo.UretimOperasyonlari WHERE SirketKodu=@c OR SirketKodu IS NULL ORDER BY No",ct,("@c",context.Company));
        var machines=await Rows(null,"SELECT Id id,Kodu code,Adi name FROM dbo.Makineler WHERE SirketKodu=@c OR SirketKodu IS NULL ORDER BY Kodu",ct,("@c",context.Company));
        var criteria=await Rows(null,"SELECT Id id,Aciklama name FROM dbo.UretimKaliteKontrolKriterleri WHERE SirketKodu=@c ORDER BY Id",ct,("@c",context.Company));
        return new{classes,warehouses,stations,operations,machines,criteria};}
    /// <summary>
    /// The schema is reread on every call. An id of 0 is validated as an insert, and the writer's
    /// returned id is passed back.
    /// </summary>
    private async Task<int> Write(SqlTransaction t,string table,int id,Dictionary<string,object?> values,CancellationToken ct){var schema=await SqlRecordSchema.Read(connection,t,table,timeout,ct);SqlRecordSchema.Validate(schema,values,id==0);return await SqlRecordWriter.Write(connection,t,table,"Id",id,values,timeout,ct);}
    /// <summary>
    /// Null argument values are sent as DBNull.
    /// </summary>
    private async Task Execute(SqlTransaction t,string sql,CancellationToken ct,params (string,object?)[] args){await using var q=new SqlCommand(sql,connection,t){CommandTimeout=timeout};foreach(var (n,v) in args)q.Parameters.AddWithValue(n,v??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// A null, empty or "0" reference counts as no reference and is not checked. Otherwise exactly
    /// one row must exist for this company or be shared, or the call is denied. The table and key
    /// names go into the SQL text as given.
    /// </summary>
    private async Task Ref(SqlTransaction t,string table,string key,object? id,CancellationToken ct){if(id==null||System.Convert.ToString(id,System.Globalization.CultureInfo.InvariantCulture)is ""or"0")return;var rows=await Rows(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND (SirketKodu=@c OR SirketKodu IS NULL)",ct,("@id",id),("@c",context.Company));if(rows.Count!=1)throw new ErpAccessDeniedException();}
    /// <summary>
    /// An action of "Ekle" marks the entry as an insert, and "Sil" marks it as a delete. The card
    /// text is built from the header's No, Adi and Aciklama.
    /// </summary>
    private async Task Audit(SqlTransaction t,int id,Dictionary<string,object?> h,string action,CancellationToken ct)=>await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.Name,3,1,id,"Ürün Ağacı · "+action,action=="Ekle",ct,action=="Sil",null,ErpBusinessLog.Card(h.GetValueOrDefault("No"),h.GetValueOrDefault("Adi"),h.GetValueOrDefault("Aciklama")));
    /// <summary>
    /// Keys found only in old are kept, and every key in changes overwrites or adds its value. A
    /// null old yields just the changes.
    /// </summary>
    private static Dictionary<string,object?> Merge(Dictionary<string,object?> old,Dictionary<string,object?> changes){var values=old==null?new Dictionary<string,object?>():new Dictionary<string,object?>(old);foreach(var c in changes)values[c.Key]=c.Value;return values;}
    /// <summary>
    /// Listed fields that are absent from the row are left out rather than set to null. A field
    /// name listed twice makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string,object?> Fields(Dictionary<string,object?> row,ProductionField[] fields)=>fields.Where(f=>row.ContainsKey(f.Field)).ToDictionary(f=>f.Field,f=>row[f.Field]);
}
