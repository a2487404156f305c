/*
 * Plain data holders with no behaviour: a filter, a warehouse quantity row, one general row type,
 * and a per-material page that gathers header values and many lists of that row type. None of the
 * list properties has an initializer, so each is null until it is assigned. The lists in
 * MaterialProductAnalysisData, by contrast, start empty.
 */
using System.Collections.Generic;

namespace BrivoVel.Application.ProductAnalysis
{
    /// <summary>
    /// Carries the same criteria as MaterialProductAnalysisFilter, but as a mutable class with no
    /// Validate and no defaults. Its strings start null and SadeceAktif starts false, while the
    /// record defaults ActiveOnly to true.
    /// </summary>
    public class MalzemeDetayliUrunAnalizFiltre
    {
        public string KodBaslangic { get; set; }
        public string KodBitis { get; set; }
        public string KategoriKodu { get; set; }
        public string AltKategoriKodu { get; set; }
        public string GrupKodu { get; set; }
        public bool SadeceAktif { get; set; }
    }

    public class MalzemeDetayliUrunAnalizAmbar
    {
        public string AmbarKodu { get; set; }
        public string Adi { get; set; }
        public decimal Miktar { get; set; }
    }

    public class MalzemeDetayliUrunAnalizSatir
    {
        /// <summary>
        /// Tarih and Termin are strings here while MalzemeDetayliUrunAnalizBelge holds DateTime?,
        /// so a date is already formatted by the time it is stored in this row.
        /// </summary>
        public string Tarih { get; set; }
        public string CariKodu { get; set; }
        public string CariUnvan { get; set; }
        public string Cross { get; set; }
        public string FiyatListesi { get; set; }
        public decimal HpbFiyat { get; set; }
        public string Hpb { get; set; }
        public decimal YpbFiyat { get; set; }
        public string Ypb { get; set; }
        public decimal Kur { get; set; }
        public decimal Miktar { get; set; }
        public decimal AnaMiktar { get; set; }
        public string No { get; set; }
        public string BelgeNo { get; set; }
        public string Brm { get; set; }
        public string Termin { get; set; }
        public string DepoKodu { get; set; }
        public string Aciklama { get; set; }
        public string OemNo { get; set; }
        public string MalzemeKodu { get; set; }
        /// <summary>
        /// Satis, Iade and NetSatis are set independently, and nothing in this class derives
        /// NetSatis from the other two.
        /// </summary>
        public decimal Satis { get; set; }
        public decimal Iade { get; set; }
        public decimal NetSatis { get; set; }
    }

    public class MalzemeDetayliUrunAnalizSayfa
    {
        public int MalzemeId { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        
        public List<MalzemeDetayliUrunAnalizSatir> Olculer { get; set; }

        public decimal IrsaliyeMiktari { get; set; }
        public decimal ToplamStok { get; set; }
        public byte[] Resim { get; set; }

        /// <summary>
        /// These six prices are non-nullable while the matching Malzeme fields are decimal?, so a
        /// null source value must be replaced by a number when it is copied. FiyatS4 and FiyatS5
        /// have no slot here.
        /// </summary>
        public decimal FiyatS1 { get; set; }
        public decimal FiyatS2 { get; set; }
        public decimal FiyatS3 { get; set; }
        public decimal FiyatS1D { get; set; }
        public decimal FiyatS2D { get; set; }
        public decimal FiyatS3D { get; set; }

        public List<MalzemeDetayliUrunAnalizAmbar> Ambarlar { get; set; }

        public List<MalzemeDetayliUrunAnalizSatir> TedarikciCapraz { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> FiyatListeleri { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> LokasyonSatis { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> Oem { get; set; }

        public List<MalzemeDetayliUrunAnalizSatir> EnUcuzSatis { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> AlisFaturalari { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> SatisFaturalari { get; set; }
        
        public List<MalzemeDetayliUrunAnalizSatir> AlisIadeFaturalari { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> SatisSiparisleri { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> AlisSiparisleri { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> AlisTeklifleri { get; set; }
    }
}
