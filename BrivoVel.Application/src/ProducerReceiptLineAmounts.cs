/*
 * Holds the amounts of one receipt line; Vat and Net are zero when not supplied.
 */
namespace BrivoVel.Application
{
    public sealed record ProducerReceiptLineAmounts(
        decimal Gross,
        decimal IncomeTax,
        decimal Pasture,
        decimal SocialSecurity,
        decimal ExchangeRegistration,
        decimal Payable,
        decimal BaseQuantity,
        decimal Vat = 0m,
        decimal Net = 0m);
}
