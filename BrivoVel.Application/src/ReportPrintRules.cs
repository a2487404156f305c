/*
 * Checks a report print filter for consistent mode, id, date and list settings, and turns cash
 * accounts and their movements into flat key-value rows for a printed cash report. Validate stops
 * at the first bad setting with an ArgumentException, passing mode-specific checks to other rule
 * classes before it runs the general range checks. Cash calls Validate first. Then, for each
 * account in code order, it works out an opening balance, the movements in range and a closing
 * balance. It emits either one summary row or one row per movement with a running balance. End
 * gives the upper time bound of the date range.
 */
using System.Data;
using System.Text.Json;
using System.Collections.Concurrent;

namespace BrivoVel.Application;

public static class ReportPrintRules
{
    /// <summary>
    /// Adds 23 hours, 59 minutes, 59 seconds and 99 milliseconds to midnight, so any date D gives D
    /// 23:59:59.099, and movements stamped at or before that instant count as inside the range.
    /// </summary>
    public static DateTime End(DateOnly date) => date.ToDateTime(TimeOnly.MinValue).AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99);

    public static void Validate(ReportPrintFilter input)
    {
        // Each mode-specific field is allowed only with its own Module/Type pair. These checks run
        // before the general range checks, so a misplaced mode field is reported even when other
        // values are also out of range.
        if (input.WeighbridgeMode is not null && (input.Module != 19 || input.Type != 7 || input.WeighbridgeMode is not ("tickets" or "freight"))) throw new ArgumentException("Kantar baskı modu geçersiz.");
        if (input.AccountingTransfer is not null || AccountingTransferPrint.IsMode(input.Module, input.Type)) AccountingTransferPrint.Validate(input);
        if (input.InvoiceReport is not null && (input.Module != 3 || input.Type != 203)) throw new ArgumentException("Fatura raporu filtresi bu modda kullanılamaz.");
        if (input.WorkOrderQuantity is not null && (input.Module != 9 || input.Type != 13)) throw new ArgumentException("Parçalı iş emri miktarı bu raporda kullanılamaz.");
        // Module 9 must pair either Type 1–3 with "production" or "cost", or Type 11/12 with
        // "operational-work-orders". For example, Type 2 with "operational-work-orders" fails both
        // branches and throws.
        if (input.ProductionKind is not null && (input.Module != 9 || ((input.Type is not (1 or 2 or 3) || input.ProductionKind is not ("production" or "cost")) && (input.Type is not (11 or 12) || input.ProductionKind != "operational-work-orders")))) throw new ArgumentException("Üretim baskı modu geçersiz.");
        if (input.RestaurantPrinter is not null && (input.Module != 45 || input.Type != 2)) throw new ArgumentException("Restoran yazıcı filtresi geçersiz.");
        if (input.Module == 30 || input.Slaughter is not null) SlaughterReportRules.Validate(input);
        if (input.RetailLabelProgram is not null && (input.Module != 1 || input.Type != 1 || input.RetailLabelProgram is not ("10-1-2" or "10-2-10"))) throw new ArgumentException("Perakende etiket raporu kapsamı geçersiz.");
        // A non-empty list needs Module 6, Type 5 or 11, at most 100 ids, all positive and none
        // repeated. For example, [3, 3] fails because Distinct gives 1 item against a length of 2.
        if (input.ChequeIds is { Length: > 0 } && (input.Module != 6 || input.Type is not (5 or 11) || input.ChequeIds.Length > 100 || input.ChequeIds.Any(id => id <= 0) || input.ChequeIds.Distinct().Count() != input.ChequeIds.Length)) throw new ArgumentException("Matbu çıktı için en fazla 100 farklı çek/senet seçin.");
        if (input.FixedAssetCustodyIds is { Length: > 0 } && (input.Module != 10 || input.Type is not (1 or 2) || input.FixedAssetCustodyIds.Any(id => id <= 0) || input.FixedAssetCustodyIds.Distinct().Count() != input.FixedAssetCustodyIds.Length)) throw new ArgumentException("Demirbaş zimmet baskısı seçimi geçersiz.");
        if (input.PersonnelProgram is not null && (input.Module != 18 || !PersonnelRules.Programs.Contains(input.PersonnelProgram))) throw new ArgumentException("Personel rapor menüsü geçersiz.");
        if (input.Balance is not null)
        {
            if (input.Module != 11 || input.Type != 12) throw new ArgumentException("Bilanço filtresi bu raporda kullanılamaz.");
            BrivoVel.Application.PreAccounting.PreAccountingBalanceRules.Validate(input.Balance);
        }
        // The return value of FromPrint is not used here.
        if (input.OpenAccounts is not null) CustomerOpenAccountsRules.FromPrint(input);
        // Copies must be 1–999 and Module/Type must be positive, while layout, document and
        // customer ids may be zero.
        if (input.Module <= 0 || input.Type <= 0 || input.LayoutId < 0 || input.DocumentId < 0 || input.CustomerId < 0 || input.Copies is < 1 or > 999) throw new ArgumentException("Rapor, belge, tasarım veya kopya sayısı geçersiz.");
        if (input.From is null || input.To is null || input.From > input.To || input.From.Value.Year < 1753 || input.To == DateOnly.MaxValue) throw new ArgumentException("Geçerli bir başlangıç ve bitiş tarihi seçin.");
        // Null lists skip their checks: a lifted comparison with null is false, and "== true"
        // treats a null Any result as passing.
        if (input.Visibility is not ("all" or "normal" or "hidden") || input.CashIds?.Length > 100 || input.CashIds?.Any(i => i <= 0) == true || input.ProjectIds?.Length > 500 || input.ProjectIds?.Any(i => i <= 0) == true || input.Departments?.Length > 500 || input.Departments?.Any(d => string.IsNullOrWhiteSpace(d) || d.Length > 100) == true || input.MaterialIds?.Length > 1000 || input.MaterialIds?.Any(i => i <= 0) == true) throw new ArgumentException("Rapor filtreleri geçersiz.");
    }

    public static System.Collections.Generic.List<Dictionary<string, object?>> Cash(ReportPrintFilter filter, IEnumerable<CashReportAccount> accounts, IEnumerable<CashReportMovement> movements)
    {
        // Because Validate runs first, From and To are known to be non-null, which the
        // null-forgiving accesses below depend on.
        Validate(filter);
        if (filter.Module != 4 || filter.Type is not (1 or 5)) throw new ArgumentException("Kasa rapor türü geçersiz.");
        var from = filter.From!.Value.ToDateTime(TimeOnly.MinValue);
        var until = End(filter.To!.Value);
        var rows = new System.Collections.Generic.List<Dictionary<string, object?>>();
        // Accounts are sorted by ordinal code and then by id, so the row order is the same on
        // every run.
        foreach (var account in accounts.OrderBy(a => a.Code, StringComparer.Ordinal).ThenBy(a => a.Id))
        {
            var lines = movements.Where(m => m.CashId == account.Id && m.Date <= until).OrderBy(m => m.Date).ThenBy(m => m.Id).ToArray();
            var opening = lines.Where(m => m.Date < from).Sum(m => m.Debit - m.Credit);
            // With a project filter, movements that have no project, or a project outside the
            // list, are left out of the displayed rows.
            var displayed = lines.Where(m => m.Date >= from && (filter.ProjectIds is not { Length: > 0 } || (m.ProjectId is { } project && filter.ProjectIds.Contains(project)))).ToArray();
            // Type 5 closes on opening plus the filtered movements. Type 1 sums every movement up
            // to the end, even those the project filter hides. For example, opening 100, debit 50
            // on project 7, credit 20 on project 8, filter [7]: Type 5 gives 150 and Type 1 gives
            // 130.
            var closing = filter.Type == 5 ? opening + displayed.Sum(m => m.Debit - m.Credit) : lines.Sum(m => m.Debit - m.Credit);
            var running = opening;
            // Builds a new dictionary on each call, carrying the account header fields shared by
            // all of this account's rows.
            Dictionary<string, object?> Row()
            {
                var row = new Dictionary<string, object?>
                {
                    ["KasaKodu"] = account.Code, ["KasaAdi"] = account.Name, ["AcilisBakiyesi"] = opening,
                    ["KapanisBakiyesi"] = closing, ["RaporTarihleri"] = filter.From.Value.ToString("dd.MM.yyyy") + " / " + filter.To.Value.ToString("dd.MM.yyyy"),
                    ["RaporFiltreleri"] = "", ["DovizTuru"] = account.CurrencyName, ["KasaDovizTurKodu"] = account.Currency
                };
                return row;
            }
            // Type 5 emits exactly one summary row per account, dated at To.
            if (filter.Type == 5)
            {
                var row = Row();
                row["Borc"] = displayed.Sum(m => m.Debit);
                row["Alacak"] = displayed.Sum(m => m.Credit);
                row["YuruyenBakiye"] = row["Tutar"] = closing;
                row["Tarih"] = filter.To.Value.ToDateTime(TimeOnly.MinValue);
                rows.Add(row);
            }
            else foreach (var movement in displayed)
            {
                running += movement.Debit - movement.Credit;
                var row = Row();
                // Copies the movement's own fields first, so the fixed keys set next overwrite any
                // field with the same name.
                foreach (var f in movement.Fields) row[f.Key] = f.Value;
                row["Tarih"] = movement.Date; row["Borc"] = movement.Debit; row["Alacak"] = movement.Credit; row["Tutar"] = movement.Total; row["YuruyenBakiye"] = running;
                // A rate that is zero or negative is printed as 1.
                row["DovizKuru"] = movement.Rate > 0 ? movement.Rate : 1m;
                // The movement's currency is used when positive; otherwise the account's currency
                // is used.
                row["TryTutar"] = CashRules.TryAmount(movement.Debit, movement.Credit, movement.Total, movement.Rate, movement.Currency > 0 ? movement.Currency : account.Currency, movement.Type, movement.Converted);
                rows.Add(row);
            }
            // For Type 1 with no movement in range, a carry-forward row is added, so every account
            // still yields at least one row. Here running still equals opening.
            if (displayed.Length == 0 && filter.Type != 5)
            {
                var row = Row();
                row["FisTuru"] = "Devir"; row["Aciklama"] = "Devir"; row["Tarih"] = filter.To.Value.ToDateTime(TimeOnly.MinValue);
                row["Tutar"] = row["Borc"] = row["TryTutar"] = closing; row["Alacak"] = 0m; row["YuruyenBakiye"] = running; row["DovizKuru"] = 0m; rows.Add(row);
            }
        }
        return rows;
    }
}
