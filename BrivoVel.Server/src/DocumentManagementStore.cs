/*
 * Stores and serves managed documents and folders in SQL Server, and builds a material search
 * query. Each DocumentManagementStore operation opens a serializable transaction on the shared
 * connection, runs the caller's authorize callback, loads and locks the folder tree with Folders,
 * and checks folder access through DocumentManagementRules before it reads or writes. Version
 * strings hash a file row or the folder list together with scope, company and user, so Mutate can
 * reject a command built from a stale listing or another session. DocumentMaterialLookupReader
 * builds a separate parameterized search over active materials, limited by customer access.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

/// <summary>
/// Every method begins its own transaction on the one connection c, so calls on the same instance
/// must not overlap.
/// </summary>
internal sealed class DocumentManagementStore(SqlConnection c, string company, int user, string userName, string scope, int timeout)
{
    private const string FileColumns = "Id id,ISNULL(KlasorId,0) folder,DosyaAdi name,Aciklama description,Uzanti extension,BelgeTuruYazi category,ISNULL(DATALENGTH(Belge),0) size,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) contentHash";
    /// <summary>
    /// Runs a query inside transaction t with the store's timeout and returns each row as a
    /// column-name dictionary.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params (string,object)[] args)=>SqlRowReader.Read(c,t,sql,timeout,ct,args);
    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the folder rows locked until the transaction ends, so concurrent
    /// mutations queue here instead of acting on a tree that has since changed. A Private value
    /// that is not a bool counts as false.
    /// </summary>
    internal async Task<List<ManagedFolder>> Folders(SqlTransaction t,CancellationToken ct) {var rows=await Rows(t,"SELECT Id,KlasorAdi,ISNULL(UstKlasorId,0) Parent,ISNULL([KullanıcıyaKilitli],0) Private,ISNULL(SahipKullaniciId,0) Owner FROM dbo.DokumanYonetimKlasorler WITH(UPDLOCK,HOLDLOCK) WHERE ModulNo=0 ORDER BY Id",ct);return rows.Select(r=>{int i=I(r,"Id");string n=S(r,"KlasorAdi");int p=I(r,"Parent");object? o=r["Private"];return new ManagedFolder(i,n,p,o is bool h&&h,I(r,"Owner"));}).ToList();}
    /// <summary>
    /// Scope, company and user are part of the hashed input, so the same data yields a different
    /// version in another session, and a token cannot be replayed across scopes.
    /// </summary>
    private string Version(object value)=>CardRecordValues.Version(new Dictionary<string,object?>{["scope"]=scope,["company"]=company,["user"]=user,["value"]=JsonSerializer.Serialize(value)});
    internal string FolderVersion(List<ManagedFolder> folders)=>Version(folders);
    private string FileVersion(Dictionary<string,object?> row)=>Version(row);
    /// <summary>
    /// Throws 404 both when the id does not exist and when the row has a ModulNo other than 0.
    /// </summary>
    private async Task<Dictionary<string,object?>> File(SqlTransaction t,int id,CancellationToken ct) {var rows=await Rows(t,"SELECT Id id,ISNULL(KlasorId,0) folder,DosyaAdi name,Aciklama description,Uzanti extension,BelgeTuruYazi category,ISNULL(DATALENGTH(Belge),0) size,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) contentHash FROM dbo.DokumanYonetimBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND ModulNo=0",ct,("@id",id));return rows.SingleOrDefault()??throw new CardRuleException("Belge bulunamadı. Listeyi yenileyin.",404);}
    /// <summary>
    /// A missing key or a null value reads as 0.
    /// </summary>
    private static int I(Dictionary<string,object?> row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0);
    private static string S(Dictionary<string,object?> row,string key)=>Convert.ToString(row.GetValueOrDefault(key))??"";
    /// <summary>
    /// Returns only the folders the user may access, but computes the version over every folder, so
    /// a change to any folder invalidates the version the client later sends to Mutate.
    /// </summary>
    internal async Task<object> List(int folder,Func<SqlTransaction,string,Task> authorize,CancellationToken ct)
    {
        await using var t=c.BeginTransaction(IsolationLevel.Serializable);
        await authorize(t,"Oku");
        var folders=await Folders(t,ct);
        DocumentManagementRules.DemandFolder(folders,folder,user);
        var files=await Rows(t,"SELECT Id id,ISNULL(KlasorId,0) folder,DosyaAdi name,Aciklama description,Uzanti extension,BelgeTuruYazi category,ISNULL(DATALENGTH(Belge),0) size,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) contentHash FROM dbo.DokumanYonetimBelgeleri WITH(HOLDLOCK) WHERE ModulNo=0 AND ISNULL(KlasorId,0)=@folder ORDER BY DosyaAdi,Id",ct,("@folder",folder));
        // contentHash feeds the version, so replacing a file's bytes changes its version; it is
        // then removed so the hash is not returned.
        foreach(var row in files){row["version"]=FileVersion(row);row.Remove("contentHash");}
        var result=new{current=folder,version=FolderVersion(folders),folders=folders.Where(f=>DocumentManagementRules.CanAccess(folders,f.Id,user)).Select(f=>new{f.Id,f.Name,f.Parent,f.Private}),files};
        await t.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// Folder access is checked against the file's stored folder, not a folder supplied by the
    /// caller.
    /// </summary>
    internal async Task<(byte[] Bytes,string Name)> Download(int id,Func<SqlTransaction,string,Task> authorize,CancellationToken ct)
    {
        await using var t=c.BeginTransaction(IsolationLevel.Serializable);
        await authorize(t,"Oku");
        var folders=await Folders(t,ct);
        var row=await File(t,id,ct);
        DocumentManagementRules.DemandFolder(folders,I(row,"folder"),user);
        var bytesRows=await Rows(t,"SELECT CONVERT(varbinary(max),Belge) bytes FROM dbo.DokumanYonetimBelgeleri WITH(HOLDLOCK) WHERE Id=@id AND ModulNo=0",ct,("@id",id));
        // A null Belge comes back as an empty array rather than null.
        var bytes=bytesRows.Single()["bytes"] as byte[]??[];
        await t.CommitAsync(ct);
        return (bytes,DocumentManagementRules.Name(S(row,"name")));
    }
    /// <summary>
    /// Returns the id of the written, deleted or already uploaded row. Folder and file checks run
    /// before any write, so every rejection throws and the uncommitted transaction is rolled back
    /// when it is disposed.
    /// </summary>
    internal async Task<int> Mutate(DocumentManagementCommand input,byte[]? bytes,Func<SqlTransaction,string,Task> authorize,CancellationToken ct)
    {
        // Unknown actions fail here, before any transaction is opened.
        string permission=input.Action switch{"upload" or "folder-add"=>"Ekle","file-delete" or "folder-delete"=>"Cikar","folder-lock" or "folder-move" or "folder-rename" or "file-move" or "file-edit"=>"Duzenle",_=>throw new ArgumentException("Belge yönetimi komutu geçersiz.")};
        await using var t=c.BeginTransaction(IsolationLevel.Serializable);
        // Both "Oku" and the action's own permission are required.
        await authorize(t,"Oku");await authorize(t,permission);
        // input.Folder must be accessible for every action, including adding a folder there.
        var folders=await Folders(t,ct);DocumentManagementRules.DemandFolder(folders,input.Folder,user);
        var uploadLocation="Web App";
        if(input.Action=="upload")
        {
            // A named, authenticated scope receives one 128-bit upload key.
            // Retrying the same key returns the committed row; changing the
            // content or metadata is rejected instead of creating a duplicate.
            if(!Guid.TryParse(input.UploadId,out var key))throw new ArgumentException("Yükleme anahtarı geçersiz. Dosyayı yeniden seçin.");
            // The stored location is "Web App:" followed by 64 hex characters of SHA-256 over
            // scope, a colon and the key. The same key sent from another scope therefore never
            // matches an earlier row.
            uploadLocation="Web App:"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope+":"+key)));
            var existingRows=await Rows(t,"SELECT Id,DosyaAdi,Aciklama,ISNULL(KlasorId,0) Folder,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) Hash FROM dbo.DokumanYonetimBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE ModulNo=0 AND YuklemeKonumu=@key",ct,("@key",uploadLocation));
            if(existingRows.Count>0)
            {
                // Single throws if two rows ever share a location. Any difference in bytes,
                // folder, normalized name or description gives 409, while an identical retry
                // returns the first row's id without writing again.
                var row=existingRows.Single();
                if(bytes is null||I(row,"Folder")!=input.Folder||S(row,"DosyaAdi")!=DocumentManagementRules.Name(input.Name)||S(row,"Aciklama")!=input.Description
                    ||row["Hash"] is not byte[] hash||!hash.SequenceEqual(SHA256.HashData(bytes)))
                    throw new CardRuleException("Yükleme anahtarı farklı içerikle kullanılamaz. Dosyayı yeniden seçin.",409);
                await t.CommitAsync(ct);return I(row,"Id");
            }
        }
        int id=input.Id;Dictionary<string,object?>? previous=null;Dictionary<string,object?> values=new();
        // Upload inserts into the file table, like the file- actions, and ignores input.Version.
        bool file=input.Action.StartsWith("file-")||input.Action=="upload";
        string table=file?"DokumanYonetimBelgeleri":"DokumanYonetimKlasorler";
        // For file actions the client must send the file's current version, and its stored folder
        // must still equal input.Folder. Otherwise the file changed or was moved, and the call
        // gives 409.
        if(input.Action.StartsWith("file-")){previous=await File(t,id,ct);var folder=I(previous,"folder");DocumentManagementRules.DemandFolder(folders,folder,user);if(input.Version!=FileVersion(previous)||folder!=input.Folder)throw new CardRuleException("Belge veya oturum kapsamı değişti. Listeyi yenileyin.",409);}
        else if(input.Version!=FolderVersion(folders))throw new CardRuleException("Klasörler veya oturum kapsamı değişti. Listeyi yenileyin.",409);
        // previous keeps the folder's old name, so a rename logs the name it had before.
        if(!file&&input.Action!="folder-add"){var f=folders.SingleOrDefault(x=>x.Id==id)??throw new CardRuleException("Klasör bulunamadı.",404);DocumentManagementRules.DemandFolder(folders,id,user);previous=new(){["name"]=f.Name,["description"]=""};}
        // 20971520 bytes is 20 × 1024 × 1024, so an empty file or one over 20 MB is rejected. id
        // is reset to 0 so the writer inserts.
        if(input.Action=="upload"){if(bytes is null||bytes.Length is <1 or >20971520)throw new ArgumentException("Her dosya 1 bayt–20 MB aralığında olmalıdır.");string name=DocumentManagementRules.Name(input.Name);values=new(){["DosyaAdi"]=name,["Aciklama"]=DocumentManagementRules.Description(input.Description),["Belge"]=bytes,["KlasorId"]=input.Folder,["ModulNo"]=0,["Modul"]=0,["BelgeTuru"]=0,["BelgeTuruYazi"]="",["Uzanti"]=Path.GetExtension(name),["DosyaTuru"]=DocumentManagementRules.Mime(name),["YuklemeKonumu"]=uploadLocation};id=0;}
        else if(input.Action=="file-edit"){DocumentManagementRules.DemandFolder(folders,input.Target,user);values=new(){["DosyaAdi"]=DocumentManagementRules.Name(input.Name),["Aciklama"]=DocumentManagementRules.Description(input.Description),["KlasorId"]=input.Target};values["Uzanti"]=Path.GetExtension((string)values["DosyaAdi"]!);values["DosyaTuru"]=DocumentManagementRules.Mime((string)values["DosyaAdi"]!);}else if(input.Action=="file-move"){DocumentManagementRules.DemandFolder(folders,input.Target,user);values["KlasorId"]=input.Target;}
        else if(input.Action=="folder-move"){DocumentManagementRules.DemandMove(folders,id,input.Target,user);if(folders.Single(f=>f.Id==id).Parent!=input.Folder)throw new CardRuleException("Klasörün konumu değişti. Listeyi yenileyin.",409);values["UstKlasorId"]=input.Target;}
        else if(input.Action=="folder-add")
        {values=new(){["KlasorAdi"]=DocumentManagementRules.Name(input.Name),["UstKlasorId"]=input.Folder,["ModulNo"]=0,["KullanıcıyaKilitli"]=false,["SahipKullaniciId"]=0};id=0;}
        else if(input.Action=="folder-rename")values["KlasorAdi"]=DocumentManagementRules.Name(input.Name);
        else if(input.Action=="folder-lock"){var f=folders.Single(x=>x.Id==id);values["KullanıcıyaKilitli"]=!f.Private;values["SahipKullaniciId"]=f.Private?0:user;}
        else if(input.Action=="folder-delete"){var rows=await Rows(t,"SELECT TOP(1) Id FROM dbo.DokumanYonetimKlasorler WITH(UPDLOCK,HOLDLOCK) WHERE UstKlasorId=@id UNION ALL SELECT TOP(1) Id FROM dbo.DokumanYonetimBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE KlasorId=@id",ct,("@id",id));if(rows.Count>0)throw new CardRuleException("Klasörde dosya veya alt klasör var. Önce içeriğini taşıyın veya kaldırın.",409);}
        // Matches both file-delete and folder-delete. The folder-delete branch above has already
        // refused a folder that still holds files or subfolders.
        bool deleted=input.Action.EndsWith("-delete");if(deleted)
        {
            await SqlRecordReferenceGuard.DemandNone(c,t,timeout,table,"Id",id,[],(_,_,_)=>false,ct);
            await using var command=new SqlCommand("DELETE dbo.["+table+"] WHERE Id=@id AND ModulNo=0",c,t){CommandTimeout=timeout};command.Parameters.AddWithValue("@id",id);
            // Anything other than exactly one deleted row throws, which rolls back the
            // transaction.
            if(await command.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Kayıt değişti. İşlem geri alındı.",409);
        }
        else{var schema=await SqlRecordSchema.Read(c,t,table,timeout,ct);SqlRecordSchema.Validate(schema,values,id==0);id=await SqlRecordWriter.Write(c,t,table,"Id",id,values,timeout,ct);}
        // The logged name prefers the value before the change, falling back to the new file or
        // folder name on inserts.
        await ErpBusinessLog.Write(c,t,timeout,company,user,userName,23,0,id,"Döküman Yönetimi · "+input.Action,permission=="Ekle",ct,deleted,null,ErpBusinessLog.Fields([("Ad",previous?.GetValueOrDefault("name")??values.GetValueOrDefault("DosyaAdi")??values.GetValueOrDefault("KlasorAdi")),("Açıklama",previous?.GetValueOrDefault("description")??values.GetValueOrDefault("Aciklama"))]),null);
        // Authorization is checked again after the write, inside the same transaction, so a
        // refusal here still discards the change.
        await authorize(t,"Oku");await authorize(t,permission);await t.CommitAsync(ct);return id;
    }
}
/// <summary>
/// Builds and runs a search over the company's active materials, excluding Turu 5.
/// </summary>
internal static class DocumentMaterialLookupReader
{
    /// <summary>
    /// Returns an unexecuted command that the caller owns and must dispose.
    /// </summary>
    internal static SqlCommand Command(SqlConnection connection,string company,CustomerAccess access,string search,int timeout)
    {
        // Matches the 100-character size of the @search parameter.
        if(search.Length>100)throw new ArgumentException("Arama çok uzun.");
        SqlCommand command=new(){Connection=connection,CommandTimeout=timeout};
        // The returned predicate is placed in the inner WHERE, with m as the alias.
        string part=SqlAccessScope.Material(command,access,"m");
        // An empty search matches every row; otherwise it is a substring match on code or name.
        // The inner TOP(101) caps the rows read in code order, and the outer ORDER BY restores
        // that order after the subquery.
        command.CommandText=$"SELECT {MaterialLookupPresentation.Classification("m")},\r\n    m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1,m.Brm2,m.Brm3,m.Brm4,\r\n    m.Brm2Carpan,m.Brm3Carpan,m.Brm4Carpan,m.LotTakibi,m.TevkifatKodu,\r\n    m.EkVergiKodu,m.EkVergiOrani,m.EkVergiOraniAlis,m.Kdv,m.AlisKdv\r\nFROM (\r\n    SELECT TOP(101) m.* FROM dbo.Malzemeler m\r\n    WHERE m.SirketKodu=@company AND (m.Aktif IS NULL OR m.Aktif=1)\r\n        AND m.Turu<>5 AND {part}\r\n        AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0\r\n            OR CHARINDEX(@search,CONVERT(nvarchar(max),m.Adi))>0)\r\n    ORDER BY m.Kodu,m.MalzemeId\r\n) m\r\nORDER BY m.Kodu,m.MalzemeId";
        command.Parameters.Add("@company",SqlDbType.VarChar,100).Value=company;
        command.Parameters.Add("@search",SqlDbType.NVarChar,100).Value=search;
        return command;
    }
    /// <summary>
    /// Disposes the command once the rows are read.
    /// </summary>
    internal static async Task<List<Dictionary<string,object?>>> Read(SqlConnection connection,string company,CustomerAccess access,string search,int timeout,CancellationToken ct)
    {
        await using var command=Command(connection,company,access,search,timeout);
        return await SqlRowReader.Read(command,ct);
    }
}
