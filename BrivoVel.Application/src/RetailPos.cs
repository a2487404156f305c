/*
 * Validates raw string field maps for point-of-sale register and cashier records and converts them
 * into typed value dictionaries. A negative Id, a null map or a missing required key throws
 * ArgumentException. Parse also takes the record's previously stored values, so a register type
 * outside the listed range can be kept when it is unchanged.
 */
namespace BrivoVel.Application
{
    public sealed record RetailPosChange(int Id, string Version, Dictionary<string, string> Values);

    public static class RetailPosRules
    {
        public static readonly string[] TextFields =
        {
            "Kodu","Adi","CariKodu","NakitKasaKodu","KrediKartiKodu","AmbarKodu",
            "NcrDosyaYolu","LogEncoding","OdemeKodu1","OdemeKodu1Muhasebe","OdemeKodu2",
            "OdemeKodu2Muhasebe","GidenDosyaYolu","FiyatGrubu","SatisTemsilcisiKodu"
        };

        /// <summary>
        /// Has five entries, indexed 0 to 4, which matches the range of type codes Parse accepts.
        /// </summary>
        public static readonly string[] Types = { "", "Wİncor NixDorf", "İbm Entry", "Ncr", "Hugin" };

        public static Dictionary<string, object?> ParseCashier(RetailPosChange change)
        {
            if (change.Id < 0 || change.Values is null)
                throw new ArgumentException("Kasiyer kaydı geçersiz.");

            var result = new Dictionary<string, object?>();
            foreach (var key in new[] { "Kodu", "Adi" })
            {
                if (!change.Values.TryGetValue(key, out var value))
                    throw new ArgumentException(key + " alanı eksik.");
                result[key] = value ?? string.Empty;
            }

            // A missing or non-numeric No becomes 0. Parsing ignores culture, so "12" gives 12 and
            // "1.2" gives 0.
            result["No"] = int.TryParse(change.Values.GetValueOrDefault("No"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;
            return result;
        }

        public static Dictionary<string, object?> Parse(RetailPosChange change, IReadOnlyDictionary<string, object?>? previous)
        {
            if (change.Id < 0 || change.Values is null)
                throw new ArgumentException("Kasa kaydı geçersiz.");

            var result = new Dictionary<string, object?>();
            foreach (var key in TextFields)
            {
                if (!change.Values.TryGetValue(key, out var value))
                    throw new ArgumentException(key + " alanı eksik.");
                // FiyatGrubu is stored as null when Id is 0. Any other null value becomes an empty
                // string.
                result[key] = key == "FiyatGrubu" && change.Id == 0 ? null : value ?? "";
            }

            result["No"] = int.TryParse(change.Values.GetValueOrDefault("No"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) ? number : 0;

            if (!change.Values.TryGetValue("KasaTuru", out var typeText))
                throw new ArgumentException("Kasa türü eksik.");
            // An empty type gives null when there are no previous values or the previous KasaTuru
            // is null, and 0 otherwise. A number is accepted if it is 0 to 4 or equals the
            // previously stored value: with a previous value of 7, "7" is kept but "9" throws.
            if (typeText is null or "")
                result["KasaTuru"] = previous?.GetValueOrDefault("KasaTuru") is null ? null : 0;
            else if (int.TryParse(typeText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var type)
                && ((type is >= 0 and <= 4) || (previous is not null && Equals(previous.GetValueOrDefault("KasaTuru"), type))))
                result["KasaTuru"] = type;
            else
                throw new ArgumentException("Geçerli bir kasa türü seçin.");

            return result;
        }
    }
}
