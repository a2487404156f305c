/*
 * Reads, edits and prints weighbridge weighing cards in dbo.KantarTartim for the active company,
 * and can mark cards as freight-invoiced or give them a counter-scale weight. Each change follows
 * one pattern. A client first reads a card together with a version, which is a SHA-256 hash of the
 * raw row. It later sends that version back, and the card is re-read under UPDLOCK/HOLDLOCK inside
 * the write transaction. A mismatch is rejected with 409 before anything is written. Field names
 * that reach SQL text come only from the fixed sets and the References table below. Each write
 * also adds a row to dbo.Log.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Kantar tartım kartı. Alanlar sunucu şema denetimiyle yazılır.
internal sealed class WeighbridgeStore
{
    /// <summary>
    /// Save parses each field by the set it belongs to: text fields, decimal fields, reference ids,
    /// or one of two named special fields. Any other field name is rejected.
    /// </summary>
    private static readonly HashSet<string> TextFields = new("No Aciklama SerbestCari SerbestMalzeme SerbestTasiyiciFirma SerbestTasiyiciPersonel TeslimYeri".Split(' '));
    private static readonly HashSet<string> DecimalFields = new("IlkTartimKg SonTartimKg KarsiKantarTartimi NakliyeFiyati NakliyeTutari".Split(' '));
    /// <summary>
    /// Maps each reference column of the card to its lookup table and key column. Global entries
    /// are queried without a SirketKodu filter. Lookup, Card and Save build their SQL identifiers
    /// from these entries only.
    /// </summary>
    private static readonly Dictionary<string, (string Table, string Key, bool Global)> References = new()
    {
        ["KantarId"]=("Kantarlar","Id",true),
        ["TasiyiciId"]=("TasiyiciPersoneller","Id",false),
        ["TasiyiciFirma"]=("TasiyiciFirma","Id",false),
        ["CariId"]=("Cariler","CariId",false),
        ["MalzemeId"]=("Malzemeler","MalzemeId",false),
        ["AmbarId"]=("MalzemeAmbarlari","ID",false),
        ["YerId"]=("KantarYerleri","Id",true)
    };
    private readonly FormMenu menu;
    private readonly ErpDatabaseSettings settings;
    /// <summary>
    /// A card is visible to the active company when its SirketKodu equals that company or is NULL
    /// or empty. Every card query adds this condition.
    /// </summary>
    internal const string CompanyScope = "(w.SirketKodu=@company OR w.SirketKodu IS NULL OR w.SirketKodu='')";

    public WeighbridgeStore(FormMenu menu,ErpDatabaseSettings settings){this.menu=menu;this.settings=settings;}

    /// <summary>
    /// The optimistic concurrency token is the uppercase hex SHA-256 of the JSON form of a raw
    /// `SELECT w.*` row. Any change to a column value changes the token. Callers must hash the raw
    /// row, not a joined row, or the tokens will never match.
    /// </summary>
    internal static string Version(Dictionary<string,object?> row)=>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(row, ErpDecimalJson.Report))));
    /// <summary>
    /// Every query goes through this helper, so each one uses the configured command timeout and
    /// the given parameters.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> Read(SqlConnection c,SqlTransaction? t,string sql,
        CancellationToken ct,params (string Name,object? Value)[] args)=>SqlRowReader.Read(c,t,sql,settings.CommandTimeoutSeconds,ct,args);

    /// <summary>
    /// In freight mode, AdiSoyadi is the carrier firm name, hideClosed filters on
    /// NakliyeFaturalandi instead of Kapandi, and true is passed to WeighbridgeRules.Net.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> List(string mode,bool hideClosed,CancellationToken ct)
    {
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        var rows=(await Read(c,t,$$"""
            SELECT w.*,w.Id id,k.KantarAdi,p.Plaka,p.Adi,p.Soyadi,p.Tel,
            {{(mode=="freight"?"f.Adi":"CONCAT(p.Adi,' ',p.Soyadi)")}} AdiSoyadi,
            f.Adi TasiyiciFirmaAdi,m.Adi Malzeme,cu.Adi CariHesap,d.No IrsaliyeNo,
            a.AmbarKodu,a.Adi AmbarAdi,y.Kodu YerKodu,y.Adi YerAdi,
            b.No NakliyeFaturaNo,b.Net NakliyeFaturaTutariKdvHaric,b.GenelToplam NakliyeFaturaTutari
            FROM dbo.KantarTartim w
            LEFT JOIN dbo.Kantarlar k ON k.Id=w.KantarId
            LEFT JOIN dbo.TasiyiciPersoneller p ON p.Id=w.TasiyiciId AND p.SirketKodu=@company
            LEFT JOIN dbo.TasiyiciFirma f ON f.Id=w.TasiyiciFirma AND f.SirketKodu=@company
            LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=w.MalzemeId AND m.SirketKodu=@company
            LEFT JOIN dbo.Cariler cu ON cu.CariId=w.CariId AND cu.SirketKodu=@company
            LEFT JOIN dbo.MalzemeFisleri d ON d.Id=w.IrsaliyeId AND d.SirketKodu=@company
            LEFT JOIN dbo.MalzemeAmbarlari a ON a.ID=w.AmbarId AND a.SirketKodu=@company
            LEFT JOIN dbo.KantarYerleri y ON y.Id=w.YerId
            LEFT JOIN dbo.Belgeler b ON b.BelgeId=w.NakliyeFaturaId AND b.SirketKodu=@company
            WHERE {{CompanyScope}} {{(hideClosed ? (mode=="freight" ? "AND ISNULL(w.NakliyeFaturalandi,0)=0":"AND ISNULL(w.Kapandi,0)=0") : "")}}
            ORDER BY w.Id
            """,ct,("@company",menu.SirketNo))).Select(r=>new Dictionary<string,object?>(r,StringComparer.Ordinal)).ToList();
        // Copies Id into the lowercase "id" key. The dictionary is rebuilt with ordinal comparison
        // just above, so the two keys are kept apart.
        foreach(var r in rows) r["id"]=r["Id"];
        // Versions are hashed from a second, unjoined `SELECT w.*` in the same transaction. This
        // makes them equal to what Raw returns when a later Command or Save checks the version.
        var keys=(await Read(c,t,"SELECT w.* FROM dbo.KantarTartim w WHERE "+CompanyScope,ct,("@company",menu.SirketNo))).ToDictionary(r=>Convert.ToInt32(r["Id"]),Version);
        // Adds computed fields for the list. KarsiTartimFark is the counter weight minus NetKg, so
        // 10,050 against a net of 10,000 gives 50. code falls back to Id when No is null, and name
        // falls back to the free-text driver when there is no plate.
        foreach(var r in rows){r["version"]=keys[Convert.ToInt32(r["Id"])];r["NetKg"]=WeighbridgeRules.Net(N(r,"IlkTartimKg"),N(r,"SonTartimKg"),mode=="freight");
        r["KarsiTartimFark"]=N(r,"KarsiKantarTartimi")-N(r,"NetKg");r["Saat"]=r["Tarih"] is DateTime d?d.ToString("HH:mm"):"";r["code"]=r["No"]??r["Id"];r["name"]=r["Plaka"]??r["SerbestTasiyiciPersonel"];}
        await t.CommitAsync(ct);return rows;
    }
    /// <summary>
    /// A missing key or a null value counts as 0. Strings are parsed with the invariant culture.
    /// </summary>
    private static decimal N(Dictionary<string,object?> row,string key)=>Convert.ToDecimal(row.GetValueOrDefault(key)??0,CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads one raw card. Inside a transaction the row is held with UPDLOCK/HOLDLOCK until commit,
    /// so it cannot change between the version check and the write. A card that does not exist and
    /// a card outside the company scope both raise the same access-denied error.
    /// </summary>
    private async Task<Dictionary<string,object?>> Raw(SqlConnection c,SqlTransaction? t,int id,CancellationToken ct)
    {
        var rows=await Read(c,t,$$"""SELECT w.* FROM dbo.KantarTartim w {{(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")}} WHERE w.Id=@id AND {{CompanyScope}}""",ct,("@id",id),("@company",menu.SirketNo));
        return rows.SingleOrDefault()??throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Runs in the caller's transaction, so the source card stays locked while the dispatch note is
    /// prepared from it.
    /// </summary>
    internal async Task<Dictionary<string,object?>> DispatchSource(SqlConnection c,SqlTransaction t,WeighbridgeDispatchReference source,CancellationToken ct)
    {
        var row=await Raw(c,t,source.Id,ct);
        if(Version(row)!=source.Version)throw new CardRuleException("Tartım fişi değişti. Kantar listesini yenileyerek irsaliyeyi yeniden hazırlayın.",409);
        return row;
    }

    /// <summary>
    /// Rebuilds the display labels and the selected lookup rows for each reference that holds a
    /// positive id. It uses the same projections as Lookup, so the client receives the same shape
    /// it gets from a search.
    /// </summary>
    internal async Task<object> Card(int id,CancellationToken ct)
    {
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        var row=await Raw(c,t,id,ct);var display=new Dictionary<string,object?>();var selections=new Dictionary<string,object?>();
        // References whose value is zero or missing are skipped. A referenced row that no longer
        // exists in scope is skipped too, and leaves no selection.
        foreach(var (field,spec) in References.Where(r=>N(row,r.Key)>0))
        {
            var (label,codeSql,extra)=LookupProjection(field);
            var values=await Read(c,t,$"""SELECT {spec.Key} id,{codeSql} code,{label} name{extra} FROM dbo.[{spec.Table}] WHERE {spec.Key}=@id {(spec.Global?"":"AND SirketKodu=@company")}""",ct,("@id",row[field]),("@company",menu.SirketNo));
            var selected=values.SingleOrDefault();if(selected is null)continue;selections[field]=selected;
            // The default arm serves YerId, the only key in References that is not named here.
            display[field switch{"KantarId"=>"KantarAdi","TasiyiciId"=>"AdiSoyadi","TasiyiciFirma"=>"TasiyiciFirmaAdi","CariId"=>"CariHesap","MalzemeId"=>"Malzeme","AmbarId"=>"AmbarAdi",_=>"YerAdi"}]=selected["name"];
            // The carrier lookup also projects Plaka, Adi, Soyadi and Tel through its extra
            // columns. They are copied so that Card shows the same values as List.
            if(field=="TasiyiciId")foreach(var k in new[]{"Plaka","Adi","Soyadi","Tel"})display[k]=selected[k];
            if(field=="AmbarId")display["AmbarKodu"]=selected["code"];if(field=="YerId")display["YerKodu"]=selected["code"];
        }
        // When the card has no IrsaliyeId or NakliyeFaturaId, the parameter is null, so the query
        // returns no row and the display value stays null.
        var ship=await Read(c,t,"SELECT d.No IrsaliyeNo FROM dbo.MalzemeFisleri d WHERE d.Id=@id AND d.SirketKodu=@company",ct,("@id",row.GetValueOrDefault("IrsaliyeId")),("@company",menu.SirketNo));display["IrsaliyeNo"]=ship.FirstOrDefault()?.GetValueOrDefault("IrsaliyeNo");
        var inv=await Read(c,t,"SELECT No NakliyeFaturaNo,Net NakliyeFaturaTutariKdvHaric,GenelToplam NakliyeFaturaTutari FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company",ct,("@id",row.GetValueOrDefault("NakliyeFaturaId")),("@company",menu.SirketNo));if(inv.FirstOrDefault() is {} meta)foreach(var value in meta)display[value.Key]=value.Value;
        var mixtures=await Read(c,t,"SELECT * FROM dbo.KantarTartimKarisim WHERE KantarTartimId=@id ORDER BY Id",ct,("@id",id));
        // The version is hashed from the same raw row as in List, so it can be passed straight to
        // Save or Command.
        await t.CommitAsync(ct);return new{row,display,selections,version=Version(row),mixtures};
    }
    /// <summary>
    /// Lists company invoices with Durumu=0 and Turu 1 or 4, the same filter that Command's link
    /// action requires. An empty search matches every such invoice.
    /// </summary>
    internal async Task<object> Invoices(string search,CancellationToken ct)
    {
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // One row more than 100 is requested only to detect that more exist. truncated is true
        // when 101 rows come back.
        var r=await Read(c,null,"""
            SELECT TOP(101) b.BelgeId id,b.No code,CONCAT(b.No,' · ',c.Adi) name,b.Tarih,b.Net,b.GenelToplam
            FROM dbo.Belgeler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=@company
            WHERE b.SirketKodu=@company AND b.Durumu=0 AND b.Turu IN(1,4)
            AND (@search='' OR CHARINDEX(@search,CONCAT(b.No,' ',c.Adi))>0) ORDER BY b.Tarih DESC,b.BelgeId DESC
            """,ct,("@company",menu.SirketNo),("@search",search));return new{items=r,truncated=r.Count>100};
    }
    /// <summary>
    /// Applies one action to 1 to 1000 distinct cards, all inside a single Serializable
    /// transaction. Either every card is updated and logged, or nothing is written.
    /// </summary>
    internal async Task<object> Command(WeighbridgeCommand input,CancellationToken ct)
    {
        if(input.Items is null || input.Items.Length is < 1 or > 1000 || input.Items.Any(i=>i is null||i.Id<=0)
            || input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Length)
            throw new CardRuleException("Geçerli tartım kayıtları seçin.");
        if(input.Action=="counter"&&input.Items.Length!=1)
            throw new CardRuleException("Karşı tartım için tek kayıt seçin.");
        bool counter=input.Action=="counter";
        decimal weight=counter?WeighbridgeRules.CounterWeight(input.Weight):0;
        // For the counter action no invoice state is used. For other actions WeighbridgeRules
        // decides the (invoiced, invoice id) pair that is written to every card.
        var state=counter?(false,0):WeighbridgeRules.InvoiceState(input.Action,input.InvoiceId);
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        // Cards are locked in ascending Id order, so concurrent commands take their row locks in
        // the same order. A card whose version no longer matches aborts the whole batch with 409.
        List<Dictionary<string,object?>> rows=[];foreach(var item in input.Items.OrderBy(i=>i.Id)){var row=await Raw(c,t,item.Id,ct);
            if(Version(row)!=item.Version)throw new CardRuleException("Tartım kaydı değişti. Listeyi yenileyin.",409);rows.Add(row);}
        if(input.Action=="link")
        {
            // The invoice row is locked, so it cannot be changed while the link is written.
            var invoice=await Read(c,t,"SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company AND Durumu=0 AND Turu IN(1,4)",
                ct,("@id",input.InvoiceId),("@company",menu.SirketNo));
            if(invoice.Count!=1)throw new CardRuleException("Aktif şirkete ait geçerli alış faturası seçin.");
            // This reuse check is not limited to the company. A link to an invoice already used by
            // any card needs ConfirmReuse.
            var used=await Read(c,t,$"""SELECT TOP(1) Id FROM dbo.KantarTartim WITH(UPDLOCK,HOLDLOCK) WHERE NakliyeFaturaId=@id""",
                ct,("@id",input.InvoiceId));
            if(used.Count>0&&!input.ConfirmReuse)throw new CardRuleException("Fatura daha önce nakliye ile eşleştirilmiş. Yeniden eşleştirmeyi onaylayın.",409);
        }
        foreach(var row in rows)
        {
            // A counter weight equal to the stored value after rounding to two decimals is
            // skipped, with no write and no log entry. updated still counts every selected card.
            int id=Convert.ToInt32(row["Id"]);if(counter&&Math.Round(N(row,"KarsiKantarTartimi"),2)==weight)continue;
            var user=menu.AktifKullanici.DisplayName+" · Web App";var vals=new Dictionary<string,object?>{["Duzenleyen"]=user,["DuzenlemeTarihi"]=DateTime.Now};
            if(counter)vals["KarsiKantarTartimi"]=weight;else{vals["NakliyeFaturalandi"]=state.Item1;vals["NakliyeFaturaId"]=state.Item2;}
            await SqlRecordWriter.Write(c,t,"KantarTartim","Id",id,vals,settings.CommandTimeoutSeconds,ct);
            await SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=DateTime.Now,["Header"]="Web App · Nakliye Takip",["Details"]=counter
                ?$"Web App · Karşı Kantar Tartımı · ID: {id} · Eski: {N(row,"KarsiKantarTartimi"):N2} · Yeni: {weight:N2}"
                :$"Web App · Nakliye fatura işlemi: {input.Action} · ID: {id} · Fatura: {state.Item2}",["KullaniciId"]=menu.AktifKullanici.Id,
                ["KullaniciAdiSoyadi"]=user,["SirketKodu"]=menu.SirketNo,["ModuleNo"]=19,["ProgramNo"]=3,["KayitId"]=id,["Degistirme"]=true,["Ekleme"]=false,["Silme"]=false},settings.CommandTimeoutSeconds,ct);
        }
        await t.CommitAsync(ct);return new{updated=rows.Count};
    }
    /// <summary>
    /// Numbering is keyed by company, user and department. A missing department becomes an empty
    /// string.
    /// </summary>
    private ErpNumberScope NumberScope=>new(menu.SirketNo,menu.AktifKullanici.Id,menu.BolumNo??"",19,3);
    /// <summary>
    /// Gathers the defaults for a new card. These are the standard-mode number series and a preview
    /// of the first one, the first warehouse by code, and the first active material with Ozelkod1
    /// 'KANTAR' and Turu&lt;5. It also returns the distinct non-blank delivery places already used
    /// by the company and every scale. canManual follows the admin flag.
    /// </summary>
    internal async Task<object> Editor(CancellationToken ct)
    {
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var numbers=await ErpNumbering.Read(c,null,NumberScope,ct);
        var wh=await Read(c,null,"SELECT TOP(1) ID id,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu,ID",ct,("@company",menu.SirketNo));
        var m=await Read(c,null,"SELECT TOP(1) MalzemeId id,Adi name FROM dbo.Malzemeler WHERE SirketKodu=@company AND Ozelkod1='KANTAR' AND Aktif=1 AND Turu<5 ORDER BY MalzemeId",ct,("@company",menu.SirketNo));
        var dest=await Read(c,null,"SELECT DISTINCT w.TeslimYeri name FROM dbo.KantarTartim w WHERE "+CompanyScope+" AND NULLIF(LTRIM(RTRIM(w.TeslimYeri)),'') IS NOT NULL ORDER BY w.TeslimYeri",ct,("@company",menu.SirketNo));
        var manual=numbers.Where(n=>n.Mode=="standard");
        return new{numbers=manual,canManual=menu.AktifKullanici.Admin,preview=manual.FirstOrDefault()?.Preview??"",
            scales=await Read(c,null,"SELECT Id id,KantarAdi name FROM dbo.Kantarlar ORDER BY Id",ct),warehouse=wh.FirstOrDefault(),material=m.FirstOrDefault(),deliveryPlaces=dest};
    }
    /// <summary>
    /// Returns fixed SQL fragments for the label, code and extra columns of each reference. These
    /// strings are placed straight into query text. An unknown field throws before any SQL is
    /// built.
    /// </summary>
    private static (string Label,string Code,string Extra) LookupProjection(string field)=>field switch
    {
        "KantarId"=>("KantarAdi","CONVERT(nvarchar(20),Id)",""),
        "TasiyiciId"=>("CONCAT(Adi,' ',Soyadi)","Plaka",",Dara,OnTanimliCariId,TckNo,Tel,Plaka,Adi,Soyadi"),
        "AmbarId"=>("Adi","AmbarKodu",""),"YerId" or "TasiyiciFirma" or "CariId"=>("Adi","Kodu",""),
        "MalzemeId"=>("Adi","Kodu",",Brm1 unit,Kategorikodu category,AltKategorikodu subcategory,Marka brand,Turu materialType"),
        _=>throw new CardRuleException("Seçim alanı geçersiz.")
    };
    /// <summary>
    /// field is checked against References, so table and key names never come from the caller.
    /// </summary>
    internal async Task<object> Lookup(string field,string search,int current,CancellationToken ct)
    {
        if(!References.TryGetValue(field,out var spec))throw new CardRuleException("Seçim alanı geçersiz.");
        var(label,code,extra)=LookupProjection(field);
        // Global kantar/yer referansları şirket filtresizdir.
        string active=field is "TasiyiciId" or "TasiyiciFirma" or "CariId" or "MalzemeId" or "YerId"?$"AND (Aktif=1 OR {spec.Key}=@current)":"";
        // Materials are also limited to Turu<5, except for the current one.
        if(field=="MalzemeId")active+=" AND (Turu<5 OR MalzemeId=@current)";
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var r=await Read(c,null,$"""SELECT TOP(101) {spec.Key} id,{code} code,{label} name{extra} FROM dbo.[{spec.Table}] WHERE {(spec.Global?"1=1":"SirketKodu=@company")} {active} AND (@search='' OR CHARINDEX(@search,CONCAT({code},' ',{label}))>0) ORDER BY {code},{spec.Key}""",ct,
            ("@search",search),("@company",menu.SirketNo),("@current",current));
        // A 101st row only sets truncated. The client receives at most 100 rows.
        return new{items=r.Take(100),truncated=r.Count>100};
    }
    /// <summary>
    /// Id 0 creates a card, a positive Id edits one, and a negative Id is rejected. Values hold
    /// only the fields being sent. Fields left out keep their stored values.
    /// </summary>
    internal async Task<object> Save(WeighbridgeSave input,CancellationToken ct)
    {
        if(input.Id<0 || input.Values is null)throw new CardRuleException("Tartım fişi geçersiz.");
        var values=new Dictionary<string,object?>();
        // Each field is parsed by the set it belongs to. Null text becomes "" and
        // VarisTeslimTarihi alone may be null. Parse, type and overflow errors all become a
        // CardRuleException that names the field.
        foreach(var(name,raw) in input.Values)try{values[name]=TextFields.Contains(name)?raw.GetString()??""
            :DecimalFields.Contains(name)?raw.Deserialize<decimal>(ErpDecimalJson.Api)
            :References.ContainsKey(name)?raw.GetInt32()
            :name=="NakliyeBedelsiz"?raw.GetBoolean()
            :name=="VarisTeslimTarihi"?(raw.ValueKind==JsonValueKind.Null?null:raw.GetDateTime())
            :throw new CardRuleException("Tartım alanı geçersiz: "+name);
        }catch(Exception ex) when(ex is FormatException or InvalidOperationException or OverflowException or JsonException){throw new CardRuleException("Tartım alanı geçersiz: "+name);}
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var previous=input.Id>0?await Raw(c,t,input.Id,ct):null;
        if(previous is not null&&Version(previous)!=input.Version)throw new CardRuleException("Tartım fişi değişti. Yeniden açın.",409);
        // merged is the stored row with the incoming values laid over it. It is used only for the
        // checks below. Only values is written, apart from the audit fields added later.
        var merged=previous is null?new Dictionary<string,object?>():new Dictionary<string,object?>(previous);
        foreach(var v in values)merged[v.Key]=v.Value;
        // A non-admin may not change a weight from its stored value, and for a new card the stored
        // value counts as 0. The one exception is an IlkTartimKg equal to the carrier's positive
        // tare sent with TasiyiciId in the same request. For example, with Dara 8,500, IlkTartimKg
        // 8500 is accepted.
        if(!menu.AktifKullanici.Admin)foreach(var f in new[]{"IlkTartimKg","SonTartimKg"})
            if(values.ContainsKey(f)&&Convert.ToDecimal(values[f])!=N(previous??new Dictionary<string,object?>(),f))
            {
                if(f=="IlkTartimKg"&&values.ContainsKey("TasiyiciId"))
                {
                    var personel=await Read(c,t,"SELECT Dara FROM dbo.TasiyiciPersoneller WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,
                        ("@id",Convert.ToInt32(merged.GetValueOrDefault("TasiyiciId")??0)),("@company",menu.SirketNo));
                    if(personel.Count==1&&N(personel[0],"Dara")>0&&N(personel[0],"Dara")==N(values,f))continue;
                }
                throw new ErpAccessDeniedException();
            }
        // Required fields are a scale, a carrier given as an id or free text, and a carrier firm
        // given as an id or free text. The weights must also give a non-zero net, and No may hold
        // at most 16 characters.
        if(N(merged,"KantarId")<=0)throw new CardRuleException("Kantar seçin.");
        if(N(merged,"TasiyiciId")<=0&&string.IsNullOrWhiteSpace(Convert.ToString(merged.GetValueOrDefault("SerbestTasiyiciPersonel"))))throw new CardRuleException("Taşıyıcı personel / araç seçin.");
        if(N(merged,"TasiyiciFirma")<=0&&string.IsNullOrWhiteSpace(Convert.ToString(merged.GetValueOrDefault("SerbestTasiyiciFirma"))))
            throw new CardRuleException("Taşıyıcı firma seçin.");
        if(WeighbridgeRules.Net(N(merged,"IlkTartimKg"),N(merged,"SonTartimKg"),false)==0)throw new CardRuleException("Kg bilgisi bulunamadı.");
        if(Convert.ToString(merged.GetValueOrDefault("No"))?.Length>16)throw new CardRuleException("Fiş numarası en fazla 16 karakter olabilir.");
        if(previous is not null)
        {
            // The mere presence of a weight, material or warehouse key triggers this check, even
            // when its value is unchanged. The check blocks cards that are already used by a
            // mixture record or a material slip.
            if(values.Keys.Any(k=>k is "IlkTartimKg" or "SonTartimKg" or "MalzemeId" or "AmbarId"))
            {
                var used=await Read(c,t,"""SELECT TOP(1) Id FROM dbo.KantarTartimKarisim WITH(UPDLOCK,HOLDLOCK) WHERE KantarTartimId=@id UNION ALL SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE KantarFisId=@id""",ct,("@id",input.Id));
                if(used.Count>0)throw new CardRuleException("Karışım üretimi bağlı tartımın ağırlık/malzeme/ambar değişikliği henüz web platformuna aktarılmadı. Diğer alanları ayrı kaydedebilirsiniz.",409);
            }
        }
        // Every positive reference id that is sent must exist in its table, within the company
        // unless the table is global. A zero or missing id is not checked.
        foreach(var (name,spec) in References)
        {
            if(!values.ContainsKey(name)||N(values,name)<=0)continue;
            bool changed=previous is null||N(previous,name)!=N(values,name);
            // Activity is required only when the value changes. For customer and material this
            // holds on any change, and for carrier, firm and place only on a new card. An existing
            // card can keep a reference that has since been made inactive.
            bool contraProtected=name is "CariId" or "MalzemeId"||(previous is null&&name is "TasiyiciId" or "TasiyiciFirma" or "YerId");
            string active=changed&&contraProtected?"AND Aktif=1":"";string strictAsset=changed&&name=="MalzemeId"?"AND Turu<5":"";
            var v=await Read(c,t,$"""SELECT [{spec.Key}] FROM dbo.[{spec.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{spec.Key}]=@id {(spec.Global?"":"AND SirketKodu=@company")} {active} {strictAsset}""",ct,("@id",Convert.ToInt32(values[name])),("@company",menu.SirketNo));
            if(v.Count!=1)throw new ErpAccessDeniedException();
        }
        // Free-text carrier and firm names are turned into ids. An existing record matching the
        // text by plate or name is reused, otherwise a new active record is inserted. The
        // resulting id overwrites any id sent for the same field, and this runs whenever merged
        // has text, on edits too.
        foreach(var(text,key,table,column) in new[]{("SerbestTasiyiciPersonel","TasiyiciId","TasiyiciPersoneller","Plaka"),("SerbestTasiyiciFirma","TasiyiciFirma","TasiyiciFirma","Adi")})
        {
            string value=Convert.ToString(merged.GetValueOrDefault(text))??"";
            if(value=="")continue;
            var existing=await Read(c,t,$"SELECT TOP(1) Id FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{column}]=@text AND SirketKodu=@company ORDER BY Id",ct,("@text",value),("@company",menu.SirketNo));
            if(existing.Count>0)values[key]=existing[0]["Id"];
            else
            {
                var serbest=new Dictionary<string,object?>{["Adi"]=value,["SirketKodu"]=menu.SirketNo,["Aktif"]=true};
                serbest[column]=value;
                if(key=="TasiyiciFirma")serbest["Kodu"]=value;
                values[key]=await SqlRecordWriter.Write(c,t,table,"Id",0,serbest,settings.CommandTimeoutSeconds,ct);
            }
        }
        var now=DateTime.Now;var user=menu.AktifKullanici.DisplayName+" · Web App";
        // A new card starts out not freight-invoiced and with invoice id 0. Creation time and the
        // user are stamped in every creation field.
        if(previous is null){values["SirketKodu"]=menu.SirketNo;values["Tarih"]=now;values["TartimYapan"]=user;values["Kaydeden"]=user;
            values["KayitTarihi"]=now;values["NakliyeFaturalandi"]=false;values["NakliyeFaturaId"]=0;}
        else
        {
            values["Duzenleyen"]=user;values["DuzenlemeTarihi"]=now;
            // The final-weighing time and user are restamped only when the final weight is
            // positive and differs from the stored one.
            if(N(merged,"SonTartimKg")>0&&N(merged,"SonTartimKg")!=N(previous,"SonTartimKg")){values["SonTartimTarih"]=now;values["SonTartimYapan"]=user;}
        }
        var schema=await SqlRecordSchema.Read(c,t,"KantarTartim",settings.CommandTimeoutSeconds,ct);
        // The values are checked against the live table schema just before the write. The flag
        // tells the check whether the row is new.
        SqlRecordSchema.Validate(schema,values,input.Id==0);
        int id=await SqlRecordWriter.Write(c,t,"KantarTartim","Id",input.Id,values,settings.CommandTimeoutSeconds,ct);
        if(previous is null)
        {
            // The number series are re-read inside the transaction. A series is consumed only when
            // the saved No equals a standard preview, so a manually typed number consumes none.
            var numbers=await ErpNumbering.Read(c,t,NumberScope,ct,true);
            var selected=numbers.FirstOrDefault(n=>n.Mode=="standard"&&n.Preview==Convert.ToString(values.GetValueOrDefault("No")));
            if(selected is not null)await ErpNumbering.Consume(c,t,NumberScope,selected.Mode,selected.Id,selected.Preview,ct);
        }
        await SqlRecordWriter.Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=now,["Header"]="Web App · Kantar Tartım Fişi",
            ["Details"]="Web App · Kantar Tartım Fişi · ID: "+id,["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=user,
            ["SirketKodu"]=menu.SirketNo,["ModuleNo"]=19,["ProgramNo"]=3,["KayitId"]=id,["Ekleme"]=previous is null,
            ["Degistirme"]=previous is not null,["Silme"]=false},settings.CommandTimeoutSeconds,ct);
        // Returns the id given by the write, which for a new card is the id of the inserted row.
        await t.CommitAsync(ct);return new{id};
    }
    /// <summary>
    /// Reads one card with its joined labels, outside any transaction, and wraps it as a
    /// single-table report data set.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(int id,CancellationToken ct)
    {
        if(id<=0)throw new CardRuleException("Önce bir tartım kaydı seçin.");
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var r=await Read(c,null,$"""
            SELECT w.Aciklama,w.Id,w.IlkTartimKg,w.KantarId,w.Kapandi,w.SonTartimKg,
                w.SonTartimTarih,w.SonTartimYapan,w.Tarih,w.TartimYapan,w.TasiyiciId,
                k.KantarAdi,p.Plaka,p.Soyadi,p.Adi,p.Tel,p.Adi+' '+p.Soyadi AdiSoyadi,
                w.SerbestCari,w.SerbestMalzeme,w.SerbestTasiyiciFirma,w.SerbestTasiyiciPersonel,
                m.Adi Malzeme,cu.Adi CariHesap,d.No IrsaliyeNo
            FROM dbo.KantarTartim w
            LEFT JOIN dbo.Kantarlar k ON k.Id=w.KantarId
            LEFT JOIN dbo.TasiyiciPersoneller p ON p.Id=w.TasiyiciId AND p.SirketKodu=@company
            LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=w.MalzemeId AND m.SirketKodu=@company
            LEFT JOIN dbo.Cariler cu ON cu.CariId=w.CariId AND cu.SirketKodu=@company
            LEFT JOIN dbo.MalzemeFisleri d ON d.Id=w.IrsaliyeId AND d.SirketKodu=@company
            WHERE w.Id=@id AND {CompanyScope}
            """,ct,("@id",id),("@company",menu.SirketNo));
        // A card that is missing or outside the scope raises the same access-denied error as Raw.
        if(r.Count!=1)throw new ErpAccessDeniedException();
        // Column types are given by name. The ids are int, the two weights decimal, Kapandi
        // boolean and the two timestamps date. Every other column, the joined labels included, is
        // typed as string.
        BrivoVel.Application.ReportDataColumn[] columns=[.. r[0].Keys.Select(name=>new BrivoVel.Application.ReportDataColumn(name,
                    name is "Id" or "KantarId" or "TasiyiciId" ? "int"
                    : name is "IlkTartimKg" or "SonTartimKg" ? "decimal"
                    : name == "Kapandi" ? "boolean"
                    : name is "Tarih" or "SonTartimTarih" ? "date"
                    : "string"))];
        return new("NewDataSet","Table1","XtraReportBosSerbestRapor",
            [new ReportDataTable("Table1",columns,r)]);
    }
}
