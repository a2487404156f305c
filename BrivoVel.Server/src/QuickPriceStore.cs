/*
 * Serves a quick price grid. It reads active materials together with their latest purchase unit
 * cost and their price rows, builds one display value per price column, and writes edited prices
 * back. List and Context feed the client, and each listed row carries a version string that
 * Version builds from the material and its price rows. Save needs that version and the Scope token
 * returned by List. It rereads every changed material under a serializable transaction with update
 * locks and refuses the whole batch if either token differs. Otherwise it updates card prices,
 * updates or creates price records, and writes one log row per material.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class QuickPriceStore(SqlConnection c, ErpDatabaseSettings settings, PriceRecordContext context)
{
    readonly SqlConnection conn=c; readonly ErpDatabaseSettings settings=settings; readonly PriceRecordContext context=context;
    /// <summary>
    /// Ties a list to the caller's context and to this program. Save answers a payload carrying a
    /// different token with 409, so a list opened under another company or user cannot be saved.
    /// </summary>
    internal string Scope=>CardRecordValues.Version(new Dictionary<string,object?>{["context"]=context.Scope(0),["program"]="1-2-10"});
    internal Task<List<Dictionary<string,object?>>> Rows(string sql,SqlTransaction? t,CancellationToken ct,params(string N,object? V)[] args)
    =>SqlRowReader.Read(conn,t,sql,settings.CommandTimeoutSeconds,ct,args);
    /// <summary>
    /// Passing a transaction adds UPDLOCK,HOLDLOCK, so the rows read stay locked until commit.
    /// Passing id narrows the query to one material; an inactive material or one outside the access
    /// predicate yields no row. SonAlisGirisFiyati is the Net of the newest matching document line
    /// divided by its AnaMiktari, with 1 used when that quantity is zero: Net 120 over 4 gives 30,
    /// and over 0 gives 120.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> Materials(SqlTransaction? t,int? id,CancellationToken ct)
    {
        await using SqlCommand q=new SqlCommand{Connection=conn,Transaction=t,CommandTimeout=settings.CommandTimeoutSeconds};
        string predicate=MaterialService.Scope(q,context.Access,"m");
        q.CommandText=$@"SELECT m.MalzemeId AS id,m.MalzemeId,m.Kodu,m.Adi,m.Brm1,m.Kategorikodu,m.AltKategorikodu,m.Turu,m.Aktif,m.Kdv,m.AlisKdv,m.FiyatS1,m.FiyatA1,
(SELECT TOP(1) d.Net/CASE WHEN d.AnaMiktari=0 THEN 1 ELSE d.AnaMiktari END FROM dbo.BelgeDetaylari d
WHERE d.MalzemeId=m.MalzemeId AND d.Turu IN(1,26,90) AND d.GirisCikisKodu=1 ORDER BY d.Tarih DESC) AS SonAlisGirisFiyati
FROM dbo.Malzemeler m {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE m.SirketKodu=@company AND {predicate}
AND m.Aktif=1 AND m.Turu IN(0,1,2,3,4,7,8,9,10) {(!id.HasValue?"":"AND m.MalzemeId=@id")} ORDER BY m.Kodu,m.MalzemeId";
        q.Parameters.AddWithValue("@company",context.Company); if(id.HasValue)q.Parameters.AddWithValue("@id",id);
        return await MaterialService.Read(q,ct);
    }
    /// <summary>
    /// Reads every price row of the company, or of one material when material is set, ordered by
    /// ID. Inside a transaction the rows are locked as in Materials.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Prices(SqlTransaction? t,CancellationToken ct,int? material=null)
    =>Rows($"SELECT * FROM dbo.Fiyatlar {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company {(!material.HasValue?"":"AND MalzemeId=@material")} ORDER BY ID",t,ct,("@company",context.Company),("@material",material));
    /// <summary>
    /// Price rows are sorted by ID and added under "price-&lt;ID&gt;" keys to a copy of the
    /// material. The result therefore does not depend on row order, yet it changes whenever any
    /// material column or any price row changes. The caller's dictionary is left untouched.
    /// </summary>
    internal static string Version(Dictionary<string,object?> material,IEnumerable<Dictionary<string,object?>> prices)
    {
        var m=new Dictionary<string,object?>(material);
        foreach(var p in prices.OrderBy(x=>QuickPriceRules.Number(x,"ID"))) m["price-"+p["ID"]?.ToString()]=CardRecordValues.Version(p);
        return CardRecordValues.Version(m);
    }
    internal async Task<object> Context(CancellationToken ct)
    {
        var choices=await new FixedPriceStore(conn,settings,context).Choices(ct);
        var warehouses=await Rows("SELECT AmbarKodu AS code,Adi AS name,Ozelkod1,Ozelkod2 FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY Ozelkod2,AmbarKodu",null,ct,("@company",context.Company));
        var rates=new Dictionary<string,string>();
        // Today's rates for currency codes 2, 3 and 5 are stored under FiyatUsd, FiyatEur and
        // FiyatGbp as invariant-culture strings, so the decimal separator is always a dot.
        foreach(var row in new[]{("FiyatUsd",2),("FiyatEur",3),("FiyatGbp",5)}) rates[row.Item1]=(await ErpCurrencyRateReader.Read(conn,null,context.Company,row.Item2,DateTime.Today,false,10,settings.CommandTimeoutSeconds,ct)).Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new{scope=Scope,choices,warehouses,rates};
    }
    internal async Task<object> List(QuickPriceOptions options,CancellationToken ct)
    {
        QuickPriceRules.Validate(options);
        // The warehouse selection is checked before any data is read, and outside any transaction.
        await Warehouses(options,null,ct);
        var materials=await Materials(null,null,ct);
        IEnumerable<Dictionary<string,object?>> selected=materials;
        if(options.Categories?.Length>0)selected=selected.Where(m=>options.Categories.Contains(QuickPriceRules.Text(m,"Kategorikodu")??""));
        // Duplicate codes keep their first position, the result follows the requested order, and
        // materials with other codes are dropped. For example, codes B, A, B list B before A.
        if(options.Codes?.Length>0) { var order=options.Codes.Distinct().Select((code,i)=>(code,i)).ToDictionary(p=>p.code,p=>p.i); selected=selected.Where(m=>order.ContainsKey(QuickPriceRules.Text(m,"Kodu")??"")).OrderBy(m=>order[QuickPriceRules.Text(m,"Kodu")??""]); }
        var pricesAll=await Prices(null,ct);
        // The lookup gives an empty group for a material without price rows, so Version and column
        // selection still work for it.
        var prices=pricesAll.ToLookup(p=>Convert.ToInt32(p["MalzemeId"]));
        var now=System.DateTime.Now;
        // Each item is a copy of the material plus its version and, for every column, the selected
        // price converted for display. Type 0 columns use the sales VAT and other columns the
        // purchase VAT. A column with no matching price is null. Decimals are then turned into
        // invariant strings.
        return new{scope=Scope,items=selected.Select(m=>{var row=new Dictionary<string,object?>(m);var mine=prices[Convert.ToInt32(m["id"])];row["version"]=Version(m,mine);foreach(var col in QuickPriceRules.Columns){var p=QuickPriceRules.Select(mine,col,options,now);row[col.Field]=p==null?null:QuickPriceRules.Display(QuickPriceRules.Number(p,"Fiyat"),QuickPriceRules.Number(m,col.Type==0?"Kdv":"AlisKdv"),col.Type==0?options.SalesVat:options.PurchaseVat);}foreach(var key in row.Keys.ToArray())if(row[key]is decimal value)row[key]=value.ToString(System.Globalization.CultureInfo.InvariantCulture);return row;}).ToArray()};
    }
    async Task Warehouses(QuickPriceOptions options,SqlTransaction? t,CancellationToken ct)
    {
        // The web client can tamper with payloads, so destination selection is not trusted.
        if(options.AllWarehouses||options.Warehouses is not {Length:>0})return;
        // HOLDLOCK keeps the warehouse set fixed for the rest of the Save transaction.
        var rows=await Rows("SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company",t,ct,("@company",context.Company));
        var allowed=rows.Select(r=>System.Convert.ToString(r["AmbarKodu"])).ToHashSet();if(options.Warehouses.Any(w=>!allowed.Contains(w)))throw new ErpAccessDeniedException();
    }
    internal async Task<object> Save(QuickPriceSave input,bool sales,bool purchase,CancellationToken ct)
    {
        if(input.Scope!=Scope)throw new CardRuleException("Şirket veya kullanıcı değişti. Listeyi yeniden açın.",409);
        QuickPriceRules.Validate(input.Options);
        // Rejects, before any transaction opens, an empty batch, non-positive or repeated ids,
        // null values and any field name outside QuickPriceRules.Fields.
        if(input.Switches==null||input.Changes is not {Length:>0}||input.Changes.Any(x=>x.Id<=0||x.Values==null||x.Values.Keys.Except(QuickPriceRules.Fields).Any())||input.Changes.Select(x=>x.Id).Distinct().Count()!=input.Changes.Length)throw new ArgumentException("Fiyat satırları geçersiz.");
        // Serializable isolation plus the locked reads make the version check and the writes one
        // step. The finally block disposes the transaction, which rolls back anything uncommitted,
        // so an exception leaves no partial save.
        var t=(SqlTransaction)await conn.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        try
        {
            await Warehouses(input.Options,t,ct);
            var store=new SqlMaterialPriceStore(settings,context.Company);var scale=await store.PriceScale(conn,t,ct);
            // Built from the declared scales of FiyatS1 and FiyatA1; every card price passes
            // through exact before it is written.
            var exact=SqlDecimalPrecision.Checker(await Rows("SELECT name,scale FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Malzemeler') AND name IN('FiyatS1','FiyatA1')",t,ct));int saved=0;
            // Processing in ascending id keeps the lock order the same across concurrent saves.
            foreach(var change in input.Changes.OrderBy(x=>x.Id))
            {
                // A material the scoped query does not return is treated as denied, not as
                // missing.
                var material=(await Materials(t,change.Id,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();var prices=await Prices(t,ct,change.Id);
                if(change.Version!=Version(material,prices))throw new CardRuleException("Malzeme, maliyet veya fiyatlar değişti. Listeyi yenileyin; hiçbir kayıt uygulanmadı.",409);
                // A card price is written only when it is sent and its switch is on. FiyatA1 needs
                // purchase permission and FiyatS1 needs sales permission.
                var values=new Dictionary<string,object?>();foreach(var f in new[]{"FiyatS1","FiyatA1"})if(change.Values.TryGetValue(f,out var raw)&&QuickPriceRules.Enabled(f,input.Switches)){if((f=="FiyatA1")?!purchase:!sales)throw new ErpAccessDeniedException();var value=FixedPriceRules.Parse(raw);exact(value,f);values[f]=value;}
                // Editor id, name and time are stamped only when at least one card price is
                // written.
                if(values.Count>0){values.Add("DuzeltenKullaniciId",context.UserId);values.Add("DuzeltenKullaniciAdiSoyadi",context.UserName+" · Web App");values.Add("DuzeltmeZamani",System.DateTime.Now);await SqlRecordWriter.Write(conn,t,"Malzemeler","MalzemeId",change.Id,values,settings.CommandTimeoutSeconds,ct);}
                var selectedPrices=new HashSet<int>();
                // Type 0 columns need sales permission and the others purchase permission. The
                // payment-code column is skipped when that option is empty or "*".
                foreach(var col in QuickPriceRules.Columns)if(QuickPriceRules.Enabled(col.Field,input.Switches)&&change.Values.TryGetValue(col.Field,out var raw)&&raw!=null){if(col.Type==0?!sales:!purchase)throw new ErpAccessDeniedException();if(col.Field=="FiyatOdemeKodu"&&input.Options.PaymentCode is""or"*")continue;var displayed=FixedPriceRules.Parse(raw);
                    // With AllWarehouses a single "*" target is used and the price the list showed
                    // is updated. Otherwise each named warehouse is handled on its own.
                    var loaded=QuickPriceRules.Select(prices,col,input.Options,System.DateTime.Now);string[] targets=input.Options.AllWarehouses?["*"]:(input.Options.Warehouses??[]);
                    foreach(var warehouse in targets){var payment=col.Field=="FiyatOdemeKodu"?input.Options.PaymentCode:(col.Type==0&&input.Options.AddPaymentCode?col.Payment:"");
                        // For a named warehouse the updated row is the first active, currently
                        // valid, customer-wide ("*") price whose type, currency, warehouse and
                        // payment code all match.
                        var previous=input.Options.AllWarehouses?loaded:prices.FirstOrDefault(p=>QuickPriceRules.Number(p,"Turu")==col.Type&&QuickPriceRules.Number(p,"DovizTuru")==col.Currency&&QuickPriceRules.Text(p,"AmbarKodu")==warehouse&&QuickPriceRules.Text(p,"OdemeKodu")==payment&&QuickPriceRules.Text(p,"CariKodu")=="*"&&QuickPriceRules.Text(p,"CariGrupKodu")=="*"&&QuickPriceRules.Text(p,"CariAltGrupKodu")=="*"&&p["Aktif"] is true&&System.Convert.ToDateTime(p["BaslangicTarihi"])<=System.DateTime.Now&&System.Convert.ToDateTime(p["BitisTarihi"])>=System.DateTime.Now);
                        // A zero or negative price never creates a record, but an existing one is
                        // still updated.
                        if(previous==null&&displayed<=0)continue;
                        var sourceVat=previous==null?input.Options.SalesVat:(col.Type==0?input.Options.SalesVat:input.Options.PurchaseVat);var net=QuickPriceRules.Net(displayed,QuickPriceRules.Number(material,col.Type==0?"Kdv":"AlisKdv"),sourceVat);
                        // Rounded to the price scale away from zero: with scale 2, 10.005 becomes
                        // 10.01 and -10.005 becomes -10.01.
                        var price=new Dictionary<string,object?>{["Fiyat"]=decimal.Round(net,scale,MidpointRounding.AwayFromZero),["KdvDahil"]=sourceVat};
                        var id=previous==null?0:System.Convert.ToInt32(previous["ID"]);
                        // Two columns resolving to the same record would overwrite each other, so
                        // the whole batch is refused.
                        if(id>0&&!selectedPrices.Add(id))throw new CardRuleException("Birden fazla fiyat sütunu aynı ERP fiyat kaydına karşılık geliyor. Fiyat tanımlarını kontrol edin; hiçbir değişiklik kaydedilmedi.",409);
                        // A new record takes its number from the "standard" numbering row, and
                        // that number is consumed inside the same transaction.
                        if(previous==null){var scope=new ErpNumberScope(context.Company,context.UserId,context.Department,1,100);var row=(await ErpNumbering.Read(conn,t,scope,ct,false)).FirstOrDefault(n=>n.Mode=="standard")??throw new CardRuleException("ERP malzeme fiyat numara şablonu bulunamadı.",409);price["No"]=row.Preview;await ErpNumbering.Consume(conn,t,scope,row.Mode,row.Id,row.Preview,ct,false);price["Aciklama"]="Toplu Hızlı Fiyat Güncelleme · Web App";price["Aktif"]=true;
                            // New records start at the beginning of the current year and end at a
                            // far-future date. They apply to every customer through "*" wildcards
                            // and carry the department, warehouse, payment, currency and type of
                            // the column.
                            price["BaslangicTarihi"]=new System.DateTime(System.DateTime.Today.Year,1,1);price["BitisTarihi"]=new System.DateTime(9999,12,31,23,59,59);price["BolumKodu"]=context.Department;price["AmbarKodu"]=warehouse;price["OdemeKodu"]=payment;price["OdemeId"]=0;price["VaryantTablosuId"]=0;price["DovizTuru"]=col.Currency;price["Turu"]=col.Type;price["OzelKodu"]="";foreach(var key in new[]{"CariKodu","CariGrupKodu","CariAltGrupKodu","CariOzelKod1","CariOzelKod2","CariOzelKod3","CariOzelKod4","CariOzelKod5"})price[key]="*";
                        } else {price["No"]=previous["No"];price["Turu"]=col.Type;}
                        // Reference checks run only for new records; an update keeps the stored
                        // number and sends only price, VAT flag and type.
                        if(previous==null)await store.ValidateReferences(conn,t,change.Id,price,ct,null,false,true);
                        // saved counts price records written, not card price updates.
                        await store.Save(conn,t,change.Id,id,price,ct);saved++;}
                }
                // One log row is written per changed material, even when nothing in it was saved.
                await SqlRecordWriter.Write(conn,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=System.DateTime.Now,["Header"]="Web App · Hızlı Fiyat Güncelleme",["Details"]="Web App · Malzeme fiyatları güncellendi",["KullaniciId"]=context.UserId,["KullaniciAdiSoyadi"]=context.UserName+" · Web App",["SirketKodu"]=context.Company,["KayitId"]=change.Id,["ModuleNo"]=1,["ProgramNo"]=10,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false},settings.CommandTimeoutSeconds,ct);
            }
            // Returns the number of price records written and the number of materials submitted.
            await t.CommitAsync(ct);return new{saved,total=input.Changes.Length};
        }finally{await t.DisposeAsync();}
    }
}
