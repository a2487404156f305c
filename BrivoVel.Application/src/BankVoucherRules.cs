/*
 * Defines the bank voucher types and the amount rules for their lines. Callers gate a type with
 * Demand or Writable against the Modes table. Ordinary and opening-balance lines are then computed
 * with Amounts, and type 11 lines with TransactionAmounts. Transfer/EFT currency handling uses
 * ConvertAmounts and BuyingRate.
 */
namespace BrivoVel.Application;

public sealed record BankVoucherMode(int Type, string Name, string Form, bool Writable, string? Unavailable);

public static class BankVoucherRules
{
    /// <summary>
    /// Every listed mode is writable and has no Unavailable text, so Demand only rejects types that
    /// are missing from this table.
    /// </summary>
    public static readonly BankVoucherMode[] Modes =
    [
        new(1, "Gelen Havale", "FormBankaFisYeni", true, null),
        new(2, "Gelen Eft", "FormBankaFisYeni", true, null),
        new(3, "Giden Havale", "FormBankaFisYeni", true, null),
        new(4, "Giden Eft", "FormBankaFisYeni", true, null),
        new(5, "Hesaplar Arası Havale", "FormBankaFisYeni", true, null),
        new(6, "Hesaplar Arası Eft", "FormBankaFisYeni", true, null),
        new(7, "Kredi Kartı Visa Blokaj Çözülmesi", "FormVisaPosCozumSecimi", true, null),
        new(10, "Hesaptan Kredi Taksidi Ödeme", "FormBankaOdemeFisi", true, null),
        new(11, "İşlem Fişi", "FormBankaOdemeFisi", true, null),
        new(13, "Hesaptan Kredi Kartı Ödeme", "FormBankaOdemeFisi", true, null),
        new(51, "Dbs Hesaba Geçme", "FormDbsTahsilOdeme", true, null),
        new(52, "Dbs Fatura Ödemesi", "FormDbsTahsilOdeme", true, null),
        new(54, "Bankadan Alınan Hizmet Faturası", "FormBelgeYeni", true, null),
        new(59, "Bankaya Verilen Hizmet Faturası", "FormBelgeYeni", true, null),
        new(90, "Devir Fişi", "FormBankaFisYeni", true, null)
    ];

    public static bool BlankNumberAllowed(int type) => type == 2;

    /// <summary>
    /// Null always fails. Type 2 keeps its value exactly as given, even when blank. Every other
    /// type must be non-blank and is trimmed, so " A1 " becomes "A1" for type 1.
    /// </summary>
    public static string Number(int type, string? value)
    { if (value is null || (!BlankNumberAllowed(type) && string.IsNullOrWhiteSpace(value))) throw new ArgumentException("Fiş numarasını kontrol edin."); return type == 2 ? value : value.Trim(); }

    public static bool BuyingRate(int type) => type switch
    {
        1 or 2 or 5 or 6 => true,
        3 or 4 => false,
        _ => throw new ArgumentException("Otomatik kur yalnız havale/EFT fişlerinde kullanılabilir.")
    };

    /// <summary>
    /// With fromForeign set, a foreign amount of 100 at rate 30 with counter rate 32 gives a common
    /// amount of 3000, a foreign amount of 100 and a counter amount of 93.75. Otherwise the amount
    /// is taken as the common value and divided by the rate to get the foreign side. Requiring
    /// positive rates rules out division by zero, and decimal overflow is reported as
    /// ArgumentException.
    /// </summary>
    public static (decimal OrtakTutar, decimal DovizTutar, decimal KarsiTutar) ConvertAmounts(decimal amount, decimal foreignAmount, decimal rate, decimal counterRate, bool fromForeign)
    {
        if (rate <= 0 || counterRate <= 0 || amount < 0 || foreignAmount < 0) throw new ArgumentException("Tutarlar negatif, kurlar sıfır veya negatif olamaz.");
        try
        {
            var common = fromForeign ? foreignAmount * rate : amount;
            return (common, fromForeign ? foreignAmount : common / rate, common / counterRate);
        }
        catch (OverflowException) { throw new ArgumentException("Tutar veya kur hesaplama sınırını aşıyor."); }
    }

    public static bool Writable(int type) => Modes.Any(m => m.Type == type && m.Writable);

    public static (decimal OrtakBorc, decimal OrtakAlacak, decimal OrtakTutar, decimal Tutar) TransactionAmounts(decimal debit, decimal credit, decimal rate)
    {
        // Exactly one of debit and credit must be positive; a debit of 50 at rate 2 returns (100,
        // 0, 100, 50).
        if (rate <= 0 || debit < 0 || credit < 0 || (debit > 0 && credit > 0) || debit + credit <= 0) throw new ArgumentException("İşlem fişinde yalnız borç veya alacak pozitif, kur sıfırdan büyük olmalıdır.");
        try { return (debit * rate, credit * rate, (debit + credit) * rate, debit + credit); }
        catch (OverflowException) { throw new ArgumentException("İşlem fişi tutarı hesaplama sınırını aşıyor."); }
    }

    public static void Demand(int type)
    { if (!Writable(type)) throw new ArgumentException(Modes.FirstOrDefault(m => m.Type == type)?.Unavailable ?? "Bu fiş kendi kaynak modülünden işlenmelidir."); }

    public static (decimal OrtakBorc, decimal OrtakAlacak, decimal OrtakTutar) Amounts(int type, decimal amount, decimal debit, decimal credit)
    {
        Demand(type);
        // Types 54 and 59 pass Demand but are refused here, and so is type 11, whose lines go
        // through TransactionAmounts.
        if (type is 54 or 59) throw new ArgumentException("Banka hizmet faturası ortak fatura kayıt servisiyle işlenmelidir.");
        if (type == 11) throw new ArgumentException("İşlem fişi için dövizli borç/alacak hesabı kullanılmalıdır.");
        if (type == 90)
        {
            if (debit < 0 || credit < 0 || (debit > 0 && credit > 0) || debit + credit <= 0)
                throw new ArgumentException("Devir satırında yalnız borç veya alacak pozitif olmalıdır.");
            // Opening lines keep the side they were given, and no rate is applied.
            return (debit, credit, debit + credit);
        }
        if (amount <= 0) throw new ArgumentException("Satır tutarı sıfırdan büyük olmalıdır.");
        // Types 1, 2 and 51 post the amount as debit and every other type posts it as credit, so
        // type 3 with an amount of 200 yields (0, 200, 200).
        return type is 1 or 2 or 51 ? (Debit: amount, Credit: 0, amount) : (0, amount, amount);
    }
}
