/*
 * Reads order-related data from SQL Server, with every query restricted to one company code.
 * OrderBatchNumberStore collects the existing numbers for a target's document types and passes
 * them to OrderBatchNumbering. When it is given a transaction, it locks those rows while reading.
 * OrderCommandReadStore is bound to one connection, company, CustomerAccess and timeout. It loads
 * material, customer and payment rows, lists order candidates, and builds stock, cost and
 * price-history queries whose movement rows are narrowed by MaterialService.MovementScope. Its
 * list queries fetch one row past the 10,000 limit and throw a 409 CardRuleException when that
 * extra row arrives, so callers get either the whole list or an error, never a truncated list.
 */
namespace BrivoVel.Server;

/// <summary>
/// MaterialType defaults to 0 when a caller omits it.
/// </summary>
internal sealed record OrderStockAnalysisInput(DateTime From, DateTime To, string[] Warehouses, int MaterialType = 0);

internal static class OrderBatchNumberStore
{
    /// <summary>
    /// Returns an OrderBatchNumbering built from every non-null number already stored for the
    /// target's document types, plus the options and an optional next candidate passed straight
    /// through.
    /// </summary>
    internal static async Task<BrivoVel.Application.OrderBatchNumbering> Read(Microsoft.Data.SqlClient.SqlConnection c,Microsoft.Data.SqlClient.SqlTransaction? t,string company,string target,BrivoVel.Application.OrderBatchNumberingOptions options,int timeout,CancellationToken ct,long? nextCandidate=null)
    {
        // Only "invoice" and "dispatch" pass this check, so the table name and type list spliced
        // into the SQL below can only ever be one of two fixed strings.
        if(target is not "invoice" and not "dispatch")throw new ArgumentException("Toplu numara hedefi geçersiz.");
        var table=target=="invoice"?"Belgeler":"MalzemeFisleri";
        var types=target=="invoice"?"6,7,8,9":"15,16,17,18";
        // The lock hints are added only inside a transaction. UPDLOCK with HOLDLOCK keeps the
        // matched rows and key range locked until commit, so another transaction running the same
        // read waits instead of seeing the same set of numbers.
        using var q=new Microsoft.Data.SqlClient.SqlCommand($"SELECT No FROM dbo.{table} {(t is null?string.Empty:"WITH (UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company AND Turu IN ({types}) AND No IS NOT NULL",c,t){CommandTimeout=timeout};q.Parameters.AddWithValue("@company",company);
        // No is read with GetString, so the column must hold strings. With no ORDER BY, the list
        // order is whatever the server returns.
        var numbers=new List<string>();using var reader=await q.ExecuteReaderAsync(ct);while(await reader.ReadAsync(ct))numbers.Add(reader.GetString(0));
        return new BrivoVel.Application.OrderBatchNumbering(options,numbers,nextCandidate);
    }
}

/// <summary>
/// Commands run directly on the given connection with no transaction. The company code and access
/// scope are fixed for the lifetime of the instance.
/// </summary>
internal sealed class OrderCommandReadStore(Microsoft.Data.SqlClient.SqlConnection connection,string company,CustomerAccess access,int timeout)
{
    /// <summary>
    /// SingleOrDefault throws if more than one row matches. No row at all, a row from another
    /// company, or a material of type 5 all surface as ErpAccessDeniedException. A null Turu counts
    /// as 0, so such rows are kept.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Material(int id,CancellationToken ct)=>(await SqlRowReader.Read(connection,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND ISNULL(Turu,0)<>5",timeout,ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
    /// <summary>
    /// A missing customer and one belonging to another company both raise the same access-denied
    /// exception.
    /// </summary>
    internal async Task<Dictionary<string,object?>> Customer(int id,CancellationToken ct)=>(await SqlRowReader.Read(connection,null,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",timeout,ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
    /// <summary>
    /// Returns null when the code is unknown. If the code is duplicated, ORDER BY ID makes the
    /// lowest ID win.
    /// </summary>
    internal async Task<Dictionary<string,object?>?> Payment(string code,CancellationToken ct)=>(await SqlRowReader.Read(connection,null,"SELECT TOP(1) ID,Taksitli,TaksitSayisi FROM dbo.OdemeTipleri WHERE SirketKodu=@company AND OdemeKodu=@code ORDER BY ID",timeout,ct,("@company",company),("@code",code))).FirstOrDefault();
    /// <summary>
    /// Rows are distinct SiparisId/Turu pairs, so an order whose lines carry different Turu values
    /// appears more than once. Fetching 10,001 rows is what lets the count check detect an
    /// overflow.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Candidates(int material,CancellationToken ct){var rows=await SqlRowReader.Read(connection,null,"SELECT DISTINCT TOP(10001) SiparisId,Turu FROM dbo.SiparisDetaylari WHERE MalzemeId=@material AND SirketKodu=@company ORDER BY SiparisId",timeout,ct,("@material",material),("@company",company));if(rows.Count>10000)throw new BrivoVel.Application.CardRuleException("Sipariş hareketleri 10.000 belge sınırını aşıyor; kısmi liste verilmedi.",409,null);return rows;}
    /// <summary>
    /// Picks the newest matching line by Tarih, then ID. Cost is net plus the reflected charges,
    /// minus price-difference income, divided by AnaMiktari. For example, Net 100, charges 10+5+0
    /// and income 15 over AnaMiktari 4 give (100+10+5+0-15)/4 = 25. A null or zero quantity gives
    /// 0.
    /// </summary>
    internal async Task<Dictionary<string,object?>?> LastPriceLine(int material,bool purchase,int customerId,CancellationToken ct)
    {
        using var q=new Microsoft.Data.SqlClient.SqlCommand{Connection=connection,CommandTimeout=timeout};q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@material",material);q.Parameters.AddWithValue("@customer",customerId);
        // A customerId of 0 disables the customer filter. MovementScope receives this command, so
        // the scope text it returns is built against the same parameter collection.
        q.CommandText="SELECT TOP(1) h.Brut,h.Net,h.AnaMiktari,h.Isk1,h.Isk2,h.Isk3,h.Isk4,h.Isk5,h.Isk6,CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END Cost FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@company AND h.MalzemeId=@material AND (@customer=0 OR h.CariHesapId=@customer) AND "+(purchase?"h.GirisCikisKodu=1 AND h.Turu=1":"h.GirisCikisKodu=-1 AND h.Turu IN(7,8,9,17,18)")+" AND "+MaterialService.MovementScope(q,access)+" ORDER BY h.Tarih DESC,h.ID DESC";
        // TOP(1) means at most one row, so the result is null when nothing matches.
        return (await MaterialService.Read(q,ct)).SingleOrDefault();
    }
    /// <summary>
    /// Handles "stock" and "costs" first. Any action other than the two price-list names then
    /// throws ArgumentException.
    /// </summary>
    internal async Task<object> Read(string action,int material,CancellationToken ct)
    {
        using var q=new Microsoft.Data.SqlClient.SqlCommand{Connection=connection,CommandTimeout=timeout};q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@material",material);
        // Shared by every branch below, so the company, material and access filters always apply
        // to movement rows.
        var scope="h.SirketKodu=@company AND h.MalzemeId=@material AND "+MaterialService.MovementScope(q,access);
        // The scope sits in the join condition rather than WHERE, so warehouses with no visible
        // movement still appear with balance 0. Balance sums signed quantities: 10 in and 4 out
        // give 6. Lines dated after the local current time are excluded.
        if(action=="stock"){q.CommandText="SELECT a.AmbarKodu code,a.Adi name,a.RehberSira position,COALESCE(SUM(h.AnaMiktari*h.GirisCikisKodu),0) balance FROM dbo.MalzemeAmbarlari a LEFT JOIN dbo.BelgeDetaylari h ON h.AmbarKodu=a.AmbarKodu AND "+scope+" AND h.Tarih<=@now WHERE a.SirketKodu=@company GROUP BY a.AmbarKodu,a.Adi,a.RehberSira ORDER BY a.RehberSira,a.AmbarKodu";q.Parameters.AddWithValue("@now",DateTime.Now);return new{values=await MaterialService.Read(q,ct)};}
        // One command is reused, and only its text changes per key; @end is today at 23:59:59
        // local time. Each key takes the latest incoming line of its types. When no line matches,
        // the scalar is null and the cost becomes 0.
        if(action=="costs"){var costs=new Dictionary<string,decimal>();q.Parameters.AddWithValue("@end",DateTime.Now.Date.AddHours(23).AddMinutes(59).AddSeconds(59));foreach(var(key,types) in new[]{("purchase","1,11"),("production","26"),("opening","90")}){q.CommandText="SELECT TOP(1) CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END Cost FROM dbo.BelgeDetaylari h WHERE "+scope+" AND h.GirisCikisKodu=1 AND h.Turu IN("+types+") AND h.Tarih<=@end ORDER BY h.Tarih DESC,h.ID DESC";var i=await q.ExecuteScalarAsync(ct);costs[key]=i is null or DBNull?0:Convert.ToDecimal(i);}return new{values=costs};}
        if(action is not("sales-prices" or "purchase-prices"))throw new ArgumentException("Komut okuma türü geçersiz.");
        // Sales prices use types 8, 9 and 7, and purchase prices use 1, 2 and 4.
        var types2=action=="sales-prices"?"8,9,7":"1,2,4";
        // When AnaMiktari is 0, the unit prices equal Brut and Net. When it is null, the ELSE
        // branch yields null. Only lines whose BolumKodu exists in Bolumler for the same company
        // are kept, and the oldest lines come first.
        q.CommandText="SELECT TOP(10001) h.ID id,h.Tarih,h.No,h.Turu,h.Miktar,h.AnaMiktari,h.Brm,h.AmbarKodu,h.Brut,h.Net,h.Brut/CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END AnaBrmFiyat,h.Net/CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END NetAnaBrmFiyat,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.BelgeDetaylari h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariHesapId AND c.SirketKodu=h.SirketKodu WHERE "+scope+" AND h.Turu IN("+types2+") AND EXISTS(SELECT 1 FROM dbo.Bolumler b WHERE b.BolumKodu=h.BolumKodu AND b.SirketKodu=h.SirketKodu) ORDER BY h.Tarih,h.ID";
        // A result of 10,001 rows means the history exceeds the limit, so a 409 is thrown instead
        // of returning a partial list.
        var rows=await MaterialService.Read(q,ct);if(rows.Count>10000)throw new BrivoVel.Application.CardRuleException("Fiyat geçmişi 10.000 satır sınırını aşıyor; kısmi liste verilmedi.",409,null);return new{values=rows};
    }

    /// <summary>
    /// Returns newest-first price lines for one material, restricted to one customer unless
    /// customer is 0.
    /// </summary>
    internal async Task<object> PriceHistory(int material,bool purchase,int customer,CancellationToken ct)
    {
        using var q=new Microsoft.Data.SqlClient.SqlCommand{Connection=connection,CommandTimeout=timeout};
        q.Parameters.AddWithValue("@company",company);
        q.Parameters.AddWithValue("@material",material);
        q.Parameters.AddWithValue("@customer",customer);
        // The customer scope joins on alias "c" and is placed in the join condition. A line whose
        // customer falls outside the scope is still returned, but with CariKodu and CariAdi null.
        var customerScope=SqlAccessScope.Customer(q,access,"c");
        // Unlike the Read price lists, a null or zero AnaMiktari yields unit prices of 0 here.
        q.CommandText="SELECT TOP(10001) h.ID id,h.Tarih,h.No,c.Kodu CariKodu,c.Adi CariAdi,h.Miktar,h.Brm,h.AnaMiktari,h.Brut,h.Net,CASE WHEN ISNULL(h.AnaMiktari,0)=0 THEN 0 ELSE h.Brut/h.AnaMiktari END AnaBrmFiyat,CASE WHEN ISNULL(h.AnaMiktari,0)=0 THEN 0 ELSE h.Net/h.AnaMiktari END NetAnaBrmFiyat FROM dbo.BelgeDetaylari h LEFT JOIN dbo.Cariler c ON c.CariId=h.CariHesapId AND c.SirketKodu=h.SirketKodu AND "+customerScope+" WHERE h.SirketKodu=@company AND h.MalzemeId=@material AND (@customer=0 OR h.CariHesapId=@customer) AND h.Turu IN("+(purchase?"1,2,4":"7,8,9")+") AND "+MaterialService.MovementScope(q,access)+" ORDER BY h.Tarih DESC,h.ID DESC";
        var rows=await MaterialService.Read(q,ct);
        if(rows.Count>10000)throw new BrivoVel.Application.CardRuleException("Fiyat geçmişi 10.000 satır sınırını aşıyor; kısmi liste verilmedi.",409,null);
        return new{values=rows};
    }
}

/// <summary>
/// Holds a fixed table of 28 path and checksum pairs in a set order. The field is readonly, but the
/// array's elements can still be replaced by index.
/// </summary>
internal static class OrderCommandSources
{
    internal static readonly (string FilePath, string Checksum)[] Files = {
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormSiparisYeni.cs", "8CD8516E017E720683762BEA207CE7247BE9D4B406236B9B48D0DC3C03BD4882"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormSiparisYeni.Designer.cs", "E6BD7F080EE8C2329E1940ECA250709461BDD54B6FF05841AE196B14244D1696"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulSatisVeAlim/FormSiparisYeni.resx", "6E88A87C54E21DEB877D15E4715482A0155D38D913B1DB51A88D199934D233FA"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeSonFiyatSec.cs", "5E71803471BC4109A0C2D6393869C8484B957855A81C9B5F9ACAF022AF8941CD"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeSonFiyatSec.Designer.cs", "BE843AB06FE114669AF4806353DAC73D1C666C276FCA330E6CED61467DCC4D09"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeSonFiyatSec.resx", "E0B142EF750E0DE84F97E6A6EDEA926C7C524FB16D1D7BDF9C7D2F443AA9A693"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeHizliFiyatGuncellePopup.cs", "D442BB482D9AFD97E4356A6ECD63395B7FC20B59CC7A186C1DDEF230E3311AD7"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeHizliFiyatGuncellePopup.Designer.cs", "B6AA2495BE8E199AD08FE91F0165003933116E41D4C2EF0F52A052D3E254CE1A"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeHizliFiyatGuncellePopup.resx", "8098569A83AD26DA3D5EC1934175F2459F31994FD5ADEAE86B75BA580DC9CAA0"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeSiparisHareketleri.cs", "5FD4EB3EDC3C3086004108472E71659F0A9D1518EE16E9AB758C874D935A2533"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeSiparisHareketleri.Designer.cs", "259B8858AC2F01BD0F65CFF96E4BCD04F9A53819B975244BEC6EB20ECEA5916D"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/FormMalzemeSiparisHareketleri.resx", "BBD965E4FD296BA53437E02DA60C878FA39F4B0A5C417A9AA2BB34BB90A7758A"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulUretim/YeniUretim/FormLotluKesimPlanlama.cs", "D97AA2C2A5B7D51A17CB5A97270B211871035CB9AB06A59EB3DA7FD903FAA12B"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulUretim/YeniUretim/FormLotluKesimPlanlama.Designer.cs", "15E3191C304D255BB5103E8057A3872485E045F391D2D692BB9A9BF4465EA5AA"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulUretim/YeniUretim/FormLotluKesimPlanlama.resx", "3CC8093C9E7B357FAF571CE7AB37CEAC7468DF48288AB04D11B7127C86148DA9"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/Erp.Utility.cs", "114581ABA9EEF816848E8F600929B6715DCA044B34C8C0E2FEA27DEE8A9829CF"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/Quantum Erp/ModulMalzeme/OlcuHesaplayici.cs", "13F193B187BC1281B34C760AD1CE3BA1634FF03B2FB09ACAC9AADFF3DEE1E770"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/LotluSiparisKesimPlanlama.cs", "81FEDFBB80343DDB0DC6DA64ACDAACC62982FD62B598B8D7D87D7102971631BF"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/TBL_DEPO_LOTHAREKET.cs", "BF60397FB1BFBBA4AEDF7FE3F76355B206C2CB498859B9102549D952DB1A451E"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/TBL_DEPO_LOTURUNYERI.cs", "EC3551BB33AEDCB032F65D81579A881A5BA3650569B494E204F76E0912A531E9"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_SATISKOSUL.cs", "25BE3809695CF81A75B235514569355A0F7F7547522F2FE34B18AE700A0C4FA3"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_SATISKOSULDETAY.cs", "AFAFBB20D532F4F8C49778DE0EA76A3BFC09F00AFAA1C3DF668813A00B958B41"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_SATISKOSULCARILER.cs", "3CD51C2FD6367C03A96854DC1423964349D3A0651522CB7FF365A9CD1F5E8587"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_SATISKOSULHARICCARILER.cs", "278EEF18112145579C16472756D21D60533FBAF449C4F6628770936AA31E50A5"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_ALIMKOSUL.cs", "B57FE985F1649B827AC644908873E0A54428E9590A653666C01B62D107BC3A47"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_ALIMKOSULDETAY.cs", "2C097CE17A94B255566866375B4568A5B44CC62EFCB00E3E7F23E4F68DE340EF"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_ALIMKOSULCARILER.cs", "A1C55373BC743E3AA8416457A8FB6F84EEEBC5AD7229E7D91CF59C30575C4835"),
        ("D:/Belgeler/Visual Studio 2017/Projects/Quantum Erp/ErpEntityLibrary/ST_TABLO_ALIMKOSULHARICCARILER.cs", "F2299C704F2488DA118743609446E03F635116FD192CFEABA823B7E34B1468DA"),
    };
}
