/*
 * Holds a fixed catalog of report definitions. Each definition gives a code, a Turkish title and
 * description, and a menu group. It also carries an active flag and two lists of column names: the
 * columns treated as numbers and the subset that carries totals. Get resolves a code to its
 * definition and accepts only active entries, and each definition derives its filter permissions
 * from its code whenever Flags is read. For ALIS_HAREKET the Numeric and Totals names equal the
 * column aliases written in NostaljikAlisHareketleriSql, so renaming an alias there leaves the two
 * lists out of step unless both are edited together.
 */
using System.Linq;

namespace BrivoVel.Server.Nostalgic;

/// <summary>
/// Code is both the lookup key for Get and the input to Flags. In every entry below, Totals is a
/// subset of Numeric. Rate and unit-price columns such as İsk 1 to İsk 6 and Net Fiyat appear in
/// Numeric but not in Totals, and MALZEME_LISTESI has an empty Totals.
/// </summary>
internal sealed record NostalgicReportDefinition(
    string Code,
    string Title,
    string Description,
    string Group,
    bool Active,
    string[] Numeric,
    string[] Totals)
{
    /// <summary>
    /// Computed again on each read by passing Code to NostaljikRaporFiltreYetkileri.Getir; the
    /// record stores no copy of the result.
    /// </summary>
    public NostaljikRaporFiltreYetkileri Flags =>
        NostaljikRaporFiltreYetkileri.Getir(Code);
}

