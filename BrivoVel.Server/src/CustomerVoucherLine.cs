/*
 * Immutable record of one voucher line's currency, rate, amounts and due date; optional ids
 * default to 0 and text fields to empty.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>
/// JSON numbers sent as quoted strings, such as "12.5" for Rate, are accepted on reading.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CustomerVoucherLine(
   int Id,
   int CustomerId,
   int CurrencyId,
   decimal Rate,
   decimal Amount,
   decimal Debit,
   decimal Credit,
   decimal ForeignAmount,
   DateTime DueDate,
   int PosId = 0,
   int CardId = 0,
   int SalespersonId = 0,
   int ProjectId = 0,
   int AccountingId = 0,
   string Description = "",
   string DocumentNumber = "",
   string PosApproval = ""
);
