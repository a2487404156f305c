using System;

namespace BrivoVel.Application.PersonnelPayroll
{
    /// <summary>
    /// Bordro hesaplama sonuç DTO'su
    /// </summary>
    public class BordroHesaplamaSonucu
    {
        /// <summary>Brüt kazanç</summary>
        public decimal BrutKazanc { get; set; }

        /// <summary>Toplam çalışma günü</summary>
        public decimal TopGun { get; set; }

        /// <summary>Saat ücreti</summary>
        public decimal SaatUcret { get; set; }

        /// <summary>İşçi SGK primi</summary>
        public decimal IsciSgkPrimi { get; set; }

        /// <summary>İşçi işsizlik sigortası primi</summary>
        public decimal IsciIssizlikPrimi { get; set; }

        /// <summary>SSK işveren payı toplamı</summary>
        public decimal SskIsverenPayiToplami { get; set; }

        /// <summary>SGK matrahı</summary>
        public decimal SgkMatrahi { get; set; }

        /// <summary>Gelir vergisi matrahı</summary>
        public decimal GelirVergisiMatrah { get; set; }

        /// <summary>Gelir vergisi</summary>
        public decimal GelirVergisi { get; set; }

        /// <summary>Gelir vergisi oranı</summary>
        public decimal GelirVergisiOrani { get; set; }

        /// <summary>Damga vergisi</summary>
        public decimal DamgaVergisi { get; set; }

        /// <summary>AGİ tutarı (kaldırıldı)</summary>
        [Obsolete("AGİ 2022'den itibaren kaldırılmıştır.")]
        public decimal AgiTutari { get; set; }

        /// <summary>AGİ oranı (kaldırıldı)</summary>
        [Obsolete("AGİ 2022'den itibaren kaldırılmıştır.")]
        public decimal AGI { get; set; }

        /// <summary>Fazla mesai saati</summary>
        public decimal FazlaMesaiSaati { get; set; }

        /// <summary>Fazla mesai ücretleri</summary>
        public decimal FazlaMesaiUcretleri { get; set; }

        /// <summary>Prim</summary>
        public decimal Prim { get; set; }

        /// <summary>Diğer ödemeler (brüt)</summary>
        public decimal DigerOdemeBrut { get; set; }

        /// <summary>Diğer ödemeler (net)</summary>
        public decimal DigerOdemeNet { get; set; }

        /// <summary>Diğer ödemeler toplamı</summary>
        public decimal DigerOdemeToplami { get; set; }

        /// <summary>Kesintiler toplamı</summary>
        public decimal KesintilerToplami { get; set; }

        /// <summary>Avans</summary>
        public decimal Avans { get; set; }

        /// <summary>İcra kesintisi</summary>
        public decimal Icra { get; set; }

        /// <summary>Net ücret</summary>
        public decimal NetUcret { get; set; }

        /// <summary>Ödenecek tutar</summary>
        public decimal OdenecekTutar { get; set; }

        /// <summary>İşçi maliyeti</summary>
        public decimal IsciMaliyeti { get; set; }

        /// <summary>İşveren işsizlik primi</summary>
        public decimal IsverenIssizlikPrimi { get; set; }

        /// <summary>Teşvik işveren tutarı</summary>
        public decimal TesvikIsverenTutari { get; set; }

        /// <summary>BES kesintisi</summary>
        public decimal BesKesinti { get; set; }

        /// <summary>Uygulanan kanun ID</summary>
        public int KanunId { get; set; }

        /// <summary>Uygulanan kanun adı</summary>
        public string KanunAdi { get; set; }

        /// <summary>Hesaplama açıklaması</summary>
        public string HesaplamaAciklamasi { get; set; }

        /// <summary>Hesaplama tarihi</summary>
        public DateTime HesaplamaTarihi { get; set; }

        /// <summary>
        /// All amounts are non-nullable decimals that start at 0, so an unset figure looks the same
        /// as a real zero.
        /// </summary>
        public BordroHesaplamaSonucu()
        {
            // DateTime.Now is local time. It is captured when the object is constructed, not when
            // a calculation finishes.
            HesaplamaTarihi = DateTime.Now;
            // Strings start empty rather than null, so they can be appended to or displayed
            // without a null check unless something later assigns null.
            HesaplamaAciklamasi = "";
            // KanunId is not set here and stays 0, so a fresh result pairs a zero KanunId with an
            // empty KanunAdi.
            KanunAdi = "";
        }
    }
}
