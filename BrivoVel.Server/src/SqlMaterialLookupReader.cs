/*
 * Looks up and checks ERP reference values for material cards in SQL Server. A fixed map from card
 * field names to table and column definitions drives three paths. FixedLocation turns stored
 * warehouse location ids into a readable path. Validate confirms that a submitted value matches
 * exactly one row. Read returns up to 101 value/code/name options for pickers. In Validate and
 * Read, BolumKodu is served from a separate system-database connection, and department and
 * authorization codes are further limited by the user's CustomerAccess.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrivoVel.Server;

/// <summary>
/// Instance methods take the connection string and command timeout from settings; the static
/// members need no instance.
/// </summary>
internal sealed class SqlMaterialLookupReader(ErpDatabaseSettings settings)
{
    /// <summary>
    /// Builds a display path from the four location ids, always in section, block, shelf, floor
    /// order, with one query per set id on the given connection and transaction.
    /// </summary>
    internal static async Task<string> FixedLocation(SqlConnection connection,SqlTransaction? transaction,IReadOnlyDictionary<string,object?> material,int timeout,CancellationToken ct)
    {
        var parts=new List<string>();
        foreach(var column in new[]{"DepoKonumBolum","DepoKonumBlok","DepoKonumRaf","DepoKonumKat"})
        {
            // A missing or null column counts as 0, so it is skipped just like a negative id.
            var id=Convert.ToInt32(material.GetValueOrDefault(column)??0);
            if(id<=0)continue;
            var d=References[column];
            // Table and column names come from the fixed References map; only the id is sent as a
            // parameter.
            var datasetName=await SqlRowReader.Read(connection,transaction,$"SELECT [{d.Name}] name FROM dbo.[{d.Table}] WHERE [{d.Value}]=@id",timeout,ct,("@id",id));
            // An id with no matching row or a blank name adds nothing instead of failing.
            var name=Convert.ToString(datasetName.FirstOrDefault()?.GetValueOrDefault("name"));
            if(!string.IsNullOrWhiteSpace(name))parts.Add(name!);
        }
        // Example: section 3 named "A" and shelf 5 named "R2", with block and floor 0, give "A /
        // R2"; if no id is set, the result is an empty string.
        return string.Join(" / ",parts);
    }

    internal static IEnumerable<KeyValuePair<string,Definition>> PresentationReferences=>References;
    /// <summary>
    /// True for every mapped reference field and for the two material-link fields, which only
    /// ReadCore handles.
    /// </summary>
    internal static bool Supports(string field)=>References.ContainsKey(field)||field is "MalzemeSinifId" or "DepozitoBaglantiId";
    private static string Leaf(string alias)=>SqlCardCodeLookup.AccountingLeaf(alias);

    internal async Task Validate(SqlConnection c,SqlTransaction t,string company,CustomerAccess access,string field,string value,CancellationToken ct)
    {
        // The BolumKodu check opens its own system connection and passes no transaction, so it
        // does not take part in the caller's transaction.
        if(field=="BolumKodu")
        {
            using var system=new SqlConnection(settings.SystemConnectionString);
            await system.OpenAsync(ct);
            await ValidateCore(system,null,company,access,field,value,ct);
            return;
        }
        await ValidateCore(c,t,company,access,field,value,ct);
    }

    private async Task ValidateCore(SqlConnection c,SqlTransaction? t,string company,CustomerAccess access,string field,string value,CancellationToken ct)
    {
        // Nothing is checked for an empty value, for a field outside References, or for "0" when
        // the value column is Id or HksId, where zero means unset.
        if(string.IsNullOrEmpty(value)||!References.TryGetValue(field,out var d)||value=="0"&&d.Value is "Id" or "HksId")return;
        using var q=new SqlCommand{Connection=c,Transaction=t,CommandTimeout=settings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@value",value);
        var where=d.Company?"r.SirketKodu=@company":"1=1";
        if(d.Table=="MuhasebeHesapPlani")where+=" AND "+Leaf("r");
        // For a restricted user, the value must be in the allowed list before the table is
        // queried; this throws even if the row exists.
        if(!access.Unrestricted&&field is "BolumKodu" or "YetkiKodu")
        {var allowed=field=="BolumKodu"?access.Departments:access.Codes;if(!allowed.Contains(value))throw new CardRuleException("Bu bölüm/yetki kodu kullanıcı kapsamınızda değil.");}
        // Inside the caller's transaction, HOLDLOCK keeps the matched key range locked until that
        // transaction ends, so the row cannot be deleted or duplicated before commit.
        q.CommandText=$"SELECT COUNT(*) FROM dbo.[{d.Table}] r WITH(HOLDLOCK) WHERE {where} AND r.[{d.Value}]=@value";
        // Both zero rows and duplicate rows for the value are rejected.
        if(Convert.ToInt32(await q.ExecuteScalarAsync(ct))!=1)throw new CardRuleException(field+" için geçerli ve tekil bir ERP kaydı seçin.");
    }

    internal async Task<List<Dictionary<string,object?>>> Read(SqlConnection c,string company,CustomerAccess access,int id,int type,string field,string search,bool combo,CancellationToken ct,int? parentId=null)
    {
        // BolumKodu options come from the system database, the same routing Validate uses.
        if(field=="BolumKodu")
        {
            using var system=new SqlConnection(settings.SystemConnectionString);
            await system.OpenAsync(ct);
            return await ReadCore(system,company,access,id,type,field,search,combo,ct,parentId);
        }
        return await ReadCore(c,company,access,id,type,field,search,combo,ct,parentId);
    }
    private async Task<List<Dictionary<string,object?>>> ReadCore(SqlConnection c,string company,CustomerAccess access,int id,int type,string field,string search,bool combo,CancellationToken ct,int? parentId)
    {
        using var q=new SqlCommand{Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@company",company);
        q.Parameters.AddWithValue("@search",search);
        if(combo)
        {
            // The field name is inserted into the SQL as a column name, so only a letter followed
            // by letters or digits is allowed.
            if(!Regex.IsMatch(field,"^[A-Za-z][A-Za-z0-9]*$"))throw new ArgumentException("Seçim alanı geçersiz.");
            var s=MaterialService.Scope(q,access,"m");
            // Combo mode lists the distinct non-empty values that materials already hold in that
            // column, filtered by the scope condition that MaterialService.Scope adds to q. Value,
            // code and name all carry the same text. An empty search matches all; otherwise it is
            // a substring match.
            q.CommandText=$"SELECT DISTINCT TOP(101) CONVERT(nvarchar(4000),m.[{field}]) AS value,CONVERT(nvarchar(4000),m.[{field}]) AS code,CONVERT(nvarchar(4000),m.[{field}]) AS name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {s} AND m.[{field}] IS NOT NULL AND CONVERT(nvarchar(4000),m.[{field}])<>N'' AND (@search=N'' OR CHARINDEX(@search,CONVERT(nvarchar(4000),m.[{field}]))>0) ORDER BY value";return await MaterialService.Read(q,ct);
        }
        if(field is "MalzemeSinifId" or "DepozitoBaglantiId")
        {
            // The material type searched is 7 for DepozitoBaglantiId, 6 when type is 4 or 6, and 5
            // otherwise; for example, type 2 searches type 5. The material being edited is
            // excluded by id.
            q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@type",field=="DepozitoBaglantiId"?7:type is 4 or 6?6:5);var s=MaterialService.Scope(q,access,"m");
            q.CommandText="SELECT TOP(101) CONVERT(nvarchar(20),m.MalzemeId) AS value,m.Kodu AS code,m.Adi AS name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND "+s+" AND m.Aktif=1 AND m.Turu=@type AND m.MalzemeId<>@id AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0) ORDER BY m.Kodu,m.MalzemeId";return await MaterialService.Read(q,ct);
        }
        // The dictionary indexer throws for a field that is not in References.
        var d=References[field];var w=d.Company?"r.SirketKodu=@company":"1=1";
        // Units are limited to the product of the selected HKS product kind; a null parentId is
        // sent as 0, and if no kind matches, the UrunId comparison is NULL and no rows return.
        if(field=="HksUrunMiktarBrm1Id"){q.Parameters.AddWithValue("@parent",parentId??0);w+=" AND r.UrunId=(SELECT UrunId FROM dbo.HksUrunCinsleri WHERE HksId=@parent)";}
        if(d.Table=="MuhasebeHesapPlani")w+=" AND "+Leaf("r");
        // Unlike Validate, rows with a null or empty code stay visible. Example: departments
        // ["A","B"] add "OR r.[BolumKodu] IN(@allowed0,@allowed1)"; an empty list leaves only the
        // null or empty codes.
        if(!access.Unrestricted&&field is "BolumKodu" or "YetkiKodu")
        {var values=(field=="BolumKodu"?access.Departments:access.Codes).ToArray();var parameters=values.Select((v,i)=>{var p="@allowed"+i;q.Parameters.AddWithValue(p,v);return p;}).ToArray();w+=$" AND (r.[{d.Code}] IS NULL OR r.[{d.Code}]=N''{(parameters.Length>0?$" OR r.[{d.Code}] IN({string.Join(',',parameters)})":"")})";}
        // Withholding codes also return the numerator and denominator, and property types return
        // their VAT rate, areas and type texts.
        var extra=field=="TevkifatKodu"?",r.Pay AS pay,r.Payda AS denominator":field=="TasinmazTipi"?",r.KdvOrani AS vat,r.BrutM2 AS grossArea,r.NetM2 AS netArea,r.TipiYazi AS propertyType,r.MeskenTipiYazi AS residenceType":"";
        q.CommandText=$"SELECT DISTINCT TOP(101) CONVERT(nvarchar(4000),r.[{d.Value}]) AS value,CONVERT(nvarchar(4000),r.[{d.Code}]) AS code,CONVERT(nvarchar(4000),r.[{d.Name}]) AS name{extra} FROM dbo.[{d.Table}] r WHERE {w} AND (@search=N'' OR CHARINDEX(@search,CONVERT(nvarchar(4000),r.[{d.Code}]))>0 OR CHARINDEX(@search,CONVERT(nvarchar(4000),r.[{d.Name}]))>0) ORDER BY code,name,value";
        return await MaterialService.Read(q,ct);
    }
    /// <summary>
    /// Value is the column stored on the card, Code and Name are shown and searched, and Company
    /// adds the SirketKodu filter.
    /// </summary>
    internal sealed record Definition(string Table,string Value,string Code,string Name,bool Company=true);
    /// <summary>
    /// Maps each card field to its lookup table; all accounting fields share MuhasebeHesapPlani and
    /// are narrowed by Leaf.
    /// </summary>
    private static readonly Dictionary<string,Definition> References=new()
    {{"TasinmazTipi",new("TasinmazTipi","Id","Kodu","Adi",false)},{"OzellikOpsiyonSetId",new("MalzemeOzellikOpsiyonSetGrubu","Id","Id","GrupAdi")},{"HksUrunCinsId",new("HksUrunCinsleri","HksId","UrunKodu","Adi",false)},{"HksUrunMiktarBrm1Id",new("HksUrunMiktarBirimleri","HksId","HksId","MiktarBrmAd",false)},{"DepoKonumBlok",new("DepoAdresBloklar","Id","Kodu","Adi",false)},{"DepoKonumBolum",new("DepoAdresBolumleri","Id","Kodu","Adi",false)},{"DepoKonumRaf",new("DepoAdresRaflar","Id","Kodu","Adi",false)},{"DepoKonumKat",new("DepoAdresKatlar","Id","Kodu","Adi",false)},
     {"Kategorikodu",new("MalzemeKategorileri","Kategorikodu","Kategorikodu","Adi")},{"AltKategorikodu",new("MalzemeAltKategoriler","AltKategorikodu","AltKategorikodu","Adi")},{"GrupKodu",new("MalzemeGruplari","GrupKodu","GrupKodu","Adi")},{"BolumKodu",new("Bolumler","BolumKodu","BolumKodu","Adi")},
     {"YetkiKodu",new("YetkiKodlari","Kodu","Kodu","Aciklama",false)},{"OdemeKodu",new("OdemeTipleri","OdemeKodu","OdemeKodu","Aciklama")},{"UretimYeriUlke",new("Ulkeler","UlkeAdi","IkiliKod","UlkeAdi",false)},{"ProjeId",new("ProjeKodlari","Id","Kodu","Adi")},{"BayiClientId",new("BayiClientTanimlari","Id","Id","Adi")},
     {"GtipKodu",new("GtipKodlari","Kodu","Kodu","Aciklamasi",false)},{"EkVergiKodu",new("EkVergiKodlari","Kodu","Kodu","Adi",false)},{"TevkifatKodu",new("TevkifatKodlari","Kodu","Kodu","Adi",false)},{"FiyatDovizliMaliyet1DovizTuru",new("Dovizturleri","DovizTuru","MerkezBankasıKodu","Aciklama",false)},
     {"MuhasebeHesapAlimIade",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapAlis",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapAlisTevkifatli",new("MuhasebeHesapPlani","Kod","Kod","Adi")},
     {"MuhasebeHesapAlisKdv",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapFire",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapSarf",new("MuhasebeHesapPlani","Kod","Kod","Adi")},
     {"MuhasebeHesapSatis",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapSatisKdv",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapSatisIade",new("MuhasebeHesapPlani","Kod","Kod","Adi")},
     {"MuhasebeHesapUretimdenGiris",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapSatisYurtDisi",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapSatisIhracKayitli",new("MuhasebeHesapPlani","Kod","Kod","Adi")},
     {"MuhasebeSayimEksikHesabi",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeSayimFazlasiHesabi",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapAlimIadeKdv",new("MuhasebeHesapPlani","Kod","Kod","Adi")},{"MuhasebeHesapSatisIadeKdv",new("MuhasebeHesapPlani","Kod","Kod","Adi")},
        {"MuhasebeKKEGHesabi",new("MuhasebeHesapPlani","Kod","Kod","Adi")},
        {"MuhasebeKKEGHesabiKdv",new("MuhasebeHesapPlani","Kod","Kod","Adi")}};
}
