/*
 * Reads and edits a dashboard catalog stored in SQL Server tables for folders, dashboard layouts
 * (report bytes), per-user permissions, shortcuts and TV panels. Every query goes through Command,
 * which always binds @admin and @user, so the Allowed filter can be appended to any dashboard
 * query. Each row carries a SHA-256 version computed in SQL, and the whole visible catalog gets a
 * revision from Snapshot. Change and SaveLayout compare these against values the caller sent and
 * fail with a 409 rule error on a mismatch. Writes run inside Atomic, whose serializable
 * transaction is held in a field so every command created meanwhile joins it, and UPDLOCK,HOLDLOCK
 * reads keep checked rows fixed until commit.
 */
using Microsoft.AspNetCore.DataProtection;
using BrivoVel.Application;
using System.Data;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed class DashboardCatalogStore
{
    /// <summary>
    /// The connection is shared by all calls, the user supplies the admin flag and id for every
    /// command, and timeout is applied to each command.
    /// </summary>
    private readonly SqlConnection connection; private readonly ErpIdentity user; private readonly int timeout;
    /// <summary>
    /// Row filter that expects the dashboard alias d: admins pass everything, others need a
    /// permission row with YetkisiVar=1 for their own id.
    /// </summary>
    internal const string Allowed = "(@admin=1 OR EXISTS(SELECT 1 FROM dbo.DashboardYetkileri y WHERE y.DashboardId=d.ID AND y.KullaniciId=@user AND y.YetkisiVar=1))";
    /// <summary>
    /// Non-null only while Atomic runs; Command passes it so every statement enlists in the open
    /// transaction.
    /// </summary>
    private SqlTransaction? transaction;
    public DashboardCatalogStore(SqlConnection connection,ErpIdentity user,int timeout){this.connection=connection;this.user=user;this.timeout=timeout;}
    /// <summary>
    /// Builds a SQL expression that hashes one row's listed columns, serialized as JSON, into 64
    /// hex characters. For dashboards the Report bytes are hashed on their own as contentHash, so a
    /// content change alters the version without putting the raw bytes into the JSON. Column names
    /// are prefixed with the alias, e.g. d.[Id].
    /// </summary>
    internal static string VersionSql(bool folder,string alias="d"){var cols=(folder?"Id,KlasorAdi,ParentKlasorId,Silindi,SilenKullanici,SilmeZamani":"ID,Adi,Modul,Tur,Aciklama,KayitTarihi,DuzenlemeTarihi,KlasorId,YuklemeYolu,GenelDashboard,Silindi,SilenKullanici,SilmeZamani").Split(',');var col=string.Join(',',cols.Select(c=>alias+ ".[" +c+ "]"));if(!folder)col+=",CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),"+alias+".Report)),2) contentHash";return "CONVERT(varchar(64),HASHBYTES('SHA2_256',(SELECT "+col+" FOR JSON PATH,WITHOUT_ARRAY_WRAPPER,INCLUDE_NULL_VALUES)),2)";}
    private SqlCommand Command(string sql){var c=new SqlCommand(sql,connection,transaction){CommandTimeout=timeout};c.Parameters.AddWithValue("@admin",user.Admin);c.Parameters.AddWithValue("@user",user.Id);return c;}
    /// <summary>
    /// Loads the full result into case-insensitive dictionaries; database nulls become null, and
    /// null parameter values are sent as DBNull. If two columns share a name, the later one wins.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params (string n,object? v)[] parameters){using var q=Command(sql);foreach(var (n,v) in parameters)q.Parameters.AddWithValue(n,v??DBNull.Value);using var r=await q.ExecuteReaderAsync(ct);var result=new List<Dictionary<string,object?>>();while(await r.ReadAsync(ct)){var row=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);for(var i=0;i<r.FieldCount;i++)row[r.GetName(i)]=r.IsDBNull(i)?null:r.GetValue(i);result.Add(row);}return result;}
    /// <summary>
    /// Missing or null values give an empty string.
    /// </summary>
    private static string S(Dictionary<string,object?> r,string key)=>Convert.ToString(r.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// Missing or null values give 0.
    /// </summary>
    private static int I(Dictionary<string,object?> r,string key)=>Convert.ToInt32(r.GetValueOrDefault(key)??0);
    /// <summary>
    /// Unlike I, keeps null apart from 0, which matters for root-level parent ids.
    /// </summary>
    private static int? N(Dictionary<string,object?> r,string key)=>r.GetValueOrDefault(key)==null?null:I(r,key);
    /// <summary>
    /// Folders are read regardless of permission, but dashboards only through Allowed. The revision
    /// is therefore a hash of what this user can see, so a change to any visible row's version
    /// alters it.
    /// </summary>
    private async Task<(List<DashboardCatalogFolder> Folders,List<DashboardCatalogItem> Items,string Version)> Snapshot(CancellationToken ct){var folderRows=await Rows("SELECT d.*,"+VersionSql(true)+" version FROM dbo.DasboardLayoutKlasorleri d WHERE ISNULL(d.Silindi,0)=0 ORDER BY d.Id",ct);var folders=folderRows.Select(r=>new DashboardCatalogFolder(I(r,"Id"),N(r,"ParentKlasorId"),S(r,"KlasorAdi"),S(r,"version"))).ToList();var itemRows=await Rows("SELECT d.ID,d.KlasorId,d.Adi,d.Aciklama,d.DuzenlemeTarihi,CONVERT(bit,CASE WHEN DATALENGTH(d.Report)>0 THEN 1 ELSE 0 END) hasContent,"+VersionSql(false)+" version FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND "+Allowed+" ORDER BY d.ID",ct);var items=itemRows.Select(r=>new DashboardCatalogItem(I(r,"ID"),N(r,"KlasorId"),S(r,"Adi"),S(r,"Aciklama"),r["DuzenlemeTarihi"] as DateTime?,r["hasContent"] is true,S(r,"version"))).ToList();return(folders,items,DashboardCatalogEditing.Revision(new{folders,items}));}
    /// <summary>
    /// Returns only the folders and dashboards whose node key (for example "dashboard-7" or
    /// "folder-3") appears somewhere in the tree built for this user, so entries the tree rules
    /// drop are hidden from the flat lists too.
    /// </summary>
    internal async Task<object> List(string scope,CancellationToken ct,object? permissions=null){var snapshot=await Snapshot(ct);var tree=DashboardCatalogRules.Tree(snapshot.Folders,snapshot.Items,user.Admin);var visible=new HashSet<string>();void Keys(IReadOnlyList<DashboardCatalogNode> nodes){foreach(var n in nodes){visible.Add(n.Key);Keys(n.Children);}}Keys(tree);return new{scope,tree,dashboards=snapshot.Items.Where(i=>visible.Contains("dashboard-"+i.Id)),folders=snapshot.Folders.Where(f=>visible.Contains("folder-"+f.Id)),revision=snapshot.Version,mutable=false,permissions,note="ERP dashboard kataloğu · Aktif kullanıcı ve şirket kapsamında görüntüleme, dizayn ve yönetim."};}
    /// <summary>
    /// With locked set, the row stays locked until the surrounding transaction ends. The permission
    /// filter is skipped for folders and for ownedNewSession. A missing row and a forbidden one
    /// both raise ErpAccessDeniedException, so callers cannot tell them apart.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Record(int id,bool folder,CancellationToken ct,bool locked=false,bool ownedNewSession=false){var table=folder?"DasboardLayoutKlasorleri":"DasboardLayout";var rows=await Rows("SELECT d.*,"+VersionSql(folder)+" version FROM dbo."+table+" d "+(locked?"WITH(UPDLOCK,HOLDLOCK) ":"")+"WHERE d.Id=@id AND ISNULL(d.Silindi,0)=0"+(folder||ownedNewSession?"":" AND "+Allowed),ct,("@id",id));return rows.SingleOrDefault()??throw new ErpAccessDeniedException();}
    /// <summary>
    /// hasContent is true only when Report is present and non-empty; the row's version is returned
    /// as the revision the caller must send back to save.
    /// </summary>
    internal async Task<object> Detail(int id,string scope,CancellationToken ct){var r=await Record(id,false,ct);var x=r["Report"] as byte[];return new{scope,dashboard=id,name=r["Adi"],note=r["Aciklama"],folder=r["KlasorId"],created=r["KayitTarihi"],modified=r["DuzenlemeTarihi"],module=r["Modul"],type=r["Tur"],global=r["GenelDashboard"],hasContent=x!=null&&x.Length>0,revision=r["version"],scopeNote="ERP dashboard kataloğu · Aktif kullanıcı ve şirket kapsamında görüntüleme, dizayn ve yönetim."};}
    /// <summary>
    /// Lists every user and every distinct non-empty shortcut group name, with no permission
    /// filter.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct){var users=await Rows(@"SELECT ID id,KullaniciAdi name,ISNULL(TvPanelKullanicisi,0) tv FROM dbo.Kullanicilar ORDER BY KullaniciAdi,ID",ct);var groups=await Rows(@"SELECT DISTINCT GrupAdi name FROM dbo.Kisayollar WHERE GrupAdi IS NOT NULL AND GrupAdi<>'' ORDER BY GrupAdi",ct);return new{users,groups};}
    /// <summary>
    /// CROSS APPLY keeps only links that resolve to an allowed, non-deleted dashboard, matched by
    /// upload path or name (or, for shortcuts, by "DashBoard " plus the name), taking the lowest
    /// ID. Shortcuts are limited to the current user or -1. The version hash over all p columns is
    /// spliced in by text replacement and matches the expression the link-delete branch of Change
    /// checks.
    /// </summary>
    internal async Task<object> Links(bool tv,CancellationToken ct){var version="CONVERT(varchar(64),HASHBYTES('SHA2_256',(SELECT p.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER,INCLUDE_NULL_VALUES)),2) version,";var sql=tv?"SELECT p.Id id,p.PanelAdi name,p.KullaniciId userId,p.KullaniciAdi userName,p.Ondeger isDefault,d.ID dashboardId,d.Adi dashboardName FROM dbo.TvPanel p CROSS APPLY(SELECT TOP(1) d.* FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND (d.YuklemeYolu=p.DosyaYolu OR d.Adi=p.DosyaYolu) AND "+Allowed+" ORDER BY d.ID)d ORDER BY p.Id":"SELECT p.Id id,p.Name name,p.GrupAdi groupName,p.KullaniciId userId,p.BoyutTuru size,p.ArkaplanRengi background,p.YaziRengi foreground,d.ID dashboardId,d.Adi dashboardName FROM dbo.Kisayollar p CROSS APPLY(SELECT TOP(1) d.* FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND (d.YuklemeYolu=p.DosyaKonumu OR d.Adi=p.DosyaKonumu OR p.NameProgram=N'DashBoard '+d.Adi) AND "+Allowed+" ORDER BY d.ID)d WHERE p.Dasboard=1 AND (p.KullaniciId=@user OR p.KullaniciId=-1 ) ORDER BY p.GrupAdi,p.Id";sql=sql.Replace("SELECT p.Id id,","SELECT "+version+"p.Id id,");var rows=await Rows(sql,ct);return new{rows,currentUserId=user.Id};}
    /// <summary>
    /// A null id means the root and passes without a check.
    /// </summary>
    internal Task ValidateFolder(int? id,CancellationToken ct)=>Folder(id,ct);
    /// <summary>
    /// On any exception the transaction is disposed without a commit, so its work is rolled back;
    /// finally always clears the field so later commands run outside it.
    /// </summary>
    private async Task<T> Atomic<T>(Func<Task<T>> action,CancellationToken ct){await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{transaction=tx;var result=await action();await tx.CommitAsync(ct);return result;}finally{transaction=null;}}
    /// <summary>
    /// The table schema is read inside the current transaction and the values are checked against
    /// it, with id==0 meaning insert. The key column is ID for DasboardLayout and Id elsewhere; the
    /// returned int is used as the new id after inserts.
    /// </summary>
    private async Task<int> Write(string table,int id,Dictionary<string,object?> values,CancellationToken ct){SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,transaction,table,timeout,ct),values,id==0);var key=table=="DasboardLayout"?"ID":"Id";return await SqlRecordWriter.Write(connection,transaction,table,key,id,values,timeout,ct);}
    private async Task Execute(string sql,CancellationToken ct,params (string n,object? v)[] parameters){using var q=Command(sql);foreach(var (n,v) in parameters)q.Parameters.AddWithValue(n,v??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
    /// <summary>
    /// An empty expected version is rejected as well as a different one. For example, if another
    /// save changed Report after the caller read the row, contentHash differs and this throws 409.
    /// </summary>
    private static void Version(Dictionary<string,object?> row,string version)
    {
        if (string.IsNullOrEmpty(version)||S(row,"version")!=version)
            throw new CardRuleException("Dashboard kaydı başka bir işlemde değişti. Kataloğu yenileyin.",409);
    }
    /// <summary>
    /// Accepts a folder only if it appears as a folder node in the tree built for this user, then
    /// locks its row so it cannot change before commit.
    /// </summary>
    private async Task Folder(int? id,CancellationToken ct)
    {
        if(id==null)return;
        var snapshot=await Snapshot(ct);
        var found=false;
        void Find(IReadOnlyList<DashboardCatalogNode> nodes)
        {
            foreach(var n in nodes)
            {
                // Folder and dashboard ids can share numbers, so dashboard nodes are excluded from
                // the match.
                if(!n.IsDashboard&&n.Id==id.Value)found=true;
                Find(n.Children);
            }
        }
        Find(DashboardCatalogRules.Tree(snapshot.Folders,snapshot.Items,user.Admin));
        if(!found)throw new ErpAccessDeniedException();
        await Record(id.Value,true,ct,true);
    }
    /// <summary>
    /// Null parents are matched with IS NULL, so root-level names are unique too. exclude lets
    /// rename and move ignore the record itself, and inserts pass 0. Under the serializable
    /// transaction, the range lock keeps another transaction from inserting the same name until
    /// commit.
    /// </summary>
    private async Task Unique(string name,int? parent,int exclude,bool folder,CancellationToken ct)
    {
        var table=folder?"DasboardLayoutKlasorleri":"DasboardLayout";var field=folder?"KlasorAdi":"Adi";var parentField=folder?"ParentKlasorId":"KlasorId";
        var rows=await Rows($"SELECT TOP(1) Id FROM dbo.{table} WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND Id<>@id AND {field}=@name AND ({parentField}=@parent OR {parentField} IS NULL AND @parent IS NULL)",ct,("@id",exclude),("@name",name),("@parent",parent));if(rows.Count>0)throw new CardRuleException("Aynı klasörde/seviyede bu isimde kayıt zaten var.",409);
    }
    private async Task GrantCreator(int id,int? copyFrom,CancellationToken ct)
    {
        // When copying, every user granted on the source is granted on the new dashboard, with
        // GROUP BY removing duplicate rows.
        if(copyFrom!=null)await Execute("INSERT dbo.DashboardYetkileri(DashboardId,KullaniciId,YetkisiVar) SELECT @id,KullaniciId,1 FROM dbo.DashboardYetkileri WHERE DashboardId=@source AND YetkisiVar=1 GROUP BY KullaniciId",ct,("@id",id),("@source",copyFrom));
        // Makes sure the creator holds a grant, without adding a second one when the copy already
        // gave one.
        await Execute("IF NOT EXISTS(SELECT 1 FROM dbo.DashboardYetkileri WITH(UPDLOCK,HOLDLOCK) WHERE DashboardId=@id AND KullaniciId=@user AND YetkisiVar=1) INSERT dbo.DashboardYetkileri(DashboardId,KullaniciId,YetkisiVar) VALUES(@id,@user,1)",ct,("@id",id));
    }
    /// <summary>
    /// Walks parent links upward, prepending each name. For example, folder 9 "B" under root folder
    /// 4 "A" gives "A\B"; a null id gives "". A repeated folder or more than 50 levels gives 409.
    /// </summary>
    private async Task<string> FolderPath(int? id,CancellationToken ct)
    {
        var parts=new List<string>();var seen=new HashSet<int>();while(id!=null){if(!seen.Add(id.Value)||seen.Count>50)throw new CardRuleException("Klasör yolu döngülü veya çok derin.",409);var r=await Record(id.Value,true,ct);parts.Insert(0,S(r,"KlasorAdi"));id=N(r,"ParentKlasorId");}return string.Join('\\',parts);
    }
    private static Dictionary<int,int> FolderSubtree(IEnumerable<DashboardCatalogFolder> folders,int root)
    {
        // Breadth-first walk from root over the snapshot folders, with the root at depth 1. For
        // example, root 3 with child 5 with child 8 gives {3:1,5:2,8:3}. Reaching a folder twice
        // means a cycle and throws 409.
        var children=folders.Where(f=>f.ParentId!=null).ToLookup(f=>f.ParentId!.Value);var depth=new Dictionary<int,int>{[root]=1};var queue=new Queue<int>();queue.Enqueue(root);while(queue.TryDequeue(out var id))foreach(var child in children[id]){if(!depth.TryAdd(child.Id,depth[id]+1))throw new CardRuleException("Dashboard klasör yolu döngülü.",409);queue.Enqueue(child.Id);}return depth;
    }
    /// <summary>
    /// Checks only dashboards directly in this folder, so callers loop over the subtree; any
    /// dashboard the user cannot see blocks the operation. The scanned rows stay locked.
    /// </summary>
    private async Task RequireVisibleFolderContents(int folder,CancellationToken ct)
    {var hidden=await Rows("SELECT TOP(1) d.ID FROM dbo.DasboardLayout d WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(d.Silindi,0)=0 AND d.KlasorId=@folder AND NOT "+Allowed,ct,("@folder",folder));if(hidden.Count>0)throw new ErpAccessDeniedException();}
    /// <summary>
    /// Checks folder access and name uniqueness before inserting, and uses one timestamp for both
    /// the created and modified times.
    /// </summary>
    private async Task<int> Import(string name,int? folder,byte[] bytes,string path,CancellationToken ct){await Folder(folder,ct);await Unique(name,folder,0,false,ct);var now=DateTime.Now;return await Write("DasboardLayout",0,new(){["Adi"]=name,["KlasorId"]=folder,["KayitTarihi"]=now,["DuzenlemeTarihi"]=now,["YuklemeYolu"]=path,["GenelDashboard"]=true,["Silindi"]=false,["Report"]=bytes},ct);}
    /// <summary>
    /// The whole change is one transaction. The catalog revision must match what the caller last
    /// listed. Actions on an existing record then check folder visibility, lock the record and
    /// compare its version. Folders are only accepted for rename, move and delete, and other
    /// actions reject them after the version check.
    /// </summary>
    internal Task<object> Change(DashboardCatalogChange input,CancellationToken ct)=>Atomic(async()=>{DashboardCatalogEditing.Validate(input);var before=await Snapshot(ct);if(before.Version!=input.Revision)throw new CardRuleException("Dashboard kataloğu değişti. Kataloğu yenileyip tekrar deneyin.",409);Dictionary<string,object?>? row=null;if(input.Action is "rename" or "move" or "copy" or "delete" or "shortcut" or "tv"){if(input.Folder)await Folder(input.Id,ct);row=await Record(input.Id,input.Folder,ct,true);Version(row,input.Version);if(input.Folder&&input.Action is not ("rename" or "move" or "delete"))throw new ArgumentException("Bu komut için dashboard seçin.");}
        // The name is normalized only when one was sent; otherwise it is empty.
        var id=input.Id;var name=input.Name==null?"":DashboardCatalogEditing.Name(input.Name);
        // Creates a folder under FolderId, with null meaning the root; the returned id is the new
        // folder.
        if(input.Action=="folder"){await Folder(input.FolderId,ct);await Unique(name,input.FolderId,0,true,ct);id=await Write("DasboardLayoutKlasorleri",0,new(){["KlasorAdi"]=name,["ParentKlasorId"]=input.FolderId,["Silindi"]=false},ct);}
        // A dashboard with content gets the upload path name+".xml"; otherwise the old path stays.
        // Shortcuts and TV panels that pointed at the old path (when non-empty) or the old name
        // are repointed, so Links keeps resolving them. For example, "Sales" with path
        // "X\Sales.xml" renamed to "Revenue" makes links on "X\Sales.xml" or "Sales" point to
        // "Revenue.xml".
        if(input.Action=="rename"){var parent=N(row!,input.Folder?"ParentKlasorId":"KlasorId");await Unique(name,parent,id,input.Folder,ct);if(input.Folder)await Write("DasboardLayoutKlasorleri",id,new(){["KlasorAdi"]=name},ct);else{var oldName=S(row!,"Adi");var oldPath=S(row!,"YuklemeYolu");var path=row!["Report"] is byte[] bytes&&bytes.Length>0?name+".xml":oldPath;await Write("DasboardLayout",id,new(){["Adi"]=name,["YuklemeYolu"]=path,["DuzenlemeTarihi"]=DateTime.Now},ct);await Execute("UPDATE dbo.Kisayollar SET DosyaKonumu=CASE WHEN (DosyaKonumu=@oldPath AND @oldPath<>N'') OR DosyaKonumu=@oldName THEN @path ELSE DosyaKonumu END,NameProgram=CASE WHEN NameProgram=N'DashBoard '+@oldName THEN N'DashBoard '+@name ELSE NameProgram END WHERE Dasboard=1 AND ((DosyaKonumu=@oldPath AND @oldPath<>N'') OR DosyaKonumu=@oldName OR NameProgram=N'DashBoard '+@oldName); UPDATE dbo.TvPanel SET DosyaYolu=@path WHERE (DosyaYolu=@oldPath AND @oldPath<>N'') OR DosyaYolu=@oldName",ct,("@oldName",oldName),("@oldPath",oldPath),("@path",path),("@name",name));}}
        // For folders, the destination's ancestors, including the destination, are walked in the
        // snapshot; meeting the moved folder or a repeat gives 409. Their count plus the subtree's
        // deepest level must not exceed 50: 3 ancestors plus a depth of 2 gives 5. Every folder in
        // the subtree must contain only visible dashboards.
        if(input.Action=="move"){await Folder(input.FolderId,ct);if(input.Folder){var folders=before.Folders.ToDictionary(k=>k.Id);var ancestors=new HashSet<int>();int? current=input.FolderId;while(current!=null){if(current==id||!ancestors.Add(current.Value))throw new CardRuleException("Bir klasör kendi altına taşınamaz.",409);if(!folders.TryGetValue(current.Value,out var node))throw new ErpAccessDeniedException();current=node.ParentId;}var subtree=FolderSubtree(before.Folders,id);if(ancestors.Count+subtree.Values.Max()>50)throw new CardRuleException("Dashboard klasör yolu 50 düzeyi aşamaz.",409);foreach(var folder in subtree.Keys)await RequireVisibleFolderContents(folder,ct);await Unique(S(row!,"KlasorAdi"),input.FolderId,id,true,ct);await Write("DasboardLayoutKlasorleri",id,new(){["ParentKlasorId"]=input.FolderId},ct);}else{await Unique(S(row!,"Adi"),input.FolderId,id,false,ct);await Write("DasboardLayout",id,new(){["KlasorId"]=input.FolderId,["DuzenlemeTarihi"]=DateTime.Now},ct);}}
        // Needs report content. The copy is named "<name> (Kopya)", then " 2", " 3" and so on
        // until no live dashboard in the same folder has that name. The upload path keeps the
        // source directory with name+".xml", and grants are copied before the creator's grant is
        // ensured.
        if(input.Action=="copy"){var bytes=row!["Report"] as byte[];if(bytes==null||bytes.Length==0)throw new CardRuleException("Dashboard içeriği bulunamadı.",409);var parent=N(row,"KlasorId");var copy=S(row!,"Adi")+" (Kopya)";name=copy;var n=2;while((await Rows("SELECT ID FROM dbo.DasboardLayout WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND Adi=@name AND (KlasorId=@parent OR KlasorId IS NULL AND @parent IS NULL)",ct,("@name",name),("@parent",parent))).Count>0)name=copy+" "+n++;var directory=Path.GetDirectoryName(S(row,"YuklemeYolu"));var xmlName=name.EndsWith(".xml",StringComparison.OrdinalIgnoreCase)?name:name+".xml";id=await Write("DasboardLayout",0,new(){["Adi"]=name,["Modul"]=row!["Modul"],["Tur"]=row["Tur"],["Aciklama"]=row["Aciklama"],["Report"]=bytes,["KlasorId"]=parent,["GenelDashboard"]=row["GenelDashboard"],["Silindi"]=false,["KayitTarihi"]=DateTime.Now,["DuzenlemeTarihi"]=DateTime.Now,["YuklemeYolu"]=string.IsNullOrEmpty(directory)?xmlName:Path.Combine(directory,xmlName)},ct);await GrantCreator(id,input.Id,ct);}
        // Soft delete that records the user label and time. For a folder, each snapshot folder in
        // its subtree is checked, its snapshot dashboards are marked deleted, and then the folder
        // itself is marked.
        if(input.Action=="delete"){var values=new Dictionary<string,object?>{["Silindi"]=true,["SilenKullanici"]=WebAppAudit.UserLabel(user.DisplayName),["SilmeZamani"]=DateTime.Now};if(!input.Folder)await Write("DasboardLayout",id,values,ct);else foreach(var folder in FolderSubtree(before.Folders,id).Keys){await RequireVisibleFolderContents(folder,ct);foreach(var item in before.Items.Where(x=>x.FolderId==folder))await Write("DasboardLayout",item.Id,values,ct);await Write("DasboardLayoutKlasorleri",folder,values,ct);}}
        // The upload path is the target folder's path plus the name, or just the name at the root.
        if(input.Action=="import"){var paths=await FolderPath(input.FolderId,ct);id=await Import(name,input.FolderId,DashboardCatalogEditing.Xml(input.Xml),string.IsNullOrEmpty(paths)?name:paths+"\\"+name,ct);}
        // Returns the import summary instead of the usual id result, still inside this
        // transaction.
        if(input.Action=="import-tree")return await ImportTree(input,ct);
        // Target -1 means all users and skips the user lookup; otherwise exactly one user must
        // exist, and a TV panel needs a TV panel user. The new link stores the dashboard's upload
        // path, which Links matches later, and the image arrives as base64.
        if(input.Action is "shortcut" or "tv"){var target=input.Action=="tv"?input.Tv.UserId:input.Shortcut.UserId;var users=target==-1?new List<Dictionary<string,object?>>():await Rows("SELECT KullaniciAdi,ISNULL(TvPanelKullanicisi,0) tv FROM dbo.Kullanicilar WHERE ID=@target",ct,("@target",target));if(target!=-1&&(users.Count!=1||input.Action=="tv"&&users[0]["tv"] is not true))throw new ArgumentException("Geçerli bir kullanıcı seçin; TV için TV panel kullanıcısı gerekir.");if(input.Action=="tv")id=await Write("TvPanel",0,new(){["DosyaYolu"]=row!["YuklemeYolu"],["KullaniciId"]=target,["KullaniciAdi"]=target==-1?"Tüm Kullanıcı":users[0]["KullaniciAdi"],["Ondeger"]=input.Tv.Default,["PanelAdi"]=input.Tv.Name},ct);else id=await Write("Kisayollar",0,new(){["GrupAdi"]=input.Shortcut.Group,["Image"]=input.Shortcut.Image==null?null:Convert.FromBase64String(input.Shortcut.Image),["ArkaplanRengi"]=input.Shortcut.Background,["YaziRengi"]=input.Shortcut.Foreground,["BoyutTuru"]=input.Shortcut.Size,["ModuleNo"]="DashBoard",["Name"]=input.Shortcut.Name,["NameProgram"]="DashBoard "+S(row!,"Adi"),["Excel"]=false,["Dasboard"]=true,["DosyaKonumu"]=row!["YuklemeYolu"],["KullaniciId"]=target},ct);}
        // The link id comes from input.Id. Shortcuts are limited to the current user's or shared
        // rows, while TV panels are not. The version uses the same hash as Links. The link must
        // still resolve to an allowed dashboard before the row is hard-deleted.
        if(input.Action is "tv-delete" or "shortcut-delete"){var tv=input.Action=="tv-delete";var table=tv?"TvPanel":"Kisayollar";var record=await Rows("SELECT p.*,CONVERT(varchar(64),HASHBYTES('SHA2_256',(SELECT p.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER,INCLUDE_NULL_VALUES)),2) version FROM dbo."+table+" p WITH(UPDLOCK,HOLDLOCK) WHERE p.Id=@id"+(tv?"":" AND p.Dasboard=1 AND (p.KullaniciId=@user OR p.KullaniciId=-1 )"),ct,("@id",id));var old=record.SingleOrDefault()??throw new ErpAccessDeniedException();Version(old,input.Version);var path=S(old,tv?"DosyaYolu":"DosyaKonumu");var target=await Rows("SELECT TOP(1) d.ID FROM dbo.DasboardLayout d WHERE ISNULL(d.Silindi,0)=0 AND (d.YuklemeYolu=@path OR d.Adi=@path) AND "+Allowed,ct,("@path",path));if(target.Count!=1)throw new ErpAccessDeniedException();await Execute("DELETE FROM dbo."+table+" WHERE Id=@id",ct,("@id",id));}
        // An action that no branch handles still returns ok with the input id.
        return new{id,ok=true};},ct);
    /// <summary>
    /// Runs inside Change's transaction, so any 409 undoes every folder and dashboard already
    /// imported. Files are processed in a fixed, case-sensitive Turkish-culture path order. Each
    /// backslash-separated folder part is found or created level by level under FolderId; more than
    /// one match aborts. A file whose name already exists in its final folder is counted as
    /// skipped, not overwritten. For example, "A\B\x" under root "Imports" gets the upload path
    /// "Imports\A\B\x".
    /// </summary>
    private async Task<object> ImportTree(DashboardCatalogChange input,CancellationToken ct)
    {
        await Folder(input.FolderId,ct);int folderCount=0,imported=0,skipped=0;var ids=new List<int>();
        foreach(var file in input.Files.OrderBy(f=>f.Path,StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),false)))
        {
            var path=DashboardCatalogEditing.RelativePath(file.Path);var parts=path.Split('\\');int? parent=input.FolderId;
            foreach(var part in parts.SkipLast(1))
            {
                // Two live folders with the same name at one level make the path ambiguous, so the
                // import stops.
                var folders=await Rows("SELECT Id FROM dbo.DasboardLayoutKlasorleri WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND KlasorAdi=@name AND (ParentKlasorId=@parent OR ParentKlasorId IS NULL AND @parent IS NULL)",ct,("@name",part),("@parent",parent));if(folders.Count>1)throw new CardRuleException("Klasör adı belirsiz; aktarım durduruldu.",409);
                if(folders.Count==0){var folderId=await Write("DasboardLayoutKlasorleri",0,new(){["KlasorAdi"]=part,["ParentKlasorId"]=parent,["Silindi"]=false},ct);parent=folderId;folderCount++;}else parent=I(folders[0],"Id");
            }
            // The upload path prefix is always the import root's path, not the folder just
            // resolved, with the relative path appended.
            var name=parts[^1];var existing=await Rows("SELECT ID FROM dbo.DasboardLayout WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(Silindi,0)=0 AND Adi=@name AND (KlasorId=@parent OR KlasorId IS NULL AND @parent IS NULL)",ct,("@name",name),("@parent",parent));if(existing.Count>0){skipped++;continue;}var paths=await FolderPath(input.FolderId,ct);var id=await Write("DasboardLayout",0,new(){["Adi"]=name,["KlasorId"]=parent,["Report"]=DashboardCatalogEditing.Xml(file.Xml),["YuklemeYolu"]=string.IsNullOrEmpty(paths)?path:paths+"\\"+path,["KayitTarihi"]=DateTime.Now,["DuzenlemeTarihi"]=DateTime.Now,["GenelDashboard"]=true,["Silindi"]=false},ct);ids.Add(id);imported++;
        }
        return new{ok=true,folders=folderCount,dashboards=imported,skipped,ids};
    }
    /// <summary>
    /// With id 0, inserts a new dashboard after a folder check; Adi is normalized, but the upload
    /// path uses the raw name plus ".xml". Otherwise the row is locked, version-checked (permission
    /// filter skipped when ownedNewSession) and only Report and the modified time change.
    /// </summary>
    internal Task<object> SaveLayout(int id,int? folder,string name,string version,byte[] xml,CancellationToken ct,bool ownedNewSession=false)=>Atomic<object>(async()=>{var added=id==0;if(added){await Folder(folder,ct);var newId=await Write("DasboardLayout",0,new(){["Adi"]=DashboardCatalogEditing.Name(name),["KlasorId"]=folder,["KayitTarihi"]=DateTime.Now,["DuzenlemeTarihi"]=DateTime.Now,["YuklemeYolu"]=name+".xml",["GenelDashboard"]=true,["Silindi"]=false,["Report"]=xml},ct);id=newId;}else{var row=await Record(id,false,ct,true,ownedNewSession);Version(row,version);await Write("DasboardLayout",id,new(){["Report"]=xml,["DuzenlemeTarihi"]=DateTime.Now},ct);}
        // Re-reads the row for its new version. The permission filter is skipped for new rows
        // because this method grants no permission, so the filter would hide the row from
        // non-admins.
        var saved=await Record(id,false,ct,false,added||ownedNewSession);return new{id,version=S(saved,"version"),saved=true};},ct);
}
