/*
 * Declares plain data classes nested in AccountingInventoryProjection, each only a set of
 * auto-properties with no constructors, validation or behavior. Every unset property keeps the
 * language default: null for strings and nullable types, zero or false otherwise. Several classes
 * repeat the same property names, such as SirketKodu, MalzemeId, CariId, PlasiyerId and DovizTuru,
 * so rows of different classes can be matched on those values. Most value types are nullable, so
 * null checks and lifted operators decide how missing values behave.
 */
namespace BrivoVel.Application
{
    using System;

    public sealed partial class AccountingInventoryProjection
    {
        public sealed partial class BelgeDetaylari
        {

            /// <summary>
            /// Every decimal property in this class comes paired with a matching Fiyat property,
            /// both nullable and set independently, so one of a pair can be null while the other
            /// holds a number.
            /// </summary>
            public decimal? YansiyanDisTicaretMasraflari { get; set; }

            public decimal? YansiyanDisTicaretMasraflariFiyat { get; set; }

            public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleri { get; set; }

            public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat { get; set; }

            /// <summary>
            /// Emanet and EmanetStoktanDusulsun are bool?, so each has three states; a test such as
            /// GetValueOrDefault() treats null as false, while a test for == false does not match
            /// null.
            /// </summary>
            public bool? Emanet { get; set; }

            public bool? EmanetStoktanDusulsun { get; set; }

            /// <summary>
            /// Nothing here ties EmanetSevkId to Emanet being true; either can be set without the
            /// other.
            /// </summary>
            public int? EmanetSevkId { get; set; }

            public decimal? YansiyanGiderlerNet { get; set; }

            public decimal? YansiyanGiderlerNetFiyat { get; set; }

            /// <summary>
            /// Unset strings are null, not empty, so string methods need a null check or
            /// string.IsNullOrEmpty first.
            /// </summary>
            public string GtipKodu { get; set; }

            public string Aciklama2 { get; set; }

            public string Barkod { get; set; }

            public decimal? YansiyanAntrepoMasraflariNet { get; set; }

            public decimal? YansiyanAntrepoMasraflariFiyat { get; set; }
        }

        public sealed class MalzemeAltKategoriler
        {
            /// <summary>
            /// This class and MalzemeKategorileri have the same shape, a code, Adi and SirketKodu,
            /// and differ only in the name of the code property.
            /// </summary>
            public string AltKategorikodu { get; set; }
            public string Adi { get; set; }
            public string SirketKodu { get; set; }
        }
        public sealed class MalzemeKategorileri
        {
            public string Kategorikodu { get; set; }
            public string Adi { get; set; }
            public string SirketKodu { get; set; }
        }
        public sealed class MalzemeBarkodlari
        {
            /// <summary>
            /// MalzemeId is int?, and lifted equality makes null == 5 false but null == null true,
            /// so two rows that both lack MalzemeId compare as equal.
            /// </summary>
            public int? MalzemeId { get; set; }
            public string SirketKodu { get; set; }
            public string Barkod { get; set; }
            public int? BirimSira { get; set; }
            public decimal? Fiyat { get; set; }
        }
        public sealed class Fiyatlar
        {
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public short? Turu { get; set; }
            public int? MalzemeId { get; set; }
            public string CariKodu { get; set; }
            public string CariGrupKodu { get; set; }
            public string CariAltGrupKodu { get; set; }
            /// <summary>
            /// No rule here makes BaslangicTarihi come before BitisTarihi, and either bound may be
            /// null.
            /// </summary>
            public DateTime? BaslangicTarihi { get; set; }
            public DateTime? BitisTarihi { get; set; }
            public bool? Aktif { get; set; }
            public decimal? Fiyat { get; set; }
            public short? DovizTuru { get; set; }
            public string OzelKodu { get; set; }
            public string AmbarKodu { get; set; }
            public string OdemeKodu { get; set; }
        }
        public sealed class SiparisDetaylari
        {
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public short? Turu { get; set; }
            public DateTime? Tarih { get; set; }
            public int? MalzemeId { get; set; }
            public short? GirisCikisKodu { get; set; }
            /// <summary>
            /// Subtracting these nullable quantities gives null if either is null: 10 - 4 gives 6,
            /// but 10 - null gives null, not 10.
            /// </summary>
            public decimal? AnaMiktari { get; set; }
            public decimal? GerceklesenAnaMiktar { get; set; }
            public decimal? Net { get; set; }
            public decimal? Kdv { get; set; }
            public string AmbarKodu { get; set; }
            public int? PlasiyerId { get; set; }
            public short? DovizTuru { get; set; }
            public int? MasrafMerkeziId { get; set; }
            public bool? RezerveEdilsin { get; set; }
            public string GtipKodu { get; set; }
            public string Aciklama2 { get; set; }
            public bool? KalemSevkIptal { get; set; }
        }
        public sealed class Cari
        {
            /// <summary>
            /// CariId and Turu are non-nullable here but nullable in CariHareketleri; comparing int
            /// with int? lifts to int?, so a movement whose CariId is null never equals any Cari.
            /// </summary>
            public int CariId { get; set; }
            public string SirketKodu { get; set; }
            public bool? Aktif { get; set; }
            public short Turu { get; set; }
            public string Kodu { get; set; }
            public string Adi { get; set; }
            public string GrupKodu { get; set; }
            public string VergiNo { get; set; }
            public string VergiDaire { get; set; }
            public string Ozelkod1 { get; set; }
            public string Ozelkod2 { get; set; }
            public string Ozelkod3 { get; set; }
            public string Ozelkod4 { get; set; }
            public string Ozelkod5 { get; set; }
            public int? PlasiyerId { get; set; }
            public string OdemeKodu { get; set; }
            public string SahisAdi { get; set; }
            public string SahisSoyadi { get; set; }
            /// <summary>
            /// DovizTuru is int? here and in MuhasebeFisDetaylari, but short or short? in Fiyatlar,
            /// SiparisDetaylari, CariHareketleri, Dovizturleri and DovizKurlari; comparing them
            /// promotes short to int, so 1 and 1 still match.
            /// </summary>
            public int? DovizTuru { get; set; }
            public string MuhasebeKodu { get; set; }
            public bool? PotansiyelMusteri { get; set; }
            public string PostaKodu { get; set; }
            public string MahalleAdi { get; set; }
            public string BolumKodu { get; set; }
        }
        public sealed class Plasiyer
        {
            public int PlasiyerId { get; set; }
            public string Kodu { get; set; }
            public string Adi { get; set; }
            public bool? Aktif { get; set; }
            public string SirketKodu { get; set; }
            public string Ozelkod1 { get; set; }
            public string Ozelkod2 { get; set; }
            public string Ozelkod3 { get; set; }
            public string Ozelkod4 { get; set; }
            public string Ozelkod5 { get; set; }
        }
        public sealed class CariHareketleri
        {
            public int? CariId { get; set; }
            public short? Turu { get; set; }
            public short? GirisCikisKodu { get; set; }
            public short? DovizTuru { get; set; }
            /// <summary>
            /// Borc and Alacak are decimal?: Enumerable.Sum over decimal? skips nulls, so 5 and
            /// null sum to 5, while 5 + null gives null.
            /// </summary>
            public decimal? Borc { get; set; }
            public decimal? Alacak { get; set; }
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public int? PlasiyerId { get; set; }
            public DateTime? Tarih { get; set; }
            public bool? GizliBelge { get; set; }
        }

