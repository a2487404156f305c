using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Desktop tek sayfa fatura aktarımlarının saf satır eşlemesi.</summary>
public static class FileInvoiceImportRules
{
	private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

	/// <summary>Sekme ayrımlı VP satırlarını eşler; boş tarih veya vade alanları önceki satırın değerini korur.</summary>
	public static FileInvoiceParse Vp(string text, DateTime today)
	{
		Limit(text);
		var rows = new List<FileInvoiceRow>();
		var skipped = new List<string>();
		var date = today;
		int days = 0;
		foreach (var (line, index) in Lines(text).Select((value, offset) => (value, offset)))
		{
			var f = line.Split('\t');
			// A row with an empty first field is skipped without a message, and before the
			// column-count check, so it never throws.
			if (f[0] == "") continue;
			if (f.Length < 22) throw new ArgumentException($"{index + 1}. VP satırında en az 22 sütun bekleniyor.");
			// The date and the day count persist across rows: if parsing fails, the row keeps the
			// previous row's value, and the first row starts with today and 0 days.
			if (DateTime.TryParse(f[3], Tr, DateTimeStyles.None, out var parsedDate)) date = parsedDate;
			if (int.TryParse(f[9], out var parsedDays)) days = parsedDays;
			var quantity = N(f[14]);
			var unitPrice = N(f[16]);
			var gross = quantity * unitPrice;
			// Column 19 holds a discount amount, turned here into a percentage of gross and capped
			// at 100; for example, quantity 2 at price 50 gives gross 100, so a discount of 15
			// becomes 15. A zero gross gives 0 instead of dividing by zero.
			var discount = gross == 0m ? 0m : Math.Min(100m, N(f[19]) / gross * 100m);
			rows.Add(new FileInvoiceRow(index + 1, f[1], f[1], f[1], date, date.AddDays(days),
				f[4], f[5], f[6], f[10], f[12], f[13], f[15], quantity, unitPrice, N(f[17].Replace("% ", "")),
				new[] { discount, 0, 0, 0, 0, 0 }));
		}
		return new FileInvoiceParse(rows.ToArray(), skipped.ToArray());
	}

