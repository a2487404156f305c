namespace BrivoVel.Application;

/// <summary>Proje konsolunun belge tipi etiketi ve günlük/aylık grafik hesapları.</summary>
public static class ProjectConsoleRules
{
	/// <summary>Ayın son günündeki bir hareketin aylık toplama girmesi için gün içi saat sınırı.</summary>
	public static readonly TimeSpan MonthEndTime = new(0, 23, 59, 59, 98);

	/// <summary>
	/// A non-null DailyEdge or MonthlyEdge replaces the time-of-day test for that chart.
	/// </summary>
	public sealed record Movement(DateTime? Date, int? Type, decimal? Net, decimal? Direction, bool? DailyEdge = null, bool? MonthlyEdge = null);

	public sealed record Day(DateTime Date, decimal Sales, decimal Purchases, decimal Expenses);

	public sealed record Month(DateTime Date, decimal Sales, decimal PurchasesAndExpenses, decimal Purchases = 0, decimal Expenses = 0);

	public sealed record Charts(Day[] Days, Month[] Months);


	/// <summary>Belge tipinin etiketini döndürür: fatura tipleri fatura adından, irsaliye tipleri irsaliye tanımından, kalanlar malzeme fişi modlarından alınır.</summary>
	public static string DocumentType(int type) => type switch
	{
		2 => "Müstahsil Alım Faturası",
		5 or 10 or 14 or 19 or 23 or 24 => "",
		18 => "Satış İrsaliyesi",
		90 => "Devirden Giriş Fişi",
		>= 1 and <= 10 => InvoicePrintRules.TypeName(type),
		>= 11 and <= 17 => DispatchDocumentTypes.Label(type),

		_ => MaterialVoucherRules.Modes.SingleOrDefault(m => m.Type == type)?.Title ?? ""
	};

	/// <summary>Şimdiki zamanın gün içi saatinden 1 sn geri alınmış eşiği döndürür; sonuç gece yarısının önüne düşerse bir önceki günün sonuna sarılır.</summary>
	public static TimeSpan DailyBucketEdge(DateTime now)
	{
		var now1 = now.TimeOfDay - TimeSpan.FromSeconds(1);
		// At 00:00:00.5 the result wraps to 23:59:59.5.
		return now1 < TimeSpan.Zero ? TimeSpan.FromDays(1) + now1 : now1;
	}

	/// <summary>Proje konsolunun hareket satırlarından (satış, alım, gider) günlük ve aylık toplam grafiklerini hesaplar. Aylık grafik son 12 ay ve içinde bulunulan ay için her zaman üretilir.</summary>
	/// <param name="source">Hareket satırları; Date null ise sayılmaz</param>
	/// <param name="start">Projenin başlangıç tarihi; null ise günlük grafik boş kalır</param>
	public static Charts Calculate(IEnumerable<Movement> source, DateTime? start, DateTime now)
	{
		var today = now.Date;
		// Whole days since start, rounded up, so 3 days and 2 hours gives 4. A null start, or a
		// start not before now, gives 0.
		var marginDays = now > start ? (now.Ticks - start.Value.Ticks + TimeSpan.TicksPerDay - 1) / TimeSpan.TicksPerDay : 0;
		var first = now.AddDays(-marginDays).Date;
		// Adding 23:59:59 lets the branch below tell whether now is at least one second past
		// midnight. For example, at 10:00 this gives 33:59:59.
		var timeOfDay1 = now.TimeOfDay + new TimeSpan(23, 59, 59);

		var firstMonth = new DateTime(today.Year, today.Month, 1).AddMonths(-12);
		var daily = new Dictionary<DateTime, (decimal Sales, decimal Purchases, decimal Expenses)>();
		var monthly = new Dictionary<DateTime, (decimal Sales, decimal PurchasesAndExpenses, decimal Purchases, decimal Expenses)>();

		void pre(DateTime target, Movement row, SignedAmount amount)
		{
			if (!start.HasValue || target < first || target > today) return;

			var s = daily.GetValueOrDefault(target);
			// Sales are negated against Direction. Type 9 sales count only toward today.
			daily[target] = (s.Sales + (amount.sales && (target == today || row.Type != 9) ? -amount.amount : 0),
								s.Purchases + (amount.purchases ? amount.amount : 0),
								s.Expenses + (amount.expense ? amount.amount : 0)
							);
		}

		foreach (var row in source)
		{
			if (row.Date is not { } date) continue;

			var d = date.Date;
			// A null Net or Direction adds zero. Types 3 and 7–9 are sales, 1 and 6 are purchases
			// and 4 is expenses. Other types add nothing.
			var amount = new SignedAmount((row.Net ?? 0) * (row.Direction ?? 0),
											row.Type is 3 or >= 7 and <= 9,
											row.Type is 1 or 6,
											row.Type == 4);
			if (timeOfDay1 >= TimeSpan.FromDays(1))
			{
				pre(d, row, amount);
				// A row stamped at or before one second before now's time of day also counts for
				// the previous day. At 10:00, an 08:00 row lands on both days. The MinValue check
				// keeps AddDays(-1) from throwing.
				if ((row.DailyEdge ?? date.TimeOfDay <= timeOfDay1 - TimeSpan.FromDays(1)) && d > DateTime.MinValue.Date) pre(d.AddDays(-1), row, amount);
			}
			else if (row.DailyEdge ?? date.TimeOfDay <= timeOfDay1) pre(d, row, amount);

			var m = new DateTime(d.Year, d.Month, 1);
			if (m < firstMonth || m > new DateTime(today.Year, today.Month, 1)) continue;

			if (d.Day == DateTime.DaysInMonth(d.Year, d.Month))
			{
				// On a month's last day, rows after MonthEndTime are left out unless MonthlyEdge
				// decides otherwise.
				if (!(row.MonthlyEdge ?? date.TimeOfDay <= MonthEndTime)) continue;
			}
			var g = monthly.GetValueOrDefault(m);
			monthly[m] = (g.Sales + (amount.sales ? -amount.amount : 0), g.PurchasesAndExpenses + (amount.purchases || amount.expense ? amount.amount : 0), g.Purchases + (amount.purchases ? amount.amount : 0), g.Expenses + (amount.expense ? amount.amount : 0));
		}

		var days = new List<Day>();
		if (start != null)
			for (var d = first; d <= today; d = d.AddDays(1))
			{
				var v = daily.GetValueOrDefault(d);
				// Every day entry carries now's time of day.
				days.Add(new(d + now.TimeOfDay, v.Sales, v.Purchases, v.Expenses));

				if (d == today) break;
			}

		//Son 12 ay ve içinde bulunulan ay; hareketi olmayan aylar 0 döner
		var months = Enumerable.Range(0, 13).Select(index => { var m = firstMonth.AddMonths(index); var v = monthly.GetValueOrDefault(m); return new Month(m, v.Sales, v.PurchasesAndExpenses, v.Purchases, v.Expenses); }).ToArray();
		return new(days.ToArray(), months);
	}

	readonly record struct SignedAmount(decimal amount, bool sales, bool purchases, bool expense);
}
