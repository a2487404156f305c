/*
 * Saves production recipes inside one serializable transaction. Save opens the transaction, hands
 * the work to SaveTransaction and commits. Children synchronizes a recipe's child table: it
 * deletes stored rows that are no longer planned, then validates and writes each kept row through
 * Write. For stage rows it also saves their auto-control details through SaveStageControls. Unit,
 * Warehouse and Components normalize a row's unit, check the warehouse and expand material
 * components, each scoped by context.Company.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.RateLimiting;


namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    /// <summary>
    /// Resolves the row's unit against the material's units, treating a missing sequence 0 as the
    /// main unit 1. It writes the name, sequence and factor back, with AnaMiktari = Miktar ×
    /// factor; for example Miktar 3 with factor 12 gives 36. primaryOnly rejects any unit whose
    /// sequence is not 1. The method does no awaiting work and completes synchronously.
    /// </summary>
    private async Task Unit(Dictionary<string, object> row, Dictionary<string, object> material, bool primaryOnly = false)
    {
        int sequence = I(row, "BrmSira"); if (sequence == 0) sequence = 1;
        InvoiceUnit result = InvoiceUnits.Resolve(material, new(0, I(row, "MalzemeId"), S(row, "Brm"), N(row, "Miktar"), 0, 0, [], "", sequence, row.ContainsKey("BrmCarpani") ? N(row, "BrmCarpani") : null));
        if (primaryOnly && result.Sequence != 1) throw new ArgumentException("Ambalaj ve giderlerde malzemenin ana birimi kullanılır.");
        row["Brm"] = result.Name; row["BrmSira"] = result.Sequence; row["BrmCarpani"] = result.Factor; row["AnaMiktari"] = N(row, "Miktar") * result.Factor;
        await Task.CompletedTask;
    }

    private async Task Warehouse(int id, SqlTransaction? tx, CancellationToken ct)
    {
        // HOLDLOCK is added only inside a transaction, so the matched warehouse row stays locked
        // until commit. The warehouse must belong to the current company, or the call fails with
        // 400.
        var rows = await Rows(tx, $"SELECT ID FROM dbo.MalzemeAmbarlari {(tx==null?"":"WITH(HOLDLOCK)")} WHERE ID=@id AND SirketKodu=@company", ct, ("@id",id), ("@company",context.Company));
        if (rows.Count == 0) throw new CardRuleException("Ambar seçilmemiş veya geçersiz.", 400);
    }

    private async Task<object> Components(string kind, Plan plan, CancellationToken ct)
    {
        List<object> result = [];
        // Advanced plans divide by the header's Miktar; others divide by its main-unit quantity
        // AnaMiktari.
        decimal denominator = N(plan.Header, plan.Advanced ? "Miktar" : "AnaMiktari");
        foreach (PlannedRow line in plan.Lines.Where(r => I(r.Values,"MalzemeId") > 0))
        {
            Dictionary<string, object> material = await Material(I(line.Values,"MalzemeId"), null, ct);
            foreach (var component in await Rows(null, "SELECT b.Kodu,b.Adi,b.Brm,c.Miktari FROM dbo.MalzemeBilesenBaglantiMiktar c INNER JOIN dbo.MalzemeBilesenleri b ON b.Id=c.BilesenId WHERE c.MalzemeId=@id AND (b.SirketKodu=@company OR b.SirketKodu IS NULL) ORDER BY c.Id", ct, ("@id",I(line.Values,"MalzemeId")), ("@company",context.Company)))
            {
                // Percent components scale by 1/100; for example AnaMiktari 50 with Miktari 20 in
                // % gives 10.
                decimal amount = N(line.Values,"AnaMiktari") * N(component,"Miktari") / (S(component,"Brm") == "%" ? 100 : 1);
                // eslesmis is the component amount per unit of the header quantity.
                result.Add(new {kod=S(component,"Kodu"), adi=S(component,"Adi"), birim=S(component,"Brm"), malzemeAdi=S(material,"Adi"), malzemeBirim=S(material,"Brm1"), miktar=amount, eslesmis=ProductionRecipeMath.Divide(amount, denominator)});
            }
        }
        return result;
    }
    internal async Task<object> Save(string kind, RecipeWrite input, CancellationToken ct, Func<RecipeCopySource, SqlTransaction, CancellationToken, Task<RecipeSnapshot>>? authorizeCopy = null)
    {
        using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        object result = await SaveTransaction(kind, input, tx, ct, authorizeCopy);
        await tx.CommitAsync(ct);
        return result;
    }
    private async Task<int> Write(SqlTransaction tx, string table, string key, int id, Dictionary<string, object> values, CancellationToken ct)
    {
        // The schema check runs before every write; id 0 is passed as the insert flag.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, table, timeout, ct), values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    }
    private async Task<int[]> Children(SqlTransaction tx, string table, string key, int parent, PlannedRow[] plan, Dictionary<string, object>[] previous, Dictionary<string, object> header, bool skipZero, CancellationToken ct)
    {
        // With skipZero set, rows whose Miktar is 0 are dropped, so stored rows with zero quantity
        // fall into the delete loop below.
        PlannedRow[] kept = plan.Where(r => !skipZero || N(r.Values, "Miktar") != 0).ToArray();
        foreach (var row in previous.Where(r => !kept.Any(p => p.Id == I(r, key))))
        {
            int id = I(row, key);
            if (table == "UretimReceteAsamalari")
            {
                // A stage already used by a production movement cannot be deleted (409); the lock
                // holds that check until commit.
                var usage = await Rows(tx, "SELECT TOP(1) Id FROM dbo.UretimAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE AsamaId=@id", ct, ("@id", id));
                if (usage.Count > 0) throw new CardRuleException("Üretim hareketi bulunan aşama silinemez; pasif yapabilirsiniz.", 409);
                // The stage's images, documents and auto-control details are removed before the
                // stage row itself.
                await Rows(tx, "DELETE dbo.UretimReceteAsamaResimleri WHERE UretimReceteAsamaId=@id;DELETE dbo.UretimReceteAsamalariDokumanBelge WHERE UretimReceteAsamaId=@id;DELETE dbo.UretimReceteAsamaOtoKontrolDetaylari WHERE AsamaId=@id", ct, ("@id", id));
            }
            // The delete is restricted to this recipe's ReceteId, so a key from another recipe
            // deletes nothing.
            await Rows(tx, $"DELETE dbo.[{table}] WHERE [{key}]=@id AND ReceteId=@parent", ct, ("@id", id), ("@parent", parent));
        }
        List<int> ids = [];
        foreach (PlannedRow item in kept)
        {
            // The key is dropped, and recipe, company and department are forced from the header,
            // so input cannot move a row elsewhere.
            Dictionary<string,object> values=new(item.Values);values.Remove(key);values["ReceteId"]=parent;values["SirketKodu"]=context.Company;values["BolumKodu"]=S(header,"BolumKodu");
            // Non-stage rows without a warehouse inherit the header's AmbarId.
            if(table!="UretimReceteAsamalari"&&I(values,"AmbarId")==0)values["AmbarId"]=I(header,"AmbarId");
            // A referenced machine must belong to the company or be shared (null SirketKodu);
            // otherwise access is denied.
            if(table=="UretimReceteAsamalari"&&I(values,"MakineId")>0&&(await Rows(tx,"SELECT Id FROM dbo.Makineler WITH(HOLDLOCK) WHERE Id=@id AND (SirketKodu=@company OR SirketKodu IS NULL)",ct,("@id",I(values,"MakineId")),("@company",context.Company))).Count==0)throw new ErpAccessDeniedException();
            if(table=="UretimReceteAsamalari")values["AsamaMiktari"]=N(header,"AnaMiktari");
            int result=await Write(tx,table,key,item.Id,values,ct);
            ids.Add(result);
            if (table == "UretimReceteAsamalari" && item.Controls != null) await SaveStageControls(tx, result, item.Controls, ct);
        }
        // Ids are returned in kept order, including the new ids of inserted rows.
        return [.. ids];
    }
    private async Task SaveStageControls(SqlTransaction tx, int stage, RecipeRowWrite[] input, CancellationToken ct)
    {
        Dictionary<string, object>[] stored = (await Rows(tx, "SELECT * FROM dbo.UretimReceteAsamaOtoKontrolDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE AsamaId=@id ORDER BY SiraNo,Id", ct, ("@id", stage))).ToArray();
        PlannedRow[] plan = PlanRows(input, stored, ProductionRecipeSchema.StageControls);
        // New controls with an empty Aciklama are skipped, while existing ones are kept even when
        // blank.
        PlannedRow[] kept = plan.Where(r => r.Id > 0 || S(r.Values, "Aciklama") != "").ToArray();
        foreach (Dictionary<string, object> row in stored.Where(r => !kept.Any(p => p.Id == I(r, "Id"))))
            await Rows(tx, "DELETE dbo.UretimReceteAsamaOtoKontrolDetaylari WHERE Id=@id AND AsamaId=@stage", ct, ("@id", I(row, "Id")), ("@stage", stage));
        for (int index = 0; index < kept.Length; index++)
        {
            PlannedRow row = kept[index];
            // SiraNo is renumbered 1, 2, 3… in kept order, closing gaps left by deletions.
            Dictionary<string,object> values=new(row.Values);values.Remove("Id");values["AsamaId"]=stage;values["SirketKodu"]=context.Company;values["SiraNo"]=index+1;
            await Write(tx,"UretimReceteAsamaOtoKontrolDetaylari","Id",row.Id,values,ct);
        }
    }
    private static readonly ErpCardAttachmentSchema StageFilesSchema = new("UretimReceteAsamaResimleri", "UretimReceteAsamalariDokumanBelge", "UretimReceteAsamaId", true, null, "asama-resim");

    /// <summary>
    /// Each row is copied and given a lowercase "id" holding the "ID" value, or null when "ID" is
    /// missing.
    /// </summary>
    internal static Dictionary<string, object>[] FilesForJson(Dictionary<string, object>[] source) =>
        source.Select(r => { Dictionary<string,object> copy=new(r); copy["id"]=r.GetValueOrDefault("ID"); return copy; }).ToArray();

    private sealed record BulkState(Dictionary<string,object>[] Recipes, Dictionary<string,object>[] Prices, Dictionary<string,object>[] Materials, Dictionary<string,object>[] Rates, Dictionary<string,object>[] Lines, Dictionary<string,object>[] Packaging);
    private sealed record CommonPlan(Dictionary<string, object> Header, PlannedRow[] Lines, PlannedRow[] Outputs, PlannedRow[] Quality);
}
