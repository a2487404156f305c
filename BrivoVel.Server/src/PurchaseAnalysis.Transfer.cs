/*
 * Reads material cards and their general price rows into a purchase analysis report, and writes
 * new sales or purchase prices back from that report. Report stamps each row with a version built
 * by Version from the material's table columns and its type 0 and 1 prices. Transfer re-reads the
 * same data under update locks in one serializable transaction and rejects the whole batch if any
 * version differs. For each accepted line it deactivates the current general price, consumes a
 * number, saves the new price, may queue a label row and writes a business log entry, then runs
 * the optional reauthorize callback before committing.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Updates an authoritative card only after its revision and identity match.</summary>
sealed class PurchaseAnalysisStore(SqlConnection c,string company,int timeout,CustomerAccess access)
{
    Task<List<Dictionary<string,object?>>>Rows(SqlTransaction?t,string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(c,t,sql,timeout,ct,args);
    /// <summary>
    /// Inside a transaction the row is read WITH(UPDLOCK,HOLDLOCK), so it stays locked until
    /// commit. MaterialService.Scope adds the access filter to this command. A card that is
    /// missing, inactive, of type 4 or 6, or outside the caller's scope throws
    /// ErpAccessDeniedException, so "not found" and "not allowed" look the same to the caller.
    /// </summary>
    internal async Task<Dictionary<string,object?>>Material(int id,SqlTransaction? tx,CancellationToken ct){using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=timeout};var scope=MaterialService.Scope(q,access,"m");q.CommandText="SELECT * FROM dbo.Malzemeler m "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND m.Aktif=1 AND m.Turu NOT IN(4,6) AND "+scope;q.Parameters.AddWithValue("@id",id);q.Parameters.AddWithValue("@company",company);return (await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();}
    /// <summary>
    /// Reads both price types (0 sales, 1 purchase) ordered by ID, so the version string built from
    /// them has a stable order. Inside a transaction the rows are locked like the material.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>>Prices(int id,SqlTransaction? tx,CancellationToken ct)=>Rows(tx,"SELECT * FROM dbo.Fiyatlar "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE MalzemeId=@id AND SirketKodu=@company AND Turu IN(0,1) ORDER BY ID",ct,("@id",id),("@company",company));
    /// <summary>
    /// Joins the per-price versions with ';' and nests them next to the material version. A change
    /// to the card or to any of its type 0 or 1 prices yields a different value.
    /// </summary>
    internal static string Version(Dictionary<string,object?>material,List<Dictionary<string,object?>>prices)=>CardRecordValues.Version(new Dictionary<string,object?>{{"Material",CardRecordValues.Version(material)},{"Prices",string.Join(';',prices.Select(CardRecordValues.Version))}});
    internal async Task<int>Transfer(PurchaseAnalysisChange input,bool sales,int user,string actor,string department,ErpDatabaseSettings settings,CancellationToken ct,Func<Task>? reauthorize=null)
    {
        // An empty array passes this check; the transaction then commits nothing and returns 0.
        // Duplicate Ids are rejected, so each card is versioned and written once.
        if(input.Lines==null||input.Lines.Length>10000||input.Lines.Select(l=>l.Id).Distinct().Count()!=input.Lines.Length)throw new ArgumentException("Fiyat satırları geçersiz.");
        // No explicit rollback is written: leaving early through any exception disposes the
        // transaction without a commit, so the whole batch is undone.
        await using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // type follows the Fiyatlar Turu values that Report reads: 0 is the sales price, 1 is the
        // purchase price.
        int saved=0,type=sales?0:1;var store = new SqlMaterialPriceStore(settings, company);
        // Ascending Id order takes the row locks in a fixed order across batches.
        foreach(var line in input.Lines.OrderBy(l=>l.Id))
        {
            var material=await Material(line.Id,tx,ct);
            var prices=await Prices(line.Id,tx,ct);
            // The check runs before the type 5 skip, so a changed type 5 card still aborts the
            // batch.
            if(Version(material,prices)!=line.Version)throw new CardRuleException("Malzeme veya fiyatları değişti. Analizi yenileyin; hiçbir fiyat aktarılmadı.",409);
            if(Convert.ToInt32(material["Turu"])==5)continue;
            var amount=sales?line.Sales:line.Purchase;var vatIncluded=false;
            var vat=sales?line.SalesVat:line.PurchaseVat;
            // The net amount is tried first, then the VAT-inclusive one. Each positive candidate
            // runs the full deactivate, number and save sequence, so one line can save two prices
            // and add 2 to the returned count.
            foreach(var (candidate,candidateHasVat)in new[]{(amount,false),(vat,true)})
            {
            // A null rate counts as 0. A rate of -100 would make the divisor 1+rate/100 zero, so
            // it is rejected before division.
            if(candidate<=0)continue;var rate=Convert.ToDecimal(material[sales?"Kdv":"AlisKdv"]??0);if(1+rate/100==0)throw new CardRuleException("KDV oranı fiyat aktarımına uygun değil.",400);
            amount=candidate;vatIncluded=candidateHasVat;
            // Only the active general price of this type is retired: the one with '*' for every
            // customer code.
            await Rows(tx,"UPDATE dbo.Fiyatlar SET Aktif=0 WHERE MalzemeId=@id AND SirketKodu=@company AND Turu=@type AND Aktif=1 AND CariAltGrupKodu='*' AND CariGrupKodu='*' AND CariKodu='*'",ct,("@id",line.Id),("@company",company),("@type",type));
            var scope=new ErpNumberScope(company,user,department,1,100+type);
            // The scope's last argument is 100+type, so sales and purchase prices draw from
            // separate number series. Only a template with Mode "standard" is accepted.
            var number=(await ErpNumbering.Read(c,tx,scope,ct,true)).FirstOrDefault(n=>n.Mode=="standard")??throw new CardRuleException("ERP fiyat numara şablonu bulunamadı.",409);
            // The number is consumed inside the same transaction, so a rollback also releases it.
            await ErpNumbering.Consume(c,tx,scope,number.Mode,number.Id,number.Preview,ct);
            // A VAT-inclusive amount is stored net: rate 20 and 120 give Fiyat 120/1.2 = 100 with
            // KdvDahil true. The price is valid from 1 January of the current year to 9999-12-31
            // 23:59:59.
            var values=new Dictionary<string,object?>{{"No",number.Preview},{"Turu",type},{"Fiyat",vatIncluded?amount/(1+rate/100):amount},{"KdvDahil",vatIncluded},{"Aktif",true},{"Aciklama","Satınalma Analizden · "+actor+" · Web App"},{"BaslangicTarihi",new DateTime(DateTime.Today.Year,1,1)},{"BitisTarihi",new DateTime(9999,12,31,23,59,59)},{"BolumKodu",material["BolumKodu"]},{"OzelKodu",""},{"DovizTuru",1}};
            foreach(var f in new[]{"CariKodu","CariGrupKodu","CariAltGrupKodu"})values[f]="*";
            // Sales prices also carry the five customer special-code fields as '*'.
            if(sales)foreach(var f in new[]{"CariOzelKod1","CariOzelKod2","CariOzelKod3","CariOzelKod4","CariOzelKod5"})values[f]="*";
            var id=await store.Save(c,tx,line.Id,0,values,ct);saved++;
            // A label row is queued only for a net sales price when the request asks for
            // AutoLabels.
            if(sales&&!vatIncluded&&input.AutoLabels)
            {
                // The label is checked against the live table schema before it is written.
                var label=new Dictionary<string,object?>{{"MalzemeId",line.Id},{"Basildi",false},{"SirketNo",company},{"EklemeTarihi",DateTime.Now},{"BolumNo",department}};SqlRecordSchema.Validate(await SqlRecordSchema.Read(c,tx,"PerakendeMalzemeOtoEtiketBasim",timeout,ct),label,true);
                await SqlRecordWriter.Write(c,tx,"PerakendeMalzemeOtoEtiketBasim","Id",0,label,timeout,ct);
            }
            // The log entry is written in the same transaction and records the stored net price,
            // not the amount that was entered.
            await ErpBusinessLog.Write(c,tx,timeout,company,user,actor,3,4,id,$"Satınalma analizinden {(sales?"satış":"alış")} fiyatı aktarıldı",true,ct,details:ErpBusinessLog.Fields(("Malzeme",ErpBusinessLog.RecordName(material["Kodu"],material["Adi"])),("Fiyat (TL)",values["Fiyat"]),("KDV dahil",vatIncluded)));
            }
        }
        // The callback runs after all writes but before commit. If it throws, everything written
        // in this call is rolled back.
        if(reauthorize!=null)await reauthorize();
        await tx.CommitAsync(ct);return saved;
    }
    internal async Task<List<Dictionary<string,object?>>>Report(PurchaseAnalysisFilter filter,CancellationToken ct)
    {
        PurchaseAnalysisRules.Validate(filter);
        // Each XML list parameter puts its Materialize text at the front of the command, so its
        // rows table exists before the query body uses it. @orderFrom is forced to DateTime2 after
        // the loop.
        using var q=new SqlCommand{Connection=c,CommandTimeout=timeout};var materialScope=MaterialService.Scope(q,access,"m");var movementScope=MaterialService.MovementScope(q,access);q.CommandText=$"""
SELECT m.*,m.MalzemeId id,totals.Bakiye1,totals.ToplamAlim,totals.Acilis,totals.ToplamCikis,
 latest.Price SonAlisFiyati,latest.Tarih SonAlimTarihi,production.Price SonUretimdenGirisFiyati,
 purchase.Fiyat AlisFiyati,sales.Fiyat SatisFiyati,
 purchase.Fiyat*(1+m.AlisKdv/100) KdvliAlisFiyati,sales.Fiyat*(1+m.Kdv/100) KdvliSatisFiyati,
 pending.PurchaseAmount BekleyenSiparisAlimAna,pending.SalesAmount BekleyenSiparisSatisAna,pending.Reserved RezerveMiktarAna,
 safety.Amount GuvenliStokSeviyesi,
 (SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=m.MalzemeId AND BirimSira=1) Brm1Barkodu
FROM dbo.Malzemeler m
OUTER APPLY(SELECT SUM(h.AnaMiktari*h.GirisCikisKodu) Bakiye1,
 SUM(CASE WHEN h.Tarih>=@from AND h.Tarih<=@to AND h.Turu IN(1,6,11,16) THEN h.AnaMiktari END) ToplamAlim,
 SUM(CASE WHEN h.Turu=90 THEN h.AnaMiktari END) Acilis,
 SUM(CASE WHEN h.Tarih>=@from AND h.Tarih<=@to AND h.Turu IN(8,7,25,23) THEN h.AnaMiktari END) ToplamCikis
 FROM dbo.BelgeDetaylari h WHERE h.MalzemeId=m.MalzemeId AND h.SirketKodu=@company AND h.AmbarKodu IN(SELECT value FROM @warehouses_quantumRows xmlValues) AND {movementScope}) totals
OUTER APPLY(SELECT TOP(1) h.Net/CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END Price,h.Tarih FROM dbo.BelgeDetaylari h WHERE h.MalzemeId=m.MalzemeId AND h.SirketKodu=@company AND h.Turu=1 AND {movementScope} ORDER BY h.Tarih DESC,h.ID DESC) latest
OUTER APPLY(SELECT TOP(1) h.Net/CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END Price FROM dbo.BelgeDetaylari h WHERE h.MalzemeId=m.MalzemeId AND h.SirketKodu=@company AND h.Turu=26 AND {movementScope} ORDER BY h.Tarih DESC,h.ID DESC) production
OUTER APPLY(SELECT TOP(1) Fiyat FROM dbo.Fiyatlar WHERE MalzemeId=m.MalzemeId AND SirketKodu=@company AND Turu=1 AND Aktif=1 AND CariGrupKodu='*' AND CariAltGrupKodu='*' AND CariKodu='*' AND BaslangicTarihi<=@now AND BitisTarihi>=@now ORDER BY ID) purchase
OUTER APPLY(SELECT TOP(1) Fiyat FROM dbo.Fiyatlar WHERE MalzemeId=m.MalzemeId AND SirketKodu=@company AND Turu=0 AND Aktif=1 AND CariGrupKodu='*' AND CariAltGrupKodu='*' AND CariKodu='*' AND BaslangicTarihi<=@now AND BitisTarihi>=@now ORDER BY ID) sales
OUTER APPLY(SELECT SUM(CASE WHEN d.Turu=1 AND d.Tarih>=@orderFrom THEN d.AnaMiktari-CASE WHEN d.GerceklesenAnaMiktar>d.AnaMiktari THEN d.AnaMiktari ELSE d.GerceklesenAnaMiktar END END) PurchaseAmount,
 SUM(CASE WHEN d.Turu=2 AND d.Tarih>=@orderFrom THEN d.AnaMiktari-CASE WHEN d.GerceklesenAnaMiktar>d.AnaMiktari THEN d.AnaMiktari ELSE d.GerceklesenAnaMiktar END END) SalesAmount,
 SUM(CASE WHEN d.Turu=2 AND d.RezerveEdilsin=1 THEN d.AnaMiktari-CASE WHEN d.GerceklesenAnaMiktar>d.AnaMiktari THEN d.AnaMiktari ELSE d.GerceklesenAnaMiktar END END) Reserved
 FROM dbo.SiparisDetaylari d WHERE d.MalzemeId=m.MalzemeId AND d.SirketKodu=@company AND d.GirisCikisKodu<>0 {(access.Unrestricted?"":"AND (ISNULL(d.BolumKodu,'')='' OR d.BolumKodu IN(SELECT value FROM @orderDepartments_quantumRows xmlValues))")}) pending
OUTER APPLY(SELECT SUM(p.GuvenliStok) Amount FROM dbo.MalzemeAmbarParametreleri p JOIN dbo.MalzemeAmbarlari w ON w.ID=p.AmbarId AND w.SirketKodu=@company WHERE p.MalzemeId=m.MalzemeId AND w.AmbarKodu IN(SELECT value FROM @warehouses_quantumRows xmlValues)) safety
WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu NOT IN(4,6) AND {materialScope}
 AND (@codeFrom='' OR m.Kodu>=@codeFrom) AND (@codeTo='' OR m.Kodu<=@codeTo)
ORDER BY m.Kodu,m.MalzemeId
""";foreach(var(name,value)in new(string,object)[]{("@company",company),("@from",filter.From.ToDateTime(TimeOnly.MinValue)),("@to",filter.To.ToDateTime(new(23,59,59,99))),("@now",DateTime.Now),("@orderFrom",DateTime.Now.AddDays(-(double)filter.OrderPastDays)),("@warehouses",SqlXmlList.Serialize<string>(filter.Warehouses)),("@orderDepartments",SqlXmlList.Serialize<string>(access.Departments)),("@codeFrom",filter.CodeFrom??""),("@codeTo",filter.CodeTo??"")}){if(value is SqlXmlList.Parameter xml){q.Parameters.Add(name,System.Data.SqlDbType.Xml).Value=xml.Xml;q.CommandText=SqlXmlList.Materialize(name)+q.CommandText;}else q.Parameters.AddWithValue(name,value);}q.Parameters["@orderFrom"].SqlDbType=System.Data.SqlDbType.DateTime2;
        var rows=await SqlRowReader.Read(q,ct);var result=new List<Dictionary<string,object?>>();var materialFields=(await SqlRecordSchema.Read(c,null,"Malzemeler",timeout,ct)).Select(f=>Convert.ToString(f["name"])!).ToArray();
        // One query loads every in-scope type 0 and 1 price of the company, reusing all of q's
        // parameters, including those added by the scope. A lookup by MalzemeId then serves each
        // row without another round trip.
        var priceRows=await Rows(null,"SELECT p.* FROM dbo.Fiyatlar p JOIN dbo.Malzemeler m ON m.MalzemeId=p.MalzemeId AND m.SirketKodu=p.SirketKodu WHERE p.SirketKodu=@company AND p.Turu IN(0,1) AND "+materialScope+" ORDER BY p.ID",ct,q.Parameters.Cast<SqlParameter>().Select(p=>(p.ParameterName,p.Value!)).ToArray());var prices=priceRows.ToLookup(p=>Convert.ToInt32(p["MalzemeId"]));
        foreach(var row in rows)
        {
            // Category, subcategory and group are filtered here in memory, not in SQL.
            if(!Category(row["Kategorikodu"],filter.Category)||!Category(row["AltKategorikodu"],filter.Subcategory)||!Category(row["GrupKodu"],filter.Group))continue;
            // This version matches the one Transfer computes, as long as neither the card columns
            // nor its prices change in between.
            var material=materialFields.ToDictionary(field=>field,field=>row.GetValueOrDefault(field));row["version"]=Version(material,prices[Convert.ToInt32(row["id"])].ToList());
            // When no unit has the requested sequence, the first unit is used.
            var unit=InvoiceUnits.Read(row).SingleOrDefault(u=>u.Sequence==filter.Unit)??InvoiceUnits.Read(row)[0];row["Brm"]=unit.Name;row["Carpan"]=unit.Factor;row["BirimSira"]=unit.Sequence;
            // Missing or NULL aggregates, such as a card with no movements, count as 0.
            decimal n(string key)=>row.GetValueOrDefault(key)==null?0:Convert.ToDecimal(row[key]);
            var a=PurchaseAnalysisRules.Calculate(filter,unit.Factor,n("ToplamCikis"),n("Bakiye1"),n("GuvenliStokSeviyesi"),n("BekleyenSiparisAlimAna"),n("BekleyenSiparisSatisAna"),n("SonAlisFiyati"),n("SonUretimdenGirisFiyati"),n("SatisFiyati"));
            row["AylikOrtCikis"]=a.Monthly;row["Bakiye"]=a.Balance;row["StokGunu"]=a.StockDays;row["GuvenliStokEksigi"]=a.SafetyShortage;row["BekleyenSiparisAlim"]=a.PendingPurchase;row["BekleyenSiparisSatis"]=a.PendingSales;row["Oneri"]=a.Suggestion;row["AciklamaStok"]=a.StockNote;row["AciklamaFiyat"]=a.PriceNote;
            // Fields to be entered by the user start at 0 on every row.
            foreach(var key in new[]{"Siparis","YeniAlisFiyat","YeniSatisFiyat","YeniKdvliAlisFiyati","YeniKdvliSatisFiyati","KarlilikOrani"})row[key]=0m;
            result.Add(row);
        }
        return result;
    }
    /// <summary>
    /// A null raw value is compared as an empty string.
    /// </summary>
    internal static bool Category(object? raw,string? selected)
    {
        // Blank means all. Utility suffixes are percent/wildcard aliases, not literal product category characters.
        if(String.IsNullOrEmpty(selected))return true;var value=Convert.ToString(raw)??"";
        bool prefix=selected.Length>=2&&selected[^2] is '%' or '*';
        // In prefix mode every '*' and '%' is removed and the rest must start the value, compared
        // ordinally. Otherwise the whole value must equal selected exactly.
        return prefix?value.StartsWith(selected.Replace("*","").Replace("%",""),StringComparison.Ordinal):value==selected;
    }
}
