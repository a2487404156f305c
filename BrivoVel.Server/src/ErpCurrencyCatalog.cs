/*
 * Lists currencies from dbo.Dovizturleri and maps a currency code to its numeric id, with id 1
 * always standing for Turkish lira.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record ErpCurrencyOption(int Id, string Code, string Name);

internal static class ErpCurrencyCatalog
{
    internal static async Task<ErpCurrencyOption[]> Options(
        SqlConnection c, SqlTransaction? t, int timeout, CancellationToken ct, bool allowMissing = false)
    {
        // When allowMissing is set and the table does not exist, only the lira option is returned
        // instead of the query failing.
        if (allowMissing && (await SqlRowReader.Read(c, t,
            "SELECT name FROM sys.tables WHERE object_id=OBJECT_ID('dbo.Dovizturleri')", timeout, ct)).Count==0)
            return [new(1,"TRY","Türk Lirası")];
        var rows = await SqlRowReader.Read(c, t,
            "SELECT DovizTuru,MerkezBankasıKodu,Aciklama FROM dbo.Dovizturleri WHERE DovizTuru>0 ORDER BY DovizTuru", timeout, ct);
        // Rows that share a DovizTuru collapse to the first one in query order, so each id appears
        // once.
        var options = rows.GroupBy(r => Convert.ToInt32(r["DovizTuru"])).Select(g =>
            { Dictionary<string,object?> r=g.First(); return new ErpCurrencyOption(
                Convert.ToInt32(r["DovizTuru"]), Convert.ToString(r["MerkezBankasıKodu"])??"", Convert.ToString(r["Aciklama"])??""); }).ToList();
        // If the table has no row with id 1, lira is placed first so the list always offers it.
        if (options.All(r => r.Id != 1)) options.Insert(0,new(1,"TRY","Türk Lirası"));
        return options.ToArray();
    }

    internal static async Task<int> Resolve(
        SqlConnection c, SqlTransaction? t, string currency, int timeout, CancellationToken ct)
    {
        // Common codes map to fixed ids without a query, and matching is case-sensitive, so "EURO"
        // gives 3 but "usd" goes to the table. A queried code must match exactly one row with an
        // id above 1; otherwise a 409 is thrown.
        switch (currency) { case "TRY" or "TL" or "TRL": return 1; case "USD": return 2;
            case "EUR" or "EURO": return 3; case "GBP": return 5; }
        var rows = await SqlRowReader.Read(c, t,
            "SELECT DovizTuru FROM dbo.Dovizturleri WHERE [MerkezBankasıKodu]=@code", timeout, ct, ("@code", currency));
        if (rows.Count != 1 || Convert.ToInt32(rows[0]["DovizTuru"]) <= 1)
            throw new CardRuleException("ERP döviz tanımı bulunamadı: "+currency, 409);
        return Convert.ToInt32(rows[0]["DovizTuru"]);
    }
}
