/*
 * Turns imported station-automation rows into sales by mapping each row's customer, employee and
 * material codes to database ids inside one transaction supplied by the caller. Resolve goes
 * through the rows in order and picks the sale kind from the customer code, the matched customer
 * and the settings. A mapping failure on a row is recorded as an error for that row instead of
 * stopping the run. A local Lookup function runs the queries and caches the candidate rows for
 * each kind and code during one call. Results are all-or-nothing: a single error empties the sale
 * list.
 */
using System.Collections.Generic;
using System.Linq;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// An empty code turns off the match it drives; an empty FleetStationCode also makes an unmatched
/// non-"C" row an error instead of a fallback to the fleet customer.
/// </summary>
internal sealed record StationAutomationSettings(string RetailCustomerCode, string FleetStationCode);
internal sealed record StationAutomationResolution(IReadOnlyList<StationAutomationSale> Sales, IReadOnlyList<StationAutomationError> Errors);

internal sealed class StationAutomationResolver
{
    private readonly Microsoft.Data.SqlClient.SqlConnection connection;
    private readonly StationAutomationContext context;
    /// <summary>
    /// Used as CommandTimeout on every lookup query, so it is in seconds.
    /// </summary>
    private readonly int timeout;

    public StationAutomationResolver(Microsoft.Data.SqlClient.SqlConnection connection,
        StationAutomationContext context, int timeout) => (this.connection, this.context, this.timeout) = (connection, context, timeout);

