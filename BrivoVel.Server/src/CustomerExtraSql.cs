/*
 * Builds a T-SQL scalar expression for one screen column from a schema map of table names to
 * column sets. The column's source field resolves to one of three things: a correlated subquery on
 * a related table, a direct Cariler column, or NULL when the needed tables or columns are absent.
 * The result is then cast or converted according to the column's Format. The emitted text refers
 * to Cariler by name, so it only works inside a query where that table is in scope.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq.Expressions;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Session;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Net.Http.Headers;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Security.Claims;
namespace BrivoVel.Server;
internal static class CustomerExtraSql
{
    internal static string Expression(ScreenColumn column, IReadOnlyDictionary<string, HashSet<string>> schema)
    {
        // False when the table is missing from the schema; otherwise every listed field must be
        // present.
        bool Has(string table, string[] fields) => schema.TryGetValue(table, out var f) && fields.All(f.Contains);
        // MAX makes the subquery yield one value even if several rows share the key; without the
        // Cariler foreign column or the target columns, the lookup becomes NULL.
        string Lookup(string table, string key, string foreign, string value) => Has("Cariler", new[] { foreign }) && Has(table, new[] { key, value }) ? $"(SELECT MAX(x.[{value}]) FROM dbo.[{table}] x WHERE x.[{key}]=Cariler.[{foreign}])" : "NULL";
        var src = column.SourceField;
        var expr = src switch
        {
            "Plasiyeri" => Lookup("Plasiyer", "PlasiyerId", "PlasiyerId", "Kodu"),
            "PlasiyerAd" => Lookup("Plasiyer", "PlasiyerId", "PlasiyerId", "Adi"),
            "ProjeKodu" => Lookup("ProjeKodlari", "Id", "ProjeId", "Kodu"),
            "ProjeAdi" => Lookup("ProjeKodlari", "Id", "ProjeId", "Adi"),
            "BayiAdi" => Lookup("BayiClientTanimlari", "Id", "BayiClientId", "Adi"),
            "BekleyenIsTutari" => Has("IsTanimDetaylari", new[] { "IsTanimId", "Tutar" }) && Has("IsTanimlari", new[] { "Id", "CariHesapId", "Faturalandi", "Onaylandi" }) ? "(SELECT SUM(d.Tutar) FROM dbo.IsTanimDetaylari d INNER JOIN dbo.IsTanimlari f ON f.Id=d.IsTanimId WHERE f.CariHesapId=Cariler.CariId AND (f.Faturalandi=0 OR f.Faturalandi IS NULL) AND f.Onaylandi=1)" : "NULL",
            _ when Has("Cariler", new[] { src }) => "Cariler.[" + src + "]",
            _ => "NULL"
        };
        // Maps day numbers 1 to 7 onto day names; any other value, including NULL, becomes
        // N'Belirsiz'.
        if ((src == "RutGunu" || src == "SevkGunu" || src == "BildirimGunu") && expr != "NULL") expr = "CASE " + expr + " WHEN 1 THEN N'Pazartesi' WHEN 2 THEN N'Salı' WHEN 3 THEN N'Çarşamba' WHEN 4 THEN N'Perşembe' WHEN 5 THEN N'Cuma' WHEN 6 THEN N'Cumartesi' WHEN 7 THEN N'Pazar' ELSE N'Belirsiz' END";

        // A typed NULL keeps the column's SQL type fixed when the source cannot be resolved.
        if (expr == "NULL") return column.Format == "number" ? "CAST(NULL AS decimal(28,6))" : "CAST(NULL AS nvarchar(4000))";
        if (column.Format == "number") return "CAST(" + expr + " AS decimal(28,6))";
        // Values other than 1 or 0, and NULL, produce an empty string.
        if (column.Format == "boolean") return "CASE WHEN " + expr + "=1 THEN N'Evet' WHEN " + expr + "=0 THEN N'Hayır' ELSE N'' END";
        // Style 23 gives yyyy-mm-dd, which fits in ten characters.
        if (column.Format == "date") return "CONVERT(nvarchar(10)," + expr + ",23)";
        return "CONVERT(nvarchar(4000)," + expr + ")";
    }
    /// <summary>
    /// Pairs balance and total column names with short labels such as "debit" or "usd".
    /// </summary>
    internal static readonly IReadOnlyDictionary<string,string> Movement=new Dictionary<string,string>{["ToplamBorc"]="debit",["ToplamAlacak"]="credit",["BakiyeUsd"]="usd",["BakiyeEur"]="eur",["BakiyeGbp"]="gbp",["BakiyeTry"]="local",["BakiyeGizli"]="hidden",["BakiyeGizliOlmayan"]="normal"};
}
