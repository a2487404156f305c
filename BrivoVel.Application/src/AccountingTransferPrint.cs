/*
 * Checks that a print request fits an accounting report filter, and turns a DataTable into a
 * report snapshot. Validate first requires a supported module and type through IsMode, then a
 * non-null filter that passes AccountingTransferRules.Validate. It then pairs each type with its
 * allowed modes, rejects the general print filters, requires matching dates and bounds the
 * optional row id list. Create derives dataset, table and report names from the mode and copies
 * columns and rows into plain values.
 */
using System.Data;

namespace BrivoVel.Application;

public static class AccountingTransferPrint
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this accepts module 11 with type 2, 8 or 9, or module
    /// 99 with type 104.
    /// </summary>
    public static bool IsMode(int module, int type) =>
        module == 11 && type is 2 or 8 or 9
        || module == 99 && type == 104;

    public static void Validate(ReportPrintFilter input)
    {
        if (!IsMode(input.Module, input.Type)) throw new ArgumentException("Muhasebe çıktı modu geçersiz.");
        var f = input.AccountingTransfer ?? throw new ArgumentException("Muhasebe raporunun kendi filtrelerini seçin.");
        // This runs before the mode pairing, so an unknown mode throws from
        // AccountingTransferRules.Program rather than reaching the mismatch error.
        AccountingTransferRules.Validate(f);
        // For example, module 11 with type 9 accepts "fast-trial" or "fast-trial-no-inflation",
        // while type 2 with "period-trial-2" fails here.
        var ok = input.Module == 11 && input.Type switch { 2 => f.Mode == "period-trial", 8 => f.Mode == "period-trial-2", 9 => f.Mode is "fast-trial" or "fast-trial-no-inflation", _ => false }
                 || input.Module == 99 && input.Type == 104 && f.Mode is "legacy-ledger" or "vat-ledger";
        if (!ok) throw new ArgumentException("Muhasebe rapor filtresi çıktı türüyle eşleşmiyor.");
        // Empty id arrays pass; only non-empty ones, a non-zero document or customer, or a
        // Visibility other than "all" are rejected.
        if (input.DocumentId != 0 || input.CustomerId != 0 || input.Visibility != "all" || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.ProjectIds is { Length: > 0 }) throw new ArgumentException("Muhasebe çıktısı için raporun kendi filtrelerini kullanın.");
        // DateOnly.FromDateTime drops the time of day, so only the calendar dates must agree.
        if (input.From != DateOnly.FromDateTime(f.From) || input.To != DateOnly.FromDateTime(f.To)) throw new ArgumentException("Çıktı tarihleri muhasebe raporuyla eşleşmiyor.");
        // The row list is optional; when given it needs at most 250000 positive ids and a
        // non-empty version, so an empty array with a version passes.
        if (input.AccountingTransferRows is not null && (input.AccountingTransferRows.Length > 250000 || input.AccountingTransferRows.Any(id => id <= 0) || string.IsNullOrEmpty(input.AccountingTransferVersion))) throw new ArgumentException("Muhasebe çıktı satırları ve rapor sürümü geçersiz.");
    }

    public static ReportDataSnapshot Create(DataTable table, string mode)
    {
        // "period-trial-2" shares this table name but gets the generic dataset and report names
        // below.
        string tableName = mode is "period-trial" or "period-trial-2" ? "MuhasebeBorcAlacakToplamiMizan" : "Table1";
        string name = mode == "period-trial" ? "DataSetMuhasebe" : "NewDataSet";
        string report = mode == "period-trial" ? "XtraReportMuhasebeHesapBorcAlacakToplamlariMizan" : "XtraReportBosSerbestRapor";
        // Any other column type, such as long or double, is reported as "string".
        var columns = table.Columns.Cast<DataColumn>().Select(c => new ReportDataColumn(c.ColumnName, c.DataType == typeof(decimal) ? "decimal" : c.DataType == typeof(DateTime) ? "dateTime" : c.DataType == typeof(bool) ? "boolean" : c.DataType == typeof(int) ? "int" : "string")).ToArray();
        // Each row becomes a dictionary keyed by column name, with DBNull turned into null.
        var rows = table.Rows.Cast<DataRow>().Select(r => table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c])).ToArray();
        return new ReportDataSnapshot(name, tableName, report, [new ReportDataTable(tableName, columns, rows)]);
    }
}
