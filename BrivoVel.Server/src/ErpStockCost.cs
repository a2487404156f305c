/*
 * Computes material unit costs from document detail rows. Last reads the cost of the newest
 * incoming row through the shared Expression. Fifo loads every movement up to the end of a day and
 * passes them to MaterialMovementCalculations for a FIFO figure. Both queries use HOLDLOCK, so
 * inside a caller's transaction the ranges they read stay locked until it ends.
 */
using System.Net.Http;
using System.Globalization;
using System.IO.Compression;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Authentication;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Microsoft.AspNetCore.RateLimiting;
using System.Threading.RateLimiting;
using ExcelDataReader;
using System.Data;
using System.Reflection.Metadata;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Security.Cryptography.Xml;
using System.Reflection.PortableExecutable;
using System.Data.Common;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Net.Mail;
using System.Runtime;
using BrivoVel.Application;
using BrivoVel.Contracts;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Encodings.Web;
using Microsoft.Extensions.Caching.Memory;

namespace BrivoVel.Server;

internal static class ErpStockCost
{
    /// <summary>
    /// Cost is Net plus the three added Yansiyan columns, minus
    /// YansiyanFiyatFarkiHizmetBedeliGelirleri, with nulls taken as 0, all divided by AnaMiktari; a
    /// zero or null AnaMiktari gives 0 instead of a division error. Example: (100 + 10 + 5 + 0 -
    /// 15) / 4 gives 25.
    /// </summary>
    internal const string Expression = "CASE WHEN ISNULL(AnaMiktari,0)=0 THEN 0 ELSE (ISNULL(Net,0)+ISNULL(YansiyanAntrepoMasraflariNet,0)+ISNULL(YansiyanGiderlerNet,0)+ISNULL(YansiyanDisTicaretMasraflari,0)-ISNULL(YansiyanFiyatFarkiHizmetBedeliGelirleri,0))/AnaMiktari END";

    internal static async Task<decimal> Last(SqlConnection connection, SqlTransaction? transaction, string company, int material, bool purchase, DateTime? before, int timeout, CancellationToken ct, bool inclusive = false)
    {
        // Only rows with GirisCikisKodu 1 count, and purchase narrows them to Turu 1 or 11. A null
        // before drops the date filter, and inclusive changes the bound from Tarih<@end to
        // Tarih<=@end. Ordering by Tarih, then ID descending, picks the latest row and breaks ties
        // on equal timestamps.
        var rows = await SqlRowReader.Read(connection, transaction, $"SELECT TOP(1) {Expression} Cost FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND GirisCikisKodu=1 " + (purchase ? "AND Turu IN(1,11) " : "") + (before is null ? "" : inclusive ? "AND Tarih<=@end " : "AND Tarih<@end ") + "ORDER BY Tarih DESC,ID DESC", timeout, ct, ("@company", company), ("@material", material), ("@end", (object?)before));
        // No matching row or a null cost returns 0, so a missing purchase looks the same as a zero
        // cost.
        return rows.Count == 0 || rows[0].GetValueOrDefault("Cost") is null or DBNull ? 0m : Convert.ToDecimal(rows[0]["Cost"], CultureInfo.InvariantCulture);
    }

    internal static async Task<decimal> Fifo(SqlConnection connection, SqlTransaction? transaction, string company, int material, DateTime date, string warehouse, int timeout, CancellationToken ct)
    {
        // The bound is the midnight after date, so the whole day is included; an empty warehouse
        // string matches every AmbarKodu.
        var rows = await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id AND Tarih<@end AND (@warehouse=N'' OR AmbarKodu=@warehouse) ORDER BY Tarih,ID", timeout, ct, ("@company", company), ("@id", material), ("@end", date.Date.AddDays(1)), ("@warehouse", warehouse));
        var movements = rows.Select(r => new MaterialCostMovement(Convert.ToInt32(r["ID"]), Convert.ToDateTime(r["Tarih"]), Convert.ToInt32(r["GirisCikisKodu"] ?? 0), Convert.ToInt32(r["Turu"] ?? 0), Number(r, "AnaMiktari"), Number(r, "Net"), Number(r, "YansiyanAntrepoMasraflariNet"), OptionalNumber(r, "YansiyanAntrepoMasraflariFiyat"), Number(r, "YansiyanGiderlerNet"), OptionalNumber(r, "YansiyanGiderlerNetFiyat"), Number(r, "YansiyanDisTicaretMasraflari"), OptionalNumber(r, "YansiyanDisTicaretMasraflariFiyat"), Number(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"), OptionalNumber(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), Convert.ToString(r["AmbarKodu"]) ?? ""));
        // The cutoff is the last second of date, which matches the query bound; only the Fifo part
        // of the result is returned.
        return MaterialMovementCalculations.Calculate(movements, date.Date.AddDays(1).AddSeconds(-1)).Fifo;
    }

    /// <summary>
    /// A missing or null value becomes 0.
    /// </summary>
    internal static decimal Number(System.Collections.Generic.Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Unlike Number, a missing or null value stays null, so the movement can tell an absent price
    /// from zero.
    /// </summary>
    internal static decimal? OptionalNumber(System.Collections.Generic.Dictionary<string, object?> row, string key) { var value = row.GetValueOrDefault(key); return value is null ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
}
