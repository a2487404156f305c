/*
 * Picks the starting currency type and exchange rate for a sales or purchase document from company
 * options, or from an explicit currency.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DocumentCurrencyDefaults
{
    internal static async Task<InvoiceCurrency> Read(SqlConnection c, SqlTransaction? tx, string company, IReadOnlyDictionary<string, object?> options, string kind, DateTime date, int timeout, CancellationToken ct, int? currency = null)
    {
        // An explicit currency overrides the option, and a missing option counts as type 1.
        int type = currency ?? Convert.ToInt32(options.GetValueOrDefault("DovizTuru") ?? 1);
        // Type 1 or lower gets a fixed rate of 1 with no lookup.
        if (type <= 1)
        {
            return new(1, 1);
        }

        object? rateOption = options.GetValueOrDefault(kind == "sales" ? "SatisFaturalariKurTipi" : "AlisFaturalariKurTipi");
        // Without the option, purchases use the buy rate; with it, a value of 0 selects the buy
        // rate.
        bool buy = rateOption is null ? kind != "sales" : Convert.ToInt32(rateOption) == 0;

        try
        {
            ErpCurrencyRate rate = await ErpCurrencyRateReader.Read(c, tx, company, type, date, buy, 1, timeout, ct);
            return new(type, rate.Value);
        }
        catch (ArgumentException)
        {
            // A rate the reader rejects becomes 0 and does not fail the document.
            return new(type, 0);
        }
    }
}
