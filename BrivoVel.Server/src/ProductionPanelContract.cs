/*
 * Looks up, for each material, the most recent purchase unit price in an external program's
 * stock-line table. The lookup uses the material's numeric external reference and returns a map
 * from the material id to the price.
 */
namespace BrivoVel.Server;

internal sealed record ProductionSerialMeasurement(int Id, decimal Value);
internal sealed class ProductionExternalPriceReader(Microsoft.Data.SqlClient.SqlConnection connection, int timeout)
{
    internal async Task<Dictionary<int, decimal>> Read(
        string company,
        string period,
        Dictionary<string, object?>[] materials,
        CancellationToken ct)
    {
        // The company and period are inserted into the table name rather than passed as
        // parameters, so both must consist of 1 to 16 digits only.
        if (!System.Text.RegularExpressions.Regex.IsMatch(company, "^\\d{1,16}$") || !System.Text.RegularExpressions.Regex.IsMatch(period, "^\\d{1,16}$"))
            throw new Application.CardRuleException("Logo firma veya dönem tanımı geçersiz.");
        var prices = new Dictionary<int, decimal>();
        foreach (var material in materials)
        {
            if (!long.TryParse(ProductionRecipeStore.S(material, "DisProgramFiziksel"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var reference))
                throw new Application.CardRuleException(ProductionRecipeStore.S(material, "Kodu") + " malzemesinin dış program fiziksel bağlantısı geçersiz.");
            // Price is the line amount divided by AMOUNT and then by UINFO1*UINFO2, with a zero
            // divisor replaced by 1. For example, 200 / 10 / (2*1) gives 10.
            var rows = await SqlRowReader.Read(connection, null, $"""
SELECT TOP(1) VATMATRAH / CASE WHEN AMOUNT=0 THEN 1 ELSE AMOUNT END
 / CASE WHEN UINFO1*UINFO2=0 THEN 1 ELSE UINFO1*UINFO2 END Price
FROM [LG_{company}_{period}_STLINE]
WHERE TRCODE=1 AND INVOICEREF>0 AND LINETYPE=0 AND STOCKREF=@reference
ORDER BY LOGICALREF DESC
""", timeout, ct, ("@reference", reference));
            // A material with no matching line, or a NULL price, gets no key in the result.
            if (rows.FirstOrDefault()?.GetValueOrDefault("Price") is { } price)
                prices[ProductionRecipeStore.I(material, "MalzemeId")] = Convert.ToDecimal(price, System.Globalization.CultureInfo.InvariantCulture);
        }
        return prices;
    }
}
