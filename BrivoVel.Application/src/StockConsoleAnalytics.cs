/*
 * Builds a stock console report by valuing each stock card from its cost movements up to a cutoff
 * date, then totalling the items overall and by group. Calculate looks up each card's movements by
 * card Id, using an empty list when there are none, runs CalculateItem on each card and passes the
 * items to Summarize. Calculate, CalculateItem and Summarize each call Validate, so a bad filter
 * throws ArgumentException before any work is done. Summarize makes group names that collide
 * distinct and writes the final names back onto every item.
 */
using System.Data;

namespace BrivoVel.Application;

public sealed record StockConsoleResult(
    StockConsoleItem[] Items,
    StockConsoleItem[] Inactive,
    StockConsoleItem[] Top,
    StockConsoleGroup[] Groups,
    decimal Net,
    decimal Gross,
    decimal? Days,
    int Products,
    string GroupBy = "category");

public static class StockConsoleRules
{
    /// <summary>
    /// Warehouses may be empty, and CalculateItem then keeps movements from every warehouse, but it
    /// may not be null. CostMethod must be 0 to 3, and GroupBy must be one of the three keys that
    /// GroupLabel accepts.
    /// </summary>
    public static void Validate(StockConsoleFilter f)
    {
        if (f.To is { Year: < 1900 or > 9998 } ||
            f.Warehouses is null || f.Warehouses.Length > 500 ||
            f.Warehouses.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 100) ||
            f.CostMethod is < 0 or > 3 ||
            f.GroupBy is not ("category" or "brand" or "material-group") ||
            f.CodeFrom is null || f.CodeTo is null ||
            f.CodeFrom.Length > 100 || f.CodeTo.Length > 100)
            throw new ArgumentException("Stok konsolu filtreleri geçersiz.");
    }

    public static string GroupLabel(string groupBy) => groupBy switch
    {
        "category" => "Kategori",
        "brand" => "Marka",
        "material-group" => "Malzeme grubu",
        _ => throw new ArgumentException("Sınıflandırma geçersiz.")
    };

    /// <summary>
    /// A zero divisor gives null instead of throwing. Callers either pass the null on or turn it
    /// into 0 with ?? 0.
    /// </summary>
    public static decimal? Divide(decimal a, decimal b) =>
        b == 0 ? null : a / b;

    public static StockConsoleResult Calculate(
        StockConsoleFilter f,
        IEnumerable<StockConsoleCard> cards,
        IReadOnlyDictionary<int, MaterialCostMovement[]> movements)
    {
        Validate(f);
        return Summarize(
            f,
            cards.Select(card =>
                CalculateItem(f, card, movements.GetValueOrDefault(card.Id) ?? [])));
    }

    public static StockConsoleItem CalculateItem(
        StockConsoleFilter f,
        StockConsoleCard card,
        IEnumerable<MaterialCostMovement> all)
    {
        Validate(f);
        var yearStart = new DateTime(f.To.Year, 1, 1);
        // The To date at midnight is compared with each movement's date part, so movements at any
        // time on the To day are included.
        var date = f.To.ToDateTime(TimeOnly.MinValue);
        var moves = all
            .Where(x =>
                x.Date.Date <= date &&
                (f.Warehouses.Length == 0 || f.Warehouses.Contains(x.Warehouse)))
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Id)
            .ToArray();
        var incoming = moves.Where(x => x.Direction == 1)
            .Sum(x => x.Quantity ?? 0);
        var outgoing = moves.Where(x => x.Direction == -1)
            .Sum(x => x.Quantity ?? 0);
        // Rows whose Direction is neither 1 nor -1 count toward neither side.
        var quantity = incoming - outgoing;
        var invoice = moves.Where(x => x.Type is 1 or 11 or 26 or 90).ToArray();
        // Outgoing rows count as 0, and incoming rows with no positive quantity count as 1 each,
        // so any incoming invoice row makes the divisor non-zero. For example, 10 units in for
        // 500 plus one outgoing row gives 500 / 10 = 50.
        var invoiceQuantity = invoice.Sum(x =>
            x.Direction != 1 ? 0 : x.Quantity is > 0 ? x.Quantity.Value : 1);
        var avg = Divide(
            invoice.Where(x => x.Direction == 1).Sum(x => x.Net ?? 0),
            invoiceQuantity) ?? 0;
        // This takes the last incoming invoice row. A missing or zero quantity gives a
        // price of 0.
        var last = invoice.LastOrDefault(x => x.Direction == 1);
        var lastPrice = last is null
            ? 0
            : Divide(last.Net ?? 0, last.Quantity ?? 0) ?? 0;
        // Method 1 takes the Fifo value that MaterialMovementCalculations.Calculate returns for
        // the ordered movements, and method 3 takes the card's Purchase price. Quantity is
        // multiplied by this unit cost to give the item's Net value.
        var unitCost = f.CostMethod switch
        {
            0 => avg,
            1 => MaterialMovementCalculations.Calculate(moves, date)
                .Fifo,
            2 => lastPrice,
            3 => card.Purchase,
            _ => 0
        };
        // A missing creation date, or one before the To year, is clamped to January 1 of that
        // year. Activity is therefore measured only within the report year.
        var createdDate = card.Created ?? yearStart;
        if (createdDate < yearStart) createdDate = yearStart;
        var inactiveDays = (decimal)(date - createdDate).TotalDays;
        // This is the value of outgoing stock per day at sale price. It is null when the clamped
        // creation date falls on the To day, because there are zero days to divide by.
        var daily = Divide(outgoing * card.Sale, inactiveDays);
        // With no movement of type 7, 8 or 25, the last move defaults to the year start, so the
        // days-since count runs from January 1.
        var lastMove = moves.Where(x => x.Type is 7 or 8 or 25)
            .Select(x => x.Date)
            .DefaultIfEmpty(yearStart)
            .Max();
        var days = (decimal)(date - lastMove).TotalDays;
        // A card created on January 1 of the To year also reads "Eski Ürün", because its date
        // equals the clamped year start.
        var label = (date - createdDate).TotalDays < 15
            ? $"Yeni Ürün {(date - createdDate).TotalDays:N0} Gün Önce Açıldı"
            : createdDate == yearStart
                ? "Eski Ürün"
                : createdDate.ToString("dd.MM.yyyy");
        var groupCode = card.GroupCode.Trim();
        // An empty trimmed code gets the label of the grouping followed by "belirtilmemiş". A
        // blank name falls back to the code.
        var groupName = groupCode.Length == 0
            ? GroupLabel(f.GroupBy) + " belirtilmemiş"
            : string.IsNullOrWhiteSpace(card.GroupName)
                ? groupCode
                : card.GroupName.Trim();
        // The next-to-last argument is gross value divided by daily outgoing value. For example,
        // 1000 gross and 50 per day give 20, and it is null when the daily value is null or zero.
        return new StockConsoleItem(
            card.Id,
            card.Code,
            card.Name,
            groupCode,
            groupName,
            card.Unit,
            quantity,
            quantity * unitCost,
            quantity * card.Sale,
            lastMove,
            days,
            label,
            Divide(quantity * card.Sale, daily ?? 0),
            daily);
    }

    public static StockConsoleResult Summarize(
        StockConsoleFilter f,
        IEnumerable<StockConsoleItem> source)
    {
        Validate(f);
        var items = source.ToList();
        var net = items.Sum(x => x.Net);
        var gross = items.Sum(x => x.Gross);
        var groups = items.GroupBy(x => x.GroupCode)
            .Select(g =>
            {
                var code = g.Key;
                var name = g.First().GroupName;
                var groupNet = g.Sum(x => x.Net);
                var groupGross = g.Sum(x => x.Gross);
                // A group's days figure is null if any item in it has a null daily value. Its
                // share is its net times 100 over the total net, so 250 of 1000 gives 25, and it
                // is null when the total net is zero.
                var groupDays = g.Any(x => x.Daily is null)
                    ? (decimal?)null
                    : Divide(g.Sum(x => x.Gross), g.Sum(x => x.Daily ?? 0));
                return new StockConsoleGroup(
                    code,
                    name,
                    groupNet,
                    groupGross,
                    groupDays,
                    g.Count(),
                    Divide(g.Sum(x => x.Net) * 100, net));
            })
            .ToArray();
        // Groups are keyed by code, so two codes can carry the same name. Each such name gets " ·
        // " plus its code, or "Kod yok" when the code is empty.
        var duplicateNames = groups
            .GroupBy(g => g.Name)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        groups = groups
            .Select(g => duplicateNames.Contains(g.Name)
                ? g with
                {
                    Name = g.Name + " · " +
                        (g.Id.Length == 0 ? "Kod yok" : g.Id)
                }
                : g)
            .OrderBy(g => g.Id.Length == 0)
            .ThenBy(g => g.Name,
                StringComparer.Create(
                    System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
                    false))
            .ToArray();
        // Every item's GroupCode is a key here because the groups were built from these same
        // items.
        var names = groups.ToDictionary(g => g.Id, g => g.Name);
        items = items.Select(i => i with { GroupName = names[i.GroupCode] })
            .ToList();
        // Inactive keeps items with positive quantity whose InactiveDays is over 15. Top keeps the
        // 100 highest by Net, and Days is null if any item's daily value is null.
        return new StockConsoleResult(
            items.ToArray(),
            items.Where(x => x.InactiveDays > 15 && x.Quantity > 0).ToArray(),
            items.OrderByDescending(x => x.Net).Take(100).ToArray(),
            groups,
            net,
            gross,
            items.Any(x => x.Daily is null)
                ? null
                : Divide(gross, items.Sum(x => x.Daily ?? 0)),
            items.Count,
            f.GroupBy);
    }
}