/// <summary>
/// Nostaljik rapor kataloğu.
/// </summary>
internal static class NostalgicReportCatalog
{
    /// <summary>
    /// Thirteen entries, all with Active set to true, spread over three groups: Malzeme Raporları,
    /// Satış Raporları and Satınalma Raporları. The two monthly-distribution entries list Toplam
    /// followed by the twelve month names in calendar order, and every one of those columns is
    /// totalled. The two movement listings, SATIS_HAREKET and ALIS_HAREKET, share the same Numeric
    /// and Totals lists.
    /// </summary>
    internal static readonly NostalgicReportDefinition[] All =
    [
        new(
            Code: "STOK_DURUM",
            Title: "Stok Durum Listesi",
            Description: "Malzeme bazında stok adedi, koli, kg ve tutar özetini hızlıca listeler.",
            Group: "Malzeme Raporları",
            Active: true,
            Numeric: ["Malzeme Koli İçi", "Satış Fiyatı", "Ortalama Değeri", "Stok Adet", "Stok Koli", "Stok Kg", "Stok Net Tutarı", "Stok Brüt Tutarı", "Kdv Tutarı", "Genel Tutar"],
            Totals: ["Stok Adet", "Stok Koli", "Stok Kg", "Stok Net Tutarı", "Stok Brüt Tutarı", "Kdv Tutarı", "Genel Tutar"]),
        new(
            Code: "MALZEME_LISTESI",
            Title: "Malzeme Listesi",
            Description: "Malzeme kod, açıklama, alış/satış fiyatı, koli içi, KDV ve barkod listesi.",
            Group: "Malzeme Raporları",
            Active: true,
            Numeric: ["Alış Fiyatı", "Satış Fiyatı", "Malzeme Koli İçi", "Malzeme Kdv Oranı"],
            Totals: []),
        new(
            Code: "SATIS_HAREKETSIZ_MALZEME",
            Title: "Satış hareketi görmeyen malzeme listesi",
            Description: "Seçilen dönemde son satış/alım tarihi, hareket durumu, stok adet ve tutarı.",
            Group: "Malzeme Raporları",
            Active: true,
            Numeric: ["Stok Adet", "Stok Tutarı"],
            Totals: ["Stok Adet", "Stok Tutarı"]),
        new(
            Code: "MALZEME_TOPLAMLAR",
            Title: "Malzemelere Göre Toplamlar Raporu",
            Description: "Giriş/çıkış türlerine göre dönem toplamları, net stok ve stokta görünen.",
            Group: "Malzeme Raporları",
            Active: true,
            Numeric: ["Devir Girişi", "Alış", "Satış İade", "Üretimden Giriş", "Sayım Fazlası Fişi", "Diğer Giriş", "Toplam Giriş Miktarı", "Satış", "Alım İade", "Sarf Fişi", "Fire Fişi", "Sayım Eksiği", "Diğer Çıkışlar", "Toplam Çıkış", "Net Stok", "Stokta Görünen"],
            Totals: ["Devir Girişi", "Alış", "Satış İade", "Üretimden Giriş", "Sayım Fazlası Fişi", "Diğer Giriş", "Toplam Giriş Miktarı", "Satış", "Alım İade", "Sarf Fişi", "Fire Fişi", "Sayım Eksiği", "Diğer Çıkışlar", "Toplam Çıkış", "Net Stok", "Stokta Görünen"]),
        new(
            Code: "MALZEME_DEGER",
            Title: "Malzeme Değer Raporu",
            Description: "Stok miktarı ve FIFO net fiyatıyla net değer, KDV ve KDV dahil tutar. Kullanıcı talimatı: 07.11.2026.",
            Group: "Malzeme Raporları",
            Active: true,
            Numeric: ["Miktar", "Net Fiyat", "Net Değer", "KDV Tutarı", "KDV Dahil Tutar"],
            Totals: ["Miktar", "Net Değer", "KDV Tutarı", "KDV Dahil Tutar"]),
        new(
            Code: "SATIS_HAREKET",
            Title: "Satış Hareketleri Dökümü",
            Description: "Satış fatura/fiş satırları; İsk 1–6 oran ve iskonto tutarı ile compact hareket dökümü.",
            Group: "Satış Raporları",
            Active: true,
            Numeric: ["Adet", "Koli", "Brüt", "İsk 1", "İsk 2", "İsk 3", "İsk 4", "İsk 5", "İsk 6", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar"],
            Totals: ["Adet", "Koli", "Brüt", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar"]),
        new(
            Code: "MALZEME_AYRINTILI_SATIS",
            Title: "Malzemelere Göre Ayrıntılı Satış Raporu",
            Description: "Malzeme bazında satış adedi, koli, kg, brüt, iskonto, net, KDV ve genel tutar.",
            Group: "Satış Raporları",
            Active: true,
            Numeric: ["Satış Adedi", "Satış Koli", "Satış Kg", "Brüt Tutar", "İskonto Tutarı", "Net Tutar", "Kdv Tutarı", "Genel Tutar"],
            Totals: ["Satış Adedi", "Satış Koli", "Satış Kg", "Brüt Tutar", "İskonto Tutarı", "Net Tutar", "Kdv Tutarı", "Genel Tutar"]),
        new(
            Code: "MALZEME_AY_DAGILIM",
            Title: "Malzemelere Göre Ay Dağılım Raporu",
            Description: "Malzeme bazında aylık dağılım; 1.Brm, 2.Brm veya Net KDV hariç ciro.",
            Group: "Satış Raporları",
            Active: true,
            Numeric: ["Toplam", "OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK"],
            Totals: ["Toplam", "OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK"]),
        new(
            Code: "CARI_AYRINTILI_SATIS",
            Title: "Cari Hesaplara Göre Ayrıntılı Satış Raporu",
            Description: "Cari bazında satış adet, koli, kg ve tutarlar; Detaylı (malzeme satırları + ara toplam) veya Özet.",
            Group: "Satış Raporları",
            Active: true,
            Numeric: ["Satış Adet", "Satış Koli", "Satış Kg", "Brüt Tutar", "İsk Tutar", "Net Tutar", "Kdv Tutarı", "Genel Tutar"],
            Totals: ["Satış Adet", "Satış Koli", "Satış Kg", "Brüt Tutar", "İsk Tutar", "Net Tutar", "Kdv Tutarı", "Genel Tutar"]),
        new(
            Code: "PLASIYER_SATIS_DAGILIM",
            Title: "Satış Tems(Plasiyer) Bazında Satış Dağılım Raporu",
            Description: "Temsilci bazında adet, koli, kg, tutarlar, nokta, ürün çeşidi ve fatura sayısı.",
            Group: "Satış Raporları",
            Active: true,
            Numeric: ["Satış Adeti", "Satış Koli", "Satış Kg", "Brüt Tutar", "İskonto Tutarı", "Net Tutar", "Kdv Tutarı", "Genel Tutar", "Nokta Sayısı", "Ürün Çeşidi", "Satış Fatura Sayısı"],
            Totals: ["Satış Adeti", "Satış Koli", "Satış Kg", "Brüt Tutar", "İskonto Tutarı", "Net Tutar", "Kdv Tutarı", "Genel Tutar", "Nokta Sayısı", "Ürün Çeşidi", "Satış Fatura Sayısı"]),
        new(
            Code: "PLASIYER_AY_DAGILIM",
            Title: "Satış Tems(Plasiyer) Bazında Aylık Dağılım Raporu",
            Description: "Temsilci × ay matrisi; Adet, Koli, Net, Brüt, Genel, Nokta veya Ürün Çeşidi.",
            Group: "Satış Raporları",
            Active: true,
            Numeric: ["Toplam", "OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK"],
            Totals: ["Toplam", "OCAK", "ŞUBAT", "MART", "NİSAN", "MAYIS", "HAZİRAN", "TEMMUZ", "AĞUSTOS", "EYLÜL", "EKİM", "KASIM", "ARALIK"]),
        new(
            Code: "ALIS_HAREKET",
            Title: "Alış Hareketleri Dökümü",
            Description: "Alım fatura/fiş satırları; İsk 1–6 oran ve iskonto tutarı ile döküm.",
            Group: "Satınalma Raporları",
            Active: true,
            Numeric: ["Adet", "Koli", "Brüt", "İsk 1", "İsk 2", "İsk 3", "İsk 4", "İsk 5", "İsk 6", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar"],
            Totals: ["Adet", "Koli", "Brüt", "İsk Tutarı", "Net Tutar", "Kdv", "Genel Tutar"]),
        new(
            Code: "CARI_AYRINTILI_ALIM",
            Title: "Cari Hesaplara Göre Ayrıntılı Alım Raporu",
            Description: "Cari bazında alım; Detaylı (malzeme satırları + ara toplam) veya Özet.",
            Group: "Satınalma Raporları",
            Active: true,
            Numeric: ["Alım Adet", "Alım Koli", "Brüt Tutar", "İsk Tutar", "Net Tutar", "Kdv Tutarı", "Genel Tutar"],
            Totals: ["Alım Adet", "Alım Koli", "Brüt Tutar", "İsk Tutar", "Net Tutar", "Kdv Tutarı", "Genel Tutar"])
    ];

    /// <summary>
    /// Returns the active definition whose Code equals the argument. The comparison is ordinal and
    /// case-sensitive, so "satis_hareket" does not match SATIS_HAREKET.
    /// </summary>
    internal static NostalgicReportDefinition Get(string code)
    {
        // SingleOrDefault yields null when no active entry has the code. It throws
        // InvalidOperationException if two active entries share a code, so codes must stay unique
        // among active entries.
        var d = All.SingleOrDefault(r => r.Code == code && r.Active);
        // An unknown, null or inactive code ends here as an ArgumentException with a Turkish
        // message; callers never receive null.
        return d ?? throw new ArgumentException("Bu rapor modu aktarılmamış veya tanımsız.");
    }
}
