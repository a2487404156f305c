/*
 * Lists, opens, saves and deletes variant definitions for the current company: a header row in
 * VaryantTanimlari with its detail rows in VaryantDetaylari. Each public operation opens its own
 * company connection and serializable transaction. Snapshot locks the header and its details and
 * derives a version string from them. Save and Delete compare the caller's version with that value
 * and reject a mismatch with 409, so edits based on stale data fail. Each save or delete writes a
 * Log row inside the same transaction before committing.
 */
using System.Collections.Concurrent;
using System.Data;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Version is computed from Header and Details together, so a change to either row set yields a
/// different value.
/// </summary>
sealed record MaterialVariantDefinitionSnapshot(
    Dictionary<string,object?> Header,
    List<Dictionary<string,object?>> Details,
    string Version);

sealed class MaterialVariantDefinitionStore(FormMenu menu, ErpDatabaseSettings settings)
{
    Task<List<Dictionary<string,object?>>> Read(SqlConnection c,SqlTransaction t,string sql,CancellationToken ct,params(string Name,object? Value)[] args)
        =>SqlRowReader.Read(c,t,sql,settings.CommandTimeoutSeconds,ct,args);

    /// <summary>
    /// The header is followed by the details in the order given, so callers must pass details in a
    /// stable order; both queries sort by Id.
    /// </summary>
    static string Version(Dictionary<string,object?> header,List<Dictionary<string,object?>> details)
        =>SqlMaterialCreationStore.Version([header,..details]);

    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the read rows locked until the transaction ends, so a version
    /// checked here cannot change before Save or Delete writes. A missing header, or one belonging
    /// to another company, raises access denied rather than not-found.
    /// </summary>
    async Task<MaterialVariantDefinitionSnapshot> Snapshot(SqlConnection c,SqlTransaction t,int id,CancellationToken ct)
    {
        var header=(await Read(c,t,
            "SELECT Id,SirketKodu,Kodu,Aciklama,Turu FROM dbo.VaryantTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,
            ("@id",id),("@company",menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var details=await Read(c,t,
            "SELECT Id,VaryantId,Deger,Aciklama,Renk,Oncelik,En,Boy FROM dbo.VaryantDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE VaryantId=@id ORDER BY Id",ct,
            ("@id",id));
        // Decimal En and Boy values become invariant-culture strings, for example 12.5 becomes
        // "12.5". List applies the same conversion before computing versions, so the version it
        // reports for a definition matches what Open returns.
        foreach(var row in details)foreach(var key in new[]{"En","Boy"})if(row[key] is decimal d)row[key]=d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new MaterialVariantDefinitionSnapshot(header,details,Version(header,details));
    }

    internal async Task<List<object>> List(CancellationToken ct)
    {
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var headers=await Read(c,t,"SELECT Id,SirketKodu,Kodu,Aciklama,Turu FROM dbo.VaryantTanimlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id",ct,("@company",menu.SirketNo));
        var detailsRaw=await Read(c,t,
            "SELECT d.Id,d.VaryantId,d.Deger,d.Aciklama,d.Renk,d.Oncelik,d.En,d.Boy FROM dbo.VaryantDetaylari d WITH(HOLDLOCK) JOIN dbo.VaryantTanimlari h WITH(HOLDLOCK) ON h.Id=d.VaryantId WHERE h.SirketKodu=@company ORDER BY d.Id",ct,
            ("@company",menu.SirketNo));
        foreach(var row in detailsRaw)foreach(var key in new[]{"En","Boy"})if(row[key] is decimal d)row[key]=d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Details are grouped by VaryantId. Looking up a header with no details yields an empty
        // group, giving detailCount 0.
        var details=detailsRaw.ToLookup(d=>Convert.ToInt32(d["VaryantId"]));
        List<object> rows=[];
        foreach(var h in headers)
        {
            var items=details[Convert.ToInt32(h["Id"])].ToList();
            // A null Turu stays null here rather than being converted.
            int? type=h["Turu"]==null?null:Convert.ToInt32(h["Turu"]);rows.Add(new{id=h["Id"],code=h["Kodu"],description=h["Aciklama"],type,typeLabel=MaterialVariantDefinitionRules.TypeLabel(type),detailCount=items.Count,version=Version(h,items)});
        }
        await t.CommitAsync(ct);return rows;
    }

    internal async Task<MaterialVariantDefinitionSnapshot> Open(int id,CancellationToken ct)
    {
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var result=await Snapshot(c,t,id,ct);await t.CommitAsync(ct);return result;
    }

    /// <summary>
    /// Versions must match exactly; any difference is reported as a 409 conflict.
    /// </summary>
    static void CheckVersion(string input,string current){if(input!=current)throw new CardRuleException("Varyant tanımı veya detayları başka bir işlemde değişti. Yeniden açın.",409);}

    /// <summary>
    /// An id of 0 means insert, and the schema check is told so. The returned value is the row's
    /// id, which is the new id after an insert.
    /// </summary>
    async Task<int> Write(SqlConnection c,SqlTransaction t,string table,int id,Dictionary<string,object?> values,CancellationToken ct)
    {
        var columns=await SqlRecordSchema.Read(c,t,table,settings.CommandTimeoutSeconds,ct);
        SqlRecordSchema.Validate(columns,values,id==0);
        return await SqlRecordWriter.Write(c,t,table,"Id",id,values,settings.CommandTimeoutSeconds,ct);
    }

    internal async Task<int> Save(MaterialVariantDefinitionSave input,CancellationToken ct)
    {
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // A new definition (Id 0 or less) has no stored snapshot, so no version check applies.
        MaterialVariantDefinitionSnapshot? current=input.Id>0?await Snapshot(c,t,input.Id,ct):null;
        if(current!=null)CheckVersion(input.Version,current.Version);
        // Every positive detail Id must already belong to this definition. For a new definition,
        // any positive detail Id is denied.
        foreach(var detail in input.Details)
            if(detail.Id>0&&(current==null||!current.Details.Any(d=>Convert.ToInt32(d["Id"])==detail.Id)))
                throw new ErpAccessDeniedException();
        // A type outside -1..7 is accepted only when it equals the stored value. For example, an
        // existing record stored with 9 and resubmitted with 9 passes, but a new record with 9 is
        // rejected.
        if(input.Type is<-1 or>7)
        {
            if(current==null||!Equals(current.Header["Turu"],input.Type))
                throw new CardRuleException("Geçerli bir varyant türü seçin.",400);
        }
        // The header is written first because detail rows need its id as VaryantId.
        var id=await Write(c,t,"VaryantTanimlari",input.Id,new(){["SirketKodu"]=menu.SirketNo,["Kodu"]=input.Code,["Aciklama"]=input.Description,["Turu"]=input.Type},ct);
        // Details with Id 0 are inserted. Stored details missing from the input are left
        // unchanged, not deleted.
        foreach(var detail in input.Details)await Write(c,t,"VaryantDetaylari",detail.Id,new(){["VaryantId"]=id,["Deger"]=detail.Value,["Aciklama"]=detail.Description,["Renk"]=detail.Color,["Oncelik"]=detail.Priority,["En"]=MaterialVariantDefinitionRules.Dimension(detail.Width),["Boy"]=MaterialVariantDefinitionRules.Dimension(detail.Height)},ct);
        await Log(c,t,id,input.Id==0?"Ekleme":"Düzenleme",false,ct);await t.CommitAsync(ct);return id;
    }

    internal async Task<object> Delete(MaterialVariantDefinitionDelete input,CancellationToken ct)
    {
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // A delete always requires an existing definition owned by the company and a current
        // version.
        var current=await Snapshot(c,t,input.Id,ct);CheckVersion(input.Version,current.Version);
        if(input.DetailId>0&&!current.Details.Any(d=>Convert.ToInt32(d["Id"])==input.DetailId))throw new ErpAccessDeniedException();
        // A DetailId of 0 means the whole definition, so any of its details in use blocks the
        // delete. Otherwise only that detail is checked.
        var usage=await Read(c,t,"SELECT TOP(1) m.MalzemeId FROM dbo.MalzemeVaryantTablosu m WITH(UPDLOCK,HOLDLOCK) JOIN dbo.VaryantDetaylari d WITH(UPDLOCK,HOLDLOCK) ON d.Id=m.VaryandtDetayId WHERE d.VaryantId=@id AND (@detail=0 OR d.Id=@detail)",ct,("@id",input.Id),("@detail",input.DetailId));
        if(usage.Count>0)throw new CardRuleException("Varyant tanımı/detayı malzeme varyant tablolarında kullanıldığı için silinemez. MalzemeId: "+usage[0]["MalzemeId"],400);
        // Details are removed before the header. The header is deleted only when no DetailId is
        // given, and only for the current company.
        using var cmd=new SqlCommand("DELETE dbo.VaryantDetaylari WHERE VaryantId=@id AND (@detail=0 OR Id=@detail); IF @detail=0 DELETE dbo.VaryantTanimlari WHERE Id=@id AND SirketKodu=@company;",c,t){CommandTimeout=settings.CommandTimeoutSeconds};
        cmd.Parameters.AddWithValue("@id",input.Id);cmd.Parameters.AddWithValue("@detail",input.DetailId);cmd.Parameters.AddWithValue("@company",menu.SirketNo);
        // SQL Server error 547 is a constraint conflict. It is reported as 409 instead of
        // surfacing the raw exception.
        try{await cmd.ExecuteNonQueryAsync(ct);}catch(SqlException e)when(e.Number==547){throw new CardRuleException("Varyant tanımı/detayı bağlı kayıtlarda kullanıldığı için silinemiyor.",409);}
        await Log(c,t,input.Id,input.DetailId<=0?"Tanım silme":"Detay silme · "+input.DetailId,true,ct);
        // After a detail delete, the fresh version is returned so the client can keep editing. A
        // whole-definition delete returns an empty version.
        var version=input.DetailId>0?(await Snapshot(c,t,input.Id,ct)).Version:"";
        await t.CommitAsync(ct);return new{id=input.Id,detailId=input.DetailId,version};
    }

    /// <summary>
    /// Inserts a new Log row (key 0). Ekleme is set only for the action "Ekleme"; any other
    /// non-delete action sets Degistirme.
    /// </summary>
    async Task Log(SqlConnection c,SqlTransaction t,int id,string action,bool delete,CancellationToken ct)
        =>await SqlRecordWriter.Write(c,t,"Log","ID",0,new()
        {
            ["Tarih"]=DateTime.Now,["Header"]="Web App · Malzeme Varyant Tanımı",["Details"]="Web App · "+action+" · ID: "+id,
            ["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",
            ["SirketKodu"]=menu.SirketNo,["ModuleNo"]=1,["ProgramNo"]=1,["KayitId"]=id,
            ["Silme"]=delete,["Ekleme"]=!delete&&action=="Ekleme",["Degistirme"]=!delete&&action!="Ekleme"
        },settings.CommandTimeoutSeconds,ct);
}
sealed record MaterialVoucherColumn(string field,string title,int width,bool defaultVisible,int order,string format);
