/*
 * Static validation and parsing rules for company definition data, throwing ArgumentException with
 * a user-facing message.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class CompanyDefinitionRules
{
    public const int QuantumSmartIntegrator = 0;
    public const string QuantumSmartIntegratorName = "Quantum Smart";

    public static void Validate(IReadOnlyDictionary<string, object?> values, int existingIntegrator = QuantumSmartIntegrator)
    {
        // Missing or null values read as empty text, so whitespace-only codes fail like absent
        // ones.
        string Text(string key) => Convert.ToString(values.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
        if (string.IsNullOrWhiteSpace(Text("SirketKodu"))) throw new ArgumentException("Şirket kodu boş olamaz.");
        // A missing integrator means 0; it must be Quantum Smart or the stored value, so an
        // external integrator can be kept but not newly chosen.
        var integrator = Convert.ToInt32(values.GetValueOrDefault("EntegratorTuru") ?? 0);
        if (integrator != QuantumSmartIntegrator && integrator != existingIntegrator)
            throw new ArgumentException("Entegratör türü yalnız Quantum Smart olabilir. Kayıtlı harici entegratör bu ekranda otomatik değiştirilmez.");
        if (values.GetValueOrDefault("DatabaseAyri") is true && string.IsNullOrWhiteSpace(Text("SqlDatabaseName")))
            throw new ArgumentException("Ayrı veritabanı için Database Adı gereklidir.");
        // Only a boxed int is checked; other types skip this rule.
        if (values.GetValueOrDefault("SirketSektor") is int businessTypeId && businessTypeId < 0)
            throw new ArgumentException("İşletme sektörü seçilmelidir.");
    }

    public static decimal Decimal(string text)
    {
        // Invariant culture with only a sign and decimal point: -3.5 parses, 1,000 or spaces
        // throw.
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result))
            throw new ArgumentException("Sayısal değer geçersiz.");
        return result;
    }

    public static void ValidateDivisionDates(DateTime? start, DateTime? end)
    {
        // The lifted comparison is false when either date is null, so open-ended ranges pass.
        if (start > end) throw new ArgumentException("Bölüm başlangıcı bitiş tarihinden sonra olamaz.");
    }
}
