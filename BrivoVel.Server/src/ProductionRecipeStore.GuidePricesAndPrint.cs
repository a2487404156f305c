/*
 * Reprices production recipes in bulk, lists the production runs that used a recipe, and builds
 * report data for printing one recipe or the recipe list. It also has helpers that merge and plan
 * recipe row writes. Each public operation opens its own transaction on the shared connection,
 * reads through Raw, Rows and Material, and commits only at the end. Company, scope and rights
 * come from the shared context. In the movement and list paths, an access denial on a material
 * drops that row instead of failing the whole call.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using MaterialRules = BrivoVel.Application.MaterialCardRules;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    internal async Task<object> GuidePrices(string kind, RecipeGuidePrices input, CancellationToken ct)
    {
        // Any failed check gives the same access-denied error: a scope mismatch, missing admin or
        // price rights, a batch that is null, empty or over 10000 records, a non-positive or
        // duplicate id, or Linked used with a kind other than "cost".
        if (input.Scope != context.Scope || !context.Admin || !context.CanPrices || input.Records == null || input.Records.Length is < 1 or > 10000 || input.Records.Any(r => r.Id <= 0) || input.Records.Select(r => r.Id).Distinct().Count() != input.Records.Length || (input.Linked && kind != "cost")) throw new ErpAccessDeniedException();
        // Serializable isolation keeps the rows read in the loop stable until commit. An exception
        // anywhere leaves the transaction uncommitted, so no record in the batch is saved.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var updated = 0; var skipped = 0;
        foreach (var record in input.Records)
        {
            var current = await Raw(kind, record.Id, tx, ct);
            // This is an optimistic concurrency check. A single stale version aborts the whole
            // batch with status 409 and names the recipe No so the caller can reload.
            if (SectoralDefinitionStore.Version(current) != record.Version) throw new CardRuleException("Reçete değişti. Yeniden listeleyin: " + S(current.Header, "No"), 409);
            // Recipes that are not in use, archived or common are counted as skipped and left
            // unchanged; they are not treated as errors.
            if (current.Header.GetValueOrDefault("Kullanimda") is not true || current.Header.GetValueOrDefault("Arsivlendi") is true || current.Header.GetValueOrDefault("OrtakRecete") is true) { skipped++; continue; }
            // Cost recipes always allow advanced lines; other kinds need the context's
            // AdvancedRecipes right.
            var allowAdvanced = Cost(kind) || context.AdvancedRecipes;
            // The repriced rewrite is saved inside the same transaction, so later records in the
            // loop see the earlier saves.
            var rewrite = await RepricedWrite(kind, current, tx, allowAdvanced, input.Linked, 0m, ct);
            await SaveTransaction(kind, rewrite, tx, ct); updated++;
        }
        // For example, three records with one archived return updated 2 and skipped 1.
        await tx.CommitAsync(ct); return new { updated, skipped };
    }

    internal async Task<object> Movements(string kind, int id, CustomerAccess access, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // The result is not used. Any exception Raw throws for this kind and id ends the call
        // before movements are queried.
        await Raw(kind, id, tx, ct);
        var scope = new SqlFinancialReportScope(connection, tx, access, timeout);
        // The returned SQL fragment is appended to the WHERE clause. The JSON-serialized codes,
        // departments and hidden types below are passed as parameters for it to use.
        var financeScope = await scope.Where("Uretimler", "u", ct, false);
        var rows = await Rows(tx, "SELECT u.UretimId id,u.No,u.Tarih,u.MalzemeId,u.Miktar,u.Brm,u.Durumu,u.MaliyetHesaplandıKapandi,u.PartiNo,u.IsEmriId,u.ToplamTutar,u.BrmMaliyet,u.Aciklama,u.AmbarId FROM dbo.Uretimler u WHERE u.SirketKodu=@company AND u.ReceteId=@id AND (" + financeScope + ") ORDER BY u.Tarih DESC,u.UretimId DESC", ct, ("@company", context.Company), ("@id", id), ("@codes", JsonSerializer.Serialize(access.Codes)), ("@departments", JsonSerializer.Serialize(access.Departments)), ("@types", JsonSerializer.Serialize(access.HiddenTypes)));
        var allowed = new List<Dictionary<string,object?>>();
        foreach (var r in rows)
        {
            // Each row's material is checked against the caller's authority and department codes.
            // Rows outside that scope, or whose material lookup is denied, are silently dropped.
            // Kept rows gain the material code and name, and their prices are hidden without the
            // price right.
            try { var m = await Material(I(r,"MalzemeId"), tx, ct); if (MaterialRules.InScope(access.Unrestricted,access.Codes,access.Departments,S(m,"YetkiKodu"),S(m,"BolumKodu"))) { r["Kodu"]=S(m,"Kodu");r["Adi"]=S(m,"Adi");if(!context.CanPrices)HidePrices(r);allowed.Add(r);} } catch(ErpAccessDeniedException){}
        }
        await tx.CommitAsync(ct); return new { rows = allowed, canPrices = context.CanPrices };
    }

    internal async Task<ReportDataSnapshot> Print(string kind, ReportPrintFilter input, ReportDataCatalog catalog, CancellationToken ct)
    {
        // Type 2 prints the recipe list; every other type prints the single recipe in DocumentId.
        if (input.Type == 2) return await PrintList(kind, ct);
        if (input.DocumentId <= 0) throw new CardRuleException("Yazdırılacak reçeteyi seçin.");
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var snapshot = await Raw(kind,input.DocumentId,tx,ct);
        var header = snapshot.Header;
        var common=header.GetValueOrDefault("OrtakRecete") is true;
        if(header.GetValueOrDefault("Kullanimda") is not true) throw new CardRuleException("Kullanımda olmayan reçeteler yazdırılamaz.");
        if(header.GetValueOrDefault("Arsivlendi") is true) throw new CardRuleException("Arşivlenen reçeteler yazdırılamaz.");
        // All currencies are loaded and matched in memory. If the recipe's currency is not found,
        // the header prints "TRY".
        var currencies=await Rows(tx,"SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri",ct);
        var currency=currencies.FirstOrDefault(c=>I(c,"DovizTuru")==I(header,"DovizTuru"));
        // A recipe with no positive material id has no material. It prints an empty code and the
        // common-recipe caption.
        var material=I(header,"MalzemeId")>0?await Material(I(header,"MalzemeId"),tx,ct):null;
        var master=new Dictionary<string,object?>{["Tarih"]=header.GetValueOrDefault("Tarih"),["No"]=S(header,"No"),["Ozelkod"]=S(header,"Ozelkod"),["Miktar"]=header.GetValueOrDefault("Miktar"),["Brm"]=S(header,"Brm"),["MalzemeKodu"]=material==null?"":S(material,"Kodu"),["MalzemeAdi"]=material==null?"Ortak Üretim Reçetesi":S(material,"Adi"),["Aciklama"]=S(header,"Aciklama"),["OrtakReceteAciklama"]="",["DovizAciklama"]=currency==null?"TRY":S(currency,"MerkezBankasıKodu")};
        // Price columns are filled only for a non-common recipe when the caller has the price
        // right. A missing value becomes 0, and in every other case the column is null.
        foreach(var column in new[]{"ToplamTutar","BrmMaliyet","BrmMaliyetDovizli","Brm1Maliyeti","Brm1MaliyetiDovizli","Brm2Maliyeti","Brm2MaliyetiDovizli"}) master[column]=context.CanPrices&&!common?header.GetValueOrDefault(column)??0m:null;
        // A common recipe has no single quantity. Its outputs, packaging, quality criteria and
        // rates are folded into one multi-line text field instead.
        if(common)
        {
            master["Miktar"]=null; var text=new List<string>{S(header,"Aciklama"),"Üretilecek Ürünler:"};
            // Quantities use Turkish N2 formatting, so 1234.5 prints as "1.234,50". Only packaging
            // slots 01 to 12 with a positive id are listed.
            foreach(var r in snapshot.CommonOutputs){var m=await Material(I(r,"UretilecekUrunId"),tx,ct);text.Add(S(m,"Kodu")+" · "+S(m,"Adi")+" · "+N(r,"Miktar").ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" "+S(r,"UretilecekUrunBirim"));for(var i=1;i<=12;i++)if(I(r,$"AmbalajId{i:00}")>0){var p=await Material(I(r,$"AmbalajId{i:00}"),tx,ct);text.Add($"  Ambalaj {i:00}: {S(p,"Kodu")} · {S(p,"Adi")} · {N(r,$"AmbalajMiktar{i:00}").ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))}");}}
            // Quality rows where both the criterion and the expected value are empty are skipped.
            foreach(var r in snapshot.Quality.Where(r=>S(r,"Kriter")!=""||S(r,"OlmasiGerekenDeger")!="")) text.Add(S(r,"Kriter")+": "+S(r,"OlmasiGerekenDeger"));
            text.Add("Genel Fire Oranı: "+N(header,"FireOrani").ToString("N2",CultureInfo.GetCultureInfo("tr-TR"))+" · İşçilik Masraf Oranı: "+N(header,"IscilikMasrafOrani").ToString("N2",CultureInfo.GetCultureInfo("tr-TR")));
            master["OrtakReceteAciklama"]=string.Join(Environment.NewLine,text);
        }
        // The master row and the line, expense and packaging tables go into one snapshot. ToPrint
        // converts each set using the common flag.
        var result=new ReportDataSnapshot("DataSetUretim","UretimReceteDetayi","XtraReportUretimRecete1",[catalog.Table("DataSetUretim","UretimRecetesi",new[]{master}),catalog.Table("DataSetUretim","UretimReceteDetayi",await ToPrint(snapshot.Lines,"lines",common,tx,ct)),catalog.Table("DataSetUretim","UretimReceteGiderleri",await ToPrint(snapshot.Expenses,"expenses",common,tx,ct)),catalog.Table("DataSetUretim","UretimReceteAmbalajlari",await ToPrint(snapshot.Packaging,"packaging",common,tx,ct))]);
        await tx.CommitAsync(ct); return result;
    }
    private async Task<ReportDataSnapshot> PrintList(string kind, CancellationToken ct)
    {
        await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead,ct);
        // ReceteTuru is 2 for cost recipes and 1 otherwise. Rows then pass through HeaderAllowed.
        var headers=(await Rows(tx,"SELECT * FROM dbo.UretimReceteleri WHERE SirketKodu=@company AND ReceteTuru=@type AND Aktif=1 AND Kullanimda=1 ORDER BY ReceteId",ct,("@company",context.Company),("@type",Cost(kind)?2:1))).Where(HeaderAllowed).ToArray();
        var currencies=await Rows(tx,"SELECT DovizTuru,MerkezBankasıKodu,Aciklama FROM dbo.Dovizturleri",ct);
        var rows=new List<Dictionary<string,object?>>();
        foreach(var header in headers)
        {
            Dictionary<string,object?>? material=null;
            // If the material lookup is denied, the whole recipe is left out of the list.
            try{if(I(header,"MalzemeId")>0)material=await Material(I(header,"MalzemeId"),tx,ct);}catch(ErpAccessDeniedException){continue;}
            // Each row starts with one entry per list column, copied from the header.
            var row=ProductionRecipePrintSchema.ListColumns.ToDictionary(c=>c.Name,c=>header.GetValueOrDefault(c.Name));
            row["MKodu"]=material==null?"":S(material,"Kodu");
            row["MAdi"]=material==null?"Ortak Üretim Reçetesi":S(material,"Adi");
            var currency=currencies.FirstOrDefault(c=>I(c,"DovizTuru")==I(header,"DovizTuru"));
            row["DovizTuruYazi"]=currency==null?"":S(currency,"MerkezBankasıKodu");
            row["DovizAciklamaYazi"]=currency==null?"":S(currency,"Aciklama");
            // Unit costs for units 2 and 3 are the header cost times the material's multiplier;
            // for example, BrmMaliyet 10 with Brm2Carpan 12 gives Bmaliyet2 120. Without a
            // material the cost is 0, and if either value is not a decimal it is null.
            foreach(var level in new[]{2,3}){row["Brm"+level]=material==null?"":S(material,"Brm"+level);row["Bmaliyet"+level]=material==null?0m:header.GetValueOrDefault("BrmMaliyet") is decimal tl&&material.GetValueOrDefault("Brm"+level+"Carpan") is decimal carpan?tl*carpan:(decimal?)null;row["BrmMaliyetDovizli"+level]=material==null?0m:header.GetValueOrDefault("BrmMaliyetDovizli") is decimal usd&&material.GetValueOrDefault("Brm"+level+"Carpan") is decimal dovizCarpan?usd*dovizCarpan:(decimal?)null;}
            if(header.GetValueOrDefault("OrtakRecete") is true)row["Miktar"]=null;
            if(!context.CanPrices)HidePrices(row);
            // This makes every list column present in the row, adding null for any key that is
            // missing.
            foreach(var c in ProductionRecipePrintSchema.ListColumns)row.TryAdd(c.Name,null);
            rows.Add(row);
        }
        await tx.CommitAsync(ct);
        return new ReportDataSnapshot("ProductionRecipeList","Recipes","XtraReportProductionRecipeListWeb",[new ReportDataTable("Recipes",ProductionRecipePrintSchema.ListColumns,rows)]);
    }
    /// <summary>
    /// Copies previous into a case-insensitive dictionary, or starts empty if previous is null.
    /// Each change then overwrites or adds its key.
    /// </summary>
    private static Dictionary<string,object?> Merge(IReadOnlyDictionary<string,object?>? previous, Dictionary<string,object?> changes){var result=previous==null?new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase):new Dictionary<string,object?>(previous,StringComparer.OrdinalIgnoreCase);foreach(var pair in changes)result[pair.Key]=pair.Value;return result;}
    private static PlannedRow[] PlanRows(RecipeRowWrite[]? input, Dictionary<string,object?>[] previous, ProductionField[] schema)
    {
        // Null input keeps the previous rows as they are, each planned with the "quantity" basis,
        // no controls and zero copy ids.
        if(input==null)return previous.Select(r=>new PlannedRow(I(r,"Id"),new(r,StringComparer.OrdinalIgnoreCase),"quantity",null,0,0)).ToArray();
        // A row id of 0 means a new row. Positive ids must be unique, and no row or value set may
        // be null.
        if(input.Length>10000||input.Any(r=>r==null||r.Id<0||r.Values==null)||input.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1))throw new ArgumentException("Reçete satırlarını kontrol edin.");
        // A positive id must match exactly one previous row, or the call is denied. Parsed values
        // overlay the old row, and new rows also receive schema defaults.
        return input.Select(r=>{var old=r.Id<=0?null:previous.SingleOrDefault(p=>I(p,"Id")==r.Id)??throw new ErpAccessDeniedException();var parsed=Merge(old,ProductionDefinitions.Parse(schema,r.Values));if(old==null)Defaults(parsed,schema);return new PlannedRow(r.Id,parsed,r.Basis,r.Controls,r.CopyStageId,r.CopyLineId);}).ToArray();
    }
    /// <summary>
    /// Only keys still missing are filled. Decimals default to 0, except BrmCarpani, which defaults
    /// to 1. BrmSira and DovizTuru default to 1, Turu to 0, and other integers and dates to null.
    /// Checkboxes default to true only for Aktif, and any other type gets an empty string.
    /// </summary>
    private static void Defaults(Dictionary<string,object?> values, ProductionField[] fields) { foreach(var field in fields)values.TryAdd(field.Field,field.Type switch{"decimal"=>field.Field=="BrmCarpani"?1m:0m,"integer"=>field.Field is "BrmSira" or "DovizTuru"?(object)1:field.Field=="Turu"?0:null,"checkbox"=>field.Field=="Aktif","date"=>null,_=>string.Empty}); }
}
