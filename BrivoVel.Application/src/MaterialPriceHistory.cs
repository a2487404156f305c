/*
 * Supports price history queries. Types maps "sales" or "purchases" to their entry types and
 * rejects any other kind, and Selected turns an amount into a unit price scaled by a unit factor.
 */
namespace BrivoVel.Application;

public static class MaterialPriceHistory
{
	public static short[] Types(string kind) => kind switch
	{
		"sales" => [(short)MaterialEntryType.SatisFatura, (short)MaterialEntryType.SatisIrsaliye,
			(short)MaterialEntryType.SatisIadeFatura],
		"purchases" => [(short)MaterialEntryType.AlisFatura, (short)MaterialEntryType.AlisIrsaliye,
			(short)MaterialEntryType.AlisIadeFatura],
		_ => throw new ArgumentException("Fiyat geçmişi türü geçersiz.")
	};

	public static decimal? Selected(decimal? amount, decimal? baseQuantity, decimal factor)
	{
		const int QuantityFallback = 1;
		if (factor <= 0) throw new ArgumentException("Birim çarpanı geçersiz.");
		if (amount is not { } value || baseQuantity is not { } quantity) return null;
		// A zero quantity divides by 1; e.g. amount 50, quantity 10 and factor 12 give 60.
		return value / (quantity == 0 ? QuantityFallback : quantity) * factor;
	}
}
