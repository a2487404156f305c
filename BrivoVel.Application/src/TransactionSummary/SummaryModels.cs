/*
 * Gathers the inputs for a transaction summary: SummarySnapshot bundles a company string with one
 * IQueryable per source, and the sealed row classes mirror those sources with nullable amounts,
 * dates and short type codes. SummaryTypeNames turns those codes into fixed Turkish display
 * labels, one switch per code family. Every queryable starts as an empty in-memory sequence, so a
 * caller may set only the sources it has and queries over the rest still run and yield nothing.
 * Neither the snapshot nor the rows filter by SirketKodu or GizliBelge; that is left to the code
 * that queries them.
 */
using BrivoVel.Application.PersonnelPayrollModel;

namespace BrivoVel.Application.TransactionSummary;

/// <summary>
/// Company is a plain string; nothing here ties it to the SirketKodu carried on each row.
/// </summary>
public sealed class SummarySnapshot
{
    public string Company { get; set; }

    /// <summary>
    /// Defaults come from Array.Empty&lt;T&gt;().AsQueryable(), a LINQ-to-Objects source, so no
    /// property starts null; a caller can still assign null, and a LINQ operator such as Where on
    /// that property would then throw ArgumentNullException.
    /// </summary>
    public IQueryable<KasaFisi> KasaFisleri { get; set; } = Array.Empty<KasaFisi>().AsQueryable();

    public IQueryable<BankaHareketleri> BankaHareketleri { get; set; } = Array.Empty<BankaHareketleri>().AsQueryable();

    public IQueryable<BankaFisi> BankaFisleri { get; set; } = Array.Empty<BankaFisi>().AsQueryable();

    public IQueryable<CariHareketleri> CariHareketleri { get; set; } = Array.Empty<CariHareketleri>().AsQueryable();

    public IQueryable<CariHareketFisi> CariHareketFisleri { get; set; } = Array.Empty<CariHareketFisi>().AsQueryable();

    public IQueryable<Belgeler> Belgeler { get; set; } = Array.Empty<Belgeler>().AsQueryable();

    public IQueryable<CekSenetBordrolari> CekSenetBordrolari { get; set; } = Array.Empty<CekSenetBordrolari>().AsQueryable();

    public IQueryable<DekontFisleri> DekontFisleri { get; set; } = Array.Empty<DekontFisleri>().AsQueryable();

    public IQueryable<KrediKartHarcama> KrediKartHarcama { get; set; } = Array.Empty<KrediKartHarcama>().AsQueryable();

    public IQueryable<Dovizturleri> Dovizturleri { get; set; } = Array.Empty<Dovizturleri>().AsQueryable();
}

/// <summary>
/// Borc, Alacak and Toplam are separate nullable decimals and nothing computes Toplam from the
/// other two; DovizToplami, DovizTuru and DovizKuru likewise sit side by side with no conversion
/// between them.
/// </summary>
public sealed class KasaFisi
{
    public int ID { get; set; }

    public int? KasaId { get; set; }

    /// <summary>
    /// KasaFisi_Turu_SozelGetir takes a non-nullable short, so this short? has to be unwrapped
    /// before being passed there; Turu ?? 0 gives the empty label.
    /// </summary>
    public short? Turu { get; set; }

    public DateTime? Tarih { get; set; }

    public string No { get; set; }

    public string BelgeNo { get; set; }

    public string Aciklama { get; set; }

    public decimal? Borc { get; set; }

    public decimal? Alacak { get; set; }

    public decimal? Toplam { get; set; }

    public decimal? DovizToplami { get; set; }

    public int? DovizTuru { get; set; }

    public decimal? DovizKuru { get; set; }

    public bool? GizliBelge { get; set; }

    public short? Durumu { get; set; }

    public string SirketKodu { get; set; }
}

/// <summary>
/// Unlike the fiş classes it has no non-nullable id; BankaFisId and HareketBelgeId are int?, so a
/// lifted comparison such as BankaFisId == someFis.ID is false whenever the left side is null.
/// </summary>
public sealed class BankaHareketleri
{
    public int? BankaFisId { get; set; }

    public short? HareketModul { get; set; }

    public int? HareketBelgeId { get; set; }

    public short? Turu { get; set; }

    public DateTime? Tarih { get; set; }

    public string No { get; set; }

    public string Aciklama { get; set; }

    public decimal? Borc { get; set; }

