/*
 * Scopes RS projects to the current company, assigns unowned projects to it, and serves one
 * project's details. RsRows is the shared scoped query; RsRow uses it to load one project and
 * reports a missing row or a disallowed customer as access denied. RsAssignmentPreview returns a
 * version hash that RsAssign recomputes under locks, refusing to run if it differs. RsDetails
 * loads the project through RsRow, then its related rows, filtering material data by the caller's
 * access.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;

namespace BrivoVel.Server;

internal sealed partial class OrderImportService
{
    /// <summary>
    /// UretilenIsSayisi sums only final-stage production (SonAsama=1). With a transaction, project
    /// rows stay locked until commit. A project is hidden if another row with its prj_Ref has a
    /// different or empty company, or if its CariId points outside this company. The end bound
    /// moves to the next midnight and is exclusive, so an end of 15:00 still includes that whole
    /// day.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> RsRows(SqlConnection c,SqlTransaction? t,int? id,CancellationToken ct,DateTime? start=null,DateTime? end=null,bool hideClosed=false)=>await Read(c,t,"SELECT r.*,c.Kodu CariKodu,c.Adi CariAdi,c.BolumKodu CariBolumKodu,c.YetkiKodu CariYetkiKodu,c.Turu CariTuru,(SELECT SUM(p.pos_Quantity) FROM dbo.RsPos p WHERE p.prj_Ref=r.prj_Ref) IsSayisi,(SELECT SUM(p.Miktar) FROM dbo.RsPosUretimler p WHERE p.Rsprj_Ref=r.prj_Ref) UretilenAsama,(SELECT SUM(p.Miktar) FROM dbo.RsPosUretimler p WHERE p.Rsprj_Ref=r.prj_Ref AND p.SonAsama=1) UretilenIsSayisi FROM dbo.RSProject r "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"LEFT JOIN dbo.Cariler c ON c.CariId=r.CariId AND c.SirketKodu=@company WHERE r.SirketKodu=@company AND NOT EXISTS(SELECT 1 FROM dbo.RSProject peer WHERE peer.prj_Ref=r.prj_Ref AND peer.Id<>r.Id AND ISNULL(peer.SirketKodu,'')<>@company) AND (ISNULL(r.CariId,0)=0 OR c.CariId IS NOT NULL) AND (@id IS NULL OR r.Id=@id) AND (@start IS NULL OR r.prj_Date>=@start) AND (@end IS NULL OR r.prj_Date<@end) AND (@hide=0 OR ISNULL(r.TamamlandiKapandi,0)=0) ORDER BY r.prj_Date DESC,r.Id DESC",ct,("@company",menu.SirketNo),("@id",id),("@start",start?.Date),("@end",end?.Date.AddDays(1)),("@hide",hideClosed));
    /// <summary>
    /// Returns 409 until assignment has run. Projects with CariId 0 or null skip the customer
    /// check.
    /// </summary>
    private async Task<Dictionary<string,object?>> RsRow(SqlConnection c,SqlTransaction? t,int id,CustomerAccess access,CancellationToken ct){if(!await RsReady(c,t,ct))throw new CardRuleException("Önce RS şirket atamasını tamamlayın.",409);var x=await RsRows(c,t,id,ct);var r=x.SingleOrDefault()??throw new ErpAccessDeniedException();if(Int(r,"CariId")>0&&!Allowed(RsCustomer(r),access,true))throw new ErpAccessDeniedException();return r;}

    private async Task<object?> RsAssignmentPreview(SqlConnection c,bool ready,CancellationToken ct)
    {
        // Before the SirketKodu column exists every project is pending, so the filter applies only
        // when RsReady is true.
        var rows=await Read(c,null,"SELECT Id,prj_Ref FROM dbo.RSProject "+(ready?"WHERE SirketKodu IS NULL OR SirketKodu=''":"")+" ORDER BY Id",ct);
        // RsAssign rebuilds this hash from the same Id and prj_Ref columns and compares it, so
        // both sides must stay in step.
        return new{total=rows.Count,version=Hash(new{scope=Scope,rows}),currentCompany=menu.SirketNo};
    }

    internal async Task<object?> RsAssign(RsAssignment input,CancellationToken ct)
    {
        var user=await Demand(RsMode,"Duzenle",ct);
        if(!user.Admin||input.Scope!=Scope||!input.Confirmed) throw new ErpAccessDeniedException();
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Serializable isolation plus the named lock keeps concurrent assignments from
        // interleaving.
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        await Lock(c,t,"RSCompanyAssignment",ct);
        var ready=await RsReady(c,t,ct);
        // CariId is dropped before hashing so the hash matches the preview's two-column rows.
        var rows=await Read(c,t,"SELECT Id,prj_Ref,CariId FROM dbo.RSProject WITH(UPDLOCK,HOLDLOCK) "+(ready?"WHERE SirketKodu IS NULL OR SirketKodu=''":"")+" ORDER BY Id",ct);
        // Any pending row added, removed or changed since the preview yields 409, and the client
        // must reload.
        if(input.Version!=Hash(new{scope=Scope,rows=rows.Select(r=>new Dictionary<string,object?>{{"Id",r["Id"]},{"prj_Ref",r["prj_Ref"]}}).ToList()})) throw new CardRuleException("Atanacak RS kayıtları değişti. Yenileyin.",409);
        // The SirketKodu filter is appended only when the column exists; otherwise all projects
        // are checked.
        var crossCompanyCustomers=await Read(c,t,"SELECT r.Id FROM dbo.RSProject r JOIN dbo.Cariler c ON c.CariId=r.CariId WHERE c.SirketKodu<>@company"+(ready?" AND (r.SirketKodu IS NULL OR r.SirketKodu='')":""),ct,("@company",menu.SirketNo));
        if(crossCompanyCustomers.Count>0) throw new CardRuleException("Atanmamış RS kayıtlarında başka şirkete bağlı cari var. Bu kayıtları mevcut şirkete topluca atamak mümkün değil; kaynak bağlantılarını düzeltin.",409);
        if(ready)
        {
            // An unowned project sharing prj_Ref with another company's project can't be claimed,
            // so the whole assignment stops.
            var childConflict=await Read(c,t,"SELECT r.Id FROM dbo.RSProject r WITH(UPDLOCK,HOLDLOCK) WHERE ISNULL(r.SirketKodu,'')='' AND EXISTS(SELECT 1 FROM dbo.RSProject peer WITH(HOLDLOCK) WHERE peer.prj_Ref=r.prj_Ref AND peer.Id<>r.Id AND ISNULL(peer.SirketKodu,'')<>'' AND peer.SirketKodu<>@company)",ct,("@company",menu.SirketNo));
            if(childConflict.Count>0) throw new CardRuleException("RS proje referansı başka şirkette de kullanılıyor; şirketsiz alt kayıtların sahipliği doğrulanamıyor.",409);
        }
        // Runs inside the transaction, so a later failure also rolls back the new column.
        if(!ready) { await using var schema=new SqlCommand("ALTER TABLE dbo.RSProject ADD SirketKodu nvarchar(100) NULL",c,t){CommandTimeout=settings.CommandTimeoutSeconds};await schema.ExecuteNonQueryAsync(ct); }
        await using(var assign=new SqlCommand("UPDATE dbo.RSProject SET SirketKodu=@company WHERE SirketKodu IS NULL OR SirketKodu=''",c,t){CommandTimeout=settings.CommandTimeoutSeconds}) { assign.Parameters.AddWithValue("@company",menu.SirketNo);await assign.ExecuteNonQueryAsync(ct); }
        await ErpBusinessLog.Write(c,t,settings.CommandTimeoutSeconds,menu.SirketNo,user.Id,user.UserName,40,1,0,"RS mevcut şirket ataması",false,ct,false,null,$"{rows.Count} RS projesi mevcut şirkete atandı.",null);
        // Permission is rechecked just before commit; if it throws, the uncommitted transaction is
        // rolled back on disposal.
        await Demand(RsMode,"Duzenle",ct);await t.CommitAsync(ct);return new{message=$"{rows.Count} RS projesine mevcut şirket kodu atandı."};
    }
    internal async Task<object?> RsDetails(int id,CancellationToken ct)
    {
        var user=await Demand(RsMode,"Oku",ct);var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var row=await RsRow(c,null,id,access,ct);var reference=Int(row,"prj_Ref");
        var positions=await Read(c,null,"SELECT p.*,m.Kodu MalzemeKodu,m.Adi MalzemeAdi FROM dbo.RsPos p LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=p.MalzemeId AND m.SirketKodu=@company WHERE p.prj_Ref=@ref ORDER BY p.pos_Number,p.Id",ct,("@company",menu.SirketNo),("@ref",reference));
        // One position whose material is missing from this company or outside the caller's scope
        // denies the whole view.
        foreach(var p in positions.Where(p=>Int(p,"MalzemeId")>0)){var a=await Read(c,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",Int(p,"MalzemeId")),("@company",menu.SirketNo));if(a.SingleOrDefault() is not {} m||!Allowed(m,access,false))throw new ErpAccessDeniedException();}
        var items=await Read(c,null,"SELECT i.*,m.Adi MalzemeAdi,m.BolumKodu WebMaterialDepartment,m.YetkiKodu WebMaterialCode FROM dbo.RSItems i LEFT JOIN dbo.Malzemeler m ON m.Kodu=i.stk_AccountArticle AND m.SirketKodu=@company WHERE i.prj_Ref=@ref ORDER BY i.Id",ct,("@company",menu.SirketNo),("@ref",reference));
        // Only MalzemeAdi depends on the check; the two helper columns are removed from every
        // item.
        foreach(var i in items){if(!Allowed(new Dictionary<string,object?>{{"BolumKodu",i.GetValueOrDefault("WebMaterialDepartment")},{"YetkiKodu",i.GetValueOrDefault("WebMaterialCode")}},access,false))i.Remove("MalzemeAdi");i.Remove("WebMaterialDepartment");i.Remove("WebMaterialCode");}
        var production=await Read(c,null,"SELECT u.* FROM dbo.RsPosUretimler u WHERE u.Rsprj_Ref=@ref ORDER BY u.Id",ct,("@ref",reference));
        // The inner join drops entries whose person isn't in the current company.
        var personnel=await Read(c,null,"SELECT up.RsPosUretimId,up.SiraNo,p.Adi FROM dbo.RsPosUretimPersonel up JOIN dbo.RsPosUretimler u ON u.Id=up.RsPosUretimId JOIN dbo.Personel p ON p.PersonelId=up.PersonelId AND p.SirketKodu=@company WHERE u.Rsprj_Ref=@ref ORDER BY up.RsPosUretimId,up.SiraNo",ct,("@company",menu.SirketNo),("@ref",reference));
        var files=await RsFiles(c,null,id,null,ct);
        // The version covers the full file row, including the contentHash hidden from the client.
        var fileViews=files.Select(f=>{var v=f.Where(p=>p.Key!="contentHash").ToDictionary(p=>p.Key,p=>p.Value);v["version"]=Hash(f);return v;}).ToList();
        var money=await RsMoney(user,ct);
        // positionsVersion excludes the joined material code and name, and sorting by Id makes it
        // independent of display order.
        return new{row=RsView(row,money),version=Hash(row),positionsVersion=Hash(positions.OrderBy(p=>Int(p,"Id")).Select(p=>p.Where(v=>v.Key is not ("MalzemeKodu" or "MalzemeAdi")).ToDictionary(v=>v.Key,v=>v.Value)).ToList()),positions,items=items.Select(i=>RsView(i,money)),production,personnel,files=fileViews};
    }
}
