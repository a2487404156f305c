using System.Linq.Expressions;

namespace BrivoVel.Application.PreAccounting;

/// <summary>
/// Effect of one bank movement on its account balance, as BankRules.ApplyBalance counts it: debit less credit,
/// and types 1-4 (incoming/outgoing transfers) also less their commission, in foreign terms divided by the rate.
/// </summary>
public static class BalanceBankEffects
{
    public static readonly Expression<Func<BankaHareketleri, decimal?>> Try = b =>
        (b.Borc ?? 0) - (b.Alacak ?? 0) - (b.Turu >= 1 && b.Turu <= 4 ? b.Komisyon ?? 0 : 0);

    public static readonly Expression<Func<BankaHareketleri, decimal?>> Foreign = b =>
        (b.DovizTutar ?? 0) * (b.GirisCikisKodu ?? 0) - (b.Turu >= 1 && b.Turu <= 4 ? (b.DovizKuru > 0 ? (b.Komisyon ?? 0) / b.DovizKuru : b.Komisyon ?? 0) : 0);
}