    internal async System.Threading.Tasks.Task<StationAutomationResolution> Resolve(
        IReadOnlyList<StationAutomationRow> rows, StationAutomationSettings settings,
        Microsoft.Data.SqlClient.SqlTransaction tx, System.Threading.CancellationToken ct)
    {
        // Every command is bound to both this connection and tx, so the transaction must belong to
        // this connection.
        if (!ReferenceEquals(tx.Connection, this.connection))
            throw new System.ArgumentException("Otomasyon eşlemeleri aynı işlem içinde okunmalıdır.");
        var sales = new System.Collections.Generic.List<StationAutomationSale>();
        var errors = new System.Collections.Generic.List<StationAutomationError>();
        // Keyed by (lookup kind, code); it holds the raw candidate list, so a repeated code runs
        // the same checks again and raises the same error for each row.
        var cache = new System.Collections.Generic.Dictionary<(string, string),
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>>();
        foreach (var row in rows)
            try
            {
                // Codes starting with "C" must match a customer by station code; other codes may
                // match nothing and fall through to the settings below.
                var customer = await Lookup("cari", row.CustomerCode, row.CustomerCode.StartsWith("C", System.StringComparison.Ordinal));
                int? person = null;
                var kind = StationAutomationSaleKind.Customer;
                if (row.CustomerCode.StartsWith("C", System.StringComparison.Ordinal))
                {
                    // "C0000" rows are employee sales: the plate is looked up as a personnel code,
                    // and the customer lookup above must still have succeeded.
                    if (row.CustomerCode == "C0000")
                    {
                        var p = await Lookup("personel", row.Plate, true);
                        person = System.Convert.ToInt32(p!["id"]);
                        kind = StationAutomationSaleKind.Employee;
                    }
                }
                else
                {
                    // Example: with FleetStationCode "X1" and a matched customer whose
                    // IstasyonKodu is "X1", fleet is true, while retail depends only on that
                    // customer's Kodu.
                    var fleet = customer is not null && settings.FleetStationCode.Length > 0
                        && System.Convert.ToString(customer["IstasyonKodu"]) == settings.FleetStationCode;
                    var retail = customer is not null && settings.RetailCustomerCode.Length > 0
                        && System.Convert.ToString(customer["Kodu"]) == settings.RetailCustomerCode;
                    if (!fleet && !retail && settings.FleetStationCode.Length == 0)
                        throw new System.ArgumentException("Şirket ayarlarında İstasyon Taşıt Tanıma Cari Kodu tanımlanmamış.");
                    // The tanker test runs first, so a matched fleet or retail customer still
                    // gives a tanker sale when the fleet name contains "Tanker".
                    if (customer is not null
                        && (row.Fleet.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")).Contains("TANKER")
                            || row.Fleet.Contains("Tanker", System.StringComparison.Ordinal)))
                        kind = StationAutomationSaleKind.Tanker;
                    else if (fleet) kind = StationAutomationSaleKind.Fleet;
                    else if (retail) kind = StationAutomationSaleKind.Customer;
                    else
                    {
                        // Unmatched or unclassified non-"C" rows go to the customer whose station
                        // code equals FleetStationCode.
                        customer = await Lookup("cari", settings.FleetStationCode, true);
                        kind = StationAutomationSaleKind.Fleet;
                    }
                }
                var material = await Lookup("malzeme", row.MaterialCode, true);
                // customer cannot be null here: every path that leaves it null above either throws
                // or reloads it as required.
                sales.Add(new StationAutomationSale(row, System.Convert.ToInt32(customer!["id"]),
                    System.Convert.ToInt32(material!["id"]), person, kind));
            }
            catch (System.ArgumentException ex) { errors.Add(new StationAutomationError(row.Line, ex.Message)); }
        // Any error discards all sales, so the caller gets either every row resolved or none.
        return new StationAutomationResolution(errors.Count == 0 ? sales
            : new System.Collections.Generic.List<StationAutomationSale>(), errors);

        async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>?> Lookup(
            string kind, string code, bool required)
        {
            if (!cache.TryGetValue((kind, code), out var candidates))
            {
                using var cmd = new Microsoft.Data.SqlClient.SqlCommand { Connection = this.connection, Transaction = tx, CommandTimeout = this.timeout };
                cmd.Parameters.AddWithValue("@company", this.context.Company);
                cmd.Parameters.AddWithValue("@code", code);
                // Table, id and field come only from these literals; permission is a SQL condition
                // on alias r, and personnel rows always count as permitted.
                var (table, id, field, permission, extra) = kind switch
                {
                    "cari" => ("Cariler", "CariId", "IstasyonKodu",
                        SqlAccessScope.Customer(cmd, this.context.Access, "r"), ",r.Kodu,r.IstasyonKodu"),
                    "malzeme" => ("Malzemeler", "MalzemeId", "Kodu",
                        SqlAccessScope.Material(cmd, this.context.Access, "r"), ""),
                    "personel" => ("Personel", "PersonelId", "Kodu", "1=1", ""),
                    _ => throw new System.ArgumentException("Eşleme türü geçersiz.")
                };
                // HOLDLOCK keeps the matched rows and key range locked until tx ends; extra adds
                // Kodu and IstasyonKodu for customers, which the fleet and retail tests read.
                cmd.CommandText = $"SELECT r.{id} id,CASE WHEN {permission} THEN 1 ELSE 0 END permitted{extra} FROM dbo.{table} r WITH(HOLDLOCK) WHERE r.SirketKodu=@company AND r.{field}=@code";
                candidates = await SqlRowReader.Read(cmd, ct);
                cache.Add((kind, code), candidates);
            }
            // Ambiguity is checked before permission, and a single unpermitted match fails even
            // when the lookup is optional; no match returns null unless required.
            if (candidates.Count > 1)
                throw new System.ArgumentException($"{code}: birden fazla {kind} eşleşmesi var; kesin eşleme gerekli.");
            if (candidates.Count == 1 && System.Convert.ToInt32(candidates[0]["permitted"]) != 1)
                throw new System.ArgumentException($"{code}: {kind} eşlemesi yetki kapsamınızda değil.");
            if (required && candidates.Count == 0)
                throw new System.ArgumentException($"{code}: bu şirkette yetkili {kind} eşlemesi bulunamadı.");
            return candidates.SingleOrDefault();
        }
    }
}

internal sealed record StationAutomationIdentity(int Line, int DetailId, int? CreditId = null, int? LedgerId = null);
internal sealed record StationAutomationContext(string Company, string Department, int UserId,
    string UserName, CustomerAccess Access);
