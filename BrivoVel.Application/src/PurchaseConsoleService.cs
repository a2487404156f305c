/*
 * Rejects purchase-console filters with bad date ranges, document types or warehouse lists, and
 * gives percentages for the console.
 */
using System;
using System.Linq;

namespace BrivoVel.Application;

public sealed record PurchaseConsoleFilter(DateOnly From,DateOnly To,int[] Types,string[] Warehouses);

public static class PurchaseConsoleRules
{
	public static readonly int[] DocumentTypes = [1,2,4,6];

	public static void Validate(PurchaseConsoleFilter filter)
	{
		if(filter.From<new DateOnly(1753,1,1)||filter.To>=DateOnly.MaxValue||filter.From>filter.To)throw new ArgumentException("Geçerli bir başlangıç ve bitiş tarihi seçin.");
		// Types must be distinct members of DocumentTypes; an empty array passes.
		if(filter.Types==null||filter.Types.Length>4||filter.Types.Distinct().Count()!=filter.Types.Length||filter.Types.Any(t=>!DocumentTypes.Contains(t)))throw new ArgumentException("Alış belge türleri geçersiz.");
		ValidateWarehouses(filter.Warehouses);
	}

	public static void ValidateWarehouses(string[]? warehouses)
	{
		// Duplicates are found ignoring case, so "A1" and "a1" together are rejected.
		if(warehouses==null||warehouses.Length>10000||warehouses.Any(w=>string.IsNullOrWhiteSpace(w)||w.Length>100)||warehouses.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=warehouses.Length)throw new ArgumentException("Ambar seçimi geçersiz.");
	}

	public static decimal Ratio(decimal numerator,decimal denominator)
	{
		// A zero or negative denominator gives 0 instead of throwing.
		return denominator>0?numerator/denominator*100:0;
	}
}
