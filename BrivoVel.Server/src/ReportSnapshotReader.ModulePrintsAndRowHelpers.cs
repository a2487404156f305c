/*
 * Validates print filters for several report modules and builds or delegates their data snapshots,
 * and supplies small helpers that read values from string-keyed row dictionaries. Each print
 * method first rejects filter combinations its report cannot honour, then either assembles the
 * snapshot itself (sales contract), passes the filter to a module service (slaughter, weighbridge,
 * work order) or calls Read (warehouse). The contract path loads the session, checks company
 * access, reads contract tables over a company connection, then reads company and user rows over a
 * system connection. The helpers turn missing or null values into null, zero or empty text.
 */
using System.Text.Json;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Application.PreAccounting;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Returns f.Balance only when From and To both equal Balance.Date, no document, customer,
    /// cash, material, department or project filter is set, and Visibility is exactly "all"; for
    /// example matching dates with CustomerId 5 still throws ArgumentException.
    /// </summary>
    private static BalanceRequest BalancePrintInput(ReportPrintFilter f)
    {
        if (f.Balance is null || f.From != f.Balance.Date || f.To != f.Balance.Date || f.DocumentId != 0 || f.CustomerId != 0 || (f.CashIds?.Length ?? 0) > 0 || (f.MaterialIds?.Length ?? 0) > 0 || (f.Departments?.Length ?? 0) > 0 || (f.ProjectIds?.Length ?? 0) > 0 || f.Visibility != "all")
        {
            throw new ArgumentException("Bilanço çıktısı için hesaplanan bilanço seçeneklerini kullanın.");
        }

        return f.Balance;
    }

    private async Task<ReportDataSnapshot> SalesContractPrint(ReportPrintFilter input, CancellationToken ct)
    {
        // Only module 26, type 1, with a positive DocumentId and no other filter passes; null
        // arrays count as empty through the ?? 0 fallback.
        if (input.Module != 26 || input.Type != 1 || input.DocumentId <= 0 || input.CustomerId != 0 || (input.CashIds?.Length ?? 0) > 0 || (input.MaterialIds?.Length ?? 0) > 0 || (input.ProjectIds?.Length ?? 0) > 0 || (input.Departments?.Length ?? 0) > 0 || input.Visibility != "all" || input.PendingOnly)
        {
            throw new ArgumentException("Sözleşme çıktısı için tek bir sözleşme seçin; ek filtre kullanılamaz.");
        }
        // Loads the session before the active user and company number are read for the access
        // checks below.
        await db.YukleAsync(ct);
        var actor = db.AktifKullanici;
        var companyUse = await identities.CanUseCompanyAsync(actor, db.SirketNo, ct);
        if (!companyUse)
        {
            throw new ErpAccessDeniedException();
        }
        // The customer access fetched here goes to SalesContractStore with the actor's id and
        // display name; a null BolumNo is passed as an empty string.
        var access = await identities.CustomersAsync(actor, db.SirketNo, ct, "14-5-4");
        using var business = db.SirketBaglantisiOlustur();
        await business.OpenAsync(ct);
        // Print is indexed below at positions 0 through 4, so it must return at least five tables.
        var tables = await new SalesContractStore(
            business,
            db.SirketNo,
            settings.CommandTimeoutSeconds,
            access,
            actor.Id,
            actor.DisplayName,
            db.BolumNo ?? string.Empty,
            false).Print(input.DocumentId, ct);
        using var system = db.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = await ReportSystemIdentityReader.Company(system, db.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
        var user = await ReportSystemIdentityReader.User(system, actor.Id, settings.CommandTimeoutSeconds, ct);
        // Exactly one company row and one user row are required; none or duplicates are treated as
        // denied access.
        if (company.Rows.Count != 1 || user.Rows.Count != 1)
        {
            throw new ErpAccessDeniedException();
        }
        // The snapshot lists tables in this fixed order: company, contract tables 0 and 1, user,
        // then contract tables 2 to 4.
        return new ReportDataSnapshot("NewDataSet", "OdemePlani", "XtraReportBosSerbestRapor",
            [company, tables[0], tables[1], user, tables[2], tables[3], tables[4]]);
    }

    /// <summary>
    /// A new service is built on each call; a null configuration is replaced by an empty one built
    /// on the spot, as in the weighbridge and work order prints.
    /// </summary>
    private SlaughterReportService SlaughterReports() => new(
        db, identities, settings, configuration ?? new ConfigurationBuilder().Build());

    private Task<ReportDataSnapshot> SlaughterPrint(ReportPrintFilter filter, CancellationToken ct) =>
        SlaughterReports().Print(filter, ct);

    /// <summary>
    /// True for module 27 type 1, or module 1 with type 101 or 102.
    /// </summary>
    private static bool WarehousePrintMode(ReportPrintFilter f) =>
        (f.Module == 27 && f.Type == 1) || (f.Module == 1 && f.Type is 101 or 102);

    /// <summary>
    /// Repeats the session load and company access check, then keeps a company connection open
    /// until Read finishes; Read itself receives only the filter and access.
    /// </summary>
    private async Task<ReportDataSnapshot> WarehousePrint(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        await db.YukleAsync(ct);
        var actor = db.AktifKullanici;
        var companyUse = await identities.CanUseCompanyAsync(actor, db.SirketNo, ct);
        if (!companyUse)
        {
            throw new ErpAccessDeniedException();
        }
        await using var business = db.SirketBaglantisiOlustur();
        await business.OpenAsync(ct);
        return await Read(input, access, ct);
    }

    private Task<ReportDataSnapshot> WeighbridgePrint(ReportPrintFilter input, CancellationToken ct)
    {
        // Requires a single positive DocumentId with no other filter, but checks no module or
        // type; the mode defaults to "tickets" when WeighbridgeMode is null.
        if (input.DocumentId <= 0 || input.CustomerId != 0 || (input.CashIds?.Length ?? 0) > 0 || (input.MaterialIds?.Length ?? 0) > 0 || (input.ProjectIds?.Length ?? 0) > 0 || (input.Departments?.Length ?? 0) > 0 || input.Visibility != "all" || input.PendingOnly)
        {
            throw new ArgumentException("Kantar fişi baskısında tek fiş seçin; ek filtre kullanılamaz.");
        }
        return new WeighbridgeService(db, identities, settings, configuration ?? new ConfigurationBuilder().Build()).Print(input.WeighbridgeMode ?? "tickets", input.DocumentId, ct);
    }

    private Task<ReportDataSnapshot> WorkOrderPrint(ReportPrintFilter input, CancellationToken ct) =>
        new WorkOrderService(db, identities, settings, configuration ?? new ConfigurationBuilder().Build()).Print(input, ct);

    /// <summary>
    /// Missing keys and null values become "" here and 0 in KeyDecimal and KeyInt, which convert
    /// with the current culture.
    /// </summary>
    internal static string KeyText(Dictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// A non-null value is written as invariant text and parsed back, so 12.5m gives 12.5, while
    /// non-numeric text throws FormatException.
    /// </summary>
    internal static decimal? KeyDecimalOrNull(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is null ? null : decimal.Parse(Convert.ToString(r.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "", CultureInfo.InvariantCulture);
    internal static decimal KeyDecimal(Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
    internal static int KeyInt(Dictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
    internal static string KeyString(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
    internal static object? CellValue(Dictionary<string, object?> row, string field) => row.GetValueOrDefault(field);
    /// <summary>
    /// Converts with the invariant culture, so the string "3.5" reads as 3.5 on any server; a
    /// missing field reads as 0.
    /// </summary>
    internal static decimal CellDecimal(Dictionary<string, object?> row, string field) => Convert.ToDecimal(CellValue(row, field) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Convert.ToInt32 rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    internal static int CellInt(Dictionary<string, object?> row, string field) => Convert.ToInt32(CellValue(row, field) ?? 0, CultureInfo.InvariantCulture);
    internal static string CellText(Dictionary<string, object?> row, string field) => Convert.ToString(CellValue(row, field), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Keys compare ordinally, so "Ad" and "ad" are separate keys.
    /// </summary>
    internal static Dictionary<string, object?> NewCellRow(string name) => new(StringComparer.Ordinal);
    /// <summary>
    /// Splits names on commas without trimming and calls set at start plus the index; names "A,B"
    /// with start 3 call set(3, A) and set(4, B), and "A, B" looks up " B", giving null.
    /// </summary>
    internal static void FillCells(Dictionary<string, object?> row, string names, int start, Action<int, object?> set)
    { var parts = names.Split(','); for (var i = 0; i < parts.Length; i++) set(start + i, CellValue(row, parts[i])); }
    /// <summary>
    /// Same lookups and conversions as the Cell helpers, under Field names.
    /// </summary>
    internal static object? FieldValue(Dictionary<string, object?> row, string field) => row.GetValueOrDefault(field);
    internal static decimal FieldDecimal(Dictionary<string, object?> row, string field) => Convert.ToDecimal(FieldValue(row, field) ?? 0, CultureInfo.InvariantCulture);
    internal static int FieldInt(Dictionary<string, object?> row, string field) => Convert.ToInt32(FieldValue(row, field) ?? 0, CultureInfo.InvariantCulture);
    internal static string FieldText(Dictionary<string, object?> row, string field) => Convert.ToString(FieldValue(row, field), CultureInfo.InvariantCulture) ?? "";
    internal static Dictionary<string, object?> NewFieldRow(string name) => new(StringComparer.Ordinal);
    internal static void FillFields(Dictionary<string, object?> row, string names, int start, Action<int, object?> set)
    { var parts = names.Split(','); for (var i = 0; i < parts.Length; i++) set(start + i, FieldValue(row, parts[i])); }
    /// <summary>
    /// Same lookups and conversions again, under Column names.
    /// </summary>
    internal static object? ColumnValue(Dictionary<string, object?> row, string field) => row.GetValueOrDefault(field);
    internal static decimal ColumnDecimal(Dictionary<string, object?> row, string field) => Convert.ToDecimal(ColumnValue(row, field) ?? 0, CultureInfo.InvariantCulture);
    internal static int ColumnInt(Dictionary<string, object?> row, string field) => Convert.ToInt32(ColumnValue(row, field) ?? 0, CultureInfo.InvariantCulture);
    internal static string ColumnText(Dictionary<string, object?> row, string field) => Convert.ToString(ColumnValue(row, field), CultureInfo.InvariantCulture) ?? "";
    internal static Dictionary<string, object?> NewColumnRow(string name) => new(StringComparer.Ordinal);
    internal static void FillColumns(Dictionary<string, object?> row, string names, int start, Action<int, object?> set)
    { var parts = names.Split(','); for (var i = 0; i < parts.Length; i++) set(start + i, ColumnValue(row, parts[i])); }
}
