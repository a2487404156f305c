/*
 * Reads CRM report data for one company over a connection and optional transaction supplied by the
 * caller, and builds SQL predicate text for report queries. Every query is filtered by the company
 * code given at construction. Customer rows are also filtered in memory against the caller's
 * access through CrmCustomerScope. The static helpers return fragments that expect the embedding
 * query to bind @company, @codes and the customer list parameter.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed class CrmReportDataReader(SqlConnection connection, SqlTransaction? tx, string company, int timeout, CustomerAccess access)
{
    private readonly SqlConnection _connection = connection;
    private readonly SqlTransaction? _transaction = tx;
    private readonly string _company = company;
    private readonly int _timeout = timeout;
    private readonly CustomerAccess _access = access;
    /// <summary>
    /// All reads go through SqlRowReader with the stored transaction and timeout, so they join the
    /// caller's transaction when one was given.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(_connection, _transaction, sql, _timeout, ct, args);

    internal async Task<List<Dictionary<string, object?>>> Customers(CancellationToken ct)
    {
        var rows = await Rows("SELECT CariId,Kodu,Adi,SirketKodu,PlasiyerId,Aktif,Adres,Ilce,Il,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company", ct, ("@company", _company));
        // Access filtering runs after the read, so SQL returns every customer of the company and
        // the list shrinks in memory.
        return rows.Where(r => CrmCustomerScope.Allows(r, _access))
            .ToList();
    }

    internal Task<List<Dictionary<string, object?>>> People(CancellationToken ct)
        => Rows("SELECT PlasiyerId,Kodu,Adi,SirketKodu FROM dbo.Plasiyer WHERE SirketKodu=@company", ct, ("@company", _company));

    /// <summary>
    /// Round-trips the row through JSON, so column names must line up with how the serializer binds
    /// T's properties.
    /// </summary>
    internal static T Map<T>(Dictionary<string, object?> row)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(row))!;
    /// <summary>
    /// Each list value is cast to int before comparing, so the expression must be an integer
    /// column.
    /// </summary>
    internal static string CustomerPredicate(string expression, string parameter = "@customers")
        => $"EXISTS(SELECT 1 FROM {SqlXmlList.Rows(parameter)} WHERE CAST(value AS int)={expression})";
    internal static string CustomerCodePredicate(string expression)
        => $"EXISTS(SELECT 1 FROM {SqlXmlList.Rows("@codes")} WHERE value={expression})";
    internal static string MobilePredicate()
        => "(NULLIF(JSON_VALUE((SELECT a.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu'),N'') IS NULL OR JSON_VALUE((SELECT a.* FOR JSON PATH,WITHOUT_ARRAY_WRAPPER),'$.SirketKodu')=@company) AND ("
            + CustomerCodePredicate("a.CARIKOD")
            + " OR (NOT EXISTS(SELECT 1 FROM dbo.Cariler mc WHERE mc.SirketKodu=@company AND mc.Kodu=a.CARIKOD) AND EXISTS(SELECT 1 FROM dbo.Plasiyer mp WHERE mp.SirketKodu=@company AND (mp.Kodu=a.STKOD OR mp.EslemeKodu=a.STKOD))))";
}
