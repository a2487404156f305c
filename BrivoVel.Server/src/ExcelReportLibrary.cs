/*
 * Keeps a per-company, per-owner tree of folders and Excel workbooks in dbo.WebExcelReportLibrary,
 * reading rows through owner and access filters and changing them inside transactions. Every SQL
 * statement is built by Command, which binds the company, owner and access values and enlists
 * whatever transaction Atomic currently holds. Change, Save and ImportTree each run through
 * Atomic, which takes an exclusive per-owner application lock, so their inserts, updates and
 * business-log writes commit or roll back together. Inserts and moves go through CheckDestination
 * to keep the tree free of cycles and within 32 levels, and edits compare a row version string to
 * reject stale input.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Commands created while Atomic runs enlist in its transaction through the shared field, so calls
/// on one instance are meant to run one after another.
/// </summary>
internal sealed class ExcelReportLibrary(SqlConnection connection,int companyId,string company,ErpIdentity actor,string access,int timeout)
{
    /// <summary>
    /// ReadItem reads these by ordinal 0–8, and Content reads Content and Tables at 9 and 10, so
    /// the order here must not change. Version becomes a hex string without the 0x prefix (style
    /// 2), and the size is NULL when Content is NULL.
    /// </summary>
    const string Columns="Id,ParentId,Name,IsFolder,CONVERT(varchar(16),Version,2),CONVERT(bigint,DATALENGTH(Content)),ModifiedAt,TableCount,Archived";
    const string Owned="CompanyId=@company AND OwnerId=@owner";
    /// <summary>
    /// Folders pass for every access value and files only for a matching AccessScope; Insert stores
    /// NULL scope for folders.
    /// </summary>
    const string Visible=Owned+" AND (IsFolder=1 OR AccessScope=@access)";
    /// <summary>
    /// Non-null only between Atomic's BeginTransaction and its finally block.
    /// </summary>
    SqlTransaction? transaction;
    SqlCommand Command(string sql,params(string name,object? value)[] arguments)
    {
        SqlCommand command=new(sql,connection,transaction){CommandTimeout=timeout};
        command.Parameters.Add("@company",SqlDbType.Int).Value=companyId;command.Parameters.Add("@owner",SqlDbType.Int).Value=actor.Id;command.Parameters.Add("@access",SqlDbType.Char,64).Value=access;
        foreach(var (name,value) in arguments)
        {
            // @tables arrives as UTF-8 bytes but is stored as nvarchar(max) text; any value that
            // is not a byte array, including null, becomes DBNull. Other names use AddWithValue
            // type inference.
            if(name is "@content")command.Parameters.Add(name,SqlDbType.VarBinary,-1).Value=value??DBNull.Value;
            else if(name is "@tables")command.Parameters.Add(name,SqlDbType.NVarChar,-1).Value=(object?)(value as byte[]is null?DBNull.Value:Encoding.UTF8.GetString((byte[])value));
            else command.Parameters.AddWithValue(name,value??DBNull.Value);
        }
        return command;
    }
    /// <summary>
    /// ModifiedAt is marked UTC because updates write SYSUTCDATETIME().
    /// </summary>
    static ExcelLibraryItem ReadItem(SqlDataReader row)=>new(row.GetInt32(0),row.IsDBNull(1)?null:row.GetInt32(1),row.GetString(2),row.GetBoolean(3),row.GetString(4),row.IsDBNull(5)?null:row.GetInt64(5),DateTime.SpecifyKind(row.GetDateTime(6),DateTimeKind.Utc),row.GetInt32(7),row.GetBoolean(8));
    // Sahip + erişim filtresi sunucu tarafındadır.
    internal async Task<ExcelLibraryItem[]> List(CancellationToken ct)
    {
        // One row over the 10,000 limit is fetched so that an overflow can be detected rather than
        // silently cut.
        await using var command=Command("SELECT TOP(10001) "+Columns+" FROM dbo.WebExcelReportLibrary WHERE " +Visible+" ORDER BY IsFolder DESC,Name,Id");
        await using var reader=await command.ExecuteReaderAsync(ct);
        List<ExcelLibraryItem>entries=[];
        while(await reader.ReadAsync(ct))entries.Add(ReadItem(reader));
        // Satır sınırı geldiyse liste eksiksiz değildir; sessiz kesme kullanıcı verisini gizleyebilir.
        if(entries.Count>10000)throw new CardRuleException("Excel kitaplığı 10.000 kayıt sınırını aşıyor.");
        return[..entries];
    }
    internal async Task<ExcelLibraryItem> Item(int id,CancellationToken ct,bool archived=false)
    {
        // The archived flag matches exactly, so by default archived rows are invisible and restore
        // must pass true. A missing row and another owner's row both end in access denied.
        await using var command=Command("SELECT "+Columns+" FROM dbo.WebExcelReportLibrary WHERE " +Visible+" AND Id=@id AND Archived=@archived",("@id",id),("@archived",archived));
        await using var reader=await command.ExecuteReaderAsync(ct);
        if(!await reader.ReadAsync(ct))throw new ErpAccessDeniedException();
        return ReadItem(reader);
    }
    internal async Task<ExcelLibraryContent> Content(int id,CancellationToken ct)
    {
        await using var command=Command("SELECT "+Columns+",Content,Tables FROM dbo.WebExcelReportLibrary WHERE " +Visible+" AND Id=@id AND Archived=0 AND IsFolder=0",("@id",id));
        await using var reader=await command.ExecuteReaderAsync(ct);
        if(!await reader.ReadAsync(ct))throw new ErpAccessDeniedException();
        // Tables text is turned back into UTF-8 bytes, mirroring how Command stores it.
        return new(ReadItem(reader),(byte[])reader.GetValue(9),reader.IsDBNull(10)?null:Encoding.UTF8.GetBytes(reader.GetString(10)));
    }
    internal async Task<string>Tables(int id,CancellationToken ct)
    {
        await using var command=Command("SELECT Tables FROM dbo.WebExcelReportLibrary WHERE " +Visible+" AND Id=@id AND Archived=0 AND IsFolder=0",("@id",id));
        // A null result means no visible row, while a row whose Tables is NULL yields DBNull,
        // which the cast below turns into the 404 error.
        object? value=await command.ExecuteScalarAsync(ct);
        if(value is null)throw new ErpAccessDeniedException();
        return value as string??throw new CardRuleException("Bu çalışma kitabına bağlı tablo çıktısı yok.",404);
    }
    async Task<T> Atomic<T>(Func<Task<T>>change,CancellationToken ct)
    {
        // Setting the field makes every Command built during change join this transaction.
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(ct);transaction=tx;
        try
        {
            // Aynı kullanıcının iki tarayıcı sekmesi klasör ağacını es zamanlı yeniden yazmasın.
            await using var gate=Command("DECLARE @status int;\r\nEXEC @status=sys.sp_getapplock @Resource=@key, @LockMode='Exclusive', @LockOwner='Transaction', @LockTimeout=10000;\r\nSELECT @status;",("@key",$"WebExcelReportLibrary:{companyId}:{actor.Id}"));
            // sp_getapplock returns a negative status on timeout, deadlock or error; with the
            // Transaction owner the lock is released on commit or rollback. It waits up to 10
            // seconds.
            if((int)(await gate.ExecuteScalarAsync(ct))!<0)throw new CardRuleException("Excel kitaplığı şu anda kullanılıyor. Tekrar deneyin.");
            // Commit happens only after change finishes, so any exception leaves the transaction
            // uncommitted and its disposal rolls it back. Unique-key errors 2601 and 2627 are
            // reported as a duplicate name in the folder.
            var value=await change();await tx.CommitAsync(ct);return value;
        }
        catch(SqlException ex) when(ex.Number is 2601 or 2627)
        {throw new CardRuleException("Bu klasörde aynı ad kullanılıyor. Farklı bir ad girin.");}
        finally{transaction=null;}
    }
    static string Name(string? value,bool folder)
    {
        // Trims the name and applies Unicode normalization so that equal-looking names compare
        // equal in the database.
        string name=(value??"").Trim().Normalize();
        // Example: "Rapor" becomes "Rapor.xlsx", while "Rapor.txt" keeps its extension and is then
        // rejected by the Workbook check below.
        if(!folder&&!ExcelReportCatalog.Workbook(name)&&!Path.HasExtension(name))name+=".xlsx";
        // Files also need a non-empty stem, so ".xlsx" alone is refused; folders need only a valid
        // segment of 200 characters or less.
        if(name.Length>200||!ExcelReportCatalog.ValidSegment(name)||!folder&&(!ExcelReportCatalog.Workbook(name)||Path.GetFileNameWithoutExtension(name).Length==0))
            throw new ArgumentException("Geçerli bir klasör veya Excel dosya adı girin.");
        return name;
    }
    internal async Task ValidateFolder(int? id,CancellationToken ct)
    {if(id is not null&&!(await Item(id.Value,ct,false)).Folder) throw new ErpAccessDeniedException();}
    // Döngü/derinlik: hedef klasörden köke kadar çık; kendi altına veya 32'den derine taşıma reddedilir.
    async Task CheckDestination(int? parent,int? movingFolder,CancellationToken ct)
    {
        // Walks from the destination up to the root, collecting ancestors. Example: moving folder
        // 5 into folder 9, whose parent is 5, reaches 5 and is refused.
        HashSet<int> ancestors=[];
        while(parent is not null)
        {
            int id=parent.Value;
            if(id==movingFolder||!ancestors.Add(id))throw new CardRuleException("Bir klasör kendi altına taşınamaz.");
            // The 32nd ancestor aborts the walk, so a destination already 32 levels deep cannot
            // take new items.
            if(ancestors.Count>=32)throw new CardRuleException("Klasör derinliği 32 düzeyi aşamaz.");
            var folder=await Item(id,ct);if(!folder.Folder)throw new ErpAccessDeniedException();
            parent=folder.ParentId;
        }
        if(movingFolder is null)return;
        // Hareket edeceğin altındaki en derin kayıt; hedef zincirle birlikte 32 sınırını aşarsa taşıma reddedilir.
        await using var depth=Command("WITH descendants AS (\r\n    SELECT Id,1 AS Depth FROM dbo.WebExcelReportLibrary WHERE CompanyId=@company AND OwnerId=@owner AND Id=@root AND Archived=0\r\n    UNION ALL\r\n    SELECT child.Id,parent.Depth+1 FROM dbo.WebExcelReportLibrary child\r\n    JOIN descendants parent ON child.ParentId=parent.Id\r\n    WHERE child.CompanyId=@company AND child.OwnerId=@owner AND child.Archived=0 AND child.IsFolder=1\r\n)\r\nSELECT MAX(Depth) FROM descendants",("@root",movingFolder.Value));
        // The moving folder counts as depth 1 and only unarchived folder children are followed.
        // Example: a 30-folder destination chain plus a subtree of depth 3 gives 33 and is
        // refused.
        if(ancestors.Count+(int)(await depth.ExecuteScalarAsync(ct))!>32)throw new CardRuleException("Klasör derinliği 32 düzeyi aşamaz.");
    }
    async Task<int> Insert(string name,int? folder,bool isFolder,byte[]?bytes,byte[]?tables,int count,CancellationToken ct)
    {
        // The 10,000 count includes folders and archived rows; returning 0 instead of inserting
        // signals that the limit was reached.
        await using var command=Command("IF (SELECT COUNT(*) FROM dbo.WebExcelReportLibrary WHERE CompanyId=@company AND OwnerId=@owner) >= 10000\r\n    SELECT CAST(0 AS int);\r\nELSE\r\n    INSERT dbo.WebExcelReportLibrary(CompanyId,OwnerId,ParentId,Name,IsFolder,Content,Tables,TableCount,AccessScope,CreatedBy,ModifiedBy)\r\n    OUTPUT inserted.Id VALUES(@company,@owner,@parent,@name,@folder,@content,@tables,@count,CASE WHEN @folder=1 THEN NULL ELSE @access END,@actor,@actor);",
            ("@parent",folder),("@name",name),("@folder",isFolder),("@content",bytes),("@tables",tables),("@count",count),("@actor",WebAppAudit.UserLabel(actor.DisplayName)));
        int id=(int)(await command.ExecuteScalarAsync(ct))!;
        if(id==0)throw new CardRuleException("Excel kitaplığı 10.000 kayıt sınırına ulaştı.");
        return id;
    }
    async Task Audit(int id,string action,bool added,CancellationToken ct,bool deleted=false)
    {
        // Reads the row back inside the transaction so the log records the stored name and table
        // count; deleted selects archived rows after an archive.
        var item=await Item(id,ct,deleted);
        await ErpBusinessLog.Write(connection,transaction,timeout,company,actor.Id,actor.DisplayName,37,1,id,"Excel rapor kitaplığı · "+action,added,ct,deleted,null,ErpBusinessLog.Fields(
            (item.Folder?"Klasör":"Dosya",item.Name),("Tablo Sayısı",item.TableCount),("Sonuç",deleted?"Öğe arşivlendi.":"İşlem tamamlandı.")));
    }
    /// <summary>
    /// Optimistic concurrency: the client's version must equal the current hex row version.
    /// </summary>
    static void Version(ExcelLibraryItem item,string version){if(item.Version!=version)throw new CardRuleException("Kayıt başka bir işlemde değişti. Kitaplığı yenileyin.");}
    internal Task<ExcelLibraryItem> Change(ExcelLibraryCommand input,CancellationToken ct)=>Atomic(async()=>
    {
        if(input.Action=="folder")
        {
            // Folders skip extension handling because Name is called with folder set to true.
            await CheckDestination(input.FolderId,null,ct);int created=await Insert(Name(input.Name,true),input.FolderId,true,null,null,0,ct);
            await Audit(created,"klasör oluştur",true,ct);
            return await Item(created,ct);
        }
        // Restore looks the item up among archived rows and every other action among live ones;
        // the version is checked before any action-specific work.
        var item=await Item(input.Id,ct,input.Action=="restore");Version(item,input.Version);
        if(input.Action=="copy")
        {
            if(item.Folder)throw new ArgumentException("Kopyalamak için bir Excel dosyası seçin.");
            await CheckDestination(input.FolderId,null,ct);ExcelLibraryContent source=await Content(item.Id,ct);string copyName=Name(input.Name,false);
            // The copy keeps the source extension, compared without case; "a.xlsm" from "a.xlsx"
            // is refused.
            if(!Path.GetExtension(copyName).Equals(Path.GetExtension(item.Name),StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Kopyada dosyanın uzantısını koruyun.");
            int copy=await Insert(copyName,input.FolderId,false,source.Bytes,source.Tables,item.TableCount,ct);
            await Audit(copy,"dosya kopyala",true,ct);
            return await Item(copy,ct);
        }
        // Move and restore take the requested folder, where null means the root, while rename and
        // archive keep the current parent.
        int?parent=input.Action is "move"or"restore"?input.FolderId:item.ParentId;
        // Only a folder being moved gets the cycle and subtree-depth checks; restore checks the
        // destination chain alone.
        if(input.Action is "move"or"restore") await CheckDestination(parent,input.Action=="move"&&item.Folder?item.Id:null,ct);
        else if(input.Action=="archive"&&item.Folder)
        {
            // A folder is archived only when it has no live child.
            await using var children=Command("SELECT TOP(1) 1 FROM dbo.WebExcelReportLibrary WHERE CompanyId=@company AND OwnerId=@owner AND ParentId=@id AND Archived=0",("@id",item.Id));
            if(await children.ExecuteScalarAsync(ct)is not null)throw new CardRuleException("Klasörü arşivlemeden önce içindeki öğeleri taşıyın veya arşivleyin.");
        }
        // Unknown actions are rejected only after the item lookup and version check have run.
        if(input.Action is not ("rename"or"move"or"archive"or"restore"))throw new ArgumentException("Kitaplık işlemi geçersiz.");

        string name=input.Action=="rename"?Name(input.Name,item.Folder):item.Name;
        // Only rename can change the name, but the extension check runs for every remaining file
        // action.
        if(!item.Folder&&Path.GetExtension(name).ToLowerInvariant()!=Path.GetExtension(item.Name).ToLowerInvariant())
            throw new ArgumentException("Ad değiştirirken dosyanın uzantısını koruyun.");

        // Archived is set to 0 for rename, move and restore, which is how restore brings a row
        // back.
        await using var update=Command("UPDATE dbo.WebExcelReportLibrary SET Name=@name,ParentId=@parent,Archived=@archived,\r\n    ModifiedAt=SYSUTCDATETIME(),ModifiedBy=@actor WHERE "+Visible+" AND Id=@id",
            ("@name",name),("@parent",parent),("@archived",input.Action=="archive"),("@actor",WebAppAudit.UserLabel(actor.DisplayName)),("@id",item.Id));
        await update.ExecuteNonQueryAsync(ct);
        // After archive the row is archived, so both the audit and the returned item are looked up
        // with the archived flag.
        await Audit(item.Id,input.Action switch{"rename"=>"ad değiştir","move"=>"taşı","archive"=>"arşivle",_=>"geri al"},false,ct,input.Action=="archive");return await Item(item.Id,ct,input.Action=="archive");
    },ct);
    internal Task<ExcelLibraryItem> Save(int id,string version,string name,int? folder,byte[]bytes,byte[]tables,int count,CancellationToken ct)=>Atomic(async()=>
    {
        // An id of 0 creates a new file and ignores version; otherwise name and folder are ignored
        // and only content and tables change.
        if(id==0)
        {
            await CheckDestination(folder,null,ct);
            id=await Insert(Name(name,false),folder,false,bytes,tables,count,ct);await Audit(id,"dosya ekle",true,ct);
        }
        else
        {
            // Saving is refused for folders, and for stale versions.
            var item=await Item(id,ct,false);if(item.Folder)throw new ErpAccessDeniedException();Version(item,version);
            await using var command=Command("UPDATE dbo.WebExcelReportLibrary SET Content=@content,Tables=@tables,TableCount=@count,\r\n    ModifiedAt=SYSUTCDATETIME(),ModifiedBy=@actor WHERE "+Visible+" AND Id=@id",
                ("@id",id),("@content",bytes),("@tables",tables),("@count",count),("@actor",WebAppAudit.UserLabel(actor.DisplayName)));
            await command.ExecuteNonQueryAsync(ct);await Audit(id,"çalışma kitabını kaydet",false,ct);
        }
        return await Item(id,ct);
    },ct);
    internal Task<(int Folders,int Files,int Skipped)> ImportTree(IReadOnlyList<ExcelReportNode>source,int? destination,Func<string,CancellationToken,Task<byte[]>>read,CancellationToken ct)=>Atomic(async()=>
    {
        // All imported folders and files share one transaction, so any failure, including the 100
        // MB total, undoes the whole import.
        await ValidateFolder(destination,ct);int folders=0,files=0,skipped=0;long totalBytes=0;
        async Task Walk(ExcelReportNode node,int? parent)
        {
            string name=Name(node.Name,node.Folder);
            // Finds a live row with the same name under the same parent; the OR branch makes a
            // null parent match root rows.
            await using var find=Command("SELECT Id,IsFolder FROM dbo.WebExcelReportLibrary WHERE CompanyId=@company AND OwnerId=@owner AND Archived=0 AND Name=@name\r\n  AND (ParentId=@parent OR ParentId IS NULL AND @parent IS NULL)",("@name",name),("@parent",parent));
            await using var reader=await find.ExecuteReaderAsync(ct);
            int?existing=null;if(await reader.ReadAsync(ct)){if(reader.GetBoolean(1)!=node.Folder)throw new CardRuleException("Hedefte aynı adı kullanan farklı türde bir kayıt var.");existing=reader.GetInt32(0);}
            // The reader must be closed before the same connection runs further commands.
            await reader.DisposeAsync();
            if(node.Folder)
            {
                // An existing folder of the same name is reused and its children are merged into
                // it, and only new folders are counted and audited.
                await CheckDestination(parent,null,ct);int id=existing??await Insert(name,parent,true,null,null,0,ct);
                if(existing is null){folders++;await Audit(id,"ERP klasörünü içeri al",true,ct);}
                foreach(var child in node.Children)await Walk(child,id);
                return;
            }
            // Existing files are skipped, not overwritten, and counted as skipped.
            if(existing is not null){skipped++;return;}
            // Bytes accumulate over the whole import, not per file.
            byte[]bytes=await read(node.Path,ct);totalBytes+=bytes.Length;
            if(totalBytes>100_000_000)throw new CardRuleException("Tek seferde en fazla 100 MB aktarılabilir. Daha küçük bir alt klasör seçin.");
            ExcelEngineService.ValidateWorkbook(name,bytes);
            // Imported files carry no table output and a table count of 0.
            int file=await Insert(name,parent,false,bytes,null,0,ct);files++;await Audit(file,"ERP Excel dosyasını içeri al",true,ct);
        }
        foreach(var node in source)await Walk(node,destination);
        return(folders,files,skipped);
    },ct);
}