    public decimal? Alacak { get; set; }

    /// <summary>
    /// Komisyon is held apart from Borc and Alacak, and nothing here adds it to or subtracts it
    /// from either.
    /// </summary>
    public decimal? Komisyon { get; set; }

    public decimal? DovizTutar { get; set; }

    public int? DovizTuru { get; set; }

    public bool? GizliBelge { get; set; }

    public string SirketKodu { get; set; }
}

/// <summary>
/// Carries only an id, a status code and a company code, with no amounts or dates.
/// </summary>
public sealed class BankaFisi
{
    public int ID { get; set; }

    public short? Durumu { get; set; }

    public string SirketKodu { get; set; }
}

/// <summary>
/// Turu here is short?, and CariHareketleri_Turu_SozelGetir is the only lookup that accepts short?
/// directly.
/// </summary>
public sealed class CariHareketleri
{
    public int? HareketBelgeId { get; set; }

    public short? HareketModul { get; set; }

    public short? Turu { get; set; }

    public DateTime? Tarih { get; set; }

    public string No { get; set; }

    public string BelgeNo { get; set; }

    public string Aciklama { get; set; }

    public decimal? Borc { get; set; }

    public decimal? Alacak { get; set; }

    public bool? GizliBelge { get; set; }

    public string SirketKodu { get; set; }
}

public sealed class CariHareketFisi
{
    public int ID { get; set; }

    public short? Durumu { get; set; }

    public string SirketKodu { get; set; }
}

public sealed class Belgeler
{
    public int BelgeId { get; set; }

    public short? Turu { get; set; }

    public DateTime? Tarih { get; set; }

    public string No { get; set; }

    public string BelgeNo { get; set; }

    public string Aciklama { get; set; }

    /// <summary>
    /// Belgeler carries one GenelToplam and no Borc or Alacak split, so nothing in this class tells
    /// which side the amount belongs to.
    /// </summary>
    public decimal? GenelToplam { get; set; }

    public bool? GizliBelge { get; set; }

    public short? Durumu { get; set; }

    public string SirketKodu { get; set; }
}

public sealed class CekSenetBordrolari
{
    public int ID { get; set; }

    public short? Turu { get; set; }

    public DateTime? Tarih { get; set; }

    public string No { get; set; }

    public string BelgeNo { get; set; }

    public string Aciklama { get; set; }

    /// <summary>
    /// CekSenetBordrolari and DekontFisleri also hold a single Tutar, with the same lack of a debit
    /// or credit side as Belgeler.
    /// </summary>
    public decimal? Tutar { get; set; }

    public bool? GizliBelge { get; set; }

    public short? Durumu { get; set; }

    public string SirketKodu { get; set; }
}

public sealed class DekontFisleri
{
    public int Id { get; set; }

    public short? Turu { get; set; }

    public DateTime? Tarih { get; set; }

    public string No { get; set; }

    public string BelgeNo { get; set; }

    public string Aciklama { get; set; }

    public decimal? Tutar { get; set; }

    public bool? GizliBelge { get; set; }

    public short? Durumu { get; set; }

    public string SirketKodu { get; set; }
}

/// <summary>
/// KrediKartHarcama has no Turu, Durumu or BelgeNo, so no lookup in SummaryTypeNames applies to it
/// and it offers no status to filter on.
/// </summary>
public sealed class KrediKartHarcama
{
    public int HarcamaId { get; set; }

    public DateTime? Tarih { get; set; }

    public string No { get; set; }

    public string Aciklama { get; set; }

    public decimal? Tutar { get; set; }

    public bool? GizliBelge { get; set; }

    public string SirketKodu { get; set; }
}

public sealed class Dovizturleri
{
    /// <summary>
    /// DovizTuru is non-nullable here while KasaFisi.DovizTuru and BankaHareketleri.DovizTuru are
    /// int?, so matching those to this key has to handle null on their side.
    /// </summary>
    public int DovizTuru { get; set; }

    /// <summary>
    /// The identifier contains the dotless letter ı, so any code naming this property must spell it
    /// with that exact character.
    /// </summary>
    public string MerkezBankasıKodu { get; set; }
    /// <summary>
    /// KurDovizTuru is a second, nullable currency id on the same row, separate from DovizTuru.
    /// </summary>
    public int? KurDovizTuru { get; set; }
}

