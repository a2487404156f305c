/*
 * Helpers for creating material cards: CopyCandidate proposes a code for a copied card, and
 * Validate checks the submitted field values, throwing CardRuleException.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Malzeme kartı kopyalama ve doğrulama kuralları.</summary>
public static class MaterialCreationRules
{
    public static string? CopyCandidate(string? code, int offset)
    {
        string trimmed = code?.Trim() ?? "";
        int split = trimmed.Length;
        while (split > 0 && char.IsDigit(trimmed[split - 1])) split--;
        // Returns null when the code has no trailing digits, the offset is outside 1..10000, the
        // suffix does not fit in an int, or adding the offset would overflow.
        if (split == trimmed.Length || offset < 1 || offset > 10000 ||
            !int.TryParse(trimmed[split..], out int value) || value > int.MaxValue - offset) return null;
        // The digit suffix keeps its width, so "MLZ009" with offset 1 gives "MLZ010", and "MLZ999"
        // gives "MLZ1000" because the D format pads but never truncates.
        return trimmed[..split] + (value + offset).ToString("D" + (trimmed.Length - split), CultureInfo.InvariantCulture);
    }

    public static void Validate(bool services, IReadOnlyDictionary<string, string> values)
    {
        MaterialCardRules.ValidateChanges(values);
        if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("Kodu")) || string.IsNullOrWhiteSpace(values.GetValueOrDefault("Adi")))
            throw new CardRuleException("Malzeme kodu ve adı zorunludur.");
        // Turu must be an integer from 0 to 11, and in services mode only 4 or 6 are accepted.
        if (!int.TryParse(values.GetValueOrDefault("Turu"), out int type) || type is < 0 or > 11 ||
            (services && type is not (4 or 6))) throw new CardRuleException("Kart modu için uygun malzeme türünü seçin.");
        if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("BolumKodu")))
            throw new CardRuleException("Şb/Bölüm seçimi zorunludur.");
    }
}
