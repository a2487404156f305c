/*
 * Holds the rules for dispatching invoiced consignment lines: mapping a source type to a dispatch
 * type, picking the stock direction, checking that a batch covers one card and one type, bounding
 * quantities, prorating amounts and building the description text. The records carry the dispatch
 * input and the money and command payloads.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Faturalanmış emanet akışının istemciden gelen arayüzde kalan sevk satırı bilinen modeli.</summary>
public sealed record ConsignmentDispatchLine(int Id, string Version, [property: System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)] decimal Quantity, int[] SerialIds, bool OriginalSerialsConfirmed = false);

/// <summary>Emanet sevk işleminin doğrudan ayarlarla çağrılabilecek, istemci modelinden bağımsız girdisi.</summary>
public sealed record ConsignmentDispatchInput(string Scope, string Number, DateTime WarningDate, string NumberMode, int NumberTemplateId, int CarrierId, int DriverId, bool IncludeInvoiceInfo, ConsignmentDispatchLine[] Lines, string? NumberApproval = null);

public static class ConsignmentDispatchRules
{
    /// <summary>Fatura kaynağına göre tam sevk irsaliye tipi.</summary>
    public static int DispatchType(int sourceType) => sourceType switch
    {
        1 => 11,
        3 => 13,
        6 => 16,
        _ => 18,
    };
    /// <summary>Yalnız bu bitiş belgesinin sistemde kayıtlı hareketi stok miktarını değiştirebilir.</summary>
    public static short Direction(int type, bool stockAlreadyDeducted)
    {
        // An already deducted stock gives direction 0, so the movement does not change stock a
        // second time.
        if (stockAlreadyDeducted) return 0;
        // Only types 16 and 18 reduce stock; for example, source 6 maps to 16 and gives -1, while
        // source 1 maps to 11 and gives +1.
        return type is 16 or 18 ? (short)-1 : (short)1;
    }

    /// <summary>Farklı cari/irsaliye karışımı kaynak emanet bakiyelerini karıştırdığı için aynı zaman reddedilir.</summary>
    public static void ValidateBatch(IEnumerable<(int SupplyCardId, int Type)> lines)
    {
        // Repeated (card, type) pairs collapse here, so many lines from one card and type count as
        // one entry.
        var distinct = lines.Distinct().ToArray();
        if (distinct.Length == 0) throw new ArgumentException("Sevk edilecek satırları seçin.");
        if (distinct.Any(g => g.SupplyCardId <= 0)) throw new CardRuleException("Sevk satırının cari kaydı bulunamadı.", 409, null);
        if (distinct.Select(g => g.SupplyCardId).Distinct().Count() > 1) throw new CardRuleException("Aynı anda yalnız bir carinin emanetleri sevk edilebilir.", 409, null);
        // Only one card remains at this point, so two distinct pairs such as (5,11) and (5,13) can
        // differ only by type.
        if (distinct.Length > 1) throw new CardRuleException("Aynı anda yalnız bir tür irsaliye sevk edilebilir.", 409, null);
    }
    public static void ValidateQuantity(decimal quantity, decimal available, decimal original, decimal factor)
    {
        // The quantity must lie in (0, available]; with 3 available, 3 passes and 3.5 fails.
        if (quantity <= 0 || quantity > available) throw new CardRuleException("Sevk miktarı sıfırdan büyük olmalı ve kalan emaneti aşmamalıdır.", 409, null);
        // A positive original is needed because Prorate divides by it.
        if (original <= 0 || factor <= 0) throw new CardRuleException("Kaynak miktarı veya birim çarpanı geçersiz.", 409, null);
    }

    /// <summary>
    /// A null amount stays null; amount 100, original 4 and quantity 1 give 25.
    /// </summary>
    public static decimal? Prorate(decimal? amount, decimal original, decimal quantity) => amount / original * quantity;

    /// <summary>Fatura bilgisi istenirse her fatura için numara ve tarih içeren açıklama satırı üretir; aksi hâlde yalnız sabit sevkiyat metnini döndürür.</summary>
    public static string Description(IEnumerable<(string Number, DateTime Date)> invoices, bool includeInvoiceInfo)
    {
        if (!includeInvoiceInfo) return "Emanet Sevkiyatı";
        // Blank numbers are skipped, and Distinct runs after trimming and formatting, so repeated
        // number and date pairs yield one line.
        var lines = invoices.Where(i => !string.IsNullOrWhiteSpace(i.Number))
            .Select(i => (Number: i.Number.Trim(), Date: i.Date.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("tr-TR"))))
            .Distinct()
            .Select(i => i.Number + " Numaralı " + i.Date + " Tarihli Faturaların irsaliyesidir Ayrıca Fatura Edilmeyecektir.");
        // The fixed text is always the last line, or the only one when no invoice qualifies.
        return string.Join(Environment.NewLine, lines.Append("Emanet Sevkiyatı"));
    }
}

/// <summary>
/// Lets numeric properties such as Debit and Credit be read from JSON strings.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
public sealed record ConsignmentMoneySave(int Id, string Scope, string Version, DateTime? Date, string Description, decimal Debit, decimal Credit);
public sealed record ConsignmentCommand(int Id, string Scope, string Version, string Action, bool Confirmed);
