/*
 * Validates a save of warehouse parameters against the rows loaded before. The submitted rows must
 * match the stored warehouses one to one by Id, or a 409 asks the user to reopen the form. After
 * that, each row's behavior choices and its minimum and maximum quantities are checked, and
 * failures return 400.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Ambar Depo Parametreleri satırı.</summary>
public sealed record MaterialWarehouseParameterRow(int Id, string Code, string Name, int Negative, int Safe, string Minimum, string Maximum);

/// <summary>Optimistik iyimser eşzamanlılık taşıyan ambar parametreleri kaydı.</summary>
public sealed record MaterialWarehouseParameterSave(string Scope, string Version, MaterialWarehouseParameterRow[] Items);

/// <summary>Ambar Depo Parametreleri giriş ve kapsam doğrulaması.</summary>
public static class MaterialWarehouseParameters
{
    /// <summary>
    /// The indexes 0–2 here are the only new values accepted for Negative and Safe.
    /// </summary>
    public static readonly string[] Behaviors = ["İşleme Devam Edilsin", "Kullanıcı Uyarılsın", "İşlem Durdurulsun"];

    public static decimal Amount(string value)
    {
        // Only a leading sign and a decimal point are allowed. Whitespace, thousands separators
        // and exponents fail, and '.' is the decimal separator.
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
            throw new CardRuleException("Geçerli bir stok miktarı girin.", 400);
        return amount;
    }

    public static void Validate(MaterialWarehouseParameterSave input, IReadOnlyList<MaterialWarehouseParameterRow> previous)
    {
        // Equal count, distinct Ids and every Id found in the previous rows together mean the
        // submitted Ids are exactly the previous set.
        if (input.Items == null || input.Items.Any(r => r == null) || input.Items.Length != previous.Count
            || input.Items.Select(r => r.Id).Distinct().Count() != input.Items.Length
            || input.Items.Any(r => prev(previous, r) is false))
            throw new CardRuleException("Ambar listesi değişti. Formu yeniden açın.", 409);
        foreach (var row in input.Items)
        {
            var prior = previous.Single(p => p.Id == row.Id);
            // An out-of-range value passes when it is unchanged from the stored row, so only newly
            // chosen invalid values are rejected.
            if (row.Negative is < 0 or > 2 && row.Negative != prior.Negative || row.Safe is < 0 or > 2 && row.Safe != prior.Safe)
                throw new CardRuleException("Geçerli bir stok davranımı seçin.", 400);
            Amount(row.Minimum);
            Amount(row.Maximum);
        }
        static bool prev(IReadOnlyList<MaterialWarehouseParameterRow> old, MaterialWarehouseParameterRow row) => old.Any(p => p.Id == row.Id);
    }
}
