/*
 * Guards price-card writes. Validate accepts a non-empty set of at most Fields.Count entries whose
 * keys are all listed in Fields, with each value up to 4000 characters. Authorize accepts price
 * types 0 to 2 and checks the matching permission.
 */
namespace BrivoVel.Application;

public static class MaterialPriceRules
{
	public static readonly IReadOnlyDictionary<string, string> Fields = new Dictionary<string, string>
	{
		["No"] = "text", ["Aciklama"] = "text", ["Turu"] = "integer", ["Aktif"] = "boolean",
		["KdvDahil"] = "boolean", ["FiyatYeni"] = "number", ["DovizTuru"] = "integer",
		["BaslangicTarihi"] = "date", ["BitisTarihi"] = "date", ["CariKodu"] = "text",
		["CariGrupKodu"] = "text", ["CariAltGrupKodu"] = "text", ["CariOzelKod1"] = "text",
		["CariOzelKod2"] = "text", ["CariOzelKod3"] = "text", ["CariOzelKod4"] = "text",
		["CariOzelKod5"] = "text", ["OzelKodu"] = "text", ["AmbarKodu"] = "text",
		["OdemeKodu"] = "text", ["OdemeId"] = "integer", ["VaryantTablosuId"] = "integer",
	};

	public static void Validate(IReadOnlyDictionary<string, string> values)
	{
		if (values == null || values.Count == 0 || values.Count > Fields.Count)
			throw new CardRuleException("Fiyat alanları geçersiz.");
		foreach (var pair in values)
			if (!Fields.ContainsKey(pair.Key) || pair.Value?.Length > 4000)
				throw new CardRuleException("Fiyat alanı desteklenmiyor: " + pair.Key);
	}

	public static void Authorize(int type, bool sales, bool purchase)
	{
		if (type is < 0 or > 2) throw new CardRuleException("Fiyat türü geçersiz.");
		// Type 0 needs the sales right; types 1 and 2 both need the purchase right, and a refusal
		// carries 403.
		if (type == 0 ? !sales : !purchase)
			throw new CardRuleException("Bu fiyat türü için fiyat tanımlama yetkiniz bulunmuyor.", 403);
	}
}
