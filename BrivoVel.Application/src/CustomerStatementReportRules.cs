/*
 * Turns a general print filter into a validated statement filter, gives a block-status label for
 * certain documents, and flattens statement lines into report rows that combine each line's extra
 * fields with fixed columns.
 */
using System.Text.Json;
using System.Reflection;
namespace BrivoVel.Application;

public static class CustomerStatementReportRules
{
    public static CustomerStatementFilter Filter(ReportPrintFilter input)
    {
        ReportPrintRules.Validate(input);
        // Null selection arrays pass, since `?.Length > 0` is false for null.
        if (input.Module != 2 || input.Type != 1 || input.DocumentId != 0 || input.CashIds?.Length > 0 || input.MaterialIds?.Length > 0 || input.ProjectIds?.Length > 0)
        {
            throw new ArgumentException("Cari ekstresi için tek cari ve desteklenen ekstre filtrelerini seçin.");
        }
        // Statement-specific validation then runs on the mapped filter.
        CustomerStatementFilter filter = new(input.CustomerId, input.From!.Value, input.To!.Value, input.Visibility, input.Departments);
        CustomerStatementRules.Validate(filter);
        return filter;
    }
    /// <summary>
    /// Label only for module 3, types 21–24; the blocked flag outranks status, so status 2 with
    /// blocked true yields "Bloke".
    /// </summary>
    public static string Blocked(bool enabled, int module, int type, int? status, bool blocked) => enabled && module == 3 && type is >= 21 and <= 24
        ? status is null ? "Kontrol Edilmedi" : blocked || status == 1 ? "Bloke" : status == 2 ? "Serbest" : "Kontrol Edildi"
        : "";

    public static List<Dictionary<string, object?>> Details(
        CustomerStatementResult result,
        IReadOnlyDictionary<int, Dictionary<string, object?>> fields)
    {
        List<Dictionary<string, object?>> rows = new();
        foreach (CustomerStatementLine line in result.Items)
        {
            // Opening lines have no entry in fields and start empty, using the default comparer
            // rather than case-insensitive keys; other lines copy their fields entry.
            Dictionary<string, object?> row = line.Opening
                ? []
                : new(fields[line.Id], StringComparer.OrdinalIgnoreCase);
            row["Tarih"] = line.Date;
            row["Fisno"] = line.Number;
            row["Tur"] = line.Type;
            row["Aciklama"] = line.Description;
            row["Borc"] = line.Debit;
            row["Alacak"] = line.Credit;
            row["Bakiye"] = line.Balance;
            row["DovizTuruYazi"] = line.Currency;
            row["DovizBorc"] = line.CurrencyDebit;
            row["DovizAlacak"] = line.CurrencyCredit;
            row["DovizBakiye"] = line.CurrencyBalance;
            if (line.Opening)
            {
                CustomerStatementLine? first = result.Items.FirstOrDefault(r => !r.Opening);
                // The opening row borrows "Vade" from the first real movement, or falls back to
                // its own date.
                row["Vade"] = first is null ? line.Date : ((IReadOnlyDictionary<string, object?>)fields[first.Id]).GetValueOrDefault("Vade");
                row["DovizTutar"] = 0m;
            }
            else
            {
                // Report-currency columns are set only on non-opening rows.
                row["RaporDovizBorc"] = line.ReportDebit;
                row["RaporDovizAlacak"] = line.ReportCredit;
                row["RaporDovizBakiye"] = line.ReportBalance;
            }

            rows.Add(row);
        }
        return rows;
    }
}
