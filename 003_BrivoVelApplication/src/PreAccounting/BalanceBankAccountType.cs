namespace BrivoVel.Application.PreAccounting;

/// <summary>
/// BankaHesaplari.HesapTuru codes the balance counts, after BankRules.AccountTypes
/// (0 ticari, 1 kredi, 2 kredi kartına bağlı, 3 visa blokaj, 4 çek tahsil, 6 vadeli).
/// </summary>
public static class BalanceBankAccountType
{
    public const short Vadesiz = 0;
    public const short Kredi = 1;
    public const short Odemede = 2;
    public const short Teminat = 3;
    public const short Tahsilde = 4;
    public const short Mevduat = 6;
}
