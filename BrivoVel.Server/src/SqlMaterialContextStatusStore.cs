/*
 * Builds the grid tables for a material's status screen from ERP SQL data, with the mode picking
 * one of four views. Read first loads the company's warehouses, then returns either per-warehouse
 * parameters, per-location balances, per-variant balances with up to ten guide-ordered warehouse
 * columns, or the default status view of warehouse totals plus monthly totals. One SqlCommand
 * carries @company and @material; each branch adds its own parameters and access-scope SQL from
 * MaterialService.MovementScope before reading. The larger queries fetch one row past the 100,000
 * cap so Limit can reject oversized results instead of silently truncating them.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class SqlMaterialContextStatusStore(ErpDatabaseSettings settings)
{
    private ErpDatabaseSettings erp=settings;
    private static MaterialColumn Text(string field,string title,int width=170,bool visible=true)=>new(field,title,width,visible,"text");
    private static MaterialColumn Number(string field,string title)=>new(field,title,170,true,"number");
    /// <summary>
    /// The queries ask for TOP(100001), so more than 100000 rows means the result was cut off; the
    /// report is refused rather than shown partially.
    /// </summary>
    private static void Limit(List<Dictionary<string,object?>> rows){if(rows.Count>100000)throw new CardRuleException("Durum raporu 100.000 satır sınırını aşıyor; kısmi sonuç gösterilmedi.");}

    /// <summary>
    /// Any mode other than warehouses, locations, variants or status throws ArgumentException;
    /// hidePrices only affects the status view.
    /// </summary>
    internal async Task<MaterialStatusTable[]> Read(SqlConnection c,string company,CustomerAccess access,int material,string? department,string mode,int year,DateTime today,bool hidePrices,CancellationToken ct)
    {
        using var q=new SqlCommand{Connection=c,CommandTimeout=erp.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@material",material);
        // Loaded for every mode, but only the variants and status branches use it: variants maps
        // RehberSira slots to columns, and status builds one row per warehouse.
        var warehouses=await SqlRowReader.Read(c,null,"SELECT ID,AmbarKodu,Adi,RehberSira FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY ID",erp.CommandTimeoutSeconds,ct,("@company",company));

        if(mode=="warehouses")
        {
            // OUTER APPLY keeps warehouses that have no parameter row, whose values COALESCE to 0
            // with a null ParametreId; if several rows exist, the lowest Id wins.
            q.CommandText="SELECT w.ID id,w.ID AmbarId,w.AmbarKodu,w.Adi,p.Id ParametreId,COALESCE(p.NegatifSeviyeDurumu,0) NegatifSeviyeDurumu,COALESCE(p.GuvenliStokDurum,0) GuvenliStokDurum,COALESCE(p.GuvenliStok,0) GuvenliStok,COALESCE(p.MaxStok,0) MaxStok FROM dbo.MalzemeAmbarlari w OUTER APPLY(SELECT TOP(1) p.* FROM dbo.MalzemeAmbarParametreleri p WHERE p.MalzemeId=@material AND p.AmbarId=w.ID ORDER BY p.Id) p WHERE w.SirketKodu=@company ORDER BY w.ID";
            var rows=await MaterialService.Read(q,ct);
            // Codes 0, 1 and 2 get fixed labels; any other value shows the prefix plus the raw
            // number, e.g. 5 becomes "Mevcut · 5". The raw code stays beside the new "Adi" key.
            foreach(var r in rows)foreach(var k in new[]{"NegatifSeviyeDurumu","GuvenliStokDurum"})r[k+"Adi"]=Convert.ToInt32(r[k])switch{0=>"İşleme Devam Edilsin",1=>"Kullanıcı Uyarılsın",2=>"İşlem Durdurulsun",_=>"Mevcut · "+ r[k]};
            return[new("parameters","Ambar Parametreleri","FormMalzemeAmbarParametreleri","gridView1",[Text("AmbarKodu","Ambar Kodu"),Text("Adi","Ambar Adı",240),Text("NegatifSeviyeDurumuAdi","Negatif Seviye Davranımı",220),Text("GuvenliStokDurumAdi","Güvenli Stok Davranımı",220),Number("GuvenliStok","Güvenli Stok"),Number("MaxStok","Maksimum Stok")],rows)];
        }
        if(mode=="locations")
        {
            // MovementScope receives q so it can attach the parameters its SQL fragment needs.
            // Rows with direction 0 are excluded, and rows without a location are grouped under 0.
            var scope=MaterialService.MovementScope(q,access);q.CommandText="SELECT TOP(100001) h.AmbarKodu,\r\n (SELECT TOP(1) w.Adi FROM dbo.MalzemeAmbarlari w WHERE w.SirketKodu=@company AND w.AmbarKodu=h.AmbarKodu ORDER BY w.ID) AmbarAdi,\r\n COALESCE(h.DepoAdresUrunYeriId,0) UrunYeriId,u.Kodu UrunYeriKodu,u.Aciklama UrunYeriAciklamasi,\r\n SUM(CASE WHEN h.GirisCikisKodu=1 THEN h.AnaMiktari ELSE 0 END) Giren,\r\n SUM(CASE WHEN h.GirisCikisKodu=-1 THEN h.AnaMiktari ELSE 0 END) Cikan,\r\n SUM(h.GirisCikisKodu*h.AnaMiktari) Kalan\r\nFROM dbo.BelgeDetaylari h\r\nLEFT JOIN dbo.DepoAdresUrunYerleriListesi u ON u.Id=COALESCE(h.DepoAdresUrunYeriId,0) AND u.SirketKodu=@company\r\nWHERE h.SirketKodu=@company AND h.MalzemeId=@material AND (h.GirisCikisKodu<>0 OR h.GirisCikisKodu IS NULL) AND "+scope+"\r\nGROUP BY h.AmbarKodu,COALESCE(h.DepoAdresUrunYeriId,0),u.Kodu,u.Aciklama ORDER BY h.AmbarKodu,UrunYeriId";
            // Grouped rows have no key of their own, so ids are 1-based positions in the sorted
            // result.
            var rows=await MaterialService.Read(q,ct);Limit(rows);for(int i=0;i<rows.Count;i++)rows[i]["id"]=i+1;
            return[new("locations","Depo Ürün Yerlerine Göre Stoklar","FormMalzemeUrunYeriDurumu","gridViewliste",[Text("AmbarKodu","Ambar Kodu"),Text("AmbarAdi","Ambar Adı"),Text("UrunYeriKodu","Ürün Yeri Kodu"),Text("UrunYeriAciklamasi","Ürün Yeri Açıklaması",250),Number("Giren","Giren"),Number("Cikan","Çıkan"),Number("Kalan","Kalan")],rows)];
        }
        if(mode=="variants")
        {
            var items=new List<Dictionary<string,object?>>();var cols=new List<MaterialColumn>();
            var select=new List<string>{"v.Id id","v.Barkod","(SELECT d.Renk FROM dbo.VaryantDetaylari d JOIN dbo.VaryantTanimlari t ON t.Id=d.VaryantId AND t.SirketKodu=@company WHERE d.Id=v.VaryantRenkDetayId) RenkStr"};
            // Each variant axis adds two columns: the raw detail id, used below to decide
            // visibility, and its description as Axis{i}.
            for(int i=0;i<MaterialVariantRules.Fields.Length;i++){var f=MaterialVariantRules.Fields[i];select.Add("v.["+f+"]");select.Add($"(SELECT d.Aciklama FROM dbo.VaryantDetaylari d JOIN dbo.VaryantTanimlari t ON t.Id=d.VaryantId AND t.SirketKodu=@company WHERE d.Id=v.[{f}]) Axis{i}");}
            // Unrestricted access uses 1=1, so no scope parameters are added.
            var balanceScope=access.Unrestricted?"1=1":VariantScope(q,access);
            select.Add("(SELECT SUM(h.AnaMiktar*h.GirisCikisKodu) FROM dbo.BelgeDetayVaryantlar h WHERE h.SirketKodu=@company AND h.MalzemeVaryantBagId=v.Id AND "+balanceScope+") Bakiye");
            // Slot i takes the warehouse whose RehberSira equals i. An empty slot still binds
            // @warehouse{i} to "" so the SQL stays valid, and its column is titled "Stok i" and
            // hidden by default.
            for(int i=1;i<=10;i++){var w=warehouses.FirstOrDefault(x=>Convert.ToInt32(x["RehberSira"]??0)==i);q.Parameters.AddWithValue("@warehouse"+i,w?["AmbarKodu"]??"");select.Add($"(SELECT SUM(h.AnaMiktar*h.GirisCikisKodu) FROM dbo.BelgeDetayVaryantlar h WHERE h.SirketKodu=@company AND h.MalzemeVaryantBagId=v.Id AND h.AmbarKodu=@warehouse{i} AND {balanceScope}) Bakiye{i}");cols.Add(Number("Bakiye"+i,w==null?"Stok "+i:w["Adi"]?.ToString()+" Stoğu")with{DefaultVisible=w!=null});}
            q.CommandText="SELECT TOP(100001) "+string.Join(',',select)+" FROM dbo.MalzemeVaryantTablosu v WHERE v.MalzemeId=@material AND v.SirketKodu=@company ORDER BY v.Id";items=await MaterialService.Read(q,ct);Limit(items);
            // An axis column appears only if some variant has a positive id in that field; with no
            // variants, every axis is shown.
            var variantCols=Enumerable.Range(0,MaterialVariantRules.Fields.Length).Where(i=>items.Count==0||items.Any(r=>Convert.ToInt32(r[MaterialVariantRules.Fields[i]]??0)>0)).Select(i=>Text("Axis"+i,MaterialVariantRules.Labels[i])).ToArray();
            // Raw axis ids are dropped once visibility is decided, leaving only the descriptions.
            foreach(var r in items)foreach(var f in MaterialVariantRules.Fields)r.Remove(f);
            return[new("variants","Malzeme Durumu Varyantlı","FormMalzemeVaryantStoklari","gridViewliste",[.. variantCols,Text("Barkod","Barkod"),Number("Bakiye","Toplam"),.. cols],items)];
        }
        if(mode!="status")throw new ArgumentException("Durum raporu modu geçersiz.");
        // @end is the last second of the chosen year, or today when that moment has already
        // passed, so a past year loads movements through today. A null department matches only
        // movements with no BolumKodu.
        q.Parameters.AddWithValue("@department",department??(object)DBNull.Value);q.Parameters.AddWithValue("@end",today>new DateTime(year,12,31,23,59,59)?today:new DateTime(year,12,31,23,59,59));
        q.CommandText="SELECT TOP(100001) h.* FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@company AND h.MalzemeId=@material AND (h.BolumKodu=@department OR (h.BolumKodu IS NULL AND @department IS NULL)) AND h.Tarih<=@end AND "+MaterialService.MovementScope(q,access)+" ORDER BY h.Tarih,h.ID";
        // The wildcard is swapped for the columns the cost calculation reads.
        q.CommandText=q.CommandText.Replace("h.*","h.ID,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.AmbarKodu,h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat");
        var movements=await MaterialService.Read(q,ct);Limit(movements);
        // Each row becomes a movement record carrying Date, Warehouse, Quantity and Direction for
        // the totals below.
        var movementRows=movements.Select(SqlMaterialStockReader.Cost).ToArray();
        var parameters=await SqlRowReader.Read(c,null,"SELECT AmbarId,NegatifSeviyeDurumu,GuvenliStokDurum,GuvenliStok FROM dbo.MalzemeAmbarParametreleri WHERE MalzemeId=@material ORDER BY Id",erp.CommandTimeoutSeconds,ct,("@material",material),("@company",company));
        var list=new List<Dictionary<string,object?>>();
        foreach(var warehouse in warehouses)
        {
            // Balances count only this warehouse's movements dated on or before today, even when
            // @end is later.
            var code=Convert.ToString(warehouse["AmbarKodu"])??"";var m=movementRows.Where(r=>r.Date<=today&&r.Warehouse==code).ToArray();var v=MaterialContextStatusRules.Warehouse(m);
            // A warehouse with an empty code shows the stock of every movement up to today, with a
            // missing quantity counted as 0.
            var row=new Dictionary<string,object?>(warehouse){{"id",warehouse["ID"]},{"Stok",string.IsNullOrEmpty(code)?movementRows.Where(r=>r.Date<=today).Sum(r=>(r.Quantity??0)*r.Direction):v.Quantity}};
            // The first parameter row for the warehouse ID is used; with none, the three fields
            // are null.
            var p=parameters.FirstOrDefault(x=>Equals(x["AmbarId"],warehouse["ID"]));foreach(var f in new[]{"NegatifSeviyeDurumu","GuvenliStokDurum","GuvenliStok"})row[f]=p?.GetValueOrDefault(f);
            // Each value is set only when prices are shown, matching the columns declared below.
            if(!hidePrices){row["StokDegeri1"]=v.Sale;row["StokDegeri2"]=v.Fifo;row["StokDegeri3"]=v.Average;}
            list.Add(row);
        }
        // Monthly totals use every loaded movement for the year; with hidePrices the amount keys
        // are removed to match the omitted columns.
        var monthly=MaterialContextStatusRules.Monthly(movementRows,year);if(hidePrices)foreach(var r in monthly){r.Remove("AlisTutari");r.Remove("SatisTutari");}
        return[
            new("warehouses","Ambar Toplamları","FormMalzemeDurumu","gridView1",[Text("Adi","Adı",240),Number("Stok","Stok"),.. hidePrices ? [] : new[]{Number("StokDegeri1","Stok Değeri Alış Fiyatlı"),Number("StokDegeri2","Stok Değeri FIFO"),Number("StokDegeri3","Stok Son Giriş Fiyatlı")}],list),
            new("monthly","Aylık Toplamlar","FormMalzemeDurumu","gridView2",[Text("Ay","Ay"),Number("AlisMiktar","Alım Miktarı"),.. hidePrices ? [] : new[]{Number("AlisTutari","Alım Tutarı")},Number("SatisMiktar","Satış Miktarı"),.. hidePrices ? [] : new[]{Number("SatisTutari","Satış Tutarı")},Number("FarkMiktar","Alım-Satış Farkı Miktar")],monthly)];
    }
    /// <summary>
    /// Variant balances use the same scope rule as movement lines, adding its parameters to q.
    /// </summary>
    private static string VariantScope(SqlCommand q,CustomerAccess access)=>MaterialService.MovementScope(q,access);
}
