/*
 * Computes purchase-invoice dispute results by comparing invoiced quantities and unit prices
 * against a reference price and an accepted quantity. Order builds a line for an invoice row tied
 * to an order, and Previous builds a line compared only with an earlier purchase price. Decide
 * sums those lines' differences into an overall status and block flag. Message turns the decision
 * and the lines into text formatted for Turkish culture. Epsilon (0.01) is the threshold below
 * which every difference here counts as zero, and Status maps a stored status code to its label,
 * with null or unknown codes falling to the default.
 */
namespace BrivoVel.Application;

public static class PurchaseDisputeRules
{
    public static readonly decimal Epsilon = .01m;

    public static string Status(int? value)
    {
        return value switch
        {
            0 => "Uygun",
            1 => "Ödeme blokeli",
            2 => "Serbest bırakıldı",
            3 => "Kontrol dışı",
            _ => "Kontrol edilmedi"
        };
    }

    /// <summary>
    /// Divides a total by quantity to get a unit price, and returns the given price when quantity
    /// is zero: net 150 over quantity 3 gives 50.
    /// </summary>
    public static decimal NetPrice(decimal net, decimal quantity, decimal price) => quantity == 0 ? price : net / quantity;

    /// <summary>
    /// Adds warehouse, expense and foreign costs to net and subtracts income before dividing: net
    /// 100, warehouse 10, expense 5, income 15 over quantity 2 gives 50.
    /// </summary>
    public static decimal CostPrice(decimal net, decimal quantity, decimal price, decimal warehouse, decimal expense, decimal foreign, decimal income) => NetPrice(net + warehouse + expense + foreign - income, quantity, price);

    /// <summary>
    /// Differences within Epsilon never count. ToleranceType 1 compares the difference as a
    /// percentage of basis; any other type compares the absolute amount. A tolerance of zero or
    /// less, or a basis within Epsilon in percent mode, makes any larger difference exceed.
    /// Difference 6, basis 100 and Percent 5 give 6% &gt; 5, so true.
    /// </summary>
    public static bool Exceeded(decimal difference, decimal basis, PurchaseDisputeOptions options)
    {
        var value = Math.Abs(difference);
        if (value <= Epsilon)
            return false;
        return options.ToleranceType == 1
            ? options.Percent <= 0 || Math.Abs(basis) <= Epsilon || value / Math.Abs(basis) * 100 > options.Percent
            : options.Amount <= 0 || value > options.Amount;
    }

    /// <summary>
    /// A snapshot is added to other. Failing that, previous wins only if larger than other. Failing
    /// that, a linked row adds quantity to other. Other 4 with previous 3 gives 4.
    /// </summary>
    public static decimal Accepted(decimal other, decimal? snapshot, decimal? previous, bool linked, decimal quantity) =>
        snapshot is not null ? other + snapshot.Value : previous is not null ? Math.Max(previous.Value, other) : linked ? other + quantity : other;

    //  Once stok ve fiyat farkini ayri tutar.
    public static PurchaseDisputeLine Order(int id, int order, int? dispatch, int? material, bool stock, decimal ordered, decimal quantity, decimal reference, decimal price,
        decimal accepted, PurchaseDisputeOptions options)
    {
        // Only stock items get a quantity difference, and only the excess over accepted counts:
        // quantity 10 with accepted 8 gives 2, while accepted 12 gives 0.
        var diff = stock ? Math.Max(0, quantity - accepted) : 0;
        var quantityDifference = diff * reference;
        var priceDifference = price - reference;
        var priceValue = priceDifference * quantity;
        // The basis is the reference value of the ordered amount, falling back to the invoiced
        // quantity when ordered is zero.
        var basis = reference * (ordered == 0 ? quantity : ordered);
        var qtyExceeded = stock && quantityDifference > Epsilon && Exceeded(quantityDifference, basis, options);
        // Only a price above reference can exceed; a cheaper invoice still gets a code below but
        // never the exceeded flag.
        var priceExceeded = priceValue > Epsilon && Exceeded(priceValue, basis, options);
        // Code 3 means both differences, 1 quantity only, 2 price only and 0 none. Exceeded
        // results decide first; otherwise any difference above Epsilon still sets the code without
        // flagging. A quantity diff of 2 that does not exceed, with an equal price, gives 1.
        var value = qtyExceeded && priceExceeded ? (short)3 : qtyExceeded ? (short)1 : priceExceeded ? (short)2 : diff > Epsilon && Math.Abs(priceDifference) > Epsilon ? (short)3 : diff > Epsilon ? (short)1 : Math.Abs(priceDifference) > Epsilon ? (short)2 : (short)0;
        return new(id, order, dispatch, material, ordered, stock ? accepted : null, quantity, reference, price, stock ? diff : null, quantityDifference, priceValue, value,
            qtyExceeded || priceExceeded);
    }

