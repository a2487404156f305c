/*
 * Validates an invoice currency and converts local amounts into it. Valid accepts a type from 1 to
 * short.MaxValue and a rate above 0 up to 100,000,000, with type 1 fixed at rate 1.
 */
namespace BrivoVel.Application;

public sealed record InvoiceCurrency(int Type = 1, decimal Rate = 1m);

public static class InvoiceCurrencyRules
{
    public static bool Valid(InvoiceCurrency currency) =>
        currency.Type > 0 && currency.Type <= short.MaxValue &&
        currency.Rate > 0 && currency.Rate <= 100_000_000m &&
        (currency.Type != 1 || currency.Rate == 1m);

    public static void Validate(InvoiceCurrency currency)
    {
        if (!Valid(currency)) throw new ArgumentException("Döviz türü ve pozitif kur geçersiz; TRY kuru 1 olmalıdır.");
    }

    public static decimal Foreign(decimal local, InvoiceCurrency currency, int scale = 5)
    {
        Validate(currency);
        // Rounds half away from zero; for example, 100 at rate 3 gives 33.33333 at scale 5.
        return decimal.Round(local / currency.Rate, scale, MidpointRounding.AwayFromZero);
    }
}