        public sealed class Dovizturleri
        {
            public short DovizTuru { get; set; }
            /// <summary>
            /// The property name contains the dotless ı character, and every reference must spell
            /// it that way or the compiler will not find it.
            /// </summary>
            public string MerkezBankasıKodu { get; set; }
            public short? KurDovizTuru { get; set; }
        }

        public sealed class DovizKurlari
        {
            /// <summary>
            /// Tarih is a DateTime? that keeps its time of day, so an equality test on it also
            /// compares the time; Tarih.Value.Date drops the time for a comparison by day.
            /// </summary>
            public DateTime? Tarih { get; set; }
            public short? DovizTuru { get; set; }
            public decimal? AlisKuru { get; set; }
            public string SirketKodu { get; set; }
        }

        public sealed class MuhasebeHesapPlani
        {
            public int Id { get; set; }
            public string Kod { get; set; }
            public string Adi { get; set; }
            public string AnaHesap { get; set; }
            public bool? Aktif { get; set; }
            public string SirketKodu { get; set; }
            public string Kategori { get; set; }
            public string OzelKodu { get; set; }
            public string NameEnglish { get; set; }
            public int? HesapTuru { get; set; }
            public string HesapTuruAdi { get; set; }
            public int? CariHesapTipi { get; set; }
            public string CariHesapTipiAdi { get; set; }
            public string AnaHesapAdi { get; set; }
        }

        public sealed class MuhasebeFisDetaylari
        {
            public int Id { get; set; }
            public DateTime? Tarih { get; set; }
            /// <summary>
            /// HesapId is int? while MuhasebeHesapPlani.Id is int; equality between them is false
            /// whenever HesapId is null.
            /// </summary>
            public int? HesapId { get; set; }
            public decimal? Borc { get; set; }
            public decimal? Alacak { get; set; }
            public int? Turu { get; set; }
            public string SirketKodu { get; set; }
            public string BolumKodu { get; set; }
            public string Aciklama2 { get; set; }
            /// <summary>
            /// Durumu, Turu and GirisCikisKodu are int? here, whereas Turu and GirisCikisKodu are
            /// short? in SiparisDetaylari and CariHareketleri.
            /// </summary>
            public int? Durumu { get; set; }
            public int? GirisCikisKodu { get; set; }
            public int? MasrafMerkeziId { get; set; }
            public int? ProjeKoduId { get; set; }
            public decimal? DovizTutari { get; set; }
            public int? DovizTuru { get; set; }
            public string AmbarKodu { get; set; }
            /// <summary>
            /// GizliBelge is bool? here as in CariHareketleri, so a filter written as != true keeps
            /// null rows, while == false drops them.
            /// </summary>
            public bool? GizliBelge { get; set; }
        }
    }
}
