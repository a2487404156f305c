/*
 * Lists, saves, deletes and audits production definition rows, along with a machine image. The
 * table, code column, kind and fields of each row come from a ProductionDefinition mode. Every
 * query is scoped to the current company, and rows with no company are shared. Writes run in one
 * serializable transaction that locks the rows it reads and checks a row version sent back by the
 * client. Each insert, update or delete also writes a business log entry in the same transaction,
 * so the log is kept or rolled back together with the change.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;

internal sealed class ProductionDefinitionStore(Microsoft.Data.SqlClient.SqlConnection connection, SectoralDefinitionContext context, int timeout)
{
    /// <summary>
    /// Matches rows of the current company and shared rows whose SirketKodu is NULL, so shared rows
    /// can also be edited and deleted.
    /// </summary>
    const string Company = "(SirketKodu=@company OR SirketKodu IS NULL)";
    Task<List<Dictionary<string, object?>>> Rows(Microsoft.Data.SqlClient.SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    /// <summary>
    /// Loads one row by Id. Inside a transaction it takes UPDLOCK,HOLDLOCK so the row stays locked
    /// until commit. A row that is missing or belongs to another company throws
    /// ErpAccessDeniedException rather than a not-found error.
    /// </summary>
    async Task<Dictionary<string, object?>> Raw(ProductionDefinition mode, int id, Microsoft.Data.SqlClient.SqlTransaction? tx, CancellationToken ct)
    {
        var rows = await Rows(tx, $"SELECT * FROM dbo.[{mode.Table}] {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE Id=@id AND {Company}", ct, ("@id", id), ("@company", context.Company)); return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    internal async Task<List<Dictionary<string, object?>>> List(ProductionDefinition mode, CancellationToken ct)
    {
        var rows = await Rows(null, $"SELECT * FROM dbo.[{mode.Table}] WHERE {Company} ORDER BY [{mode.Code}],Id", ct, ("@company", context.Company));
        var result = rows.Select(r => new Dictionary<string, object?>(r!)).ToList();
        // The version is computed before binary and Password columns are stripped, so it comes
        // from the same full row that Save and Delete hash through Raw. A binary column such as
        // Resim1 becomes hasResim1=true, and Password becomes a passwordSet flag.
        foreach (var row in result) { row["version"]=SectoralDefinitionStore.Version(row); row["id"]=row["Id"]; foreach (var p in row.Where(p => p.Value is byte[]).Select(p=>p.Key).ToArray()) { row["has"+p]=true; row.Remove(p); } row["passwordSet"]=!string.IsNullOrEmpty(Convert.ToString(row.GetValueOrDefault("Password"))); row.Remove("Password"); }
        return result;
    }
    internal async Task<object> Lookups(CancellationToken ct)
    {
        var stores = await Rows(null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", context.Company));
        // Stations include shared rows, but stores must match the company exactly, which is the
        // same rule the station save check applies.
        var stations = await Rows(null, "SELECT Id id,Kod code,Adi name FROM dbo.IsIstasyonlari WHERE (SirketKodu=@company OR SirketKodu IS NULL) ORDER BY Kod", ct, ("@company", context.Company));
        return new {stores, stations};
    }
    internal async Task<int[]> Save(ProductionDefinition mode, SectoralDefinitionBatch input, CancellationToken ct)
    {
        if (input.Scope!=context.Scope) throw new ErpAccessDeniedException();
        // Accepts 1 to 1000 items. Id 0 means insert, so several new items are allowed, but a
        // positive Id may appear only once.
        if (input.Items is null || input.Items.Length is < 1 or > 1000 || input.Items.Any(i=>i is null || i.Id<0 || i.Values is null) || input.Items.Where(i=>i.Id>0).GroupBy(i=>i.Id).Any(g=>g.Count()>1)) throw new ArgumentException("Tanım kayıt listesi geçersiz.");
        // Every item is parsed before the transaction opens, so bad input fails before any lock is
        // taken or anything is written.
        var parsed = input.Items.Select(i=>BrivoVel.Application.ProductionDefinitions.Parse(mode,i.Values)).ToArray();
        // If an exception escapes before CommitAsync, disposing the uncommitted transaction rolls
        // back every item already written in this batch.
        await using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var schema = await SqlRecordSchema.Read(connection, tx, mode.Table, timeout, ct);
        var ids=new List<int>();
        for(var index=0; index<input.Items.Length; index++)
        {
            var item=input.Items[index]; var values=parsed[index]; var previous=item.Id>0?await Raw(mode,item.Id,tx,ct):null;
            // Optimistic concurrency: the version the client got from List must still match the
            // locked row.
            if(previous is not null && SectoralDefinitionStore.Version(previous)!=item.Version) throw new CardRuleException("Tanım başka bir işlemde değişmiş. Listeyi yenileyin.",409);
            if(previous is null)
            {
                // TryAdd fills only missing fields. For example, a new row without Aktif gets
                // true, another checkbox gets false, a decimal gets 0m, a station or date gets
                // null, and text gets an empty string.
                foreach(var field in mode.Fields.Where(f=>f.Type!="image")) values.TryAdd(field.Field,field.Type=="decimal"?0m:field.Type=="checkbox"?field.Field=="Aktif":field.Type is "station" or "date" ?null:"");
                values["SirketKodu"] = context.Company;
                if (mode.Kind=="machines") values["Aktif"] = true;
            }
            // The previous row overlaid with the new values feeds the code check and the audit
            // card, while only the values are written.
            var merged=previous is null ? [] : new Dictionary<string,object?>(previous);
            foreach(var value in values) merged[value.Key]=value.Value;
            var code=merged.GetValueOrDefault(mode.Code);
            // The code is rechecked only on insert or when it changes. Because earlier items are
            // already written in this transaction, two new items with the same code in one batch
            // are also rejected.
            if(previous is null || !Equals(previous[mode.Code],code))
            {
                var duplicate=await Rows(tx, $"SELECT TOP(1) Id FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{mode.Code}]=@code AND Id<>@id AND {Company}", ct, ("@code",code),("@id",item.Id),("@company",context.Company));
                if(duplicate.Count>0) throw new CardRuleException("Bu kod/no zaten kayıtlı. Değerini değiştirin.",409);
            }
            // A store field counts only when it is present, non-empty and changed, and it must
            // exist in this company's MalzemeAmbarlari.
            if(mode.Kind=="stations") foreach(var name in new[]{"HammaddeTuketimDeposu","UretimdenCikisDeposu"}) if(values.TryGetValue(name,out var store)&&!string.IsNullOrEmpty(Convert.ToString(store)) && (previous is null||!Equals(previous[name],store))&&(await Rows(tx,"SELECT ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE AmbarKodu=@code AND SirketKodu=@company",ct,("@code",store),("@company",context.Company))).Count==0) throw new CardRuleException("Seçilen depo bu şirkette bulunmuyor.",409);
            // A changed, positive station Id is checked through Raw, which also locks the station
            // and throws if it is not visible to this company.
            if(mode.Kind=="machines"&&values.TryGetValue("IsIstasyonId",out var station)&&Convert.ToInt32(station??0)>0&&(previous is null||!Equals(previous["IsIstasyonId"],station))) await Raw(BrivoVel.Application.ProductionDefinitions.Mode("stations"),Convert.ToInt32(station),tx,ct);
            // Operations are stamped with the user and local time: Ekleyen columns on insert,
            // Degistiren columns on update.
            if(mode.Kind=="operations"){var col=previous is null?"Ekleyen":"Degistiren"; values[col]=context.UserName+" · Web App"; values[col+"AdiSoyadi"]=context.UserName+" · Web App"; values[previous is null?"EklemeTarihi":"DegistirmeTarihi"]=DateTime.Now;}
            // Only an update can arrive here empty, because inserts always get SirketKodu. Its Id
            // is returned with no write and no audit entry.
            if(values.Count==0){ids.Add(item.Id);continue;}
            SqlRecordSchema.Validate(schema,values,previous is null);
            var id=await SqlRecordWriter.Write(connection,tx,mode.Table,"Id",item.Id,values,timeout,ct);
            await Audit(mode,tx,id,merged,previous is null?"Ekle":"Düzenle",ct); ids.Add(id);
        }
        // Ids come back in input order, with new rows given the Id returned by the write.
        await tx.CommitAsync(ct); return [.. ids];
    }
    internal async Task<object> Delete(ProductionDefinition mode, SectoralDefinitionDelete input, CancellationToken ct)
    {
        // A non-positive Id is treated like a foreign row.
        if(input.Scope!=context.Scope || input.Id<=0) throw new ErpAccessDeniedException();
        await using var tx=(Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var row=await Raw(mode,input.Id,tx,ct); if(SectoralDefinitionStore.Version(row)!=input.Version) throw new CardRuleException("Tanım değişmiş. Listeyi yenileyin.",409);
        // Locked reference lookups keep the dependency check valid until the delete commits. Only
        // routes and stations have a reference table here.
        var sql=mode.Kind switch{"routes"=>"SELECT TOP(1) Id FROM dbo.UrunAgacUretimHatti WITH(UPDLOCK,HOLDLOCK) WHERE HatId=@id","stations"=>"SELECT TOP(1) Id FROM dbo.Makineler WITH(UPDLOCK,HOLDLOCK) WHERE IsIstasyonId=@id",_=>null};
        if(sql is not null && (await Rows(tx,sql,ct,("@id",input.Id))).Count>0) throw new CardRuleException(mode.Kind=="routes"?"Ürün ağaçlarında kullanılan üretim hattı silinemez.":"Makinelerde kullanılan iş istasyonu silinemez.",409);
        if(mode.Kind=="operations"&& (await Rows(tx,"SELECT TOP(1) Id FROM dbo.UrunMaliyetAgacDetayOperasyonlari WITH(UPDLOCK,HOLDLOCK) WHERE OperasyonId=@id",ct,("@id",input.Id))).Count>0) throw new CardRuleException("Maliyet ürün ağacında kullanılan operasyon silinemez.",409);
        // A machine referenced by MakineId in any of these tables blocks deletion, and the first
        // match throws.
        if(mode.Kind=="machines") foreach(var table in new[]{"IsPlani","MakineDurmalari","MalzemeFisleri","SerbestUretimler","TaslakUretimler","TBL_DEPO_LOTHAREKET","UretimAsamalari","UretimReceteAsamalari"}) if ((await Rows(tx,"SELECT TOP(1) 1 Found FROM dbo.["+table+"] WITH(UPDLOCK,HOLDLOCK) WHERE MakineId=@id",ct,("@id",input.Id))).Count>0) throw new CardRuleException("Reçete aşaması, üretim, plan, fiş veya makine hareketinde kullanılan makine silinemez.",409);
        // The audit is written before the delete so its card still has the row's code and name.
        await Audit(mode,tx,input.Id,row,"Sil",ct);
        await Rows(tx,"DELETE dbo.["+mode.Table+"] WHERE Id=@id AND (SirketKodu=@company OR SirketKodu IS NULL)",ct,("@id",input.Id),("@company",context.Company));
        await tx.CommitAsync(ct); return new{ok=true};
    }
    internal async Task<(byte[] bytes,string mime)> Image(int id, CancellationToken ct)
    {var row=await Raw(BrivoVel.Application.ProductionDefinitions.Mode("machines"),id,null,ct); var image=row.GetValueOrDefault("Resim1") as byte[]; if(image is null || image.Length==0) throw new CardRuleException("Makine resmi bulunmuyor.",404); return (image,ErpCardAttachments.ImageMime(image));}
    /// <summary>
    /// Passes 9 and a kind number (operations 10, routes 11, stations 12, otherwise 5). It marks
    /// the entry as an insert for "Ekle" and as deleted for "Sil".
    /// </summary>
    Task Audit(ProductionDefinition mode, Microsoft.Data.SqlClient.SqlTransaction tx, int id, IReadOnlyDictionary<string,object?> row, string action, CancellationToken ct)
        => ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,9,mode.Kind=="operations"?10:mode.Kind=="routes"?11:mode.Kind=="stations"?12:5,id,mode.Title+" · "+action,action=="Ekle",ct,deleted:action=="Sil",card:ErpBusinessLog.Card(row.GetValueOrDefault(mode.Code),row.GetValueOrDefault("Adi"),row.GetValueOrDefault("Aciklama")));
}
