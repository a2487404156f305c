/*
 * Request records for loan schedule generation and voucher amount conversion between local and
 * foreign currency.
 */
namespace BrivoVel.Server;

/// <summary>
/// Lets numeric fields such as Amount or Count arrive as JSON strings, e.g. "1500.75", as well as
/// plain numbers.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
sealed record LoanScheduleRequest(DateTime Date,decimal Amount,decimal Interest,decimal Tax,decimal Kkdf,int Count);

/// <summary>
/// Type, Debit and Credit become zero when omitted, and numbers may also come as quoted strings.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
sealed record BankVoucherCalculation(decimal Amount,decimal ForeignAmount,decimal Rate,decimal CounterRate,bool FromForeign,int Type=0,decimal Debit=0,decimal Credit=0);
