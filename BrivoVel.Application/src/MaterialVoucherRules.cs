/*
 * Holds the material voucher rules as static functions. A fixed table of voucher modes decides
 * stock direction and which detail types a header owns. Other helpers convert unit prices, compute
 * line amounts, round header totals, sum weights, and reject edits or deletes that are not
 * allowed. Each method checks its own inputs and throws ArgumentException or CardRuleException
 * instead of returning error codes. No state is shared except the read-only mode table.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Malzeme fişi kurallarının tek doğruluk kaynağı.</summary>
public static class MaterialVoucherRules
{
    /// <summary>
    /// Direction is +1 for a stock entry and -1 for an exit. Only type 20 is flagged as a transfer.
    /// </summary>
    public static IReadOnlyList<MaterialVoucherMode> Modes { get; } = Array.AsReadOnly(new[]
    {
        new MaterialVoucherMode(20, "Ambar Depolar Arası Transfer Fişi", -1, true),
        new MaterialVoucherMode(21, "Sayım Fazlası Fişi (Depo Girişi)", 1, false),
        new MaterialVoucherMode(22, "Sayım Eksiği Fişi (Depo Çıkışı)", -1, false),
        new MaterialVoucherMode(25, "Sarf Fişi", -1, false),
        new MaterialVoucherMode(26, "Üretimden Giriş Fişi", 1, false),
        new MaterialVoucherMode(27, "Fire Fişi", -1, false),
        new MaterialVoucherMode(90, "Devir Fişi", 1, false)
    });
    /// <summary>
    /// An unknown type throws ArgumentException. SingleOrDefault would also throw if two modes ever
    /// shared a type.
    /// </summary>
    public static MaterialVoucherMode Mode(int type) => Modes.SingleOrDefault(m => m.Type == type) ?? throw new ArgumentException("Malzeme fişi türü geçersiz.");
    public static int Direction(int type, int status, bool transferChild = false)
    {
        var mode = Mode(type);
        if (transferChild && !mode.Transfer) throw new ArgumentException("Karşı ambar satırı yalnız transfer fişinde kullanılabilir.");
        // A nonzero status gives 0, meaning no stock movement. Otherwise a transfer child line
        // moves stock in while its header follows the mode. For example, a type 20 header gives -1
        // and its child gives +1.
        return status != 0 ? 0 : transferChild ? 1 : mode.Direction;
    }
    public static bool OwnsDetail(int headerType, int detailType)
    {
        // This call only rejects unknown header types, and its result is discarded.
        Mode(headerType);
        // Count-surplus and count-shortage headers (21, 22) may own details of either type. Every
        // other type owns only details of its own type.
        return headerType is 21 or 22 ? detailType is 21 or 22 : headerType == detailType;
    }

    public static decimal UnitPriceAfterChange(decimal price, decimal previousFactor, decimal nextFactor)
    {
        if (previousFactor <= 0m || nextFactor <= 0m) throw new ArgumentException("Malzeme birim çarpanı geçersiz.");
        // The conversion is done in double and then cast back. For example, price 10 moved from
        // factor 2 to factor 6 gives 30.
        var result = (double)price / (double)previousFactor * (double)nextFactor;
        if (!double.IsFinite(result)) throw new ArgumentException("Birim fiyatı hesaplanamadı.");
        try
        {
            // Casting a finite double outside the decimal range throws OverflowException, which is
            // turned into an ArgumentException.
            return (decimal)result;
        }
        catch (OverflowException)
        {
            throw new ArgumentException("Birim fiyatı hesaplama aralığını aşıyor.");
        }
    }

    public static MaterialVoucherAmount Amount(MaterialVoucherLineAmount line)
    {
        if (line.UnitFactor <= 0) throw new ArgumentException("Malzeme birim çarpanı geçersiz.");
        if (line.FromCurrency && line.ExchangeRate <= 0) throw new ArgumentException("Döviz fiyatından hesaplama için geçerli kur gerekir.");
        // A currency line derives its local unit price as currency price times rate, for example 5
        // × 30 = 150.
        var unit = line.FromCurrency ? line.CurrencyPrice * line.ExchangeRate : line.UnitPrice;
        var gross = line.Quantity * unit;
        // Quantity is converted to the main unit through UnitFactor. The currency values are found
        // by dividing by the rate, and they become 0 when the rate is 0 so there is no division by
        // zero.
        return new(line.Quantity * line.UnitFactor, unit, gross, line.ExchangeRate == 0 ? 0 : unit / line.ExchangeRate, line.ExchangeRate == 0 ? 0 : gross / line.ExchangeRate, line.ExchangeRate);
    }

    public static decimal HeaderTotal(IEnumerable<decimal> previewGross, int scale)
    {
        if (scale is < 0 or > 15) throw new ArgumentException("Şirket toplam hassasiyeti geçersiz.");
        // The sum is taken in double, and formatting with "F"+scale then rounds it. For example,
        // 1.24 + 2.5 at scale 1 gives "3.7".
        var sum = previewGross.Aggregate(0d, (total, value) => total + (double)value);
        if (!double.IsFinite(sum)) throw new ArgumentException("Malzeme fişi toplamı hesaplanamadı.");
        // Invariant culture on both the format and the parse keeps '.' as the decimal separator
        // whatever the server locale is.
        return decimal.Parse(sum.ToString("F" + scale.ToString(), CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    public static (decimal Gross, decimal Net, decimal Volume) Weights(IEnumerable<MaterialVoucherWeight> lines, bool basedOnMainUnit)
    {
        decimal gross = 0, net = 0, volume = 0;
        foreach (var line in lines)
        {
            // With basedOnMainUnit, quantity is first scaled to the main unit. For example, 3 ×
            // factor 12 = 36, which is then multiplied by each per-unit weight.
            var converted = line.Quantity * (basedOnMainUnit ? line.UnitFactor : 1m);
            gross += converted * line.GrossWeight;
            net += converted * line.NetWeight;
            volume += converted * line.Volume;
        }
        return (gross, net, volume);
    }

    public static void DemandEditable(bool admin, bool costClosed, int feedConsumptionId)
    {
        // The closed-cost check runs first, so a non-admin gets 403 before any 409.
        if (costClosed && !admin) throw new CardRuleException("Maliyeti hesaplanıp kapanmış malzeme fişini düzenlemek için admin yetkisi gerekir.", 403);
        if (feedConsumptionId > 0) throw new CardRuleException("Yem düşüm modülünden oluşan malzeme fişi bu ekrandan düzenlenemez.", 409);
    }

    public static void DemandDeletable(bool admin, bool costClosed, int productionId, int feedConsumptionId)
    {
        if (costClosed && !admin) throw new CardRuleException("Maliyeti hesaplanıp kapanmış malzeme fişini silmek için admin yetkisi gerekir.", 403);
        // Production and feed-consumption links block deletion even for admins.
        if (productionId > 0) throw new CardRuleException("Üretime bağlı malzeme fişini üretim modülünden silin.", 409);
        if (feedConsumptionId > 0) throw new CardRuleException("Yem düşümüne bağlı malzeme fişini yem düşüm modülünden silin.", 409);
    }
}