/// <summary>
/// Being internal static, these lookups are callable only within this assembly; each method is a
/// switch expression from a code to a fixed string and keeps no state.
/// </summary>
internal static class SummaryTypeNames
{
    public static string KasaFisi_Turu_SozelGetir(short turu)
    {
        // Codes are sparse: 1, 2, 5, 20, 30 to 35 with gaps, 70 to 74, 80, 85, 90 and 91. Any
        // other value, including 0, 3 and negatives, falls to the discard arm and returns
        // string.Empty; the order of arms does not matter because each matches one constant.
        return turu switch
        {
            1 => "Nakit Cari Tahsilat",
            2 => "Nakit Cari Ödeme",
            5 => "Muhtelif Giriş",
            20 => "Perakende Tahsilat Girişi",
            30 => "Çek Tahsilatı",
            31 => "Çek Ödeme",
            32 => "Senet Tahsilatı",
            34 => "Parçalı Senet Tahsilatı",
            35 => "Senet Ödeme",
            70 => "Banka Hesabtan Çekme",
            71 => "Banka Hesaba Yatırma",
            72 => "Kendi Kredi Kartı Borç Ödemesi",
            73 => "Kredi Kartından Nakit Avans",
            74 => "Kredi Girişi",
            80 => "Muhtelif Fiş",
            90 => "Kasa Devir Girişi",
            85 => "Kur Farkı Fişi",
            91 => "Virman Fişi",
            _ => string.Empty
        };
    }

    public static string BankaFisi_Turu_SozelGetir(short turu)
    {
        // Unlike the other lookups, an unknown positive code is not dropped: it becomes "Tür "
        // followed by the number, so 12 returns "Tür 12", while 0 and negatives return
        // string.Empty.
        return turu switch
        {
            1 => "Gelen Havale",
            2 => "Gelen Eft",
            3 => "Gönderilen Havale",
            4 => "Gönderilen Eft",
            5 => "Hesaplar Arası Havale",
            6 => "Hesaplar Arası Eft",
            7 => "Kredi Kartı Visa Blokaj Çözülmesi",
            8 => "Kredi Kartından Nakit Avans",
            9 => "Kredi Girişi",
            10 => "Hesaptan Kredi Taksidi Ödeme",
            11 => "İşlem Fişi",
            13 => "Hesaptan Kredi Kartı Ödeme",
            14 => "Kredi Kartı İşlemi",
            22 => "Kredi Kartı Cari Pos Tahsilatı",
            38 => "Dekont Fişi",
            44 => "Akreditif Açılışı",
            47 => "Akreditif Ödemesi",
            51 => "Dbs Hesaba Geçme",
            52 => "Dbs Fatura Ödemesi",
            54 => "Bankadan Alınan Hizmet Faturası",
            58 => "Bankaya Toptan Satış Faturası",
            59 => "Bankaya Verilen Hizmet Faturası",
            61 => "Müşteri Çek Tahsili",
            62 => "Borç Çeki Ödeme",
            63 => "Müşteri Seneti Tahsili",
            64 => "Borç Senedi Ödeme",
            70 => "Banka Hesabtan Çekme",
            71 => "Banka Hesaba Yatırma",
            72 => "Personele Yapılan Ödemeler",
            73 => "Personelden Gelen Ödeme İadeleri",
            74 => "Personele Gönderilen Havale Eft",
            75 => "Personelden Gelen Havale Eft",
            85 => "Kur Farkı Fişi",
            90 => "Banka Devir Girişi",
            91 => "Hesaplar Arası Virman Fişi",
            _ => turu > 0 ? $"Tür {turu}" : string.Empty
        };
    }

