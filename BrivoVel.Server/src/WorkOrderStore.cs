/*
 * Reads, previews and saves production work orders (UretimIsEmirleri and their line, stage and
 * quality-control child tables) for one company, over one shared SqlConnection whose access rights
 * and price permission come from a WorkOrderContext. Read paths such as Open, Print and
 * ProductionMovements load an order through Raw, which locks the rows inside the caller's
 * transaction and rejects the order if its department or any of its materials is outside the
 * user's scope. Editing paths (Calculate, Prices, Save) validate input with Input, combine it with
 * stored rows through Merge and Plan, resolve the recipe with Recipe, and recompute quantities,
 * stock and costs in CalculateRows. Save and Command run under a serializable transaction, compare
 * a version stamp with the one the client last opened, rewrite child rows by delete-and-insert and
 * log an audit entry before committing. When the context lacks price rights, Hide strips cost
 * fields before any result leaves the class.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Text.Json;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// All queries run on the single connection given to the constructor, and SqlClient allows only one
/// open transaction per connection, so calls on one instance must not overlap.
/// </summary>
internal sealed class WorkOrderStore
{
    private readonly SqlConnection connection;
    private readonly WorkOrderContext context;
    /// <summary>
    /// Command timeout in seconds, passed to every query, schema read and record write.
    /// </summary>
    private readonly int timeout;

    public WorkOrderStore(SqlConnection connection,WorkOrderContext context,int timeout)
    {
        this.connection=connection;
        this.context=context;
        this.timeout=timeout;
    }

    /// <summary>
    /// LoadRecipe and Calculate read this to decide whether full totals or only quantity, weight
    /// and volume are returned.
    /// </summary>
    internal bool CanPrices=>context.CanPrices;

    /// <summary>
    /// Builds a flat report dataset with one row per work order line. Each row repeats the header
    /// fields, the product's unit data, the line's own fields, eight quality-control slots and,
    /// when partial is given, the line quantities scaled to that partial amount.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(int id,decimal? partial,CancellationToken ct)
    {
        // RepeatableRead keeps the rows read here stable until commit; because a transaction is
        // passed, Raw also adds UPDLOCK,HOLDLOCK to its reads.
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try
        {
            var snapshot=await Raw(id,tx,ct);
            var h=snapshot.Header;
            var m=await Material(I(h,"MalzemeId"),tx,ct);
            var rows=new List<Dictionary<string,object>>();
            // Header values copied into every row; a name missing from the header becomes a null
            // value rather than an absent key, so every row has the same columns.
            var fieldNames=new[]{"Aciklama","AnaBrmOrani","AnaMiktari","BelgeNo","BolumKodu","Brm","BrmCarpani","BrmMaliyet","BrmSira","Durumu","HammaddeTutari","IscilikTutari","IsEmriId","MalzemeId","Miktar","No","OrtakRecete","ReceteId","Ozelkod","PlanlananBaslangicTarihi","SirketKodu","Tarih","ToplamTutar","UretimYapan1","UretimYapan2","KaliteKontrolSorumlusu","UretimMuduru","KKontTankDepoNo","KKontDolumPaketNo"};
            foreach(var line in snapshot.Lines)
            {
                var row=fieldNames.ToDictionary(k=>k,k=>h.GetValueOrDefault(k));
                row["MalzemeAdi"]=S(m,"Adi");row["MalzemeKodu"]=S(m,"Kodu");
                for(var i=1;i<=3;i++)row["MalzemeBrm"+i]=S(m,"Brm"+i);
                for(var i=2;i<=4;i++)row["MalzemeBrmCarpan"+i]=N(m,"Brm"+i+"Carpan");
                // KoliIcı carries the same value as MalzemeBrmCarpan2, under a second column name.
                row["KoliIcı"]=N(m,"Brm2Carpan");
                foreach(var i in new[]{1,2})foreach(var w in new[]{"BrutKg","NetKg"})row[$"MalzemeBrm{i}{w}"]=N(m,$"Brm{i}{w}");
                foreach(var key in new[]{"Birimi","FifoBrmMaliyet","FifoFaturalar","FireMiktar","FireOran","Id","SarfAmbar"})row[key]=line.GetValueOrDefault(key);
                foreach(var(target,source)in new[]{("KalemMiktar","Miktar"),("KalemOran","Oran"),("KalemMalzemeAdi","MalzemeAdi"),("KalemUrunKodu","MalzemeKodu"),("KalemUrunLogref","MalzemeId"),("KalemStok","MevcutStok")})row[target]=line.GetValueOrDefault(source);
                // Slots 1 to 8 are matched to quality rows by Sira. A missing slot gives three
                // empty strings, so the report always has 24 quality columns; if two rows share a
                // Sira, the first one in Raw's Id order wins.
                for(var i=1;i<=8;i++)
                {
                    var q=snapshot.Quality.FirstOrDefault(r=>I(r,"Sira")==i);
                    row["KaliteKontrolKriteri"+i]=q==null?"":S(q,"Kriter");
                    row["KaliteKontrolOlmasiGerekenDeger"+i]=q==null?"":S(q,"OlmasiGerekenDeger");
                    row["KaliteKontrolGozlemlenenDeger"+i]=q==null?"":S(q,"GozlemlenenDeger");
                }
                // The partial columns are set to null first so they exist even when no partial
                // quantity is requested.
                row["Sira"]=rows.Count+1;row["MiktarParcaliUretilecek"]=null;row["KalemMiktarParcali"]=null;row["ParcaliFireMiktar"]=null;
                if(partial!=null)
                {
                    // Ratio of the requested partial amount to the header quantity. For a plain
                    // quotient, a header of 200 and a partial of 50 give 0.25, so a line of 40
                    // becomes 10 and its waste of 4 becomes 1.
                    var ratio=ProductionRecipeMath.Divide(partial.Value,N(h,"Miktar"));
                    row["MiktarParcaliUretilecek"]=partial.Value;row["KalemMiktarParcali"]=N(line,"Miktar")*ratio;row["ParcaliFireMiktar"]=N(line,"FireMiktar")*ratio;
                }
                // Without price rights, cost fields are set to null rather than removed, so the
                // column set stays the same either way.
                if(!context.CanPrices)foreach(var key in new[]{"BrmMaliyet","HammaddeTutari","IscilikTutari","ToplamTutar","FifoBrmMaliyet","FifoFaturalar"})row[key]=null;
                rows.Add(row);
            }
            // Column names are taken from all rows, so a key added to only some rows still gets a
            // column.
            var names=rows.SelectMany(r=>r.Keys).Distinct().ToArray();
            // Each column type comes from the first non-null value in that column; a column that
            // is null in every row, such as BrmMaliyet when prices are hidden, falls back to
            // "string". With no lines there are no rows and therefore no columns.
            var columns=names.Select(name=>{var value=rows.Select(r=>r.GetValueOrDefault(name)).FirstOrDefault(v=>v!=null);var type=value is DateTime?"dateTime":value is bool?"boolean":value is short or int or long?"int":value is decimal or double?"decimal":"string";return new ReportDataColumn(name,type);}).ToArray();
            // Commit happens only after every read succeeds; disposing an uncommitted
            // SqlTransaction rolls it back.
            await tx.CommitAsync(ct);
            return new("NewDataSet","Table1","XtraReportWorkOrderWeb",new[]{new ReportDataTable("Table1",columns,rows)});
        }finally{tx.Dispose();}
    }

    /// <summary>
    /// Lists the production records linked to one work order, newest first, limited by the
    /// financial report scope and by material scope.
    /// </summary>
    internal async Task<object> ProductionMovements(int id,CustomerAccess access,CancellationToken ct)
    {
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try
        {
            // The snapshot is discarded; the call is made only so that a missing order, an order
            // outside the department or an out-of-scope material fails the request.
            await Raw(id,tx,ct);
            // SqlFinancialReportScope builds the SQL predicate for alias u that is spliced into
            // the query; the access codes, departments and hidden types are passed alongside it as
            // JSON parameters.
            var scope=await new SqlFinancialReportScope(connection,tx,access,timeout).Where("Uretimler","u",ct,false);
            var rows=await Rows(tx,"SELECT u.UretimId id,u.No,u.Tarih,u.MalzemeId,u.Miktar,u.Brm,u.Durumu,u.MaliyetHesaplandıKapandi,u.PartiNo,u.IsEmriId,u.ToplamTutar,u.BrmMaliyet,u.Aciklama,u.AmbarId FROM dbo.Uretimler u WHERE u.SirketKodu=@company AND u.IsEmriId=@id AND ("+scope+") ORDER BY u.Tarih DESC,u.UretimId DESC",ct,("@company",context.Company),("@id",id),("@codes",JsonSerializer.Serialize(access.Codes)),("@departments",JsonSerializer.Serialize(access.Departments)),("@types",JsonSerializer.Serialize(access.HiddenTypes)));
            var output=new List<Dictionary<string,object>>();
            // Material rows are filtered twice: Material checks the context's access, then InScope
            // checks the access passed in. A material that is missing or out of scope only drops
            // that production row.
            foreach(var row in rows)
            {
                try
                {
                    var m=await Material(I(row,"MalzemeId"),tx,ct);
                    if(!MaterialCardRules.InScope(access.Unrestricted,access.Codes,access.Departments,S(m,"YetkiKodu"),S(m,"BolumKodu")))continue;
                    row["MKodu"]=S(m,"Kodu");row["MAdi"]=S(m,"Adi");
                }
                catch(ErpAccessDeniedException){continue;}
                if(!context.CanPrices)Hide(row);
                output.Add(row);
            }
            await tx.CommitAsync(ct);return new{data=output};
        }finally{tx.Dispose();}
    }

    /// <summary>
    /// Resolves a barcode of 1 to 100 non-blank characters to a material and unit. Candidate
    /// barcode rows are tried in ID order, and the first whose material is in scope and whose
    /// BirimSira matches a unit from InvoiceUnits.Read is returned; if none matches, the result is
    /// a 404 CardRuleException.
    /// </summary>
    internal async Task<object> Barcode(string value,CancellationToken ct)
    {
        if(string.IsNullOrWhiteSpace(value)||value.Length>100)throw new ArgumentException("Barkod girin.");
        var rows=await Rows(null,"SELECT b.MalzemeId,b.BirimSira FROM dbo.MalzemeBarkodlari b JOIN dbo.Malzemeler m ON m.MalzemeId=b.MalzemeId WHERE b.Barkod=@value AND m.SirketKodu=@company AND m.Aktif=1 AND m.Turu IN(0,1,2,9) ORDER BY b.ID",ct,("@value",value),("@company",context.Company));
        foreach(var row in rows)
        {
            Dictionary<string,object> m;
            try{m=await Material(I(row,"MalzemeId"),null,ct);}
            catch(ErpAccessDeniedException){continue;}
            var units=InvoiceUnits.Read(m);
            // SingleOrDefault throws if two units of the material share the same sequence.
            var unit=units.SingleOrDefault(u=>u.Sequence==I(row,"BirimSira"));
            if(unit!=null)return new{id=I(m,"MalzemeId"),code=S(m,"Kodu"),name=S(m,"Adi"),units,sequence=unit.Sequence};
        }
        throw new CardRuleException("Barkod için yetkili malzeme bulunamadı.",404);
    }
    /// <summary>
    /// Returns up to 100 past movements of a material with a unit cost each. sales selects document
    /// types 7, 8 and 9; otherwise types 1, 2 and 4 are kept. Results are ordered by date, then ID,
    /// newest first.
    /// </summary>
    internal async Task<object> History(int material,bool sales,CancellationToken ct)
    {
        if(!context.CanPrices)throw new ErpAccessDeniedException();
        // The scope check runs before the transaction starts, so it reads without lock hints.
        await Material(material,null,ct);
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try
        {
            var rows=await Movements(material,tx,ct);
            var output=rows.Where(r=>sales?I(r,"Turu") is 7 or 8 or 9:I(r,"Turu") is 1 or 2 or 4).OrderByDescending(r=>r["Tarih"]).ThenByDescending(r=>I(r,"ID")).Take(100).Select(r=>new{id=I(r,"ID"),date=r.GetValueOrDefault("Tarih"),no=S(r,"No"),amount=N(r,"AnaMiktari"),cost=Cost(r)}).ToArray();
            await tx.CommitAsync(ct);return new{data=output};
        }finally{tx.Dispose();}
    }
    /// <summary>
    /// Serves stage images and documents of a recipe. The product must be in scope, the recipe must
    /// resolve for that product, and the stage must belong to the resolved recipe, otherwise access
    /// is denied. With file 0 it returns the metadata lists; otherwise it returns the file itself.
    /// </summary>
    internal async Task<object> Files(int recipe,int product,int selection,bool common,int stage,int file,bool image,CancellationToken ct)
    {
        await Material(product,null,ct);
        // A header-shaped dictionary lets Recipe apply the same product, shared-recipe and
        // department checks it uses for a work order.
        var source=await Recipe(new(){["ReceteId"]=recipe,["MalzemeId"]=product,["OrtakRecete"]=common,["OrtakReceteKalemId"]=selection},null,ct);
        if((await Rows(null,"SELECT Id FROM dbo.UretimReceteAsamalari WHERE Id=@stage AND ReceteId=@recipe",ct,("@stage",stage),("@recipe",I(source.Header,"ReceteId")))).Count==0)throw new ErpAccessDeniedException();
        var files=new ErpCardAttachments(connection,null,timeout,new("UretimReceteAsamaResimleri","UretimReceteAsamalariDokumanBelge","UretimReceteAsamaId",true,null,"asama-resim"));
        if(file==0){var metadata=await files.Metadata(stage,ct);return new{images=metadata.Item1,files=metadata.Item2};}
        var item=await files.Read(stage,file,image,ct);
        var type=image?ErpCardAttachments.ImageMime(item.Item1):"application/octet-stream";
        // A recognised image is sent with no download name, and any other content with item.Item2
        // as its name; range processing lets clients request partial content.
        return Results.File(item.Item1,type,image&&type!="application/octet-stream"?null:item.Item2,enableRangeProcessing:true);
    }

    /// <summary>
    /// Resolves and checks the recipe behind a header. With OrtakRecete set to a boxed true, the
    /// shared-recipe product row chosen by OrtakReceteKalemId must exist and produce the header's
    /// product, and its TemelReceteId becomes the recipe id. Otherwise the recipe must belong to
    /// the product directly and must not itself be a shared recipe. Other truthy values such as 1
    /// take the direct path.
    /// </summary>
    private async Task<RecipeSource> Recipe(Dictionary<string,object> header,SqlTransaction tx,CancellationToken ct)
    {
        Dictionary<string,object> output=null;var recipeId=I(header,"ReceteId");
        if(header.GetValueOrDefault("OrtakRecete") is true)
        {
            var rows=await Rows(tx,"SELECT * FROM dbo.UretimRecetesiTemelOrtakUretilecekMalzeme WHERE Id=@id",ct,("@id",I(header,"OrtakReceteKalemId")));
            output=rows.SingleOrDefault()??throw new CardRuleException("Ortak reçete ürününü seçin.");
            if(I(output,"UretilecekUrunId")!=I(header,"MalzemeId"))throw new CardRuleException("Ortak reçete seçili ürüne ait değil.");
            recipeId=I(output,"TemelReceteId");
        }
        // HOLDLOCK is added only inside a transaction, so the recipe row cannot change until
        // commit.
        var recipeRows=await Rows(tx,"SELECT * FROM dbo.UretimReceteleri "+(tx==null?"":"WITH(HOLDLOCK)")+" WHERE ReceteId=@id AND SirketKodu=@company",ct,("@id",recipeId),("@company",context.Company));
        var recipe=recipeRows.SingleOrDefault()??throw new CardRuleException("Reçete seçimi yapılmamış veya geçersiz.");
        // The department check also applies on the shared-recipe path.
        if(!Department(S(recipe,"BolumKodu")))throw new ErpAccessDeniedException();
        if(output==null&&(I(recipe,"MalzemeId")!=I(header,"MalzemeId")||recipe.GetValueOrDefault("OrtakRecete") is true))throw new CardRuleException("Reçete seçili ürüne ait değil.");
        // Output is the shared-product row, or null for a direct recipe; callers read Oran from
        // Output when present, otherwise from the recipe.
        return new(recipe,output);
    }

    /// <summary>
    /// Lists a recipe's active stages in Sira, Id order, with counts of attached images and
    /// documents. Kullanilacak is true for every stage when selected is null, as for a new order in
    /// LoadRecipe, and otherwise only for the ids in selected, as Open passes them.
    /// </summary>
    private async Task<object> Stages(int recipe,int[] selected,SqlTransaction tx,CancellationToken ct)
    {
        var rows=await Rows(tx,"SELECT a.*, (SELECT COUNT(*) FROM dbo.UretimReceteAsamaResimleri r WHERE r.UretimReceteAsamaId=a.Id) ResimVar,(SELECT COUNT(*) FROM dbo.UretimReceteAsamalariDokumanBelge d WHERE d.UretimReceteAsamaId=a.Id) DokumanVar FROM dbo.UretimReceteAsamalari a WHERE a.ReceteId=@id AND a.Aktif=1 ORDER BY a.Sira,a.Id",ct,("@id",recipe));
        foreach(var row in rows)row["Kullanilacak"]=selected==null||selected.Contains(I(row,"Id"));
        return rows.Select(r=>Fields(r,["Id","Sira","Adi","AsamaMiktari","AsamaSuresiDk","EkHazirlikSuresiDk","BolumKodu","DetayliYazi","MakineId","OzelKodu","ReceteId","SirketKodu","Aktif","ResimVar","DokumanVar","Kullanilacak"]));
    }

    /// <summary>
    /// Builds an unsaved work order draft from a recipe: recipe detail lines, packaging lines from
    /// the shared-product row, quality criteria with blank observed values, stage list and totals.
    /// Nothing is written; the commit only ends the read transaction.
    /// </summary>
    internal async Task<object> LoadRecipe(WorkOrderWrite input,CancellationToken ct)
    {
        Input(input);
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try
        {
            var h=ProductionDefinitions.Parse(WorkOrderRules.Header,input.Header);
            if(!Department(S(h,"BolumKodu")))throw new ErpAccessDeniedException();
            var product=await Material(I(h,"MalzemeId"),tx,ct);
            var source=await Recipe(h,tx,ct);h["ReceteId"]=I(source.Header,"ReceteId");
            h["AnaBrmOrani"]=N(source.Output??source.Header,"Oran");
            var lines=await Rows(tx,"SELECT * FROM dbo.UretimReceteDetaylari WHERE ReceteId=@id ORDER BY ID",ct,("@id",I(h,"ReceteId")));
            // Lines keep their source detail id in ReceteDetayId and get Id 0 so Save treats them
            // as new. SarfAmbar falls back to the recipe warehouse when the detail has none. The
            // seeded FifoBrmMaliyet is replaced by Price, because CalculateRows runs with refresh
            // set.
            foreach(var line in lines){line["ReceteDetayId"]=I(line,"ID");line["Id"]=0;line["Birimi"]=S(line,"Brm");line["SarfAmbar"]=I(line,"AmbarId")>0?I(line,"AmbarId"):I(source.Header,"AmbarId");line["FifoBrmMaliyet"]=N(line,"BrmFiyati");}
            var o=source.Output;if(o!=null)for(var i=1;i<=12;i++)
            {
                // Packaging slots use two-digit suffixes from 01 to 12, and only slots with a
                // positive material id add a line. Slots 6 to 10 take their ratio from their own
                // column, so slot 07 reads AmbalajMiktar07Oran; the other slots use the output's
                // Oran.
                var suffix=i.ToString("00");var mid=I(o,"AmbalajId"+suffix);
                if(mid>0){var m=await Material(mid,tx,ct);lines.Add(new Dictionary<string,object>{["Id"]=0,["MalzemeId"]=mid,["Birimi"]=S(m,"Brm1"),["BrmSira"]=1,["BrmCarpani"]=1m,["Miktar"]=N(o,"AmbalajMiktar"+suffix),["Oran"]=i is>=6 and<=10?N(o,"AmbalajMiktar"+suffix+"Oran"):N(o,"Oran"),["FireOran"]=0m,["Aciklama"]="Ambalaj",["SarfAmbar"]=I(source.Header,"AmbarId"),["ReceteDetayId"]=0,["FifoBrmMaliyet"]=0m});}
            }
            var quality=await Rows(tx,"SELECT * FROM dbo.KaliteKontrolSabitleriRecete WHERE ReceteId=@id ORDER BY Sira,Id",ct,("@id",I(h,"ReceteId")));
            // Quality rows are reset to new records with nothing observed yet.
            foreach(var row in quality){row["Id"]=0;row["GozlemlenenDeger"]="";}
            var stages=await Stages(I(h,"ReceteId"),null,tx,ct);
            var general=N(source.Header,"FireOrani");
            var calculated=await CalculateRows(h,lines.ToArray(),source,tx,general,true,true,ct);
            h["units"]=InvoiceUnits.Read(product);h["MKodu"]=S(product,"Kodu");h["MAdi"]=S(product,"Adi");
            // Prices are hidden after the totals are computed, so the totals still include costs;
            // only the returned copy loses them.
            if(!context.CanPrices){Hide(h);foreach(var line in lines)Hide(line);}
            await tx.CommitAsync(ct);
            return new{header=PublicHeader(h),details=lines.Select(PublicLine),quality=quality.Select(r=>Fields(r,WorkOrderRules.Quality.Select(f=>f.Field).Concat(["Id","Sira"]))),stages,generalWaste=general,recipeNo=S(source.Header,"No"),totals=CanPrices?(object)calculated:new{mainQuantity=calculated.MainQuantity,grossWeight=calculated.GrossWeight,netWeight=calculated.NetWeight,volume=calculated.Volume}};
        }finally{tx.Dispose();}
    }

    /// <summary>
    /// Copies the stored row into a case-insensitive dictionary and overwrites it with the new
    /// values, so "miktar" and "Miktar" are the same key. A null old row gives just the new values.
    /// </summary>
    private static Dictionary<string,object> Merge(Dictionary<string,object> old,Dictionary<string,object> values)
    {
        var output=old==null?new(StringComparer.OrdinalIgnoreCase):new Dictionary<string,object>(old,StringComparer.OrdinalIgnoreCase);
        foreach(var item in values)output[item.Key]=item.Value;
        return output;
    }

    /// <summary>
    /// Validates and expands client rows: at most 10000, none null, no negative Id, Values present,
    /// and no positive Id repeated. Id 0 starts a new row; a positive Id must match exactly one
    /// stored row or the call is denied. Each row's parsed values are merged over that stored row,
    /// and Id is forced back to the requested value.
    /// </summary>
    private static Dictionary<string,object>[] Plan(RecipeRowWrite[] input,Dictionary<string,object>[] old,ProductionField[] fields)
    {
        if(input.Length>10000||input.Any(r=>r==null||r.Id<0||r.Values==null)||input.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1))throw new ArgumentException("İş emri satırlarını kontrol edin.");
        return input.Select(r=>{var previous=r.Id==0?null:old.SingleOrDefault(o=>I(o,"Id")==r.Id)??throw new ErpAccessDeniedException();var values=ProductionDefinitions.Parse(fields,r.Values);var output=Merge(previous,values);output["Id"]=r.Id;return output;}).ToArray();
    }

    /// <summary>
    /// Recomputes a work order in place. It normalises the header and line units through
    /// InvoiceUnits.Resolve (sequence 0 is treated as 1), fills material names, the consuming
    /// warehouse and stock figures, optionally refreshes unit costs, then passes everything to
    /// WorkOrderRules.Calculate and writes quantities and amounts back into the header and lines.
    /// </summary>
    private async Task<WorkOrderTotals> CalculateRows(Dictionary<string,object> h,Dictionary<string,object>[] lines,RecipeSource recipe,SqlTransaction tx,decimal generalWaste,bool scale,bool refresh,CancellationToken ct)
    {
        var material=await Material(I(h,"MalzemeId"),tx,ct);
        var unit=InvoiceUnits.Resolve(material,new(0,I(h,"MalzemeId"),S(h,"Brm"),N(h,"Miktar"),0,0,Array.Empty<decimal>(),"",I(h,"BrmSira")==0?1:I(h,"BrmSira"),h.GetValueOrDefault("BrmCarpani")==null?null:N(h,"BrmCarpani")));
        h["Brm"]=unit.Name;h["BrmSira"]=unit.Sequence;h["BrmCarpani"]=unit.Factor;h["ReceteId"]=I(recipe.Header,"ReceteId");var ratio=N(recipe.Output??recipe.Header,"Oran");h["AnaBrmOrani"]=ratio;
        var amounts=new List<WorkOrderAmount>();
        foreach(var row in lines)
        {
            var m=await Material(I(row,"MalzemeId"),tx,ct);
            var u=InvoiceUnits.Resolve(m,new(0,I(row,"MalzemeId"),S(row,"Birimi"),N(row,"Miktar"),0,0,Array.Empty<decimal>(),"",I(row,"BrmSira")==0?1:I(row,"BrmSira"),row.GetValueOrDefault("BrmCarpani")==null?null:N(row,"BrmCarpani")));
            row["Birimi"]=u.Name;row["BrmSira"]=u.Sequence;row["BrmCarpani"]=u.Factor;row["MalzemeKodu"]=S(m,"Kodu");row["MalzemeAdi"]=S(m,"Adi");row["units"]=InvoiceUnits.Read(m);
            if(I(row,"SarfAmbar")<=0)row["SarfAmbar"]=I(recipe.Header,"AmbarId");
            // Warehouse throws a CardRuleException when the line's warehouse, or the recipe
            // fallback, does not exist in the company.
            var warehouse=await Warehouse(I(row,"SarfAmbar"),tx,ct);
            await Stock(row,warehouse,S(h,"BolumKodu"),tx,ct);
            if(refresh)
            {
                // Costs use the header date when it is a DateTime, otherwise today, with the
                // method set by the cost policy.
                row["FifoBrmMaliyet"]=await Price(row,m,recipe.Header,warehouse,tx,"policy",h.GetValueOrDefault("Tarih") is DateTime date?date:DateTime.Today,ct);
            }
            var policy=context.Policy.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true;
            // With the policy flag on, weights come from unit 1 scaled by the line factor;
            // otherwise they come from the line's own unit, unscaled. For a line in unit 2 with
            // factor 12 and Brm1NetKg 0.5, the flag gives 6 per unit, and without it Brm2NetKg is
            // used as stored.
            var packageUnit=policy?1:u.Sequence;var packageFactor=policy?u.Factor:1m;
            amounts.Add(new(N(row,"Miktar"),u.Factor,N(row,"Oran"),N(row,"FireOran"),N(row,"FifoBrmMaliyet"),N(m,$"Brm{packageUnit}BrutKg")*packageFactor,N(m,$"Brm{packageUnit}NetKg")*packageFactor,N(m,$"Brm{packageUnit}Hacim")*packageFactor));
        }
        var totals=WorkOrderRules.Calculate(N(h,"Miktar"),unit.Factor,ratio,generalWaste,N(recipe.Header,"IscilikMasrafOrani"),amounts,scale);
        // Results are written back by position, so totals.Lines must match lines in count and
        // order.
        for(var i=0;i<lines.Length;i++){lines[i]["Miktar"]=totals.Lines[i].Quantity;lines[i]["AnaMiktari"]=totals.Lines[i].MainQuantity;lines[i]["FireMiktar"]=totals.Lines[i].WasteQuantity;lines[i]["ToplamTutar"]=totals.Lines[i].Amount;}
        h["AnaMiktari"]=totals.MainQuantity;h["HammaddeTutari"]=totals.MaterialAmount;h["IscilikTutari"]=totals.LaborAmount;h["ToplamTutar"]=totals.Total;h["BrmMaliyet"]=totals.UnitCost;
        return totals;
    }

    /// <summary>
    /// Previews totals and components for edited input without saving. For an existing order the
    /// input is merged over the stored header and lines first.
    /// </summary>
    internal async Task<object> Calculate(WorkOrderWrite input,bool scale,bool refresh,CancellationToken ct)
    {
        Input(input);
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try
        {
            var old=input.Id>0?await Raw(input.Id,tx,ct):null;
            var h=Merge(old?.Header,ProductionDefinitions.Parse(WorkOrderRules.Header,input.Header));
            if(!Department(S(h,"BolumKodu")))throw new ErpAccessDeniedException();
            var lines=Plan(input.Lines,old?.Lines??Array.Empty<Dictionary<string,object>>(),WorkOrderRules.Lines);
            var source=await Recipe(h,tx,ct);
            var totals=await CalculateRows(h,lines,source,tx,input.GeneralWaste,scale,refresh,ct);
            var components=await Components(lines,totals.MainQuantity,tx,ct);
            await tx.CommitAsync(ct);
            if(!context.CanPrices){Hide(h);foreach(var line in lines)Hide(line);}
            // recipeSummary totals line quantities per unit name; two lines of 2 and 3 in "KG"
            // give unit "KG" with total 5.
            return new{header=PublicHeader(h),details=lines.Select(PublicLine),components,recipeSummary=lines.GroupBy(r=>S(r,"Birimi")).Select(g=>new{unit=g.Key,total=g.Sum(r=>N(r,"Miktar"))}),totals=CanPrices?(object)totals:new{mainQuantity=totals.MainQuantity,grossWeight=totals.GrossWeight,netWeight=totals.NetWeight,volume=totals.Volume}};
        }finally{tx.Dispose();}
    }

    /// <summary>
    /// Expands each line into its components. Quantity is the line's main quantity times the
    /// component amount, divided by 100 when the component unit is "%": a main quantity of 200 with
    /// 15 "%" gives 30. BrmBasiMiktar divides that by the order's main quantity. This runs one
    /// query per line.
    /// </summary>
    private async Task<object> Components(Dictionary<string,object>[] lines,decimal main,SqlTransaction tx,CancellationToken ct)
    {
        var result=new List<Dictionary<string,object>>();
        foreach(var line in lines)
        {
            var rows=await Rows(tx,"SELECT b.Kodu,b.Adi,b.Brm,d.Miktari FROM dbo.MalzemeBilesenBaglantiMiktar d JOIN dbo.MalzemeBilesenleri b ON b.Id=d.BilesenId WHERE d.MalzemeId=@id AND b.SirketKodu=@company",ct,("@id",I(line,"MalzemeId")),("@company",context.Company));
            foreach(var row in rows)
            {
                var quantity=N(line,"AnaMiktari")*N(row,"Miktari")/(S(row,"Brm")=="%"?100m:1);row["Miktar"]=quantity;row["BrmBasiMiktar"]=ProductionRecipeMath.Divide(quantity,main);row["MalzemeAdi"]=S(line,"MalzemeAdi");row["MalzemeBrm"]=S(line,"Birimi");result.Add(row);
            }
        }
        return result;
    }

    /// <summary>
    /// Whitelist of header keys sent to clients: the editable header fields plus computed and
    /// display keys. Fields drops any key the row lacks.
    /// </summary>
    private static Dictionary<string,object> PublicHeader(Dictionary<string,object> row)=>Fields(row,WorkOrderRules.Header.Select(f=>f.Field).Concat(new[]{"IsEmriId","SirketKodu","BelgeNo","AnaMiktari","AnaBrmOrani","BrmMaliyet","HammaddeTutari","IscilikTutari","ToplamTutar","MKodu","MAdi","units","id","DurumuYazi","GerceklesmeOran","Gerceklesenmiktar","AsilBaslangicTarihi","AsilBitisTarihi"}));

    /// <summary>
    /// Whitelist of line keys sent to clients, built the same way as the header list.
    /// </summary>
    private static Dictionary<string,object> PublicLine(Dictionary<string,object> row)=>Fields(row,WorkOrderRules.Lines.Select(f=>f.Field).Concat(new[]{"Id","IsEmriId","MalzemeKodu","MalzemeAdi","AnaMiktari","FireMiktar","MevcutStok","ToplamRezerveStok","SonStok","FifoFaturalar","ToplamTutar","units"}));

    /// <summary>
    /// Lists all of the company's orders by id, with realised quantity (main quantities of
    /// productions with Durumu 2) and the first start and last end of their productions. Orders
    /// outside the department, or whose product is missing or out of scope, are skipped.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        var rows=await Rows(null,"SELECT w.*,m.Kodu MKodu,m.Adi MAdi,(SELECT SUM(p.AnaMiktari) FROM dbo.Uretimler p WHERE p.IsEmriId=w.IsEmriId AND p.SirketKodu=@company AND p.Durumu=2) Gerceklesenmiktar,(SELECT MIN(p.BaslangicTarihi) FROM dbo.Uretimler p WHERE p.IsEmriId=w.IsEmriId AND p.SirketKodu=@company) AsilBaslangicTarihi,(SELECT MAX(p.BitisTarihi) FROM dbo.Uretimler p WHERE p.IsEmriId=w.IsEmriId AND p.SirketKodu=@company) AsilBitisTarihi FROM dbo.UretimIsEmirleri w LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=w.MalzemeId AND m.SirketKodu=@company WHERE w.SirketKodu=@company ORDER BY w.IsEmriId",ct,("@company",context.Company));
        var output=new List<Dictionary<string,object>>();
        foreach(var row in rows.Where(r=>Department(S(r,"BolumKodu"))))
        {
            try{await Material(I(row,"MalzemeId"),null,ct);}catch(ErpAccessDeniedException){continue;}
            row["id"]=I(row,"IsEmriId");
            // Status text: 0 gives "Geçerli", 1 gives "İptal Edildi", and null or any other value
            // gives an empty string.
            row["DurumuYazi"]=row.GetValueOrDefault("Durumu")==null?"":I(row,"Durumu")==0?"Geçerli":I(row,"Durumu")==1?"İptal Edildi":"";
            // Realisation as a percentage: for a plain quotient, 50 realised of 200 gives 25.
            row["GerceklesmeOran"]=ProductionRecipeMath.Divide(N(row,"Gerceklesenmiktar"),N(row,"AnaMiktari"))*100;
            if(!context.CanPrices)Hide(row);
            output.Add(PublicHeader(row));
        }
        return output;
    }

    internal async Task<object> Options(CancellationToken ct)
    {
        // Departments are filtered in memory by access; warehouses and quality criteria are
        // filtered only by company.
        var depts=(await Rows(null,"SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu",ct,("@company",context.Company))).Where(r=>context.Access.Unrestricted||context.Access.Departments.Contains(S(r,"code")));
        var warehouses=await Rows(null,"SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",ct,("@company",context.Company));
        var quality=await Rows(null,"SELECT Id id,No code,Aciklama name FROM dbo.UretimKaliteKontrolKriterleri WHERE SirketKodu=@company ORDER BY No",ct,("@company",context.Company));
        return new{departments=depts,warehouses,quality};
    }

    /// <summary>
    /// Searches active materials for a product or consumption line picker. search must be non-null
    /// and at most 100 characters; an empty search matches everything.
    /// </summary>
    internal async Task<object> Lookup(string kind,string search,CancellationToken ct)
    {
        if(search.Length>100||kind is not("product" or"line"))throw new ArgumentException("Malzeme aramasını kontrol edin.");
        using var command=new SqlCommand{Connection=connection,CommandTimeout=timeout};
        // The scope predicate is built from the command before its text is set, and is spliced
        // into the WHERE clause.
        var scope=MaterialService.Scope(command,context.Access,"m");
        // Lines allow types 0, 1, 2 and 9. Products allow 2 and 3, plus 0 when the trade-material
        // policy is set to true.
        var types=kind=="line"?"0,1,2,9":(context.Policy.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is true?"0,2,3":"2,3");
        // TOP(101) fetches one row more than is returned, so hasMore can be reported without
        // counting.
        command.CommandText=$"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka,m.Brm1,m.Brm2,m.Brm3,m.Brm4,m.Brm2Carpan,m.Brm3Carpan,m.Brm4Carpan FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu IN({types}) AND {scope} AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu";
        command.Parameters.AddWithValue("@company",context.Company);command.Parameters.AddWithValue("@search",search);
        var rows=await SqlRowReader.Read(command,ct);
        foreach(var row in rows)row["units"]=InvoiceUnits.Read(row);
        return new{data=rows.Take(100),hasMore=rows.Count>100};
    }

    /// <summary>
    /// Reads numbering options for a department with the same 9, 2 pair that Save passes to
    /// ErpNumbering.Consume.
    /// </summary>
    internal async Task<object> Numbers(string department,CancellationToken ct)
    {
        if(!Department(department))throw new ErpAccessDeniedException();
        return new{data=await ErpNumbering.Read(connection,null,new(context.Company,context.UserId,department,9,2),ct)};
    }

    /// <summary>
    /// Lists the recipes usable for a product. In common mode each row's id is the shared-product
    /// row Id, which is what Recipe expects in OrtakReceteKalemId; otherwise it is the recipe id.
    /// Recipes outside the user's departments are dropped after the query.
    /// </summary>
    internal async Task<object> Recipes(int product,bool common,CancellationToken ct)
    {
        await Material(product,null,ct);
        var rows=await Rows(null,common?"SELECT o.Id id,r.ReceteId,r.No code,r.Aciklama name,r.BolumKodu,o.Miktar,o.UretilecekUrunBirim Brm FROM dbo.UretimRecetesiTemelOrtakUretilecekMalzeme o JOIN dbo.UretimReceteleri r ON r.ReceteId=o.TemelReceteId WHERE r.SirketKodu=@company AND r.Aktif=1 AND o.UretilecekUrunId=@product ORDER BY r.No":"SELECT ReceteId id,ReceteId,No code,Aciklama name,BolumKodu,Miktar,Brm FROM dbo.UretimReceteleri WHERE SirketKodu=@company AND ISNULL(OrtakRecete,0)=0 AND MalzemeId=@product ORDER BY No",ct,("@company",context.Company),("@product",product));
        return new{data=rows.Where(r=>Department(S(r,"BolumKodu")))};
    }

    /// <summary>
    /// Besides the fields ProductionRecipeStore.HidePrices handles, this removes the FIFO invoice
    /// list as well.
    /// </summary>
    private static void Hide(Dictionary<string,object> row)
    {
        ProductionRecipeStore.HidePrices(row);
        row.Remove("FifoFaturalar");
    }

    /// <summary>
    /// Returns an order for editing together with its version and the session scope; Save and
    /// Command later require both to be sent back unchanged.
    /// </summary>
    internal async Task<object> Open(int id,CancellationToken ct)
    {
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try
        {
            // The version is computed from the raw snapshot before display keys are added, the
            // same way Save and Command compute it from a fresh Raw.
            var snapshot=await Raw(id,tx,ct);var version=SectoralDefinitionStore.Version(snapshot);
            var m=await Material(I(snapshot.Header,"MalzemeId"),tx,ct);snapshot.Header["units"]=InvoiceUnits.Read(m);snapshot.Header["MKodu"]=S(m,"Kodu");snapshot.Header["MAdi"]=S(m,"Adi");
            foreach(var row in snapshot.Lines){var product=await Material(I(row,"MalzemeId"),tx,ct);row["units"]=InvoiceUnits.Read(product);row["id"]=I(row,"Id");}
            // Stage flags come from the order's stored AsamaId values against the recipe's current
            // active stages.
            var recipe=await Recipe(snapshot.Header,tx,ct);var stages=await Stages(I(recipe.Header,"ReceteId"),snapshot.Stages.Select(r=>I(r,"AsamaId")).ToArray(),tx,ct);
            await tx.CommitAsync(ct);
            // Prices are hidden after commit; only the returned dictionaries change.
            if(!context.CanPrices){Hide(snapshot.Header);foreach(var row in snapshot.Lines)Hide(row);}
            return new{data=new{header=PublicHeader(snapshot.Header),details=snapshot.Lines.Select(PublicLine),quality=snapshot.Quality.Select(r=>Fields(r,WorkOrderRules.Quality.Select(f=>f.Field).Concat(["Id","IsemriId","Sira"]))),stages=snapshot.Stages.Select(r=>Fields(r,["Id","IsemriId","AsamaId"]))},version,scope=context.Scope,recipeStages=stages,recipeGeneralWaste=N(recipe.Header,"FireOrani"),recipeNo=S(recipe.Header,"No")};
        }finally{tx.Dispose();}
    }

    /// <summary>
    /// Loads an order's header and its four child sets (lines, quality, stages, production stages).
    /// Inside a transaction every read uses UPDLOCK,HOLDLOCK, so competing writers wait until
    /// commit. A missing header and a header outside the user's department both throw
    /// ErpAccessDeniedException, and so does any out-of-scope material on the header or on any
    /// line.
    /// </summary>
    internal async Task<WorkOrderSnapshot> Raw(int id,SqlTransaction tx,CancellationToken ct)
    {
        var header=(await Rows(tx,"SELECT * FROM dbo.UretimIsEmirleri "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE IsEmriId=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!Department(S(header,"BolumKodu")))throw new ErpAccessDeniedException();
        await Material(I(header,"MalzemeId"),tx,ct);
        var lines=await Children("UretimIsEmriDetaylari","IsEmriId");foreach(var row in lines)await Material(I(row,"MalzemeId"),tx,ct);
        var quality=await Children("KaliteKontrolUretimIsEmri","IsemriId");var stages=await Children("UretimIsEmriAsamalari","IsemriId");var production=await Children("UretimAsamalari","IsEmriId");
        return new(header,lines,quality,stages,production);
        // Table and column names come only from the literals above, wrapped in brackets; rows are
        // returned in Id order.
        async Task<Dictionary<string,object>[]> Children(string table,string parent)=>(await Rows(tx,$"SELECT * FROM dbo.[{table}] {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE [{parent}]=@id ORDER BY Id",ct,("@id",id))).ToArray();
    }

    /// <summary>
    /// Validates values against the table's schema, with id 0 meaning insert, then writes them;
    /// Save uses the returned value as the order id for child rows.
    /// </summary>
    private async Task<int> Write(SqlTransaction tx,string table,string key,int id,Dictionary<string,object> values,CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,table,timeout,ct),values,id==0);
        return await SqlRecordWriter.Write(connection,tx,table,key,id,values,timeout,ct);
    }

    /// <summary>
    /// Projects a row onto the listed keys, dropping duplicates and any key the row lacks.
    /// </summary>
    private static Dictionary<string,object> Fields(Dictionary<string,object> row,IEnumerable<string> fields)=>fields.Distinct().Where(row.ContainsKey).ToDictionary(k=>k,k=>row[k]);

    /// <summary>
    /// Inserts or updates an order with its lines, stages and quality rows. On top of Input it
    /// requires exactly eight quality rows and distinct positive stage ids. Every check and the
    /// recalculation run before the first write, all inside one serializable transaction.
    /// </summary>
    internal async Task<object> Save(WorkOrderWrite input,CancellationToken ct)
    {
        Input(input);
        if(input.Id<0||input.Header==null||input.Lines==null||input.Quality==null||input.Stages==null||input.Quality.Length!=8||input.Stages.Length>10000||input.Stages.Any(s=>s<=0)||input.Stages.Distinct().Count()!=input.Stages.Length)throw new ArgumentException("İş emri bilgilerini kontrol edin.");
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try
        {
            var copy=input.CopyFromId>0?await Raw(input.CopyFromId,tx,ct):null;
            // Copying is allowed only into a new order, and only if the source still has the
            // version the client copied.
            if(copy!=null&&(input.Id!=0||SectoralDefinitionStore.Version(copy)!=input.CopyFromVersion))throw new CardRuleException("Kopyalanacak iş emri değişmiş. Yeniden kopyalayın.",409);
            var old=input.Id>0?await Raw(input.Id,tx,ct):null;
            // Optimistic concurrency: a stored version that differs from the client's means
            // someone else saved in between.
            if(old!=null&&SectoralDefinitionStore.Version(old)!=input.Version)throw new CardRuleException("İş emri başka bir işlemde değişmiş. Yeniden açın.",409);
            var h=Merge(old?.Header,ProductionDefinitions.Parse(WorkOrderRules.Header,input.Header));
            // Quantity is rejected when the merged value is null, and also when the client sent an
            // explicit null or a blank string, even though the stored value exists.
            if(h.GetValueOrDefault("Miktar")==null||input.Header.TryGetValue("Miktar",out var quantity)&&(quantity.ValueKind==JsonValueKind.Null||quantity.ValueKind==JsonValueKind.String&&string.IsNullOrWhiteSpace(quantity.GetString())))throw new CardRuleException("Üretilecek malzeme miktarını girin.");
            if(I(h,"MalzemeId")<=0)throw new CardRuleException("Üretilecek ürünü seçin.");
            var no=S(h,"No");if(no.Length>16)throw new CardRuleException("No en fazla 16 karakter olabilir.");
            var department=S(h,"BolumKodu");
            // Unlike Department, an empty department code is allowed here only for unrestricted
            // users or when it is listed in their departments, and the code must then exist in
            // Bolumler.
            if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(department))throw new ErpAccessDeniedException();
            if((await Rows(tx,"SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department",ct,("@company",context.Company),("@department",department))).Count==0)throw new CardRuleException("Şb / Bölüm seçimi yapılmamış veya geçersiz.");
            var warehouse=await Warehouse(I(h,"AmbarId"),tx,ct);
            // Both dates must be DateTime values with a year from 1753 to 9998; 1753 is the lower
            // bound of SQL Server datetime.
            foreach(var key in new[]{"Tarih","PlanlananBaslangicTarihi"}){var at=h.GetValueOrDefault(key);if(at is not DateTime d||d.Year is<1753 or>9998)throw new CardRuleException("Tarih ve planlanan başlangıcı kontrol edin.");}
            // A planned end not after the planned start is replaced by the stored value, or by
            // null for a new order, instead of being rejected.
            if(h.GetValueOrDefault("PlanlananBitisTarihi") is DateTime end&&end<=Convert.ToDateTime(h["PlanlananBaslangicTarihi"]))h["PlanlananBitisTarihi"]=old?.Header.GetValueOrDefault("PlanlananBitisTarihi");
            // Status must be 0 or 1 unless it is unchanged from the stored or copied order. A
            // stored 2 resent as 2 passes; a new order with 2 fails.
            if(I(h,"Durumu") is not(0 or 1)&&((old??copy)==null||I((old??copy).Header,"Durumu")!=I(h,"Durumu")))throw new CardRuleException("İş emri durumunu kontrol edin.");
            var material=await Material(I(h,"MalzemeId"),tx,ct);
            var former=old??copy;
            // The product type is checked only when the product is new or changed: it must be
            // active and of type 2 or 3, or type 0 when the trade-material policy is set to true.
            if(former==null||I(former.Header,"MalzemeId")!=I(h,"MalzemeId"))
            {
                if(material.GetValueOrDefault("Aktif") is not true||I(material,"Turu") is not(2 or 3)&&(I(material,"Turu")!=0||context.Policy.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is not true))throw new CardRuleException("Üretilecek ürün seçimi geçersiz.");
            }
            // The order number must be unique in the company apart from this order; under a
            // serializable transaction the range lock also blocks a concurrent insert of the same
            // number.
            if((await Rows(tx,"SELECT IsEmriId FROM dbo.UretimIsEmirleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@no AND IsEmriId<>@id",ct,("@company",context.Company),("@no",no),("@id",input.Id))).Count>0)throw new CardRuleException("Bu numaralı üretim iş emri kayıtlı. Numarasını değiştirin.",409);
            if(I(h,"KaliteKontrolId")>0&&(await Rows(tx,"SELECT Id FROM dbo.UretimKaliteKontrolKriterleri WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(h,"KaliteKontrolId")),("@company",context.Company))).Count==0)throw new ErpAccessDeniedException();
            var recipe=await Recipe(h,tx,ct);
            // A zero recipe ratio is rejected only when there is a nonzero quantity to convert.
            if(N(recipe.Output??recipe.Header,"Oran")==0m&&N(h,"Miktar")!=0m)throw new CardRuleException("Reçetenin ana birim oranı sıfır olduğu için iş emri miktarları hesaplanamıyor. Reçete oranını kontrol edin.");
            var lines=Plan(input.Lines,old?.Lines??Array.Empty<Dictionary<string,object>>(),WorkOrderRules.Lines);
            var quality=Plan(input.Quality,old?.Quality??Array.Empty<Dictionary<string,object>>(),WorkOrderRules.Quality);
            for(var i=0;i<lines.Length;i++)
            {
                // The previous version of a line is the stored row with the same Id, or the copied
                // source line named by CopyLineId (denied when there is no copy or no such line),
                // or null for a plain new line.
                var row=lines[i];var copyLine=input.Lines[i].CopyLineId;var previous=I(row,"Id")>0?old!.Lines.Single(o=>I(o,"Id")==I(row,"Id")):copyLine>0?copy?.Lines.SingleOrDefault(o=>I(o,"Id")==copyLine)??throw new ErpAccessDeniedException():null;
                var data=await Material(I(row,"MalzemeId"),tx,ct);
                // Packaging lines are recognised by matching any of the output's twelve AmbalajId
                // columns.
                var package=recipe.Output!=null&&Enumerable.Range(1,12).Any(n=>I(recipe.Output,$"AmbalajId{n:00}")==I(row,"MalzemeId"));
                if(previous==null||I(previous,"MalzemeId")!=I(row,"MalzemeId"))
                {
                    // New or changed materials must be active and of type 0, 1, 2 or 9, unless the
                    // line is linked to a recipe detail or is packaging.
                    if(I(row,"ReceteDetayId")<=0&&!package&&(data.GetValueOrDefault("Aktif") is not true||I(data,"Turu") is not(0 or 1 or 2 or 9)))throw new CardRuleException("Tüketilecek malzeme seçimi geçersiz.");
                }
                // Without price rights, the client's cost is ignored: the previous line's cost is
                // kept, or 0 for a new line.
                if(!context.CanPrices)row["FifoBrmMaliyet"]=previous==null?0m:N(previous,"FifoBrmMaliyet");
                // A recipe-detail link must still point to a detail of this recipe with the same
                // material.
                if(I(row,"ReceteDetayId")>0&&(await Rows(tx,"SELECT ID FROM dbo.UretimReceteDetaylari WITH(HOLDLOCK) WHERE ID=@id AND ReceteId=@recipe AND MalzemeId=@material",ct,("@id",I(row,"ReceteDetayId")),("@recipe",I(recipe.Header,"ReceteId")),("@material",I(row,"MalzemeId")))).Count==0)throw new CardRuleException("Reçete detay bağlantısı değişmiş. Reçeteden güncelleyin.",409);
            }
            // refresh is false, so the costs set above are kept rather than priced again.
            await CalculateRows(h,lines,recipe,tx,input.GeneralWaste,true,false,ct);
            var ids=await Rows(tx,"SELECT Id FROM dbo.UretimReceteAsamalari WITH(HOLDLOCK) WHERE ReceteId=@id AND Aktif=1",ct,("@id",I(recipe.Header,"ReceteId")));
            // Every selected stage must still be an active stage of the recipe.
            var selected=input.Stages;if(selected.Any(id=>ids.All(r=>I(r,"Id")!=id)))throw new CardRuleException("Reçete aşamaları değişmiş. Yeniden açın.",409);
            var header=Fields(h,WorkOrderRules.Header.Select(f=>f.Field).Concat(["AnaMiktari","AnaBrmOrani","BirimMaliyet","BrmMaliyet","HammaddeTutari","IscilikTutari","ToplamTutar"]));
            // The company is always taken from the context, never from input.
            header.Remove("BirimMaliyet");header["SirketKodu"]=context.Company;
            // A document number is consumed only for inserts, inside the same transaction, so a
            // rollback also releases it.
            if(input.Id==0)await ErpNumbering.Consume(connection,tx,new(context.Company,context.UserId,department,9,2),input.NumberMode,input.NumberTemplateId,no,ct);
            var productionId=await Write(tx,"UretimIsEmirleri","IsEmriId",input.Id,header,ct);
            // Lines, stages and quality rows are replaced wholesale; UretimAsamalari is left
            // untouched on save.
            await Rows(tx,"DELETE FROM dbo.UretimIsEmriDetaylari WHERE IsEmriId=@id;DELETE FROM dbo.UretimIsEmriAsamalari WHERE IsemriId=@id;DELETE FROM dbo.KaliteKontrolUretimIsEmri WHERE IsemriId=@id",ct,("@id",productionId));
            // Lines whose recalculated quantity is zero are not stored.
            foreach(var row in lines.Where(r=>N(r,"Miktar")!=0m)){var values=Fields(row,WorkOrderRules.Lines.Select(f=>f.Field).Concat(["MalzemeKodu","MalzemeAdi","AnaMiktari","FireMiktar","MevcutStok","ToplamRezerveStok","SonStok","FifoFaturalar"]));values["IsEmriId"]=productionId;await Write(tx,"UretimIsEmriDetaylari","Id",0,values,ct);}
            foreach(var item in input.Stages)await Write(tx,"UretimIsEmriAsamalari","Id",0,new(){["IsemriId"]=productionId,["AsamaId"]=item},ct);
            // Quality rows are renumbered by array position, 1 to n, whatever Sira the client
            // sent.
            for(var i=0;i<quality.Length;i++){var values=Fields(quality[i],WorkOrderRules.Quality.Select(f=>f.Field));values["IsemriId"]=productionId;values["Sira"]=i+1;await Write(tx,"KaliteKontrolUretimIsEmri","Id",0,values,ct);}
            // The audit entry is written inside the transaction, so it is committed or rolled back
            // together with the data.
            await Audit(tx,productionId,h,input.Id==0?"Ekle":"Düzenle",ct);
            await tx.CommitAsync(ct);return new{id=productionId};
        }finally{tx.Dispose();}
    }
    /// <summary>
    /// Writes a business log entry for an order action. The date is formatted as dd.MM.yyyy HH:mm
    /// and the total in tr-TR format with a TL suffix; "Ekle" marks an insert and "Sil" a deletion.
    /// The Material call can itself throw ErpAccessDeniedException.
    /// </summary>
    private async Task Audit(SqlTransaction tx,int id,Dictionary<string,object> h,string action,CancellationToken ct)
    {
        var material=await Material(I(h,"MalzemeId"),tx,ct);
        await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.Name,9,2,id,"Üretim İş Emri · "+action,action=="Ekle",ct,details:ErpBusinessLog.Fields(("Fiş Tarihi",h.GetValueOrDefault("Tarih") is DateTime d?d.ToString("dd.MM.yyyy HH:mm"):""),("No",S(h,"No")),("Tür","Üretim İş Emri"),("Malzeme",S(material,"Kodu")+" · "+S(material,"Adi")),("Tutar",N(h,"ToplamTutar").ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" TL"),("Açıklama",S(h,"Aciklama"))),deleted:action=="Sil");
    }

    /// <summary>
    /// Deletes, closes or reopens an order after checking the session scope and the order version
    /// under a serializable transaction.
    /// </summary>
    internal async Task<object> Command(WorkOrderCommand input,CancellationToken ct)
    {
        Scope(input.Scope);
        if(input.Action is not("delete"or"close"or"reopen"))throw new ArgumentException("İş emri komutu geçersiz.");
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        try
        {
            var before=await Raw(input.Id,tx,ct);
            if(SectoralDefinitionStore.Version(before)!=input.Version)throw new CardRuleException("İş emri başka bir işlemde değişmiş. Yeniden açın.",409);
            if(input.Action=="delete")
            {
                // Deletion is refused once any production references the order; the lock holds
                // that check until commit.
                if((await Rows(tx,"SELECT TOP(1) UretimId FROM dbo.Uretimler WITH(UPDLOCK,HOLDLOCK) WHERE IsEmriId=@id",ct,("@id",input.Id))).Count>0)throw new CardRuleException("Üretimlerde kullanılmış iş emri silinemez.",409);
                // The audit is written before the delete, while the header still exists for it to
                // describe.
                await Audit(tx,input.Id,before.Header,"Sil",ct);
                await Rows(tx,"DELETE FROM dbo.UretimIsEmriDetaylari WHERE IsEmriId=@id;DELETE FROM dbo.UretimIsEmriAsamalari WHERE IsemriId=@id;DELETE FROM dbo.KaliteKontrolUretimIsEmri WHERE IsemriId=@id;DELETE FROM dbo.UretimAsamalari WHERE IsEmriId=@id;DELETE FROM dbo.UretimIsEmirleri WHERE IsEmriId=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",context.Company));
            }
            else{await Write(tx,"UretimIsEmirleri","IsEmriId",input.Id,new(){["Kapatildi"]=input.Action=="close"},ct);await Audit(tx,input.Id,before.Header,input.Action=="close"?"Emri Kapat":"Kapatma Geri Al",ct);}
            // affected is always 1 on success; failures throw instead.
            await tx.CommitAsync(ct);return new{affected=1};
        }finally{tx.Dispose();}
    }

    /// <summary>
    /// Fills MevcutStok, ToplamRezerveStok and SonStok for a line. Stock is the sum of main
    /// quantity times GirisCikisKodu in the warehouse (matched by code) up to the end of today.
    /// Reserved is the main quantity of lines in status-0 orders dated within the last 30 days that
    /// consume from the warehouse (matched by id). Both respect the department filter and the
    /// user's access. For example, 120 in stock and 45 reserved give 75.
    /// </summary>
    private async Task Stock(Dictionary<string,object> row,Dictionary<string,object> warehouse,string department,SqlTransaction tx,CancellationToken ct)
    {
        var args=new (string,object)[]{("@company",(object)context.Company),("@material",(object)I(row,"MalzemeId")),("@warehouse",(object)S(warehouse,"AmbarKodu")),("@wid",(object)I(warehouse,"ID")),("@department",(object)department),("@all",(object)context.Access.Unrestricted),("@departments",(object)SqlXmlList.Serialize(context.Access.Departments)),("@hidden",(object)context.CanHidden),("@end",(object)DateTime.Today.AddDays(1)),("@start",(object)DateTime.Now.AddDays(-30))};
        var scope="(@all=1 OR ISNULL(BolumKodu,'')='' OR BolumKodu IN(SELECT value FROM "+SqlXmlList.Rows("@departments")+"))";
        var stock=await Rows(tx,"SELECT SUM(ISNULL(AnaMiktari,0)*ISNULL(GirisCikisKodu,0)) Quantity FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@material AND Tarih<@end AND AmbarKodu=@warehouse AND (@department='' OR BolumKodu=@department) AND "+scope+" AND (@hidden=1 OR ISNULL(GizliBelge,0)=0)",ct,args);
        // When AnaMiktari is null, a line's reserved amount falls back to Miktar times BrmCarpani,
        // with 0 and 1 as the defaults.
        var reserved=await Rows(tx,"SELECT SUM(ISNULL(d.AnaMiktari,ISNULL(d.Miktar,0)*ISNULL(d.BrmCarpani,1))) Quantity FROM dbo.UretimIsEmriDetaylari d JOIN dbo.UretimIsEmirleri w ON w.IsEmriId=d.IsEmriId WHERE w.SirketKodu=@company AND w.Durumu=0 AND w.Tarih>=@start AND d.MalzemeId=@material AND d.SarfAmbar=@wid AND (@department='' OR w.BolumKodu=@department) AND (@all=1 OR ISNULL(w.BolumKodu,'')='' OR w.BolumKodu IN(SELECT value FROM "+SqlXmlList.Rows("@departments")+"))",ct,args);
        row["MevcutStok"]=stock.Count>0?N(stock[0],"Quantity"):0m;row["ToplamRezerveStok"]=reserved.Count>0?N(reserved[0],"Quantity"):0m;row["SonStok"]=N(row,"MevcutStok")-N(row,"ToplamRezerveStok");
    }

    private async Task<List<Dictionary<string,object>>> Movements(int material,SqlTransaction tx,CancellationToken ct)
    {
        // All document lines for a material, oldest first, limited by department access and by
        // hidden-document rights; HOLDLOCK is applied whether or not a transaction is passed.
        var rows=await Rows(tx,"SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id AND (@all=1 OR ISNULL(BolumKodu,'')='' OR BolumKodu IN(SELECT value FROM "+SqlXmlList.Rows("@departments")+")) AND (@hidden=1 OR ISNULL(GizliBelge,0)=0) ORDER BY Tarih,ID",ct,("@company",context.Company),("@id",material),("@all",context.Access.Unrestricted),("@departments",SqlXmlList.Serialize(context.Access.Departments)),("@hidden",context.CanHidden));
        return rows;
    }
    /// <summary>
    /// Maps a movement row for MaterialMovementCalculations; optional price columns stay null when
    /// the row has no value.
    /// </summary>
    private static MaterialCostMovement Movement(Dictionary<string,object> r)=>new(I(r,"ID"),Convert.ToDateTime(r["Tarih"]),I(r,"GirisCikisKodu"),I(r,"Turu"),N(r,"AnaMiktari"),N(r,"Net"),N(r,"YansiyanAntrepoMasraflariNet"),r.GetValueOrDefault("YansiyanAntrepoMasraflariFiyat")==null?null:N(r,"YansiyanAntrepoMasraflariFiyat"),N(r,"YansiyanGiderlerNet"),r.GetValueOrDefault("YansiyanGiderlerNetFiyat")==null?null:N(r,"YansiyanGiderlerNetFiyat"),N(r,"YansiyanDisTicaretMasraflari"),r.GetValueOrDefault("YansiyanDisTicaretMasraflariFiyat")==null?null:N(r,"YansiyanDisTicaretMasraflariFiyat"),N(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),r.GetValueOrDefault("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat")==null?null:N(r,"YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),S(r,"AmbarKodu"));
    /// <summary>
    /// Unit cost of one movement: net plus warehousing, expense and foreign-trade charges, minus
    /// price-difference income, divided by main quantity. For a plain quotient, net 1000 with 100
    /// expenses over 50 units gives 22.
    /// </summary>
    private static decimal Cost(Dictionary<string,object> r)=>ProductionRecipeMath.Divide(N(r,"Net")+N(r,"YansiyanAntrepoMasraflariNet")+N(r,"YansiyanGiderlerNet")+N(r,"YansiyanDisTicaretMasraflari")-N(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),N(r,"AnaMiktari"));

    /// <summary>
    /// Picks a unit cost for a line by mode. "policy" maps UretimMaliyetYontemi 1, 2 and 3 to
    /// last-fallback, purchase and recipe, and anything else to fifo-fallback. Recipe mode uses the
    /// linked detail price, or 0 when there is no link. The last-* modes read the newest matching
    /// movement. FIFO modes use MaterialMovementCalculations and also record the covering invoice
    /// numbers in FifoFaturalar.
    /// </summary>
    private async Task<decimal> Price(Dictionary<string,object> row,Dictionary<string,object> material,Dictionary<string,object> recipe,Dictionary<string,object> warehouse,SqlTransaction tx,string mode,DateTime date,CancellationToken ct)
    {
        var movements=await Movements(I(row,"MalzemeId"),tx,ct);
        // Despite its name, this array is ordered newest first, so FirstOrDefault finds the latest
        // movement.
        var chronological=movements.OrderByDescending(r=>r.GetValueOrDefault("Tarih")).ThenByDescending(r=>I(r,"ID")).ToArray();
        if(mode=="policy")mode=I(context.Policy,"UretimMaliyetYontemi") switch{1=>"last-fallback",2=>"purchase",3=>"recipe",_=>"fifo-fallback"};
        if(mode=="recipe")
        {
            if(I(row,"ReceteDetayId")<=0)return 0m;
            var detail=(await Rows(tx,"SELECT BrmFiyati,MalzemeId FROM dbo.UretimReceteDetaylari WHERE ID=@id AND ReceteId=@recipe",ct,("@id",I(row,"ReceteDetayId")),("@recipe",I(recipe,"ReceteId")))).SingleOrDefault()??throw new CardRuleException("Reçete satırı değişmiş. Reçeteden güncelleyin.",409);
            if(I(detail,"MalzemeId")!=I(row,"MalzemeId"))throw new ErpAccessDeniedException();
            return N(detail,"BrmFiyati");
        }
        switch(mode)
        {
            case"purchase":return await new ErpPricingService(connection,context.Company,timeout,tx).RequestPurchasePrice(material,context.Policy,date.Date,1,ct,3);
            case"sale":return (await new ErpPricingService(connection,context.Company,timeout,tx).Quote(material,null,context.Policy,"sales",date.Date,1,28,ct)).Price;
            case"last-purchase":return lastCost(true);
            case"last-sale":var sale=chronological.FirstOrDefault(r=>I(r,"GirisCikisKodu")==-1&&I(r,"Turu") is 7 or 8 or 9);return sale!=null?Cost(sale):0;
            // Falls back from the last purchase to the last incoming movement of any type when the
            // purchase cost is 0.
            case"last-fallback":var last=lastCost(true);return last>0?last:lastCost(false);
            case"fifo":case"fifo-fallback":
            {
                // fifo considers every movement up to today. fifo-fallback keeps only movements in
                // the line's warehouse and, when the recipe has a department, in that department.
                var considered=movements.Where(r=>Convert.ToDateTime(r["Tarih"])<DateTime.Today.AddDays(1)&&(mode=="fifo"||(S(r,"AmbarKodu")==S(warehouse,"AmbarKodu")&&(S(recipe,"BolumKodu")==""||S(r,"BolumKodu")==S(recipe,"BolumKodu"))))).ToArray();
                var price=MaterialMovementCalculations.Calculate(considered.Select(Movement),DateTime.Today.AddDays(1).AddSeconds(-1),null).Fifo;
                var remaining=considered.Sum(r=>N(r,"AnaMiktari")*I(r,"GirisCikisKodu"));var invoices=new List<string>();
                // Walks receipts newest first, collecting their numbers until they cover the
                // remaining balance. With a balance of 30 and receipts of 20 (A) then 15 (B), the
                // list becomes "A, B".
                foreach(var entry in considered.Where(r=>I(r,"GirisCikisKodu")==1).OrderByDescending(r=>r["Tarih"]).ThenByDescending(r=>I(r,"ID")))
                {
                    if(remaining<=0)break;invoices.Add(S(entry,"No"));remaining-=N(entry,"AnaMiktari");
                }
                row["FifoFaturalar"]=string.Join(", ",invoices.Distinct());
                // A zero FIFO price is kept in fifo mode; fifo-fallback then tries the last
                // purchase cost, then the last incoming cost.
                return (price>0||mode=="fifo")?price:lastCost(true)>0?lastCost(true):lastCost(false);
            }
            default:throw new ArgumentException("Fiyat komutu geçersiz.");
        }
        decimal lastCost(bool purchase)
        {
            // purchase limits the search to incoming movements of type 1 or 11; otherwise any
            // incoming movement counts.
            var found=chronological.FirstOrDefault(r=>I(r,"GirisCikisKodu")==1&&(!purchase||I(r,"Turu") is 1 or 11));
            return found==null?0:Cost(found);
        }
    }

    /// <summary>
    /// Suggests costs for one line (index 0 or more) or for all lines (index -1) without saving
    /// anything. Each price is converted to the line's unit by multiplying by BrmCarpani when the
    /// unit sequence is above 1; 2 per main unit at factor 12 gives 24.
    /// </summary>
    internal async Task<object> Prices(WorkOrderWrite input,string mode,int index,CancellationToken ct)
    {
        Input(input);
        if(!context.CanPrices)throw new ErpAccessDeniedException();
        var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try
        {
            var old=input.Id>0?await Raw(input.Id,tx,ct):null;var h=Merge(old?.Header,ProductionDefinitions.Parse(WorkOrderRules.Header,input.Header));
            if(!Department(S(h,"BolumKodu")))throw new ErpAccessDeniedException();
            var source=await Recipe(h,tx,ct);var lines=Plan(input.Lines,old?.Lines??Array.Empty<Dictionary<string,object>>(),WorkOrderRules.Lines);
            if(index<-1||index>=lines.Length)throw new ArgumentException("Fiyat satırını seçin.");
            var changes=new List<object>();
            for(var i=0;i<lines.Length;i++) if(index<0||index==i)
            {
                var row=lines[i];var material=await Material(I(row,"MalzemeId"),tx,ct);
                var warehouse=await Warehouse(I(row,"SarfAmbar")>0?I(row,"SarfAmbar"):I(source.Header,"AmbarId"),tx,ct);
                var price=await Price(row,material,source.Header,warehouse,tx,mode,h["Tarih"] is DateTime date?date:DateTime.Today,ct);
                changes.Add(new{index=i,cost=price*(I(row,"BrmSira")<=1?1:N(row,"BrmCarpani"))});
            }
            await tx.CommitAsync(ct);return new{changes};
        }finally{tx.Dispose();}
    }
    /// <summary>
    /// Company-scoped material lookup, locked inside a transaction. A missing material and one
    /// outside the user's scope both throw ErpAccessDeniedException, which several callers catch to
    /// skip rows.
    /// </summary>
    private async Task<Dictionary<string,object>> Material(int id,SqlTransaction tx,CancellationToken ct)
    {
        var item=(await Rows(tx,"SELECT * FROM dbo.Malzemeler "+(tx==null?"":"WITH(HOLDLOCK)")+" WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
        if(!MaterialCardRules.InScope(context.Access.Unrestricted,context.Access.Codes,context.Access.Departments,S(item,"YetkiKodu"),S(item,"BolumKodu")))throw new ErpAccessDeniedException();
        return item;
    }
    /// <summary>
    /// Unlike Material, a missing warehouse is reported as a rule error rather than as access
    /// denied.
    /// </summary>
    private async Task<Dictionary<string,object>> Warehouse(int id,SqlTransaction tx,CancellationToken ct)
    {
        var rows=await Rows(tx,"SELECT * FROM dbo.MalzemeAmbarlari "+(tx==null?"":"WITH(HOLDLOCK)")+" WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company));
        return rows.SingleOrDefault()??throw new CardRuleException("Ambar seçimi yapılmamış veya geçersiz.");
    }
    private Task<List<Dictionary<string,object>>> Rows(SqlTransaction tx,string sql,CancellationToken ct,params(string,object)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,args);
    /// <summary>
    /// An empty department code counts as visible to every user.
    /// </summary>
    private bool Department(string code)=>context.Access.Unrestricted||code==""||context.Access.Departments.Contains(code);
    /// <summary>
    /// Rejects requests from a screen opened under a different user or company session with a 409.
    /// </summary>
    private void Scope(string scope){if(scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);}
    /// <summary>
    /// Common input checks shared by LoadRecipe, Calculate, Prices and Save; number mode must be
    /// manual, standard or dynamic.
    /// </summary>
    private void Input(WorkOrderWrite input)
    {
        Scope(input.Scope);
        if(input.Id<0||input.CopyFromId<0||input.Header==null||input.Lines==null||input.Quality==null||input.Stages==null||input.Lines.Length>10000||input.Quality.Length>8||input.Stages.Length>10000||input.NumberMode is not("manual"or"standard"or"dynamic"))
            throw new ArgumentException("İş emri bilgilerini kontrol edin.");
    }
    /// <summary>
    /// Missing keys and null values read as 0; conversion uses the invariant culture.
    /// </summary>
    internal static int I(IReadOnlyDictionary<string,object> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0,CultureInfo.InvariantCulture);
    internal static decimal N(IReadOnlyDictionary<string,object> r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0,CultureInfo.InvariantCulture);
    /// <summary>
    /// Missing keys and null values read as an empty string.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string,object> r,string k)=>Convert.ToString(r.GetValueOrDefault(k),CultureInfo.InvariantCulture)??string.Empty;
    /// <summary>
    /// Header is the recipe row; Output is the shared-recipe product row, or null when the recipe
    /// is used directly.
    /// </summary>
    private sealed record RecipeSource(Dictionary<string,object> Header,Dictionary<string,object> Output);
}
