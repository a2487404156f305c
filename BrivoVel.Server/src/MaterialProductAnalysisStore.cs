/*
 * Reads material data from the company ERP database for three uses: filter option lists, a capped
 * material lookup and a full product analysis. Each method opens its own connection from the menu
 * and filters most queries by menu.SirketNo through @company. Read stores the selected material
 * ids in a session temp table inside one serializable transaction, then runs its queries on one
 * shared command that joins that table. It fills a MaterialProductAnalysisData, drops rows hidden
 * by restricted access, and passes the data to MaterialProductAnalysisRules.Calculate before
 * committing. Load, Selected and Query build column lists from property names and map reader
 * columns back onto new objects.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.ProductAnalysis;

internal sealed class MaterialProductAnalysisStore
{
    /// <summary>
    /// The menu supplies the company connection and company number; settings supplies the command
    /// timeout used by every command here.
    /// </summary>
    FormMenu menu;
    ErpDatabaseSettings settings;

    public MaterialProductAnalysisStore(FormMenu menu, ErpDatabaseSettings settings) { this.menu = menu; this.settings = settings; }

    /// <summary>
    /// Returns the category, subcategory and group code/name lists for the company, with one query
    /// for each list on the same open connection.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var cat = await table("MalzemeKategorileri", "Kategorikodu");
        var sub = await table("MalzemeAltKategoriler", "AltKategorikodu");
        var group = await table("MalzemeGruplari", "GrupKodu");
        return new { cat, sub, group };

        // The table and key names are placed in the SQL inside brackets and come only from the
        // three calls above; the company is bound as a parameter.
        async Task<object> table(string table, string key)
        {
            var r = await SqlRowReader.Read(c, null, $"SELECT [{key}] code,Adi name FROM dbo.[{table}] WHERE SirketKodu=@company ORDER BY [{key}]", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
            return r;
        }
    }

    /// <summary>
    /// Searches material code or name by substring within the caller's access scope, and an empty
    /// search matches every material. Searches longer than 100 characters are rejected before a
    /// connection opens.
    /// </summary>
    internal async Task<object> Lookup(string search, CustomerAccess access, CancellationToken ct)
    {
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var q=new SqlCommand{Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};
        q.Parameters.AddWithValue("@company",menu.SirketNo); q.Parameters.AddWithValue("@search",search);
        // Scope adds its own parameters to q and returns a condition on alias m. Fetching 101 rows
        // lets a 101st row signal more matches, and ordering by code then id keeps a fixed order
        // when codes repeat.
        q.CommandText = "SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + MaterialService.Scope(q,access,"m")+ " AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0) ORDER BY m.Kodu,m.MalzemeId";
        var rows = await MaterialService.Read(q,ct);
        // count is the number of rows returned, up to 101, and moreAvailable is true only when 101
        // came back.
        return new{items=rows,count=rows.Count,moreAvailable=rows.Count>100};
    }

    internal async Task<List<MalzemeDetayliUrunAnalizSayfa>> Read(MaterialProductAnalysisFilter f,CustomerAccess access,CancellationToken ct)
    {
        using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Serializable isolation makes every query below read one consistent set of rows. The
        // commit happens only after Calculate returns, so an exception anywhere disposes the
        // transaction uncommitted.
        using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // This one command carries every parameter and runs every later query, so each SQL text
        // may use these names plus those the scope helpers add. Filter strings are trimmed, and an
        // empty string turns that criterion off.
        using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=settings.CommandTimeoutSeconds}; q.Parameters.AddWithValue("@company",menu.SirketNo); q.Parameters.AddWithValue("@from",f.CodeFrom.Trim());q.Parameters.AddWithValue("@to",f.CodeTo.Trim());q.Parameters.AddWithValue("@cat",f.Category.Trim());q.Parameters.AddWithValue("@sub",f.Subcategory.Trim());q.Parameters.AddWithValue("@group",f.Group.Trim());q.Parameters.AddWithValue("@active",f.ActiveOnly);q.Parameters.AddWithValue("@now",DateTime.Now);
        // The temp table lives for this connection's session and fixes the material set once,
        // because every detail query joins it.
        using(var create=new SqlCommand("CREATE TABLE #ProductMaterials(MalzemeId int NOT NULL PRIMARY KEY)",c,tx)){create.CommandTimeout=settings.CommandTimeoutSeconds;await create.ExecuteNonQueryAsync(ct);}
        // Inserting at most 251 ids lets the count tell 'over 250' apart without counting all
        // matches. With ActiveOnly, a material is kept when Aktif is null or nonzero.
        var scope=MaterialService.Scope(q,access,"m");q.CommandText="INSERT INTO #ProductMaterials SELECT TOP(251) m.MalzemeId FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND "+scope+" AND (@active=0 OR m.Aktif IS NULL OR m.Aktif<>0) AND (@from=N'' OR m.Kodu>=@from) AND (@to=N'' OR m.Kodu<=@to) AND (@cat=N'' OR m.Kategorikodu=@cat) AND (@sub=N'' OR m.AltKategorikodu=@sub) AND (@group=N'' OR m.GrupKodu=@group); SELECT COUNT(*) FROM #ProductMaterials";
        // Zero matches gives a 404 rule error and 251 gives 409. For example, a range matching 300
        // materials stops here before any detail query runs.
        var total=Convert.ToInt32(await q.ExecuteScalarAsync(ct)); if(total==0) throw new CardRuleException("Seçime uyan malzeme bulunamadı.",404); if(total>250) throw new CardRuleException("Seçim 250 malzemeyi aşıyor. Aralığı veya kategoriyi daraltınız.",409);
        var d=new MaterialProductAnalysisData();
        // Load selects every property of Malzeme from alias m, so each property name must be a
        // column of Malzemeler.
        d.malzemeler=await Load<Malzeme>(q,"dbo.Malzemeler m JOIN #ProductMaterials x ON x.MalzemeId=m.MalzemeId","m",ct,"ORDER BY m.Kodu,m.MalzemeId");
        // Warehouses are read for the whole company, not only those used by the selected
        // materials.
        d.ambarlar=await Query<MalzemeDetayliUrunAnalizAmbar>(q,"SELECT AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY RehberSira,AmbarKodu",ct);
        d.resimler=await Selected<MalzemeResimleri>(q,"MalzemeResimleri",ct);d.alternatifler=await Selected<MalzemeAlternatifKodlari>(q,"MalzemeAlternatifKodlari",ct);d.musteriKodlari=await Selected<MalzemeMusteriKodu>(q,"MalzemeMusteriKodu",ct);
        d.tedarikciler=await Selected<MalzemeTedarikciListesi>(q,"MalzemeTedarikciListesi",ct);d.fiyatlar=await Load<Fiyatlar>(q,"dbo.Fiyatlar m JOIN #ProductMaterials x ON x.MalzemeId=m.MalzemeId","m",ct,"WHERE m.SirketKodu=@company AND (m.Aktif IS NULL OR m.Aktif<>0)");
        // The material scope is reused for customers by turning 'm.[' into 'c.['. Restricted
        // callers also exclude the customer types in HiddenTypes, written as integer literals.
        var customerScope=scope.Replace("m.[","c.[");if(!access.Unrestricted&&access.HiddenTypes.Count>0)customerScope+=" AND c.Turu NOT IN("+string.Join(',', access.HiddenTypes.Select(x=>(int)x))+")";
        d.cariler=await Query<MalzemeDetayliUrunAnalizCari>(q,"SELECT c.CariId,c.Kodu,c.Adi FROM dbo.Cariler c WHERE c.SirketKodu=@company AND "+customerScope,ct);
        // A currency label is the central bank code when that code is non-empty, otherwise the
        // description or an empty string. TryAdd keeps the first row for a repeated id.
        q.CommandText="SELECT DovizTuru,MerkezBankasıKodu,Aciklama FROM dbo.Dovizturleri"; foreach(var r in await MaterialService.Read(q,ct)) { short id=Convert.ToInt16(r["DovizTuru"]); d.dovizler.TryAdd(id,Convert.ToString(r.GetValueOrDefault("MerkezBankasıKodu")) is {Length:>0}m?m:(Convert.ToString(r["Aciklama"])??""));} 
        // ROW_NUMBER per currency, ordered by Tarih descending, keeps only the latest rate row of
        // each currency.
        q.CommandText="SELECT DovizTuru,AlisKuru,SatisKuru FROM (SELECT DovizTuru,AlisKuru,SatisKuru,ROW_NUMBER() OVER(PARTITION BY DovizTuru ORDER BY Tarih DESC) rn FROM dbo.DovizKurlari WHERE SirketKodu=@company) k WHERE rn=1";
        // Only positive rates are stored, so a currency whose rate is zero gets no entry in that
        // dictionary.
        foreach(var r in await MaterialService.Read(q,ct)) { short id=Convert.ToInt16(r["DovizTuru"]); if ((Convert.ToDecimal(r["AlisKuru"]??0)) > 0) d.guncelKurAlis[id] = Convert.ToDecimal(r["AlisKuru"]); if ((Convert.ToDecimal(r["SatisKuru"]??0)) > 0) d.guncelKurSatis[id] = Convert.ToDecimal(r["SatisKuru"]); }
        // MovementScope adds its parameters to q and returns one condition, which the invoice,
        // dispatch, order, offer and stock queries all reuse.
        var mv=MaterialService.MovementScope(q,access);
        // Invoice lines skip documents flagged GizliBelge. They read both the line's and the
        // header's currency fields, with the header's under the Belge* aliases.
        d.faturalar=await Query<MalzemeDetayliUrunAnalizBelge>(q,"SELECT h.MalzemeId,h.Turu,h.Tarih,b.No,b.BelgeNo,h.Miktar,h.AnaMiktari,h.Brm,h.BrmFiyati,h.Net,h.DovizBirimFiyat,h.DovizKuru,h.DovizTuru,b.DovizKuru BelgeDovizKuru,b.DovizTuru BelgeDovizTuru,h.AmbarKodu,b.CariId FROM dbo.BelgeDetaylari h JOIN #ProductMaterials x ON x.MalzemeId=h.MalzemeId JOIN dbo.Belgeler b ON b.BelgeId=h.BelgeId AND b.SirketKodu=h.SirketKodu WHERE b.SirketKodu=@company AND ISNULL(b.GizliBelge,0)=0 AND h.Turu IN(1,2,3,4,6,7,8,9) AND "+mv,ct);
        // Dispatch lines of type 18 return only a quantity: AnaMiktari, else Miktar, else 0.
        d.irsaliyeler=await Query<MalzemeDetayliUrunAnalizBelge>(q,"SELECT h.MalzemeId,COALESCE(h.AnaMiktari,h.Miktar,0) Miktar FROM dbo.BelgeDetaylari h JOIN #ProductMaterials x ON x.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Turu=18 AND "+mv,ct);
        // Only open orders remain. For example, 10 ordered and 4 delivered stays, while 10 ordered
        // and 10 delivered is dropped.
        d.siparisler=await Query<MalzemeDetayliUrunAnalizBelge>(q,"SELECT h.MalzemeId,s.Turu,h.Tarih,h.No,s.IstenilenTeslimTarihi Termin,h.AmbarKodu,s.CariId,h.Miktar,h.GerceklesenMiktar,h.AnaMiktari,h.BrmFiyati,h.Net,h.DovizBirimFiyat,h.DovizKuru,h.DovizTuru,s.DovizKuru BelgeDovizKuru,s.DovizTuru BelgeDovizTuru FROM dbo.SiparisDetaylari h JOIN #ProductMaterials x ON x.MalzemeId=h.MalzemeId JOIN dbo.Siparisler s ON s.SiparisId=h.SiparisId AND s.SirketKodu=h.SirketKodu WHERE s.SirketKodu=@company AND s.Turu IN(1,2) AND ISNULL(h.Miktar,0)-ISNULL(h.GerceklesenMiktar,0)>0 AND "+mv,ct);
        d.teklifler=await Query<MalzemeDetayliUrunAnalizBelge>(q,"SELECT h.MalzemeId,h.Tarih,h.No,t.BelgeNo,t.CariId,h.Miktar,h.AnaMiktari,h.BrmFiyati,h.Net,h.DovizBirimFiyat,h.DovizKuru,h.DovizTuru,t.DovizKuru BelgeDovizKuru,t.DovizTuru BelgeDovizTuru,h.Aciklama FROM dbo.TeklifDetaylari h JOIN #ProductMaterials x ON x.MalzemeId=h.MalzemeId JOIN dbo.Teklifler t ON t.TeklifId=h.TeklifId AND t.SirketKodu=h.SirketKodu WHERE t.SirketKodu=@company AND t.Turu=1 AND "+mv,ct);
        // Stock is the sum of AnaMiktari times GirisCikisKodu for each material and warehouse up
        // to @now. For example, 10 with code 1 and 3 with code -1 gives 7.
        q.CommandText="SELECT h.MalzemeId,h.AmbarKodu,ISNULL(SUM(h.AnaMiktari*h.GirisCikisKodu),0) Balance FROM dbo.BelgeDetaylari h JOIN #ProductMaterials x ON x.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Tarih<=@now AND "+mv+" GROUP BY h.MalzemeId,h.AmbarKodu";
        // Warehouse keys ignore case, and a null warehouse code becomes the empty key.
        foreach(var r in await MaterialService.Read(q,ct)){int id=Convert.ToInt32(r["MalzemeId"]);if(!d.Stocks.TryGetValue(id,out var w))d.Stocks[id]=w=new(StringComparer.OrdinalIgnoreCase);w[Convert.ToString(r["AmbarKodu"])??""]=Convert.ToDecimal(r["Balance"]);}
        // For restricted callers, rows linked to a customer outside the visible cariler are
        // dropped, while rows with no customer stay. A price stays when its customer code is
        // empty, '*', or a visible code.
        if(!access.Unrestricted){var ids=d.cariler.Select(x=>x.CariId).ToHashSet();var codes=d.cariler.Select(x=>x.Kodu).ToHashSet(StringComparer.OrdinalIgnoreCase);d.faturalar.RemoveAll(r=>r.CariId.HasValue&&!ids.Contains(r.CariId.Value));d.siparisler.RemoveAll(r=>r.CariId.HasValue&&!ids.Contains(r.CariId.Value));d.teklifler.RemoveAll(r=>r.CariId.HasValue&&!ids.Contains(r.CariId.Value));d.tedarikciler.RemoveAll(r=>r.TedarikciCariId.HasValue&&!ids.Contains(r.TedarikciCariId.Value));d.fiyatlar.RemoveAll(r=>!string.IsNullOrEmpty(r.CariKodu)&&r.CariKodu!="*"&&!codes.Contains(r.CariKodu));}
        var pages=MaterialProductAnalysisRules.Calculate(d);await tx.CommitAsync(ct);return pages;
    }
    static Task<List<T>> Selected<T>(SqlCommand q,string table,CancellationToken ct) where T:new()=>Load<T>(q,"dbo.["+table+"] m JOIN #ProductMaterials x ON x.MalzemeId=m.MalzemeId","m",ct);
    /// <summary>
    /// Each public property of T becomes alias.[Name] in the column list. The suffix carries any
    /// WHERE or ORDER BY text.
    /// </summary>
    static Task<List<T>> Load<T>(SqlCommand q,string from,string alias,CancellationToken ct,string suffix="") where T:new()=>Query<T>(q,"SELECT "+string.Join(',',typeof(T).GetProperties().Select(p=>alias+".["+p.Name+"]"))+" FROM "+from+" "+suffix,ct);
    /// <summary>
    /// Maps each result column onto the property of T with the same name, ignoring case. Columns
    /// without a property and NULL values are skipped, so those properties keep their defaults.
    /// Other values are converted to the property type, or its underlying type for nullables, using
    /// invariant culture; byte[] values are assigned as read.
    /// </summary>
    static async Task<List<T>> Query<T>(SqlCommand q,string sql,CancellationToken ct) where T:new()
    {
        // The reader is disposed before returning, which frees the connection for the shared
        // command's next query.
        q.CommandText=sql;var list=new List<T>();await using var r=await q.ExecuteReaderAsync(ct);
        var props=typeof(T).GetProperties().ToDictionary(p=>p.Name,StringComparer.OrdinalIgnoreCase);
        while(await r.ReadAsync(ct)){var o=new T();for(int i=0;i<r.FieldCount;i++) if(!r.IsDBNull(i)&&props.TryGetValue(r.GetName(i),out var p)){var To=Nullable.GetUnderlyingType(p.PropertyType)??p.PropertyType;p.SetValue(o,To==typeof(byte[])?r.GetValue(i):Convert.ChangeType(r.GetValue(i),To,System.Globalization.CultureInfo.InvariantCulture));}list.Add(o);}return list;
    }
}