	/// <summary>PANSİS DBF alan sırası değişmez ve eksik tutar alanları sıfır kabul edilir.</summary>
	public static FileInvoiceParse Pansis(string text, DateTime today)
	{
		Limit(text);
		var rows = new List<FileInvoiceRow>();
		var skipped = new List<string>();
		string number = "", replacement = "", supplier = "", tax = "";
		DateTime issue = today, action = today;
		foreach (var (line, index) in Lines(text).Select((value, offset) => (value, offset)))
		{
			// A field that runs past the end of the line reads as empty, which N turns into zero,
			// so short item lines don't throw.
			string S(int start, int length) => start + length > line.Length ? "" : line.Substring(start, length).Trim();
			decimal D(int start, int length, decimal divisor) => N(S(start, length)) / divisor;
			// The layout check reads line[10], so any line of 10 characters or fewer must be
			// skipped first.
			if (line.Length <= 10) { skipped.Add($"{index + 1}. kısa satır atlandı."); continue; }
			if (line[10] is 'F' or 'G' or 'I')
			{
				// Clearing the header state makes the check before adding a row skip every item
				// line until a complete header appears.
				if (line.Length < 93) { skipped.Add($"{index + 1}. eksik belge başlığı atlandı."); number = replacement = supplier = tax = ""; continue; }
				number = S(73, 3) + S(77, 8); replacement = S(211, 16); supplier = S(43, 7); tax = S(17, 5);
				if (replacement == "") replacement = number;
				// A valid issue date also resets the action date, and the second field then
				// overrides it if it parses; a date that fails to parse keeps the previous
				// header's value.
				if (DateTime.TryParseExact(S(63, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedIssue)) { issue = parsedIssue; action = parsedIssue; }
				if (DateTime.TryParseExact(S(85, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedAction)) action = parsedAction;
				continue;
			}
			// Any marker other than 'O' is read with the new layout.
			bool old = line[10] == 'O';
			var code = S(old ? 57 : 85, 7);
			// Only the new layout has the alternate code field; the old one holds quantity and type there.
			if (code == "" && !old) code = S(91, 8);
			// Both amounts are divided by 1000, so if N returns 2500, the quantity is 2.5.
			var quantity = D(old ? 84 : 112, 9, 1000m);
			var unitPrice = D(old ? 95 : 132, old ? 17 : 9, 1000m);
			var type = S(old ? 93 : 121, 2);
			var discountValues = old ? new[] { D(112, 19, 100m), D(150, 19, 100m), D(169, 19, 100m), 0m } : new[] { D(140, 19, 100m), D(159, 19, 100m), D(178, 19, 100m), D(198, 19, 100m) };
			var oldTax = D(old ? 194 : 231, old ? 19 : 10, 100m);
			var gross = quantity * unitPrice;
			var discounts = new decimal[6];
			// The discounts cascade: each percentage is taken from the gross left after the
			// earlier ones. With gross 200 and amounts 20 and 18, the first is 20/2 = 10 and
			// leaves 180, then 18/1.8 = 10.
			for (int i = 0; i < 4; i++)
			{
				discounts[i] = gross == 0 ? 0 : discountValues[i] / (gross / 100m);
				gross -= discountValues[i];
			}
			var taxRate = N(S(old ? 189 : 217, 3));
			// With no rate given, the rate comes from the tax amount against the discounted net,
			// so net 180 with tax 36 gives 20.
			if (taxRate == 0 && gross != 0) taxRate = oldTax / (gross / 100m);
			// The rate is snapped to a bracket: 17.95 becomes 18 in the old layout and 20 in the
			// new one. Values below 0.9 are kept as they are.
			taxRate = old
				? taxRate >= 19.9m ? 20 : taxRate >= 17.9m ? 18 : taxRate >= 9.9m ? 10 : taxRate >= 7.9m ? 8 : taxRate >= 0.9m ? 1 : taxRate
				: taxRate >= 17.9m ? 20 : taxRate >= 9.9m ? 10 : taxRate >= 0.9m ? 1 : taxRate;
			if (code == "" || quantity <= 0) { skipped.Add($"{index + 1}. satır boş kod veya sıfır/negatif miktar nedeniyle atlandı."); continue; }
			if (number == "" || supplier == "") { skipped.Add($"{index + 1}. satırın geçerli belge başlığı bulunamadı."); continue; }
			// The longer of the two numbers is primary; on equal length, the replacement number is
			// primary.
			var primary = replacement.Length < number.Length ? number : replacement;
			var secondary = replacement.Length < number.Length ? replacement : number;
			rows.Add(new FileInvoiceRow(index + 1, replacement, primary, secondary.Trim(), issue, action, supplier, "", tax, "", code, "", type, quantity, unitPrice, taxRate, discounts));
		}
		return new FileInvoiceParse(rows.ToArray(), skipped.ToArray());
	}

	/// <summary>
	/// CRLF and CR are both turned into LF and empty lines are dropped, but lines holding only
	/// whitespace are kept.
	/// </summary>
	private static IEnumerable<string> Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(s => s.Length > 0);
	private static decimal N(string s) => OrderImportRules.Number(s);

	/// <summary>Diğer importlarla aynı 8 MB / 10.000 satırlık dosya sınırlarını ayrıştırmadan önce uygular.</summary>
	private static void Limit(string text)
	{
		if (text is null || text.Length > 8_000_000)
			throw new ArgumentException("Fatura kaynak verisi en fazla 8 MB olabilir.");

		// Take(10_001) stops reading once the limit is passed, so a huge input is not counted in
		// full.
		if (Lines(text).Take(10_001).Count() > 10_000)
			throw new ArgumentException("Tek aktarım en fazla 10.000 satır içerebilir.");
	}
}
