/*
 * Computes cash or bank running balances over a date range. Calculate checks the range, orders
 * movements by their effective time (recorded time when asked for, falling back to date) and then
 * by id. It builds the opening balance from the carry amount plus the effects of movements before
 * the range and after the carry date. It then adds each in-range movement's effect and stores the
 * running balance under its id. For cash, Effect is debit minus credit; for bank accounts it goes
 * through BankRules.
 */
namespace BrivoVel.Application;

/// <summary>Finans onayı / hareket dökümünde bakiye hesabına giren hareket satırı.</summary>
public sealed record FinanceApprovalMovement(int Id, DateTime Date, DateTime? RecordedAt,
	decimal Debit, decimal Credit, decimal Commission, int Type, decimal ForeignAmount, decimal Rate, bool Approved);

/// <summary>Kasa/banka önceki özet satırının tarih ve tutar sınırıdır.</summary>
public sealed record FinanceApprovalCarry(int Id, DateTime Date, decimal Amount);

public sealed record FinanceApprovalBalance(decimal Opening, decimal Closing, IReadOnlyDictionary<int, decimal> Balances);

public static class FinanceApprovalRules
{
	/// <summary>Verilen günden sonraki pazar gününü, gün zaten pazarsa kendisini döndürür.</summary>
	public static DateTime Sunday(DateTime day) => day.Date.AddDays((7 - (int)day.DayOfWeek) % 7);

	/// <summary>Tarih aralığını doğrular; bitiş başlangıçtan önce veya tarihler desteklenen sınırların dışında olamaz.</summary>
	public static void Dates(DateTime from, DateTime to)
	{
		// Rejecting year 9999 keeps to.Date.AddDays(1) in Calculate from going past
		// DateTime.MaxValue.
		if (from.Date > to.Date || from < new DateTime(1753, 1, 1) || to.Year >= 9999)
			throw new ArgumentException("Geçerli bir tarih aralığı seçin; bitiş başlangıçtan önce olamaz.");
	}

	/// <summary>Hareketin kasa/banka bakiyesine etkisi.</summary>
	public static decimal Effect(FinanceApprovalMovement row, bool bank, bool foreign)
	{
		if (!bank) return row.Debit - row.Credit;
		var source = foreign ? BankRules.ForeignAmounts(row.Debit, row.Credit, 2, row.ForeignAmount) : (row.Debit, row.Credit);
		// Commission is zeroed for a foreign row that has no positive rate.
		var local = BankRules.Balance(row.Debit, row.Credit, foreign && row.Rate <= 0 ? 0 : row.Commission,
			row.Type, source.Item1, source.Item2, row.Rate);
		return foreign ? local.Item2 : local.Item1;
	}

	public static FinanceApprovalBalance Calculate(IEnumerable<FinanceApprovalMovement> movements, DateTime from,
		DateTime to, bool bank, bool recorded, bool foreign, FinanceApprovalCarry? carry)
	{
		Dates(from, to);
		from = from.Date;
		// The end is exclusive at the next midnight, so movements at any time on the last day are
		// included.
		var until = to.Date.AddDays(1);
		// Ordering by Id second gives a fixed order for movements with the same timestamp, so the
		// running balances can be repeated.
		var rows = movements.OrderBy(row => recorded ? (row.RecordedAt ?? row.Date) : row.Date).ThenBy(row => row.Id).ToList();
		var running = (carry?.Amount ?? 0) + rows.Where(row => (recorded ? (row.RecordedAt ?? row.Date) : row.Date) < from
			&& (carry is null || (recorded ? (row.RecordedAt ?? row.Date) : row.Date) > carry.Date)).Sum(row => Effect(row, bank, foreign));
		var opening = running;
		var balances = new Dictionary<int, decimal>();
		foreach (var row in rows.Where(row =>
		{
			var at = recorded ? (row.RecordedAt ?? row.Date) : row.Date;
			return at >= from && at < until;
		}))
		{
			running += Effect(row, bank, foreign);
			// Dictionary.Add throws if two in-range movements share an Id.
			balances.Add(row.Id, running);
		}
		return new FinanceApprovalBalance(opening, running, balances);
	}

	public static bool UsesBankCarry(bool recorded, int currency, int accountId, int typeCount)
		=> !recorded && currency <= 1 && (accountId > 0 || typeCount >= 7);
}
