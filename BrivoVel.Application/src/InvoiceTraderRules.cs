/*
 * Applies a trader action to the three flags named in Fields, in that order. trader-none clears
 * all three, and each other action sets one flag and leaves the rest. Customer and Stock are true
 * only when neither the first flag nor their own flag is set.
 */
namespace BrivoVel.Application;

public static class InvoiceTraderRules
{
    public static readonly string[] Fields =
    [
        "TuccarPlasiyerFaturasi", "TuccarPlasiyerFaturasiCariEtkisiz", "TuccarPlasiyerFaturasiStokEtkisiz"
    ];

    public static bool[] Apply(string action, bool[] current)
    {
        if (current.Length != 3) throw new ArgumentException("Tüccar fatura işaretleri geçersiz.");
        // Works on a clone, so the caller's array stays unchanged.
        var value = (bool[])current.Clone();
        switch (action)
        {
            case "trader-none": Array.Fill(value, false); break;
            case "trader-both": value[0] = true; break;
            case "trader-customer": value[1] = true; break;
            case "trader-stock": value[2] = true; break;
            default: throw new ArgumentException("Tüccar işlemi geçersiz.");
        }
        return value;
    }

    public static bool Customer(bool[] flags) => !flags[0] && !flags[1];
    public static bool Stock(bool[] flags) => !flags[0] && !flags[2];
}
