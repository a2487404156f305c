/*
 * Holds the values a report screen collects and the rules for which of those inputs each report
 * accepts. NostaljikRaporFiltreDegerleri is the filter object read by the SQL builders. Its list
 * properties start as empty lists, and an empty list means "no restriction".
 * NostaljikRaporFiltreYetkileri.Getir maps a report code to flags that say which filter groups
 * apply to that report. NostaljikRaporKodlari provides the codes it compares against and
 * classifies which of them are sales reports.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server.Nostalgic
{
    /// <summary>
    /// Rapor filtre değerleri; listeler yerine başlangıç/bitiş değerleri taşınır.
    /// </summary>
    public class NostaljikRaporFiltreDegerleri
    {
        /// <summary>
        /// Both dates bound the document date inclusively in the SQL builders. No check here keeps
        /// TarihBaslangic at or before TarihBitis.
        /// </summary>
        public DateTime TarihBaslangic { get; set; }
        public DateTime TarihBitis { get; set; }
        /// <summary>
        /// Customer and material codes are bounds of a text range. A blank value leaves that side
        /// of the range open.
        /// </summary>
        public string CariKodBaslangic { get; set; }
        public string CariKodBitis { get; set; }
        /// <summary>
        /// Warehouse codes matched with IN. An empty list applies no warehouse filter.
        /// </summary>
        public List<string> AmbarKodlari { get; set; } = new List<string>();
        public string MalzemeKodBaslangic { get; set; }
        public string MalzemeKodBitis { get; set; }
        public string KategoriKodu { get; set; }
        public string AltKategoriKodu { get; set; }
        public string GrupKodu { get; set; }
        /// <summary>
        /// CariPlasiyer ids filter on the rep assigned to the customer, while BelgePlasiyer ids
        /// filter on the rep stored on each document. The two can select different rows.
        /// </summary>
        public List<int> CariPlasiyerIdListesi { get; set; } = new List<int>();
        public List<string> CariPlasiyerAdlari { get; set; } = new List<string>();
        public List<int> BelgePlasiyerIdListesi { get; set; } = new List<int>();
        public List<string> BelgePlasiyerAdlari { get; set; } = new List<string>();
        /// <summary>
        /// When empty, the SQL builders fall back to their own default document-type list.
        /// </summary>
        public List<int> BelgeTuruListesi { get; set; } = new List<int>();
        public List<string> BelgeTuruAdlari { get; set; } = new List<string>();
        /// <summary>
        /// Starts at 1, which the monthly rep report reads as unit count. That report treats any
        /// value outside 1..7 as 1 as well.
        /// </summary>
        public int SatisDegerTuru { get; set; } = 1;
        public int CariListeTuru { get; set; } = 1;
        public bool SifirStoklariGoster { get; set; }
        /// <summary>
        /// Defaults to true, so the builders exclude inactive materials unless a caller clears it.
        /// </summary>
        public bool AktifMalzemeler { get; set; } = true;
        public string RaporKodu { get; set; }
        public string RaporAdi { get; set; }
    }

    /// <summary>Rapor koduna göre filtre alanı yetkileri.</summary>
    public class NostaljikRaporFiltreYetkileri
    {
        /// <summary>
        /// Defaults used for any report code Getir does not recognise. The common filter groups are
        /// on, and the report-specific choices (document type, value type, customer list type, rep
        /// month value type) are off.
        /// </summary>
        public bool Tarih { get; set; } = true;
        public bool Cari { get; set; } = true;
        public bool CariPlasiyer { get; set; } = true;
        public bool BelgePlasiyer { get; set; } = true;
        public bool Ambar { get; set; } = true;
        public bool SifirStok { get; set; } = true;
        public bool Malzeme { get; set; } = true;
        public bool BelgeTuru { get; set; }
        public bool SatisDegerTuru { get; set; }
        public bool CariListeTuru { get; set; }
        public bool PlasiyerAyDegerTuru { get; set; }

        /// <summary>
        /// Matches the code exactly and case-sensitively. A null or unknown code falls through to
        /// the default flags. Flags left out of an initializer keep their property defaults, so for
        /// example StokDurumListesi ends with CariListeTuru and PlasiyerAyDegerTuru false.
        /// </summary>
        public static NostaljikRaporFiltreYetkileri Getir(string raporKodu)
        {
            // The material value report has no settings of its own and reuses the stock status
            // list's flags by calling Getir again with that code.
            if (raporKodu == "MALZEME_DEGER")
                return Getir(NostaljikRaporKodlari.StokDurumListesi);

            if (raporKodu == NostaljikRaporKodlari.StokDurumListesi)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = false,
                    CariPlasiyer = false,
                    BelgePlasiyer = false,
                    Ambar = true,
                    SifirStok = true,
                    Malzeme = true,
                    BelgeTuru = false,
                    SatisDegerTuru = false
                };

            if (raporKodu == NostaljikRaporKodlari.MalzemeListesi)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = false,
                    Cari = false,
                    CariPlasiyer = false,
                    BelgePlasiyer = false,
                    Ambar = false,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = false,
                    SatisDegerTuru = false
                };

            if (raporKodu == NostaljikRaporKodlari.SatisHareketsizMalzeme)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = false,
                    CariPlasiyer = false,
                    BelgePlasiyer = false,
                    Ambar = true,
                    SifirStok = true,
                    Malzeme = true,
                    BelgeTuru = false,
                    SatisDegerTuru = false
                };

            // Sales movements and material-detailed sales share one flag set.
            if (raporKodu == NostaljikRaporKodlari.SatisHareketleri ||
                raporKodu == NostaljikRaporKodlari.MalzemeAyrintiliSatis)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = true,
                    CariPlasiyer = true,
                    BelgePlasiyer = true,
                    Ambar = true,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = true,
                    SatisDegerTuru = false
                };

            if (raporKodu == NostaljikRaporKodlari.MalzemeAyDagilim)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = true,
                    CariPlasiyer = true,
                    BelgePlasiyer = true,
                    Ambar = true,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = true,
                    SatisDegerTuru = true,
                    CariListeTuru = false
                };

            if (raporKodu == NostaljikRaporKodlari.CariAyrintiliSatis)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = true,
                    CariPlasiyer = true,
                    BelgePlasiyer = true,
                    Ambar = true,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = true,
                    SatisDegerTuru = false,
                    CariListeTuru = true
                };

            if (raporKodu == NostaljikRaporKodlari.PlasiyerSatisDagilim)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = true,
                    CariPlasiyer = true,
                    BelgePlasiyer = true,
                    Ambar = true,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = true,
                    SatisDegerTuru = false,
                    CariListeTuru = false,
                    PlasiyerAyDegerTuru = false
                };

            // The rep monthly report enables PlasiyerAyDegerTuru rather than SatisDegerTuru. Its
            // SQL builder still reads the chosen measure from
            // NostaljikRaporFiltreDegerleri.SatisDegerTuru.
            if (raporKodu == NostaljikRaporKodlari.PlasiyerAyDagilim)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = true,
                    CariPlasiyer = true,
                    BelgePlasiyer = true,
                    Ambar = true,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = true,
                    SatisDegerTuru = false,
                    CariListeTuru = false,
                    PlasiyerAyDegerTuru = true
                };

            if (raporKodu == NostaljikRaporKodlari.MalzemeToplamlar)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = false,
                    CariPlasiyer = false,
                    BelgePlasiyer = false,
                    Ambar = true,
                    SifirStok = true,
                    Malzeme = true,
                    BelgeTuru = false,
                    SatisDegerTuru = false,
                    CariListeTuru = false,
                    PlasiyerAyDegerTuru = false
                };

            if (raporKodu == NostaljikRaporKodlari.AlisHareketleri)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = true,
                    CariPlasiyer = true,
                    BelgePlasiyer = true,
                    Ambar = true,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = true,
                    SatisDegerTuru = false,
                    CariListeTuru = false,
                    PlasiyerAyDegerTuru = false
                };

            if (raporKodu == NostaljikRaporKodlari.CariAyrintiliAlim)
                return new NostaljikRaporFiltreYetkileri
                {
                    Tarih = true,
                    Cari = true,
                    CariPlasiyer = true,
                    BelgePlasiyer = true,
                    Ambar = true,
                    SifirStok = false,
                    Malzeme = true,
                    BelgeTuru = true,
                    SatisDegerTuru = false,
                    CariListeTuru = true,
                    PlasiyerAyDegerTuru = false
                };

            // A fresh instance carries the property defaults listed at the top of this class.
            return new NostaljikRaporFiltreYetkileri();
        }
    }

    /// <summary>
    /// Codes are plain strings compared with ==, so callers must pass exactly these values. Any
    /// other casing or spelling falls into the default branch of Getir.
    /// </summary>
    public static class NostaljikRaporKodlari
    {
        public const string StokDurumListesi = "STOK_DURUM";
        public const string MalzemeListesi = "MALZEME_LISTESI";
        public const string SatisHareketsizMalzeme = "SATIS_HAREKETSIZ_MALZEME";
        public const string SatisHareketleri = "SATIS_HAREKET";
        public const string MalzemeAyrintiliSatis = "MALZEME_AYRINTILI_SATIS";
        public const string MalzemeAyDagilim = "MALZEME_AY_DAGILIM";
        public const string CariAyrintiliSatis = "CARI_AYRINTILI_SATIS";
        public const string PlasiyerSatisDagilim = "PLASIYER_SATIS_DAGILIM";
        public const string PlasiyerAyDagilim = "PLASIYER_AY_DAGILIM";
        public const string MalzemeToplamlar = "MALZEME_TOPLAMLAR";
        public const string AlisHareketleri = "ALIS_HAREKET";
        public const string CariAyrintiliAlim = "CARI_AYRINTILI_ALIM";

        /// <summary>
        /// True for exactly the six sales codes. The purchase, stock, material list, material
        /// totals and sales-inactive material codes, as well as null, all return false.
        /// </summary>
        public static bool SatisRaporuMu(string raporKodu)
        {
            return raporKodu == SatisHareketleri
                   || raporKodu == MalzemeAyrintiliSatis
                   || raporKodu == MalzemeAyDagilim
                   || raporKodu == CariAyrintiliSatis
                   || raporKodu == PlasiyerSatisDagilim
                   || raporKodu == PlasiyerAyDagilim;
        }
    }
}
