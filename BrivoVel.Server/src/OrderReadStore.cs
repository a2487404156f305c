/*
 * Reads sales and purchase order lists, order lines and record history from the company's ERP SQL
 * Server database, applying per-user access and price-visibility rules. Read is the core: it
 * validates a grid request, loads company and user flags from the system database, then sends one
 * batched statement that stages rows in temp tables and returns the count and totals, one page,
 * per-currency sums and per-month counts. Details, HistoryHeader, PendingMapOptions and
 * PendingConsole each call Read first, so its validation and access checks run before their own
 * queries. Columns missing from the live schema become typed NULLs and are reported as
 * unavailable.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class OrderReadStore(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is set. Read then
    /// returns an empty page after validation and opens no connection.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    internal async Task<InvoicePage> Read(string kind, OrderRequest request, CancellationToken ct, bool pendingConsole = false)
    {
        if (pendingConsole)
        {
            kind = "sales";
            request = new(1,100,"Tarih",false,null,request.Filters,request.From,request.To,"all",true,false,false);
        }
        var mode = OrderDocumentTypes.Get(kind);
        var columns = OrderScreen.Get(kind).Columns;
        if (pendingConsole)
        {
            HashSet<string> consoleFields = ["No", "Tarih", "CariKodu", "CariAdi", "IstenilenTeslimTarihi", "SevkDurumu", "Bolum", "PlasiyerAdi", "GenelToplam", "Aciklama", "Brut", "Isk", "Net", "Kdv", "DovizTuruYazi", "DovizGenelToplam"];
            columns = columns.Where(c => consoleFields.Contains(c.Field)).ToArray();
        }
        if (request.CommercialInvoice && kind != "sales") throw new ArgumentException("Commercial Invoice yalnız alınan siparişler içindir.");
        // Maps each grid field to the type GridFilters uses. "id" is added so a filter or sort on
        // the order id validates; Details and HistoryHeader depend on that filter.
        var fields = columns.ToDictionary(c=>c.Field,c=>c.Format is "number" ? "number" : "text");
        fields["id"]="number";
        if(request.Page<1 || request.Page>100000 || request.PageSize<1 || request.PageSize>100 || request.Search?.Length>100 || !fields.ContainsKey(request.Sort) ||
            request.From>request.To || request.To==DateOnly.MaxValue || request.Source is not ("all" or "mobile" or "erp")) throw new ArgumentException("Sipariş sorgusu geçersiz.");
        var filters=GridFilters.Parse(request.Filters,fields);
        // Date columns accept only empty, notEmpty, dateRanges, or eq/neq with a yyyy-MM-dd value.
        // For example, "gt" is rejected even with a well-formed date.
        foreach(var f in filters.Where(f=>columns.Any(c=>c.Field==f.Field&&c.Format=="date")))
        {
            if(f.Operator is not ("empty" or "notEmpty" or "dateRanges") && (!DateOnly.TryParseExact(f.Value,"yyyy-MM-dd",out _) || f.Operator is not ("eq" or "neq"))) throw new ArgumentException("Tarih filtresi geçersiz.");
        }
        if (Demo) return new([],0,true,null,[],[],new{pricesVisible=true,hiddenColumns=Array.Empty<string>(),row=false},[]);
        await menu.YukleAsync(ct);
        var user=menu.AktifKullanici;var access=await identities.CustomersAsync(user,menu.SirketNo,ct,mode.Program);
        if (request.CommercialInvoice && !await identities.CustomerPermission(user,"Oku",ct,ForeignTradeDocumentModes.Get("commercial").Code)) throw new ErpAccessDeniedException();
        bool hidePrices=false;bool ownOnly=false;bool hideUnapprovedMobile=false;
        // The system connection is disposed at the end of this block, before the company
        // connection opens. Company flags are read for every user. The price-hiding flag is read
        // only for non-admins. Zero or several matching rows deny access.
        using(var system=menu.SistemBaglantisiOlustur()){await system.OpenAsync(ct);
        var rows=await SqlRowReader.Read(system,null,"SELECT SiparisHerKullaniciKendiKaydiniGorsun,MobilBekleyenSiparislerOnaylamadanGorunmesin FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id));
        if(rows.Count!=1) throw new ErpAccessDeniedException();
        ownOnly=rows[0].GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true;
        hideUnapprovedMobile=rows[0].GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true;
        if(!user.Admin){rows=await SqlRowReader.Read(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id));if(rows.Count!=1) throw new ErpAccessDeniedException();hidePrices=rows[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true;}
        }
        // Sorting or filtering on a column that Price hides is refused outright. It is not run
        // against the NULL values those columns hold in #orders.
        if (columns.Any(c => c.Field == request.Sort && Price(c.SourceField)) || filters.Any(f => columns.Any(c => c.Field == f.Field && Price(c.SourceField)))) throw new ErpAccessDeniedException();
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        var schema=await Schema(connection,ct);
        // Maps source fields to SQL expressions. S reads Cariler (alias c), C reads Siparisler
        // (alias b), and E builds a lookup subquery. Status texts are fixed CASE labels, and the
        // closed-status label differs between sales and other kinds. DepoSevkDurumu counts
        // warehouse loadings only when DepoYuklemeFis has BelgeId; otherwise it is NULL.
        var source=new Dictionary<string,string>{["SiparisId"]="b.SiparisId",["CariKodu"]=S("Kodu"),["CariAdi"]=S("Adi"),["CariAdi2"]=S("Adi2"),
        ["CariIl"]=S("Il"),["CariIlce"]=S("Ilce"),["Efatura"]=S("Efatura"),["EIrsaliye"]=S("EIrsaliye"),["CariGrubu"]=S("GrupKodu"),["CariAltGrubu"]=S("AltGrupKodu"),
        ["DurumKodu"]=C("Durumu"),["DurumuYazi"]="CASE b.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END",["TurAdi"]="N'"+mode.Title+"'",
        ["SevkDurumu"]="CASE b.GerceklesmeDurumu WHEN 0 THEN N'Bekliyor' WHEN 1 THEN N'Tamamı Sevk Edildi' WHEN 2 THEN N'Kısmen Sevk Edildi' WHEN 3 THEN N'Onaylanmadı' WHEN 4 THEN N'"+(kind=="sales"?"Kapatıldı":"Sevk Kapatıldı.")+"' ELSE N'' END",
        ["Bolum"]=E("Bolumler","BolumKodu","BolumKodu","Adi",true),["Sube"]=E("CariSube","CariSubeId","CariSubeId","Adi",true),["PlasiyerAdi"]=E("Plasiyer","PlasiyerId","PlasiyerId","Adi",true),["DovizTuruYazi"]=E("Dovizturleri","DovizTuru","DovizTuru","MerkezBankasıKodu",false),
        ["IthalatNo"]=E("DisTicaretIthalatFisleri","Id","IthalatId","No",true),["IhracatNo"]=E("DisTicaretIhracatFisleri","Id","IhracatId","No",true),
        ["Yazdirildi"]="CASE WHEN b.YazdirlimaSayisi>0 THEN 1 ELSE 0 END",
        ["DepoSevkDurumu"]=V("DepoYuklemeFis","BelgeId")?"(SELECT CASE WHEN COUNT(*)>0 THEN CONVERT(nvarchar(20),COUNT(*))+N' Adet Sevk Var' ELSE N'Sevkiyat Yapılmamış!' END FROM dbo.DepoYuklemeFis d WHERE d.BelgeTuru IN(2,3) AND d.BelgeId=b.SiparisId AND d.SirketKodu=b.SirketKodu)":"NULL"};
        // id and customerId are always the first two columns. PendingConsole's projection and the
        // console SQL read them by these names.
        var unavailable=new List<string>();var selected=new List<string>{"b.SiparisId id","b.CariId customerId"};
        foreach(var c in columns)
        {
            // A field not in the map falls back to the Siparisler column of the same name. An
            // expression of "NULL" marks the field as unavailable. A column hidden by Price is not
            // marked unavailable when it exists.
            var expr=source.GetValueOrDefault(c.SourceField)??C(c.SourceField);if(expr=="NULL")unavailable.Add(c.Field);
            if(Price(c.SourceField)) expr="CAST(NULL AS decimal(28,6))";
            else if(expr=="NULL") expr=c.Format=="number"?"CAST(NULL AS decimal(28,6))":c.Format=="date"?"CAST(NULL AS datetime2)":"CAST(NULL AS nvarchar(500))";
            // Booleans become Evet, Hayır or empty text. Text columns are converted to
            // nvarchar(max), so search and text filters compare strings.
            if(c.Format=="boolean")expr=$"CASE WHEN {expr}=1 THEN N'Evet' WHEN {expr}=0 THEN N'Hayır' ELSE N'' END";else if(c.Format=="text")expr="CONVERT(nvarchar(max),"+expr+")";
            selected.Add(expr+" AS ["+c.Field+"]");
        }
        if(pendingConsole) selected.AddRange(PendingOrderConsoleSql.Geography(schema));
        // This single command carries every parameter of the batch, including those added by
        // Values, the grid filter and the search.
        using var count=new SqlCommand{Connection=connection,CommandTimeout=settings.CommandTimeoutSeconds};
        count.Parameters.AddWithValue("@company",menu.SirketNo);count.Parameters.AddWithValue("@type",mode.Type);
        // Only orders of the active company and mode type whose department exists in Bolumler are
        // included.
        string condition="b.SirketKodu=@company AND b.Turu=@type AND EXISTS(SELECT 1 FROM dbo.Bolumler bo WHERE bo.SirketKodu=b.SirketKodu AND bo.BolumKodu=b.BolumKodu)";
        condition+=ForeignTradeDocumentModes.OrderCondition(request.CommercialInvoice,kind,V("Siparisler","ProformaInvoice"));
        // Bulk conversion takes valid orders (Durumu 0) that are waiting or partly shipped (0 or
        // 2) and not merged.
        if (pendingConsole || request.PendingConversion) { if (kind != "sales") throw new ArgumentException("Toplu dönüşüm alınan siparişler içindir."); condition += " AND b.Durumu=0 AND b.GerceklesmeDurumu IN(0,2) AND ISNULL(b.Birlestirilmis,0)=0"; }
        if(!access.Unrestricted)
        {
            var departments=Values(access.Departments,"dep");var codes=Values(access.Codes,"code");
            // With no permitted departments the condition becomes 1=0, so a restricted user with
            // no departments sees nothing.
            condition+=" AND "+(departments.Length>0?"b.BolumKodu IN ("+departments+")":"1=0");
            // Both the order's and the customer's authority codes must be empty, NULL or
            // permitted. The customer comes from a LEFT JOIN, so an order with no matching
            // customer passes the c.YetkiKodu check.
            foreach(var field in new[]{"b.YetkiKodu","c.YetkiKodu"}) condition+=$" AND ({field} IS NULL OR {field}=N''{(codes.Length>0?$" OR {field} IN ({codes})":"")})";
            if(ownOnly){condition+=" AND (b.EkleyenKullaniciId=@user OR b.EkleyenKullaniciId IS NULL)";count.Parameters.AddWithValue("@user",user.Id);}
        }
        if(kind=="sales"){if(hideUnapprovedMobile)condition+=" AND (ISNULL(b.MobilSiparis,0)=0 OR b.Onaylandi=1)";if(request.HideMerged)condition+=" AND ISNULL(b.Birlestirilmis,0)=0";}
        if(request.Source!="all")condition+=request.Source=="mobile"?" AND b.MobilSiparis=1":" AND ISNULL(b.MobilSiparis,0)=0";
        // Captured before the date range, grid filters and search, so the monthly counts in the
        // batch cover all permitted orders in every month.
        var dateCondition=condition;
        if(request.From!=null){condition+=" AND b.Tarih>=@from";count.Parameters.AddWithValue("@from",request.From.Value.ToDateTime(TimeOnly.MinValue));}
        // The upper bound is exclusive at the next midnight. For example, To = day D gives b.Tarih
        // < D+1 00:00, which includes every time on D.
        if(request.To!=null){condition+=" AND b.Tarih<@to";count.Parameters.AddWithValue("@to",request.To.Value.AddDays(1).ToDateTime(TimeOnly.MinValue));}
        var filter=GridSqlFilters.Build(request.Filters,count,fields);
        // Date columns cannot be compared with N'', so the empty test is reduced to IS NULL. Every
        // reference is then wrapped in CONVERT(date,...) so eq compares whole days.
        foreach(var c in columns.Where(c=>c.Format=="date"))filter=filter.Replace($"([{c.Field}] IS NULL OR [{c.Field}]=N'')","([" +c.Field+"] IS NULL)").Replace("["+c.Field+"]","CONVERT(date,["+c.Field+"])");
        // CHARINDEX>0 is a substring match over No, BelgeNo, CariKodu, CariAdi and Aciklama joined
        // by spaces, with NULLs treated as empty.
        if(!string.IsNullOrWhiteSpace(request.Search)){filter+=" AND CHARINDEX(@search,COALESCE(No,N'')+N' '+COALESCE(BelgeNo,N'')+N' '+COALESCE(CariKodu,N'')+N' '+COALESCE(CariAdi,N'')+N' '+COALESCE(Aciklama,N''))>0";count.Parameters.AddWithValue("@search",request.Search);}
        // The offset is (Page-1)*PageSize; for example, page 3 with size 20 skips 40 rows. The
        // console asks for up to 50000 rows.
        count.Parameters.AddWithValue("@offset",(request.Page-1)*request.PageSize);count.Parameters.AddWithValue("@size", pendingConsole ? 50000 : request.PageSize);
        const string from=" FROM dbo.Siparisler b LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=b.SirketKodu WHERE ";
        var (pending,ownPricing) = pendingConsole ? PendingOrderConsoleSql.Lines(schema, access, hidePrices) : ("",false);
        count.CommandText=$"SELECT {string.Join(',',selected)} INTO #orders{from}{condition};SELECT * INTO #filtered FROM #orders WHERE {filter};SELECT COUNT(*),COALESCE(SUM(Brut),0),COALESCE(SUM(Isk),0),COALESCE(SUM(Net),0),COALESCE(SUM(Kdv),0),COALESCE(SUM(GenelToplam),0) FROM #filtered;SELECT * FROM #filtered ORDER BY [{request.Sort}] {(request.Descending?"DESC":"ASC")},id OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY;SELECT DovizTuruYazi currency,COUNT(*) count,COALESCE(SUM(DovizGenelToplam),0) amount,COALESCE(SUM(GenelToplam),0) localAmount FROM #filtered GROUP BY DovizTuruYazi;SELECT YEAR(b.Tarih) [year],MONTH(b.Tarih) [month],COUNT(*) [count]{from}{dateCondition} AND b.Tarih IS NOT NULL GROUP BY YEAR(b.Tarih),MONTH(b.Tarih);{pending}";
        using var reader=await count.ExecuteReaderAsync(ct);await reader.ReadAsync(ct);var total=reader.GetInt32(0);
        // More than 50000 open orders gives a 409 error instead of a partial console.
        if(pendingConsole&&total>50000)throw new CardRuleException("Açık sipariş sayısı 50.000 sınırını aşıyor. Kısmi konsol gösterilmedi; Alınan Siparişler rehberini kullanın.",409,null);
        object? totals=hidePrices ? null : new{brut=reader.GetDecimal(1),isk=reader.GetDecimal(2),net=reader.GetDecimal(3),kdv=reader.GetDecimal(4),genel=reader.GetDecimal(5)};
        await reader.NextResultAsync(ct);var items=await SqlInvoiceReader.Rows(reader,ct);
        await reader.NextResultAsync(ct);var currencies=await SqlInvoiceReader.Rows(reader,ct);if(hidePrices)currencies.Clear();
        await reader.NextResultAsync(ct);var counts=await SqlInvoiceReader.Rows(reader,ct);
        if(pendingConsole){await reader.NextResultAsync(ct);await PendingOrderConsoleSql.Measures(reader,items,ownPricing,hidePrices,ct);}
        // hiddenColumns lists every column Price hides. Callers read pricesVisible back from this
        // anonymous object by serializing it.
        return new(items,total,false,totals,currencies,unavailable,new{pricesVisible=!hidePrices,hiddenColumns=columns.Where(c=>Price(c.SourceField)).Select(c=>c.Field).ToArray(),row=false},counts);
        string Values(IReadOnlyList<string> values,string prefix)
        {
            // More than 500 values deny access. Each value becomes its own parameter; for example,
            // departments ["A","B"] become "@dep0,@dep1".
            if(values.Count>500)throw new ErpAccessDeniedException();
            return string.Join(',',values.Select((v,i)=>{var p="@"+prefix+i;count.Parameters.AddWithValue(p,v);return p;}));
        }
        bool V(string table,string field)=>schema.GetValueOrDefault(table)?.Contains(field)==true;
        string C(string field)=>V("Siparisler",field)?$"b.[{field}]":"NULL";
        string S(string field)=>V("Cariler",field)?$"c.[{field}]":"NULL";
        // A correlated TOP(1) lookup that returns NULL when the table key, the value column or the
        // order's foreign column is missing. scoped also matches the company.
        string E(string table,string key,string foreign,string value,bool scoped=true)=>V(table,key)&&V(table,value)&&V("Siparisler",foreign)?$"(SELECT TOP(1) l.[{value}] FROM dbo.[{table}] l WHERE l.[{key}]=b.[{foreign}]{(scoped?" AND l.SirketKodu=b.SirketKodu":"")})":"NULL";
        // A field is hidden when the user's price flag is set and the field is in PriceFields.
        // Maliyet and KarZarar are hidden for every non-admin.
        bool Price(string field)=>(hidePrices&&PriceFields.Contains(field))||(!user.Admin&&(field=="Maliyet"||field=="KarZarar"));
    }
    /// <summary>
    /// The names from SqlInvoiceReader.Sensitive plus these extra field names, matched
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> PriceFields=new(SqlInvoiceReader.Sensitive,StringComparer.OrdinalIgnoreCase){"TevfikatTutar","DovizBirimFiyat","DovizGenelTutar","IskTutari","KdvOran","TevfikatPay","TevfikatPayda"};
    /// <summary>
    /// A table-to-columns snapshot of the dbo schema, case-insensitive on both levels, queried with
    /// a fixed 30-second timeout.
    /// </summary>
    private static async Task<Dictionary<string,HashSet<string>>> Schema(SqlConnection connection,CancellationToken ct)=>(await SqlRowReader.Read(connection,null,"SELECT TABLE_NAME tableName,COLUMN_NAME columnName FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=N'dbo'",30,ct)).GroupBy(r=>(string)r["tableName"]).ToDictionary(g=>g.Key,g=>g.Select(r=>(string)r["columnName"]).ToHashSet(StringComparer.OrdinalIgnoreCase),StringComparer.OrdinalIgnoreCase);
    internal async Task<object> Details(string kind,int id,CancellationToken ct)
    {
            if(id<=0)throw new ArgumentException("Sipariş seçin.");
            // Read with an id eq filter acts as the access gate. If the order is outside the
            // user's scope, no row comes back and access is denied.
            var page=await Read(kind,new(1,1,"Tarih",false,null,JsonSerializer.Serialize(new[]{new GridFilter("id","eq",id.ToString())}),null,null,"all",false,false,false),ct);
            if(page.Items.Count!=1)throw new ErpAccessDeniedException();
            var hidePrices=!JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean();
            using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
            var schema=await Schema(connection,ct);
            var columns=OrderScreen.Detail(kind).Columns;var unavailable=new List<string>();
            var selected=new List<string>{"d.ID id"};
            foreach(var column in columns)
            {
                // Material code and name come from the joined Malzemeler row. SevkEdilenMiktar
                // clamps negative quantities to zero; for example, -3 shows as 0.
                var expression=column.SourceField switch{
                    "MalzemeKodu"=>"m.Kodu","MalzemeAdi"=>"m.Adi",
                    "SevkEdilenMiktar"=>"CASE WHEN d.GerceklesenMiktar<0 THEN 0 ELSE d.GerceklesenMiktar END",
                    "SevkMiktar"=>"d.GerceklesenMiktar",
                    _=>schema.GetValueOrDefault("SiparisDetaylari")?.Contains(column.SourceField)==true?"d.["+column.SourceField+"]":"NULL"};
                if(expression=="NULL")unavailable.Add(column.Field);
                if(hidePrices&&PriceFields.Contains(column.SourceField))expression="CAST(NULL AS decimal(28,6))";
                selected.Add(expression+" AS ["+column.Field+"]");
            }
            var lines=await SqlRowReader.Read(connection,null,"SELECT TOP(5001) "+string.Join(',',selected)+" FROM dbo.SiparisDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SiparisId=@id AND d.SirketKodu=@company AND d.Turu=@type ORDER BY d.ID",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",menu.SirketNo),("@type",OrderDocumentTypes.Get(kind).Type));
            if(lines.Count>5000)throw new ArgumentException("Sipariş 5.000 kalemi aşıyor; kısmi önizleme gösterilmedi.");
            return new{header=page.Items[0],lines,columns,unavailableFields=unavailable,capabilities=page.Capabilities};
    }
    private async Task<Dictionary<string,object?>> HistoryHeader(string kind,int id,CancellationToken ct)
    {
        if(id<=0)throw new ArgumentException("Sipariş seçin.");
        var page=await Read(kind,new(1,1,"Tarih",false,null,JsonSerializer.Serialize(new[]{new GridFilter("id","eq",id.ToString())}),null,null,"all",false,false,false),ct);
        // History requires both that the order is visible through Read and that prices are visible
        // to the user.
        if(page.Items.Count!=1||!JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean())throw new ErpAccessDeniedException();
        using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
        // Returns the creating and editing users and times. A missing row denies access.
        var header=(await SqlRowReader.Read(connection,null,"SELECT EkleyenKullaniciAdiSoyadi,EklemeZamani,DuzeltenKullaniciAdiSoyadi,DuzeltmeZamani FROM dbo.Siparisler WHERE SiparisId=@id AND SirketKodu=@company AND Turu=@type",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",menu.SirketNo),("@type",OrderDocumentTypes.Get(kind).Type))).SingleOrDefault();
        return header??throw new ErpAccessDeniedException();
    }
    internal async Task<object> RecordInfo(string kind,int id,int page,string? search,CancellationToken ct)
    {
        var header=await HistoryHeader(kind,id,ct);
        using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The header from HistoryHeader is passed into the history reader.
        return await SqlDocumentHistory.Read(connection,menu.SirketNo,3,2,id,page,search,header,settings.CommandTimeoutSeconds,ct,null,null);
    }
    internal async Task<InvoiceRecordDetail> RecordDetail(string kind,int id,int logId,CancellationToken ct)
    {
        // The header is discarded; the call only runs the visibility and price checks.
        await HistoryHeader(kind,id,ct);
        using var connection=menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await SqlDocumentHistory.Detail(connection,menu.SirketNo,3,2,id,logId,menu.AktifKullanici.Admin,
            $"/api/orders/{kind}/{id}/record-info/{logId}/html",settings.CommandTimeoutSeconds,ct,null,null);
    }

    internal async Task<object> PendingMapOptions(IErpEditionLicense edition,Func<string> frame,CancellationToken ct)
    {
        // The Read call runs validation and, outside demo mode, the access checks before any map
        // information is returned.
        await Read("sales",new(1,1,"Tarih",false,null,null,null,null,"all",true,false,false),ct);
        if(Demo)return new{available=false,mapKey="",frameUrl="",message="Örnek ortamda nokta haritası bağlı değil."};
        if(!edition.Professional())return new{available=false,mapKey="",frameUrl="",message="Nokta haritası Professional sürüm gerektirir. İl haritası ve analizler kullanılabilir."};
        var key=await ErpMapCompanySettings.Read(menu,settings,ct);
        // A key is only available when it is non-empty. frame is called only in that case.
        return new{available=key.Length>0,mapKey=key,frameUrl=key.Length>0?frame():"",message=key.Length>0?"Cari/şube kartlarında kayıtlı konumlar. Otomatik adres sorgusu yapılmaz.":"Şirketin Google Harita Web Anahtarı tanımlı değil. İl haritası ve tüm analizler kullanılabilir."};
    }
    internal async Task<object> PendingConsole(CancellationToken ct,DateOnly? from=null,DateOnly? to=null,string? shipping=null)
    {
        // shipping may be null, all, waiting or partial. waiting and partial become an eq filter
        // on the SevkDurumu label that the SQL produces.
        if(shipping is not null and not ("all" or "waiting" or "partial"))throw new ArgumentException("Sipariş sevk durumu geçersiz.");
        var filter=shipping is "waiting" or "partial"?JsonSerializer.Serialize(new[]{new GridFilter("SevkDurumu","eq",shipping=="waiting"?"Bekliyor":"Kısmen Sevk Edildi")}):null;
        var page=await Read("sales",new(1,50,"Tarih",false,null,filter,from,to,"all",true,false,false),ct,true);
        foreach(var row in page.Items)
        {
            var code=Convert.ToString(row.GetValueOrDefault("SectorCode"));
            // The sector label comes from CustomerSectorOptions when the code matches. Otherwise
            // the row's own SectorName is used, or an empty string.
            row["SectorName"]=CustomerSectorOptions.All.FirstOrDefault(s=>s.Value==code)?.Label??Convert.ToString(row.GetValueOrDefault("SectorName"))??"";
        }
        var fields=new[]{"id","customerId","No","Tarih","CariKodu","CariAdi","IstenilenTeslimTarihi","SevkDurumu","Bolum","PlasiyerAdi","GenelToplam","Aciklama","branchId","BranchName","City","District","RegionCode","Region","SectorCode","SectorName","Latitude","Longitude","MeasuresAvailable","PendingNet","NetKg","GrossKg","VolumeM3","PendingLines","MissingNet","MissingNetKg","MissingGrossKg","MissingVolume","Categories"};
        // Projects each row onto a fixed field list. Keys missing from a row become null.
        var rows=page.Items.Select(row=>fields.ToDictionary(key=>key,key=>row.GetValueOrDefault(key))).ToArray();
        var pricesVisible=JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean();
        // workingDate is today's date in Turkey Standard Time as yyyy-MM-dd. generatedAt is UTC.
        return new{rows,query=new{from,to,shipping=shipping??"all"},page.Total,page.Demo,pricesVisible,page.UnavailableFields,workingDate=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Turkey Standard Time").ToString("yyyy-MM-dd"),generatedAt=DateTimeOffset.UtcNow};
    }
}
