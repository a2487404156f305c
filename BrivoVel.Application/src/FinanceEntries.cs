/*
 * Defines a fixed table of eight entry modes and validates entry requests against it. Each mode
 * records whether it is bank or cash, whether a customer is required, and whether it is income,
 * plus a numeric voucher type. Validate checks the request, then resolves a mode for each line and
 * checks that line, throwing ArgumentException at the first failure.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

public static class FinanceEntries
{
    public static readonly FinanceEntryMode[] Modes =
    [
        new(0, "Nakit Tahsilat", false, true, true, 1),
        new(1, "Nakit Ödeme", false, true, false, 2),
        new(2, "Kasadan Gider (Muhtelif Fiş)", false, false, false, 80),
        new(3, "Kasadan Gelir (Muhtelif Fiş)", false, false, true, 80),
        new(4, "Banka Gönderilen Havale / Eft", true, true, false, 4),
        new(5, "Banka Gelen Havale / Eft", true, true, true, 2),
        new(6, "Bankadan Gider (İşlem Fişi)", true, false, false, 11),
        new(7, "Bankadan Gelir (İşlem Fişi)", true, false, true, 11)
    ];

    /// <summary>
    /// An unknown id gives null from SingleOrDefault, which becomes an ArgumentException; a
    /// duplicate id would make SingleOrDefault throw instead.
    /// </summary>
    public static FinanceEntryMode Mode(int id) => Modes.SingleOrDefault(m => m.Id == id) ?? throw new ArgumentException("İşlem türü aktarılmadı.");

    public static void Validate(FinanceEntryRequest input)
    {
        // Rejects a null list, an empty list, more than 1000 lines, or any null line.
        if (input.Lines is null or { Count: < 1 or > 1000 } || input.Lines.Any(l => l is null)) throw new ArgumentException("En az bir, en çok 1000 satır girin.");
        if (string.IsNullOrWhiteSpace(input.Department)) throw new ArgumentException("Şb/Bölüm seçin.");
        foreach (var line in input.Lines)
        {
            // In bulk mode the mode comes from the line's Kind, so "bank-in" maps to mode 5.
            // "cheque" and "note" get a null mode.
            var mode = input.Bulk ? line.Kind switch { "cash-in" => Mode(0), "cash-out" => Mode(1), "bank-in" => Mode(5), "cheque" or "note" => null, _ => throw new ArgumentException("Tahsilat türü geçersiz.") } : Mode(input.Mode);
            // && binds tighter than ||. A null mode needs no account but always needs a customer.
            // Dates before 1753-01-01 or in year 9999 fail.
            if (line.Amount <= 0 || line.Rate <= 0 || line.AccountId <= 0 && mode is not null || line.CustomerId <= 0 && (mode is null || mode.Customer) || line.Date < new DateTime(1753,1,1) || line.Date.Year==9999 || line.Due < new DateTime(1753,1,1) || line.Due.Year==9999) throw new ArgumentException("Satırda hesap, cari, tarih, vade, tutar ve kuru kontrol edin.");
            if (input.Bulk && (line.Currency != 1 || line.Rate != 1m)) throw new ArgumentException("Toplu Tahsilat Girişi ERP kaynağında TRY çalışır.");
            if (line.Currency <= 1 && line.Rate != 1m) throw new ArgumentException("TRY kuru 1 olmalıdır.");
            if (line.Description is null || line.Number is null || line.DocumentSerial is null || line.Debtor is null || line.PaymentPlace is null) throw new ArgumentException("Satır metinleri geçersiz.");
            // Decimal multiplication throws OverflowException when the product is out of range.
            _ = line.Amount * line.Rate;
        }
    }
}
public sealed record FinanceEntryMode(int Id, string Name, bool Bank, bool Customer, bool Income, int VoucherType);

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record FinanceEntryLine(string Kind, int AccountId, int CustomerId, DateTime Date, DateTime Due, decimal Amount, decimal Rate = 1m, int Currency = 1, string Number = "", string Description = "", int SalespersonId = 0, string DocumentSerial = "", string Debtor = "", string PaymentPlace = "");
public sealed record FinanceEntryRequest(string Scope, int CompanyId, bool Bulk, int Mode, string Department, int ProjectId, int SalespersonId, bool Hidden, string DocumentNumber, string SpecialCode, List<FinanceEntryLine> Lines);
