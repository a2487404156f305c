namespace BrivoVel.Application.MaterialAccounting;

/// <summary>MalzemeFisleri.Turu codes of warehouse vouchers the posting handles (as in MaterialVoucherRules.Modes).</summary>
public enum MalzemeEvrakTipi
{
    DepoGiris = 21,
    DepoCıkıs = 22,
    Sarflar = 25,
    UretimdenGiris = 26,
    Fireler = 27
}
