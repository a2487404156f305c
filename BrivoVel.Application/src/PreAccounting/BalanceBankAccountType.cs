namespace BrivoVel.Application.PreAccounting;

/// <summary>
/// BankaHesaplari.HesapTuru codes the bank line of the balance counts, after BankRules.AccountTypes
/// (0 ticari, 1 kredi, 2 kredi kartına bağlı, 4 çek tahsil, 5 senet tahsil, 6 vadeli): every type but
/// 3 (visa blokaj), which VisaBlokajTopla counts on its own line.
/// </summary>
public static class BalanceBankAccountType
{
    public const short Vadesiz = 0;
    public const short Kredi = 1;
    public const short Odemede = 2;
    public const short Tahsilde = 4;
    public const short Teminat = 5;
    public const short Mevduat = 6;
}
