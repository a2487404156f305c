namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Module numbers kept in HareketModul; customer vouchers are module 2.
/// </summary>
public enum Moduller
{
    CariOz = 2
}
