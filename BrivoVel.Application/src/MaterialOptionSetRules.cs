/*
 * Validates option-set input: a group name must be non-empty, and an extra price parses as an
 * invariant-culture decimal, with empty text meaning 0. Defaults keeps only the first true flag.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class MaterialOptionSetRules
{
	public const string Program = "1-1-15";
	public const int DefaultCurrency = 1;

	public static string GroupName(string name)
	{
		if (!string.IsNullOrEmpty(name)) return name;
		throw new CardRuleException("Özellik opsiyon grubu başlığı girilmemiş.");
	}

	public static decimal Price(string text)
	{
		if (string.IsNullOrEmpty(text)) return 0;
		if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
			return value;
		throw new CardRuleException("Ek fiyat için geçerli bir ondalık değer girin.");
	}

	public static IEnumerable<bool> Defaults(IEnumerable<bool> values)
	{
		var assigned = false;
		foreach (var value in values)
		{
			// E.g. false, true, true yields false, true, false.
			yield return value && !assigned;
			assigned |= value;
		}
	}
}
