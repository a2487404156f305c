/*
 * Loads one production recipe and its child tables into a RecipeSnapshot, scoped to the current
 * company. The header is read and checked first, and only then are the detail tables, stage
 * images, documents and stage controls read. When a transaction is passed, lock hints hold the
 * rows until it ends. Every referenced material id is then passed to Material before returning.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    public async Task<RecipeSnapshot> Raw(string kind, int id, Microsoft.Data.SqlClient.SqlTransaction? tx, CancellationToken ct)
    {
        // SingleOrDefault throws if more than one row matches. No row becomes
        // ErpAccessDeniedException, as a failed check below does, so a missing recipe and a
        // forbidden one look alike.
        var header = (await Rows(tx, $"SELECT * FROM dbo.UretimReceteleri {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")}" +
            " WHERE ReceteId=@id AND SirketKodu=@company", ct, ("@id", id),
            ("@company", context.Company))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();

        // Equality operators bind left to right, so this reads (type is 2) != Cost(kind). A type-2
        // recipe passes only when Cost(kind) is true, and any other type only when it is false.
        if (!HeaderAllowed(header) || I(header, "ReceteTuru") == 2 != Cost(kind))
        {
            throw new ErpAccessDeniedException();
        }

        // Images and documents carry a SHA-256 of their blob column instead of the blob itself.
        var recipe = new RecipeSnapshot { Header = header,
        Lines = await Detail(tx, "UretimReceteDetaylari", "ID", id, ct),
        Packaging = await Detail(tx, "UretimReceteAmbalaj", "ID", id, ct),
        Expenses = await Detail(tx, "UretimReceteGiderleri", "ID", id, ct),
        Byproducts = await Detail(tx, "UretimReceteCikanYanUrunler", "ID", id, ct),
        Stages = await Detail(tx, "UretimReceteAsamalari", "Id", id, ct),
        CommonOutputs = (await Rows(tx, "SELECT * FROM dbo.UretimRecetesiTemelOrtakUretilecekMalzeme WHERE TemelReceteId=@id ORDER BY Id", ct, ("@id", id))).ToArray(),
        Quality = await Detail(tx, "KaliteKontrolSabitleriRecete", "Id", id, ct),
        CostCenters = await Detail(tx, "UretimRecetesiMasrafMerkeziBaglanti", "Id", id, ct),
        Images = (await Rows(tx, "SELECT r.ID,r.UretimReceteAsamaId,r.AnaResim,r.GrupAdi,HASHBYTES('SHA2_256',CONVERT(varbinary(max),r.img1)) ContentHash " +
            "FROM dbo.UretimReceteAsamaResimleri r WHERE r.UretimReceteAsamaId IN(SELECT Id FROM dbo.UretimReceteAsamalari WHERE ReceteId=@id) ORDER BY r.ID", ct, ("@id", id))).ToArray(),
        Documents = (await Rows(tx, "SELECT d.Id,d.UretimReceteAsamaId,d.Aciklama,d.DosyaAdi,d.DosyaTuru,d.Uzanti,d.BelgeTuru,d.BelgeTuruYazi,HASHBYTES('SHA2_256',CONVERT(varbinary(max),d.Belge)) ContentHash " +
            "FROM dbo.UretimReceteAsamalariDokumanBelge d WHERE d.UretimReceteAsamaId IN(SELECT Id FROM dbo.UretimReceteAsamalari WHERE ReceteId=@id) ORDER BY d.Id", ct, ("@id", id))).ToArray(),
        StageControls = (await Rows(tx, "SELECT * FROM dbo.UretimReceteAsamaOtoKontrolDetaylari WHERE AsamaId IN(SELECT Id FROM dbo.UretimReceteAsamalari WHERE ReceteId=@id) ORDER BY SiraNo,Id", ct, ("@id", id))).ToArray() };

        // Ids of 0 or below are dropped, so unset item references are skipped.
        var itemIDs = recipe.Lines.Concat(recipe.Packaging).Concat(recipe.Expenses).Concat(recipe.Byproducts)
            .Select(r => I(r, "MalzemeId")).Append(I(header, "MalzemeId")).Where(v => v > 0).Distinct();
        var outputItemIDs = itemIDs.Concat(recipe.CommonOutputs.Select(r => I(r, "UretilecekUrunId")));
        foreach (var itemID in outputItemIDs.Where(v => v > 0).Distinct())
        {
            // The result is discarded, and an exception from any call aborts the whole snapshot.
            _ = await this.Material(itemID, tx, ct);
        }
        // Format 00 yields AmbalajId01 through AmbalajId12, so i=3 gives AmbalajId03. The header's
        // labour expense item is added to these.
        foreach (var itemID in recipe.CommonOutputs.SelectMany(r => Enumerable.Range(1, 12).Select(i => I(r, $"AmbalajId{i:00}"))).Append(I(header, "IscilikMasrafMalzemeId"))
            .Where(v => v > 0).Distinct())
        {
            _ = await this.Material(itemID, tx, ct);
        }
        return recipe;
    }
    /// <summary>
    /// The recipe's child rows of one table, in key order; inside a transaction HOLDLOCK keeps them
    /// until it ends.
    /// </summary>
    private async Task<Dictionary<string, object?>[]> Detail(SqlTransaction? tx, string table, string key, int id, CancellationToken ct)
        => (await Rows(tx, $"SELECT * FROM dbo.[{table}] {(tx is null ? "" : "WITH(HOLDLOCK)")} WHERE ReceteId=@id ORDER BY [{key}]", ct, ("@id", id))).ToArray();
}
