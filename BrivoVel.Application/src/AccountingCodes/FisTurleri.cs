namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Customer voucher types (CariHareketFisleri.Turu), numbered as the customer voucher titles.
/// </summary>
public enum FisTurleri
{
    CariTahsilat = 2,
    FaturaAlim = 6,
    CariKrediKartiOdeme = 11,
    CariIadeFaturasi = 16,
    KurFarkiFisi = 85,
    CariVirmanFisi = 91
}
