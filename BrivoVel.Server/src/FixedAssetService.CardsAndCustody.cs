/*
 * Handles fixed-asset cards and custody records: opening, saving and deleting cards, filling in
 * currency rates and converted prices on document lines, assigning or changing custody entries,
 * and listing a person's custody rows. Every entry point calls Demand to check permissions before
 * it opens a company connection, and works through a FixedAssetStore bound to the current company
 * number. Most writes run in one serializable transaction, so their checks, updates and logs
 * commit together or not at all. The Scope key goes to the client from OpenCard, and the write
 * paths check it again through CheckScope.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Hosting;
using BrivoVel.Application;
using System.Text.Json;
using System.Data;

namespace BrivoVel.Server;

internal sealed partial class FixedAssetService
{
    /// <summary>
    /// True when settings are not configured or Platform:ForceDemo is set; Demand then refuses
    /// every action.
    /// </summary>
    private bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins the user id and company id, so a scope sent back after the user or company changed no
    /// longer matches.
    /// </summary>
    private string Scope=>$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:fixed-assets";
    /// <summary>
    /// Reads and deserializes the JSON file on every access, so callers that need it several times
    /// keep it in a local, as OpenCard does with defs.
    /// </summary>
    private FixedAssetService.Catalog Definitions=>JsonSerializer.Deserialize<FixedAssetService.Catalog>(File.ReadAllText(Path.Combine(env.ContentRootPath,"Configuration","fixed-assets.json")),new JsonSerializerOptions{PropertyNameCaseInsensitive=true})!;
    private async Task<bool> Permission(string program,string action,CancellationToken ct)=>await identities.CustomerPermission(menu.AktifKullanici,action,ct,program);
    /// <summary>
    /// Checks run in order: unknown program, demo mode, loaded user, company access, the Oku right,
    /// then the requested action. For action "Oku" the same right is checked twice.
    /// </summary>
    private async Task Demand(string program,string action,CancellationToken ct)
    {
        if(!Forms.ContainsKey(program))throw new ArgumentException("Demirbaş menüsü geçersiz.");
        if(Demo)throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await Permission(program,"Oku",ct)||!await Permission(program,action,ct))throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Single throws unless exactly one field is keyed Turu; a type beyond the option list gives
    /// "", for example type 3 with three options.
    /// </summary>
    private string AssetTypeLabel(int type)=>Definitions.Fields.Single(f=>f.Key=="Turu").Options.ElementAtOrDefault(type) ?? "";
    /// <summary>
    /// 409 tells the client to reopen the screen rather than retry.
    /// </summary>
    private void CheckScope(string scope){if(scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Demirbaş ekranını yeniden açın.",409);}
    private FixedAssetStore Store(SqlConnection c)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds);
    /// <summary>
    /// Program 12-2-1 lists type 1 documents and any other program lists type 5. Restricted users
    /// see only their department codes, sent as an XML list. The inner join on Bolumler drops
    /// documents without a matching department, while the left join keeps documents without a
    /// customer.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> Documents(FixedAssetStore s,string program,CancellationToken ct)
    {var user=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,program);return await s.Read("SELECT b.*,c.Kodu CariKodu,c.Adi CariAdi,bol.Adi Bolum,CASE b.Turu WHEN 1 THEN N'Demirbaş Alım Faturaları' WHEN 5 THEN N'Demirbaş Satış Faturaları' END TurAdi,CASE b.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' END DurumuYazi,b.Durumu DurumKodu,(SELECT TOP(1) MerkezBankasıKodu FROM dbo.Dovizturleri WHERE DovizTuru=b.DovizTuru) DovizTuruYazi FROM dbo.DemirbasBelgeleri b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=@company JOIN dbo.Bolumler bol ON bol.BolumKodu=b.BolumKodu AND bol.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND b.Turu=@type AND (@unrestricted=1 OR b.BolumKodu IN(SELECT value FROM "+SqlXmlList.Rows("@departments")+")) ORDER BY b.BelgeId",null,ct,("@type",program=="12-2-1"?1:5),("@unrestricted",user.Unrestricted),("@departments",SqlXmlList.Serialize(user.Departments)));}
    internal async Task<object> OpenCard(int id,bool copy,CancellationToken ct)
    {
        if(id<0)throw new ArgumentException("Demirbaş kimliği geçersiz.");
        // A new card (id 0) or a copy needs Ekle; opening an existing card needs only Oku.
        await Demand("12-1-2",id==0 || copy?"Ekle":"Oku",ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        // A copy loads the source row and pictures but leaves out features, version, depreciations
        // and revaluations.
        var s=Store(c);var defs=Definitions;var row=id>0?await s.Card(id,tx,ct):new Dictionary<string,object?>();var features=id>0 && !copy?await s.Features(id,tx,ct):new();
        var pictures=id>0?await s.Pictures(id,tx,ct):new List<Dictionary<string,object?>>();var version=id>0 && !copy?await s.CardVersion(row,tx,ct):"";
        var numbers=await ErpNumbering.Read(c,tx,new ErpNumberScope(menu.SirketNo,menu.AktifKullanici.Id,menu.BolumNo ?? "",10,110),ct);
        // New cards get a default for each field kind: 0 for numbers, false for booleans, null for
        // dates and "" otherwise.
        if(id==0)foreach(var f in defs.Fields)row[f.Key]=f.Kind is "decimal" or "integer"?0:f.Kind=="boolean"?false:f.Kind=="date"?null:"";
        if(id==0){row["Aktif"]=true;row["AlimTarihi"]=DateTime.Today;row["AmortismanTuru"]=1;}
        // New and copied cards take the preview of the first standard number, or "" when none
        // exists.
        if(id==0 || copy)row["Kodu"]=numbers.FirstOrDefault(n=>n.Mode=="standard")?.Preview ?? "";
        var standardNumbers=numbers.Where(n=>n.Mode=="standard");
        // Id is 0 for a copy so that saving inserts a new card. ReadOnly is set only for an
        // existing card opened without the Duzenle right.
        return new{Numbers=standardNumbers,Id=copy?0:id,Scope=Scope,Version=version,Fields=defs.Fields,Values=CardRecordValues.Text(row),Features=features.Select(CardRecordValues.Text),Picture=CardRecordValues.Text(pictures.FirstOrDefault()??new()),Depreciations=id>0 && !copy?await s.Depreciations(id,tx,ct):new(),Revaluations=id>0 && !copy?await s.Revaluations(id,tx,ct):new(),ReadOnly=id>0 && !copy && !await Permission("12-1-2","Duzenle",ct)};
    }
    internal async Task<object> SaveCard(FixedAssetSave input,CancellationToken ct)
    {
        if(input.Id<0 || input.Values is null || input.Features is null || input.Pictures is null)throw new ArgumentException("Demirbaş kaydı geçersiz.");
        // The scope is checked after permissions, so an unauthorised caller gets access denied
        // rather than a 409.
        await Demand("12-1-2",input.Id==0?"Ekle":"Duzenle",ct);CheckScope(input.Scope);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return new{Id=await Store(c).SaveCard(input,Definitions.Fields,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,menu.BolumNo ?? "",ct)};
    }
    internal async Task<object> DeleteCard(FixedAssetCommand input,CancellationToken ct)
    {
        await Demand("12-1-2","Cikar",ct);CheckScope(input.Scope);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);var s=Store(c);
        // Optimistic concurrency: the version the client got from OpenCard must still match,
        // otherwise 409.
        var card=await s.Card(input.Id,tx,ct);if(await s.CardVersion(card,tx,ct)!=input.Version)throw new CardRuleException("Demirbaş değişti. Yeniden açın.",409);
        // Deletion needs Aktif to be a bool false; a missing or non-bool value is rejected as
        // well.
        if(card.GetValueOrDefault("Aktif") is not bool active||active)throw new CardRuleException("Demirbaş aktif silinemez. Önce aktif değil yapınız.",400);
        // Any custody row, including a returned one, blocks deletion. UPDLOCK and HOLDLOCK keep a
        // new custody row from appearing before commit. Features, pictures and the card are then
        // deleted in one batch.
        if((await s.Read("SELECT TOP(1) Id FROM dbo.DemirBasZimmetleri WITH(UPDLOCK,HOLDLOCK) WHERE DemirbasId=@id",tx,ct,("@id",input.Id))).Count>0)throw new CardRuleException("Demirbaş zimmet hareketi görmüş, silinemez.",400);await s.Execute("DELETE dbo.DemirBasOzellik WHERE DemirbasId=@id; DELETE dbo.DemirbasResimleri WHERE DemirbasId=@id; DELETE dbo.Demirbaslar WHERE Id=@id AND SirketKodu=@company;",tx,ct,("@id",input.Id));
        // The log is written inside the same transaction, so the delete and its log entry commit
        // together.
        var user=menu.AktifKullanici;await ErpBusinessLog.Write(c,tx,settings.CommandTimeoutSeconds,menu.SirketNo,user.Id,user.DisplayName,10,0,input.Id,"Demirbaş kartı sildi",false,ct,true,null,ErpBusinessLog.Card(card.GetValueOrDefault("Kodu"),card.GetValueOrDefault("Adi"),card.GetValueOrDefault("Aciklama")));
        await tx.CommitAsync(ct);return new{Deleted=true};
    }
    internal async Task<object> Currency(FixedAssetCurrencyInput input,CancellationToken ct)
    {
        // Operation must be one of five names and the currency must be positive.
        FixedAssetDocumentRules.Type(input.Program);await Demand(input.Program,"Oku",ct);CheckScope(input.Scope);if(input.Currency<=0||input.Operation is not ("rate"or"local"or"foreign"or"foreign-rate"or"currency"))throw new ArgumentException("Döviz işlemi geçersiz.");
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var row=ErpFieldValues.Parse(FixedAssetDocumentRules.LineFields,input.Line ?? new());row["DovizTuru"]=input.Currency;
        // A rate is fetched for "rate" and "currency", or whenever the line's rate is 0, except
        // for "foreign-rate". For example, "local" with DovizKuru 0 fetches a rate, while "local"
        // with DovizKuru 35 keeps 35. The rate kind comes from the company's AlisFaturalariKurTipi
        // in the system database.
        if(input.Operation is "rate" or "currency" || (input.Operation!="foreign-rate" && FixedAssetStore.D(row,"DovizKuru")==0)){using var sys=menu.SistemBaglantisiOlustur();await sys.OpenAsync(ct);var comp=(await SqlRowReader.Read(sys,null,"SELECT AlisFaturalariKurTipi FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id))).Single();var rate=await ErpCurrencyRateReader.Read(c,null,menu.SirketNo,input.Currency,input.Date.Date,FixedAssetStore.N(comp,"AlisFaturalariKurTipi")==0,1,settings.CommandTimeoutSeconds,ct);row["DovizKuru"]=rate.Value;}
        // Without a line, only the rate is returned.
        if(input.Line==null)return new{Value=row["DovizKuru"]};
        // "foreign" and "foreign-rate" pass true as the direction flag; the user's VAT-included
        // purchase-price preference also shapes the conversion.
        var pref=await new WebPreferencesStore(menu,settings,config).Read(ct);FixedAssetDocumentRules.ConvertPrice(row,input.Operation is "foreign"or"foreign-rate",pref.Values.PurchasePriceVatIncluded);
        return new{Values=CardRecordValues.Text(row)};
    }
    internal async Task<object> Custody(FixedAssetCustodyInput input,CancellationToken ct)
    {
        if(input.Action is not("assign"or"return"or"passive"or"active"or"print"or"return-print")||input.Person<=0||input.Records==null)throw new ArgumentException("Zimmet işlemi geçersiz.");
        // assign needs Ekle, print and return-print need Oku, and return, passive and active need
        // Duzenle.
        await Demand("12-2-3",input.Action=="assign"?"Ekle":input.Action is "print" or "return-print"?"Oku":"Duzenle",ct);CheckScope(input.Scope);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        // The person must exist in this company; the lock holds that row until commit.
        var s=Store(c);if((await s.Read("SELECT PersonelId FROM dbo.Personel WITH(UPDLOCK,HOLDLOCK) WHERE PersonelId=@id AND SirketKodu=@company",tx,ct,("@id",input.Person))).Count!=1)throw new ErpAccessDeniedException();
        var skipped=new List<string>();int saved=0;
        if(input.Action=="assign"){
        // Falls back to the single Asset when Assets is empty; ids must be positive and distinct.
        var assets=input.Assets is { Length: > 0 } ?input.Assets:[input.Asset];if(assets.Any(id=>id<=0)||assets.Distinct().Count()!=assets.Length)throw new ArgumentException("Demirbaş seçimi geçersiz.");
        var description=input.Description ?? "";
        foreach(var assetId in assets){
            var asset=await s.Card(assetId,tx,ct);var rows=await s.Read("SELECT * FROM dbo.DemirBasZimmetleri WITH(UPDLOCK,HOLDLOCK) WHERE DemirbasId=@id AND SirketKodu=@company AND GeriAlindi=0",tx,ct,("@id",assetId));
            // Skips assets without enough free stock and carries on with the rest. For example,
            // Stok 5 with open quantities 3 and 1, plus a request for 2, gives 6 > 5, so the asset
            // is skipped with a message.
            if(FixedAssetStore.D(asset,"Stok")<rows.Sum(r=>FixedAssetStore.D(r,"Miktar"))+input.Quantity){skipped.Add($"{FixedAssetStore.S(asset,"Kodu")} · {FixedAssetStore.S(asset,"Adi")}: Zimmetleme için zimmetlenebilir yeterli stok yok.");continue;}
            await s.Write("DemirBasZimmetleri","Id",0,new Dictionary<string,object?>{["DemirbasId"]=assetId,["PersonelId"]=input.Person,["SirketKodu"]=menu.SirketNo,["Miktar"]=input.Quantity,["GeriAlindi"]=false,["Zimmetleyen"]=menu.AktifKullanici.DisplayName+" · Web App",["ZimmetTarihi"]=DateTime.Now,["ZimmetAciklamasi"]=description},tx,ct);
            // The description is stored only on the first saved row, then cleared.
            await s.Log(tx,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,assetId,"Demirbaş zimmetledi",true,ct,false,18);description="";saved++;
        }
        }else{
        if(input.Records.Length<1||input.Records.Select(r=>r.Id).Distinct().Count()!=input.Records.Length)throw new ArgumentException("Zimmet kayıt seçimi geçersiz.");
        foreach(var record in input.Records){
            // A record that does not belong to this person and company throws; because nothing is
            // committed, the whole batch is dropped.
            var asset=(await s.Read("SELECT * FROM dbo.DemirBasZimmetleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND PersonelId=@person AND SirketKodu=@company",tx,ct,("@id",record.Id),("@person",input.Person))).SingleOrDefault()??throw new ErpAccessDeniedException();
            // Compares the version that CustodyRows attached to the row.
            if(record.Version!=CardRecordValues.Version(asset))throw new CardRuleException("Zimmet kaydı değişti. Listeyi yenileyin.",409);
            // print and return-print set a form flag, return marks the row returned, and passive
            // or active sets Pasif with a date.
            var values=input.Action is "print" or "return-print"?new Dictionary<string,object?>{[input.Action=="print"?"ZimmetFormBasimi":"GeriAlmaFormBasimi"]=true}:input.Action=="return"?new Dictionary<string,object?>{["GeriAlindi"]=true,["GeriAlmaTarihi"]=DateTime.Now,["GeriAlan"]=menu.AktifKullanici.DisplayName+" · Web App"}:new Dictionary<string,object?>{["Pasif"]=input.Action=="passive",["PasifTarihi"]=DateTime.Now};
            await s.Write("DemirBasZimmetleri","Id",record.Id,values,tx,ct);await s.Log(tx,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,FixedAssetStore.N(asset,"DemirbasId"),"Demirbaş zimmet: "+input.Action,false,ct,false,18);saved++;
        }
        }
        // Reserved repeats saved, and Message joins the skipped-asset lines with newlines.
        await tx.CommitAsync(ct);return new{Saved=saved,Reserved=saved,Message=string.Join("\n",skipped)};
    }
    internal async Task<object> CustodyRows(int person,CancellationToken ct)
    {
        // Unlike the write paths, this read does not check the scope.
        await Demand("12-2-3","Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var s=Store(c);
        // The inner joins drop custody rows whose person or asset is not in this company.
        var rows=await s.Read("SELECT z.* FROM dbo.DemirBasZimmetleri z JOIN dbo.Personel p ON p.PersonelId=z.PersonelId AND p.SirketKodu=@company JOIN dbo.Demirbaslar d ON d.Id=z.DemirbasId AND d.SirketKodu=@company WHERE z.SirketKodu=@company AND z.PersonelId=@id ORDER BY d.Kodu,z.Id",null,ct,("@id",person));
        // Each row gets a version for later Custody calls, then the asset's columns are merged in
        // without overwriting custody columns or Id. TurAdi is built from the resulting Turu.
        var assets=(await s.Assets(null,ct)).ToDictionary(r=>FixedAssetStore.N(r,"Id"));foreach(var r in rows){r["version"]=CardRecordValues.Version(r);if(assets.TryGetValue(FixedAssetStore.N(r,"DemirbasId"),out var a))foreach(var kv in a)if(kv.Key!="Id"&&!r.ContainsKey(kv.Key))r[kv.Key]=kv.Value;r["TurAdi"]=AssetTypeLabel(FixedAssetStore.N(r,"Turu"));}
        return new{Rows=rows};
    }
}
