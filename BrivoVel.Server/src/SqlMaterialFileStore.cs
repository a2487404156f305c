/*
 * Reads and writes the file blobs attached to a material, across five table layouts chosen by a
 * kind string ("catalog", "documents", "gallery", "main", "property-image"). Mode maps each kind
 * to a table, key column, blob column, extra columns and a row filter, and every other method
 * builds its SQL from that tuple. All methods use the caller's connection and optional
 * transaction; when a transaction is given, reads add UPDLOCK,HOLDLOCK so the rows read stay
 * locked until it ends. Save checks string lengths through TextLimits before calling
 * SqlRecordWriter.Write, and SetMain chains Content, a flag update and Save to copy a gallery
 * image into the main image row.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SqlMaterialFileStore(ErpDatabaseSettings settings, string company) {
    /// <summary>
    /// NULLIF turns empty names into NULL, so both NULL and empty group names are left out of the
    /// sorted, distinct result.
    /// </summary>
    internal async Task<string[]> Groups(SqlConnection c, SqlTransaction? t, int material, CancellationToken ct) {
        const string sql = "SELECT DISTINCT GrupAdi FROM dbo.MalzemeResimleriGaleri WHERE MalzemeId=@material AND SirketKodu=@company AND NULLIF(GrupAdi,N'') IS NOT NULL ORDER BY GrupAdi";
        IReadOnlyList<IDictionary<string, object?>> rows = await SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, ("@company", company), ("@material", material));
        return rows.Select(r => Convert.ToString(r["GrupAdi"])!).ToArray();
    }
    /// <summary>
    /// Scope is spliced into WHERE clauses: "1=1" leaves documents and property images unfiltered
    /// by company, while "main" also matches rows whose company is NULL or empty. Any other kind
    /// throws CardRuleException.
    /// </summary>
    private static (string Table,string Id,string Image,string Projection,string Scope) Mode(string kind)=>kind switch {
        "catalog"=>("Malzemeler","MalzemeId","Katalog","Kodu","SirketKodu=@company"),
        "documents"=>("MalzemeDokumanBelge","Id","Belge","Aciklama,DosyaAdi,DosyaTuru,Uzanti,BelgeTuru,BelgeTuruYazi,KullaniciId,EskiVersiYonId","1=1"),
        "gallery"=>("MalzemeResimleriGaleri","ID","img1","GrupAdi,AnaResim,SirketKodu","SirketKodu=@company"),
        "main"=>("MalzemeResimleri","ID","img1","SirketKodu,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),img2)),2) AS Slot2Version,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),img3)),2) AS Slot3Version,DATALENGTH(img2) AS Slot2Size","(SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu=N'')"),
        "property-image"=>("MalzemeOzellik","Id","Resim","Ozellik,OzellikDeger,Aciklama","1=1"),
        _=>throw new CardRuleException("Dosya türü desteklenmiyor.")
    };
    internal async Task<List<Dictionary<string,object?>>> Read(SqlConnection c,SqlTransaction? t,int material,string kind,CancellationToken ct){
        var mode=Mode(kind);
        // TOP(5001) fetches one row past the limit, so a list over 5000 is caught without a
        // separate count and rejected with 409. ContentVersion is the hex SHA-256 of the blob. For
        // "main", the company's own rows sort before shared ones, so the first row is the
        // company's row when one exists.
        List<Dictionary<string,object?>> rows=await SqlRowReader.Read(c,t,$"SELECT TOP(5001) [{mode.Id}] AS Id,{mode.Projection},DATALENGTH([{mode.Image}]) AS Size,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),[{mode.Image}])),2) AS ContentVersion FROM dbo.[{mode.Table}] {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE MalzemeId=@material AND {mode.Scope} ORDER BY {(kind=="main" ? "CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END," : "")}[{mode.Id}]",settings.CommandTimeoutSeconds,ct,("@material",material),("@company",company));
        if(rows.Count>5000) throw new CardRuleException("Dosya listesi 5.000 kayıt sınırını aşıyor.",409);
        return rows;
    }
    internal async Task<(byte[] Bytes,string MimeType,string Name)> Content(SqlConnection c,SqlTransaction? t,int material,string kind,int id,int slot,CancellationToken ct){
        // Slot 2 switches the column to img2 only for "main"; every other kind and slot reads the
        // kind's own blob column.
        var mode=Mode(kind); string image=kind=="main"&&slot==2 ? "img2" : mode.Image; string select=kind=="documents" ? ",DosyaAdi" : "";
        IReadOnlyList<IDictionary<string,object?>> rows=await SqlRowReader.Read(c,t,$"SELECT [{image}] AS Bytes{select} FROM dbo.[{mode.Table}] {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE [{mode.Id}]=@id AND MalzemeId=@material AND {mode.Scope}",settings.CommandTimeoutSeconds,ct,("@id",id),("@material",material),("@company",company));
        // A missing row, including one outside this material or company scope, raises
        // ErpAccessDeniedException; a NULL blob becomes empty and then fails with 404.
        IDictionary<string,object?> row=rows.SingleOrDefault()??throw new ErpAccessDeniedException(); byte[] b=row["Bytes"] as byte[] ?? [];
        if(b.Length==0) throw new CardRuleException("Dosya içeriği bulunamadı.",404);
        if(kind=="documents") return (b,"application/octet-stream",MaterialFileRules.FileName(Convert.ToString(row["DosyaAdi"])));
        if(kind=="catalog") return (b,"application/pdf","malzeme-katalog.pdf");
        // Images are typed by sniffing their bytes; the extension comes from the MIME subtype,
        // e.g. "image/png" gives mt[6..] = "png", with jpeg mapped to "jpg".
        string mt=MaterialFileRules.ImageMime(b)??throw new CardRuleException("Desteklenen görsel içeriği bulunamadı.",409);
        return (b,mt,"malzeme-gorsel."+(mt=="image/jpeg" ? "jpg" : mt[6..]));
    }
    internal async Task<int> Save(SqlConnection c,SqlTransaction? t,int material,string kind,MaterialFileSave input,byte[]? bytes,int user,CancellationToken ct){
        // A catalog lives in the Malzemeler row itself, so its key is the material id; other kinds
        // take input.Id, and when it is 0 the code also fills MalzemeId and owner columns.
        var mode=Mode(kind); var values=new Dictionary<string,object?>(); int id=kind=="catalog" ? material : input.Id;
        if(kind=="documents"){ string name=MaterialFileRules.FileName(input.Name); values["DosyaAdi"]=name;values["Uzanti"]=Path.GetExtension(name);values["DosyaTuru"]=MaterialFileRules.StoredMime(name);values["Aciklama"]=input.Description ?? "";if(id==0){values["MalzemeId"]=material;values["KullaniciId"]=user;values["BelgeTuru"]=0;values["BelgeTuruYazi"]="";values["YuklemeKonumu"]="";}}
        if(kind=="gallery"){values["GrupAdi"]=input.Group ?? "";if(id==0){values["MalzemeId"]=material;values["SirketKodu"]=company;values["AnaResim"]=false;}}
        // With no id given, "main" reuses an existing row: the company's own first, else the first
        // shared row; only when none exists does id stay 0 with MalzemeId and SirketKodu set.
        if(kind=="main"&&id==0){var rows=await Read(c,t,material,kind,ct);id=Convert.ToInt32(rows.FirstOrDefault(r=>Equals(r["SirketKodu"],company))?["Id"]??rows.FirstOrDefault()?["Id"]??0);if(id==0){values["MalzemeId"]=material;values["SirketKodu"]=company;}}
        // A null blob is written only for the "clear" action, so an update without bytes leaves
        // the stored image untouched.
        if(bytes!=null||input.Action=="clear") values[kind=="main"&&input.Slot==2 ? "img2" : mode.Image]=bytes;
        // If nothing is left to write, such as a "main" update with no bytes and no clear, this
        // throws.
        await TextLimits(c,t,mode.Table,values,ct); if(values.Count==0) throw new CardRuleException("Kaydedilecek dosya değişikliği bulunmuyor.");
        return await SqlRecordWriter.Write(c,t,mode.Table,mode.Id,id,values,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// max_length is in bytes, so n-types are halved: nvarchar(50) reports 100 and allows 50
    /// characters. text, ntext and max_length -1 skip the length check; a string value with no
    /// matching column or a non-character column is rejected with 409.
    /// </summary>
    private async Task TextLimits(SqlConnection c,SqlTransaction? t,string table,Dictionary<string,object?> values,CancellationToken ct){
        var columns=await SqlRowReader.Read(c,t,"SELECT name,TYPE_NAME(system_type_id) AS type,max_length FROM sys.columns WHERE object_id=OBJECT_ID(@table)",settings.CommandTimeoutSeconds,ct,("@table",$"dbo.{table}"));
        foreach(var pair in values.Where(p=>p.Value is string)){var column=columns.SingleOrDefault(r=>Equals(r["name"],pair.Key))??throw new CardRuleException("Dosya şeması desteklenmiyor: "+pair.Key,409);var type=Convert.ToString(column["type"]);int length=Convert.ToInt32(column["max_length"]);if(type!="nvarchar"&&type!="varchar"&&type!="nchar"&&type!="char"&&type!="text"&&type!="ntext")throw new CardRuleException("Dosya metin alanı desteklenmiyor.",409);if(type!="text"&&type!="ntext"&&length>0&&((string)pair.Value!).Length>length/(type.StartsWith('n')?2:1))throw new CardRuleException(pair.Key+" ERP alanının uzunluğunu aşıyor.",400);}
    }
    internal async Task Delete(SqlConnection c,SqlTransaction? t,int material,string kind,int id,CancellationToken ct){
        // Only documents and gallery rows can be deleted; other kinds throw.
        if(kind is not ("documents" or "gallery")) throw new CardRuleException("Bu görselde silme yerine temizle komutunu kullanın.");
        var mode=Mode(kind); using var command=new SqlCommand($"DELETE dbo.[{mode.Table}] WHERE [{mode.Id}]=@id AND MalzemeId=@material AND {mode.Scope}",c,t){CommandTimeout=settings.CommandTimeoutSeconds};
        command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@material",material);command.Parameters.AddWithValue("@company",company);
        // Exactly one row must go; zero rows (already gone or outside scope) throws 409.
        if(await command.ExecuteNonQueryAsync(ct)!=1) throw new CardRuleException("Dosya değişti; işlem geri alındı.",409);
    }
    internal async Task SetMain(SqlConnection c,SqlTransaction? t,int material,int gallery,int user,CancellationToken ct){
        // Content runs first so a missing or non-image gallery row throws before anything changes.
        var image=await Content(c,t,material,"gallery",gallery,1,ct);
        // Marks only the chosen row as AnaResim and clears the flag on this material's other
        // gallery rows for the company.
        using var clear=new SqlCommand("UPDATE dbo.MalzemeResimleriGaleri SET AnaResim=CASE WHEN ID=@id THEN 1 ELSE 0 END WHERE MalzemeId=@material AND SirketKodu=@company",c,t){CommandTimeout=settings.CommandTimeoutSeconds};clear.Parameters.AddWithValue("@id",gallery);clear.Parameters.AddWithValue("@material",material);clear.Parameters.AddWithValue("@company",company);await clear.ExecuteNonQueryAsync(ct);
        // Saving as "main" with the gallery bytes reuses Save's main-row lookup, updating the
        // existing row or adding one.
        await Save(c,t,material,"main",new MaterialFileSave("upload",0,"","","",null,null,null,null,1),image.Bytes,user,ct);
    }
}
