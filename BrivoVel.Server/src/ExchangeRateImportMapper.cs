/*
 * Turns a TCMB bulletin into exchange-rate changes for the ERP currencies. Each eligible currency
 * takes the buying and selling rate whose bulletin code matches its own currency or its base
 * currency. A change is produced only when no row exists yet or overwrite is set.
 */
namespace BrivoVel.Server;
internal static class ExchangeRateImportMapper
{
    internal static BrivoVel.Application.ExchangeRateChange[] Map(List<Dictionary<string, object?>> currencies, List<Dictionary<string, object?>> rows, TcmbBulletin bulletin, bool overwrite)
    {
        var changes = new List<BrivoVel.Application.ExchangeRateChange>();
        foreach (var currency in currencies)
        {
            var id = Convert.ToInt32(currency["id"]); var baseId = Convert.ToInt32(currency["baseId"] ?? 0);
            // When baseId is above 1, the rate comes from the base currency's code; otherwise the
            // currency's own code is used.
            var basis = baseId > 1 ? currencies.SingleOrDefault(c=>Convert.ToInt32(c["id"])==baseId) : currency;
            if (id <= 1 || baseId == 1 || basis is null) continue;
            var rate = bulletin.Rates.SingleOrDefault(r=>r.Code==Text(basis["code"]));
            if (rate is null) continue;
            var existing = rows.Where(r=>Convert.ToInt32(r["currencyId"])==id).ToArray();
            // Two or more rows for one currency stop the whole import with 409 rather than picking
            // one.
            if (existing.Length > 1) throw new BrivoVel.Application.CardRuleException("Yinelenmiş ERP kur kayıtları nedeniyle aktarım durduruldu.",409);
            // New rows get id 0 and null cash rates. Overwritten rows keep their cash rates, so
            // only buying and selling change.
            if (existing.Length == 0 || overwrite) changes.Add(new(existing.Length==0?0:Convert.ToInt32(existing[0]["id"]),id,Text(rate.Buying)!,Text(rate.Selling)!,existing.Length==0?null:Text(existing[0]["cashBuying"]),existing.Length==0?null:Text(existing[0]["cashSelling"])));
        }
        return changes.ToArray();
    }
    /// <summary>
    /// Invariant culture keeps decimal separators as '.', whatever the server locale.
    /// </summary>
    internal static string? Text(object? value) => value is null ? null : Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture);
}
