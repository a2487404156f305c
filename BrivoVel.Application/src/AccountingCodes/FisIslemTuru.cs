namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Bank voucher types (BankaFisleri.Turu) that the bank posting handles; the numbers are those of
/// the bank voucher titles.
/// </summary>
public enum FisIslemTuru
{
    Tahsilat = 1,
    StaticVisa = 2,
    Tediye = 3,
    Ceksenedi = 4,
    VirmanGit = 5,
    VirmanGelBankayaGit = 6,
    VisaYatirmalarinda = 7,
    KrediTaksitOdeme = 10,
    BankaHesapIslemleri = 11,
    KKsbSenetKarsiligiTahsilat = 13,
    BankaBloke = 51,
    BankaBlokeCozum = 52
}
