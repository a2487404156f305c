/*
 * Checks a sales-comparison request before it is used: the current and previous date ranges, the
 * company id and the sale type. Each rule group that fails throws an ArgumentException carrying a
 * user-facing message.
 */
namespace BrivoVel.Application;

public sealed record SalesComparisonFilter(
	DateOnly From,
	DateOnly To,
	DateOnly PreviousFrom,
	DateOnly PreviousTo,
	int CompanyId,
	string SaleType = "materials");

public static class SalesComparisonRules
{
	public static void Validate(SalesComparisonFilter filter)
	{
		var minimum = new DateOnly(1753, 1, 1);
		var maximum = new DateOnly(9999, 12, 30);

		// Only From is checked against the lower bound and only To against the upper bound. The
		// ordering test To >= From then keeps both ends in range: for example, From 2024-01-01 and
		// To 2023-12-31 is rejected.
		if (filter.From < minimum || filter.PreviousFrom < minimum ||
		    filter.To > maximum || filter.PreviousTo > maximum ||
		    filter.To < filter.From || filter.PreviousTo < filter.PreviousFrom)
		{
			throw new ArgumentException("Her iki dönem için geçerli başlangıç ve bitiş tarihleri seçin.");
		}

		if (filter.CompanyId <= 0)
			throw new ArgumentException("Karşılaştırılacak şirketi seçin.");

		// The comparison is exact and case-sensitive, so "Materials" or a null value throws.
		if (filter.SaleType is not ("materials" or "services" or "all"))
			throw new ArgumentException("Satış türü geçersiz.");
	}
}
