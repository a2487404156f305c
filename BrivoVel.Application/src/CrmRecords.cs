/*
 * Validates a finance action request against the FinanceFields descriptors and turns its string
 * values into typed values. It rejects unknown keys first, then blank required fields, then parses
 * each typed field in turn. The first failure throws CardRuleException with a user-facing message.
 */
namespace BrivoVel.Application;

/// <summary>Shared CRM descriptor and value normalization.</summary>
public sealed record CrmField(string Key, string Label, string Kind = "text", bool Required = false);

/// <summary>Pure CRM rule.</summary>
public static class CrmRecords
{
    /// <summary>
    /// FinanceValues uses this list in two ways: only these keys are accepted, and the Required
    /// flags drive the blank check in list order. Every field except AksiyonTipAciklamasi is
    /// required.
    /// </summary>
    public static readonly CrmField[] FinanceFields = [
        new("CariId", "Cari Hesap", "customer", true),
        new("Tarih", "Tarih", "datetime", true),
        new("GorusulenKisi", "Görüşülen Kişi", "text", true),
        new("AksiyonTipAciklamasi", "Aksiyon Tipi", "text", false),
        new("Aciklama", "Konu/Açıklama", "memo", true),
        new("PlanTarihi", "Vade Tarihi", "date", true),
        new("Tutar", "Tutar", "decimal", true),
    ];

    public static Dictionary<string, object?> FinanceValues(CrmSave input)
    {
        // An Id of zero passes; only negative ids are rejected.
        if (input.Id < 0 || input.Values is null)
        {
            throw new CardRuleException("Finans aksiyonu isteği geçersiz.");
        }

        // Keys are compared case-sensitively, so "cariid" is rejected as unsupported before any
        // blank check runs.
        if (input.Values.Keys.Any(k => FinanceFields.All(f => f.Key != k)))
        {
            throw new CardRuleException("Finans aksiyonunda desteklenmeyen alan var.");
        }

        // A missing key and a null value both become "", and whitespace is trimmed, so "  " counts
        // as blank.
        string Text(string key) => input.Values.GetValueOrDefault(key)?.Trim() ?? "";
        foreach (var field in FinanceFields.Where(f => f.Required))
        {
            // Checks run in descriptor order, so with several blanks the message names only the
            // first one.
            if (Text(field.Key) == "")
            {
                throw new CardRuleException(field.Label + " boş olamaz.");
            }
        }

        // Values such as "0" or "-3" pass the blank check but fail here.
        if (!int.TryParse(Text("CariId"), out var cariId) || cariId <= 0)
        {
            throw new CardRuleException("Cari seçilmedi veya geçersiz. Lütfen bir cari seçin.");
        }

        // Only a literal T separator with minutes, seconds or fractional seconds is accepted; a
        // trailing Z or offset fails to parse.
        if (!DateTime.TryParseExact(Text("Tarih"), ["yyyy-MM-ddTHH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var tarih))
        {
            throw new CardRuleException("Tarih geçersiz.");
        }

        // Date-only input parses to midnight, and the .Date in the result keeps it that way.
        if (!DateTime.TryParseExact(Text("PlanTarihi"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var planTarihi))
        {
            throw new CardRuleException("Vade Tarihi geçersiz.");
        }

        // Only a sign and a decimal point are allowed, so "1,000" fails while "12.5" gives 12.5.
        if (!decimal.TryParse(Text("Tutar"), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var tutar) || tutar < 0)
        {
            throw new CardRuleException("Tutar geçerli bir sayı olmalı ve negatif olamaz.");
        }
        var action = Text("AksiyonTipAciklamasi");
        // AksiyonTipi is derived: exactly "Ödeme" after trimming maps to 2, and any other text,
        // including "", maps to 1.
        return new()
        {
            ["CariId"] = cariId, ["Tarih"] = tarih, ["GorusulenKisi"] = Text("GorusulenKisi"),
            ["AksiyonTipAciklamasi"] = action, ["AksiyonTipi"] = action == "Ödeme" ? 2 : 1,
            ["Aciklama"] = Text("Aciklama"), ["PlanTarihi"] = planTarihi.Date, ["Tutar"] = tutar,
        };
    }
}
