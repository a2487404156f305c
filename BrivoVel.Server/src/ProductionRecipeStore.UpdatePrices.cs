/*
 * Builds unit-price recommendations for a production recipe's rows, each reported as a field name,
 * row index and value. With FIFO requested, it reads FIFO stock costs for recipe lines inside one
 * transaction, limited to the header's warehouse when one is set. Otherwise it walks lines and
 * packaging and prices each material through the purchase pricing service, or, in linked mode,
 * copies the unit cost of the price recipe a line references.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    public async Task<object> UpdatePrices(string kind, RecipeRefresh request, CancellationToken ct)
    {
        var input = request.Recipe;
        // Rejects callers whose scope differs from the recipe's or who lack price permission.
        if (input.Scope != context.Scope || !context.CanPrices) throw new ErpAccessDeniedException();
        // Only saved recipes (positive Id) have stored data; a new recipe leaves current null.
        var current = input.Id > 0 ? await Raw(kind, input.Id, default(SqlTransaction), ct) : null;
        // Either the requested mode or the stored flag marks a common recipe, which has no price
        // update.
        if (input.Mode == "common" || current?.Header.GetValueOrDefault("OrtakRecete") is true)
            throw new CardRuleException("Ortak reçetede birim fiyat güncellemesi bulunmuyor.");

        if (request.Fifo)
        {
            // Repeatable read holds locks on rows read by the FIFO lookups until commit.
            using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
            var plan = await Prepare(kind, input, current, transaction, false, ct);
            var warehouseId = I(plan.Header, "AmbarId");
            // Stays empty when the header has no warehouse, and is passed to the FIFO lookup as
            // is.
            var warehouseCode = "";
            if (warehouseId > 0)
            {
                await Warehouse(warehouseId, transaction, ct);
                var warehouse = await Rows(transaction, "SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company", ct, ("@id", warehouseId), ("@company", context.Company));
                // Single throws when the warehouse row is missing for this company.
                warehouseCode = S(warehouse.Single(), "AmbarKodu");
            }
            var recommendations = new List<object>();
            for (var i = 0; i < plan.Lines.Length; i++)
            {
                var row = plan.Lines[i].Values;
                if (I(row, "MalzemeId") <= 0) continue;
                var cost = await ErpStockCost.Fifo(connection, transaction, context.Company, I(row, "MalzemeId"), DateTime.Today, warehouseCode, timeout, ct);
                // FIFO cost is scaled by the row multiplier: cost 4 with BrmCarpani 12 gives 48.
                recommendations.Add(new { field = "lines", index = i, value = cost * N(row, "BrmCarpani") });
            }
            await transaction.CommitAsync(ct);
            return new { recommendations };
        }
        var recipe = await Prepare(kind, input, current, null, false, ct);
        // Falls back to today when the header date is not a DateTime.
        var date = recipe.Header.GetValueOrDefault("Tarih") is DateTime value ? value : DateTime.Today;
        var rows = new List<object>();
        foreach (var field in new[] { "lines", "packaging" })
        {
            if (request.Linked && field == "packaging") continue;
            var source = field == "lines" ? recipe.Lines : recipe.Packaging;
            for (var index = 0; index < source.Length; index++)
            {
                var row = source[index].Values;
                if (I(row, "MalzemeId") <= 0) continue;
                decimal brand;
                if (request.Linked)
                {
                    // Lines without a referenced price recipe produce no recommendation.
                    if (I(row, "FiyatRecetesiId") <= 0) continue;
                    var priceRows = await Rows(null, "SELECT * FROM dbo.UretimReceteleri WHERE ReceteId=@id AND SirketKodu=@company", ct, ("@id", I(row, "FiyatRecetesiId")), ("@company", context.Company));
                    // A missing or disallowed price recipe is reported as access denied.
                    var priceHeader = priceRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
                    if (!HeaderAllowed(priceHeader)) throw new ErpAccessDeniedException();
                    if (I(priceHeader, "MalzemeId") > 0) await Material(I(priceHeader, "MalzemeId"), null, ct);
                    brand = N(priceHeader, "BrmMaliyet");
                }
                else
                {
                    var material = await Material(I(row, "MalzemeId"), null, ct);
                    // Without a context policy, the company's purchase list type 1 is used.
                    var policy = context.Policy ?? new() { ["SirketKodu"] = context.Company, ["AlisFiyatListesiTipi"] = 1 };
brand = await new ErpPricingService(connection, context.Company, timeout, null).RequestPurchasePrice(material, policy, recipe.Advanced ? DateTime.Today : date.Date, N(row, "BrmCarpani"), ct, recipe.Advanced ? 9 : 3);
                }
                rows.Add(new { field, index, value = brand });
            }
        }
        return new { recommendations = rows };
    }
}