    public static PurchaseDisputeLine Previous(int id, int? material, decimal quantity, decimal reference, decimal price, PurchaseDisputeOptions options)
    {
        // Without a reference above Epsilon there is no earlier price to compare, so the
        // difference stays zero.
        var diff = reference > Epsilon ? price - reference : 0;
        var priceValue = diff * quantity;
        // Reference 10, price 12 and quantity 5 give a price value of 10 on a basis of 50, which
        // is 20%; a quantity of zero uses 1 for the basis.
        var exceeded = reference > Epsilon && priceValue > Epsilon && Exceeded(priceValue, reference * (quantity == 0 ? 1 : quantity), options);
        // Order-related fields stay null here, and any price difference up or down gets code 2
        // even when it does not exceed.
        return new(id, null, null, material, null, null, quantity, reference, price, null, 0, priceValue, exceeded || Math.Abs(reference > Epsilon ? price - reference : 0) > Epsilon ? (short)2 : (short)0, exceeded);
    }

    public static PurchaseDisputeDecision Decide(IReadOnlyList<PurchaseDisputeLine> lines, int? previous, bool previousBlocked, decimal oldQuantity, decimal oldPrice, bool manual)
    {
        var quantity = lines.Sum(l => l.QuantityDifference);
        var price = lines.Sum(l => l.PriceDifference);
        var exceeded = lines.Any(l => l.Exceeded);
        // True only when the last status was 2 and both totals are within Epsilon of the stored
        // ones, so an unchanged released dispute stays at 2 instead of blocking again.
        var same = previous == 2 && Math.Abs(oldQuantity - quantity) <= Epsilon && Math.Abs(oldPrice - price) <= Epsilon;
        var status = lines.Count == 0 ? (short)3 : exceeded && same ? (short)2 : exceeded ? (short)1 : (short)0;
        // A manual block stays in force when no line exceeds.
        if (manual && !exceeded)
            status = 1;
        var blocked = status == 1;
        // A block that follows a release is labelled differently from a first block.
        return new(status, blocked, quantity, price, blocked ? previous == 2 ? "YenidenBlok" : "Blok" : "Kontrol");
    }

    public static string Message(PurchaseDisputeDecision result, IReadOnlyList<PurchaseDisputeLine> lines, bool manual, bool cash)
    {
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        // With the N2 format under tr-TR, 1234.5 prints as 1.234,50.
        var text = $"Miktar farkı {result.QuantityDifference.ToString("N2", culture)}  Fiyat farkı {result.PriceDifference.ToString("N2", culture)}.";
        // The manual case is checked first, so its message wins even when other conditions match.
        if (manual && !lines.Any(l => l.Exceeded))
            return $"Manuel bloke duruyor. Otomatik fark toleransı aşmıyor. {text} Açmak için açıklama yazıp Serbest'e basın.";
        // Blocked lines without an order come from Previous, so they get the earlier-purchase
        // wording.
        if (result.Blocked && lines.Any(l => l.OrderDetailId is null && l.Exceeded))
            return $"Ödeme blokeli. Sipariş ve irsaliye yok. Yeni birim önceki alımdan yüksek ve tolerans aşıldı. {text}";
        return result.Blocked
            ? $"Ödeme blokeli. Fatura miktarı kabulden fazla ya da birim fiyat siparişten yüksek ve tolerans aşıldı. {text}{(cash ? " Peşin ödeme bu blokla geri alınmaz." : "")}"
            : lines.Count == 0
            ? "Sipariş satırı yok. Otomatik kontrol yapılmadı. Ödeme açık. Durdurmak için açıklama yazıp Bloke'ye basın."
            : result.Status == 2
            ? $"Fark değişmedi. Serbest bırakma duruyor. Ödeme açık. {text}"
            : $"Fark tolerans içinde. Ödeme açık. {text}";
    }
}
