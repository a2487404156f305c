/*
 * Validates pallet vouchers before saving and defines the request for pallet numbering. Validate
 * checks the type against the four accepted codes, then header fields and each line. It finishes
 * by computing the total so that an arithmetic overflow surfaces as a 400 CardRuleException.
 */
namespace BrivoVel.Application;

public sealed record PalletNumberRequest(
    int Type,
    string Department,
    string Scope,
    string Current,
    string Mode = "manual",
    int TemplateId = 0);

public static class PalletVouchers
{
    /// <summary>
    /// Any nonzero status yields 0; otherwise types 6 and 8 yield -1 and all others 1, so type 3
    /// with status 0 gives 1.
    /// </summary>
    public static int Direction(int type, int status) =>
        status != 0 ? 0 : type is 6 or 8 ? -1 : 1;

    public static void Type(int type)
    {
        if (type is not (1 or 3 or 6 or 8))
        {
            throw new CardRuleException("Palet fişi türü geçersiz.", 400, null);
        }
    }

    public static decimal Total(IEnumerable<PalletVoucherLine> lines)
    {
        try
        {
            return lines.Sum(line =>
                ErpDecimalText.Required(line.Quantity) * ErpDecimalText.Required(line.Price));
        }
        catch (OverflowException)
        {
            throw new CardRuleException("Palet fişi miktar/fiyat çarpımı veya toplamı sayısal aralığı aşıyor.", 400, null);
        }
    }

    public static void Validate(PalletVoucherSave input)
    {
        Type(input.Type);
        if (input.Id < 0 || input.Date < new DateTime(1753, 1, 1)
            || input.Lines is null || input.Lines.Length > 1_000
            || string.IsNullOrEmpty(input.Department))
        {
            throw new CardRuleException("Palet fişi alanlarını kontrol edin.", 400, null);
        }
        foreach (var line in input.Lines)
        {
            if (line is null || line.PalletId <= 0)
            {
                throw new CardRuleException("Palet seçin.", 400, null);
            }
        }
        // The total is discarded here; the call only makes quantity-price overflow fail
        // validation.
        Total(input.Lines);
    }
}
