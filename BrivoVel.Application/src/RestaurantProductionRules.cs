namespace BrivoVel.Application;

public static class RestaurantProductionRules
{
    /// <summary>
    /// Throws DivideByZeroException when recipeQuantity is zero, so callers check that first.
    /// Example: a recipe for 10 using 2 of a component, producing 25, gives 2 * (25 / 10) = 5.
    /// </summary>
    public static decimal Scale(decimal recipeQuantity, decimal productionQuantity, decimal componentQuantity)
        => componentQuantity * (productionQuantity / recipeQuantity);

    /// <summary>
    /// Runs two passes in order. Pass 1 covers outputs of types 7, 8 and 9 after `from`. Pass 2
    /// covers type 25 outputs plus the restaurant-product components that pass 1 production will
    /// consume. Any failed access check throws and discards the whole plan.
    /// </summary>
    public static RestaurantProductionItem[] Plan(
        IReadOnlyDictionary<int, Dictionary<string, object?>> materials,
        IReadOnlyList<Dictionary<string, object?>> recipes,
        IReadOnlyList<Dictionary<string, object?>> details,
        IReadOnlyList<Dictionary<string, object?>> movements,
        IReadOnlyList<Dictionary<string, object?>> warehouses,
        DateTime from,
        Func<string, bool> department,
        Func<decimal, decimal> storedQuantity,
        bool canHidden)
    {
        var items = new List<RestaurantProductionItem>();
        var consumedByCard = new Dictionary<int, decimal>();
        var producedByResult = new Dictionary<int, decimal>();

        foreach (var phase in new[] { 1, 2 })
        {
            var gross = movements.Where(r => I(r, "GirisCikisKodu") == -1 &&
                    r.GetValueOrDefault("Tarih") is DateTime date && date > from &&
                    (phase == 1 ? new[] { 7, 8, 9 }.Contains(I(r, "Turu")) : I(r, "Turu") == 25) &&
                    materials.TryGetValue(I(r, "MalzemeId"), out var material) && material.GetValueOrDefault("RestaurantUrunu") is true)
                .GroupBy(r => I(r, "MalzemeId")).ToDictionary(g => g.Key, g => g.Sum(r => N(r, "AnaMiktari")));
            // Only filled by pass 1, so pass 2 must run after it.
            if (phase == 2)
                foreach (var (id, amount) in consumedByCard)
                    gross[id] = gross.GetValueOrDefault(id) + amount;
            foreach (var (id, actualQuantity) in gross.OrderBy(p => p.Key))
            {
                var material = materials.GetValueOrDefault(id) ?? throw new UnauthorizedAccessException();
                var producedMovements = movements.Where(r => I(r, "MalzemeId") == id && I(r, "Turu") == 26 && I(r, "GirisCikisKodu") != 0).ToArray();
                // Access is checked on every produced and output row of the material, not just
                // those after `from`.
                foreach (var r in producedMovements.Concat(movements.Where(r => I(r, "MalzemeId") == id && I(r, "GirisCikisKodu") == -1)))
                {
                    if (!department(S(r, "BolumKodu")) || (r.GetValueOrDefault("GizliBelge") is true && !canHidden))
                        throw new UnauthorizedAccessException();
                }
                // Adds what pass 1 already planned, so pass 2 only makes up the remaining
                // shortfall.
                var produced = producedMovements.Sum(r => N(r, "AnaMiktari")) + producedByResult.GetValueOrDefault(id);
                var missing = RestaurantRules.Remaining(actualQuantity, produced);
                var recipe = recipes.FirstOrDefault(r => I(r, "MalzemeId") == id);
                var status = missing <= 0 ? "Üretilecek miktar yok" : recipe is null ? "Aktif reçete yok" : "Üretime hazır";
                if (missing > 0 && recipe is not null)
                {
                    if (!department(S(recipe, "BolumKodu"))) throw new UnauthorizedAccessException();
                    // Guards the division inside Scale.
                    if (N(recipe, "AnaMiktari") == 0) throw new CardRuleException($"{S(material, "Adi")} reçete ana miktarı sıfır; üretim yapılamıyor.", 409);
                    foreach (var warehouse in new[] { I(recipe, "AmbarId"), I(recipe, "AmbarCiktiId") })
                        if (!warehouses.Any(w => I(w, "ID") == warehouse))
                            throw new UnauthorizedAccessException();
                    foreach (var d in details.Where(d => I(d, "ReceteId") == I(recipe, "ReceteId")))
                    {
                        var component = materials.GetValueOrDefault(I(d, "MalzemeId")) ?? throw new UnauthorizedAccessException();
                        // Component demand is collected only in pass 1; components found in pass 2
                        // are not expanded further.
                        if (phase == 1 && component.GetValueOrDefault("RestaurantUrunu") is true)
                        {
                            var componentNeeded = storedQuantity(Scale(N(recipe, "AnaMiktari"), missing, N(d, "AnaMiktari")));
                            consumedByCard[I(d, "MalzemeId")] = consumedByCard.GetValueOrDefault(I(d, "MalzemeId")) + componentNeeded;
                        }
                    }
                    producedByResult[id] = producedByResult.GetValueOrDefault(id) + storedQuantity(missing);
                }
                // Without a recipe the missing amount is reported as 0.
                items.Add(new(phase, id, recipe is null ? 0 : I(recipe, "ReceteId"), S(material, "Kodu"), S(material, "Adi"), actualQuantity, produced, recipe is null ? 0 : missing, status));
            }
        }
        return [.. items];
    }

    /// <summary>
    /// Unit cost is Net / AnaMiktari plus each reflected unit cost, with the service income one
    /// subtracted. A null unit field falls back to its total / quantity. Example: Net 100, quantity
    /// 4, other expenses total 8 gives 25 + 2 = 27. Zero quantity returns 0.
    /// </summary>
    public static decimal ExpensePrice(IReadOnlyDictionary<string, object?> row)
    {
        var quantity = N(row, "AnaMiktari");
        if (quantity == 0) return 0;
        var price = N(row, "Net") / quantity;
        foreach (var field in new[]
        {
            ("YansiyanAntrepoMasraflariFiyat", "YansiyanAntrepoMasraflariNet", 1),
            ("YansiyanGiderlerNetFiyat", "YansiyanGiderlerNet", 1),
            ("YansiyanDisTicaretMasraflariFiyat", "YansiyanDisTicaretMasraflari", 1),
            ("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat", "YansiyanFiyatFarkiHizmetBedeliGelirleri", -1)
        })
            price += field.Item3 * (row.GetValueOrDefault(field.Item1) is null ? N(row, field.Item2) / quantity : N(row, field.Item1));
        return price;
    }

    /// <summary>
    /// Missing or null keys read as 0, and as an empty string in S.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object?> row, string key)
        => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0, System.Globalization.CultureInfo.InvariantCulture);

    private static decimal N(IReadOnlyDictionary<string, object?> row, string key)
        => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0, System.Globalization.CultureInfo.InvariantCulture);

    private static string S(IReadOnlyDictionary<string, object?> row, string key)
        => Convert.ToString(row.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
}
