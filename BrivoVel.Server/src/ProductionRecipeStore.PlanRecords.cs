/*
 * Holds the record types for a planned recipe write and a helper that reads one recipe's child
 * rows from a given table, ordered by a key column.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    private sealed record PlannedRow(int Id, Dictionary<string, object?> Values, string Basis = "quantity",
        RecipeRowWrite[]? Controls = null, int CopyStageId = 0, int CopyLineId = 0);

    private sealed record Plan(Dictionary<string, object?> Header, PlannedRow[] Lines, PlannedRow[] Packaging,
        PlannedRow[] Expenses, PlannedRow[] Byproducts, PlannedRow[] Stages, RecipeTotals Totals, bool Advanced);

    private async Task<Dictionary<string, object?>[]> Children(SqlTransaction? tx, int id, string table, string key, CancellationToken ct)
    {
        // With a transaction, UPDLOCK and HOLDLOCK keep the rows read locked until it ends;
        // without one, the read takes no such hints.
        var rows = await Rows(tx, $"SELECT * FROM dbo.[{table}] {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE ReceteId=@id ORDER BY [{key}]",
            ct, ("@id", id));
        return rows.ToArray();
    }
}
