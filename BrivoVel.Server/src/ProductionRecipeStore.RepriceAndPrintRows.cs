/*
 * Reprices recipe rows and converts rows into print dictionaries, both reading within the caller's
 * transaction tx. In prices, linked non-packaging rows that carry a FiyatRecetesiId copy that
 * recipe's BrmMaliyet. Unlinked rows request a purchase price for their material. Any other row
 * gets an empty change set. Each row becomes a RecipeRowWrite keyed by its ID.
 */
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    async Task<RecipeRowWrite[]> prices(Dictionary<string,object>[] rows, bool packaging, RecipeSnapshot snapshot, Microsoft.Data.SqlClient.SqlTransaction tx, bool advanced, bool linked, CancellationToken ct)
    {
        var r=new List<RecipeRowWrite>();
        foreach(var row in rows){
            var e=new Dictionary<string,JsonElement>();
            // Linked packaging rows, and linked rows without a positive FiyatRecetesiId, skip both
            // branches and keep an empty change set.
            if(linked && !packaging && I(row,"FiyatRecetesiId")>0)
            {
                // HOLDLOCK keeps the referenced recipe locked until tx ends, so its cost cannot
                // change mid-reprice.
                var rp=await Rows(tx,"SELECT * FROM dbo.UretimReceteleri WITH(HOLDLOCK) WHERE ReceteId=@id AND SirketKodu=@company",ct,("@id",I(row,"FiyatRecetesiId")),("@company",context.Company));
                // A missing recipe row is reported as access denied.
                var price=rp.SingleOrDefault()??throw new ErpAccessDeniedException();
                if(!HeaderAllowed(price)) throw new ErpAccessDeniedException();
                if(I(price,"MalzemeId")>0) await Material(I(price,"MalzemeId"),tx,ct);
                e["BrmFiyati"]=JsonSerializer.SerializeToElement(N(price,"BrmMaliyet"),ErpDecimalJson.Api);
            }
            else if(!linked)
            {
                var m=await Material(I(row,"MalzemeId"),tx,ct);
                // A zero multiplier defaults to 1 only when BrmSira is 1 or less; conv 0 with
                // BrmSira 2 stays 0.
                var conv=N(row,"BrmCarpani");if(conv==0&&I(row,"BrmSira")<=1)conv=1;
                var p=new ErpPricingService(connection,context.Company,timeout,tx);
                var policy=context.Policy??new(){["SirketKodu"]=context.Company,["AlisFiyatListesiTipi"]=1};
                // Advanced pricing uses today's date; otherwise the snapshot header's Tarih, with
                // time dropped.
                var d=advanced? DateTime.Today : Convert.ToDateTime(snapshot.Header["Tarih"]).Date;
                var price=await p.RequestPurchasePrice(m,policy,d,conv,ct,advanced?9:3);
                e["BrmFiyati"]=JsonSerializer.SerializeToElement(price,ErpDecimalJson.Api);
            }
            r.Add(new(I(row,"ID"),e,"quantity",null,0,0));
        }
        return r.ToArray();
    }
    /// <summary>
    /// Price fields fall back to 0m when absent and are null unless CanPrices is set and common is
    /// false. Expenses omit quantity and ratio, packaging reads KgOran, and only lines add scrap.
    /// </summary>
    async Task<Dictionary<string,object>[]> ToPrint(Dictionary<string,object>[] source,string section,bool common,Microsoft.Data.SqlClient.SqlTransaction tx,CancellationToken ct){var r=new List<Dictionary<string,object>>();foreach(var row in source){var m=await Material(I(row,"MalzemeId"),tx,ct);var item=new Dictionary<string,object>{["MalzemeKodu"]=S(m,"Kodu"),["MalzemeAciklamasi"]=S(m,"Adi"),["DovizTuru"]=S(row,"DovizTuru")};foreach(var (old,key) in new[]{("BrmFiyati","BrmFiyat"),("ToplamTutar","Tutar"),("DovizliFiyat","DovizliFiyat"),("DovizliTutar","DovizliTutar")})item[key]=(context.CanPrices&&!common?row.GetValueOrDefault(old)??(object)0m:null)!;if(section!="expenses"){item["KullanilanMiktar"]=row.GetValueOrDefault("Miktar");item["Oran"]=row.GetValueOrDefault(section=="packaging"?"KgOran":"Oran");}if(section=="lines")item["FireMiktari"]=row.GetValueOrDefault("FireMiktar");r.Add(item);}return r.ToArray();}
}
