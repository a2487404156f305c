/*
 * Normalizes EAN-13 codes and checks a barcode against a material card's units, signaling every
 * rule failure with CardRuleException.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class MaterialBarcodeRules
{
    public static string Ean13(string? input)
    {
        var value = input?.Trim() ?? "";
        if ((value.Length != 12 && value.Length != 13) || value.Any(c => c is < '0' or > '9')) throw new CardRuleException("EAN-13 için 12 hane veya geçerli kontrol haneli 13 hane girin.");
        var sum = 0;
        // Digits in even positions from the left weigh 1 and odd positions weigh 3.
        for (var i = 0; i < 12; i++) sum += (value[i]-'0') * (i%2==0 ? 1 : 3);
        // The outer modulo turns a remainder of 0 into a check digit of 0 instead of 10.
        var check = (10-sum%10)%10;
        if (value.Length == 13 && value[12]-'0' != check) throw new CardRuleException("EAN-13 kontrol hanesi geçersiz.");
        // A 12-digit input gains its check digit; a valid 13-digit input comes back unchanged.
        return value[..12] + check.ToString(CultureInfo.InvariantCulture);
    }

    public static void Validate(string barcode, int unit, IReadOnlyDictionary<string, object?> material)
    {
        if (string.IsNullOrWhiteSpace(barcode) || barcode.Length > 4000) throw new CardRuleException("Barkod boş veya çok uzun olamaz.");
        // The unit must be 1 to 4 and its "Brm" entry on the card must not be blank.
        if (unit is < 1 or > 4 || string.IsNullOrWhiteSpace(Convert.ToString(material.GetValueOrDefault("Brm" + unit)))) throw new CardRuleException("Kartta tanımlı bir birim seçin.");
        // Units above 1 need a positive multiplier; a missing entry counts as 0 and fails.
        if (unit > 1 && Convert.ToDecimal(material.GetValueOrDefault("Brm"+unit+"Carpan") ?? 0) <= 0) throw new CardRuleException("Seçilen birimin çarpanı sıfırdan büyük olmalı.");
    }
}

public sealed record MaterialBulkColumn(string Field, string Title, string Kind = "text", bool Hidden = false);
