/*
 * Creates a material card, either blank or copied from an existing source card, inside one
 * serializable transaction. The request's scope token and, when copying, the source fingerprints
 * must match the current state, or the call fails with 409. Source values are merged with the
 * submitted values and turned into column changes. The code is checked for uniqueness and a number
 * is consumed before the card row is inserted. Pictures, files, variants and prices follow, then
 * an audit log row. A duplicate name rolls back and asks for confirmation instead of saving.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;
internal sealed partial class MaterialService
{
    public async Task<object> Create(MaterialCreate input,CancellationToken ct)
    {
        MaterialCreationRules.Validate(input.Services,input.Values);
        // The scope token must be exactly 64 characters, and the number mode must be one of the
        // three listed strings.
        if(input.SourceId<0||input.Scope?.Length!=64||input.NumberMode is not("manual"or"standard"or"dynamic")) throw new CardRuleException("Yeni kart kayıt isteği geçersiz.",400);
        CustomerAccess creation=await CreationAccess(ct);
        // The scope is compared only after creation access has been resolved, so a changed company
        // or user yields 409.
        if(input.Scope!=ScopeToken()) throw new CardRuleException("Şirket veya kullanıcı değişti. Yeni kartı yeniden açın.",409);
        using var conn=menu.SirketBaglantisiOlustur();
        await conn.OpenAsync(ct);
        // Serializable isolation keeps the code and name checks and the number consumption
        // consistent until commit.
        using var tx=(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // With SourceId 0 every load is skipped: source is null and the child collections are
        // empty.
        var store=new SqlMaterialCreationStore(options,menu.SirketNo);var(source,pictures,prices,@base,variants)=(input.SourceId>0?await Row(conn,tx,input.SourceId,creation,true,ct):null,input.SourceId>0?await store.Pictures(conn,tx,input.SourceId,ct):new(),input.SourceId>0?await store.Prices(conn,tx,input.SourceId,ct):new(),input.SourceId>0?await store.Payload(conn,tx,input.SourceId,ct):new(),input.SourceId>0?await new SqlMaterialVariantStore(options,menu.SirketNo).Read(conn,tx,input.SourceId,ct):new());
        if(input.SourceId>0)
        {
            // A different version means the source card or its children changed after the client
            // opened the copy.
            if(input.SourceVersion!=MaterialCardRules.Fingerprint(Strings(source))||input.ChildVersion!=SqlMaterialCreationStore.Version([.. pictures,.. prices,.. variants,@base]))throw new CardRuleException("Kopyalanacak kart, resimler, fiyatlar veya varyantlar değişti. Kopyalamayı yeniden açın.",409);
            if(input.Services!=MaterialPresentation.IsService(Convert.ToInt32(source?["Turu"]??0)))throw new CardRuleException("Kopyalama kart modu değişti.",409);
        }
        var values=CreationValues(source,input.Services);
        // For units 2 to 4, the copied rate is multiplied by the divisor when that divisor exceeds
        // 1. For example, rate 0.5 with divisor 4 stores 2. A missing divisor counts as 1.
        if(source is not null)for(var i=2;i<=4;i++){decimal division=Convert.ToDecimal(source.GetValueOrDefault($"Brm{i}Bolen")??1);object? rate=source.GetValueOrDefault($"Brm{i}Carpan");if(rate is not null)values[$"Brm{i}Carpan"]=(Convert.ToDecimal(rate)*(division>1?division:1)).ToString(CultureInfo.InvariantCulture);}
        foreach(var e in input.Values)values[e.Key]=e.Value;
        // For a key such as FiyatS3Dahil, k[..^5] gives FiyatS3. Sending both keys is rejected;
        // otherwise the exclusive value, possibly inherited from the source, is dropped.
        foreach(var k in input.Values.Keys.Where(k=>Regex.IsMatch(k,"^FiyatS[1-5]Dahil$"))){string value=k[..^5];if(input.Values.ContainsKey(value))throw new CardRuleException("Aynı fiyat için KDV dahil veya hariç değerlerinden yalnız birini gönderin.",400);values.Remove(value);}
        if(!input.Services&&values.Keys.Any(k=>k is "GiderTuru"or"GiderKategorisi"))throw new CardRuleException("Gider bilgileri yalnız hizmet kartında kullanılabilir.",400);
        // MalzemeId 0 marks a new record. Turu is 4 for service cards and 0 otherwise.
        var key=new Dictionary<string,object?>{["MalzemeId"]=0,["Turu"]=input.Services?4:0};var changes=await PrepareChanges(conn,tx,key,creation,new MaterialUpdate(0,"",values),ct);
        if((await store.Codes(conn,tx,input.Values["Kodu"],ct)).Count>0)throw new CardRuleException("Malzeme kodu başka bir kartta kullanılıyor.",409);
        var named=await store.Names(conn,tx,input.Values["Adi"],ct);var nameVersion=SqlMaterialCreationStore.Version(named);
        // The client resends with the returned version to confirm the duplicate name; a stale
        // version asks again.
        if(named.Count>0&&input.NameConfirmation!=nameVersion){await tx.RollbackAsync(ct);return new{NeedsConfirmation=true,NameConfirmation=nameVersion,Message="Bu adla kayıtlı bir malzeme var. Yine de kaydedilsin mi?"};}
        if(input.CopyVariants&&source is null)throw new CardRuleException("Varyant kopyalama için kaynak kart gereklidir.",400);
        if(input.CopyPrices&&source is null)throw new CardRuleException("Fiyat kopyalama için kaynak kart gereklidir.",400);
        if(input.CopyPrices)await AssertCopyPricePermission(prices,ct);
        // Manual mode looks up the chosen option. If it is not found, the request's own mode and
        // id are passed to Consume.
        var scope=new ErpNumberScope(menu.SirketNo,menu.AktifKullanici.Id,Convert.ToString(changes["BolumKodu"])!,1,input.Services?115:110);ErpNumberOption? option=input.NumberMode=="manual"?(await ErpNumbering.Read(conn,tx,scope,ct)).FirstOrDefault(x=>x.Id==input.NumberId):null;await ErpNumbering.Consume(conn,tx,scope,option?.Mode??input.NumberMode,option?.Id?? input.NumberId,Convert.ToString(changes["Kodu"])!,ct);
        if(input.NumberMode=="dynamic")changes["DinamikNumaraSablonuId"]=input.NumberId;
        // Payload entries from the source are applied after the audit fields, so they override
        // same-named keys. The variant map lets copied prices refer to the new variant ids.
        changes["SirketKodu"]=menu.SirketNo;changes["EkleyenKullaniciId"]=menu.AktifKullanici.Id;changes["EkleyenKullaniciAdiSoyadi"]=$"{menu.AktifKullanici.DisplayName} · Web App";changes["EklemeZamani"]=DateTime.Now;foreach(var e in @base)changes[e.Key]=e.Value;int id=await store.Insert(conn,tx,changes,ct);await store.InsertPicture(conn,tx,id,pictures.FirstOrDefault(),ct);await SavePendingFiles(conn,tx,id,input.Files,ct);Dictionary<int,int>? variantMap=input.CopyVariants? await CopyMaterialVariants(conn,tx,id,variants,ct): null;if(input.CopyPrices&&source is not null)await CopyMaterialPrices(conn,tx,id,source,changes,prices,ct,variantMap);await SqlRecordWriter.Write(conn,tx,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]=$"Web App · Malzeme kartı {(source==null?"ekledi":"kopyaladı")}",["Details"]=$"Web App · Malzeme kimliği: {id}",["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=$"{menu.AktifKullanici.DisplayName} · Web App",["SirketKodu"]=menu.SirketNo,["KayitId"]=id,["ModuleNo"]=1,["ProgramNo"]=0,["Ekleme"]=true,["Degistirme"]=false,["Silme"]=false},options.CommandTimeoutSeconds,ct);
        // Commit runs only after verification when variants or files were written.
        if(input.CopyVariants||input.Files?.Length>0)catalog.RelatedSourceRules.Verify();await tx.CommitAsync(ct);return new{Id=id};
    }
}
