/*
 * Builds the field values for a copy of an invoice header or line from a name-to-value dictionary,
 * and picks the type number the copy gets. Project uses the header lists or the line lists
 * depending on its flag. Each name in the copy list gets the source value, or null when the source
 * lacks it, and each name in the zero list is then set to 0. Type returns the source type
 * unchanged unless cross is set, in which case it remaps it.
 */
namespace BrivoVel.Application;

public static class InvoiceCompanyTransferRules
{
    /// <summary>
    /// Header names whose values Project carries over; the result always has every one of them as a
    /// key, even when the source does not.
    /// </summary>
    public static readonly string[] HeaderCopy =
    [
        "Turu","BolumKodu","Durumu","Tarih","No","Ozelkod","BelgeNo","Brut","Isk","Net","Masraf","Kdv",
        "EkKdv","GenelToplam","Aciklama","MiktarNetKg","MiktarBrutKg","MiktarHacimDs","Vade","OdemeTipId",
        "PerakendeDurumu","DovizKuru","DovizTuru","DovizGenelToplam","Pesin","GenelIsk1","GenelIsk2","GenelIsk3",
        "GenelIskTutar1","GenelIskTutar2","GenelIskTutar3","TevfikatTutar","Arsivlendi","BankaId","PersonelId",
        "Banka","Personel","Efatura","Earsivfatura","Eirsaliye","GizliBelge","Belge","GibeGonderildi",
        "EmailGonderildi","Yazdirildi","YazdirmaSayisi","EFaturaTipi","EfaturaTipiText","EfaturaSenaryo",
        "EfaturaSenaryoText","IrsaliyeYerineGecer","EfaturaDurumKodu","EfaturaDurumYazi","EfaturaOdemeKodu",
        "EfaturaOdemeYazi","EarsivInternetSatis","DisTicaret","KdvMuafiyetKodu","KdvMuafiyetVar",
        "MasrafYansitmaTarihi","EkleyenKullaniciAdiSoyadi","EkleyenKullaniciId","EklemeZamani",
        "DuzeltenKullaniciAdiSoyadi","DuzeltenKullaniciId","DuzeltmeZamani","IhracKayitliKdv","IhracKayitli",
        "Taksitlendirildi","PesinKart","EkVergiTutari","YazdirlimaSayisi","YazdirmaZamani","GvStopajTutari",
        "MeraFonuTutari","SgkPrimKesintisiTutari","BorsaTescilUcretTutari","OdemeIban","OdemeNotu",
        "TuccarPlasiyerFaturasi","DovizliNavlunTutari","DovizliSigortaTutari","NavlunTutari","SigortaTutari",
        "OdemePlanlandi","OdemePlanlananTarih","Emanet","EmanetStokEtkisi","Maliyet","KarZarar","SozlesmeId",
        "SozlesmeDetayId","TuccarPlasiyerFaturasiCariEtkisiz"
    ];

    /// <summary>
    /// Header names that Project sets to int 0 after copying, so a name that was also in HeaderCopy
    /// would end up as 0.
    /// </summary>
    public static readonly string[] HeaderZero =
    [
        "CariId","CariSubeId","PesinKasaId","KasaHareketId","KrediKartiId","BankaFisId","BankaHareketId",
        "PersonelFisId","PersonelHareketId","MuhasebeFisId","IhracatId","IthalatId","DinamikNumaraSablonuId",
        "TedaviId","PesinFirmaKKartId","PesinKartHarcamaId"
    ];

    /// <summary>
    /// Line counterpart of HeaderCopy, used when Project is called with header false.
    /// </summary>
    public static readonly string[] LineCopy =
    [
        "No","GirisCikisKodu","Miktar","Brm","BrmCarpani","BrmSira","AnaMiktari","BrmFiyati","Brut","Isk1",
        "Isk2","Isk3","Isk4","Isk5","Isk6","Isk7","Isk8","IskTutari","Net","Masraf","Kdv","EkKdv","GenelTutar",
        "Aciklama","AmbarKodu","MiktarNetKg","MiktarBrutKg","MiktarHacimDs","PlasiyerId","AmbarFisAltSatiri",
        "KayitTarihi","DetayAciklama","DovizKuru","DovizTuru","DovizGenelTutar","DovizBirimFiyat","KdvOran",
        "CariHesapId","GenelIsk1","GenelIsk2","GenelIsk3","GenelIskTutar1","GenelIskTutar2","GenelIskTutar3",
        "TevfikatPay","TevfikatPayda","TevfikatTutar","Isk1Tutar","Isk2Tutar","Isk3Tutar","Isk4Tutar",
        "Isk5Tutar","Isk6Tutar","Isk7Tutar","Isk8Tutar","LotHareketId","LotYeniOlustu","KdvMuafiyetKodu",
        "GizliBelge","EkleyenKullaniciAdiSoyadi","EkleyenKullaniciId","EklemeZamani","DuzeltenKullaniciAdiSoyadi",
        "DuzeltenKullaniciId","DuzeltmeZamani","TevkifatKodu","IhracKayitliKdv","FifoMaliyeti","EkVergiOrani",
        "EkVergiTutari","EkVergiKdvOrani","EkVergiKodu","YansiyanDisTicaretMasraflari",
        "YansiyanDisTicaretMasraflariFiyat","YansiyanFiyatFarkiHizmetBedeliGelirleri",
        "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat","KapCinsi","GvStopajKodu","GvStopajOrani","GvStopajTutari",
        "MeraFonuOrani","MeraFonuTutari","MeraFonuKodu","SgkPrimKesintisiOrani","SgkPrimKesintisiKodu",
        "SgkPrimKesintisiTutari","BorsaTescilUcretKodu","BorsaTescilUcretOrani","BorsaTescilUcretTutari",
        "KunyeNumarasi","DovizliNavlunTutari","DovizliSigortaTutari","NavlunTutari","SigortaTutari","VirmanKodu",
        "VirmanAdi","Emanet","EmanetStoktanDusulsun","YansiyanGiderlerNet","YansiyanGiderlerNetFiyat","GtipKodu"
    ];

    /// <summary>
    /// Line counterpart of HeaderZero.
    /// </summary>
    public static readonly string[] LineZero =
    [
        "MalzemeId","SiparisId","IrsaliyeId","RenkId","BedenId","TeknikServisMalzemeId","LotId",
        "MasrafMerkeziId","ProjeId","MasrafMerkeziIdKarsi","HayvanId","YemDusumId","EmanetSevkId"
    ];

    /// <summary>
    /// The patterns are tried in order, so 9 and 4 swap before the &lt;= 5 arm is reached: with
    /// cross set, 9 gives 4, 4 gives 9, 3 (or 0, or any negative) gives 8, and 6 gives 1.
    /// </summary>
    public static int Type(int source, bool cross) => !cross ? source : source switch
    {
        9 => 4,
        4 => 9,
        <= 5 => 8,
        _ => 1
    };

    public static Dictionary<string, object?> Project(Dictionary<string, object?> source, bool header)
    {
        // ToDictionary throws on a repeated name, so each copy list must hold distinct names;
        // lookups in source use the source dictionary's own key comparer.
        var result = (header ? HeaderCopy : LineCopy).ToDictionary(
            key => key, key => source.GetValueOrDefault(key));
        // The zero is a boxed int whatever the column's stored type is, and it either overwrites
        // the key or adds it.
        foreach (var field in header ? HeaderZero : LineZero)
            result[field] = 0;
        return result;
    }
}