    public static string CariHareketleri_Turu_SozelGetir(short? turu)
    {
        // A null code returns string.Empty before the switch is reached, so a short? such as
        // CariHareketleri.Turu can be passed straight in.
        if (!turu.HasValue)
        {
            return string.Empty;
        }

        // Codes 21 through 30 follow the same order as Fatura_Turu_SozelGetir codes 1 through 10,
        // so 28 here and 8 there both return "Toptan Satış Faturası"; the strings are written in
        // both tables, so changing one leaves the other as it was. Unlisted values such as 3 or
        // 100 return string.Empty.
        return turu.Value switch
        {
            1 => "Nakit Tahsilat",
            2 => "Kredi Kartı Tahsilatı",
            5 => "Yemek Çeki Tahsilatı",
            6 => "Cari Alacak Fişi",
            10 => "Nakit Cari Hesap Ödemesi",
            11 => "Kredi Kartı İle Ödeme",
            12 => "Çek İle Ödeme",
            16 => "Cari Borç Fişi",
            21 => "Alım Faturası",
            22 => "Müstahsil Makbuzu",
            23 => "Toptan Satış İade Faturası",
            24 => "Alınan Hizmet Faturası",
            25 => "Alınan Serbest Meslek Makbuzu",
            26 => "Alım İade faturası",
            27 => "Perakande Satış Fişi",
            28 => "Toptan Satış Faturası",
            29 => "Verilen Hizmet Faturası",
            30 => "Kesilen Serbest Meslek Makbuzu",
            38 => "Dekont Fişi",
            39 => "Kooperatif Tahsilatı",
            40 => "İstasyon Veresiye Fişi",
            41 => "Demirbaş Alım Belgesi",
            44 => "Akreditif Ödemesi",
            45 => "Demirbaş Satış Belgesi",
            48 => "Satış İrsaliyesi Ödemeli",
            49 => "Veresiye Fişi Ödemeli",
            61 => "Çek Giriş Bordrosu (Müşteri Çeki)",
            62 => "Çek Çıkış Bordrosu (Borç Çeki)",
            63 => "Çek İade Bordrosu Müşteri Çeki İşlem",
            64 => "Çek İade Bordrosu Borç Çeki İşlem",
            65 => "Senet Giriş Bordrosu (Müşteri Senedi)",
            66 => "Senet Çıkış Bordrosu (Borç Senedi)",
            67 => "Senet İade Bordrosu Müşteri Senedi İşlem",
            68 => "Senet İade Bordrosu Borç Senedi İşlem",
            69 => "Çek İade Bordrosu Ciro Çeki İşlem",
            71 => "Gelen Havale",
            72 => "Gelen Eft",
            73 => "Gönderilen Havale",
            74 => "Gönderilen Eft",
            75 => "Dbs Hesaba Geçme (Fatura Tahsilatı)",
            76 => "Dbs Ödeme Çıkış (Fatura Ödemesi)",
            77 => "Dbs Hesaba Geçme (Fatura Tahsilatı) Vade Bekliyor..",
            78 => "Dbs Ödeme Çıkış (Fatura Ödemesi) Vade Bekliyor..",
            85 => "Kur Farkı Fişi",
            90 => "Devirden Giriş Fişi",
            91 => "Virman Fişi",
            92 => "Planlanan Ödeme Fişi",
            261 => "Sözleşme Kaydı",
            262 => "Sözleşme Diğer Alacaklar",
            318 => "Dental Tedavi Fişi",
            _ => string.Empty
        };
    }

    public static string Fatura_Turu_SozelGetir(short turu)
    {
        // Only 1 through 10 map to a label; 0, negatives and 11 or above return string.Empty.
        return turu switch
        {
            1 => "Alım Faturası",
            2 => "Müstahsil Makbuzu",
            3 => "Toptan Satış İade Faturası",
            4 => "Alınan Hizmet Faturası",
            5 => "Alınan Serbest Meslek Makbuzu",
            6 => "Alım İade faturası",
            7 => "Perakende Satış Fişi",
            8 => "Toptan Satış Faturası",
            9 => "Verilen Hizmet Faturası",
            10 => "Kesilen Serbest Meslek Makbuzu",
            _ => string.Empty
        };
    }

    public static string CekSenetBordro_Turu_SozelGetir(short turu)
    {
        // Codes form two blocks, 1 to 4 and 11 to 14, each with the same four-step pattern, so 2
        // gives "Çek Çıkış Bordrosu (Borç Çeki)" and 12 gives "Senet Çıkış Bordrosu (Borç
        // Senedi)"; 5 to 10 and every other value return string.Empty.
        return turu switch
        {
            1 => "Çek Giriş Bordrosu (Müşteri Çeki)",
            2 => "Çek Çıkış Bordrosu (Borç Çeki)",
            3 => "Müşteri Çeki İşlem Bordrosu",
            4 => "Borç Çeki İşlem Bordrosu",
            11 => "Senet Giriş Bordrosu (Müşteri Senedi)",
            12 => "Senet Çıkış Bordrosu (Borç Senedi)",
            13 => "Müşteri Senedi İşlem Bordrosu",
            14 => "Borç Senedi İşlem Bordrosu",
            _ => string.Empty
        };
    }
}
