/*
 * Maintains the company-scoped mapping between ERP unit codes and national units.
 * NationalUnitService checks rights and then hands each list, save, delete or import to a new
 * NationalUnitStore, which reads and writes dbo.MalzemeUlusalBrmEsleme. In demo mode only the
 * "Oku" right passes, so the list comes back empty and nothing can be written. Every write runs in
 * one serializable transaction, locks the rows it reads, rejects a stale version token with 409,
 * and adds a Log row per touched record before committing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed record NationalUnitInput(int Id,string Version,string Code,string Name);
internal sealed record NationalUnitBatch(NationalUnitInput[] Items);
internal sealed class NationalUnitService
{
    private readonly FormMenu menu; private readonly ErpIdentityService identities; private readonly ErpDatabaseSettings settings; private readonly Microsoft.Extensions.Configuration.IConfiguration configuration;
    private const string Program="16-5-2";
    public NationalUnitService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration)=>(this.menu,this.identities,this.settings,this.configuration)=(menu,identities,settings,configuration);
    /// <summary>
    /// Demo is read on every call, not cached: it holds when the database settings are not
    /// configured or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The menu is loaded before the checks so that AktifKullanici and SirketNo are filled in; the
    /// user needs both access to the active company and the right under Program.
    /// </summary>
    private async Task<bool> Permission(string right,CancellationToken ct)
    {if(Demo)return right=="Oku";await menu.YukleAsync(ct);return await identities.CanUseCompanyAsync(menu.AktifKullanici,menu.SirketNo,ct)&&await identities.CustomerPermission(menu.AktifKullanici,right,ct,Program);}
    private async Task Demand(string right,CancellationToken ct){if(!await Permission(right,ct))throw new ErpAccessDeniedException();}
    private NationalUnitStore Store=>new(menu,settings);
    internal async Task<object> List(CancellationToken ct)
    {await Demand("Oku",ct);var items=Demo?new List<Dictionary<string,object?>>():await Store.List(ct);var add=await Permission("Ekle",ct);var edit=await Permission("Duzenle",ct);var del=await Permission("Cikar",ct);
    return new{items,demo=Demo,source=new{Name="Malzeme Ulusal Birimler",Code="FormMalzemeUlusalBrmKarsiligi"},grid=new{edit=add&&edit,copy=add&&edit,create=add,remove=del}};}
    internal async Task<object> Save(NationalUnitBatch input,CancellationToken ct)
    {if(input.Items==null||input.Items.Length is<1 or>1000||input.Items.Any(x=>x==null||x.Id<0))throw new ArgumentException("Birim listesi geçersiz.");await Demand("Oku",ct);await Demand("Ekle",ct);await Demand("Duzenle",ct);return await Store.Save(input,ct);}
    internal async Task<object> Delete(MaterialClassificationDelete input,CancellationToken ct){await Demand("Oku",ct);await Demand("Cikar",ct);return await Store.Delete(input,ct);}
    internal async Task<object> Import(CancellationToken ct){await Demand("Oku",ct);await Demand("Ekle",ct);return await Store.Import(ct);}
}
internal sealed class NationalUnitStore
{
    private readonly FormMenu menu; private readonly ErpDatabaseSettings settings; private const string Table="MalzemeUlusalBrmEsleme";
    public NationalUnitStore(FormMenu menu,ErpDatabaseSettings settings)=>(this.menu,this.settings)=(menu,settings);
    private async Task<List<Dictionary<string,object?>>> Rows(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction? t,CancellationToken ct,int? id=null)
    {var rows=await SqlRowReader.Read(c,t,"SELECT Id id,ErpBrm code,UlusalBrm name,SirketKodu company FROM dbo.MalzemeUlusalBrmEsleme "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"WHERE SirketKodu=@company"+(id==null?"":" AND Id=@id")+" ORDER BY Id",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@id",id??0));
    foreach(var r in rows)r["version"]=Version(r);return rows;}
    /// <summary>
    /// The "version" key is left out, so recomputing the token on a row that already carries one
    /// gives the same value.
    /// </summary>
    internal static string Version(Dictionary<string,object?> row)=>IncomingInvoiceService.Version(row.Where(p=>p.Key!="version").ToDictionary(p=>p.Key,p=>p.Value));
    internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct){await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Rows(c,null,ct);}
    internal async Task<object> Save(NationalUnitBatch input,CancellationToken ct)
    {if(input.Items==null||input.Items.Length is<1 or>1000||input.Items.Any(x=>x==null||x.Id<0)||input.Items.Where(x=>x.Id>0).GroupBy(x=>x.Id).Any(g=>g.Count()>1))throw new ArgumentException("Birim listesi geçersiz.");
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var schema=await SqlRecordSchema.Read(c,t,Table,settings.CommandTimeoutSeconds,ct);var ids=new List<int>();
        foreach(var item in input.Items)
        {if(item.Id>0){var r=(await Rows(c,t,ct,item.Id)).SingleOrDefault()??throw new ErpAccessDeniedException();if(Convert.ToString(r["version"])!=item.Version)throw new CardRuleException("Birim eşlemesi değişti. Listeyi yenileyin.",409);}
        // A null code counts as empty. The row's own Id is excluded. Items already written earlier
        // in this batch are visible here, so two items with the same code fail on the second one.
        var same=await SqlRowReader.Read(c,t,"SELECT Id FROM dbo.MalzemeUlusalBrmEsleme WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ISNULL(ErpBrm,N'')=@code AND Id<>@id",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@code",item.Code??""),("@id",item.Id));
        if(same.Count>0)throw new CardRuleException(item.Code+" kodlu birim zaten kayıtlı. Birimi değiştirin.",409);
        // SirketKodu is set only on insert, so an update never moves a row to another company.
        var row=new Dictionary<string,object?>{["ErpBrm"]=item.Code??"",["UlusalBrm"]=item.Name??""};if(item.Id==0)row["SirketKodu"]=menu.SirketNo;SqlRecordSchema.Validate(schema,row,item.Id==0);
        var id=await SqlRecordWriter.Write(c,t,Table,"Id",item.Id,row,settings.CommandTimeoutSeconds,ct);ids.Add(id);await Log(c,t,id,"Birim eşlemesi kaydedildi",ct);}
        await t.CommitAsync(ct);return new{ids};
    }
    internal async Task<object> Delete(MaterialClassificationDelete input,CancellationToken ct)
    {if(input.Id<=0)throw new ArgumentException("Birim seçin.");
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        var row=(await Rows(c,t,ct,input.Id)).SingleOrDefault()??throw new ErpAccessDeniedException();if(Convert.ToString(row["version"])!=input.Version)throw new CardRuleException("Birim eşlemesi değişti. Yenileyin.",409);
        await using var q=new SqlCommand("DELETE dbo.MalzemeUlusalBrmEsleme WHERE Id=@id AND SirketKodu=@company",c,t){CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@id",input.Id);q.Parameters.AddWithValue("@company",menu.SirketNo);await q.ExecuteNonQueryAsync(ct);await Log(c,t,input.Id,"Birim eşlemesi silindi",ct);await t.CommitAsync(ct);return new{ok=true};
    }
    internal async Task<object> Import(CancellationToken ct)
    {await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var t=(Microsoft.Data.SqlClient.SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // Collects the distinct Brm1, Brm2 and Brm3 values of the company's materials that have no
        // mapping yet. Null units become an empty code.
        var units=await SqlRowReader.Read(c,t,"SELECT DISTINCT ISNULL(v.Unit,N'') Unit FROM dbo.Malzemeler m CROSS APPLY(VALUES(m.Brm1),(m.Brm2),(m.Brm3)) v(Unit) WHERE m.SirketKodu=@company AND NOT EXISTS(SELECT 1 FROM dbo.MalzemeUlusalBrmEsleme e WITH(UPDLOCK,HOLDLOCK) WHERE e.SirketKodu=@company AND ISNULL(e.ErpBrm,N'')=ISNULL(v.Unit,N''))",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo));
        // Each unit is inserted with an empty national unit, to be filled in later through Save.
        foreach(var u in units){var id=await SqlRecordWriter.Write(c,t,Table,"Id",0,new Dictionary<string,object?>{["SirketKodu"]=menu.SirketNo,["ErpBrm"]=u["Unit"]??"",["UlusalBrm"]=""},settings.CommandTimeoutSeconds,ct);await Log(c,t,id,"ERP birimi getirildi",ct);}
        await t.CommitAsync(ct);return new{count=units.Count};
    }
    /// <summary>
    /// Ekleme is always false and Degistirme always true; Silme is true only when the action text
    /// contains "silindi".
    /// </summary>
    private Task<int> Log(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction t,int id,string action,CancellationToken ct)=>SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · Ulusal Birim Eşleştirmesi",["Details"]="Web App · "+action,["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["ModuleNo"]=16,["ProgramNo"]=5,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=action.Contains("silindi")},settings.CommandTimeoutSeconds,ct);
}
