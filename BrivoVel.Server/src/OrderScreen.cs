/*
 * Declares fixed grid layouts for sales orders and purchase orders, each as a header grid plus a
 * line-detail grid, held in static ScreenDefinition values built from ScreenColumn arrays. Get
 * turns a kind string into a header layout, and Detail turns the same string into the matching
 * line layout, so one value selects both. Each definition is built once, when the class is first
 * used, and every call hands back that same instance. In every column shown, the first and fourth
 * arguments are the same string. The fifth is one of "text", "number", "date" or "boolean", and
 * the third is an integer that is 120 for most columns.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Holds no state beyond the four readonly definitions. Every caller therefore shares the same
/// objects, and an edit to any entry here changes what every user of that layout receives.
/// </summary>
internal static class OrderScreen
{
    /// <summary>
    /// Header layout for sales orders, returned by Get("sales"). Its third argument is the same API
    /// path that SalesDetails uses, so the two must be changed together. A few integers depart from
    /// 120, for example 38 on GizliBelge, 169 on CariAdi and 250 on SonSiparisSevkEngeli. The last
    /// four columns, SiparisId, Masraf, EkKdv and DovizTuru, pass three extra booleans (true, true,
    /// false) that the other columns omit. The other columns therefore get whatever the
    /// ScreenColumn constructor uses when those arguments are absent.
    /// </summary>
    internal static readonly ScreenDefinition Sales = new(
        "orders-sales",
        "Alınan Siparişler",
        "/api/orders/sales",
        new[]
        {
            new ScreenColumn("GizliBelge", "G B", 38, "GizliBelge", "boolean"),
            new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date"),
            new ScreenColumn("No", "No", 120, "No", "text"),
            new ScreenColumn("SevkDurumu", "Sevk Durumu", 120, "SevkDurumu", "text"),
            new ScreenColumn("TurAdi", "Türü", 120, "TurAdi", "text"),
            new ScreenColumn("BelgeNo", "Belge No", 120, "BelgeNo", "text"),
            new ScreenColumn("CariKodu", "Cari Hesap Kodu", 89, "CariKodu", "text"),
            new ScreenColumn("CariAdi", "Cari Hesap Adı", 169, "CariAdi", "text"),
            new ScreenColumn("Net", "Net Tutar", 120, "Net", "number"),
            new ScreenColumn("Kdv", "Kdv Tutarı", 120, "Kdv", "number"),
            new ScreenColumn("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number"),
            new ScreenColumn("Aciklama", "Açıklama", 153, "Aciklama", "text"),
            new ScreenColumn("CariIlce", "İlçe", 120, "CariIlce", "text"),
            new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text"),
            new ScreenColumn("CariIl", "İl", 120, "CariIl", "text"),
            new ScreenColumn("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text"),
            new ScreenColumn("Brut", "Brüt Tutar", 120, "Brut", "number"),
            new ScreenColumn("Isk", "İsk Tutarı", 120, "Isk", "number"),
            new ScreenColumn("CariAdi2", "Cari Hesap Adı 2", 120, "CariAdi2", "text"),
            new ScreenColumn("Turu", "Tür Kodu", 120, "Turu", "number"),
            new ScreenColumn("DurumuYazi", "Durumu", 120, "DurumuYazi", "text"),
            new ScreenColumn("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text"),
            new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number"),
            new ScreenColumn("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text"),
            new ScreenColumn("DovizGenelToplam", "Dövizli Toplam", 77, "DovizGenelToplam", "number"),
            new ScreenColumn("Sube", "Şube", 120, "Sube", "text"),
            new ScreenColumn("Bolum", "Bölüm", 120, "Bolum", "text"),
            new ScreenColumn("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text"),
            new ScreenColumn("IstenilenTeslimTarihi", "İstenilen Teslim Tarihi", 112, "IstenilenTeslimTarihi", "date"),
            new ScreenColumn("YazdirlimaSayisi", "Yazdirlima Sayisi", 87, "YazdirlimaSayisi", "text"),
            new ScreenColumn("MobilSistemeGelisTarihi", "Mobil Sisteme Gelis Tarihi", 128, "MobilSistemeGelisTarihi", "date"),
            new ScreenColumn("OnayGerekli", "OnayGerekli", 120, "OnayGerekli", "boolean"),
            new ScreenColumn("Yazdirildi", "Yazdırıldı", 120, "Yazdirildi", "boolean"),
            new ScreenColumn("Onaylandi", "Onaylandi", 120, "Onaylandi", "boolean"),
            new ScreenColumn("MobilSiparis", "MobilSiparis", 120, "MobilSiparis", "boolean"),
            new ScreenColumn("Onaylayan", "Onaylayan", 120, "Onaylayan", "text"),
            new ScreenColumn("YazdirmaZamani", "YazdirmaZamani", 87, "YazdirmaZamani", "date"),
            new ScreenColumn("Efatura", "E-Fatura", 120, "Efatura", "boolean"),
            new ScreenColumn("EIrsaliye", "E-İrsaliye", 120, "EIrsaliye", "text"),
            new ScreenColumn("Maliyet", "Maliyet", 120, "Maliyet", "number"),
            new ScreenColumn("KarZarar", "K/Z Tutar", 120, "KarZarar", "number"),
            new ScreenColumn("Birlestirilmis", "Birlestirilmis", 120, "Birlestirilmis", "boolean"),
            new ScreenColumn("BirlestirilmisSiparisId", "Birlestirilmis SiparisId", 120, "BirlestirilmisSiparisId", "text"),
            new ScreenColumn("OdemePlanlananTarih", "Planlanan Ödeme Tarihi", 120, "OdemePlanlananTarih", "date"),
            new ScreenColumn("OdemePlanlandi", "Ödeme Planlandı", 120, "OdemePlanlandi", "boolean"),
            new ScreenColumn("DepoSevkDurumu", "Depo Sevk Durumu", 120, "DepoSevkDurumu", "text"),
            new ScreenColumn("Goruntulenmedi", "Goruntulenmedi", 120, "Goruntulenmedi", "boolean"),
            new ScreenColumn("TevfikatTutar", "TevfikatTutar", 120, "TevfikatTutar", "number"),
            new ScreenColumn("DisTicaret", "DisTicaret", 120, "DisTicaret", "boolean"),
            new ScreenColumn("IhracatNo", "İhracat No", 120, "IhracatNo", "text"),
            new ScreenColumn("CariGrubu", "CariGrubu", 120, "CariGrubu", "text"),
            new ScreenColumn("CariAltGrubu", "CariAltGrubu", 120, "CariAltGrubu", "text"),
            new ScreenColumn("UretimDurumu", "Uretim Durumu", 120, "UretimDurumu", "text"),
            new ScreenColumn("Yuklendi", "Yuklendi", 120, "Yuklendi", "boolean"),
            new ScreenColumn("YuklemeTarihi", "YuklemeTarihi", 120, "YuklemeTarihi", "date"),
            new ScreenColumn("FinansOnay", "FinansOnay", 120, "FinansOnay", "boolean"),
            new ScreenColumn("MudurOnay", "MudurOnay", 120, "MudurOnay", "boolean"),
            new ScreenColumn("MudurOnaylayanAdiSoyadi", "MudurOnaylayanAdiSoyadi", 120, "MudurOnaylayanAdiSoyadi", "text"),
            new ScreenColumn("FinasOnaylayanKullaniciAdiSoyadi", "FinasOnaylayanKullaniciAdiSoyadi", 120, "FinasOnaylayanKullaniciAdiSoyadi", "text"),
            new ScreenColumn("FinansOnayZamani", "FinansOnayZamani", 120, "FinansOnayZamani", "date"),
            new ScreenColumn("MudurOnayZamani", "MudurOnayZamani", 120, "MudurOnayZamani", "date"),
            new ScreenColumn("UretimPlanlandi", "UretimPlanlandi", 120, "UretimPlanlandi", "boolean"),
            new ScreenColumn("UretimPlanlayan", "UretimPlanlayan", 120, "UretimPlanlayan", "text"),
            new ScreenColumn("UretimPlanlamaZamani", "UretimPlanlamaZamani", 120, "UretimPlanlamaZamani", "date"),
            new ScreenColumn("UretimPlanAciklamasi", "UretimPlanAciklamasi", 120, "UretimPlanAciklamasi", "text"),
            new ScreenColumn("SonSiparisSevkEngeli", "Son Sipariş Sevk Engeli", 250, "SonSiparisSevkEngeli", "text"),
            new ScreenColumn("SiparisId", "SiparisId", 125, "SiparisId", "text", true, true, false),
            new ScreenColumn("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
            new ScreenColumn("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
            new ScreenColumn("DovizTuru", "Döviz Türü", 120, "DovizTuru", "text", true, true, false)
        });

    /// <summary>
    /// Line-level layout for a sales order, returned by Detail("sales"). It reuses the second and
    /// third arguments of Sales, so a path changed in one and not the other leaves the header and
    /// its lines pointing at different endpoints. It has eleven columns, and none of them passes
    /// the extra boolean arguments. Its third column is keyed SevkEdilenMiktar, while the matching
    /// column in PurchasesDetails is keyed SevkMiktar, so code that reads that key cannot treat the
    /// two detail grids alike.
    /// </summary>
    internal static readonly ScreenDefinition SalesDetails = new(
        "orders-salesDetails",
        "Alınan Siparişler",
        "/api/orders/sales",
        new[]
        {
            new ScreenColumn("MalzemeKodu", "MalzemeKodu", 120, "MalzemeKodu", "text"),
            new ScreenColumn("MalzemeAdi", "MalzemeAdi", 217, "MalzemeAdi", "text"),
            new ScreenColumn("SevkEdilenMiktar", "SevkEdilenMiktar", 120, "SevkEdilenMiktar", "number"),
            new ScreenColumn("Miktar", "Miktar", 120, "Miktar", "number"),
            new ScreenColumn("Brm", "Brm", 120, "Brm", "text"),
            new ScreenColumn("BrmFiyati", "BrmFiyati", 120, "BrmFiyati", "number"),
            new ScreenColumn("Brut", "Brut", 120, "Brut", "number"),
            new ScreenColumn("Net", "Net", 120, "Net", "number"),
            new ScreenColumn("Kdv", "Kdv", 120, "Kdv", "number"),
            new ScreenColumn("GenelTutar", "GenelTutar", 120, "GenelTutar", "number"),
            new ScreenColumn("Aciklama", "Aciklama", 250, "Aciklama", "text")
        });

    /// <summary>
    /// Header layout for purchase orders, returned by Get("purchases"). It shares many keys with
    /// Sales but lists them in a different order. It adds OnayTarihi and IthalatNo, where Sales has
    /// IhracatNo. It has none of the Sales keys such as UretimDurumu, FinansOnay, MudurOnay,
    /// CariGrubu, Yuklendi or IstenilenTeslimTarihi. Every key present in both lists carries the
    /// same type string in both, but the two arrays are separate, so a type changed in one is not
    /// changed in the other. Some integers differ slightly, such as 37 against 38 on GizliBelge and
    /// 192 against 169 on CariAdi. As in Sales, only the last four columns pass the three extra
    /// booleans.
    /// </summary>
    internal static readonly ScreenDefinition Purchases = new(
        "orders-purchases",
        "Verilen Siparişler",
        "/api/orders/purchases",
        new[]
        {
            new ScreenColumn("GizliBelge", "G B", 37, "GizliBelge", "boolean"),
            new ScreenColumn("Tarih", "Tarih", 120, "Tarih", "date"),
            new ScreenColumn("No", "No", 120, "No", "text"),
            new ScreenColumn("CariKodu", "Cari Hesap Kodu", 89, "CariKodu", "text"),
            new ScreenColumn("CariAdi", "Cari Hesap Adı", 192, "CariAdi", "text"),
            new ScreenColumn("Net", "Net Tutar", 120, "Net", "number"),
            new ScreenColumn("Kdv", "Kdv Tutarı", 120, "Kdv", "number"),
            new ScreenColumn("GenelToplam", "Genel Tutar", 120, "GenelToplam", "number"),
            new ScreenColumn("Aciklama", "Açıklama", 153, "Aciklama", "text"),
            new ScreenColumn("Ozelkod", "Özel Kodu", 120, "Ozelkod", "text"),
            new ScreenColumn("GizliAciklama", "Gizli Açıklama", 120, "GizliAciklama", "text"),
            new ScreenColumn("BelgeNo", "Belge No", 120, "BelgeNo", "text"),
            new ScreenColumn("Brut", "Brüt Tutar", 120, "Brut", "number"),
            new ScreenColumn("CariAdi2", "Cari Hesap Adı 2", 120, "CariAdi2", "text"),
            new ScreenColumn("Isk", "İsk Tutarı", 120, "Isk", "number"),
            new ScreenColumn("TurAdi", "Türü", 120, "TurAdi", "text"),
            new ScreenColumn("Turu", "Tür Kodu", 120, "Turu", "number"),
            new ScreenColumn("DurumuYazi", "Durumu", 120, "DurumuYazi", "text"),
            new ScreenColumn("DurumKodu", "Durum Kodu", 120, "DurumKodu", "text"),
            new ScreenColumn("SevkDurumu", "Sevk Durumu", 120, "SevkDurumu", "text"),
            new ScreenColumn("DovizKuru", "Döviz Kuru", 120, "DovizKuru", "number"),
            new ScreenColumn("DovizTuruYazi", "Döviz Türü", 120, "DovizTuruYazi", "text"),
            new ScreenColumn("DovizGenelToplam", "Dövizli Toplam", 77, "DovizGenelToplam", "number"),
            new ScreenColumn("Sube", "Şube", 120, "Sube", "text"),
            new ScreenColumn("Bolum", "Bölüm", 120, "Bolum", "text"),
            new ScreenColumn("PlasiyerAdi", "Satış Tems(Plasiyer) Adı", 120, "PlasiyerAdi", "text"),
            new ScreenColumn("Yazdirildi", "Yazdirildi", 120, "Yazdirildi", "boolean"),
            new ScreenColumn("YazdirmaZamani", "Yazdirma Zamani", 90, "YazdirmaZamani", "date"),
            new ScreenColumn("YazdirlimaSayisi", "Yazdirlima Sayisi", 87, "YazdirlimaSayisi", "text"),
            new ScreenColumn("Onaylandi", "Onaylandi", 120, "Onaylandi", "boolean"),
            new ScreenColumn("Onaylayan", "Onaylayan", 120, "Onaylayan", "text"),
            new ScreenColumn("OnayTarihi", "OnayTarihi", 120, "OnayTarihi", "date"),
            new ScreenColumn("Efatura", "E-Fatura", 120, "Efatura", "boolean"),
            new ScreenColumn("EIrsaliye", "E-İrsaliye", 120, "EIrsaliye", "text"),
            new ScreenColumn("CariIl", "İl", 120, "CariIl", "text"),
            new ScreenColumn("CariIlce", "İlçe", 120, "CariIlce", "text"),
            new ScreenColumn("OdemePlanlandi", "Ödeme Planlandı", 120, "OdemePlanlandi", "boolean"),
            new ScreenColumn("OdemePlanlananTarih", "Planlanan Ödeme Tarihi", 120, "OdemePlanlananTarih", "date"),
            new ScreenColumn("TevfikatTutar", "TevfikatTutar", 120, "TevfikatTutar", "number"),
            new ScreenColumn("DisTicaret", "Dış Ticaret", 120, "DisTicaret", "boolean"),
            new ScreenColumn("IthalatNo", "Ithalat No", 120, "IthalatNo", "text"),
            new ScreenColumn("SiparisId", "SiparisId", 125, "SiparisId", "text", true, true, false),
            new ScreenColumn("Masraf", "Masraf", 120, "Masraf", "number", true, true, false),
            new ScreenColumn("EkKdv", "EkKdv", 120, "EkKdv", "number", true, true, false),
            new ScreenColumn("DovizTuru", "Döviz Türü", 120, "DovizTuru", "text", true, true, false)
        });

    /// <summary>
    /// Line-level layout for purchase orders, returned by Detail for every kind except "sales". Its
    /// columns match SalesDetails in order, integers and type strings. The only difference is the
    /// third column, whose key is SevkMiktar and whose header text is Sevk Edilen Miktar, instead
    /// of SevkEdilenMiktar for both.
    /// </summary>
    internal static readonly ScreenDefinition PurchasesDetails = new(
        "orders-purchasesDetails",
        "Verilen Siparişler",
        "/api/orders/purchases",
        new[]
        {
            new ScreenColumn("MalzemeKodu", "MalzemeKodu", 120, "MalzemeKodu", "text"),
            new ScreenColumn("MalzemeAdi", "MalzemeAdi", 217, "MalzemeAdi", "text"),
            new ScreenColumn("SevkMiktar", "Sevk Edilen Miktar", 120, "SevkMiktar", "number"),
            new ScreenColumn("Miktar", "Miktar", 120, "Miktar", "number"),
            new ScreenColumn("Brm", "Brm", 120, "Brm", "text"),
            new ScreenColumn("BrmFiyati", "BrmFiyati", 120, "BrmFiyati", "number"),
            new ScreenColumn("Brut", "Brut", 120, "Brut", "number"),
            new ScreenColumn("Net", "Net", 120, "Net", "number"),
            new ScreenColumn("Kdv", "Kdv", 120, "Kdv", "number"),
            new ScreenColumn("GenelTutar", "GenelTutar", 120, "GenelTutar", "number"),
            new ScreenColumn("Aciklama", "Aciklama", 250, "Aciklama", "text")
        });

    /// <summary>
    /// Matches exactly and case-sensitively: "sales" gives Sales and "purchases" gives Purchases.
    /// Any other value, such as "Sales", an empty string or null, falls to the discard arm and
    /// throws ArgumentException with the fixed message. Callers must either pass one of the two
    /// exact strings or be ready to catch the exception.
    /// </summary>
    internal static ScreenDefinition Get(string kind) => kind switch
    {
        "sales" => Sales,
        "purchases" => Purchases,
        _ => throw new ArgumentException("Fatura ekranı geçersiz.")
    };

    /// <summary>
    /// Unlike Get, this never throws. Only the exact string "sales" returns SalesDetails. Every
    /// other value, including "purchases", "Sales", an unknown kind or null, returns
    /// PurchasesDetails. A caller that needs bad kinds rejected has to call Get first, because
    /// Detail alone will pair an invalid kind with the purchase detail grid.
    /// </summary>
    internal static ScreenDefinition Detail(string kind) => kind == "sales"
        ? SalesDetails
        : PurchasesDetails;
}
